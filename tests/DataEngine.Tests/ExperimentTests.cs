/*
 * Drives experiment commands through a fresh Engine per test and checks both the events printed
 * back and, in places, the SQLite rows behind them. Create, Update and SaveMeasurement send
 * command lines. Query, Experiment and Measurements read results back through query commands, so
 * each assertion sees only what the engine stored. Setup builds three experiments on days 1 to 3
 * and re-tags Beta, and most tests start from it. The Guids A, B and C are static and shared by
 * every test, but each Engine opens its own database file, so one test's rows never reach
 * another's.
 */
using System;
using System.Linq;
using System.Text;
using System.Text.Json;
using Xunit;

namespace DataEngine.Tests
{
    public class ExperimentTests
    {
        /// <summary>
        /// Create sends these ids as strings and Update sends them as Guids. System.Text.Json
        /// writes a Guid in the same hyphenated text that ToString gives, so the engine receives
        /// identical text either way.
        /// </summary>
        private static readonly Guid A = Guid.NewGuid(), B = Guid.NewGuid(), C = Guid.NewGuid();

        /// <summary>
        /// The serial number and both times are derived from day, so an experiment made on day 3 is
        /// newer than one made on day 2 in the newest-first listings. count defaults to 1 because
        /// an experiment whose MeasurementCount is 0 is not listed at all, as the Empty experiment
        /// below shows. Returns the IDatabaseUpdateEvent.
        /// </summary>
        private static JsonElement Create(Engine engine, Guid id, string name, string type, string subType, int day, int count = 1)
        {
            return engine.Send("IDatabaseUpdateEvent", "ExperimentCreationCommand", new
            {
                ExperimentId = id.ToString(), ExperimentName = name, ApplicationType = type, ApplicationSubType = subType,
                SerialNumber = "SN" + day, UserName = "ann", MeasurementCount = count,
                StartTime = new DateTime(2024, 5, day, 10, 0, 0), FirstMeasurementTime = new DateTime(2024, 5, day, 10, 1, 0)
            });
        }

        private static void Setup(Engine engine)
        {
            // Alpha and Gamma are NucleicAcid with different subtypes, and Beta is the only
            // Protein, so filters on either the major type or the subtype can single out sets of
            // experiments.
            Create(engine, A, "Alpha", "NucleicAcid", "dsDNA", 1);
            Create(engine, B, "Beta", "Protein", "ProteinBCA", 2);
            Create(engine, C, "Gamma", "NucleicAcid", "RNA", 3);
            // Beta gets count 2 and the tags "liver" and "alphabet". The second tag lets a text
            // filter for "alpha" match Beta through a tag and Alpha through its name.
            Update(engine, B, "Beta", 2, 2, "liver", "alphabet");
        }

        private static JsonElement Update(Engine engine, Guid id, string name, int day, int count, params string[] tags)
        {
            // Besides the name and tags, this command rewrites the measurement count and times.
            // LastMeasurementTime, set to 11:00 on the given day, is what the rename test later
            // reads back as EndTime.
            return engine.Send("IExperimentNameTagsUpdateEvent", "ExperimentNameTagsUpdateCommand", new
            {
                ExperimentId = id, NewExperimentName = name, Tags = tags, MeasurementCount = count,
                FirstMeasurementTime = new DateTime(2024, 5, day, 10, 1, 0), LastMeasurementTime = new DateTime(2024, 5, day, 11, 0, 0)
            });
        }

        /// <summary>The names listed and the total count, as "Gamma,Beta of 3".</summary>
        private static string Query(Engine engine, object command)
        {
            var query = engine.Send("IExperimentsQueryEvent", "ExperimentsQueryCommand", command);
            // With no hits the join is empty, so the string starts with a space, as in " of 0".
            return string.Join(",", query.GetProperty("ExperimentList").EnumerateArray().Select(e => e.GetProperty("ExperimentName").GetString()))
                + " of " + query.GetProperty("TotalCount").GetInt32();
        }

        private static JsonElement Experiment(Engine engine, string name)
        {
            // Takes the first hit of a text-filter search, so it depends on the given name
            // matching only the intended experiment.
            return engine.Send("IExperimentsQueryEvent", "ExperimentsQueryCommand", new { TextFilterString = name, PageSize = 10 })
                .GetProperty("ExperimentList")[0];
        }

        private static void SaveMeasurement(Engine engine, Guid id, Guid experimentId, string blob)
        {
            // The blob is the given text as UTF-8 bytes. The empty AdditionalInfo object is enough
            // for the save to be stored. The printed events are discarded.
            engine.Send(Engine.Line("MeasurementSavingRequestCommand", new
            {
                MeasurementTO = new { Id = id, ExperimentId = experimentId, MeasurementType = "Sample", AppType = "dsDNA", Blob = Encoding.UTF8.GetBytes(blob) },
                AdditionalInfo = new { }
            }));
        }

        private static JsonElement[] Measurements(Engine engine, Guid experimentId)
        {
            return engine.Send("IMeasurementQueryEvent", "MeasurementQueryCommand", new { ExperimentId = experimentId })
                .GetProperty("MeasurementResults").EnumerateArray().ToArray();
        }

        private static void AddSignature(Engine engine, Guid experimentId)
        {
            // Writes a signature row straight into the database, bypassing the engine. The values
            // are positional, so they follow the DigitalSignature table's column order. Tests then
            // check whether engine deletes and exports pick the row up.
            engine.Sql($"insert into DigitalSignature values ('{Guid.NewGuid()}', '{experimentId}', 0, 'bob', 'approved', '2024-05-09 12:00:00', x'01')");
        }

        [Fact]
        public void CreatedExperimentIsStoredAndListed()
        {
            using (var engine = new Engine())
            {
                Assert.True(Create(engine, A, "Alpha", "NucleicAcid", "dsDNA", 1, 4).GetProperty("IsSuccessful").GetBoolean());

                var alpha = Experiment(engine, "Alpha");
                Assert.Equal(A, alpha.GetProperty("ExperimentId").GetGuid());
                // Creation's ApplicationType comes back as ApplicationMajorType, and its
                // ApplicationSubType comes back as ApplicationType.
                Assert.Equal("NucleicAcid", alpha.GetProperty("ApplicationMajorType").GetString());
                Assert.Equal("dsDNA", alpha.GetProperty("ApplicationType").GetString());
                Assert.Equal("SN1", alpha.GetProperty("SerialNumber").GetString());
                Assert.Equal(4, alpha.GetProperty("MeasurementCount").GetInt32());
                Assert.Equal(new DateTime(2024, 5, 1, 10, 0, 0), alpha.GetProperty("StartTime").GetDateTime());
            }
        }

        [Fact]
        public void QueryFiltersByApplicationTimeAndCountNewestFirst()
        {
            using (var engine = new Engine())
            {
                Setup(engine);
                // Empty is the newest experiment but has MeasurementCount 0. It is missing from
                // every result below, including the total.
                Create(engine, Guid.NewGuid(), "Empty", "NucleicAcid", "dsDNA", 4, 0);

                // Newest first: day 3, then day 2, then day 1.
                Assert.Equal("Gamma,Beta,Alpha of 3", Query(engine, new { PageSize = 10 }));
                // ApplicationFilter matches the major type here.
                Assert.Equal("Gamma,Alpha of 2", Query(engine, new { ApplicationFilter = "NucleicAcid", PageSize = 10 }));
                // It also matches a subtype: ProteinBCA selects Beta alone.
                Assert.Equal("Beta of 1", Query(engine, new { ApplicationFilter = "ProteinBCA", PageSize = 10 }));
                // The filter at midnight of day 3 keeps Gamma, which started at 10:00 that day,
                // and drops the experiments of days 1 and 2.
                Assert.Equal("Gamma of 1", Query(engine, new { DateFilter = new DateTime(2024, 5, 3), PageSize = 10 }));
            }
        }

        [Fact]
        public void TextFilterMatchesNameOrTagOnceWithinTheOtherFilters()
        {
            using (var engine = new Engine())
            {
                Setup(engine);

                // Tag matching ignores case: "LIVER" finds Beta's tag "liver".
                Assert.Equal("Beta of 1", Query(engine, new { TextFilterString = "LIVER", PageSize = 10 }));
                // The text filter is combined with the application filter, not offered as an
                // alternative: Beta's tag matches, but Beta is not NucleicAcid, so nothing is
                // listed.
                Assert.Equal(" of 0", Query(engine, new { TextFilterString = "liver", ApplicationFilter = "NucleicAcid", PageSize = 10 }));
                // A part of a name is enough to match.
                Assert.Equal("Gamma of 1", Query(engine, new { TextFilterString = "gam", PageSize = 10 }));
                // Beta matches through its tag "alphabet" and Alpha through its name, still newest
                // first.
                Assert.Equal("Beta,Alpha of 2", Query(engine, new { TextFilterString = "alpha", PageSize = 10 }));
                // Alpha now matches "alpha" by both its name and a tag, yet it is listed and
                // counted only once.
                Update(engine, A, "Alpha", 1, 1, "alpha");
                Assert.Equal("Beta,Alpha of 2", Query(engine, new { TextFilterString = "alpha", PageSize = 10 }));
            }
        }

        [Fact]
        public void QueryIsPagedWithTheTotalCount()
        {
            using (var engine = new Engine())
            {
                Setup(engine);

                Assert.Equal("Gamma,Beta of 3", Query(engine, new { Offset = 0, PageSize = 2 }));
                // Offset 2 with page size 2 leaves the one remaining row. TotalCount stays 3, the
                // count before paging.
                Assert.Equal("Alpha of 3", Query(engine, new { Offset = 2, PageSize = 2 }));
            }
        }

        [Fact]
        public void ExistsIsTrueOnlyForAStoredExperiment()
        {
            using (var engine = new Engine())
            {
                Setup(engine);

                // The property on this command is spelled ExperimentID.
                var stored = engine.Send("IExperimentExistsEvent", "ExperimentExistsCommand", new { ExperimentID = B });
                var unknown = engine.Send("IExperimentExistsEvent", "ExperimentExistsCommand", new { ExperimentID = Guid.NewGuid() });

                Assert.True(stored.GetProperty("ExperimentExists").GetBoolean());
                Assert.False(unknown.GetProperty("ExperimentExists").GetBoolean());
            }
        }

        [Fact]
        public void NameTagsUpdateRenamesAndReconcilesTags()
        {
            using (var engine = new Engine())
            {
                Setup(engine);
                // A measurement on A lets the test see the new experiment name carried over into
                // measurement rows.
                SaveMeasurement(engine, Guid.NewGuid(), A, "{WorkflowArgs:\"{samplename:S1}\"}");
                // Gives A the tags "old" and "Liver" before the update that reconciles them.
                Update(engine, A, "Alpha", 1, 1, "old", "Liver");

                // "old" must be dropped, "LIVER" must coincide with the existing "Liver", and
                // "new" must be added.
                Assert.True(Update(engine, A, "Alpha run", 4, 5, "LIVER", "new").GetProperty("IsDone").GetBoolean());

                var alpha = Experiment(engine, "Alpha run");
                // Tags come back in lowercase, and "liver" appears once despite the two spellings.
                Assert.Equal(new[] { "liver", "new" }, alpha.GetProperty("Tags").EnumerateArray().Select(t => t.GetString()).OrderBy(t => t));
                Assert.Equal(5, alpha.GetProperty("MeasurementCount").GetInt32());
                // EndTime comes from the update's LastMeasurementTime, which is 11:00 on day 4.
                Assert.Equal(new DateTime(2024, 5, 4, 11, 0, 0), alpha.GetProperty("EndTime").GetDateTime());
                Assert.Equal("Alpha run", Measurements(engine, A)[0].GetProperty("ExperimentName").GetString());
                // Both Beta and Alpha carry "liver", yet only one Tag row has that name, so a tag
                // name is stored once and shared between experiments.
                Assert.Equal(1L, engine.Sql("select count(*) from Tag where Name = 'liver'"));
            }
        }

        [Fact]
        public void DeleteRemovesExperimentsWithMeasurementsAndSignatures()
        {
            using (var engine = new Engine())
            {
                Setup(engine);
                SaveMeasurement(engine, Guid.NewGuid(), A, "{}");
                SaveMeasurement(engine, Guid.NewGuid(), B, "{}");
                // Only A gets a signature, which checks that deleting an experiment also removes
                // its signature rows.
                AddSignature(engine, A);

                // Deletes two experiments in one command. Gamma, with no measurements or
                // signatures, must be left untouched.
                var deleted = engine.Send("IExperimentsDeleteEvent", "ExperimentsDeleteCommand", new { ExperimentIds = new[] { A, B } });

                Assert.True(deleted.GetProperty("IsDone").GetBoolean());
                Assert.Equal("Gamma of 1", Query(engine, new { PageSize = 10 }));
                Assert.Empty(Measurements(engine, A));
                Assert.Empty(Measurements(engine, B));
                Assert.Equal(0L, engine.Sql("select count(*) from DigitalSignature"));
            }
        }

        [Fact]
        public void QueryForExportSerializesExperimentTagsAndSignatures()
        {
            using (var engine = new Engine())
            {
                Setup(engine);
                // Alpha also gets "liver", so the tag table holds tags of more than one experiment
                // when Beta is exported.
                Update(engine, A, "Alpha", 1, 1, "liver");
                AddSignature(engine, B);

                // The export query takes the id as a string under ExperimentID.
                var export = engine.Send("IQueryExpForExportEvent", "QueryExpForExportCommand", new { ExperimentID = B.ToString() });
                var unknown = engine.Send("IQueryExpForExportEvent", "QueryExpForExportCommand", new { ExperimentID = Guid.NewGuid().ToString() });

                Assert.Contains("\"ExperimentName\":\"Beta\"", export.GetProperty("SerializedExperiment").GetString());
                Assert.Contains("\"Name\":\"alphabet\"", export.GetProperty("SerializedTags").GetString());
                // SerializedSignatures is itself a JSON array held in a string, so it is parsed
                // again to read the signer.
                var signature = JsonDocument.Parse(export.GetProperty("SerializedSignatures").GetString()).RootElement[0];
                Assert.Equal("bob", signature.GetProperty("Signer").GetString());
                // An unknown experiment still gets a reply, with all three serialized fields as
                // empty strings.
                Assert.Equal("", unknown.GetProperty("SerializedExperiment").GetString());
                Assert.Equal("", unknown.GetProperty("SerializedTags").GetString());
                Assert.Equal("", unknown.GetProperty("SerializedSignatures").GetString());
            }
        }

        [Fact]
        public void BlobUpdateReplacesTheWorkflowArgs()
        {
            using (var engine = new Engine())
            {
                Setup(engine);
                var id = Guid.NewGuid();
                // The stored blob is a JSV-style map whose WorkflowArgs value is a quoted nested
                // map and whose Unit is a plain key.
                SaveMeasurement(engine, id, A, "{WorkflowArgs:\"{samplename:S1}\",Unit:ng}");

                // The class name on this line is MeasurementBlobDataUpdateEvent, and the engine
                // answers with an IDatabaseUpdateEvent whose UpdateCategory names the blob update.
                var updated = engine.Send("IDatabaseUpdateEvent", "MeasurementBlobDataUpdateEvent",
                    new { MeasurementId = id, BlobData = new { WorkflowArgs = "{samplename:S2}" } });

                Assert.True(updated.GetProperty("IsSuccessful").GetBoolean());
                Assert.Equal("BlobData", updated.GetProperty("UpdateCategory").GetString());
                var blob = Encoding.UTF8.GetString(Measurements(engine, A)[0].GetProperty("Blob").GetBytesFromBase64());
                // WorkflowArgs is replaced while Unit is kept, so the update merges into the blob
                // instead of overwriting it.
                Assert.Contains("WorkflowArgs:\"{samplename:S2}\"", blob);
                Assert.Contains("Unit:ng", blob);
            }
        }
    }
}
