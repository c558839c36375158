/*
 * Defines the plain transfer objects that the data engine exchanges, with no behavior of their
 * own. Several are flattened versions of the entities. ProteinMethodData combines a ProteinMethod
 * with its parameter fields, ExperimentDetails carries tag names instead of Tag entities, and
 * ElectronicSignature groups signature entries under one id. ColorimetricsStandardData differs
 * from the rest because it is also the persisted form. ColorimetricsStandardDataMethod stores it
 * whole as JSV text.
 */
using System;
using System.Collections.Generic;
using DataStorage.SharedObjects;
using Pegasus.Backend.Core.DataObjects;

namespace Pegasus.Common.Contracts.DataEngine
{
    public class SystemSettingData
    {
        public string Key { get; set; }
        public string Value { get; set; }
        public Dictionary<string, object> BlobDictionary { get; set; }
    }

    public class ExperimentSetupData
    {
        public string AppType { get; set; }
        public Dictionary<string, object> Settings { get; set; }
        public Guid Id { get; set; }
    }

    public class ExperimentDetails
    {
        public Guid ExperimentId { get; set; }
        public string ExperimentName { get; set; }
        public string SerialNumber { get; set; }
        public string ApplicationMajorType { get; set; }
        public string ApplicationType { get; set; }
        public DateTime StartTime { get; set; }
        public DateTime EndTime { get; set; }
        public DateTime FirstMeasurementTime { get; set; }
        public DateTime LastMeasurementTime { get; set; }
        public int MeasurementCount { get; set; }
        public string UserName { get; set; }
        /// <summary>
        /// These are tag names as plain strings, whereas Experiment holds Tag entities.
        /// </summary>
        public List<string> Tags { get; set; }
    }

    public class SignatureEntry
    {
        public string Signer { get; set; }
        public bool IsValid { get; set; }
        public string Reason { get; set; }
        public DateTime SignAt { get; set; }
        public byte[] HashBytes { get; set; }
    }

    public class ElectronicSignature
    {
        public Guid Id { get; set; }
        public List<SignatureEntry> Signatures { get; set; }
        /// <summary>
        /// This is a separate property from Signatures, so a caller fills both.
        /// </summary>
        public SignatureEntry LastSignature { get; set; }
        /// <summary>
        /// Because the default value is None (0), a new ElectronicSignature reports None until
        /// Status is set.
        /// </summary>
        public SignatureStatus Status { get; set; }
    }

    public class ChemometricMethodData
    {
        public ChemometricMethodParametersInfo Method { get; set; }
        public string Author { get; set; }
        public DateTime CreationDate { get; set; }
    }

    public class CustomMethodData
    {
        public CustomMethodParametersInfo Method { get; set; }
        public string Author { get; set; }
        public DateTime CreationDate { get; set; }
    }

    public class KineticsMethodData
    {
        public KineticsMethodParametersInfo Method { get; set; }
        public string Author { get; set; }
        public DateTime CreationDate { get; set; }
    }

    public class ProteinMethodData
    {
        public Guid MethodId { get; set; }
        public string Name { get; set; }
        public string ProteinSubType { get; set; }
        public double ExtCoeff { get; set; }
        public double MolWeight { get; set; }
        public double ExtCoeff1000 { get; set; }
        public string Description { get; set; }
        public string Author { get; set; }
        public DateTime CreationDate { get; set; }
    }

    public class DyeData
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public double Coefficient { get; set; }
        public double WaveLength { get; set; }
        public string Unit { get; set; }
        public double Correction260 { get; set; }
        public double Correction280 { get; set; }
        public bool IsLocked { get; set; }
        public bool IsActive { get; set; }
        public bool IsDefault { get; set; }
        public int Sequence { get; set; }
    }

    public class MicroArrayData
    {
        public Guid MicroArrayId { get; set; }
        public string Name { get; set; }
        public string ProteinSubType { get; set; }
        public double ExtCoeff { get; set; }
        public double MolWeight { get; set; }
        public double ExtCoeff1000 { get; set; }
        public string Description { get; set; }
    }

    /// <summary>
    /// This object is serialized whole into one text column. Renaming or retyping one of its
    /// properties changes how previously stored text is read back.
    /// </summary>
    public class ColorimetricsStandardData
    {
        public Guid StandardDataId { get; set; }
        public List<ColorimetricStandardDataInfo> StandardDataInfos { get; set; }
        public string Author { get; set; }
        public DateTime CreationDate { get; set; }
    }

    public class ColorimetricStandardDataInfo
    {
        public double AvgAbs { get; set; }
        public double ReplicateAbs { get; set; }
        public int ReplicateNumber { get; set; }
        public double Concentration { get; set; }
        public string CurveType { get; set; }
        public Guid StandardId { get; set; }
    }

    public enum SignatureStatus
    {
        None,
        NotSigned,
        Valid,
        Invalid
    }

    /// <summary>
    /// Mapped as DigitalSignature.Type. NHibernate stores an enum by its numeric value by default,
    /// so DyeMethod is saved as 3 and the order of these values must stay fixed.
    /// </summary>
    public enum SignatureType
    {
        Experiment,
        CustomMethod,
        ProteinMethod,
        DyeMethod
    }
}
