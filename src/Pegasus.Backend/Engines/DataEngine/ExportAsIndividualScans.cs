/*
 * Exports each non-blank measurement as its own block of lines. A processor is looked up by
 * application major type, falling back to application type, and supplies header lines and a
 * processed-blob line. Those lines are followed by tab-separated spectrum points taken from the
 * measurement's stored data vectors. For colorimetrics, spectrum lines build up across
 * measurements and are written under the next measurement whose blob result is non-empty.
 * Diagnostics measurements without a main data vector export their PV or intensity-check vectors
 * instead. GetFilenames builds matching names from the bench serial number, the label or vector
 * title, and the date and time.
 */
using Pegasus.Backend.Core.DataObjects;
using Pegasus.Backend.Core.Repositories;
using Pegasus.Backend.Engines.DataEngine.Exporter;
using Pegasus.Common.Contracts.DataEngine;
using Pegasus.Common.Utilities;
using DataStorage.SharedObjects;
using System;
using System.Collections.Generic;
using System.Linq;
using DataContainers;
using DataVectorInterfaces;
using DataVectorOperations;
using NDO.Resources;
using NServiceKit.Text;

namespace Pegasus.Backend.Engines.DataEngine
{
    public class ExportAsIndividualScans : ExporterBase
	{
        /// <summary>
        /// Each entry is a factory, so ProcessExport gets a new processor instance each time it
        /// runs.
        /// </summary>
        public ExportAsIndividualScans(IRepository<Measurement> measurementRepository)
            : base(measurementRepository, () => new Dictionary<string, Func<IExportBlobProcessor>>
            {
                { "Chemometrics", () => new ChemometricMethodBlobExportProcessor()},
                { "UVVis", () => new UvVisBlobExportProcessor() },
                { "Customs", () => new CustomMethodBlobExportProcessor() },

                { "dsDNA", () => new DsDnaBlobExportProcessor() },
                { "ssDNA", () => new SsDnaBlobExportProcessor() },
                { "RNA", () => new RnaBlobExportProcessor() },
                { "CustomNucleic", () => new CustomNucleicBlobExportProcessor() },
                { "oDNA", () => new OligoDnaBlobExportProcessor() },
                { "oRNA", () => new OligoRnaBlobExportProcessor() },

                { "ProteinA280", () => new ProteinA280BlobExportProcessor() },
                { "ProteinA205", () => new ProteinA205BlobExportProcessor() },
                { "ProteinsAndLabels", () => new ProteinsAndLabelsBlobExportProcessor() },

                { "MicroArray", () => new MicroArrayBlobExportProcessor() },
                { "ProteinBCA", () => new ProteinBCABlobExportProcessor() },
                { "ProteinBradford", () => new ProteinBradfordBlobExportProcessor() },
                { "ProteinLowry", () => new ProteinLowryBlobExportProcessor() },
                { "ProteinPierce660nm", () => new ProteinPierceBlobExportProcessor() },
            })
		{
		}

		protected override List<string> ProcessExport(ExportDataParameter exportDataParameter)
		{
			var strings = new List<string>();
			try
			{
				Func<IExportBlobProcessor> blobProcessor;
				// The major type is tried first and the application type second; if neither is
				// found, an empty list is returned.
				if (!this.BlobProcessors.TryGetValue(exportDataParameter.ApplicationMajorType, out blobProcessor) &&
					!this.BlobProcessors.TryGetValue(exportDataParameter.ApplicationType, out blobProcessor))
				{
					return strings;
				}

				var processor = blobProcessor();
				// Preprocessing covers all measurements, blanks included, before any header or
				// blob is requested.
				processor.PreProcessMeasurements(this.Measurements);

				// Block order here is the processor header, the blob result, then the held
				// spectra. For example, if A has an empty blob result and B does not, B's block
				// contains B's header, B's blob, A's spectrum and then B's spectrum. Spectra of
				// trailing measurements with empty blob results are not written.
				if (this.ApplicationMajorType == Pegasus.Common.Constants.ApplicationMajorType.Colorimetrics)
				{
					// for clorimetrics, we want to put all the processing infomation on the top of the file ${Headers}-${actual data}
					var allHeaders = new List<string>();

					for (var index = 0; index < this.Measurements.Count; index++)
					{
						var measurement = this.Measurements[index];
						string blobResult = null;
						if (measurement.MeasurementType != MeasurementType.Blank)
						{
							var lineForCsv = new List<string>();
							lineForCsv.AddRange(processor.GetHeader(measurement));
							blobResult = processor.ProcessBlob(measurement);
							// Called even when the blob result is empty, so that spectrum is
							// carried into the next block that gets written.
							allHeaders.AddRange(this.OutputToStringList(measurement));
							if (!string.IsNullOrEmpty(blobResult))
							{
								lineForCsv.Add(blobResult);
								lineForCsv.AddRange(allHeaders);
								allHeaders.Clear();
								// Each measurement's lines are joined with CRLF into one string
								// per block.
								strings.Add(lineForCsv.Join("\r\n"));
							}
						}
					}
				}
				else
				{
					for (var index = 0; index < this.Measurements.Count; index++)
					{
						var measurement = this.Measurements[index];
						if (measurement.MeasurementType != MeasurementType.Blank)
						{
							var lineForCsv = new List<string>();
							lineForCsv.AddRange(processor.GetHeader(measurement));
							// The blob result is added even when it is null or empty.
							lineForCsv.Add(processor.ProcessBlob(measurement));
							lineForCsv.AddRange(this.OutputToStringList(measurement));
							strings.Add(lineForCsv.Join("\r\n"));
						}
					}
				}


				// ExtractFromDataVector ends with a "\r\n" element, so a block can end in line
				// breaks; only the last block is trimmed.
				if (strings.Count > 0 && strings[strings.Count - 1].EndsWith("\r\n"))
				{
					strings[strings.Count - 1] = strings[strings.Count - 1].TrimEnd('\r', '\n');
				}
			}
			catch (Exception ex)
			{
				// A bare throw rethrows with the original stack trace.
				throw;
			}

			return strings;
		}

		/// <summary>
		/// Returns an empty list for other major types. Unlike GetFilenames, it can return fewer
		/// names than there are measurements.
		/// </summary>
		public List<string> GetColorimetricsFileNames()
		{
			var filenames = new List<string>();
			if (this.ApplicationMajorType != Pegasus.Common.Constants.ApplicationMajorType.Colorimetrics)
			{
				return filenames;
			}

			for (int i = 0; i < this.Measurements.Count; i++)
			{
				var dataVector = this.GetDataVector(this.Measurements[i]);
				var dateTime = new DateTime(this.Measurements[i].DateTime);

				// set default filename
				var currentCulture = System.Threading.Thread.CurrentThread.CurrentCulture;
				// Uses the current culture's short date pattern; slashes and colons are replaced
				// with underscores, while other separators such as dots are kept.
				string processedDate = dateTime.ToString(currentCulture.DateTimeFormat.ShortDatePattern, currentCulture);
				var dynamicPartOfFileName = processedDate.Replace('/', '_') + " " + dateTime.ToShortTimeString().Replace(':', '_');

				string sampleName = string.Empty;

				// check if this measurement has data stored in blob
				if (dataVector != null)
				{
					sampleName = dataVector.Title;
				}

				// for measurements with labels we want folder name match it
				if (!string.IsNullOrEmpty(this.Measurements[i].Label))
				{
					sampleName = this.Measurements[i].Label;
				}

				// this is such a hack, sample name needs duplicated cleanup logic from DataContainer.cs
				filenames.RemoveAll(x => x.StartsWith(this.Measurements[i].BenchSerialNumber + "-" + sampleName + "-"));
				filenames.Add(this.Measurements[i].BenchSerialNumber + "-" + sampleName + "-" + dynamicPartOfFileName);
			}

			return filenames;
		}

		/// <summary>
		/// Returns one name per measurement, blanks included, in the order of Measurements.
		/// </summary>
		public List<string> GetFilenames()
		{
			var filenames = new List<string>();

			if (this.ApplicationMajorType == Pegasus.Common.Constants.ApplicationMajorType.Colorimetrics)
			{
				return this.GetColorimetricsFileNames();
			}

			for (int i = 0; i < this.Measurements.Count; i++)
			{
				var dataVector = this.GetDataVector(this.Measurements[i]);
				var dateTime = new DateTime(this.Measurements[i].DateTime);

				// set default filename
				var currentCulture = System.Threading.Thread.CurrentThread.CurrentCulture;
				string processedDate = dateTime.ToString(currentCulture.DateTimeFormat.ShortDatePattern, currentCulture);
				var dynamicPartOfFileName = processedDate.Replace('/', '_') + " " + dateTime.ToShortTimeString().Replace(':', '_');

				string sampleName = string.Empty;

				// check if this measurement has data stored in blob
				if (dataVector != null)
				{
					sampleName = dataVector.Title;
				}

				// for measurements with labels we want folder name match it
				if (!string.IsNullOrEmpty(this.Measurements[i].Label))
				{
					sampleName = this.Measurements[i].Label;
				}

				filenames.Add(this.Measurements[i].BenchSerialNumber + "-" + sampleName + "-" + dynamicPartOfFileName);
			}

			return filenames;
		}

		/// <summary>
		/// The measurement's own data vector takes priority. Only diagnostics PV and
		/// intensity-check types fall back to their named vectors, and any other case returns an
		/// empty list.
		/// </summary>
		private List<string> OutputToStringList(Measurement measurement)
		{
			var resultVectorStrings = new List<string>();
			var dataVector = this.GetDataVector(measurement);

			// initial default plain data export already added
			// However, Chemometric exclusively has a blob so we have to check for it.
			if (dataVector != null)
			{
				return this.ExtractFromDataVector(dataVector, measurement);
			}

			// is this a diagnostics application
			if (this.ApplicationMajorType == Pegasus.Common.Constants.ApplicationMajorType.Diagnostics)
			{
				if (this.ApplicationType == Pegasus.Common.Constants.ApplicationType.DiagnosticsPV)
				{
					// export 5 results
					foreach (var vector in this.GetDataVectorForPv(measurement))
					{
						resultVectorStrings.AddRange(this.ExtractFromDataVector(vector, measurement));
					}

					return resultVectorStrings;
				}

				if (this.ApplicationType == Pegasus.Common.Constants.ApplicationType.DiagnosticsIntensityCheck)
				{
					foreach (var vector in this.GetDataVectorForPvIntensityCheck(measurement))
					{
						resultVectorStrings.AddRange(this.ExtractFromDataVector(vector, measurement));
					}

					return resultVectorStrings;
				}
			}

			return resultVectorStrings;
		}

		/// <summary>
		/// A null vector yields a single error line. Otherwise the output is a unit line, optional
		/// calibration lines, one line per point and a closing CRLF element. yValues must be at
		/// least as long as xValues.
		/// </summary>
		private List<string> ExtractFromDataVector(IDataVector dv, Measurement measurement)
		{
			var dataVectorString = new List<string>();
			if (dv == null)
			{
				dataVectorString.Add("Error - No Data Vector found");
			}
			else
			{
				IVectorAxis axisX;
				IVectorAxis axisY;
				VectorTools.GetPointers(dv, out axisX, out axisY);
				double[] xValues;
				axisX.GetData(out xValues);
				double[] yValues;
				axisY.GetData(out yValues);

				// The first line pairs a fixed X-axis caption from the resources with the Y axis's
				// long unit text.
				dataVectorString.Add(NDOStrings.csvXAxisUnitText + "\t" + axisY.AxisUnitTextLong);

				List<string> lineWlCalibListInResultsCollection;
				// Calibration lines are added only when GetWLCalibAndQuant returns true and the
				// list is non-null.
				if (ResultsCollection.GetWLCalibAndQuant(dv, out lineWlCalibListInResultsCollection) && lineWlCalibListInResultsCollection != null)
				{
					foreach (var line in lineWlCalibListInResultsCollection)
					{
						dataVectorString.Add(line);
					}
				}

				for (var i = 0; i < xValues.Length; i++)
				{
					// Each point is written as X to one decimal and Y to three; for example, 260
					// and 0.12345 become "260.0\t0.123".
					dataVectorString.Add(xValues[i].ToString("F1") + "\t" + yValues[i].ToString("F3"));
				}
				dataVectorString.Add("\r\n");
			}

			return dataVectorString;
		}

		/// <summary>
		/// Returns null when there is no blob or no "IDataVector" key; it throws only for a null
		/// measurement.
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

			return measurement.BlobDictionary["IDataVector"].ToString().DeserializeDVFromString();
		}

		private IList<IDataVector> GetDataVectorForPv(Measurement measurement)
		{
			var pvKeyPrefixed = "PcMeasureDiagnosticsPV.MeasurePV";
			if (measurement == null)
			{
				throw new ArgumentNullException("measurement");
			}

			// Returns an empty list when no key starts with the PV prefix, even if the blob
			// exists.
			if (measurement.Blob == null || !measurement.BlobDictionary.Keys.Any(i => i.StartsWith(pvKeyPrefixed)))
			{
				return new List<IDataVector>();
			}

			var keys = new List<string>
			{
				"PcMeasureDiagnosticsPV.MeasurePV.1000d",
				"PcMeasureDiagnosticsPV.MeasurePV.200d",
				"PcMeasureDiagnosticsPV.MeasurePV.100d",
				"PcMeasureDiagnosticsPV.MeasurePV.50d",
				"PcMeasureDiagnosticsPV.MeasurePV.30d"
			};

			// The result follows BlobDictionary enumeration order, not the order of the keys list,
			// and absent keys are skipped. A null value becomes a null vector, which
			// ExtractFromDataVector turns into its error line.
			return measurement.BlobDictionary
				.Where(i => keys.Contains(i.Key))
				.Select(i => i.Value?.ToString().DeserializeDVFromString())
				.ToList();
		}

		/// <summary>
		/// The three queries run one after another, so vectors come out as UV, then Bias, then Vis;
		/// absent keys are skipped.
		/// </summary>
		private IList<IDataVector> GetDataVectorForPvIntensityCheck(Measurement measurement)
		{
			var pvKeyPrefixed = "PcMeasureDiagnosticsIntensityCheck.MeasureIntensity";
			if (measurement == null)
			{
				throw new ArgumentNullException("measurement");
			}

			if (measurement.Blob == null || !measurement.BlobDictionary.Keys.Any(i => i.StartsWith(pvKeyPrefixed)))
			{
				return new List<IDataVector>();
			}

			var key = "PcMeasureDiagnosticsIntensityCheck.MeasureIntensity.SampleUV";
			var vectors = measurement.BlobDictionary
				.Where(i => i.Key == key)
				.Select(i => i.Value?.ToString().DeserializeDVFromString())
				.ToList();

			key = "PcMeasureDiagnosticsIntensityCheck.MeasureIntensity.SampleBias";
			vectors.AddRange(measurement.BlobDictionary
				.Where(i => i.Key == key)
				.Select(i => i.Value?.ToString().DeserializeDVFromString()));

			key = "PcMeasureDiagnosticsIntensityCheck.MeasureIntensity.SampleVis";
			vectors.AddRange(measurement.BlobDictionary
				.Where(i => i.Key == key)
				.Select(i => i.Value?.ToString().DeserializeDVFromString()));

			return vectors;
        }
    }
}
