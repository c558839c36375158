/*
 * Records and checks hash-based electronic signatures for experiments, custom methods, protein
 * methods and dye methods, answering commands with matching events. Sign commands load the record,
 * hash it and store a DigitalSignature row whose ParentId is the record id and whose Type names
 * the record kind. Verify commands reload the record, recompute its hash and compare it byte for
 * byte with each stored row, and the newest row decides the overall status. Experiments pass
 * through PreHandleExperiment before hashing, custom methods through ComputeHashForCustomMethod,
 * and custom method rows are keyed by the method group id. Every handler catches any exception,
 * logs it and publishes a failure event carrying the command's correlation id.
 */
using Microsoft.Extensions.Logging;
using NHibernate;
using NServiceKit.Text;
using Pegasus.Backend.Core.DataObjects;
using Pegasus.Backend.Core.Repositories;
using Pegasus.Common.Contracts.BaseDefinitions;
using Pegasus.Common.Contracts.DataEngine;
using Pegasus.Common.MessagingInterfaces;
using Pegasus.Common.Utilities;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Pegasus.Backend.Engines.DataEngine
{
	/// <summary>
	/// Implements IHandle for thirteen command interfaces; all fields are readonly, so the handlers
	/// share only the injected repositories and publisher and keep no per-command state.
	/// </summary>
	public class ElectronicSignatureHandler : IHandle<IExperimentSignCommand>,
														   IHandle<IExperimentsSignCommand>,
														   IHandle<IExperimentVerifyCommand>,
														   IHandle<ICustomMethodSignCommand>,
														   IHandle<ICustomMethodVerifyCommand>,
														   IHandle<IProteinMethodSignCommand>,
														   IHandle<ISignatureImportCommand>,
														   IHandle<ISignatureExportCommand>,
														   IHandle<IProteinMethodVerifyCommand>,
														   IHandle<IDyeMethodSignCommand>,
														   IHandle<IDyeMethodVerifyCommand>,
														   IHandle<ICustomMethodSignatureImportCommand>,
														   IHandle<IVerifyImportingCustomMethodCommand>
	{
		private readonly IPublishEndpoint _publisher;

		private readonly IRepository<Experiment> _experimentRepository;
		private readonly IRepository<CustomMethod> _customMethodRepository;
		private readonly IRepository<ProteinMethod> _proteinMethodRepository;
		/// <summary>
		/// Holds signature rows for all four record kinds; every lookup filters on both ParentId
		/// and Type, so a row of one kind is never compared against a record of another kind with
		/// the same id.
		/// </summary>
		private readonly IRepository<DigitalSignature> _signatureRepository;
		private readonly IRepository<Measurement> _measurementRepository;
		private readonly IRepository<Dye> _dyeRepository;
		private readonly ILogger _logger = CommonLogger.GetCurrent(nameof(ElectronicSignatureHandler));

		public ElectronicSignatureHandler(IPublishEndpoint publisher,
										  IRepository<Experiment> experimentRepository,
										  IRepository<CustomMethod> customMethodRepository,
										  IRepository<ProteinMethod> proteinMethodRepository,
										  IRepository<DigitalSignature> signatureRepository,
										  IRepository<Measurement> measurementRepository,
										  IRepository<Dye> dyeRepository)
		{
			_publisher = publisher;
			_experimentRepository = experimentRepository;
			_customMethodRepository = customMethodRepository;
			_signatureRepository = signatureRepository;
			_proteinMethodRepository = proteinMethodRepository;
			_measurementRepository = measurementRepository;
			_dyeRepository = dyeRepository;
		}

		/// <summary>
		/// Signs one experiment: it is loaded in a fresh session, reduced, hashed and stored as a
		/// new signature stamped with local DateTime.Now. The success event carries the stored hash
		/// bytes, signature id, time and reason. A missing experiment gives a failure event with
		/// RecordId set; an exception gives one without RecordId.
		/// </summary>
		public Task Handle(IExperimentSignCommand message)
		{
			try
			{
				using var session = _experimentRepository.OpenSession();
				var exp = _experimentRepository.GetWithSession(session, message.RecordId);
				if (exp != null)
				{
					// PreHandleExperiment runs before hashing here, as in the verify handler, so
					// both hash the experiment with tags cleared and the same workflow arguments
					// removed.
					PreHandleExperiment(exp);
					var signature = new DigitalSignature
					{
						Id = Guid.NewGuid(),
						ParentId = message.RecordId,
						Type = SignatureType.Experiment,
						Signer = message.Signer,
						Reason = message.Reason,
						SignedTime = DateTime.Now,
						Signature = exp.ComputeHash()
					};

					// Stored through the signature repository, not through the experiment session
					// opened above.
					_signatureRepository.Add(signature);

					_publisher.Publish<IExperimentSignedEvent>(new ExperimentSignedEvent
					{
						IsSucceeded = true,
						CorrelationId = message.CorrelationId,
						RecordId = signature.ParentId,
						EventId = signature.Id,
						Signature = signature.Signature,
						SignedTime = signature.SignedTime,
						Reason = signature.Reason
					});
				}
				else
				{
					_publisher.Publish<IExperimentSignedEvent>(new ExperimentSignedEvent
					{
						IsSucceeded = false,
						RecordId = message.RecordId,
						CorrelationId = message.CorrelationId,
						ErrorMessage = "Can NOT find the given experiment."
					});
				}
				session.Close();
			}
			catch (Exception ex)
			{
				// This catch covers load errors, PreHandleExperiment errors such as an experiment
				// without a Sample measurement, and hashing or storage errors alike.
				_logger.LogError("Failed to load experiment. ExperimentId: {ExperimentId}, Error: {ErrorMessage}", message.RecordId, ex.Message);
				_publisher.Publish<IExperimentSignedEvent>(new ExperimentSignedEvent
				{
					IsSucceeded = false,
					CorrelationId = message.CorrelationId,
					ErrorMessage = ex.Message
				});
			}

			return Task.CompletedTask;
		}

		/// <summary>
		/// Signs several experiments as one unit. Signatures are saved through the same session and
		/// transaction as the loads, so they commit together or not at all. An empty RecordIds list
		/// loads nothing, skips the block and publishes no event.
		/// </summary>
		public Task Handle(IExperimentsSignCommand message)
		{
			try
			{
				using (var session = _experimentRepository.OpenSession())
				{
					using (var transaction = session.BeginTransaction())
					{
						// ToList forces every load before the loop, so a missing id throws before
						// any PreHandleExperiment or save. Example: for ids [a, b] with b missing,
						// a is loaded, b throws, nothing is written and one failure event goes
						// out.
						var experiments = message.RecordIds.Select(r => _experimentRepository.GetWithSession(session, r) ?? throw new InvalidOperationException("Can NOT find the given experiment.")).ToList();
						if (experiments.Any())
						{
							foreach (var exp in experiments)
							{
								PreHandleExperiment(exp);

								var signature = new DigitalSignature
								{
									Id = Guid.NewGuid(),
									ParentId = exp.Id,
									Type = SignatureType.Experiment,
									Signer = message.Signer,
									Reason = message.Reason,
									SignedTime = DateTime.Now,
									Signature = exp.ComputeHash()
								};

								// The experiment was changed for the hash only: keep it and its measurements out of the commit.
								session.Evict(exp);
								// PreHandleExperiment may have rewritten the Sample measurement's
								// Blob, so each measurement is evicted as well; ToList produces a
								// List so its ForEach method can be used.
								exp.Measurements.ToList().ForEach(session.Evict);
								// Unlike the single-record handlers, the signature is saved
								// through this session, which makes it part of the transaction
								// committed below.
								session.SaveOrUpdate(signature);
							}


							// Reached only after every experiment was hashed and its signature
							// saved; if anything above throws, disposing the uncommitted
							// transaction leaves no signatures behind.
							transaction.Commit();

							// The batch event carries only the reason and a publish-time
							// timestamp, so each stored SignedTime is slightly earlier than this
							// one, and no signature ids or hashes are reported.
							_publisher.Publish<IExperimentsSignedEvent>(new ExperimentsSignedEvent
							{
								IsSucceeded = true,
								CorrelationId = message.CorrelationId,
								SignedTime = DateTime.Now,
								Reason = message.Reason
							});
						}
					}
				}
			}
			catch (Exception ex)
			{
				// The whole RecordIds collection fills the ExperimentId placeholder; the failure
				// event carries neither ids nor an error message.
				_logger.LogError("Failed to load experiment. ExperimentId: {ExperimentId}, Error: {ErrorMessage}", message.RecordIds, ex.Message);
				_publisher.Publish<IExperimentsSignedEvent>(new ExperimentsSignedEvent
				{
					IsSucceeded = false,
					CorrelationId = message.CorrelationId
				});
			}

			return Task.CompletedTask;
		}

		/// <summary>
		/// Stores a signature for an existing experiment with the signature id, signer, reason and
		/// time supplied by the command, while the hash is recomputed here from the local
		/// experiment after PreHandleExperiment. The stored bytes therefore describe this
		/// database's copy, not whatever the sender hashed. Success is answered with IsSaved and
		/// IsSucceeded both true.
		/// </summary>
		public Task Handle(ISignatureExportCommand message)
		{
			try
			{
				using var session = _experimentRepository.OpenSession();
				var exp = _experimentRepository.GetWithSession(session, message.ParentId);
				if (exp != null)
				{
					PreHandleExperiment(exp);
					var signature = new DigitalSignature
					{
						Id = message.SignatureId,
						ParentId = message.ParentId,
						Type = SignatureType.Experiment,
						Signer = message.Signer,
						Reason = message.Reason,
						SignedTime = message.SignedTime,
						Signature = SignatureHelper.ComputeHash(exp)
					};

					_signatureRepository.Add(signature);

					_publisher.Publish<IExperimentExportEvent>(new ExperimentExportEvent
					{
						IsSaved = true,
						IsSucceeded = true,
						CorrelationId = message.CorrelationId,
						ExperimentId = signature.ParentId
					});
				}
				else
				{
					// Missing experiment: nothing is stored, and both IsSaved and IsSucceeded are
					// false.
					_publisher.Publish<IExperimentExportEvent>(new ExperimentExportEvent
					{
						IsSaved = false,
						IsSucceeded = false,
						CorrelationId = message.CorrelationId,
						ExperimentId = message.ParentId,
						ErrorMessage = "Can NOT find the given experiment."
					});
				}
				session.Close();
			}
			catch (Exception ex)
			{
				_logger.LogError("Failed to load experiment. ExperimentId: {ExperimentId}, Error: {ErrorMessage}", message.ParentId, ex.Message);
				_publisher.Publish<IExperimentExportEvent>(new ExperimentExportEvent
				{
					IsSucceeded = false,
					CorrelationId = message.CorrelationId,
					ErrorMessage = ex.Message
				});
			}

			return Task.CompletedTask;
		}

		/// <summary>
		/// Same flow as the export handler, answered with ExperimentImportEvent and hashed through
		/// the experiment's own ComputeHash. The incoming signature keeps its SignatureId and
		/// SignedTime instead of getting a new Guid and the current time.
		/// </summary>
		public Task Handle(ISignatureImportCommand message)
		{
			try
			{
				using var session = _experimentRepository.OpenSession();
				var exp = _experimentRepository.GetWithSession(session, message.ParentId);
				if (exp != null)
				{
					PreHandleExperiment(exp);
					var signature = new DigitalSignature
					{
						Id = message.SignatureId,
						ParentId = message.ParentId,
						Type = SignatureType.Experiment,
						Signer = message.Signer,
						Reason = message.Reason,
						SignedTime = message.SignedTime,
						Signature = exp.ComputeHash()
					};

					_signatureRepository.Add(signature);

					_publisher.Publish<IExperimentImportEvent>(new ExperimentImportEvent
					{
						IsSaved = true,
						IsSucceeded = true,
						CorrelationId = message.CorrelationId,
						ExperimentId = signature.ParentId
					});
				}
				else
				{
					_publisher.Publish<IExperimentImportEvent>(new ExperimentImportEvent
					{
						IsSaved = false,
						IsSucceeded = false,
						CorrelationId = message.CorrelationId,
						ExperimentId = message.ParentId,
						ErrorMessage = "Can NOT find the given experiment."
					});
				}
				session.Close();
			}
			catch (Exception ex)
			{
				_logger.LogError("Failed to load experiment. ExperimentId: {ExperimentId}, Error: {ErrorMessage}", message.ParentId, ex.Message);
				_publisher.Publish<IExperimentImportEvent>(new ExperimentImportEvent
				{
					IsSucceeded = false,
					CorrelationId = message.CorrelationId,
					ErrorMessage = ex.Message
				});
			}
			return Task.CompletedTask;
		}

		/// <summary>
		/// Recomputes the experiment hash and compares it with every stored experiment signature
		/// for the record. Three outcomes: a missing experiment gives Status None with IsSucceeded
		/// false; no signatures gives NotSigned, also with IsSucceeded false; otherwise IsSucceeded
		/// is true and Status depends only on the newest signature.
		/// </summary>
		public Task Handle(IExperimentVerifyCommand message)
		{
			try
			{
				using var session = _experimentRepository.OpenSession();

				var experiment = _experimentRepository.GetWithSession(session, message.RecordId);
				if (experiment == null)
				{
					_publisher.Publish<IExperimentVerifiedEvent>(new ExperimentVerifiedEvent
					{
						IsSucceeded = false,
						CorrelationId = message.CorrelationId,
						RecordId = message.RecordId,
						ElectronicSignature = new ElectronicSignature
						{
							Id = message.RecordId,
							Signatures = null,
							LastSignature = null,
							Status = SignatureStatus.None
						},
						ErrorMessage = "Can NOT find the given experiment."
					});
					// Returning inside the using declaration still disposes the session.
					return Task.CompletedTask;
				}

				// Read through the signature repository rather than the open session; only rows of
				// Type Experiment for this record count.
				var sigs = _signatureRepository.FindBy(s => s.ParentId == message.RecordId && (s.Type == SignatureType.Experiment)).ToList();

				if (sigs.Any())
				{
					// Reached only when signatures exist, so an unsigned experiment is never
					// reduced or hashed; the reduction matches the one done by the sign handlers.
					PreHandleExperiment(experiment);

					var expHash = SignatureHelper.ComputeHash(experiment);

					var entries = new List<SignatureEntry>();
					foreach (var item in sigs)
					{
						// IsValid is a byte-by-byte SequenceEqual; a different length or any
						// differing byte marks the entry invalid, and a null stored Signature
						// throws, which ends in the catch below.
						var entry = new SignatureEntry
						{
							Signer = item.Signer,
							IsValid = expHash.SequenceEqual(item.Signature),
							Reason = item.Reason,
							SignAt = item.SignedTime,
							HashBytes = item.Signature
						};
						entries.Add(entry);
					}

					// OrderBy is stable, so among entries with equal SignAt the one listed last by
					// the repository wins. Example: entries at 09:00 (valid) and 10:00 (invalid)
					// give Status Invalid even though the earlier one still matches.
					var lastEntry = entries.OrderBy(s => s.SignAt).LastOrDefault();
					var signatures = new ElectronicSignature
					{
						Id = message.RecordId,
						Signatures = entries,
						LastSignature = lastEntry,
						Status = lastEntry != null && lastEntry.IsValid ? SignatureStatus.Valid : SignatureStatus.Invalid
					};

					_publisher.Publish<IExperimentVerifiedEvent>(new ExperimentVerifiedEvent
					{
						IsSucceeded = true,
						CorrelationId = message.CorrelationId,
						RecordId = message.RecordId,
						ElectronicSignature = signatures
					});
				}
				else
				{
					// Having no signatures is reported here with IsSucceeded false; the custom
					// method verifier reports the same case with IsSucceeded true.
					_publisher.Publish<IExperimentVerifiedEvent>(new ExperimentVerifiedEvent
					{
						IsSucceeded = false,
						CorrelationId = message.CorrelationId,
						RecordId = message.RecordId,
						ElectronicSignature = new ElectronicSignature
						{
							Id = message.RecordId,
							Signatures = null,
							LastSignature = null,
							Status = SignatureStatus.NotSigned
						}
					});
				}
				session.Close();
			}
			catch (Exception ex)
			{
				_logger.LogError("Failed to load experiment. ExperimentId: {ExperimentId}, Error: {ErrorMessage}", message.RecordId, ex.Message);

				_publisher.Publish<IExperimentVerifiedEvent>(new ExperimentVerifiedEvent
				{
					IsSucceeded = false,
					CorrelationId = message.CorrelationId,
					RecordId = message.RecordId,
					ElectronicSignature = new ElectronicSignature
					{
						Id = message.RecordId,
						Signatures = null,
						LastSignature = null,
						Status = SignatureStatus.None
					},
					ErrorMessage = $"Can NOT find the given experiment. Error: {ex.Message}"
				});
			}

			return Task.CompletedTask;
		}

		/// <summary>
		/// The only async handler; it awaits each publish. RecordId is matched against
		/// Method.MethodGroupDataId, so it is a method group id, and when several rows share the
		/// group only the first returned one is hashed. The new row's ParentId is that group id,
		/// the key GetHistorySignatureEntries reads, and the success event includes the history
		/// read after the Add call.
		/// </summary>
		public async Task Handle(ICustomMethodSignCommand message)
		{
			try
			{
				_logger.LogDebug("Receive CustomMethodSignCommand to sign custom method.");

				// Rows are matched on their method's group id; the rest of the handler uses only
				// element 0.
				var customMethods = _customMethodRepository.GetAll()
																 .Where(m => m.Method.MethodGroupDataId == message.RecordId)
																 .ToList();
				if (customMethods.Count < 1)
				{
					await _publisher.Publish<ICustomMethodSignedEvent>(new CustomMethodSignedEvent
					{
						IsSucceeded = false,
						RecordId = message.RecordId,
						CorrelationId = message.CorrelationId,
						ErrorMessage = "Can not find the given custom method."
					});

					return;
				}

				var signature = new DigitalSignature
				{
					Id = Guid.NewGuid(),
					ParentId = message.RecordId,
					Type = SignatureType.CustomMethod,
					Signer = message.Signer,
					Reason = message.Reason,
					SignedTime = DateTime.Now,
					Signature = ComputeHashForCustomMethod(customMethods[0])
				};

				_signatureRepository.Add(signature);

				// Each history entry is validated against the hash of customMethods[0], the same
				// row hashed for the new signature.
				var signatures = GetHistorySignatureEntries(customMethods[0]);

				await _publisher.Publish<ICustomMethodSignedEvent>(new CustomMethodSignedEvent
				{
					IsSucceeded = true,
					CorrelationId = message.CorrelationId,
					RecordId = message.RecordId,
					EventId = signature.Id,
					Signature = signature.Signature,
					Signatures = signatures,
					SignedTime = signature.SignedTime,
					Reason = signature.Reason
				});
			}
			catch (Exception ex)
			{
				_logger.LogError("Failed to load Custom method. ID: {CustomMethodId}, Error: {ErrorMessage}", message.RecordId, ex.Message);
				await _publisher.Publish<ICustomMethodSignedEvent>(new CustomMethodSignedEvent
				{
					IsSucceeded = false,
					RecordId = message.RecordId,
					CorrelationId = message.CorrelationId,
					ErrorMessage = ex.Message
				});
			}
		}

		/// <summary>
		/// Stores externally produced custom method signatures as given: hash bytes come from the
		/// command and are not recomputed, so their validity shows only later, when
		/// GetHistorySignatureEntries compares them with the local hash. With no signatures and an
		/// empty RecordId it returns without publishing; with no signatures but a non-empty
		/// RecordId it still looks up the method and can report success.
		/// </summary>
		public Task Handle(ICustomMethodSignatureImportCommand message)
		{
			try
			{
				_logger.LogDebug("Receive CustomMethodSignatureImportCommand to import the external signature.");

				// Both conditions must hold for the silent early return; an empty Signatures list
				// with a non-empty RecordId carries on and publishes an event.
				if ((message.Signatures == null) || (message.Signatures.Count == 0))
				{
					if (message.RecordId == Guid.Empty)
					{
						_logger.LogDebug("The record id is empty.");
						return Task.CompletedTask;
					}
				}

				var customMethods = _customMethodRepository.GetAll()
																 .Where(m => m.Method.MethodGroupDataId == message.RecordId)
																 .ToList();
				if (customMethods.Count < 1)
				{
					_publisher.Publish<ICustomMethodSignatureImportedEvent>(new CustomMethodSignatureImportedEvent
					{
						IsSucceeded = false,
						RecordId = message.RecordId,
						CorrelationId = message.CorrelationId
					});

					return Task.CompletedTask;
				}

				// Each imported entry becomes a new row with a fresh Guid; signer, reason, time
				// and hash bytes are copied unchanged, and the entry's own IsValid flag is not
				// kept.
				var signatures = (message.Signatures ?? new List<SignatureEntry>()).Select(i => new DigitalSignature
				{
					Id = Guid.NewGuid(),
					ParentId = message.RecordId,
					Type = SignatureType.CustomMethod,
					Signer = i.Signer,
					Reason = i.Reason,
					SignedTime = i.SignAt,
					Signature = i.HashBytes,
				}).ToList();

				signatures.ForEach(i => _signatureRepository.Add(i));

				var entries = GetHistorySignatureEntries(customMethods[0]);
				// The event reports the newest imported row; for imported times 08:00 and 09:30 it
				// carries the 09:30 row's id, hash, time and reason. With nothing imported, the
				// values come from a freshly constructed DigitalSignature.
				var lastSignature = signatures.OrderBy(i => i.SignedTime).LastOrDefault() ?? new DigitalSignature();

				_publisher.Publish<ICustomMethodSignatureImportedEvent>(new CustomMethodSignatureImportedEvent
				{
					IsSucceeded = true,
					CorrelationId = message.CorrelationId,
					RecordId = message.RecordId,
					EventId = lastSignature.Id,
					Signature = lastSignature.Signature,
					Signatures = entries,
					SignedTime = lastSignature.SignedTime,
					Reason = lastSignature.Reason
				});
			}
			catch (Exception ex)
			{
				_logger.LogError("Failed to load Custom method. ID: {CustomMethodId}, Error: {ErrorMessage}", message.RecordId, ex.Message);
				// This failure event carries no error message.
				_publisher.Publish<ICustomMethodSignatureImportedEvent>(new CustomMethodSignatureImportedEvent
				{
					IsSucceeded = false,
					RecordId = message.RecordId,
					CorrelationId = message.CorrelationId
				});
			}
			return Task.CompletedTask;
		}

		/// <summary>
		/// Builds the signature status from GetHistorySignatureEntries for the first custom method
		/// in the group. No stored signatures yields IsSucceeded true with NotSigned and an empty
		/// list, while a missing custom method yields IsSucceeded false with Status None.
		/// </summary>
		public Task Handle(ICustomMethodVerifyCommand message)
		{
			try
			{
				_logger.LogDebug("Receive CustomMethodVerifyCommand to verify custom method.");

				var customMethods = _customMethodRepository.GetAll()
																 .Where(m => m.Method.MethodGroupDataId == message.RecordId)
																 .ToList();
				if (customMethods.Count < 1)
				{
					_publisher.Publish<ICustomMethodVerifiedEvent>(new CustomMethodVerifiedEvent
					{
						IsSucceeded = false,
						CorrelationId = message.CorrelationId,
						RecordId = message.RecordId,
						ElectronicSignature = new ElectronicSignature
						{
							Id = message.RecordId,
							Signatures = null,
							LastSignature = null,
							Status = SignatureStatus.None
						},
						ErrorMessage = "Can NOT find the given custom method."
					});
					return Task.CompletedTask;
				}

				var entries = GetHistorySignatureEntries(customMethods[0]);
				if (entries.Any())
				{
					// As for experiments, only the newest entry's IsValid decides between Valid
					// and Invalid; older invalid entries do not change the status.
					var lastEntry = entries.OrderBy(s => s.SignAt).LastOrDefault();
					var signatures = new ElectronicSignature
					{
						Id = message.RecordId,
						Signatures = entries,
						LastSignature = lastEntry,
						Status = (lastEntry != null && lastEntry.IsValid) ? SignatureStatus.Valid : SignatureStatus.Invalid
					};

					_publisher.Publish<ICustomMethodVerifiedEvent>(new CustomMethodVerifiedEvent
					{
						IsSucceeded = true,
						CorrelationId = message.CorrelationId,
						RecordId = message.RecordId,
						ElectronicSignature = signatures
					});
				}
				else
				{
					_publisher.Publish<ICustomMethodVerifiedEvent>(new CustomMethodVerifiedEvent
					{
						IsSucceeded = true,
						CorrelationId = message.CorrelationId,
						RecordId = message.RecordId,
						ElectronicSignature = new ElectronicSignature
						{
							Id = message.RecordId,
							Signatures = new List<SignatureEntry>(),
							LastSignature = null,
							Status = SignatureStatus.NotSigned
						}
					});
				}

			}
			catch (Exception ex)
			{
				_logger.LogError("Failed to load custom method. Custom method ID: {CustomMethodId}, Error: {ErrorMessage}", message.RecordId, ex.Message);

				_publisher.Publish<ICustomMethodVerifiedEvent>(new CustomMethodVerifiedEvent
				{
					IsSucceeded = false,
					CorrelationId = message.CorrelationId,
					RecordId = message.RecordId,
					ElectronicSignature = new ElectronicSignature
					{
						Id = message.RecordId,
						Signatures = null,
						LastSignature = null,
						Status = SignatureStatus.None
					},
					ErrorMessage = $"Can not find the given custom method. Error: {ex.Message}"
				});
			}

			return Task.CompletedTask;
		}

		/// <summary>
		/// Checks a custom method before import without touching any repository: a transient
		/// CustomMethod is built from the command's Method, Author and CreationDate and hashed
		/// exactly as stored custom methods are. IsSucceeded is the result of comparing that hash
		/// with message.Signature, so a mismatch and an exception both publish false.
		/// </summary>
		public Task Handle(IVerifyImportingCustomMethodCommand message)
		{
			try
			{
				var customMethod = new CustomMethod
				{
					Method = message.CustomMethodData.Method,
					Author = message.CustomMethodData.Author,
					CreationDate = message.CustomMethodData.CreationDate,
				};
				// The command carries the signature as text, so the hash is Base64 encoded and
				// compared as an exact, case-sensitive string; a null Signature compares unequal
				// instead of throwing.
				var computeHash = Convert.ToBase64String(ComputeHashForCustomMethod(customMethod));
				_publisher.Publish<IImportingCustomMethodVerifiedEvent>(new ImportingCustomMethodVerifiedEvent
				{
					CorrelationId = message.CorrelationId,
					IsSucceeded = computeHash == message.Signature
				});
			}
			catch (Exception ex)
			{
				_logger.LogError("Failed to load custom method. Custom method ID: {CustomMethodId}, Error: {ErrorMessage}", message.RecordId, ex.Message);

				_publisher.Publish<IImportingCustomMethodVerifiedEvent>(new ImportingCustomMethodVerifiedEvent
				{
					CorrelationId = message.CorrelationId,
					IsSucceeded = false
				});
			}

			return Task.CompletedTask;
		}

		/// <summary>
		/// Signs a protein method loaded by plain repository Get, with no session and no
		/// preprocessing; the hash comes from the method's own ComputeHash and the row gets Type
		/// ProteinMethod and local time.
		/// </summary>
		public Task Handle(IProteinMethodSignCommand message)
		{
			try
			{
				var method = _proteinMethodRepository.Get(message.RecordId);
				if (method != null)
				{
					var signature = new DigitalSignature
					{
						Id = Guid.NewGuid(),
						ParentId = message.RecordId,
						Type = SignatureType.ProteinMethod,
						Signer = message.Signer,
						Reason = message.Reason,
						SignedTime = DateTime.Now,
						Signature = method.ComputeHash()
					};

					_signatureRepository.Add(signature);

					_publisher.Publish<IProteinMethodSignedEvent>(new ProteinMethodSignedEvent
					{
						IsSucceeded = true,
						CorrelationId = message.CorrelationId,
						RecordId = signature.ParentId,
						EventId = signature.Id,
						Signature = signature.Signature,
						SignedTime = signature.SignedTime,
						Reason = signature.Reason
					});
				}
				else
				{
					_publisher.Publish<IProteinMethodSignedEvent>(new ProteinMethodSignedEvent
					{
						IsSucceeded = false,
						RecordId = message.RecordId,
						CorrelationId = message.CorrelationId,
						ErrorMessage = "Can NOT find the given protein method."
					});
				}
			}
			catch (Exception ex)
			{
				// The exception event omits RecordId, unlike the not-found event above.
				_logger.LogError("Failed to load protein method. protein methodId: {ProteinMethodId}, Error: {ErrorMessage}", message.RecordId, ex.Message);

				_publisher.Publish<IProteinMethodSignedEvent>(new ProteinMethodSignedEvent
				{
					IsSucceeded = false,
					CorrelationId = message.CorrelationId,
					ErrorMessage = ex.Message
				});
			}

			return Task.CompletedTask;
		}

		/// <summary>
		/// Same three outcomes as the experiment verifier, with no preprocessing; the method hash
		/// is computed once, and only when at least one ProteinMethod signature exists.
		/// </summary>
		public Task Handle(IProteinMethodVerifyCommand message)
		{
			try
			{
				var method = _proteinMethodRepository.Get(message.RecordId);
				if (method == null)
				{
					_publisher.Publish<IProteinMethodVerifiedEvent>(new ProteinMethodVerifiedEvent
					{
						IsSucceeded = false,
						CorrelationId = message.CorrelationId,
						RecordId = message.RecordId,
						ElectronicSignature = new ElectronicSignature
						{
							Id = message.RecordId,
							Signatures = null,
							LastSignature = null,
							Status = SignatureStatus.None
						},
						ErrorMessage = "Can NOT find the given protein method."
					});
					return Task.CompletedTask;
				}

				var sigs = _signatureRepository.FindBy(s => s.ParentId == message.RecordId && (s.Type == SignatureType.ProteinMethod)).ToList();

				if (sigs.Any())
				{
					var methodHash = method.ComputeHash();
					var entries = new List<SignatureEntry>();
					foreach (var item in sigs)
					{
						var entry = new SignatureEntry
						{
							Signer = item.Signer,
							IsValid = methodHash.SequenceEqual(item.Signature),
							Reason = item.Reason,
							SignAt = item.SignedTime,
							HashBytes = item.Signature
						};
						entries.Add(entry);
					}

					var lastEntry = entries.OrderBy(s => s.SignAt).LastOrDefault();
					var signatures = new ElectronicSignature
					{
						Id = message.RecordId,
						Signatures = entries,
						LastSignature = lastEntry,
						Status = lastEntry != null && lastEntry.IsValid ? SignatureStatus.Valid : SignatureStatus.Invalid
					};

					_publisher.Publish<IProteinMethodVerifiedEvent>(new ProteinMethodVerifiedEvent
					{
						IsSucceeded = true,
						CorrelationId = message.CorrelationId,
						RecordId = message.RecordId,
						ElectronicSignature = signatures
					});
				}
				else
				{
					_publisher.Publish<IProteinMethodVerifiedEvent>(new ProteinMethodVerifiedEvent
					{
						IsSucceeded = false,
						CorrelationId = message.CorrelationId,
						RecordId = message.RecordId,
						ElectronicSignature = new ElectronicSignature
						{
							Id = message.RecordId,
							Signatures = null,
							LastSignature = null,
							Status = SignatureStatus.NotSigned
						}
					});
				}
			}
			catch (Exception ex)
			{
				_logger.LogError("Failed to load protein method. ProteinMethodId: {ProteinMethodId}, Error: {ErrorMessage}", message.RecordId, ex.Message);

				_publisher.Publish<IProteinMethodVerifiedEvent>(new ProteinMethodVerifiedEvent
				{
					IsSucceeded = false,
					CorrelationId = message.CorrelationId,
					RecordId = message.RecordId,
					ElectronicSignature = new ElectronicSignature
					{
						Id = message.RecordId,
						Signatures = null,
						LastSignature = null,
						Status = SignatureStatus.None
					},
					ErrorMessage = $"Can NOT find the given protein method. Error: {ex.Message}"
				});
			}

			return Task.CompletedTask;
		}

		/// <summary>
		/// Follows the protein method sign handler for Dye records, storing rows with Type
		/// DyeMethod.
		/// </summary>
		public Task Handle(IDyeMethodSignCommand message)
		{
			try
			{
				var method = _dyeRepository.Get(message.RecordId);
				if (method != null)
				{
					var signature = new DigitalSignature
					{
						Id = Guid.NewGuid(),
						ParentId = message.RecordId,
						Type = SignatureType.DyeMethod,
						Signer = message.Signer,
						Reason = message.Reason,
						SignedTime = DateTime.Now,
						Signature = method.ComputeHash()
					};

					_signatureRepository.Add(signature);

					_publisher.Publish<IDyeMethodSignedEvent>(new DyeMethodSignedEvent
					{
						IsSucceeded = true,
						CorrelationId = message.CorrelationId,
						RecordId = signature.ParentId,
						EventId = signature.Id,
						Signature = signature.Signature,
						SignedTime = signature.SignedTime,
						Reason = signature.Reason
					});
				}
				else
				{
					_publisher.Publish<IDyeMethodSignedEvent>(new DyeMethodSignedEvent
					{
						IsSucceeded = false,
						RecordId = message.RecordId,
						CorrelationId = message.CorrelationId,
						ErrorMessage = "Can NOT find the given dye method."
					});
				}
			}
			catch (Exception ex)
			{
				_logger.LogError("Failed to load dye method. protein methodId: {DyeMethodId}, Error: {ErrorMessage}", message.RecordId, ex.Message);

				_publisher.Publish<IDyeMethodSignedEvent>(new DyeMethodSignedEvent
				{
					IsSucceeded = false,
					CorrelationId = message.CorrelationId,
					ErrorMessage = ex.Message
				});
			}

			return Task.CompletedTask;
		}

		/// <summary>
		/// Follows the protein method verifier for Dye records; only rows with Type DyeMethod are
		/// compared against the dye's ComputeHash.
		/// </summary>
		public Task Handle(IDyeMethodVerifyCommand message)
		{
			try
			{
				var method = _dyeRepository.Get(message.RecordId);
				if (method == null)
				{
					_publisher.Publish<IDyeMethodVerifiedEvent>(new DyeMethodVerifiedEvent
					{
						IsSucceeded = false,
						CorrelationId = message.CorrelationId,
						RecordId = message.RecordId,
						ElectronicSignature = new ElectronicSignature
						{
							Id = message.RecordId,
							Signatures = null,
							LastSignature = null,
							Status = SignatureStatus.None
						},
						ErrorMessage = "Can NOT find the given dye method."
					});
					return Task.CompletedTask;
				}

				var sigs = _signatureRepository.FindBy(s => s.ParentId == message.RecordId && (s.Type == SignatureType.DyeMethod)).ToList();

				if (sigs.Any())
				{
					var methodHash = method.ComputeHash();
					var entries = new List<SignatureEntry>();
					foreach (var item in sigs)
					{
						var entry = new SignatureEntry
						{
							Signer = item.Signer,
							IsValid = methodHash.SequenceEqual(item.Signature),
							Reason = item.Reason,
							SignAt = item.SignedTime,
							HashBytes = item.Signature
						};
						entries.Add(entry);
					}

					var lastEntry = entries.OrderBy(s => s.SignAt).LastOrDefault();
					var signatures = new ElectronicSignature
					{
						Id = message.RecordId,
						Signatures = entries,
						LastSignature = lastEntry,
						Status = lastEntry != null && lastEntry.IsValid ? SignatureStatus.Valid : SignatureStatus.Invalid
					};

					_publisher.Publish<IDyeMethodVerifiedEvent>(new DyeMethodVerifiedEvent
					{
						IsSucceeded = true,
						CorrelationId = message.CorrelationId,
						RecordId = message.RecordId,
						ElectronicSignature = signatures
					});
				}
				else
				{
					_publisher.Publish<IDyeMethodVerifiedEvent>(new DyeMethodVerifiedEvent
					{
						IsSucceeded = false,
						CorrelationId = message.CorrelationId,
						RecordId = message.RecordId,
						ElectronicSignature = new ElectronicSignature
						{
							Id = message.RecordId,
							Signatures = null,
							LastSignature = null,
							Status = SignatureStatus.NotSigned
						}
					});
				}
			}
			catch (Exception ex)
			{
				_logger.LogError("Failed to load dye method. ProteinMethodId: {DyeMethodId}, Error: {ErrorMessage}", message.RecordId, ex.Message);

				_publisher.Publish<IDyeMethodVerifiedEvent>(new DyeMethodVerifiedEvent
				{
					IsSucceeded = false,
					CorrelationId = message.CorrelationId,
					RecordId = message.RecordId,
					ElectronicSignature = new ElectronicSignature
					{
						Id = message.RecordId,
						Signatures = null,
						LastSignature = null,
						Status = SignatureStatus.None
					},
					ErrorMessage = $"Can NOT find the given dye method. Error: {ex.Message}"
				});
			}

			return Task.CompletedTask;
		}

		// This dirty work is because there are settings of column/unit in the process of 
		// opening an experiment. So the value of HaveBeenSigned is changed.
		private void PreHandleExperiment(Experiment experiment)
		{
			// Reduces a loaded experiment in memory just before hashing: tags are cleared and
			// three workflow arguments are removed from the last Sample measurement. Every caller
			// hashes right after this call, and the multi-sign handler evicts the entity so these
			// changes are left out of its commit.
			experiment.Tags.Clear();

			// Take the last Sample data as the result. 
			var measurement = experiment.Measurements.Last(m => m.MeasurementType.Equals("Sample"));
			// The Last call above throws InvalidOperationException when no measurement has
			// MeasurementType "Sample", an ordinal, case-sensitive match; callers turn that into a
			// failure event. The Blob bytes are read into a string-keyed dictionary.
			var dictMeasurement = measurement.Blob.DeserializeDictionaryFromBytes();

			if (dictMeasurement.ContainsKey("WorkflowArgs"))
			{
				// The WorkflowArgs value is cast to string, so a non-string value throws
				// InvalidCastException; the text is parsed with TypeSerializer into string pairs.
				var workflowArgsInfo = TypeSerializer.DeserializeFromString<Dictionary<string, string>>((string)dictMeasurement["WorkflowArgs"]);
				var hasChanged = false;
				// A null or empty argument dictionary leaves hasChanged false, so the blob stays
				// exactly as loaded.
				if (workflowArgsInfo != null && workflowArgsInfo.Count() > 0)
				{
					if (workflowArgsInfo.ContainsKey("DynamicColumns"))
					{
						workflowArgsInfo.Remove("DynamicColumns");
						hasChanged = true;
					}
					if (workflowArgsInfo.ContainsKey("NucleicAcidUnit"))
					{
						workflowArgsInfo.Remove("NucleicAcidUnit");
						hasChanged = true;
					}
					if (workflowArgsInfo.ContainsKey("uvvislist"))
					{
						workflowArgsInfo.Remove("uvvislist");
						hasChanged = true;
					}
				}
				// Re-serializing only after a removal keeps untouched blobs identical to their
				// stored bytes. Example: arguments {DynamicColumns, NucleicAcidUnit, Foo} become
				// {Foo} and the Sample blob is rewritten; {Foo} alone leaves the blob as loaded.
				if (hasChanged)
				{
					dictMeasurement["WorkflowArgs"] = TypeSerializer.SerializeToString(workflowArgsInfo);
					measurement.Blob = dictMeasurement.SerializeToBytes();
				}
			}
		}

		/// <summary>
		/// Lists every stored CustomMethod signature for the method's group id and marks each valid
		/// when its bytes equal the current hash of this custom method. The hash is computed once,
		/// and only when at least one signature exists; with none, an empty list rather than null
		/// is returned, which the verify handler reports as NotSigned.
		/// </summary>
		private List<SignatureEntry> GetHistorySignatureEntries(CustomMethod customMethod)
		{
			var entries = new List<SignatureEntry>();

			// Keyed by Method.MethodGroupDataId, the same value the sign and import handlers write
			// as ParentId.
			var sigs = _signatureRepository.FindBy(s => s.ParentId == customMethod.Method.MethodGroupDataId && (s.Type == SignatureType.CustomMethod)).ToList();
			if (sigs.Any())
			{
				var methodHash = ComputeHashForCustomMethod(customMethod);
				foreach (var item in sigs)
				{
					var entry = new SignatureEntry
					{
						Signer = item.Signer,
						IsValid = methodHash.SequenceEqual(item.Signature),
						Reason = item.Reason,
						SignAt = item.SignedTime,
						HashBytes = item.Signature
					};
					entries.Add(entry);
				}
			}

			return entries;
		}

		/// <summary>
		/// Hashes a copy holding only Author, Method and CreationDate in UTC, so other properties
		/// of the source row never reach the hash. ToUniversalTime treats Unspecified as local: at
		/// UTC+2, 10:00 Local and 08:00 Utc both become 08:00 UTC and give the same hash.
		/// </summary>
		private byte[] ComputeHashForCustomMethod(CustomMethod customMethod)
		{
			var keyMethodInfo = new CustomMethod
			{
				Author = customMethod.Author,
				CreationDate = customMethod.CreationDate.ToUniversalTime(),
				Method = customMethod.Method,
			};

			// The same SignatureHelper.ComputeHash used for experiments, here applied to the
			// trimmed copy rather than the stored entity.
			return SignatureHelper.ComputeHash(keyMethodInfo);
		}
	}
}
