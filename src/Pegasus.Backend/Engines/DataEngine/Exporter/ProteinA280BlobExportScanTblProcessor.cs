/*
 * Exports protein A280 measurements as a tab-separated scan table: a preamble with application
 * name and serial number, a column header, then one row per measurement. PreProcessMeasurements
 * must run first; it stores the optional column list from the last measurement's workflow
 * arguments and the deconvolution result with the most impurities. GetHeader names the fixed,
 * optional and deconvolution columns from that state. ProcessBlob writes cells in the same order,
 * padding the three-cells-per-impurity block with empties up to the widest count. ExtCoeff, e1000
 * and mw cells are formatted by ExportHelper from the original sample type.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Pegasus.Backend.Core.DataObjects;
using DataStorage.SharedObjects;
using DataVectorInterfaces;
using NDO.Resources;
using NServiceKit.Text;
using Pegasus.Common.Utilities;

namespace Pegasus.Backend.Engines.DataEngine.Exporter
{
    public class ProteinA280BlobExportScanTblProcessor : BlobExportProcessorBase
    {
        public override string Separator => "\t";

        protected string AppName { get; set; }

        /// <summary>
        /// Null when the last measurement has no DynamicColumns entry; then only the fixed,
        /// deconvolution and axis columns are written.
        /// </summary>
        List<string> MonitorDataList { get; set; }

        // the optional columns in the order ProcessBlob writes them; it takes e1000 and mw in any case
        static readonly string[] RowColumns = { "A280", "260/280", "ProteinType", "Baseline", "Location", "PathLength", "ExtCoeff", "e1000", "mw" };

        /// <summary>
        /// The widest deconvolution result by impurity count; null if no measurement has
        /// deconvolution data, which removes the whole deconvolution block.
        /// </summary>
        DeconDataInfo MaxDeconDataInfo { get; set; }

        public override void PreProcessMeasurements(List<Measurement> measurements)
        {
            base.PreProcessMeasurements(measurements);

            //read user monitor data - one time - all measurements have same monitor data list
            //take from last measurement
            var lastMeasurement = measurements.Last();
            var dic = lastMeasurement.BlobDictionary;
            if (dic.ContainsKey("WorkflowArgs"))
            {
                var param = (string)dic["WorkflowArgs"];
                Dictionary<string, string> wfArgsDic = TypeSerializer.DeserializeFromString<Dictionary<string, string>>(param);
                if (wfArgsDic.ContainsKey("DynamicColumns"))
                {
                    var monitorVarString = wfArgsDic["DynamicColumns"];
                    MonitorDataList = TypeSerializer.DeserializeFromString<List<string>>(monitorVarString);
                }
            }
            // The candidate is replaced whenever it is null, even by null data, or when a later
            // result has strictly more impurities, so ties keep the earlier one.
            foreach (var measurement in measurements)
            {
                var protInfo = measurement.GetProteinA280DataInfo();
                if (MaxDeconDataInfo == null)
                {
                    MaxDeconDataInfo = protInfo.DeconvolutionData;
                }
                else
                {
                    if (protInfo.DeconvolutionData != null && protInfo.DeconvolutionData.Impurities != null)
                    {
                        if (protInfo.DeconvolutionData.Impurities.Count > MaxDeconDataInfo.Impurities.Count)
                        {
                            MaxDeconDataInfo = protInfo.DeconvolutionData;
                        }
                    }
                }
            }
        }

        public override List<string> GetHeader(Measurement measurement)
        {
            // The application name is AppType cut at the first "^", e.g. "abc^def" becomes "abc";
            // without a "^" it is used whole.
            var appType = measurement.AppType;
            if (!string.IsNullOrEmpty(appType) && appType.Contains("^"))
            {
                appType = measurement.AppType.Substring(0, measurement.AppType.IndexOf("^"));
            }
            List<string> result = new List<string>()
            {
                "Application:\t" + appType,
                "Serial number:\t" + measurement.BenchSerialNumber,
            };

            var data = measurement.GetProteinA280DataInfo();
            // Fixed columns; the concentration column is titled with this measurement's ConcUnit.
            StringBuilder stringBuilder = new StringBuilder($"Date{Separator}Sample{Separator}Username{Separator}{data.ConcUnit}");
            if (MonitorDataList != null)
            {
                // e1000 and mw match case-insensitively and all others exactly, the same way
                // ProcessBlob checks them. The header prints the RowColumns spelling, e.g. a list
                // entry "MW" yields the header "mw".
                foreach (string monitor in RowColumns.Where(c => MonitorDataList.Contains(c, c == "e1000" || c == "mw" ? System.StringComparer.OrdinalIgnoreCase : System.StringComparer.Ordinal)))
                {
                    if (monitor.Equals("Contaminants") || monitor.Equals("Corrected") || monitor.Equals("MonitorWavelength"))
                        continue;
                    // Only "260/280" is renamed, to "A260/A280".
                    if (monitor.Equals("260/280"))
                    {
                        stringBuilder.Append($"{Separator}A260/A280");
                    }
                    else
                    {
                        stringBuilder.Append($"{Separator}{monitor}");
                    }
                }
            }
            // Two corrected columns plus three per impurity of the widest result; e.g. a widest
            // count of 2 gives 2 + 6 = 8 columns.
            if (MaxDeconDataInfo != null)
            {
                stringBuilder.Append($"{Separator}Corrected (mg/mL)");
                stringBuilder.Append($"{Separator}Corrected %CV");
                if (MaxDeconDataInfo.Impurities.Any())
                {
                    for (var i = 0; i < MaxDeconDataInfo.Impurities.Count; i++)
                    {
                        stringBuilder.Append($"{Separator}Impurity {i + 1}");
                        stringBuilder.Append($"{Separator}Impurity {i + 1} A280");
                        stringBuilder.Append($"{Separator}Impurity {i + 1} %CV");
                    }
                }
            }
            // Export axis desc
            IDataVector dataVector = GetDataVector(measurement);
            double[][] axis = ExtractAxisData(dataVector);
            // One header column per first-axis value, with one decimal each.
            for (int i = 0; i < axis[0].Length; i++)
            {
                stringBuilder.Append($"\t{axis[0][i]:F1}");
            }
            result.Add(stringBuilder.ToString());
            return result;
        }

        /// <summary>
        /// Writes one row in header order, or an empty string with no columns when the measurement
        /// has no protein A280 info.
        /// </summary>
        public override string ProcessBlob(Measurement measurement)
        {
            StringBuilder sb = new StringBuilder();
            var sampleLabel = string.Empty;

            IDataVector data = GetDataVector(measurement);
            double[][] axis = ExtractAxisData(data);
            if (data != null)
            {
                sampleLabel = data.Title;
            }
            if (!string.IsNullOrEmpty(measurement.Label))
            {
                sampleLabel = measurement.Label;
            }
            var protInfo = measurement.GetProteinA280DataInfo();
            if (protInfo == null) return sb.ToString();

            // DateTime is read as ticks and shown as the current culture's short date and time;
            // the label prefers a non-empty measurement Label over the data Title.
            sb.Append(new System.DateTime(measurement.DateTime).ToShortDateString() + ' ' + new System.DateTime(measurement.DateTime).ToShortTimeString());
            string user = measurement.UserName;
            sb.Append($"{Separator}{sampleLabel}{Separator}{user}");

            //baseline correction - only for samples in multi-measurement file
            if (data is IParamObjectList)
            {
                // Must happen before the Baseline text is built below, since that text prints
                // BaselineAbs.
                protInfo.BaselineAbs = ExportHelper.GetBaselineCorrectionAbs(data);
            }

            ExportHelper.SetPedestalPathLength(data, protInfo);

            // Concentration with three decimals, under the ConcUnit header.
            sb.Append($"{Separator}{protInfo.AvgConc:F3}");
            if (MonitorDataList != null)
            {
                // These checks follow RowColumns order, so adding a column means inserting it at
                // the same place in both.
                if (MonitorDataList.Contains("A280"))
                {
                    sb.Append($"{Separator}{protInfo.AvgA280:F2}");
                }
                if (MonitorDataList.Contains("260/280"))
                {
                    sb.Append($"{Separator}{protInfo.AvgA260280:F2}");
                }
                if (MonitorDataList.Contains("ProteinType"))
                {
                    sb.Append($"{Separator}{protInfo.SampleType}");
                }
                string baseline = protInfo.BaselineCorrection ? $"{protInfo.BaselineAbs:F2} abs @ {protInfo.BaselineWavelength:F2}nm" : "None";
                if (MonitorDataList.Contains("Baseline"))
                {
                    sb.Append($"{Separator}{baseline}");
                }
                string pedestal = protInfo.UseCuvette ? "Cuvette" : "Pedestal";
                if (MonitorDataList.Contains("Location"))
                {
                    sb.Append($"{Separator}{pedestal}");
                }
                if (MonitorDataList.Contains("PathLength"))
                {
                    sb.Append($"{Separator}{protInfo.PedestalPathLengthString}");
                }
                // ExportHelper turns OriginalSampleType and the stored value into the cell text
                // instead of printing the value directly.
                if (MonitorDataList.Contains("ExtCoeff"))
                {
                    string extCoeff = ExportHelper.GetProteinExtCoeff(protInfo.OriginalSampleType, protInfo.ExtCoeff);
                    sb.Append($"{Separator}{extCoeff}");
                }
                // Uses the same case-insensitive comparer that GetHeader uses for this name, so
                // the header column and its cell appear together.
                if (MonitorDataList.Contains("e1000", System.StringComparer.OrdinalIgnoreCase))
                {
                    string extCoeff1000 = ExportHelper.GetProteinExtCoeff1000(protInfo.OriginalSampleType, protInfo.ExtCoeff1000);
                    sb.Append($"{Separator}{extCoeff1000}");
                }
                if (MonitorDataList.Contains("mw", System.StringComparer.OrdinalIgnoreCase))
                {
                    string molWeight = ExportHelper.GetProteinMolWeight(protInfo.OriginalSampleType, protInfo.MolWeight);
                    sb.Append($"{Separator}{molWeight}");
                }
            }
            if (protInfo.DeconvolutionData != null)
            {
                DeconDataInfo deconDataInfo = protInfo.DeconvolutionData;
                // Corrected concentration is printed with one decimal even when zero or negative,
                // e.g. 0 gives "0.0", while a non-positive confidence level prints "NA".
                sb.Append($"{Separator}{deconDataInfo.PureAvrConc:F1}");
                string purityLevel = deconDataInfo.PurityConfidenceLevel > 0 ? deconDataInfo.PurityConfidenceLevel.ToString("F1") : "NA";
                sb.Append($"{Separator}{purityLevel}");
                int impCount = 0;
                if (protInfo.DeconvolutionData.Impurities.Any())
                {
                    // Three cells per impurity, matching the header: name, concentration with two
                    // decimals, and confidence level in its default text form.
                    for (var i = 0; i < protInfo.DeconvolutionData.Impurities.Count; i++)
                    {
                        DeconImpurity deconImpurity = protInfo.DeconvolutionData.Impurities[i];

                        sb.Append($"{Separator}{deconImpurity.ImpurityComponentName}");
                        string impurityConcentration = deconImpurity.ImpurityConcentration.ToString("F2");
                        sb.Append($"{Separator}{impurityConcentration}");
                        sb.Append($"{Separator}{deconImpurity.ImpurityConfidenceLevel}");
                    }
                }
                impCount = 0;
                if (protInfo.DeconvolutionData.Impurities != null && protInfo.DeconvolutionData.Impurities.Count > 0)
                {
                    impCount = protInfo.DeconvolutionData.Impurities.Count;
                }
                // Fills three empty cells per missing impurity up to the widest count; e.g. a
                // widest count of 3 and an own count of 1 give 6 empty cells.
                if (impCount < MaxDeconDataInfo.Impurities.Count)
                {
                    for (var i = impCount; i < MaxDeconDataInfo.Impurities.Count; i++)
                    {
                        sb.Append($"{Separator}{string.Empty}");
                        sb.Append($"{Separator}{string.Empty}");
                        sb.Append($"{Separator}{string.Empty}");
                    }
                }
            }
            else if (MaxDeconDataInfo != null)
            {
                // A measurement with no deconvolution data, when another has some, gets 2 empty
                // cells plus 3 per impurity of the widest result, e.g. 11 for a widest count of 3.
                sb.Append($"{Separator}{string.Empty}");
                sb.Append($"{Separator}{string.Empty}");
                for (var i = 0; i < MaxDeconDataInfo.Impurities.Count; i++)
                {
                    sb.Append($"{Separator}{string.Empty}");
                    sb.Append($"{Separator}{string.Empty}");
                    sb.Append($"{Separator}{string.Empty}");
                }
            }
            // Second-axis values, with three decimals each, finish the row beneath the first-axis
            // headers.
            for (int i = 0; i < axis[1].Length; i++)
            {
                sb.Append($"\t{axis[1][i]:F3}");
            }
            return sb.ToString();
        }
    }
}
