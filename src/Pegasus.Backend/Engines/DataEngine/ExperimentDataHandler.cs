/*
 * Answers experiment-related bus messages for the data engine. Each Handle method reads or writes
 * Experiment, Measurement, Tag and DigitalSignature rows through the injected repositories,
 * sometimes inside an NHibernate session, and then publishes a reply event that echoes the
 * request's CorrelationId. The handlers share only the read-only repositories, publisher and
 * logger, so they need no call order between them. Most handlers catch their own exceptions and
 * publish a failure reply, but the experiment list query only logs its failure. The existence
 * check sends no reply at all for an empty ID.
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
using NHibernate;
using NHibernate.Linq;
using Pegasus.Common.Utilities.ExceptionLogging;
using Microsoft.Extensions.Logging;
using NServiceKit.Text;
using NHibernate.Util;

namespace Pegasus.Backend.Engines.DataEngine
{
    /// <summary>
    /// Experiment data handler for data engine
    /// </summary>
    public class ExperimentDataHandler :
        IHandle<IExperimentsQueryCommand>, IHandle<IExperimentCreationCommand>,
        IHandle<IExperimentsDeleteCommand>, IHandle<IExperimentNameTagsUpdateCommand>,
        IHandle<IExperimentExistsCommand>, IHandle<IQueryExpForExportCommand>, 
        IHandle<IMeasurementBlobDataUpdateEvent>
    {
        /// <summary>
        /// Every handler reports its outcome through this endpoint, and each reply carries the
        /// CorrelationId of the message it answers so the requester can match them.
        /// </summary>
        private readonly IPublishEndpoint _publisher;
        private readonly IRepository<Experiment> _experimentRepository;
        private readonly IRepository<Measurement> _measurementRepository;
        private readonly IRepository<Tag> _tagRepository;
        private readonly IRepository<DigitalSignature> _digitalSignatureRepository;


        private readonly ILogger _logger;

        /// <summary>
        /// Initialize a new instance of <see cref="ExperimentDataHandler"/>
        /// </summary>
        /// <param name="publisher">The publisher of service context</param>
        /// <param name="experimentRepository">The experiment repository</param>
        /// <param name="measurementRepository">The measurement repository</param>
        /// <param name="tagRepository">The tag repository</param>
        /// <param name="digitalSignatureRepository">the digital signature repository</param>
        public ExperimentDataHandler(IPublishEndpoint publisher, IRepository<Experiment> experimentRepository,
            IRepository<Measurement> measurementRepository, IRepository<Tag> tagRepository,
            IRepository<DigitalSignature> digitalSignatureRepository)
        {
            _publisher = publisher;
            _experimentRepository = experimentRepository;
            _measurementRepository = measurementRepository;
            _tagRepository = tagRepository;
            _digitalSignatureRepository = digitalSignatureRepository;

            // The logger comes from CommonLogger under a fixed category name rather than from the
            // constructor, so tests that inject only the repositories still get a working logger.
            _logger = CommonLogger.GetCurrent("ExperimentDataHandler");
        }

        /// <summary>
        /// Sends a reply only when ExperimentID is not Guid.Empty; an empty ID returns without
        /// publishing anything, so the requester gets no answer.
        /// </summary>
        public async Task Handle(IExperimentExistsCommand message)
        {
            if (message.ExperimentID != Guid.Empty)
            {
                // All rows with the matching Id are materialized, and the experiment counts as
                // existing when the list holds at least one of them.
                var experimentsList = _experimentRepository.GetAll().Where(e => e.Id == message.ExperimentID).ToList();
                bool exists = false;
                if (experimentsList.Count() > 0)
                {
                    exists = true;
                }

                await _publisher.Publish<IExperimentExistsEvent>(new ExperimentExistsEvent()
                {
                    CorrelationId = message.CorrelationId,
                    ExperimentExists = exists,
                    ExperimentID = message.ExperimentID
                });
            }
        }

        /// <summary>
        /// Handle the request of experiment for export
        /// </summary>
        /// <param name="message">Request message</param>
        /// <returns></returns>
        public async Task Handle(IQueryExpForExportCommand message)
        {
            // The string ID is parsed before the try block, so a malformed ID throws out of the
            // handler and no export event is published.
            var expId = new Guid(message.ExperimentID);

            Experiment experiment = null;
            // These start empty so the reply still goes out on failure, carrying empty strings for
            // every part that was not serialized.
            string experimentXml = string.Empty;
            string tagsXml = string.Empty;
            string signaturesXml = string.Empty;
            try
            {
                using var session = _experimentRepository.OpenSession();
                experiment = _experimentRepository.GetWithSession(session, expId);
                // Tags are copied into a list first and then detached from the entity, so the
                // experiment string carries no tag collection and the tags are serialized on their
                // own.
                List<Tag> tags = experiment.Tags.ToList();
                experiment.Tags = null;
                // Signature entries are built from the signature rows whose ParentId is this
                // experiment's Id and whose Type is Experiment, including their validity flags.
                List<SignatureEntry> digitalSigList = GetSignaturesByExperiment(experiment.Id);

                #region serialize
                // The three parts are serialized in order. If a later step throws, the earlier
                // strings keep their values; for example, a failure on the signatures still
                // exports the experiment and tag strings.
                experimentXml = experiment.SerializeToString();
                tagsXml = tags.SerializeToString();
                signaturesXml = digitalSigList.SerializeToString();
                #endregion
                
            }
            catch (Exception ex)
            {
                // Only the message text is logged here, and the export event below is published
                // whether or not this catch ran.
                _logger.LogError($"Failed to query experiment for export [{message.ExperimentID}]. CorrelationId: {message.CorrelationId}, Error: {ex.Message}");
            }

            var resultEvent = new QueryExpForExportEvent
            {
                CorrelationId = message.CorrelationId,
                ExperimentID = message.ExperimentID,

                SerializedExperiment = experimentXml,
                SerializedTags = tagsXml,
                SerializedSignatures = signaturesXml
            };
            await _publisher.Publish<IQueryExpForExportEvent>(resultEvent);

        }

        /// <summary>
        /// Gets the digital signatures of an experiment as list.
        /// </summary>
        /// <param name="expirimentIdAsGuid">The experiment identifier as unique identifier.</param>
        /// <returns></returns>
        protected virtual List<SignatureEntry> GetSignaturesByExperiment(Guid expirimentIdAsGuid)
        {
            // Only signatures of type Experiment are selected here; other signature types sharing
            // the same ParentId are ignored.
            var signatures = _digitalSignatureRepository.FindBy(s =>
                    s.ParentId == expirimentIdAsGuid && s.Type == SignatureType.Experiment)
                .ToList();

            var digitalSigList = new List<SignatureEntry>();
            // With no matching signatures, an empty list is returned and no hash is computed.
            if (signatures.Any())
            {
                // One hash is computed from the first signature row. Each entry's IsValid then
                // compares that single hash with the entry's own stored Signature bytes, so with
                // two rows both are checked against the hash of the first.
                byte[] hashByte = SignatureHelper.ComputeHash(signatures[0]);

                foreach (var signature in signatures)
                {
                    var entry = new SignatureEntry
                    {
                        Signer = signature.Signer,
                        IsValid = hashByte.SequenceEqual(signature.Signature),
                        Reason = signature.Reason,
                        SignAt = signature.SignedTime,
                        HashBytes = signature.Signature,
                    };
                    digitalSigList.Add(entry);
                }
            }
            return digitalSigList;
        }

        /// <summary>
        /// Handle the request using the supplied <paramref name="message"/>
        /// </summary>
        /// <param name="message">The message</param>
        /// <returns></returns>
        public async Task Handle(IExperimentsQueryCommand message)
        {
            // Builds one page of experiment summaries plus the total match count. Failures are
            // only logged, so a requester gets no event when this throws.
            try
            {
                _logger.LogDebug($"Receive ExperimentsQueryCommand to fetch all experiments. ");

                var experimentList = new List<ExperimentDetails>();
                // The base query keeps experiments with at least one measurement whose
                // FirstMeasurementTime is strictly later than DateFilter, because CompareTo must
                // be greater than zero.
                var experiments = _experimentRepository.GetAll().Where(e => e.MeasurementCount > 0)
                    .Where(x => x.FirstMeasurementTime.CompareTo(message.DateFilter) > 0);
                if (!String.IsNullOrEmpty(message.ApplicationFilter))
                {
                    // These five filter values are matched against ApplicationSubType and any
                    // other value against ApplicationType. For example, "ProteinBCA" narrows by
                    // subtype, while any unlisted value narrows by the major type.
                    if (message.ApplicationFilter.Equals("DiagnosticsCamera") ||
                        message.ApplicationFilter.Equals("DiagnosticsIntensityCheck") ||
                        message.ApplicationFilter.Equals("DiagnosticsPV") ||
                        message.ApplicationFilter.Equals("ChemometricMethod") ||
                        message.ApplicationFilter.Equals("ProteinBCA"))
                    {
                        experiments = experiments.Where(x => x.ApplicationSubType.Equals(message.ApplicationFilter));
                    }
                    else
                    {
                        experiments = experiments.Where(x => x.ApplicationType.Equals(message.ApplicationFilter));
                    }
                }

                // One session serves both the tag HQL query and the per-row detail loads below,
                // and it stays open until the method ends.
                using var session = _experimentRepository.OpenSession();
                // The IsNullOrWhiteSpace check also covers empty strings, so a whitespace-only
                // filter skips text filtering entirely.
                if (!String.IsNullOrEmpty(message.TextFilterString) && !string.IsNullOrWhiteSpace(message.TextFilterString))
                {
                    // The query is kept before the name filter is applied, so tag matches can
                    // still be drawn from the set narrowed only by date and application.
                    var filtered = experiments;
                    // Name matching is a case-insensitive substring test, and experiments without
                    // a name never match by name.
                    experiments = experiments.Where(x => (!String.IsNullOrEmpty(x.ExperimentName)) &&
                                                         x.ExperimentName.ToLower()
                                                             .Contains(message.TextFilterString.ToLower()));
                    // Experiments that have any tag whose lowercased name contains the filter text
                    // are loaded into memory, because the text is wrapped in % wildcards for LIKE.
                    // This query ignores the date and application filters.
                    var byTags = session.CreateQuery("select distinct e from Experiment e join e.Tags t" +
                                                         " where lower(t.Name) like :tagFilter")
                        .SetParameter("tagFilter", "%" + message.TextFilterString.ToLower() + "%")
                        .List<Experiment>();
                    // Tag hits are limited to the date- and application-filtered set, then
                    // combined with the name hits by Id. An experiment matching both by name and
                    // by tag appears once.
                    experiments = experiments.UnionBy(filtered.Where(x => byTags.Any(t => t.Id == x.Id)), x => x.Id);
                }

                #region fetch and sort with paging
                // Results are sorted newest StartTime first. The count is taken before Skip and
                // Take, so TotalCount reports every match and not just the page; for example,
                // Offset 20 and PageSize 10 return matches 21 to 30.
                experiments = experiments.OrderByDescending(x => x.StartTime);
                var count = experiments.Count();
                experiments = experiments.Skip(message.Offset).Take(message.PageSize);

                foreach (var e in experiments)
                {
                    // Each paged experiment is reloaded by Id through the open session so that its
                    // Tags collection can be read for the summary.
                    var detailExp = _experimentRepository.GetWithSession(session, e.Id);
                    if (detailExp != null)
                    {
                        // The field names shift on the way out: ApplicationMajorType receives the
                        // entity's ApplicationType, and ApplicationType receives its
                        // ApplicationSubType.
                        var expInfo = new ExperimentDetails()
                        {
                            ExperimentId = detailExp.Id, 
                            ExperimentName = detailExp.ExperimentName, 
                            SerialNumber = detailExp.SerialNumber,
                            ApplicationMajorType = detailExp.ApplicationType,
                            ApplicationType = detailExp.ApplicationSubType,
                            StartTime = detailExp.StartTime,
                            EndTime = detailExp.EndTime, 
                            FirstMeasurementTime = detailExp.FirstMeasurementTime,
                            LastMeasurementTime = detailExp.LastMeasurementTime, 
                            MeasurementCount = detailExp.MeasurementCount,
                            UserName = detailExp.UserName, 
                            Tags = detailExp.Tags.Select(x => x.Name).ToList()
                        };
                        // Reloaded rows with a zero MeasurementCount are dropped, so the list can
                        // hold fewer than PageSize items while TotalCount stays unchanged.
                        if (expInfo.MeasurementCount > 0)
                        {
                            experimentList.Add(expInfo);
                        }
                    }
                }
                #endregion

                await _publisher.Publish<IExperimentsQueryEvent>(new ExperimentsQueryEvent
                {
                    CorrelationId = message.CorrelationId,
                    ExperimentList = experimentList,
                    TotalCount = count
                });

                _logger.LogDebug($"Query experiment list successfully. The count of experiment: {experimentList.Count}.");
            }
            catch (Exception e)
            {
                _logger.LogError($"Failed to fetch all experiments . CorrelationId: {message.CorrelationId}, Error: {e.Message}");
            }
        }

        static string GenerateNewExperimentName(string applicationType)
        {
            // The default name is the application type, an underscore, and the local time in the
            // current culture's general short date and short time format.
            return applicationType + "_" + DateTime.Now.ToString("g");
        }

        /// <summary>
        /// Handle the request using the supplied <paramref name="message"/>
        /// </summary>
        /// <param name="message">The message</param>
        /// <returns></returns>
        public async Task Handle(IExperimentCreationCommand message)
        {
            try
            {
                _logger.LogDebug($"Receive ExperimentCreationCommand to insert a new experiment. ExperimentId: {message.ExperimentId}.");
                // Parsing the ExperimentId string happens inside the try, so a malformed ID ends
                // in a failure DatabaseUpdateEvent. The name starts as the generated default.
                var experimentObj = new Experiment
                {
                    Id = new Guid(message.ExperimentId),
                    ExperimentName = GenerateNewExperimentName(message.ApplicationType),
                    ApplicationType = message.ApplicationType,
                    ApplicationSubType = message.ApplicationSubType,
                    SerialNumber = message.SerialNumber,
                    SoftwareVersion = message.SoftwareVersion,
                    FirmwareVersion = message.FirmwareVersion,
                    MeasurementCount = 0,
                    StartTime = message.StartTime,
                    UserName = message.UserName,
                    FirstMeasurementTime = message.FirstMeasurementTime
                };
                // A supplied name also decides whether LastMeasurementTime and EndTime are taken
                // from the message; without a name both stay unset on the new entity.
                if (!string.IsNullOrWhiteSpace(message.ExperimentName))
                {
                    experimentObj.ExperimentName = message.ExperimentName;
                    experimentObj.LastMeasurementTime = message.LastMeasurementTime;
                    experimentObj.EndTime = message.EndTime;
                }

                // Only a positive count replaces the initial 0, so a zero or negative count leaves
                // the experiment at 0 measurements.
                if (message.MeasurementCount > 0)
                {
                    experimentObj.MeasurementCount = message.MeasurementCount;
                }

                // AddOrUpdate is used, so a command whose Id already exists overwrites that
                // experiment's fields instead of failing.
                _experimentRepository.AddOrUpdate(experimentObj);

                await _publisher.Publish<IDatabaseUpdateEvent>(new DatabaseUpdateEvent
                {
                    CorrelationId = message.CorrelationId,
                    IsSuccessful = true
                });

                _logger.LogDebug($"Insert new experiment successfully and send back DatabaseUpdateEvent.");
            }
            catch (Exception ex)
            {
                // The failure reply carries the exception text in DetailedMessage, while the log
                // line below records the supplied ExperimentName.
                await _publisher.Publish<IDatabaseUpdateEvent>(new DatabaseUpdateEvent
                {
                    CorrelationId = message.CorrelationId,
                    IsSuccessful = false,
                    DetailedMessage = ex.Message
                });

                _logger.LogError($"Failed to save new experiment [{message.ExperimentName}]. CorrelationId: {message.CorrelationId}, Error: {ex.Message}");
            }
        }

        /// <summary>
        /// Handle the request using the supplied <paramref name="message"/>
        /// </summary>
        /// <param name="message">The message</param>
        /// <returns></returns>
        public async Task Handle(IExperimentNameTagsUpdateCommand message)
        {
            try
            {
                _logger.LogDebug($"Receive ExperimentNameTagsUpdateCommand to update experiment name and tags. ExperimentId: {message.ExperimentId}, NewExperimentName: {message.NewExperimentName}.");
                // All tag matching in this handler is case-insensitive on lowercased names. A null
                // Tags list throws here and leads to the failure reply.
                var inputTagsLowerNames = message.Tags.Select(i => i.ToLower()).ToList();
                // Stored tags are looked up by lowercased name, so "Alpha" in the message finds a
                // stored "alpha".
                var existingTags = _tagRepository.FindBy(t => inputTagsLowerNames.Contains(t.Name.ToLower())).ToList();
                // Only the first stored tag for each lowercased name is kept, so stored tags that
                // differ only in case, such as "Alpha" and "alpha", collapse to whichever the
                // query returned first.
                var filteredExistingTags = new Dictionary<string, Tag>();
                foreach (var tag in existingTags)
                {
                    if (!filteredExistingTags.ContainsKey(tag.Name.ToLower()))
                    {
                        filteredExistingTags[tag.Name.ToLower()] = tag;
                    }
                }

                // Requested names with no stored tag are de-duplicated and later attached as new
                // Tag objects under their lowercased spelling.
                var missingTags = inputTagsLowerNames.Where(t => !filteredExistingTags.ContainsKey(t)).Distinct().ToList();

                using (var session = _experimentRepository.OpenSession())
                {
                    // When no experiment has this Id, the entity update is skipped, but the
                    // measurement rename below still runs and the reply still reports success.
                    var experiment = _experimentRepository.GetWithSession(session, message.ExperimentId);
                    if (experiment != null)
                    {
                        experiment.ExperimentName = message.NewExperimentName;
                        // EndTime is set from LastMeasurementTime, since the message carries no
                        // separate end time.
                        experiment.EndTime = message.LastMeasurementTime;
                        experiment.FirstMeasurementTime = message.FirstMeasurementTime;
                        experiment.LastMeasurementTime = message.LastMeasurementTime;
                        experiment.MeasurementCount = message.MeasurementCount;

                        // remove missing tag relations
                        for (int i = experiment.Tags.Count - 1; i >= 0; i--)
                        {
                            // Walking from the last index down lets Remove run inside the loop
                            // without skipping the element that would otherwise shift into the
                            // removed slot.
                            var tag = experiment.Tags[i];
                            if (!inputTagsLowerNames.Contains(tag.Name.ToLower()))
                            {
                                experiment.Tags.Remove(tag);
                            }
                        }

                        // add existing tag relation
                        foreach (var kv in filteredExistingTags)
                        {
                            // A stored tag is linked only when no tag with the same lowercased
                            // name is already on the experiment, which avoids duplicate relations.
                            if (!experiment.Tags.Select(x => x.Name.ToLower()).Contains(kv.Key))
                            {
                                experiment.Tags.Add(kv.Value);
                            }
                        }

                        // add new tag relation
                        foreach (var t in missingTags)
                        {
                            experiment.Tags.Add(new Tag() { Name = t });
                        }

                        // The name, times, count and tag changes are saved through the same
                        // session that loaded the experiment.
                        _experimentRepository.SaveOrUpdateWithSession(session, experiment);
                    }

                    // This bulk update runs as one statement through NHibernate.Linq without
                    // loading any measurements. It rewrites the ExperimentName stored on every
                    // measurement of this experiment so that it matches the new name.
                    session.Query<Measurement>().Where(m => m.ExperimentId == message.ExperimentId)
                        .UpdateBuilder()
                        .Set(m => m.ExperimentName, m => message.NewExperimentName)
                        .Update();

                }

                await _publisher.Publish<IExperimentNameTagsUpdateEvent>(new ExperimentNameTagsUpdateEvent
                {
                    CorrelationId = message.CorrelationId,
                    IsDone = true
                });

                _logger.LogDebug($"Update experiment name and tags successfully and send back DatabaseUpdateEvent.");
            }
            catch (Exception ex)
            {
                // Any exception, including one from the bulk update, ends in IsDone false; the log
                // line records the requested name.
                await _publisher.Publish<IExperimentNameTagsUpdateEvent>(new ExperimentNameTagsUpdateEvent
                {
                    CorrelationId = message.CorrelationId,
                    IsDone = false
                });
                _logger.LogError($"Failed to update experiment's name and tags [{message.NewExperimentName}]. CorrelationId: {message.CorrelationId}, Error: {ex.Message}");
            }
        }

        /// <summary>
        /// Handle the request using the supplied <paramref name="message"/>
        /// </summary>
        /// <param name="message">The message</param>
        /// <returns></returns>
        public async Task Handle(IMeasurementBlobDataUpdateEvent message)
        {
            #region update blob

            try
            {
                // The stored blob is deserialized into a dictionary so that a single entry can be
                // replaced without touching the others.
                var measurement = _measurementRepository.Get(message.MeasurementId);
                var blobDataDic = SerializationExtension.DeserializeDictionaryFromBytes(measurement.Blob);
                // Only the WorkflowArgs entry is replaced; every other key in the stored blob is
                // kept. BlobData must be a Dictionary<string, object> holding WorkflowArgs,
                // otherwise the cast or the lookup throws and a failure reply is sent.
                blobDataDic["WorkflowArgs"] = ((Dictionary<string, object>)message.BlobData)["WorkflowArgs"];
                measurement.Blob = blobDataDic.SerializeToBytes();

                _measurementRepository.AddOrUpdate(measurement);
                // UpdateCategory is set only on the success reply; the failure reply carries
                // DetailedMessage instead.
                await _publisher.Publish<IDatabaseUpdateEvent>(new DatabaseUpdateEvent
                {
                    CorrelationId = message.CorrelationId,
                    IsSuccessful = true,
                    UpdateCategory = EnumDatabaseUpdateCategory.BlobData

                });
            }
            catch (Exception ex)
            {
                await _publisher.Publish<IDatabaseUpdateEvent>(new DatabaseUpdateEvent
                {
                    CorrelationId = message.CorrelationId,
                    IsSuccessful = false,
                    DetailedMessage = ex.Message
                });

                _logger.LogError($"Failed to update blob data of measurement with Id [{message.MeasurementId}]. CorrelationId: {message.CorrelationId}, Error: {ex.Message}");
            }

            #endregion
        }

        /// <summary>
        /// Handle the request using the supplied <paramref name="message"/>
        /// </summary>
        /// <param name="message">The message</param>
        /// <returns></returns>
        public async Task Handle(IExperimentsDeleteCommand message)
        {
            try
            {
                _logger.LogDebug($"Receive ExperimentsDeleteCommand to delete experiments. ExperimentIds: {message.ExperimentIds}.");

                // One session and one transaction cover every ID in the message, so all deletions
                // commit together or are rolled back together.
                using (var session = _measurementRepository.OpenSession())
                {
                    using (var tx = session.BeginTransaction())
                    {
                        try
                        {
                            foreach (var experimentId in message.ExperimentIds)
                            {
                                #region  delete all measurements
                                // Measurements are found through the repository and each one is
                                // deleted through this transaction's session before its
                                // experiment.
                                var mList = _measurementRepository.FindBy(m => m.ExperimentId == experimentId);
                                foreach (var m in mList)
                                {
                                    session.Delete(m);
                                }
                                #endregion

                                #region delete experiment
                                // Load gives a reference by Id, and its Id is then used to find
                                // the signatures belonging to the experiment.
                                Experiment experiment = session.Load<Experiment>(experimentId);
                                session.Delete(experiment);
                                #endregion

                                #region  delete all signatures
                                // Every signature whose ParentId is the experiment is deleted,
                                // whatever its Type. This differs from the export path, which
                                // reads only Experiment-type signatures.
                                var signList = session.Query<DigitalSignature>().Where(x => x.ParentId == experiment.Id).ToList();
                                foreach (var signature in signList)
                                {
                                    session.Delete(signature);
                                }
                                #endregion
                            }
                            tx.Commit();
                        }
                        catch (Exception ex)
                        {
                            // After rolling back, the exception is rethrown so that the outer
                            // catch publishes IsDone false.
                            tx.Rollback();
                            _logger.LogDebug($"Failed to delete experiments. CorrelationId: {message.CorrelationId}, Error: {ex.Message}");
                            throw;
                        }
                    }
                }


                await _publisher.Publish<IExperimentsDeleteEvent>(new ExperimentsDeleteEvent
                {
                    CorrelationId = message.CorrelationId,
                    IsDone = true
                });
                _logger.LogDebug($"Delete experiment successfully and send back ExperimentsDeleteEvent.");
            }
            catch (Exception ex)
            {
                await _publisher.Publish<IExperimentsDeleteEvent>(new ExperimentsDeleteEvent
                {
                    CorrelationId = message.CorrelationId,
                    IsDone = false
                });
                _logger.LogError($"Failed to delete experiments [{message.ExperimentIds}]. CorrelationId: {message.CorrelationId}, Error: {ex.Message}");
            }
        }
    }
}
