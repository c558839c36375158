/*
 * Exports performance verification results as one tab-separated block. PreProcessMeasurements must
 * run first: it trims the measurement list to its last entry and caches that measurement's spectra
 * info, workflow arguments and result list in fields, which GetHeader and ProcessBlob then read.
 * The header lists sample time, serial number, firmware version from the workflow arguments, a
 * fixed software version text, and the measurement count and pass/fail message of the last result.
 * The body is a table with one column per fixed path length and one row per result.
 */
using System.Collections.Generic;
using Pegasus.Backend.Core.DataObjects;
using System.Text;
using DataStorage.SharedObjects;
using DataVectorInterfaces;
using System.Linq;
using Pegasus.Backend.Engines.AnalysisEngine;
using DateTime = System.DateTime;

namespace Pegasus.Backend.Engines.DataEngine
{
    public class PerformanceVerificationBlobExportProcessor : BlobExportProcessorBase
    {
        private PvSpectraDataInfo _pvSpectraDataInfo;
        private List<PvResultsInfo> _pvResultsInfoList;
        private Dictionary<string, object> _workflowArgs;

        public override string Separator
        {
            get => "\t";
        }

        public PerformanceVerificationBlobExportProcessor()
        {
        }

        public override void PreProcessMeasurements(List<Measurement> measurements)
        {
            base.PreProcessMeasurements(measurements);
            // The list must hold at least one measurement, since Last throws on an empty sequence.
            var lastMeasurement = measurements.Last();

            // The caller's list is changed in place, so only the last measurement is exported
            // afterwards.
            measurements.Clear();
            measurements.Add(lastMeasurement);

            // 提取自动光程clock、基线修正clock、基线修正波长、是否池
            _pvSpectraDataInfo = lastMeasurement.GetPvSpectraDataInfo(out _workflowArgs);
            _pvResultsInfoList = lastMeasurement.GetPvResultList();
        }

        public override string ProcessBlob(Measurement measurement)
        {
            StringBuilder stringBuilder = new StringBuilder();

            // 插入空行隔开之前内容
            var endlineStr = "\r\n";
            stringBuilder.Append(endlineStr);
            
            // Five fixed path-length headings are formatted with ResourceCulture, e.g. 0.2 becomes
            // "0.2 mm", or "0,2 mm" in a culture that uses a comma as the decimal separator.
            string unit = " mm";
            double pathLen1 = 1;
            double pathLen2 = 0.2;
            double pathLen3 = 0.1;
            double pathLen4 = 0.05;
            double pathLen5 = 0.03;

            string path1 = pathLen1.ToString( ResourceCulture) + unit;
            string path2 = pathLen2.ToString( ResourceCulture) + unit;
            string path3 = pathLen3.ToString( ResourceCulture) + unit;
            string path4 = pathLen4.ToString( ResourceCulture) + unit;
            string path5 = pathLen5.ToString( ResourceCulture) + unit;

            // The leading blank cell sits above the result-name column; each heading is followed
            // by a separator, so the line ends with a tab.
            stringBuilder.Append(" " + Separator + path1 + Separator + path2 + Separator + path3 + Separator + path4 + Separator + path5 + Separator);
            stringBuilder.Append(endlineStr);
            
            // A null result list yields only the heading lines, and a null entry still writes an
            // empty line.
            foreach (var pvResult in _pvResultsInfoList ?? new List<PvResultsInfo>())
            {
                if (pvResult != null)
                {
                    stringBuilder.Append(pvResult.ResultName);
                    stringBuilder.Append(Separator);

                    // Values are written in list order under the path-length headings, each
                    // followed by a separator; the number of cells is whatever DataList holds.
                    foreach (var item in pvResult.DataList)
                    {
                        stringBuilder.Append(item.ToString( ResourceCulture));
                        stringBuilder.Append(Separator);
                    }
                }
                stringBuilder.Append("\r\n");
            }

            return stringBuilder.ToString();
        }

        public override List<string> GetHeader(Measurement measurement)
        {
            // With no cached results, no header lines are produced.
            if (_pvResultsInfoList == null || _pvResultsInfoList.Count == 0)
            {
                return new List<string>();
            }

            var pvResultInfo = _pvResultsInfoList.Last();
            string sampleTime = new DateTime(measurement.DateTime).ToShortDateString() + " " + new DateTime(measurement.DateTime).ToShortTimeString();

            //获得版本号
            var firmwareVersion = _workflowArgs["firmwareversion"];
            string softwareVersion = "2.3.0";

            List<string> csvHeaders = new List<string>() 
            {
                "Performance Verification" + Separator + "Pedestal",
                "Sample Time" + Separator + sampleTime,
                "Serial number" + Separator + measurement.BenchSerialNumber,
                $"Firmware Version{Separator}{firmwareVersion}",
                "Software Version" + Separator + softwareVersion,
                $"Number of measurements complete{Separator}{pvResultInfo.NumMeasurementsComplete}",
                "Status" + Separator +  pvResultInfo.PassFailMessage,
            };

            return csvHeaders;
        }


    }
}
