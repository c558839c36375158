using System;
using System.Collections.Generic;
using System.Collections;
using System.Linq;
using System.Text;
using System.Globalization;
using NServiceKit.Text;
using System.Xml;
using Pegasus.Backend.Engines.AnalysisEngine;
using Pegasus.Common.Contracts.AnalysisEngine;
using Pegasus.Common.Utilities;
using UVCollectParameters;
using DataStorage.SharedObjects;
using RobsonDefines;
using ParamObj;
using DataVectorInterfaces;
using ParamProperties;
using Pegasus.Backend.Core.DataObjects;

namespace Pegasus.Backend.Engines.DataEngine
{
    /// <summary>
    /// Static holder for the extension methods. It declares no fields, so nothing carries over from
    /// one call to the next; each method builds a fresh result object from the measurement or
    /// dictionary it is given.
    /// </summary>
    public static class ExtensionMethods
    {
        /// <summary>
        /// Collects generic UV-Vis settings from the nested workflow arguments. If "WorkflowArgs"
        /// is absent, the default-constructed info is returned unchanged, and UvViswavelength is
        /// not assigned in that case.
        /// </summary>
        public static UvVisDataInfo GetUvVisDataInfo(this Pegasus.Backend.Core.DataObjects.Measurement measurement)
        {
            UvVisDataInfo uvDataInfo = new UvVisDataInfo();

            Dictionary<string, object> dic = measurement.BlobDictionary;

            // These locals are the fallbacks for the TryParse calls below. A missing or unparsable
            // flag therefore reads as false, and a missing or unparsable wavelength reads as 0.
            bool autopathlength = false;
            double analyticalWavelength = 0.0;
            List<int> uvviswavelength = new List<int>();

            if (dic.ContainsKey("WorkflowArgs"))
            {
                // Settings are nested two levels deep: "WorkflowArgs" is a serialized
                // string-to-string map, and its "measurementsettings" entry is itself another
                // serialized map that is parsed on the next step.
                Dictionary<string, string> dicWfa = TypeSerializer.DeserializeFromString<Dictionary<string, string>>((string)dic["WorkflowArgs"]);

                if (dicWfa != null)
                {
                    if (dicWfa.ContainsKey("measurementsettings"))
                    {
                        Dictionary<string, string> dicMeasSettings = TypeSerializer.DeserializeFromString<Dictionary<string, string>>(dicWfa["measurementsettings"]);

                        if (measurement != null)
                        {
                            if (dicMeasSettings.ContainsKey("autopathlength"))
                            {
                                // bool.TryParse accepts "true" or "false" in any letter case. Any
                                // other text leaves autopathlength false, and that false is still
                                // copied onto the info object.
                                bool.TryParse(dicMeasSettings["autopathlength"], out autopathlength);
                                uvDataInfo.AutoPathlength = autopathlength;
                            }

                            // UseAnalyticalWavelength is switched on whenever the key exists, even
                            // if the value does not parse. In that case AnalyticalWavelength is
                            // set to the 0 that TryParse writes.
                            if (dicMeasSettings.ContainsKey("DiffThresholdLocation"))
                            {
                                double.TryParse(dicMeasSettings["DiffThresholdLocation"], out analyticalWavelength);
                                uvDataInfo.UseAnalyticalWavelength = true;
                                uvDataInfo.AnalyticalWavelength = analyticalWavelength;
                            }

                            double baseline = 0.0;

                            // Both conditions must hold before anything is set. A value of "340"
                            // turns BaselineCorrection on with BaselineWavelength 340, while "abc"
                            // leaves both properties at their defaults.
                            if ((dicMeasSettings.ContainsKey("BaselinePt1")) && (double.TryParse(dicMeasSettings["BaselinePt1"], out baseline)))
                            {
                                uvDataInfo.BaselineCorrection = true;
                                uvDataInfo.BaselineWavelength = baseline;
                            }

                            // Here the key is "Beampath" with a capital B, and the compare is
                            // exact and case-sensitive. Any value other than "Pedestal", including
                            // "pedestal", selects the cuvette path. The other methods in this
                            // class lower-case both the key and the value.
                            if (dicMeasSettings.ContainsKey("Beampath"))
                            {
                                string beamPathString = dicMeasSettings["Beampath"];

                                if (beamPathString != "Pedestal")
                                {
                                    uvDataInfo.UseCuvette = true;
                                }
                                else
                                {
                                    uvDataInfo.UseCuvette = false;
                                }
                            }
                        }
                    }

                    // This must run after the beam path is read, because UseCuvette decides how
                    // the value is parsed. For "1.5", a cuvette measurement gets 1.5; on the
                    // pedestal path int.TryParse fails and PedestalPathLength becomes 0. For "10",
                    // both paths give 10.
                    if (dic.ContainsKey("LongestPedestalPathlength"))
                    {
                        if (uvDataInfo.UseCuvette)
                        {
                            double pathlength;
                            double.TryParse(dic["LongestPedestalPathlength"].ToString(), out pathlength);
                            uvDataInfo.CuvettePathlength = pathlength;
                        }
                        else
                        {
                            int pathlength;
                            int.TryParse(dic["LongestPedestalPathlength"].ToString(), out pathlength);
                            uvDataInfo.PedestalPathLength = pathlength;
                        }
                    }

                    // When the list key is missing, the property still receives a new empty list,
                    // so callers that reach this point get a non-null wavelength list.
                    if (dicWfa.ContainsKey("uvvislist"))
                    {
                        uvviswavelength = TypeSerializer.DeserializeFromString<List<int>>(dicWfa["uvvislist"]);
                        uvDataInfo.UvViswavelength = uvviswavelength;
                    }
                    else
                    {
                        uvDataInfo.UvViswavelength = new List<int>();   
                    }

                    if (dicWfa.ContainsKey("applicationtype"))
                    {
                        uvDataInfo.ApplicationType = dicWfa["applicationtype"];
                    }
                }//if (dicWfa != null)
            }
            return uvDataInfo;
        }

        /// <summary>
        /// Builds chemometric results by pairing the method's configured component list with the
        /// values found in the "quant" result tree. Work is done only for measurements that have a
        /// blank and a stored data vector.
        /// </summary>
        public static ChemometricMethodDataInfo GetChemometricMethodDataInfo(this Pegasus.Backend.Core.DataObjects.Measurement measurement)
        {
            ChemometricMethodDataInfo chemometricMethodDataInfo = new ChemometricMethodDataInfo();

            // CompareTo returns 0 only when BlankId equals Guid.Empty, so the body runs only when
            // a blank id has been recorded. Otherwise an empty info object is returned.
            if (!measurement.BlankId.CompareTo(Guid.Empty).Equals(0))
            {
                Dictionary<string, object> dic = measurement.BlobDictionary;

                if (dic.ContainsKey("IDataVector"))
                {
                    var dv = SerializationExtension.DeserializeDVFromString((string)dic["IDataVector"]);

                    ChemometricMethodParametersInfo methodParametersInfo = null;
                    // The method parameters are nested three levels deep: WorkflowArgs, then its
                    // "MethodParams" map, then the "ChemometricMethod_Params" string, which is
                    // finally deserialized into the typed parameters object.
                    if (dic.ContainsKey("WorkflowArgs"))
                    {
                        Dictionary<string, string> dicWfa = TypeSerializer.DeserializeFromString<Dictionary<string, string>>((string)dic["WorkflowArgs"]);
                        if (dicWfa != null)
                        {
                            if (dicWfa.ContainsKey("sampletype"))
                            {
                                string sampleType = dicWfa["sampletype"];
                            }
                            if (dicWfa.ContainsKey("MethodParams"))
                            {
                                Dictionary<string, object> dicMethodParams = TypeSerializer.DeserializeFromString<Dictionary<string, object>>(dicWfa["MethodParams"]);
                                if (dicMethodParams.ContainsKey("ChemometricMethod_Params"))
                                {
                                    // The `as string` cast yields null for non-string values, and
                                    // GetMethodParametersInfo turns null or empty text into
                                    // default(T). For this reference type that default is null.
                                    methodParametersInfo = GetMethodParametersInfo<ChemometricMethodParametersInfo>(dicMethodParams["ChemometricMethod_Params"] as string);
                                }
                            }
                        }
                    }
                    // This must be assigned before PopulateChemometricMethodDataInfo runs, because
                    // that method reads QuantComponentList from the object and does nothing when
                    // it is null.
                    chemometricMethodDataInfo.MethodParametersInfo = methodParametersInfo;

                    // Unlike the other readers in this class, this path has no serializer
                    // fallback. The quant text goes straight to the XML loader in
                    // DeSerializeSpectrumResults, so it must hold a PARAM element.
                    if (dic.ContainsKey("quant") && !string.IsNullOrEmpty(dic["quant"] as string))
                    {
                        IReportable quantResults = DeSerializeSpectrumResults((string)dic["quant"]);
                        chemometricMethodDataInfo = PopulateChemometricMethodDataInfo(chemometricMethodDataInfo, quantResults);
                    }
                }
            }

            return chemometricMethodDataInfo;
        }

        /// <summary>
        /// Generic deserializer wrapper. Null or empty input returns default(T), meaning null for
        /// classes and zero or false for value types, without calling the serializer.
        /// </summary>
        public static T GetMethodParametersInfo<T>(string dicString)
        {
            if (string.IsNullOrEmpty(dicString))
            {
                return default(T);
            }
            return TypeSerializer.DeserializeFromString<T>(dicString);
        }

        /// <summary>
        /// Builds the custom-method export info and returns the raw "AnalysisResult" map through
        /// quants. Like the chemometric reader, it needs a recorded blank id and a stored data
        /// vector.
        /// </summary>
        public static CustomMethodDataInfo GetCustomMethodDataInfo(this Pegasus.Backend.Core.DataObjects.Measurement measurement, out Dictionary<string, object> quants)
        {
            // An out parameter must be assigned on every path, so quants starts as null. It stays
            // null unless the gated block below finds an "AnalysisResult" entry.
            quants = null;
            Dictionary<string, object> dic = measurement.BlobDictionary;
            CustomMethodDataInfo customMethodDataInfo = new CustomMethodDataInfo();
            if (!measurement.BlankId.CompareTo(Guid.Empty).Equals(0))
            {
                if (dic.ContainsKey("IDataVector"))
                {
                    IDataVector dv = SerializationExtension.DeserializeDVFromString((string)dic["IDataVector"]);

                    bool baselineCorrection = false;
                    // NaN is the value used when "baselinept1" is absent. If the key is present
                    // but does not parse, double.TryParse writes 0 instead, so NaN and 0 mean
                    // different things here.
                    double baselineWavelength = Double.NaN;
                    string sampleName;

                    if (dic.ContainsKey("WorkflowArgs"))
                    {
                        Dictionary<string, string> dicWfa = TypeSerializer.DeserializeFromString<Dictionary<string, string>>((string)dic["WorkflowArgs"]);
                        if (dicWfa != null)
                        {
                            if (dicWfa.ContainsKey("usebaselinecorrection"))
                            {
                                bool.TryParse(dicWfa["usebaselinecorrection"], out baselineCorrection);
                            }
                            if (dicWfa.ContainsKey("baselinept1"))
                            {
                                Double.TryParse(dicWfa["baselinept1"], out baselineWavelength);
                            }
                            if (dicWfa.ContainsKey("applicationtype"))
                            {
                                customMethodDataInfo.ApplicationType = dicWfa["applicationtype"];
                            }
                            if (dicWfa.ContainsKey("MethodParams"))
                            {
                                // This is the serializer's string extension form and behaves the
                                // same as TypeSerializer.DeserializeFromString. The inner
                                // "CustomMethod_Params" value is itself serialized text and is
                                // parsed again.
                                Dictionary<string, object> dicMethodParams = dicWfa["MethodParams"].DeserializeFromString<Dictionary<string, object>>();
                                if (dicMethodParams.ContainsKey("CustomMethod_Params"))
                                {
                                    string strMethodParamsInfo = dicMethodParams["CustomMethod_Params"] as string;
                                    customMethodDataInfo.MethodParametersInfo = strMethodParamsInfo.DeserializeFromString<CustomMethodParametersInfo>();
                                }
                            }
                            // Convert.ToBoolean on a string accepts "True" or "False" in any case
                            // and throws FormatException for other text. A standard sample clears
                            // IsSample; a non-standard one leaves IsSample at whatever it already
                            // held.
                            if (dicWfa.ContainsKey("IsStandardSample"))
                            {
                                customMethodDataInfo.IsStandard = Convert.ToBoolean(dicWfa["IsStandardSample"]);
                                if (customMethodDataInfo.IsStandard)
                                {
                                    customMethodDataInfo.IsSample = false;
                                }
                            }                            
                            if (dicWfa.ContainsKey("beampath"))
                            {
                                string beamPathString = dicWfa["beampath"];

                                // Lower-casing makes the check case-insensitive, so "Pedestal" and
                                // "PEDESTAL" both select the pedestal path and every other value
                                // selects the cuvette.
                                if (beamPathString.ToLower() != "pedestal")
                                {
                                    customMethodDataInfo.UseCuvette = true;
                                }
                                else
                                {
                                    customMethodDataInfo.UseCuvette = false;
                                }
                            }
                        }
                    }

                    // The vector's timestamp is converted to local time and formatted with the
                    // current culture, so the exported text depends on the machine's time zone and
                    // regional settings.
                    customMethodDataInfo.SampleTime = dv.Time.ToLocalTime().ToString(CultureInfo.CurrentCulture);
                    sampleName = dv.Title;
                    // A non-empty measurement label takes precedence over the title stored in the
                    // data vector.
                    if (!string.IsNullOrEmpty(measurement.Label))
                    {
                        sampleName = measurement.Label;
                    }
                    customMethodDataInfo.SampleName = sampleName;
                    customMethodDataInfo.BaselineCorrection = baselineCorrection;
                    customMethodDataInfo.BaselineWavelength = baselineWavelength;
                    customMethodDataInfo.DataVector = dv;

                    // Same rule as in the UV-Vis reader: a cuvette path keeps a fractional
                    // pathlength, while the pedestal path parses an integer. For a stored "1.5",
                    // the pedestal path therefore gets 0.
                    if (dic.ContainsKey("LongestPedestalPathlength"))
                    {
                        if (customMethodDataInfo.UseCuvette)
                        {
                            double pathlength;
                            double.TryParse(dic["LongestPedestalPathlength"].ToString(), out pathlength);
                            customMethodDataInfo.CuvettePathlength = pathlength;
                        }
                        else
                        {
                            int pathlength;
                            int.TryParse(dic["LongestPedestalPathlength"].ToString(), out pathlength);
                            customMethodDataInfo.PedestalPathLength = pathlength;
                        }
                    }

                    // The raw analysis map goes only to the caller through quants. It is not
                    // copied onto customMethodDataInfo.
                    if (dic.ContainsKey("AnalysisResult"))
                    {
                        quants = ((string)dic["AnalysisResult"]).DeserializeFromString<Dictionary<string, object>>();
                    }
                }
            }

            return customMethodDataInfo;
        }

        /// <summary>
        /// Builds the header info for a PV diagnostics export and returns selected version values
        /// through workflowArg. Blank measurements produce null, so callers must check for null.
        /// </summary>
        public static PvSpectraDataInfo GetPvSpectraDataInfo(this Pegasus.Backend.Core.DataObjects.Measurement measurement, out Dictionary<string, object> workflowArg)
        {
            // workflowArg is created before the blank check, so even the early return gives the
            // caller an empty dictionary rather than null.
            workflowArg = new Dictionary<string, object>();


            // The compare is exact and case-sensitive against "Blank".
            if (measurement.MeasurementType == "Blank")
            {
                return null;
            }

            var pvSpectraDataInfo = new PvSpectraDataInfo();

            Guid replicateId = Guid.Empty;
            string sampleName = "";

            var dic = measurement.BlobDictionary;
            if (dic.ContainsKey("WorkflowArgs"))
            {
                string wfaString = dic["WorkflowArgs"] as string;

                if (!string.IsNullOrEmpty(wfaString))
                {
                    // This reader deserializes WorkflowArgs into an object-valued map, unlike the
                    // string-valued maps used by the other readers.
                    Dictionary<string, object> dicWfa = TypeSerializer.DeserializeFromString<Dictionary<string, object>>(wfaString);
                    object groupId;
                    // TryGetValue leaves groupId null when the key is missing. Guid.TryParse then
                    // fails, and replicateId stays Guid.Empty.
                    dicWfa.TryGetValue("replicategroupid", out groupId);
                    Guid.TryParse((string)groupId, out replicateId);

                    object sampleNameObj;
                    dicWfa.TryGetValue("samplename", out sampleNameObj);
                    sampleName = sampleNameObj as string;

                    object firmwareVersion;
                    dicWfa.TryGetValue("firmwareversion", out firmwareVersion);
                    // Both version keys are added on every parse, and their values are null when
                    // the workflow arguments lack them. Add on this freshly created dictionary
                    // cannot hit a duplicate key.
                    workflowArg.Add("firmwareversion", firmwareVersion);

                    object softwareVersion;
                    dicWfa.TryGetValue("softwareversion", out softwareVersion);
                    workflowArg.Add("softwareversion", softwareVersion);

                }
            }

            // Both ids receive the same value, so all measurements that share a replicate group id
            // also share the exported DataBaseId.
            pvSpectraDataInfo.DataBaseId = replicateId; // set replilcate id as database id.
            pvSpectraDataInfo.ReplicateId = replicateId;
            pvSpectraDataInfo.SampleName = sampleName;
            // Application type and subtype are fixed text and do not come from the workflow
            // arguments.
            pvSpectraDataInfo.ApplicationType = "Diagnostics";
            pvSpectraDataInfo.ApplicationSubType = "DiagnosticsPV";

            return pvSpectraDataInfo;
        }

        /// <summary>
        /// Builds the eight PV result rows, with one column per level stored in the nested analysis
        /// result.
        /// </summary>
        public static List<PvResultsInfo> GetPvResultList(this Pegasus.Backend.Core.DataObjects.Measurement measurement)
        {
            List<PvResultsInfo> pvResultsInfos = new List<PvResultsInfo>();

            string keyAnalysisResult = "PcMeasureDiagnosticsPV.AnalyzePV.AnalysisResult";
            // A missing key returns an empty list, but an empty stored string returns null.
            // Callers must handle both outcomes.
            if (!measurement.BlobDictionary.ContainsKey(keyAnalysisResult))
            {
                return pvResultsInfos;
            }

            string blobString = measurement.BlobDictionary[keyAnalysisResult].ToString();
            if (string.IsNullOrEmpty(blobString))
            {
                return null;
            }

            // The outer map holds text values. The "1000", "200", "100", "50" and "30" entries are
            // each another serialized string map, keyed by result name.
            Dictionary<string, string> analysisResult = TypeSerializer.DeserializeFromString<Dictionary<string, string>>(blobString);

            string numberOfMeasurements;
            analysisResult.TryGetValue("NumberOfMeasurements", out numberOfMeasurements);
            int numCompleted = 0;
            // If NumberOfMeasurements is missing or not an integer, numCompleted stays 0.
            if (!string.IsNullOrEmpty(numberOfMeasurements))
            {
                int.TryParse(numberOfMeasurements, out numCompleted);
            }
            string pvState;
            analysisResult.TryGetValue("PVState", out pvState);

            string result1000;
            analysisResult.TryGetValue("1000", out result1000);
            string result200;
            analysisResult.TryGetValue("200", out result200);
            string result100;
            analysisResult.TryGetValue("100", out result100);
            string result50;
            analysisResult.TryGetValue("50", out result50);
            string result30;
            analysisResult.TryGetValue("30", out result30);
            Dictionary<string, string> dic1000 = TypeSerializer.DeserializeFromString<Dictionary<string, string>>(result1000);
            Dictionary<string, string> dic200 = TypeSerializer.DeserializeFromString<Dictionary<string, string>>(result200);
            Dictionary<string, string> dic100 = TypeSerializer.DeserializeFromString<Dictionary<string, string>>(result100);
            Dictionary<string, string> dic50 = TypeSerializer.DeserializeFromString<Dictionary<string, string>>(result50);
            Dictionary<string, string> dic30 = TypeSerializer.DeserializeFromString<Dictionary<string, string>>(result30);

            // These two arrays are parallel. Index i pairs a stored key with its localized display
            // name, and the switch below formats rows by that same index, so any reordering must
            // keep all three in step.
            string[] resultKeys = { "TargetAbsorbance", "CurrentAbsorbance", "AverageAbsorbance", "PercentError", "StandardDeviation",
                                          "MeasurementWL", "CorrectionWL", "IntergrationMS" };
            string[] resultShownName = { NDO.Resources.NDOStrings.strTargetAbs, NDO.Resources.NDOStrings.strCurrentAbs, NDO.Resources.NDOStrings.strAverageAbs, NDO.Resources.NDOStrings.strPercentError, NDO.Resources.NDOStrings.strStdDev,
                                          NDO.Resources.NDOStrings.strMeasNm, NDO.Resources.NDOStrings.strCorrNm, NDO.Resources.NDOStrings.strIntMs };

            for (int i = 0; i < resultShownName.Length; i++)
            {
                string result;
                // One message is chosen from PVState and repeated on every row. "narrowfailure"
                // uses the narrow-pass text, "widefailure" and "grossfailure" use the fail text,
                // and any other state, including null, uses the pass text.
                if (pvState == "narrowfailure")
                {
                    result = NDO.Resources.NDOStrings.ResourceManager.GetString("strPvNarrowPassMessage", CultureInfo.CurrentCulture);
                }
                else if ((pvState == "widefailure") || (pvState == "grossfailure"))
                {
                    result = NDO.Resources.NDOStrings.ResourceManager.GetString("strPvFailMessage", CultureInfo.CurrentCulture);
                }
                else
                {
                    result = NDO.Resources.NDOStrings.ResourceManager.GetString("strPvPassMessage", CultureInfo.CurrentCulture);
                }
                var info = new PvResultsInfo { ResultName = resultShownName[i], PassFailStatus = pvState, PassFailMessage = result, NumMeasurementsComplete = numCompleted };

                string result_1000;
                dic1000.TryGetValue(resultKeys[i], out result_1000);
                string result_200;
                dic200.TryGetValue(resultKeys[i], out result_200);
                string result_100;
                dic100.TryGetValue(resultKeys[i], out result_100);
                string result_50;
                dic50.TryGetValue(resultKeys[i], out result_50);
                string result_30;
                dic30.TryGetValue(resultKeys[i], out result_30);
                // Columns always come in the order 1000, 200, 100, 50, 30, matching the five
                // nested maps.
                info.DataList = new List<string> { result_1000, result_200, result_100, result_50, result_30 };

                // Values are parsed with the invariant culture and written back with "F" formats
                // under the current culture. Math.Round uses round-half-to-even by default. For
                // example, row 0 "0.1234567" becomes "0.12346", and row 3 "2.46" becomes "2.5".
                for (int j = 0; j < info.DataList.Count; j++)
                {
                    // Rows 5 to 7 (measurement wavelength, correction wavelength and integration
                    // time) have no case, so their raw stored text passes through unformatted.
                    switch (i)
                    {
                        case 0: //target
                            info.DataList[j] = Math.Round(Double.Parse(info.DataList[j], CultureInfo.InvariantCulture), 5).ToString("F5");
                            break;
                        case 1://current
                        case 2://average
                        case 4://stdev
                            info.DataList[j] = Math.Round(Double.Parse(info.DataList[j], CultureInfo.InvariantCulture), 3).ToString("F3");
                            break;
                        case 3:// per error      
                            info.DataList[j] = Math.Round(Double.Parse(info.DataList[j], CultureInfo.InvariantCulture), 1).ToString("F1");
                            break;
                    }
                }
                pvResultsInfos.Add(info);
            }

            return pvResultsInfos;
        }

        /// <summary>
        /// Looks up each configured quant component in a two-level report tree and records its
        /// value on appDataInfo, which is returned. If the results, their children or the component
        /// list are null, the input is returned unchanged.
        /// </summary>
        public static ChemometricMethodDataInfo PopulateChemometricMethodDataInfo(ChemometricMethodDataInfo appDataInfo, IReportable quantResults)
        {
            IReportable results = quantResults;
            if ((results != null) && results.SubComponents != null && appDataInfo.MethodParametersInfo?.QuantComponentList != null)
            {
                // Components are processed in list order, and each one adds exactly one result,
                // either the found value or -1.
                for (int i = 0; i < appDataInfo.MethodParametersInfo.QuantComponentList.Count; i++)
                {
                    string componentName = appDataInfo.MethodParametersInfo.QuantComponentList[i].ComponentName;
                    bool found = false;

                    foreach (IReportable component in results.SubComponents)
                    {
                        // Only top-level entries that have no report parameters of their own are
                        // treated as containers, and their children are searched for the
                        // component.
                        if (component.GetReportParamCount() == 0)
                        {
                            foreach (IReportable param in component.SubComponents)
                            {
                                if (param.GetReportParamCount() > 0)
                                {
                                    // A child matches when its first parameter's type name equals
                                    // "System.Double" and its name equals the component name
                                    // exactly, with case respected.
                                    string type = param.GetReportParamType(0).ToString();
                                    string name = param.GetReportParamName(0);
                                    if (type.Equals(typeof(double).ToString()) && string.Equals(name, componentName))
                                    {
                                        // The first match wins. The inner loop breaks here, and
                                        // the found flag then breaks the outer loop, so later
                                        // duplicates are ignored.
                                        double value = (double)param.GetReportParamValue(0);
                                        appDataInfo.AddResult(componentName, value);
                                        found = true;
                                        break;
                                    }
                                }
                            }
                            if (found) break;
                        }
                    }

                    if (found == false)
                    {
                        // -1 is the value recorded for a configured component that has no matching
                        // result.
                        double value = -1;
                        appDataInfo.AddResult(componentName, value);
                    }
                }
            }
            return appDataInfo;
        }

        /// <summary>
        /// Builds nucleic acid export info from workflow settings, quant results and optional
        /// deconvolution alerts. The deconvolution step depends on Factor and Species, which are
        /// set earlier in this method.
        /// </summary>
        public static Exporter.NucleicAcidDataInfoEx GetNucleicAcidDataInfo(this Pegasus.Backend.Core.DataObjects.Measurement measurement)
        {
            try
            {
                var appDataInfo = new Exporter.NucleicAcidDataInfoEx();

                Dictionary<string, object> dic = measurement.BlobDictionary;
                List<int> nucleicAcidWaves;
                // These defaults are set before the workflow arguments are read. The analytical
                // wavelength is fixed at 260, and none of the keys below change it.
                appDataInfo.AutoPathlength = false;
                appDataInfo.UseAnalyticalWavelength = true;
                appDataInfo.AnalyticalWavelength = 260;

                if (dic.ContainsKey("WorkflowArgs"))
                {
                    Dictionary<string, string> dicWfa = TypeSerializer.DeserializeFromString<Dictionary<string, string>>((string)dic["WorkflowArgs"]);

                    if (dicWfa != null)
                    {
                        if (dicWfa.ContainsKey("applicationtype"))
                        {
                            appDataInfo.ApplicationType = dicWfa["applicationtype"];
                        }

                        double baseline = 0.0;

                        // A parsable "baselinept1" turns correction on, and a parsable
                        // "usebaselinecorrection" then overrides the flag. With "340" and "false",
                        // the wavelength is 340 but correction is off. This order must be kept.
                        if ((dicWfa.ContainsKey("baselinept1")) && (double.TryParse(dicWfa["baselinept1"], out baseline)))
                        {
                            appDataInfo.BaselineWavelength = baseline;
                            appDataInfo.BaselineCorrection = true;
                        }

                        bool boolValue = false;
                        if (dicWfa.ContainsKey("usebaselinecorrection") && bool.TryParse(dicWfa["usebaselinecorrection"], out boolValue))
                        {
                            appDataInfo.BaselineCorrection = boolValue;
                        }

                        // "Beampath".ToLower() is simply "beampath". The value is also
                        // lower-cased, so the pedestal check ignores case.
                        if (dicWfa.ContainsKey("Beampath".ToLower()))
                        {
                            string beamPathString = dicWfa["Beampath".ToLower()];

                            if (beamPathString.ToLower() != "pedestal")
                            {
                                appDataInfo.UseCuvette = true;
                            }
                            else
                            {
                                appDataInfo.UseCuvette = false;
                            }
                        }

                        if (dicWfa.ContainsKey("OligoSequence"))
                        {
                            appDataInfo.OligoSequence = dicWfa["OligoSequence"].ToString();
                        }

                        // Species is read here because the alert block later discards the DNA/RNA
                        // deconvolution result when Species is empty.
                        if (dicWfa.ContainsKey("Species"))
                        {
                            appDataInfo.Species = dicWfa["Species"].ToString();
                        }

                        if (dicWfa.ContainsKey("nucleicacidlist"))
                        {
                            nucleicAcidWaves = TypeSerializer.DeserializeFromString<List<int>>(dicWfa["nucleicacidlist"]);
                            appDataInfo.Wavelength = nucleicAcidWaves;
                        }
                    }
                }//if (dic.ContainsKey("WorkflowArgs"))

                if (dic.ContainsKey("quant") && !string.IsNullOrEmpty(dic["quant"] as string))
                {
                    string blobString = dic["quant"] as string;
                    Dictionary<string, object> analysisResult = null;
                    if (!string.IsNullOrEmpty(blobString))
                    {
                        // The XML path is taken only when "PARAM" appears after the first
                        // character, for example inside a "<PARAM" tag. Any other text goes to the
                        // serializer as a plain key/value map.
                        if (blobString.IndexOf("PARAM") > 0)
                        {
                            XmlDocument doc = new XmlDocument();
                            // With a null resolver, external entities or DTDs referenced by the
                            // stored XML are not fetched while it loads.
                            doc.XmlResolver = null;
                            doc.LoadXml(blobString);
                            XmlNodeList nodes = doc.GetElementsByTagName("PARAM");
                            SpectrumResults spectrumResults = new SpectrumResults();
                            // Only the first PARAM element is loaded into the results object.
                            // DataAnalysisHelper then flattens those results into a key/value map.
                            spectrumResults.LoadObject((XmlElement)nodes.Item(0));
                            analysisResult = DataAnalysisHelper.GetQuantResultDictionary(spectrumResults);
                        }
                        else
                        {
                            analysisResult = blobString.DeserializeFromString<Dictionary<string, object>>();
                        }
                    }

                    var avgConc = analysisResult.ToDoubleValue("Nucleic Acid");
                    appDataInfo.AvgConc = avgConc;
                    appDataInfo.ConcUnit = analysisResult["Nucleic AcidUnit"].ToString();
                    appDataInfo.AvgA260280 = analysisResult.ToDoubleValue("260/280");
                    appDataInfo.AvgA260230 = analysisResult.ToDoubleValue("260/230");
                    appDataInfo.AvgA260 = analysisResult.ToDoubleValue("A260");
                    appDataInfo.AvgA280 = analysisResult.ToDoubleValue("A280");
                    // Factor must be set before the alert block, because
                    // ExtractNucleicAcidWibDeconvolution multiplies the pure concentration by it.
                    appDataInfo.Factor = analysisResult.ToDoubleValue("Nucleic AcidFactor");
                }

                if (dic.ContainsKey("AlertMetaDataList"))
                {
                    string blobString = dic["AlertMetaDataList"].ToString();
                    List<AnalysisAlertMetaData> alertMetaDataList = null;
                    alertMetaDataList = TypeSerializer.DeserializeFromString<List<AnalysisAlertMetaData>>(blobString);

                    // List.Find returns the first entry of the requested type, or null when none
                    // exists.
                    AnalysisAlertMetaData metaData_Concentration = alertMetaDataList.Find(r => r.MetaDataType == AnalysisMetaDataType.DeconvolutionResult);

                    AnalysisAlertMetaData metaData_DnaRnaResult = alertMetaDataList.Find(r => r.MetaDataType == AnalysisMetaDataType.DeconvolutionDnaRnaResult);

                    DeconvolutionResult deconvolutionResult = null;
                    DeconvolutionResult dnaRnaResult = null;

                    // Only the first result in each list is used.
                    if (metaData_Concentration != null && metaData_Concentration.DeconvolutionResults.Count > 0)
                    {
                        deconvolutionResult = metaData_Concentration.DeconvolutionResults[0];
                    }

                    if (metaData_DnaRnaResult != null && metaData_DnaRnaResult.DeconvolutionResults.Count > 0)
                    {
                        dnaRnaResult = metaData_DnaRnaResult.DeconvolutionResults[0];
                    }

                    // Without a species, the DNA/RNA result is dropped, so only the general
                    // deconvolution result can feed the export.
                    if (string.IsNullOrEmpty(appDataInfo.Species))
                    {
                        dnaRnaResult = null;
                    }

                    // Extraction runs when at least one of the two results remains. When neither
                    // exists, the deconvolution data is cleared.
                    if (dnaRnaResult != null || deconvolutionResult != null)
                    {
                        ExtractNucleicAcidWibDeconvolution(deconvolutionResult, dnaRnaResult, appDataInfo);
                    }
                    else
                    {
                        appDataInfo.DeconvolutionData = null;
                    }
                }
                else
                {
                    appDataInfo.DeconvolutionData = null;
                }

                return appDataInfo;
            }
            catch (Exception e)
            {
                // The exception is written to the console, and `throw;` rethrows it with its
                // original stack trace.
                Console.WriteLine(e);
                throw;
            }
        }

        /// <summary>
        /// Builds protein A280 export info. It follows the same steps as the nucleic acid reader,
        /// adds protein coefficients and sample type, and uses only the general deconvolution
        /// result.
        /// </summary>
        public static Exporter.ProteinDataInfoEx GetProteinA280DataInfo(this Pegasus.Backend.Core.DataObjects.Measurement measurement)
        {
            var appDataInfo = new Exporter.ProteinDataInfoEx();

            Dictionary<string, object> dic = measurement.BlobDictionary;
            List<int> proteinWaves;
            appDataInfo.AutoPathlength = false;
            appDataInfo.UseAnalyticalWavelength = true;
            // The analytical wavelength is fixed at 280 for this application.
            appDataInfo.AnalyticalWavelength = 280;

            if (dic.ContainsKey("WorkflowArgs"))
            {
                Dictionary<string, string> dicWfa = TypeSerializer.DeserializeFromString<Dictionary<string, string>>((string)dic["WorkflowArgs"]);

                if (dicWfa != null)
                {
                    if (dicWfa.ContainsKey("applicationtype"))
                    {
                        appDataInfo.ApplicationType = dicWfa["applicationtype"];
                    }

                    double baseline = 0.0;

                    // The baseline rules match the nucleic acid reader: "baselinept1" enables
                    // correction, and a parsable "usebaselinecorrection" then overrides the flag.
                    if ((dicWfa.ContainsKey("baselinept1")) && (double.TryParse(dicWfa["baselinept1"], out baseline)))
                    {
                        appDataInfo.BaselineWavelength = baseline;
                        appDataInfo.BaselineCorrection = true;
                    }

                    bool boolValue = false;
                    if (dicWfa.ContainsKey("usebaselinecorrection") && bool.TryParse(dicWfa["usebaselinecorrection"], out boolValue))
                    {
                        appDataInfo.BaselineCorrection = boolValue;
                    }

                    if (dicWfa.ContainsKey("sampletype"))
                    {
                        // OriginalSampleType keeps the raw workflow value, while SampleType holds
                        // the name mapped by ExportHelper.
                        appDataInfo.OriginalSampleType = dicWfa["sampletype"].ToString();
                        appDataInfo.SampleType = Exporter.ExportHelper.GetActualApplicationTypeName(dicWfa["sampletype"]);
                    }

                    if (dicWfa.ContainsKey("Beampath".ToLower()))
                    {
                        string beamPathString = dicWfa["Beampath".ToLower()];

                        if (beamPathString.ToLower() != "pedestal")
                        {
                            appDataInfo.UseCuvette = true;
                        }
                        else
                        {
                            appDataInfo.UseCuvette = false;
                        }
                    }      

                    if (dicWfa.ContainsKey("extcoef".ToLower()))
                    {
                        // Double.Parse uses the current culture and throws FormatException on text
                        // that is not a number. This differs from the TryParse reads used
                        // elsewhere in the method.
                        appDataInfo.ExtCoeff = Double.Parse(dicWfa["extcoef"]);
                    }

                    if (dicWfa.ContainsKey("e1000".ToLower()))
                    {
                        appDataInfo.ExtCoeff1000 = Double.Parse(dicWfa["e1000".ToLower()]);
                    }

                    if (dicWfa.ContainsKey("mw".ToLower()))
                    {
                        appDataInfo.MolWeight = Double.Parse(dicWfa["mw".ToLower()]);
                    }

                    // This runs after "sampletype", so a custom protein name replaces the mapped
                    // SampleType, and ProteinSubType receives the same text.
                    if ( dicWfa.ContainsKey("customproteinname".ToLower()) )
                    {
                        appDataInfo.ProteinSubType = appDataInfo.SampleType = dicWfa["customproteinname".ToLower()].ToString();
                    }

                    if (dicWfa.ContainsKey("proteinlist"))
                    {
                        proteinWaves = TypeSerializer.DeserializeFromString<List<int>>(dicWfa["proteinlist"]);
                        appDataInfo.Wavelength = proteinWaves;
                    }
                }
            }

            //Get sample result
            if (dic.ContainsKey("quant") && !string.IsNullOrEmpty(dic["quant"] as string))
            {
                string blobString = dic["quant"] as string;
                Dictionary<string, object> analysisResult = null;

                if (!string.IsNullOrEmpty(blobString))
                {
                    // Same dual-format rule as the nucleic acid reader: the text goes to the XML
                    // loader only when "PARAM" appears after its first character.
                    if (blobString.IndexOf("PARAM") > 0)
                    {
                        XmlDocument doc = new XmlDocument();
                        doc.XmlResolver = null;
                        doc.LoadXml(blobString);
                        XmlNodeList nodes = doc.GetElementsByTagName("PARAM");
                        SpectrumResults spectrumResults = new SpectrumResults();
                        spectrumResults.LoadObject((XmlElement)nodes.Item(0));
                        analysisResult = DataAnalysisHelper.GetQuantResultDictionary(spectrumResults);
                    }
                    else
                    {
                        analysisResult = blobString.DeserializeFromString<Dictionary<string, object>>();
                    }
                }

                var avgConc = analysisResult.ToDoubleValue("Protein A280");
                appDataInfo.AvgConc = avgConc;
                appDataInfo.ConcUnit = analysisResult["Protein A280Unit"].ToString();
                appDataInfo.AvgA260280 = analysisResult.ToDoubleValue("260/280");
                appDataInfo.AvgA280 = analysisResult.ToDoubleValue("A280");
            }

            if (dic.ContainsKey("AlertMetaDataList"))
            {
                string blobString = dic["AlertMetaDataList"].ToString();
                var alertMetaDataList = TypeSerializer.DeserializeFromString<List<AnalysisAlertMetaData>>(blobString);
                // Only the general DeconvolutionResult entry is used here. DNA/RNA results play no
                // part in protein export.
                AnalysisAlertMetaData parameters = alertMetaDataList.Find(r => r.MetaDataType == AnalysisMetaDataType.DeconvolutionResult);

                if (parameters != null && parameters.DeconvolutionResults.Count > 0)
                {
                    // Only the first deconvolution result is unpacked. When there is no result, or
                    // the list is empty, the deconvolution data is cleared.
                    ExtractProteinWibDeconvolution(parameters.DeconvolutionResults[0], appDataInfo);
                }
                else
                {
                    appDataInfo.DeconvolutionData = null;
                }
            }
            else
            {
                appDataInfo.DeconvolutionData = null;
            }

            return appDataInfo;
        }

        /// <summary>
        /// Builds protein A205 export info from workflow settings and quant results. Deconvolution
        /// alerts are not read.
        /// </summary>
        public static Exporter.ProteinDataInfoEx GetProteinA205DataInfo(this Pegasus.Backend.Core.DataObjects.Measurement measurement)
        {
            var appDataInfo = new Exporter.ProteinDataInfoEx();

            Dictionary<string, object> dic = measurement.BlobDictionary;
            List<int> proteinA205Waves;

            appDataInfo.AutoPathlength = false;
            appDataInfo.UseAnalyticalWavelength = true;
            // The analytical wavelength is fixed at 205.
            appDataInfo.AnalyticalWavelength = 205;

            if (dic.ContainsKey("WorkflowArgs"))
            {
                Dictionary<string, string> dicWfa = TypeSerializer.DeserializeFromString<Dictionary<string, string>>((string)dic["WorkflowArgs"]);

                if (dicWfa != null)
                {
                    if (dicWfa.ContainsKey("applicationtype"))
                    {
                        appDataInfo.ApplicationType = dicWfa["applicationtype"];
                    }

                    double baseline = 0.0;

                    if ((dicWfa.ContainsKey("baselinept1")) && (double.TryParse(dicWfa["baselinept1"], out baseline)))
                    {
                        appDataInfo.BaselineWavelength = baseline;
                        appDataInfo.BaselineCorrection = true;
                    }

                    bool boolValue = false;
                    if (dicWfa.ContainsKey("usebaselinecorrection") && bool.TryParse(dicWfa["usebaselinecorrection"], out boolValue))
                    {
                        appDataInfo.BaselineCorrection = boolValue;
                    }

                    if (dicWfa.ContainsKey("Beampath".ToLower()))
                    {
                        string beamPathString = dicWfa["Beampath".ToLower()];

                        if (beamPathString.ToLower() != "pedestal")
                        {
                            appDataInfo.UseCuvette = true;
                        }
                        else
                        {
                            appDataInfo.UseCuvette = false;
                        }
                    }

                    if (dicWfa.ContainsKey("extcoef".ToLower()))
                    {
                        appDataInfo.ExtCoeff = Double.Parse(dicWfa["extcoef"]);
                    }

                    if (dicWfa.ContainsKey("sampletype"))
                    {
                        // Unlike the A280 reader, only the mapped sample type is stored, and
                        // OriginalSampleType is not set.
                        appDataInfo.SampleType = Exporter.ExportHelper.GetActualApplicationTypeName(dicWfa["sampletype"]);
                    }

                    if (dicWfa.ContainsKey("e1000".ToLower()))
                    {
                        appDataInfo.ExtCoeff1000 = Double.Parse(dicWfa["e1000".ToLower()]);
                    }

                    if (dicWfa.ContainsKey("mw".ToLower()))
                    {
                        appDataInfo.MolWeight = Double.Parse(dicWfa["mw".ToLower()]);
                    }     

                    // This runs after the sample type mapping, so a custom protein name overwrites
                    // SampleType and also fills ProteinSubType.
                    if ( dicWfa.ContainsKey("customproteinname".ToLower()) )
                    {
                        appDataInfo.ProteinSubType = appDataInfo.SampleType = dicWfa["customproteinname".ToLower()].ToString();
                    }

                    if (dicWfa.ContainsKey("proteina205list"))
                    {
                        proteinA205Waves = TypeSerializer.DeserializeFromString<List<int>>(dicWfa["proteina205list"]);
                        appDataInfo.Wavelength = proteinA205Waves;
                    }
                }
            }

            //Get sample result
            if (dic.ContainsKey("quant") && !string.IsNullOrEmpty(dic["quant"] as string))
            {
                string blobString = dic["quant"] as string;
                Dictionary<string, object> analysisResult = null;

                if (!string.IsNullOrEmpty(blobString))
                {
                    if (blobString.IndexOf("PARAM") > 0)
                    {
                        XmlDocument doc = new XmlDocument();
                        doc.XmlResolver = null;
                        doc.LoadXml(blobString);
                        XmlNodeList nodes = doc.GetElementsByTagName("PARAM");
                        SpectrumResults spectrumResults = new SpectrumResults();
                        spectrumResults.LoadObject((XmlElement)nodes.Item(0));
                        analysisResult = DataAnalysisHelper.GetQuantResultDictionary(spectrumResults);
                    }
                    else
                    {
                        analysisResult = blobString.DeserializeFromString<Dictionary<string, object>>();
                    }
                }

                var avgConc = analysisResult.ToDoubleValue("Protein A205"); 
                appDataInfo.AvgConc = avgConc;
                // The unit is the fixed text "mg/mL" rather than a value read from the results.
                appDataInfo.ConcUnit = "mg/mL";
                appDataInfo.AvgA280 = analysisResult.ToDoubleValue("A280");
                appDataInfo.AvgA205 = analysisResult.ToDoubleValue("A205");
            }

            // Deconvolution data is cleared on every path, because this application reads no alert
            // metadata.
            appDataInfo.DeconvolutionData = null;

            return appDataInfo;
        }

        /// <summary>
        /// Copies deconvolution output into dataInfo.DeconvolutionData. The general result supplies
        /// pure-sample values and protein, phenol, GuHCl and GuITC impurities, and the DNA/RNA
        /// result then adds RNA and DNA entries and can replace the pure concentration and
        /// spectrum.
        /// </summary>
        public static void ExtractNucleicAcidWibDeconvolution(DeconvolutionResult deconvolutionResult, DeconvolutionResult dnaRnaResult, Exporter.NucleicAcidDataInfoEx dataInfo)
        {
            DeconImpurity protein = null;
            DeconImpurity phenol = null;
            DeconImpurity guhcl = null;
            DeconImpurity guitc = null;
            DeconImpurity rna = null;
            DeconImpurity dna = null;


            // ddi refers to the object held by dataInfo, so every write through it updates the
            // data info directly. It is dereferenced without a null check.
            DeconDataInfo ddi = dataInfo.DeconvolutionData;

            // Results here are parsed with TryParse using NumberStyles.Any and the invariant
            // culture. A value that does not parse becomes 0 instead of throwing.
            if (deconvolutionResult != null)
            {
                if (deconvolutionResult.Results.ContainsKey("PureAvrA260280"))
                {
                    double valueDouble;
                    double.TryParse(deconvolutionResult.Results["PureAvrA260280"].ToString(), NumberStyles.Any,
                                     CultureInfo.InvariantCulture, out valueDouble);
                    ddi.PureAvrA260280 = Double.MinValue;


                }

                if (deconvolutionResult.Results.ContainsKey("PureAvrA260230"))
                {
                    double valueDouble;
                    double.TryParse(deconvolutionResult.Results["PureAvrA260230"].ToString(), NumberStyles.Any,
                                     CultureInfo.InvariantCulture, out valueDouble);
                    ddi.PureAvrA260230 = Double.MinValue;

                }

                if (deconvolutionResult.Results.ContainsKey("PureAvrConc"))
                {
                    double valueDouble;
                    double.TryParse(deconvolutionResult.Results["PureAvrConc"].ToString(), NumberStyles.Any,
                                     CultureInfo.InvariantCulture, out valueDouble);
                    // The pure concentration is scaled by the factor read from the quant results.
                    // For example, 0.5 with a Factor of 50 gives 25, and a Factor of 0 gives 0.
                    ddi.PureAvrConc = valueDouble * dataInfo.Factor;

                }

                if (deconvolutionResult.Spectra.ContainsKey("PureSpectrum"))
                {
                    IDataVector v =
                        SerializationExtension.DeserializeDVFromString(
                            deconvolutionResult.Spectra["PureSpectrum"].ToString());
                    ddi.PureSpectrum = v;
                }

                if (deconvolutionResult.Results.ContainsKey("PureConfidenceLevel"))
                {
                    double valueDouble;
                    double.TryParse(deconvolutionResult.Results["PureConfidenceLevel"].ToString(), NumberStyles.Any,
                                     CultureInfo.InvariantCulture, out valueDouble);
                    ddi.PurityConfidenceLevel = valueDouble;
                }

                // Each impurity is created by whichever of its concentration, confidence or
                // spectrum keys comes first. Later keys fill in the same object, so it is added to
                // the list at most once.
                if (deconvolutionResult.Results.ContainsKey("ProteinConcentration"))
                {
                    protein = new DeconImpurity { ImpurityComponentName = NDO.Resources.NDOStrings.deconImpurityProtein };
                    double valueDouble;
                    double.TryParse(deconvolutionResult.Results["ProteinConcentration"].ToString(), NumberStyles.Any,
                                     CultureInfo.InvariantCulture, out valueDouble);
                    protein.ImpurityConcentration = valueDouble;
                }

                if (deconvolutionResult.Results.ContainsKey("ProteinConfidenceLevel"))
                {
                    if (protein == null)
                    {
                        protein = new DeconImpurity { ImpurityComponentName = NDO.Resources.NDOStrings.deconImpurityProtein };
                    }

                    // The confidence level is kept as raw text, without numeric parsing.
                    protein.ImpurityConfidenceLevel = deconvolutionResult.Results["ProteinConfidenceLevel"].ToString();
                }

                if (deconvolutionResult.Spectra.ContainsKey("ProteinSpectrum"))
                {
                    if (protein == null)
                    {
                        protein = new DeconImpurity { ImpurityComponentName = NDO.Resources.NDOStrings.deconImpurityProtein };
                    }

                    protein.ImpuritySpectrum =
                         SerializationExtension.DeserializeDVFromString(
                             deconvolutionResult.Spectra["ProteinSpectrum"].ToString());
                }

                // This add comes after all three protein keys have been checked, so a partially
                // filled impurity is still listed.
                if (protein != null)
                {
                    ddi.Impurities.Add(protein);
                }

                // Phenol follows the same lazy-create pattern as protein: any of its three keys
                // creates one entry, which is added once.
                if (deconvolutionResult.Results.ContainsKey("PhenolConcentration"))
                {
                    phenol = new DeconImpurity { ImpurityComponentName = NDO.Resources.NDOStrings.deconImpurityPhenol };
                    double valueDouble;
                    double.TryParse(deconvolutionResult.Results["PhenolConcentration"].ToString(), NumberStyles.Any,
                                     CultureInfo.InvariantCulture, out valueDouble);
                    phenol.ImpurityConcentration = valueDouble;
                }


                if (deconvolutionResult.Results.ContainsKey("PhenolConfidenceLevel"))
                {
                    if (phenol == null)
                    {
                        phenol = new DeconImpurity { ImpurityComponentName = NDO.Resources.NDOStrings.deconImpurityPhenol };
                    }

                    phenol.ImpurityConfidenceLevel = deconvolutionResult.Results["PhenolConfidenceLevel"].ToString();
                }

                if (deconvolutionResult.Spectra.ContainsKey("PhenolSpectrum"))
                {
                    if (phenol == null)
                    {
                        phenol = new DeconImpurity { ImpurityComponentName = NDO.Resources.NDOStrings.deconImpurityPhenol };
                    }

                    phenol.ImpuritySpectrum =
                        SerializationExtension.DeserializeDVFromString(
                           deconvolutionResult.Spectra["PhenolSpectrum"].ToString());
                }

                if (phenol != null)
                {
                    ddi.Impurities.Add(phenol);
                }


                // GuHCl uses "Guanadine..." key names and "GuanadineConfidenceLevel" for its
                // confidence value. These spellings must match the stored keys exactly.
                if (deconvolutionResult.Results.ContainsKey("GuanadineHClConcentration"))
                {
                    guhcl = new DeconImpurity { ImpurityComponentName = NDO.Resources.NDOStrings.deconImpurityGUHCL };
                    double valueDouble;
                    double.TryParse(deconvolutionResult.Results["GuanadineHClConcentration"].ToString(), NumberStyles.Any,
                                     CultureInfo.InvariantCulture, out valueDouble);
                    guhcl.ImpurityConcentration = valueDouble;
                }


                if (deconvolutionResult.Results.ContainsKey("GuanadineConfidenceLevel"))
                {
                    if (guhcl == null)
                    {
                        guhcl = new DeconImpurity { ImpurityComponentName = NDO.Resources.NDOStrings.deconImpurityGUHCL };
                    }

                    guhcl.ImpurityConfidenceLevel = deconvolutionResult.Results["GuanadineConfidenceLevel"].ToString();
                }

                if (deconvolutionResult.Spectra.ContainsKey("GuanadineHCl_Spectrum"))
                {
                    if (guhcl == null)
                    {
                        guhcl = new DeconImpurity { ImpurityComponentName = NDO.Resources.NDOStrings.deconImpurityGUHCL };
                    }

                    guhcl.ImpuritySpectrum =
                        SerializationExtension.DeserializeDVFromString(
                            deconvolutionResult.Spectra["GuanadineHCl_Spectrum"].ToString());
                }

                if (guhcl != null)
                {
                    ddi.Impurities.Add(guhcl);
                }

                // GuITC follows the same pattern under its own keys.
                if (deconvolutionResult.Results.ContainsKey("GuanadineITCConcentration"))
                {
                    guitc = new DeconImpurity { ImpurityComponentName = NDO.Resources.NDOStrings.deconImpurityGUITC };
                    double valueDouble;
                    double.TryParse(deconvolutionResult.Results["GuanadineITCConcentration"].ToString(), NumberStyles.Any,
                                     CultureInfo.InvariantCulture, out valueDouble);
                    guitc.ImpurityConcentration = valueDouble;
                }


                if (deconvolutionResult.Results.ContainsKey("GuanadineITCConfidenceLevel"))
                {
                    if (guitc == null)
                    {
                        guitc = new DeconImpurity { ImpurityComponentName = NDO.Resources.NDOStrings.deconImpurityGUITC };
                    }

                    guitc.ImpurityConfidenceLevel = deconvolutionResult.Results["GuanadineITCConfidenceLevel"].ToString();
                }

                if (deconvolutionResult.Spectra.ContainsKey("GuanadineITC_Spectrum"))
                {
                    if (guitc == null)
                    {
                        guitc = new DeconImpurity { ImpurityComponentName = NDO.Resources.NDOStrings.deconImpurityGUITC };
                    }

                    guitc.ImpuritySpectrum =
                        SerializationExtension.DeserializeDVFromString(
                            deconvolutionResult.Spectra["GuanadineITC_Spectrum"].ToString());
                }

                if (guitc != null)
                {
                    ddi.Impurities.Add(guitc);
                }

            }//DeconvolutionResult

            // DNA/RNA values are parsed with Double.Parse under the invariant culture, so text
            // that is not a number throws here instead of falling back to 0.
            if (dnaRnaResult != null)
            {
                if (dnaRnaResult.Results.ContainsKey("ContaminantRnaAbs"))
                {
                    if (rna == null)
                    {
                        // RNA and DNA use literal display names, not resource strings.
                        rna = new DeconImpurity { ImpurityComponentName = "RNA" };
                    }

                    rna.ImpurityConcentration = Double.Parse(dnaRnaResult.Results["ContaminantRnaAbs"].ToString(), CultureInfo.InvariantCulture);
                }

                if (dnaRnaResult.Spectra.ContainsKey("ContaminantRnaSpectrum"))
                {
                    if (rna == null)
                    {
                        rna = new DeconImpurity { ImpurityComponentName = "RNA" };
                    }

                    rna.ImpuritySpectrum = SerializationExtension.DeserializeDVFromString(dnaRnaResult.Spectra["ContaminantRnaSpectrum"].ToString());
                }

                // The corrected concentration and spectrum replace any values written from the
                // general result. If both "DnaCorrected..." and "RanCorrected..." keys exist, the
                // RNA-corrected values are written last and win.
                if (dnaRnaResult.Results.ContainsKey("DnaCorrectedCon"))
                {
                    double correctedCon = Double.Parse(dnaRnaResult.Results["DnaCorrectedCon"].ToString(), CultureInfo.InvariantCulture);
                    ddi.PureAvrConc = correctedCon;
                }

                if (dnaRnaResult.Spectra.ContainsKey("DnaCorrectedSpectrum"))
                {
                    IDataVector dv = SerializationExtension.DeserializeDVFromString(dnaRnaResult.Spectra["DnaCorrectedSpectrum"].ToString());
                    ddi.PureSpectrum = dv;
                }

                if (dnaRnaResult.Results.ContainsKey("ContaminantDnaAbs"))
                {
                    if (dna == null)
                    {
                        dna = new DeconImpurity { ImpurityComponentName = "DNA" };
                    }

                    dna.ImpurityConcentration = Double.Parse(dnaRnaResult.Results["ContaminantDnaAbs"].ToString(), CultureInfo.InvariantCulture);
                }

                if (dnaRnaResult.Spectra.ContainsKey("ContaminantDnaSpectrum"))
                {
                    if (dna == null)
                    {
                        dna = new DeconImpurity { ImpurityComponentName = "DNA" };
                    }

                    dna.ImpuritySpectrum = SerializationExtension.DeserializeDVFromString(dnaRnaResult.Spectra["ContaminantDnaSpectrum"].ToString());
                }

                if (dnaRnaResult.Results.ContainsKey("RanCorrectedCon"))
                {
                    double correctedCon = Double.Parse(dnaRnaResult.Results["RanCorrectedCon"].ToString(), CultureInfo.InvariantCulture);
                    ddi.PureAvrConc = correctedCon;
                }

                if (dnaRnaResult.Spectra.ContainsKey("RanCorrectedSpectrum"))
                {
                    IDataVector dv = SerializationExtension.DeserializeDVFromString(dnaRnaResult.Spectra["RanCorrectedSpectrum"].ToString());
                    ddi.PureSpectrum = dv;
                }

                // Each entry is added only when the Impurities list exists. RNA is added before
                // DNA.
                if (rna != null && ddi.Impurities != null)
                {
                    ddi.Impurities.Add(rna);
                }
                if (dna != null && ddi.Impurities != null)
                {
                    ddi.Impurities.Add(dna);
                }
            }//DnaRnaResult
        }

        /// <summary>
        /// Copies protein deconvolution output into dataInfo.DeconvolutionData, covering
        /// pure-sample values and nucleic acid, phenol, GuHCl and GuITC impurities.
        /// </summary>
        public static void ExtractProteinWibDeconvolution(DeconvolutionResult deconvolutionResult, Exporter.ProteinDataInfoEx dataInfo)
        {
            DeconImpurity nucleicAcid = null;
            DeconImpurity phenol = null;
            DeconImpurity guhcl = null;
            DeconImpurity guitc = null;


            if (deconvolutionResult != null)
            {
                // ddi is read only after the null check. It is the object held by dataInfo, so
                // writes through it update the data info.
                DeconDataInfo ddi = dataInfo.DeconvolutionData;
                if (deconvolutionResult.Results.ContainsKey("PureAvrA260280"))
                {
                    double valueDouble;
                    double.TryParse(deconvolutionResult.Results["PureAvrA260280"].ToString(), NumberStyles.Any,
                                     CultureInfo.InvariantCulture, out valueDouble);

                    ddi.PureAvrA260280 = Double.MinValue;
                }

                if (deconvolutionResult.Results.ContainsKey("PureAvrConc"))
                {
                    double valueDouble;
                    double.TryParse(deconvolutionResult.Results["PureAvrConc"].ToString(), NumberStyles.Any,
                                     CultureInfo.InvariantCulture, out valueDouble);
                    // The protein path stores the pure concentration without any factor scaling,
                    // unlike the nucleic acid path.
                    ddi.PureAvrConc = valueDouble;
                }

                // Here the protein confidence level becomes the purity confidence level. In the
                // nucleic acid path, the same key fills a protein impurity instead.
                if (deconvolutionResult.Results.ContainsKey("ProteinConfidenceLevel"))
                {
                    double valueDouble;
                    double.TryParse(deconvolutionResult.Results["ProteinConfidenceLevel"].ToString(), NumberStyles.Any,
                                     CultureInfo.InvariantCulture, out valueDouble);
                    ddi.PurityConfidenceLevel = valueDouble;
                }

                if (deconvolutionResult.Spectra.ContainsKey("PureSpectrum"))
                {
                    IDataVector v =
                        SerializationExtension.DeserializeDVFromString(
                            deconvolutionResult.Spectra["PureSpectrum"].ToString());
                    ddi.PureSpectrum = v;
                }

                if (deconvolutionResult.Results.ContainsKey("ProteinConcentration"))
                {
                    double valueDouble;
                    double.TryParse(deconvolutionResult.Results["ProteinConcentration"].ToString(), NumberStyles.Any,
                                     CultureInfo.InvariantCulture, out valueDouble);
                    // When present, this replaces the PureAvrConc set above. It relies on ExtCoeff
                    // having been read from "extcoef" before the call. For example, 13.4 × 10 /
                    // 6.7 gives 20. An ExtCoeff of 0 makes the double division yield infinity or
                    // NaN rather than throw.
                    ddi.PureAvrConc = valueDouble*10/dataInfo.ExtCoeff;
                }

                if (deconvolutionResult.Results.ContainsKey("NucleicAcidConcentration"))
                {
                    // The nucleic acid impurity is built lazily from its concentration, confidence
                    // and spectrum keys and then added once, the same pattern used by the other
                    // impurities.
                    nucleicAcid = new DeconImpurity { ImpurityComponentName = NDO.Resources.NDOStrings.deconImpurityNA };
                    double valueDouble;
                    double.TryParse(deconvolutionResult.Results["NucleicAcidConcentration"].ToString(), NumberStyles.Any,
                                     CultureInfo.InvariantCulture, out valueDouble);
                    nucleicAcid.ImpurityConcentration = valueDouble;
                }
                

                if (deconvolutionResult.Results.ContainsKey("NucleicAcidConfidenceLevel"))
                {
                    if (nucleicAcid == null)
                    {
                        nucleicAcid = new DeconImpurity { ImpurityComponentName = NDO.Resources.NDOStrings.deconImpurityNA };
                    }

                    nucleicAcid.ImpurityConfidenceLevel = deconvolutionResult.Results["NucleicAcidConfidenceLevel"].ToString();
                }

                if (deconvolutionResult.Spectra.ContainsKey("NucleicAcidSpectrum"))
                {
                    if (nucleicAcid == null)
                    {
                        nucleicAcid = new DeconImpurity { ImpurityComponentName = NDO.Resources.NDOStrings.deconImpurityNA };
                    }

                    nucleicAcid.ImpuritySpectrum =
                        SerializationExtension.DeserializeDVFromString(
                            deconvolutionResult.Spectra["NucleicAcidSpectrum"].ToString());
                }
                
                if (nucleicAcid != null)
                {
                    ddi.Impurities.Add(nucleicAcid);
                }

                // Phenol, GuHCl and GuITC below use the same keys and lazy pattern as the nucleic
                // acid extraction.
                if (deconvolutionResult.Results.ContainsKey("PhenolConcentration"))
                {
                    phenol = new DeconImpurity { ImpurityComponentName = NDO.Resources.NDOStrings.deconImpurityPhenol };
                    double valueDouble;
                    double.TryParse(deconvolutionResult.Results["PhenolConcentration"].ToString(), NumberStyles.Any,
                                     CultureInfo.InvariantCulture, out valueDouble);
                    phenol.ImpurityConcentration = valueDouble;
                }


                if (deconvolutionResult.Results.ContainsKey("PhenolConfidenceLevel"))
                {
                    if (phenol == null)
                    {
                        phenol = new DeconImpurity { ImpurityComponentName = NDO.Resources.NDOStrings.deconImpurityPhenol };
                    }

                    phenol.ImpurityConfidenceLevel = deconvolutionResult.Results["PhenolConfidenceLevel"].ToString();
                }

                if (deconvolutionResult.Spectra.ContainsKey("PhenolSpectrum"))
                {
                    if (phenol == null)
                    {
                        phenol = new DeconImpurity { ImpurityComponentName = NDO.Resources.NDOStrings.deconImpurityPhenol };
                    }

                    phenol.ImpuritySpectrum =
                        SerializationExtension.DeserializeDVFromString(
                            deconvolutionResult.Spectra["PhenolSpectrum"].ToString());
                }

                if (phenol != null)
                {
                    ddi.Impurities.Add(phenol);
                }

                if (deconvolutionResult.Results.ContainsKey("GuanadineHClConcentration"))
                {
                    guhcl = new DeconImpurity { ImpurityComponentName = NDO.Resources.NDOStrings.deconImpurityGUHCL };
                    double valueDouble;
                    double.TryParse(deconvolutionResult.Results["GuanadineHClConcentration"].ToString(), NumberStyles.Any,
                                     CultureInfo.InvariantCulture, out valueDouble);
                    guhcl.ImpurityConcentration = valueDouble;
                }


                if (deconvolutionResult.Results.ContainsKey("GuanadineConfidenceLevel"))
                {
                    if (guhcl == null)
                    {
                        guhcl = new DeconImpurity { ImpurityComponentName = NDO.Resources.NDOStrings.deconImpurityGUHCL };
                    }

                    guhcl.ImpurityConfidenceLevel = deconvolutionResult.Results["GuanadineConfidenceLevel"].ToString();
                }

                if (deconvolutionResult.Spectra.ContainsKey("GuanadineHCl_Spectrum"))
                {
                    if (guhcl == null)
                    {
                        guhcl = new DeconImpurity { ImpurityComponentName = NDO.Resources.NDOStrings.deconImpurityGUHCL };
                    }

                    guhcl.ImpuritySpectrum =
                        SerializationExtension.DeserializeDVFromString(
                            deconvolutionResult.Spectra["GuanadineHCl_Spectrum"].ToString());
                }

                if (guhcl != null)
                {
                    ddi.Impurities.Add(guhcl);
                }

                if (deconvolutionResult.Results.ContainsKey("GuanadineITCConcentration"))
                {
                    guitc = new DeconImpurity { ImpurityComponentName = NDO.Resources.NDOStrings.deconImpurityGUITC };
                    double valueDouble;
                    double.TryParse(deconvolutionResult.Results["GuanadineITCConcentration"].ToString(), NumberStyles.Any,
                                     CultureInfo.InvariantCulture, out valueDouble);
                    guitc.ImpurityConcentration = valueDouble;
                }


                if (deconvolutionResult.Results.ContainsKey("GuanadineITCConfidenceLevel"))
                {
                    if (guitc == null)
                    {
                        guitc = new DeconImpurity { ImpurityComponentName = NDO.Resources.NDOStrings.deconImpurityGUITC };
                    }

                    guitc.ImpurityConfidenceLevel = deconvolutionResult.Results["GuanadineITCConfidenceLevel"].ToString();
                }

                if (deconvolutionResult.Spectra.ContainsKey("GuanadineITC_Spectrum"))
                {
                    if (guitc == null)
                    {
                        guitc = new DeconImpurity { ImpurityComponentName = NDO.Resources.NDOStrings.deconImpurityGUITC };
                    }

                    guitc.ImpuritySpectrum =
                        SerializationExtension.DeserializeDVFromString(
                            deconvolutionResult.Spectra["GuanadineITC_Spectrum"].ToString());
                }

                if (guitc != null)
                {
                    ddi.Impurities.Add(guitc);
                }
            }
        }

        /// <summary>
        /// Parses XML quant text and loads only its first PARAM element into a results object.
        /// There is no fallback for serializer-format text.
        /// </summary>
        public static SpectrumResults DeSerializeSpectrumResults(this string results)
        {
            XmlDocument doc = new XmlDocument();
            // A null resolver stops the XML loader from fetching external resources referenced by
            // the document.
            doc.XmlResolver = null;
            doc.LoadXml(results);
            XmlNodeList nodes = doc.GetElementsByTagName("PARAM");
            SpectrumResults spectrumResults = new SpectrumResults();
            spectrumResults.LoadObject((XmlElement)nodes.Item(0));

            return spectrumResults;
        }

        /// <summary>
        /// Reads a numeric entry from an object map. A missing key, a null value or unparsable text
        /// all return 0, so a stored zero cannot be told apart from an absent value.
        /// </summary>
        public static double ToDoubleValue(this Dictionary<string, object> dictionary, string key)
        {
            if (dictionary.ContainsKey(key))
            {
                object value = dictionary[key];
                double parsedValue;
                // NumberStyles.Any with the invariant culture accepts forms such as "1,234.5"
                // (read as 1234.5), "-0.25" and "1.5E-3" (read as 0.0015).
                if (value != null && double.TryParse(value.ToString(), NumberStyles.Any, CultureInfo.InvariantCulture, out parsedValue))
                {
                    return parsedValue;
                }
            }
            return 0;
        }

        /// <summary>
        /// Builds microarray export info, including dye names, units and concentrations taken from
        /// the quant result.
        /// </summary>
        public static Exporter.MicroArrayDataInfoEx GetMicroArrayDataInfo(this Pegasus.Backend.Core.DataObjects.Measurement measurement)
        {
            try
            {
                var log = CommonLogger.GetCurrent(typeof(Exporter.MicroArrayDataInfoEx));
                var appDataInfo = new Exporter.MicroArrayDataInfoEx();

                Dictionary<string, object> dic = measurement.BlobDictionary;
                List<int> oligoWaves;
                // Baseline correction defaults to on at 750. None of the workflow keys read below
                // change these two values.
                appDataInfo.BaselineCorrection = true;
                appDataInfo.BaselineWavelength = 750;

                if (dic.ContainsKey("WorkflowArgs"))
                {
                    Dictionary<string, string> dicWfa = TypeSerializer.DeserializeFromString<Dictionary<string, string>>((string)dic["WorkflowArgs"]);

                    if (dicWfa != null)
                    {
                        if (dicWfa.ContainsKey("applicationtype"))
                        {
                            appDataInfo.ApplicationType = dicWfa["applicationtype"];
                        }

                        bool analysisCorrection = false;

                        // The "useanalyticalwavelength" and "analyticalwavelength" settings map to
                        // AnalysisCorrection and AnalysisCorrectionWavelength. Each is assigned
                        // only when it parses.
                        if ((dicWfa.ContainsKey("useanalyticalwavelength")) && (bool.TryParse(dicWfa["useanalyticalwavelength"], out analysisCorrection)))
                        {
                            appDataInfo.AnalysisCorrection = analysisCorrection;
                        }

                        double analysisWavelength = 0.0;

                        if ((dicWfa.ContainsKey("analyticalwavelength")) && (double.TryParse(dicWfa["analyticalwavelength"], out analysisWavelength)))
                        {
                            appDataInfo.AnalysisCorrectionWavelength = analysisWavelength;
                        }

                        if (dicWfa.ContainsKey("Beampath".ToLower()))
                        {
                            string beamPathString = dicWfa["Beampath".ToLower()];

                            if (beamPathString.ToLower() != "pedestal")
                            {
                                appDataInfo.UseCuvette = true;
                            }
                            else
                            {
                                appDataInfo.UseCuvette = false;
                            }
                        }

                        if (dicWfa.ContainsKey("OligoSequence"))
                        {
                            appDataInfo.OligoSequence = dicWfa["OligoSequence"].ToString();
                        }
                       

                        // Measurement wavelengths come from the "nucleicacidlist" key, the same
                        // key the nucleic acid reader uses.
                        if (dicWfa.ContainsKey("nucleicacidlist"))
                        {
                            oligoWaves = TypeSerializer.DeserializeFromString<List<int>>(dicWfa["nucleicacidlist"]);
                            appDataInfo.Wavelength = oligoWaves;
                        }
                    }
                }//if (dic.ContainsKey("WorkflowArgs"))

                if (dic.ContainsKey("quant") && !string.IsNullOrEmpty(dic["quant"] as string))
                {
                    string blobString = dic["quant"] as string;
                    Dictionary<string, object> analysisResult = null;
                    if (!string.IsNullOrEmpty(blobString))
                    {
                        if (blobString.IndexOf("PARAM") > 0)
                        {
                            XmlDocument doc = new XmlDocument();
                            doc.XmlResolver = null;
                            doc.LoadXml(blobString);
                            XmlNodeList nodes = doc.GetElementsByTagName("PARAM");
                            SpectrumResults spectrumResults = new SpectrumResults();
                            spectrumResults.LoadObject((XmlElement)nodes.Item(0));
                            analysisResult = DataAnalysisHelper.GetQuantResultDictionary(spectrumResults);
                        }
                        else
                        {
                            analysisResult = blobString.DeserializeFromString<Dictionary<string, object>>();
                        }
                    }

                    var avgConc = analysisResult.ToDoubleValue("Nucleic Acid");
                    appDataInfo.AvgConc = avgConc;
                    // "Nucleic AcidUnit" is read with the indexer, so it must be present once a
                    // quant block exists.
                    appDataInfo.ConcUnit = analysisResult["Nucleic AcidUnit"].ToString();
                    appDataInfo.AvgA260280 = analysisResult.ToDoubleValue("260/280");
                    appDataInfo.AvgA260 = analysisResult.ToDoubleValue("A260");
                    appDataInfo.AvgA280 = analysisResult.ToDoubleValue("A280");
                    appDataInfo.Factor = analysisResult.ToDoubleValue("Nucleic AcidFactor");

                    string dye1Name = analysisResult.GetStringValueByKeyName("Dye 1Name");
                    string dye1Unit = analysisResult.GetStringValueByKeyName("Dye 1Unit");
                    int nameLength = -1;
                    // The stored dye name can end with its unit in parentheses. The name is cut
                    // two characters before the unit's position. For "Cy3 (pmol/µL)" with unit
                    // "pmol/µL", loc is 5 and Substring(0, 3) gives "Cy3".
                    int loc = dye1Name.IndexOf(dye1Unit);
                    nameLength = loc;

                    // The cut happens only when the unit is found and at least one character would
                    // remain. Otherwise the full stored name is kept.
                    if ((loc > -1) && (nameLength > 2))
                    {
                        dye1Name = dye1Name.Substring(0, nameLength - 2); //' (' plus charactes of unit name
                    }

                    appDataInfo.Dye1Name = dye1Name;
                    appDataInfo.Dye1Units = dye1Unit;

                    appDataInfo.Dye1Conc = analysisResult.ToDoubleValue("Dye 1");
                    appDataInfo.Dye1Abs = analysisResult.ToDoubleValue("Dye 1 Abs");

                    string dye2Name = analysisResult.GetStringValueByKeyName("Dye 2Name");
                    string dye2Unit = analysisResult.GetStringValueByKeyName("Dye 2Unit");

                    // Dye 2 uses the same trimming rule, reusing loc and nameLength.
                    loc = dye2Name.IndexOf(dye2Unit);
                    nameLength = loc;

                    if ((loc > -1) && (nameLength > 2))
                    {
                        dye2Name = dye2Name.Substring(0, nameLength - 2); //' (' plus charactes of unit name
                    }
 
                    appDataInfo.Dye2Name = dye2Name;
                    appDataInfo.Dye2Units = dye2Unit;

                    appDataInfo.Dye2Conc = analysisResult.ToDoubleValue("Dye 2");
                    appDataInfo.Dye2Abs = analysisResult.ToDoubleValue("Dye 2 Abs");

                    // The absorbance at the analysis correction wavelength comes from the
                    // "AnalysisWL" key.
                    appDataInfo.AnalysisCorrectionWavelengthAbs = analysisResult.ToDoubleValue("AnalysisWL");
                } 

                return appDataInfo;
            }
            catch (Exception e)
            {
                Console.WriteLine(e);
                throw;
            }
        }

        /// <summary>
        /// Builds proteins-and-labels export info. Dye names come from the quant result when they
        /// can be trimmed there, and otherwise from the stand-alone "dye1" and "dye2" blob entries.
        /// </summary>
        public static Exporter.ProteinsLabelsDataInfoEx GetProteinsLabelsDataInfo(this Pegasus.Backend.Core.DataObjects.Measurement measurement)
        {
            try
            {
                var log = CommonLogger.GetCurrent(typeof(Exporter.ProteinsLabelsDataInfoEx));
                var appDataInfo = new Exporter.ProteinsLabelsDataInfoEx();

                // These flags start true and are cleared only when a dye name is successfully
                // trimmed from the quant result. While a flag stays true, the blob fallback
                // further down may replace that dye's name and unit.
                bool dyeAutoDefine = true;
                bool dyeAutoDefine2 = true;

                Dictionary<string, object> dic = measurement.BlobDictionary;
                List<int> measWaves;
                appDataInfo.BaselineCorrection = true;
                // Baseline correction defaults to on at 340. No workflow key changes it here.
                appDataInfo.BaselineWavelength = 340;

                if (dic.ContainsKey("WorkflowArgs"))
                {
                    Dictionary<string, string> dicWfa = TypeSerializer.DeserializeFromString<Dictionary<string, string>>((string)dic["WorkflowArgs"]);

                    if (dicWfa != null)
                    {
                        if (dicWfa.ContainsKey("applicationtype"))
                        {
                            appDataInfo.ApplicationType = dicWfa["applicationtype"];
                        }

                        if (dicWfa.ContainsKey("sampletype"))
                        {
                            appDataInfo.SampleType = Exporter.ExportHelper.GetActualApplicationTypeName(dicWfa["sampletype"]);
                        }

                        bool analysisCorrection = false;

                        if ((dicWfa.ContainsKey("useanalyticalwavelength")) && (bool.TryParse(dicWfa["useanalyticalwavelength"], out analysisCorrection)))
                        {
                            appDataInfo.AnalysisCorrection = analysisCorrection;
                        }

                        double analysisWavelength = 0.0;
                        if ((dicWfa.ContainsKey("analyticalwavelength")) && (double.TryParse(dicWfa["analyticalwavelength"], out analysisWavelength)))
                        {
                            // The cast truncates toward zero, so "280.9" is stored as 280.
                            appDataInfo.AnalyticalWavelength = (int)analysisWavelength;
                        }

                        bool sloping = false;

                        if ((dicWfa.ContainsKey("useslopingdyecorrection")) && (bool.TryParse(dicWfa["useslopingdyecorrection"], out sloping)))
                        {
                            // The flag is stored as the text "On" or "Off". It stays unset when
                            // the key is missing or does not parse.
                            appDataInfo.SlopingDyeCorrection = sloping ? "On" : "Off";
                        }

                        if (dicWfa.ContainsKey("Beampath".ToLower()))
                        {
                            string beamPathString = dicWfa["Beampath".ToLower()];

                            if (beamPathString.ToLower() != "pedestal")
                            {
                                appDataInfo.UseCuvette = true;
                            }
                            else
                            {
                                appDataInfo.UseCuvette = false;
                            }
                        }

                        if (dicWfa.ContainsKey("extcoef".ToLower()))
                        {
                            appDataInfo.ExtCoeff = Double.Parse(dicWfa["extcoef"]);
                        }

                        if (dicWfa.ContainsKey("e1000".ToLower()))
                        {
                            appDataInfo.ExtCoeff1000 = Double.Parse(dicWfa["e1000".ToLower()]);
                        }

                        if (dicWfa.ContainsKey("mw".ToLower()))
                        {
                            appDataInfo.MolWeight = Double.Parse(dicWfa["mw".ToLower()]);
                        }

                        if ( dicWfa.ContainsKey("customproteinname".ToLower()) )
                        {
                            // Because this runs after "sampletype", a custom protein name replaces
                            // the mapped SampleType and also fills ProteinSubType.
                            appDataInfo.ProteinSubType = appDataInfo.SampleType = dicWfa["customproteinname".ToLower()].ToString();
                        }

                        if (dicWfa.ContainsKey("proteinlist"))
                        {
                            measWaves = TypeSerializer.DeserializeFromString<List<int>>(dicWfa["proteinlist"]);
                            appDataInfo.Wavelength = measWaves;
                        }
                    }
                }//if (dic.ContainsKey("WorkflowArgs"))

                if (dic.ContainsKey("quant") && !string.IsNullOrEmpty(dic["quant"] as string))
                {
                    string blobString = dic["quant"] as string;
                    Dictionary<string, object> analysisResult = null;
                    if (!string.IsNullOrEmpty(blobString))
                    {
                        if (blobString.IndexOf("PARAM") > 0)
                        {
                            XmlDocument doc = new XmlDocument();
                            doc.XmlResolver = null;
                            doc.LoadXml(blobString);
                            XmlNodeList nodes = doc.GetElementsByTagName("PARAM");
                            SpectrumResults spectrumResults = new SpectrumResults();
                            spectrumResults.LoadObject((XmlElement)nodes.Item(0));
                            analysisResult = DataAnalysisHelper.GetQuantResultDictionary(spectrumResults);
                        }
                        else
                        {
                            analysisResult = blobString.DeserializeFromString<Dictionary<string, object>>();
                        }
                    }

                    var avgConc = analysisResult.ToDoubleValue("Proteins and Labels");
                    appDataInfo.AvgConc = avgConc;
                    // "Proteins and LabelsUnit" is read with the indexer, so it must exist once a
                    // quant block is present.
                    appDataInfo.ConcUnit = analysisResult["Proteins and LabelsUnit"].ToString();
                    appDataInfo.AvgA260280 = analysisResult.ToDoubleValue("260/280");
                    appDataInfo.AvgA280 = analysisResult.ToDoubleValue("A280");

                    string dye1Name = analysisResult.GetStringValueByKeyName("Dye 1Name");
                    string dye1Unit = analysisResult.GetStringValueByKeyName("Dye 1Unit");
                    int nameLength = -1;
                    int loc = dye1Name.IndexOf(dye1Unit);
                    nameLength = loc;

                    if ((loc > -1) && (nameLength > 2))
                    {
                        dye1Name = dye1Name.Substring(0, nameLength - 2); //' (' plus charactes of unit name
                        // A successful trim marks dye 1 as defined by the results, which prevents
                        // the "dye1" fallback below.
                        dyeAutoDefine = false;
                    }

                    appDataInfo.Dye1Name = dye1Name;
                    appDataInfo.Dye1Units = dye1Unit;

                    appDataInfo.Dye1Conc = analysisResult.ToDoubleValue("Dye 1");
                    appDataInfo.Dye1Abs = analysisResult.ToDoubleValue("Dye 1 Abs");

                    string dye2Name = analysisResult.GetStringValueByKeyName("Dye 2Name");
                    string dye2Unit = analysisResult.GetStringValueByKeyName("Dye 2Unit");

                    loc = dye2Name.IndexOf(dye2Unit);
                    nameLength = loc;

                    if ((loc > -1) && (nameLength > 2))
                    {
                        dye2Name = dye2Name.Substring(0, nameLength - 2); //' (' plus charactes of unit name
                        dyeAutoDefine2 = false;
                    }
 
                    appDataInfo.Dye2Name = dye2Name;
                    appDataInfo.Dye2Units = dye2Unit;

                    appDataInfo.Dye2Conc = analysisResult.ToDoubleValue("Dye 2");
                    appDataInfo.Dye2Abs = analysisResult.ToDoubleValue("Dye 2 Abs");

                    appDataInfo.AnalysisCorrectionWavelengthAbs = analysisResult.ToDoubleValue("AnalysisWL");
                }

                // This runs even when no quant block exists. Whenever the flag is still true, the
                // stored dye map replaces the name and unit, and its indexers require both "Name"
                // and "Unit" keys.
                if ( dyeAutoDefine && dic.ContainsKey("dye1") )
                {
                    var dye = dic["dye1"];
                    if (dye != null)
                    {
                        Dictionary<string, string> dyeDic = TypeSerializer.DeserializeFromString<Dictionary<string, string>>(dye.ToString());

                        appDataInfo.Dye1Name = dyeDic["Name"];
                        appDataInfo.Dye1Units = dyeDic["Unit"]; 
                    }
                }

                // Dye 2 uses the same fallback through the "dye2" blob entry.
                if ( dyeAutoDefine2 && dic.ContainsKey("dye2") )
                {
                    var dye = dic["dye2"];
                    if (dye != null)
                    {
                        Dictionary<string, string> dyeDic = TypeSerializer.DeserializeFromString<Dictionary<string, string>>(dye.ToString());

                        appDataInfo.Dye2Name = dyeDic["Name"];
                        appDataInfo.Dye2Units = dyeDic["Unit"]; 
                    }
                }

                return appDataInfo;
            }
            catch (Exception e)
            {
                Console.WriteLine(e);
                throw;
            }
        }

        /// <summary>
        /// Builds colorimetric export info: sample identity, baseline, curve settings, quant
        /// results, and then either a curve equation or a sample concentration. Nothing is filled
        /// unless "IDataVector" is stored.
        /// </summary>
        public static Exporter.ColorimetricsDataInfoEx GetColorimetricsDataInfo(this Pegasus.Backend.Core.DataObjects.Measurement measurement)
        {
            Dictionary<string, object> dic = measurement.BlobDictionary;
            Exporter.ColorimetricsDataInfoEx appDataInfo = new Exporter.ColorimetricsDataInfoEx();

            // These are lower-case workflow keys, kept as locals so the same text is used for both
            // the lookup and the read.
            string NumReplicates = "numreplicates";
            string CurrentLoadReplicateIndex = "currentloadreplicateindex";

            if (dic.ContainsKey("IDataVector"))
            {
                IDataVector dv = SerializationExtension.DeserializeDVFromString((string)dic["IDataVector"]);

                bool baselineCorrection = false;
                // NaN stays only when "baselinept1" is absent, and it later selects
                // dv.GetBaseline(). A key that is present but does not parse gives 0 through
                // TryParse, and 0 is kept as the wavelength.
                double baselineWavelength = Double.NaN;
                string sampleName;

                appDataInfo.SampleTime = dv.Time.ToLocalTime().ToString(CultureInfo.CurrentCulture);
                sampleName = dv.Title;

                // As in the custom-method reader, a non-empty label replaces the vector's title.
                if (!string.IsNullOrEmpty(measurement.Label))
                {
                    sampleName = measurement.Label;
                }

                appDataInfo.SampleName = sampleName;
                appDataInfo.DataVector = dv;

                if (dic.ContainsKey("WorkflowArgs"))
                {
                    Dictionary<string, string> dicWfa = TypeSerializer.DeserializeFromString<Dictionary<string, string>>((string)dic["WorkflowArgs"]);

                    if (dicWfa != null)
                    {
                        if (dicWfa.ContainsKey("usebaselinecorrection"))
                        {
                            bool.TryParse(dicWfa["usebaselinecorrection"], out baselineCorrection);
                        }

                        if (dicWfa.ContainsKey("baselinept1"))
                        {
                            double.TryParse(dicWfa["baselinept1"], out baselineWavelength);
                        }

                        if (dicWfa.ContainsKey("applicationtype"))
                        {
                            appDataInfo.ApplicationType = dicWfa["applicationtype"];
                        }

                        if (dicWfa.ContainsKey("colorimetricslist"))
                        {
                            List<int> colorimetricsWaves = TypeSerializer.DeserializeFromString<List<int>>(dicWfa["colorimetricslist"]);
                            appDataInfo.Wavelength = colorimetricsWaves;
                        }

                        if (dicWfa.ContainsKey(NumReplicates))
                        {
                            // int.Parse throws on text that is not an integer, unlike the TryParse
                            // reads for the standard and replicate indexes just below.
                            appDataInfo.NumReplicate = int.Parse(dicWfa[NumReplicates].ToString());
                        }

                        int stdId = 0;
                        // The standard index and replicate index are assigned only when their
                        // values parse. Otherwise the properties keep their defaults.
                        if (dicWfa.ContainsKey("StandardId") && (Int32.TryParse(dicWfa["StandardId"], out stdId)))
                        {
                            appDataInfo.StandardIndex = stdId;
                        }

                        int replicateIndex = 0;
                        if (dicWfa.ContainsKey(CurrentLoadReplicateIndex) && (Int32.TryParse(dicWfa[CurrentLoadReplicateIndex], out replicateIndex)))
                        {
                            appDataInfo.ReplicateIndex = replicateIndex;
                        }

                        if (dicWfa.ContainsKey("fittype"))
                        {
                            // An empty fit type is ignored, which leaves CurveType empty so that
                            // the blob-level "Curvetype" fallback can apply.
                            string fitType = dicWfa["fittype"].ToString();
                            if (!string.IsNullOrEmpty(fitType))
                            {
                                appDataInfo.CurveType = fitType;
                            }
                        }
                        if (dicWfa.ContainsKey("IsStandardSample"))
                        {
                            // A standard sample clears IsSample. That matters below, because the
                            // sample concentration branch runs only when IsSample is true.
                            appDataInfo.IsStandard = Convert.ToBoolean(dicWfa["IsStandardSample"]);
                            if (appDataInfo.IsStandard)
                            {
                                appDataInfo.IsSample = false;
                            }
                        }

                    } // if (dicWfa != null)
                }


                appDataInfo.BaselineCorrection = baselineCorrection;
                // The stored baseline wavelength is used when given. Otherwise the data vector
                // supplies its own baseline.
                appDataInfo.BaselineWavelength = double.IsNaN(baselineWavelength) ? dv.GetBaseline() : baselineWavelength;
                appDataInfo.BaselineAbs = Exporter.ExportHelper.GetBaselineCorrectionAbs(dv);

                if (string.IsNullOrEmpty(appDataInfo.CurveType))
                {
                    object curveTypeObj;
                    // This fallback uses the top-level blob key "Curvetype", spelled differently
                    // from the workflow's "fittype", and applies only when no fit type was set.
                    if (dic.TryGetValue("Curvetype", out curveTypeObj) && !string.IsNullOrEmpty(curveTypeObj != null ? curveTypeObj.ToString() : null))
                    {
                        appDataInfo.CurveType = curveTypeObj.ToString();
                    }
                }

                // A field is passed as the out argument, so GetQuantResults writes straight into
                // appDataInfo.QuantResults, which is null when there is no quant text.
                GetQuantResults(measurement, out appDataInfo.QuantResults);

                if ((appDataInfo.QuantResults != null) && appDataInfo.QuantResults.ContainsKey("CorrectionPolynomial"))
                {
                    // The correction polynomial is stored as serialized text listing coefficients
                    // from the constant term upward. GetEquation uses its default replicate count
                    // of 1.
                    List<double> correctionPolynomialList = TypeSerializer.DeserializeFromString<List<double>>(appDataInfo.QuantResults["CorrectionPolynomial"].ToString());
                    appDataInfo.Equation = GetEquation(appDataInfo.CurveType, correctionPolynomialList);
                }
                else if ((appDataInfo.QuantResults != null) && appDataInfo.IsSample)
                {
                    // This branch is reached only by samples without a correction polynomial. Only
                    // "ProteinBCA" has a case; other application types leave the concentration
                    // fields unset.
                    switch (measurement.AppTypeSearchable)
                    {
                        case "ProteinBCA":

                            string resultKey = "ProteinBCA";

                            if (appDataInfo.QuantResults.ContainsKey(resultKey))
                            {
                                object objConc = appDataInfo.QuantResults[resultKey];
                                if (objConc != null)
                                {
                                    string resultStr = objConc.ToString();
                                    double resultValue;
                                    // This parse uses the current culture. Stored text that is not
                                    // a number is kept verbatim in ConcentrationOutofRange instead
                                    // of AvgConc.
                                    if (Double.TryParse(resultStr, out resultValue))
                                    {
                                        appDataInfo.AvgConc = resultValue;
                                    }
                                    else
                                    {
                                        appDataInfo.ConcentrationOutofRange = resultStr.ToString();
                                    }
                                }
                            }

                            resultKey = "ProteinBCAUnit";
                            if (appDataInfo.QuantResults.ContainsKey(resultKey))
                            {
                                appDataInfo.ProteinUnit = appDataInfo.QuantResults[resultKey].ToString();
                            }

                            // The A562 absorbance is stored only when it parses as a number.
                            resultKey = "A562";
                            if (appDataInfo.QuantResults.ContainsKey(resultKey))
                            {
                                
                                object objAbs = appDataInfo.QuantResults[resultKey];
                                if (objAbs != null)
                                {
                                    double resultValue;
                                    if (Double.TryParse(objAbs.ToString(), out resultValue))
                                    {
                                        appDataInfo.ProteinWavelengthAbsorbance = resultValue;
                                    }
                                }
                            }

                            break;
                    }
                }

            }

            return appDataInfo;
        }

        /// <summary>
        /// Parses the measurement's "quant" text into a key/value map, using the same
        /// XML-or-serializer rule as the readers above. The result is null when the measurement is
        /// null, the key is missing, or the text is empty.
        /// </summary>
        public static void GetQuantResults(this Pegasus.Backend.Core.DataObjects.Measurement measurement, out Dictionary<string, object> quantResults)
        {
            quantResults = null;

            if ((measurement != null) && (measurement.BlobDictionary.ContainsKey("quant")))
            {
                string blobString = measurement.BlobDictionary["quant"] as string;

                if (!string.IsNullOrEmpty(blobString))
                {
                    // The XML loader is used only when "PARAM" appears after the first character.
                    // Other text is read as a serialized map.
                    if (blobString.IndexOf("PARAM") > 0)
                    {
                        XmlDocument doc = new XmlDocument();
                        doc.XmlResolver = null;
                        doc.LoadXml(blobString);
                        XmlNodeList nodes = doc.GetElementsByTagName("PARAM");
                        SpectrumResults spectrumResults = new SpectrumResults();
                        spectrumResults.LoadObject((XmlElement)nodes.Item(0));
                        quantResults = DataAnalysisHelper.GetQuantResultDictionary(spectrumResults);
                    }
                    else
                    {
                        quantResults = blobString.DeserializeFromString<Dictionary<string, object>>();
                    }

                }
            }
        }

        /// <summary>
        /// Returns the last concentration in the stored abs/concentration pairs, or 0 when nothing
        /// is found.
        /// </summary>
        public static double GetColorimetricsConcentration(this Dictionary<string, object> quantResults)
        {
            object concentrationListString = null;
            double sampleConcentration = 0;
            // "absconcpairs" is preferred. "ConcentrationXYPairs" is tried only when that key is
            // missing, and a null quantResults skips both lookups.
            if ((quantResults != null) && (!quantResults.TryGetValue("absconcpairs", out concentrationListString)))
            {
                quantResults.TryGetValue("ConcentrationXYPairs", out concentrationListString); // for classcial
            }

            if (concentrationListString != null)
            {
                // This is a two-stage parse: the pairs text becomes a map, and the value under "2"
                // is then parsed as a list of doubles.
                object concentrationValue = TypeSerializer.DeserializeFromString<Dictionary<string, object>>(concentrationListString.ToString())["2"]; //2 is Concentration
                if (concentrationValue != null)
                {
                    List<double> concentrationList = TypeSerializer.DeserializeFromString<List<double>>(concentrationValue.ToString());
                    if ((concentrationList != null) && (concentrationList.Count > 0))
                    {
                        // The last list entry is taken as the sample concentration. For example,
                        // [0.5, 1.0, 1.8] returns 1.8, and an empty list leaves 0.
                        sampleConcentration = concentrationList[concentrationList.Count - 1];
                    }
                }
                
            }

            return sampleConcentration;
        }

        /// <summary>
        /// Formats a curve equation from coefficients stored in replicate groups. Each group of
        /// replicateNum values is averaged into one coefficient, with index 0 as the constant term.
        /// </summary>
        public static string GetEquation(string curveType, IList<double> correctionPolynomialList, int replicateNum = 1)
        {
            string equationStr = string.Empty;

            // Null or empty input returns an empty string, and so does a count that is not a whole
            // number of groups. For example, 5 coefficients with replicateNum 2 give an empty
            // string.
            if ((correctionPolynomialList == null) || (correctionPolynomialList.Count == 0) || (correctionPolynomialList.Count % replicateNum != 0))
            {
                return string.Empty;
            }

            List<double> curveParams = new List<double>();

            double tempValue = 0;
            // The running sum is closed after every replicateNum values. For example, [1.0, 1.2,
            // 2.0, 2.2] with replicateNum 2 gives [1.1, 2.1].
            for (int i = 0; i < correctionPolynomialList.Count; i++)
            {
                tempValue += correctionPolynomialList[i];
                if (i % replicateNum == (replicateNum - 1))
                {
                    curveParams.Add( tempValue / replicateNum );
                    tempValue = 0;
                }
            }

            // Fewer than two averaged coefficients return an empty string. An unknown curve type,
            // or too few coefficients for the chosen order, leaves just "Y = ".
            if (curveParams.Count >= 2)
            {
                equationStr = "Y = ";

                switch (curveType)
                {
                    case "Linear":
                    case "linear":
                        // For [1.1, 2.1] this produces "Y = 2.10000X + 1.10000". The "F5" format
                        // follows the current culture.
                        equationStr += curveParams[1].ToString("F5") + "X" + GetEquationPart(curveParams[0], "");
                        break;
                    case "2nd order polynomial":
                    case "SecondOrderPoly":
                        if (curveParams.Count >= 3)
                        {
                            // For [0.5, -2, 3] this produces "Y = 3.00000X² - 2.00000X + 0.50000".
                            equationStr += curveParams[2].ToString("F5") + "X²" + GetEquationPart(curveParams[1], "X") + GetEquationPart(curveParams[0], "");
                        }
                        break;
                    case "3nd order polynomial":
                    case "ThirdOrderPoly":
                        // Both the display name "3nd order polynomial" and "ThirdOrderPoly" select
                        // this case, and four averaged coefficients are needed.
                        if (curveParams.Count >= 4)
                        {
                            equationStr += curveParams[3].ToString("F5") + "X³" + GetEquationPart(curveParams[2], "X²") + GetEquationPart(curveParams[1], "X") + GetEquationPart(curveParams[0], "");
                        }
                        break;
                    default:
                        break;
                }
            }

            return equationStr;
        }

        /// <summary>
        /// Formats one trailing term with its sign written as a separate operator. For example,
        /// -0.5 with "X" gives " - 0.50000X".
        /// </summary>
        private static string GetEquationPart(double value, string xString)
        {
            string equationPartStr = "";

            // A coefficient of exactly zero returns an empty string, which drops that term from
            // the equation.
            if (value > 0)
            {
                return " + " + Math.Abs(value).ToString("F5") + xString;
            }
            else if (value < 0)
            {
                return " - " + Math.Abs(value).ToString("F5") + xString;
            }

            return equationPartStr;
        }

        /// <summary>
        /// Fills the caller's lists with replicate-averaged absorbances and concentrations taken
        /// from the stored pairs. Both lists are reused as outputs and are cleared first.
        /// </summary>
        public static void GetColorimetricsAnalysisResult(this Dictionary<string, object> quantResults, int replicateNum, List<double> concentrationList, List<double> absorbanceList)
        {
            // If either output list is null, the method returns without touching the other list.
            if ((concentrationList == null) || (absorbanceList == null))
            {
                return;
            }
            // The lists are cleared before the input is checked, so null or empty quant results
            // leave both lists empty.
            concentrationList.Clear();
            absorbanceList.Clear();

            List<double> absorbances = new List<double>(), concentrations = new List<double>();

            if ((quantResults == null) || (quantResults.Count == 0))
            {
                return;
            }

            object concentrationListString = null;
            // Same key preference as GetColorimetricsConcentration: "absconcpairs" first, then
            // "ConcentrationXYPairs".
            quantResults.TryGetValue("absconcpairs", out concentrationListString);
            if (concentrationListString == null)
            {
                quantResults.TryGetValue("ConcentrationXYPairs", out concentrationListString);
            }

            if (concentrationListString != null)
            {
                Dictionary<string, object> concentrationListStrings = TypeSerializer.DeserializeFromString<Dictionary<string, object>>(concentrationListString.ToString());
                object absorbanceValue = concentrationListStrings["3"]; // 3 is absorbance
                if (absorbanceValue != null)
                {
                    absorbances = TypeSerializer.DeserializeFromString<List<double>>(absorbanceValue.ToString());
                }
 
                if ((absorbances != null) && (absorbances.Count > 0))
                {
                    absorbanceList.Clear();
                    double tempValue = 0;
                    int count = 0;
                    // Values are averaged in groups of replicateNum. For example, [0.1, 0.2, 0.3,
                    // 0.4, 0.5] with replicateNum 2 gives 0.15 and 0.35, and the trailing 0.5 is
                    // handled below.
                    for (int i = 0; i < absorbances.Count; i++)
                    {
                        tempValue += absorbances[i];
                        count = i % replicateNum;
                        if (count == (replicateNum - 1))
                        {
                            absorbanceList.Add(tempValue / replicateNum);
                            tempValue = 0;
                        }
                    }

                    // A trailing partial group is averaged over the values it actually holds, so
                    // the lone 0.5 above adds 0.5. When the count divides evenly, no extra entry
                    // is added.
                    if (count != (replicateNum - 1))
                    {
                        absorbanceList.Add(tempValue / (count + 1));
                    }
                }

                object concentrationValue = concentrationListStrings["2"]; //2 is Concentration
                if (concentrationValue != null)
                {
                    concentrations = TypeSerializer.DeserializeFromString<List<double>>(concentrationValue.ToString());
                    if ((concentrations != null) && (concentrations.Count > 0))
                    {
                        concentrationList.Clear();

                        double tempValue = 0;
                        int count = 0;
                        // Concentrations are grouped the same way. For example, [1, 2, 3] with
                        // replicateNum 2 gives 1.5 from the first group.
                        for (int i = 0; i < concentrations.Count; i++)
                        {
                            tempValue += concentrations[i];
                            count = i % replicateNum;
                            if (count == (replicateNum - 1))
                            {
                                concentrationList.Add(tempValue / replicateNum);
                                tempValue = 0;
                            }
                        }
                        // The trailing partial group is added when its running sum is above zero.
                        // In the example, the leftover 3 is averaged over one value and adds 3.
                        // After an even split, the sum was reset to 0, so nothing is added.
                        if (tempValue > 0)
                        {
                            concentrationList.Add(tempValue / (count + 1));
                        }
                    }
                }

            }
        }

    }
}
