/*
 * Formats a pedestal image check measurement as a tab-separated report: identification lines, then
 * a table with one row per check showing label, measured value and acceptance limit. GetHeader
 * adds nothing, so ProcessBlob builds all the output. It reads serial number and firmware from
 * WorkflowArgs and the image values from blob keys that share one prefix. Missing values become
 * empty text or zero, so the full table is produced even from a sparse blob.
 */
using System;
using System.Collections.Generic;
using System.Text;
using NDO.Resources;
using Pegasus.Backend.Core.DataObjects;
using NServiceKit.Text;

namespace Pegasus.Backend.Engines.DataEngine
{
    /// <summary>
    /// BlobExportProcessor for PedestalImageCheck blob
    /// </summary>
    public class PedestalImageCheckBlobExportProcessor : BlobExportProcessorBase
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
            // There are no header rows, so the report is exactly what ProcessBlob returns.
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
            // A null blob returns an empty string rather than null.
            if (blobDictionary == null)
            {
                //return empty string because the exporter will dump null pointer exception if null string is returned
                return "";
            }

            // The timestamp comes from the stored ticks and is shown as short date plus long time.
            var dateTime = new DateTime(measurement.DateTime);

            string sampleTime = dateTime.ToShortDateString() + " " + dateTime.ToLongTimeString();
            string serialNumber = "";
            string firmwareVersion = "";
            string softwareVersion = "2.3.0";

            //workflow args
            if (blobDictionary.ContainsKey("WorkflowArgs"))
            {
                var workflowArgs = TypeSerializer.DeserializeFromString<Dictionary<string, string>>((string)blobDictionary["WorkflowArgs"]);
                if (workflowArgs != null)
                {
                    // A missing key leaves the value null, which skips the firmware row and writes
                    // an empty serial number cell.
                    workflowArgs.TryGetValue("serialnumber", out serialNumber);
                    workflowArgs.TryGetValue("firmwareversion", out firmwareVersion);
                }
            }

            //Header
            sb.Append(NDO.Resources.NDOStrings.ResourceManager.GetString("AppPedestalImageChek", ResourceCulture));
            // The title line ends with a tab before CRLF.
            sb.Append(Separator);
            sb.Append("\r\n");

            //Sample time
            sb.Append(NDO.Resources.NDOStrings.ResourceManager.GetString("strDateAndTime", ResourceCulture));
            sb.Append(Separator);
            sb.Append(sampleTime);
            sb.Append("\r\n");

            //Serial Number
            sb.Append(NDO.Resources.NDOStrings.ResourceManager.GetString("strSerialNumLabel", ResourceCulture));
            sb.Append(Separator);
            sb.Append(serialNumber);
            sb.Append("\r\n");

            //Firmware Version
            if (!string.IsNullOrEmpty(firmwareVersion))
            {
                sb.Append(NDO.Resources.NDOStrings.ResourceManager.GetString("strFirmwareVersion", ResourceCulture));
                sb.Append(Separator);
                sb.Append(firmwareVersion);
                sb.Append("\r\n");
            }

            //Software Version
            if (!string.IsNullOrEmpty(softwareVersion))
            {
                sb.Append(NDO.Resources.NDOStrings.ResourceManager.GetString("strSoftwareVersion", ResourceCulture));
                sb.Append(Separator);
                sb.Append(softwareVersion);
                sb.Append("\r\n");
            }

            sb.Append("\r\n");

            //title column
            sb.Append(Separator);
            sb.Append(NDO.Resources.NDOStrings.ResourceManager.GetString("strValue", ResourceCulture));
            sb.Append(Separator);
            sb.Append(NDO.Resources.NDOStrings.ResourceManager.GetString("strAcceptanceLimits", ResourceCulture));
            sb.Append("\r\n\r\n");

            String blobName = "PcModeDiagnosticsImageCheck.ImageCapture";

            Dictionary<String, Object> blobIC = measurement.BlobDictionary;
            Object valueObj = "";
            //empty column detection
            blobIC.TryGetValue(blobName + ".CompletionCode", out valueObj);
            String code = Convert.ToString(valueObj);
            sb.Append(NDO.Resources.NDOStrings.ResourceManager.GetString("strEmptyColumnDetection", ResourceCulture)); //label
            sb.Append(Separator);
            // The row reads pass only when the completion code contains "BrokenColumn"; an empty
            // or missing code reads fail, and the limit column always shows pass.
            sb.Append(code.Contains("BrokenColumn") ? NDO.Resources.NDOStrings.ResourceManager.GetString("strPass", ResourceCulture) : NDO.Resources.NDOStrings.ResourceManager.GetString("strFail", ResourceCulture));//value
            sb.Append(Separator);
            sb.Append(NDO.Resources.NDOStrings.ResourceManager.GetString("strPass", ResourceCulture));//limit
            sb.Append("\r\n");
            //Sharpness
            double valueDouble;
            blobIC.TryGetValue(blobName + ".Sharpness", out valueObj);
            // TryParse uses the current culture, and a failed or missing value becomes 0, shown as
            // 0.00.
            Double.TryParse(Convert.ToString(valueObj), out valueDouble);
            sb.Append(NDO.Resources.NDOStrings.ResourceManager.GetString("strSharpness", ResourceCulture)); //label
            sb.Append(Separator);
            sb.Append(valueDouble.ToString("F2"));//value
            sb.Append(Separator);
            blobIC.TryGetValue(blobName + ".SharpnessMin", out valueObj);
            Double.TryParse(Convert.ToString(valueObj), out valueDouble);
            // The sharpness minimum uses default formatting, so 40 prints as "> 40" while the
            // value above is fixed at two decimals.
            sb.Append("> " + valueDouble.ToString());//limit
            sb.Append("\r\n");

            //background exposure
            blobIC.TryGetValue(blobName + ".GrayscaleBackgroundAverage", out valueObj);
            // Background exposure and its limits are copied as stored, with no parsing, giving a
            // limit such as "min - max" or " - " when both limits are missing.
            String backgroundExposure = Convert.ToString(valueObj);
            sb.Append(NDO.Resources.NDOStrings.ResourceManager.GetString("strBackgroundExp", ResourceCulture));// label
            sb.Append(Separator);
            sb.Append(backgroundExposure);// value
            sb.Append(Separator);
            //get min-max from blob
            blobIC.TryGetValue(blobName + ".BackgroundExposureMax", out valueObj);
            String exposeMax = Convert.ToString(valueObj);
            blobIC.TryGetValue(blobName + ".BackgroundExposureMin", out valueObj);
            String exposeMin = Convert.ToString(valueObj);
            sb.Append(exposeMin + " - " + exposeMax);// limit
            sb.Append("\r\n");

            //background quality

            sb.Append(NDO.Resources.NDOStrings.ResourceManager.GetString("strBackgroundQlty", ResourceCulture));// label
            sb.Append(Separator);
            blobIC.TryGetValue(blobName + ".GrayscaleBackgroundStdDev", out valueObj);
            double bQuality;
            // The background standard deviation and its maximum are parsed like sharpness, shown
            // in F2, and the limit starts with "< ".
            Double.TryParse(Convert.ToString(valueObj), out bQuality);
            sb.Append(bQuality.ToString("F2"));
            sb.Append(Separator);
            blobIC.TryGetValue(blobName + ".BackgroundQualityMax", out valueObj);
            double bMax;
            Double.TryParse(Convert.ToString(valueObj), out bMax);
            sb.Append("< " + bMax.ToString("F2"));//limit
            sb.Append("\r\n");

            /********************************** Edge Categories ************************************************************************/
            //NumberOfDetectedHorizontalEdges
            sb.Append(NDO.Resources.NDOStrings.ResourceManager.GetString("strEdgeDetection", ResourceCulture)); //label
            sb.Append(Separator);
            // The edge count and EdgeMin are copied as stored text, and the limit cell shows only
            // the minimum, with no comparison sign.
            blobIC.TryGetValue(blobName + ".NumberOfDetectedHorizontalEdges", out valueObj);
            String numberOfDetectedHorizontalEdges = Convert.ToString(valueObj);
            sb.Append(numberOfDetectedHorizontalEdges);//value
            sb.Append(Separator);
            blobIC.TryGetValue(blobName + ".EdgeMin", out valueObj);
            String edgeMin = Convert.ToString(valueObj);
            sb.Append(edgeMin);//limit
            sb.Append("\r\n");

            // The report ends after the edge detection row and its CRLF.
            return sb.ToString();
        }
    }
}
