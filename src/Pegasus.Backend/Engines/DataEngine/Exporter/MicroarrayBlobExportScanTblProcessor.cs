/*
 * Produces tab-separated export text for microarray measurements: a header block with the
 * application name, serial number and column headings, then one row per measurement. Each row
 * holds the date, sample, user, average concentration, the optional columns chosen in the workflow
 * arguments, and the spectrum values. PreProcessMeasurements reads the chosen columns from the
 * last measurement and copies its nucleic acid list into the workflow arguments of each earlier
 * measurement that has them. GetHeader and ProcessBlob write the optional columns in the same
 * order, so values sit under their headings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using NServiceKit.Text;
using Pegasus.Backend.Core.DataObjects;
using Pegasus.Backend.ThirdParty.ModelExporter;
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
    public class MicroarrayBlobExportScanTblProcessor : BlobExportProcessorBase
    {
        public override string Separator
        {
            get
            {
                return "\t";
            }
        }
        /// <summary>
        /// Optional columns read from the last measurement's DynamicColumns argument. It is null
        /// when that key is absent, leaving only the fixed columns and the spectrum.
        /// </summary>
        private List<string> MonitorDataList { get; set; }

        // the optional columns in the order ProcessBlob writes them
        private static readonly string[] RowColumns = { "A260", "A280", "260/280", "dye1", "Dye1Concentration", "Dye1Absorbance", "dye2", "Dye2Concentration",
            "Dye2Absorbance", "Nucleic AcidFactor", "OligoSequence", "AnalysisCorrection", "Location", "PathLength", "MonitorWavelength" };

        /// <summary>
        /// Needs a non-empty list, because Last throws otherwise. It must run before GetHeader and
        /// ProcessBlob so that MonitorDataList is set.
        /// </summary>
        public override void PreProcessMeasurements(List<Measurement> measurements)
        {
            base.PreProcessMeasurements(measurements);
            var lastMeasurement = measurements.Last();

            Dictionary<string, object> lastDictionary = lastMeasurement.BlobDictionary;
            if (lastDictionary.ContainsKey("WorkflowArgs"))
            {
                var lastWorkFlowsArgs = lastDictionary["WorkflowArgs"] as string;
                var relatedinfodictionary = TypeSerializer.DeserializeFromString<Dictionary<string, string>>(lastWorkFlowsArgs);
                if (relatedinfodictionary.ContainsKey("DynamicColumns"))
                {
                    var strDynamicColumns = relatedinfodictionary["DynamicColumns"];
                    MonitorDataList = TypeSerializer.DeserializeFromString<List<string>>(strDynamicColumns);
                }
                if (relatedinfodictionary.ContainsKey("nucleicacidlist"))
                {
                    var nucleicAcidList = relatedinfodictionary["nucleicacidlist"];
                    // Stops before the last measurement, which is the source of the list. Each
                    // earlier measurement that has WorkflowArgs gets nucleicacidlist added or
                    // replaced, and its map is serialized back into its blob dictionary.
                    // Measurements without WorkflowArgs are left unchanged.
                    for (var i = 0; i < measurements.Count - 1; ++i)
                    {
                        Dictionary<string, object> dictionary = measurements[i].BlobDictionary;
                        if (dictionary.ContainsKey("WorkflowArgs"))
                        {
                            var workFlowsArgs = dictionary["WorkflowArgs"] as string;
                            var workFlowsArgsDictionary = TypeSerializer.DeserializeFromString<Dictionary<string, string>>(workFlowsArgs);
                            workFlowsArgsDictionary["nucleicacidlist"] = nucleicAcidList;
                            dictionary["WorkflowArgs"] = workFlowsArgsDictionary.SerializeToString<Dictionary<string, string>>();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Header block: the application line, the serial number line, then one heading line. The
        /// measurement passed in supplies the concentration unit heading and the monitor
        /// wavelengths.
        /// </summary>
        public override List<string> GetHeader(Measurement measurement)
        {
            var header = new List<string>
                {
                    "Application:" + "\t" + "Microarray",
                    "Serial number:" + "\t" + measurement.BenchSerialNumber,
                };
            var dataInfo = measurement.GetMicroArrayDataInfo();
            // Date is always the first heading, matching ProcessBlob, which always writes the date
            // first.
            var sb = new StringBuilder("Date" + Separator + "Sample" + Separator + "Username" + Separator + dataInfo.ConcUnit);
            if (MonitorDataList != null)
            {
                // Walking RowColumns keeps ProcessBlob's order whatever the order of
                // DynamicColumns. Some keys get display names; the rest are written as they stand.
                foreach (var dynamicColumns in RowColumns.Where(MonitorDataList.Contains))
                {
                    if (dynamicColumns.Equals("Nucleic AcidFactor"))
                        sb.Append(Separator + "Factor");
                    else if (dynamicColumns.Equals("260/280"))
                        sb.Append(Separator + "A260/A280");
                    else if (dynamicColumns.Equals("MonitorWavelength"))
                    {
                        // With a null Wavelength list, the comparison with null is false and no
                        // wavelength headings are added. ProcessBlob likewise skips these cells
                        // when the list is null or empty.
                        for (var i = 0; i < dataInfo.Wavelength?.Count; i++)
                        {
                            sb.Append($"{Separator}{dataInfo.Wavelength[i]} nm");
                        }
                    }
                    else if (dynamicColumns.Equals("dye1"))
                        sb.Append(Separator + "Dye 1");
                    else if (dynamicColumns.Equals("Dye1Concentration"))
                        sb.Append(Separator + "Dye 1 (Conc)");
                    else if (dynamicColumns.Equals("Dye1Absorbance"))
                        sb.Append(Separator + "Dye 1 (Abs)");
                    else if (dynamicColumns.Equals("dye2"))
                        sb.Append(Separator + "Dye 2");
                    else if (dynamicColumns.Equals("Dye2Concentration"))
                        sb.Append(Separator + "Dye 2 (Conc)");
                    else if (dynamicColumns.Equals("Dye2Absorbance"))
                        sb.Append(Separator + "Dye 2 (Abs)");
                    else
                        sb.Append(Separator + dynamicColumns);
                }
            }

            var dataVector = GetDataVector(measurement);
            var axisData = ExtractAxisData(dataVector);
            // Spectrum x values follow as headings, one decimal each.
            for (int i = 0; i < axisData[0].Length; ++i)
            {
                sb.Append($"\t{axisData[0][i]:F1}");
            }

            header.Add(sb.ToString());
            return header;
        }

        /// <summary>
        /// Builds one row. It returns an empty string when the measurement has no microarray data
        /// info.
        /// </summary>
        public override string ProcessBlob(Measurement measurement)
        {
            var sb = new StringBuilder();
            var titleString = string.Empty;

            var dataVector = GetDataVector(measurement);
            double[][] axisData = ExtractAxisData(dataVector);
            if (dataVector != null)
            {
                titleString = dataVector.Title;
            }

            // A non-empty label takes the place of the spectrum title as the sample name.
            if (!string.IsNullOrEmpty(measurement.Label))
            {
                titleString = measurement.Label;
            }

            var dataInfo = measurement.GetMicroArrayDataInfo();
            if (dataInfo == null)
            {
                return sb.ToString();
            }
            // DateTime holds ticks; it is written with the current culture's short date and time
            // formats.
            sb.Append(new DateTime(measurement.DateTime).ToShortDateString() + " " + new DateTime(measurement.DateTime).ToShortTimeString());
            var username = measurement.UserName;
            sb.Append(Separator + titleString + Separator + username);

            //Pedestal path length string setting
            ExportHelper.SetPedestalPathLength(dataVector, dataInfo);

            // The average concentration fills the unit column, to three decimals.
            sb.Append($"{Separator}{dataInfo.AvgConc:F3}");

            if (MonitorDataList != null)
            {
                if (MonitorDataList.Contains("A260"))
                {
                    sb.Append($"{Separator}{dataInfo.AvgA260:F2}");
                }
                if (MonitorDataList.Contains("A280"))
                {
                    sb.Append($"{Separator}{dataInfo.AvgA280:F2}");
                }
                if (MonitorDataList.Contains("260/280"))
                {
                    sb.Append($"{Separator}{dataInfo.AvgA260280:F2}");
                }
                if (MonitorDataList.Contains("dye1"))
                    sb.Append(Separator + dataInfo.Dye1Name);
                // Dye concentration is written to two decimals, then a space and the dye units;
                // for example, 1.234 with units U gives "1.23 U".
                if (MonitorDataList.Contains("Dye1Concentration"))
                    sb.Append($"{Separator}{dataInfo.Dye1Conc:F2} {dataInfo.Dye1Units}");
                if (MonitorDataList.Contains("Dye1Absorbance"))
                {
                    sb.Append($"{Separator}{dataInfo.Dye1Abs:F2}");
                }
                if (MonitorDataList.Contains("dye2"))
                    sb.Append(Separator + dataInfo.Dye2Name);
                if (MonitorDataList.Contains("Dye2Concentration"))
                    sb.Append($"{Separator}{dataInfo.Dye2Conc:F2} {dataInfo.Dye2Units}");
                if (MonitorDataList.Contains("Dye2Absorbance"))
                {
                    sb.Append($"{Separator}{dataInfo.Dye2Abs:F2}");
                }
                if (MonitorDataList.Contains("Nucleic AcidFactor"))
                {
                    sb.Append($"{Separator}{dataInfo.Factor:F2}");
                }
                // For example, 0.0123 abs at 340 nm gives "0.01 abs @ 340.00nm".
                var sAnalytical = $"{dataInfo.AnalysisCorrectionWavelengthAbs:F2} abs @ {dataInfo.AnalysisCorrectionWavelength:F2}nm";
                var sLocation = dataInfo.UseCuvette ? "Cuvette" : "Pedestal";
                var sOligoSequence = dataInfo.OligoSequence;
                if (MonitorDataList.Contains("OligoSequence"))
                    sb.Append(Separator + sOligoSequence);
                if (MonitorDataList.Contains("AnalysisCorrection"))
                    sb.Append(Separator + sAnalytical);
                if (MonitorDataList.Contains("Location"))
                    sb.Append(Separator + sLocation);
                // This string is read after SetPedestalPathLength has been given this vector and
                // data info.
                if (MonitorDataList.Contains("PathLength"))
                    sb.Append(Separator + dataInfo.PedestalPathLengthString);

                // Each wavelength yields one cell. A zero wavelength leaves the cell empty; others
                // read the spectrum value at that wavelength, to three decimals.
                if (MonitorDataList.Contains("MonitorWavelength") && dataInfo.Wavelength != null && dataInfo.Wavelength.Count() > 0)
                {
                    foreach (var waveLength in dataInfo.Wavelength)
                    {
                        if (waveLength != 0)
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
