/*
 * Saves protein A280 and A205, Proteins & Labels and microarray samples, then checks the scan
 * tables that ExportAsRawScanTbl writes. The helpers come from ExportTests, and the A205 and
 * microarray fixtures come from ReportDataNucleicProteinTests. Full-table tests list every
 * optional column and compare each header line and row cell. The header tests restrict
 * DynamicColumns to show that the header keeps the export's own order, leaves out unlisted
 * columns, and adds wavelength columns only when monitored.
 */
using System.Collections.Generic;
using System.Linq;
using NServiceKit.Text;
using Pegasus.Common.Contracts.AnalysisEngine;
using Xunit;
using static DataEngine.Tests.ExportTests;

namespace DataEngine.Tests
{
    /// <summary>Scan-table export (ExportAsRawScanTbl) of protein A280/A205, proteins and labels, and microarray experiments.</summary>
    public class ScanTableProteinTests
    {
        [Fact]
        public void ProteinA280RowsCarryTheQuantTheBaselineAndTheDeconvolution()
        {
            using (var engine = new Engine())
            {
                // Lists every optional column, so the corrected and single-impurity columns appear
                // in the header.
                var columns = "[A280,260/280,ProteinType,Baseline,Location,PathLength,ExtCoeff,Contaminants,Corrected]";
                // Entry 9 set to 0.5 yields the path-length cell "@280 0.5 mm" on the pedestal;
                // S2, without it, reads "10 mm" in a cuvette.
                var s1 = Blob("S1", "[260,280,340]", "[0.48,0.84,0.012]",
                    new Dictionary<string, string> { ["applicationtype"] = "ProteinA280", ["sampletype"] = "Bsa", ["beampath"] = "Pedestal",
                        ["usebaselinecorrection"] = "True", ["baselinept1"] = "340", ["extcoef"] = "6.7", ["DynamicColumns"] = columns },
                    new Dictionary<string, string> { ["Protein A280"] = "1.254", ["Protein A280Unit"] = "mg/mL", ["260/280"] = "0.571", ["A280"] = "0.84" },
                    (9, "0.5"), (12, "0.012"));
                // The deconvolution gives S1 a corrected value of 1.0 from a ProteinConcentration
                // of 0.67, and gives its nucleic-acid impurity 0.05 from 0.0523. S2 has no alert
                // metadata and leaves those five cells empty.
                s1["AlertMetaDataList"] = TypeSerializer.SerializeToString(new List<AnalysisAlertMetaData> { new AnalysisAlertMetaData
                {
                    MetaDataType = AnalysisMetaDataType.DeconvolutionResult,
                    DeconvolutionResults = new List<DeconvolutionResult> { new DeconvolutionResult { Spectra = new Dictionary<string, object>(),
                        Results = new Dictionary<string, object> { ["ProteinConcentration"] = 0.67, ["ProteinConfidenceLevel"] = 95.5,
                            ["NucleicAcidConcentration"] = 0.0523, ["NucleicAcidConfidenceLevel"] = "90" } } }
                } });
                // These saves pass an explicit application type, unlike the nucleic-acid ones.
                Save(engine, "Sample", "S1", s1, appType: "ProteinA280^ProteinA280");
                Save(engine, "Sample", "S2", Blob("S2", "[260,280,340]", "[1.1,2.2,0.0]",
                    new Dictionary<string, string> { ["applicationtype"] = "ProteinA280", ["sampletype"] = "OtherProteinE1", ["beampath"] = "Cuvette",
                        ["usebaselinecorrection"] = "False", ["extcoef"] = "12.5", ["DynamicColumns"] = columns },
                    new Dictionary<string, string> { ["Protein A280"] = "1.76", ["Protein A280Unit"] = "mg/mL", ["260/280"] = "0.5", ["A280"] = "2.2" }),
                    appType: "ProteinA280^ProteinA280");

                var (header, rows) = Table(engine, "ProteinA280", "ProteinA280");

                Assert.Equal(new[] { "Application:\tProteinA280", "Serial number:\t",
                    "Date\tSample\tUsername\tmg/mL\tA280\tA260/A280\tProteinType\tBaseline\tLocation\tPathLength\tExtCoeff\tCorrected (mg/mL)\tCorrected %CV"
                    + "\tImpurity 1\tImpurity 1 A280\tImpurity 1 %CV\t260.0\t280.0\t340.0" }, header);
                // The extinction coefficient is written as given for Bsa (6.7) but padded to two
                // decimals for OtherProteinE1 (12.50).
                Assert.Equal(new[] { "S1", "", "1.254", "0.84", "0.57", "Bsa", "0.01 abs @ 340.00nm", "Pedestal", "@280 0.5 mm", "6.7",
                    "1.0", "95.5", "Nucleic Acid", "0.05", "90", "0.480", "0.840", "0.012" }, rows[0]);
                Assert.Equal(new[] { "S2", "", "1.760", "2.20", "0.50", "OtherProteinE1", "None", "Cuvette", "10 mm", "12.50",
                    "", "", "", "", "", "1.100", "2.200", "0.000" }, rows[1]);
                Assert.Equal(2, rows.Length);
            }
        }

        [Fact]
        public void ProteinA205RowsCarryTheQuantAndTheBaseline()
        {
            using (var engine = new Engine())
            {
                ReportDataNucleicProteinTests.SaveProteinA205Samples(engine);

                var (header, rows) = Table(engine, "ProteinA205", "ProteinA205");

                Assert.Equal(new[] { "Application:\tProteinA205", "Serial number:\t",
                    "Date\tSample\tUsername\tmg/mL\tA205\tA280\tProteinType\tExtCoeff\tBaseline\tLocation\tPathLength\t205.0\t280.0\t340.0" }, header);
                // S1 shows 31 as its protein type with an empty ExtCoeff, while S2 shows Other
                // with 31.5, as saved by the shared fixture.
                Assert.Equal(new[] { "S1", "", "0.661", "2.05", "0.31", "31", "", "0.02 abs @ 340.00nm", "Pedestal", "@205 1 mm", "2.050", "0.310", "0.020" }, rows[0]);
                Assert.Equal(new[] { "S2", "", "0.476", "1.50", "0.20", "Other", "31.5", "None", "Pedestal", "@205 1 mm", "1.500", "0.200", "0.000" }, rows[1]);
                Assert.Equal(2, rows.Length);
            }
        }

        [Fact]
        public void ProteinsAndLabelsRowsCarryTheDyesTheAnalysisCorrectionAndTheMonitoredWavelengths()
        {
            using (var engine = new Engine())
            {
                var columns = "[A280,260/280,dye1,Dye1Concentration,Dye1Absorbance,ProteinType,AnalysisCorrection,Location,PathLength,ExtCoeff,SlopingDyeCorrection,MonitorWavelength]";
                // S1 names its dye in the quant entry as "Cy3 (uM)". The row shows only "Cy3" and
                // puts the unit into the concentration cell ("2.50 uM").
                Save(engine, "Sample", "S1", Blob("S1", "[260,280,340,550]", "[0.5,0.84,0.02,0.375]",
                    new Dictionary<string, string> { ["applicationtype"] = "ProteinsAndLabels", ["sampletype"] = "Bsa", ["beampath"] = "Pedestal", ["extcoef"] = "6.7",
                        ["useanalyticalwavelength"] = "True", ["analyticalwavelength"] = "340", ["useslopingdyecorrection"] = "True", ["DynamicColumns"] = columns },
                    new Dictionary<string, string> { ["Proteins and Labels"] = "1.254", ["Proteins and LabelsUnit"] = "mg/mL", ["260/280"] = "0.6", ["A280"] = "0.84",
                        ["Dye 1Name"] = "Cy3 (uM)", ["Dye 1Unit"] = "uM", ["Dye 1"] = "2.5", ["Dye 1 Abs"] = "0.375", ["AnalysisWL"] = "0.02" }));
                // S2 has no dye name in its quant entry; the name and unit come from the separate
                // dye1 blob entry set below.
                var s2 = Blob("S2", "[260,280,340,550]", "[0.3,0.42,0.01,0.15]",
                    new Dictionary<string, string> { ["applicationtype"] = "ProteinsAndLabels", ["sampletype"] = "OtherProteinEmw", ["beampath"] = "Cuvette",
                        ["useanalyticalwavelength"] = "False", ["useslopingdyecorrection"] = "False", ["proteinlist"] = "[280,550]", ["DynamicColumns"] = columns },
                    new Dictionary<string, string> { ["Proteins and Labels"] = "0.627", ["Proteins and LabelsUnit"] = "mg/mL", ["260/280"] = "0.71", ["A280"] = "0.42",
                        ["Dye 1"] = "1", ["Dye 1 Abs"] = "0.15" });
                s2["dye1"] = "{Name:Cy3,Unit:uM}";
                Save(engine, "Sample", "S2", s2);

                var (header, rows) = Table(engine, "ProteinsAndLabels", "ProteinsAndLabels");

                Assert.Equal(new[] { "Application:\tProteins & Labels", "Serial number:\t",
                    "Date\tSample\tUsername\tmg/mL\tA280\tA260/A280\tDye 1\tDye 1 Concentration\tDye 1 Absorbance\tSample Type\tAnalysis correction\tLocation\tPathLength"
                    + "\tExtCoeff\tSloping dye correction 400-850nm\t280 nm\t550 nm\t260.0\t280.0\t340.0\t550.0" }, header);
                // With the analytical wavelength on, the analysis-correction cell pairs AnalysisWL
                // 0.02 with 340 nm. The 280 nm and 550 nm cells come from the spectrum, and the
                // dye absorbance 0.375 rounds to 0.38.
                Assert.Equal(new[] { "S1", "", "1.254", "0.84", "0.60", "Cy3", "2.50 uM", "0.38", "Bsa", "0.02 abs @ 340.00nm", "Pedestal", "1 mm", "6.7", "On",
                    "0.840", "0.375", "0.500", "0.840", "0.020", "0.375" }, rows[0]);
                // With the analytical wavelength off, the cell reads "OFF", and sloping dye
                // correction off reads "Off". OtherProteinEmw leaves ExtCoeff empty. S1 also gets
                // the 280 and 550 nm cells although only S2 sets proteinlist.
                Assert.Equal(new[] { "S2", "", "0.627", "0.42", "0.71", "Cy3", "1.00 uM", "0.15", "OtherProteinEmw", "OFF", "Cuvette", "10 mm", "", "Off",
                    "0.420", "0.150", "0.300", "0.420", "0.010", "0.150" }, rows[1]);
                Assert.Equal(2, rows.Length);
            }
        }

        [Theory]
        [InlineData("ProteinA280", "A280")]
        [InlineData("ProteinA205", "A205")]
        public void ProteinHeaderFollowsTheRowsOrderWithoutUnwrittenColumns(string app, string absorbance)
        {
            using (var engine = new Engine())
            {
                Save(engine, "Sample", "S1", Blob("S1", "[280,340]", "[0.84,0.02]",
                    new Dictionary<string, string> { ["applicationtype"] = app, ["beampath"] = "Cuvette", ["DynamicColumns"] = $"[PathLength,{absorbance},Date]" },
                    new Dictionary<string, string> { ["Protein " + absorbance] = "1.254", ["Protein " + absorbance + "Unit"] = "mg/mL", [absorbance] = "0.84" }));

                var (header, rows) = Table(engine, app, app);

                // The quant keys are built from the parameter, so one test covers both
                // applications; the absorbance column comes before PathLength whatever the listed
                // order.
                Assert.Equal($"Date\tSample\tUsername\tmg/mL\t{absorbance}\tPathLength\t280.0\t340.0", header[2]);
                Assert.Equal(new[] { "S1", "", "1.254", "0.84", "10 mm", "0.840", "0.020" }, Assert.Single(rows));
            }
        }

        [Theory]
        [InlineData("[MonitorWavelength,PathLength,E1000,A280,Date]", "A280\tPathLength\te1000\t280 nm", "0.84\t1 mm\t7.50\t0.840")]
        [InlineData("[PathLength,A280]", "A280\tPathLength", "0.84\t1 mm")]
        public void ProteinsAndLabelsHeaderFollowsTheRowsOrderAndTheWavelengthsOnlyWhenMonitored(string columns, string headerColumns, string rowColumns)
        {
            using (var engine = new Engine())
            {
                Save(engine, "Sample", "S1", Blob("S1", "[280,340]", "[0.84,0.02]",
                    new Dictionary<string, string> { ["applicationtype"] = "ProteinsAndLabels", ["sampletype"] = "OtherProteinEmw", ["beampath"] = "Pedestal",
                        ["e1000"] = "7.5", ["proteinlist"] = "[280]", ["DynamicColumns"] = columns },
                    new Dictionary<string, string> { ["Proteins and Labels"] = "1.254", ["Proteins and LabelsUnit"] = "mg/mL", ["A280"] = "0.84" }));

                var (header, rows) = Table(engine, "ProteinsAndLabels", "ProteinsAndLabels");

                Assert.Equal("Date\tSample\tUsername\tmg/mL\t" + headerColumns + "\t280.0\t340.0", header[2]);
                Assert.Equal(("S1\t\t1.254\t" + rowColumns + "\t0.840\t0.020").Split('\t'), Assert.Single(rows));
            }
        }

        [Fact]
        public void MicroarrayRowsCarryTheNucleicAcidTheTwoDyesAndTheMonitoredWavelengths()
        {
            using (var engine = new Engine())
            {
                ReportDataNucleicProteinTests.SaveMicroarraySamples(engine);

                var (header, rows) = Table(engine, "MicroArray", "MicroArray");

                Assert.Equal(new[] { "Application:\tMicroarray", "Serial number:\t",
                    "Date\tSample\tUsername\tng/uL\tA260\tA280\tA260/A280\tDye 1\tDye 1 (Conc)\tDye 1 (Abs)\tDye 2\tDye 2 (Conc)\tDye 2 (Abs)\tFactor\tAnalysisCorrection"
                    + "\tLocation\tPathLength\t550 nm\t650 nm\t260.0\t280.0\t550.0\t650.0\t750.0" }, header);
                // The factor 50 is written as 50.00, and both dyes carry their units in the
                // concentration cells.
                Assert.Equal(new[] { "S1", "", "512.300", "10.25", "5.36", "1.91", "Cy3", "4.12 pmol/uL", "0.62", "Cy5", "2.05 pmol/uL", "0.51", "50.00",
                    "0.01 abs @ 750.00nm", "Pedestal", "1 mm", "0.629", "0.523", "10.246", "5.364", "0.629", "0.523", "0.011" }, rows[0]);
                Assert.Equal(new[] { "S2", "", "256.100", "5.12", "2.70", "1.90", "Cy3", "2.20 pmol/uL", "0.33", "Cy5", "1.10 pmol/uL", "0.28", "50.00",
                    "0.01 abs @ 750.00nm", "Cuvette", "10 mm", "0.341", "0.286", "5.122", "2.700", "0.341", "0.286", "0.011" }, rows[1]);
                Assert.Equal(2, rows.Length);
            }
        }

        [Fact]
        public void MicroarrayHeaderFollowsTheRowsOrderWithoutUnwrittenColumnsAndTheWavelengthsOnlyWhenMonitored()
        {
            using (var engine = new Engine())
            {
                // nucleicacidlist names 550 nm but DynamicColumns does not list MonitorWavelength,
                // so no 550 nm column is written. Sample Type is listed but does not appear in the
                // microarray header.
                Save(engine, "Sample", "S1", Blob("S1", "[260,550]", "[10.246,0.629]",
                    new Dictionary<string, string> { ["applicationtype"] = "MicroArray", ["beampath"] = "Pedestal", ["nucleicacidlist"] = "[550]",
                        ["DynamicColumns"] = "[PathLength,Nucleic AcidFactor,A260,Sample Type]" },
                    new Dictionary<string, string> { ["Nucleic Acid"] = "512.3", ["Nucleic AcidUnit"] = "ng/uL", ["A260"] = "10.246", ["Nucleic AcidFactor"] = "50" }));

                var (header, rows) = Table(engine, "MicroArray", "MicroArray");

                Assert.Equal("Date\tSample\tUsername\tng/uL\tA260\tFactor\tPathLength\t260.0\t550.0", header[2]);
                // A260 10.246 is written as 10.25 in its column and as 10.246 among the spectrum
                // cells.
                Assert.Equal(new[] { "S1", "", "512.300", "10.25", "50.00", "1 mm", "10.246", "0.629" }, Assert.Single(rows));
            }
        }
    }
}
