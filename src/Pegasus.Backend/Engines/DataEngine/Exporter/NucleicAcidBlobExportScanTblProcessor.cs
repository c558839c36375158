/*
 * Turns nucleic-acid measurements into a tab-separated scan table: two preamble lines and a
 * column-header line, then one row per measurement. PreProcessMeasurements runs over the whole set
 * first and stores two pieces of shared state: the optional column names chosen in the workflow
 * arguments, and the deconvolution result with the most impurities. GetHeader and ProcessBlob both
 * read that state to keep header and row columns in step. Optional columns follow the fixed
 * RowColumns order, the impurity block is padded with empty cells up to the widest impurity count,
 * and the spectrum values close each line.
 */
using System.Collections.Generic;
using System.Linq;
using NDO.Resources;
using NServiceKit.Text;
using Pegasus.Backend.Core.DataObjects;
using DataStorage.SharedObjects;
using DataVectorInterfaces;
using System.Text;
using Pegasus.Common.Utilities;
using Pegasus.Client.Core.Resources;

namespace Pegasus.Backend.Engines.DataEngine.Exporter
{
    public class NucleicAcidBlobExportScanTblProcessor : BlobExportProcessorBase
    {
        public override string Separator => "\t";

        /// <summary>
        /// Set by the subclass constructors and printed only on the "Application:" header line.
        /// </summary>
        protected string AppName { get; set; }

        /// <summary>
        /// Null until PreProcessMeasurements finds a DynamicColumns entry; while it is null,
        /// GetHeader and ProcessBlob write no optional columns, only the fixed ones, the
        /// deconvolution block and the axis values.
        /// </summary>
        List<string> MonitorDataList { get; set; }

        // the optional columns in the order ProcessBlob writes them
        static readonly string[] RowColumns = { "260/280", "260/230", "A260", "A280", "Nucleic AcidFactor", "Baseline", "OligoSequence", "Location", "PathLength", "Species" };

        /// <summary>
        /// The deconvolution data with the largest impurity count among the measurements, used as
        /// the width of the impurity block; it stays null when no measurement has deconvolution
        /// data, and then no deconvolution columns appear.
        /// </summary>
        DeconDataInfo MaxDeconDataInfo { get; set; }

        /// <summary>
        /// Must run before GetHeader and ProcessBlob, because both read the state set here. Only
        /// the last measurement's WorkflowArgs decide the column list, while every measurement
        /// takes part in the impurity-width search.
        /// </summary>
        public override void PreProcessMeasurements(List<Measurement> measurements)
        {
            base.PreProcessMeasurements(measurements);

            var lastMeasurement = measurements.Last();
            var dic = lastMeasurement.BlobDictionary;
            if (dic.ContainsKey("WorkflowArgs"))
            {
                var param = (string)dic["WorkflowArgs"];
                // WorkflowArgs holds a TypeSerializer string of a string-to-string map, and its
                // DynamicColumns value is itself a serialized list of column names, so two
                // decoding steps are needed.
                Dictionary<string, string> wfArgsDic = TypeSerializer.DeserializeFromString<Dictionary<string, string>>(param);
                if (wfArgsDic.ContainsKey("DynamicColumns"))
                {
                    var monitorVarString = wfArgsDic["DynamicColumns"];
                    MonitorDataList = TypeSerializer.DeserializeFromString<List<string>>(monitorVarString);
                }
            }
            foreach (var measurement in measurements)
            {
                var nucAcidInfo = measurement.GetNucleicAcidDataInfo();
                // The first measurement becomes the candidate even if its DeconvolutionData is
                // null, so the candidate stays null until a measurement with deconvolution data
                // turns up.
                if (MaxDeconDataInfo == null)
                {
                    MaxDeconDataInfo = nucAcidInfo.DeconvolutionData;
                } else
                {
                    if (nucAcidInfo.DeconvolutionData != null && nucAcidInfo.DeconvolutionData.Impurities != null)
                    {
                        // Only a strictly larger count replaces the candidate, so ties keep the
                        // earlier one; e.g. counts 2, 3, 3 leave the second measurement's data.
                        if (nucAcidInfo.DeconvolutionData.Impurities.Count > MaxDeconDataInfo.Impurities.Count)
                        {
                            MaxDeconDataInfo = nucAcidInfo.DeconvolutionData;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns three lines: application name, bench serial number, and the tab-separated column
        /// header, whose columns must match one for one what ProcessBlob writes.
        /// </summary>
        public override List<string> GetHeader(Measurement measurement)
        {
            string user = measurement.UserName;
            List<string> result = new List<string>()
            {
                "Application:\t" + AppName,
                "Serial number:\t" + measurement.BenchSerialNumber,
            };

            var data = measurement.GetNucleicAcidDataInfo();
            // The four fixed columns; the concentration column is titled with this measurement's
            // ConcUnit.
            StringBuilder stringBuilder = new StringBuilder($"Date{Separator}Sample{Separator}Username{Separator}{data.ConcUnit}");
            if (MonitorDataList != null)
            {
                // Walking RowColumns rather than MonitorDataList fixes the column order to the one
                // ProcessBlob uses, whatever order the user's list has; list names absent from
                // RowColumns are dropped.
                foreach (string monitor in RowColumns.Where(MonitorDataList.Contains))
                {
                    if (monitor.Equals("Contaminants") || monitor.Equals("Corrected") || monitor.Equals("MonitorWavelength"))
                        continue;
                    // Three names are renamed for display: "Nucleic AcidFactor" becomes "Factor",
                    // "260/280" becomes "A260/A280" and "260/230" becomes "A260/A230"; the rest
                    // print as they stand.
                    if (monitor.Equals("Nucleic AcidFactor"))
                    {
                        stringBuilder.Append($"{Separator}Factor");
                    }
                    else if (monitor.Equals("260/280"))
                    {
                        stringBuilder.Append($"{Separator}A260/A280");
                    }
                    else if (monitor.Equals("260/230"))
                    {
                        stringBuilder.Append($"{Separator}A260/A230");
                    }
                    else
                    {
                        stringBuilder.Append($"{Separator}{monitor}");
                    }
                }
            }
            // Two corrected columns, then four columns per impurity of the widest result; e.g. a
            // widest count of 2 gives 2 + 8 = 10 columns.
            if (MaxDeconDataInfo != null)
            {
                stringBuilder.Append($"{Separator}Corrected (ng/uL)");
                stringBuilder.Append($"{Separator}Corrected %CV");
                if (MaxDeconDataInfo.Impurities.Any())
                {
                    for (var i = 0; i < MaxDeconDataInfo.Impurities.Count; i++)
                    {
                        stringBuilder.Append($"{Separator}Impurity {i + 1}");
                        stringBuilder.Append($"{Separator}Impurity {i + 1} A260");
                        stringBuilder.Append($"{Separator}Impurity {i + 1} %CV");
                        stringBuilder.Append($"{Separator}Impurity {i + 1} mM");
                    }
                }
            }
            // Export axis desc
            IDataVector dataVector = GetDataVector(measurement);
            // One header column per value in the first axis array, with one decimal, e.g. 230
            // becomes "230.0"; ProcessBlob writes the matching values from the second array.
            double[][] axis = ExtractAxisData(dataVector);
            for (int i = 0; i < axis[0].Length; i++)
            {
                stringBuilder.Append($"\t{axis[0][i]:F1}");
            }
            result.Add(stringBuilder.ToString());
            return result;
        }

        /// <summary>
        /// Builds one data row in the order GetHeader names the columns; returns an empty string
        /// with no columns when the measurement has no nucleic-acid info.
        /// </summary>
        public override string ProcessBlob(Measurement measurement)
        {
            StringBuilder sb = new StringBuilder();
            var sampleLabel = string.Empty;
            var user = measurement.UserName;

            IDataVector data = GetDataVector(measurement);
            double[][] axis = ExtractAxisData(data);
            // The label falls back to the data vector's Title and is replaced by the measurement's
            // own Label whenever that is non-empty.
            if (data != null)
            {
                sampleLabel = data.Title;
            }
            if (!string.IsNullOrEmpty(measurement.Label))
            {
                sampleLabel = measurement.Label;
            }
            var nucAcidInfo = measurement.GetNucleicAcidDataInfo();
            if (nucAcidInfo == null) return sb.ToString();

            // DateTime goes to the single-argument DateTime constructor, which reads it as ticks;
            // date and time use the current culture's short formats, joined by a space.
            sb.Append(new System.DateTime(measurement.DateTime).ToShortDateString() + ' ' + new System.DateTime(measurement.DateTime).ToShortTimeString());
            sb.Append($"{Separator}{sampleLabel}{Separator}{user}");

            //baseline correction - only for samples in multi-measurement file
            if (data is IParamObjectList)
            {
                // This overwrites BaselineAbs on the info object before the Baseline text below is
                // built, so the order of these steps matters.
                nucAcidInfo.BaselineAbs = ExportHelper.GetBaselineCorrectionAbs(data);
            }

            // Runs before the PathLength cell, which reads PedestalPathLengthString.
            ExportHelper.SetPedestalPathLength(data, nucAcidInfo);

            // Average concentration, with three decimals, always follows the user name under the
            // ConcUnit header column.
            sb.Append($"{Separator}{nucAcidInfo.AvgConc:F3}");
            // Each check mirrors an entry of RowColumns in the same order, so a new optional
            // column has to go into both at the same position.
            if (MonitorDataList != null)
            {
                if (MonitorDataList.Contains("260/280"))
                {
                    sb.Append($"{Separator}{nucAcidInfo.AvgA260280:F2}");
                }
                if (MonitorDataList.Contains("260/230"))
                {
                    sb.Append($"{Separator}{nucAcidInfo.AvgA260230:F2}");
                }
                if (MonitorDataList.Contains("A260"))
                {
                    sb.Append($"{Separator}{nucAcidInfo.AvgA260:F2}");
                }
                if (MonitorDataList.Contains("A280"))
                {
                    sb.Append($"{Separator}{nucAcidInfo.AvgA280:F2}");
                }
                if (MonitorDataList.Contains("Nucleic AcidFactor"))
                {
                    sb.Append($"{Separator}{nucAcidInfo.Factor:F2}");
                }
                // With correction on, BaselineAbs 0.0123 at 340 gives "0.01 abs @ 340.00nm"; with
                // it off the text is "None". Location is "Cuvette" or "Pedestal" from UseCuvette.
                string baseline = nucAcidInfo.BaselineCorrection ? $"{nucAcidInfo.BaselineAbs:F2} abs @ {nucAcidInfo.BaselineWavelength:F2}nm" : "None";
                string pedestal = nucAcidInfo.UseCuvette ? "Cuvette" : "Pedestal";
                var oligoSequence = nucAcidInfo.OligoSequence;
                if (MonitorDataList.Contains("Baseline"))
                {
                    sb.Append($"{Separator}{baseline}");
                }
                if (MonitorDataList.Contains("OligoSequence"))
                {
                    sb.Append($"{Separator}{oligoSequence}");
                }
                if (MonitorDataList.Contains("Location"))
                {
                    sb.Append($"{Separator}{pedestal}");
                }
                if (MonitorDataList.Contains("PathLength"))
                {
                    sb.Append($"{Separator}{nucAcidInfo.PedestalPathLengthString}");
                }
                if (MonitorDataList.Contains("Species"))
                {
                    sb.Append($"{Separator}{nucAcidInfo.Species}");
                }
            }
            // Two fixed cells, then four per impurity, padded below to MaxDeconDataInfo's count.
            if (nucAcidInfo.DeconvolutionData != null)
            {
                DeconDataInfo deconDataInfo = nucAcidInfo.DeconvolutionData;
                // A non-positive corrected concentration prints "NA", whereas a non-positive
                // confidence level prints an empty cell.
                if (deconDataInfo.PureAvrConc > 0)
                {
                    sb.Append($"{Separator}{deconDataInfo.PureAvrConc.ToString("F1")}");
                } else
                {
                    sb.Append($"{Separator}NA");
                }
                string purityLevel = string.Empty;
                if (deconDataInfo.PurityConfidenceLevel > 0)
                {
                    purityLevel = deconDataInfo.PurityConfidenceLevel.ToString("F1");
                }
                sb.Append($"{Separator}{purityLevel}");
                int impCount = 0;
                if (nucAcidInfo.DeconvolutionData.Impurities.Any())
                {
                    for (var i = 0; i < nucAcidInfo.DeconvolutionData.Impurities.Count; i++)
                    {
                        DeconImpurity deconImpurity = nucAcidInfo.DeconvolutionData.Impurities[i];
                        sb.Append($"{Separator}{deconImpurity.ImpurityComponentName}");
                        string impurityMillimolar = string.Empty;
                        string impurityConcentration = string.Empty;

                        // Names containing NDOStrings.deconImpurityGUHCL or deconImpurityGUITC put
                        // a positive concentration in the mM cell and leave the A260 cell empty;
                        // e.g. 1.5 gives cells name, "", confidence, "1.50". A non-positive value
                        // gives "NA" in the A260 cell and an empty mM cell.
                        if (deconImpurity.ImpurityComponentName.Contains(NDOStrings.deconImpurityGUHCL)
                            || deconImpurity.ImpurityComponentName.Contains(NDOStrings.deconImpurityGUITC))
                        {
                            if (deconImpurity.ImpurityConcentration > 0)
                            {
                                impurityMillimolar = deconImpurity.ImpurityConcentration.ToString("F2");
                            }
                            else
                            {
                                impurityConcentration = "NA";
                            }
                        } else
                        {
                            // All other impurities put two decimals or "NA" in the A260 cell and
                            // leave the mM cell empty.
                            impurityConcentration = deconImpurity.ImpurityConcentration > 0 ? 
                                deconImpurity.ImpurityConcentration.ToString("F2") : "NA";
                        }
                        // Cell order matches the header: name, A260, %CV, mM.
                        sb.Append($"{Separator}{impurityConcentration}");
                        sb.Append($"{Separator}{deconImpurity.ImpurityConfidenceLevel}");
                        sb.Append($"{Separator}{impurityMillimolar}");
                    }
                }
                impCount = 0;
                if (nucAcidInfo.DeconvolutionData.Impurities != null && nucAcidInfo.DeconvolutionData.Impurities.Count > 0)
                {
                    impCount = nucAcidInfo.DeconvolutionData.Impurities.Count;
                }
                // Adds four empty cells per impurity this measurement lacks; e.g. a widest count
                // of 3 and an own count of 1 give 8 empty cells, keeping the axis values under
                // their headers.
                if (impCount < MaxDeconDataInfo.Impurities.Count)
                {
                    for (var i = impCount; i < MaxDeconDataInfo.Impurities.Count; i++)
                    {
                        sb.Append($"{Separator}{string.Empty}");
                        sb.Append($"{Separator}{string.Empty}");
                        sb.Append($"{Separator}{string.Empty}");
                        sb.Append($"{Separator}{string.Empty}");
                    }
                }
            } else if (MaxDeconDataInfo != null)
            {
                // A measurement without deconvolution data, in a set where another measurement has
                // it, gets empty cells for the whole block: 2 plus 4 per impurity, e.g. 14 for a
                // widest count of 3.
                sb.Append($"{Separator}{string.Empty}");
                sb.Append($"{Separator}{string.Empty}");
                for (var i = 0; i < MaxDeconDataInfo.Impurities.Count; i++)
                {
                    sb.Append($"{Separator}{string.Empty}");
                    sb.Append($"{Separator}{string.Empty}");
                    sb.Append($"{Separator}{string.Empty}");
                    sb.Append($"{Separator}{string.Empty}");
                }
            }
            // Values from the second axis array, with three decimals each, close the row under the
            // axis headers.
            for (int i = 0; i < axis[1].Length; i++)
            {
                sb.Append($"\t{axis[1][i]:F3}");
            }
            return sb.ToString();
        }
    }
}
