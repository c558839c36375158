/*
 * Saves dsDNA and UV-Vis samples through the ExportTests helpers, imported statically, and checks
 * the scan table that ExportAsRawScanTbl writes for them. Table hands back the three header lines
 * and the data rows already split into cells. The rows start at the sample cell, one cell short of
 * the header's Date column. Each test builds its blobs from a spectrum, workflow arguments, quant
 * results and numbered vector entries. A further test drops the data vector to see the export
 * report failure.
 */
using System.Collections.Generic;
using System.Linq;
using NServiceKit.Text;
using Pegasus.Common.Contracts.AnalysisEngine;
using Xunit;
using static DataEngine.Tests.ExportTests;

namespace DataEngine.Tests
{
    /// <summary>Scan-table export (ExportAsRawScanTbl) of nucleic-acid and UV-Vis experiments.</summary>
    public class ScanTableNucleicAcidTests
    {
        [Fact]
        public void DsDnaRowsCarryTheQuantTheBaselineTheDeconvolutionAndTheSpectrum()
        {
            using (var engine = new Engine())
            {
                // Lists every optional column, so the full dsDNA header with the corrected and
                // impurity columns appears.
                var columns = "[260/280,260/230,A260,A280,Nucleic AcidFactor,Baseline,Location,PathLength,Contaminants,Corrected]";
                // The numbered entries are extra keys of the data vector. With entry 9 set to 1,
                // S1's path-length cell reads "@260 1 mm", while S2, which has no entry 9 and sits
                // in a cuvette, reads "10 mm".
                var s1 = Blob("S1", "[230,260,280,340]", "[0.512,1.012,0.532,0.012]",
                    new Dictionary<string, string> { ["applicationtype"] = "dsDNA", ["beampath"] = "Pedestal", ["usebaselinecorrection"] = "True",
                        ["baselinept1"] = "340", ["nucleicacidlist"] = "[260,280]", ["DynamicColumns"] = columns },
                    new Dictionary<string, string> { ["Nucleic Acid"] = "50.0", ["Nucleic AcidUnit"] = "ng/uL", ["260/280"] = "1.923", ["260/230"] = "2.0",
                        ["A260"] = "1.0", ["A280"] = "0.52", ["Nucleic AcidFactor"] = "50" },
                    (9, "1"), (11, "340"), (12, "0.012"));
                // Deconvolution results reach the export through the alert metadata list, not the
                // quant entry; S2 has none, so all its corrected and impurity cells are empty.
                s1["AlertMetaDataList"] = TypeSerializer.SerializeToString(new List<AnalysisAlertMetaData> { new AnalysisAlertMetaData
                {
                    MetaDataType = AnalysisMetaDataType.DeconvolutionResult,
                    DeconvolutionResults = new List<DeconvolutionResult> { new DeconvolutionResult { Spectra = new Dictionary<string, object>(),
                        Results = new Dictionary<string, object> { ["PureAvrConc"] = 0.9, ["PureConfidenceLevel"] = 95.5, ["ProteinConcentration"] = 0.25,
                            ["ProteinConfidenceLevel"] = "90", ["GuanadineHClConcentration"] = 1.5, ["GuanadineConfidenceLevel"] = "80" } } }
                } });
                Save(engine, "Sample", "S1", s1);
                Save(engine, "Sample", "S2", Blob("S2", "[230,260,280,340]", "[0.3,0.6,0.3,0.0]",
                    new Dictionary<string, string> { ["applicationtype"] = "dsDNA", ["beampath"] = "Cuvette", ["usebaselinecorrection"] = "False", ["DynamicColumns"] = columns },
                    new Dictionary<string, string> { ["Nucleic Acid"] = "30.0", ["Nucleic AcidUnit"] = "ng/uL", ["260/280"] = "2.0", ["260/230"] = "1.8",
                        ["A260"] = "0.6", ["A280"] = "0.3", ["Nucleic AcidFactor"] = "50" }));

                var (header, rows) = Table(engine, "NucleicAcid", "dsDNA");

                Assert.Equal(new[] { "Application:\tdsDNA", "Serial number:\t",
                    "Date\tSample\tUsername\tng/uL\tA260/A280\tA260/A230\tA260\tA280\tFactor\tBaseline\tLocation\tPathLength\tCorrected (ng/uL)\tCorrected %CV"
                    + "\tImpurity 1\tImpurity 1 A260\tImpurity 1 %CV\tImpurity 1 mM\tImpurity 2\tImpurity 2 A260\tImpurity 2 %CV\tImpurity 2 mM\t230.0\t260.0\t280.0\t340.0" }, header);
                // The ratios and absorbances are written to two decimals, the concentration to
                // three, and the spectrum to three. With baseline correction off, the baseline
                // cell reads "None".
                Assert.Equal(new[] { "S1", "", "50.000", "1.92", "2.00", "1.00", "0.52", "50.00", "0.01 abs @ 340.00nm", "Pedestal", "@260 1 mm", "45.0", "95.5",
                    "Protein", "0.25", "90", "", "Guanidine HCl", "", "80", "1.50", "0.512", "1.012", "0.532", "0.012" }, rows[0]);
                Assert.Equal(new[] { "S2", "", "30.000", "2.00", "1.80", "0.60", "0.30", "50.00", "None", "Cuvette", "10 mm",
                    "", "", "", "", "", "", "", "", "", "", "0.300", "0.600", "0.300", "0.000" }, rows[1]);
                Assert.Equal(2, rows.Length);
            }
        }

        [Fact]
        public void DsDnaHeaderFollowsTheRowsOrderWithoutUnwrittenColumns()
        {
            using (var engine = new Engine())
            {
                Save(engine, "Sample", "S1", Blob("S1", "[260,280]", "[1.012,0.532]",
                    new Dictionary<string, string> { ["applicationtype"] = "dsDNA", ["beampath"] = "Cuvette", ["DynamicColumns"] = "[PathLength,A260,260/280,Date]" },
                    new Dictionary<string, string> { ["Nucleic Acid"] = "50.0", ["Nucleic AcidUnit"] = "ng/uL", ["260/280"] = "1.923", ["A260"] = "1.0" }));

                var (header, rows) = Table(engine, "NucleicAcid", "dsDNA");

                // The header lists only the columns named in DynamicColumns, which here leaves out
                // A260/A230, and keeps the table's fixed order (A260/A280 before A260 before
                // PathLength) rather than the listed order.
                Assert.Equal("Date\tSample\tUsername\tng/uL\tA260/A280\tA260\tPathLength\t260.0\t280.0", header[2]);
                Assert.Equal(new[] { "S1", "", "50.000", "1.92", "1.00", "10 mm", "1.012", "0.532" }, Assert.Single(rows));
            }
        }

        /// <summary>Two UV-Vis samples: S1 monitoring 260 and 280 nm with auto pathlength and baseline correction on the pedestal, S2 260 nm in a cuvette.</summary>
        internal static void SaveUvVis(Engine engine)
        {
            // S1 has auto pathlength and a 340 nm baseline at 0.01 via entry 12; S2 has only entry
            // 10.
            Save(engine, "Sample", "S1", Blob("S1", "[230,260,280,340]", "[0.25,0.5,0.125,0.01]",
                new Dictionary<string, string> { ["applicationtype"] = "UVVis", ["uvvislist"] = "[260,280]",
                    ["measurementsettings"] = "{autopathlength:True,BaselinePt1:340,Beampath:Pedestal}" }, null, (9, "0.5"), (11, "340"), (12, "0.01")));
            Save(engine, "Sample", "S2", Blob("S2", "[230,260,280,340]", "[1.5,1.25,1,0.75]",
                new Dictionary<string, string> { ["applicationtype"] = "UVVis", ["uvvislist"] = "[260]",
                    ["measurementsettings"] = "{autopathlength:False,Beampath:Cuvette}" }, null, (10, "10")));
        }

        [Fact]
        public void UvVisRowsCarryTheStoredSpectrumWithBaselineCorrectionOnOrOff()
        {
            using (var engine = new Engine())
            {
                SaveUvVis(engine);

                var (header, rows) = Table(engine, "UVVis", "UVVis");

                // The UV-Vis header has no columns for the monitored wavelengths in uvvislist,
                // only the spectrum columns.
                Assert.Equal(new[] { "Application:\tUV-Vis", "Serial number:\t", "Date & Time\tSample ID\tUsername\t230.0\t260.0\t280.0\t340.0" }, header);
                // S1's cells equal its stored values to three decimals, with the 0.01 baseline not
                // subtracted.
                Assert.Equal(new[] { "S1", "", "0.250", "0.500", "0.125", "0.010" }, rows[0]);
                Assert.Equal(new[] { "S2", "", "1.500", "1.250", "1.000", "0.750" }, rows[1]);
                Assert.Equal(2, rows.Length);
            }
        }

        [Fact]
        public void ASampleWithoutItsDataVectorFailsTheExport()
        {
            using (var engine = new Engine())
            {
                // The blob has workflow arguments and quant results but no IDataVector.
                Save(engine, "Sample", "S1", new Dictionary<string, object>
                {
                    ["WorkflowArgs"] = "{applicationtype:dsDNA,samplename:S1}", ["quant"] = "{Nucleic Acid:50,Nucleic AcidUnit:ng/uL}"
                });

                // The export reports failure through its IsExported flag instead of writing a
                // partial table.
                Assert.False(Export(engine, "NucleicAcid", "dsDNA", "ExportAsRawScanTbl").GetProperty("IsExported").GetBoolean());
            }
        }
    }
}
