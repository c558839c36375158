/*
 * Carries measurement, sample, blank, import and export requests along with their replies.
 * Commands are read-only interfaces over settable classes. Replies are settable classes behind
 * empty marker interfaces, except MeasurementUpdateEvent, which has no interface. Import and
 * export commands nest: an experiment-level command holds lists of per-measurement and
 * per-signature commands, and each of those has its own CorrelationId. No type here checks its own
 * contents.
 */
using System;
using System.Collections.Generic;
using Pegasus.Common.Constants;
using Pegasus.Common.Contracts.AnalysisEngine;
using Pegasus.Common.Contracts.Instrument.TransferObjects;

namespace Pegasus.Common.Contracts.DataEngine
{
    public interface IMeasurementQueryCommand
    {
        Guid CorrelationId { get; }
        Guid ExperimentId { get; }
    }

    public class MeasurementQueryCommand : IMeasurementQueryCommand
    {
        public Guid CorrelationId { get; set; }
        public Guid ExperimentId { get; set; }
    }

    public interface ISamplesDeleteCommand
    {
        Guid CorrelationId { get; }
        /// <summary>
        /// SampleIds and ExperimentId travel together, but nothing here checks that the samples
        /// belong to that experiment.
        /// </summary>
        List<Guid> SampleIds { get; }
        Guid ExperimentId { get; }
    }

    public class SamplesDeleteCommand : ISamplesDeleteCommand
    {
        public Guid CorrelationId { get; set; }
        public List<Guid> SampleIds { get; set; }
        public Guid ExperimentId { get; set; }
    }

    public interface ISampleNameUpdateCommand
    {
        Guid CorrelationId { get; }
        /// <summary>
        /// The target is named by the generic Id, which this type reads as a sample.
        /// </summary>
        Guid Id { get; }
        string SampleName { get; }
    }

    public class SampleNameUpdateCommand : ISampleNameUpdateCommand
    {
        public Guid CorrelationId { get; set; }
        public Guid Id { get; set; }
        public string SampleName { get; set; }
    }

    public interface IExperimentNameUpdateCommand
    {
        Guid CorrelationId { get; }
        /// <summary>
        /// Renames by Id only; unlike ExperimentNameTagsUpdateCommand, it carries no tags or
        /// measurement summary.
        /// </summary>
        Guid Id { get; }
        string NewExperimentName { get; }
    }

    public class ExperimentNameUpdateCommand : IExperimentNameUpdateCommand
    {
        public Guid CorrelationId { get; set; }
        public Guid Id { get; set; }
        public string NewExperimentName { get; set; }
    }

    public interface IBlankDeleteCommand
    {
        Guid CorrelationId { get; }
        Guid ExperimentId { get; }
    }

    public class BlankDeleteCommand : IBlankDeleteCommand
    {
        public Guid CorrelationId { get; set; }
        public Guid ExperimentId { get; set; }
    }

    public interface IMeasurementSavingRequestCommand
    {
        Guid CorrelationId { get; }
        /// <summary>
        /// The whole measurement transfer object travels inside the command.
        /// </summary>
        MeasurementTO MeasurementTO { get; }
        string UserName { get; }
        /// <summary>
        /// AdditionalInfo is a free string map and is null if the sender never sets it.
        /// </summary>
        Dictionary<string, string> AdditionalInfo { get; }
        /// <summary>
        /// A nullable bool has three states: null is distinct from false, and the receiver decides
        /// what an unset value means.
        /// </summary>
        bool? RemoveOldMeasurementsRequired { get; }
    }

    public class MeasurementSavingRequestCommand : IMeasurementSavingRequestCommand
    {
        public Guid CorrelationId { get; set; }
        public MeasurementTO MeasurementTO { get; set; }
        public string UserName { get; set; }
        public Dictionary<string, string> AdditionalInfo { get; set; }
        public bool? RemoveOldMeasurementsRequired { get; set; }
    }

    public interface IExperimentImportCommand
    {
        Guid CorrelationId { get; }
        /// <summary>
        /// experiment and tagCmd are typed as interfaces, so any implementation can be assigned.
        /// ExperimentCreationCommand and ExperimentNameTagsUpdateCommand are the implementations in
        /// this namespace.
        /// </summary>
        IExperimentCreationCommand experiment { get; }
        IExperimentNameTagsUpdateCommand tagCmd { get; }
        /// <summary>
        /// Each nested command carries its own CorrelationId, which is separate from the outer
        /// command's.
        /// </summary>
        List<IMeasurementImportCommand> MeasurementCmds { get; }
        List<ISignatureImportCommand> SignatureImportCmds { get; }
    }

    public class ExperimentImportCommand : IExperimentImportCommand
    {
        public Guid CorrelationId { get; set; }
        public IExperimentCreationCommand experiment { get; set; }
        public IExperimentNameTagsUpdateCommand tagCmd { get; set; }
        public List<IMeasurementImportCommand> MeasurementCmds { get; set; }
        public List<ISignatureImportCommand> SignatureImportCmds { get; set; }
    }

    public interface IMeasurementImportCommand
    {
        Guid CorrelationId { get; }
        MeasurementTO MeasurementTO { get; }
        /// <summary>
        /// Unlike the other command interfaces, UserName has a setter here, so code that holds only
        /// the interface can overwrite it.
        /// </summary>
        string UserName { get; set; }
    }

    public class MeasurementImportCommand : IMeasurementImportCommand
    {
        public Guid CorrelationId { get; set; }
        public MeasurementTO MeasurementTO { get; set; }
        public string UserName { get; set; }
    }

    public interface IExperimentExportCommand
    {
        Guid CorrelationId { get; }
        Guid ExperimentId { get; }
        /// <summary>
        /// Export commands mirror import: one experiment Guid plus nested per-measurement and
        /// per-signature commands.
        /// </summary>
        List<IMeasurementExportCommand> MeasurementExportCmds { get; }
        List<ISignatureExportCommand> SignatureExportCmds { get; }
    }

    public class ExperimentExportCommand : IExperimentExportCommand
    {
        public Guid CorrelationId { get; set; }
        public Guid ExperimentId { get; set; }
        public List<IMeasurementExportCommand> MeasurementExportCmds { get; set; }
        public List<ISignatureExportCommand> SignatureExportCmds { get; set; }
    }

    public interface IMeasurementExportCommand
    {
        Guid CorrelationId { get; }
        MeasurementTO MeasurementTO { get; }
    }

    public class MeasurementExportCommand : IMeasurementExportCommand
    {
        public Guid CorrelationId { get; set; }
        public MeasurementTO MeasurementTO { get; set; }
    }

    public interface IMeasurementDeconUpdateCommand
    {
        Guid CorrelationId { get; }
        Guid MeasurementId { get; }
        /// <summary>
        /// Deconvolution results are keyed by string, so one command can carry several results for
        /// the same measurement.
        /// </summary>
        Dictionary<string, DeconvolutionResult> AnalysisResults { get; }
        /// <summary>
        /// Alert metadata travels beside the results; null is possible if it is not set.
        /// </summary>
        List<AnalysisAlertMetaData> AlertMetaDataList { get; }
    }

    public class MeasurementDeconUpdateCommand : IMeasurementDeconUpdateCommand
    {
        public Guid CorrelationId { get; set; }
        public Guid MeasurementId { get; set; }
        public Dictionary<string, DeconvolutionResult> AnalysisResults { get; set; }
        public List<AnalysisAlertMetaData> AlertMetaDataList { get; set; }
    }

    public interface IMeasurementQueryEvent
    {
    }

    public class MeasurementQueryEvent : IMeasurementQueryEvent
    {
        public Guid CorrelationId { get; set; }
        /// <summary>
        /// A null MeasurementResults and an empty list are different values to a receiver.
        /// </summary>
        public List<MeasurementTO> MeasurementResults { get; set; }
        /// <summary>
        /// IsSucceeded defaults to true. A reply built without touching it reports success, so a
        /// failure path has to set it to false and fill ErrorInfo.
        /// </summary>
        public bool IsSucceeded { get; set; } = true;
        public ErrorInfo ErrorInfo { get; set; }
    }

    public interface ISampleDeleteEvent
    {
    }

    public class SampleDeleteEvent : ISampleDeleteEvent
    {
        public Guid CorrelationId { get; set; }
        public bool IsDone { get; set; }
    }

    public interface ISampleNameUpdateEvent
    {
    }

    public class SampleNameUpdateEvent : ISampleNameUpdateEvent
    {
        public Guid CorrelationId { get; set; }
        public bool IsDone { get; set; }
        /// <summary>
        /// The old and new names are both returned, so a receiver can show the change without
        /// looking it up again.
        /// </summary>
        public string OldName { get; set; }
        public string NewName { get; set; }
    }

    public interface IExperimentNameUpdateEvent
    {
    }

    public class ExperimentNameUpdateEvent : IExperimentNameUpdateEvent
    {
        public Guid CorrelationId { get; set; }
        public bool IsDone { get; set; }
        public string OldName { get; set; }
        public string NewName { get; set; }
    }

    public interface IBlankDeleteEvent
    {
    }

    public class BlankDeleteEvent : IBlankDeleteEvent
    {
        public Guid CorrelationId { get; set; }
        public bool IsDone { get; set; }
    }

    public interface IMeasurementSavingResultsEvent
    {
    }

    public class MeasurementSavingResultsEvent : IMeasurementSavingResultsEvent
    {
        public Guid CorrelationId { get; set; }
        /// <summary>
        /// The reply names the experiment the measurement was saved under, beside the IsSaved flag.
        /// </summary>
        public Guid ExperimentId { get; set; }
        public bool IsSaved { get; set; }
    }

    public interface IExperimentImportEvent
    {
    }

    public class ExperimentImportEvent : IExperimentImportEvent
    {
        /// <summary>
        /// IsSaved and IsSucceeded are separate flags; nothing here links them or ErrorMessage to
        /// each other.
        /// </summary>
        public bool IsSaved { get; set; }
        public bool IsSucceeded { get; set; }
        public Guid CorrelationId { get; set; }
        public Guid ExperimentId { get; set; }
        public string ErrorMessage { get; set; }
    }

    public interface IExperimentExportEvent
    {
    }

    public class ExperimentExportEvent : IExperimentExportEvent
    {
        /// <summary>
        /// Has the same shape as ExperimentImportEvent but is a distinct type, so handlers keyed by
        /// type do not receive both.
        /// </summary>
        public bool IsSaved { get; set; }
        public bool IsSucceeded { get; set; }
        public Guid CorrelationId { get; set; }
        public Guid ExperimentId { get; set; }
        public string ErrorMessage { get; set; }
    }

    public interface IMeasurementImportEvent
    {
    }

    public class MeasurementImportEvent : IMeasurementImportEvent
    {
        public Guid CorrelationId { get; set; }
        public bool IsSaved { get; set; }
    }

    public interface IMeasurementExportEvent
    {
    }

    public class MeasurementExportEvent : IMeasurementExportEvent
    {
        public Guid CorrelationId { get; set; }
        public bool IsSaved { get; set; }
    }

    /// <summary>
    /// Has no marker interface, so with InProcessBus a handler must subscribe to this class itself
    /// or to a base type it derives from.
    /// </summary>
    public class MeasurementUpdateEvent
    {
        public Guid CorrelationId { get; set; }
        public bool IsSucceeded { get; set; }
        public string ErrorMessage { get; set; }
    }
}
