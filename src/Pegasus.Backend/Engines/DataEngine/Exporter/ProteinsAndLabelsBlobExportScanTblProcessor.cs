/*
 * Produces tab-separated export text for protein and label measurements: a header block with the
 * application name, serial number and headings, then one row per measurement. Each row holds the
 * date, sample, user, average concentration, the optional columns chosen in the workflow
 * arguments, and the spectrum values. PreProcessMeasurements reads the chosen columns from the
 * last measurement and copies its protein list into the workflow arguments of each earlier
 * measurement that has them. GetHeader and ProcessBlob keep the optional columns in one order, and
 * both match e1000 and mw without regard to case, so each value sits under its heading. Before
 * writing, ProcessBlob fills a missing analysis correction absorbance from the spectrum.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NDO.Resources;
using System.Text;
using NServiceKit.Text;
using Pegasus.Backend.Core.DataObjects;
using Pegasus.Common.Constants;
using Pegasus.Common.Utilities;
using DataStorage.SharedObjects.Data;
using DataVectorOperations;
using UVCollectParameters;
using UVCollectParameters.Contracts;
using UVCollectParameters.Interface;
using DataStorage.SharedObjects.Enum;
using DataVectorInterfaces;

namespace Pegasus.Backend.Engines.DataEngine.Exporter
{
    public class ProteinsAndLabelsBlobExportScanTblProcessor : BlobExportProcessorBase
    {
        public override string Separator
        {
            get
            {
                return "\t";
            }
        }

        /// <summary>
        /// Application name from the resource strings, shown on the first header line.
        /// </summary>
        protected string AppName => NDOStrings.AppProteinsLabels;

        /// <summary>
        /// Optional columns from the DynamicColumns argument. It is null when that key is absent,
        /// leaving only the fixed columns and the spectrum.
        /// </summary>
        private List<string> MonitorDataList { get; set; }

        // the optional columns in the order ProcessBlob writes them; it takes e1000 and mw in any case
        private static readonly string[] RowColumns = { "A280", "260/280", "dye1", "Dye1Concentration", "Dye1Absorbance", "dye2", "Dye2Concentration", "Dye2Absorbance",
            "ProteinType", "AnalysisCorrection", "Location", "PathLength", "ExtCoeff", "e1000", "mw", "SlopingDyeCorrection", "MonitorWavelength" };

        /// <summary>
        /// Needs at least one measurement, because Last throws on an empty list. It must run before
        /// GetHeader and ProcessBlob.
        /// </summary>
        public override void PreProcessMeasurements(List<Measurement> measurements)
        {
            base.PreProcessMeasurements(measurements);
            var lastMeasurement = measurements.Last();

            Dictionary<string, object> lastDictionary = lastMeasurement.BlobDictionary;
            if (lastDictionary.ContainsKey("WorkflowArgs"))
            {
                var lastWorkFlowsArgs = lastDictionary["WorkflowArgs"] as string;
                var relatedinfodictionary = TypeSerializer.DeserializeFromString<Dictionary<string, string>>(lastWorkFlowsArgs);
                if (relatedinfodictionary.ContainsKey("DynamicColumns"))
                {
                    var strDynamicColumns = relatedinfodictionary["DynamicColumns"];
                    MonitorDataList = TypeSerializer.DeserializeFromString<List<string>>(strDynamicColumns);
                }
                if (relatedinfodictionary.ContainsKey("proteinlist"))
                {
                    var proteinList = relatedinfodictionary["proteinlist"];
                    // Every measurement except the last, which is the source, gets its proteinlist
                    // set, with the key added if missing. The map is serialized back, so later
                    // reads of WorkflowArgs see the list. Measurements without WorkflowArgs are
                    // skipped.
                    for (var i = 0; i < measurements.Count - 1; ++i)
                    {
                        Dictionary<string, object> dictionary = measurements[i].BlobDictionary;
                        if (dictionary.ContainsKey("WorkflowArgs"))
                        {
                            var workFlowsArgs = dictionary["WorkflowArgs"] as string;
                            var workFlowsArgsDictionary = TypeSerializer.DeserializeFromString<Dictionary<string, string>>(workFlowsArgs);
                            if (workFlowsArgsDictionary.ContainsKey("proteinlist"))
                                workFlowsArgsDictionary["proteinlist"] = proteinList;
                            else
                                workFlowsArgsDictionary.Add("proteinlist", proteinList);
                            dictionary["WorkflowArgs"] = workFlowsArgsDictionary.SerializeToString<Dictionary<string, string>>();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Builds the application line, the serial number line and one heading line. This
        /// measurement's protein data info supplies the unit heading and the monitor wavelengths.
        /// </summary>
        public override List<string> GetHeader(Measurement measurement)
        {
            var header = new List<string>
                {
                    "Application:" + "\t" + AppName,
                    "Serial number:" + "\t" + measurement.BenchSerialNumber,
                };
            var dataInfo = measurement.GetProteinsLabelsDataInfo();
            var sb = new StringBuilder("Date" + Separator + "Sample" + Separator + "Username" + Separator + dataInfo.ConcUnit);
            if (MonitorDataList != null)
            {
                // e1000 and mw match case-insensitively, so "E1000" or "MW" in DynamicColumns
                // still selects them, just as ProcessBlob does; the other keys need an exact
                // match. RowColumns sets the output order.
                foreach (var dynamicColumns in RowColumns.Where(c => MonitorDataList.Contains(c, c == "e1000" || c == "mw" ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal)))
                {
                    // One heading per monitor wavelength; for example, 280 and 340 give "280 nm"
                    // and "340 nm".
                    if (dynamicColumns.Equals("MonitorWavelength"))
                    {
                        for (var i = 0; i < dataInfo.Wavelength.Count; i++)
                        {
                            sb.Append($"{Separator}{dataInfo.Wavelength[i]} nm");
                        }
                    }
                    else if (dynamicColumns.Equals("260/280"))
                        sb.Append(Separator + "A260/A280");
                    else if (dynamicColumns.Equals("dye1"))
                        sb.Append(Separator + "Dye 1");
                    else if (dynamicColumns.Equals("Dye1Concentration"))
                        sb.Append(Separator + "Dye 1 Concentration");
                    else if (dynamicColumns.Equals("Dye1Absorbance"))
                        sb.Append(Separator + "Dye 1 Absorbance");
                    else if (dynamicColumns.Equals("dye2"))
                        sb.Append(Separator + "Dye 2");
                    else if (dynamicColumns.Equals("Dye2Concentration"))
                        sb.Append(Separator + "Dye 2 Concentration");
                    else if (dynamicColumns.Equals("Dye2Absorbance"))
                        sb.Append(Separator + "Dye 2 Absorbance");
                    else if (dynamicColumns.Equals("ProteinType"))
                        sb.Append(Separator + "Sample Type");
                    else if (dynamicColumns.Equals("SlopingDyeCorrection"))
                        sb.Append(Separator + "Sloping dye correction 400-850nm");
                    else if (dynamicColumns.Equals("AnalysisCorrection"))
                        sb.Append(Separator + "Analysis correction");
                    else
                        sb.Append(Separator + dynamicColumns);
                }
            }

            var dataVector = GetDataVector(measurement);
            var axisData = ExtractAxisData(dataVector);
            // Spectrum x values follow as headings, one decimal each.
            for (int i = 0; i < axisData[0].Length; ++i)
            {
                sb.Append($"\t{axisData[0][i]:F1}");
            }

            header.Add(sb.ToString());
            return header;
        }

        /// <summary>
        /// Builds one data row. It returns an empty string when the measurement has no protein data
        /// info.
        /// </summary>
        public override string ProcessBlob(Measurement measurement)
        {
            var sb = new StringBuilder();
            var titleString = string.Empty;

            var dataVector = GetDataVector(measurement);
            double[][] axisData = ExtractAxisData(dataVector);
            if (dataVector != null)
            {
                titleString = dataVector.Title;
            }

            // A non-empty label takes the place of the spectrum title as the sample name.
            if (!string.IsNullOrEmpty(measurement.Label))
            {
                titleString = measurement.Label;
            }

            var dataInfo = measurement.GetProteinsLabelsDataInfo();
            if (dataInfo == null)
            {
                return sb.ToString();
            }
            // DateTime holds ticks; it is written with the current culture's short date and time
            // formats.
            sb.Append(new DateTime(measurement.DateTime).ToShortDateString() + " " + new DateTime(measurement.DateTime).ToShortTimeString());
            var username = measurement.UserName;
            sb.Append(Separator + titleString + Separator + username);

            //Pedestal path length string setting
            ExportHelper.SetPedestalPathLength(dataVector, dataInfo);

            // When no correction absorbance is stored, it is read from the spectrum at the
            // analytical wavelength, and set only if that read succeeds. The AnalysisCorrection
            // cell below shows this value.
            var analysisWavelength = dataInfo.AnalyticalWavelength;
            if (dataInfo.AnalysisCorrectionWavelengthAbs == 0 && VectorTools.ExtractElement(dataVector, analysisWavelength, out var val))
            {
                dataInfo.AnalysisCorrectionWavelengthAbs = val;
            }

            // The average concentration fills the unit column, to three decimals.
            sb.Append($"{Separator}{dataInfo.AvgConc:F3}");

            if (MonitorDataList != null)
            {
                if (MonitorDataList.Contains("A280"))
                {
                    sb.Append($"{Separator}{dataInfo.AvgA280:F2}");
                }
                if (MonitorDataList.Contains("260/280"))
                {
                    sb.Append($"{Separator}{dataInfo.AvgA260280:F2}");
                }
                if (MonitorDataList.Contains("dye1"))
                    sb.Append(Separator + dataInfo.Dye1Name);
                if (MonitorDataList.Contains("Dye1Concentration"))
                    sb.Append($"{Separator}{dataInfo.Dye1Conc:F2} {dataInfo.Dye1Units}");
                if (MonitorDataList.Contains("Dye1Absorbance"))
                {
                    sb.Append($"{Separator}{dataInfo.Dye1Abs:F2}");
                }
                if (MonitorDataList.Contains("dye2"))
                    sb.Append(Separator + dataInfo.Dye2Name);
                if (MonitorDataList.Contains("Dye2Concentration"))
                    sb.Append($"{Separator}{dataInfo.Dye2Conc:F2} {dataInfo.Dye2Units}");
                if (MonitorDataList.Contains("Dye2Absorbance"))
                {
                    sb.Append($"{Separator}{dataInfo.Dye2Abs:F2}");
                }
                if (MonitorDataList.Contains("ProteinType"))
                    sb.Append(Separator + dataInfo.SampleType);
                // Shows "OFF" when analysis correction is off. Otherwise, for example, 0.0456 abs
                // at 340 gives "0.05 abs @ 340.00nm".
                var sAnalytical = dataInfo.AnalysisCorrection ? $"{dataInfo.AnalysisCorrectionWavelengthAbs:F2} abs @ {dataInfo.AnalyticalWavelength:F2}nm" : "OFF";
                var sLocation = dataInfo.UseCuvette ? "Cuvette" : "Pedestal";
                if (MonitorDataList.Contains("AnalysisCorrection"))
                    sb.Append(Separator + sAnalytical);
                if (MonitorDataList.Contains("Location"))
                    sb.Append(Separator + sLocation);
                if (MonitorDataList.Contains("PathLength"))
                    sb.Append(Separator + dataInfo.PedestalPathLengthString);
                if (MonitorDataList.Contains("ExtCoeff"))
                {
                    // The extinction coefficient cell is left blank for the OtherProteinEmw sample
                    // type.
                    if (dataInfo.SampleType.Equals("OtherProteinEmw"))
                    {
                        sb.Append($"{Separator}{String.Empty}");
                    }
                    else
                    {
                        sb.Append($"{Separator}{dataInfo.ExtCoeff}");
                    }
                }
                if (MonitorDataList.Contains("e1000", StringComparer.OrdinalIgnoreCase))
                {
                    // The "1 Abs = 1mg / mL" sample type leaves this cell blank. Other types get
                    // the value ExportHelper derives from the type and the stored coefficient.
                    if (dataInfo.SampleType.Equals("1 Abs = 1mg / mL"))
                    {
                        sb.Append($"{Separator}{String.Empty}");
                    }
                    else
                    {
                        var sExtCoeff1000 = ExportHelper.GetProteinExtCoeff1000(dataInfo.SampleType, dataInfo.ExtCoeff1000);
                        sb.Append($"{Separator}{sExtCoeff1000}");
                    }
                }
                if (MonitorDataList.Contains("mw", StringComparer.OrdinalIgnoreCase))
                {
                    // Same rule as e1000: blank for "1 Abs = 1mg / mL", otherwise the molecular
                    // weight that ExportHelper derives from the type and the stored value.
                    if (dataInfo.SampleType.Equals("1 Abs = 1mg / mL"))
                    {
                        sb.Append($"{Separator}{String.Empty}");
                    }
                    else
                    {
                        var molWeightValue = ExportHelper.GetProteinMolWeight(dataInfo.SampleType, dataInfo.MolWeight);
                        sb.Append($"{Separator}{molWeightValue}");
                    }
                }
                if (MonitorDataList.Contains("SlopingDyeCorrection"))
                    sb.Append(Separator + dataInfo.SlopingDyeCorrection);

                // Each wavelength yields one cell. Zero wavelengths stay empty; the rest read the
                // spectrum value at that wavelength, to three decimals.
                if (MonitorDataList.Contains("MonitorWavelength"))
                {
                    foreach (var waveLength in dataInfo.Wavelength)
                    {
                        if (waveLength != 0)
                        {
                            double absVal;
                            VectorTools.ExtractElement(dataVector, waveLength, out absVal);
                            sb.Append($"{Separator}{absVal:F3}");
                        }
                        else
                        {
                            sb.Append(Separator);
                        }
                    }
                }
            }

            // Spectrum y values, three decimals each, under the x headings.
            for (int i = 0; i < axisData[1].Length; ++i)
            {
                sb.Append($"\t{axisData[1][i]:F3}");
            }

            return sb.ToString();
        }
    }
}
