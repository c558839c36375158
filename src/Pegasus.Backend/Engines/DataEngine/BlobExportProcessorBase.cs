/*
 * Base for processors that turn measurements into separator-delimited export text. Subclasses
 * supply the separator, the header rows and one row per measurement, and they may override a pass
 * over the whole batch. GetDataVector pulls the serialized data vector out of a measurement's blob
 * dictionary, and ExtractAxisData splits such a vector into its data and axis arrays.
 */
using System;
using System.Collections.Generic;
using Pegasus.Backend.Core.DataObjects;
using System.Globalization;
using DataVectorInterfaces;
using Pegasus.Common.Utilities;
using DataVectorOperations;

namespace Pegasus.Backend.Engines.DataEngine
{
    public abstract class BlobExportProcessorBase : IExportBlobProcessor
    {
        protected BlobExportProcessorBase() { }

        protected readonly CultureInfo ResourceCulture;

        public abstract string Separator { get; }

        /// <summary>
        /// Returns the text of one export row for a measurement, with cells joined by Separator.
        /// </summary>
        public abstract string ProcessBlob(Measurement measurement);

        /// <summary>
        /// Returns a two-element jagged array: index 0 holds the vector's data values and index 1
        /// holds its axis values. A null vector throws instead of returning.
        /// </summary>
        public double[][] ExtractAxisData(IDataVector dataVector)
        {
            var valList = new List<string>();
            var unitList = new List<string>();

            if (dataVector == null)
            {
                throw new Exception("Error - No Data Vector found");
            }
            VectorTools.GetPointers(dataVector, out var dataObject, out var axisObject);

            dataObject.GetData(out var dataArray);
            axisObject.GetData(out var axisArray);
            return new[] { dataArray, axisArray };
        }

        /// <summary>
        /// Does nothing by default, so subclasses that need no batch preparation can leave it
        /// alone.
        /// </summary>
        public virtual void PreProcessMeasurements(List<Measurement> measurements)
        {
        }

        public abstract List<string> GetHeader(Measurement measurement);

        public static IDataVector GetDataVector(Measurement measurement)
        {
            if (measurement == null)
                throw new ArgumentNullException(nameof(measurement));
            // Returns null rather than throwing when the measurement has no blob or no
            // "IDataVector" entry. Callers must therefore handle a missing vector.
            if (measurement.Blob == null || !measurement.BlobDictionary.ContainsKey("IDataVector"))
                return null;
            return ((string)measurement.BlobDictionary["IDataVector"]).DeserializeDVFromString();
        }
    }
}
