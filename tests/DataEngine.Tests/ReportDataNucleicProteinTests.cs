/*
 * Checks the ExportAsResultData report for nucleic-acid, microarray, protein A280, protein A205
 * and proteins-and-labels samples, built with the ExportTests helpers Blob, Save and Table. Each
 * sample's workflow arguments list the columns to show under DynamicColumns. Its quant results
 * come either as a dictionary or, through Xml, as PARAM XML. Tests compare the header lines and
 * each row's cells, covering number formatting, monitored-wavelength columns and the fallbacks for
 * absent arguments. No test here stamps the rows, so serial numbers and users stay empty.
 * SaveMicroarraySamples and SaveProteinA205Samples are internal, so other test classes in the
 * assembly can call them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using NServiceKit.Text;
using Pegasus.Common.Contracts.AnalysisEngine;
using Xunit;
using static DataEngine.Tests.ExportTests;

namespace DataEngine.Tests
{
    /// <summary>Report-data export (ExportAsResultData) of nucleic-acid, microarray, protein A280/A205 and proteins-and-labels experiments.</summary>
    public class ReportDataNucleicProteinTests
    {
        /// <summary>
        /// The option name passed as the last argument of every Table call in this class.
        /// </summary>
        private const string Report = "ExportAsResultData";

        /// <summary>
        /// Parses JSV text such as {A260:1,Species:Human} into a string dictionary; the theories
        /// use it for both workflow arguments and quant results.
        /// </summary>
        private static Dictionary<string, string> Jsv(string text) => TypeSerializer.DeserializeFromString<Dictionary<string, string>>(text);

        /// <summary>The quant results as the instrument's PARAM XML: numbers typed double, the other values text.</summary>
        private static string Xml(Dictionary<string, string> quant) => "<PARAM Name=\"Results\"><GROUP Name=\"Results\">" + string.Concat(quant.Select(q =>
            "<ITEM Name=\"" + q.Key + "\"" + (double.TryParse(q.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out _) ? " Type=\"double\"" : "") + ">" + q.Value + "</ITEM>"))
            + "</GROUP></PARAM>";

        /// <summary>Two microarray samples (Cy3 and Cy5, analysis correction at 750 nm) as the instrument stores them.</summary>
        internal static void SaveMicroarraySamples(Engine engine)
        {
            // The header follows this list's order. It prints 260/280 as A260/A280 and Nucleic
            // AcidFactor as Factor, and turns MonitorWavelength into one column per monitored
            // wavelength.
            var columns = "[A260,A280,260/280,dye1,Dye1Concentration,Dye1Absorbance,dye2,Dye2Concentration,Dye2Absorbance,Nucleic AcidFactor,AnalysisCorrection,Location,PathLength,MonitorWavelength]";
            // Each dye name carries its unit in parentheses, yet the report prints only Cy3 or Cy5
            // and moves the unit into the concentration cell (4.12 pmol/uL).
            Dictionary<string, string> Quant(string conc, string a260, string a280, string ratio, string cy3, string cy3Abs, string cy5, string cy5Abs) => new Dictionary<string, string>
            {
                ["Nucleic Acid"] = conc, ["Nucleic AcidUnit"] = "ng/uL", ["A260"] = a260, ["A280"] = a280, ["260/280"] = ratio, ["Nucleic AcidFactor"] = "50",
                ["Dye 1Name"] = "Cy3 (pmol/uL)", ["Dye 1Unit"] = "pmol/uL", ["Dye 1"] = cy3, ["Dye 1 Abs"] = cy3Abs,
                ["Dye 2Name"] = "Cy5 (pmol/uL)", ["Dye 2Unit"] = "pmol/uL", ["Dye 2"] = cy5, ["Dye 2 Abs"] = cy5Abs, ["AnalysisWL"] = "0.011"
            };
            // Only S2 lists monitored wavelengths ([550,650]), yet S1's row also gets those
            // columns, filled from its own spectrum (0.629, 0.523).
            Save(engine, "Sample", "S1", Blob("S1", "[260,280,550,650,750]", "[10.246,5.364,0.629,0.523,0.011]",
                new Dictionary<string, string> { ["applicationtype"] = "MicroArray", ["beampath"] = "Pedestal", ["useanalyticalwavelength"] = "True",
                    ["analyticalwavelength"] = "750", ["DynamicColumns"] = columns }, Quant("512.3", "10.246", "5.364", "1.91", "4.12", "0.618", "2.05", "0.512")));
            Save(engine, "Sample", "S2", Blob("S2", "[260,280,550,650,750]", "[5.122,2.7,0.341,0.286,0.011]",
                new Dictionary<string, string> { ["applicationtype"] = "MicroArray", ["beampath"] = "Cuvette", ["useanalyticalwavelength"] = "True",
                    ["analyticalwavelength"] = "750", ["nucleicacidlist"] = "[550,650]", ["DynamicColumns"] = columns },
                Quant("256.1", "5.122", "2.7", "1.9", "2.2", "0.33", "1.1", "0.276")));
        }

        /// <summary>Two protein A205 samples: method 31 with baseline correction, quant JSV; method Other with its coefficient, quant PARAM XML,
        /// and the monitored wavelengths when given.</summary>
        internal static void SaveProteinA205Samples(Engine engine, string monitored = null)
        {
            var columns = "[A205,A280,ProteinType,ExtCoeff,Baseline,Location,PathLength,MonitorWavelength]";
            // Method 31 with baseline correction at 340 and a JSV quant; appType repeats the
            // application name around ^, like the other protein saves.
            Save(engine, "Sample", "S1", Blob("S1", "[205,280,340]", "[2.05,0.31,0.02]",
                new Dictionary<string, string> { ["applicationtype"] = "ProteinA205", ["sampletype"] = "ProteinA205Method31", ["beampath"] = "Pedestal",
                    ["usebaselinecorrection"] = "True", ["baselinept1"] = "340", ["DynamicColumns"] = columns },
                new Dictionary<string, string> { ["Protein A205"] = "0.661", ["A205"] = "2.05", ["A280"] = "0.31" }, (12, "0.02")), appType: "ProteinA205^ProteinA205");
            var args = new Dictionary<string, string> { ["applicationtype"] = "ProteinA205", ["sampletype"] = "ProteinA205MethodOther", ["beampath"] = "Pedestal",
                ["usebaselinecorrection"] = "False", ["extcoef"] = "31.5", ["DynamicColumns"] = columns };
            // The list goes only to S2, the last sample, and the A205 report test expects its 280
            // nm column for both rows.
            if (monitored != null)
            {
                args["proteina205list"] = monitored;
            }
            // S2's quant is the same shape as S1's but stored as PARAM XML, so one report mixes
            // both quant formats.
            Save(engine, "Sample", "S2", Blob("S2", "[205,280,340]", "[1.5,0.2,0.0]", args,
                Xml(new Dictionary<string, string> { ["Protein A205"] = "0.476", ["A205"] = "1.5", ["A280"] = "0.2" })), appType: "ProteinA205^ProteinA205");
        }

        /// <summary>
        /// Only dsDNA adds a UID column, holding the id Save returned. Concentration gets three
        /// decimals (50.0 to 50.000), while ratios, absorbances and the factor get two (1.923 to
        /// 1.92, 50 to 50.00). S2's [230,280] list gives both rows monitored columns, and S1 reads
        /// 0.512 and 0.532 from its spectrum.
        /// </summary>
        [Theory]
        [InlineData("dsDNA", "dsDNA", true)]
        [InlineData("ssDNA", "ssDNA", false)]
        public void NucleicAcidReportGivesTheHeaderAndOneLinePerSample(string type, string appName, bool withUid)
        {
            using (var engine = new Engine())
            {
                var columns = "[260/280,260/230,A260,A280,Nucleic AcidFactor,Baseline,OligoSequence,Location,PathLength,Species,MonitorWavelength]";
                var s1 = Save(engine, "Sample", "S1", Blob("S1", "[230,260,280,340]", "[0.512,1.012,0.532,0.012]",
                    new Dictionary<string, string> { ["applicationtype"] = type, ["beampath"] = "Pedestal", ["usebaselinecorrection"] = "True",
                        ["baselinept1"] = "340", ["OligoSequence"] = "ACGT", ["Species"] = "Human", ["DynamicColumns"] = columns },
                    new Dictionary<string, string> { ["Nucleic Acid"] = "50.0", ["Nucleic AcidUnit"] = "ng/uL", ["260/280"] = "1.923", ["260/230"] = "2.0",
                        ["A260"] = "1.0", ["A280"] = "0.52", ["Nucleic AcidFactor"] = "50" },
                    (9, "1"), (11, "340"), (12, "0.012")));
                var s2 = Save(engine, "Sample", "S2", Blob("S2", "[230,260,280,340]", "[0.3,0.6,0.3,0.0]",
                    new Dictionary<string, string> { ["applicationtype"] = type, ["beampath"] = "Cuvette", ["usebaselinecorrection"] = "False",
                        ["nucleicacidlist"] = "[230,280]", ["DynamicColumns"] = columns },
                    new Dictionary<string, string> { ["Nucleic Acid"] = "30.0", ["Nucleic AcidUnit"] = "ng/uL", ["260/280"] = "2.0", ["260/230"] = "1.8",
                        ["A260"] = "0.6", ["A280"] = "0.3", ["Nucleic AcidFactor"] = "50" }, (10, "10")));

                // Returns the header lines and each row as cells; as asserted, the rows start at
                // the UID or Sample cell, with no date cell.
                var (header, rows) = Table(engine, "NucleicAcid", type, Report);

                Assert.Equal(new[] { "Application:\t" + appName, "Serial number:\t", "Date" + (withUid ? "\tUID" : "")
                    + "\tSample\tUsername\tng/uL\tA260/A280\tA260/A230\tA260\tA280\tFactor\tBaseline\tOligoSequence\tLocation\tPathLength\tSpecies\t230 nm\t280 nm" }, header);
                Assert.Equal((withUid ? new[] { s1.ToString() } : new string[0]).Concat(new[] { "S1", "", "50.000", "1.92", "2.00", "1.00", "0.52", "50.00",
                    "0.01 abs @ 340.00nm", "ACGT", "Pedestal", "@260 1 mm", "Human", "0.512", "0.532" }), rows[0]);
                // S2 has no baseline correction, so Baseline reads None; without an oligo sequence
                // or species, those cells stay empty.
                Assert.Equal((withUid ? new[] { s2.ToString() } : new string[0]).Concat(new[] { "S2", "", "30.000", "2.00", "1.80", "0.60", "0.30", "50.00",
                    "None", "", "Cuvette", "10 mm", "", "0.300", "0.300" }), rows[1]);
                Assert.Equal(2, rows.Length);
            }
        }

        /// <summary>
        /// Absorbances and ratios get two decimals (10.246 to 10.25, 0.276 to 0.28) and the
        /// concentration three. AnalysisWL 0.011 with analyticalwavelength 750 becomes 0.01 abs @
        /// 750.00nm. Pedestal rows read 1 mm and Cuvette rows 10 mm.
        /// </summary>
        [Fact]
        public void MicroarrayReportGivesTheNucleicAcidTheTwoDyesAndTheAnalysisCorrection()
        {
            using (var engine = new Engine())
            {
                SaveMicroarraySamples(engine);

                var (header, rows) = Table(engine, "MicroArray", "MicroArray", Report);

                Assert.Equal(new[] { "Application:\tMicroarray", "Serial number:\t",
                    "Date\tSample\tUsername\tng/uL\tA260\tA280\tA260/A280\tDye 1\tDye 1 (Conc)\tDye 1 (Abs)\tDye 2\tDye 2 (Conc)\tDye 2 (Abs)\tFactor\tAnalysisCorrection"
                    + "\tLocation\tPathLength\t550 nm\t650 nm" }, header);
                Assert.Equal(new[] { "S1", "", "512.300", "10.25", "5.36", "1.91", "Cy3", "4.12 pmol/uL", "0.62", "Cy5", "2.05 pmol/uL", "0.51", "50.00",
                    "0.01 abs @ 750.00nm", "Pedestal", "1 mm", "0.629", "0.523" }, rows[0]);
                Assert.Equal(new[] { "S2", "", "256.100", "5.12", "2.70", "1.90", "Cy3", "2.20 pmol/uL", "0.33", "Cy5", "1.10 pmol/uL", "0.28", "50.00",
                    "0.01 abs @ 750.00nm", "Cuvette", "10 mm", "0.341", "0.286" }, rows[1]);
                Assert.Equal(2, rows.Length);
            }
        }

        /// <summary>
        /// S1 is Bsa, so only ExtCoeff is filled, printed as given (6.7). S2 is OtherProteinEmw, so
        /// only e1000 and mw are filled, padded to two decimals (43.8 to 43.80). S2's proteinlist
        /// [260] gives both rows a 260 nm column (0.480, 1.100).
        /// </summary>
        [Fact]
        public void ProteinA280ReportGivesTheQuantTheBaselineAndTheCoefficientsOfTheSampleType()
        {
            using (var engine = new Engine())
            {
                var columns = "[A280,260/280,ProteinType,Baseline,Location,PathLength,ExtCoeff,e1000,mw,MonitorWavelength]";
                Save(engine, "Sample", "S1", Blob("S1", "[260,280,340]", "[0.48,0.84,0.012]",
                    new Dictionary<string, string> { ["applicationtype"] = "ProteinA280", ["sampletype"] = "Bsa", ["beampath"] = "Pedestal",
                        ["usebaselinecorrection"] = "True", ["baselinept1"] = "340", ["extcoef"] = "6.7", ["DynamicColumns"] = columns },
                    new Dictionary<string, string> { ["Protein A280"] = "1.254", ["Protein A280Unit"] = "mg/mL", ["260/280"] = "0.571", ["A280"] = "0.84" },
                    (9, "0.5"), (12, "0.012")), appType: "ProteinA280^ProteinA280");
                Save(engine, "Sample", "S2", Blob("S2", "[260,280,340]", "[1.1,2.2,0.0]",
                    new Dictionary<string, string> { ["applicationtype"] = "ProteinA280", ["sampletype"] = "OtherProteinEmw", ["beampath"] = "Cuvette",
                        ["usebaselinecorrection"] = "False", ["e1000"] = "43.8", ["mw"] = "66.4", ["proteinlist"] = "[260]", ["DynamicColumns"] = columns },
                    new Dictionary<string, string> { ["Protein A280"] = "1.76", ["Protein A280Unit"] = "mg/mL", ["260/280"] = "0.5", ["A280"] = "2.2" }),
                    appType: "ProteinA280^ProteinA280");

                var (header, rows) = Table(engine, "ProteinA280", "ProteinA280", Report);

                Assert.Equal(new[] { "Application:\tProteinA280", "Serial number:\t",
                    "Date\tSample\tUsername\tmg/mL\tA280\tA260/A280\tProteinType\tBaseline\tLocation\tPathLength\tExtCoeff\te1000\tmw\t260 nm" }, header);
                Assert.Equal(new[] { "S1", "", "1.254", "0.84", "0.57", "Bsa", "0.01 abs @ 340.00nm", "Pedestal", "@280 0.5 mm", "6.7", "", "", "0.480" }, rows[0]);
                Assert.Equal(new[] { "S2", "", "1.760", "2.20", "0.50", "OtherProteinEmw", "None", "Cuvette", "10 mm", "", "43.80", "66.40", "1.100" }, rows[1]);
                Assert.Equal(2, rows.Length);
            }
        }

        /// <summary>
        /// The Method cell matches the sampletype's ending (31, Other), and only Other shows its
        /// coefficient. S2 has baseline correction off, so it reads None.
        /// </summary>
        [Fact]
        public void ProteinA205ReportGivesTheMethodVariantAndItsCoefficient()
        {
            using (var engine = new Engine())
            {
                SaveProteinA205Samples(engine, "[280]");

                var (header, rows) = Table(engine, "ProteinA205", "ProteinA205", Report);

                Assert.Equal(new[] { "Application:\tProteinA205", "Serial number:\t",
                    "Date\tSample\tUsername\tmg/mL\tA205\tA280\tMethod\tExtCoeff\tBaseline\tLocation\tPathLength\t280 nm" }, header);
                Assert.Equal(new[] { "S1", "", "0.661", "2.05", "0.31", "31", "", "0.02 abs @ 340.00nm", "Pedestal", "@205 1 mm", "0.310" }, rows[0]);
                Assert.Equal(new[] { "S2", "", "0.476", "1.50", "0.20", "Other", "31.5", "None", "Pedestal", "@205 1 mm", "0.200" }, rows[1]);
                Assert.Equal(2, rows.Length);
            }
        }

        /// <summary>
        /// S1's dye names come from its quant, with Cy3 (uM) printed as Cy3. S2's quant has no
        /// names, so its Cy3 and Cy5 come from the dye1 and dye2 entries set below. The
        /// concentration gets two decimals here (1.254 to 1.25), and Dye 2 Abs 0.126 prints as
        /// 0.13, while the 650 nm column keeps 0.126. Analysis correction off reads OFF, and
        /// sloping correction reads On or Off.
        /// </summary>
        [Fact]
        public void ProteinsAndLabelsReportGivesTheDyePairFromTheQuantOrFromTheStoredDyes()
        {
            using (var engine = new Engine())
            {
                var columns = "[A280,260/280,dye1,Dye1Concentration,Dye1Absorbance,dye2,Dye2Concentration,Dye2Absorbance,ProteinType,AnalysisCorrection,Location,PathLength,"
                    + "ExtCoeff,SlopingDyeCorrection,MonitorWavelength]";
                Save(engine, "Sample", "S1", Blob("S1", "[260,280,340,550,650]", "[0.5,0.84,0.02,0.375,0.3]",
                    new Dictionary<string, string> { ["applicationtype"] = "ProteinsAndLabels", ["sampletype"] = "Bsa", ["beampath"] = "Pedestal", ["extcoef"] = "6.7",
                        ["useanalyticalwavelength"] = "True", ["analyticalwavelength"] = "340", ["useslopingdyecorrection"] = "True", ["DynamicColumns"] = columns },
                    new Dictionary<string, string> { ["Proteins and Labels"] = "1.254", ["Proteins and LabelsUnit"] = "mg/mL", ["260/280"] = "0.6", ["A280"] = "0.84",
                        ["Dye 1Name"] = "Cy3 (uM)", ["Dye 1Unit"] = "uM", ["Dye 1"] = "2.5", ["Dye 1 Abs"] = "0.375",
                        ["Dye 2Name"] = "Cy5 (uM)", ["Dye 2Unit"] = "uM", ["Dye 2"] = "1.2", ["Dye 2 Abs"] = "0.3", ["AnalysisWL"] = "0.02" }));
                var s2 = Blob("S2", "[260,280,340,550,650]", "[0.3,0.42,0.01,0.15,0.126]",
                    new Dictionary<string, string> { ["applicationtype"] = "ProteinsAndLabels", ["sampletype"] = "OtherProteinEmw", ["beampath"] = "Cuvette",
                        ["useanalyticalwavelength"] = "False", ["useslopingdyecorrection"] = "False", ["proteinlist"] = "[550,650]", ["DynamicColumns"] = columns },
                    new Dictionary<string, string> { ["Proteins and Labels"] = "0.627", ["Proteins and LabelsUnit"] = "mg/mL", ["260/280"] = "0.71", ["A280"] = "0.42",
                        ["Dye 1"] = "1", ["Dye 1 Abs"] = "0.15", ["Dye 2"] = "0.5", ["Dye 2 Abs"] = "0.126" });
                // JSV objects with Name and Unit, added to S2's dictionary before it is saved.
                s2["dye1"] = "{Name:Cy3,Unit:uM}";
                s2["dye2"] = "{Name:Cy5,Unit:uM}";
                Save(engine, "Sample", "S2", s2);

                var (header, rows) = Table(engine, "ProteinsAndLabels", "ProteinsAndLabels", Report);

                Assert.Equal(new[] { "Application:\tProteins & Labels", "Serial number:\t",
                    "Date\tSample\tUsername\tmg/mL\tA280\tA260/A280\tDye 1\tDye 1 Concentration\tDye 1 Absorbance\tDye 2\tDye 2 Concentration\tDye 2 Absorbance"
                    + "\tSample Type\tAnalysis correction\tLocation\tPathLength\tExtCoeff\tSloping dye correction 400-850nm\t550 nm\t650 nm" }, header);
                Assert.Equal(new[] { "S1", "", "1.25", "0.84", "0.60", "Cy3", "2.50 uM", "0.38", "Cy5", "1.20 uM", "0.30", "Bsa", "0.02 abs @ 340.00nm", "Pedestal",
                    "1 mm", "6.7", "On", "0.375", "0.300" }, rows[0]);
                Assert.Equal(new[] { "S2", "", "0.63", "0.42", "0.71", "Cy3", "1.00 uM", "0.15", "Cy5", "0.50 uM", "0.13", "OtherProteinEmw", "OFF", "Cuvette",
                    "10 mm", "", "Off", "0.150", "0.126" }, rows[1]);
                Assert.Equal(2, rows.Length);
            }
        }

        /// <summary>
        /// The header still ends in 280 nm, taken from S3, the last sample. S2 keeps its line
        /// despite missing arguments, and S1 and S3 end in 0.500, their absorbance at 280 nm.
        /// </summary>
        [Theory]
        [InlineData("ProteinA280", "proteinlist")]
        [InlineData("ProteinA205", "proteina205list")]
        [InlineData("ProteinsAndLabels", "proteinlist")]
        public void AnEarlierProteinSampleWithoutWorkflowArgumentsGetsItsLineAndTheOthersTheLastSamplesWavelengths(string type, string listKey)
        {
            using (var engine = new Engine())
            {
                // One quant holds the keys of all three applications, so the same dictionary
                // serves each case.
                var quant = Jsv("{Protein A280:1,Protein A280Unit:mg/mL,Protein A205:1,Proteins and Labels:1,Proteins and LabelsUnit:mg/mL,A280:0.5}");
                // list is spliced in before the closing brace, so ,proteinlist:[280] adds one more
                // argument.
                Dictionary<string, object> Sample(string name, string list) => Blob(name, "[260,280]", "[1,0.5]",
                    Jsv("{applicationtype:" + type + ",sampletype:Bsa,DynamicColumns:[A280,ExtCoeff,MonitorWavelength]" + list + "}"), quant);
                Save(engine, "Sample", "S1", Sample("S1", ""), appType: type + "^" + type);
                var s2 = Sample("S2", "");
                // Removing the key leaves S2 with a spectrum and a quant but no workflow
                // arguments.
                s2.Remove("WorkflowArgs");
                Save(engine, "Sample", "S2", s2, appType: type + "^" + type);
                Save(engine, "Sample", "S3", Sample("S3", "," + listKey + ":[280]"), appType: type + "^" + type);

                var (header, rows) = Table(engine, type, type, Report);

                Assert.EndsWith("\t280 nm", header[2]);
                Assert.Equal(new[] { "S1", "S2", "S3" }, rows.Select(r => r[0]));
                Assert.Equal(new[] { "0.500", "0.500" }, new[] { rows[0].Last(), rows[2].Last() });
            }
        }

        [Theory]
        [InlineData("dsDNA")]
        [InlineData("MicroArray")]
        public void MonitoredWavelengthsAreLeftOutOfTheLineWhenTheColumnsDoNotListThem(string type)
        {
            using (var engine = new Engine())
            {
                // The list asks for 280 nm, but DynamicColumns holds only A260, so no 280 nm
                // header or value follows; the last cell is A260 printed as 1.00.
                Save(engine, "Sample", "S1", Blob("S1", "[260,280]", "[1,0.5]", Jsv("{applicationtype:" + type + ",nucleicacidlist:[280],DynamicColumns:[A260]}"),
                    Jsv("{Nucleic Acid:50,Nucleic AcidUnit:ng/uL,A260:1}")), appType: type + "^" + type);

                // dsDNA is exported under the NucleicAcid major type, while MicroArray uses its
                // own name.
                var (header, rows) = Table(engine, type == "dsDNA" ? "NucleicAcid" : type, type, Report);

                Assert.EndsWith("\tng/uL\tA260", header[2]);
                Assert.Equal("1.00", rows[0].Last());
            }
        }

        /// <summary>
        /// Each case saves the same quant twice, as PARAM XML for S1 and JSV for S2, and expects
        /// identical cells. The ProteinA205 quant has no unit, yet the header shows mg/mL. The
        /// empty cell after each sample name is the user.
        /// </summary>
        [Theory]
        [InlineData("ssDNA", "{applicationtype:ssDNA,DynamicColumns:[260/280,260/230,A260,A280,Nucleic AcidFactor]}",
            "{Nucleic Acid:50,Nucleic AcidUnit:ng/uL,260/280:1.923,260/230:2.01,A260:1,A280:0.52,Nucleic AcidFactor:50}", "ng/uL", "50.000\t1.92\t2.01\t1.00\t0.52\t50.00")]
        [InlineData("MicroArray", "{applicationtype:MicroArray,analyticalwavelength:750,DynamicColumns:[A260,260/280,dye1,Dye1Concentration,Dye1Absorbance,dye2,"
            + "Dye2Concentration,Dye2Absorbance,Nucleic AcidFactor,AnalysisCorrection]}", "{Nucleic Acid:512.3,Nucleic AcidUnit:ng/uL,A260:10.246,260/280:1.91,"
            + "Nucleic AcidFactor:50,Dye 1Name:Cy3 (pmol/uL),Dye 1Unit:pmol/uL,Dye 1:4.12,Dye 1 Abs:0.618,Dye 2Name:Cy5 (pmol/uL),Dye 2Unit:pmol/uL,Dye 2:2.05,"
            + "Dye 2 Abs:0.512,AnalysisWL:0.011}", "ng/uL", "512.300\t10.25\t1.91\tCy3\t4.12 pmol/uL\t0.62\tCy5\t2.05 pmol/uL\t0.51\t50.00\t0.01 abs @ 750.00nm")]
        [InlineData("ProteinA280", "{applicationtype:ProteinA280,sampletype:Bsa,DynamicColumns:[A280,260/280]}",
            "{Protein A280:1.254,Protein A280Unit:mg/mL,260/280:0.571,A280:0.84}", "mg/mL", "1.254\t0.84\t0.57")]
        [InlineData("ProteinA205", "{applicationtype:ProteinA205,sampletype:ProteinA205Method31,proteina205list:[],DynamicColumns:[A205,A280]}",
            "{Protein A205:0.661,A205:2.05,A280:0.31}", "mg/mL", "0.661\t2.05\t0.31")]
        [InlineData("ProteinsAndLabels", "{applicationtype:ProteinsAndLabels,sampletype:Bsa,proteinlist:[],DynamicColumns:[A280,260/280,dye1,Dye1Concentration,Dye1Absorbance]}",
            "{Proteins and Labels:1.254,Proteins and LabelsUnit:mg/mL,260/280:0.6,A280:0.84,Dye 1Name:Cy3 (uM),Dye 1Unit:uM,Dye 1:2.5,Dye 1 Abs:0.375}", "mg/mL",
            "1.25\t0.84\t0.60\tCy3\t2.50 uM\t0.38")]
        public void QuantResultsStoredAsParamXmlOrAsJsvGiveTheSameLine(string type, string args, string quant, string unit, string values)
        {
            using (var engine = new Engine())
            {
                Save(engine, "Sample", "S1", Blob("S1", "[260,280]", "[1,0.5]", Jsv(args), Xml(Jsv(quant))), appType: type + "^" + type);
                Save(engine, "Sample", "S2", Blob("S2", "[260,280]", "[1,0.5]", Jsv(args), Jsv(quant)), appType: type + "^" + type);

                var (header, rows) = Table(engine, type, type, Report);

                Assert.StartsWith("Date\tSample\tUsername\t" + unit + "\t", header[2]);
                Assert.Equal(new[] { "S1\t\t" + values, "S2\t\t" + values }, rows.Select(r => string.Join("\t", r)));
            }
        }

        /// <summary>
        /// S1 carries one alert of the given kind, while S2 has none and gets one empty cell per
        /// deconvolution column (10, 6 or 5). dsDNA lists two impurities, while RNA and ProteinA280
        /// list one each. A key absent from the results leaves its cell empty. The dsDNA corrected
        /// 45.0 matches 0.9 times 50, and 0.0523 prints as 0.05.
        /// </summary>
        [Theory]
        [InlineData("dsDNA", "{applicationtype:dsDNA}", "{Nucleic Acid:50,Nucleic AcidUnit:ng/uL,Nucleic AcidFactor:50}", AnalysisMetaDataType.DeconvolutionResult,
            "{PureAvrConc:0.9,PureConfidenceLevel:95.5,ProteinConcentration:0.25,ProteinConfidenceLevel:90,GuanadineHClConcentration:1.5,GuanadineConfidenceLevel:80}",
            "Corrected (ng/uL)\tCorrected %CV\tImpurity 1\tImpurity 1 A260\tImpurity 1 %CV\tImpurity 1 mM\tImpurity 2\tImpurity 2 A260\tImpurity 2 %CV\tImpurity 2 mM",
            "45.0\t95.5\tProtein\t0.25\t90\t\tGuanidine HCl\t\t80\t1.50", 10)]
        [InlineData("RNA", "{applicationtype:RNA,Species:Human}", "{Nucleic Acid:40,Nucleic AcidUnit:ng/uL,Nucleic AcidFactor:40}",
            AnalysisMetaDataType.DeconvolutionDnaRnaResult, "{ContaminantDnaAbs:0.12,RanCorrectedCon:38.5}",
            "Corrected (ng/uL)\tCorrected %CV\tImpurity 1\tImpurity 1 A260\tImpurity 1 %CV\tImpurity 1 mM", "38.5\t\tDNA\t0.12\t\t", 6)]
        [InlineData("ProteinA280", "{applicationtype:ProteinA280,sampletype:Bsa,extcoef:6.7}", "{Protein A280:1.254,Protein A280Unit:mg/mL}",
            AnalysisMetaDataType.DeconvolutionResult, "{ProteinConcentration:0.67,ProteinConfidenceLevel:95.5,NucleicAcidConcentration:0.0523,NucleicAcidConfidenceLevel:90}",
            "Corrected (mg/mL)\tCorrected %CV\tImpurity 1\tImpurity 1 A280\tImpurity 1 %CV", "1.0\t95.5\tNucleic Acid\t0.05\t90", 5)]
        public void DeconvolutionImpuritiesGetTheirColumnsAndASampleWithoutThemEmptyOnes(string type, string args, string quant, AnalysisMetaDataType kind,
            string results, string headerTail, string impurities, int emptyColumns)
        {
            using (var engine = new Engine())
            {
                var s1 = Blob("S1", "[260,280]", "[1,0.5]", Jsv(args), Jsv(quant));
                // The alert list is stored JSV-serialized under AlertMetaDataList; every expected
                // cell matches a value from Results, none from the spectra.
                s1["AlertMetaDataList"] = TypeSerializer.SerializeToString(new List<AnalysisAlertMetaData> { new AnalysisAlertMetaData
                {
                    MetaDataType = kind,
                    DeconvolutionResults = new List<DeconvolutionResult> { new DeconvolutionResult { Results = TypeSerializer.DeserializeFromString<Dictionary<string, object>>(results),
                        Spectra = new Dictionary<string, object> { ["PureSpectrum"] = Vector("Pure", "[0.9,0.45,0.2]"), ["DnaCorrectedSpectrum"] = Vector("Corrected", "[0.8,0.4,0.2]") } } }
                } });
                Save(engine, "Sample", "S1", s1, appType: type + "^" + type);
                Save(engine, "Sample", "S2", Blob("S2", "[260,280]", "[1,0.5]", Jsv(args), Jsv(quant)), appType: type + "^" + type);

                var (header, rows) = Table(engine, type, type, Report);
                // Without DynamicColumns, only the unit column sits between Username and the
                // deconvolution columns. Skipping the sample, user and concentration cells
                // therefore leaves just the deconvolution cells. Finding the sample name first
                // copes with the UID cell that dsDNA rows start with.
                string Tail(string[] row, string name) => string.Join("\t", row.Skip(Array.IndexOf(row, name) + 3));

                // Takes the unit from the quant key ending in Unit, such as ng/uL or mg/mL.
                Assert.EndsWith("Username\t" + Jsv(quant).First(q => q.Key.EndsWith("Unit")).Value + "\t" + headerTail, header[2]);
                Assert.Equal(impurities, Tail(rows[0], "S1"));
                Assert.Equal(string.Join("\t", Enumerable.Repeat("", emptyColumns)), Tail(rows[1], "S2"));
            }
        }
    }
}
