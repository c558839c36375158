/*
 * Plain data holders that describe analysed samples for several application types, each deriving
 * from BaseAppDataInfo. The base class carries shared sample identity, averaged readings, the data
 * vector, baseline, accessory, pathlength and WIB and deconvolution fields. The derived classes
 * add their own concentration, coefficient, dye and replicate fields. Apart from the constructors'
 * defaults, the only logic is the replicate averaging in ColorimetricsDataInfoEx.
 */
using DataStorage.Schema;
using DataStorage.SharedObjects;
using DataVectorInterfaces;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Pegasus.Backend.Engines.DataEngine.Exporter
{
    /// <summary>
    /// No constructor here creates Wavelength or Absorbance, so both lists are null until a caller
    /// assigns them.
    /// </summary>
    public class NucleicAcidDataInfoEx : BaseAppDataInfo
    {
        public double Factor { get; set; }
        public string OligoSequence { get; set; }
        public string ConcUnit { get; set; }
        public string Species { get; set; }
        public List<int> Wavelength { get; set; }
        public List<double> Absorbance { get; set; }
    }

    /// <summary>
    /// This class does not derive from the nucleic-acid class, so it repeats Factor, OligoSequence
    /// and ConcUnit, and its Wavelength and Absorbance lists also start null.
    /// </summary>
    public class ProteinDataInfoEx : BaseAppDataInfo
    {
        public string ProteinSubType { get; set; }
        public double ExtCoeff { get; set; }
        public double MolWeight { get; set; }
        public double ExtCoeff1000 { get; set; }
        public double Factor { get; set; }
        public string OligoSequence { get; set; }
        public string ConcUnit { get; set; }
        public string OriginalSampleType { get; set; }
        public string SampleType { get; set; }
        public string Contaminants { get; set; }
        public string Corrected { get; set; }
        public double AvgA205 { get; set; }
        public List<int> Wavelength { get; set; }
        public List<double> Absorbance { get; set; }
    }

    /// <summary>
    /// Inherits the nucleic-acid fields and adds analysis correction settings and the names,
    /// absorbances, concentrations and units of two dyes.
    /// </summary>
    public class MicroArrayDataInfoEx : NucleicAcidDataInfoEx
    {
        public bool AnalysisCorrection { get; set; }
        public double AnalysisCorrectionWavelength { get; set; }
        public double AnalysisCorrectionWavelengthAbs { get; set; }

        public string Dye1Name { get; set; }
        public double Dye1Abs { get; set; }
        public double Dye1Conc { get; set; }
        public string Dye1Units { get; set; }

        public string Dye2Name { get; set; }
        public double Dye2Abs { get; set; }
        public double Dye2Conc { get; set; }
        public string Dye2Units { get; set; }
    }

    /// <summary>
    /// Derives directly from BaseAppDataInfo, so coefficient, weight, unit and dye fields are
    /// declared again here, and the Wavelength and Absorbance lists start null.
    /// </summary>
    public class ProteinsLabelsDataInfoEx : BaseAppDataInfo
    {
        public string ProteinSubType { get; set; }
        public double ExtCoeff { get; set; }
        public double MolWeight { get; set; }
        public double ExtCoeff1000 { get; set; }
        public string ConcUnit { get; set; }
        public string SampleType { get; set; }
        public bool AnalysisCorrection { get; set; }
        public double AnalysisCorrectionWavelengthAbs { get; set; }

        public string Dye1Name { get; set; }
        public double Dye1Abs { get; set; }
        public double Dye1Conc { get; set; }
        public string Dye1Units { get; set; }

        public string Dye2Name { get; set; }
        public double Dye2Abs { get; set; }
        public double Dye2Conc { get; set; }
        public string Dye2Units { get; set; }
        public string SlopingDyeCorrection { get; set; }

        public List<int> Wavelength { get; set; }
        public List<double> Absorbance { get; set; }
    }

    /// <summary>
    /// The constructor creates the replicate lists and the results dictionary, but Wavelength is
    /// left null.
    /// </summary>
    public class ColorimetricsDataInfoEx : BaseAppDataInfo
    {
        public bool IsStandard { get; set; }
        public int StandardIndex { get; set; }
        public Guid ExperimentID { get; set; }
        public int NumReplicate { get; set; }
        public int ReplicateIndex { get; set; }
        public double Concentration { get; set; }
        public double AvgAbs { get; set; }
        public List<double> ReplicateAbs { get; set; }
        public string CurveType { get; set; }
        public List<IDataVector> ReplicateDataVector { get; set; }
        /// <summary>
        /// QuantResults is a public field, not a property like its neighbours, yet the constructor
        /// still initializes it.
        /// </summary>
        public Dictionary<string, object> QuantResults;
        public List<int> Wavelength { get; set; }
        public string ProteinUnit { get; set; }
        public double ProteinWavelengthAbsorbance { get; set; }
        public string Equation { get; set; }

        /// <summary>
        /// AvgAbs is the arithmetic mean of the replicate absorbances: [0.2, 0.4, 0.9] sums to 1.5
        /// and gives 0.5. A null or empty list leaves AvgAbs unchanged. The value is not updated
        /// when replicates change, so this must be called after they are filled.
        /// </summary>
        public void CalculateAverageAbs()
        {
            if (ReplicateAbs != null && ReplicateAbs.Count > 0)
            {
                AvgAbs = ReplicateAbs.Sum() / ReplicateAbs.Count();
            }
        }


        public string ConcentrationOutofRange { get; set; }

        public ColorimetricsDataInfoEx()
        {
            ReplicateAbs = new List<double>();
            ReplicateDataVector = new List<IDataVector>();
            QuantResults = new Dictionary<string, object>();
        }
    }

    /// <summary>
    /// The constructor makes every instance start as a sample, with an empty WIB result list and a
    /// new deconvolution data object instead of nulls.
    /// </summary>
    public class BaseAppDataInfo
    {
        public BaseAppDataInfo()
        {
            WibResultList = new List<WibAnalysisResult>();
            DeconvolutionData = new DeconDataInfo();
            IsSample = true;
        }

        public bool IsSample { get; set; }

        public bool IsDirty { get; set; }

        public Guid DataBaseId { get; set; }

        public string SampleName { get; set; }

        public string SampleTime { get; set; }

        public bool Selected { get; set; }

        public double AvgConc { get; set; }

        public double AvgA260 { get; set; }

        public double AvgA280 { get; set; }

        public double AvgA260280 { get; set; }

        public double AvgA260230 { get; set; }

        public IDataVector DataVector { get; set; }

        public bool SelectedForUpdateName { get; set; }

        public bool BaselineCorrection { get; set; }

        public double BaselineWavelength { get; set; }

        public double BaselineAbs { get; set; }

        public string ApplicationType { get; set; }

        public string ApplicationSubType { get; set; }

        public bool UseCuvette { get; set; }

        public double CuvettePathlength { get; set; }

        public int StirSpeed { get; set; }

        public double HeaterTemp { get; set; }

        public double HeaterTarget { get; set; }

        public bool HeaterOn { get; set; }

        public string WibAnalysisStatus { get; set; }

        /// <summary>
        /// The private setter fixes the list instance after construction, so callers add or remove
        /// results rather than replace the list.
        /// </summary>
        public List<WibAnalysisResult> WibResultList { get; private set; }

        public bool ShowWib { get; set; }

        public string DeconvolutionStatus { get; set; }

        public DeconDataInfo DeconvolutionData { get; set; }

        public bool ShowDecon { get; set; }

        /// <summary>
        /// The numeric and string pathlength properties are independent, and nothing here keeps
        /// them in step.
        /// </summary>
        public int PedestalPathLength { get; set; }

        public string PedestalPathLengthString { get; set; }

        public bool AutoPathlength { get; set; }
        public bool UseAnalyticalWavelength { get; set; }
        public int AnalyticalWavelength { get; set; }
    }
}
