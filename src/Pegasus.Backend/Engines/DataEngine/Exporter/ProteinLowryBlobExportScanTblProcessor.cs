/*
 * Sets the inherited colorimetric processor's app name to the Lowry protein app string and its
 * protein wavelength label to the A650 resource.
 */
using NDO.Resources;
using Pegasus.Backend.Core.DataObjects;
using Pegasus.Client.Core.Resources.Localization;

namespace Pegasus.Backend.Engines.DataEngine.Exporter
{
    public class ProteinLowryBlobExportScanTblProcessor : ColorimetricsBlobExportScanTblProcessor
    {
        public ProteinLowryBlobExportScanTblProcessor()
        {
            AppName = NDOStrings.AppProteinLowry;           
            proteinWavelengthStr = Strings.strA650; 
        }
    }
}
