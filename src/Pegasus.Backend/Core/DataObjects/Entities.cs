/*
 * Declares the entity classes that NHibernate loads and saves through the mappings in Mappings.cs,
 * plus plain parameter classes that some entities keep whole in a single column. Every entity
 * member is virtual so that NHibernate can build proxy subclasses for lazy loading. Measurement is
 * the only entity with logic. It holds raw blob bytes and a lazily built dictionary view of them,
 * and whichever of the two was touched last decides what the Blob column receives at the next
 * save.
 */
using System;
using System.Collections.Generic;
using DataStorage.SharedObjects;
using Pegasus.Common.Contracts.DataEngine;
using Pegasus.Common.Utilities;

namespace Pegasus.Backend.Core.DataObjects
{
    /// <summary>
    /// A Measurement row links to its experiment only through the ExperimentId value. The
    /// Experiment side of that link is an inverse bag, so this column alone decides the link.
    /// </summary>
    public class Measurement
    {
        /// <summary>
        /// Raw bytes as last assigned, whether by NHibernate on load or by a caller. They are
        /// returned by Blob only while no dictionary view exists.
        /// </summary>
        private byte[] _blob;
        /// <summary>
        /// Null until BlobDictionary is read or set. Once it is present, it wins over _blob in the
        /// Blob getter, so edits made to the dictionary are what a flush writes.
        /// </summary>
        private Dictionary<string, object> _blobDictionary;

        public virtual Guid Id { get; set; }
        public virtual Guid ExperimentId { get; set; }
        public virtual Guid BlankId { get; set; }
        public virtual string AppType { get; set; }
        public virtual string AppTypeSearchable { get; set; }
        /// <summary>
        /// This is a plain long column, unlike the System.DateTime times on Experiment. Inside this
        /// class, the bare name DateTime in an expression refers to this property.
        /// </summary>
        public virtual long DateTime { get; set; }
        public virtual string MeasurementType { get; set; }
        public virtual string WibStatus { get; set; }
        public virtual int WibTypes { get; set; }
        public virtual Guid ExperimentSetupId { get; set; }
        public virtual double Concentration { get; set; }
        public virtual string ExperimentName { get; set; }
        public virtual string BenchSerialNumber { get; set; }
        public virtual string Label { get; set; }
        public virtual string SampleName { get; set; }
        public virtual string UserName { get; set; }

        /// <summary>The stored column: the bytes of <see cref="BlobDictionary"/>.</summary>
        public virtual byte[] Blob
        {
            // The dictionary is serialized again on every read, so each read returns fresh bytes.
            // For example, after a load, _blob holds the row's bytes and the dictionary is null,
            // so those bytes come back unchanged. Once BlobDictionary has been read and edited,
            // the edited dictionary is what is returned and saved.
            get { return _blobDictionary != null ? _blobDictionary.SerializeToBytes() : _blob; }
            set
            {
                _blob = value;
                // Dropping the view makes the next BlobDictionary read deserialize the new bytes
                // instead of returning entries that belong to the old ones.
                _blobDictionary = null;
            }
        }

        /// <summary>The dictionary view of <see cref="Blob"/>, kept until the blob is set again.</summary>
        public virtual Dictionary<string, object> BlobDictionary
        {
            // The bytes are deserialized only on the first read and then cached. Later reads
            // return the same instance, so edits made to it reach the Blob column at the next
            // flush.
            get { return _blobDictionary ?? (_blobDictionary = _blob.DeserializeDictionaryFromBytes()); }
            // Assigning a view replaces what Blob returns but leaves _blob untouched. Assigning
            // null therefore makes Blob fall back to the previously stored bytes.
            set { _blobDictionary = value; }
        }
    }

    public class Experiment
    {
        public virtual Guid Id { get; set; }
        public virtual string ExperimentName { get; set; }
        public virtual string ApplicationType { get; set; }
        public virtual string ApplicationSubType { get; set; }
        public virtual string SerialNumber { get; set; }
        public virtual string SoftwareVersion { get; set; }
        public virtual string FirmwareVersion { get; set; }
        public virtual string UserName { get; set; }
        public virtual int MeasurementCount { get; set; }
        public virtual DateTime StartTime { get; set; }
        public virtual DateTime EndTime { get; set; }
        public virtual DateTime FirstMeasurementTime { get; set; }
        public virtual DateTime LastMeasurementTime { get; set; }
        /// <summary>
        /// Both lists start empty, so a new Experiment can be filled without null checks. On load,
        /// NHibernate sets its own collections here.
        /// </summary>
        public virtual IList<Tag> Tags { get; set; } = new List<Tag>();
        public virtual IList<Measurement> Measurements { get; set; } = new List<Measurement>();
    }

    public class Tag
    {
        public virtual Guid Id { get; set; }
        public virtual string Name { get; set; }
        /// <summary>
        /// This list is not initialized, and TagMapping does not map it, so it stays null unless a
        /// caller sets it.
        /// </summary>
        public virtual IList<Experiment> Experiments { get; set; }
    }

    public class DigitalSignature
    {
        public virtual Guid Id { get; set; }
        public virtual Guid ParentId { get; set; }
        public virtual SignatureType Type { get; set; }
        public virtual string Signer { get; set; }
        public virtual string Reason { get; set; }
        public virtual DateTime SignedTime { get; set; }
        public virtual byte[] Signature { get; set; }
    }

    public class Setting
    {
        public virtual Guid Id { get; set; }
        public virtual string Name { get; set; }
        public virtual string Value { get; set; }
        public virtual Dictionary<string, object> BlobDictionary { get; set; }
    }

    public class ExperimentSetup
    {
        public virtual Guid Id { get; set; }
        public virtual string AppType { get; set; }
        public virtual Dictionary<string, object> BlobData { get; set; }
    }

    public class ChemometricMethod
    {
        public virtual Guid Id { get; set; }
        /// <summary>
        /// The whole parameter object is stored as JSV text in one column (see
        /// ChemometricMethodMapping), not as columns of its own.
        /// </summary>
        public virtual ChemometricMethodParametersInfo Method { get; set; }
        public virtual string Author { get; set; }
        public virtual DateTime CreationDate { get; set; }
    }

    public class CustomMethod
    {
        public virtual Guid Id { get; set; }
        public virtual CustomMethodParametersInfo Method { get; set; }
        public virtual string Author { get; set; }
        public virtual DateTime CreationDate { get; set; }
    }

    public class KineticsMethod
    {
        public virtual Guid Id { get; set; }
        public virtual KineticsMethodParametersInfo Method { get; set; }
        public virtual string Author { get; set; }
        public virtual DateTime CreationDate { get; set; }
    }

    public class ProteinMethod
    {
        public virtual Guid Id { get; set; }
        public virtual ProteinMethodParametersInfo Method { get; set; }
        public virtual string Author { get; set; }
        public virtual DateTime CreationDate { get; set; }
    }

    public class ColorimetricsStandardDataMethod
    {
        public virtual Guid Id { get; set; }
        /// <summary>
        /// The whole standard-data object, including its list of infos, is serialized into a single
        /// text column.
        /// </summary>
        public virtual ColorimetricsStandardData Method { get; set; }
        public virtual string Author { get; set; }
        public virtual DateTime CreationDate { get; set; }
    }

    public class Dye
    {
        public virtual Guid Id { get; set; }
        public virtual string Name { get; set; }
        public virtual double Coefficient { get; set; }
        public virtual double WaveLength { get; set; }
        public virtual string Unit { get; set; }
        public virtual double Correction260 { get; set; }
        public virtual double Correction280 { get; set; }
        public virtual bool IsLocked { get; set; }
        public virtual bool IsActive { get; set; }
        public virtual bool IsDefault { get; set; }
        public virtual int Sequence { get; set; }
    }

    public class MicroArray
    {
        public virtual Guid Id { get; set; }
        public virtual string Name { get; set; }
        public virtual double Coefficient { get; set; }
        public virtual double WaveLength { get; set; }
    }

    /// <summary>
    /// This is not an entity. ProteinMethodMapping stores it whole as JSV text, so its properties
    /// need no virtual modifier.
    /// </summary>
    public class ProteinMethodParametersInfo
    {
        public string Name { get; set; }
        public string ProteinSubType { get; set; }
        public double ExtCoeff { get; set; }
        public double MolWeight { get; set; }
        public double ExtCoeff1000 { get; set; }
        public string Description { get; set; }
    }

    public class MicroArrayParametersInfo
    {
        public string Name { get; set; }
        public string ProteinSubType { get; set; }
        public double ExtCoeff { get; set; }
        public double MolWeight { get; set; }
        public double ExtCoeff1000 { get; set; }
        public string Description { get; set; }
    }

    /// <summary>
    /// This is serialized whole into KineticsMethod's Method column, and MethodGroupDataId is its
    /// only field.
    /// </summary>
    public class KineticsMethodParametersInfo
    {
        public Guid MethodGroupDataId { get; set; }
    }
}
