/*
 * Turns the stored result of an intensity check into a tab-separated, two-column text report with
 * fixed sections: application and beam path, sample time, serial number, firmware and software
 * version, the UV/Vis/bias pass or fail states, integration times, bias and shift, maximum offset,
 * and five peak readings. GetHeader adds nothing, so ProcessBlob produces the whole report from
 * the measurement's blob dictionary. The analysis-result entry is required, and WorkflowArgs is
 * optional. Labels are looked up in NDOStrings using ResourceCulture from the base class, and each
 * row ends with CRLF.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using NDO.Resources;
using Pegasus.Backend.Core.DataObjects;
using NServiceKit.Text;

namespace Pegasus.Backend.Engines.DataEngine
{
    /// <summary>
    /// BlobExportProcessor for IntensityCheck blob
    /// </summary>
    public class IntensityCheckBlobExportProcessor : BlobExportProcessorBase
    {
        /// <summary>
        /// Separator to use in the exported file
        /// </summary>
        public override string Separator => "\t";

        /// <summary>
        /// Gets the header
        /// </summary>
        /// <param name="measurement">The measurement</param>
        /// <returns>Header as a list of strings</returns>
        public override List<string> GetHeader(Measurement measurement)
        {
            // There are no header rows, so the exported text is only what ProcessBlob returns for
            // each measurement.
            return new List<string>();
        }

        /// <summary>
        /// Processes the blob
        /// </summary>
        /// <param name="measurement">The measurement</param>
        /// <returns>Processed blob</returns>
        public override string ProcessBlob(Measurement measurement)
        {
            var sb = new StringBuilder();

            var blobDictionary = measurement.BlobDictionary;

            // The analysis result is the one required entry; if the key is missing or its value is
            // null, the method returns null and writes no report for this measurement.
            blobDictionary.TryGetValue("PcMeasureDiagnosticsIntensityCheck.AnalyzeIntensity.AnalysisResult", out object resultObj);
            if (resultObj == null)
            {
                return null;
            }

            // The result is stored as a serialized string map, so every value read from it below
            // is a string, and a key that is absent leaves its variable null.
            var result = TypeSerializer.DeserializeFromString<Dictionary<string, string>>(resultObj.ToString());

            // measurement.DateTime holds ticks, so this builds the timestamp directly from them;
            // it becomes short date plus long time, separated by a space.
            var dateTime = new DateTime(measurement.DateTime);

            string sampleTime = dateTime.ToShortDateString() + " " + dateTime.ToLongTimeString();
            // These defaults cover a blob with no WorkflowArgs: an empty serial number, no
            // firmware row, a fixed software version string, and the pedestal beam path.
            string serialNumber = "";
            string firmwareVersion = "";
            string softwareVersion = "2.3.0";
            string cuvette = "false";

            // workflow args
            if (blobDictionary.ContainsKey("WorkflowArgs"))
            {
                var workflowArgs = TypeSerializer.DeserializeFromString<Dictionary<string, string>>((string)blobDictionary["WorkflowArgs"]);
                if (workflowArgs != null)
                {
                    // TryGetValue sets the out value to null when a key is absent, so a missing
                    // firmware version later skips its row, and a missing serial number appends
                    // nothing after the label.
                    workflowArgs.TryGetValue("serialnumber", out serialNumber);
                    workflowArgs.TryGetValue("firmwareversion", out firmwareVersion);

                    // Only the exact, case-sensitive value "Cuvette" switches the report to the
                    // cuvette label; any other beampath or a missing one reports pedestal.
                    if (workflowArgs.TryGetValue("beampath", out var beampath) && beampath.Equals("Cuvette"))
                    {
                        cuvette = "true";
                    }
                }
            }

            // A missing key leaves its variable null; the integration times are later printed raw,
            // so a null one shows as an empty cell.
            result.TryGetValue("UVStatus", out var uvStatus);
            result.TryGetValue("VisStatus", out var visStatus);
            result.TryGetValue("BiasStatus", out var biasStatus);
            result.TryGetValue("IntegrationTimeUV", out var uvTime);
            result.TryGetValue("IntegrationTimeVis", out var visTime);
            result.TryGetValue("Bias", out var bias);
            result.TryGetValue("WLShift", out var wlShift);
            result.TryGetValue("maxoffset", out var maxoffset);
            result.TryGetValue("xe-260.70", out var peak1);
            result.TryGetValue("xe-362.41", out var peak2);
            result.TryGetValue("xe-484.43", out var peak3);
            result.TryGetValue("xe-529.20", out var peak4);
            result.TryGetValue("xe-823.16", out var peak5);

            // Numbers are parsed with the invariant culture, and a failed or missing value becomes
            // 0; for example "0.01234" prints as 0.012 and an absent Bias prints as 0.000.
            double.TryParse(bias, NumberStyles.Any, CultureInfo.InvariantCulture, out var biasValue);
            double.TryParse(wlShift, NumberStyles.Any, CultureInfo.InvariantCulture, out var wlShiftValue);
            double.TryParse(maxoffset, NumberStyles.Any, CultureInfo.InvariantCulture, out var maxoffsetValue);
            double.TryParse(peak1, NumberStyles.Any, CultureInfo.InvariantCulture, out var peak1Value);
            double.TryParse(peak2, NumberStyles.Any, CultureInfo.InvariantCulture, out var peak2Value);
            double.TryParse(peak3, NumberStyles.Any, CultureInfo.InvariantCulture, out var peak3Value);
            double.TryParse(peak4, NumberStyles.Any, CultureInfo.InvariantCulture, out var peak4Value);
            double.TryParse(peak5, NumberStyles.Any, CultureInfo.InvariantCulture, out var peak5Value);

            // The first line pairs the application name with the beam path.
            sb.Append(NDO.Resources.NDOStrings.ResourceManager.GetString("AppIntensityCheck", ResourceCulture));
            sb.Append(Separator);
            sb.Append(cuvette == "true" ? NDO.Resources.NDOStrings.ResourceManager.GetString("strCuvette", ResourceCulture) : NDO.Resources.NDOStrings.ResourceManager.GetString("strPedestal", ResourceCulture));
            sb.Append("\r\n");

            sb.Append(NDO.Resources.NDOStrings.ResourceManager.GetString("strSampleTime", ResourceCulture));
            sb.Append(Separator);
            sb.Append(sampleTime);
            sb.Append("\r\n");

            sb.Append(NDO.Resources.NDOStrings.ResourceManager.GetString("strSerialNumLabel", ResourceCulture));
            sb.Append(Separator);
            sb.Append(serialNumber);
            sb.Append("\r\n");

            // The firmware row is written only when WorkflowArgs supplied a non-empty value.
            if (!string.IsNullOrEmpty(firmwareVersion))
            {
                sb.Append(NDO.Resources.NDOStrings.ResourceManager.GetString("strFirmwareVersion", ResourceCulture));
                sb.Append(Separator);
                sb.Append(firmwareVersion);
                sb.Append("\r\n");
            }

            // softwareVersion is a non-empty literal here, so this row is written every time.
            if (!string.IsNullOrEmpty(softwareVersion))
            {
                sb.Append(NDO.Resources.NDOStrings.ResourceManager.GetString("strSoftwareVersion", ResourceCulture));
                sb.Append(Separator);
                sb.Append(softwareVersion);
                sb.Append("\r\n");
            }

            // A blank line separates the identification block from the status block.
            sb.Append("\r\n");

            sb.Append(NDO.Resources.NDOStrings.strUVStatus);
            sb.Append(Separator);
            // A status counts as pass only when it equals "pass", ignoring case; null, a missing
            // key or any other text is reported as fail.
            sb.Append(string.Equals(uvStatus, "pass", StringComparison.OrdinalIgnoreCase) ? NDO.Resources.NDOStrings.ResourceManager.GetString("strPass", ResourceCulture) : NDO.Resources.NDOStrings.ResourceManager.GetString("strFail", ResourceCulture));
            sb.Append("\r\n");

            sb.Append(NDO.Resources.NDOStrings.strVisStatus);
            sb.Append(Separator);
            sb.Append(string.Equals(visStatus, "pass", StringComparison.OrdinalIgnoreCase) ? NDO.Resources.NDOStrings.ResourceManager.GetString("strPass", ResourceCulture) : NDO.Resources.NDOStrings.ResourceManager.GetString("strFail", ResourceCulture));
            sb.Append("\r\n");

            sb.Append(NDO.Resources.NDOStrings.strBiasStatus);
            sb.Append(Separator);
            sb.Append(string.Equals(biasStatus, "pass", StringComparison.OrdinalIgnoreCase) ? NDO.Resources.NDOStrings.ResourceManager.GetString("strPass", ResourceCulture) : NDO.Resources.NDOStrings.ResourceManager.GetString("strFail", ResourceCulture));
            sb.Append("\r\n");

            sb.Append("\r\n");

            sb.Append(NDO.Resources.NDOStrings.ResourceManager.GetString("strGeneralInfo", ResourceCulture));
            sb.Append("\r\n");

            sb.Append(NDO.Resources.NDOStrings.ResourceManager.GetString("strUvTimeLabel", ResourceCulture));
            sb.Append(Separator);
            // Integration times are copied through exactly as stored, with no parsing or
            // formatting.
            sb.Append(uvTime);
            sb.Append("\r\n");

            sb.Append(NDO.Resources.NDOStrings.ResourceManager.GetString("strVisTimeLabel", ResourceCulture));
            sb.Append(Separator);
            sb.Append(visTime);
            sb.Append("\r\n");

            sb.Append(NDO.Resources.NDOStrings.ResourceManager.GetString("strBiasLabel", ResourceCulture));
            sb.Append(Separator);
            // Bias, shift and maximum offset use F3 with no provider, so the current culture picks
            // their decimal separator, unlike the peak rows below.
            sb.Append(biasValue.ToString("F3"));
            sb.Append("\r\n");

            sb.Append(NDO.Resources.NDOStrings.ResourceManager.GetString("strShiftLabel", ResourceCulture));
            sb.Append(Separator);
            sb.Append(wlShiftValue.ToString("F3"));
            sb.Append("\r\n");

            sb.Append("\r\n");

            sb.Append(NDO.Resources.NDOStrings.ResourceManager.GetString("strWaveAcc", ResourceCulture));
            sb.Append("\r\n");

            sb.Append(NDO.Resources.NDOStrings.ResourceManager.GetString("strOffsetLabel", ResourceCulture));
            sb.Append(Separator);
            sb.Append(maxoffsetValue.ToString("F3"));
            sb.Append("\r\n");

            // Each peak row is labelled with a fixed wavelength plus " nm", formatted in
            // ResourceCulture, and each label matches the result key read for that peak above.
            string nm = " nm";

            double xe1 = 260.7;
            double xe2 = 362.41;
            double xe3 = 484.43;
            double xe4 = 529.2;
            double xe5 = 823.16;

            // For example, with a comma-decimal ResourceCulture, 362.41 becomes "362,41 nm".
            string xe1Nm = xe1.ToString(ResourceCulture) + nm;
            string xe2Nm = xe2.ToString(ResourceCulture) + nm;
            string xe3Nm = xe3.ToString(ResourceCulture) + nm;
            string xe4Nm = xe4.ToString(ResourceCulture) + nm;
            string xe5Nm = xe5.ToString(ResourceCulture) + nm;

            sb.Append("\r\n");
            sb.Append(NDO.Resources.NDOStrings.ResourceManager.GetString("strPeaksLabel", ResourceCulture));
            sb.Append("\r\n");

            // Each peak row gives a wavelength label and the parsed peak value in F3, both in
            // ResourceCulture, so the report uses one decimal separator on these rows.
            sb.Append(xe1Nm);
            sb.Append(Separator);
            sb.Append(peak1Value.ToString("F3", ResourceCulture));
            sb.Append("\r\n");

            sb.Append(xe2Nm);
            sb.Append(Separator);
            sb.Append(peak2Value.ToString("F3", ResourceCulture));
            sb.Append("\r\n");

            sb.Append(xe3Nm);
            sb.Append(Separator);
            sb.Append(peak3Value.ToString("F3", ResourceCulture));
            sb.Append("\r\n");

            sb.Append(xe4Nm);
            sb.Append(Separator);
            sb.Append(peak4Value.ToString("F3", ResourceCulture));
            sb.Append("\r\n");

            sb.Append(xe5Nm);
            sb.Append(Separator);
            sb.Append(peak5Value.ToString("F3", ResourceCulture));
            sb.Append("\r\n");

            // The text ends with CRLF after the last peak row, and there is no trailing blank
            // line.
            return sb.ToString();
        }
    }
}
