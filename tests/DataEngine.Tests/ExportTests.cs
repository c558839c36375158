/*
 * Tests the export command over measurements saved to one experiment, checking the tab-separated
 * lines each export type produces. Vector and Blob build blobs in the TypeSerializer (JSV) form
 * the instrument stores, keyed by the numbered fields of a data vector. Save stores a blob through
 * MeasurementSavingRequestCommand and fails the test if the save is refused. Export then requests
 * one or more export types, and Lines or Table pull one type's lines out of the reply.
 * ExperimentId is static, but each test has its own database, so an export sees only the
 * measurements that test saved.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using NServiceKit.Text;
using Pegasus.Common.Utilities;
using Xunit;

namespace DataEngine.Tests
{
    public class ExportTests
    {
        internal static readonly Guid ExperimentId = Guid.NewGuid();

        internal static string Vector(string title, string ys, string calibration = null)
        {
            // Field 1 holds the wavelengths, 2 the y values, 4 the y label and 5 the title.
            var fields = new Dictionary<int, string> { [1] = "[220,230,240]", [2] = ys, [4] = "Absorbance", [5] = title };
            if (calibration != null)
            {
                // Field 13 carries a wavelength calibration, which the raw-scan export prints as a
                // line of its own: "[190,0.5]" becomes "Wavelength calibration\t190\t0.5".
                fields[13] = calibration;
            }
            return TypeSerializer.SerializeToString(fields);
        }

        internal static Guid Save(Engine engine, string type, string name, Dictionary<string, object> blob, string appTypeSearchable = null, Guid blankId = default,
            string appType = "UVVis", float concentration = 0)
        {
            // AdditionalInfo supplies the application, instrument and sample name stored alongside
            // the blob. Every saved measurement here reports UVVis, whatever appType says.
            var info = new Dictionary<string, string>
            {
                ["applicationtype"] = "UVVis", ["searchableappname"] = "UVVis", ["serialnumber"] = "AZ1",
                ["softwareversion"] = "1", ["firmwareversion"] = "1", ["samplename"] = name
            };
            var id = Guid.NewGuid();
            // blankId defaults to the empty Guid. The blob dictionary is serialized to bytes by
            // the TypeSerializer extension.
            var saved = engine.Send("IMeasurementSavingResultsEvent", "MeasurementSavingRequestCommand", new
            {
                MeasurementTO = new { Id = id, ExperimentId, AppType = appType, AppTypeSearchable = appTypeSearchable, BlankId = blankId, MeasurementType = type, SampleName = name,
                    DateTime = DateTime.Now.Ticks, Concentration = concentration, Blob = blob.SerializeToBytes() },
                AdditionalInfo = info
            });
            // Checked here so that a later export failure cannot be caused by a refused save.
            Assert.True(saved.GetProperty("IsSaved").GetBoolean());
            return id;
        }

        internal static JsonElement Export(Engine engine, string majorType, string type, params string[] exportTypes)
        {
            // Each entry in exportTypes can become a key of ExportedData in the reply.
            return engine.Send("IExportedEvent", "ExportCommand", new
            {
                ExportDataParameter = new { ExportTypes = exportTypes, ExperimentId = ExperimentId.ToString(), ApplicationMajorType = majorType, ApplicationType = type }
            });
        }

        internal static string[] Lines(JsonElement exported, string exportType)
        {
            Assert.True(exported.GetProperty("IsExported").GetBoolean());
            // Returns that type's lines only after IsExported is confirmed.
            return exported.GetProperty("ExportedData").GetProperty(exportType).EnumerateArray().Select(l => l.GetString()).ToArray();
        }

        /// <summary>A sample blob as the instrument stores it: spectrum (with the given extra vector keys), workflow arguments,
        /// quant results when given (a JSV dictionary, or the PARAM XML text).</summary>
        internal static Dictionary<string, object> Blob(string name, string xs, string ys, Dictionary<string, string> args, object quant,
            params (int Key, string Value)[] vector)
        {
            // Fields 1 to 6 give x values, y values, both axis labels, the title and a fixed
            // timestamp. The extra vector pairs then add keys or overwrite these.
            var fields = new Dictionary<int, string> { [1] = xs, [2] = ys, [3] = "Wavelength (nm)", [4] = "Absorbance", [5] = name, [6] = "2024-03-01T10:15:00.0000000Z" };
            foreach (var (key, value) in vector)
            {
                fields[key] = value;
            }
            // Writes the sample name into the caller's dictionary, so the args passed in are
            // changed.
            args["samplename"] = name;
            var blob = new Dictionary<string, object>
            {
                ["IDataVector"] = TypeSerializer.SerializeToString(fields),
                ["WorkflowArgs"] = TypeSerializer.SerializeToString(args)
            };
            if (quant != null)
            {
                // A string quant is stored as it is, including the empty string one test uses.
                // Anything else is cast to a string dictionary and serialized, so any other type
                // throws InvalidCastException.
                blob["quant"] = quant as string ?? TypeSerializer.SerializeToString((Dictionary<string, string>)quant);
            }
            return blob;
        }

        /// <summary>The scan table's (or report's) header lines and its rows without their date column.</summary>
        internal static (string[] Header, string[][] Rows) Table(Engine engine, string majorType, string type, string exportType = "ExportAsRawScanTbl")
        {
            var lines = Lines(Export(engine, majorType, type, exportType), exportType);
            // The first three lines are the header. Each later line is split on tabs and its first
            // column, the date, is dropped, so Rows[0][0] is the sample name.
            return (lines.Take(3).ToArray(), lines.Skip(3).Select(l => l.Split('\t').Skip(1).ToArray()).ToArray());
        }

        [Fact]
        public void RawScanExportListsTheSavedSpectrumOfEachSample()
        {
            using (var engine = new Engine())
            {
                // The blank is saved first but produces no block in the export below, which starts
                // with S1.
                Save(engine, "Blank", "Blank", new Dictionary<string, object> { ["IDataVector"] = Vector("Blank", "[0,0,0]") });
                Save(engine, "Sample", "S1", new Dictionary<string, object> { ["IDataVector"] = Vector("S1", "[0.512,0.431,0.25]", "[190,0.5]") });
                Save(engine, "Sample", "S2", new Dictionary<string, object> { ["IDataVector"] = Vector("S2", "[1.5,1.25,1]") });

                var lines = Lines(Export(engine, "UVVis", "UVVis", "ExportAsRawScan"), "ExportAsRawScan");

                // Wavelengths print with one decimal and absorbances with three, so 0.25 becomes
                // 0.250. Each block's second line is left out of the comparison. A following block
                // is separated by a "\r\n" line, while the last block ends with an empty line.
                Assert.Equal(new[] { "S1", "Wavelength (nm)\tAbsorbance", "Wavelength calibration\t190\t0.5", "220.0\t0.512", "230.0\t0.431", "240.0\t0.250", "\r\n" },
                    lines.Take(8).Where((l, i) => i != 1));
                Assert.Equal(new[] { "S2", "Wavelength (nm)\tAbsorbance", "220.0\t1.500", "230.0\t1.250", "240.0\t1.000", "" },
                    lines.Skip(8).Where((l, i) => i != 1));
            }
        }

        [Fact]
        public void AnExportTypeNotConfiguredIsLeftOut()
        {
            using (var engine = new Engine())
            {
                Save(engine, "Sample", "S1", new Dictionary<string, object> { ["IDataVector"] = Vector("S1", "[1,2,3]") });

                // ExportAsPdf is requested along with ExportAsRawScan.
                var exported = Export(engine, "UVVis", "UVVis", "ExportAsPdf", "ExportAsRawScan");

                // Only ExportAsRawScan appears in ExportedData. The other type is dropped without
                // even an empty key.
                Assert.Equal("ExportAsRawScan", Assert.Single(exported.GetProperty("ExportedData").EnumerateObject()).Name);
            }
        }

        [Fact]
        public void AnExperimentWithoutSamplesIsNotExported()
        {
            using (var engine = new Engine())
            {
                Save(engine, "Blank", "Blank", new Dictionary<string, object> { ["IDataVector"] = Vector("Blank", "[0,0,0]") });

                // A blank alone is not enough: with no sample, IsExported is false.
                Assert.False(Export(engine, "UVVis", "UVVis", "ExportAsRawScan").GetProperty("IsExported").GetBoolean());
            }
        }

        [Fact]
        public void ACommandWithoutItsParameterIsNotExported()
        {
            using (var engine = new Engine())
            {
                // No ExportDataParameter at all still yields an IExportedEvent, with IsExported
                // false.
                var exported = engine.Send("IExportedEvent", "ExportCommand", new { CorrelationId = Guid.NewGuid() });

                Assert.False(exported.GetProperty("IsExported").GetBoolean());
            }
        }

        [Fact]
        public void ColorimetricIndividualScansNameEachSampleWhoseNameIsPartOfAnother()
        {
            using (var engine = new Engine())
            {
                ScanTableMethodTests.SaveColorimetric(engine, "ProteinBCA");
                // Sets the Label of the most recently saved measurement to "S" directly in SQL, so
                // that name is a prefix of "S1".
                engine.Sql("UPDATE Measurement SET Label = 'S' WHERE DateTime = (SELECT MAX(DateTime) FROM Measurement)");

                var names = Export(engine, "Colorimetrics", "ProteinBCA", "ExportAsIndividualScans").GetProperty("IndividualFilenames").EnumerateArray();

                // The sample name is the second dash-separated part of each filename. "S" keeps
                // its own file next to "S1", in save order.
                Assert.Equal(new[] { "Std1", "S1", "S" }, names.Select(n => n.GetString().Split('-')[1]));
            }
        }

        [Theory]
        [InlineData("NucleicAcid", "dsDNA")]
        [InlineData("ProteinA280", "ProteinA280")]
        public void ASampleWithAnEmptyQuantEntryIsExportedWithoutItsResults(string majorType, string type)
        {
            using (var engine = new Engine())
            {
                // quant is the empty string, not an absent entry.
                Save(engine, "Sample", "S1", Blob("S1", "[260,280]", "[0.5,0.25]", new Dictionary<string, string>(), ""));

                // The sample is still exported: a single row whose first column is its name.
                Assert.Equal("S1", Assert.Single(Table(engine, majorType, type).Rows)[0]);
            }
        }

        [Theory]
        [InlineData("DiagnosticsPV", "PcMeasureDiagnosticsPV.MeasurePV.1000d", "PcMeasureDiagnosticsPV.MeasurePV.200d")]
        [InlineData("DiagnosticsIntensityCheck", "PcMeasureDiagnosticsIntensityCheck.MeasureIntensity.SampleUV", "PcMeasureDiagnosticsIntensityCheck.MeasureIntensity.SampleVis")]
        public void DiagnosticsExportListsTheVectorsStoredUnderTheirKeys(string type, string firstKey, string secondKey)
        {
            using (var engine = new Engine())
            {
                // Both vectors sit in one blob under the diagnostics keys for the type, with an
                // empty sample name.
                Save(engine, "Sample", "", new Dictionary<string, object> { [firstKey] = Vector("First", "[1,1,1]"), [secondKey] = Vector("Second", "[2,2,2]") });
                // a measurement without the diagnostics vectors adds no lines
                Save(engine, "Sample", "", new Dictionary<string, object> { ["WorkflowArgs"] = "{samplename:S2}" });

                var lines = Lines(Export(engine, "Diagnostics", type, "ExportAsRawScan"), "ExportAsRawScan");

                Assert.Equal(new[] { "First", "240.0\t1.000", "Second", "240.0\t2.000", "" },
                    new[] { lines[0], lines[5], lines[7], lines[12], lines[13] });
                Assert.Equal(14, lines.Length);
            }
        }
    }
}
