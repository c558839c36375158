/*
 * Six exporter subclasses that differ only in their constructor, each setting the inherited
 * AppName to a different NDOStrings resource. NucleicAcidBlobExportScanTblProcessor does all the
 * work of reading workflow columns, building the header and writing rows, and prints AppName on
 * the "Application:" header line.
 */
using NDO.Resources;

namespace Pegasus.Backend.Engines.DataEngine.Exporter
{
    public class DsDnaBlobExportScanTblProcessor : NucleicAcidBlobExportScanTblProcessor
    {
        public DsDnaBlobExportScanTblProcessor()
        {
            // AppName is the only state a subclass supplies, and the base class reads it only in
            // GetHeader.
            AppName = NDOStrings.AppdsDNA;
        }
    }
    public class SsDnaBlobExportScanTblProcessor : NucleicAcidBlobExportScanTblProcessor
    {
        public SsDnaBlobExportScanTblProcessor()
        {
            AppName = NDOStrings.AppssDNA;
        }
    }
    public class RnaBlobExportScanTblProcessor : NucleicAcidBlobExportScanTblProcessor
    {
        public RnaBlobExportScanTblProcessor()
        {
            AppName = NDOStrings.AppRNA;
        }
    }

    public class CustomNucleicBlobExportScanTblProcessor : NucleicAcidBlobExportScanTblProcessor
    {
        public CustomNucleicBlobExportScanTblProcessor()
        {
            AppName = NDOStrings.AppCustomDNA;
        }
    }

    public class OligoDnaExportScanTblProcessor : NucleicAcidBlobExportScanTblProcessor
    {
        public OligoDnaExportScanTblProcessor()
        {
            AppName = NDOStrings.AppOligoDNA;
        }
    }

    public class OligoRnaExportScanTblProcessor : NucleicAcidBlobExportScanTblProcessor
    {
        public OligoRnaExportScanTblProcessor()
        {
            AppName = NDOStrings.AppOligoRNA;
        }
    }
}
