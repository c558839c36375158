// Stand-in for the NDO libraries of the NanoDrop One software: its English resource strings
// (NDO.Resources), its blob serializer (NDO.DataStorage) and its SQL value formatter (NDO.DataStorage_S).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Resources;
using ServiceStack.Text;

namespace NDO.Resources
{
    public static class NDOStrings
    {
        private static readonly Dictionary<string, string> Texts = new Dictionary<string, string>
        {
            { "AppUVVis", "UV-Vis" },
            { "AppChemometricMethod", "Chemometric Method" },
            { "AppCustomMethod", "Custom Method" },
            { "AppdsDNA", "dsDNA" },
            { "AppssDNA", "ssDNA" },
            { "AppRNA", "RNA" },
            { "AppCustomDNA", "Custom Nucleic Acid" },
            { "AppOligoDNA", "Oligo DNA" },
            { "AppOligoRNA", "Oligo RNA" },
            { "AppProteinBCA", "Protein BCA" },
            { "AppProteinBradford", "Protein Bradford" },
            { "AppProteinLowry", "Protein Lowry" },
            { "AppProteinPierce660", "Protein Pierce 660" },
            { "AppProteinsLabels", "Proteins & Labels" },
            { "AppIntensityCheck", "Intensity Check" },
            { "AppPedestalImageChek", "Pedestal Image Check" },
            { "csvXAxisUnitText", "Wavelength (nm)" },
            { "csvAnalysisAbs", "Absorbance at" },
            { "deconImpurityProtein", "Protein" },
            { "deconImpurityPhenol", "Phenol" },
            { "deconImpurityGUHCL", "Guanidine HCl" },
            { "deconImpurityGUITC", "Guanidine ITC" },
            { "deconImpurityNA", "Nucleic Acid" },
            { "strTargetAbs", "Target Abs" },
            { "strCurrentAbs", "Current Abs" },
            { "strAverageAbs", "Average Abs" },
            { "strPercentError", "% Error" },
            { "strStdDev", "Std Dev" },
            { "strMeasNm", "Measurement nm" },
            { "strCorrNm", "Correction nm" },
            { "strIntMs", "Integration ms" },
            { "strUVStatus", "UV Status" },
            { "strVisStatus", "Vis Status" },
            { "strBiasStatus", "Bias Status" },
            { "strAcceptanceLimits", "Acceptance Limits" },
            { "strBackgroundExp", "Background Exposure" },
            { "strBackgroundQlty", "Background Quality" },
            { "strBiasLabel", "Bias" },
            { "strCuvette", "Cuvette" },
            { "strDateAndTime", "Date & Time" },
            { "strEdgeDetection", "Edge Detection" },
            { "strEmptyColumnDetection", "Empty Column Detection" },
            { "strFail", "Fail" },
            { "strFirmwareVersion", "Firmware Version" },
            { "strGeneralInfo", "General Information" },
            { "strOffsetLabel", "Maximum Offset (nm)" },
            { "strPass", "Pass" },
            { "strPeaksLabel", "Xenon Peaks" },
            { "strPedestal", "Pedestal" },
            { "strPvFailMessage", "Performance verification failed" },
            { "strPvNarrowPassMessage", "Performance verification passed within the wide tolerance" },
            { "strPvPassMessage", "Performance verification passed" },
            { "strSampleTime", "Sample Time" },
            { "strSerialNumLabel", "Serial Number" },
            { "strSharpness", "Sharpness" },
            { "strShiftLabel", "Wavelength Shift (nm)" },
            { "strSoftwareVersion", "Software Version" },
            { "strUvTimeLabel", "UV Integration Time (ms)" },
            { "strValue", "Value" },
            { "strVisTimeLabel", "Vis Integration Time (ms)" },
            { "strWaveAcc", "Wavelength Accuracy" }
        };

        public static ResourceManager ResourceManager { get; } = new TextResourceManager();

        public static string AppUVVis => Texts[nameof(AppUVVis)];
        public static string AppChemometricMethod => Texts[nameof(AppChemometricMethod)];
        public static string AppCustomMethod => Texts[nameof(AppCustomMethod)];
        public static string AppdsDNA => Texts[nameof(AppdsDNA)];
        public static string AppssDNA => Texts[nameof(AppssDNA)];
        public static string AppRNA => Texts[nameof(AppRNA)];
        public static string AppCustomDNA => Texts[nameof(AppCustomDNA)];
        public static string AppOligoDNA => Texts[nameof(AppOligoDNA)];
        public static string AppOligoRNA => Texts[nameof(AppOligoRNA)];
        public static string AppProteinBCA => Texts[nameof(AppProteinBCA)];
        public static string AppProteinBradford => Texts[nameof(AppProteinBradford)];
        public static string AppProteinLowry => Texts[nameof(AppProteinLowry)];
        public static string AppProteinPierce660 => Texts[nameof(AppProteinPierce660)];
        public static string AppProteinsLabels => Texts[nameof(AppProteinsLabels)];
        public static string csvXAxisUnitText => Texts[nameof(csvXAxisUnitText)];
        public static string deconImpurityProtein => Texts[nameof(deconImpurityProtein)];
        public static string deconImpurityPhenol => Texts[nameof(deconImpurityPhenol)];
        public static string deconImpurityGUHCL => Texts[nameof(deconImpurityGUHCL)];
        public static string deconImpurityGUITC => Texts[nameof(deconImpurityGUITC)];
        public static string deconImpurityNA => Texts[nameof(deconImpurityNA)];
        public static string strTargetAbs => Texts[nameof(strTargetAbs)];
        public static string strCurrentAbs => Texts[nameof(strCurrentAbs)];
        public static string strAverageAbs => Texts[nameof(strAverageAbs)];
        public static string strPercentError => Texts[nameof(strPercentError)];
        public static string strStdDev => Texts[nameof(strStdDev)];
        public static string strMeasNm => Texts[nameof(strMeasNm)];
        public static string strCorrNm => Texts[nameof(strCorrNm)];
        public static string strIntMs => Texts[nameof(strIntMs)];
        public static string strUVStatus => Texts[nameof(strUVStatus)];
        public static string strVisStatus => Texts[nameof(strVisStatus)];
        public static string strBiasStatus => Texts[nameof(strBiasStatus)];

        private sealed class TextResourceManager : ResourceManager
        {
            /// <summary>
            /// The culture argument is ignored here, so every culture gets the English text,
            /// whereas a ResourceManager that reads resource files looks in the requested culture's
            /// resources first and falls back to the neutral ones only when no match is found.
            /// </summary>
            public override string GetString(string name, CultureInfo culture)
            {
                return name != null && Texts.TryGetValue(name, out string text) ? text : null;
            }
        }
    }
}

namespace NDO.DataStorage
{
    public class CustomOrmSerializer
    {
        public string SerializeToString(Dictionary<string, object> blob)
        {
            using (JsConfig.With(new Config { ExcludeTypeInfo = true }))
            {
                return JsonSerializer.SerializeToString(blob);
            }
        }
    }
}

namespace NDO.DataStorage_S
{
    public class SQLFormatProvider : IFormatProvider, ICustomFormatter
    {
        public object GetFormat(Type formatType)
        {
            return formatType == typeof(ICustomFormatter) ? this : null;
        }

        public string Format(string format, object arg, IFormatProvider formatProvider)
        {
            string text = arg is IFormattable formattable
                ? formattable.ToString(format, CultureInfo.InvariantCulture)
                : arg?.ToString() ?? string.Empty;
            return text.Replace("'", "''");
        }
    }
}
