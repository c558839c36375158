/*
 * Exports protein A205 measurements as a tab-separated scan table with fixed Date, Sample,
 * Username and concentration columns, then optional columns, then axis values, and no
 * deconvolution block. PreProcessMeasurements reads the optional column list from the last
 * measurement's workflow arguments. GetHeader and ProcessBlob then both walk that list in
 * RowColumns order, so header and row cells line up.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Pegasus.Backend.Core.DataObjects;
using DataVectorInterfaces;
using NDO.Resources;
using NServiceKit.Text;
using Pegasus.Common.Utilities;

namespace Pegasus.Backend.Engines.DataEngine.Exporter
{
    public class ProteinA205BlobExportScanTblProcessor : BlobExportProcessorBase
    {
        public override string Separator => "\t";

        protected string AppName { get; set; }

        /// <summary>
        /// Null when no DynamicColumns entry was found, in which case only the fixed columns and
        /// axis values are written.
        /// </summary>
        List<string> MonitorDataList { get; set; }

        // the optional columns in the order ProcessBlob writes them
        static readonly string[] RowColumns = { "A205", "A280", "ProteinType", "ExtCoeff", "Baseline", "Location", "PathLength" };

        /// <summary>
        /// Must run before GetHeader and ProcessBlob, since the list it stores decides which
        /// optional columns both of them write.
        /// </summary>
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
                // Two decoding steps: WorkflowArgs is a serialized string map, and its
                // DynamicColumns value is a serialized list.
                Dictionary<string, string> wfArgsDic = TypeSerializer.DeserializeFromString<Dictionary<string, string>>(param);
                if (wfArgsDic.ContainsKey("DynamicColumns"))
                {
                    var monitorVarString = wfArgsDic["DynamicColumns"];
                    MonitorDataList = TypeSerializer.DeserializeFromString<List<string>>(monitorVarString);
                }
            }
        }

        public override List<string> GetHeader(Measurement measurement)
        {
            var appType = measurement.AppType;
            // The application name is the AppType text before the first "^", e.g. "abc^def" gives
            // "abc"; a value with no "^" is used whole.
            if (!string.IsNullOrEmpty(appType) && appType.Contains("^"))
            {
                appType = measurement.AppType.Substring(0, measurement.AppType.IndexOf("^"));
            }
            List<string> result = new List<string>()
            {
                "Application:\t" + appType,
                "Serial number:\t" + measurement.BenchSerialNumber,
            };

            var data = measurement.GetProteinA205DataInfo();
            StringBuilder stringBuilder = new StringBuilder($"Date{Separator}Sample{Separator}Username{Separator}{data.ConcUnit}");
            if (MonitorDataList != null)
            {
                // RowColumns drives the order so it matches ProcessBlob, and each selected name is
                // printed unchanged as its header.
                foreach (string monitor in RowColumns.Where(MonitorDataList.Contains))
                {
                    if (monitor.Equals("MonitorWavelength"))
                        continue;
                    if (monitor.Equals("ProteinType"))
                    {
                        stringBuilder.Append($"{Separator}ProteinType");
                    } else
                    {
                        stringBuilder.Append($"{Separator}{monitor}");
                    }
                }
            }
            // Export axis desc
            IDataVector dataVector = GetDataVector(measurement);
            double[][] axis = ExtractAxisData(dataVector);
            for (int i = 0; i < axis[0].Length; i++)
            {
                stringBuilder.Append($"\t{axis[0][i]:F1}");
            }
            result.Add(stringBuilder.ToString());
            return result;
        }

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
            // Missing protein A205 info yields an empty row with no columns.
            var protInfo = measurement.GetProteinA205DataInfo();
            if (protInfo == null) return sb.ToString();

            // DateTime is read as ticks and shown in the current culture's short date and time,
            // followed by the label and the user.
            sb.Append(new System.DateTime(measurement.DateTime).ToShortDateString() + ' ' + new System.DateTime(measurement.DateTime).ToShortTimeString());
            string user = measurement.UserName;
            sb.Append($"{Separator}{sampleLabel}{Separator}{user}");

            //baseline correction - only for samples in multi-measurement file
            if (data is IParamObjectList)
            {
                // BaselineAbs is updated here before the Baseline text below is built from it.
                protInfo.BaselineAbs = ExportHelper.GetBaselineCorrectionAbs(data);
            }

            ExportHelper.SetPedestalPathLength(data, protInfo);

            // Concentration with three decimals, under the ConcUnit header.
            sb.Append($"{Separator}{protInfo.AvgConc:F3}");
            if (MonitorDataList != null)
            {
                if (MonitorDataList.Contains("A205"))
                {
                    sb.Append($"{Separator}{protInfo.AvgA205:F2}");
                }
                if (MonitorDataList.Contains("A280"))
                {
                    sb.Append($"{Separator}{protInfo.AvgA280:F2}");
                }
                if (MonitorDataList.Contains("ProteinType"))
                {
                    sb.Append($"{Separator}{protInfo.SampleType}");
                }
                if (MonitorDataList.Contains("ExtCoeff"))
                {
                    // For SampleType "31" or "Scopes" the ExtCoeff cell is still written but left
                    // empty, which keeps later cells aligned; other types print ExtCoeff as is.
                    if (protInfo.SampleType.Equals("31") ||
                        protInfo.SampleType.Equals("Scopes"))
                    {
                        sb.Append($"{Separator}{string.Empty}");
                    } else
                    {
                        sb.Append($"{Separator}{protInfo.ExtCoeff}");
                    }
                }
                // With correction on, BaselineAbs 0.0123 at 340 gives "0.01 abs @ 340.00nm"; with
                // it off the text is "None".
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
            }
            // Second-axis values with three decimals each, under the first-axis headers.
            for (int i = 0; i < axis[1].Length; i++)
            {
                sb.Append($"\t{axis[1][i]:F3}");
            }
            return sb.ToString();
        }
    }
}
