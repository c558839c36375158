/*
 * Exports custom-method measurements as tab-separated text. Both methods read the "WorkflowArgs"
 * blob entry, a serialized string dictionary whose "MethodParams" value is itself a serialized
 * object dictionary holding "CustomMethod_Params", which is deserialized as
 * CustomMethodParametersInfo. GetHeader takes only the method name from it. ProcessBlob takes the
 * standard-sample flag and the baseline settings from it, reads absorbance, concentration and unit
 * from the "AnalysisResult" entry, then writes a row of fixed columns followed by second-axis
 * values. The fixed header columns and the values ProcessBlob appends must stay in the same order.
 */
using DataStorage.Schema;
using DataStorage.SharedObjects;
using DataVectorInterfaces;
using NServiceKit.Text;
using Pegasus.Backend.Core.DataObjects;
using Pegasus.Common.Utilities;
using System;
using System.Collections.Generic;
using System.Globalization;
using UVCollectParameters;

namespace Pegasus.Backend.Engines.DataEngine.Exporter
{
    public class CustomMethodBlobExportScanTblProcessor : BlobExportProcessorBase
    {
        public override string Separator { get { return "\t"; } }

        public override List<string> GetHeader(Measurement measurement)
        {
            var valueDic = measurement.BlobDictionary;

            // The method name stays empty if any level of the nested arguments is missing.
            var methodName = "";
            if (valueDic.ContainsKey("WorkflowArgs"))
            {
                var args = (string)valueDic["WorkflowArgs"];
                // The arguments are nested serialized strings, so each level is deserialized in
                // turn with NServiceKit TypeSerializer.
                var para = TypeSerializer.DeserializeFromString<Dictionary<string, string>>(args);
                if (para != null && para.TryGetValue("MethodParams", out var methodParams))
                {
                    var methodParameter = TypeSerializer.DeserializeFromString<Dictionary<string, object>>(methodParams);
                    if (methodParameter.TryGetValue("CustomMethod_Params", out var customMethodparams))
                    {
                        // The parameters are stored as an object, so they are turned back into a
                        // string before being deserialized into the typed info.
                        var customMethodParametersInfo = TypeSerializer.DeserializeFromString<CustomMethodParametersInfo>(customMethodparams.ToString());
                        methodName = customMethodParametersInfo.MethodName;
                    }
                }
            }

            List<string> header = new List<string> { @"Application:" + Separator + NDO.Resources.NDOStrings.AppCustomMethod,
                "Method Name:" + Separator + methodName, "Serial number:" + Separator + measurement.BenchSerialNumber };
            // These eight fixed columns are the ones ProcessBlob fills in the same order before
            // the axis values.
            var headBuilder = new System.Text.StringBuilder(@"Date & Time" + Separator + "Sample ID" + Separator + "Username"
                + Separator + "Analytical wavelength abs" + Separator + "Calculated concentration" + Separator + "Calculated concentration units"
                + Separator + "Baseline correction nm" + Separator + "Baseline correction Abs");
            var dataVector = GetDataVector(measurement);
            var axisArray = ExtractAxisData(dataVector);
            // The first-axis values become the column titles with one decimal, as in the other
            // scan-table exporters.
            for (var i = 0; i < axisArray[0].Length; i++)
            {
                headBuilder.Append($"{Separator}{axisArray[0][i]:F1}");
            }
            header.Add(headBuilder.ToString());
            return header;
        }

        public override string ProcessBlob(Measurement measurement)
        {
            var valueDic = measurement.BlobDictionary;
            // These defaults are exported whenever the blob lacks the matching entries, so a row
            // always has all fixed columns.
            var absorbanceAt = 0.0;
            var concentration = 0.0;
            var concentrationUnit = "";
            var isStandardSample = false;
            // The comparison is exact and case-sensitive, so only the type "Sample" counts as a
            // sample measurement.
            var isSampleMeasurement = measurement.MeasurementType == "Sample";
            var baselineCorrection = false;
            var baselineWavelength = string.Empty;
            if (valueDic.ContainsKey("WorkflowArgs"))
            {
                var args = (string)valueDic["WorkflowArgs"];
                var para =
                    TypeSerializer.DeserializeFromString<Dictionary<string, string>>(args);
                if (para != null)
                {
                    para.TryGetValue("sampletype", out var sampletype);
                    para.TryGetValue("IsStandardSample", out var isStandardString);
                    // A missing or non-boolean "IsStandardSample" value leaves isStandard false,
                    // so the row is handled as a non-standard one.
                    bool.TryParse(isStandardString, out var isStandard);
                    isStandardSample = isStandard;
                    if (para.TryGetValue("MethodParams", out var methodParams))
                    {
                        var methodParameter =
                            TypeSerializer.DeserializeFromString<Dictionary<string, object>>(methodParams);
                        if (methodParameter.TryGetValue("CustomMethod_Params", out var customMethodparams))
                        {
                            var customMethodParametersInfo =
                                TypeSerializer.DeserializeFromString<CustomMethodParametersInfo>(customMethodparams.ToString());
                            baselineCorrection = customMethodParametersInfo.BaselineCorrection;
                            // The baseline wavelength text is filled only when correction is on,
                            // and it uses the invariant culture, so the decimal separator is
                            // always a point.
                            if (baselineCorrection)
                            {
                                baselineWavelength = customMethodParametersInfo.BaselineWavelength.ToString(CultureInfo.InvariantCulture);
                            }
                        }
                    }
                }
            }
            if (valueDic.ContainsKey("AnalysisResult"))
            {
                var analysisResultDict = valueDic["AnalysisResult"].ToString()
                    .DeserializeFromString<Dictionary<string, object>>();
                // The standard-sample flag is checked first, so a standard is read from the curve
                // data even if its measurement type is "Sample".
                if (isStandardSample)
                {
                    // The "absconcpairs" entry holds a serialized data vector, and only its last
                    // point is exported: with x data [0.1, 0.2, 0.4] and y data [1, 2, 4],
                    // absorbance is 0.4 and concentration 4.
                    var concCurveDataVector = analysisResultDict["absconcpairs"].ToString().DeserializeDVFromString();
                    if (concCurveDataVector != null)
                    {
                        concCurveDataVector.GetAxisByType(DimensionTypes.Y, out IVectorAxis yAxis);
                        concCurveDataVector.GetAxisByType(DimensionTypes.X, out IVectorAxis xAxis);
                        yAxis.GetData(out double[] yAxisData);
                        xAxis.GetData(out double[] xAxisData);
                        concentration = yAxisData[yAxisData.Length - 1];
                        absorbanceAt = xAxisData[xAxisData.Length - 1];
                        // "µ" is replaced by "u" so that, for example, "µg/mL" is written as
                        // "ug/mL".
                        concentrationUnit = yAxis.AxisUnitTextShort.Replace("µ", "u");
                        _ = xAxis.AxisUnitTextShort;
                    }
                }
                else if (isSampleMeasurement)
                {
                    if (analysisResultDict.TryGetValue("ConcentrationRaw", out var conc))
                    {
                        // A concentration that does not parse under the current culture becomes
                        // NaN, which is later written as "Out Of Range".
                        if (!Double.TryParse(conc.ToString(), out concentration))
                        {
                            concentration = Double.NaN;
                        }
                    }
                    if (analysisResultDict.TryGetValue("AnalysisWL", out var analysisWL))
                    {
                        // Unlike the concentration, this value uses Double.Parse, so non-numeric
                        // text throws and the exception leaves ProcessBlob.
                        absorbanceAt = Double.Parse(analysisWL.ToString());
                    }
                    if (analysisResultDict.TryGetValue("ConcentrationUnit", out var conUnit))
                    {
                        // The same "µ" to "u" replacement as for standards keeps the unit text
                        // consistent between both row kinds.
                        concentrationUnit = conUnit.ToString().Replace("µ", "u");
                    }
                }
            }
            var blobBuilder = new System.Text.StringBuilder();
            var userName = measurement.UserName;
            var dataVector = GetDataVector(measurement);

            // As in the other exporters, a non-empty label overrides the data vector title for the
            // sample ID.
            var sampleId = string.Empty;
            var baselineAbs = string.Empty;
            if (dataVector != null)
            {
                sampleId = dataVector.Title;
            }

            if (!string.IsNullOrEmpty(measurement.Label))
            {
                sampleId = measurement.Label;
            }
            var axisArray = ExtractAxisData(dataVector);
            // The baseline absorbance is filled only when correction is on and the vector carries
            // parameter objects; a missing collect status gives NaN, which is formatted as NaN
            // text rather than left blank.
            if (dataVector is IParamObjectList && baselineCorrection)
            {
                baselineAbs = GetBaselineCorrectionAbs(dataVector).ToString("F3");
            }
            blobBuilder.Append(new DateTime(measurement.DateTime).ToShortDateString() + " " +
                               new DateTime(measurement.DateTime).ToShortTimeString());

            var conString = "";
            // NaN is the marker set for an unparsable concentration above, so it is written as
            // text instead of a number.
            if (Double.IsNaN(concentration))
            {
                conString = "Out Of Range";
            }
            else
            {
                conString = concentration.ToString("F3");
            }
            // String.Format here uses the current culture, while the baseline wavelength was
            // formatted with the invariant culture.
            blobBuilder.Append(Separator + sampleId + Separator + userName + Separator
                + String.Format("{0:F3}", absorbanceAt) + Separator + conString + Separator + concentrationUnit
                + Separator + baselineWavelength + Separator + baselineAbs);
            measurement.GetCustomMethodDataInfo(out var customMethodDataInfo);
            // Second-axis values are written with three decimals, one under each first-axis column
            // of the header.
            for (var i = 0; i < axisArray[1].Length; i++)
            {
                blobBuilder.Append($@"{Separator}{axisArray[1][i]:F3}");
            }
            return blobBuilder.ToString();
        }

        /// <summary>
        /// Returns BaselineValue1 from the parameter object named
        /// "UVCollectParameters.UVCollectStatus", and NaN when the vector has no parameter list or
        /// that object is absent or of another type.
        /// </summary>
        public static double GetBaselineCorrectionAbs(IDataVector dvSample)
        {
            var paramObjectList = dvSample as IParamObjectList;
            var baselineValue = Double.NaN;
            if (paramObjectList == null)
            {
                return baselineValue;
            }
            if (paramObjectList.GetParamObjectByName("UVCollectParameters.UVCollectStatus") is UVCollectStatus uvCollectStatus)
            {
                return uvCollectStatus.BaselineValue1;
            }
            return baselineValue;
        }
    }
}
