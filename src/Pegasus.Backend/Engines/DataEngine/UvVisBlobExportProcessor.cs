/*
 * Exports UV-Vis measurements as tab-separated rows under one shared header.
 * PreProcessMeasurements reads the wavelength list ("uvvislist") from the last measurement's
 * serialized WorkflowArgs and writes it into every measurement's WorkflowArgs, so header columns
 * and row values use the same wavelengths. GetHeader lists the fixed columns and one column per
 * wavelength. ProcessBlob writes the date, sample ID, quoted user name, pathlength mode, baseline
 * correction, location, pathlength used and the absorbance at each wavelength read from the sample
 * data vector. The static helpers build the pathlength text from the cuvette or pedestal settings.
 */
using System.Collections.Generic;
using System.Globalization;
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
using NServiceKit.Text;
using DateTime = System.DateTime;

namespace Pegasus.Backend.Engines.DataEngine
{
    public class UvVisBlobExportProcessor : BlobExportProcessorBase
    {
        public override string Separator
        {
            get => "\t";
        }

        public override void PreProcessMeasurements(List<Measurement> measurements)
        {
            base.PreProcessMeasurements(measurements);

            // 提取最后一个测量的波长列表(注：UVCollectExperimentSetupViewModel)
            // 遍历所有测量，替换波长列表为最后一个的波长列表(使所有表头的波长相同)
            var waveLengthsList = GetLastWaveLengthList(measurements);
            // An empty or missing list leaves every measurement unchanged.
            if (waveLengthsList != null && waveLengthsList.Count > 0)
            {
                for (int i = 0; i < measurements.Count; i++)
                {
                    var oldMeasurementBlobDict = measurements[i].BlobDictionary;

                    // Measurements without a WorkflowArgs entry are skipped; for the rest the
                    // string dictionary is deserialized, its uvvislist replaced, and the result
                    // serialized back into the blob dictionary.
                    if (oldMeasurementBlobDict.ContainsKey(nameof(WorkflowArgs)))
                    {
                        var oldWorkflowArgs = TypeSerializer.DeserializeFromString<Dictionary<string, string>>((string)oldMeasurementBlobDict[nameof(WorkflowArgs)]);
                        oldWorkflowArgs["uvvislist"] = TypeSerializer.SerializeToString(waveLengthsList);

                        oldMeasurementBlobDict[nameof(WorkflowArgs)] = TypeSerializer.SerializeToString(oldWorkflowArgs);
                    }
                }
            }
        }

        /// <summary>
        /// 获取最后一个测量的波长列表
        /// </summary>
        /// <param name="measurements"></param>
        /// <returns></returns>
        private List<int> GetLastWaveLengthList(List<Measurement> measurements)
        {
            // Requires a non-empty list, as Last throws on an empty sequence; returns an empty
            // list when WorkflowArgs or uvvislist is absent.
            var lastMeasurement = measurements.Last();
            var lastMeasuerementBlobDict = lastMeasurement.BlobDictionary;

            var lastList = new List<int>();
            if (lastMeasuerementBlobDict.ContainsKey(nameof(WorkflowArgs)))
            {
                var lastWorkflowArgs = TypeSerializer.DeserializeFromString<Dictionary<string, string>>((string)lastMeasuerementBlobDict[nameof(WorkflowArgs)]);
                if (lastWorkflowArgs.ContainsKey("uvvislist"))
                {
                    lastList = TypeSerializer.DeserializeFromString<List<int>>(lastWorkflowArgs["uvvislist"]);
                }
                else
                {
                    lastList = new List<int>();
                }
            }

            return lastList;
        }

        public override string ProcessBlob(Measurement measurement)
        {
            StringBuilder stringBuilder = new StringBuilder();
            string Username = measurement.UserName;
            IDataVector dvSample = GetDataVector(measurement);

            string SampleID = string.Empty;
            if (dvSample!=null)
            {
                SampleID = dvSample.Title;
            }
            if (!string.IsNullOrEmpty(measurement.Label))
            {
                SampleID = measurement.Label;
            }

            ExtractAxisData(dvSample);

            // 提取日期时间、样品名称、用户名
            stringBuilder.Append(new DateTime(measurement.DateTime).ToShortDateString() + " " +
                                 new DateTime(measurement.DateTime).ToShortTimeString());

            // The user name is wrapped in double quotes, unlike the sample ID.
            stringBuilder.Append(Separator + SampleID + Separator + "\"" + Username + "\"");
            // 提取UV-VIS传递的应用数据（自动光程clock、基线修正clock、基线修正波长、是否池)
            UvVisDataInfo spectralData = measurement.GetUvVisDataInfo();
            // Without UV-Vis data info the row stops after the user name, leaving out the
            // remaining columns.
            if (spectralData == null)
            {
                return stringBuilder.ToString();
            }

            // NaN when the vector carries no UVCollectStatus; the value is printed only when
            // baseline correction is on.
            double baselineCorrectionAbs = GetBaselineCorrectionAbs(dvSample);
            
            string autoPathlength = spectralData.AutoPathlength ? "ON" : "OFF";
            // For example, a baseline of 0.0123 at 340 nm gives "0.01 abs @ 340.00nm".
            string baselineCorrect =
                spectralData.BaselineCorrection
                    ? $"{baselineCorrectionAbs:F2} abs @ {spectralData.BaselineWavelength:F2}nm"
                    : "None";
            string tempUVLocation = spectralData.UseCuvette ? "Cuvette" : "Pedestal";

            var tempUVpath = GetUvVisPedestalPathLength(dvSample, spectralData);

            stringBuilder.Append(Separator + autoPathlength + Separator + baselineCorrect + Separator + tempUVLocation +
                                 Separator + tempUVpath);

            // 提取波长值
            if (spectralData.UvViswavelength == null)
            {
                return stringBuilder.ToString();
            }
            // A wavelength of 0 writes an empty cell, so later columns stay aligned with the
            // header; any other wavelength takes the absorbance at that point from the sample
            // vector, with two decimals.
            foreach (int waveLength in spectralData.UvViswavelength) //波长个数
            {
                if (waveLength != 0)
                {
                    VectorTools.ExtractElement(dvSample, waveLength, out var absorbance);
                    stringBuilder.Append($"{Separator}{absorbance:F2}");
                }
                else
                {
                    stringBuilder.Append(Separator ?? "");
                }
            }
           
            return stringBuilder.ToString();
        }

        public static string GetUvVisPedestalPathLength(IDataVector dvSampleVector, UvVisDataInfo dataInfo)
        {
            string ret = string.Empty;
            if (dataInfo.UseCuvette)
            {
                // 池模式显示池长
                var cuvettePathLength = dvSampleVector.GetCuvettePathlength();
                // Cuvette path length is rounded to whole units in the current culture, e.g. 10
                // gives "10 mm".
                ret =  cuvettePathLength.ToString("F0", CultureInfo.CurrentCulture) + " mm";  
            }
            else
            {
                // 台基显示
                int d_optLength = (int)(dvSampleVector.GetPedestalPathlength() * 1000);
                dataInfo.PedestalPathLength = d_optLength;

                // Auto mode shows "Auto" with the stored value scaled back down; manual mode shows
                // the analytical wavelength and length when one is used, and otherwise the fixed
                // text "1 mm".
                if (dataInfo.AutoPathlength)
                {
                    ret = "Auto " + (dataInfo.PedestalPathLength * 0.001).ToString() + " mm";
                }
                else
                {
                    if (dataInfo.UseAnalyticalWavelength)
                    {
                        ret = "@" + dataInfo.AnalyticalWavelength.ToString("F0", CultureInfo.CurrentCulture) + " " + (dataInfo.PedestalPathLength * 0.001).ToString() + " mm";
                    }
                    else
                    {
                        ret = "1 mm";
                    }
                }
            }

            return ret;
        }
        
        public double GetBaselineCorrectionAbs(IDataVector dvSample)
        {
            // Data vectors that are not an IParamObjectList yield NaN.
            if (!(dvSample is IParamObjectList paramList))
            {
                return double.NaN;
            }
            
            // The result is BaselineValue1 of the UVCollectStatus parameter object; if that object
            // is missing the result is also NaN.
            var status = paramList.GetParamObjectByName("UVCollectParameters.UVCollectStatus") as UVCollectParameters.UVCollectStatus;
            double ret = double.NaN;
            if (status != null)
            {
                ret = status.BaselineValue1;
            }

            return ret;
        }

        public override List<string> GetHeader(Measurement measurement)
        {
            List<string> csvHeaders = new List<string>()
            {
                "Application:" + Separator + NDOStrings.AppUVVis,
                "Serial number:" + Separator + measurement.BenchSerialNumber
            };
            var stringBuilder = new StringBuilder($"Date & Time" + Separator + "Sample ID" + Separator + "Username" + Separator);
            stringBuilder.Append("Automated Pathlength" + Separator +"Baseline Correction (nm)" + Separator + "Location" + Separator);
            stringBuilder.Append("Pathlength used");

            var uvvisDataInfo = measurement.GetUvVisDataInfo();
            // The ?.Count comparison is false when the list is null, so no wavelength columns are
            // added.
            for(int i = 0; i < uvvisDataInfo.UvViswavelength?.Count; i++)
            {
                stringBuilder.Append($"{Separator}{uvvisDataInfo.UvViswavelength[i]} nm");
            }
            
            csvHeaders.Add(stringBuilder.ToString());

            return csvHeaders;
        }

        /// <summary>
        /// 输出路径信息
        /// </summary>
        public static string SetPathlengthString( UvVisDataInfo spectralData)
        {
            // Follows the same text rules as the pedestal branch of GetUvVisPedestalPathLength,
            // but uses the PedestalPathLength already stored in the info instead of reading a data
            // vector.
            string ret = "";
            if (spectralData.AutoPathlength)
            {
                ret =  "Auto " + (spectralData.PedestalPathLength * 0.001).ToString() + " mm";
            }
            else
            {
                if (spectralData.UseAnalyticalWavelength)
                {
                    ret =  "@" + spectralData.AnalyticalWavelength.ToString("F0", CultureInfo.CurrentCulture) + " " + (spectralData.PedestalPathLength * 0.001).ToString() + " mm";
                }
                else
                {
                    ret =  "1 mm";
                }
            }

            return ret;
        }
    }
}
