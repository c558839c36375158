/*
 * Exercises electronic signatures on experiments, custom methods, protein methods and dye methods
 * through the engine's sign, verify and import commands. Helpers save a sample measurement, which
 * creates the experiment it names, send a verify command built from a record kind, and read the
 * signature status from the answer. The tests follow a record from NotSigned through signing to
 * Valid, and to Invalid once its content changes. They also cover unknown records, batch signing,
 * imported signatures whose hashes are checked against the record, and checking a custom method
 * against a signature before it is imported.
 */
using System;
using System.Linq;
using System.Text;
using System.Text.Json;
using Xunit;

namespace DataEngine.Tests
{
    public class SignatureTests
    {
        /// <summary>
        /// This id is created once for the class. Every custom-method test runs against its own
        /// engine, so sharing the id causes no clash.
        /// </summary>
        private static readonly Guid CustomMethodId = Guid.NewGuid();
        /// <summary>
        /// Author and CreationDate belong to the signed content.
        /// ImportingCustomMethodIsVerifiedAgainstItsSignature changes only Author and expects
        /// verification to fail.
        /// </summary>
        private static readonly object CustomMethod = new { Method = new { MethodGroupDataId = CustomMethodId }, Author = "ann", CreationDate = new DateTime(2024, 5, 1, 10, 0, 0) };
        /// <summary>
        /// Id of a dye record that DyeIsSignedAndVerified signs without adding it first.
        /// </summary>
        private const string Cy3 = "8f532163-44e7-4f3e-8f15-5a7e1009582b";

        /// <summary>Saves a sample measurement; the first one creates its experiment.</summary>
        private static Guid SaveSample(Engine engine, Guid experimentId, string sampleName = "S1")
        {
            // The id is returned so that a test can later edit this measurement, as the rename in
            // the NotSigned/Valid/Invalid test does.
            var id = Guid.NewGuid();
            // The Blob holds WorkflowArgs as text containing samplename and DynamicColumns.
            // SeveralExperimentsAreSignedAtOnce later checks that every stored Blob still contains
            // "DynamicColumns" after signing.
            engine.Send(Engine.Line("MeasurementSavingRequestCommand", new
            {
                MeasurementTO = new { Id = id, ExperimentId = experimentId, MeasurementType = "Sample", AppType = "dsDNA",
                    Blob = Encoding.UTF8.GetBytes("{WorkflowArgs:\"{samplename:" + sampleName + ",DynamicColumns:[a]}\"}") },
                UserName = "ann",
                AdditionalInfo = new { applicationtype = "dsDNA", searchableappname = "dsDNA", serialnumber = "SN1",
                    softwareversion = "1.0", firmwareversion = "2.0", samplename = sampleName }
            }));
            return id;
        }

        private static JsonElement Verify(Engine engine, string kind, object recordId)
        {
            // Builds both names from the kind. For example, "Experiment" sends
            // ExperimentVerifyCommand and reads IExperimentVerifiedEvent. RecordId is an object,
            // so either a Guid or the dye's id string can be passed.
            return engine.Send("I" + kind + "VerifiedEvent", kind + "VerifyCommand", new { RecordId = recordId });
        }

        private static string Status(JsonElement verified)
        {
            // The tests compare this value with NotSigned, Valid and Invalid.
            return verified.GetProperty("ElectronicSignature").GetProperty("Status").GetString();
        }

        [Fact]
        public void ExperimentSignatureIsStoredWithSignerReasonAndTime()
        {
            using (var engine = new Engine())
            {
                var experimentId = Guid.NewGuid();
                // Saving one sample is what creates the experiment; without it, signing fails as
                // in SigningAnUnknownRecordFailsWithItsMessage.
                SaveSample(engine, experimentId);

                var signed = engine.Send("IExperimentSignedEvent", "ExperimentSignCommand", new { RecordId = experimentId, Signer = "ann", Reason = "Approved" });

                Assert.True(signed.GetProperty("IsSucceeded").GetBoolean());
                Assert.Equal(experimentId, signed.GetProperty("RecordId").GetGuid());
                Assert.Equal("Approved", signed.GetProperty("Reason").GetString());
                // The signature travels as Base64 and decodes to 32 bytes.
                Assert.Equal(32, signed.GetProperty("Signature").GetBytesFromBase64().Length);
                // Verifying returns the stored last signature, whose signer and time must match
                // the sign answer.
                var last = Verify(engine, "Experiment", experimentId).GetProperty("ElectronicSignature").GetProperty("LastSignature");
                Assert.Equal("ann", last.GetProperty("Signer").GetString());
                // The time in the sign event and the stored SignAt may differ by at most one
                // second.
                Assert.Equal(signed.GetProperty("SignedTime").GetDateTime(), last.GetProperty("SignAt").GetDateTime(), TimeSpan.FromSeconds(1));
            }
        }

        [Fact]
        public void SeveralExperimentsAreSignedAtOnce()
        {
            using (var engine = new Engine())
            {
                var ids = new[] { Guid.NewGuid(), Guid.NewGuid() };
                SaveSample(engine, ids[0]);
                SaveSample(engine, ids[1]);
                // Tags the first experiment before batch signing. After signing, ExperimentTag
                // must still hold exactly one row.
                engine.Send(Engine.Line("ExperimentNameTagsUpdateCommand", new { ExperimentId = ids[0], NewExperimentName = "Run", Tags = new[] { "liver" } }));

                // RecordIds carries both experiment ids in one command, and each one must verify
                // as Valid afterwards.
                var signed = engine.Send("IExperimentsSignedEvent", "ExperimentsSignCommand", new { RecordIds = ids, Signer = "ann", Reason = "Batch" });

                Assert.True(signed.GetProperty("IsSucceeded").GetBoolean());
                Assert.All(ids, id => Assert.Equal("Valid", Status(Verify(engine, "Experiment", id))));
                Assert.Equal(1L, engine.Sql("select count(*) from ExperimentTag"));
                // Counts the Measurement rows whose Blob no longer contains "DynamicColumns";
                // there must be none.
                Assert.Equal(0L, engine.Sql("select count(*) from Measurement where instr(Blob, 'DynamicColumns') = 0"));
            }
        }

        [Fact]
        public void ExperimentIsNotSignedThenVerifiesAfterSigningAndNoLongerAfterItChanged()
        {
            using (var engine = new Engine())
            {
                var experimentId = Guid.NewGuid();
                var measurementId = SaveSample(engine, experimentId);
                // Unlike a custom method, an unsigned experiment answers verify with IsSucceeded
                // false as well as status NotSigned.
                var unsigned = Verify(engine, "Experiment", experimentId);
                Assert.False(unsigned.GetProperty("IsSucceeded").GetBoolean());
                Assert.Equal("NotSigned", Status(unsigned));

                engine.Send(Engine.Line("ExperimentSignCommand", new { RecordId = experimentId, Signer = "ann", Reason = "Approved" }));

                var verified = Verify(engine, "Experiment", experimentId);
                Assert.True(verified.GetProperty("IsSucceeded").GetBoolean());
                Assert.Equal("Valid", Status(verified));

                // Renaming the sample changes the experiment's signed content. Verify must then
                // report Invalid, and the last signature must carry IsValid false.
                engine.Send(Engine.Line("SampleNameUpdateCommand", new { Id = measurementId, SampleName = "Renamed" }));
                verified = Verify(engine, "Experiment", experimentId);
                Assert.Equal("Invalid", Status(verified));
                Assert.False(verified.GetProperty("ElectronicSignature").GetProperty("LastSignature").GetProperty("IsValid").GetBoolean());
            }
        }

        [Fact]
        public void SigningAnUnknownRecordFailsWithItsMessage()
        {
            using (var engine = new Engine())
            {
                // One payload is reused for every record kind. Its random id matches no stored
                // record.
                var sign = new { RecordId = Guid.NewGuid(), Signer = "ann", Reason = "Approved" };
                var experiment = engine.Send("IExperimentSignedEvent", "ExperimentSignCommand", sign);
                var custom = engine.Send("ICustomMethodSignedEvent", "CustomMethodSignCommand", sign);
                var protein = engine.Send("IProteinMethodSignedEvent", "ProteinMethodSignCommand", sign);
                var dye = engine.Send("IDyeMethodSignedEvent", "DyeMethodSignCommand", sign);
                // The batch request omits Reason. Since its id is unknown, it only has to fail.
                var batch = engine.Send("IExperimentsSignedEvent", "ExperimentsSignCommand", new { RecordIds = new[] { sign.RecordId }, Signer = "ann" });

                Assert.False(experiment.GetProperty("IsSucceeded").GetBoolean());
                // The messages are pinned exactly, including their different capitalisation ("NOT"
                // versus "not") for each kind.
                Assert.Equal("Can NOT find the given experiment.", experiment.GetProperty("ErrorMessage").GetString());
                Assert.Equal("Can not find the given custom method.", custom.GetProperty("ErrorMessage").GetString());
                Assert.Equal("Can NOT find the given protein method.", protein.GetProperty("ErrorMessage").GetString());
                Assert.Equal("Can NOT find the given dye method.", dye.GetProperty("ErrorMessage").GetString());
                Assert.False(batch.GetProperty("IsSucceeded").GetBoolean());
            }
        }

        [Fact]
        public void UnsignedCustomMethodIsNotSignedThenSignedAndVerified()
        {
            using (var engine = new Engine())
            {
                engine.Send(Engine.Line("AddOrUpdateCustomMethodCommand", new { Method = CustomMethod }));
                // A custom method that exists but is unsigned verifies with IsSucceeded true and
                // status NotSigned.
                var unsigned = Verify(engine, "CustomMethod", CustomMethodId);
                Assert.True(unsigned.GetProperty("IsSucceeded").GetBoolean());
                Assert.Equal("NotSigned", Status(unsigned));

                var signed = engine.Send("ICustomMethodSignedEvent", "CustomMethodSignCommand", new { RecordId = CustomMethodId, Signer = "ann", Reason = "Approved" });
                Assert.True(signed.GetProperty("IsSucceeded").GetBoolean());
                // The sign answer lists every signature of the method, here a single valid one.
                Assert.True(Assert.Single(signed.GetProperty("Signatures").EnumerateArray()).GetProperty("IsValid").GetBoolean());

                var verified = Verify(engine, "CustomMethod", CustomMethodId);
                Assert.True(verified.GetProperty("IsSucceeded").GetBoolean());
                Assert.Equal("Valid", Status(verified));
            }
        }

        [Fact]
        public void ImportedCustomMethodSignaturesAreStoredAndChecked()
        {
            using (var engine = new Engine())
            {
                engine.Send(Engine.Line("AddOrUpdateCustomMethodCommand", new { Method = CustomMethod }));
                // Signs without a Reason and keeps the decoded hash, so it can be imported again
                // as another signer's signature.
                var hash = engine.Send("ICustomMethodSignedEvent", "CustomMethodSignCommand", new { RecordId = CustomMethodId, Signer = "ann" })
                    .GetProperty("Signature").GetBytesFromBase64();

                // Two imported signatures: the first carries the hash just produced, the second a
                // 32-byte array no signing returned. The answer lists every signature of the
                // method, with IsValid set by comparing each hash with the record.
                var imported = engine.Send("ICustomMethodSignatureImportedEvent", "CustomMethodSignatureImportCommand", new
                {
                    RecordId = CustomMethodId,
                    Signatures = new[]
                    {
                        new { Signer = "bob", Reason = "Imported", SignAt = new DateTime(2024, 6, 1), HashBytes = hash },
                        new { Signer = "eve", Reason = "Imported", SignAt = new DateTime(2024, 6, 2), HashBytes = new byte[32] }
                    }
                });

                Assert.True(imported.GetProperty("IsSucceeded").GetBoolean());
                // Reason in the answer is the Reason of the imported signatures.
                Assert.Equal("Imported", imported.GetProperty("Reason").GetString());
                var valid = imported.GetProperty("Signatures").EnumerateArray()
                    .ToDictionary(s => s.GetProperty("Signer").GetString(), s => s.GetProperty("IsValid").GetBoolean());
                // Three entries: the signature made above plus the two imported.
                Assert.Equal(3, valid.Count);
                Assert.True(valid["ann"] && valid["bob"]);
                Assert.False(valid["eve"]);
            }
        }

        [Fact]
        public void CustomMethodSignatureImportAnswersWithTheImportedEventAlsoWithoutSignaturesOrOnFailure()
        {
            using (var engine = new Engine())
            {
                engine.Send(Engine.Line("AddOrUpdateCustomMethodCommand", new { Method = CustomMethod }));
                engine.Send(Engine.Line("CustomMethodSignCommand", new { RecordId = CustomMethodId, Signer = "ann" }));

                // Without a Signatures field the import still succeeds and answers with the
                // existing list. An unknown RecordId or a null entry fails, yet every answer is
                // still an ICustomMethodSignatureImportedEvent.
                var none = engine.Send("ICustomMethodSignatureImportedEvent", "CustomMethodSignatureImportCommand", new { RecordId = CustomMethodId });
                var unknown = engine.Send("ICustomMethodSignatureImportedEvent", "CustomMethodSignatureImportCommand", new { RecordId = Guid.NewGuid(), Signatures = new object[0] });
                var failed = engine.Send("ICustomMethodSignatureImportedEvent", "CustomMethodSignatureImportCommand", new { RecordId = CustomMethodId, Signatures = new object[] { null } });

                Assert.True(none.GetProperty("IsSucceeded").GetBoolean());
                Assert.Equal("ann", Assert.Single(none.GetProperty("Signatures").EnumerateArray()).GetProperty("Signer").GetString());
                Assert.False(unknown.GetProperty("IsSucceeded").GetBoolean() || failed.GetProperty("IsSucceeded").GetBoolean());
            }
        }

        [Fact]
        public void ImportingCustomMethodIsVerifiedAgainstItsSignature()
        {
            using (var engine = new Engine())
            {
                engine.Send(Engine.Line("AddOrUpdateCustomMethodCommand", new { Method = CustomMethod }));
                // The signature is kept as its Base64 string, which is how
                // VerifyImportingCustomMethodCommand takes it.
                var signature = engine.Send("ICustomMethodSignedEvent", "CustomMethodSignCommand", new { RecordId = CustomMethodId, Signer = "ann" })
                    .GetProperty("Signature").GetString();
                // Same id and CreationDate as CustomMethod; only Author differs.
                var changed = new { Method = new { MethodGroupDataId = CustomMethodId }, Author = "eve", CreationDate = new DateTime(2024, 5, 1, 10, 0, 0) };

                // The method data itself is sent for checking instead of a stored RecordId, and it
                // is compared with the given signature.
                var same = engine.Send("IImportingCustomMethodVerifiedEvent", "VerifyImportingCustomMethodCommand", new { CustomMethodData = CustomMethod, Signature = signature });
                var other = engine.Send("IImportingCustomMethodVerifiedEvent", "VerifyImportingCustomMethodCommand", new { CustomMethodData = changed, Signature = signature });

                Assert.True(same.GetProperty("IsSucceeded").GetBoolean());
                Assert.False(other.GetProperty("IsSucceeded").GetBoolean());
            }
        }

        [Fact]
        public void ProteinMethodIsSignedAndVerified()
        {
            using (var engine = new Engine())
            {
                var methodId = Guid.NewGuid();
                // A protein method is stored with its id, name, extinction coefficient and author
                // before it is signed.
                engine.Send(Engine.Line("AddOrUpdateProteinMethodCommand", new { Method = new { MethodId = methodId, Name = "BSA", ExtCoeff = 6.7, Author = "ann" } }));

                var signed = engine.Send("IProteinMethodSignedEvent", "ProteinMethodSignCommand", new { RecordId = methodId, Signer = "ann", Reason = "Approved" });
                var verified = Verify(engine, "ProteinMethod", methodId);

                Assert.True(signed.GetProperty("IsSucceeded").GetBoolean());
                Assert.True(verified.GetProperty("IsSucceeded").GetBoolean());
                Assert.Equal("Valid", Status(verified));
            }
        }

        [Fact]
        public void DyeIsSignedAndVerified()
        {
            using (var engine = new Engine())
            {
                // The test adds no dye itself. The sign below relies on the dye record with id Cy3
                // being found after this query.
                engine.Send(Engine.Line("DyeQueryCommand", new { }));

                var signed = engine.Send("IDyeMethodSignedEvent", "DyeMethodSignCommand", new { RecordId = Cy3, Signer = "ann", Reason = "Approved" });
                var verified = Verify(engine, "DyeMethod", Cy3);

                Assert.True(signed.GetProperty("IsSucceeded").GetBoolean());
                Assert.True(verified.GetProperty("IsSucceeded").GetBoolean());
                Assert.Equal("Valid", Status(verified));
            }
        }

        [Fact]
        public void ImportedAndExportedSignaturesAreStoredForTheExperiment()
        {
            using (var engine = new Engine())
            {
                var experimentId = Guid.NewGuid();
                SaveSample(engine, experimentId);
                var signatureIds = new[] { Guid.NewGuid(), Guid.NewGuid() };

                // Import and export both attach a signature to the experiment through ParentId,
                // and each answers with that ExperimentId.
                var imported = engine.Send("IExperimentImportEvent", "SignatureImportCommand",
                    new { ParentId = experimentId, SignatureId = signatureIds[0], Signer = "bob", Reason = "Imported", SignedTime = new DateTime(2024, 6, 1) });
                var exported = engine.Send("IExperimentExportEvent", "SignatureExportCommand",
                    new { ParentId = experimentId, SignatureId = signatureIds[1], Signer = "eve", Reason = "Exported", SignedTime = new DateTime(2024, 6, 2) });

                Assert.True(imported.GetProperty("IsSucceeded").GetBoolean() && exported.GetProperty("IsSucceeded").GetBoolean());
                Assert.Equal(experimentId, imported.GetProperty("ExperimentId").GetGuid());
                Assert.Equal(experimentId, exported.GetProperty("ExperimentId").GetGuid());
                var signatures = Verify(engine, "Experiment", experimentId).GetProperty("ElectronicSignature").GetProperty("Signatures");
                // The test does not fix the order of the returned signatures, so the signers are
                // sorted before comparing.
                Assert.Equal(new[] { "bob", "eve" }, signatures.EnumerateArray().Select(s => s.GetProperty("Signer").GetString()).OrderBy(s => s));
                Assert.All(signatures.EnumerateArray(), s => Assert.True(s.GetProperty("IsValid").GetBoolean()));
            }
        }
    }
}
