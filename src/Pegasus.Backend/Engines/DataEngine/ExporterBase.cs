/*
 * Provides the shared export flow: load an experiment's measurements, keep the sample ones, then
 * hand off to a subclass's ProcessExport. Subclasses may pass a function that builds blob
 * processors by name, and may override how measurements are fetched. Any failure is rethrown with
 * the concrete exporter's type name as a prefix.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Pegasus.Backend.Core.DataObjects;
using Pegasus.Backend.Core.Repositories;
using Pegasus.Common.Contracts.DataEngine;

namespace Pegasus.Backend.Engines.DataEngine
{
    public abstract class ExporterBase : IExporter
    {
        protected readonly IRepository<Measurement> MeasurementRepository;
        protected List<Measurement> Measurements;
        protected readonly Dictionary<string, Func<IExportBlobProcessor>> BlobProcessors;
        protected List<Measurement> FullMeasurements;

        protected ExporterBase(IRepository<Measurement> measurementRepository, Func<Dictionary<string, Func<IExportBlobProcessor>>> blobProcessorsFunc)
        {
            MeasurementRepository = measurementRepository;
            if (blobProcessorsFunc != null)
            {
                // BlobProcessors stays null when no function is given.
                BlobProcessors = blobProcessorsFunc();
            }
        }
        public List<string> Export(ExportDataParameter exportDataParameter)
        {
            try
            {
                // These are set before ProcessExport runs so subclasses can read them there.
                ApplicationMajorType = exportDataParameter.ApplicationMajorType;
                ApplicationType = exportDataParameter.ApplicationType;

                // ExperimentId must be a GUID string; a malformed value throws here and is wrapped
                // by the catch below.
                var expirimentIdAsGuid = new Guid(exportDataParameter.ExperimentId);
                FullMeasurements = GetMeasurementsInExperiment(expirimentIdAsGuid);
                // FullMeasurements keeps every measurement type for subclasses, while Measurements
                // holds only those typed exactly "Sample". An experiment with no samples fails the
                // export.
                Measurements = FullMeasurements.Where(m => m.MeasurementType == "Sample").ToList();

                if (Measurements == null || Measurements.Count == 0)
                {
                    throw new Exception(
                        $"Can not find the measurement data of given experiment id {expirimentIdAsGuid}");
                }

                return ProcessExport(exportDataParameter);
            }
            catch (Exception exp)
            {
                throw new Exception(GetType().Name + " failed - " + exp.Message, exp);
            }
        }
        protected abstract List<string> ProcessExport(ExportDataParameter exportDataParameter);

        protected virtual List<Measurement> GetMeasurementsInExperiment(Guid expirimentIdAsGuid)
        {
            // Ordered by DateTime so subclasses receive the measurements in chronological order.
            var orderedMeasurements = MeasurementRepository
                .FindBy(m => m.ExperimentId == expirimentIdAsGuid)
                .OrderBy(m => m.DateTime);

            return orderedMeasurements?.ToList();
        }
        protected string ApplicationMajorType { get; set; }
        protected string ApplicationType { get; set; }
    }
}
