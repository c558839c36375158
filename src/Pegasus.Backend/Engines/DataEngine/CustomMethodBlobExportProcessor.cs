/*
 * Produces the tab-separated header and per-measurement row for a custom method export. GetHeader
 * returns no lines when the method parameters are missing. Otherwise it adds a result column when
 * a result name exists, an analysis column (the equation, or absorbance at a wavelength of at
 * least 190 nm) and one column per formula. ProcessBlob writes values under the same conditions:
 * the result, the analysis wavelength and each formula value, taken from the analysis spectrum
 * dictionary returned by GetCustomMethodDataInfo. Standards read their last
 * absorbance/concentration pair, while samples read a concentration through a chain of fallback
 * keys.
 */
using System;
using System.Collections.Generic;
using System.Resources;
using System.Text;
using DataStorage.SharedObjects;
using DataVectorInterfaces;
using DataVectorOperations;
using NDO.Resources;
using Pegasus.Backend.Core.DataObjects;
using Pegasus.Backend.Engines.AnalysisEngine;
using DateTime = System.DateTime;
using Pegasus.Common.Utilities;

namespace Pegasus.Backend.Engines.DataEngine
{
    public class CustomMethodBlobExportProcessor : BlobExportProcessorBase
    {
        public override string Separator
        {
            get => "\t";
        }

        public override List<string> GetHeader(Measurement measurement)
        {
            CustomMethodDataInfo resultInfo  = measurement.GetCustomMethodDataInfo(out var analysisSpectrum);
            if (resultInfo?.MethodParametersInfo == null)
            {
                return new List<string>();
            }
            List<string> csvHeaders = new List<string>()
            {
                "Application:" + Separator + NDOStrings.AppCustomMethod
            };
            csvHeaders.Add("Method Name:" + Separator + resultInfo?.MethodParametersInfo?.MethodName);
            csvHeaders.Add("Serial number:" + Separator + measurement.BenchSerialNumber);
            var stringBuilder = new StringBuilder($"Date & Time" + Separator + "Sample ID" + Separator + "Username" + Separator + "Location");
            if (!string.IsNullOrEmpty(resultInfo.MethodParametersInfo.ResultName))
            {
                // Units are turned into their enum string and "µ" is replaced by "u", so a unit
                // text "µg/mL" would appear as "ug/mL".
                var units = resultInfo.MethodParametersInfo.ResultUnits.GetCustomMethodUnitsEnumString().Replace("µ", "u");
                stringBuilder.Append(Separator + resultInfo.MethodParametersInfo.ResultName + " (" + units + ")");
            }

            if (resultInfo.MethodParametersInfo.AnalysisEquation == null)
            {
                // Without an equation, the absorbance column appears only for a wavelength of 190
                // or more; below that no analysis column is written, matching the condition
                // ProcessBlob uses for its wavelength cell.
                if (resultInfo.MethodParametersInfo.AnalysisWavelength >= 190)
                {
                    stringBuilder.Append(Separator + NDOStrings.ResourceManager.GetString("csvAnalysisAbs", ResourceCulture) + " " +
                                         resultInfo.MethodParametersInfo.AnalysisWavelength.ToString("F0") + " nm");
                }
            }
            else
            {
                stringBuilder.Append(Separator + resultInfo.MethodParametersInfo.AnalysisEquation.EquationName + " (" + resultInfo.MethodParametersInfo.AnalysisEquation.Units + ") ");
            }

            if (resultInfo.MethodParametersInfo.FormulaList != null)
            {
                foreach (EquationInfo info in resultInfo.MethodParametersInfo.FormulaList)
                {
                    string unitStr = "";
                    // Null formula units give an empty pair of parentheses in the column name.
                    if (info.Units != null)
                    {
                        unitStr = info.Units.Replace("µ", "u");
                    }
                    stringBuilder.Append(Separator + info.EquationName + " (" + unitStr + ") ");
                }
            }

            csvHeaders.Add(stringBuilder.ToString());

            return csvHeaders;
        }

        public override string ProcessBlob(Measurement measurement)
        {
            StringBuilder stringBuilder = new StringBuilder();
            CustomMethodDataInfo resultInfo = measurement.GetCustomMethodDataInfo(out var analysisSpectrum); // 获取自定义方法的结果和数据信息
            string Username  = measurement.UserName;
            string Location = resultInfo.UseCuvette ? "Cuvette" : "Pedestal";
            var dvSample = GetDataVector(measurement);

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
            //提取日期时间、样品名称、用户名、组分结果

            stringBuilder.Append(new DateTime(measurement.DateTime).ToShortDateString() + " " + new DateTime(measurement.DateTime).ToShortTimeString());
            stringBuilder.Append(Separator + SampleID + Separator + Username + Separator + Location);
            // The text "Out Of Range" stays as the result whenever no branch below finds a
            // parseable value, and the wavelength stays 0, printing as 0.000.
            string analysisResult = "Out Of Range";
            double analysisWavelength = 0;
            // A missing analysis spectrum ends the row early with an error text, so the result,
            // wavelength and formula cells are absent for this row.
            if (analysisSpectrum == null)
            {
                stringBuilder.Append(Separator + "Error: analysis result data is empty.");
                return stringBuilder.ToString();
            }
            // For a standard, the "absconcpairs" entry is deserialized into a data vector; its
            // last x value becomes the wavelength and its last y value, rounded to three places
            // away from zero, the result, e.g. a final y of 0.12345 gives "0.123".
            if (resultInfo.IsStandard)
                {
                    IDataVector AbsConcPairs = analysisSpectrum["absconcpairs"].ToString().DeserializeDVFromString();
                    if (AbsConcPairs != null)
                    {
                        AbsConcPairs.GetAxisByType(DimensionTypes.xAxis, out IVectorAxis xpoints);
                        AbsConcPairs.GetAxisByType(DimensionTypes.yAxis, out IVectorAxis yPoints);
                        xpoints.GetData(out double[] xs);
                        yPoints.GetData(out double[] ys);

                        analysisResult = Math.Round(ys[ys.Length-1], 3, MidpointRounding.AwayFromZero).ToString();
                        analysisWavelength = xs[xs.Length - 1];
                    }
                }
            else if (resultInfo.IsSample)
            {
                // Keys are tried in order: "ConcentrationRaw", a second literal key, the localized
                // concentration string plus "Raw", then the "quant" blob. The first key found is
                // used even if its value fails to parse, in which case the result stays "Out Of
                // Range".
                if (analysisSpectrum.TryGetValue("ConcentrationRaw", out var raw))
                {
                    if (double.TryParse(raw.ToString(), out var result))
                    {
                        analysisResult = Math.Round(result, 3, MidpointRounding.AwayFromZero).ToString();
                    }
                }
                else if (analysisSpectrum.TryGetValue("浓度Raw", out var raw1))
                {
                    if (double.TryParse(raw1.ToString(), out var result))
                    {
                        analysisResult = Math.Round(result, 3, MidpointRounding.AwayFromZero).ToString();
                    }
                }
                else if (analysisSpectrum.TryGetValue(Pegasus.Client.Core.Resources.Localization.Strings.strConcentration + "Raw", out var raw2))
                {
                    if (double.TryParse(raw2.ToString(), out var result))
                    {
                        analysisResult = Math.Round(result, 3, MidpointRounding.AwayFromZero).ToString();
                    }
                }
                else if (measurement.BlobDictionary.ContainsKey("quant"))
                {
                    // 2.x数据兼容
                    var str_quant = measurement.BlobDictionary["quant"] as string;
                    // The quant string is deserialized into spectrum results and walked two levels
                    // deep; ConcentrationRaw elements set the result text without rounding, and
                    // AnalysisWL elements set the wavelength. The walk runs only when "PARAM"
                    // occurs after the first character of the string.
                    if (!string.IsNullOrEmpty(str_quant))
                    {
                        // 先反序列化组分数据
                        ParamProperties.SpectrumResults componentData = str_quant.DeSerializeSpectrumResults();
                        if(str_quant.IndexOf("PARAM") > 0 && componentData != null)
                        {
                            foreach (RobsonDefines.IReportable comp in componentData.SubComponents)
                            {
                                foreach (RobsonDefines.IReportable element in comp.SubComponents)
                                {
                                    var child = (ParamProperties.QuantResultElement)element;
                                    if (child.ResultType=="ConcentrationRaw")
                                    {
                                        analysisResult = child.Value.ToString();
                                    }
                                    if (child.ResultType == "AnalysisWL")
                                    {
                                        double.TryParse(child.Value.ToString(), out analysisWavelength);
                                    }
                                }
                            }
                        }
                    }
                }
                
                // In the sample branch, an AnalysisWL entry in the spectrum dictionary overrides
                // any wavelength taken from the quant blob.
                if (analysisSpectrum.TryGetValue("AnalysisWL", out var analysisWlObj))
                {
                    double.TryParse(analysisWlObj.ToString(), out analysisWavelength);
                }
            }

            // Cells are emitted under the same conditions GetHeader uses for its columns, so each
            // value sits under its heading.
            if (!string.IsNullOrEmpty(resultInfo.MethodParametersInfo.ResultName))
            {
                stringBuilder.Append($"{Separator}{analysisResult}");
            }
            // The wavelength cell uses three decimals, e.g. 260 becomes "260.000".
            if (resultInfo.MethodParametersInfo.AnalysisEquation != null || resultInfo.MethodParametersInfo.AnalysisWavelength >= 190)
            {
                stringBuilder.Append($"{Separator}{analysisWavelength:F3}");
            }
            
            //formular
            if (resultInfo.MethodParametersInfo.FormulaList != null)
            {
                foreach (EquationInfo info in resultInfo.MethodParametersInfo.FormulaList)
                {
                    // The separator is appended before the lookup, so a missing or unparseable
                    // formula value still leaves an empty cell and later columns keep their
                    // position.
                    stringBuilder.Append(Separator);
                    if (analysisSpectrum.TryGetValue(info.EquationName, out var formula))
                    {
                        if (double.TryParse(formula?.ToString(), out var result))
                        {
                            stringBuilder.Append($"{result:F3}");
                        }
                    }
                }
            }

            return stringBuilder.ToString();
        }

        
      
    }
}
