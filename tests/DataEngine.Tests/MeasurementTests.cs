/*
 * Covers the measurement commands: saving, querying, renaming, deleting, deconvolution updates,
 * and experiment import and export, each against a fresh Engine. Saving builds a command the way
 * the instrument sends it, with a TypeSerializer (JSV) blob whose WorkflowArgs and IDataVector
 * values are themselves serialized strings. Query and BlobOf read the stored blob back out of the
 * MeasurementQueryEvent. WithBlankAndTwoSamples gives many tests a blank plus S1 and S2 in the
 * shared ExperimentId. Several tests assert the exact sequence of printed event types, which fixes
 * both what the engine emits and in what order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json;
using NServiceKit.Text;
using Xunit;

namespace DataEngine.Tests
{
    public class MeasurementTests
    {
        private static readonly Guid ExperimentId = Guid.NewGuid();

        /// <summary>A measurement-saving command as the instrument sends it, with a JSV blob.</summary>
        internal static object Saving(Guid experimentId, string name, string type = "Sample", string appType = "NucleicAcid^dsDNA",
            Dictionary<string, string> workflowArgs = null, bool? removeOld = null, long ticks = 0)
        {
            // The defaults are written first, so any workflowArgs entry with the same key
            // overrides them.
            var args = new Dictionary<string, string> { ["applicationtype"] = "NucleicAcid", ["samplename"] = name, ["sampletype"] = "dsDNA" };
            foreach (var pair in workflowArgs ?? new Dictionary<string, string>())
            {
                args[pair.Key] = pair.Value;
            }
            var blob = new Dictionary<string, object>
            {
                ["WorkflowArgs"] = TypeSerializer.SerializeToString(args),
                ["IDataVector"] = "{1:[230,260,280],2:[0.5,1.2,0.6],3:Wavelength (nm),4:Absorbance,5:" + name + ",6:2024-03-01T10:15:00.0000000Z}"
            };
            // appType has the form "major^searchable". Its halves are read with Split('^')[1], so
            // a value without '^' throws IndexOutOfRangeException.
            return new
            {
                CorrelationId = Guid.NewGuid(),
                UserName = "ana",
                RemoveOldMeasurementsRequired = removeOld,
                AdditionalInfo = new Dictionary<string, string>
                {
                    ["samplename"] = name, ["applicationtype"] = appType.Split('^')[0], ["searchableappname"] = appType.Split('^')[1],
                    ["sampletype"] = "dsDNA", ["serialnumber"] = "AZY1", ["softwareversion"] = "1.2", ["firmwareversion"] = "3.4",
                    ["IsStandardSample"] = args.TryGetValue("IsStandardSample", out var standard) ? standard : "False",
                    ["StandardId"] = args.TryGetValue("StandardId", out var standardId) ? standardId : ""
                },
                MeasurementTO = new
                {
                    Id = Guid.NewGuid(), ExperimentId = experimentId, AppType = appType, AppTypeSearchable = appType.Split('^')[1],
                    MeasurementType = type, DateTime = ticks == 0 ? DateTime.Now.Ticks : ticks, SampleName = name, ExperimentName = "Exp",
                    Blob = Encoding.UTF8.GetBytes(TypeSerializer.SerializeToString(blob))
                }
            };
        }

        internal static List<JsonElement> Query(Engine engine, Guid experimentId)
        {
            return engine.Send("IMeasurementQueryEvent", "MeasurementQueryCommand", new { ExperimentId = experimentId })
                .GetProperty("MeasurementResults").EnumerateArray().ToList();
        }

        internal static Dictionary<string, string> BlobOf(JsonElement measurement)
        {
            // Decodes the base64 blob and parses it as a JSV string map. Nested values such as
            // WorkflowArgs stay serialized strings.
            return TypeSerializer.DeserializeFromString<Dictionary<string, string>>(Encoding.UTF8.GetString(measurement.GetProperty("Blob").GetBytesFromBase64()));
        }

        private static int MeasurementCount(Engine engine, string experimentName = "NucleicAcid")
        {
            // Finds the experiment through a text filter, which defaults to "NucleicAcid", and
            // reads the first hit's count.
            return engine.Send("IExperimentsQueryEvent", "ExperimentsQueryCommand", new { TextFilterString = experimentName, PageSize = 10 })
                .GetProperty("ExperimentList")[0].GetProperty("MeasurementCount").GetInt32();
        }

        private static Engine WithBlankAndTwoSamples()
        {
            var engine = new Engine();
            // The three saves go through one Send, blank first. The returned Engine is disposed by
            // the caller's using block.
            engine.Send(Engine.Line("MeasurementSavingRequestCommand", Saving(ExperimentId, "Blank", "Blank")),
                Engine.Line("MeasurementSavingRequestCommand", Saving(ExperimentId, "S1")),
                Engine.Line("MeasurementSavingRequestCommand", Saving(ExperimentId, "S2")));
            return engine;
        }

        [Fact]
        public void SavedMeasurementsAreQueriedWithTheirBlob()
        {
            using (var engine = new Engine())
            {
                var saved = engine.Send("IMeasurementSavingResultsEvent", "MeasurementSavingRequestCommand", Saving(ExperimentId, "S1"));
                Assert.True(saved.GetProperty("IsSaved").GetBoolean());
                Assert.Equal(ExperimentId, saved.GetProperty("ExperimentId").GetGuid());

                var measurement = Assert.Single(Query(engine, ExperimentId));

                Assert.Equal("S1", measurement.GetProperty("SampleName").GetString());
                var blob = BlobOf(measurement);
                Assert.Equal("dsDNA", TypeSerializer.DeserializeFromString<Dictionary<string, string>>(blob["WorkflowArgs"])["sampletype"]);
                Assert.StartsWith("{1:[230,260,280]", blob["IDataVector"]);
                // The stored blob gains a LongestPedestalPathlength entry, here "0", which the
                // command did not contain.
                Assert.Equal("0", blob["LongestPedestalPathlength"]);
                // An unknown experiment yields an empty list, not a failure.
                Assert.Empty(Query(engine, Guid.NewGuid()));
            }
        }

        [Fact]
        public void SavingWithRemoveOldMeasurementsRequiredReplacesTheExperimentsMeasurements()
        {
            using (var engine = WithBlankAndTwoSamples())
            {
                // With removeOld true, saving S3 removes the blank, S1 and S2, leaving S3 alone.
                engine.Send(Engine.Line("MeasurementSavingRequestCommand", Saving(ExperimentId, "S3", removeOld: true)));

                Assert.Equal("S3", Assert.Single(Query(engine, ExperimentId)).GetProperty("SampleName").GetString());
            }
        }

        [Fact]
        public void ARerunStandardOfACustomMethodWithStandardsReplacesTheStandard()
        {
            using (var engine = new Engine())
            {
                var standard = new Dictionary<string, string> { ["IsStandardSample"] = "True", ["StandardId"] = "std-1" };
                // Both saves share the StandardId std-1 under CustomMethodWithStandards, with
                // ticks 100 and then 200.
                engine.Send(Engine.Line("MeasurementSavingRequestCommand", Saving(ExperimentId, "Std", appType: "CustomMethodWithStandards^Custom", workflowArgs: standard, ticks: 100)),
                    Engine.Line("MeasurementSavingRequestCommand", Saving(ExperimentId, "Std again", appType: "CustomMethodWithStandards^Custom", workflowArgs: standard, ticks: 200)));

                var measurement = Assert.Single(Query(engine, ExperimentId));
                // Only the later standard, at 200 ticks, remains, with its own WorkflowArgs.
                Assert.Equal(200, measurement.GetProperty("DateTime").GetInt64());
                Assert.Contains("Std again", BlobOf(measurement)["WorkflowArgs"]);
            }
        }

        [Fact]
        public void ASampleWithoutAdditionalInfoAndAStandardBesideABlankWithoutWorkflowArgsAreSaved()
        {
            using (var engine = new Engine())
            {
                const string custom = "CustomMethodWithStandards^Custom";
                // A blank with no blob and an empty AdditionalInfo.
                engine.Send(Engine.Line("MeasurementSavingRequestCommand",
                    new { MeasurementTO = new { Id = Guid.NewGuid(), ExperimentId, AppType = custom, MeasurementType = "Blank" }, AdditionalInfo = new { } }));
                var standard = engine.Send("IMeasurementSavingResultsEvent", "MeasurementSavingRequestCommand", Saving(ExperimentId, "Std", appType: custom,
                    workflowArgs: new Dictionary<string, string> { ["IsStandardSample"] = "True", ["StandardId"] = "std-1" }));
                // A sample without AdditionalInfo or a blob.
                var bare = engine.Send("IMeasurementSavingResultsEvent", "MeasurementSavingRequestCommand",
                    new { MeasurementTO = new { Id = Guid.NewGuid(), ExperimentId, AppType = custom, MeasurementType = "Sample" } });

                Assert.True(standard.GetProperty("IsSaved").GetBoolean());
                Assert.True(bare.GetProperty("IsSaved").GetBoolean());
                // All three are stored, including the standard saved beside a blank that had no
                // workflow args.
                Assert.Equal(3, Query(engine, ExperimentId).Count);
            }
        }

        [Fact]
        public void SamplesAreRenamedAndDeleted()
        {
            using (var engine = WithBlankAndTwoSamples())
            {
                // Three measurements were saved but the count is 2: the blank is not counted.
                Assert.Equal(2, MeasurementCount(engine));
                var s1 = Query(engine, ExperimentId).Single(m => m.GetProperty("SampleName").GetString() == "S1").GetProperty("Id").GetGuid();

                // The reply reports both the old and the new sample name.
                var renamed = engine.Send("ISampleNameUpdateEvent", "SampleNameUpdateCommand", new { Id = s1, SampleName = "Liver" });
                Assert.Equal("S1", renamed.GetProperty("OldName").GetString());
                Assert.Equal("Liver", renamed.GetProperty("NewName").GetString());
                Assert.Contains(Query(engine, ExperimentId), m => m.GetProperty("SampleName").GetString() == "Liver");

                // Deleting needs the experiment id as well as the sample ids.
                var deleted = engine.Send("ISampleDeleteEvent", "SamplesDeleteCommand", new { SampleIds = new[] { s1 }, ExperimentId });
                Assert.True(deleted.GetProperty("IsDone").GetBoolean());
                Assert.DoesNotContain(Query(engine, ExperimentId), m => m.GetProperty("Id").GetGuid() == s1);
                Assert.Equal(2, Query(engine, ExperimentId).Count);
                // Blank and S2 remain, and the experiment's count drops from 2 to 1.
                Assert.Equal(1, MeasurementCount(engine));
            }
        }

        [Fact]
        public void AnExperimentRenameRenamesItsMeasurements()
        {
            using (var engine = WithBlankAndTwoSamples())
            {
                var renamed = engine.Send("IExperimentNameUpdateEvent", "ExperimentNameUpdateCommand", new { Id = ExperimentId, NewExperimentName = "Liver samples" });

                // The old name "Exp" is the ExperimentName each Saving command carried.
                Assert.Equal("Exp", renamed.GetProperty("OldName").GetString());
                Assert.Equal("Liver samples", renamed.GetProperty("NewName").GetString());
                Assert.All(Query(engine, ExperimentId), m => Assert.Equal("Liver samples", m.GetProperty("ExperimentName").GetString()));
            }
        }

        [Fact]
        public void BlankDeleteRemovesTheExperimentsMeasurements()
        {
            using (var engine = WithBlankAndTwoSamples())
            {
                // Despite its name, BlankDeleteCommand leaves the experiment with no measurements
                // at all, samples included.
                var deleted = engine.Send("IBlankDeleteEvent", "BlankDeleteCommand", new { ExperimentId });

                Assert.True(deleted.GetProperty("IsDone").GetBoolean());
                Assert.Empty(Query(engine, ExperimentId));
            }
        }

        [Fact]
        public void DeconvolutionResultsAndAlertsAreMergedIntoTheBlob()
        {
            using (var engine = WithBlankAndTwoSamples())
            {
                var ids = Query(engine, ExperimentId).Where(m => m.GetProperty("MeasurementType").GetString() == "Sample")
                    .Select(m => m.GetProperty("Id").GetGuid()).ToList();
                var result = new { ComponentName = "Protein", HelpStatus = "WarningAboveLimit", Results = new { Concentration = 12.5 } };

                // With a metadata entry in the alert list, an IAnalysisAlertEvent is printed
                // before the MeasurementUpdateEvent.
                var events = engine.Send(Engine.Line("MeasurementDeconUpdateCommand", new
                {
                    MeasurementId = ids[0], AnalysisResults = new Dictionary<string, object> { ["DeconResult"] = result },
                    AlertMetaDataList = new[] { new { MetaDataType = "DeconvolutionResult" } }
                }));
                Assert.Equal(new[] { "IAnalysisAlertEvent", "MeasurementUpdateEvent" }, events.Select(e => e.Type));
                Assert.True(events[1].Json.GetProperty("IsSucceeded").GetBoolean());

                // The same result with an empty alert list prints only the MeasurementUpdateEvent.
                var quiet = engine.Send(Engine.Line("MeasurementDeconUpdateCommand", new
                {
                    MeasurementId = ids[1], AnalysisResults = new Dictionary<string, object> { ["DeconResult"] = result },
                    AlertMetaDataList = new object[0]
                }));
                Assert.Equal("MeasurementUpdateEvent", Assert.Single(quiet).Type);

                // Each AnalysisResults key becomes a blob key, and the alert list is stored under
                // AlertMetaDataList.
                var blob = BlobOf(Query(engine, ExperimentId).Single(m => m.GetProperty("Id").GetGuid() == ids[0]));
                Assert.Contains("Protein", blob["DeconResult"]);
                Assert.Contains("DeconvolutionResult", blob["AlertMetaDataList"]);
            }
        }

        private static object Measurement(Guid experimentId, string name)
        {
            var saving = Saving(experimentId, name);
            // Reflection is needed to read MeasurementTO because the anonymous type cannot be
            // named. The new command drops AdditionalInfo, UserName and the removal flag.
            return new { CorrelationId = Guid.NewGuid(), MeasurementTO = saving.GetType().GetProperty("MeasurementTO").GetValue(saving) };
        }

        [Fact]
        public void AnImportedExperimentIsCreatedWithItsTagsMeasurementsAndSignatures()
        {
            using (var engine = new Engine())
            {
                var id = Guid.NewGuid();
                var events = engine.Send(Engine.Line("ExperimentImportCommand", new
                {
                    experiment = new { ExperimentId = id.ToString(), ExperimentName = "Imported", ApplicationType = "NucleicAcid", ApplicationSubType = "dsDNA",
                        MeasurementCount = 2, UserName = "bo", StartTime = new DateTime(2024, 5, 1), FirstMeasurementTime = new DateTime(2024, 5, 1) },
                    tagCmd = new { ExperimentId = id, NewExperimentName = "Imported", Tags = new[] { "liver" }, MeasurementCount = 2,
                        FirstMeasurementTime = new DateTime(2024, 5, 1) },
                    MeasurementCmds = new[] { Measurement(id, "S1"), Measurement(id, "S2") },
                    SignatureImportCmds = new[] { new { ParentId = id, SignatureId = Guid.NewGuid(), Signer = "bo", Reason = "Approved", SignedTime = new DateTime(2024, 5, 2) } }
                }));

                // Order: the creation command and its update event, an import event, the tag
                // update command and its event, one import event per measurement, the signature
                // command, and a final import event whose IsSucceeded is checked.
                Assert.Equal(new[] { "IExperimentCreationCommand", "IDatabaseUpdateEvent", "IExperimentImportEvent", "IExperimentNameTagsUpdateCommand",
                    "IExperimentNameTagsUpdateEvent", "IMeasurementImportEvent", "IMeasurementImportEvent", "ISignatureImportCommand", "IExperimentImportEvent" },
                    events.Select(e => e.Type));
                Assert.True(events.Last().Json.GetProperty("IsSucceeded").GetBoolean());
                // The imported experiment is found through its tag "liver", so the tag command
                // took effect.
                var experiment = engine.Send("IExperimentsQueryEvent", "ExperimentsQueryCommand", new { TextFilterString = "liver", PageSize = 10 })
                    .GetProperty("ExperimentList")[0];
                Assert.Equal("Imported", experiment.GetProperty("ExperimentName").GetString());
                Assert.Equal(new[] { "S1", "S2" }, Query(engine, id).Select(m => m.GetProperty("SampleName").GetString()).OrderBy(n => n));
            }
        }

        [Fact]
        public void AnExportedExperimentsMeasurementsAndSignaturesAreStored()
        {
            using (var engine = WithBlankAndTwoSamples())
            {
                // A second signature names this unrelated id as its parent.
                var other = Guid.NewGuid();
                var events = engine.Send(Engine.Line("ExperimentExportCommand", new
                {
                    ExperimentId,
                    MeasurementExportCmds = new[] { Measurement(ExperimentId, "S3") },
                    SignatureExportCmds = new[] { new { ParentId = ExperimentId, SignatureId = Guid.NewGuid(), Signer = "bo", Reason = "Copy", SignedTime = new DateTime(2024, 5, 2) },
                        new { ParentId = other, SignatureId = Guid.NewGuid(), Signer = "bo", Reason = "Copy", SignedTime = new DateTime(2024, 5, 2) } }
                }));

                // Each signature command is followed by an IExperimentExportEvent: the one for
                // this experiment succeeds and the one parented to the other id does not.
                Assert.Equal(new[] { "IExperimentExportEvent", "IMeasurementExportEvent", "ISignatureExportCommand", "IExperimentExportEvent",
                    "ISignatureExportCommand", "IExperimentExportEvent" }, events.Select(e => e.Type));
                Assert.True(events[3].Json.GetProperty("IsSucceeded").GetBoolean());
                Assert.False(events[5].Json.GetProperty("IsSucceeded").GetBoolean());
                // Four measurements: the blank, S1, S2 and the exported S3.
                Assert.Equal(4, Query(engine, ExperimentId).Count);
            }
        }
    }
}
