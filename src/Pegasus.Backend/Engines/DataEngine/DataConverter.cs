/*
 * Converts measurement data between the MeasurementTO transfer object, the in-memory Measurement
 * and the MeasurementTableRow row type, and makes copies of the last two without their blob
 * contents. CreateFrom and ReverseCreateFrom go in opposite directions between MeasurementTO and
 * Measurement. The transfer object carries the blob as bytes, while Measurement holds it as a
 * dictionary. TableRowFromMeasurement builds the row from that dictionary. Every method is static,
 * keeps no state and returns a new object, so the calls need no particular order.
 */
using System;
using System.Collections.Generic;
using Pegasus.Common.Contracts.Instrument.TransferObjects;
using Pegasus.Backend.Core.DataObjects;
using DataStorage.Schema;
using Pegasus.Common.Constants;
using AnalysisEngine.Objects;
using Pegasus.Common.Utilities;
using Pegasus.Common.Contracts.DataEngine.TransferObjects;

namespace Pegasus.Backend.Engines.DataEngine
{
    public static class DataConverter
    {
        /// <summary>
        /// SampleName fills both Label and SampleName here, and Label may be replaced from the blob
        /// below.
        /// </summary>
        public static Measurement CreateFrom(MeasurementTO measurementTo)
        {
            var measurement = new Measurement
            {
                Id = measurementTo.Id,
                ExperimentId = measurementTo.ExperimentId,
                BlankId = measurementTo.BlankId,
                AppType = measurementTo.AppType,
                AppTypeSearchable = measurementTo.AppTypeSearchable,
                DateTime = measurementTo.DateTime,
                MeasurementType = measurementTo.MeasurementType,
                WibStatus = measurementTo.WibStatus,
                WibTypes = measurementTo.WibTypes,
                ExperimentSetupId = measurementTo.ExperimentSetupId,
                Concentration = measurementTo.Concentration,
                ExperimentName = measurementTo.ExperimentName,
                BenchSerialNumber = measurementTo.BenchSerialNumber,
                BlobDictionary = measurementTo.Blob.DeserializeDictionaryFromBytes(),
                Label = measurementTo.SampleName,
                SampleName = measurementTo.SampleName,
            };

            // The transfer object's LongestPedestalPathlength always overrides any value already
            // in the blob. It is added when absent and overwritten when present, so the dictionary
            // carries it into any table row built from this measurement.
            if (measurement.BlobDictionary.ContainsKey("LongestPedestalPathlength") == false)
            {
                measurement.BlobDictionary.Add("LongestPedestalPathlength",
                    measurementTo.LongestPedestalPathlength);
            }
            else
            {
                measurement.BlobDictionary["LongestPedestalPathlength"] =
                    measurementTo.LongestPedestalPathlength;
            }

            // A SampleName entry in the blob takes precedence for Label only, while SampleName
            // keeps the transfer object's value. ToString throws if that entry's value is null.
            if (measurement.BlobDictionary.ContainsKey("SampleName"))
            {
                measurement.Label = measurement.BlobDictionary["SampleName"].ToString();
            }
            return measurement;
        }

        /// <summary>
        /// Blob is taken from Measurement.Blob rather than from BlobDictionary, and the pathlength
        /// is read back out of the dictionary separately.
        /// </summary>
        public static MeasurementTO ReverseCreateFrom(Measurement measurement)
        {
            // Concentration is narrowed to float, so precision beyond float is lost on the way
            // out.
            var measurementTransferObject = new MeasurementTO
            {
                Id = measurement.Id,
                ExperimentId = measurement.ExperimentId,
                BlankId = measurement.BlankId,
                AppType = measurement.AppType,
                AppTypeSearchable = measurement.AppTypeSearchable,
                DateTime = measurement.DateTime,
                MeasurementType = measurement.MeasurementType,
                WibStatus = measurement.WibStatus,
                WibTypes = measurement.WibTypes,
                ExperimentSetupId = measurement.ExperimentSetupId,
                Concentration = (float)measurement.Concentration,
                ExperimentName = measurement.ExperimentName,
                BenchSerialNumber = measurement.BenchSerialNumber,
                Blob = measurement.Blob,
                SampleName = measurement.SampleName,
            };

            if (measurement.BlobDictionary.ContainsKey("LongestPedestalPathlength"))
            {
                // The value is turned into text and parsed as an int. A stored 1 round-trips as 1,
                // but a fractional value such as 0.5 throws a FormatException, and a null entry
                // throws at ToString, instead of being rounded or skipped.
                measurementTransferObject.LongestPedestalPathlength =
                    int.Parse(measurement.BlobDictionary["LongestPedestalPathlength"].ToString());
            }

            return measurementTransferObject;
        }

        public static MeasurementTableRow TableRowFromMeasurement(Measurement measurement, string experimentapptype)
        {
            // Blank measurements get Guid.Empty as the row id, so every blank row has the same id.
            // All other types keep their own Id.
            Guid measurementId = (measurement.MeasurementType == "Blank") ? Guid.Empty : measurement.Id;
            // The base app type is the text before the first '^'. For example, "ProteinA280^X"
            // gives "ProteinA280", and a value without '^' is used whole. A null AppType throws at
            // Contains.
            var apptype = measurement.AppType.Contains("^") ? measurement.AppType.Split('^')?[0] : measurement.AppType;
            string apptypesearchable = measurement.AppTypeSearchable;
            // For these two base names the searchable field becomes the base name itself. Every
            // other app type keeps AppTypeSearchable as stored.
            if (apptype == "MicroArray" || apptype == "ProteinA280")
            {
                apptypesearchable = apptype;
            }
            // AppType comes from experimentapptype when the caller passes one. Otherwise it is
            // rebuilt as "AppType^AppTypeSearchable" from the raw values, not from the adjusted
            // searchable name. The stored ticks get an unspecified DateTimeKind, so
            // ToUniversalTime treats them as local time and shifts them by the machine's UTC
            // offset.
            MeasurementTableRow tableRow = new MeasurementTableRow(measurementId)
            {
                ExperimentId = measurement.ExperimentId,
                BlankId = measurement.BlankId,
                AppType = experimentapptype ?? $"{measurement.AppType}^{measurement.AppTypeSearchable}",
                AppTypeSearchable = apptypesearchable, // B57965 - Use same format for "Searchabled" AppType field as used in Nano2000.
                DateTime = new DateTime(measurement.DateTime).ToUniversalTime().Ticks,
                MeasurementType = measurement.MeasurementType,
                WibStatus = measurement.WibStatus,
                WibTypes = measurement.WibTypes,
                ExperimentSetupId = measurement.ExperimentSetupId,
                Concentration = (float)measurement.Concentration,
                ExperimentName = measurement.ExperimentName,
                BenchSerialNumber = measurement.BenchSerialNumber,
                Blob = measurement.BlobDictionary
            };

            return tableRow;
        }

        /// <summary>
        /// The copy gets a newly generated Id and an empty BlobDictionary. Label, SampleName and
        /// Blob are not copied.
        /// </summary>
        public static Measurement CopyFromMeasurementWithoutBlob(Measurement measurement)
        {
            Measurement measurementObject = new Measurement
            {
                Id = Guid.NewGuid(),
                ExperimentId = measurement.ExperimentId,
                BlankId = measurement.BlankId,
                AppType = measurement.AppType,
                AppTypeSearchable = measurement.AppTypeSearchable,
                DateTime = measurement.DateTime,
                MeasurementType = measurement.MeasurementType,
                WibStatus = measurement.WibStatus,
                WibTypes = measurement.WibTypes,
                ExperimentSetupId = measurement.ExperimentSetupId,
                Concentration = measurement.Concentration,
                ExperimentName = measurement.ExperimentName,
                BenchSerialNumber = measurement.BenchSerialNumber,
                BlobDictionary = new Dictionary<string, object>()
            };

            return measurementObject;
        }

        /// <summary>
        /// B56299 - Adding method to have a Measurement Row object without the populated 
        /// </summary>
        public static MeasurementTableRow CopyFromMeasurementTableRowWithoutBlob(MeasurementTableRow measurementTableRow)
        {
            // Unlike CopyFromMeasurementWithoutBlob, this copy keeps the source Id.
            MeasurementTableRow measurementTableRowObject = new MeasurementTableRow(measurementTableRow.Id)
            {
                ExperimentId = measurementTableRow.ExperimentId,
                BlankId = measurementTableRow.BlankId,
                AppType = measurementTableRow.AppType,
                AppTypeSearchable = measurementTableRow.AppTypeSearchable,
                DateTime = measurementTableRow.DateTime,
                MeasurementType = measurementTableRow.MeasurementType,
                WibStatus = measurementTableRow.WibStatus,
                WibTypes = measurementTableRow.WibTypes,
                ExperimentSetupId = measurementTableRow.ExperimentSetupId,
                Concentration = measurementTableRow.Concentration,
                ExperimentName = measurementTableRow.ExperimentName,
                BenchSerialNumber = measurementTableRow.BenchSerialNumber,
                //B57971 Added check for having Saved AppType in workflow
                Blob = new Dictionary<string, object>()
            };
            // WorkflowArgs is the only blob entry carried over, and every other entry is dropped.
            if (measurementTableRow.Blob.ContainsKey("WorkflowArgs"))
            {
                measurementTableRowObject.Blob.Add("WorkflowArgs", measurementTableRow.Blob["WorkflowArgs"]);
            }
            return measurementTableRowObject;
        }
    }
}
