/*
 * Builds report data lines by delegating each measurement to a blob processor from the map passed
 * to ExporterBase, covering UV-Vis, chemometrics, diagnostics, custom method, nucleic acid,
 * protein and microarray applications. The map holds factories, so each call creates a new
 * processor, which pre-processes the whole measurement list, supplies header lines from the first
 * measurement and one line per measurement. Empty lines are dropped and a trailing CRLF on the
 * final entry is trimmed. When neither the major type nor the application type is a key of the
 * map, the result is an empty list.
 */
namespace Pegasus.Backend.Engines.DataEngine
{
    using DataContainers;
    using Pegasus.Backend.Core.DataObjects;
    using Pegasus.Backend.Core.Repositories;
    using Pegasus.Common.Constants;
    using Pegasus.Common.Contracts.DataEngine;
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// ExportAsReportData is used exporting data as ReportData
    /// </summary>
    public class ExportAsReportData : ExporterBase
    {
        /// <summary>
        /// ctor of ExportAsReportData
        /// </summary>
        /// <param name="measurementRepository"> repo to use </param>
        public ExportAsReportData(IRepository<Measurement> measurementRepository) : base(measurementRepository, () => new Dictionary<string, Func<IExportBlobProcessor>>
        {
                                                                                 { "UVVis", () => new UvVisBlobExportProcessor() },
                                                                                 { "Chemometrics", () => new ChemometricMethodBlobExportProcessor() },
                                                                                 { "DiagnosticsPV", () => new PerformanceVerificationBlobExportProcessor() },
                                                                                 { "DiagnosticsIntensityCheck", () => new IntensityCheckBlobExportProcessor() },
                                                                                 { "DiagnosticsCamera", () => new PedestalImageCheckBlobExportProcessor() },
                                                                                 { "CustomMethodWithFormula", () => new CustomMethodBlobExportProcessor() },
                                                                                 { "CustomMethodWithStandards", () => new CustomMethodBlobExportProcessor() },
                                                                                 { "dsDNA", () => new DsDnaBlobExportProcessor()},
                                                                                 { "ssDNA", () => new SsDnaBlobExportProcessor() },
                                                                                 { "RNA", () => new RnaBlobExportProcessor()},
                                                                                 { "CustomNucleic", () => new CustomNucleicBlobExportProcessor()},
                                                                                 { "oDNA", () => new OligoDnaBlobExportProcessor()},
                                                                                 { "oRNA", () => new OligoRnaBlobExportProcessor()},
                                                                                 { "ProteinA280", () => new ProteinA280BlobExportProcessor()},
                                                                                 { "ProteinA205", () => new ProteinA205BlobExportProcessor()},
                                                                                 { "ProteinsAndLabels", () => new ProteinsAndLabelsBlobExportProcessor()},
                                                                                 { "MicroArray", () => new MicroArrayBlobExportProcessor()},
                                                                                 { "ProteinBCA", () => new ProteinBCABlobExportProcessor() },
                                                                                 { "ProteinBradford", () => new ProteinBradfordBlobExportProcessor() },
                                                                                 { "ProteinLowry", () => new ProteinLowryBlobExportProcessor() },
                                                                                 { "ProteinPierce660nm", () => new ProteinPierceBlobExportProcessor() }

                                                                             })
        {
        }

        /// <summary>
        /// ProcessExport for report data
        /// </summary>
        /// <param name="exportDataParameter">param to use </param>
        /// <returns></returns>
        protected override List<string> ProcessExport(ExportDataParameter exportDataParameter)
        {
            var returnResult = new List<string>();
            try
            {
                // Important ***** The order of if statements is also critical here.
                Func<IExportBlobProcessor> exportFunc = null;
                // The major type is tried first and the application type only if that fails, so a
                // major type that is itself a key wins: ProteinA280 selects
                // ProteinA280BlobExportProcessor whatever the sub-type, while NucleicAcid, not a
                // key, falls through to a sub-type such as dsDNA. A null key makes TryGetValue
                // throw ArgumentNullException.
                if (BlobProcessors.TryGetValue(exportDataParameter.ApplicationMajorType, out exportFunc) ||
                    BlobProcessors.TryGetValue(exportDataParameter.ApplicationType, out exportFunc))
                {
                    var exportBlobProcessor = exportFunc();
                    // The whole list is passed to the processor before any row or header is
                    // requested.
                    exportBlobProcessor.PreProcessMeasurements(Measurements);
                    for (int i = 0; i < Measurements.Count; i++)
                    {
                        var measurement = Measurements[i];
                        // For the first measurement ProcessBlob runs before GetHeader, yet the
                        // header lines are inserted ahead of its row.
                        string processedLine = exportBlobProcessor.ProcessBlob(measurement);
                        if (0 == i)
                        {
                            returnResult.AddRange(exportBlobProcessor.GetHeader(measurement));
                        }

                        // Null or empty rows are skipped, so the output can have fewer rows than
                        // there are measurements.
                        if (!string.IsNullOrEmpty(processedLine))
                        {
                            returnResult.Add(processedLine);
                        }
                    }
                }
                // Only the last entry is trimmed, and TrimEnd removes every trailing CR and LF, so
                // "a\tb\r\n" becomes "a\tb"; an entry ending only in "\n" is left as it is because
                // the check requires "\r\n".
                if (returnResult != null && returnResult.Count > 0 && returnResult[returnResult.Count - 1].EndsWith("\r\n"))
                {
                    returnResult[returnResult.Count - 1] = returnResult[returnResult.Count - 1].TrimEnd('\r', '\n');
                }
            }
            catch(Exception e)
            {
                // Any exception from the lookup or the processors is rethrown with its original
                // stack trace.
                throw;
            }

            return returnResult;
        }
    }
}
