/*
 * Uses the colorimetric exporter as is, setting only the ProteinBCA application name and the
 * strA562 wavelength label from resources.
 */
using NDO.Resources;
using Pegasus.Client.Core.Resources;
using Pegasus.Client.Core.Resources.Localization;

namespace Pegasus.Backend.Engines.DataEngine.Exporter
{
	public class ProteinBCABlobExportScanTblProcessor : ColorimetricsBlobExportScanTblProcessor
	{
		public ProteinBCABlobExportScanTblProcessor()
		{
			AppName = NDOStrings.AppProteinBCA;
			proteinWavelengthStr = Strings.strA562;
		}
	}
}
