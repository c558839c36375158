/*
 * Builds one tab-separated export row per measurement of a chemometric (component quantification)
 * method, plus the header lines that go before the rows. GetHeader writes the application, method
 * name and serial number lines, then a column line with one column per quantified component.
 * ProcessBlob fills the matching row with date and time, sample ID, user, location and each
 * component's result, formatted to that component's configured decimal places. Both read the same
 * method info from the measurement, so component columns line up with their values by index.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Resources;
using System.Text;
using DataStorage.SharedObjects;
using DataVectorInterfaces;
using DataVectorOperations;
using NDO.Resources;
using Pegasus.Backend.Core.DataObjects;
using Pegasus.Backend.Engines.AnalysisEngine;
using Pegasus.Common.Utilities;
using DateTime = System.DateTime;

namespace Pegasus.Backend.Engines.DataEngine
{
    public class ChemometricMethodBlobExportProcessor :BlobExportProcessorBase
    {
        public override string Separator
        {
            get => "\t";
        }

        public override string ProcessBlob(Measurement measurement)
        {
            StringBuilder stringBuilder = new StringBuilder();
            ChemometricMethodDataInfo resultInfo = measurement.GetChemometricMethodDataInfo(); // 获取组分分析的结果和数据信息
            string Username = measurement.UserName;
            string Location = resultInfo.UseCuvette ? "Cuvette" : "Pedestal";

            var dvSample = GetDataVector(measurement);

            // Sample ID starts as the data vector title and is replaced by the measurement label
            // whenever the label is non-empty; with neither it stays empty.
            string SampleID = string.Empty;
            if (dvSample!=null)
            {
                SampleID = dvSample.Title;
            }

            if (!string.IsNullOrEmpty(measurement.Label)) //SampleID 不为空则覆盖原始值
            {
                SampleID = measurement.Label;
            }
            ExtractAxisData(dvSample);

            // 提取日期时间、样品名称、用户名、组分结果

            stringBuilder.Append(new DateTime(measurement.DateTime).ToShortDateString() + " " + new DateTime(measurement.DateTime).ToShortTimeString());
            stringBuilder.Append(Separator + SampleID + Separator + Username + Separator + Location);

            // Runs only up to the shorter of the results list and the component list, so if the
            // counts differ the trailing values are dropped rather than indexed past the end.
            for (int i = 0; i < resultInfo.QuantComponentResultsList.Count && i < resultInfo.MethodParametersInfo.QuantComponentList.Count; i++)
            {
                // The format string is "F" plus the decimal count, e.g. DecimalPoints 2 turns
                // 3.14159 into "3.14" under ResourceCulture.
                var decimalformat = "F" + resultInfo.MethodParametersInfo.QuantComponentList[i].DecimalPoints;
                stringBuilder.Append(Separator + resultInfo.QuantComponentResultsList[i].Result.ToString(decimalformat, ResourceCulture));
            }

            return stringBuilder.ToString();
        }

        public override List<string> GetHeader(Measurement measurement)
        {
            ChemometricMethodDataInfo resultInfo = measurement.GetChemometricMethodDataInfo(); // 获取组分分析的结果和数据信息
            List<string> csvHeaders = new List<string>()
            {
                "Application:" + Separator + NDOStrings.AppChemometricMethod
            };
            csvHeaders.Add("Method Name:" + Separator + resultInfo?.MethodParametersInfo?.MethodName);
            csvHeaders.Add("Serial number:" + Separator + measurement.BenchSerialNumber);
            var stringBuilder = new StringBuilder($"Date & Time" + Separator + "Sample ID" + Separator + "Username" + Separator + "Location");
            // Component columns are appended only when the list exists and is non-empty; otherwise
            // the column line ends at Location.
            if (resultInfo?.MethodParametersInfo?.QuantComponentList != null && resultInfo.MethodParametersInfo.QuantComponentList.Count() != 0)
            {
                foreach (ComponentInfo info in resultInfo.MethodParametersInfo.QuantComponentList)
                {
                    stringBuilder.Append(Separator + info.ComponentName);//组分名
                }
            }
            csvHeaders.Add(stringBuilder.ToString());
            return csvHeaders;
        }
    }
}
