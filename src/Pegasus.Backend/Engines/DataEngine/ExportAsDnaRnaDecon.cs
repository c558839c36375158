/*
 * Builds a comma-separated export that pairs each nucleic acid measurement with predictions from
 * model files. The first line holds the bench serial number from the first measurement. The second
 * line holds the column names, sized by the measurement with the most deconvolution impurities.
 * After that comes one row for each model file and each non-blank measurement. ProcessExport sets
 * the maxImpurities field before it calls OutputToStringList, which reads that field to pad short
 * rows with empty impurity cells so they line up with the header. Model files with the .evm
 * extension are found by swapping one folder name in the running assembly's directory. A model
 * that throws is written to the console, and the loop moves on to the next model file.
 */
using Pegasus.Backend.Core.DataObjects;
using Pegasus.Backend.Core.Repositories;
using Pegasus.Backend.Engines.DataEngine.Exporter;
using Pegasus.Backend.ThirdParty.EigenvectorModel;
using Pegasus.Common.Contracts.AnalysisEngine;
using Pegasus.Common.Contracts.DataEngine;
using Pegasus.Common.Utilities;
using DataStorage.SharedObjects;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using DataVectorInterfaces;
using DataVectorOperations;
using NDO;
using NDO.Resources;

namespace Pegasus.Backend.Engines.DataEngine
{
	public class ExportAsDnaRnaDecon : ExporterBase
	{
		/// <summary>
		/// Appended after every cell, including the last one, so each header line and each row ends
		/// with a trailing comma.
		/// </summary>
		private string separator = ",";
		/// <summary>
		/// Written by ProcessExport and read by OutputToStringList for padding, so ProcessExport
		/// must run first for a given set of measurements.
		/// </summary>
		private int maxImpurities;

		/// <summary>
		/// Passes null for the blob processor map because ProcessExport creates its own
		/// NucleicAcidBlobExportProcessor.
		/// </summary>
		public ExportAsDnaRnaDecon(IRepository<Measurement> measureRepository)
			: base(measureRepository, null)
		{

		}

		/// <summary>
		/// Adds two corrected columns plus four columns for each impurity; for example, two
		/// impurities give 2 + 8 = 10 names. It adds nothing when the measurement has no
		/// deconvolution data.
		/// </summary>
		private void AppendDeconHeader(StringBuilder columnNames, Measurement measurement)
		{
			var dataInfo = measurement.GetNucleicAcidDataInfo();
			var deconData = dataInfo.DeconvolutionData;
			if (deconData == null)
			{
				return;
			}

			columnNames.Append("Corrected (ng/uL)" + separator);
			columnNames.Append("Corrected %CV" + separator);
			if (deconData.Impurities.Any())
			{
				for (int index = 0; index < deconData.Impurities.Count; index++)
				{
					columnNames.Append(string.Format("Impurity {0}{1}", index + 1, separator));
					columnNames.Append(string.Format("Impurity {0} A260{1}", index + 1, separator));
					columnNames.Append(string.Format("Impurity {0} %CV{1}", index + 1, separator));
					columnNames.Append(string.Format("Impurity {0} mM{1}", index + 1, separator));
				}
			}
		}

		protected override List<string> ProcessExport(ExportDataParameter exportDataParameter)
		{
			// Reads Measurements[0], so at least one measurement must be loaded or this line
			// throws.
			var headers = new List<string> { "Serial Number" + separator + this.Measurements[0].BenchSerialNumber };
			var columnNames = new StringBuilder();
			columnNames.Append("Timestamp" + this.separator);
			columnNames.Append("UID" + this.separator);
			columnNames.Append("Model File" + this.separator);
			columnNames.Append("Sample Name " + this.separator);

			// These four names line up with the yhat, second yhat, T2 and Q cells that
			// OutputToStringList writes in the same order.
			columnNames.Append("yhat 1" + this.separator);
			columnNames.Append("yhat 2" + this.separator);
			columnNames.Append("T2" + this.separator);
			columnNames.Append("Q" + this.separator);

			// add analysis infos
			columnNames.Append(string.Format("{0}{1}", "ng/µL", this.separator));
			columnNames.Append(string.Format("{0}{1}", "A260/A280", this.separator));
			columnNames.Append(string.Format("{0}{1}", "A260/A230", this.separator));
			columnNames.Append(string.Format("{0}{1}", "A260", this.separator));
			columnNames.Append(string.Format("{0}{1}", "A280", this.separator));
			columnNames.Append(string.Format("{0}{1}", "Factor", this.separator));
			columnNames.Append(string.Format("{0}{1}", "Baseline", this.separator));
			columnNames.Append(string.Format("{0}{1}", "Location", this.separator));
			columnNames.Append(string.Format("{0}{1}", "PathLength", this.separator));

            // find deconvolution data with the most impurities
            int indexWithMaxImpurities = 0;
            maxImpurities = 0;
            // The processor is chosen from the first measurement's AppTypeSearchable and runs over
            // all measurements before their nucleic acid info is read below.
            IExportBlobProcessor preProcessor = new NucleicAcidBlobExportProcessor(this.Measurements[0].AppTypeSearchable);
            preProcessor.PreProcessMeasurements(this.Measurements);
            for (int index = 0; index < this.Measurements.Count; index++)
            {
                var nucleicAcidDataInfo = this.Measurements[index].GetNucleicAcidDataInfo();
                // The strict greater-than keeps the earliest measurement on a tie; for example,
                // counts 0, 2, 3, 3 give maxImpurities 3 at index 2.
                if (nucleicAcidDataInfo.DeconvolutionData != null && nucleicAcidDataInfo.DeconvolutionData.Impurities != null &&
                    nucleicAcidDataInfo.DeconvolutionData.Impurities.Count > maxImpurities)
                {
                    maxImpurities = nucleicAcidDataInfo.DeconvolutionData.Impurities.Count;
                    indexWithMaxImpurities = index;
                }
            }

            AppendDeconHeader(columnNames, this.Measurements[indexWithMaxImpurities]);
            headers.Add(columnNames.ToString());

            // GetDirectoryName returns null for a root path, and then only the two header lines
            // are returned.
            string exePath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            if (exePath == null)
            {
                return headers;
            }
            // Replace changes every occurrence, so a path such as "App\DataServer\bin" becomes
            // "App\AnalysisServer\bin".
            string modelDirectoryWindows = exePath.Replace("DataServer", "AnalysisServer");

            // This call sits outside the try below, so if the model folder does not exist, the
            // exception leaves ProcessExport.
            string[] modelPathCollection = Directory.GetFiles(Path.Combine(modelDirectoryWindows, "EigenvectorModel", "Data"), "*.*", SearchOption.AllDirectories)
                    .Where(s => s.EndsWith(".evm", StringComparison.OrdinalIgnoreCase))
                    .ToArray();

            foreach (var modelPath in modelPathCollection)
            {
                try
                {
                    // Each model file is loaded once and its interpreter is reused for every
                    // measurement.
                    var modelInterpreter = new ModelInterpreter(modelPath);
                    foreach (var measurement in Measurements)
                    {
                        // Blanks are skipped here. Other types that are not "Sample" still add an
                        // empty string line, because OutputToStringList returns empty for them.
                        if (measurement.MeasurementType != MeasurementType.Blank)
                        {
                            var modelFileName = Path.GetFileName(modelPath);
                            headers.Add(OutputToStringList(modelInterpreter, measurement, modelFileName));
                        }
                    }
                }
                catch (Exception error)
                {
                    // A failure stops the remaining measurements for this model only; the outer
                    // loop continues with the next model file.
                    Console.WriteLine(error);
                }
            }
            return headers;
        }

        /// <summary>
        /// Produces one row whose cell order must match the column names built in ProcessExport and
        /// AppendDeconHeader.
        /// </summary>
        public string OutputToStringList(ModelInterpreter modelInterpreter, Measurement measurement, string modelFileName)
        {
	        if (measurement.MeasurementType != "Sample")
		        return string.Empty;

            var line = new StringBuilder();
            // measurement.DateTime is treated as a tick count.
            var timeStamp = new DateTime(measurement.DateTime).ToString("yyyy-MM-dd HH:mm:ss");
            // The indexer requires the "IDataVector" blob entry; "WorkflowArgs" and its
            // "samplename" key below are required in the same way.
            var idataVector = measurement.BlobDictionary["IDataVector"].ToString().DeserializeDVFromString();
            double conc;
            VectorTools.ExtractElement(idataVector, 260, out conc);

	        var workflowArgs =
		        measurement.BlobDictionary["WorkflowArgs"].ToString().DeserializeFromString<Dictionary<string, string>>();
	        var sampleName = workflowArgs["samplename"];

            line.Append(timeStamp + separator);
            line.Append(measurement.Id.ToString() + separator);
            line.Append(modelFileName + separator);
            // Adds the export-time clock to the millisecond, so the sample name cell differs on
            // every export of the same measurement.
            var time = DateTime.Now.ToString("yyyyMMdd_HH_mm_ss_fff");
            line.Append(sampleName + "_" + time + separator);

            IVectorAxis worldXaxis = null, worldYaxis = null;
            VectorTools.GetXYPairs(ref idataVector, ref worldXaxis, ref worldYaxis);
            double[] stdDataY = new double[0];
            if (worldYaxis != null)
            {
                worldYaxis.GetData(out stdDataY);
            }
            // Feeds the model at most as many points as it expects; for example, a model size of
            // 100 and a spectrum of 80 points gives 80 inputs, and a missing Y axis gives 0.
            int modelSources = Math.Min(modelInterpreter.inputDataSize, stdDataY.Length);

            var input_Data = new Matrix(1, modelSources);
            for (int i = 0; i < modelSources; i++)
            {
                input_Data[0, i] = stdDataY[i];
            }

            // inputdata must be set before apply, and results is read only after apply.
            modelInterpreter.inputdata = input_Data;
            modelInterpreter.apply();

            var yhatValue = modelInterpreter.results.getVar("yhat")[0, 0];
            var yhatValue2 = string.Empty;
            // When the model yields a single yhat column, reading index 1 throws, and the second
            // yhat cell is left empty.
            try
            {
                double secondYhatValue = modelInterpreter.results.getVar("yhat")[0, 1];
                yhatValue2 = string.Format("{0}", secondYhatValue);
            }
            catch
            {
            }


            line.Append(string.Format("{0}{1}", yhatValue, separator));
            line.Append(yhatValue2 + separator);

            var t2Value = modelInterpreter.results.getVar("T2")[0, 0];
            var qValue = modelInterpreter.results.getVar("Q")[0, 0];

            line.Append(string.Format("{0}{1}", t2Value, separator));
            line.Append(string.Format("{0}{1}", qValue, separator));

            var nucAcidInfo = measurement.GetNucleicAcidDataInfo();
            // Runs before the analysis values below are appended; GetDataVector may pass null when
            // the blob has no data vector.
            ExportHelper.SetPedestalPathLength(GetDataVector(measurement), nucAcidInfo);

            // add analysis infos
            line.Append(string.Format("{0}{1}", nucAcidInfo.AvgConc, this.separator));
            line.Append(string.Format("{0}{1}", nucAcidInfo.AvgA260280, this.separator));
            line.Append(string.Format("{0}{1}", nucAcidInfo.AvgA260230, this.separator));
            line.Append(string.Format("{0}{1}", nucAcidInfo.AvgA260, this.separator));
            line.Append(string.Format("{0}{1}", nucAcidInfo.AvgA280, this.separator));
            line.Append(string.Format("{0}{1}", nucAcidInfo.Factor, this.separator));
            // For example, BaselineAbs 0.05 at 340 gives "0.05 abs @ 340nm".
            var baselineCorrectString = nucAcidInfo.BaselineCorrection
                ? string.Format("{0} abs @ {1}nm", nucAcidInfo.BaselineAbs, nucAcidInfo.BaselineWavelength)
                : "None";
            // Any value other than true, including a null nullable, exports as "Pedestal".
            var locationString = nucAcidInfo.UseCuvette == true ? "Cuvette" : "Pedestal";
            line.Append(string.Format("{0}{1}", baselineCorrectString, this.separator));
            line.Append(string.Format("{0}{1}", locationString, this.separator));
            line.Append(string.Format("{0}{1}", nucAcidInfo.PedestalPathLengthString, this.separator));

            var deconData = nucAcidInfo.DeconvolutionData;
            if (deconData != null)
            {
                // The corrected concentration is written to one decimal place.
                line.Append(string.Format("{0}{1}", deconData.PureAvrConc.ToString("F1"), this.separator));
                
                // A confidence of zero or below exports as "NA".
                var confidenceLevel = deconData.PurityConfidenceLevel > 0 ? deconData.PurityConfidenceLevel.ToString("F1") : "NA";
                line.Append(string.Format("{0}{1}", confidenceLevel, this.separator));

                if (nucAcidInfo.DeconvolutionData.Impurities.Any())
                {
                    for (var i = 0; i < nucAcidInfo.DeconvolutionData.Impurities.Count; i++)
                    {
                        var impurity = nucAcidInfo.DeconvolutionData.Impurities[i];
                        line.Append(impurity.ImpurityComponentName + separator);

                        var mMImpurityConc = string.Empty;
                        var impurityConcString = string.Empty;
                        // Impurity names that contain either resource string get their
                        // concentration in the mM column; all other names get it in the A260
                        // column. The unused column is left empty, and both use two decimals, so
                        // 1.234 becomes "1.23".
                        if (impurity.ImpurityComponentName.Contains(NDOStrings.deconImpurityGUHCL) ||
                            impurity.ImpurityComponentName.Contains(NDOStrings.deconImpurityGUITC))
                        {
                            mMImpurityConc = impurity.ImpurityConcentration.ToString("F2");
                        }
                        else
                        {
                            impurityConcString = impurity.ImpurityConcentration.ToString("F2");
                        }
                        line.Append(impurityConcString + separator);
                        // The confidence level is appended without formatting.
                        line.Append(impurity.ImpurityConfidenceLevel + separator);
                        line.Append(mMImpurityConc + separator);
                    }
                }

                // Pads (maxImpurities minus own count) groups of four empty cells; for example,
                // one impurity with a maximum of three adds eight empty cells. Rows without
                // deconvolution data get no corrected cells and no padding.
                var startIndex = 0;
                if (nucAcidInfo.DeconvolutionData.Impurities != null && nucAcidInfo.DeconvolutionData.Impurities.Count > 0)
                {
                    startIndex = nucAcidInfo.DeconvolutionData.Impurities.Count;
                }

                if (startIndex < maxImpurities)
                {
                    for (int index = startIndex; index < maxImpurities; index++)
                    {
                        line.Append(string.Empty + this.separator);
                        line.Append(string.Empty + this.separator);
                        line.Append(string.Empty + this.separator);
                        line.Append(string.Empty + this.separator);
                    }
                }
            }

            return line.ToString();
        }

        /// <summary>
        /// Returns null instead of throwing when there is no blob or no "IDataVector" entry.
        /// </summary>
        private IDataVector GetDataVector(Measurement measurement)
        {
	        if (measurement == null)
	        {
		        throw new ArgumentNullException("measurement");
	        }

	        if (measurement.Blob == null || !measurement.BlobDictionary.ContainsKey("IDataVector"))
	        {
		        return null;
	        }

	        return ((string)measurement.BlobDictionary["IDataVector"]).DeserializeDVFromString();
        }

        /// <summary>
        /// Pulls the numbers before D and R out of a sample name such as "A1_40D60R_2", giving "40"
        /// and "60". Both stay empty when the name does not match the outer pattern.
        /// </summary>
        private void ExtractActualPercents(string sampleName, out string actualDnaPercent, out string actualRnaPercent)
        {
            actualDnaPercent = string.Empty;
            actualRnaPercent = string.Empty;
            var match = Regex.Match(sampleName, @"\d{1}_\d{1,3}D\d{1,3}R_\d{1}");
            if (match.Success)
            {
                var actualPercent = match.Value;
                match = Regex.Match(actualPercent, @"\d{1,3}D");
                if (match.Success)
                {
                    actualDnaPercent = match.Value.Replace("D", "");
                }

                match = Regex.Match(actualPercent, @"\d{1,3}R");
                if (match.Success)
                {
                    actualRnaPercent = match.Value.Replace("R", "");
                }
            }
        }
    }
}
