/*
 * Builds small experiments in a live Engine and checks the tab-separated scan table that the
 * ExportAsRawScanTbl export writes for colorimetric, custom-method and chemometric applications.
 * Each test saves a blank first and then samples whose blobs pair an IDataVector spectrum with JSV
 * WorkflowArgs and a results entry, all through the ExportTests helpers. It then exports and
 * compares the resulting lines. The header lines come first: two or three title lines, then the
 * column names. The data rows follow, and for the custom and chemometric tables they start with a
 * save-time timestamp that WithoutTime strips after range-checking it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using DataStorage.SharedObjects;
using NServiceKit.Text;
using ParamProperties;
using Xunit;

namespace DataEngine.Tests
{
    /// <summary>ExportAsRawScanTbl of the colorimetric proteins, the custom methods and the chemometric methods.</summary>
    public class ScanTableMethodTests
    {
        /// <summary>
        /// Serializes the pairs as a JSV map with NServiceKit's TypeSerializer, which is the format
        /// the WorkflowArgs and result strings are stored in. ToDictionary throws on a repeated
        /// key, so a caller's own pairs must not repeat a key already in the common set they are
        /// concatenated with.
        /// </summary>
        internal static string Jsv(params (string Key, string Value)[] entries)
        {
            return TypeSerializer.SerializeToString(entries.ToDictionary(e => e.Key, e => e.Value));
        }

        /// <summary>The ExportTests vector (220, 230, 240 nm) carrying its baseline correction absorbance (key 12).</summary>
        internal static string Vector(string title, string ys, string baselineAbs)
        {
            // Drops the closing brace of the ExportTests vector string and re-closes it after the
            // extra entry, so the new key sits inside the same map rather than after it.
            return ExportTests.Vector(title, ys).TrimEnd('}') + ",12:" + baselineAbs + "}";
        }

        /// <summary>
        /// The results key varies by application: the colorimetric and chemometric samples use
        /// "quant" and the custom method uses "AnalysisResult".
        /// </summary>
        internal static Dictionary<string, object> Blob(string vector, string workflowArgs, string resultsKey, string results)
        {
            return new Dictionary<string, object> { ["IDataVector"] = vector, ["WorkflowArgs"] = workflowArgs, [resultsKey] = results };
        }

        /// <summary>
        /// The blank's spectrum is all zeros, and its returned id is passed to each later Save call
        /// in this class.
        /// </summary>
        internal static Guid SaveBlank(Engine engine)
        {
            return ExportTests.Save(engine, "Blank", "Blank", new Dictionary<string, object> { ["IDataVector"] = ExportTests.Vector("Blank", "[0,0,0]") });
        }

        /// <summary>The row without its first cell, the measurement's date and time (saved as now).</summary>
        private static string WithoutTime(string row, DateTime savedFrom)
        {
            // The first cell is the measurement timestamp, which cannot be matched literally, so
            // it is only checked to lie between a minute before the test began and now.
            var cells = row.Split('\t');
            Assert.InRange(DateTime.Parse(cells[0]), savedFrom.AddMinutes(-1), DateTime.Now);
            return string.Join("\t", cells.Skip(1));
        }

        /// <summary>A blank, two replicates of one standard (the second finishes it) and two samples with the BCA quant results.</summary>
        internal static void SaveColorimetric(Engine engine, string type, string fitType = "Linear", string columns = "[Baseline,Location,MonitorWavelength,Equation]")
        {
            (string, string)[] common = { ("applicationtype", "Colorimetrics"), ("numreplicates", "2"), ("fittype", fitType), ("baselinept1", "340"),
                ("colorimetricslist", "[230]"), ("DynamicColumns", columns) };
            // Every sample shares the common pairs. Its own pairs are appended after them, so no
            // pair here may repeat a common key.
            string Args(params (string, string)[] own) => Jsv(common.Concat(own).ToArray());
            // Both replicates carry StandardId 0, so they count as the same standard, and the
            // replicate index tells them apart.
            string Standard(string replicate) => Args(("IsStandardSample", "True"), ("StandardId", "0"), ("currentloadreplicateindex", replicate));
            var blank = SaveBlank(engine);
            ExportTests.Save(engine, "Sample", "Std1", Blob(Vector("Std1", "[0.5,0.44,0.4]", "0.01"), Standard("1"),
                "quant", Jsv(("absconcpairs", "{2:[250],3:[0.44]}"))), type, blank);
            // The second replicate's results hold both replicates' absorbances (key 3: 0.44 and
            // 0.46) and the fitted polynomial, so the table lists this standard once with both
            // readings.
            ExportTests.Save(engine, "Sample", "Std1", Blob(Vector("Std1", "[0.52,0.46,0.41]", "0.01"), Standard("2"),
                "quant", Jsv(("absconcpairs", "{2:[250,250],3:[0.44,0.46]}"), ("CorrectionPolynomial", "[0.1,0.0014]"))), type, blank);
            // Only the samples carry ProteinBCA results and A562; their spectra differ so that
            // each row's 230 nm cell can be told apart.
            ExportTests.Save(engine, "Sample", "S1", Blob(Vector("S1", "[0.62,0.55,0.5]", "0.02"), Args(("IsStandardSample", "False")),
                "quant", Jsv(("ProteinBCA", "312.5"), ("ProteinBCAUnit", "µg/mL"), ("A562", "0.55"))), type, blank);
            ExportTests.Save(engine, "Sample", "S2", Blob(Vector("S2", "[0.3,0.25,0.2]", "0.03"), Args(("IsStandardSample", "False")),
                "quant", Jsv(("ProteinBCA", "107.25"), ("ProteinBCAUnit", "µg/mL"), ("A562", "0.25"))), type, blank);
        }

        [Fact]
        public void ColorimetricTableListsTheFinishedStandardAndEachSampleWithItsSpectrum()
        {
            using (var engine = new Engine())
            {
                SaveColorimetric(engine, "ProteinBCA");

                var lines = ExportTests.Lines(ExportTests.Export(engine, "Colorimetrics", "ProteinBCA", "ExportAsRawScanTbl"), "ExportAsRawScanTbl");

                // Traced from SaveColorimetric: Std1's average 0.45 is (0.44 + 0.46) / 2, and its
                // equation comes from the polynomial [0.1, 0.0014] as slope 0.00140 and intercept
                // 0.10000. Its spectrum cells are the second replicate's values. The 230 nm cell
                // of S1 is 0.550, the middle point of its spectrum. The baseline cell pairs the
                // key-12 absorbance with baselinept1 340, and the blank gets no row.
                Assert.Equal(new[]
                {
                    "Application:\tProtein BCA",
                    "Serial number:\t",
                    "Sample ID\tUsername\tNumber of Replicate\tAverage A562\t#1 A562\t#2 A562\t#3 A562\tµg/mL\tA562\tBaseline\tLocation\t230 nm\tEquation\t220.0\t230.0\t240.0",
                    "Std1\t\t2\t0.45\t0.44\t0.46\t\t250\t\t0.01 abs @ 340.00nm\tPedestal\t\tY = 0.00140X + 0.10000\t0.520\t0.460\t0.410",
                    "S1\t\t2\t\t\t\t\t312.500\t0.55\t0.02 abs @ 340.00nm\tPedestal\t0.550\t\t0.620\t0.550\t0.500",
                    "S2\t\t2\t\t\t\t\t107.250\t0.25\t0.03 abs @ 340.00nm\tPedestal\t0.250\t\t0.300\t0.250\t0.200",
                }, lines);
                // Every data row must have exactly as many cells as the header, so no column is
                // written on one side only.
                Assert.All(lines.Skip(3), line => Assert.Equal(lines[2].Split('\t').Length, line.Split('\t').Length));
            }
        }

        [Fact]
        public void ColorimetricHeaderFollowsTheRowsOrderWithoutUnwrittenColumns()
        {
            using (var engine = new Engine())
            {
                // DynamicColumns is reordered here and leaves out Baseline, while adding Username.
                SaveColorimetric(engine, "ProteinBCA", columns: "[Equation,MonitorWavelength,Location,Username]");

                var lines = ExportTests.Lines(ExportTests.Export(engine, "Colorimetrics", "ProteinBCA", "ExportAsRawScanTbl"), "ExportAsRawScanTbl");

                // The header keeps the table's own column order, not the listed order, and has no
                // Baseline column.
                Assert.EndsWith("\tA562\tLocation\t230 nm\tEquation\t220.0\t230.0\t240.0", lines[2]);
                // The same S1 row as in the first test, less its baseline cell, which confirms
                // that rows and header drop the same column.
                Assert.Equal("S1\t\t2\t\t\t\t\t312.500\t0.55\tPedestal\t0.550\t\t0.620\t0.550\t0.500", lines[4]);
            }
        }

        /// <summary>A blank, a standard (its curve: x abs, y conc) and a sample of the custom method Nitrate (230 nm, µg/mL).</summary>
        internal static void SaveCustomStandards(Engine engine, bool baselineCorrection)
        {
            // One standard-curve method at 230 nm whose BaselineCorrection flag follows the test
            // parameter, so the export can show or hide the baseline cells.
            var method = TypeSerializer.SerializeToString(new CustomMethodParametersInfo
            {
                MethodName = "Nitrate", ResultName = "Nitrate", ResultUnits = CustomMethodUnits.MicrogramPerMilliliter, AnalysisWavelength = 230,
                BaselineCorrection = baselineCorrection, BaselineWavelength = 340, IsStandardCurveMethod = true, CurveType = CurveType.Linear
            });
            // The method parameters are nested as a JSV string inside MethodParams under
            // CustomMethod_Params, so they are serialized twice.
            string Args(string isStandard) => Jsv(("applicationtype", "Customs"), ("IsStandardSample", isStandard), ("usebaselinecorrection", baselineCorrection.ToString()),
                ("baselinept1", "340"), ("MethodParams", Jsv(("CustomMethod_Params", method))));
            var blank = SaveBlank(engine);
            // The standard's curve pairs absorbances (key 1: 0.2, 0.45) with concentrations (key
            // 2: 10, 25), and its row shows the last pair, 0.450 and 25.000. No application type
            // is passed, unlike the colorimetric saves.
            ExportTests.Save(engine, "Sample", "Std1", Blob(Vector("Std1", "[0.5,0.45,0.4]", "0.012"), Args("True"),
                "AnalysisResult", Jsv(("absconcpairs", "{1:[0.2,0.45],2:[10,25],5:Standard curve,8:µg/mL}"))), null, blank);
            ExportTests.Save(engine, "Sample", "S1", Blob(Vector("S1", "[0.6,0.55,0.5]", "0.015"), Args("False"),
                "AnalysisResult", Jsv(("ConcentrationRaw", "31.25"), ("ConcentrationUnit", "µg/mL"), ("AnalysisWL", "0.55"))), null, blank);
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void CustomMethodTableListsTheStandardAndTheSampleResultWithTheBaselineCorrectionWhenOn(bool baselineCorrection)
        {
            using (var engine = new Engine())
            {
                var savedFrom = DateTime.Now;
                SaveCustomStandards(engine, baselineCorrection);

                // The export lists "µg/mL" as "ug/mL" in the unit cells.
                var lines = ExportTests.Lines(ExportTests.Export(engine, "Customs", "CustomMethodWithStandards", "ExportAsRawScanTbl"), "ExportAsRawScanTbl");

                Assert.Equal(new[]
                {
                    "Application:\tCustom Method",
                    "Method Name:\tNitrate",
                    "Serial number:\t",
                    "Date & Time\tSample ID\tUsername\tAnalytical wavelength abs\tCalculated concentration\tCalculated concentration units\tBaseline correction nm\tBaseline correction Abs\t220.0\t230.0\t240.0",
                }, lines.Take(4));
                // With correction on, each row's baseline pair is the baseline wavelength 340 and
                // that sample's key-12 absorbance. With it off, both cells stay empty but are
                // still written, so the column count does not change.
                var baseline = baselineCorrection ? new[] { "340\t0.012", "340\t0.015" } : new[] { "\t", "\t" };
                Assert.Equal("Std1\t\t0.450\t25.000\tug/mL\t" + baseline[0] + "\t0.500\t0.450\t0.400", WithoutTime(lines[4], savedFrom));
                Assert.Equal("S1\t\t0.550\t31.250\tug/mL\t" + baseline[1] + "\t0.600\t0.550\t0.500", WithoutTime(lines[5], savedFrom));
                // Four header lines and two rows: the blank is not listed.
                Assert.Equal(6, lines.Length);
            }
        }

        /// <summary>A blank and two samples of the chemometric method Sugars (Glucose to 2 decimals, Fructose to 3).</summary>
        internal static void SaveChemometric(Engine engine)
        {
            // Each component's DecimalPoints sets how its result is rounded in the table, here 2
            // for Glucose and 3 for Fructose.
            var method = TypeSerializer.SerializeToString(new ChemometricMethodParametersInfo
            {
                MethodName = "Sugars",
                QuantComponentList = new List<ComponentInfo> { new ComponentInfo { ComponentName = "Glucose", DecimalPoints = 2 }, new ComponentInfo { ComponentName = "Fructose", DecimalPoints = 3 } }
            });
            var args = Jsv(("applicationtype", "Chemometrics"), ("MethodParams", Jsv(("ChemometricMethod_Params", method))));
            // Builds the quant entry as the XML of a SpectrumResults that holds a Components group
            // with one Concentration item per component.
            string Quant(double glucose, double fructose)
            {
                var results = new SpectrumResults("Results", "Sugars", "Chemometrics");
                var components = results.AddNewGroup("Components", "Components");
                results.AddItemToGroup(components, "Glucose", "Glucose", "Concentration", glucose, 0);
                results.AddItemToGroup(components, "Fructose", "Fructose", "Concentration", fructose, 1);
                return results.SaveObject(new XmlDocument()).OuterXml;
            }
            var blank = SaveBlank(engine);
            ExportTests.Save(engine, "Sample", "S1", Blob(ExportTests.Vector("S1", "[0.6,0.55,0.5]"), args, "quant", Quant(1.2345, 0.54321)), null, blank);
            ExportTests.Save(engine, "Sample", "S2", Blob(ExportTests.Vector("S2", "[0.3,0.2,0.1]"), args, "quant", Quant(2.5, 0.1)), null, blank);
        }

        [Fact]
        public void ChemometricTableListsEachComponentResultWithItsDecimals()
        {
            using (var engine = new Engine())
            {
                var savedFrom = DateTime.Now;
                SaveChemometric(engine);

                var lines = ExportTests.Lines(ExportTests.Export(engine, "Chemometrics", "Chemometrics", "ExportAsRawScanTbl"), "ExportAsRawScanTbl");

                Assert.Equal(new[]
                {
                    "Application:\tChemometric Method",
                    "Method Name:\tSugars",
                    "Serial number:\t",
                    "Date & Time\tSample ID\tUsername\tGlucose\tFructose\t220.0\t230.0\t240.0",
                }, lines.Take(4));
                // 1.2345 rounds to 1.23 at two decimals and 0.54321 to 0.543 at three. The
                // spectrum cells use three decimals regardless of the component settings.
                Assert.Equal("S1\t\t1.23\t0.543\t0.600\t0.550\t0.500", WithoutTime(lines[4], savedFrom));
                // Trailing zeros are padded to each component's decimals: 2.5 becomes 2.50 and 0.1
                // becomes 0.100.
                Assert.Equal("S2\t\t2.50\t0.100\t0.300\t0.200\t0.100", WithoutTime(lines[5], savedFrom));
                Assert.Equal(6, lines.Length);
            }
        }
    }
}
