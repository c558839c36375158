/*
 * Each test saves a blank and samples through ExportTests.Save, tags the experiment and runs the
 * exported script through Stored. The row sets Stored returns are indexed in order: 0
 * measurements, 1 tags, 2 groups, 3 group data, and from 4 on the extra queries a test passes,
 * usually BlobOf. AssertRows and AssertTags check what every application writes into Measurement
 * and Tags. Each test then inspects its own application's Groups and GroupData rows and the
 * reshaped blob: results moved or dropped, WorkflowArgs rewritten, and measurements split or
 * grouped.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using DataStorage.SharedObjects;
using Microsoft.Data.Sqlite;
using NServiceKit.Text;
using Pegasus.Common.Contracts.AnalysisEngine;
using Xunit;
using static DataEngine.Tests.ExportTests;
using static DataEngine.Tests.ScanTableMethodTests;

namespace DataEngine.Tests
{
    /// <summary>ExportAsSqlScript: the script is run on an empty database holding the instrument's Measurement, Tags, Groups and
    /// GroupData tables (their columns those of the DataStorage.Schema rows), and the stored rows are checked against the saved input.</summary>
    public class SqlScriptTests
    {
        /// <summary>
        /// Four CREATE statements in one string. Stored puts them in front of the script so both
        /// run as one command. Apart from the REAL Concentration and the INTEGER DateTime and
        /// WibTypes, every column is TEXT.
        /// </summary>
        private const string Tables =
            "CREATE TABLE Measurement (_id TEXT PRIMARY KEY, AppType TEXT, AppTypeSearchable TEXT, BlankId TEXT, Blob TEXT, Concentration REAL, DateTime INTEGER,"
            + " ExperimentId TEXT, ExperimentSetupId TEXT, MeasurementType TEXT, WibStatus TEXT, WibTypes INTEGER, ExperimentName TEXT, BenchSerialNumber TEXT);"
            + "CREATE TABLE Tags (_id TEXT PRIMARY KEY, Label TEXT, MeasurementId TEXT, Tags TEXT);"
            + "CREATE TABLE Groups (_id TEXT PRIMARY KEY, GroupDataId TEXT, GroupId TEXT, GroupKey TEXT, ItemSpecificData TEXT, MeasurementId TEXT);"
            + "CREATE TABLE GroupData (_id TEXT PRIMARY KEY, BlobData TEXT);";

        /// <summary>What every test reads back: the measurement rows in time order, the tags, the groups and the group data.</summary>
        private static readonly string[] TableQueries =
        {
            "SELECT _id, AppType, AppTypeSearchable, BlankId, MeasurementType, Concentration FROM Measurement ORDER BY DateTime, rowid",
            "SELECT MeasurementId, Tags FROM Tags",
            "SELECT MeasurementId, GroupId, GroupDataId, GroupKey, ItemSpecificData FROM Groups ORDER BY rowid",
            "SELECT _id, BlobData FROM GroupData"
        };

        /// <summary>
        /// Guid.Empty as text. The blank's row uses it as _id and BlankId, Diagnostics rows use it
        /// as BlankId, and REPLICATE group rows use it as GroupDataId.
        /// </summary>
        private static readonly string Empty = Guid.Empty.ToString();

        private static Guid Save(Engine engine, string type, string name, Dictionary<string, object> blob, string appType, string searchable, Guid blank = default,
            float concentration = 0)
        {
            // Only reorders the arguments: ExportTests.Save takes searchable before blank and
            // appType.
            return ExportTests.Save(engine, type, name, blob, searchable, blank, appType, concentration);
        }

        private static Guid SaveBlank(Engine engine, string appType, string searchable)
        {
            // A blank's blob holds nothing but a three-point vector of zeros.
            return Save(engine, "Blank", "Blank", new Dictionary<string, object> { ["IDataVector"] = Vector("Blank", "[0,0,0]") }, appType, searchable);
        }

        private static void Tag(Engine engine, params string[] tags)
        {
            // Tags the statically imported ExperimentId, which the saved measurements belong to,
            // and renames it to "Run".
            engine.Send("IExperimentNameTagsUpdateEvent", "ExperimentNameTagsUpdateCommand", new { ExperimentId, NewExperimentName = "Run", Tags = tags, MeasurementCount = 3 });
        }

        /// <summary>Exports the experiment as SQL script, runs the script after its version line on an empty database with the four tables,
        /// and returns the rows the table queries and the given ones read there, their cells as invariant text.</summary>
        internal static string[][][] Stored(Engine engine, string majorType, string type, params string[] queries)
        {
            // The first exported line must be the version header with its CRLF. It is skipped
            // before running the script, because SQLite does not accept a line starting with '#'.
            var script = Lines(Export(engine, majorType, type, "ExportAsSqlScript"), "ExportAsSqlScript");
            Assert.Equal("#Version:1\r\n", script[0]);
            // An in-memory database exists only while this connection is open, so every call
            // starts empty.
            using (var connection = new SqliteConnection("Data Source=:memory:"))
            {
                connection.Open();
                var command = connection.CreateCommand();
                // The lines are joined without separators, and one ExecuteNonQuery runs all CREATE
                // and script statements.
                command.CommandText = Tables + string.Concat(script.Skip(1));
                command.ExecuteNonQuery();
                // The same command object is reused for every query. The final ToArray forces all
                // the lazy selects while the connection is still open; without it, the queries
                // would run after disposal.
                return TableQueries.Concat(queries).Select(query =>
                {
                    command.CommandText = query;
                    var rows = new List<string[]>();
                    using (var reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            // Cells are converted with the invariant culture, so REAL values read
                            // the same on any machine. For example, the blank's concentration 0
                            // reads as "0", and 0.5 reads as "0.5".
                            rows.Add(Enumerable.Range(0, reader.FieldCount).Select(i => Convert.ToString(reader.GetValue(i), CultureInfo.InvariantCulture)).ToArray());
                        }
                    }
                    return rows.ToArray();
                }).ToArray();
            }
        }

        private static string BlobOf(Guid id)
        {
            // The Guid is concatenated straight into the SQL; its text is only hex digits and
            // dashes.
            return "SELECT Blob FROM Measurement WHERE _id = '" + id + "'";
        }

        /// <summary>The stored blob (JSON text) read by a BlobOf query.</summary>
        private static JsonElement Json(string[][] rows)
        {
            // Single fails if the id matched no row or several.
            return JsonDocument.Parse(Assert.Single(rows)[0]).RootElement;
        }

        /// <summary>The title (key 5) of a stored vector.</summary>
        private static string Title(JsonElement blob)
        {
            // The vector is serializer text holding an int-keyed map. A blob without IDataVector
            // yields an empty title, which the camera diagnostics case depends on.
            return blob.TryGetProperty("IDataVector", out var vector) ? TypeSerializer.DeserializeFromString<Dictionary<int, string>>(vector.GetString())[5] : "";
        }

        /// <summary>Each measurement row has one Tags row with the experiment's tags.</summary>
        private static void AssertTags(string[][][] stored, params string[] expected)
        {
            // Comparing the sorted ids on both sides rules out a missing or extra tag row.
            Assert.Equal(stored[0].Select(m => m[0]).OrderBy(i => i), stored[1].Select(t => t[0]).OrderBy(i => i));
            // Tags are stored joined by '|' and compared without regard to order. NucleicAcid tags
            // "Liver" but expects "liver".
            Assert.All(stored[1], t => Assert.Equal(expected.OrderBy(x => x), t[1].Split('|').OrderBy(x => x)));
        }

        /// <summary>The blank's row (stored with the empty id) then the samples' rows pointing to the blank, with their type and concentration.</summary>
        private static void AssertRows(string[][][] stored, string appType, string searchable, Guid blank, params (Guid Id, string Type, float Concentration)[] samples)
        {
            // Rows come back in DateTime order: first the blank, with Empty as _id and BlankId and
            // concentration "0", then the samples. Each sample has the expected id, the blank as
            // BlankId, its type and its invariant concentration; for example, 512.3f must read
            // back as "512.3".
            Assert.Equal(new[] { new[] { Empty, appType, searchable, Empty, "Blank", "0" } }.Concat(samples.Select(s =>
                new[] { s.Id.ToString(), appType, searchable, blank.ToString(), s.Type, s.Concentration.ToString(CultureInfo.InvariantCulture) })), stored[0]);
        }

        [Fact]
        public void NucleicAcidRowsCarryTheQuantAsResultsAndTheMergedDeconvolution()
        {
            using (var engine = new Engine())
            {
                // The blank's app type is the major type; its searchable type is dsDNA.
                var blank = SaveBlank(engine, "NucleicAcid", "dsDNA");
                // Only S1 carries a Species workflow argument and a 260/280 ratio; its stored blob
                // is the one inspected below.
                var s1Blob = Blob("S1", "[230,260,280]", "[0.5,1.0,0.52]", new Dictionary<string, string> { ["applicationtype"] = "dsDNA", ["Species"] = "dsDNA" },
                    new Dictionary<string, string> { ["Nucleic Acid"] = "50", ["Nucleic AcidUnit"] = "ng/uL", ["260/280"] = "1.92", ["Nucleic AcidFactor"] = "50" });
                // Local factory for one alert holding a single deconvolution result with one
                // spectrum and one result value.
                AnalysisAlertMetaData Alert(AnalysisMetaDataType type, string spectrum, string result, double value) => new AnalysisAlertMetaData
                {
                    MetaDataType = type, DeconvolutionResults = new List<DeconvolutionResult> { new DeconvolutionResult
                    {
                        ComponentName = spectrum, Spectra = new Dictionary<string, object> { [spectrum] = "[1,2]" }, Results = new Dictionary<string, object> { [result] = value }
                    } }
                };
                // The alert list goes into the blob as serializer text. Export must turn it into
                // WibAnalysisResults_Deconvolution and remove AlertMetaDataList.
                s1Blob["AlertMetaDataList"] = TypeSerializer.SerializeToString(new List<AnalysisAlertMetaData>
                {
                    Alert(AnalysisMetaDataType.ContaminantMetaData, "ContaminantRnaSpectrum", "ContaminantRnaAbs", 0.1),
                    Alert(AnalysisMetaDataType.DnaRnaMetaData, "DnaCorrectedSpectrum", "DnaCorrectedCon", 45)
                });
                var s1 = Save(engine, "Sample", "S1", s1Blob, "NucleicAcid", "dsDNA", blank, 50);
                var s2 = Save(engine, "Sample", "S2", Blob("S2", "[230,260,280]", "[0.3,0.6,0.3]", new Dictionary<string, string> { ["applicationtype"] = "dsDNA" },
                    new Dictionary<string, string> { ["Nucleic Acid"] = "30", ["Nucleic AcidUnit"] = "ng/uL" }), "NucleicAcid", "dsDNA", blank, 30);
                Tag(engine, "Liver", "kidney");

                var stored = Stored(engine, "NucleicAcid", "dsDNA", BlobOf(s1));

                // The row's AppType joins the major type and the type with '^'. AppTypeSearchable
                // keeps dsDNA.
                AssertRows(stored, "NucleicAcid^dsDNA", "dsDNA", blank, (s1, "Sample", 50), (s2, "Sample", 30));
                AssertTags(stored, "liver", "kidney");
                // Nucleic acid rows produce no Groups or GroupData rows.
                Assert.Empty(stored[2]);
                Assert.Empty(stored[3]);
                // Index 4 holds the extra BlobOf(s1) query.
                var blob = Json(stored[4]);
                Assert.Contains("<GROUP Name=\"Nucleic Acid\" DisplayName=\"Nucleic Acid\"><ITEM Name=\"Nucleic Acid\"", blob.GetProperty("quant").GetString());
                // Stored WorkflowArgs is JSON. The Species argument appears as SelectedSpecies.
                Assert.Equal("{\"applicationtype\":\"dsDNA\",\"samplename\":\"S1\",\"SelectedSpecies\":\"dsDNA\"}", blob.GetProperty("WorkflowArgs").GetString());
                var deconvolution = blob.GetProperty("WibAnalysisResults_Deconvolution");
                // RnaYhat equals the contaminant absorbance of 0.1 given above. Both values come
                // back as strings.
                Assert.Equal(new[] { "0.9", "0.1" }, new[] { "PureAvrConc", "RnaYhat" }.Select(k => deconvolution.GetProperty("WibResults").GetProperty(k).GetString()));
                // Three spectrum names are expected, sorted, although the alerts above carried
                // only two spectra.
                Assert.Equal(new[] { "ContaminantRnaSpectrum", "DnaOrRnaSpectrum", "PureSpectrum" },
                    deconvolution.GetProperty("WibSpectra").EnumerateObject().Select(p => p.Name).OrderBy(n => n));
                Assert.False(blob.TryGetProperty("AlertMetaDataList", out _));
            }
        }

        [Fact]
        public void MicroarrayRowsTakeTheirAppTypeFromTheMeasurementAndCarryTheDyesAsResults()
        {
            using (var engine = new Engine())
            {
                // Local factory for a microarray sample. useanalyticalwavelength is True with
                // analyticalwavelength 750, and the quant includes Dye 1 values.
                Dictionary<string, object> Sample(string name, string conc) => Blob(name, "[260,280,550]", "[10.2,5.3,0.6]",
                    new Dictionary<string, string> { ["applicationtype"] = "MicroArray", ["useanalyticalwavelength"] = "True", ["analyticalwavelength"] = "750" },
                    new Dictionary<string, string> { ["Nucleic Acid"] = conc, ["Nucleic AcidUnit"] = "ng/uL", ["Dye 1"] = "4.12", ["Dye 1 Abs"] = "0.618" });
                var blank = SaveBlank(engine, "MicroArray", "MicroArray");
                // The two samples are saved with different AppType spellings. AssertRows below
                // still expects "MicroArray^MicroArray" for both rows.
                var s1 = Save(engine, "Sample", "S1", Sample("S1", "512.3"), "MicroArray^MicroArray", "MicroArray", blank, 512.3f);
                var s2 = Save(engine, "Sample", "S2", Sample("S2", "256.1"), "MicroArray", "MicroArray", blank, 256.1f);
                Tag(engine, "chip");

                var stored = Stored(engine, "MicroArray", "MicroArray", BlobOf(s1));

                AssertRows(stored, "MicroArray^MicroArray", "MicroArray", blank, (s1, "Sample", 512.3f), (s2, "Sample", 256.1f));
                AssertTags(stored, "chip");
                // Microarray rows produce no Groups rows.
                Assert.Empty(stored[2]);
                var blob = Json(stored[4]);
                // The dye value becomes a double result item in quant.
                Assert.Contains("ResultType=\"Dye 1\" Type=\"double\">4.12</ITEM>", blob.GetProperty("quant").GetString());
                var args = JsonDocument.Parse(blob.GetProperty("WorkflowArgs").GetString()).RootElement;
                // The analytical wavelength 750 is written twice, as backgroundcorrectionwl and as
                // analyticalwavelength, and useanalyticalwavelength True appears as
                // usebackgroundcorrection True.
                Assert.Equal(new[] { "750", "True", "750" }, new[] { "backgroundcorrectionwl", "usebackgroundcorrection", "analyticalwavelength" }.Select(k => args.GetProperty(k).GetString()));
            }
        }

        [Theory]
        [InlineData("ProteinA280", "Protein A280")]
        [InlineData("ProteinsAndLabels", "Proteins and Labels")]
        public void ProteinRowsCarryTheirQuantAsResults(string type, string result)
        {
            using (var engine = new Engine())
            {
                // The result key ("Protein A280" or "Proteins and Labels") names the concentration
                // in quant, and it must reappear as the ResultType of the stored item.
                Dictionary<string, object> Sample(string name, string conc) => Blob(name, "[205,260,280]", "[2.05,0.48,0.84]",
                    new Dictionary<string, string> { ["applicationtype"] = type, ["sampletype"] = "Bsa" }, new Dictionary<string, string> { [result] = conc, ["A280"] = "0.84" });
                var blank = SaveBlank(engine, type, type);
                var s1 = Save(engine, "Sample", "S1", Sample("S1", "1.25"), type, type, blank, 1.25f);
                var s2 = Save(engine, "Sample", "S2", Sample("S2", "0.5"), type, type, blank, 0.5f);
                Tag(engine, "serum");

                var stored = Stored(engine, type, type, BlobOf(s1));

                AssertRows(stored, type + "^" + type, type, blank, (s1, "Sample", 1.25f), (s2, "Sample", 0.5f));
                AssertTags(stored, "serum");
                Assert.Empty(stored[2]);
                // S1's concentration of 1.25 must be stored as a double result under that
                // ResultType.
                Assert.Contains("ResultType=\"" + result + "\" Type=\"double\">1.25</ITEM>", Json(stored[4]).GetProperty("quant").GetString());
            }
        }

        [Theory]
        [InlineData("DiagnosticsCamera", "", "PcModeDiagnosticsImageCheck.ImageCapture.ImageCaptureResult", "{Sharpness:0.9}", null, null)]
        [InlineData("DiagnosticsIntensityCheck", "PcMeasureDiagnosticsIntensityCheck.MeasureIntensity.Sample", "PcMeasureDiagnosticsIntensityCheck.AnalyzeIntensity.AnalysisResult",
            "{UVStatus:Pass,VisStatus:Pass,BiasStatus:Fail}", "DIAGNOSTICSINTENSITY", "Diagnostics_Intensity", "Bias", "UV", "Vis")]
        [InlineData("DiagnosticsPV", "PcMeasureDiagnosticsPV.MeasurePV.", "PcMeasureDiagnosticsPV.AnalyzePV.AnalysisResult",
            "{PVState:Pass}", "DIAGNOSTICSPV", "Diagnostics_Pv", "1000d", "200d", "100d", "50d", "30d")]
        public void DiagnosticsRowsSplitEachSampleIntoItsVectorsGroupedPerSample(string type, string vectorKey, string resultKey, string result, string groupKey,
            string dataKey, params string[] titles)
        {
            using (var engine = new Engine())
            {
                // Two replicate groups, one per sample. This is how the group rows can tell which
                // sample a split row came from.
                var groups = new[] { Guid.NewGuid().ToString(), Guid.NewGuid().ToString() };
                Dictionary<string, object> Sample(string name, string group)
                {
                    var blob = new Dictionary<string, object> { [resultKey] = result, ["WorkflowArgs"] = Jsv(("samplename", name), ("replicategroupid", group)) };
                    foreach (var title in titles)
                    {
                        // key 6 (acquisition time) directly after the title, which the split looks for
                        blob[vectorKey + title] = Vector(title, "[1,1,1]").TrimEnd('}') + ",6:2024-03-01T10:15:00.0000000Z}";
                    }
                    return blob;
                }
                // No blank is saved, so every row must carry Empty as BlankId.
                var samples = new[] { Save(engine, "Sample", "S1", Sample("S1", groups[0]), "Diagnostics", type), Save(engine, "Sample", "S2", Sample("S2", groups[1]), "Diagnostics", type) };
                Tag(engine, "service");

                // The extra query reads every blob in the same order as stored[0], so stored[4][i]
                // belongs to rows[i].
                var stored = Stored(engine, "Diagnostics", type, "SELECT Blob FROM Measurement ORDER BY DateTime, rowid");

                var rows = stored[0];
                // With no titles (the camera case) each sample stays one row, stood for by a
                // single empty title.
                var sampleTitles = titles.Length > 0 ? titles : new[] { "" };
                // Rows per sample. For example, PV has five titles, so rows 0 to 4 belong to S1
                // and rows 5 to 9 to S2, and rows[perSample] is S2's first row.
                var perSample = sampleTitles.Length;
                // Each split row's blob holds one vector, in title order, and the list repeats for
                // the second sample.
                Assert.Equal(sampleTitles.Concat(sampleTitles), stored[4].Select(b => Title(JsonDocument.Parse(b[0]).RootElement)));
                // Each sample's first row keeps the measurement's own id.
                Assert.Equal(new[] { samples[0].ToString(), samples[1].ToString() }, new[] { rows[0][0], rows[perSample][0] });
                Assert.All(rows, r => Assert.Equal(new[] { "Diagnostics^" + type, type, Empty, "Sample" }, r.Skip(1).Take(4)));
                AssertTags(stored, "service");
                // In the camera case there are no groups; the result text is moved into
                // DiagnosticsImageData of the blob instead.
                if (groupKey == null)
                {
                    Assert.Contains("Sharpness", JsonDocument.Parse(stored[4][0][0]).RootElement.GetProperty("DiagnosticsImageData").GetString());
                    Assert.Empty(stored[2]);
                    return;
                }
                // One GroupData id per sample, in order of first appearance.
                var dataIds = stored[2].Select(g => g[2]).Distinct().ToArray();
                // Row i belongs to sample i / perSample. For intensity, which has three titles,
                // row 4 belongs to sample 1. Each row gets that sample's replicate group and
                // GroupData id, the groupKey, and empty ItemSpecificData.
                Assert.Equal(rows.Select((r, i) => new[] { r[0], groups[i / perSample], dataIds[i / perSample], groupKey, "" }), stored[2]);
                // Each GroupData row wraps the sample's analysis result text as a JSON string
                // value under dataKey.
                Assert.Equal(dataIds.Select(id => new[] { id, "{\"" + dataKey + "\":\"" + result + "\"}" }).OrderBy(d => d[0]), stored[3].OrderBy(d => d[0]));
            }
        }

        [Fact]
        public void UvVisRowsShareTheLastSamplesWavelengthsAndItsReplicateGroup()
        {
            using (var engine = new Engine())
            {
                var group = Guid.NewGuid().ToString();
                var blank = SaveBlank(engine, "UVVis", "UVVis");
                // Neither sample is saved with the blank's id, yet AssertRows below expects both
                // rows to point to it. S1 lists only wavelength 260.
                var s1 = Save(engine, "Sample", "S1", Blob("S1", "[260,280,340]", "[0.5,0.25,0.01]",
                    new Dictionary<string, string> { ["applicationtype"] = "UVVis", ["uvvislist"] = "[260]", ["replicategroupid"] = group }, null, (9, "0.5")),
                    "UVVis", "UVVis", concentration: 0.5f);
                // S2 lists 260 and 280 and carries DynamicColumns. Because S2 is the last sample,
                // its list is the one shared by the group.
                var s2 = Save(engine, "Sample", "S2", Blob("S2", "[260,280,340]", "[1.5,1.25,1]",
                    new Dictionary<string, string> { ["applicationtype"] = "UVVis", ["uvvislist"] = "[260,280]", ["replicategroupid"] = group, ["DynamicColumns"] = "[a]" }, null),
                    "UVVis", "UVVis", concentration: 1.5f);
                Tag(engine, "buffer");

                var stored = Stored(engine, "UVVis", "UVVis", BlobOf(s1), BlobOf(s2));

                AssertRows(stored, "UVVis^UVVis", "UVVis", blank, (s1, "Sample", 0.5f), (s2, "Sample", 1.5f));
                AssertTags(stored, "buffer");
                // The whole replicate group shares one GroupData row.
                var data = Assert.Single(stored[3]);
                Assert.Equal(new[] { new[] { s1.ToString(), group, data[0], "UVVIS", "" }, new[] { s2.ToString(), group, data[0], "UVVIS", "" } }, stored[2]);
                // The shared wavelengths are the last sample's [260,280], not S1's [260].
                Assert.Equal("{\"UVVisWavelengths\":\"[260,280]\"}", data[1]);
                var blobs = new[] { Json(stored[4]), Json(stored[5]) };
                // The pathlength is stored as a number here, unlike the "0" string in the
                // Chemometrics case.
                Assert.Equal(new[] { 500, 1000 }, blobs.Select(b => b.GetProperty("LongestPedestalPathlength").GetInt32()));
                var args = blobs.Select(b => JsonDocument.Parse(b.GetProperty("WorkflowArgs").GetString()).RootElement).ToArray();
                // S1's own list is replaced by the shared [260,280], and DynamicColumns is removed
                // from S2's arguments.
                Assert.All(args, a => Assert.Equal("[260,280]", a.GetProperty("uvvislist").GetString()));
                Assert.False(args[1].TryGetProperty("DynamicColumns", out _));
            }
        }

        [Theory]
        [InlineData("Customs", "CustomMethodWithStandards", "Customs^CustomMethodWithStandards", 25)]
        [InlineData("Customs", "CustomMethodWithFormula", "Customs^Customs", 25)]
        [InlineData("Colorimetrics", "ProteinBCA", "Colorimetrics^ProteinBCA", 250)]
        public void StandardsAreGroupedWithTheirConcentrationAndCurveAndByReplicate(string majorType, string type, string appType, float standardConcentration)
        {
            using (var engine = new Engine())
            {
                // Customs and Colorimetrics keep the standard's data in different places; this
                // flag picks the layout throughout the test.
                var custom = majorType == "Customs";
                // A linear standard-curve method with one standard at concentration 25. Only the
                // custom standard's arguments embed it.
                var method = TypeSerializer.SerializeToString(new CustomMethodParametersInfo
                {
                    MethodName = "Nitrate", ResultName = "Nitrate", IsStandardCurveMethod = true, CurveType = CurveType.Linear,
                    StandardList = new List<StandardInfo> { new StandardInfo { StandardConcentration = 25 } }
                });
                var (standardGroup, replicateGroup) = (Guid.NewGuid().ToString(), Guid.NewGuid().ToString());
                // Custom results go under AnalysisResult, colorimetric ones under quant. Either
                // key must be absent from the stored standard blob.
                Dictionary<string, object> Measurement(string name, string args, string results) => new Dictionary<string, object>
                {
                    ["IDataVector"] = Vector(name, "[0.5,0.45,0.4]"), ["WorkflowArgs"] = args, [custom ? "AnalysisResult" : "quant"] = results
                };
                // a custom standard takes its group from uvvisgroupid and its concentration from the method, a colorimetric one from its own pairs
                var standardArgs = custom
                    ? Jsv(("IsStandardSample", "True"), ("standardid", "0"), ("uvvisgroupid", standardGroup), ("replicategroupid", replicateGroup),
                        ("MethodParams", Jsv(("CustomMethod_Params", method))))
                    : Jsv(("IsStandardSample", "True"), ("standardgroupid", standardGroup), ("replicategroupid", replicateGroup), ("fittype", "Linear"));
                // The pair text is copied unchanged into ConcentrationXYPairs of the curve row, so
                // its content is never parsed by the test.
                var pairs = custom ? "{1:[0.2,0.45],2:[10,25]}" : "{2:[250],3:[0.44]}";
                var blank = SaveBlank(engine, majorType, type);
                // The standard is saved as a "Sample". Export must mark its row as "Standard",
                // with the concentration from InlineData: 25 for Customs, 250 for BCA.
                var standard = Save(engine, "Sample", "Std1", Measurement("Std1", standardArgs, Jsv(("absconcpairs", pairs), ("r2value", "0.99"))),
                    majorType, type, blank, standardConcentration);
                var sample = Save(engine, "Sample", "S1", Measurement("S1", Jsv(("IsStandardSample", "False")),
                    custom ? Jsv(("ConcentrationRaw", "31.25"), ("AnalysisWL", "0.45")) : Jsv(("ProteinBCA", "31.25"), ("A562", "0.45"))), majorType, type, blank, 31.25f);
                Tag(engine, "assay");

                var stored = Stored(engine, majorType, type, BlobOf(standard));

                // CustomMethodWithFormula is expected as "Customs^Customs", not as major type
                // joined with its own type.
                AssertRows(stored, appType, type, blank, (standard, "Standard", standardConcentration), (sample, "Sample", 31.25f));
                AssertTags(stored, "assay");
                var data = Assert.Single(stored[3]);
                // Only the standard gets group rows. It gets a STANDARD row pointing to the
                // curve's GroupData with its concentration as ItemSpecificData, and a REPLICATE
                // row with Empty as GroupDataId and no item data.
                Assert.Equal(new[]
                {
                    new[] { standard.ToString(), standardGroup, data[0], "STANDARD", standardConcentration.ToString(CultureInfo.InvariantCulture) },
                    new[] { standard.ToString(), replicateGroup, Empty, "REPLICATE", "" }
                }, stored[2]);
                var curve = JsonDocument.Parse(data[1]).RootElement;
                // The curve type Linear is stored lowercase as "linear", next to the copied pairs
                // and the R² value.
                Assert.Equal(new[] { pairs, "0.99", "linear" }, new[] { "ConcentrationXYPairs", "R2Value", "Curvetype" }.Select(k => curve.GetProperty(k).GetString()));
                var blob = Json(stored[4]);
                Assert.False(blob.TryGetProperty("AnalysisResult", out _) || blob.TryGetProperty("quant", out _));
            }
        }

        [Fact]
        public void OtherApplicationsKeepTheirBlobAndQuoteTheMethodParametersKey()
        {
            using (var engine = new Engine())
            {
                // Chemometrics quant XML must come back unchanged.
                var quant = "<PARAM Name=\"Results\"><GROUP Name=\"Components\"><ITEM Name=\"Glucose\" Type=\"double\">1.5</ITEM></GROUP></PARAM>";
                var args = Jsv(("applicationtype", "Chemometrics"), ("MethodParams", Jsv(("ChemometricMethod_Params", "{MethodName:Sugars}"))));
                Dictionary<string, object> Sample(string name) => new Dictionary<string, object> { ["IDataVector"] = Vector(name, "[0.6,0.55,0.5]"), ["WorkflowArgs"] = args, ["quant"] = quant };
                var blank = SaveBlank(engine, "Chemometrics", "Chemometrics");
                var s1 = Save(engine, "Sample", "S1", Sample("S1"), "Chemometrics", "Chemometrics", blank, 1.5f);
                var s2 = Save(engine, "Sample", "S2", Sample("S2"), "Chemometrics", "Chemometrics", blank, 2.5f);
                Tag(engine, "juice");

                var stored = Stored(engine, "Chemometrics", "Chemometrics", BlobOf(s1));

                AssertRows(stored, "Chemometrics^Chemometrics", "Chemometrics", blank, (s1, "Sample", 1.5f), (s2, "Sample", 2.5f));
                AssertTags(stored, "juice");
                Assert.Empty(stored[2]);
                var blob = Json(stored[4]);
                Assert.Equal(quant, blob.GetProperty("quant").GetString());
                // Only the key of the nested method parameters gets quoted; the rest of the
                // WorkflowArgs text is kept as saved.
                Assert.Equal(args.Replace("ChemometricMethod_Params", "\"ChemometricMethod_Params\""), blob.GetProperty("WorkflowArgs").GetString());
                // Here the pathlength is the string "0".
                Assert.Equal("0", blob.GetProperty("LongestPedestalPathlength").GetString());
            }
        }

        [Fact]
        public void AUvVisSampleWithoutItsWavelengthListFailsTheScript()
        {
            using (var engine = new Engine())
            {
                // A UVVis sample with no uvvislist and no blank.
                Save(engine, "Sample", "S1", Blob("S1", "[260,280]", "[0.5,0.25]", new Dictionary<string, string> { ["applicationtype"] = "UVVis" }, null), "UVVis", "UVVis");

                // Instead of a script, the export answers IsExported false.
                Assert.False(Export(engine, "UVVis", "UVVis", "ExportAsSqlScript").GetProperty("IsExported").GetBoolean());
            }
        }
    }
}
