/*
 * Uses the colorimetric exporter as is, setting only the ProteinBradford application name and the
 * strA595 wavelength label from resources.
 */
using NDO.Resources;
using Pegasus.Client.Core.Resources;
using Pegasus.Client.Core.Resources.Localization;

namespace Pegasus.Backend.Engines.DataEngine.Exporter
{
	public class ProteinBradfordBlobExportScanTblProcessor : ColorimetricsBlobExportScanTblProcessor
	{
		public ProteinBradfordBlobExportScanTblProcessor()
		{
			AppName = NDOStrings.AppProteinBradford;
			proteinWavelengthStr = Strings.strA595;
		}
	}
}
