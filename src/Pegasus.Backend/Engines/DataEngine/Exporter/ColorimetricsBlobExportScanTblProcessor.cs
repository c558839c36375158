/*
 * Turns a run of colorimetric measurements into tab-separated export text: a header block naming
 * the application, serial number and columns, then one row per sample and one per completed
 * standard, each ending with the spectrum values. PreProcessMeasurements must run first. It reads
 * the chosen optional columns and the monitor wavelengths from the last measurement's workflow
 * arguments and builds a shared list of per-measurement data. It then drops standard replicates
 * before the final one and fills the remaining standards with absorbances and concentrations from
 * the last standard's analysis result. GetHeader and ProcessBlob both read that list and write the
 * optional columns in the same order, so each value sits under its heading.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using NServiceKit.Text;
using Pegasus.Backend.Core.DataObjects;
using Pegasus.Common.Constants;
using Pegasus.Common.Utilities;
using DataStorage.SharedObjects.Data;
using DataVectorOperations;
using UVCollectParameters;
using UVCollectParameters.Contracts;
using UVCollectParameters.Interface;
using DataStorage.SharedObjects.Enum;
using DataVectorInterfaces;

namespace Pegasus.Backend.Engines.DataEngine.Exporter
{
    /// <summary>
    /// Subclasses set AppName and proteinWavelengthStr in their constructors. The string
    /// constructor sets only AppName, so the wavelength label stays null and concatenates as empty
    /// text in the header.
    /// </summary>
    public class ColorimetricsBlobExportScanTblProcessor : BlobExportProcessorBase
    {
        public override string Separator
        {
            get { return "\t"; }
        }

        /// <summary>
        /// One entry per measurement, built by PreProcessMeasurements. Standards whose
        /// ReplicateIndex is below NumReplicate are removed from it as their group is walked.
        /// </summary>
        private List<ColorimetricsDataInfoEx> _colorimetricsDataList;

        protected string AppName { get; set; }

        /// <summary>
        /// Optional columns chosen for export, read from the DynamicColumns workflow argument. It
        /// stays null when that key is missing, and then only the fixed columns and the spectrum
        /// are written.
        /// </summary>
        private List<string> MonitorDataList { get; set; }

        // the optional columns after the date in the order ProcessBlob writes them
        private static readonly string[] RowColumns = { "Baseline", "Location", "MonitorWavelength", "Equation" };

        /// <summary>
        /// Label used in the average and per-replicate absorbance headings and as the last fixed
        /// heading; subclasses set it.
        /// </summary>
        protected string proteinWavelengthStr { get; set; }

        public ColorimetricsBlobExportScanTblProcessor()
        {

        }
        public ColorimetricsBlobExportScanTblProcessor(string appName)
        {
            AppName = appName;
        }

        /// <summary>
        /// Needs at least one measurement, because Last throws on an empty list. It must run before
        /// GetHeader and ProcessBlob, which read the list and column choice it builds.
        /// </summary>
        public override void PreProcessMeasurements(List<Measurement> measurements)
        {
            base.PreProcessMeasurements(measurements);
            string wavelengths = string.Empty;
            _colorimetricsDataList = new List<ColorimetricsDataInfoEx>();
            var lastMeasurement = measurements.Last();

            Dictionary<string, object> lastDictionary = lastMeasurement.BlobDictionary;
            if (lastDictionary.ContainsKey("WorkflowArgs"))
            {
                var lastWorkFlowsArgs = lastDictionary["WorkflowArgs"] as string;
                // WorkflowArgs is a serialized string-to-string map. Its DynamicColumns value is
                // itself a serialized list of column names.
                var relatedinfodictionary = TypeSerializer.DeserializeFromString<Dictionary<string, string>>(lastWorkFlowsArgs);
                if (relatedinfodictionary.ContainsKey("DynamicColumns"))
                {
                    var strDynamicColumns = relatedinfodictionary["DynamicColumns"];
                    MonitorDataList = TypeSerializer.DeserializeFromString<List<string>>(strDynamicColumns);
                }
                if (relatedinfodictionary.ContainsKey("colorimetricslist"))
                {
                    wavelengths = relatedinfodictionary["colorimetricslist"];
                }
            }
            _colorimetricsDataList.AddRange(measurements.Select(x =>
            {
                var dataInfo = x.GetColorimetricsDataInfo();
                // Every entry gets the monitor wavelength list taken from the last measurement,
                // deserialized separately for each entry.
                dataInfo.Wavelength = TypeSerializer.DeserializeFromString<List<int>>(wavelengths);
                return dataInfo;
            }));

            // Only the last standard's QuantResults supplies absorbance and concentration for all
            // standard groups. With no standard in the run, nothing is filled in.
            var lastStdData = _colorimetricsDataList.Where(x => x.IsStandard).LastOrDefault();
            if (lastStdData == null)
                return;
            var concentration = new List<double>();
            var absorbance = new List<double>();
            int nBlockIndex = 0;
            lastStdData.QuantResults.GetColorimetricsAnalysisResult(1, concentration, absorbance);
            // Each group's key, the StandardIndex, picks the position in the absorbance and
            // concentration lists.
            var StdGroup = _colorimetricsDataList.Where(x => x.IsStandard).GroupBy(y => y.StandardIndex);
            // For a custom curve the lists are read as one value per standard, indexed by
            // StandardIndex. For other curves they are read as blocks of NumReplicate values per
            // standard.
            if (lastStdData.CurveType == ColorimetricsCurveType.Custom.ToString())
            {
                //Remove not finish data
                foreach (var g in StdGroup)
                {
                    // An exception, such as an index past the end of the result lists, stops work
                    // on the current group and leaves its remaining items as they were. The loop
                    // then goes on to the next group.
                    try
                    {
                        nBlockIndex = g.Key;
                        foreach (var item in g.ToList())
                        {
                            // Replicates before the final one are dropped, so only the completed
                            // standard carries the results. The ToList copy allows removing from
                            // the list while the group is walked.
                            if (item.ReplicateIndex < item.NumReplicate)
                            {
                                _colorimetricsDataList.Remove(item);
                            }
                            else
                            {
                                // Takes the single absorbance at the group key and appends it
                                // NumReplicate times. For example, key 2 with 3 replicates adds
                                // absorbance[2] three times, so the average equals that value.
                                var listAbs = absorbance.GetRange(nBlockIndex, 1);
                                for (int i = 0; i < item.NumReplicate; i++)
                                {
                                    item.ReplicateAbs.Add(listAbs[0]);
                                }
                                item.CalculateAverageAbs();
                                item.Concentration = concentration[nBlockIndex];
                            }
                        }
                    }
                    catch (Exception)
                    {
                        //NOP
                    }


                }
            }
            else
            {
                //Remove not finish data
                foreach (var g in StdGroup)
                {
                    try
                    {
                        nBlockIndex = g.Key;
                        foreach (var item in g.ToList())
                        {
                            if (item.ReplicateIndex < item.NumReplicate)
                            {
                                _colorimetricsDataList.Remove(item);
                            }
                            else
                            {
                                // Example: StandardIndex 2 with NumReplicate 3 takes
                                // absorbance[6..8] as the replicate values and concentration[6] as
                                // the standard's concentration.
                                var listAbs = absorbance.GetRange(nBlockIndex * item.NumReplicate, item.NumReplicate);
                                // Cleared first so the range replaces, rather than extends, any
                                // replicate values the entry already held.
                                item.ReplicateAbs.Clear();
                                item.ReplicateAbs.AddRange(listAbs);
                                item.CalculateAverageAbs();
                                item.Concentration = concentration[nBlockIndex * item.NumReplicate];
                            }
                        }
                    }
                    catch (Exception)
                    {
                        //NOP
                    }

                }
            }
        }

        /// <summary>
        /// Returns the application line, the serial number line and one heading line. The last
        /// entry of the shared list supplies the concentration unit and monitor wavelengths, so
        /// PreProcessMeasurements must already have run.
        /// </summary>
        public override List<string> GetHeader(Measurement measurement)
        {
            var lastDataInfo = _colorimetricsDataList.Last();

            var header = new List<string>
                {
                    "Application:" + Separator + AppName,
                    "Serial number:" + Separator + measurement.BenchSerialNumber,
                };

            var sb = new StringBuilder();
            // Date leads the line only when it is chosen, matching ProcessBlob.
            if (MonitorDataList != null && MonitorDataList.Contains("Date"))
                sb.Append("Date" + Separator);

            // Nine fixed headings: sample, user, replicate count, average, three replicate
            // absorbances, the concentration unit, and the protein wavelength absorbance.
            // ProcessBlob fills these same nine cells for both standards and samples.
            sb.Append("Sample ID" + Separator + "Username" + Separator + "Number of Replicate" + Separator +
                     "Average " + proteinWavelengthStr + Separator +
                     "#1 " + proteinWavelengthStr + Separator +
                     "#2 " + proteinWavelengthStr + Separator +
                     "#3 " + proteinWavelengthStr + Separator + lastDataInfo.ProteinUnit + Separator + proteinWavelengthStr);

            if (MonitorDataList != null)
            {
                // Walking RowColumns fixes the order, whatever order DynamicColumns has.
                // MonitorWavelength expands to one heading per wavelength; for example, 450 and
                // 620 give "450 nm" and "620 nm".
                foreach (var dynamicColumns in RowColumns.Where(MonitorDataList.Contains))
                {
                    if (dynamicColumns.Equals("Date"))
                        continue;
                    else if (dynamicColumns.Equals("MonitorWavelength"))
                    {
                        for (var i = 0; i < lastDataInfo.Wavelength.Count; i++)
                        {
                            sb.Append($"{Separator}{lastDataInfo.Wavelength[i]} nm");
                        }
                    }
                    else sb.Append(Separator + dynamicColumns);
                }
            }

            var dataVector = GetDataVector(measurement);
            var axisData = ExtractAxisData(dataVector);
            // Spectrum x values follow as one heading each, with one decimal, above the y values
            // each row writes.
            for (int i = 0; i < axisData[0].Length; ++i)
            {
                sb.Append($"\t{axisData[0][i]:F1}");
            }

            header.Add(sb.ToString());
            return header;
        }

        /// <summary>
        /// Builds one data row. It returns an empty string for a standard replicate that is not the
        /// last one and for a measurement that is neither a sample nor a standard.
        /// </summary>
        public override string ProcessBlob(Measurement measurement)
        {
            var sb = new StringBuilder();
            var OriginaldataInfo = measurement.GetColorimetricsDataInfo();
            ColorimetricsDataInfoEx dataInfo = null;
            if (OriginaldataInfo.IsSample)
            {
                dataInfo = OriginaldataInfo;
                // Samples take their monitor wavelengths from the first sample in the shared list;
                // First throws if that list holds no sample.
                dataInfo.Wavelength = _colorimetricsDataList.Where(x => x.IsSample).First().Wavelength;
            }
            else if (OriginaldataInfo.IsStandard)
            {
                // Only the final replicate emits a row for a standard. That row prints the merged
                // entry for its StandardIndex from the shared list, which holds the averaged
                // absorbances.
                if (OriginaldataInfo.ReplicateIndex != OriginaldataInfo.NumReplicate)
                {
                    return String.Empty;
                }

                dataInfo = _colorimetricsDataList
                    .Where(x => x.IsStandard && x.StandardIndex == OriginaldataInfo.StandardIndex).FirstOrDefault();
            }

            if (dataInfo == null)
                return String.Empty;
            var username = measurement.UserName;
            var sLocation = dataInfo.UseCuvette ? "Cuvette" : "Pedestal";

            var dataVector = GetDataVector(measurement);
            double[][] axisData = ExtractAxisData(dataVector);
            string titleString = string.Empty;
            if (dataVector != null)
            {
                titleString = dataVector.Title;
            }

            // A non-empty label takes the place of the spectrum title as the sample name.
            if (!string.IsNullOrEmpty(measurement.Label))
            {
                titleString = measurement.Label;
            }

            // For example, BaselineAbs 0.0512 at 750 nm gives "0.05 abs @ 750.00nm".
            var sBaseline = $"{dataInfo.BaselineAbs:F2} abs @ {dataInfo.BaselineWavelength:F2}nm";

            if (MonitorDataList != null && MonitorDataList.Contains("Date"))
            {
                // DateTime holds ticks; the date and time use the current culture's short formats.
                sb.Append(new DateTime(measurement.DateTime).ToShortDateString() + " " + new DateTime(measurement.DateTime).ToShortTimeString());
                sb.Append(Separator);
            }

            sb.Append($"{titleString}{Separator}{username}{Separator}{dataInfo.NumReplicate}");
            if (dataInfo.IsStandard)
            {
                // Standard row: the average, then replicate absorbances padded with empty cells to
                // three. For example, two replicates fill #1 and #2 and leave #3 empty. The
                // concentration goes under the unit heading, and the protein wavelength cell stays
                // empty.
                sb.Append($"{Separator}{dataInfo.AvgAbs:F2}");
                int i = 0;
                for (; i < dataInfo.ReplicateAbs.Count; i++)
                {
                    sb.Append($"{Separator}{dataInfo.ReplicateAbs[i]:F2}");
                }

                for (; i < 3; i++)
                {
                    sb.Append($"{Separator}");
                }

                sb.Append($"{Separator}{dataInfo.Concentration}");
                sb.Append($"{Separator}");
            }
            else if (dataInfo.IsSample)
            {
                // Sample row: empty average and replicate cells, then the concentration or "Out of
                // range", then the protein wavelength absorbance.
                sb.Append(Separator + Separator + Separator + Separator);
                if (!string.IsNullOrEmpty(dataInfo.ConcentrationOutofRange))
                {
                    sb.Append(Separator + "Out of range");
                }
                else
                {
                    sb.Append($"{Separator}{dataInfo.AvgConc:F3}");
                }

                sb.Append($"{Separator}{dataInfo.ProteinWavelengthAbsorbance:F2}");
            }

            if (MonitorDataList != null)
            {
                if (MonitorDataList.Contains("Baseline"))
                    sb.Append(Separator + sBaseline);
                if (MonitorDataList.Contains("Location"))
                    sb.Append(Separator + sLocation);
                // Each wavelength yields one cell, so the cell count matches the header. Standards
                // and zero wavelengths leave the cell empty; samples read the spectrum value at
                // that wavelength.
                if (MonitorDataList.Contains("MonitorWavelength"))
                {
                    foreach (var waveLength in dataInfo.Wavelength)
                    {
                        if (waveLength != 0 && dataInfo.IsSample)
                        {
                            double absVal;
                            VectorTools.ExtractElement(dataVector, waveLength, out absVal);
                            sb.Append($"{Separator}{absVal:F3}");
                        }
                        else
                        {
                            sb.Append(Separator);
                        }
                    }
                }
                if (MonitorDataList.Contains("Equation"))
                {
                    sb.Append(Separator + dataInfo.Equation);
                }
            }

            // Spectrum y values, three decimals each, under the x headings.
            for (int i = 0; i < axisData[1].Length; ++i)
            {
                sb.Append($"\t{axisData[1][i]:F3}");
            }

            return sb.ToString();
        }
    }
}
