/*
 * Produces a table-style export by handing the measurements to a per-application blob processor
 * taken from the map passed to ExporterBase. Each map entry is a factory, so every lookup builds a
 * new processor, and several keys share one class, such as the three custom-method keys.
 * ProcessExport picks the branch by application major type and looks the processor up by major
 * type or application type depending on the branch. Each branch writes the processor's header
 * lines once, from the first measurement, followed by one processed line per measurement. A key
 * missing from the map makes the indexer lookup throw KeyNotFoundException.
 */
namespace Pegasus.Backend.Engines.DataEngine
{
    using DataContainers;
    using NDO.Resources;
    using Pegasus.Backend.Core.DataObjects;
    using Pegasus.Backend.Core.Repositories;
    using Pegasus.Backend.Engines.DataEngine.Exporter;
    using Pegasus.Common.Contracts.DataEngine;
    using Pegasus.Common.Contracts.DataEngine.TransferObjects;
    using Pegasus.Common.Utilities;
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// ExportAsRawScanTbl is used exporting data as CSV
    /// </summary>
    public class ExportAsRawScanTbl : ExporterBase
    {
        /// <summary>
        /// ctor of ExportAsRawScanTbl
        /// </summary>
        /// <param name="measurementRepository"></param>
        public ExportAsRawScanTbl(IRepository<Measurement> measurementRepository) :
            base(measurementRepository,
                () =>
                new Dictionary<string, Func<IExportBlobProcessor>>
                    {
                        {"Chemometrics", () => new ChemometricMethodBlobExportScanTblProcessor()},
                        {"UVVis", () => new UVVisBlobExportScanTblProcessor()},
                        {"Customs", () => new CustomMethodBlobExportScanTblProcessor()},
                        {"CustomMethodWithFormula", () => new CustomMethodBlobExportScanTblProcessor()},
                        {"CustomMethodWithStandards", () => new CustomMethodBlobExportScanTblProcessor()},
                        {"NucleicAcid", () => new NucleicAcidBlobExportScanTblProcessor()},
                        {"dsDNA", () => new DsDnaBlobExportScanTblProcessor()},
                        {"ssDNA", () => new SsDnaBlobExportScanTblProcessor()},
                        {"RNA", () => new RnaBlobExportScanTblProcessor()},
                        {"CustomNucleic", () => new CustomNucleicBlobExportScanTblProcessor()},
                        {"oDNA", () => new OligoDnaExportScanTblProcessor()},
                        {"oRNA", () => new OligoRnaExportScanTblProcessor()},
                        {"ProteinA280", () => new ProteinA280BlobExportScanTblProcessor()},
                        {"ProteinA205", () => new ProteinA205BlobExportScanTblProcessor()},
                        {"ProteinsAndLabels", () => new ProteinsAndLabelsBlobExportScanTblProcessor()},
                        {"MicroArray", () => new MicroarrayBlobExportScanTblProcessor()},
                        {"ProteinBCA", () => new ProteinBCABlobExportScanTblProcessor()},
                        {"ProteinBradford", () => new ProteinBradfordBlobExportScanTblProcessor()},
                        {"ProteinLowry", () => new ProteinLowryBlobExportScanTblProcessor()},
                        {"ProteinPierce660nm", () => new ProteinPierceBlobExportScanTblProcessor()},
                    })
        {
        }

        /// <summary>
        /// ProcessExport for raw scan tbl
        /// </summary>
        /// <param name="exportDataParameter">param to use </param>
        /// <returns></returns>
        protected override List<string> ProcessExport(ExportDataParameter exportDataParameter)
        {
            // Branches are tested in order NucleicAcid, the three protein-A types, MicroArray,
            // Colorimetrics, then all others, and each one returns from inside itself.
            var result = new List<string>();

            // Handle Nucleid Application types
            if (exportDataParameter.ApplicationMajorType.Equals("NucleicAcid"))
            {
                    // Nucleic-acid exports pick the processor by ApplicationType (such as dsDNA,
                    // RNA or oDNA), not by the major type, so the sub-type must be a key of the
                    // map.
                    var nucleicAcidProcessor = BlobProcessors[exportDataParameter.ApplicationType].Invoke();
                // The whole list is passed to PreProcessMeasurements before any header or row is
                // requested.
                nucleicAcidProcessor.PreProcessMeasurements(Measurements);
                for (int i = 0; i < Measurements.Count; i++)
                {
                    var measurement = Measurements[i];
                    // The header comes from the first measurement only; with an empty Measurements
                    // list no header or rows are written and an empty list is returned.
                    if (0 == i)
                    {
                        result.AddRange(nucleicAcidProcessor.GetHeader(measurement));
                    }

                    // Every row is added, including null or empty ones, unlike in the
                    // Colorimetrics branch.
                    result.Add(nucleicAcidProcessor.ProcessBlob(measurement));
                }

                return result;
            }

            // Handle proteinA application types
            if (exportDataParameter.ApplicationMajorType.Equals("ProteinA280") ||
                exportDataParameter.ApplicationMajorType.Equals("ProteinA205") ||
                exportDataParameter.ApplicationMajorType.Equals("ProteinsAndLabels"))
            {
                // Protein-A exports look the processor up by the major type itself, which is also
                // a key of the map.
                var proteinAProcessor = BlobProcessors[exportDataParameter.ApplicationMajorType].Invoke();

                proteinAProcessor.PreProcessMeasurements(Measurements);
                for (int i = 0; i < Measurements.Count; i++)
                {
                    var measurement = Measurements[i];

                    if (0 == i)
                    {
                        result.AddRange(proteinAProcessor.GetHeader(measurement));
                    }

                    result.Add(proteinAProcessor.ProcessBlob(measurement));
                }

                return result;
            }

            // Handle MicroArray application types
            if (exportDataParameter.ApplicationMajorType.Equals("MicroArray"))
            {
                // MicroArray is likewise looked up by the major type.
                var microArrayProcessor = BlobProcessors[exportDataParameter.ApplicationMajorType].Invoke();

                microArrayProcessor.PreProcessMeasurements(Measurements);
                for (int i = 0; i < Measurements.Count; i++)
                {
                    var measurement = Measurements[i];

                    if (0 == i)
                    {
                        result.AddRange(microArrayProcessor.GetHeader(measurement));
                    }

                    result.Add(microArrayProcessor.ProcessBlob(measurement));
                }

                return result;
            }

            if (exportDataParameter.ApplicationMajorType.Equals("Colorimetrics"))
            {   // Handle Colorimetrics Application types
                {
                    // Colorimetrics picks the processor by application type, such as ProteinBCA,
                    // ProteinBradford, ProteinLowry or ProteinPierce660nm.
                    var protocolProcessor = BlobProcessors[exportDataParameter.ApplicationType].Invoke();

                    protocolProcessor.PreProcessMeasurements(Measurements);
                    for (int i = 0; i < Measurements.Count; i++)
                    {
                        var measurement = Measurements[i];
                        // For the first measurement ProcessBlob runs before GetHeader, yet the
                        // header lines are still placed above that row in the result.
                        string processedLine = protocolProcessor.ProcessBlob(measurement);
                        if (0 == i)
                        {
                            result.AddRange(protocolProcessor.GetHeader(measurement));
                        }

                        // Null or empty rows are dropped, so in this branch a measurement can add
                        // no line.
                        if (!string.IsNullOrEmpty(processedLine))
                        {
                            result.Add(processedLine);
                        }
                    }
                    return result;
                }
            }

            else
            {
                // Remaining types, such as UVVis, Chemometrics and the custom methods, are looked
                // up by application type and get no PreProcessMeasurements call.
                var blobProcessor = BlobProcessors[exportDataParameter.ApplicationType].Invoke();
                    for (int i = 0; i < Measurements.Count; i++)
                    {
                        var measurement = Measurements[i];
                        if (0 == i)
                        {
                            result.AddRange(blobProcessor.GetHeader(measurement));
                        }

                        result.Add(blobProcessor.ProcessBlob(measurement));
                    }

                    return result;
            }


        }
    }
}
