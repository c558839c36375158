/*
 * Checks two text exports: the NED text of an experiment and the DNA/RNA deconvolution CSV.
 * Measurements are saved and exports read through Save, Blob, Vector, Export, Lines and the shared
 * ExperimentId, imported statically from ExportTests. NED lines are prefix-tagged TypeSerializer
 * payloads that are deserialized and compared. Deconvolution rows are compared column by column,
 * the model columns against ModelByHand, which recomputes the model from the three arrays below.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using NServiceKit.Text;
using Pegasus.Backend.Core.DataObjects;
using Pegasus.Common.Contracts.AnalysisEngine;
using Xunit;
using static DataEngine.Tests.ExportTests;

namespace DataEngine.Tests
{
    /// <summary>NED export (ExportAsNed) and DNA/RNA deconvolution export (ExportAsDnaRnaDecon).</summary>
    public class NedAndDeconvolutionTests
    {
        // The numbers of the shipped model file EigenvectorModel/Data/DnaRnaDecon.evm.
        private static readonly double[][] Regression = { new[] { -5.0, 90, -120, 35 }, new[] { 5.0, -50, 110, -65 } };
        /// <summary>
        /// Both loading rows have length one (4 × 0.25 = 1) and are orthogonal (0.25 + 0.25 − 0.25
        /// − 0.25 = 0). Projecting onto them and multiplying back therefore gives the part of a
        /// spectrum the model explains.
        /// </summary>
        private static readonly double[][] Loadings = { new[] { 0.5, 0.5, 0.5, 0.5 }, new[] { 0.5, 0.5, -0.5, -0.5 } };
        /// <summary>
        /// Divisors of the squared scores in T2; 0.8 / 0.05 = 16, so the second score weighs 16
        /// times as much as the first.
        /// </summary>
        private static readonly double[] ScoreVariances = { 0.8, 0.05 };

        [Fact]
        public void NedTextCarriesTheExperimentItsMeasurementsAndAHashThatFollowsThem()
        {
            using (var engine = new Engine())
            {
                // Two samples with the same data vector, differing only in name.
                var ids = new[] { "S1", "S2" }.Select(name => Save(engine, "Sample", name, new Dictionary<string, object>
                {
                    ["IDataVector"] = Vector(name, "[0.512,0.431,0.25]"), ["WorkflowArgs"] = "{samplename:" + name + "}"
                })).ToArray();
                // Names and tags the experiment and signs it, so the experiment, tags and
                // signatures lines all have content.
                engine.Send(Engine.Line("ExperimentNameTagsUpdateCommand", new { ExperimentId, NewExperimentName = "Run", Tags = new[] { "liver" } }),
                    Engine.Line("ExperimentSignCommand", new { RecordId = ExperimentId, Signer = "ann", Reason = "Approved" }));

                var lines = Ned(engine);

                // The line order is idguid, experiment, tags, signatures, one measurement line per
                // sample, then hash. Each payload follows its prefix and is read back with
                // TypeSerializer.
                Assert.Equal("idguid:" + ExperimentId, lines[0]);
                Assert.Equal("Run", TypeSerializer.DeserializeFromString<Experiment>(lines[1].Substring("experiment:".Length)).ExperimentName);
                Assert.Equal("liver", Assert.Single(TypeSerializer.DeserializeFromString<List<Tag>>(lines[2].Substring("tags:".Length))).Name);
                Assert.Equal("ann", Assert.Single(TypeSerializer.DeserializeFromString<List<DigitalSignature>>(lines[3].Substring("signatures:".Length))).Signer);
                var measurements = lines.Skip(4).Take(2).Select(l => TypeSerializer.DeserializeFromString<Measurement>(l.Substring("measurement:".Length))).ToArray();
                // Measurement lines come in save order.
                Assert.Equal(ids, measurements.Select(m => m.Id));
                Assert.Equal(new[] { "S1", "S2" }, measurements.Select(m => m.BlobDictionary["SampleName"]));
                Assert.Equal(Vector("S2", "[0.512,0.431,0.25]"), measurements[1].BlobDictionary["IDataVector"]);
                // The hash covers the salt followed by the first six lines, each ended with CRLF.
                // Its SHA-256 bytes are read as a UTF-8 string, and any CR or LF in it is replaced
                // with _cr_ or _nl_, keeping the hash on one line.
                var hashed = Encoding.UTF8.GetBytes("HASH_SALT_PLACEHOLDER" + string.Concat(lines.Take(6).Select(l => l + "\r\n")));
                Assert.Equal("hash:" + Encoding.UTF8.GetString(SHA256.HashData(hashed)).Replace("\r", "_cr_").Replace("\n", "_nl_"), lines[6]);
                Assert.Equal(7, lines.Length);

                // Changes the sample name in S2's WorkflowArgs after the first export.
                engine.Send(Engine.Line("MeasurementBlobDataUpdateEvent", new
                {
                    MeasurementId = ids[1], BlobData = new Dictionary<string, string> { ["WorkflowArgs"] = "{samplename:S3}" }
                }));

                // Only S2's measurement line changed, yet the hash line differs, because the hash
                // covers every line before it.
                Assert.NotEqual(lines[6], Ned(engine)[6]);
            }
        }

        [Fact]
        public void NedOfMeasurementsWithoutTheirExperimentGivesTheExportersMessage()
        {
            using (var engine = new Engine())
            {
                // Saves a measurement under ExperimentId without sending any experiment command
                // here.
                engine.Send(Engine.Line("MeasurementSavingRequestCommand", new
                {
                    MeasurementTO = new { Id = Guid.NewGuid(), ExperimentId, MeasurementType = "Sample", AppType = "dsDNA" },
                    AdditionalInfo = new Dictionary<string, string>()
                }));

                // The export then yields a single text, the exporter's message naming the missing
                // id.
                Assert.Equal("Could not find the experiment by id " + ExperimentId, Assert.Single(Ned(engine)));
            }
        }

        [Fact]
        public void DeconvolutionLinesCarryTheModelAppliedToEachSampleAndItsNucleicAcidResults()
        {
            using (var engine = new Engine())
            {
                // The same absorbances as the two blobs, in the same order, so ModelByHand gets
                // the spectra the exporter reads.
                var spectra = new[] { new[] { 0.512, 1.012, 0.532, 0.012 }, new[] { 0.3, 0.6, 0.31, 0.0 } };
                var quant = new Dictionary<string, string> { ["Nucleic Acid"] = "50.6", ["Nucleic AcidUnit"] = "ng/uL", ["260/280"] = "1.923",
                    ["260/230"] = "2.0", ["A260"] = "1.0", ["A280"] = "0.52", ["Nucleic AcidFactor"] = "50" };
                var s1 = Blob("S1", "[230,260,280,340]", "[0.512,1.012,0.532,0.012]", new Dictionary<string, string>
                    { ["applicationtype"] = "dsDNA", ["beampath"] = "Pedestal", ["usebaselinecorrection"] = "True", ["baselinept1"] = "340" },
                    quant, (9, "1"));
                // Only S1 carries a deconvolution result; S2 has no alert metadata.
                s1["AlertMetaDataList"] = TypeSerializer.SerializeToString(new List<AnalysisAlertMetaData> { new AnalysisAlertMetaData
                {
                    MetaDataType = AnalysisMetaDataType.DeconvolutionResult,
                    DeconvolutionResults = new List<DeconvolutionResult> { new DeconvolutionResult { Spectra = new Dictionary<string, object>(),
                        Results = new Dictionary<string, object> { ["PureAvrConc"] = 0.9, ["PureConfidenceLevel"] = 95.5, ["ProteinConcentration"] = 0.25,
                            ["ProteinConfidenceLevel"] = "90" } } }
                } });
                var ids = new[]
                {
                    Save(engine, "Sample", "S1", s1),
                    Save(engine, "Sample", "S2", Blob("S2", "[230,260,280,340]", "[0.3,0.6,0.31,0.0]",
                        new Dictionary<string, string> { ["applicationtype"] = "dsDNA", ["beampath"] = "Cuvette" }, quant, (10, "10")))
                };

                var lines = Lines(Export(engine, "NucleicAcid", "dsDNA", "ExportAsDnaRnaDecon"), "ExportAsDnaRnaDecon");

                Assert.Equal(new[] { "Serial Number,", "Timestamp,UID,Model File,Sample Name ,yhat 1,yhat 2,T2,Q,ng/µL,A260/A280,A260/A230,A260,A280,Factor,"
                    + "Baseline,Location,PathLength,Corrected (ng/uL),Corrected %CV,Impurity 1,Impurity 1 A260,Impurity 1 %CV,Impurity 1 mM," }, lines.Take(2));
                // Every row ends in a comma, so splitting leaves a trailing empty field.
                var rows = lines.Skip(2).Select(l => l.Split(',')).ToArray();
                Assert.Equal(2, rows.Length);
                for (int i = 0; i < 2; i++)
                {
                    // Column 1 is the measurement id and column 2 the model file; column 0, the
                    // timestamp, is not checked.
                    Assert.Equal(new[] { ids[i].ToString(), "DnaRnaDecon.evm" }, rows[i].Skip(1).Take(2));
                    Assert.StartsWith("S" + (i + 1) + "_", rows[i][3]);
                    var expected = ModelByHand(spectra[i]);
                    for (int j = 0; j < 4; j++)
                    {
                        // The four model columns are parsed in the current culture and must match
                        // the hand computation to 9 decimal places.
                        Assert.Equal(expected[j], double.Parse(rows[i][4 + j], CultureInfo.CurrentCulture), 9);
                    }
                }
                // The quantities are rewritten as numbers ("2.0" becomes "2", "1.0" becomes "1").
                // With baseline correction on at point 340, the baseline reads 0 abs @ 340nm. The
                // stored result fills the corrected and impurity columns, with Protein at 0.25 and
                // 90.
                Assert.Equal(new[] { "50.6", "1.923", "2", "1", "0.52", "50", "0 abs @ 340nm", "Pedestal", "@260 1 mm", "45.0", "95.5", "Protein", "0.25", "90", "", "" },
                    rows[0].Skip(8));
                // S2 has no baseline settings and no deconvolution result, so its baseline reads
                // None and the row ends after the path length with the trailing empty field.
                Assert.Equal(new[] { "50.6", "1.923", "2", "1", "0.52", "50", "None", "Cuvette", "10 mm", "" }, rows[1].Skip(8));
            }
        }

        [Fact]
        public void DeconvolutionReadsTheStoredDnaRnaResultsUnderACommaDecimalCulture()
        {
            using (var engine = new Engine())
            {
                var s1 = Blob("S1", "[230,260,280,340]", "[0.512,1.012,0.532,0.012]", new Dictionary<string, string> { ["Species"] = "DNA" }, null);
                s1["AlertMetaDataList"] = TypeSerializer.SerializeToString(new List<AnalysisAlertMetaData> { new AnalysisAlertMetaData
                {
                    // This metadata type is DeconvolutionDnaRnaResult, holding a contaminant RNA
                    // absorbance and a corrected DNA concentration.
                    MetaDataType = AnalysisMetaDataType.DeconvolutionDnaRnaResult,
                    DeconvolutionResults = new List<DeconvolutionResult> { new DeconvolutionResult { Spectra = new Dictionary<string, object>(),
                        Results = new Dictionary<string, object> { ["ContaminantRnaAbs"] = 0.25, ["DnaCorrectedCon"] = 45.5 } } }
                } });
                Save(engine, "Sample", "S1", s1);
                var culture = CultureInfo.CurrentCulture;
                // de-DE uses a comma as the decimal separator, so the row can only be checked as
                // raw text; splitting on commas would cut the numbers apart.
                CultureInfo.CurrentCulture = new CultureInfo("de-DE");
                try
                {
                    // the row's numbers are written in the culture: 45,5 and 0,25
                    Assert.EndsWith(",45,5,NA,RNA,0,25,,,", Lines(Export(engine, "NucleicAcid", "dsDNA", "ExportAsDnaRnaDecon"), "ExportAsDnaRnaDecon")[2]);
                }
                finally
                {
                    // Restored in finally so a failing assertion doesn't leave the rest of the
                    // thread running under de-DE.
                    CultureInfo.CurrentCulture = culture;
                }
            }
        }

        private static string[] Ned(Engine engine)
        {
            // Runs the UVVis NED export, requires exactly one exported text, and splits it on
            // CRLF.
            return Assert.Single(Lines(Export(engine, "UVVis", "UVVis", "ExportAsNed"), "ExportAsNed")).Split("\r\n");
        }

        /// <summary>yhat 1, yhat 2, T2 and Q of the model for the spectrum: predictions from the regression vectors, scores from
        /// the loadings, T2 from the score variances, Q from the residual.</summary>
        private static double[] ModelByHand(double[] x)
        {
            // Multiplies two vectors pairwise and sums; every vector here has four entries.
            double Dot(double[] a, double[] b) => a.Zip(b, (p, q) => p * q).Sum();
            // One score per loading row: the spectrum's projection onto that row.
            var scores = Loadings.Select(p => Dot(x, p)).ToArray();
            // Residual per wavelength: the spectrum minus its reconstruction from the scores.
            var residuals = x.Select((value, i) => value - scores.Select((t, k) => t * Loadings[k][i]).Sum());
            // For the first spectrum [0.512, 1.012, 0.532, 0.012]: yhat 1 = −2.56 + 91.08 − 63.84
            // + 0.42 = 25.1 and yhat 2 = 9.7. The scores are 1.034 and 0.49, so T2 = 1.069156/0.8
            // + 0.2401/0.05 = 6.138445. The residuals are −0.25, 0.25, 0.26 and −0.26, giving Q =
            // 0.2602.
            return new[] { Dot(x, Regression[0]), Dot(x, Regression[1]), scores.Select((t, k) => t * t / ScoreVariances[k]).Sum(), residuals.Sum(r => r * r) };
        }
    }
}
