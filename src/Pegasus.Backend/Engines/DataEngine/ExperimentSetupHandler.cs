/*
 * Handles save and query messages for experiment setups, keeping one stored setup record per
 * application type and answering each command with a return event that carries the same
 * correlation ID. A save looks up the record by AppType, creates it when absent, replaces its blob
 * with the incoming settings and reports IsSaved. A query returns the stored AppType, settings and
 * Id, or null setup data when nothing matches. Both handlers catch any exception, publish a
 * failure reply and log the error, so a caller waiting on the correlation ID gets an answer unless
 * publishing itself throws.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Pegasus.Common.Contracts.DataEngine;
using Pegasus.Common.MessagingInterfaces;
using Pegasus.Backend.Core.DataObjects;
using Pegasus.Backend.Core.Repositories;
using Pegasus.Common.Utilities;

namespace Pegasus.Backend.Engines.DataEngine
{
    public class ExperimentSetupHandler : IHandle<IExperimentSetupSaveCommand>, IHandle<IExperimentSetupQueryCommand>
    {
        private readonly IPublishEndpoint _publishEndpoint;
        private readonly IRepository<ExperimentSetup> _experimentSetupRepository;

        private readonly ILogger _logger;
        public ExperimentSetupHandler(IPublishEndpoint publisher, IRepository<ExperimentSetup> experimentSetupRepository)
        {
            _publishEndpoint = publisher;
            _experimentSetupRepository = experimentSetupRepository;

            _logger = CommonLogger.GetCurrent("ExperimentSetupHandler");
        }

        public async Task Handle(IExperimentSetupSaveCommand message)
        {
            try
            {
                // A save command without setup data still gets IsSaved = true, though nothing is
                // written.
                if (message.SetupData!=null)
                {
                    // FirstOrDefault takes the first match, so if several records share an AppType
                    // only that one is updated.
                    var experimentSetup = _experimentSetupRepository.FindBy(i => i.AppType == message.SetupData.AppType)
                        .FirstOrDefault() ?? new ExperimentSetup { AppType = message.SetupData.AppType };

                    // Settings replace the stored blob as a whole; nothing is merged with the
                    // earlier value.
                    experimentSetup.BlobData = message.SetupData.Settings;
                    _experimentSetupRepository.AddOrUpdate(experimentSetup);
                }

                await _publishEndpoint.Publish<IExperimentSetupSaveReturnEvent>(new ExperimentSetupSaveReturnEvent
                {
                    IsSaved = true,
                    CorrelationId = message.CorrelationId
                });
            }
            catch (System.Exception ex)
            {
                await _publishEndpoint.Publish<IExperimentSetupSaveReturnEvent>(new ExperimentSetupSaveReturnEvent
                {
                    IsSaved = false,
                    CorrelationId = message.CorrelationId
                });

                _logger.LogError(ex, $"[ExperimentSetupSave] Handle IExperimentSetupSaveCommand with correlation ID {message.CorrelationId} failed.");
            }
        }

        public async Task Handle(IExperimentSetupQueryCommand message)
        {
            try
            {
                _logger.LogDebug("[ExperimentSetupQuery] start to handle IExperimentSetupQueryCommand");

                ExperimentSetupData setupData = null;
                // Null SetupData and a missing record both produce a reply with SetupData null,
                // the same shape as the failure reply in the catch block.
                if (message.SetupData !=null)
                {
                    var experimentSetup = _experimentSetupRepository.FindBy(i => i.AppType == message.SetupData.AppType)
                        .FirstOrDefault();
                    if (experimentSetup!=null)
                    {
                        setupData = new ExperimentSetupData()
                        {
                            AppType = experimentSetup.AppType,
                            Settings = experimentSetup.BlobData,
                            Id = experimentSetup.Id
                        };
                    }
                }

                await _publishEndpoint.Publish<IExperimentSetupQueryReturnEvent>(new ExperimentSetupQueryReturnEvent
                {
                    CorrelationId = message.CorrelationId,
                    SetupData = setupData,
                });

            }
            catch (System.Exception ex)
            {
                await _publishEndpoint.Publish<IExperimentSetupQueryReturnEvent>(new ExperimentSetupQueryReturnEvent()
                {
                    CorrelationId = message.CorrelationId
                });

                _logger.LogError(ex, $"[ExperimentSetupQuery] Handle IExperimentSetupQueryCommand with correlation ID {message.CorrelationId} failed.");
            }
        }
    }
}
