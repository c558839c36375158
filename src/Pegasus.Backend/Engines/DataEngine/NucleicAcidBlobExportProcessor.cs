/*
 * Exports dsDNA, ssDNA, RNA, custom and oligo nucleic acid measurements as tab-separated rows: one
 * header line and one data row per measurement. PreProcessMeasurements must run before the other
 * methods, because it reads MonitorDataList from the last measurement's WorkflowArgs and copies
 * that measurement's nucleicacidlist into the earlier ones. It also records the deconvolution data
 * that has the most impurities. GetHeader and ProcessBlob both use that state to produce matching
 * columns, and a row with fewer impurities is padded with empty cells so the columns stay aligned.
 * Each subclass only sets AppName, and that name decides whether a UID column appears.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using DataStorage.SharedObjects;
using DataVectorInterfaces;
using NDO.Resources;
using Pegasus.Backend.Core.DataObjects;
using Pegasus.Backend.Engines.DataEngine.Exporter;
using DataVectorOperations;
using NServiceKit.Text;

namespace Pegasus.Backend.Engines.DataEngine
{
    /// <summary>
    /// BlobExportProcessor for DSDNA/SSDNA/RNA blobs
    /// </summary>
    public class NucleicAcidBlobExportProcessor : BlobExportProcessorBase
    {
        /// <summary>
        /// Separator to use in the exported file
        /// </summary>
        public override string Separator => "\t";

        /// <summary>
        /// Application name
        /// </summary>
        protected string AppName { get; set; }

        /// <summary>
        /// List of items to export from the blob
        /// </summary>
        private List<string> MonitorDataList { get; set; }

        /// <summary>
        /// Holds the deconvolution data with the largest impurity list among the measurements
        /// passed to PreProcessMeasurements; it sets how many four-cell impurity groups the header
        /// and every row contain.
        /// </summary>
        private DeconDataInfo MaxDeconDataInfo { get; set; }

        /// <summary>
        /// Default ctor
        /// </summary>
        public NucleicAcidBlobExportProcessor()
        {
        }

        /// <summary>
        /// Public ctor that assigns the app name
        /// </summary>
        /// <param name="appName">Name of the application</param>
        public NucleicAcidBlobExportProcessor(string appName)
        {
            // AppName must be set before GetHeader or ProcessBlob runs, because both call
            // AppName.Equals to decide on the UID column.
            AppName = appName;
        }

        /// <summary>
        /// Pre-processor function to do any work before processing the blobs to be exported
        /// </summary>
        /// <param name="measurements">Measurements</param>
        /// <remarks>This function gets called before processing the blobs</remarks>
        public override void PreProcessMeasurements(List<Measurement> measurements)
        {
            // The base preprocessing runs first, and then this class adds its own column and
            // deconvolution state.
            base.PreProcessMeasurements(measurements);

            // Last() throws on an empty list, so at least one measurement is required, and the
            // last measurement's WorkflowArgs decide the optional columns for the whole export.
            var lastBlob = measurements.Last().BlobDictionary;
            if (lastBlob.ContainsKey("WorkflowArgs"))
            {
                var workflowArgs = TypeSerializer.DeserializeFromString<Dictionary<string, string>>((string)lastBlob["WorkflowArgs"]);
                if (workflowArgs.ContainsKey("DynamicColumns"))
                {
                    var dynamicColumns = workflowArgs["DynamicColumns"];
                    // DynamicColumns is itself a serialized string list inside WorkflowArgs, so it
                    // is deserialized a second time; if the key is missing, MonitorDataList stays
                    // null and no optional columns are exported.
                    MonitorDataList = TypeSerializer.DeserializeFromString<List<string>>(dynamicColumns);
                }

                if (workflowArgs.ContainsKey("nucleicacidlist"))
                {
                    var nucleicAcidList = workflowArgs["nucleicacidlist"];
                    // The loop stops before the last measurement, since that one is the source of
                    // the value being copied into the others.
                    for (var i = 0; i < measurements.Count - 1; i++)
                    {
                        var blobDictionary = measurements[i].BlobDictionary;
                        if (blobDictionary.ContainsKey("WorkflowArgs"))
                        {
                            var measurementWorkflowArgs = TypeSerializer.DeserializeFromString<Dictionary<string, string>>((string)blobDictionary["WorkflowArgs"]);
                            measurementWorkflowArgs["nucleicacidlist"] = nucleicAcidList;
                            // WorkflowArgs is stored as a string, so the updated map has to be
                            // serialized back into the blob for the change to stay; measurements
                            // without WorkflowArgs are left as they are.
                            blobDictionary["WorkflowArgs"] = TypeSerializer.SerializeToString(measurementWorkflowArgs);
                        }
                    }
                }
            }

            // This picks the deconvolution data with the most impurities, and on a tie it keeps
            // the earlier one; for example, impurity counts 2, 4, 4 select the second measurement.
            foreach (var measurement in measurements)
            {
                var nucDataInfo = measurement.GetNucleicAcidDataInfo();
                if (MaxDeconDataInfo == null)
                {
                    // While nothing is stored yet, each measurement's data is taken, even if it is
                    // null, so the first non-null data becomes the baseline for the comparison
                    // below.
                    MaxDeconDataInfo = nucDataInfo.DeconvolutionData;
                }
                else if (nucDataInfo.DeconvolutionData != null && nucDataInfo.DeconvolutionData.Impurities != null
                         && nucDataInfo.DeconvolutionData.Impurities.Count > MaxDeconDataInfo.Impurities.Count)
                {
                    MaxDeconDataInfo = nucDataInfo.DeconvolutionData;
                }
            }
        }

        /// <summary>
        /// Gets the header
        /// </summary>
        /// <param name="measurement">The measurement</param>
        /// <returns>Header as a list of strings</returns>
        public override List<string> GetHeader(Measurement measurement)
        {
            // The first two header lines are "Application:" and "Serial number:", each followed by
            // a tab and its value.
            var header = new List<string>
            {
                "Application:" + Separator + AppName,
                "Serial number:" + Separator + measurement.BenchSerialNumber
            };

            var nucDataInfo = measurement.GetNucleicAcidDataInfo();

            var sb = new StringBuilder("Date");
            // Only dsDNA and RNA get a UID column; ProcessBlob checks the same names and writes
            // measurement.Id in that position.
            if (AppName.Equals(NDOStrings.AppdsDNA) || AppName.Equals(NDOStrings.AppRNA))
            {
                sb.Append(Separator + "UID");
            }

            // The concentration column's title is the unit from this measurement's nucleic acid
            // data, and ProcessBlob fills it with AvgConc.
            sb.Append(Separator + "Sample" + Separator + "Username" + Separator + nucDataInfo.ConcUnit);

            if (MonitorDataList != null)
            {
                foreach (var item in MonitorDataList)
                {
                    // Contaminants and Corrected get no monitor column here; the corrected columns
                    // come from the deconvolution block below, if there is one.
                    if (item.Equals("Contaminants") || item.Equals("Corrected"))
                    {
                        continue;
                    }

                    if (item.Equals("Nucleic AcidFactor"))
                    {
                        sb.Append(Separator + "Factor");
                        continue;
                    }

                    if (item.Equals("260/280"))
                    {
                        sb.Append(Separator + "A260/A280");
                        continue;
                    }

                    if (item.Equals("260/230"))
                    {
                        sb.Append(Separator + "A260/A230");
                        continue;
                    }

                    // MonitorWavelength expands to one column per wavelength of this measurement,
                    // for example 230 and 320 give "230 nm" and "320 nm".
                    if (item.Equals("MonitorWavelength"))
                    {
                        for (int i = 0; i < nucDataInfo.Wavelength.Count; i++)
                        {
                            sb.Append($"{Separator}{nucDataInfo.Wavelength[i]} nm");
                        }
                        continue;
                    }

                    // Any other item becomes a column named exactly as it appears in the list.
                    sb.Append(Separator + item);
                }
            }

            // The corrected columns are added whenever any measurement had deconvolution data, so
            // rows without it are padded by ProcessBlob.
            if (MaxDeconDataInfo != null)
            {
                sb.Append(Separator + "Corrected (ng/uL)");
                sb.Append(Separator + "Corrected %CV");

                if (MaxDeconDataInfo.Impurities.Any())
                {
                    // Each impurity adds four columns; for three impurities that is twelve columns
                    // after the two corrected ones.
                    for (int i = 0; i < MaxDeconDataInfo.Impurities.Count; i++)
                    {
                        sb.Append($"{Separator}Impurity {i + 1}");
                        sb.Append($"{Separator}Impurity {i + 1} A260");
                        sb.Append($"{Separator}Impurity {i + 1} %CV");
                        sb.Append($"{Separator}Impurity {i + 1} mM");
                    }
                }
            }

            //Header
            header.Add(sb.ToString());

            return header;
        }

        /// <summary>
        /// Processes the blob
        /// </summary>
        /// <param name="measurement">The measurement</param>
        /// <returns>Processed blob</returns>
        public override string ProcessBlob(Measurement measurement)
        {
            var sb = new StringBuilder();

            string userName = measurement.UserName;
            // GetDataVector and ExtractAxisData come from the base class; the vector may be null,
            // and the label then stays empty unless the measurement has its own label.
            var dataVector = GetDataVector(measurement);

            string label = string.Empty;
            if (dataVector != null)
            {
                label = dataVector.Title;
            }

            // A non-empty label on the measurement overrides the data vector title.
            if (!string.IsNullOrEmpty(measurement.Label))
            {
                label = measurement.Label;
            }

            ExtractAxisData(dataVector);

            var paramObjectListed = dataVector as IParamObjectList;

            // The row starts with short date and short time taken from the stored ticks.
            sb.Append(new System.DateTime(measurement.DateTime).ToShortDateString()
                      + " " + new System.DateTime(measurement.DateTime).ToShortTimeString());

            if (AppName.Equals(NDOStrings.AppdsDNA) || AppName.Equals(NDOStrings.AppRNA))
            {
                sb.Append($"{Separator}{measurement.Id}");
            }

            sb.Append(Separator + label + Separator + userName);

            var nucDataInfo = measurement.GetNucleicAcidDataInfo();
            // Without nucleic acid data, the row holds only date, optional UID, sample and
            // username, with no concentration or other columns.
            if (nucDataInfo == null)
            {
                return sb.ToString();
            }

            // The baseline absorbance is recalculated only when the data vector implements
            // IParamObjectList; otherwise the stored value is kept.
            if (paramObjectListed != null)
            {
                nucDataInfo.BaselineAbs = ExportHelper.GetBaselineCorrectionAbs(dataVector);
            }

            ExportHelper.SetPedestalPathLength(dataVector, nucDataInfo);

            // Average concentration fills the concentration-unit column of the header, in F3.
            sb.Append($"{Separator}{nucDataInfo.AvgConc:F3}");

            if (MonitorDataList != null)
            {
                // Optional columns are written in this fixed sequence whatever order
                // MonitorDataList holds, and each appears only if its name is in the list.
                if (MonitorDataList.Contains("260/280"))
                {
                    sb.Append($"{Separator}{nucDataInfo.AvgA260280:F2}");
                }

                if (MonitorDataList.Contains("260/230"))
                {
                    sb.Append($"{Separator}{nucDataInfo.AvgA260230:F2}");
                }

                if (MonitorDataList.Contains("A260"))
                {
                    sb.Append($"{Separator}{nucDataInfo.AvgA260:F2}");
                }

                if (MonitorDataList.Contains("A280"))
                {
                    sb.Append($"{Separator}{nucDataInfo.AvgA280:F2}");
                }

                if (MonitorDataList.Contains("Nucleic AcidFactor"))
                {
                    sb.Append($"{Separator}{nucDataInfo.Factor:F2}");
                }

                // With baseline correction on, the text reads like "0.03 abs @ 340.00nm" for
                // 0.0312 and 340; otherwise it is "None".
                var baseline = nucDataInfo.BaselineCorrection ? $"{nucDataInfo.BaselineAbs:F2} abs @ {nucDataInfo.BaselineWavelength:F2}nm" : "None";

                string location = nucDataInfo.UseCuvette ? "Cuvette" : "Pedestal";

                string oligoSeq = nucDataInfo.OligoSequence;

                if (MonitorDataList.Contains("Baseline"))
                {
                    sb.Append(Separator + baseline);
                }

                if (MonitorDataList.Contains("OligoSequence"))
                {
                    sb.Append(Separator + oligoSeq);
                }

                if (MonitorDataList.Contains("Location"))
                {
                    sb.Append(Separator + location);
                }

                if (MonitorDataList.Contains("PathLength"))
                {
                    sb.Append(Separator + nucDataInfo.PedestalPathLengthString);
                }

                if (MonitorDataList.Contains("Species"))
                {
                    sb.Append(Separator + nucDataInfo.Species);
                }

                if (MonitorDataList.Contains("MonitorWavelength") && nucDataInfo.Wavelength != null)
                {
                    foreach (var wavelength in nucDataInfo.Wavelength)
                    {
                        // A wavelength of 0 gives an empty cell, so the column count still matches
                        // the header, which adds one column per wavelength entry.
                        if (wavelength != 0)
                        {
                            // The sample value at that wavelength is taken from the data vector
                            // and written in F3.
                            VectorTools.ExtractElement(dataVector, wavelength, out double sample);
                            sb.Append($"{Separator}{sample:F3}");
                        }
                        else
                        {
                            sb.Append(Separator ?? "");
                        }
                    }
                }
            }

            if (nucDataInfo.DeconvolutionData != null)
            {
                var deconvolutionData = nucDataInfo.DeconvolutionData;
                // A pure concentration of 0 or less is written as "NA", and a positive one in F1.
                if (deconvolutionData.PureAvrConc > 0.0)
                {
                    sb.Append(Separator + deconvolutionData.PureAvrConc.ToString("F1"));
                }
                else
                {
                    sb.Append(Separator + "NA");
                }

                string purityConfidenceLevel = string.Empty;
                // A confidence level of 0 or less leaves an empty cell instead of "NA".
                if (deconvolutionData.PurityConfidenceLevel > 0.0)
                {
                    purityConfidenceLevel = deconvolutionData.PurityConfidenceLevel.ToString("F1");
                }

                sb.Append(Separator + purityConfidenceLevel);

                if (nucDataInfo.DeconvolutionData.Impurities.Any())
                {
                    for (int i = 0; i < nucDataInfo.DeconvolutionData.Impurities.Count; ++i)
                    {
                        var impurity = nucDataInfo.DeconvolutionData.Impurities[i];

                        sb.Append(Separator + impurity.ImpurityComponentName);

                        var strImpact = string.Empty;
                        var strImpurity = string.Empty;
                        // For impurities whose names contain either listed deconImpurity string,
                        // the concentration goes in the fourth (mM) column and the second is left
                        // empty; for all others it goes in the second (A260) column and the fourth
                        // is empty.
                        if (impurity.ImpurityComponentName.Contains(NDOStrings.deconImpurityGUHCL)
                            || impurity.ImpurityComponentName.Contains(NDOStrings.deconImpurityGUITC))
                        {
                            if (impurity.ImpurityConcentration > 0.0)
                            {
                                strImpact = impurity.ImpurityConcentration.ToString("F2");
                            }
                            else
                            {
                                strImpact = "NA";
                            }
                        }
                        else
                        {
                            strImpurity = impurity.ImpurityConcentration > 0.0 ?
                                impurity.ImpurityConcentration.ToString("F2") : "NA";
                        }

                        sb.Append(Separator + strImpurity);
                        // The confidence level is written with default formatting, not F2.
                        sb.Append(Separator + impurity.ImpurityConfidenceLevel);
                        sb.Append(Separator + strImpact);
                    }
                }

                int impurities = 0;
                if (nucDataInfo.DeconvolutionData.Impurities != null && nucDataInfo.DeconvolutionData.Impurities.Count > 0)
                {
                    impurities = nucDataInfo.DeconvolutionData.Impurities.Count;
                }

                // Missing impurity groups are padded to the widest count; for example, a row with
                // 1 impurity against a maximum of 3 gets 8 empty cells.
                if (impurities < MaxDeconDataInfo.Impurities.Count)
                {
                    for (int i = impurities; i < MaxDeconDataInfo.Impurities.Count; i++)
                    {
                        sb.Append(Separator + string.Empty);
                        sb.Append(Separator + string.Empty);
                        sb.Append(Separator + string.Empty);
                        sb.Append(Separator + string.Empty);
                    }
                }
            }
            else if (MaxDeconDataInfo != null)
            {
                // A row with no deconvolution data fills the two corrected columns and 4 cells per
                // impurity with empty values, for example 14 cells when the maximum is 3.
                sb.Append(Separator + string.Empty);
                sb.Append(Separator + string.Empty);

                for (int i = 0; i < MaxDeconDataInfo.Impurities.Count; i++)
                {
                    sb.Append(Separator + string.Empty);
                    sb.Append(Separator + string.Empty);
                    sb.Append(Separator + string.Empty);
                    sb.Append(Separator + string.Empty);
                }
            }

            return sb.ToString();
        }
    }

    // Following subclasses are needed because each nucleic acid analyzer exporter constructor
    // needs to send the kind of nucleic acid analyzer it is so we know which application name to use
    #region NucleicAcidBlobExportProcessor subclasses

    /// <summary>
    /// BlobExportProcessor for DSDNA blob
    /// </summary>
    public class DsDnaBlobExportProcessor : NucleicAcidBlobExportProcessor
    {
        /// <summary>
        /// DsDna Ctor
        /// </summary>
        public DsDnaBlobExportProcessor()
        {
            // Identifies this export as dsDNA, which adds the UID column.
            AppName = NDOStrings.AppdsDNA;
        }
    }

    /// <summary>
    /// BlobExportProcessor for SSDNA blob
    /// </summary>
    public class SsDnaBlobExportProcessor : NucleicAcidBlobExportProcessor
    {
        /// <summary>
        /// Ctor
        /// </summary>
        public SsDnaBlobExportProcessor()
        {
            // ssDNA does not match the UID check, so its rows have no UID column.
            AppName = NDOStrings.AppssDNA;
        }
    }

    /// <summary>
    /// BlobExportProcessor for RNA blob
    /// </summary>
    public class RnaBlobExportProcessor : NucleicAcidBlobExportProcessor
    {
        /// <summary>
        /// Ctor
        /// </summary>
        public RnaBlobExportProcessor()
        {
            // Identifies this export as RNA, which adds the UID column.
            AppName = NDOStrings.AppRNA;
        }
    }

    /// <summary>
    /// BlobExportProcessor for CustomDNA blob
    /// </summary>
    public class CustomNucleicBlobExportProcessor : NucleicAcidBlobExportProcessor
    {
        /// <summary>
        /// Ctor
        /// </summary>
        public CustomNucleicBlobExportProcessor()
        {
            // The custom name does not match the UID check, so its rows have no UID column.
            AppName = NDOStrings.AppCustomDNA;
        }
    }

    /// <summary>
    /// BlobExportProcessor for OligoDNA blob
    /// </summary>
    public class OligoDnaBlobExportProcessor : NucleicAcidBlobExportProcessor
    {
        /// <summary>
        /// Ctor
        /// </summary>
        public OligoDnaBlobExportProcessor()
        {
            // The oligo DNA name does not match the UID check, so its rows have no UID column.
            AppName = NDOStrings.AppOligoDNA;
        }
    }

    /// <summary>
    /// BlobExportProcessor for OligoRNA blob
    /// </summary>
    public class OligoRnaBlobExportProcessor : NucleicAcidBlobExportProcessor
    {
        /// <summary>
        /// Ctor
        /// </summary>
        public OligoRnaBlobExportProcessor()
        {
            // The oligo RNA name does not match the UID check, so its rows have no UID column.
            AppName = NDOStrings.AppOligoRNA;
        }
    }

    #endregion NucleicAcidBlobExportProcessor subclasses
}
