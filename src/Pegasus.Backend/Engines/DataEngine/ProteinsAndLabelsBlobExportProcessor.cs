/*
 * Turns Proteins and Labels measurements, with up to two dyes, into tab-separated export text.
 * PreProcessMeasurements reads the column selection from the last measurement's workflow arguments
 * and copies its protein list into each earlier measurement. GetHeader maps each selected key to a
 * readable heading, and ProcessBlob writes one row of values per measurement. Both read
 * MonitorDataList, so PreProcessMeasurements must run first for any optional column to appear. The
 * header's application name comes from the NDOStrings resources, not from the measurement's
 * AppType.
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
    using UVCollect;

    /// <summary>
    /// The proteins and labels blob export processor.
    /// </summary>
    public class ProteinsAndLabelsBlobExportProcessor : BlobExportProcessorBase
    {
        /// <summary>
        /// Gets the separator.
        /// </summary>
        public override string Separator => "\t";

        /// <summary>
        /// Gets the app name.
        /// </summary>
        protected string AppName => NDOStrings.AppProteinsLabels;

        /// <summary>
        /// Gets or sets the monitor data list.
        /// </summary>
        private List<string> MonitorDataList { get; set; }

        /// <summary>
        /// The pre process measurements.
        /// </summary>
        /// <param name="measurements">
        /// The measurements.
        /// </param>
        public override void PreProcessMeasurements(List<Measurement> measurements)
        {
            // The base class runs first. Last() below throws if the list is empty.
            base.PreProcessMeasurements(measurements);
            var blobDictionary = measurements.Last().BlobDictionary;

            // Settings for the whole batch come from the last measurement's WorkflowArgs, a
            // TypeSerializer string of string pairs.
            if (blobDictionary.ContainsKey("WorkflowArgs"))
            {
                var workflowArgs = blobDictionary["WorkflowArgs"];
                var dict = TypeSerializer.DeserializeFromString<Dictionary<string, string>>((string)workflowArgs);
                // DynamicColumns gives the column keys used by GetHeader and ProcessBlob. When it
                // is missing, MonitorDataList is left unchanged.
                if (dict.ContainsKey("DynamicColumns"))
                {
                    var dynamicColumns = dict["DynamicColumns"];
                    this.MonitorDataList = TypeSerializer.DeserializeFromString<List<string>>(dynamicColumns);
                }

                // The protein list is pushed into every earlier measurement (indices 0 to Count -
                // 2) that has WorkflowArgs; measurements without them are skipped.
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
                            // The key is replaced when present and added otherwise, the same
                            // result the indexer alone would give.
                            if (blobDict.ContainsKey("proteinlist"))
                            {
                                blobDict["proteinlist"] = proteinList;
                            }
                            else
                            {
                                blobDict.Add("proteinlist", proteinList);
                            }

                            // The dictionary is a deserialized copy, so it is serialized and
                            // written back to update the measurement.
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
            var strList = new List<string>
                              {
                                  "Application:" + this.Separator + this.AppName,
                                  "Serial number:" + this.Separator + measurement.BenchSerialNumber
                              };

            // The concentration unit heads the concentration column that ProcessBlob writes after
            // Username.
            var dataInfo = measurement.GetProteinsLabelsDataInfo();
            var strBuilder = new StringBuilder("Date" + this.Separator + "Sample" + this.Separator + "Username"
                                               + this.Separator + dataInfo.ConcUnit);
            if (this.MonitorDataList != null)
            {
                // Each known key maps to a readable heading; for example, "dye1" becomes "Dye 1"
                // and "ProteinType" becomes "Sample Type". Other keys such as "A280" are used as
                // they are. Headings follow list order, while ProcessBlob uses its own fixed
                // order, so the two match only when the list is in that order.
                foreach (var monitorData in this.MonitorDataList)
                {
                    if (monitorData.Equals("MonitorWavelength"))
                    {
                        // MonitorWavelength becomes one "<n> nm" heading per configured
                        // wavelength.
                        for (int i = 0; i < dataInfo.Wavelength.Count; i++)
                        {
                            strBuilder.Append(string.Format("{0}{1} nm", this.Separator, dataInfo.Wavelength[i]));
                        }
                    }
                    else if (monitorData.Equals("260/280"))
                    {
                        strBuilder.Append(this.Separator + "A260/A280");
                    }
                    else if (monitorData.Equals("dye1"))
                    {
                        strBuilder.Append(this.Separator + "Dye 1");
                    }
                    else if (monitorData.Equals("Dye1Concentration"))
                    {
                        strBuilder.Append(this.Separator + "Dye 1 Concentration");
                    }
                    else if (monitorData.Equals("Dye1Absorbance"))
                    {
                        strBuilder.Append(this.Separator + "Dye 1 Absorbance");
                    }
                    else if (monitorData.Equals("dye2"))
                    {
                        strBuilder.Append(this.Separator + "Dye 2");
                    }
                    else if (monitorData.Equals("Dye2Concentration"))
                    {
                        strBuilder.Append(this.Separator + "Dye 2 Concentration");
                    }
                    else if (monitorData.Equals("Dye2Absorbance"))
                    {
                        strBuilder.Append(this.Separator + "Dye 2 Absorbance");
                    }
                    else if (monitorData.Equals("ProteinType"))
                    {
                        strBuilder.Append(this.Separator + "Sample Type");
                    }
                    else if (monitorData.Equals("SlopingDyeCorrection"))
                    {
                        strBuilder.Append(this.Separator + "Sloping dye correction 400-850nm");
                    }
                    else if (monitorData.Equals("AnalysisCorrection"))
                    {
                        strBuilder.Append(this.Separator + "Analysis correction");
                    }
                    else
                    {
                        strBuilder.Append(this.Separator + monitorData);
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
            // The sample column uses the vector title unless the measurement label is non-empty.
            var strTitle = string.Empty;
            if (dataVector != null)
            {
                strTitle = dataVector.Title;
            }

            if (!string.IsNullOrEmpty(measurement.Label))
            {
                strTitle = measurement.Label;
            }

            // measurement.DateTime is a tick count, shown as the current culture's short date and
            // time.
            strBuilder.Append(new DateTime(measurement.DateTime).ToShortDateString() + " "
                              + new DateTime(measurement.DateTime).ToShortTimeString());
            strBuilder.Append(this.Separator + strTitle + this.Separator + userName);
            var dataInfo = measurement.GetProteinsLabelsDataInfo();
            // Without Proteins and Labels info the row stops after Username.
            if (dataInfo == null)
            {
                return strBuilder.ToString();
            }

            ExportHelper.SetPedestalPathLength(dataVector, dataInfo);

            // update analysis correction abs
            int wl = dataInfo.AnalyticalWavelength;
            double abs;
            // When the stored analysis correction absorbance is exactly 0, it is filled from the
            // vector at the analytical wavelength, but only if ExtractElement reports success.
            // This change is written into dataInfo itself. It has to happen before the correction
            // text below is built, because that text prints the value.
            if (dataInfo.AnalysisCorrectionWavelengthAbs == 0 && VectorTools.ExtractElement(dataVector, wl, out abs))
            {
                dataInfo.AnalysisCorrectionWavelengthAbs = abs;
            }

            // Concentration is written with two decimals. The optional values that follow appear
            // only for keys in MonitorDataList, in this fixed order.
            strBuilder.Append(string.Format("{0}{1:F2}", this.Separator, dataInfo.AvgConc));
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

                if (this.MonitorDataList.Contains("dye1"))
                {
                    strBuilder.Append(this.Separator + dataInfo.Dye1Name);
                }

                // Dye concentrations are followed by their unit after a space; for example, 1.234
                // with unit "uM" gives "1.23 uM".
                if (this.MonitorDataList.Contains("Dye1Concentration"))
                {
                    strBuilder.Append(
                        string.Format("{0}{1:F2} {2}", this.Separator, dataInfo.Dye1Conc, dataInfo.Dye1Units));
                }

                if (this.MonitorDataList.Contains("Dye1Absorbance"))
                {
                    strBuilder.Append(string.Format("{0}{1:F2}", this.Separator, dataInfo.Dye1Abs));
                }

                if (this.MonitorDataList.Contains("dye2"))
                {
                    strBuilder.Append(this.Separator + dataInfo.Dye2Name);
                }

                if (this.MonitorDataList.Contains("Dye2Concentration"))
                {
                    strBuilder.Append(
                        string.Format("{0}{1:F2} {2}", this.Separator, dataInfo.Dye2Conc, dataInfo.Dye2Units));
                }

                if (this.MonitorDataList.Contains("Dye2Absorbance"))
                {
                    strBuilder.Append(string.Format("{0}{1:F2}", this.Separator, dataInfo.Dye2Abs));
                }

                if (this.MonitorDataList.Contains("ProteinType"))
                {
                    strBuilder.Append(this.Separator + dataInfo.SampleType);
                }

                var analyticalWavelength = dataInfo.AnalyticalWavelength;
                // With analysis correction on, absorbance 0.05 at wavelength 340 gives "0.05 abs @
                // 340.00nm". With it off the text is "OFF".
                var analysisCorrection = dataInfo.AnalysisCorrection
                                             ? string.Format(
                                             "{0:F2} abs @ {1:F2}nm",
                                             dataInfo.AnalysisCorrectionWavelengthAbs,
                                             analyticalWavelength)
                                             : "OFF";

                // Both texts are built whether or not their columns are selected. Each is appended
                // only when AnalysisCorrection or Location is in the list.
                var useCuvette = dataInfo.UseCuvette ? "Cuvette" : "Pedestal";
                if (this.MonitorDataList.Contains("AnalysisCorrection"))
                {
                    strBuilder.Append(this.Separator + analysisCorrection);
                }

                if (this.MonitorDataList.Contains("Location"))
                {
                    strBuilder.Append(this.Separator + useCuvette);
                }

                if (this.MonitorDataList.Contains("PathLength"))
                {
                    strBuilder.Append(this.Separator + dataInfo.PedestalPathLengthString);
                }

                // Sample type "OtherProteinEmw" leaves the extinction coefficient cell empty;
                // other types print ExtCoeff as it is.
                if (this.MonitorDataList.Contains("ExtCoeff"))
                {
                    if ("OtherProteinEmw".Equals(dataInfo.SampleType))
                    {
                        strBuilder.Append(this.Separator + string.Empty);
                    }
                    else
                    {
                        strBuilder.Append(string.Format("{0}{1}", this.Separator, dataInfo.ExtCoeff));
                    }
                }

                // For sample type "1 Abs = 1mg / mL" the e1000 cell is empty. Otherwise
                // ExportHelper formats it from the current sample type. The key is matched
                // regardless of case.
                if (this.MonitorDataList.Contains("e1000", StringComparer.OrdinalIgnoreCase))
                {
                    if ("1 Abs = 1mg / mL".Equals(dataInfo.SampleType))
                    {
                        strBuilder.Append(this.Separator + string.Empty);
                    }
                    else
                    {
                        var protCoeff = ExportHelper.GetProteinExtCoeff1000(dataInfo.SampleType, dataInfo.ExtCoeff1000);
                        strBuilder.Append(this.Separator + protCoeff);
                    }
                }

                // The molecular weight column follows the same rule: it is empty for "1 Abs = 1mg
                // / mL" and formatted by ExportHelper otherwise, with the key matched regardless
                // of case.
                if (this.MonitorDataList.Contains("mw", StringComparer.OrdinalIgnoreCase))
                {
                    if ("1 Abs = 1mg / mL".Equals(dataInfo.SampleType))
                    {
                        strBuilder.Append(this.Separator + string.Empty);
                    }
                    else
                    {
                        var mw = ExportHelper.GetProteinMolWeight(dataInfo.SampleType, dataInfo.MolWeight);
                        strBuilder.Append(this.Separator + mw);
                    }
                }

                // The sloping dye correction is appended in its default string form, without
                // number formatting.
                if (this.MonitorDataList.Contains("SlopingDyeCorrection"))
                {
                    strBuilder.Append(this.Separator + dataInfo.SlopingDyeCorrection);
                }

                // Each configured wavelength adds a three-decimal value from the vector; the
                // success flag of ExtractElement is not checked. A wavelength of 0 adds an empty
                // cell so the count matches the wavelength headings.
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

            return strBuilder.ToString();
        }
    }
}
