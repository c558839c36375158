/*
 * Defines the experiment-level messages. Each command is a read-only interface paired with a
 * settable class: a sender fills the class and a receiver reads it through the interface. Each
 * reply is a settable class behind an empty marker interface. Both commands and replies carry a
 * CorrelationId Guid. Nothing here checks values, so unset fields keep their defaults: Guid.Empty,
 * DateTime.MinValue, 0 for counts and null for strings and lists.
 */
using System;
using System.Collections.Generic;
using Pegasus.Common.Contracts.BaseDefinitions;

namespace Pegasus.Common.Contracts.DataEngine
{
    /// <summary>
    /// Describes one experiment to create, with its run times and measurement summary. Only getters
    /// are exposed, so code that holds the interface cannot change the values.
    /// </summary>
    public interface IExperimentCreationCommand
    {
        Guid CorrelationId { get; }
        /// <summary>
        /// ExperimentId is a string here, while ExperimentExistsCommand and
        /// ExperimentNameTagsUpdateCommand key experiments by Guid, so a receiver that compares
        /// them has to convert between the two.
        /// </summary>
        string ExperimentId { get; }
        string ApplicationType { get; }
        string ApplicationSubType { get; }
        string SerialNumber { get; }
        string SoftwareVersion { get; }
        string FirmwareVersion { get; }
        /// <summary>
        /// StartTime, EndTime and the first and last measurement times are independent fields;
        /// nothing here keeps an order such as StartTime before EndTime.
        /// </summary>
        DateTime StartTime { get; }
        string ExperimentName { get; }
        DateTime EndTime { get; }
        DateTime FirstMeasurementTime { get; }
        DateTime LastMeasurementTime { get; }
        /// <summary>
        /// MeasurementCount is not checked against the measurement times, and 0 is also what an
        /// unset count reads as.
        /// </summary>
        int MeasurementCount { get; }
        string UserName { get; }
    }

    /// <summary>
    /// Any property the sender leaves unset is read through the interface as its type's default.
    /// </summary>
    public class ExperimentCreationCommand : IExperimentCreationCommand
    {
        public Guid CorrelationId { get; set; }
        public string ExperimentId { get; set; }
        public string ApplicationType { get; set; }
        public string ApplicationSubType { get; set; }
        public string SerialNumber { get; set; }
        public string SoftwareVersion { get; set; }
        public string FirmwareVersion { get; set; }
        public DateTime StartTime { get; set; }
        public string ExperimentName { get; set; }
        public DateTime EndTime { get; set; }
        public DateTime FirstMeasurementTime { get; set; }
        public DateTime LastMeasurementTime { get; set; }
        public int MeasurementCount { get; set; }
        public string UserName { get; set; }
    }

    public interface IExperimentsQueryCommand
    {
        Guid CorrelationId { get; }
        /// <summary>
        /// DateFilter is a non-nullable DateTime, so "no date" cannot be sent as null; an unset
        /// filter arrives as DateTime.MinValue.
        /// </summary>
        DateTime DateFilter { get; }
        string ApplicationFilter { get; }
        string TextFilterString { get; }
        /// <summary>
        /// Offset and PageSize have no bounds here: a negative offset or a zero page size passes
        /// through unchecked.
        /// </summary>
        int Offset { get; }
        int PageSize { get; }
    }

    public class ExperimentsQueryCommand : IExperimentsQueryCommand
    {
        public Guid CorrelationId { get; set; }
        public DateTime DateFilter { get; set; }
        public string ApplicationFilter { get; set; }
        public string TextFilterString { get; set; }
        public int Offset { get; set; }
        public int PageSize { get; set; }
    }

    public interface IExperimentExistsCommand
    {
        Guid CorrelationId { get; }
        /// <summary>
        /// ExperimentID is a Guid here, while QueryExpForExportCommand uses the same name with a
        /// string type.
        /// </summary>
        Guid ExperimentID { get; }
    }

    public class ExperimentExistsCommand : IExperimentExistsCommand
    {
        public Guid CorrelationId { get; set; }
        public Guid ExperimentID { get; set; }
    }

    public interface IExperimentNameTagsUpdateCommand
    {
        Guid CorrelationId { get; }
        Guid ExperimentId { get; }
        string NewExperimentName { get; }
        /// <summary>
        /// Tags is a whole list that travels with the new name, and it is null if the sender never
        /// sets it.
        /// </summary>
        List<string> Tags { get; }
        /// <summary>
        /// The measurement times and count are sent along with a name and tag change.
        /// </summary>
        DateTime LastMeasurementTime { get; }
        DateTime FirstMeasurementTime { get; }
        int MeasurementCount { get; }
    }

    public class ExperimentNameTagsUpdateCommand : IExperimentNameTagsUpdateCommand
    {
        public Guid CorrelationId { get; set; }
        public Guid ExperimentId { get; set; }
        public string NewExperimentName { get; set; }
        public List<string> Tags { get; set; }
        public DateTime LastMeasurementTime { get; set; }
        public DateTime FirstMeasurementTime { get; set; }
        public int MeasurementCount { get; set; }
    }

    public interface IExperimentsDeleteCommand
    {
        Guid CorrelationId { get; }
        /// <summary>
        /// A single command can name many experiments; an empty or null list is not rejected here.
        /// </summary>
        List<Guid> ExperimentIds { get; }
    }

    public class ExperimentsDeleteCommand : IExperimentsDeleteCommand
    {
        public Guid CorrelationId { get; set; }
        public List<Guid> ExperimentIds { get; set; }
    }

    public interface IQueryExpForExportCommand
    {
        Guid CorrelationId { get; }
        string ExperimentID { get; }
    }

    public class QueryExpForExportCommand : IQueryExpForExportCommand
    {
        public Guid CorrelationId { get; set; }
        public string ExperimentID { get; set; }
    }

    public interface IMeasurementBlobDataUpdateEvent
    {
        Guid CorrelationId { get; }
        Guid MeasurementId { get; }
        /// <summary>
        /// BlobData is typed as object, so the receiver has to know the concrete type in order to
        /// use it.
        /// </summary>
        object BlobData { get; }
    }

    public class MeasurementBlobDataUpdateEvent : IMeasurementBlobDataUpdateEvent
    {
        public Guid CorrelationId { get; set; }
        public Guid MeasurementId { get; set; }
        public object BlobData { get; set; }
    }

    /// <summary>
    /// An empty marker. The fields live on DatabaseUpdateEvent. InProcessBus.Dispatch matches
    /// handlers with IsInstanceOfType, so a handler subscribed to this interface also receives the
    /// class.
    /// </summary>
    public interface IDatabaseUpdateEvent
    {
    }

    public class DatabaseUpdateEvent : IDatabaseUpdateEvent
    {
        public Guid CorrelationId { get; set; }
        public bool IsSuccessful { get; set; }
        public string DetailedMessage { get; set; }
        /// <summary>
        /// UpdateCategory tells which kind of update the IsSuccessful and DetailedMessage values
        /// refer to.
        /// </summary>
        public EnumDatabaseUpdateCategory UpdateCategory { get; set; }
    }

    public interface IExperimentsQueryEvent
    {
    }

    public class ExperimentsQueryEvent : IExperimentsQueryEvent
    {
        public Guid CorrelationId { get; set; }
        public List<ExperimentDetails> ExperimentList { get; set; }
        /// <summary>
        /// TotalCount is separate from ExperimentList, so it can be larger than the number of
        /// experiments in one page.
        /// </summary>
        public int TotalCount { get; set; }
    }

    public interface IExperimentExistsEvent
    {
    }

    public class ExperimentExistsEvent : IExperimentExistsEvent
    {
        public Guid CorrelationId { get; set; }
        public bool ExperimentExists { get; set; }
        /// <summary>
        /// The ExperimentID is sent back with the flag, so a reply states which experiment the
        /// answer is about.
        /// </summary>
        public Guid ExperimentID { get; set; }
    }

    public interface IExperimentNameTagsUpdateEvent
    {
    }

    public class ExperimentNameTagsUpdateEvent : IExperimentNameTagsUpdateEvent
    {
        public Guid CorrelationId { get; set; }
        public bool IsDone { get; set; }
    }

    public interface IExperimentsDeleteEvent
    {
    }

    public class ExperimentsDeleteEvent : IExperimentsDeleteEvent
    {
        public Guid CorrelationId { get; set; }
        public bool IsDone { get; set; }
    }

    public interface IQueryExpForExportEvent
    {
    }

    public class QueryExpForExportEvent : IQueryExpForExportEvent
    {
        public Guid CorrelationId { get; set; }
        public string ExperimentID { get; set; }
        /// <summary>
        /// The experiment, its tags and its signatures come back as three separate strings, to be
        /// deserialized on their own.
        /// </summary>
        public string SerializedExperiment { get; set; }
        public string SerializedTags { get; set; }
        public string SerializedSignatures { get; set; }
    }
}
