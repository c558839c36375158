/*
 * Exports UV-Vis measurements as tab-separated text. GetHeader returns application and serial
 * number lines, then a column row of date and time, sample ID and username, followed by first-axis
 * values with one decimal. ProcessBlob writes the matching data row with second-axis values at
 * three decimals. Both methods write a literal tab rather than using Separator, so overriding
 * Separator does not change this class's output.
 */
using Pegasus.Backend.Core.DataObjects;
using System;
using System.Collections.Generic;

namespace Pegasus.Backend.Engines.DataEngine.Exporter
{
    public class UVVisBlobExportScanTblProcessor : BlobExportProcessorBase
    {
        public override string Separator { get { return "\t"; } }

        public override string ProcessBlob(Measurement measurement)
        {
            var blobBuilder = new System.Text.StringBuilder();
            var userName = measurement.UserName;
            var dataVector = GetDataVector(measurement);
            var axisArray = ExtractAxisData(dataVector);

            var sampleId = String.Empty;
            if (dataVector != null)
            {
                sampleId = dataVector.Title;
            }

            // A non-empty label overrides the data vector title, and the ID stays empty when
            // neither exists.
            if (!String.IsNullOrEmpty(measurement.Label))
            {
                sampleId = measurement.Label;
            }
            blobBuilder.Append(new DateTime(measurement.DateTime).ToShortDateString() + " " +
                new DateTime(measurement.DateTime).ToShortTimeString());

            blobBuilder.Append("\t" + sampleId + "\t" + userName);
            // One value is written per second-axis point, matching the first-axis columns built in
            // GetHeader.
            for (var i = 0; i < axisArray[1].Length; i++)
            {
                blobBuilder.Append(String.Format("\t{0:F3}", axisArray[1][i]));
            }
            return blobBuilder.ToString();
        }

        public override List<string> GetHeader(Measurement measurement)
        {
            // Unlike the method-based exporters, there is no method name line, so the column row
            // is the third header line.
            List<string> header = new List<string> { "Application:" + "\t" + NDO.Resources.NDOStrings.AppUVVis, "Serial number:" + "\t" + measurement.BenchSerialNumber };
            var headBuilder = new System.Text.StringBuilder (@"Date & Time" + "\t" + "Sample ID" + "\t" + "Username");
            var dataVector = GetDataVector(measurement);
            var axisArray = ExtractAxisData(dataVector);
            for (var i = 0; i < axisArray[0].Length; i++)
            {
                headBuilder.Append(string.Format("\t{0:F1}", axisArray[0][i]));
            }
            header.Add(headBuilder.ToString());
            return header;
        }
    }
}
