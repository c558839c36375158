/*
 * Turns Protein A280 measurements, including their deconvolution results, into tab-separated
 * export text. PreProcessMeasurements reads the column selection from the last measurement's
 * workflow arguments and copies its protein list to earlier measurements. It also picks, across
 * the batch, the deconvolution result with the most impurities. GetHeader uses that result to size
 * the Corrected and Impurity columns, and ProcessBlob pads each row with empty cells up to the
 * same count, so every row is as wide as the widest one. PreProcessMeasurements therefore has to
 * run over the whole batch before the header or any row is built.
 */
namespace Pegasus.Backend.Engines.DataEngine
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Text;
    using Core.DataObjects;
    using DataStorage.SharedObjects;
    using DataVectorInterfaces;
    using DataVectorOperations;
    using Exporter;
    using Exporter.Helper;
    using NDO.Resources;
    using NServiceKit.Text;

    /// <summary>
    /// The protein a280 blob export processor.
    /// </summary>
    public class ProteinA280BlobExportProcessor : BlobExportProcessorBase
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
        /// Holds the deconvolution result with the most impurities in the batch, set by
        /// PreProcessMeasurements. It fixes how many impurity column triples the header and every
        /// row carry.
        /// </summary>
        private DeconDataInfo MaxDeconDataInfo { get; set; }

        /// <summary>
        /// The pre process measurements.
        /// </summary>
        /// <param name="measurements">
        /// The measurements.
        /// </param>
        public override void PreProcessMeasurements(List<Measurement> measurements)
        {
            // The base class runs first. Last() below needs a non-empty list and throws on an
            // empty one.
            base.PreProcessMeasurements(measurements);
            var blobDictionary = measurements.Last().BlobDictionary;

            // The last measurement's WorkflowArgs, a serialized string-to-string dictionary,
            // supplies the settings for the whole batch.
            if (blobDictionary.ContainsKey("WorkflowArgs"))
            {
                var workflowArgs = blobDictionary["WorkflowArgs"];
                var dict = TypeSerializer.DeserializeFromString<Dictionary<string, string>>((string)workflowArgs);
                // The column keys for GetHeader and ProcessBlob come from here. When
                // DynamicColumns is absent, MonitorDataList keeps its earlier value.
                if (dict.ContainsKey("DynamicColumns"))
                {
                    var dynamicColumns = dict["DynamicColumns"];
                    this.MonitorDataList = TypeSerializer.DeserializeFromString<List<String>>(dynamicColumns);
                }

                // This processor uses the key "proteinlist". Its value is copied into each earlier
                // measurement (indices 0 to Count - 2) that has WorkflowArgs; the indexer adds or
                // replaces the key.
                if (dict.ContainsKey("proteinlist"))
                {
                    var proteinList = dict["proteinlist"];
                    for (int i = 0; i < measurements.Count - 1; i++)
                    {
                        var blobData = measurements[i].BlobDictionary;
                        if (blobData.ContainsKey("WorkflowArgs"))
                        {
                            var blobArgs = blobData["WorkflowArgs"];
                            var blobDict =
                                TypeSerializer.DeserializeFromString<Dictionary<string, string>>((string)blobArgs);
                            blobDict["proteinlist"] = proteinList;
                            // The deserialized dictionary is a separate copy, so it is serialized
                            // again and stored back for the change to take effect.
                            blobData["WorkflowArgs"] = TypeSerializer.SerializeToString(blobDict);
                        }
                    }
                }
            }

            // get deconinfo
            foreach (var m in measurements)
            {
                // While the running maximum is still null, it takes the current measurement's
                // deconvolution data, whether null or not. After that it is replaced only by a
                // result with strictly more impurities. For impurity counts 2, 4, 4 the first
                // result with 4 is kept, because ties do not replace it.
                var dataInfo = m.GetProteinA280DataInfo();
                if (MaxDeconDataInfo == null)
                {
                    MaxDeconDataInfo = dataInfo.DeconvolutionData;
                }
                else
                {
                    if (dataInfo.DeconvolutionData != null
                        && dataInfo.DeconvolutionData.Impurities != null
                        && dataInfo.DeconvolutionData.Impurities.Count > MaxDeconDataInfo.Impurities.Count)
                    {
                        MaxDeconDataInfo = dataInfo.DeconvolutionData;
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
            // AppType is cut at the first caret, so "A280^1" becomes "A280". A value without a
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
            // The concentration unit heads the concentration column that ProcessBlob writes right
            // after Username.
            var dataInfo = measurement.GetProteinA280DataInfo();
            var strBuilder = new StringBuilder("Date" + this.Separator + "Sample" + this.Separator + "Username"
                                               + this.Separator + dataInfo.ConcUnit);

            if (this.MonitorDataList != null)
            {
                // Contaminants and Corrected are skipped here because their columns come from
                // MaxDeconDataInfo further down. "260/280" is shown as "A260/A280", and any other
                // key is used as its own heading. Headings follow list order, while ProcessBlob
                // writes values in a fixed order, so the two line up only when the list is in that
                // order.
                foreach (var monitorData in this.MonitorDataList)
                {
                    if (monitorData.Equals("Contaminants") || monitorData.Equals("Corrected"))
                    {
                        continue;
                    }

                    if (monitorData.Equals("MonitorWavelength"))
                    {
                        // One heading per configured wavelength; for example, 260 gives "260 nm".
                        for (int i = 0; i < dataInfo.Wavelength.Count; i++)
                        {
                            strBuilder.Append(string.Format("{0}{1} nm", this.Separator, dataInfo.Wavelength[i]));
                        }
                    }
                    else
                    {
                        strBuilder.Append(monitorData.Equals("260/280") ? this.Separator + "A260/A280" : this.Separator + monitorData);
                    }
                }
            }

            // When any measurement has deconvolution data, two Corrected columns follow, then
            // three per impurity of the widest result. For three impurities that runs from
            // "Impurity 1" to "Impurity 3 %CV", eleven columns in all.
            if (this.MaxDeconDataInfo != null)
            {
                strBuilder.Append(this.Separator + "Corrected (mg/mL)");
                strBuilder.Append(this.Separator + "Corrected %CV");
                if (MaxDeconDataInfo.Impurities.Any())
                {
                    for (int i = 0; i < this.MaxDeconDataInfo.Impurities.Count; i++)
                    {
                        strBuilder.Append(string.Format("{0}Impurity {1}", this.Separator, i + 1));
                        strBuilder.Append(string.Format("{0}Impurity {1} A280", this.Separator, i + 1));
                        strBuilder.Append(string.Format("{0}Impurity {1} %CV", this.Separator, i + 1));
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
            // The sample column takes the vector title, and a non-empty measurement label
            // overrides it.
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
            // The cast only controls whether the baseline absorbance is refreshed from the vector
            // below.
            var paramObjectList = dataVector as IParamObjectList;

            // measurement.DateTime is a tick count, written as the current culture's short date
            // and short time.
            strBuilder.Append(new DateTime(measurement.DateTime).ToShortDateString() + " "
                              + new DateTime(measurement.DateTime).ToShortTimeString());
            strBuilder.Append(this.Separator + strTitle + this.Separator + userName);
            var dataInfo = measurement.GetProteinA280DataInfo();
            // Without protein A280 info the row ends after Username, with no concentration and no
            // deconvolution cells.
            if (dataInfo == null)
            {
                return strBuilder.ToString();
            }

            if (paramObjectList != null)
            {
                dataInfo.BaselineAbs = dataVector.GetBaselineCorrectionAbs();
            }

            ExportHelper.SetPedestalPathLength(dataVector, dataInfo);

            // Concentration is always written, with three decimals. The optional values below
            // appear only when their key is in MonitorDataList, always in this order.
            strBuilder.Append(string.Format("{0}{1:F3}", this.Separator, dataInfo.AvgConc));
            if (this.MonitorDataList != null)
            {
                if (this.MonitorDataList.Contains("A280"))
                {
                    strBuilder.Append(string.Format("{0}{1:F2}", this.Separator, dataInfo.AvgA280));
                }

                if (this.MonitorDataList.Contains("260/280"))
                {
                    strBuilder.Append(string.Format("{0}{1:F2}", this.Separator, dataInfo.AvgA260280));
                }

                if (this.MonitorDataList.Contains("ProteinType"))
                {
                    strBuilder.Append(this.Separator + dataInfo.SampleType);
                }

                // Baseline correction on: absorbance 0.0123 at 340 prints "0.01 abs @ 340.00nm".
                // Off: "None".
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

                // ExtCoeff, e1000 and mw values are formatted by ExportHelper from the original
                // sample type. The e1000 and mw keys match regardless of case, while the other
                // keys must match exactly.
                if (this.MonitorDataList.Contains("ExtCoeff"))
                {
                    var protCoeff = ExportHelper.GetProteinExtCoeff(dataInfo.OriginalSampleType, dataInfo.ExtCoeff);
                    strBuilder.Append(this.Separator + protCoeff);
                }

                if (this.MonitorDataList.Contains("e1000", StringComparer.OrdinalIgnoreCase))
                {
                    var protCoeff = ExportHelper.GetProteinExtCoeff1000(dataInfo.OriginalSampleType, dataInfo.ExtCoeff1000);
                    strBuilder.Append(this.Separator + protCoeff);
                }

                if (this.MonitorDataList.Contains("mw", StringComparer.OrdinalIgnoreCase))
                {
                    var mw = ExportHelper.GetProteinMolWeight(dataInfo.OriginalSampleType, dataInfo.MolWeight);
                    strBuilder.Append(this.Separator + mw);
                }

                // Each wavelength adds a three-decimal value taken from the vector; the success
                // flag of ExtractElement is ignored. A wavelength of 0 adds an empty cell so the
                // row keeps one cell per wavelength heading.
                if (this.MonitorDataList.Contains("MonitorWavelength") && dataInfo.Wavelength != null)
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
            }

            // Deconvolution cells come after all monitor columns. The corrected concentration is
            // written with one decimal, then its confidence level with one decimal, or "NA" when
            // that level is zero or less.
            if (dataInfo.DeconvolutionData != null)
            {
                var deconInfo = dataInfo.DeconvolutionData;
                strBuilder.Append(this.Separator + deconInfo.PureAvrConc.ToString("F1"));
                var purityConfidenceLevel = deconInfo.PurityConfidenceLevel > 0 ? deconInfo.PurityConfidenceLevel.ToString("F1") : "NA";
                strBuilder.Append(this.Separator + purityConfidenceLevel);

                if (dataInfo.DeconvolutionData.Impurities.Any())
                {
                    // Each impurity adds three cells (name, concentration with two decimals, and
                    // confidence level), matching the three headings per impurity.
                    for (int i = 0; i < dataInfo.DeconvolutionData.Impurities.Count; i++)
                    {
                        var impurity = dataInfo.DeconvolutionData.Impurities[i];
                        strBuilder.Append(this.Separator + impurity.ImpurityComponentName);

                        var conc = impurity.ImpurityConcentration.ToString("F2");
                        strBuilder.Append(this.Separator + conc);
                        strBuilder.Append(this.Separator + impurity.ImpurityConfidenceLevel);
                    }
                }

                // A row with fewer impurities than MaxDeconDataInfo gets three empty cells per
                // missing impurity. For example, 1 impurity against a maximum of 3 adds 6 empty
                // cells.
                int impurityCount = 0;
                if (dataInfo.DeconvolutionData.Impurities != null && dataInfo.DeconvolutionData.Impurities.Count > 0)
                {
                    impurityCount = dataInfo.DeconvolutionData.Impurities.Count;
                }

                if (impurityCount < this.MaxDeconDataInfo.Impurities.Count)
                {
                    for (int i = impurityCount; i < this.MaxDeconDataInfo.Impurities.Count; i++)
                    {
                        strBuilder.Append(this.Separator + string.Empty);
                        strBuilder.Append(this.Separator + string.Empty);
                        strBuilder.Append(this.Separator + string.Empty);
                    }
                }
            }
            else
            {
                // A row without deconvolution data, in a batch where another measurement has it,
                // gets two empty Corrected cells plus three per impurity of the widest result.
                // This keeps the header's column count.
                if (this.MaxDeconDataInfo != null)
                {
                    strBuilder.Append(this.Separator + string.Empty);
                    strBuilder.Append(this.Separator + string.Empty);
                    for (int i = 0; i < this.MaxDeconDataInfo.Impurities.Count; i++)
                    {
                        strBuilder.Append(this.Separator + string.Empty);
                        strBuilder.Append(this.Separator + string.Empty);
                        strBuilder.Append(this.Separator + string.Empty);
                    }
                }
            }

            return strBuilder.ToString();
        }
    }
}
