// Stand-in for DataStorage.SharedObjects of the instrument's own data store: the per-sample data-info
// objects the exporters fill, the method-parameter objects stored as JSV in workflow args, and the
// WIB (warning indicator bar) result objects written into the SQL-script export.
using System;
using System.Collections.Generic;
using DataVectorInterfaces;

namespace DataStorage.SharedObjects
{
    public static class WorkflowArgs
    {
    }

    public class DeconImpurity
    {
        public string ImpurityComponentName { get; set; }
        public double ImpurityConcentration { get; set; }
        public string ImpurityConfidenceLevel { get; set; }
        public IDataVector ImpuritySpectrum { get; set; }
    }

    public class DeconDataInfo
    {
        public List<DeconImpurity> Impurities { get; } = new List<DeconImpurity>();
        public double PureAvrA260280 { get; set; }
        public double PureAvrA260230 { get; set; }
        public double PureAvrConc { get; set; }
        public double PurityConfidenceLevel { get; set; }
        public IDataVector PureSpectrum { get; set; }
    }

    public class UvVisDataInfo
    {
        public string ApplicationType { get; set; }
        public bool AutoPathlength { get; set; }
        public bool UseAnalyticalWavelength { get; set; }
        public double AnalyticalWavelength { get; set; }
        public bool BaselineCorrection { get; set; }
        public double BaselineWavelength { get; set; }
        public bool UseCuvette { get; set; }
        public double CuvettePathlength { get; set; }
        public int PedestalPathLength { get; set; }
        public List<int> UvViswavelength { get; set; }
    }

    public enum CustomMethodUnits
    {
        NanogramPerMicroliter,
        MicrogramPerMicroliter,
        MicrogramPerMilliliter,
        MilligramPerMilliliter,
        Nanomolar,
        Micromolar,
        Millimolar
    }

    public static class CustomMethodUnitsExtensions
    {
        public static string GetCustomMethodUnitsEnumString(this CustomMethodUnits units)
        {
            switch (units)
            {
                case CustomMethodUnits.NanogramPerMicroliter:
                    return "ng/µL";
                case CustomMethodUnits.MicrogramPerMicroliter:
                    return "µg/µL";
                case CustomMethodUnits.MicrogramPerMilliliter:
                    return "µg/mL";
                case CustomMethodUnits.MilligramPerMilliliter:
                    return "mg/mL";
                case CustomMethodUnits.Nanomolar:
                    return "nM";
                case CustomMethodUnits.Micromolar:
                    return "µM";
                case CustomMethodUnits.Millimolar:
                    return "mM";
                default:
                    return units.ToString();
            }
        }
    }

    public enum CurveType
    {
        Linear,
        LinearThruZero,
        SecondOrderPoly,
        SecondOrderPolyThruZero,
        ThirdOrderPoly,
        ThirdOrderPolyThruZero
    }

    public class EquationInfo
    {
        public string EquationName { get; set; }
        public string Units { get; set; }
    }

    public class StandardInfo
    {
        public float StandardConcentration { get; set; }
    }

    public class CustomMethodParametersInfo
    {
        public Guid MethodGroupDataId { get; set; }
        public string MethodName { get; set; }
        public string ResultName { get; set; }
        public CustomMethodUnits ResultUnits { get; set; }
        public EquationInfo AnalysisEquation { get; set; }
        public double AnalysisWavelength { get; set; }
        public List<EquationInfo> FormulaList { get; set; }
        public bool BaselineCorrection { get; set; }
        public double BaselineWavelength { get; set; }
        public bool IsStandardCurveMethod { get; set; }
        public CurveType CurveType { get; set; }
        public List<StandardInfo> StandardList { get; set; }
    }

    public class CustomMethodDataInfo
    {
        public string ApplicationType { get; set; }
        public CustomMethodParametersInfo MethodParametersInfo { get; set; }
        public bool IsStandard { get; set; }
        public bool IsSample { get; set; } = true;
        public string SampleName { get; set; }
        public string SampleTime { get; set; }
        public IDataVector DataVector { get; set; }
        public bool BaselineCorrection { get; set; }
        public double BaselineWavelength { get; set; }
        public bool UseCuvette { get; set; }
        public double CuvettePathlength { get; set; }
        public int PedestalPathLength { get; set; }
    }

    public class ComponentInfo
    {
        public string ComponentName { get; set; }
        public int DecimalPoints { get; set; }
    }

    public class ChemometricMethodParametersInfo
    {
        public Guid MethodGroupDataId { get; set; }
        public string MethodName { get; set; }
        public List<ComponentInfo> QuantComponentList { get; set; }
    }

    public class QuantComponentResult
    {
        public string ComponentName { get; set; }
        public double Result { get; set; }
    }

    public class ChemometricMethodDataInfo
    {
        public ChemometricMethodParametersInfo MethodParametersInfo { get; set; }
        public List<QuantComponentResult> QuantComponentResultsList { get; } = new List<QuantComponentResult>();
        public bool UseCuvette { get; set; }

        public void AddResult(string componentName, double result)
        {
            QuantComponentResultsList.Add(new QuantComponentResult { ComponentName = componentName, Result = result });
        }
    }

    public class PvSpectraDataInfo
    {
        public Guid DataBaseId { get; set; }
        public Guid ReplicateId { get; set; }
        public string SampleName { get; set; }
        public string ApplicationType { get; set; }
        public string ApplicationSubType { get; set; }
    }

    public class PvResultsInfo
    {
        public string ResultName { get; set; }
        public string PassFailStatus { get; set; }
        public string PassFailMessage { get; set; }
        public int NumMeasurementsComplete { get; set; }
        public List<string> DataList { get; set; }
    }

    public class WibAnalysisResult
    {
        public Guid MeasurementId { get; set; }
        public string ComponentName { get; set; }
        public string HelpStatus { get; set; }
    }

    public class WibDeconvolutionResult : WibAnalysisResult
    {
        public Dictionary<string, object> HelpLevels { get; set; }
        public Dictionary<string, object> WibSpectra { get; set; }
        public Dictionary<string, object> WibResults { get; set; }
    }

    public class WibBlankResult : WibAnalysisResult
    {
        public Dictionary<string, object> HelpLevels { get; set; }
        public Dictionary<string, object> WibSpectra { get; set; }
        public Dictionary<string, object> WibResults { get; set; }
    }

    public class WibBubblesResult : WibAnalysisResult
    {
    }

    public class WibPurityRatioResult : WibAnalysisResult
    {
    }
}
