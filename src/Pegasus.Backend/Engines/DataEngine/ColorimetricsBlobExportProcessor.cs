/*
 * Builds tab-separated export rows for colorimetric protein assays. PreProcessMeasurements must
 * run on the batch first, because it reads the selected columns and wavelength list from the last
 * measurement's workflow arguments. It then converts every measurement into a
 * ColorimetricsDataInfoEx and folds the replicate measurements of each standard into a single
 * entry carrying the curve's absorbances and concentration. GetHeader and ProcessBlob both read
 * that prepared list and the selected columns, so their cells line up. The four small subclasses
 * only set the application name and the wavelength label used in the column titles.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Pegasus.Backend.Core.DataObjects;
using Pegasus.Backend.Engines.DataEngine.Exporter;
using Microsoft.Extensions.Logging;
using NDO.Resources;
using NServiceKit.Text;
using Pegasus.Client.Core.Resources.Localization;
using DataStorage;
using System.Text;
using DataVectorInterfaces;
using Pegasus.Common.Constants;
using Pegasus.Common.Utilities;
using DataVectorOperations;

namespace Pegasus.Backend.Engines.DataEngine
{
    public class ColorimetricsBlobExportProcessor : BlobExportProcessorBase
    {
        /// <summary>
        /// Holds one entry per measurement after PreProcessMeasurements. Earlier standard
        /// replicates are removed from it, so GetHeader and ProcessBlob throw if called before
        /// preprocessing has filled it.
        /// </summary>
        private List<ColorimetricsDataInfoEx> _colorimetricsDataList;

        public override string Separator => "\t";

        protected string AppName { get; set; }

        /// <summary>
        /// Holds the optional columns chosen in the workflow arguments. It stays null when no
        /// "DynamicColumns" entry exists, and then only the fixed columns are written.
        /// </summary>
        private List<string> MonitorDataList { get; set; }

        /// <summary>
        /// Holds the absorbance label inserted into the column titles. Only the subclasses set it,
        /// so the base constructors leave it null.
        /// </summary>
        protected string proteinWavelengthStr { get; set; }

        public ColorimetricsBlobExportProcessor()
        {
        }

        public ColorimetricsBlobExportProcessor(string appName)
        {
            AppName = appName;
        }

        /// <summary>
        /// Converts every measurement of the batch into a ColorimetricsDataInfoEx. It then replaces
        /// the standards' replicate data with the values from the last standard's quantitation
        /// results. An empty list throws at Last().
        /// </summary>
        public override void PreProcessMeasurements(List<Measurement> measurements)
        {
            base.PreProcessMeasurements(measurements);
            string wavelengths = string.Empty;
            _colorimetricsDataList = new List<ColorimetricsDataInfoEx>();
            //浓度数据计算
            //Get the protein standard result from BlobDictionary
            var blobDictionary = measurements.Last().BlobDictionary;
            ColorimetricsDataInfoEx lastStandardMeasurement = null;
            List<double> standardProteinConcentration;
            List<double> standardAverageAb;
            int calculateStandardIndex;

            if (blobDictionary.ContainsKey("WorkflowArgs"))
            {
                var argDictionary = TypeSerializer.DeserializeFromString<Dictionary<string, string>>((string)blobDictionary["WorkflowArgs"]);
                if (argDictionary.ContainsKey("DynamicColumns"))
                {
                    var dynamicColumns = argDictionary["DynamicColumns"];
                    MonitorDataList = TypeSerializer.DeserializeFromString<List<string>>(dynamicColumns);
                }
                if (argDictionary.ContainsKey("colorimetricslist"))
                {
                    wavelengths = argDictionary["colorimetricslist"];
                }
            }

            //convert measurement to colorimetrics data
            _colorimetricsDataList.AddRange(measurements.Select(x =>
            {
                var colorimetricsDataInfoEx = x.GetColorimetricsDataInfo();
                // Each entry gets its own list deserialized from the same "colorimetricslist"
                // string, so all entries share the wavelengths taken from the last measurement.
                colorimetricsDataInfoEx.Wavelength = TypeSerializer.DeserializeFromString<List<int>>(wavelengths);
                return colorimetricsDataInfoEx;
            }));
            // The last standard is used because its quant results hold the whole curve. Without
            // any standard, the entries keep their original values.
            lastStandardMeasurement = _colorimetricsDataList.Where(x => x.IsStandard).LastOrDefault();
            if (lastStandardMeasurement == null)
                return;
            standardProteinConcentration = new List<double>();
            standardAverageAb = new List<double>();
            calculateStandardIndex = 0;
            //Merge same data and recalc Average abs
            lastStandardMeasurement.QuantResults.GetColorimetricsAnalysisResult(1, standardProteinConcentration, standardAverageAb);
            // GroupBy buffers its source when enumeration starts, so removing entries from
            // _colorimetricsDataList inside the loops below does not disturb the grouping.
            var standardMeasurements = _colorimetricsDataList.Where(x => x.IsStandard)
                                                             .GroupBy(y => y.StandardIndex);

            // A custom curve stores one average absorbance per standard. For standard index 2 with
            // three replicates, element 2 is added three times to ReplicateAbs, and the
            // concentration comes from element 2.
            if (lastStandardMeasurement.CurveType == ColorimetricsCurveType.Custom.ToString())
            {
                foreach (var datalist in standardMeasurements)
                {
                    try
                    {
                        calculateStandardIndex = datalist.Key;
                        var datalistItems = datalist.ToList();
                        foreach (var data in datalistItems)
                        {
                            // Every replicate before the last one is dropped from the export list.
                            // The last replicate (ReplicateIndex equal to NumReplicate) remains as
                            // the single row for that standard.
                            if (data.ReplicateIndex < data.NumReplicate)
                            {
                                _colorimetricsDataList.Remove(data);
                            }
                            else
                            {
                                var ab = standardAverageAb.GetRange(calculateStandardIndex, 1);
                                for (var t = 0; t < data.NumReplicate; t++)
                                {
                                    data.ReplicateAbs.Add(ab[0]);
                                }
                                data.CalculateAverageAbs();
                                data.Concentration = standardProteinConcentration[calculateStandardIndex];
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        continue;
                    }
                }
            }
            else
            {
                // Other curve types store NumReplicate absorbances per standard back to back. For
                // index 2 with three replicates, elements 6 to 8 replace ReplicateAbs, and the
                // concentration is element 6.
                foreach (var datalist in standardMeasurements)
                {
                    try
                    {
                        calculateStandardIndex = datalist.Key;
                        var datalistItems = datalist.ToList();
                        foreach (var data in datalistItems)
                        {
                            if (data.ReplicateIndex < data.NumReplicate)
                            {
                                _colorimetricsDataList.Remove(data);
                            }
                            else
                            {
                                var ab = standardAverageAb.GetRange(calculateStandardIndex * data.NumReplicate, data.NumReplicate);
                                data.ReplicateAbs.Clear();
                                data.ReplicateAbs.AddRange(ab);
                                data.CalculateAverageAbs();
                                data.Concentration = standardProteinConcentration[calculateStandardIndex * data.NumReplicate];
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        continue;
                    }
                }
            }
        }

        /// <summary>
        /// Returns two metadata lines (application and serial number) followed by one tab-separated
        /// column-title row. The unit and the wavelength columns come from the last prepared entry.
        /// </summary>
        public override List<string> GetHeader(Measurement measurement)
        {
            var colorimetricsBlobInfo = _colorimetricsDataList.Last();
            var list = new List<string>
            {
                "Application:" + Separator + AppName,
                "Serial number:" + Separator + measurement.BenchSerialNumber
            };

            var builder = new StringBuilder();
            if (MonitorDataList != null && MonitorDataList.Contains("Date"))
            {
                builder.Append("Date" + Separator);
            }
            // These nine fixed titles match the nine cells that ProcessBlob writes after the
            // optional date. Those cells are the name, user, replicate count, average, three
            // replicate slots, concentration under the unit title, and the wavelength absorbance.
            builder.Append("Sample ID" + Separator +
                "Username" + Separator + "Number of Replicate" +
                Separator + "Average " + proteinWavelengthStr +
                Separator + "#1 " + proteinWavelengthStr +
                Separator + "#2 " + proteinWavelengthStr +
                Separator + "#3 " + proteinWavelengthStr +
                Separator + colorimetricsBlobInfo.ProteinUnit +
                Separator + proteinWavelengthStr);

            if (MonitorDataList != null)
            {
                foreach (var str in MonitorDataList)
                {
                    if (str.Equals("Date"))
                        continue;
                    // "MonitorWavelength" expands into one column per wavelength, for example "562
                    // nm". Every other key except "Date" becomes a column titled with the key
                    // itself.
                    if (str.Equals("MonitorWavelength"))
                    {
                        for (int i = 0; i < colorimetricsBlobInfo.Wavelength.Count; i++)
                        {
                            builder.Append($"{Separator}{colorimetricsBlobInfo.Wavelength[i]} nm");
                        }
                        continue;
                    }
                    builder.Append(Separator + str);
                }
            }
            list.Add(builder.ToString());
            return list;
        }

        /// <summary>
        /// Writes one row for a sample, or for the last replicate of a standard. Other replicates
        /// and other measurement types return an empty string.
        /// </summary>
        public override string ProcessBlob(Measurement measurement)
        {
            StringBuilder blob = new StringBuilder();

            var OriginaldataInfo = measurement.GetColorimetricsDataInfo();
            ColorimetricsDataInfoEx dataInfo = null;

            //set scan wavelength list
            if (OriginaldataInfo.IsSample)
            {
                dataInfo = OriginaldataInfo;
                // A sample's info is read fresh from the measurement, so the wavelength list is
                // copied from the first sample in the prepared list.
                dataInfo.Wavelength = _colorimetricsDataList.Where(x => x.IsSample == true).First().Wavelength;
            }
            else if (OriginaldataInfo.IsStandard)
            {
                // Only the last replicate produces a standard row. It uses the merged entry from
                // PreProcessMeasurements, which holds the absorbances of all replicates.
                if (OriginaldataInfo.ReplicateIndex != OriginaldataInfo.NumReplicate)
                    return string.Empty;

                dataInfo = _colorimetricsDataList.Where(x => x.IsStandard && x.StandardIndex == OriginaldataInfo.StandardIndex).FirstOrDefault();
            }

            if (dataInfo == null)
                return string.Empty;

            var name = measurement.UserName;
            var location = dataInfo.UseCuvette ? "Cuvette" : "Pedestal";

            var vector = GetDataVector(measurement);
            var title = string.Empty;
            // The title is the vector's title, but a non-empty label on the measurement takes
            // precedence.
            if (vector != null)
            {
                title = vector.Title;
            }

            if (!string.IsNullOrEmpty(measurement.Label))
            {
                title = measurement.Label;
            }


            var baseline = $"{dataInfo.BaselineAbs:F2} abs @ {dataInfo.BaselineWavelength:F2}nm";

            if (MonitorDataList != null && MonitorDataList.Contains("Date"))
            {
                // measurement.DateTime is treated as ticks and written as a short date followed by
                // a short time.
                blob.Append(new DateTime(measurement.DateTime).ToShortDateString() + " " + new DateTime(measurement.DateTime).ToShortTimeString());
                blob.Append(Separator);
            }
            blob.Append($"{title}{Separator}{name}{Separator}{dataInfo.NumReplicate}");

            if (dataInfo.IsStandard)
            {
                blob.Append($"{Separator}{dataInfo.AvgAbs:F2}");
                var index = 0;
                for (; index < dataInfo.ReplicateAbs.Count(); index++)
                {
                    blob.Append($"{Separator}{dataInfo.ReplicateAbs[index]:F2}");
                }
                // Pads the replicate cells to three columns. For example, with two replicate
                // absorbances one empty cell is added, so the concentration stays under its title.
                for (; index < 3; index++)
                {
                    blob.Append(Separator);
                }
                blob.Append($"{Separator}{dataInfo.Concentration}");
                blob.Append(Separator); //for ProteinUnit is empty.
            }
            else if (dataInfo.IsSample)
            {
                // Samples leave the average and the three replicate columns empty, then write the
                // concentration, or "Out of range" when ConcentrationOutofRange is set.
                blob.Append(Separator + Separator + Separator + Separator);
                if (!string.IsNullOrEmpty(dataInfo.ConcentrationOutofRange))
                {
                    blob.Append(Separator + "Out of range");
                }
                else
                {
                    blob.Append($"{Separator}{dataInfo.AvgConc:F3}");
                }
                blob.Append($"{Separator}{dataInfo.ProteinWavelengthAbsorbance:F2}");
            }

            #region Monitor data list

            if (MonitorDataList != null)
            {
                if (MonitorDataList.Contains("Baseline"))
                {
                    blob.Append(Separator + baseline);
                }
                if (MonitorDataList.Contains("Location"))
                {
                    blob.Append(Separator + location);
                }
                if (MonitorDataList.Contains("MonitorWavelength"))
                {
                    foreach (var wavelength in dataInfo.Wavelength)
                    {
                        // Only samples with a non-zero wavelength get an absorbance read from the
                        // vector. Standards and zero entries still write an empty cell, keeping
                        // one cell per wavelength column.
                        if (wavelength != 0 && dataInfo.IsSample)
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
                if (MonitorDataList.Contains("Equation"))
                {
                    blob.Append(Separator + dataInfo.Equation);
                }
            }

            #endregion Monitor data list

            return blob.ToString();
        }
    }

    /// <summary>
    /// Sets the BCA application name and its absorbance label for the column titles.
    /// </summary>
    public class ProteinBCABlobExportProcessor : ColorimetricsBlobExportProcessor
    {
        public ProteinBCABlobExportProcessor()
        {
            AppName = NDOStrings.AppProteinBCA;
            proteinWavelengthStr = Strings.strA562;
        }
    }

    /// <summary>
    /// Sets the Bradford application name and its absorbance label.
    /// </summary>
    public class ProteinBradfordBlobExportProcessor : ColorimetricsBlobExportProcessor
    {
        public ProteinBradfordBlobExportProcessor()
        {
            AppName = NDOStrings.AppProteinBradford;
            proteinWavelengthStr = Strings.strA595;
        }
    }

    /// <summary>
    /// Sets the Lowry application name and its absorbance label.
    /// </summary>
    public class ProteinLowryBlobExportProcessor : ColorimetricsBlobExportProcessor
    {
        public ProteinLowryBlobExportProcessor()
        {
            AppName = NDOStrings.AppProteinLowry;
            proteinWavelengthStr = Strings.strA650;
        }
    }

    /// <summary>
    /// Sets the Pierce 660 application name and its absorbance label.
    /// </summary>
    public class ProteinPierceBlobExportProcessor : ColorimetricsBlobExportProcessor
    {
        public ProteinPierceBlobExportProcessor()
        {
            AppName = NDOStrings.AppProteinPierce660;
            proteinWavelengthStr = Strings.strA660;
        }
    }
}
