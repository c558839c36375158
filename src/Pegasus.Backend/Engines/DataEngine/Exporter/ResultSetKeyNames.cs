/*
 * Holds the string keys for result set entries, named for image capture measures, quality limits,
 * UV, visible and bias readings, absorbance statistics and a set of numeric labels. Each key is a
 * const, so its value is compiled into the code that uses it, and a changed value only takes
 * effect once that code is rebuilt. The class has no behaviour, so a maintainer only needs to keep
 * each value matched to whatever producer or consumer looks entries up by it.
 */
namespace Pegasus.Backend.Engines.DataEngine.Exporter;

public static class ResultSetKeyNames
{
    public const string ImageCapture = "ImageCapture";

    public const string Image = "Image";

    public const string OffCenterOffsetPix = "OffCenterOffsetPix";

    public const string ClearColumnDiamPix = "ClearColumnDiamPix";

    public const string SymmetryCoefficient = "SymmetryCoefficient";

    public const string LightScatterFactor = "LightScatterFactor";

    public const string BubblenessFactor = "BubblenessFactor";

    public const string DetectedBlobAreaPix = "DetectedBlobAreaPix";

    /// <summary>
    /// The value spells ROI in capitals, unlike the member name, so use the constant instead of
    /// retyping the member name as a string.
    /// </summary>
    public const string AverageRoiIntensity = "AverageROIIntensity";

    public const string Sharpness = "Sharpness";

    public const string CompletionCode = "CompletionCode";

    public const string BrokenColumn = "BrokenColumn";

    public const string DetectedPathlength = "DetectedPathlength";

    public const string LightScatterBackgroundStdDev = "LightScatterBackgroundStdDev";

    public const string MaxFiltRingRad = "MaxFiltRingRad";

    public const string MinFiltRingRad = "MinFiltRingRad";

    public const string GrayscaleBackgroundAverage = "GrayscaleBackgroundAverage";

    public const string GrayscaleBackgroundStdDev = "GrayscaleBackgroundStdDev";

    public const string NumberOfDetectedHorizontalEdges = "NumberOfDetectedHorizontalEdges";

    public const string SharpnessMin = "SharpnessMin";

    public const string SharpnessMax = "SharpnessMax";

    public const string BackgroundQualityMin = "BackgroundQualityMin";

    public const string BackgroundQualityMax = "BackgroundQualityMax";

    public const string BackgroundExposureMin = "BackgroundExposureMin";

    public const string BackgroundExposureMax = "BackgroundExposureMax";

    public const string EdgeMin = "EdgeMin";

    public const string EdgeMax = "EdgeMax";

    public const string MeasureIntensity = "MeasureIntensity";

    public const string SampleUV = "SampleUV";

    public const string UVStatus = "UVStatus";

    public const string SampleVis = "SampleVis";

    public const string VisStatus = "VisStatus";

    public const string SampleBias = "SampleBias";

    public const string BiasStatus = "BiasStatus";

    public const string AnalyzeIntensity = "AnalyzeIntensity";

    public const string AnalysisResult = "AnalysisResult";

    public const string MeasurePV = "MeasurePV";

    public const string AnalyzePV = "AnalyzePV";

    public const string PVState = "PVState";

    /// <summary>
    /// These values carry a trailing "d" and so differ from the plain numeric keys OneThousand
    /// through Thirty below. The two sets never share a string.
    /// </summary>
    public const string D1000 = "1000d";

    public const string D200 = "200d";

    public const string D100 = "100d";

    public const string D50 = "50d";

    public const string D30 = "30d";

    /// <summary>
    /// This value is all lowercase, unlike the other keys.
    /// </summary>
    public const string SampleName = "samplename";

    public const string TargetAbsorbance = "TargetAbsorbance";

    public const string CurrentAbsorbance = "CurrentAbsorbance";

    public const string AverageAbsorbance = "AverageAbsorbance";

    public const string PercentError = "PercentError";

    public const string StandardDeviation = "StandardDeviation";

    public const string MeasurementWL = "MeasurementWL";

    public const string CorrectionWL = "CorrectionWL";

    public const string IntergrationMS = "IntergrationMS";

    public const string NumberOfMeasurements = "NumberOfMeasurements";

    public const string OneThousand = "1000";

    public const string TwoHundred = "200";

    public const string OneHundred = "100";

    public const string Fifty = "50";

    public const string Thirty = "30";

    /// <summary>
    /// Holds the same string as MonitorKeyNames.OligoSequence, so both tables name that entry
    /// identically.
    /// </summary>
    public const string OligoSequence = "OligoSequence";
}
