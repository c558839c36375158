/*
 * Turns each non-blank measurement into a block of text lines: a label, a date and time, an
 * axis-unit header, optional calibration and quantitation lines, one tab-separated x/y row per
 * data point, and a CRLF separator entry. The data comes from the vector stored under the
 * IDataVector key of the blob dictionary. When that key is absent and the application is a
 * diagnostics type, performance-verification or intensity-check vectors are read instead, each
 * written as its own block. The blocks of all measurements are joined into one list, and the
 * separator after the last block is trimmed.
 */
namespace Pegasus.Backend.Engines.DataEngine
{
    using NDO.Resources;
    using Pegasus.Backend.Core.DataObjects;
    using Pegasus.Backend.Core.Repositories;
    using Pegasus.Common.Contracts.DataEngine;
    using Pegasus.Common.Contracts.DataEngine.TransferObjects;
    using Pegasus.Common.Utilities;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using DataContainers;
    using DataVectorInterfaces;
    using DataVectorOperations;

    /// <summary>
    /// ExportAsRawScan is used exporting data as CSV
    /// </summary>
    public class ExportAsRawScan : ExporterBase
    {
        /// <summary>
        /// ctor of ExportAsRawScan
        /// </summary>
        /// <param name="measurementRepository"></param>
        public ExportAsRawScan(IRepository<Measurement> measurementRepository) : base(measurementRepository, null)
        {
        }

        /// <summary>
        /// ProcessExport for raw san
        /// </summary>
        /// <param name="exportDataParameter">param to use </param>
        /// <returns></returns>
        protected override List<string> ProcessExport(ExportDataParameter exportDataParameter)
        {
            var returnResult = new List<string>();

            // Measurements is supplied by ExporterBase; Blank measurements add no lines at all.
            foreach (Measurement measurement in Measurements)
            {
                if (measurement.MeasurementType == "Blank")
                {
                    continue;
                }
                returnResult.AddRange(OutputToStringList(measurement));
            }

            // The separator after the last block is an entry that is exactly "\r\n"; trimming it
            // leaves an empty string, so the list keeps its count and ends with an empty entry
            // instead of a line break.
            if (returnResult != null && returnResult.Count > 0 && returnResult[returnResult.Count - 1].EndsWith("\r\n"))
            {
                returnResult[returnResult.Count - 1] = returnResult[returnResult.Count - 1].TrimEnd("\r\n".ToCharArray());
            }
            return returnResult;
        }

        /// <summary>
        /// Sources are tried in order: the single IDataVector entry first, then, only if it is
        /// missing, the application type picks PV or intensity-check vectors. Any other application
        /// type, or a major type other than Diagnostics, yields an empty list for the measurement.
        /// </summary>
        private List<string> OutputToStringList(Measurement measurement)
        {
            var result = new List<string>();
            var dv = GetDataVector(measurement);

            if (dv != null)
            {
                return ExtractFromDataVector(dv, measurement);
            }

            if (ApplicationMajorType == "Diagnostics")
            {
                if (ApplicationType == "DiagnosticsPV")
                {
                    // Each vector found becomes its own block, all sharing this measurement's
                    // label and timestamp.
                    foreach (var pvDv in GetDataVectorForPv(measurement))
                    {
                        result.AddRange(ExtractFromDataVector(pvDv, measurement));
                    }

                    return result;
                }
                else if (ApplicationType == "DiagnosticsIntensityCheck")
                {
                    foreach (var dvIc in GetDataVectorForPvIntensityCheck(measurement))
                    {
                        result.AddRange(ExtractFromDataVector(dvIc, measurement));
                    }

                    return result;
                }
            }
            return result;
        }

        /// <summary>
        /// A null vector, which the PV and intensity-check readers return for a null dictionary
        /// value, is written as a single error line instead of a block.
        /// </summary>
        private List<string> ExtractFromDataVector(IDataVector dv, Measurement measurement)
        {
            List<string> result = new List<string>();

            if (dv == null)
            {
                result.Add("Error - No Data Vector found");
                return result;
            }

            // The loop below reads yAxisData at every x index, so the y axis must have at least as
            // many points as the x axis or an IndexOutOfRangeException is thrown.
            VectorTools.GetPointers(dv, out IVectorAxis xAxis, out IVectorAxis yAxis);

            xAxis.GetData(out double[] xAxisData);
            yAxis.GetData(out double[] yAxisData);

            // The measurement's own label replaces the vector title whenever it is non-empty.
            string label = dv.Title;
            if (!string.IsNullOrEmpty(measurement.Label))
            {
                label = measurement.Label;
            }

            result.Add(label);
            // measurement.DateTime is read as a tick count and shown with the current culture's
            // short date and short time patterns.
            result.Add(new DateTime(measurement.DateTime).ToShortDateString() + " " + new DateTime(measurement.DateTime).ToShortTimeString());
            // Pairs the localized x-axis unit text with the y axis's long unit text, separated by
            // a tab.
            result.Add(NDOStrings.csvXAxisUnitText + "\t" + yAxis.AxisUnitTextLong);

            // Calibration and quantitation lines are added only when GetWLCalibAndQuant returns
            // true and gives a non-null list.
            if (ResultsCollection.GetWLCalibAndQuant(dv, out var quantStrings) && quantStrings != null)
            {
                foreach (var calQStr in quantStrings)
                {
                    result.Add(calQStr);
                }
            }

            // x gets one decimal and y three, in the current culture; with a period as decimal
            // separator, 260 and 0.12345 become "260.0\t0.123".
            for (int i = 0; i < xAxisData.Length; i++)
            {
                result.Add(xAxisData[i].ToString("F1") + "\t" + yAxisData[i].ToString("F3"));
            }

            // This separator entry is what ProcessExport trims from the last block.
            result.Add("\r\n");
            return result;
        }

        /// <summary>
        /// Returns null rather than throwing when the blob is missing or has no IDataVector key;
        /// that null sends OutputToStringList to the diagnostics paths.
        /// </summary>
        private static IDataVector GetDataVector(Measurement measurement)
        {
            if (measurement == null)
            {
                throw new ArgumentNullException(nameof(measurement));
            }

            if (measurement.Blob == null || !measurement.BlobDictionary.ContainsKey("IDataVector"))
            {
                return null;
            }

            var dvString = measurement.BlobDictionary["IDataVector"].ToString();
            return dvString.DeserializeDVFromString();
        }

        private static IList<IDataVector> GetDataVectorForPv(Measurement measurement)
        {
            // The prefix is used only to decide whether any PV data exists; the vectors actually
            // read are the five exact keys listed below.
            string pvKeyPrefixed = "PcMeasureDiagnosticsPV.MeasurePV";
            if (measurement == null)
            {
                throw new ArgumentNullException(nameof(measurement));
            }

            if (measurement.Blob == null || !measurement.BlobDictionary.Keys.Any(i => i.StartsWith(pvKeyPrefixed)))
            {
                return new List<IDataVector>();
            }

            var keys = new List<string>
            {
                pvKeyPrefixed + ".1000d",
                pvKeyPrefixed + ".200d",
                pvKeyPrefixed + ".100d",
                pvKeyPrefixed + ".50d",
                pvKeyPrefixed + ".30d"
            };

            // Entries come in the dictionary's enumeration order, not the order of the keys list.
            // A key holding null yields a null vector, reported later as an error line; if some
            // prefixed key exists but none of the five does, the result is empty.
            return measurement.BlobDictionary.Where(i => keys.Contains(i.Key)).Select(i =>
            {
                var blob = i.Value;
                return blob == null ? null : blob.ToString().DeserializeDVFromString();
            }).ToList();
        }

        private static IList<IDataVector> GetDataVectorForPvIntensityCheck(Measurement measurement)
        {
            string pvKeyPrefixed = "PcMeasureDiagnosticsIntensityCheck.MeasureIntensity";
            if (measurement == null)
            {
                throw new ArgumentNullException(nameof(measurement));
            }

            if (measurement.Blob == null || !measurement.BlobDictionary.Keys.Any(i => i.StartsWith(pvKeyPrefixed)))
            {
                return new List<IDataVector>();
            }

            // The three exact keys are read in the order UV, Bias, Vis, so blocks appear in that
            // order; a key that is absent adds nothing.
            string key = "PcMeasureDiagnosticsIntensityCheck.MeasureIntensity.SampleUV";
            var icDVs = measurement.BlobDictionary.Where(i => i.Key == key).Select(i =>
            {
                var blob = i.Value;
                return blob == null ? null : blob.ToString().DeserializeDVFromString();
            }).ToList();

            key = "PcMeasureDiagnosticsIntensityCheck.MeasureIntensity.SampleBias";
            icDVs.AddRange(measurement.BlobDictionary.Where(i => i.Key == key).Select(i =>
            {
                var blob = i.Value;
                return blob == null ? null : blob.ToString().DeserializeDVFromString();
            }));

            key = "PcMeasureDiagnosticsIntensityCheck.MeasureIntensity.SampleVis";
            icDVs.AddRange(measurement.BlobDictionary.Where(i => i.Key == key).Select(i =>
            {
                var blob = i.Value;
                return blob == null ? null : blob.ToString().DeserializeDVFromString();
            }));

            return icDVs;
        }
    }
}
