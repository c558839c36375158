/*
 * Turns Protein A205 measurements into tab-separated export text. PreProcessMeasurements reads the
 * column selection and the protein list from the last measurement's serialized workflow arguments.
 * GetHeader then builds the application, serial number and column-name lines, and ProcessBlob
 * builds one data row per measurement. The selection is kept in MonitorDataList, so
 * PreProcessMeasurements has to run before the other two for any optional column to appear.
 * Without it, the header and rows carry only Date, Sample, Username and the concentration.
 */
namespace Pegasus.Backend.Engines.DataEngine
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Text;
    using Core.DataObjects;
    using DataVectorInterfaces;
    using DataVectorOperations;
    using Exporter;
    using Exporter.Helper;
    using NDO.Resources;
    using NServiceKit.Text;

    /// <summary>
    /// The protein a 205 blob export processor.
    /// </summary>
    public class ProteinA205BlobExportProcessor : BlobExportProcessorBase
    {
        /// <summary>
        /// Gets the separator.
        /// </summary>
        public override string Separator => "\t";

        /// <summary>
        /// Gets or sets the app name.
        /// </summary>
        protected string AppName { get; set; }

        /// <summary>
        /// Gets or sets the monitor data list.
        /// </summary>
        private List<string> MonitorDataList { get; set; }

        /// <summary>
        /// Gets or sets the MaxDeconInfo
        /// </summary>
        private DataStorage.SharedObjects.DeconDataInfo MaxDeconDataInfo { get; set; }

        /// <summary>
        /// The pre process measurements.
        /// </summary>
        /// <param name="measurements">
        /// The measurements.
        /// </param>
        public override void PreProcessMeasurements(List<Measurement> measurements)
        {
            // The base class runs first. The steps below then read the last measurement, so the
            // list must not be empty, because Last() throws on an empty sequence.
            base.PreProcessMeasurements(measurements);
            var blobDictionary = measurements.Last().BlobDictionary;

            // The last measurement's WorkflowArgs is the source for the whole batch. It is stored
            // as an NServiceKit TypeSerializer string of string pairs, hence the cast and the
            // deserialize.
            if (blobDictionary.ContainsKey("WorkflowArgs"))
            {
                var workflowArgs = blobDictionary["WorkflowArgs"];
                var dict = TypeSerializer.DeserializeFromString<Dictionary<string, string>>((string)workflowArgs);
                // DynamicColumns holds a serialized list of column keys that drives both GetHeader
                // and ProcessBlob. When the key is absent, MonitorDataList keeps whatever value it
                // already had and is not reset.
                if (dict.ContainsKey("DynamicColumns"))
                {
                    var dynamicColumns = dict["DynamicColumns"];
                    this.MonitorDataList = TypeSerializer.DeserializeFromString<List<string>>(dynamicColumns);
                }

                // The protein list is copied onto every earlier measurement (indices 0 to Count -
                // 2) that has its own WorkflowArgs, so they all share the last measurement's list.
                // Measurements without WorkflowArgs are skipped.
                if (dict.ContainsKey("proteina205list"))
                {
                    var proteinList = dict["proteina205list"];
                    for (int i = 0; i < measurements.Count - 1; i++)
                    {
                        var blobData = measurements[i].BlobDictionary;
                        if (blobData.ContainsKey("WorkflowArgs"))
                        {
                            var blobArgs = blobData["WorkflowArgs"];
                            var blobDict =
                                TypeSerializer.DeserializeFromString<Dictionary<string, string>>((string)blobArgs);
                            // The indexer adds the key when it is missing and overwrites it
                            // otherwise. The dictionary is a fresh copy built from the string, so
                            // it has to be re-serialized and written back for the change to stick.
                            blobDict["proteina205list"] = proteinList;
                            blobData["WorkflowArgs"] = TypeSerializer.SerializeToString(blobDict);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The get header.
        /// </summary>
        /// <param name="measurement">
        /// The measurement.
        /// </param>
        /// <returns>
        /// The <see cref="List"/>.
        /// </returns>
        public override List<string> GetHeader(Measurement measurement)
        {
            // AppType is cut at the first caret, so "A205^2" is shown as "A205". A value without a
            // caret is kept whole.
            var appType = measurement.AppType;
            if (!string.IsNullOrEmpty(appType) && appType.Contains("^"))
            {
                appType = measurement.AppType.Substring(0, measurement.AppType.IndexOf("^"));
            }
            var strList = new List<string>
                              {
                                  "Application:" + this.Separator + appType,
                                  "Serial number:" + this.Separator + measurement.BenchSerialNumber
                              };
            // The fixed columns end with the concentration unit, which heads the concentration
            // value that ProcessBlob writes fourth.
            var dataInfo = measurement.GetProteinA205DataInfo();
            var strBuilder = new StringBuilder("Date" + this.Separator + "Sample" + this.Separator + "Username"
                                               + this.Separator + dataInfo.ConcUnit);
            if (this.MonitorDataList != null)
            {
                // Headings follow the order of MonitorDataList, while ProcessBlob appends values
                // in its own fixed order. The two line up only when the list holds its keys in
                // that order.
                foreach (var monitorData in this.MonitorDataList)
                {
                    var strData = monitorData;
                    if (monitorData.Equals("ProteinType"))
                    {
                        strData = "Method";
                        strBuilder.Append(this.Separator + strData);
                    }
                    else if (monitorData.Equals("MonitorWavelength"))
                    {
                        // MonitorWavelength expands into one heading per configured wavelength;
                        // for example, wavelengths 230 and 260 give "230 nm" and "260 nm".
                        for (int i = 0; i < dataInfo.Wavelength.Count; i++)
                        {
                            strBuilder.Append(string.Format("{0}{1} nm", this.Separator, dataInfo.Wavelength[i]));
                        }
                    }
                    else
                    {
                        strBuilder.Append(this.Separator + strData);
                    }
                }
            }

            strList.Add(strBuilder.ToString());
            return strList;
        }

        /// <summary>
        /// Processes the blob in measurement.
        /// </summary>
        /// <param name="measurement">
        /// The measurement.
        /// </param>
        /// <returns>
        /// Processed blob.
        /// </returns>
        public override string ProcessBlob(Measurement measurement)
        {
            var strBuilder = new StringBuilder();
            var userName = measurement.UserName;
            var dataVector = GetDataVector(measurement);
            // The sample column uses the data vector's title, replaced by the measurement label
            // whenever that label is non-empty.
            var strTitle = string.Empty;
            if (dataVector != null)
            {
                strTitle = dataVector.Title;
            }

            if (!string.IsNullOrEmpty(measurement.Label))
            {
                strTitle = measurement.Label;
            }

            this.ExtractAxisData(dataVector);
            // The cast only decides whether the baseline absorbance is refreshed from the vector
            // further down.
            var paramObjectList = dataVector as IParamObjectList;

            // measurement.DateTime is a tick count. Date and time use the current culture's short
            // formats, joined by a space.
            strBuilder.Append(new DateTime(measurement.DateTime).ToShortDateString() + " "
                              + new DateTime(measurement.DateTime).ToShortTimeString());
            strBuilder.Append(this.Separator + strTitle + this.Separator + userName);
            var dataInfo = measurement.GetProteinA205DataInfo();
            // Without protein A205 info the row stops after Date, Sample and Username, so it has
            // fewer fields than the header.
            if (dataInfo == null)
            {
                return strBuilder.ToString();
            }

            if (paramObjectList != null)
            {
                dataInfo.BaselineAbs = dataVector.GetBaselineCorrectionAbs();
            }

            ExportHelper.SetPedestalPathLength(dataVector, dataInfo);

            // Concentration is always written, with three decimals. Each optional value below is
            // written only when its key is in MonitorDataList, in this fixed order.
            strBuilder.Append(string.Format("{0}{1:F3}", this.Separator, dataInfo.AvgConc));
            if (this.MonitorDataList != null)
            {
                if (this.MonitorDataList.Contains("A205"))
                {
                    strBuilder.Append(string.Format("{0}{1:F2}", this.Separator, dataInfo.AvgA205));
                }

                if (this.MonitorDataList.Contains("A280"))
                {
                    strBuilder.Append(string.Format("{0}{1:F2}", this.Separator, dataInfo.AvgA280));
                }

                if (this.MonitorDataList.Contains("ProteinType"))
                {
                    strBuilder.Append(this.Separator + dataInfo.SampleType);
                }

                if (this.MonitorDataList.Contains("ExtCoeff"))
                {
                    // For sample types "31" and "Scopes" the extinction coefficient cell is left
                    // empty but still separated, so the column count stays the same.
                    if ("31".Equals(dataInfo.SampleType) || "Scopes".Equals(dataInfo.SampleType))
                    {
                        strBuilder.Append(this.Separator + string.Empty);
                    }
                    else
                    {
                        strBuilder.Append(string.Format("{0}{1}", this.Separator, dataInfo.ExtCoeff));
                    }
                }

                // With baseline correction on, absorbance 0.0123 at 340 gives "0.01 abs @
                // 340.00nm"; with it off the text is "None".
                string baseLine = dataInfo.BaselineCorrection
                                      ? string.Format(
                                      "{0:F2} abs @ {1:F2}nm",
                                      dataInfo.BaselineAbs,
                                      dataInfo.BaselineWavelength)
                                      : "None";
                if (this.MonitorDataList.Contains("Baseline"))
                {
                    strBuilder.Append(this.Separator + baseLine);
                }

                var useCuvette = dataInfo.UseCuvette ? "Cuvette" : "Pedestal";
                if (this.MonitorDataList.Contains("Location"))
                {
                    strBuilder.Append(this.Separator + useCuvette);
                }

                if (this.MonitorDataList.Contains("PathLength"))
                {
                    strBuilder.Append(this.Separator + dataInfo.PedestalPathLengthString);
                }
            }

            // Each configured wavelength adds one three-decimal cell read from the vector at that
            // wavelength. The bool result of ExtractElement is ignored, so the cell shows whatever
            // value comes back through the out parameter. A wavelength of 0 gives an empty cell,
            // which keeps the columns aligned with the per-wavelength headings.
            if (this.MonitorDataList != null && this.MonitorDataList.Contains("MonitorWavelength") && dataInfo.Wavelength != null)
            {
                foreach (var wavelength in dataInfo.Wavelength)
                {
                    if (wavelength != 0)
                    {
                        double value;
                        VectorTools.ExtractElement(dataVector, wavelength, out value);
                        strBuilder.Append(string.Format("{0}{1:F3}", this.Separator, value));
                    }
                    else
                    {
                        strBuilder.Append(this.Separator ?? "");
                    }
                }
            }

            return strBuilder.ToString();
        }
    }
}
