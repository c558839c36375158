/*
 * Handles bus commands for measurements, experiments and several stored libraries (chemometric,
 * custom, protein, kinetics and colorimetric standard methods, dyes and microarrays). Each command
 * is read or written through the injected repositories and answered by publishing events that
 * carry the command's CorrelationId. Multi-row writes open a session from a repository, work
 * inside its transaction, and on failure roll back and rethrow into the handler's outer catch.
 * That catch logs the error, and only some handlers also publish a failure event. Saving a
 * measurement runs three static helpers in a fixed order inside one transaction. Experiment import
 * and export fan out into this class's own per-measurement handlers and re-publish signature
 * commands.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Pegasus.Backend.Core.DataObjects;
using Pegasus.Backend.Core.Repositories;
using Pegasus.Common.Constants;
using Pegasus.Common.Contracts.BaseDefinitions;
using Pegasus.Common.Contracts.DataEngine;
using Pegasus.Common.MessagingInterfaces;
using Pegasus.Common.Utilities;
using Pegasus.Common.Contracts.AnalysisEngine;
using Pegasus.Common.Contracts.Instrument.TransferObjects;
using ExperimentCreationCommand = Pegasus.Common.Contracts.DataEngine.ExperimentCreationCommand;
using DataStorage.SharedObjects.AlertSystem;
using DataStorage.SharedObjects.AlertSystem.AlertAttributes;
using NServiceKit.Text;
using NHibernate;

namespace Pegasus.Backend.Engines.DataEngine
{
    /// <summary>
    /// One instance implements IHandle for every listed command type, so each Handle overload is
    /// the entry point for exactly one message type. The overloads share no mutable instance state
    /// beyond the injected repositories, publisher and logger. The import and export handlers are
    /// the only ones that call other overloads directly.
    /// </summary>
    public class DataManagementHandler :
        IHandle<IMeasurementQueryCommand>,
        IHandle<ISamplesDeleteCommand>,
        IHandle<ISampleNameUpdateCommand>,
		IHandle<IAddOrUpdateChemometricMethodCommand>,
		IHandle<IChemometricMethodQueryCommand>,
		IHandle<IDeleteChemometricMethodCommand>,
		IHandle<IAddOrUpdateCustomMethodCommand>,
		IHandle<ICustomMethodQueryCommand>,
		IHandle<IDeleteCustomMethodCommand>,
		IHandle<IMeasurementSavingRequestCommand>,
        IHandle<IMeasurementDeconUpdateCommand>,
        IHandle<IExperimentImportCommand>,
        IHandle<IMeasurementImportCommand>,
        IHandle<IExperimentExportCommand>,
        IHandle<IMeasurementExportCommand>,
		IHandle<IBlankDeleteCommand>,
        IHandle<IExperimentNameUpdateCommand>,
        IHandle<IProteinMethodQueryCommand>,
        IHandle<IAddOrUpdateProteinMethodCommand>,
        IHandle<IDeleteProteinMethodCommand>,
        IHandle<IDyeQueryCommand>,
        IHandle<IAddOrUpdateDyeCommand>,
        IHandle<IDeleteDyeCommand>,
        IHandle<IMicroArrayQueryCommand>,
        IHandle<IAddOrUpdateMicroArrayCommand>,
        IHandle<IDeleteMicroArrayCommand>,
        IHandle<IKineticsMethodQueryCommand>,
        IHandle<IAddOrUpdateKineticsMethodCommand>,
        IHandle<IDeleteKineticsMethodCommand>,
        IHandle<IColorimetricsStandardDataQueryCommand>,
        IHandle<IAddOrUpdateColorimetricsStandardDataCommand>,
        IHandle<IDeleteColorimetricsStandardDataCommand>,
        IHandle<IColorimetricsStandardExperimentSetupCommand>

    {
        #region Members

        // Every reply goes out through this endpoint. The experiment import and export handlers
        // return early when it is null, and the alert publish in the deconvolution handler uses a
        // null-conditional call; every other handler dereferences it directly.
        private readonly IPublishEndpoint _publisher;

        // Measurement store; its OpenSession also supplies the sessions used to load and update
        // Experiment rows, so experiment changes commit in the same transaction as measurement
        // changes.
        private readonly IRepository<Measurement> _measurementRepository;

        // Chemometric method rows, matched by Method.MethodGroupDataId rather than by row Id.
        private readonly IRepository<ChemometricMethod> _chemometricMethodRepository;

        // Custom method rows, matched by Method.MethodGroupDataId; their digital signatures are
        // keyed by that same group id.
        private readonly IRepository<CustomMethod> _customMethodRepository;

        // Protein method rows keyed by row Id; its session is also the one the microarray delete
        // handler opens.
        private readonly IRepository<ProteinMethod> _proteinMethodRepository;

        // Dye rows; the dye query handler seeds this table with raw SQL when it is empty.
        private readonly IRepository<Dye> _dyeRepository;

        private readonly IRepository<MicroArray> _microarrayRepository;

        // Kinetics method rows, matched by Method.MethodGroupDataId like custom methods.
        private readonly IRepository<KineticsMethod> _kineticsMethodRepository;

        // Colorimetric standard data rows, matched by Method.StandardDataId.
        private readonly IRepository<ColorimetricsStandardDataMethod> _colorimetricsMethodRepository;

        // Not injected; the constructor fetches it from CommonLogger under a fixed category name.
        private readonly Microsoft.Extensions.Logging.ILogger _logger;

        #endregion
        // Parameter order differs from field order (protein comes before chemometric here), so
        // wiring the handler positionally needs care; all dependencies are stored as given,
        // without null checks.
        public DataManagementHandler(IPublishEndpoint publisher, IRepository<Measurement> measurementRepository,
            IRepository<ProteinMethod> proteinMethodRepository,
            IRepository<ChemometricMethod> chemometricMethodRepository, IRepository<CustomMethod> customMethodRepository, IRepository<Dye> dyeRepository, IRepository<MicroArray> microarrayRepository,IRepository<KineticsMethod> kineticsMethodRepository, IRepository<ColorimetricsStandardDataMethod> colorimetricsStandardDataMethodRepository)
        {
            _publisher = publisher;
            _measurementRepository = measurementRepository;
			_chemometricMethodRepository = chemometricMethodRepository;
			_customMethodRepository = customMethodRepository;
            _proteinMethodRepository = proteinMethodRepository;
            _dyeRepository = dyeRepository;
            _microarrayRepository = microarrayRepository;
            _kineticsMethodRepository = kineticsMethodRepository;
            _colorimetricsMethodRepository = colorimetricsStandardDataMethodRepository;
            // The logger is resolved by category name instead of being a constructor argument, so
            // tests cannot substitute it through the constructor.
            _logger = CommonLogger.GetCurrent("DataManagementHandler");
        }

        // Builds a display name from the application type and the local time formatted with the
        // current culture's short date and short time ("g"). For example, type "Protein" gives
        // "Protein_" followed by that time text. Two experiments of the same type created within
        // the same minute therefore get identical names.
        private static string GenerateNewExperimentName(string applicationType)
        {
            return applicationType + "_" + DateTime.Now.ToString("g");
        }

        public async Task Handle(IMeasurementQueryCommand message)
        {
            // Reply is a MeasurementQueryEvent in both outcomes, so a caller waiting on the
            // CorrelationId always gets an answer from this handler. An experiment with no
            // measurements yields an empty list, not a failure.
            try
            {
                _logger.LogDebug($"Receive MeasurementQueryCommand to query measurement list by ExperimentId: {message.ExperimentId}.");
                var measurementResults = new List<MeasurementTO>();
                // Selects measurements by ExperimentId only; no filtering by measurement type, so
                // blanks and samples are returned together.
                var measurements = _measurementRepository.FindBy(m => m.ExperimentId == message.ExperimentId);
                foreach (Measurement measurement in measurements)
                {
                    // Blob is the serialized BlobDictionary, not the raw Blob field. SampleName is
                    // filled from Label, which the sample rename handler keeps equal to SampleName
                    // by writing both.
                    var measurementResult = new MeasurementTO
                    {
                        Id = measurement.Id,
                        ExperimentId = measurement.ExperimentId,
                        BlankId = measurement.BlankId,
                        AppType = measurement.AppType,
                        AppTypeSearchable = measurement.AppTypeSearchable,
                        DateTime = measurement.DateTime,
                        MeasurementType = measurement.MeasurementType,
                        WibStatus = measurement.WibStatus,
                        WibTypes = measurement.WibTypes,
                        ExperimentSetupId = measurement.ExperimentSetupId,
                        ExperimentName = measurement.ExperimentName,
                        BenchSerialNumber = measurement.BenchSerialNumber,
                        Blob = measurement.BlobDictionary.SerializeToBytes(),
						SampleName = measurement.Label
                    };

                    measurementResults.Add(measurementResult);
                }

                // The success event does not set IsSucceeded, so its value is whatever the event
                // type defaults to; only the failure path sets it explicitly.
                await _publisher.Publish<IMeasurementQueryEvent>(new MeasurementQueryEvent
                {
                    CorrelationId = message.CorrelationId,
                    MeasurementResults = measurementResults
                });

                _logger.LogDebug($"Query measurement list successfully. The count of measurement: {measurementResults.Count}.");
            }
            catch (Exception exception)
            {
                // The exception text is written onto the error-info object before it is attached
                // to the failure event, so the client receives the underlying message along with
                // the error code.
                DataEngineErrorCodeConstants.MeasurementQueryCommandError.DetailErrorMessage = exception.Message;
                await _publisher.Publish<IMeasurementQueryEvent>(new MeasurementQueryEvent
                {
                    IsSucceeded = false,
                    ErrorInfo= DataEngineErrorCodeConstants.MeasurementQueryCommandError,
                    CorrelationId = message.CorrelationId,
                });
                _logger.LogError($"Failed to query measurement data list by ExperimentId: [{message.ExperimentId}]. CorrelationId: {message.CorrelationId}, Error: {exception.Message}");
            }
        }




		/// <summary>
		/// Handle IAddOrUpdateChemometricMethodCommand Message.
		/// </summary>
		/// <param name="message">IAddOrUpdateChemometricMethodCommand object.</param>
		/// <returns>Task.</returns>
		public async Task Handle(IAddOrUpdateChemometricMethodCommand message)
		{
			// Matches on Method.MethodGroupDataId. With no match a new row is added under a fresh
			// random Id, so the row Id never equals the group id. With matches, every matching row
			// is overwritten, unlike the custom and kinetics handlers which update only the first.
			try
			{
				_logger.LogDebug("Receive AddOrUpdateChemometricMethodCommand to add or update chemometric method.");


				// A null message.Method or message.Method.Method throws here; the catch then
				// publishes the failure event with AddOrUpdateChemometricMethodCommandError.
				List<ChemometricMethod> oldChemometricMethods = _chemometricMethodRepository.GetAll().Where(m => m.Method.MethodGroupDataId == message.Method.Method.MethodGroupDataId).ToList();
				if (!oldChemometricMethods.Any())
				{
					_chemometricMethodRepository.Add(new ChemometricMethod
					{
						Id = Guid.NewGuid(),
						Method = message.Method.Method,
						Author = message.Method.Author,
						CreationDate = message.Method.CreationDate
					});

				}
				else
				{
					foreach (var chemometricMethod in oldChemometricMethods)
					{
						chemometricMethod.Method = message.Method.Method;
						chemometricMethod.Author = message.Method.Author;
						chemometricMethod.CreationDate = message.Method.CreationDate;
						_chemometricMethodRepository.AddOrUpdate(chemometricMethod);
					}
				}

				// After the write, the full chemometric list is re-read and sent back, so the
				// client can refresh without issuing a separate query command.
				await _publisher.Publish<IChemometricMethodQueryEvent>(new ChemometricMethodQueryEvent
				{
					CorrelationId = message.CorrelationId,
					Methods = _chemometricMethodRepository.GetAll().Select(x => new ChemometricMethodData
					{
						Method = x.Method,
						Author = x.Author,
						CreationDate = x.CreationDate
					}).ToList()
				});

				_logger.LogDebug("Add or update chemometric method successfully. Send back ChemometricMethodQueryEvent.");
			}
			catch (Exception exception)
			{
				// Failure reuses the query event type, marked IsSucceeded false and carrying the
				// error info with the exception text.
				DataEngineErrorCodeConstants.AddOrUpdateChemometricMethodCommandError.DetailErrorMessage = exception.Message;
				await _publisher.Publish<IChemometricMethodQueryEvent>(new ChemometricMethodQueryEvent
				{
					CorrelationId = message.CorrelationId,
					IsSucceeded = false,
					ErrorInfo = DataEngineErrorCodeConstants.AddOrUpdateChemometricMethodCommandError,
				});
				_logger.LogError($"Failed to add or update chemometric method. CorrelationId: {message.CorrelationId}, Error: {exception.Message}");
			}
		}




		/// <summary>
		///  Handle IChemometricMethodQueryCommand Message.
		/// </summary>
		/// <param name="message">IChemometricMethodQueryCommand object.</param>
		/// <returns>Task.</returns>
		public async Task Handle(IChemometricMethodQueryCommand message)
		{
			// On failure this handler only logs and publishes nothing, so a caller waiting on the
			// CorrelationId receives no reply.
			try
			{
				_logger.LogDebug("Receive ChemometricMethodQueryCommand to query all chemometric methods.");

				var chemometricMethods = new List<ChemometricMethodData>();

				// Each stored row becomes one ChemometricMethodData; the row Id is not included in
				// the reply.
				foreach (var chemometricMethod in _chemometricMethodRepository.GetAll())
				{
					chemometricMethods.Add
					(new ChemometricMethodData
					 {
						 Method = chemometricMethod.Method,
						 Author = chemometricMethod.Author,
						 CreationDate = chemometricMethod.CreationDate
					 }
					);
				}

				await _publisher.Publish<IChemometricMethodQueryEvent>(new ChemometricMethodQueryEvent
				{
					CorrelationId = message.CorrelationId,
					Methods = chemometricMethods

				});

				_logger.LogDebug($"Query chemometric method list successfully. The count of chemometric method list: {chemometricMethods.Count}.");
			}
			catch (Exception exception)
			{
				_logger.LogError($"Failed to query chemometric method list. CorrelationId: {message.CorrelationId}, Error: {exception.Message}");
			}
		}





		/// <summary>
		///  Handle IDeleteChemometricMethodCommand Message.
		/// </summary>
		/// <param name="message">IDeleteChemometricMethodCommand object.</param>
		/// <returns>Task.</returns>
		public async Task Handle(IDeleteChemometricMethodCommand message)
		{
			try
			{
				_logger.LogDebug($"Receive DeleteChemometricMethodCommand to delete chemometric method. MethodGroupDataId: {message.MethodId}");

				// Every row sharing the requested MethodGroupDataId is selected, because
				// add-or-update may have left several rows in one group.
				var methods = _chemometricMethodRepository.GetAll().Where(m => m.Method.MethodGroupDataId == message.MethodId);

				foreach (var method in methods)
				{
					// Each row is removed through a separate repository call, outside any
					// transaction opened here, so a failure midway leaves the earlier removals in
					// place.
					_chemometricMethodRepository.Remove(method.Id);
				}

				// The remaining list is re-read after the removals and returned in the same event
				// type the query handler uses.
				await _publisher.Publish<IChemometricMethodQueryEvent>(
				new ChemometricMethodQueryEvent
				{
					CorrelationId = message.CorrelationId,
					Methods = _chemometricMethodRepository.GetAll().Select(x => new ChemometricMethodData
					{
						Method = x.Method,
						Author = x.Author,
						CreationDate = x.CreationDate
					}).ToList()
				});

				_logger.LogDebug("Delete chemometric method successfully. Send back ChemometricMethodQueryEvent.");
			}
			catch (Exception exception)
			{
				// Failure is logged at debug level only and no event is published.
				_logger.LogDebug($"Failed to delete chemometric method. CorrelationId: {message.CorrelationId}, Error: {exception.Message}");
			}
		}





		/// <summary>
		///  Handle ISamplesDeleteCommand Message.
		/// </summary>
		/// <param name="message">ISamplesDeleteCommand object.</param>
		/// <returns>Task.</returns>
		public async Task Handle(ISamplesDeleteCommand message)
        {
            // Processes each sample id in its own session and transaction, so a failure on one id
            // rolls back only that id. The rethrow then skips the remaining ids and the
            // SampleDeleteEvent; ids already committed stay deleted.
            try
            {
                _logger.LogDebug($"Receive SamplesDeleteCommand to delete sample measurement. Measurement Id: {message.SampleIds}");
                foreach (var sampleId in message.SampleIds)
                {
                    // Lookup by measurement Id; an id that matches nothing still reaches the
                    // experiment decrement below.
                    var measurements = _measurementRepository.FindBy(m => m.Id == sampleId);
                    var measurementSession = _measurementRepository.OpenSession();
                    using (var tx = measurementSession.BeginTransaction())
                    {
                        try
                        {
                            foreach (var m in measurements)
                            {
                                _measurementRepository.Remove(m.Id);
                            }
                            var exp = measurementSession.Get<Experiment>(message.ExperimentId);
                            if (exp == null)
                                continue;
                            // The count drops by one per sample id, not per removed row. For
                            // example, three ids lower a count of 10 to 7 across three separate
                            // commits.
                            exp.MeasurementCount--;
                            measurementSession.Update(exp);
                            tx.Commit();
                        }
                        catch (Exception e)
                        {
                            // Rollback, then rethrow, so the outer catch logs the error and the
                            // success event is not sent.
                            tx.Rollback();
                            _logger.LogDebug($"Failed to delete sample. CorrelationId: {message.CorrelationId}, Error: {e.Message}");
                            throw;
                        }
                    }
                }

                // IsDone is only reported after every id has been processed; there is no per-id
                // result and no failure event.
                await _publisher.Publish<ISampleDeleteEvent>(new SampleDeleteEvent
                {
                    CorrelationId = message.CorrelationId,
                    IsDone = true
                });
                _logger.LogDebug("Delete samples successfully. Send back SamplesDeleteEvent.");
            }
            catch (Exception exception)
            {
                _logger.LogError($"Failed to delete sample list. CorrelationId: {message.CorrelationId}, Error: {exception.Message}");
            }
        }





		/// <summary>
		/// Handle SampleNameUpdateCommand Message.
		/// </summary>
		/// <param name="message">SampleNameUpdateCommand object.</param>
		/// <returns>Task.</returns>
		public async Task Handle(ISampleNameUpdateCommand message)
        {
            // Writes the new name into both Label and SampleName, because queries report
            // SampleName from Label. The event's OldName is the SampleName of the last matched
            // measurement. With no match, OldName is an empty string and the event is still
            // published with IsDone true.
            try
            {
                _logger.LogDebug($"Receive SampleNameUpdateCommand to update sample measurement. Measurement Id: {message.Id}");
                var measurements = _measurementRepository.FindBy(m => m.Id == message.Id);
                var measurementSession = _measurementRepository.OpenSession();
                String oldName = String.Empty;
                // The transaction is opened on a new session while updates go through the
                // repository, and commit or rollback decides the outcome reported by IsDone.
                using (var tx = measurementSession.BeginTransaction())
                {
                    try
                    {
                        foreach (var m in measurements)
                        {
                            oldName = m.SampleName;
                            m.Label = message.SampleName;
                            m.SampleName = message.SampleName;
                            _measurementRepository.AddOrUpdate(m);
                        }
                        tx.Commit();
                    }
                    catch (Exception e)
                    {
                        tx.Rollback();
                        _logger.LogDebug($"Failed to update sample. CorrelationId: {message.CorrelationId}, Error: {e.Message}");
                        throw;
                    }
                }

                await _publisher.Publish<ISampleNameUpdateEvent>(new SampleNameUpdateEvent
                {
                    CorrelationId = message.CorrelationId,
                    IsDone = true,
                    OldName = oldName,
                    NewName = message.SampleName
                });
                _logger.LogDebug("update sample name successfully. Send back SampleDeleteEvent.");
            }
            catch (Exception exception)
            {
                // Only the log is written on failure; no SampleNameUpdateEvent is sent with IsDone
                // false.
                _logger.LogError($"Failed to delete sample list. CorrelationId: {message.CorrelationId}, Error: {exception.Message}");
            }
        }


        public async Task Handle(IExperimentNameUpdateCommand message)
        {
            // Renames the experiment in two places: the denormalized ExperimentName on every
            // measurement of the experiment, and the Experiment row itself. OldName comes from the
            // last measurement visited, so an experiment with no measurements reports an empty
            // OldName.
            try
            {
                _logger.LogDebug($"Receive IExperimentNameUpdateCommand to update experiment name. Experiment Id: {message.Id}");
                var measurements = _measurementRepository.FindBy(m => m.ExperimentId == message.Id);
                var measurementSession = _measurementRepository.OpenSession();
                string oldName = "";
                using (var transaction = measurementSession.BeginTransaction())
                {
                    try
                    {
                        foreach (var measurement in measurements)
                        {
                            oldName = measurement.ExperimentName;
                            measurement.ExperimentName = message.NewExperimentName;
                            _measurementRepository.AddOrUpdate(measurement);
                        }
                        // The Experiment row is loaded through the transaction's own session, so
                        // its rename commits or rolls back together with that session's work.
                        var exp = measurementSession.Get<Experiment>(message.Id);
                        if (exp == null)
                            return;
                        exp.ExperimentName = message.NewExperimentName;
                        measurementSession.Update(exp);
                        transaction.Commit();
                    }
                    catch (Exception e)
                    {
                        transaction.Rollback();
                        _logger.LogDebug($"Failed to update sample name. ExperimentID: {message.Id}, Error: {e.Message}");
                        throw;
                    }
                }

                await _publisher.Publish<IExperimentNameUpdateEvent>(new ExperimentNameUpdateEvent
                {
                    CorrelationId = message.CorrelationId,
                    IsDone = true,
                    OldName = oldName,
                    NewName = message.NewExperimentName
                });
                _logger.LogDebug("update sample successfully. Send back SampleNameUpdateEvent.");
            }
            catch (Exception exception)
            {
                _logger.LogError($"Failed to update sample name. CorrelationId: {message.CorrelationId}, Error: {exception.Message}");
            }
        }
        public async Task Handle(IBlankDeleteCommand message)
        {
            // The filter is ExperimentId alone, so every measurement stored under that id is
            // removed, whatever its MeasurementType. The Experiment row and its MeasurementCount
            // are not touched here.
            try
            {
                _logger.LogDebug($"Receive IBlankDeleteCommand to delete blank measurement. Experiment Id: {message.ExperimentId}");
                var measurements = _measurementRepository.FindBy(m => m.ExperimentId == message.ExperimentId);
                var currentMeasurementSession = _measurementRepository.OpenSession();
                using (var tx = currentMeasurementSession.BeginTransaction())
                {
                    try
                    {
                        foreach (var m in measurements)
                        {
                            _measurementRepository.Remove(m.Id);
                        }
                        tx.Commit();
                    }
                    catch (Exception e)
                    {
                        tx.Rollback();
                        _logger.LogDebug($"Failed to delete blank. CorrelationId: {message.CorrelationId}, Error: {e.Message}");
                        throw;
                    }
                }

                // Success is only reported after the commit; failures are only logged, with no
                // BlankDeleteEvent.
                await _publisher.Publish<IBlankDeleteEvent>(new BlankDeleteEvent
                {
                    CorrelationId = message.CorrelationId,
                    IsDone = true
                });
                _logger.LogDebug("Delete blank successfully. Send back BlankDeleteEvent.");
            }
            catch (Exception exception)
            {
                _logger.LogError($"Failed to delete blank list. CorrelationId: {message.CorrelationId}, Error: {exception.Message}");
            }
        }





		/// <summary>
		/// Handle AddOrUpdateCustomMethodCommand Message.
		/// </summary>
		/// <param name="message">AddOrUpdateCustomMethodCommand object.</param>
		/// <returns>Task.</returns>
		public async Task Handle(IAddOrUpdateCustomMethodCommand message)
        {
            // Matches on Method.MethodGroupDataId. With no match it adds a row under a fresh
            // random Id; otherwise it overwrites only the first match. In both branches the
            // reported methodId is the group id, not the row Id. It then publishes two events: the
            // full list, then the add-or-update result.
            try
            {
                _logger.LogDebug("Receive AddOrUpdateCustomMethodCommand to add or update custom method.");

                // new Guid() is Guid.Empty; both branches below overwrite it before it is
                // published.
                Guid methodId = new Guid();

                List<CustomMethod> methods = _customMethodRepository.GetAll().Where(m => m.Method.MethodGroupDataId == message.Method.Method.MethodGroupDataId).ToList();
                if (!methods.Any())
                {
                    _customMethodRepository.Add(new CustomMethod
                    {
                        Id = Guid.NewGuid(),
                        Method = message.Method.Method,
                        Author = message.Method.Author,
                        CreationDate = message.Method.CreationDate
                    });
                    methodId = message.Method.Method.MethodGroupDataId;
                }
                else
                {
                    // Only methods[0] is updated. If several rows share the group id, the others
                    // keep their old content and still appear in the list reply.
                    methods[0].Method = message.Method.Method;
                    methods[0].Author = message.Method.Author;
                    methods[0].CreationDate = message.Method.CreationDate;
                    methodId = methods[0].Method.MethodGroupDataId;
                    _customMethodRepository.AddOrUpdate(methods[0]);
                }

                await _publisher.Publish<ICustomMethodQueryEvent>(new CustomMethodQueryEvent
                {
                    CorrelationId = message.CorrelationId,
                    Methods = _customMethodRepository.GetAll().Select(x => new CustomMethodData
                    {
                        Method = x.Method,
                        Author = x.Author,
                        CreationDate = x.CreationDate
                    }).ToList()
                });

                // Sent after the list event, so a client that reacts to both sees the refreshed
                // list before the id of the saved method.
                await _publisher.Publish<IAddOrUpdateCustomMethodEvent>(new AddOrUpdateCustomMethodEvent
                {
                    CorrelationId = message.CorrelationId,
                    MethodId = methodId,
                });
                _logger.LogDebug("Add or update custom method successfully. Send back CustomMethodQueryEvent.");
            }
            catch (Exception exception)
            {
                // Failure is only logged; neither event is published.
                _logger.LogError($"Failed to add or update custom method list. CorrelationId: {message.CorrelationId}, Error: {exception.Message}");
            }
        }





		/// <summary>
		///  Handle ICustomMethodQueryCommand Message.
		/// </summary>
		/// <param name="message">ICustomMethodQueryCommand object.</param>
		/// <returns>Task.</returns>
		public async Task Handle(ICustomMethodQueryCommand message)
        {
            try
            {
                _logger.LogDebug("Receive CustomMethodQueryCommand to query all custom methods.");

                var customMethods = new List<CustomMethodData>();

                // Same mapping as the reply of the add-or-update and delete handlers, so all three
                // carry identical CustomMethodData shapes.
                foreach (var method in _customMethodRepository.GetAll())
                {
                    customMethods.Add
                    (new CustomMethodData
                        {
                            Method = method.Method,
                            Author = method.Author,
                            CreationDate = method.CreationDate
                        }
                    );
                }

                await _publisher.Publish<ICustomMethodQueryEvent>(new CustomMethodQueryEvent
                {
                    CorrelationId = message.CorrelationId,
                    Methods = customMethods

                });

                _logger.LogDebug($"Query all custom methods successfully. The count of custom method list: {customMethods.Count}.");
            }
            catch (Exception exception)
            {
                _logger.LogError($"Failed to query custom method list. CorrelationId: {message.CorrelationId}, Error: {exception.Message}");
            }
        }





		/// <summary>
		/// Handle IDeleteCustomMethodCommand Message.
		/// </summary>
		/// <param name="message">IDeleteCustomMethodCommand object.</param>
		/// <returns>Task.</returns>
		public async Task Handle(IDeleteCustomMethodCommand message)
        {
            try
            {
                _logger.LogDebug($"Receive DeleteCustomMethodCommand to delete custom method. MethodGroupDataId: {message.MethodId}");

                // Method rows and their DigitalSignature rows are deleted in one transaction.
                // Signatures are matched by ParentId equal to the method's group id, so a rollback
                // keeps both the method and its signatures.
                using (var session = _customMethodRepository.OpenSession())
                {
                    using (var tx = session.BeginTransaction())
                    {
                        foreach (var mRow in _customMethodRepository.GetAll().Where(m => m.Method.MethodGroupDataId == message.MethodId))
                        {
                            session.Delete(mRow);

                            // The signature query runs inside the same session, so its deletes are
                            // part of the commit below.
                            var signatures = session.Query<DigitalSignature>().Where(x => x.ParentId == mRow.Method.MethodGroupDataId).ToList();
                            foreach (var signature in signatures)
                            {
                                session.Delete(signature);
                            }
                        }

                        tx.Commit();
                    }
                }
                // The list is re-read after the session is disposed, so it reflects the committed
                // delete.
                await _publisher.Publish<ICustomMethodQueryEvent>(new CustomMethodQueryEvent
                {
                    CorrelationId = message.CorrelationId,
                    Methods = _customMethodRepository.GetAll().Select(x => new CustomMethodData
                    {
                        Method = x.Method,
                        Author = x.Author,
                        CreationDate = x.CreationDate
                    }).ToList()
                });

                _logger.LogDebug("Delete custom method successfully and send back CustomMethodQueryEvent.");
            }
            catch (Exception exception)
            {
                _logger.LogError($"Failed to delete custom method list. CorrelationId: {message.CorrelationId}, Error: {exception.Message}");
            }
        }

        //Workaroound for the standard measurement, one experiment one standard 
        private static void RemoveOldMeasurementDataIfRequired(IMeasurementSavingRequestCommand message, ISession session)
        {
            // Runs only when RemoveOldMeasurementsRequired is exactly true; a false or null value
            // leaves the experiment untouched. Deletes go through the caller's session, so they
            // commit or roll back with the new measurement's save. For example, a standard
            // experiment with two old rows loses both before the new one is written.
            if (message.RemoveOldMeasurementsRequired == true)
            {
                var measurements = session.Query<Measurement>().Where(m => m.ExperimentId == message.MeasurementTO.ExperimentId);
                foreach (var m in measurements)
                {
                    session.Delete(m);
                }
            }
        }

        // Returns true only for a "Sample" whose AppType contains "CustomMethodWithStandards",
        // whose AdditionalInfo parses IsStandardSample as true, and for which the experiment
        // already holds a measurement whose WorkflowArgs StandardId equals
        // AdditionalInfo["StandardId"]. In that case the existing row takes the new DateTime, Blob
        // and BlobDictionary, and the caller saves no new row.
        private static bool UpdateMeasurementForStandardSample(IMeasurementSavingRequestCommand message, 
            Measurement measurement, ISession session)
        {
            bool updateSucceeded = false;

            // A null AppType throws here, and the caller's catch rolls back the whole save.
            if (message.MeasurementTO.MeasurementType == "Sample" && message.MeasurementTO.AppType.Contains("CustomMethodWithStandards"))
            {
                // only applies to CustomMethodWithStandards(CWS) measurements

                var additionalInfo = message.AdditionalInfo;
                // bool.Parse accepts only "true" or "false" in any letter case. Any other text
                // throws FormatException, which rolls back the save in the caller. A missing key
                // simply counts as not a standard sample.
                var isStandardSample = additionalInfo != null && additionalInfo.ContainsKey("IsStandardSample") && bool.Parse(additionalInfo["IsStandardSample"]);
                if (isStandardSample == true)
                {
                    // only applies to standard samples

                    var standardId = additionalInfo["StandardId"];

                    // Loop measurements in the experiment to try to find the standard measurement with the same standard id
                    foreach (var m in session.Query<Measurement>().Where(m => m.ExperimentId == message.MeasurementTO.ExperimentId).ToList())
                    {
                        // A measurement without WorkflowArgs falls back to "{}", which
                        // deserializes to an empty dictionary and is skipped. If StandardId was
                        // absent from AdditionalInfo, the lookup above it would already have
                        // thrown.
                        var workflowArgs = TypeSerializer.DeserializeFromString<Dictionary<string, string>>(m.BlobDictionary.GetValueOrDefault("WorkflowArgs", "{}").ToString());
                        if (workflowArgs.ContainsKey("StandardId") == true)
                        {
                            // Is the standard sample
                            var measurementStandardId = workflowArgs["StandardId"];
                            // Case-sensitive ordinal string comparison, so "Std1" and "std1" are
                            // treated as different standards.
                            if (standardId.Equals(measurementStandardId) == true)
                            {

                                // Found the measurement with the same standard id
                                // It means user just reran the current standard sample
                                // Update the measurement

                                m.DateTime = measurement.DateTime;
                                m.Blob = measurement.Blob;
                                m.BlobDictionary = measurement.BlobDictionary;
                                session.Update(m);
                                updateSucceeded = true;

                                // Only the first matching measurement is updated; any later
                                // duplicates with the same StandardId are left as they are.
                                break;
                            }
                        }
                    }
                }
            }

            return updateSucceeded;
        }

        // Creates the Experiment row on its first save, or advances its count on later saves,
        // using the caller's session so it commits with the measurement. With null or empty
        // AdditionalInfo nothing is done, so the measurement is saved without any Experiment row
        // being created or updated.
        private static void CreateNewExperimentOrIncreaseMeasureCount(IMeasurementSavingRequestCommand message, ISession session)
        {
            if (message.AdditionalInfo == null || message.AdditionalInfo.Count == 0)
            {
                return;
            }

            var additionalInfo = message.AdditionalInfo;
            // Same IsStandardSample parsing as the standard-sample helper; a value that is not
            // "true" or "false" throws and rolls back the save.
            if (additionalInfo.ContainsKey("IsStandardSample") && bool.Parse(additionalInfo["IsStandardSample"]))
            {
                // Don't count standard samples to experiment's measurement count
                // as those standard samples are also saved in the new experiment
                // and will be counted when those measurements are transfered from the original experiment
                return;
            }

            var experimentId = message.MeasurementTO.ExperimentId;
            var experiment = session.Get<Experiment>(experimentId);
            if (experiment == null)
            {
                // new experiment
                var applicationType = additionalInfo["applicationtype"];
                // A new experiment needs applicationtype, searchableappname, serialnumber,
                // softwareversion and firmwareversion in AdditionalInfo, plus sampletype when
                // searchableappname is "Microarray". A missing key throws KeyNotFoundException and
                // the save rolls back.
                experiment = new Experiment
                {
                    Id = experimentId,
                    ExperimentName = GenerateNewExperimentName(applicationType),
                    ApplicationType = applicationType,
                    ApplicationSubType = (additionalInfo["searchableappname"] == "Microarray") ?
                                         additionalInfo["sampletype"] : additionalInfo["searchableappname"],
                    SerialNumber = additionalInfo["serialnumber"],
                    SoftwareVersion = additionalInfo["softwareversion"],
                    FirmwareVersion = additionalInfo["firmwareversion"],
                    MeasurementCount = 0,
                    StartTime = DateTime.Now,
                    UserName = message.UserName
                };
            }
            else
            {
                // measurements added to experiment
                if (experiment.MeasurementCount == 0)
                {
                    experiment.FirstMeasurementTime = DateTime.Now;
                }

                // Without a searchableappname key the count is left as it is, though
                // FirstMeasurementTime may still have been set above.
                if (additionalInfo.ContainsKey("searchableappname") == true)
                {
                    // Only count samples
                    var searchableappfilter = additionalInfo["searchableappname"];
                    switch (searchableappfilter)
                    {
                        case "DiagnosticsIntensityCheck":
                        case "DiagnosticsCamera":
                            // Diagnostics experiments pin the count at 1 instead of adding. For
                            // example, a count of 4 becomes 1, and every later diagnostics save
                            // keeps it at 1.
                            experiment.MeasurementCount = 1;    // Don't add up diagnostics measurement
                            break;
                        default:
                            experiment.MeasurementCount = experiment.MeasurementCount + 1;
                            break;

                    }
                }
            }

            // SaveOrUpdate inserts a newly built experiment or updates the loaded one, whichever
            // branch produced it.
            session.SaveOrUpdate(experiment);
        }

        /// <summary>
        /// Handle MeasurementSavingRequestCommand Message.
        /// </summary>
        /// <param name="message">IMeasurementSavingRequestCommand object.</param>
        /// <returns>Task.</returns>
        public Task Handle(IMeasurementSavingRequestCommand message)
        {
            // Not async: it publishes without awaiting and returns a completed task, so callers
            // awaiting it do not wait for delivery. Inside one transaction it first purges old
            // rows if asked, then tries the standard rerun update. Only when that update does not
            // apply does it touch the experiment and save the new measurement.
            try
            {
                _logger.LogDebug("Receive MeasurementSavingRequestCommand to save measurement data.");
                var measurement = DataConverter.CreateFrom(message.MeasurementTO);
                measurement.UserName = message.UserName;
                string sampleName;
                // The sample name comes only from the lowercase "samplename" key and only for
                // MeasurementType "Sample"; blanks keep the name DataConverter produced.
                if (message.MeasurementTO.MeasurementType == "Sample" && message.AdditionalInfo != null && message.AdditionalInfo.TryGetValue("samplename", out sampleName))
                    measurement.SampleName = sampleName;

                var measurementSession = _measurementRepository.OpenSession();

                using (var tx = measurementSession.BeginTransaction())
                {
                    try
                    {
                        // See methods for details
                        RemoveOldMeasurementDataIfRequired(message, measurementSession);
                        // Order matters: the purge runs before the rerun search. When a rerun
                        // standard is updated in place, no new row is added and the experiment
                        // count is left unchanged.
                        if (!UpdateMeasurementForStandardSample(message, measurement, measurementSession))
                        {
                            // Experiment bookkeeping happens before the measurement insert, but
                            // both sit in the same transaction, so either both persist or neither
                            // does.
                            CreateNewExperimentOrIncreaseMeasureCount(message, measurementSession);
                            measurementSession.SaveOrUpdate(measurement);
                        }

                        tx.Commit();
                    }
                    catch (Exception e)
                    {
                        // Rollback, then rethrow, so the outer catch publishes IsSaved false.
                        tx.Rollback();
                        _logger.LogDebug($"Failed to save sample. CorrelationId: {message.CorrelationId}, Error: {e.Message}, Rollback");
                        throw;
                    }
                }
                // ExperimentId is taken from the converted measurement, so it matches what was
                // stored.
                _publisher.Publish<IMeasurementSavingResultsEvent>(new MeasurementSavingResultsEvent
                {
                    CorrelationId = message.CorrelationId,
                    ExperimentId = measurement.ExperimentId,
                    IsSaved = true
                });
                _logger.LogDebug("The measurement data has been saved successfully and send back MeasurementSavingRequestEvent.");
                return Task.CompletedTask;
            }
            catch (Exception exception)
            {
                // The failure event omits ExperimentId; the CorrelationId is the only link back to
                // the request.
                _publisher.Publish<IMeasurementSavingResultsEvent>(new MeasurementSavingResultsEvent
                {
                    CorrelationId = message.CorrelationId,
                    IsSaved = false
                });
                _logger.LogError($"Failed to save measurement data. CorrelationId: {message.CorrelationId}, Error: {exception.Message}");
                return Task.CompletedTask;
            }
        }

        /// <summary>
        /// Handle IExperimentImportCommand Message.
        /// </summary>
        /// <param name="message">IExperimentImportCommand object.</param>
        /// <returns>Task.</returns>
        public async Task Handle(IExperimentImportCommand message)
        {
            // There is no try/catch here, so any exception reaches the message pipeline. Steps run
            // in a fixed order: the experiment creation command, then the import event, then tags,
            // then each measurement in sequence, then each signature. The import event reports
            // IsSaved true before any measurement has been handled.
            _logger.LogDebug("Receive IExperimentImportCommand to import experiment data.");

            if (_publisher == null)
                return;

            await _publisher.Publish<IExperimentCreationCommand>(new ExperimentCreationCommand
            {
                CorrelationId = message.CorrelationId,
                ExperimentId = message.experiment.ExperimentId,
                ApplicationType = message.experiment.ApplicationType,
                ApplicationSubType = message.experiment.ApplicationSubType,
                SerialNumber = message.experiment.SerialNumber,
                SoftwareVersion = message.experiment.SoftwareVersion,
                FirmwareVersion = message.experiment.FirmwareVersion,
                StartTime = message.experiment.StartTime,
                ExperimentName = message.experiment.ExperimentName,
                EndTime = message.experiment.EndTime,
                FirstMeasurementTime = message.experiment.FirstMeasurementTime,
                LastMeasurementTime = message.experiment.LastMeasurementTime,
                MeasurementCount = message.experiment.MeasurementCount,
                UserName = message.experiment.UserName
            });

            await _publisher.Publish<IExperimentImportEvent>(new ExperimentImportEvent
            {
                CorrelationId = message.CorrelationId,
                ExperimentId=new Guid(message.experiment.ExperimentId),
                IsSaved = true
            });

			// Tags are forwarded only when the tag command and its tag list exist and the list is
			// non-empty.
			if (message.tagCmd != null && message.tagCmd.Tags != null && message.tagCmd.Tags.Count > 0)
			{
				await _publisher.Publish<IExperimentNameTagsUpdateCommand>(message.tagCmd);
			}


			if (message.MeasurementCmds != null && message.MeasurementCmds.Count > 0)
            {
                foreach (var measurement in message.MeasurementCmds)
                {
                    // Each measurement takes the experiment's UserName. It is then passed to the
                    // Handle overload selected by its compile-time type and awaited, so
                    // measurements are stored one at a time in list order.
                    measurement.UserName = message.experiment.UserName;
                    await Handle(measurement);
                }
            }

            if (message.SignatureImportCmds != null && message.SignatureImportCmds.Count > 0)
            {
                foreach (var signature in message.SignatureImportCmds)
                {
                    // Signature commands are re-published as they are, one per entry, after all
                    // measurements have been handled.
                    await _publisher.Publish<ISignatureImportCommand>(signature);
                }
            }
        }

        /// <summary>
        /// Handle IMeasurementImportCommand Message.
        /// </summary>
        /// <param name="message">IMeasurementImportCommand object.</param>
        /// <returns>Task.</returns>
        public async Task Handle(IMeasurementImportCommand message)
        {
            // A converter result of null is not an error: the reply is IsSaved false and nothing
            // is logged. Only exceptions reach the error log.
            var result = false;
            try
            {
                _logger.LogDebug("Receive IMeasurementImportCommand to import measurement data.");

                var measurement = DataConverter.CreateFrom(message.MeasurementTO);

                if (measurement != null)
                {
                    measurement.UserName = message.UserName;
                    // AddOrUpdate writes through the repository without touching the Experiment
                    // row or its MeasurementCount; the count arrives with the separate experiment
                    // creation command.
                    _measurementRepository.AddOrUpdate(measurement);
                    result = true;
                }

                await _publisher.Publish<IMeasurementImportEvent>(new MeasurementImportEvent
                {
                    CorrelationId = message.CorrelationId,
                    IsSaved = result
                });
            }
            catch (Exception exception)
            {
                await _publisher.Publish<IMeasurementImportEvent>(new MeasurementImportEvent
                {
                    CorrelationId = message.CorrelationId,
                    IsSaved = false
                });
                _logger.LogError($"Failed to import measurement data. CorrelationId: {message.CorrelationId}, Error: {exception.Message}");

            }
        }

        /// <summary>
        /// Handle IExperimentExportCommand Message.
        /// </summary>
        /// <param name="message">IExperimentExportCommand object.</param>
        /// <returns>Task.</returns>
        public async Task Handle(IExperimentExportCommand message)
        {
            // Mirrors the import handler with no try/catch: it publishes the export event with
            // IsSaved true first, then handles each measurement export command in order, then
            // re-publishes each signature export command.
            _logger.LogDebug("Receive IExperimentImportCommand to import experiment data.");

            if (_publisher == null)
                return;

            await _publisher.Publish<IExperimentExportEvent>(new ExperimentExportEvent
            {
                CorrelationId = message.CorrelationId,
                ExperimentId = message.ExperimentId,
                IsSaved = true
            });

            if (message.MeasurementExportCmds != null && message.MeasurementExportCmds.Count > 0)
            {
                foreach (var measurement in message.MeasurementExportCmds)
                {
                    await Handle(measurement);
                }
            }

            if (message.SignatureExportCmds != null && message.SignatureExportCmds.Count > 0)
            {
                foreach (var signature in message.SignatureExportCmds)
                {
                    await _publisher.Publish<ISignatureExportCommand>(signature);
                }
            }
        }

        /// <summary>
        /// Handle IMeasurementExportCommand Message.
        /// </summary>
        /// <param name="message">IMeasurementExportCommand object.</param>
        /// <returns>Task.</returns>
        public async Task Handle(IMeasurementExportCommand message)
        {
            // Same as the import path, except UserName is not copied onto the measurement before
            // it is stored.
            var result = false;
            try
            {
                _logger.LogDebug("Receive IMeasurementImportCommand to import measurement data.");

                var measurement = DataConverter.CreateFrom(message.MeasurementTO);

                if (measurement != null)
                {
                    _measurementRepository.AddOrUpdate(measurement);
                    result = true;
                }

                await _publisher.Publish<IMeasurementExportEvent>(new MeasurementExportEvent
                {
                    CorrelationId = message.CorrelationId,
                    IsSaved = result
                });
            }
            catch (Exception exception)
            {
                // Any exception during conversion or storage yields IsSaved false and an error
                // log.
                await _publisher.Publish<IMeasurementExportEvent>(new MeasurementExportEvent
                {
                    CorrelationId = message.CorrelationId,
                    IsSaved = false
                });
                _logger.LogError($"Failed to import measurement data. CorrelationId: {message.CorrelationId}, Error: {exception.Message}");

            }
        }

		/// <summary>
		/// Handle IMeasurementDeconUpdateCommand Message.
		/// </summary>
		/// <param name="message">IMeasurementDeconUpdateCommand object.</param>
		/// <returns>Task.</returns>
		public async Task Handle(IMeasurementDeconUpdateCommand message)
        {
            // Merges deconvolution results into the stored measurement's BlobDictionary under
            // their own keys, plus the alert list under "AlertMetaDataList". It publishes an alert
            // event when there are alerts, then always confirms with MeasurementUpdateEvent. An
            // unknown MeasurementId still gets IsSucceeded true, because nothing was found to fail
            // on.
            try
            {
                _logger.LogDebug($"Receive IMeasurementDeconUpdateCommand to update measurement data. Measurement Id: {message.MeasurementId}");

                // ToList materializes the result once, so both Any checks and First calls below
                // see the same rows.
                var measurements = _measurementRepository.FindBy(m => m.Id == message.MeasurementId).ToList();

                if (measurements.Any())
                {
                    var measurement = measurements.First();
                    var dictionary = measurement.BlobDictionary;

                    foreach (KeyValuePair<string, DeconvolutionResult> analysisResult in message.AnalysisResults)
                    {
                        // Entries are added with Add, not with the indexer. With a standard
                        // dictionary, a key that is already present, such as a repeated update
                        // carrying the same result names, throws and produces the failure event.
                        dictionary.Add(analysisResult.Key, analysisResult.Value);
                    }

                    dictionary.Add("AlertMetaDataList", message.AlertMetaDataList);

                    measurement.BlobDictionary = dictionary;
                    _measurementRepository.AddOrUpdate(measurement);
                }

                // A null AlertMetaDataList throws here, after the blob update has already been
                // stored, and the failure event follows.
                if (measurements.Any() && message.AlertMetaDataList.Count > 0)
                {
                    var measurement = measurements.First();
                    // The measurement snapshot sent with the alert is built after the merge, so
                    // its Blob already contains the new results and the alert list.
                    _publisher?.Publish<IAnalysisAlertEvent>(new AnalysisAlertEvent
                    {
                        CorrelationId = message.CorrelationId,
                        MeasurementId = message.MeasurementId,
                        Measurement = new MeasurementTO()
                        {
                            Id = measurement.Id,
                            ExperimentId = measurement.ExperimentId,
                            BlankId = measurement.BlankId,
                            AppType = measurement.AppType,
                            AppTypeSearchable = measurement.AppTypeSearchable,
                            DateTime = measurement.DateTime,
                            MeasurementType = measurement.MeasurementType,
                            WibStatus = measurement.WibStatus,
                            WibTypes = measurement.WibTypes,
                            ExperimentSetupId = measurement.ExperimentSetupId,
                            ExperimentName = measurement.ExperimentName,
                            BenchSerialNumber = measurement.BenchSerialNumber,
                            Blob = measurement.BlobDictionary.SerializeToBytes(),
                            SampleName = measurement.Label
                        },
                        IsSucceeded = true,
                        AlertMetaDataList = message.AlertMetaDataList.ToList<AnalysisAlertMetaData>()
                    });
                }

                // Send back confirmation message
                await _publisher.Publish<MeasurementUpdateEvent>(new MeasurementUpdateEvent
                {
                    CorrelationId = message.CorrelationId,
                    IsSucceeded = true
                });
                _logger.LogDebug("Update measurement data successfully. Send back MeasurementUpdateEvent.");
            }
            catch (Exception exception)
            {
                // The failure event carries the raw exception message rather than an error-code
                // object.
                await _publisher.Publish<MeasurementUpdateEvent>(new MeasurementUpdateEvent
                {
                    CorrelationId = message.CorrelationId,
                    IsSucceeded = false,
                    ErrorMessage = exception.Message
                });
                _logger.LogError($"Failed to update measurement data. CorrelationId: {message.CorrelationId}, Error: {exception.Message}");
            }
        }
        public async Task Handle(IAddOrUpdateMicroArrayCommand message)
        {
            // Keyed by MicroArrayId. The stored Coefficient takes ExtCoeff and WaveLength takes
            // MolWeight, and the query handler maps them back the same way. When the row exists, a
            // new object with the same Id is passed to AddOrUpdate instead of changing the loaded
            // instance.
            try
            {
                _logger.LogDebug("Receive AddOrUpdateMicroArrayCommand to add or update microarray.");
                Pegasus.Backend.Core.DataObjects.MicroArray microarray = new Backend.Core.DataObjects.MicroArray();
                microarray.Id = message.microarrayData.MicroArrayId;
                var mArray = _microarrayRepository.Get(message.microarrayData.MicroArrayId);

                if (mArray == null)
                {
                    _microarrayRepository.Add(new Pegasus.Backend.Core.DataObjects.MicroArray()
                    {
                        Id = message.microarrayData.MicroArrayId,
                        Name = message.microarrayData.Name,
                        Coefficient = message.microarrayData.ExtCoeff,
                        WaveLength = message.microarrayData.MolWeight
                    });
                }
                else
                {
                 
                    MicroArrayParametersInfo info = new MicroArrayParametersInfo();
                    info.Name = message.microarrayData.Name;
                    info.ProteinSubType = message.microarrayData.ProteinSubType;
                    info.ExtCoeff = message.microarrayData.ExtCoeff;
                    info.MolWeight = message.microarrayData.MolWeight;
                    info.ExtCoeff1000 = message.microarrayData.ExtCoeff1000;
                    info.Description = message.microarrayData.Description;

                    // Only Name, ExtCoeff and MolWeight reach the stored entity; the values travel
                    // through the info object only to be copied here.
                    microarray.Name = info.Name;
                    microarray.Coefficient = info.ExtCoeff;
                    microarray.WaveLength = info.MolWeight;
                    _microarrayRepository.AddOrUpdate(microarray);
                }

                // Both events carry only the CorrelationId; no microarray list is included, unlike
                // the protein and dye handlers.
                await _publisher.Publish<IMicroArrayQueryResponseEvent>(new MicroArrayQueryResponseEvent
                {
                    CorrelationId = message.CorrelationId,
                });
                await _publisher.Publish<IAddOrUpdateMicroArrayEvent>(new AddOrUpdateMicroArrayEvent
                {
                    CorrelationId = message.CorrelationId,
                });
                _logger.LogDebug("Add or update protein method successfully. Send back ProteinMethodQueryEvent.");
            }
            catch (Exception exception)
            {
                _logger.LogError($"Failed to add or update protein method list. CorrelationId: {message.CorrelationId}, Error: {exception.Message}");
            }
        }
        public async Task Handle(IMicroArrayQueryCommand message)
        {
            try
            {
                _logger.LogDebug("Receive MicroArrayQueryCommand for all.");
                List<MicroArrayData> microarrayDatas = new List<MicroArrayData>();
                // MolWeight in the reply comes from the WaveLength column and ExtCoeff from
                // Coefficient, reversing the mapping used on save.
                foreach (var microarray in _microarrayRepository.GetAll())
                {
                    microarrayDatas.Add(new MicroArrayData { MicroArrayId = microarray.Id, Name = microarray.Name, ExtCoeff = microarray.Coefficient, MolWeight = microarray.WaveLength });
                }

                await _publisher.Publish<IMicroArrayQueryResponseEvent>(new MicroArrayQueryResponseEvent
                {
                    CorrelationId = message.CorrelationId,
                    MicroArraies = microarrayDatas,
                    IsSucceeded = true,
                });
                _logger.LogDebug($"Query all microarraies successfully. The count of microarray list: {microarrayDatas.Count}.");
            }
            catch (Exception exception)
            {
                _logger.LogError($"Failed to query protein method list. CorrelationId: {message.CorrelationId}, Error: {exception.Message}");
            }
        }
        public async Task Handle(IDeleteMicroArrayCommand message)
        {
            try
            {
                _logger.LogDebug($"Receive DeleteProteinMethodCommand to delete protein method. MethodGroupDataId: {message.MicroArrayId}");

                // The session comes from the protein method repository, while the rows to delete
                // come from the microarray repository. Signatures are matched by ParentId equal to
                // the microarray Id, and all deletes share one transaction.
                using (var session = _proteinMethodRepository.OpenSession())
                {
                    using (var tx = session.BeginTransaction())
                    {
                        foreach (var mRow in _microarrayRepository.GetAll().Where(m => m.Id == message.MicroArrayId))
                        {
                            session.Delete(mRow);

                            var signatures = session.Query<DigitalSignature>().Where(x => x.ParentId == mRow.Id).ToList();
                            foreach (var signature in signatures)
                            {
                                session.Delete(signature);
                            }
                        }

                        tx.Commit();
                    }
                }

                // The reply holds no list; IsReloadAfterDeleting is the only signal to the client.
                // Failures are logged at debug level with no event.
                await _publisher.Publish<IMicroArrayQueryResponseEvent>(new MicroArrayQueryResponseEvent
                {
                    CorrelationId = message.CorrelationId,
                    IsReloadAfterDeleting = true
                });
                _logger.LogDebug("Delete protein method successfully. Send back ProteinMethodQueryEvent.");
            }
            catch (Exception exception)
            {
                _logger.LogDebug($"Failed to delete protein method. CorrelationId: {message.CorrelationId}, Error: {exception.Message}");
            }
        }
        public async Task Handle(IProteinMethodQueryCommand message)
        {
            try
            {
                _logger.LogDebug("Receive ProteinMethodQueryCommand to query all custom methods.");

                var proteinMethods = new List<ProteinMethodData>();

                // MethodId is the row Id, the key the add-or-update and delete handlers use for
                // protein methods.
                foreach (var method in _proteinMethodRepository.GetAll())
                {
                    proteinMethods.Add
                    (new ProteinMethodData
                    {
                        MethodId = method.Id,
                        Name = method.Method.Name,
                        ProteinSubType = method.Method.ProteinSubType,
                        ExtCoeff = method.Method.ExtCoeff,
                        MolWeight= method.Method.MolWeight,
                        ExtCoeff1000 = method.Method.ExtCoeff1000,
                        Description = method.Method.Description
                    }
                    );
                }

                await _publisher.Publish<IProteinMethodQueryResponseEvent>(new ProteinMethodQueryResponseEvent
                {
                    CorrelationId = message.CorrelationId,
                    Methods = proteinMethods,
                    IsSucceeded = true

                });

                _logger.LogDebug($"Query all protein methods successfully. The count of protein method list: {proteinMethods.Count}.");
            }
            catch (Exception exception)
            {
                _logger.LogError($"Failed to query protein method list. CorrelationId: {message.CorrelationId}, Error: {exception.Message}");
            }
        }

        public async Task Handle(IAddOrUpdateProteinMethodCommand message)
        {
            // Builds a candidate entity, then skips the write entirely if a stored method with the
            // same Name compares Equal to it under ProteinMethod's own Equals. Otherwise it adds a
            // new row when MethodId is unknown, or overwrites the existing row. The list and
            // result events are published in every case, including when the write was skipped.
            try
            {
                _logger.LogDebug("Receive AddOrUpdateProteinMethodCommand to add or update protein method.");

                ProteinMethod proteinMethod = new ProteinMethod
                {
                    Id = message.Method.MethodId,
                    Method = new ProteinMethodParametersInfo
                    {
                        Name = message.Method.Name,
                        ProteinSubType = message.Method.ProteinSubType,
                        ExtCoeff = message.Method.ExtCoeff,
                        MolWeight = message.Method.MolWeight,
                        ExtCoeff1000 = message.Method.ExtCoeff1000,
                        Description = message.Method.Description
                    },
                    Author = message.Method.Author,
                    CreationDate = message.Method.CreationDate
                };

                var oldProteinMethod = _proteinMethodRepository.Get(message.Method.MethodId);

                // The name filter narrows the set first; Equals then decides. A method whose name
                // changed therefore never counts as a duplicate.
                if (!_proteinMethodRepository.GetAll().Where(p => p.Method.Name == message.Method.Name).Any(m => m.Equals(proteinMethod)))
                {
                    if (oldProteinMethod == null)
                    {
                        ProteinMethodParametersInfo info = new ProteinMethodParametersInfo
                        {
                            Name = message.Method.Name,
                            ProteinSubType = message.Method.ProteinSubType,
                            ExtCoeff = message.Method.ExtCoeff,
                            MolWeight = message.Method.MolWeight,
                            ExtCoeff1000 = message.Method.ExtCoeff1000,
                            Description = message.Method.Description
                        };

                        _proteinMethodRepository.Add(new ProteinMethod
                        {
                            Id = message.Method.MethodId,
                            Method = info,
                            Author = message.Method.Author,
                            CreationDate = message.Method.CreationDate
                        });
                    }
                    else
                    {
                        ProteinMethodParametersInfo info = new ProteinMethodParametersInfo
                        {
                            Name = message.Method.Name,
                            ProteinSubType = message.Method.ProteinSubType,
                            ExtCoeff = message.Method.ExtCoeff,
                            MolWeight = message.Method.MolWeight,
                            ExtCoeff1000 = message.Method.ExtCoeff1000,
                            Description = message.Method.Description
                        };

                        // The parameter object is replaced as a whole, so any field not sent in
                        // the command is cleared rather than kept.
                        oldProteinMethod.Method = info;
                        oldProteinMethod.Author = message.Method.Author;
                        oldProteinMethod.CreationDate = message.Method.CreationDate;
                        _proteinMethodRepository.AddOrUpdate(oldProteinMethod);

                        message.Method.MethodId = oldProteinMethod.Id;

                    }
                    
                }

                await _publisher.Publish<IProteinMethodQueryResponseEvent>(new ProteinMethodQueryResponseEvent
                {
                    CorrelationId = message.CorrelationId,
                    Methods = _proteinMethodRepository.GetAll().Select(x => new ProteinMethodData
                    {
                        MethodId = x.Id,
                        Name = x.Method.Name,
                        ProteinSubType = x.Method.ProteinSubType,
                        ExtCoeff = x.Method.ExtCoeff,
                        MolWeight= x.Method.MolWeight,
                        ExtCoeff1000 =x.Method.ExtCoeff1000,
                        Description = x.Method.Description
                    }).ToList()
                });

                // Sent after the list event and carries the MethodId from the command, which
                // equals the stored row's Id in both branches.
                await _publisher.Publish<IAddOrUpdateProteinMethodEvent>(new AddOrUpdateProteinMethodEvent
                {
                    CorrelationId = message.CorrelationId,
                    MethodId = message.Method.MethodId,
                });

                _logger.LogDebug("Add or update protein method successfully. Send back ProteinMethodQueryEvent.");
            }
            catch (Exception exception)
            {
                _logger.LogError($"Failed to add or update protein method list. CorrelationId: {message.CorrelationId}, Error: {exception.Message}");
            }
        }





		/// <summary>
		/// Handle IDeleteProteinMethodCommand Message.
		/// </summary>
		/// <param name="message">IDeleteProteinMethodCommand object.</param>
		/// <returns>Task.</returns>
		public async Task Handle(IDeleteProteinMethodCommand message)
        {
            try
            {
                _logger.LogDebug($"Receive DeleteProteinMethodCommand to delete protein method. MethodGroupDataId: {message.MethodId}");

                // Protein rows are deleted by Id together with DigitalSignature rows whose
                // ParentId is that same Id, all in one transaction. This keying differs from
                // custom and kinetics methods, which link signatures through the group id.
                using (var session = _proteinMethodRepository.OpenSession())
                {
                    using (var tx = session.BeginTransaction())
                    {
                        foreach (var mRow in _proteinMethodRepository.GetAll().Where(m => m.Id == message.MethodId))
                        {
                            session.Delete(mRow);

                            var signatures = session.Query<DigitalSignature>().Where(x => x.ParentId == mRow.Id).ToList();
                            foreach (var signature in signatures)
                            {
                                session.Delete(signature);
                            }
                        }

                        tx.Commit();
                    }
                }

                // The refreshed list is sent with IsReloadAfterDeleting set. Failures are only
                // logged at debug level.
                await _publisher.Publish<IProteinMethodQueryResponseEvent>(new ProteinMethodQueryResponseEvent
                {
                    CorrelationId = message.CorrelationId,
                    Methods = _proteinMethodRepository.GetAll().Select(x => new ProteinMethodData
                    {
                        MethodId = x.Id,
                        Name = x.Method.Name,
                        ProteinSubType = x.Method.ProteinSubType,
                        ExtCoeff =x.Method.ExtCoeff,
                        MolWeight= x.Method.MolWeight,
                        ExtCoeff1000 = x.Method.ExtCoeff1000,
                        Description = x.Method.Description
                    }).ToList(),
                    IsReloadAfterDeleting = true
                });
                _logger.LogDebug("Delete protein method successfully. Send back ProteinMethodQueryEvent.");
            }
            catch (Exception exception)
            {
                _logger.LogDebug($"Failed to delete protein method. CorrelationId: {message.CorrelationId}, Error: {exception.Message}");
            }
        }
        private void InitializeDyeData()
        {
            try
            {
                // Runs raw SQL on the connection of a freshly opened dye session. The existence
                // check looks for one fixed row Id, and only a count of exactly "0" triggers the
                // insert. Errors are logged and swallowed, so a query still proceeds when seeding
                // fails.
                using (var cn = _dyeRepository.OpenSession().Connection)
                {
                    using (var cmd = cn.CreateCommand())
                    {
                        cmd.CommandText = "select count(*) from dye where Id = '0db4f729-919d-4900-afe8-f4ec5c77ba0c'";
                        if (cmd.ExecuteScalar().ToString().Equals("0"))
                        {

                            // Inserts the seed set in one statement. Every row is marked
                            // IsDefault, which the add-or-update handler then restricts to
                            // toggling IsActive, and every row carries a Sequence value for
                            // ordering.
                            cmd.CommandText = @"INSERT INTO `dye` (`Id`, `Name`, `Coefficient`, `WaveLength`, `Unit`, `Correction260`, `Correction280`, `IsLocked`, `IsActive`, `IsDefault`, `Sequence`) VALUES
												('f6c6b403-d745-42be-8b66-62893f92ddb2', 'None', 0, 0, 'μM', 0, 0, 0, 1, 1, 1),
												('8f532163-44e7-4f3e-8f15-5a7e1009582b', 'Cy3', 150000, 550, 'μM', 0.04, 0.05, 0, 1, 1, 2),
												('368846ac-5e5d-4ac4-ae77-6d145e6db415', 'Cy5', 250000, 650, 'μM', 0, 0.05, 0, 1, 1, 3),
												('14290518-0db0-4212-997e-f3095667b5bc', 'Alexa Fluor 488', 71000, 495, 'μM', 0.3, 0.11, 0, 1, 1, 4),
												('4fb8f5a6-9836-43bb-967e-b4586c6bf535', 'Alexa Fluor 546', 104000, 556, 'μM', 0.21, 0.12, 0, 1, 1, 5),
												('0db4f729-919d-4900-afe8-f4ec5c77ba0c', 'Alexa Fluor 555', 150000, 555, 'μM', 0.04, 0.08, 0, 1, 1, 6),
												('6fd3f8c0-2f3f-4798-a0bd-991f1a1d3855', 'Alexa Fluor 594', 73000, 590, 'μM', 0.43, 0.56, 0, 1, 1, 7),
												('81529e67-07bb-499b-b4ef-1d6e80287977', 'Alexa Fluor 647', 239000, 650, 'μM', 0, 0.03, 0, 1, 1, 8),
												('b749f51d-d467-4a0e-b510-5170532535fa', 'Alexa Fluor 660', 132000, 663, 'μM', 0, 0.1, 0, 1, 1, 9),
												('c3400168-6e25-48ce-801d-5f108ce99b32', 'Cy3.5', 150000, 581, 'μM', 0.08, 0.24, 0, 1, 1, 10),
												('7b219b5a-b601-42a3-b4d3-e1eb157f921b', 'Cy5.5', 250000, 675, 'μM', 0.05, 0.18, 0, 1, 1, 11)";
                            cmd.ExecuteNonQuery();
                        }
                    }
                }
            }
            catch (Exception e)
            {
                _logger.LogError("InitializeDyeData failed,Details:" + e.Message);
            }
        }
        public async Task Handle(IDyeQueryCommand message)
        {
            try
            {
                _logger.LogDebug("Receive DyeQueryCommand to query all dyes.");

                var dyes = new List<DyeData>();

                // Seeding is attempted only when the repository returns null or no rows; a table
                // that has at least one dye is never reseeded, even if seed rows were deleted.
                var result = _dyeRepository.GetAll();
                if (result == null || result.Count() == 0)
                {
                    InitializeDyeData();
                }
                // The loop enumerates the result obtained before seeding; it does not fetch again
                // after InitializeDyeData.
                foreach (var dye in result)
                {
                    dyes.Add
                    (new DyeData
                    {
                        Id = dye.Id,
                        Name = dye.Name,
                        Coefficient = dye.Coefficient,
                        Unit = dye.Unit,
                        WaveLength = dye.WaveLength,
                        Correction260 = dye.Correction260,
                        Correction280 = dye.Correction280,
                        IsLocked = dye.IsLocked,
                        IsActive = dye.IsActive,
                        IsDefault = dye.IsDefault,
                        Sequence = dye.Sequence
                    }
                    );
                }

                await _publisher.Publish<IDyeQueryResponseEvent>(new DyeQueryResponseEvent
                {
                    CorrelationId = message.CorrelationId,
                    Dyes = dyes,
                    IsSucceeded = true

                });

                _logger.LogDebug($"Query all dyes successfully. The count of dye list: {dyes.Count}.");
            }
            catch (Exception exception)
            {
                _logger.LogError($"Failed to query dye list. CorrelationId: {message.CorrelationId}, Error: {exception.Message}");
            }
        }





		/// <summary>
		/// Handle AddOrUpdateDyeCommand Message.
		/// </summary>
		/// <param name="message">AddOrUpdateDyeCommand object.</param>
		/// <returns>Task.</returns>
		public async Task Handle(IAddOrUpdateDyeCommand message)
        {
            // Three cases, checked in order: an unknown, unlocked dye is added as non-default; an
            // existing default dye only has IsActive changed; any other existing dye has every
            // editable field overwritten. A new dye flagged IsLocked falls through all three, so
            // nothing is stored, yet both reply events are still sent.
            try
            {
                _logger.LogDebug("Receive AddOrUpdateProteinMethodCommand to add or update dye method.");
                var entity = _dyeRepository.Get(message.Dye.Id);
                if (entity == null && !message.Dye.IsLocked)
                {
                    // Sequence is not set for new dyes, so they take the Dye type's default value,
                    // while seeded dyes carry explicit positions.
                    var dye = new Dye
                    {
                        Id = message.Dye.Id,
                        Name = message.Dye.Name,
                        Coefficient = message.Dye.Coefficient,
                        WaveLength = message.Dye.WaveLength,
                        Unit = message.Dye.Unit,
                        Correction260 = message.Dye.Correction260,
                        Correction280 = message.Dye.Correction280,
                        IsLocked = message.Dye.IsLocked,
                        IsDefault = false,
                        IsActive = message.Dye.IsActive
                    };
                    _dyeRepository.Add(dye);
                }
                else if(entity != null && entity.IsDefault)
                {
                    // For default dyes, the name, coefficients and unit in the command are
                    // ignored; only the active flag can change.
                    entity.IsActive = message.Dye.IsActive;
                    _dyeRepository.AddOrUpdate(entity);
                }
                else if (entity != null)
                {
                    entity.Name = message.Dye.Name;
                    entity.Coefficient = message.Dye.Coefficient;
                    entity.WaveLength = message.Dye.WaveLength;
                    entity.Unit = message.Dye.Unit;
                    entity.Correction260 = message.Dye.Correction260;
                    entity.Correction280 = message.Dye.Correction280;
                    // IsLocked is not copied on update, so an existing dye keeps its stored lock
                    // state whatever the command sends.
                    entity.IsDefault = false;
                    entity.IsActive = message.Dye.IsActive;
                    _dyeRepository.AddOrUpdate(entity);

                }

                await _publisher.Publish<IDyeQueryResponseEvent>(new DyeQueryResponseEvent
                {
                    CorrelationId = message.CorrelationId,
                    
                    Dyes = _dyeRepository.GetAll().Select(x => new DyeData
                    {
                        Id=x.Id,
                        Name = x.Name,
                        Coefficient = x.Coefficient,
                        WaveLength=x.WaveLength,
                        Unit=x.Unit,
                        Correction260 = x.Correction260,
                        Correction280 = x.Correction280,
                        IsDefault = x.IsDefault,
                        Sequence = x.Sequence,
                        IsLocked = x.IsLocked,
                        IsActive= x.IsActive
                    }).ToList()
                });
                // Returns the Id from the command, which is also the stored Id in the add and
                // update branches.
                await _publisher.Publish<IAddOrUpdateDyeEvent>(new AddOrUpdateDyeEvent
                {
                    CorrelationId = message.CorrelationId,
                    Id = message.Dye.Id
                });
                _logger.LogDebug("Add or update protein method successfully. Send back DyeQueryResponseEvent.");
            }
            catch (Exception exception)
            {
                _logger.LogError($"Failed to add or update protein method list. CorrelationId: {message.CorrelationId}, Error: {exception.Message}");
            }
        }





		/// <summary>
		///   Handle DeleteDyeCommand Message.
		/// </summary>
		/// <param name="message">DeleteDyeCommand object.</param>
		/// <returns>Task.</returns>
		public async Task Handle(IDeleteDyeCommand message)
        {
            try
            {
                _logger.LogDebug($"Receive DeleteDyeCommand to delete dye. Dye Id: {message.Id}");

                // Deletion does not check IsDefault or IsLocked, so any dye, including seeded
                // ones, can be removed. Matching DigitalSignature rows, by ParentId equal to the
                // dye Id, go in the same transaction.
                using (var session = _dyeRepository.OpenSession())
                {
                    using (var tx = session.BeginTransaction())
                    {
                        foreach (var mRow in _dyeRepository.GetAll().Where(m => m.Id == message.Id))
                        {
                            session.Delete(mRow);

                            var signatures = session.Query<DigitalSignature>().Where(x => x.ParentId == mRow.Id).ToList();
                            foreach (var signature in signatures)
                            {
                                session.Delete(signature);
                            }
                        }

                        tx.Commit();
                    }
                }

                // The refreshed list is sent with IsReloadAfterDeleting set. Failures are only
                // logged at debug level.
                await _publisher.Publish<IDyeQueryResponseEvent>(new DyeQueryResponseEvent
                {
                    CorrelationId = message.CorrelationId,
                    Dyes = _dyeRepository.GetAll().Select(x => new DyeData
                    {
                        Id = x.Id,
                        Name = x.Name,
                        Coefficient = x.Coefficient,
                        WaveLength = x.WaveLength,
                        Unit = x.Unit,
                        Correction260 = x.Correction260,
                        Correction280 = x.Correction280,
                        Sequence = x.Sequence,
                        IsLocked = x.IsLocked,
                        IsDefault = x.IsDefault,
                        IsActive = x.IsActive
                    }).ToList(),
                    IsReloadAfterDeleting = true
                });
                _logger.LogDebug("Delete dye successfully. Send back ProteinMethodQueryEvent.");
            }
            catch (Exception exception)
            {
                _logger.LogDebug($"Failed to delete dye. CorrelationId: {message.CorrelationId}, Error: {exception.Message}");
            }
        }




		/// <summary>
		///   Handle IKineticsMethodQueryCommand Message.
		/// </summary>
		/// <param name="message">IKineticsMethodQueryCommand object.</param>
		/// <returns>Task.</returns>
		public async Task Handle(IKineticsMethodQueryCommand message)
        {
            try
            {
                _logger.LogDebug("Receive KineticsMethodQueryCommand to query all custom methods.");

                var kineticsMethods = new List<KineticsMethodData>();

                // Same shape as the custom method query: row Ids are not included, only the
                // method, author and creation date.
                foreach (var method in _kineticsMethodRepository.GetAll())
                {
                    kineticsMethods.Add
                    (new KineticsMethodData
                    {
                        Method = method.Method,
                        Author = method.Author,
                        CreationDate = method.CreationDate
                    }
                    );
                }

                await _publisher.Publish<IKineticsMethodQueryEvent>(new KineticsMethodQueryEvent
                {
                    CorrelationId = message.CorrelationId,
                    Methods = kineticsMethods

                });

                _logger.LogDebug($"Query all kinetics methods successfully. The count of kinetics method list: {kineticsMethods.Count}.");
            }
            catch (Exception exception)
            {
                _logger.LogError($"Failed to query kinetics method list. CorrelationId: {message.CorrelationId}, Error: {exception.Message}");
            }
        }




		/// <summary>
		/// Handle AddOrUpdateKineticsMethodCommand Message.
		/// </summary>
		/// <param name="message">AddOrUpdateKineticsMethodCommand object.</param>
		/// <returns>Task</returns>
		public async Task Handle(IAddOrUpdateKineticsMethodCommand message)
        {
            // Follows the custom method handler: match by Method.MethodGroupDataId, add under a
            // fresh random Id when absent, otherwise update only the first match. It reports the
            // group id as MethodId after the full list event.
            try
            {
                _logger.LogDebug("Receive AddOrUpdateKineticsMethodCommand to add or update kinetics method.");

                Guid methodId = new Guid();

                List<KineticsMethod> methods = _kineticsMethodRepository.GetAll().Where(m => m.Method.MethodGroupDataId == message.Method.Method.MethodGroupDataId).ToList();
                if (!methods.Any())
                {
                    _kineticsMethodRepository.Add(new KineticsMethod
                    {
                        Id = Guid.NewGuid(),
                        Method = message.Method.Method,
                        Author = message.Method.Author,
                        CreationDate = message.Method.CreationDate
                    });

                    methodId = message.Method.Method.MethodGroupDataId;
                }
                else
                {
                    // Rows beyond the first with the same group id keep their old content.
                    methods[0].Method = message.Method.Method;
                    methods[0].Author = message.Method.Author;
                    methods[0].CreationDate = message.Method.CreationDate;
                    methodId = methods[0].Method.MethodGroupDataId;

                    _kineticsMethodRepository.AddOrUpdate(methods[0]);
                }

                await _publisher.Publish<IKineticsMethodQueryEvent>(new KineticsMethodQueryEvent
                {
                    CorrelationId = message.CorrelationId,
                    Methods = _kineticsMethodRepository.GetAll().Select(x => new KineticsMethodData
                    {
                        Method = x.Method,
                        Author = x.Author,
                        CreationDate = x.CreationDate
                    }).ToList()
                });

                await _publisher.Publish<IAddOrUpdateKineticsMethodEvent>(new AddOrUpdateKineticsMethodEvent
                {
                    CorrelationId = message.CorrelationId,
                    MethodId = methodId,
                });

                _logger.LogDebug("Add or update kinetics method successfully. Send back KineticsMethodQueryEvent.");
            }
            catch (Exception exception)
            {
                _logger.LogError($"Failed to add or update kinetics method list. CorrelationId: {message.CorrelationId}, Error: {exception.Message}");
            }
        }





		/// <summary>
		///   Handle DeleteKineticsMethodCommand Message.
		/// </summary>
		/// <param name="message">DeleteKineticsMethodCommand object.</param>
		/// <returns>Task.</returns>
		public async Task Handle(IDeleteKineticsMethodCommand message)
        {
            try
            {
                _logger.LogDebug($"Receive DeleteKineticsMethodCommand to delete kinetics method. MethodGroupDataId: {message.MethodId}");

                // Deletes every row of the group together with DigitalSignature rows whose
                // ParentId is the group id, in one transaction, then re-reads the list after the
                // session is closed.
                using (var session = _kineticsMethodRepository.OpenSession())
                {
                    using (var tx = session.BeginTransaction())
                    {
                        foreach (var mRow in _kineticsMethodRepository.GetAll().Where(m => m.Method.MethodGroupDataId == message.MethodId))
                        {
                            session.Delete(mRow);

                            var signatures = session.Query<DigitalSignature>().Where(x => x.ParentId == mRow.Method.MethodGroupDataId).ToList();
                            foreach (var signature in signatures)
                            {
                                session.Delete(signature);
                            }
                        }

                        tx.Commit();
                    }
                }
                await _publisher.Publish<IKineticsMethodQueryEvent>(new KineticsMethodQueryEvent
                {
                    CorrelationId = message.CorrelationId,
                    Methods = _kineticsMethodRepository.GetAll().Select(x => new KineticsMethodData
                    {
                        Method = x.Method,
                        Author = x.Author,
                        CreationDate = x.CreationDate
                    }).ToList()
                });

                _logger.LogDebug("Delete kinetics method successfully and send back KineticsMethodQueryEvent.");
            }
            catch (Exception exception)
            {
                _logger.LogError($"Failed to delete kinetics method list. CorrelationId: {message.CorrelationId}, Error: {exception.Message}");
            }
        }

        public async Task Handle(IColorimetricsStandardDataQueryCommand message)
        {
            try
            {
                _logger.LogDebug("Receive ColorimetricsStandardDataQueryCommand to query all colorimetrics standard data.");

                var standardDatas = new List<ColorimetricsStandardData>();

                // The stored Method object is returned as is, with no projection, so the reply
                // carries exactly what was saved.
                foreach (var standard in _colorimetricsMethodRepository.GetAll())
                {
                    standardDatas.Add(standard.Method);
                }

                await _publisher.Publish<IColorimetricsStandardDataQueryEvent>(new ColorimetricsStandardDataQueryEvent
                {
                    CorrelationId = message.CorrelationId,
                    StandardDatas = standardDatas

                });

                _logger.LogDebug("Query all colorimetrics standard data successfully. " +
                    $"The count of colorimetrics standard data list: {standardDatas.Count}.");
            }
            catch (Exception exception)
            {
                _logger.LogError("Failed to query colorimetrics standard data list." +
                    $" CorrelationId: {message.CorrelationId}, Error: {exception.Message}");
            }
        }

        public async Task Handle(IAddOrUpdateColorimetricsStandardDataCommand message)
        {
            try
            {
                _logger.LogDebug("Receive AddOrUpdateColorimetricsStandardDataCommand to add or update colorimetrics standard data.");

                // Matches on Method.StandardDataId. With no match it adds a row whose Id is the
                // StandardDataId itself. With a match it replaces the first row's Method, Author
                // and CreationDate from the command's StandardData. Only the add-or-update result
                // event is published; no list is sent back.
                List<ColorimetricsStandardDataMethod> methods = _colorimetricsMethodRepository.GetAll().Where(m => m.Method.StandardDataId == message.StandardDataId).ToList();

                var standardDataInfos = message.StandardData.StandardDataInfos.Select(x => new ColorimetricStandardDataInfo()
                {
                    AvgAbs = x.AvgAbs,
                    ReplicateAbs = x.ReplicateAbs,
                    ReplicateNumber = x.ReplicateNumber,
                    Concentration = x.Concentration,
                    CurveType = x.CurveType,
                    StandardId = x.StandardId
                }).ToList();

                if (!methods.Any())
                {
                    _colorimetricsMethodRepository.Add(new ColorimetricsStandardDataMethod
                    {
                        Id = message.StandardDataId,
                        CreationDate = message.StandardData.CreationDate,
                        Author = message.StandardData.Author,
                        Method = message.StandardData
                    });
                }
                else
                {
                    methods[0].Method = message.StandardData;
                    methods[0].Author = message.StandardData.Author;
                    methods[0].CreationDate = message.StandardData.CreationDate;
                    methods[0].Id = message.StandardDataId;

                    _colorimetricsMethodRepository.AddOrUpdate(methods[0]);
                }

                // Replies with the StandardDataId from the command. Failures are logged only, with
                // no event.
                await _publisher.Publish<IAddOrUpdateColorimetricsStandardDataEvent>(new AddOrUpdateColorimetricsStandardDataEvent
                {
                    CorrelationId = message.CorrelationId,
                    StandardDataId = message.StandardDataId
                });

                _logger.LogDebug("Add or update colorimetrics standard Data successfully. Send back ColorimetricsStandardData event.");
            }
            catch (Exception exception)
            {
                _logger.LogError("Failed to add or update colorimetrics standard data list. " +
                    $"CorrelationId: {message.CorrelationId}, Error: {exception.Message}");
            }
        }

        public async Task Handle(IDeleteColorimetricsStandardDataCommand message)
        {
            try
            {
                _logger.LogDebug("Receive DeleteColorimetricsStandardDataCommand" +
                    $" to delete colorimetrics standard data method. standardDataId: {message.StandardDataId}");

                // Deletes rows by Method.StandardDataId together with DigitalSignature rows whose
                // ParentId is that id, all in one transaction.
                using (var session = _colorimetricsMethodRepository.OpenSession())
                {
                    using (var tx = session.BeginTransaction())
                    {
                        foreach (var mRow in _colorimetricsMethodRepository.GetAll().Where(m => m.Method.StandardDataId == message.StandardDataId))
                        {
                            session.Delete(mRow);

                            var signatures = session.Query<DigitalSignature>().Where(x => x.ParentId == mRow.Method.StandardDataId).ToList();
                            foreach (var signature in signatures)
                            {
                                session.Delete(signature);
                            }
                        }

                        tx.Commit();
                    }
                }
                // The reply carries the remaining standard data objects without
                // IsReloadAfterDeleting, unlike the dye and protein deletes.
                await _publisher.Publish<IColorimetricsStandardDataQueryEvent>(new ColorimetricsStandardDataQueryEvent
                {
                    CorrelationId = message.CorrelationId,
                    StandardDatas = _colorimetricsMethodRepository.GetAll().Select(x => x.Method).ToList()
                });

                _logger.LogDebug("Delete colorimetrics standard data method successfully and send back KineticsMethodQueryEvent.");
            }
            catch (Exception exception)
            {
                _logger.LogError($"Failed to delete colorimetrics standard data method list. CorrelationId: {message.CorrelationId}, Error: {exception.Message}");
            }
        }

        public async Task Handle(IColorimetricsStandardExperimentSetupCommand message)
        {
            _logger.LogInformation("Receive ColorimetricsStandardExperimentSetupCommand,try to setup new experiment and copy standards measurements to new experiments.");
            // Without AdditionalInfo, it answers with a failure and touches nothing. Otherwise, in
            // one transaction, it creates or stamps the target Experiment. It then copies every
            // "Sample" measurement from StandardExperimentId that WorkflowArgs marks as a
            // standard, in DateTime order. Each copy gets a new Id and the target experiment id.
            // The copies come back as MeasurementTOs in the result event.
            try
            {
                var result = new ColorimetricsStandardExperimentSetupResultEvent { CorrelationId = message.CorrelationId };
                var standards = new List<MeasurementTO>();
                string userName = string.Empty;
                if (message.AdditionalInfo != null && message.AdditionalInfo.Count > 0)
                {
                    var info = message.AdditionalInfo;
                    // applicationtype and searchableappname are required keys; a missing one
                    // throws KeyNotFoundException before any session is opened, and the catch
                    // sends a failure event.
                    var applicationType = info["applicationtype"];
                    var appSearchableName = info["searchableappname"];
                    using (var session = _measurementRepository.OpenSession())
                    {
                        using (var tx = session.BeginTransaction())
                        {
                            //WORKAROUND: handle new experiment in here.
                            Guid expId = message.ExperimentId;
                            // Experiment creation mirrors the measurement-save helper, but the
                            // subtype is always searchableappname, with no Microarray special
                            // case. MeasurementCount is not changed by the copies made here.
                            var exp = session.Get<Experiment>(expId);
                            if (exp == null)
                            {
                                exp = new Experiment
                                {
                                    Id = expId,
                                    ExperimentName = GenerateNewExperimentName(applicationType),
                                    ApplicationType = applicationType,
                                    ApplicationSubType = appSearchableName,
                                    SerialNumber = info["serialnumber"],
                                    SoftwareVersion = info["softwareversion"],
                                    FirmwareVersion = info["firmwareversion"],
                                    MeasurementCount = 0,
                                    StartTime = DateTime.Now,
                                    UserName = message.UserName
                                };
                            }
                            else
                            {
                                // measurements added to experiment
                                if (exp.MeasurementCount == 0)
                                {
                                    exp.FirstMeasurementTime = DateTime.Now;
                                }
                            }
                            // userName is only used in the log line after the transaction.
                            userName = exp.UserName;

                            session.SaveOrUpdate(exp);
                            // get standards measurements from standards experiment
                            var standardMeasurements = _measurementRepository.GetAll().Where(x => x.ExperimentId == message.StandardExperimentId
                            && x.MeasurementType == "Sample").OrderBy(x => x.DateTime);
                            // Builds the app type for the copies. For example, applicationType "A"
                            // with searchable name "B" gives "A^B", while an applicationType
                            // already containing "^", such as "A^C", is kept unchanged.
                            string expectAppType = applicationType.Contains("^") ? applicationType : applicationType + "^" + appSearchableName;
                            foreach (var oldMeasure in standardMeasurements)
                            {
                                bool isStandardSample = false;
                                //check measurement is valid standard measurement
                                object workFlowArgs;
                                // A measurement counts as a standard only if WorkflowArgs is a
                                // non-empty string whose parsed IsStandardSample text TryParses to
                                // true. Unparsable text marks it as not a standard instead of
                                // throwing, unlike the bool.Parse calls used when saving.
                                if (oldMeasure.BlobDictionary.TryGetValue("WorkflowArgs", out workFlowArgs))
                                {
                                    string jsonArgs = workFlowArgs as string;
                                    if(jsonArgs != null && !string.IsNullOrEmpty(jsonArgs))
                                    {
                                        var extInfo = TypeSerializer.DeserializeFromString<Dictionary<string, object>>(jsonArgs);
                                        bool workFlowStandard;
                                        if (extInfo.ContainsKey("IsStandardSample") && bool.TryParse(extInfo["IsStandardSample"].ToString(), out workFlowStandard))
                                        {
                                            isStandardSample = workFlowStandard;
                                        }
                                    }                                
                                }
                                if (isStandardSample)
                                {
                                    //Serialize standard measurement and create new one
                                    //Can't use oldMeasure's function , as it might contains child like RepetitionData/SampleData
                                    //We don't need those fields, so need create a new object.
                                    var newMeasure = TypeSerializer.DeserializeFromString<Measurement>(TypeSerializer.SerializeToString<Measurement>(oldMeasure));
                                    if(newMeasure != null && newMeasure.BlobDictionary.ContainsKey("WorkflowArgs"))
                                    {
                                        newMeasure.Id =Guid.NewGuid();
                                        // The target experiment id comes from
                                        // AdditionalInfo["experimentid"], not from
                                        // message.ExperimentId. A missing key or non-GUID text
                                        // throws, the transaction is not committed, and the catch
                                        // publishes the failure.
                                        newMeasure.ExperimentId = new Guid(info["experimentid"].ToString());
                                        newMeasure.AppType = expectAppType;
                                        newMeasure.AppTypeSearchable = appSearchableName;
                                        session.SaveOrUpdate(newMeasure);
                                        // Each copy is converted back to a MeasurementTO right
                                        // after it is queued for save, so the returned list
                                        // follows the DateTime order of the originals.
                                        standards.Add(DataConverter.ReverseCreateFrom(newMeasure));
                                    }

                                }

                            }
                            tx.Commit();
                        }
                    }

                    // Success is marked only after the commit; with no standards found, the list
                    // is empty and the result still succeeds.
                    result.IsSucceeded = true;
                    result.StandardMeasurments = standards;
                }
                else
                {
                    result.IsSucceeded = false;
                    result.ErrorMessage = "message.AdditionalInfo is null or empty";
                }

                _logger.LogInformation("Ready to save back standard measurements to client," +
                    $"status:{result.IsSucceeded},\n " +
                    $"standard measurments count is {standards.Count},username:{userName}");
                await _publisher.Publish<IColorimetricsStandardExperimentSetupResultEvent>(result);

            }
            catch (Exception ex)
            {
                // The failure event carries ex.ToString(), which includes the exception type and
                // stack trace, not just the message.
                await _publisher.Publish<IColorimetricsStandardExperimentSetupResultEvent>(new ColorimetricsStandardExperimentSetupResultEvent
                {
                    CorrelationId = message.CorrelationId,
                    IsSucceeded = false,
                    ErrorMessage = ex.ToString()
                });
            }
        }
    }
}
