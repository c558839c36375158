/*
 * Builds tab-separated export rows for microarray nucleic acid measurements.
 * PreProcessMeasurements reads the selected columns from the last measurement's workflow
 * arguments. It also copies that measurement's "nucleicacidlist" into the workflow arguments of
 * every earlier measurement, so the wavelength columns match across the batch. GetHeader writes
 * the metadata lines and a title row whose optional columns follow the selected keys. ProcessBlob
 * writes the date, title, user and average concentration, then the selected values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DataStorage;
using NServiceKit.Text;
using System.Text;
using DataVectorInterfaces;
using DataVectorOperations;
using Pegasus.Backend.Core.DataObjects;
using Pegasus.Backend.Engines.DataEngine.Exporter;
using Microsoft.Extensions.Logging;
using Pegasus.Common.Utilities;

namespace Pegasus.Backend.Engines.DataEngine
{
    public class MicroArrayBlobExportProcessor : BlobExportProcessorBase
    {
        private ILogger logger = CommonLogger.GetCurrent(typeof(MicroArrayBlobExportProcessor));

        public override string Separator => "\t";

        private List<string> MonitorDataList { get; set; }

        /// <summary>
        /// An empty list throws at Last(). Without "WorkflowArgs" on the last measurement, nothing
        /// is changed and MonitorDataList stays null.
        /// </summary>
        public override void PreProcessMeasurements(List<Measurement> measurements)
        {
            base.PreProcessMeasurements(measurements);
            // Get the monitor data list and wavelength list from the last one in the scan queue.
            var blobDictionary = measurements.Last().BlobDictionary;
            if (blobDictionary.ContainsKey("WorkflowArgs"))
            {
                var arg = (string)blobDictionary["WorkflowArgs"];
                var argDictionary = TypeSerializer.DeserializeFromString<Dictionary<string, string>>(arg);
                if (argDictionary.ContainsKey("DynamicColumns"))
                {
                    var dynamicColumns = argDictionary["DynamicColumns"];
                    MonitorDataList = TypeSerializer.DeserializeFromString<List<string>>(dynamicColumns);
                }
                if (argDictionary.ContainsKey("nucleicacidlist"))
                {
                    var wavelengthstr = argDictionary["nucleicacidlist"];
                    // The loop stops before the last measurement, which is the source of the list.
                    // Earlier measurements without "WorkflowArgs" are skipped, and the others get
                    // their argument string re-serialized with the overwritten entry.
                    for (int i = 0; i < measurements.Count - 1; i++)
                    {
                        var blob = measurements[i].BlobDictionary;
                        if (blob.ContainsKey("WorkflowArgs"))
                        {
                            var argdict = TypeSerializer.DeserializeFromString<Dictionary<string, string>>((string)blob["WorkflowArgs"]);
                            argdict["nucleicacidlist"] = wavelengthstr;
                            blob["WorkflowArgs"] = TypeSerializer.SerializeToString(argdict);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The concentration unit and the wavelengths are taken from the measurement passed in.
        /// Keys that have no case below become columns titled with the key as it stands, for
        /// example "A260".
        /// </summary>
        public override List<string> GetHeader(Measurement measurement)
        {
            var list = new List<string>
            {
                "Application:" + Separator + "Microarray",
                "Serial number:" + Separator + measurement.BenchSerialNumber,
            };
            var blobInfo = measurement.GetMicroArrayDataInfo();
            var builder = new StringBuilder("Date" + Separator + "Sample" + Separator + "Username" + Separator + blobInfo.ConcUnit);
            if (MonitorDataList != null)
            {
                foreach (var str in MonitorDataList)
                {
                    switch (str)
                    {
                        case "Nucleic AcidFactor":
                            builder.Append(Separator + "Factor");
                            break;
                        case "260/280":
                            builder.Append(Separator + "A260/A280");
                            break;
                        case "MonitorWavelength":
                            // When Wavelength is null, the lifted comparison i < null is false, so
                            // no wavelength columns are added.
                            for (int i = 0; i < blobInfo.Wavelength?.Count; i++)
                            {
                                builder.Append($"{Separator}{blobInfo.Wavelength[i]} nm");
                            }
                            break;

                        case "dye1":
                            builder.Append(Separator + "Dye 1");
                            break;
                        case "Dye1Concentration":
                            builder.Append(Separator + "Dye 1 (Conc)");
                            break;
                        case "Dye1Absorbance":
                            builder.Append(Separator + "Dye 1 (Abs)");
                            break;
                        case "dye2":
                            builder.Append(Separator + "Dye 2");
                            break;
                        case "Dye2Concentration":
                            builder.Append(Separator + "Dye 2 (Conc)");
                            break;
                        case "Dye2Absorbance":
                            builder.Append(Separator + "Dye 2 (Abs)");
                            break;

                        default:
                            builder.Append(Separator + str);
                            break;
                    }
                }
            }
            list.Add(builder.ToString());
            return list;
        }

        /// <summary>
        /// Starts with the date, title and user name. A null microarray info ends the row there,
        /// without the concentration or the optional cells.
        /// </summary>
        public override string ProcessBlob(Measurement measurement)
        {
            var blob = new StringBuilder();

            var name = measurement.UserName;

            var vector = GetDataVector(measurement);
            var title = string.Empty;
            if (vector != null)
            {
                title = vector.Title;
            }

            if (!string.IsNullOrEmpty(measurement.Label))
            {
                title = measurement.Label;
            }

            blob.Append(new DateTime(measurement.DateTime).ToShortDateString() + " " + new DateTime(measurement.DateTime).ToShortTimeString());
            blob.Append(Separator + title + Separator + name);

            var blobInfo = measurement.GetMicroArrayDataInfo();
            if (blobInfo == null) return blob.ToString();
            // Runs before the cells are written, ahead of the PathLength column that reads
            // PedestalPathLengthString.
            ExportHelper.SetPedestalPathLength(vector, blobInfo);
            blob.Append($"{Separator}{blobInfo.AvgConc:F3}");

            // Optional values are written in this fixed order, each checked by key, whatever the
            // order of the keys in MonitorDataList.
            if (MonitorDataList != null)
            {
                if (MonitorDataList.Contains("A260"))
                {
                    blob.Append($"{Separator}{blobInfo.AvgA260:F2}");
                }
                if (MonitorDataList.Contains("A280"))
                {
                    blob.Append($"{Separator}{blobInfo.AvgA280:F2}");

                }
                if (MonitorDataList.Contains("260/280"))
                {
                    blob.Append($"{Separator}{blobInfo.AvgA260280:F2}");
                }
                if (MonitorDataList.Contains("dye1"))
                {
                    blob.Append(Separator + blobInfo.Dye1Name);
                }
                if (MonitorDataList.Contains("Dye1Concentration"))
                {
                    blob.Append($"{Separator}{blobInfo.Dye1Conc:F2} {blobInfo.Dye1Units}");
                }
                if (MonitorDataList.Contains("Dye1Absorbance"))
                {
                    blob.Append($"{Separator}{blobInfo.Dye1Abs:F2}");
                }
                if (MonitorDataList.Contains("dye2"))
                {
                    blob.Append(Separator + blobInfo.Dye2Name);
                }
                if (MonitorDataList.Contains("Dye2Concentration"))
                {
                    blob.Append($"{Separator}{blobInfo.Dye2Conc:F2} {blobInfo.Dye2Units}");
                }
                if (MonitorDataList.Contains("Dye2Absorbance"))
                {
                    blob.Append($"{Separator}{blobInfo.Dye2Abs:F2}");
                }
                if (MonitorDataList.Contains("Nucleic AcidFactor"))
                {
                    blob.Append($"{Separator}{blobInfo.Factor:F2}");
                }

                #region Pro233 Support Add Analysis Correction

                // The correction and location texts are built whether or not their columns are
                // selected, for example "0.05 abs @ 340.00nm".
                var analysisCorrection = $"{blobInfo.AnalysisCorrectionWavelengthAbs:F2} abs @ {blobInfo.AnalysisCorrectionWavelength:F2}nm";
                var location = blobInfo.UseCuvette ? "Cuvette" : "Pedestal";

                #endregion Pro233 Support Add Analysis Correction
                var oligostring = blobInfo.OligoSequence;

                if (MonitorDataList.Contains("OligoSequence"))
                {
                    blob.Append(Separator + oligostring);
                }


                if (MonitorDataList.Contains("AnalysisCorrection"))
                {
                    blob.Append(Separator + analysisCorrection);
                }

                if (MonitorDataList.Contains("Location"))
                {
                    blob.Append(Separator + location);
                }

                if (MonitorDataList.Contains("PathLength"))
                {
                    blob.Append(Separator + blobInfo.PedestalPathLengthString);
                }

                #region Add Wavelength

                // One cell per listed wavelength. A zero wavelength writes an empty cell, and the
                // others write the absorbance read from the vector with three decimals.
                if (MonitorDataList.Contains("MonitorWavelength") && blobInfo.Wavelength != null && blobInfo.Wavelength.Count() > 0)
                {
                    foreach (var wavelength in blobInfo.Wavelength)
                    {
                        if (wavelength != 0)
                        {
                            double absorbance;
                            VectorTools.ExtractElement(vector, wavelength, out absorbance);

                            blob.Append($"{Separator}{absorbance:F3}");
                        }
                        else
                        {
                            blob.Append(Separator);
                        }
                    }
                }

                #endregion Add Wavelength
            }

            return blob.ToString();
        }
    }
}
