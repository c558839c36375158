// Stand-in for DataStorage.Schema of the instrument's own data store: the table rows that the
// data engine fills for the SQL-script export (Measurement, Tags, Groups and GroupData tables).
using System;
using System.Collections.Generic;

namespace DataStorage.Schema
{
    public class MeasurementTableRow
    {
        public MeasurementTableRow(Guid id)
        {
            Id = id;
        }

        public Guid Id { get; private set; }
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
        public Dictionary<string, object> Blob { get; set; }
    }

    public class TagsTableRow
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public string Label { get; set; }
        public Guid MeasurementId { get; set; }
        public string Tags { get; set; }
    }

    public class GroupsTableRow
    {
        public Guid Id { get; set; }
        public Guid GroupId { get; set; }
        public Guid GroupDataId { get; set; }
        public string GroupKey { get; set; }
        public string ItemSpecificData { get; set; }
        public Guid MeasurementId { get; set; }
    }

    public class GroupDataTableRow
    {
        public Guid Id { get; set; }
        public string BlobData { get; set; }
    }
}
