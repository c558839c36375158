/*
 * Handles an export command by running each requested exporter over the command's export
 * parameters, then publishing one exported event with the outcome. Export type names are looked up
 * in a table of factories built in the constructor, so each command gets new exporter instances
 * that share the injected repositories. Results are collected by type name, and any file names
 * from the individual-scans exporter are carried alongside. Any exception during the run,
 * including one thrown by an exporter, leads to a failure event that carries only the correlation
 * ID.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Pegasus.Backend.Core.DataObjects;
using Pegasus.Backend.Core.Repositories;
using Pegasus.Common.Contracts.DataEngine;
using Pegasus.Common.MessagingInterfaces;
using Pegasus.Common.Utilities;
using Pegasus.Backend.Engines.DataEngine.Exporter;
using System.Collections.Concurrent;

namespace Pegasus.Backend.Engines.DataEngine
{
    public class ExportHandler : IHandle<IExportCommand>
    {
        private readonly IPublishEndpoint _publisher;

        private readonly ILogger _logger;

        private readonly IRepository<Measurement> _measurementRepository;
        private readonly IRepository<Experiment> _experimentRepository;
        private readonly IRepository<Tag> _tagRepository;
        private IRepository<DigitalSignature> _digitalSignatureRepository;

        /// <summary>
        /// Maps an export type name to a factory. Names match exactly and case-sensitively under
        /// the default string comparer, and the key "ExportAsResultData" builds an
        /// ExportAsReportData.
        /// </summary>
        private readonly Dictionary<string, Func<IExporter>> _exportersDic;

        public ExportHandler(IPublishEndpoint publisher,
            IRepository<Measurement> measurementRepository,
            IRepository<Experiment> experimentRepository,
            IRepository<Tag> tagRepository,
            IRepository<DigitalSignature> digitalSignatureRepository)
        {
            _publisher = publisher;
            _measurementRepository = measurementRepository;
            _experimentRepository = experimentRepository;
            _tagRepository = tagRepository;
            _digitalSignatureRepository = digitalSignatureRepository;
            _logger = CommonLogger.GetCurrent<ExportHandler>();

            _exportersDic = new Dictionary<string, Func<IExporter>>()
            {
                { "ExportAsRawScan",  () => new  ExportAsRawScan(_measurementRepository)},
                { "ExportAsIndividualScans",  () => new  ExportAsIndividualScans(_measurementRepository)},
                { "ExportAsRawScanTbl",  () => new  ExportAsRawScanTbl(_measurementRepository)},
                { "ExportAsResultData",  () => new  ExportAsReportData(_measurementRepository)},
                { "ExportAsNed",  () => new  ExportAsNed(_measurementRepository,_experimentRepository,_tagRepository,_digitalSignatureRepository)},
                { "ExportAsDnaRnaDecon",  () => new  ExportAsDnaRnaDecon(_measurementRepository)},
                { "ExportAsSqlScript",  () => new  Exporter.ExportAsSqlScript(_measurementRepository,_experimentRepository)},
            };
        }

        /// <summary>
        /// No exception leaves this method: the catch publishes IsExported = false and logs, so the
        /// caller learns the outcome only from the published event.
        /// </summary>
        public async Task Handle(IExportCommand message)
        {
            var exportedResults = new Dictionary<string, List<string>>();
            var individualFilenames = new List<string>();
            try
            {
                var exportDataParameter = message.ExportDataParameter;
                if (exportDataParameter == null)
                {
                    throw new Exception("ExportHandler the export paramether can not be null.");
                }

                // Unknown types, and types whose exporter fails to construct, are skipped with a
                // log entry. A command whose types are all unknown still publishes a success event
                // with an empty result map.
                foreach (var exportType in exportDataParameter.ExportTypes)
                {
                    var exporter = CreateExporter(exportType);
                    if (exporter == null)
                    {
                        _logger.LogError("The Exporter " + exportType + " is not configured.");
                        continue;
                    }
                    var exportedResult = exporter.Export(exportDataParameter);

                    // If the same type is listed twice, Add throws and the whole command takes the
                    // failure path, even when earlier exports finished.
                    exportedResults.Add($"{exportType}", exportedResult);

                    // Only the exporter built for "ExportAsIndividualScans" exposes file names;
                    // for every other type the list stays empty.
                    var individualScansExporter = exporter as ExportAsIndividualScans;
                    if (individualScansExporter != null)
                    {
                        individualFilenames = individualScansExporter.GetFilenames();
                    }
                }
                _logger.LogInformation($"[ExportMeasurement] ExportCommand with correlation ID {message.CorrelationId} was handled by {nameof(ExportHandler)}.");

                await _publisher.Publish<IExportedEvent>(new ExportedEvent()
                {
                    IsExported = true,
                    CorrelationId = message.CorrelationId,
                    ExportedData = exportedResults,
                    IndividualFilenames = individualFilenames
                });
            }
            catch (Exception exception)
            {
                // The failure event leaves ExportedData and IndividualFilenames unset, so results
                // produced before the exception are dropped.
                await _publisher.Publish<IExportedEvent>(new ExportedEvent()
                {
                    IsExported = false,
                    CorrelationId = message.CorrelationId
                });

                _logger.LogError(exception, $"[ExportMeasurement] Handle ExportCommand with correlation ID {message.CorrelationId} failed.");
            }
        }
        /// <summary>
        /// Returns null both for a name missing from the table and for a factory whose constructor
        /// throws, so Handle treats the two cases alike.
        /// </summary>
        private IExporter CreateExporter(string exportType)
        {
            try
            {
                if (_exportersDic.Keys.Contains(exportType))
                {
                    return _exportersDic[exportType]();
                }
                return null;
            }
            catch (Exception exception)
            {
                _logger.LogError(exception, $"[CreateExporter] {exportType} failed.");
                return null;
            }
        }
    }
}
