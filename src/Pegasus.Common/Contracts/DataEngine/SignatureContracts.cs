/*
 * Defines electronic signature messages: sign and verify requests for experiments, custom methods,
 * protein methods and dye methods, plus signature import and export. Sign commands name a record,
 * a signer and a reason. Signed replies return signature bytes, a signing time and an EventId.
 * Verified replies return an ElectronicSignature. Each kind of record has its own command and
 * reply types, so handlers keyed by message type stay separate even where the shapes are
 * identical.
 */
using System;
using System.Collections.Generic;

namespace Pegasus.Common.Contracts.DataEngine
{
    public interface IExperimentSignCommand
    {
        Guid CorrelationId { get; }
        /// <summary>
        /// RecordId names the record to sign, while Signer and Reason are recorded with the
        /// signature.
        /// </summary>
        Guid RecordId { get; }
        string Signer { get; }
        string Reason { get; }
    }

    public class ExperimentSignCommand : IExperimentSignCommand
    {
        public Guid CorrelationId { get; set; }
        public Guid RecordId { get; set; }
        public string Signer { get; set; }
        public string Reason { get; set; }
    }

    public interface IExperimentsSignCommand
    {
        Guid CorrelationId { get; }
        /// <summary>
        /// Signs many records in one command, but ExperimentsSignedEvent returns a single
        /// IsSucceeded and SignedTime for the whole batch, with no result for each record.
        /// </summary>
        List<Guid> RecordIds { get; }
        string Signer { get; }
        string Reason { get; }
    }

    public class ExperimentsSignCommand : IExperimentsSignCommand
    {
        public Guid CorrelationId { get; set; }
        public List<Guid> RecordIds { get; set; }
        public string Signer { get; set; }
        public string Reason { get; set; }
    }

    public interface IExperimentVerifyCommand
    {
        Guid CorrelationId { get; }
        /// <summary>
        /// Verification needs only the record id; the result comes back as an ElectronicSignature
        /// in ExperimentVerifiedEvent.
        /// </summary>
        Guid RecordId { get; }
    }

    public class ExperimentVerifyCommand : IExperimentVerifyCommand
    {
        public Guid CorrelationId { get; set; }
        public Guid RecordId { get; set; }
    }

    public interface ISignatureExportCommand
    {
        Guid CorrelationId { get; }
        /// <summary>
        /// ParentId links the signature to the signed record, and SignatureId identifies the
        /// signature itself.
        /// </summary>
        Guid ParentId { get; }
        Guid SignatureId { get; }
        string Signer { get; }
        string Reason { get; }
        /// <summary>
        /// SignedTime travels with the signature, so the time taken from the signature is kept
        /// rather than a time set by the receiver.
        /// </summary>
        DateTime SignedTime { get; }
    }

    public class SignatureExportCommand : ISignatureExportCommand
    {
        public Guid CorrelationId { get; set; }
        public Guid ParentId { get; set; }
        public Guid SignatureId { get; set; }
        public string Signer { get; set; }
        public string Reason { get; set; }
        public DateTime SignedTime { get; set; }
    }

    /// <summary>
    /// Has the same members as ISignatureExportCommand. Because it is a separate type, InProcessBus
    /// delivers import and export commands to different handler lists.
    /// </summary>
    public interface ISignatureImportCommand
    {
        Guid CorrelationId { get; }
        Guid ParentId { get; }
        Guid SignatureId { get; }
        string Signer { get; }
        string Reason { get; }
        DateTime SignedTime { get; }
    }

    public class SignatureImportCommand : ISignatureImportCommand
    {
        public Guid CorrelationId { get; set; }
        public Guid ParentId { get; set; }
        public Guid SignatureId { get; set; }
        public string Signer { get; set; }
        public string Reason { get; set; }
        public DateTime SignedTime { get; set; }
    }

    public interface ICustomMethodSignCommand
    {
        Guid CorrelationId { get; }
        Guid RecordId { get; }
        string Signer { get; }
        string Reason { get; }
    }

    public class CustomMethodSignCommand : ICustomMethodSignCommand
    {
        public Guid CorrelationId { get; set; }
        public Guid RecordId { get; set; }
        public string Signer { get; set; }
        public string Reason { get; set; }
    }

    public interface ICustomMethodSignatureImportCommand
    {
        Guid CorrelationId { get; }
        Guid RecordId { get; }
        /// <summary>
        /// One command can import several signature entries for the same record.
        /// </summary>
        List<SignatureEntry> Signatures { get; }
    }

    public class CustomMethodSignatureImportCommand : ICustomMethodSignatureImportCommand
    {
        public Guid CorrelationId { get; set; }
        public Guid RecordId { get; set; }
        public List<SignatureEntry> Signatures { get; set; }
    }

    public interface ICustomMethodVerifyCommand
    {
        Guid CorrelationId { get; }
        Guid RecordId { get; }
    }

    public class CustomMethodVerifyCommand : ICustomMethodVerifyCommand
    {
        public Guid CorrelationId { get; set; }
        public Guid RecordId { get; set; }
    }

    public interface IVerifyImportingCustomMethodCommand
    {
        Guid CorrelationId { get; }
        /// <summary>
        /// Carries the method data together with a string Signature, to be checked before the
        /// method is imported. The signed replies, by contrast, hold signatures as byte arrays.
        /// </summary>
        CustomMethodData CustomMethodData { get; }
        string Signature { get; }
        Guid RecordId { get; }
    }

    public class VerifyImportingCustomMethodCommand : IVerifyImportingCustomMethodCommand
    {
        public Guid CorrelationId { get; set; }
        public CustomMethodData CustomMethodData { get; set; }
        public string Signature { get; set; }
        public Guid RecordId { get; set; }
    }

    public interface IProteinMethodSignCommand
    {
        Guid CorrelationId { get; }
        Guid RecordId { get; }
        string Signer { get; }
        string Reason { get; }
    }

    public class ProteinMethodSignCommand : IProteinMethodSignCommand
    {
        public Guid CorrelationId { get; set; }
        public Guid RecordId { get; set; }
        public string Signer { get; set; }
        public string Reason { get; set; }
    }

    public interface IProteinMethodVerifyCommand
    {
        Guid CorrelationId { get; }
        Guid RecordId { get; }
    }

    public class ProteinMethodVerifyCommand : IProteinMethodVerifyCommand
    {
        public Guid CorrelationId { get; set; }
        public Guid RecordId { get; set; }
    }

    public interface IDyeMethodSignCommand
    {
        Guid CorrelationId { get; }
        Guid RecordId { get; }
        string Signer { get; }
        string Reason { get; }
    }

    public class DyeMethodSignCommand : IDyeMethodSignCommand
    {
        public Guid CorrelationId { get; set; }
        public Guid RecordId { get; set; }
        public string Signer { get; set; }
        public string Reason { get; set; }
    }

    public interface IDyeMethodVerifyCommand
    {
        Guid CorrelationId { get; }
        Guid RecordId { get; }
    }

    public class DyeMethodVerifyCommand : IDyeMethodVerifyCommand
    {
        public Guid CorrelationId { get; set; }
        public Guid RecordId { get; set; }
    }

    public interface IExperimentSignedEvent
    {
    }

    public class ExperimentSignedEvent : IExperimentSignedEvent
    {
        public bool IsSucceeded { get; set; }
        public Guid CorrelationId { get; set; }
        public Guid RecordId { get; set; }
        /// <summary>
        /// EventId is a separate Guid from both CorrelationId and RecordId.
        /// </summary>
        public Guid EventId { get; set; }
        /// <summary>
        /// The signature is returned as raw bytes. Nothing here requires these bytes or
        /// ErrorMessage to be set for a given IsSucceeded value.
        /// </summary>
        public byte[] Signature { get; set; }
        public DateTime SignedTime { get; set; }
        public string Reason { get; set; }
        public string ErrorMessage { get; set; }
    }

    public interface IExperimentsSignedEvent
    {
    }

    public class ExperimentsSignedEvent : IExperimentsSignedEvent
    {
        public bool IsSucceeded { get; set; }
        public Guid CorrelationId { get; set; }
        public DateTime SignedTime { get; set; }
        public string Reason { get; set; }
    }

    public interface IExperimentVerifiedEvent
    {
    }

    public class ExperimentVerifiedEvent : IExperimentVerifiedEvent
    {
        public bool IsSucceeded { get; set; }
        public Guid CorrelationId { get; set; }
        public Guid RecordId { get; set; }
        /// <summary>
        /// Verification returns the stored ElectronicSignature object instead of a plain flag.
        /// </summary>
        public ElectronicSignature ElectronicSignature { get; set; }
        public string ErrorMessage { get; set; }
    }

    public interface ICustomMethodSignedEvent
    {
    }

    public class CustomMethodSignedEvent : ICustomMethodSignedEvent
    {
        public bool IsSucceeded { get; set; }
        public Guid CorrelationId { get; set; }
        public Guid RecordId { get; set; }
        public Guid EventId { get; set; }
        public byte[] Signature { get; set; }
        public DateTime SignedTime { get; set; }
        public string Reason { get; set; }
        public string ErrorMessage { get; set; }
        /// <summary>
        /// Unlike the other signed replies, this one also returns the full list of signature
        /// entries.
        /// </summary>
        public List<SignatureEntry> Signatures { get; set; }
    }

    public interface ICustomMethodSignatureImportedEvent
    {
    }

    public class CustomMethodSignatureImportedEvent : ICustomMethodSignatureImportedEvent
    {
        public bool IsSucceeded { get; set; }
        public Guid CorrelationId { get; set; }
        public Guid RecordId { get; set; }
        public Guid EventId { get; set; }
        public byte[] Signature { get; set; }
        public List<SignatureEntry> Signatures { get; set; }
        public DateTime SignedTime { get; set; }
        /// <summary>
        /// This import reply has no ErrorMessage, so a failure is reported only through
        /// IsSucceeded.
        /// </summary>
        public string Reason { get; set; }
    }

    public interface ICustomMethodVerifiedEvent
    {
    }

    public class CustomMethodVerifiedEvent : ICustomMethodVerifiedEvent
    {
        public bool IsSucceeded { get; set; }
        public Guid CorrelationId { get; set; }
        public Guid RecordId { get; set; }
        public ElectronicSignature ElectronicSignature { get; set; }
        public string ErrorMessage { get; set; }
    }

    public interface IImportingCustomMethodVerifiedEvent
    {
    }

    public class ImportingCustomMethodVerifiedEvent : IImportingCustomMethodVerifiedEvent
    {
        public Guid CorrelationId { get; set; }
        /// <summary>
        /// The reply has no RecordId, so pairing it with its command depends on the CorrelationId
        /// alone.
        /// </summary>
        public bool IsSucceeded { get; set; }
    }

    public interface IProteinMethodSignedEvent
    {
    }

    /// <summary>
    /// Has the same shape as ExperimentSignedEvent, kept as its own type so that protein method
    /// replies reach only their own handlers.
    /// </summary>
    public class ProteinMethodSignedEvent : IProteinMethodSignedEvent
    {
        public bool IsSucceeded { get; set; }
        public Guid CorrelationId { get; set; }
        public Guid RecordId { get; set; }
        public Guid EventId { get; set; }
        public byte[] Signature { get; set; }
        public DateTime SignedTime { get; set; }
        public string Reason { get; set; }
        public string ErrorMessage { get; set; }
    }

    public interface IProteinMethodVerifiedEvent
    {
    }

    public class ProteinMethodVerifiedEvent : IProteinMethodVerifiedEvent
    {
        public bool IsSucceeded { get; set; }
        public Guid CorrelationId { get; set; }
        public Guid RecordId { get; set; }
        public ElectronicSignature ElectronicSignature { get; set; }
        public string ErrorMessage { get; set; }
    }

    public interface IDyeMethodSignedEvent
    {
    }

    /// <summary>
    /// Has the same shape as ProteinMethodSignedEvent, kept separate so that dye method replies
    /// reach only dye handlers.
    /// </summary>
    public class DyeMethodSignedEvent : IDyeMethodSignedEvent
    {
        public bool IsSucceeded { get; set; }
        public Guid CorrelationId { get; set; }
        public Guid RecordId { get; set; }
        public Guid EventId { get; set; }
        public byte[] Signature { get; set; }
        public DateTime SignedTime { get; set; }
        public string Reason { get; set; }
        public string ErrorMessage { get; set; }
    }

    public interface IDyeMethodVerifiedEvent
    {
    }

    /// <summary>
    /// Verify replies for experiments, custom methods, protein methods and dye methods share this
    /// shape: a flag, the record id, the stored signature and an error text.
    /// </summary>
    public class DyeMethodVerifiedEvent : IDyeMethodVerifiedEvent
    {
        public bool IsSucceeded { get; set; }
        public Guid CorrelationId { get; set; }
        public Guid RecordId { get; set; }
        public ElectronicSignature ElectronicSignature { get; set; }
        public string ErrorMessage { get; set; }
    }
}
