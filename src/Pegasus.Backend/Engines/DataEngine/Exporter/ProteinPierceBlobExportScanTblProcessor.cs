/*
 * Sets the inherited colorimetric processor's app name to the Pierce 660 protein app string and
 * its protein wavelength label to the A660 resource.
 */
using NDO.Resources;
using Pegasus.Backend.Core.DataObjects;
using Pegasus.Client.Core.Resources.Localization;

namespace Pegasus.Backend.Engines.DataEngine.Exporter
{
    public class ProteinPierceBlobExportScanTblProcessor : ColorimetricsBlobExportScanTblProcessor
    {
        public ProteinPierceBlobExportScanTblProcessor()
        {
            AppName = NDOStrings.AppProteinPierce660;
            proteinWavelengthStr = Strings.strA660; 
        }
    }
}
