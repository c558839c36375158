/*
 * Turns one chemometric-method measurement into tab-separated export text. GetHeader returns
 * application, method name and serial number lines, then a column row of date and time, sample ID,
 * username, one column per quant component name and one per value of the first axis array.
 * ProcessBlob returns one matching data row of component results and second-axis values. Both
 * methods read axis data through GetDataVector and ExtractAxisData, so a row lines up with its
 * header only while the component list and axis lengths are the same for both calls.
 */
using DataStorage.Schema;
using DataStorage.SharedObjects;
using DataVectorInterfaces;
using Pegasus.Backend.Core.DataObjects;
using System;
using System.Collections.Generic;
using Pegasus.Common.Constants.Resources.Language;

namespace Pegasus.Backend.Engines.DataEngine.Exporter
{
    public class ChemometricMethodBlobExportScanTblProcessor : BlobExportProcessorBase
    {
        public override string Separator { get { return "\t"; } }

        public override string ProcessBlob(Measurement measurement)
        {
            var blobBuilder = new System.Text.StringBuilder();
            var userName = measurement.UserName;
            var dataVector = GetDataVector(measurement);

            // The sample ID starts empty, takes the data vector title when there is a vector, and
            // is replaced by a non-empty measurement label, so the label wins over the title.
            var sampleId = string.Empty;
            if (dataVector != null)
            {
                sampleId = dataVector.Title;
            }

            if (!string.IsNullOrEmpty(measurement.Label))
            {
                sampleId = measurement.Label;
            }
            double[][] axisArray = ExtractAxisData(dataVector);
            // The DateTime(long) constructor reads measurement.DateTime as ticks, and the short
            // date and time forms follow the current culture.
            blobBuilder.Append(new DateTime(measurement.DateTime).ToShortDateString() + " " +
                new DateTime(measurement.DateTime).ToShortTimeString());

            blobBuilder.Append(Separator + sampleId + Separator + userName);
            var quantDetailInfo = measurement.GetChemometricMethodDataInfo();
            // Component columns are written only when the method defines at least one component,
            // as in GetHeader, so the two stay aligned.
            if (quantDetailInfo?.MethodParametersInfo?.QuantComponentList != null && quantDetailInfo.MethodParametersInfo.QuantComponentList.Count != 0)
            {
                for (var i = 0; i < quantDetailInfo.MethodParametersInfo.QuantComponentList.Count; i++)
                {
                    // The format is built from each component's decimal places: with DecimalPoints
                    // 2 it is "F2", and a result of 1.23456 is written as "1.23".
                    var format = "F" + quantDetailInfo.MethodParametersInfo.QuantComponentList[i].DecimalPoints;
                    // When there are fewer results than components, the missing cells are written
                    // empty rather than skipped, so later columns keep their header positions.
                    blobBuilder.Append(Separator + (i < quantDetailInfo.QuantComponentResultsList.Count ? quantDetailInfo.QuantComponentResultsList[i].Result.ToString(format, ResourceCulture) : string.Empty));
                }
            }
            // Each value of the second axis array is written with three decimals, one under each
            // first-axis column of the header.
            for (var i = 0; i < axisArray[1].Length; i++)
            {
                blobBuilder.Append($@"{Separator}{axisArray[1][i]:F3}");
            }
            return blobBuilder.ToString();
        }

        public override List<string> GetHeader(Measurement measurement)
        {
            var quantDetailInfo = measurement.GetChemometricMethodDataInfo();
            // When method info or its parameters are null, the null-conditional yields null and
            // the method name line ends in an empty cell.
            List<string> header = new List<string> { @"Application:"
                + Separator + NDO.Resources.NDOStrings.AppChemometricMethod, "Method Name:" + Separator + quantDetailInfo?.MethodParametersInfo?.MethodName, "Serial number:" + Separator + measurement.BenchSerialNumber };
            var headBuilder = new System.Text.StringBuilder(@"Date & Time" + Separator + "Sample ID" + Separator + "Username");
            if (quantDetailInfo?.MethodParametersInfo?.QuantComponentList != null && quantDetailInfo.MethodParametersInfo.QuantComponentList.Count != 0)
            {
                foreach (var quantDetail in quantDetailInfo.MethodParametersInfo.QuantComponentList)
                {
                    headBuilder.Append(Separator + quantDetail.ComponentName);
                }
            }
            var dataVector = GetDataVector(measurement);
            var axisArray = ExtractAxisData(dataVector);
            // The first axis array supplies the column titles, each formatted with one decimal.
            for (var i = 0; i < axisArray[0].Length; i++)
            {
                headBuilder.Append($"{Separator}{axisArray[0][i]:F1}");
            }
            header.Add(headBuilder.ToString());
            return header;
        }
    }
}
