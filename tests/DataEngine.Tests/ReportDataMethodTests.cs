/*
 * Checks the tab-separated report text and the individual-scan files exported for colorimetric,
 * UV-Vis, custom-method, chemometric and diagnostics experiments. Each test opens an Engine, saves
 * samples through the ScanTableMethodTests helpers or Save, and then calls Report or
 * IndividualScans. Both of those first run Stamp, so every saved measurement carries the same
 * serial number and user and a time derived from Time. That keeps the expected When text and file
 * names predictable. Expected lines are compared whole, so a change to column order, number
 * formatting or header text shows up here.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DataStorage.SharedObjects;
using NServiceKit.Text;
using Xunit;
using static DataEngine.Tests.ExportTests;
using Scan = DataEngine.Tests.ScanTableMethodTests;

namespace DataEngine.Tests
{
    /// <summary>Report data (ExportAsResultData) of the colorimetric, UV-Vis, custom, chemometric and diagnostics experiments; individual scans.</summary>
    public class ReportDataMethodTests
    {
        /// <summary>
        /// A fixed tick count keeps the expected dates independent of the clock. When, FileName and
        /// the diagnostics assertions print it with the current culture's short date and short or
        /// long time patterns.
        /// </summary>
        private static readonly DateTime Time = new DateTime(638450004000000000);

        /// <summary>The row's date and time as the processors print it.</summary>
        private static readonly string When = Time.ToShortDateString() + " " + Time.ToShortTimeString();

        /// <summary>Gives the saved measurements the instrument's serial number, the user and one time (a tick apart, in saving order).</summary>
        private static void Stamp(Engine engine)
        {
            // Without a WHERE clause every Measurement row is updated. Adding rowid makes the
            // stored times rise in saving order, one tick apart: rowid 3 gets Time.Ticks + 3. That
            // gap is far below the minute or second resolution of the printed times, so all rows
            // print the same When.
            engine.Sql($"UPDATE Measurement SET BenchSerialNumber = 'AZ1', UserName = 'ann', DateTime = {Time.Ticks} + rowid");
        }

        /// <summary>
        /// Stamps first, so the expected serial number and user are in place, then splits the
        /// ExportAsResultData output into lines. In the colorimetric and UV-Vis reports, index 0 is
        /// the application, 1 the serial number, 2 the column header, and each later index one row.
        /// </summary>
        private static string[] Report(Engine engine, string majorType, string type)
        {
            Stamp(engine);
            return Lines(Export(engine, majorType, type, "ExportAsResultData"), "ExportAsResultData");
        }

        /// <summary>
        /// Only the standard row fills the average and replicate absorbances and the curve
        /// equation; the Std1 replicates 0.44 and 0.46 average to the 0.45 shown. Sample rows leave
        /// those columns empty and fill the unit, absorbance and 230 nm columns instead.
        /// </summary>
        [Theory]
        [InlineData("ProteinBCA", "Protein BCA", "A562", "µg/mL", "312.500\t0.55", "107.250\t0.25")]
        // GetColorimetricsDataInfo reads a sample's concentration, unit and absorbance for ProteinBCA only
        [InlineData("ProteinBradford", "Protein Bradford", "A595", "", "0.000\t0.00", "0.000\t0.00")]
        public void ColorimetricReportListsTheFinishedStandardAndEachSample(string type, string application, string abs, string unit, string s1, string s2)
        {
            using (var engine = new Engine())
            {
                // Saves Std1, S1 and S2, which the report lists in that order.
                Scan.SaveColorimetric(engine, type);

                Assert.Equal(new[]
                {
                    "Application:\t" + application,
                    "Serial number:\tAZ1",
                    $"Sample ID\tUsername\tNumber of Replicate\tAverage {abs}\t#1 {abs}\t#2 {abs}\t#3 {abs}\t{unit}\t{abs}\tBaseline\tLocation\t230 nm\tEquation",
                    "Std1\tann\t2\t0.45\t0.44\t0.46\t\t250\t\t0.01 abs @ 340.00nm\tPedestal\t\tY = 0.00140X + 0.10000",
                    $"S1\tann\t2\t\t\t\t\t{s1}\t0.02 abs @ 340.00nm\tPedestal\t0.550\t",
                    $"S2\tann\t2\t\t\t\t\t{s2}\t0.03 abs @ 340.00nm\tPedestal\t0.250\t",
                }, Report(engine, "Colorimetrics", type));
            }
        }

        /// <summary>
        /// With the Custom curve, every replicate and the average show 0.44, the curve point's
        /// absorbance. The default run above prints the measured 0.44 and 0.46 and their average
        /// 0.45 instead.
        /// </summary>
        [Fact]
        public void ACustomCurveGivesEveryReplicateOfAStandardTheAbsorbanceOfItsCurvePoint()
        {
            using (var engine = new Engine())
            {
                Scan.SaveColorimetric(engine, "ProteinBCA", "Custom");

                // Index 3 is the Std1 row, after the application, serial number and header lines.
                Assert.StartsWith("Std1\tann\t2\t0.44\t0.44\t0.44\t\t250\t", Report(engine, "Colorimetrics", "ProteinBCA")[3]);
            }
        }

        /// <summary>
        /// S2's spectrum reads 1.250 at 260 nm (see the individual-scans test), which prints as
        /// 1.25; S1's 0.500 prints as 0.50. Unlike the other reports here, the user name is quoted.
        /// S1's automated pathlength reads Auto 0.5 mm, while the cuvette reads 10 mm.
        /// </summary>
        [Fact]
        public void UvVisReportListsEachSampleAtTheLastSamplesMonitoredWavelength()
        {
            using (var engine = new Engine())
            {
                ScanTableNucleicAcidTests.SaveUvVis(engine);

                Assert.Equal(new[]
                {
                    "Application:\tUV-Vis",
                    "Serial number:\tAZ1",
                    "Date & Time\tSample ID\tUsername\tAutomated Pathlength\tBaseline Correction (nm)\tLocation\tPathlength used\t260 nm",
                    When + "\tS1\t\"ann\"\tON\t0.01 abs @ 340.00nm\tPedestal\tAuto 0.5 mm\t0.50",
                    When + "\tS2\t\"ann\"\tOFF\tNone\tCuvette\t10 mm\t1.25",
                }, Report(engine, "UVVis", "UVVis"));
            }
        }

        /// <summary>
        /// The result header joins ResultName and its unit (mg/mL); each equation header is its
        /// name with units in parentheses plus a trailing space, where µg prints as ug and no unit
        /// leaves empty parentheses. S1's ConcentrationRaw 1.23456 prints as 1.235. S2 has no
        /// ConcentrationRaw and gets Out Of Range. Analysis and formula values get three decimals
        /// (-0.1 to -0.100).
        /// </summary>
        [Fact]
        public void CustomFormulaReportListsTheResultTheAnalysisAbsorbanceAndEachFormula()
        {
            using (var engine = new Engine())
            {
                var method = TypeSerializer.SerializeToString(new CustomMethodParametersInfo
                {
                    MethodName = "Ratio", ResultName = "Protein", ResultUnits = CustomMethodUnits.MilligramPerMilliliter,
                    AnalysisEquation = new EquationInfo { EquationName = "A230", Units = "A" },
                    FormulaList = new List<EquationInfo> { new EquationInfo { EquationName = "Ratio", Units = "µg" }, new EquationInfo { EquationName = "Diff" } }
                });
                // Both samples share the serialized method and differ only in beampath, which
                // becomes the Location cell.
                string Args(string beampath) => Scan.Jsv(("applicationtype", "Customs"), ("beampath", beampath), ("MethodParams", Scan.Jsv(("CustomMethod_Params", method))));
                var blank = Scan.SaveBlank(engine);
                Save(engine, "Sample", "S1", Scan.Blob(Scan.Vector("S1", "[0.6,0.55,0.5]", "0.015"), Args("Cuvette"),
                    "AnalysisResult", Scan.Jsv(("ConcentrationRaw", "1.23456"), ("AnalysisWL", "0.55"), ("Ratio", "1.1"), ("Diff", "0.05"))), null, blank);
                Save(engine, "Sample", "S2", Scan.Blob(Scan.Vector("S2", "[0.3,0.2,0.1]", "0.015"), Args("Pedestal"),
                    "AnalysisResult", Scan.Jsv(("AnalysisWL", "0.2"), ("Ratio", "2"), ("Diff", "-0.1"))), null, blank);

                Assert.Equal(new[]
                {
                    "Application:\tCustom Method",
                    "Method Name:\tRatio",
                    "Serial number:\tAZ1",
                    "Date & Time\tSample ID\tUsername\tLocation\tProtein (mg/mL)\tA230 (A) \tRatio (ug) \tDiff () ",
                    When + "\tS1\tann\tCuvette\t1.235\t0.550\t1.100\t0.050",
                    When + "\tS2\tann\tPedestal\tOut Of Range\t0.200\t2.000\t-0.100",
                }, Report(engine, "Customs", "CustomMethodWithFormula"));
            }
        }

        /// <summary>
        /// The result column prints 25 and 31.25 unpadded, while the absorbance column is padded to
        /// three decimals (0.450, 0.550).
        /// </summary>
        [Fact]
        public void CustomStandardsReportListsTheStandardsLastCurvePointAndTheSampleResult()
        {
            using (var engine = new Engine())
            {
                Scan.SaveCustomStandards(engine, true);

                Assert.Equal(new[]
                {
                    "Application:\tCustom Method",
                    "Method Name:\tNitrate",
                    "Serial number:\tAZ1",
                    "Date & Time\tSample ID\tUsername\tLocation\tNitrate (ug/mL)\tAbsorbance at 230 nm",
                    When + "\tStd1\tann\tPedestal\t25\t0.450",
                    When + "\tS1\tann\tPedestal\t31.25\t0.550",
                }, Report(engine, "Customs", "CustomMethodWithStandards"));
            }
        }

        /// <summary>
        /// Each component keeps its own number of decimals in every row: Glucose two (2.50),
        /// Fructose three (0.100).
        /// </summary>
        [Fact]
        public void ChemometricReportListsEachComponentResultWithItsDecimals()
        {
            using (var engine = new Engine())
            {
                Scan.SaveChemometric(engine);

                Assert.Equal(new[]
                {
                    "Application:\tChemometric Method",
                    "Method Name:\tSugars",
                    "Serial number:\tAZ1",
                    "Date & Time\tSample ID\tUsername\tLocation\tGlucose\tFructose",
                    When + "\tS1\tann\tPedestal\t1.23\t0.543",
                    When + "\tS2\tann\tPedestal\t2.50\t0.100",
                }, Report(engine, "Chemometrics", "Chemometrics"));
            }
        }

        /// <summary>
        /// Two runs are saved, and only the later one reaches the report; the header lines show its
        /// measurement count and the status for its PVState. The pathlength keys 1000, 200, 100, 50
        /// and 30 become the 1 mm to 0.03 mm columns, each divided by 1000.
        /// </summary>
        [Theory]
        [InlineData("pass", "Performance verification passed")]
        [InlineData("narrowfailure", "Performance verification passed within the wide tolerance")]
        [InlineData("widefailure", "Performance verification failed")]
        public void PerformanceVerificationReportListsTheLastRunsResultsPerPathlengthWithItsStatus(string state, string status)
        {
            using (var engine = new Engine())
            {
                // Average is set equal to current, so the Current Abs and Average Abs rows expect
                // the same numbers.
                string Path(string target, string current, string error) => Scan.Jsv(("TargetAbsorbance", target), ("CurrentAbsorbance", current), ("AverageAbsorbance", current),
                    ("PercentError", error), ("StandardDeviation", "0.0012"), ("MeasurementWL", "350"), ("CorrectionWL", "750"), ("IntergrationMS", "12"));
                Dictionary<string, object> Run(string pvState, string measurements, string current) => new Dictionary<string, object>
                {
                    ["WorkflowArgs"] = Scan.Jsv(("firmwareversion", "9.9")),
                    ["PcMeasureDiagnosticsPV.AnalyzePV.AnalysisResult"] = Scan.Jsv(("NumberOfMeasurements", measurements), ("PVState", pvState),
                        ("1000", Path("1", current, "1.04")), ("200", Path("0.2", "0.21", "5")), ("100", Path("0.1", "0.1049", "4.94")), ("50", Path("0.05", "0.05", "0")), ("30", Path("0.03", "0.031", "3.33")))
                };
                // None of this earlier run's values (2 measurements, 1.5 at 1000) appear in the
                // expected lines.
                Save(engine, "Sample", "", Run("grossfailure", "2", "1.5"));
                Save(engine, "Sample", "", Run(state, "5", "1.0104"));

                var lines = Report(engine, "Diagnostics", "DiagnosticsPV");

                Assert.Equal(new[] { "Performance Verification\tPedestal", "Sample Time\t" + When, "Serial number\tAZ1", "Firmware Version\t9.9", "Software Version\t2.3.0",
                    "Number of measurements complete\t5", "Status\t" + status }, lines.Take(7));
                // The whole table is one report line with embedded CRLFs, and every row ends in a
                // tab. Targets get five decimals, absorbances three (0.1049 to 0.105), % Error one
                // (4.94 to 4.9), and the standard deviation three (0.0012 to 0.001).
                Assert.Equal(new[]
                {
                    "",
                    " \t1 mm\t0.2 mm\t0.1 mm\t0.05 mm\t0.03 mm\t",
                    "Target Abs\t1.00000\t0.20000\t0.10000\t0.05000\t0.03000\t",
                    "Current Abs\t1.010\t0.210\t0.105\t0.050\t0.031\t",
                    "Average Abs\t1.010\t0.210\t0.105\t0.050\t0.031\t",
                    "% Error\t1.0\t5.0\t4.9\t0.0\t3.3\t",
                    "Std Dev\t0.001\t0.001\t0.001\t0.001\t0.001\t",
                    "Measurement nm\t350\t350\t350\t350\t350\t",
                    "Correction nm\t750\t750\t750\t750\t750\t",
                    "Integration ms\t12\t12\t12\t12\t12\t",
                }, lines[7].Split("\r\n"));
                Assert.Equal(8, lines.Length);
            }
        }

        /// <summary>
        /// The serial number comes from the workflow arguments (AZ9), not the stamped AZ1, and the
        /// time uses the long pattern. Statuses are capitalised (fail to Fail), and Bias 0.12345
        /// prints as 0.123. Each xenon label drops trailing zeros (xe-260.70 to 260.7 nm), while
        /// its value gets three decimals.
        /// </summary>
        [Fact]
        public void IntensityCheckReportListsTheStatusesTheGeneralInformationAndTheXenonPeaks()
        {
            using (var engine = new Engine())
            {
                Save(engine, "Sample", "", new Dictionary<string, object>
                {
                    ["WorkflowArgs"] = Scan.Jsv(("serialnumber", "AZ9"), ("firmwareversion", "9.9"), ("beampath", "Cuvette")),
                    ["PcMeasureDiagnosticsIntensityCheck.AnalyzeIntensity.AnalysisResult"] = Scan.Jsv(("UVStatus", "Pass"), ("VisStatus", "fail"), ("BiasStatus", "pass"),
                        ("IntegrationTimeUV", "12"), ("IntegrationTimeVis", "8"), ("Bias", "0.12345"), ("WLShift", "-0.2"), ("maxoffset", "0.3"),
                        ("xe-260.70", "260.71"), ("xe-362.41", "362.4"), ("xe-484.43", "484.5"), ("xe-529.20", "529.2"), ("xe-823.16", "823.1"))
                });

                // The whole diagnostics report is a single line whose sections are separated by
                // CRLF.
                var line = Assert.Single(Report(engine, "Diagnostics", "DiagnosticsIntensityCheck"));

                Assert.Equal(new[]
                {
                    "Intensity Check\tCuvette", "Sample Time\t" + Time.ToShortDateString() + " " + Time.ToLongTimeString(), "Serial Number\tAZ9",
                    "Firmware Version\t9.9", "Software Version\t2.3.0", "", "UV Status\tPass", "Vis Status\tFail", "Bias Status\tPass", "",
                    "General Information", "UV Integration Time (ms)\t12", "Vis Integration Time (ms)\t8", "Bias\t0.123", "Wavelength Shift (nm)\t-0.200", "",
                    "Wavelength Accuracy", "Maximum Offset (nm)\t0.300", "", "Xenon Peaks",
                    "260.7 nm\t260.710", "362.41 nm\t362.400", "484.43 nm\t484.500", "529.2 nm\t529.200", "823.16 nm\t823.100",
                }, line.Split("\r\n"));
            }
        }

        /// <summary>
        /// Sharpness 12.345 prints as 12.35 with its minimum as &gt; 10, and exposure shows its
        /// range as 50 - 200. Background quality pads both the value and the maximum to two
        /// decimals. With no beampath, the title ends in an empty tab cell.
        /// </summary>
        [Fact]
        public void PedestalImageCheckReportListsEachValueWithItsAcceptanceLimits()
        {
            using (var engine = new Engine())
            {
                // Each image-check value is stored under its own key with this prefix, rather than
                // in one result entry like the other diagnostics.
                var key = "PcModeDiagnosticsImageCheck.ImageCapture.";
                Save(engine, "Sample", "", new Dictionary<string, object>
                {
                    ["WorkflowArgs"] = Scan.Jsv(("serialnumber", "AZ9"), ("firmwareversion", "9.9")),
                    [key + "CompletionCode"] = "BrokenColumn", [key + "Sharpness"] = "12.345", [key + "SharpnessMin"] = "10",
                    [key + "GrayscaleBackgroundAverage"] = "120", [key + "BackgroundExposureMin"] = "50", [key + "BackgroundExposureMax"] = "200",
                    [key + "GrayscaleBackgroundStdDev"] = "2.5", [key + "BackgroundQualityMax"] = "5", [key + "NumberOfDetectedHorizontalEdges"] = "2", [key + "EdgeMin"] = "2"
                });

                var line = Assert.Single(Report(engine, "Diagnostics", "DiagnosticsCamera"));

                Assert.Equal(new[]
                {
                    "Pedestal Image Check\t", "Date & Time\t" + Time.ToShortDateString() + " " + Time.ToLongTimeString(), "Serial Number\tAZ9",
                    "Firmware Version\t9.9", "Software Version\t2.3.0", "", "\tValue\tAcceptance Limits", "",
                    "Empty Column Detection\tPass\tPass", "Sharpness\t12.35\t> 10", "Background Exposure\t120\t50 - 200", "Background Quality\t2.50\t< 5.00",
                    "Edge Detection\t2\t2",
                }, line.Split("\r\n"));
            }
        }

        /// <summary>
        /// Each case stores just one entry. Missing statuses print Fail. A missing sharpness
        /// minimum prints &gt; 0, and missing exposure values leave an empty cell and a bare range.
        /// An empty PV result still yields the pathlength header row.
        /// </summary>
        [Theory]
        [InlineData("DiagnosticsIntensityCheck", "PcMeasureDiagnosticsIntensityCheck.AnalyzeIntensity.AnalysisResult", "{UVStatus:pass}",
            "UV Status\tPass\r\nVis Status\tFail\r\nBias Status\tFail\r\n")]
        [InlineData("DiagnosticsCamera", "PcModeDiagnosticsImageCheck.ImageCapture.Sharpness", "12.345", "Sharpness\t12.35\t> 0\r\nBackground Exposure\t\t - \r\n")]
        [InlineData("DiagnosticsPV", "PcMeasureDiagnosticsPV.AnalyzePV.AnalysisResult", "", "\r\n \t1 mm\t0.2 mm\t0.1 mm\t0.05 mm\t0.03 mm\t")]
        public void ADiagnosticsReportMissingSomeEntriesStillListsTheOthers(string type, string key, string value, string expected)
        {
            using (var engine = new Engine())
            {
                Save(engine, "Sample", "", new Dictionary<string, object> { ["WorkflowArgs"] = Scan.Jsv(("firmwareversion", "9.9")), [key] = value });

                Assert.Contains(expected, Assert.Single(Report(engine, "Diagnostics", type)));
            }
        }

        /// <summary>
        /// With no WorkflowArgs the row falls back to OFF, None, Pedestal and 1 mm, and the header
        /// gets no wavelength column. Skip(2) drops the application and serial lines.
        /// </summary>
        [Fact]
        public void UvVisSamplesWithoutWorkflowArgumentsGetTheReportWithoutMonitoredWavelengths()
        {
            using (var engine = new Engine())
            {
                Save(engine, "Sample", "S1", new Dictionary<string, object> { ["IDataVector"] = Vector("S1", "[0.5,0.25,0.125]") });

                Assert.Equal(new[] { "Date & Time\tSample ID\tUsername\tAutomated Pathlength\tBaseline Correction (nm)\tLocation\tPathlength used",
                    When + "\tS1\t\"ann\"\tOFF\tNone\tPedestal\t1 mm" }, Report(engine, "UVVis", "UVVis").Skip(2));
            }
        }

        /// <summary>
        /// Without ResultName or AnalysisEquation the header has neither a result nor an analysis
        /// column, and S1's AnalysisWL is not printed. Ratio is absent from the result, so its cell
        /// stays empty, while Diff prints as 0.050. Skip(3) drops the application, method name and
        /// serial lines.
        /// </summary>
        [Fact]
        public void CustomFormulaLineKeepsTheHeadersColumnsWithoutResultNameAndForAMissingFormulaValue()
        {
            using (var engine = new Engine())
            {
                var method = TypeSerializer.SerializeToString(new CustomMethodParametersInfo
                {
                    MethodName = "Ratio", FormulaList = new List<EquationInfo> { new EquationInfo { EquationName = "Ratio" }, new EquationInfo { EquationName = "Diff" } }
                });
                var args = Scan.Jsv(("beampath", "Cuvette"), ("MethodParams", Scan.Jsv(("CustomMethod_Params", method))));
                Save(engine, "Sample", "S1", Scan.Blob(Scan.Vector("S1", "[0.6,0.55,0.5]", "0.015"), args, "AnalysisResult", Scan.Jsv(("AnalysisWL", "0.55"), ("Diff", "0.05"))),
                    null, Scan.SaveBlank(engine));

                Assert.Equal(new[] { "Date & Time\tSample ID\tUsername\tLocation\tRatio () \tDiff () ", When + "\tS1\tann\tCuvette\t\t0.050" },
                    Report(engine, "Customs", "CustomMethodWithFormula").Skip(3));
            }
        }

        /// <summary>
        /// Joins the stamped serial AZ1, the sample name and Time in short patterns, turning each
        /// '/' and ':' into '_'.
        /// </summary>
        private static string FileName(string sample)
        {
            return "AZ1-" + sample + "-" + Time.ToShortDateString().Replace('/', '_') + " " + Time.ToShortTimeString().Replace(':', '_');
        }

        /// <summary>
        /// Returns each exported file as its CRLF-separated lines, plus the names under
        /// IndividualFilenames, both in sample order.
        /// </summary>
        private static (string[][] Files, string[] Names) IndividualScans(Engine engine, string majorType, string type)
        {
            Stamp(engine);
            var exported = Export(engine, majorType, type, "ExportAsIndividualScans");
            return (Lines(exported, "ExportAsIndividualScans").Select(f => f.Split("\r\n")).ToArray(),
                exported.GetProperty("IndividualFilenames").EnumerateArray().Select(n => n.GetString()).ToArray());
        }

        /// <summary>A scan as an individual-scans file lists it (x to 1 decimal, y to 3), with the two empty lines that end it.</summary>
        private static IEnumerable<string> Spectrum(string xs, string ys)
        {
            // For example, xs 230,260 and ys 0.250,0.500 give the header line, 230.0\t0.250,
            // 260.0\t0.500 and two empty lines. The .0 is appended as text, so xs must be whole
            // numbers and ys must already have three decimals; Zip stops at the shorter list.
            return xs.Split(',').Zip(ys.Split(','), (x, y) => x + ".0\t" + y).Prepend("Wavelength (nm)\tAbsorbance").Concat(new[] { "", "" });
        }

        /// <summary>
        /// Each file holds the three top report lines, then that sample's own row, then its
        /// spectrum.
        /// </summary>
        [Fact]
        public void IndividualScansGiveEachSampleItsReportHeaderLineAndScanAndName()
        {
            using (var engine = new Engine())
            {
                ScanTableNucleicAcidTests.SaveUvVis(engine);

                var (files, names) = IndividualScans(engine, "UVVis", "UVVis");

                var report = Report(engine, "UVVis", "UVVis");
                Assert.Equal(report.Take(4).Concat(Spectrum("230,260,280,340", "0.250,0.500,0.125,0.010")), files[0]);
                // S2's file takes its row from report[4]. As the last file, it lacks the two
                // closing empty lines, hence SkipLast(2).
                Assert.Equal(report.Take(3).Append(report[4]).Concat(Spectrum("230,260,280,340", "1.500,1.250,1.000,0.750")).SkipLast(2), files[1]);
                Assert.Equal(2, files.Length);
                Assert.Equal(new[] { FileName("S1"), FileName("S2") }, names);
            }
        }

        /// <summary>
        /// Std1's file holds two spectra whose 230 nm values, 0.440 and 0.460, are the #1 and #2
        /// replicates in its row. Each sample's file holds one spectrum whose 230 nm value is the
        /// 230 nm cell of its row (0.550 for S1).
        /// </summary>
        [Fact]
        public void ColorimetricIndividualScansPutEachFinishedRowAboveTheScansItCameFrom()
        {
            using (var engine = new Engine())
            {
                Scan.SaveColorimetric(engine, "ProteinBCA");

                var (files, names) = IndividualScans(engine, "Colorimetrics", "ProteinBCA");

                var report = Report(engine, "Colorimetrics", "ProteinBCA");
                Assert.Equal(report.Take(4).Concat(Spectrum("220,230,240", "0.500,0.440,0.400")).Concat(Spectrum("220,230,240", "0.520,0.460,0.410")), files[0]);
                Assert.Equal(report.Take(3).Append(report[4]).Concat(Spectrum("220,230,240", "0.620,0.550,0.500")), files[1]);
                Assert.Equal(report.Take(3).Append(report[5]).Concat(Spectrum("220,230,240", "0.300,0.250,0.200")).SkipLast(2), files[2]);
                Assert.Equal(3, files.Length);
                Assert.Equal(new[] { FileName("Std1"), FileName("S1"), FileName("S2") }, names);
            }
        }
    }
}
