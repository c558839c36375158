/*
 * Defines the messages that carry analysis outcomes. An AnalysisAlertEvent carries the
 * measurement, a success flag and a list of metadata entries. Each entry pairs an
 * AnalysisMetaDataType value with deconvolution results and WIB data.
 */
using System;
using System.Collections.Generic;
using Pegasus.Common.Contracts.Instrument.TransferObjects;

namespace Pegasus.Common.Contracts.AnalysisEngine
{
    /// <summary>
    /// This is a marker interface with no members.
    /// </summary>
    public interface IAnalysisAlertEvent
    {
    }

    public class AnalysisAlertEvent : IAnalysisAlertEvent
    {
        public Guid CorrelationId { get; set; }
        public Guid MeasurementId { get; set; }
        public MeasurementTO Measurement { get; set; }
        public bool IsSucceeded { get; set; }
        public List<AnalysisAlertMetaData> AlertMetaDataList { get; set; }
    }

    public class AnalysisAlertMetaData
    {
        public AnalysisMetaDataType MetaDataType { get; set; }
        public List<DeconvolutionResult> DeconvolutionResults { get; set; }
        public WibMetaData WibMetaData { get; set; }
    }

    public class WibMetaData
    {
        public string AnalysisType { get; set; }
        public string ComponentName { get; set; }
        public Guid MeasurementId { get; set; }
        public string HelpStatus { get; set; }
    }

    public class DeconvolutionResult
    {
        public Guid MeasurementId { get; set; }
        public string ComponentName { get; set; }
        public string HelpStatus { get; set; }
        /// <summary>
        /// HelpLevels, Spectra and Results are all loosely typed maps from string keys to object
        /// values.
        /// </summary>
        public Dictionary<string, object> HelpLevels { get; set; }
        public Dictionary<string, object> Spectra { get; set; }
        public Dictionary<string, object> Results { get; set; }
    }

    /// <summary>
    /// The values number from 0 to 4 in declaration order. Wherever they are stored or sent as
    /// numbers, reordering them changes what those numbers mean.
    /// </summary>
    public enum AnalysisMetaDataType
    {
        DeconvolutionResult,
        DeconvolutionDnaRnaResult,
        ContaminantMetaData,
        DnaRnaMetaData,
        WibMetaData
    }
}
