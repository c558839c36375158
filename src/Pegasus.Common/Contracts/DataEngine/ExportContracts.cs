/*
 * Defines the export request and its reply. The request says which experiment to export and which
 * export types to produce. The reply returns a success flag, the exported content and the file
 * names.
 */
using System;
using System.Collections.Generic;

namespace Pegasus.Common.Contracts.DataEngine
{
    public interface IExportCommand
    {
        Guid CorrelationId { get; }
        ExportDataParameter ExportDataParameter { get; }
    }

    public class ExportCommand : IExportCommand
    {
        public Guid CorrelationId { get; set; }
        public ExportDataParameter ExportDataParameter { get; set; }
    }

    public class ExportDataParameter
    {
        /// <summary>
        /// Several export types can be requested in one command; the list is null if never set.
        /// </summary>
        public List<string> ExportTypes { get; set; }
        public string ExperimentId { get; set; }
        public string ApplicationMajorType { get; set; }
        public string ApplicationType { get; set; }
    }

    public interface IExportedEvent
    {
    }

    public class ExportedEvent : IExportedEvent
    {
        public bool IsExported { get; set; }
        public Guid CorrelationId { get; set; }
        /// <summary>
        /// ExportedData maps string keys to lists of strings, and IndividualFilenames is a separate
        /// list beside it.
        /// </summary>
        public Dictionary<string, List<string>> ExportedData { get; set; }
        public List<string> IndividualFilenames { get; set; }
    }
}
