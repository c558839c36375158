/*
 * Drives the engine end to end with JSON commands for the method library: chemometric, custom,
 * kinetics and protein methods, dyes, microarrays and colorimetric standard data. Each test opens
 * its own Engine in a using block. It sends commands either as a batch of Engine.Line strings,
 * getting back every event with its Type and Json, or one at a time naming the reply event it
 * expects and reading that reply's JsonElement. Add-or-update commands are repeated for one id to
 * show that the later write replaces the earlier one. Delete commands are then checked against the
 * list of records that remain.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json;
using Xunit;

namespace DataEngine.Tests
{
    public class MethodLibraryTests
    {
        /// <summary>
        /// Maps each entry of the named reply list to its Author. Entries with a Method property
        /// are keyed by Method.MethodGroupDataId and all others by StandardDataId, so one helper
        /// reads both method lists and standard data lists. ToDictionary throws on a repeated key,
        /// so a reply that lists one id twice fails the test here.
        /// </summary>
        private static Dictionary<string, string> Authors(JsonElement queryEvent, string list = "Methods")
        {
            return queryEvent.GetProperty(list).EnumerateArray().ToDictionary(
                m => (m.TryGetProperty("Method", out var method) ? method.GetProperty("MethodGroupDataId") : m.GetProperty("StandardDataId")).GetString(),
                m => m.GetProperty("Author").GetString());
        }

        /// <summary>
        /// Collects one string id per entry of the named list and sorts them, so assertions don't
        /// depend on the order the reply lists records in.
        /// </summary>
        private static string[] Ids(JsonElement queryEvent, string list, string id)
        {
            return queryEvent.GetProperty(list).EnumerateArray().Select(x => x.GetProperty(id).GetString()).OrderBy(x => x).ToArray();
        }

        /// <summary>
        /// Payload shared by the chemometric, custom and kinetics add-or-update commands. The group
        /// id sits at Method.Method.MethodGroupDataId, which is what Authors keys on, and the
        /// author is the only field that differs between writes for one group.
        /// </summary>
        private static object Method(Guid group, string author)
        {
            return new { Method = new { Method = new { MethodGroupDataId = group }, Author = author, CreationDate = new DateTime(2026, 1, 2) } };
        }

        [Theory]
        [InlineData("Chemometric", "IChemometricMethodQueryEvent", null)]
        [InlineData("Custom", "ICustomMethodQueryEvent", "IAddOrUpdateCustomMethodEvent")]
        [InlineData("Kinetics", "IKineticsMethodQueryEvent", "IAddOrUpdateKineticsMethodEvent")]
        public void MethodsAreAddedUpdatedByGroupAndDeleted(string kind, string queryEvent, string addedEvent)
        {
            using (var engine = new Engine())
            {
                Guid a = Guid.NewGuid(), b = Guid.NewGuid();
                // Three writes in one batch: group a by ann, b by bob, then a again by carl.
                var events = engine.Send(Engine.Line($"AddOrUpdate{kind}MethodCommand", Method(a, "ann")),
                    Engine.Line($"AddOrUpdate{kind}MethodCommand", Method(b, "bob")),
                    Engine.Line($"AddOrUpdate{kind}MethodCommand", Method(a, "carl")));
                // Chemometric passes null here and skips this check. Custom and kinetics must emit
                // one add-or-update event per command, in send order, each carrying the group id
                // as MethodId: a, b, a.
                if (addedEvent != null)
                {
                    Assert.Equal(new[] { a, b, a }.Select(x => x.ToString()),
                        events.Where(e => e.Type == addedEvent).Select(e => e.Json.GetProperty("MethodId").GetString()));
                }

                var query = Authors(engine.Send(queryEvent, $"{kind}MethodQueryCommand", new { }));
                // Two entries, not three: records are keyed by group, so carl's write for a
                // replaced ann's.
                Assert.Equal(2, query.Count);
                Assert.Equal("carl", query[a.ToString()]);
                Assert.Equal("bob", query[b.ToString()]);

                // The delete reply is the query event itself, already listing what is left; the
                // query after it shows the deletion is stored, not just reported.
                var left = Authors(engine.Send(queryEvent, $"Delete{kind}MethodCommand", new { MethodId = b }));
                Assert.Equal(a.ToString(), Assert.Single(left).Key);
                Assert.Single(Authors(engine.Send(queryEvent, $"{kind}MethodQueryCommand", new { })));
            }
        }

        [Fact]
        public void DeletingACustomMethodDeletesItsSignatures()
        {
            using (var engine = new Engine())
            {
                Guid a = Guid.NewGuid(), b = Guid.NewGuid();
                engine.Send(Engine.Line("AddOrUpdateCustomMethodCommand", Method(a, "ann")), Engine.Line("AddOrUpdateCustomMethodCommand", Method(b, "bob")));
                // Signature rows are inserted straight into DigitalSignature, one per method, each
                // pointing at its method's group id through ParentId.
                engine.Sql("INSERT INTO DigitalSignature (Id, ParentId, Type, Signer, Reason, SignedTime, Signature) VALUES "
                    + $"('{Guid.NewGuid()}', '{a}', 1, 'ann', 'ok', '2026-01-02 00:00:00', X'01'), ('{Guid.NewGuid()}', '{b}', 1, 'bob', 'ok', '2026-01-02 00:00:00', X'02')");

                engine.Send(Engine.Line("DeleteCustomMethodCommand", new { MethodId = a }));

                // group_concat over all remaining ParentIds must return b's id alone. Two rows
                // left would give a comma-joined pair, so deleting a must have removed only a's
                // signature.
                Assert.Equal(b.ToString(), engine.Sql("SELECT group_concat(ParentId) FROM DigitalSignature"));
            }
        }

        [Fact]
        public void ProteinMethodsAreAddedUpdatedByIdAndDeleted()
        {
            using (var engine = new Engine())
            {
                Guid a = Guid.NewGuid(), b = Guid.NewGuid();
                // Protein methods are keyed by MethodId directly, with no group wrapper around it.
                engine.Send(Engine.Line("AddOrUpdateProteinMethodCommand", new { Method = new { MethodId = a, Name = "BSA", ExtCoeff = 6.7 } }),
                    Engine.Line("AddOrUpdateProteinMethodCommand", new { Method = new { MethodId = b, Name = "IgG", ExtCoeff = 13.7 } }));
                // Re-sending a with a new name and coefficient must answer with an update event
                // for that same id.
                var updated = engine.Send("IAddOrUpdateProteinMethodEvent", "AddOrUpdateProteinMethodCommand",
                    new { Method = new { MethodId = a, Name = "BSA 2", ExtCoeff = 6.6 } });
                Assert.Equal(a.ToString(), updated.GetProperty("MethodId").GetString());

                var query = engine.Send("IProteinMethodQueryResponseEvent", "ProteinMethodQueryCommand", new { });
                var methods = query.GetProperty("Methods").EnumerateArray().ToDictionary(m => m.GetProperty("MethodId").GetString());
                // Still two methods: a was overwritten in place, its ExtCoeff going from 6.7 to
                // 6.6.
                Assert.Equal(2, methods.Count);
                Assert.Equal("BSA 2", methods[a.ToString()].GetProperty("Name").GetString());
                Assert.Equal(6.6, methods[a.ToString()].GetProperty("ExtCoeff").GetDouble());

                var deleted = engine.Send("IProteinMethodQueryResponseEvent", "DeleteProteinMethodCommand", new { MethodId = b });
                // The delete reply is the full query response flagged IsReloadAfterDeleting, and
                // its Methods list must hold only a.
                Assert.True(deleted.GetProperty("IsReloadAfterDeleting").GetBoolean());
                Assert.Equal(new[] { a.ToString() }, Ids(deleted, "Methods", "MethodId"));
            }
        }

        [Fact]
        public void DyesAreAddedUpdatedAndDeleted()
        {
            using (var engine = new Engine())
            {
                Guid a = Guid.NewGuid(), b = Guid.NewGuid();
                engine.Send(Engine.Line("AddOrUpdateDyeCommand", new { Dye = new { Id = a, Name = "Red", Coefficient = 1000, IsActive = true } }),
                    Engine.Line("AddOrUpdateDyeCommand", new { Dye = new { Id = b, Name = "Blue", Coefficient = 2000, IsActive = true } }));
                // The update for a sends no IsActive field.
                var updated = engine.Send("IAddOrUpdateDyeEvent", "AddOrUpdateDyeCommand", new { Dye = new { Id = a, Name = "Dark red", Coefficient = 1500 } });
                Assert.Equal(a.ToString(), updated.GetProperty("Id").GetString());

                // the table is not empty, so no default dyes are added
                var dyes = engine.Send("IDyeQueryResponseEvent", "DyeQueryCommand", new { }).GetProperty("Dyes").EnumerateArray()
                    .ToDictionary(d => d.GetProperty("Id").GetString());
                Assert.Equal(2, dyes.Count);
                Assert.Equal("Dark red", dyes[a.ToString()].GetProperty("Name").GetString());
                Assert.Equal(1500, dyes[a.ToString()].GetProperty("Coefficient").GetDouble());
                // IsActive was true on add and is false after the update, whose payload had no
                // IsActive, so the stored flag follows the update rather than keeping the old
                // value.
                Assert.False(dyes[a.ToString()].GetProperty("IsActive").GetBoolean());

                var deleted = engine.Send("IDyeQueryResponseEvent", "DeleteDyeCommand", new { Id = b });
                Assert.True(deleted.GetProperty("IsReloadAfterDeleting").GetBoolean());
                Assert.Equal(new[] { a.ToString() }, Ids(deleted, "Dyes", "Id"));
            }
        }

        [Fact]
        public void TheFirstDyeQueryStoresTheDefaultDyesOnceAndADefaultDyeOnlyChangesItsActivity()
        {
            using (var engine = new Engine())
            {
                // On a fresh engine the dye table is empty, so the first query stores and returns
                // 11 dyes, each marked IsDefault.
                var first = engine.Send("IDyeQueryResponseEvent", "DyeQueryCommand", new { }).GetProperty("Dyes");
                Assert.Equal(11, first.GetArrayLength());
                Assert.All(first.EnumerateArray(), d => Assert.True(d.GetProperty("IsDefault").GetBoolean()));
                var cy3 = first.EnumerateArray().Single(d => d.GetProperty("Name").GetString() == "Cy3");
                Assert.Equal(150000, cy3.GetProperty("Coefficient").GetDouble());

                // Tries to rename the default Cy3 dye and deactivate it, reusing its stored Id.
                engine.Send(Engine.Line("AddOrUpdateDyeCommand", new { Dye = new { Id = cy3.GetProperty("Id").GetString(), Name = "Renamed", IsActive = false } }));

                var second = engine.Send("IDyeQueryResponseEvent", "DyeQueryCommand", new { }).GetProperty("Dyes");
                // Still 11: the second query does not add the defaults a second time.
                Assert.Equal(11, second.GetArrayLength());
                var changed = second.EnumerateArray().Single(d => d.GetProperty("Id").GetString() == cy3.GetProperty("Id").GetString());
                // The name stays Cy3 while IsActive turns false: for a default dye only the
                // activity from the update is kept.
                Assert.Equal("Cy3", changed.GetProperty("Name").GetString());
                Assert.False(changed.GetProperty("IsActive").GetBoolean());
            }
        }

        [Fact]
        public void MicroArraysAreAddedUpdatedByIdAndDeleted()
        {
            using (var engine = new Engine())
            {
                Guid a = Guid.NewGuid(), b = Guid.NewGuid();
                // The payload key is the lowercase microarrayData as it stands; two adds give two
                // add-or-update events.
                var added = engine.Send(Engine.Line("AddOrUpdateMicroArrayCommand", new { microarrayData = new { MicroArrayId = a, Name = "A" } }),
                    Engine.Line("AddOrUpdateMicroArrayCommand", new { microarrayData = new { MicroArrayId = b, Name = "B" } }));
                Assert.Equal(2, added.Count(e => e.Type == "IAddOrUpdateMicroArrayEvent"));
                // The update of a adds ExtCoeff and MolWeight, which the first write of a lacked.
                engine.Send("IAddOrUpdateMicroArrayEvent", "AddOrUpdateMicroArrayCommand", new { microarrayData = new { MicroArrayId = a, Name = "A 2", ExtCoeff = 1.5, MolWeight = 260 } });

                var query = engine.Send("IMicroArrayQueryResponseEvent", "MicroArrayQueryCommand", new { });
                // MicroArraies is the list name as the reply spells it. The sorted ids must be
                // exactly a and b, so the update added no third entry.
                Assert.Equal(new[] { a, b }.Select(x => x.ToString()).OrderBy(x => x), Ids(query, "MicroArraies", "MicroArrayId"));
                var arrays = query.GetProperty("MicroArraies").EnumerateArray().ToDictionary(m => m.GetProperty("MicroArrayId").GetString());
                Assert.Equal("B", arrays[b.ToString()].GetProperty("Name").GetString());
                Assert.Equal("A 2", arrays[a.ToString()].GetProperty("Name").GetString());
                Assert.Equal(1.5, arrays[a.ToString()].GetProperty("ExtCoeff").GetDouble());
                Assert.Equal(260, arrays[a.ToString()].GetProperty("MolWeight").GetDouble());

                var deleted = engine.Send("IMicroArrayQueryResponseEvent", "DeleteMicroArrayCommand", new { MicroArrayId = b });
                // This delete reply is checked only for its reload flag; the fresh query that
                // follows shows b is gone.
                Assert.True(deleted.GetProperty("IsReloadAfterDeleting").GetBoolean());
                query = engine.Send("IMicroArrayQueryResponseEvent", "MicroArrayQueryCommand", new { });
                Assert.Equal(new[] { a.ToString() }, Ids(query, "MicroArraies", "MicroArrayId"));
            }
        }

        [Fact]
        public void ColorimetricsStandardDataIsAddedUpdatedAndDeleted()
        {
            using (var engine = new Engine())
            {
                Guid a = Guid.NewGuid(), b = Guid.NewGuid();
                // Builds a save command with the id both at the top level and inside StandardData,
                // and one standard point: concentration 2.0 at average absorbance 0.5 on a linear
                // curve.
                Func<Guid, string, string> save = (id, author) => Engine.Line("AddOrUpdateColorimetricsStandardDataCommand", new
                {
                    StandardDataId = id,
                    StandardData = new { StandardDataId = id, Author = author, StandardDataInfos = new[] { new { Concentration = 2.0, AvgAbs = 0.5, CurveType = "Linear" } } }
                });
                var events = engine.Send(save(a, "ann"), save(b, "bob"), save(a, "carl"));
                Assert.Equal(new[] { a, b, a }.Select(x => x.ToString()),
                    events.Where(e => e.Type == "IAddOrUpdateColorimetricsStandardDataEvent").Select(e => e.Json.GetProperty("StandardDataId").GetString()));

                var query = engine.Send("IColorimetricsStandardDataQueryEvent", "ColorimetricsStandardDataQueryCommand", new { });
                // Standard data entries have no Method property, so Authors keys them by
                // StandardDataId.
                var authors = Authors(query, "StandardDatas");
                Assert.Equal(2, authors.Count);
                Assert.Equal("carl", authors[a.ToString()]);
                // Both records carry the same single point, so reading the first entry's first
                // point checks the nested StandardDataInfos round trip whichever record is listed
                // first.
                Assert.Equal(2.0, query.GetProperty("StandardDatas")[0].GetProperty("StandardDataInfos")[0].GetProperty("Concentration").GetDouble());

                var left = engine.Send("IColorimetricsStandardDataQueryEvent", "DeleteColorimetricsStandardDataCommand", new { StandardDataId = b });
                Assert.Equal(a.ToString(), Assert.Single(Authors(left, "StandardDatas")).Key);
            }
        }

        [Fact]
        public void ColorimetricsExperimentSetupCopiesTheStandardMeasurements()
        {
            using (var engine = new Engine())
            {
                Guid standards = Guid.NewGuid(), experiment = Guid.NewGuid();
                // Context shared by the saves and the setup command; experimentid names the
                // experiment the standards are copied into.
                var info = new Dictionary<string, string> { ["applicationtype"] = "Colorimetrics", ["searchableappname"] = "BCA", ["serialnumber"] = "SN1",
                    ["softwareversion"] = "1.0", ["firmwareversion"] = "2.0", ["experimentid"] = experiment.ToString() };
                // Each measurement belongs to the standards experiment. Its blob is UTF-8
                // WorkflowArgs text, and its AdditionalInfo is a new dictionary copied from info
                // plus IsStandardSample and samplename, so info itself is left unchanged.
                Func<string, string, string, string> measurement = (type, workflowArgs, isStandard) => Engine.Line("MeasurementSavingRequestCommand", new
                {
                    MeasurementTO = new { Id = Guid.NewGuid(), ExperimentId = standards, AppType = "Colorimetrics", MeasurementType = type,
                        Blob = Encoding.UTF8.GetBytes("{WorkflowArgs:\"" + workflowArgs + "\"}") },
                    AdditionalInfo = new Dictionary<string, string>(info) { ["IsStandardSample"] = isStandard, ["samplename"] = "S" }
                });
                // the blank creates the standards experiment; the two standards are not counted in it
                engine.Send(measurement("Blank", "{}", "False"), measurement("Sample", "{IsStandardSample:True}", "True"),
                    measurement("Sample", "{IsStandardSample:False}", "True"));

                // Asks to copy the standards from the standards experiment into experiment;
                // CorrelationId is set to the standards id so the echo can be checked.
                var result = engine.Send("IColorimetricsStandardExperimentSetupResultEvent", "ColorimetricsStandardExperimentSetupCommand",
                    new { CorrelationId = standards, AdditionalInfo = info, ExperimentId = experiment, StandardExperimentId = standards, UserName = "ann" });

                Assert.True(result.GetProperty("IsSucceeded").GetBoolean());
                Assert.Equal(standards.ToString(), result.GetProperty("CorrelationId").GetString());
                // Exactly one measurement comes back as copied, and it is moved to the target
                // experiment.
                var copy = Assert.Single(result.GetProperty("StandardMeasurments").EnumerateArray());
                Assert.Equal(experiment.ToString(), copy.GetProperty("ExperimentId").GetString());
                // The copy's AppType joins applicationtype and searchableappname with '^':
                // Colorimetrics and BCA give Colorimetrics^BCA.
                Assert.Equal("Colorimetrics^BCA", copy.GetProperty("AppType").GetString());
                var stored = engine.Send("IMeasurementQueryEvent", "MeasurementQueryCommand", new { ExperimentId = experiment });
                // The copy is stored, too: querying the target experiment returns one measurement
                // with the copy's id.
                Assert.Equal(copy.GetProperty("Id").GetString(), Assert.Single(stored.GetProperty("MeasurementResults").EnumerateArray()).GetProperty("Id").GetString());

                // Without AdditionalInfo the setup fails but still echoes the CorrelationId, and
                // the reason comes back as ErrorMessage.
                var failed = engine.Send("IColorimetricsStandardExperimentSetupResultEvent", "ColorimetricsStandardExperimentSetupCommand", new { CorrelationId = experiment, ExperimentId = experiment });
                Assert.False(failed.GetProperty("IsSucceeded").GetBoolean());
                Assert.Equal(experiment.ToString(), failed.GetProperty("CorrelationId").GetString());
                Assert.Equal("message.AdditionalInfo is null or empty", failed.GetProperty("ErrorMessage").GetString());
            }
        }
    }
}
