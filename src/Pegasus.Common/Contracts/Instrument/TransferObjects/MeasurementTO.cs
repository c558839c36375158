/*
 * Carries one measurement as settable properties and is the item type of
 * ColorimetricsStandardExperimentSetupResultEvent.StandardMeasurments. It matches
 * MeasurementTableRow field for field, except that Blob stays raw bytes here where the row holds a
 * dictionary, and SampleName and LongestPedestalPathlength exist only here.
 */
using System;

namespace Pegasus.Common.Contracts.Instrument.TransferObjects
{
    public class MeasurementTO
    {
        public Guid Id { get; set; }
        public Guid ExperimentId { get; set; }
        public Guid BlankId { get; set; }
        public string AppType { get; set; }
        public string AppTypeSearchable { get; set; }
        public long DateTime { get; set; }
        public string MeasurementType { get; set; }
        public string WibStatus { get; set; }
        public int WibTypes { get; set; }
        public Guid ExperimentSetupId { get; set; }
        public float Concentration { get; set; }
        public string ExperimentName { get; set; }
        public string BenchSerialNumber { get; set; }
        public byte[] Blob { get; set; }
        public string SampleName { get; set; }
        public int LongestPedestalPathlength { get; set; }
    }
}
