/*
 * Rewrites a measurement's blob dictionary into one fixed layout and formats table rows as SQL
 * INSERT OR REPLACE statements. Each per-application converter edits measurement.BlobDictionary in
 * place and then hands the measurement to DataConverter.TableRowFromMeasurement. The edits rename
 * or delete keys, turn dictionary-format quant results into SpectrumResults XML through
 * CreateSprectrumResult, and turn alert metadata into typed Wib results through
 * ProcessAlertMetaData. The two split diagnostics converters return one row per part, each part
 * carrying its own IDataVector. MeasurementTableRowsWithGroupData moves selected blob keys into
 * fresh rows, and the Save methods turn rows into statement strings.
 */
using NServiceKit.Text;
using Pegasus.Backend.Core.DataObjects;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using Microsoft.Extensions.Logging;
using Pegasus.Common.Utilities;
using Pegasus.Common.Contracts.AnalysisEngine;
using DataStorage.Schema;
using DataStorage.SharedObjects;

namespace Pegasus.Backend.Engines.DataEngine.Exporter
{
    /// <summary>
    /// All members are static, so the two mutable static fields, _itemNum and
    /// _customMethodResultGroupNames, are shared by every call in the process. Both keep their
    /// values from one export to the next.
    /// </summary>
    public static class ExportAsSqlScriptHelper
    {
        /// <summary>
        /// Writes debug messages when contaminant or DNA/RNA metadata is found, and when a
        /// definitions property name turns up in a serialized blob.
        /// </summary>
        private static ILogger _logger = CommonLogger.GetCurrent(typeof(ExportAsSqlScriptHelper));
        /// <summary>
        /// Running index passed to AddItemToGroup for each spectrum result item.
        /// CreateSpectrumResultGroup increments it once per item and nothing resets it, so
        /// numbering continues across groups, measurements and exports. Example: two items in the
        /// first converted measurement get 0 and 1, and the first item of the next one gets 2.
        /// </summary>
        private static int _itemNum = 0;

        /// <summary>
        /// Syncs the text under integer key 5 of the serialized IDataVector blob with the
        /// measurement's display name. The blob is read as a Dictionary&lt;int, string&gt; and
        /// written back only when key 5 exists and differs, so an unchanged vector keeps its
        /// original string. Every converter except the camera, intensity and PV diagnostics ones
        /// calls this as its last blob edit, so diagnostics vectors keep the label they arrived
        /// with.
        /// </summary>
        private static void ChangeSampleNameofDataVector(Measurement measurement)
        {
            if (measurement == null)
                return;

            // Label takes priority over SampleName, and the result is empty when both are null or
            // empty. Example: Label "" with SampleName "S1" gives "S1"; Label "L" with SampleName
            // "S1" gives "L".
            var sampleName = !string.IsNullOrEmpty(measurement.Label)
                                 ? measurement.Label
                                 : (!string.IsNullOrEmpty(measurement.SampleName)
                                        ? measurement.SampleName
                                        : string.Empty);

            // Change IDataVector if necessary.
            if (measurement.BlobDictionary.ContainsKey("IDataVector"))
            {
                var dict = (measurement.BlobDictionary["IDataVector"] as string).DeserializeFromString<Dictionary<int, string>>();
                // An empty sampleName or a vector without key 5 leaves the blob alone. Example:
                // key 5 holding "Sample 1" with sampleName "S1" is replaced by "S1", and the
                // dictionary is serialized back under IDataVector.
                if (!string.IsNullOrEmpty(sampleName) && dict.ContainsKey(5) && dict[5] != sampleName)
                {
                    dict[5] = sampleName;
                    measurement.BlobDictionary["IDataVector"] = dict.SerializeToString();
                }
            }
        }

        /// <summary>
        /// Helps to refactor Nucleic Acid, Quant, and CrossOver into 1 experimentType
        /// </summary>
        public static MeasurementTableRow NucleicAcidTableRowFromMeasurement(Measurement measurement, string experimentAppType)
        {
            // Divisor applied to the DNA or RNA corrected concentration when PureAvrConc is
            // written. It stays 1.0 unless the quant blob supplies a parsable "Nucleic AcidFactor"
            // string.
            var factor = 1.0;
            // Set only when WorkflowArgs holds a Species entry. It gates the DNA/RNA deconvolution
            // merge below, so a measurement without Species keeps only the contaminant
            // deconvolution result.
            var isQuantType = false;

            if (measurement.BlobDictionary.ContainsKey("WorkflowArgs"))
            {
                var str = measurement.BlobDictionary["WorkflowArgs"] as string;

                if (!string.IsNullOrEmpty(str))
                {
                    // WorkflowArgs is written back whenever its string is non-empty, even when no
                    // Species entry was found.
                    var dict = str.DeserializeFromString<Dictionary<string, object>>();

                    // Removes this key from the original implementation of Crossover.
                    if (dict.ContainsKey("Species"))
                    {
                        // Species is moved to SelectedSpecies, overwriting any existing
                        // SelectedSpecies value, and then removed. Example: {Species: dsDNA,
                        // SelectedSpecies: RNA} becomes {SelectedSpecies: dsDNA}.
                        isQuantType = true;
                        var species = dict["Species"].ToString();
                        if (dict.ContainsKey("SelectedSpecies"))
                        {
                            dict["SelectedSpecies"] = species;
                        }
                        else
                        {
                            dict.Add("SelectedSpecies", species);
                        }
                        dict.Remove("Species");
                    }

                    // Save 
                    measurement.BlobDictionary["WorkflowArgs"] = dict.SerializeToString();
                }
            }

            // A quant blob containing the text PARAM is treated as already in ParamObject form and
            // kept. Any other quant blob is read as a key/value dictionary, supplies the factor,
            // and is rebuilt as SpectrumResults XML grouped by _nucleicAcidResultGroupNames.
            if (measurement.BlobDictionary.ContainsKey("quant"))
            {
                var str = measurement.BlobDictionary["quant"] as string;
                string quantBlob = string.Empty;

                // Transfer Crossover's quant blob into SprectrumResult
                if (str.IndexOf("PARAM") < 0) // Not ParamObject string format
                {
                    var quantPair = str.DeserializeFromString<Dictionary<string, object>>();
                    // Narrows the quant entries to "Nucleic AcidFactor". Only a string value is
                    // used, so a number stored as a non-string object leaves factor at 1.0.
                    // Example: "2.5" parses to 2.5, while "abc" fails TryParse and factor stays
                    // 1.0.
                    var factorPair = quantPair.Where(x => x.Key == "Nucleic AcidFactor")?.ToDictionary(x => x.Key, y => y.Value);
                    if (factorPair != null && factorPair.TryGetValue("Nucleic AcidFactor", out object factorValue))
                    {
                        var factorStr = factorValue as string;
                        if (!string.IsNullOrEmpty(factorStr))
                        {
                            double value;
                            if (double.TryParse(factorStr, out value))
                                factor = value;
                        }
                    }

                    // Returns an empty string for an empty quantPair; the check below then keeps
                    // the original quant string.
                    quantBlob = CreateSprectrumResult(_nucleicAcidResultGroupNames, quantPair);
                }

                if (!string.IsNullOrEmpty(quantBlob))
                    measurement.BlobDictionary["quant"] = quantBlob;
            }

            // ProcessAlertMetaData handles only WibMetaData entries (bad blank, bubbles, purity
            // ratios) and returns nothing. The list is therefore parsed again here to find the
            // contaminant and DNA/RNA entries. The list key is removed at the end of this block
            // whatever it contained.
            if (measurement.BlobDictionary.ContainsKey("AlertMetaDataList"))
            {
                ProcessAlertMetaData(measurement.BlobDictionary);

                // Create WibDeconvolutionResult with the contaminant data and add it as a blob key
                WibDeconvolutionResult contaminantDeconvolutionResult = null;
                var mataDataList = (measurement.BlobDictionary["AlertMetaDataList"].ToString()).DeserializeFromString<List<AnalysisAlertMetaData>>();
                
                //Try fixing contaminant
                AnalysisAlertMetaData contaminantMetaData = mataDataList.Find(r => r.MetaDataType == AnalysisMetaDataType.ContaminantMetaData);
                // Only the first DeconvolutionResult of the first contaminant entry is used. It is
                // written to WibAnalysisResults_Deconvolution, replacing any value there, and the
                // merged DNA/RNA result below may replace it again.
                if (contaminantMetaData != null && contaminantMetaData.DeconvolutionResults.Count > 0)
                {
                    _logger.LogDebug("ExportAsSqlScriptHelper:contaminantMetaData is recongized.");
                    DeconvolutionResult deconvolutionResult = contaminantMetaData.DeconvolutionResults[0];
                    contaminantDeconvolutionResult = new WibDeconvolutionResult
                    {
                        MeasurementId = deconvolutionResult.MeasurementId,
                        ComponentName = deconvolutionResult.ComponentName,
                        HelpStatus = deconvolutionResult.HelpStatus,
                        HelpLevels = deconvolutionResult.HelpLevels,
                        WibSpectra = deconvolutionResult.Spectra,
                        WibResults = deconvolutionResult.Results
                    };

                    if (measurement.BlobDictionary.ContainsKey("WibAnalysisResults_Deconvolution"))
                        measurement.BlobDictionary["WibAnalysisResults_Deconvolution"] =
                            contaminantDeconvolutionResult;
                    else
                        measurement.BlobDictionary.Add("WibAnalysisResults_Deconvolution", contaminantDeconvolutionResult);

                }


                // Create WibDeconvolutionResult with the DNA/RNA data and add it as a blob key
                AnalysisAlertMetaData dnaRnaMetaData = mataDataList.Find(r => r.MetaDataType == AnalysisMetaDataType.DnaRnaMetaData);
                // Runs only for Species measurements whose DNA/RNA metadata holds at least one
                // result. The spectra and results dictionaries read here are edited by the steps
                // below and then become the merged WibDeconvolutionResult.
                if (isQuantType && dnaRnaMetaData != null && dnaRnaMetaData.DeconvolutionResults.Count > 0)
                {
                    _logger.LogDebug("ExportAsSqlScriptHelper:dnaRnaMetaData is recongized.");
                    DeconvolutionResult deconvolutionResult = dnaRnaMetaData.DeconvolutionResults[0];
                    
                    var dnaRnaSpectra = deconvolutionResult.Spectra;
                    var dnaRnaResults = deconvolutionResult.Results;

                    // merge the spectrum and results from contaminant and dnarna
                    WibDeconvolutionResult dnaRnaDeconvolutionResult = null;
                    // Contaminant entries are added only for keys the DNA/RNA side lacks, so
                    // DNA/RNA values win on collisions; without a contaminant result nothing is
                    // merged. Example: DNA/RNA keys {A, B} plus contaminant keys {B, C} give {A,
                    // B, C}, with B keeping the DNA/RNA value. The results dictionaries are merged
                    // the same way.
                    var contaminantSpectra = contaminantDeconvolutionResult?.WibSpectra;
                    if (dnaRnaSpectra != null && contaminantSpectra != null)
                    {
                        foreach (var spectrum in contaminantSpectra)
                        {
                            if (!dnaRnaSpectra.ContainsKey(spectrum.Key))
                                dnaRnaSpectra.Add(spectrum.Key, spectrum.Value);
                        }
                    }
                    

                    var contaminantResults = contaminantDeconvolutionResult?.WibResults;
                    if (dnaRnaResults != null && contaminantResults != null)
                    {
                        foreach (var result in contaminantResults)
                        {
                            if (!dnaRnaResults.ContainsKey(result.Key))
                                dnaRnaResults.Add(result.Key, result.Value);
                        }
                    }
                    

                    // Combine "ContaminantDnaSpectrum" or "ContaminantRnaSpectrum" and "DnaRnaSpectrum"
                    //          into "DnaOrRnaSpectrum"
                    #region combine
                    const string keyDnaOrRnaSpectrum = "DnaOrRnaSpectrum";
                    const string keyPureSpectrum = "PureSpectrum";
                    // The app type decides which corrected spectrum becomes PureSpectrum:
                    // DnaCorrectedSpectrum for dsDNA, RanCorrectedSpectrum for RNA. The old key is
                    // removed and any existing PureSpectrum is overwritten. Any other
                    // AppTypeSearchable keeps its spectrum names.
                    if (dnaRnaSpectra != null)
                    {
                        // If it's dsDNA, rename "DnaCorrectedSpectrum" to "PureSpectrum".
                        if (measurement.AppTypeSearchable == "dsDNA" &&
                            dnaRnaSpectra.TryGetValue("DnaCorrectedSpectrum", out object dnaCorrectedSpectrum))
                        {
                            dnaRnaSpectra.Remove("DnaCorrectedSpectrum");
                            if (!dnaRnaSpectra.ContainsKey(keyPureSpectrum))
                                dnaRnaSpectra.Add(keyPureSpectrum, dnaCorrectedSpectrum);
                            else
                                dnaRnaSpectra[keyPureSpectrum] = dnaCorrectedSpectrum;
                        }

                        // If it's RNA, rename "RanCorrectedSpectrum" to "PureSpectrum".
                        if (measurement.AppTypeSearchable == "RNA" &&
                            dnaRnaSpectra.TryGetValue("RanCorrectedSpectrum", out object ranCorrectedSpectrum))
                        {
                            dnaRnaSpectra.Remove("RanCorrectedSpectrum");
                            if (!dnaRnaSpectra.ContainsKey(keyPureSpectrum))
                                dnaRnaSpectra.Add(keyPureSpectrum, ranCorrectedSpectrum);
                            else
                                dnaRnaSpectra[keyPureSpectrum] = ranCorrectedSpectrum;
                        }
                    }
                    
                    // DnaOrRnaSpectrum is filled only when absent, from the opposite contaminant
                    // spectrum: dsDNA copies ContaminantRnaSpectrum and RNA copies
                    // ContaminantDnaSpectrum. Unlike the renames above, the source key stays.
                    if (dnaRnaSpectra != null && !dnaRnaSpectra.ContainsKey(keyDnaOrRnaSpectrum))
                    {
                        object contaminantSpectrum = null;
                        if (measurement.AppTypeSearchable == "dsDNA" &&
                            dnaRnaSpectra.TryGetValue("ContaminantRnaSpectrum", out contaminantSpectrum))
                            dnaRnaSpectra.Add(keyDnaOrRnaSpectrum, contaminantSpectrum);

                        if (measurement.AppTypeSearchable == "RNA" &&
                            dnaRnaSpectra.TryGetValue("ContaminantDnaSpectrum", out contaminantSpectrum))
                            dnaRnaSpectra.Add(keyDnaOrRnaSpectrum, contaminantSpectrum);
                    }
                    
                    // ContaminantDnaAbs is renamed to DnaYhat, and RnaAsImpulity false and
                    // ShowFlag true are added when absent; the next block does the same for RNA
                    // with RnaAsImpulity true. When both Abs keys exist this block runs first, so
                    // RnaAsImpulity ends up false. An existing DnaYhat leaves ContaminantDnaAbs
                    // untouched.
                    if (dnaRnaResults != null && !dnaRnaResults.ContainsKey("DnaYhat") && dnaRnaResults.TryGetValue("ContaminantDnaAbs", out object dnaYhat))
                    {
                        dnaRnaResults.Add("DnaYhat", dnaYhat);
                        dnaRnaResults.Remove("ContaminantDnaAbs");
                        if (!dnaRnaResults.ContainsKey("RnaAsImpulity"))
                            dnaRnaResults.Add("RnaAsImpulity", false);
                        if (!dnaRnaResults.ContainsKey("ShowFlag"))
                            dnaRnaResults.Add("ShowFlag", true);
                    }

                    if (dnaRnaResults != null && !dnaRnaResults.ContainsKey("RnaYhat") && dnaRnaResults.TryGetValue("ContaminantRnaAbs", out object rnaYhat))
                    {
                        dnaRnaResults.Add("RnaYhat", rnaYhat);
                        dnaRnaResults.Remove("ContaminantRnaAbs");
                        if (!dnaRnaResults.ContainsKey("RnaAsImpulity"))
                            dnaRnaResults.Add("RnaAsImpulity", true);
                        if (!dnaRnaResults.ContainsKey("ShowFlag"))
                            dnaRnaResults.Add("ShowFlag", true);
                    }
                    
                    const string keyPureConError = "ConErrorText";
                    // CorrectedConErrorText is renamed to ConErrorText only when its text is
                    // non-empty and ConErrorText is not already set. Otherwise both keys stay as
                    // they are.
                    if (dnaRnaResults != null && dnaRnaResults.TryGetValue("CorrectedConErrorText", out object pureConErrString))
                    {
                        var pureConErr = pureConErrString != null ? pureConErrString.ToString() : null;
                        if (!string.IsNullOrEmpty(pureConErr) && !dnaRnaResults.ContainsKey(keyPureConError))
                        {
                            dnaRnaResults.Add(keyPureConError, pureConErrString);
                            dnaRnaResults.Remove("CorrectedConErrorText");
                        }
                    }
                    
                    const string keyPureConc = "PureAvrConc";
                    if (dnaRnaResults != null)
                    {
                        // If it's dsDNA, rename "DnaCorrectedCon" to "PureAvrConc".
                        double conc;
                        // The corrected concentration is divided by factor and stored as a string,
                        // replacing any existing PureAvrConc; the source key is kept. Example:
                        // DnaCorrectedCon "50" with factor 2.5 gives PureAvrConc "20". A value
                        // that fails double parsing writes nothing, and the RNA branch below
                        // follows the same rule with RanCorrectedCon.
                        if (measurement.AppTypeSearchable == "dsDNA" && dnaRnaResults.TryGetValue("DnaCorrectedCon", out object dnaCorrectedCon) && double.TryParse(dnaCorrectedCon.ToString(), out conc))
                        {
                            if (!dnaRnaResults.ContainsKey(keyPureConc))
                                dnaRnaResults.Add(keyPureConc, (conc / factor).ToString());
                            else
                                dnaRnaResults[keyPureConc] = (conc / factor).ToString();
                        }

                        // If it's RNA, rename "RanCorrectedCon" to "PureAvrConc".
                        if (measurement.AppTypeSearchable == "RNA" && dnaRnaResults.TryGetValue("RanCorrectedCon", out object ranCorrectedCon) && double.TryParse(ranCorrectedCon.ToString(), out conc))
                        {
                            if (!dnaRnaResults.ContainsKey(keyPureConc))
                                dnaRnaResults.Add(keyPureConc, (conc / factor).ToString());
                            else
                                dnaRnaResults[keyPureConc] = (conc / factor).ToString();
                        }
                    }
                    #endregion
                    // HelpStatus defaults to "WarningAboveLimit" when the DNA/RNA result has none.
                    // The contaminant result above copies its HelpStatus unchanged. The merged
                    // object then replaces WibAnalysisResults_Deconvolution, and the separate
                    // DnaRna WIB key is dropped.
                    dnaRnaDeconvolutionResult = new WibDeconvolutionResult
                    {
                        MeasurementId = deconvolutionResult.MeasurementId,
                        ComponentName = deconvolutionResult.ComponentName,
                        HelpStatus = deconvolutionResult.HelpStatus ?? "WarningAboveLimit",
                        HelpLevels = deconvolutionResult.HelpLevels,
                        WibSpectra = dnaRnaSpectra,
                        WibResults = dnaRnaResults
                    };

                    // Add merged WibDeconvolutionResult
                    if (measurement.BlobDictionary.ContainsKey("WibAnalysisResults_Deconvolution"))
                        measurement.BlobDictionary["WibAnalysisResults_Deconvolution"] =
                            dnaRnaDeconvolutionResult;
                    else
                        measurement.BlobDictionary.Add("WibAnalysisResults_Deconvolution", dnaRnaDeconvolutionResult);

                    // we don't need dnarna WIB any more
                    if (measurement.BlobDictionary.ContainsKey("WibAnalysisResults_DnaRnaDeconvolution"))
                        measurement.BlobDictionary.Remove("WibAnalysisResults_DnaRnaDeconvolution");
                }

                // Remove "AlertMetaDataList" from blob
                measurement.BlobDictionary.Remove("AlertMetaDataList");
            }

            // Remove "LongestPedestalPathlength" from blob, as it's not used.
            if (measurement.BlobDictionary.ContainsKey("LongestPedestalPathlength"))
                measurement.BlobDictionary.Remove("LongestPedestalPathlength");

            // The sample name sync runs after all other blob edits, and the row is then built from
            // the edited blob with the caller's experimentAppType.
            ChangeSampleNameofDataVector(measurement);

            return DataConverter.TableRowFromMeasurement(measurement, experimentAppType);
        }

        /// <summary>
        /// Looks up the colorimetric quant group names for an app type. An unknown type gets a new
        /// empty list, so CreateSprectrumResult then matches no groups. Example: "ProteinBCA" gives
        /// [ProteinBCA, A562], and "ProteinLowry" gives an empty list.
        /// </summary>
        private static List<string> GetColorimetricsQuantItems(string appTypeSearchable)
        {
            if (_colorimetricsResultGroupNames.ContainsKey(appTypeSearchable))
                return _colorimetricsResultGroupNames[appTypeSearchable];

            return new List<string>();
        }

        /// <summary>
        /// Maps a colorimetric app type to its proteinwave value. Any unlisted type, null included,
        /// falls to the default of 562, the same as ProteinBCA. Example: ProteinBradford gives 550
        /// and ProteinPierce660nm gives 660.
        /// </summary>
        private static double GetColorimetricsProteinwave(string appTypeSearchable)
        {
            const string AppType_Label_ProteinBCA = "ProteinBCA";
            const string AppType_Label_ProteinBradford = "ProteinBradford";
            const string AppType_Label_ProteinLowry = "ProteinLowry";
            const string AppType_Label_ProteinPierce660nm = "ProteinPierce660nm";

            double protein_wave = 0.0f;
            switch (appTypeSearchable)
            {
                case AppType_Label_ProteinBCA:
                    protein_wave = 562;
                    break;
                case AppType_Label_ProteinBradford:
                    protein_wave = 550;
                    break;
                case AppType_Label_ProteinLowry:
                    protein_wave = 520;
                    break;
                case AppType_Label_ProteinPierce660nm:
                    protein_wave = 660;
                    break;
                default:
                    protein_wave = 562;
                    break;
            }

            return protein_wave;
        }

        /// <summary>
        /// The UV-Vis conversion only touches WorkflowArgs. It drops DynamicColumns and, when
        /// uvvislist is present, copies that value into a top-level UVVisWavelengths key unless one
        /// already exists. The uvvislist entry itself stays inside WorkflowArgs, and
        /// MeasurementTableRowsWithGroupData later moves UVVisWavelengths into the new row's blob.
        /// </summary>
        internal static MeasurementTableRow UVvisTableRowFromMeasurement(Measurement measurement, string experimentAppType)
        {
            // Remove "DynamicColumns" from WorkflowArgs
            if (measurement.BlobDictionary.ContainsKey("WorkflowArgs"))
            {
                var str = measurement.BlobDictionary["WorkflowArgs"] as string;
                if (!string.IsNullOrEmpty(str))
                {
                    var dict = str.DeserializeFromString<Dictionary<string, object>>();
                    if (dict.ContainsKey("DynamicColumns"))
                        dict.Remove("DynamicColumns");



                    // Copy uvvislist into the blob dictionary when it's not stored there yet.
                    if (dict.ContainsKey("uvvislist") &&
                       !measurement.BlobDictionary.ContainsKey("UVVisWavelengths"))
                        measurement.BlobDictionary.Add("UVVisWavelengths", dict["uvvislist"]);

                    measurement.BlobDictionary["WorkflowArgs"] = dict.SerializeToString();
                }
            }

            ChangeSampleNameofDataVector(measurement);
            return DataConverter.TableRowFromMeasurement(measurement, experimentAppType);
        }

        /// <summary>
        /// The MicroArray conversion copies old WorkflowArgs keys to their new names and converts a
        /// dictionary-format quant blob. It processes Wib alert metadata without any deconvolution
        /// merge, and fills in a missing experimentAppType from the measurement's own app type
        /// fields.
        /// </summary>
        internal static MeasurementTableRow MicroArrayTableRowFromMeasurement(Measurement measurement, string experimentAppType)
        {
            // Use the new names for three analytical wavelength persistence keys, but keep the old key names to allow loading old files
            if (measurement.BlobDictionary.ContainsKey("WorkflowArgs"))
            {
                var str = measurement.BlobDictionary["WorkflowArgs"] as string;

                if (!string.IsNullOrEmpty(str))
                {
                    // Change the key "analyticalwavelength" to "backgroundcorrectionwl"
                    var dict = str.DeserializeFromString<Dictionary<string, object>>();
                    // Copies analyticalwavelength to backgroundcorrectionwl, and
                    // useanalyticalwavelength to usebackgroundcorrection, without removing the old
                    // keys; an existing new key is kept. The ProteinsLabels converter does the
                    // same copy but deletes the old keys.
                    if (dict.TryGetValue("analyticalwavelength", out object aw))
                    {
                        if (!dict.ContainsKey("backgroundcorrectionwl"))
                            dict.Add("backgroundcorrectionwl", aw);
                    }

                    // Change the key "useanalyticalwavelength" to "usebackgroundcorrection"
                    if (dict.TryGetValue("useanalyticalwavelength", out object uaw))
                    {
                        if (!dict.ContainsKey("usebackgroundcorrection"))
                            dict.Add("usebackgroundcorrection", uaw);
                    }

                    // Save 
                    measurement.BlobDictionary["WorkflowArgs"] = dict.SerializeToString();
                }
            }

            if (measurement.BlobDictionary.ContainsKey("quant"))
            {
                var str = measurement.BlobDictionary["quant"] as string;

                // Null and empty quant strings are skipped. The converted result always replaces
                // the blob here, so a quant string that parses to an empty dictionary becomes an
                // empty string.
                if ((str != null) && (!string.IsNullOrEmpty(str)) && (str.IndexOf("PARAM") < 0))
                {
                    var quantPair = str.DeserializeFromString<Dictionary<string, object>>();

                    // Transfer Microarray's quant blob into SprectrumResult
                    measurement.BlobDictionary["quant"] =
                        CreateSprectrumResult(_microArrayResultGroupNames, quantPair);
                }
            }

            // Only the Wib result keys written by ProcessAlertMetaData remain; the metadata list
            // itself is removed.
            if (measurement.BlobDictionary.ContainsKey("AlertMetaDataList"))
            {
                ProcessAlertMetaData(measurement.BlobDictionary);

                // Remove "AlertMetaDataList" from blob
                measurement.BlobDictionary.Remove("AlertMetaDataList");
            }

            // Remove "LongestPedestalPathlength" from blob, as it's not used.
            if (measurement.BlobDictionary.ContainsKey("LongestPedestalPathlength"))
                measurement.BlobDictionary.Remove("LongestPedestalPathlength");

            ChangeSampleNameofDataVector(measurement);

            // With no experimentAppType, an AppType that already contains '^' is used as is;
            // otherwise AppTypeSearchable is appended after '^'. Example: AppType "A" and
            // AppTypeSearchable "B" give "A^B", while AppType "A^C" stays "A^C".
            if (string.IsNullOrEmpty(experimentAppType))
            {
                // On fallback legacy methods for MicroArray, AppTypeSearchable is set to "MicroArray"
                experimentAppType = measurement.AppType.Contains('^') ? measurement.AppType : $"{measurement.AppType}^{measurement.AppTypeSearchable}";
            }

            return DataConverter.TableRowFromMeasurement(measurement, experimentAppType);
        }

        /// <summary>
        /// The protein conversion converts quant with _proteinResultGroupNames, processes Wib
        /// metadata, and stores the first contaminant deconvolution result as
        /// WibAnalysisResults_Deconvolution. There is no Species or DNA/RNA handling, and
        /// WorkflowArgs is left untouched.
        /// </summary>
        public static MeasurementTableRow ProteinTableRowFromMeasurement(Measurement measurement, string experimentAppType)
        {
            if (measurement.BlobDictionary.ContainsKey("quant"))
            {
                var str = measurement.BlobDictionary["quant"] as string;
                string quantBlob = string.Empty;

                // Transfer Crossover's quant blob into SprectrumResult
                if (str.IndexOf("PARAM") < 0) // Not ParamObject string format
                {
                    var quantPair = str.DeserializeFromString<Dictionary<string, object>>();

                    quantBlob = CreateSprectrumResult(_proteinResultGroupNames, quantPair);
                }

                if (!string.IsNullOrEmpty(quantBlob))
                    measurement.BlobDictionary["quant"] = quantBlob;
            }

            if (measurement.BlobDictionary.ContainsKey("AlertMetaDataList"))
            {
                ProcessAlertMetaData(measurement.BlobDictionary);

                // Create WibDeconvolutionResult with the contaminant data and add it as a blob key
                WibDeconvolutionResult contaminantDeconvolutionResult = null;
                var mataDataList = (measurement.BlobDictionary["AlertMetaDataList"].ToString()).DeserializeFromString<List<AnalysisAlertMetaData>>();
                AnalysisAlertMetaData contaminantMetaData = mataDataList.Find(r => r.MetaDataType == AnalysisMetaDataType.ContaminantMetaData);
                // A contaminant entry with an empty DeconvolutionResults list is ignored, leaving
                // any existing WibAnalysisResults_Deconvolution value unchanged.
                if (contaminantMetaData != null && contaminantMetaData.DeconvolutionResults.Count > 0)
                {
                    _logger.LogDebug("ExportAsSqlScriptHelper:contaminantMetaData is recongized.");
                    DeconvolutionResult deconvolutionResult = contaminantMetaData.DeconvolutionResults[0];
                    contaminantDeconvolutionResult = new WibDeconvolutionResult
                    {
                        MeasurementId = deconvolutionResult.MeasurementId,
                        ComponentName = deconvolutionResult.ComponentName,
                        HelpStatus = deconvolutionResult.HelpStatus,
                        HelpLevels = deconvolutionResult.HelpLevels,
                        WibSpectra = deconvolutionResult.Spectra,
                        WibResults = deconvolutionResult.Results
                    };

                    // Add contaminant WibDeconvolutionResult
                    if (measurement.BlobDictionary.ContainsKey("WibAnalysisResults_Deconvolution"))
                        measurement.BlobDictionary["WibAnalysisResults_Deconvolution"] =
                            contaminantDeconvolutionResult;
                    else
                        measurement.BlobDictionary.Add("WibAnalysisResults_Deconvolution", contaminantDeconvolutionResult);
                }

                // Remove "AlertMetaDataList" from blob
                measurement.BlobDictionary.Remove("AlertMetaDataList");
            }

            // Remove "LongestPedestalPathlength" from blob, as it's not used.
            if (measurement.BlobDictionary.ContainsKey("LongestPedestalPathlength"))
                measurement.BlobDictionary.Remove("LongestPedestalPathlength");

            ChangeSampleNameofDataVector(measurement);

            return DataConverter.TableRowFromMeasurement(measurement, experimentAppType);
        }

        /// <summary>
        /// The proteins and labels conversion renames WorkflowArgs keys, dropping the old names,
        /// and removes DynamicColumns. It then converts quant with _proteinsLabelsResultGroupNames
        /// and processes Wib metadata.
        /// </summary>
        public static MeasurementTableRow ProteinsLabelsTableRowFromMeasurement(Measurement measurement, string experimentAppType)
        {
            // Use the new names for three analytical wavelength persistence keys, but keep the old key names to allow loading old files
            if (measurement.BlobDictionary.ContainsKey("WorkflowArgs"))
            {
                var str = measurement.BlobDictionary["WorkflowArgs"] as string;

                if (!string.IsNullOrEmpty(str))
                {
                    var dict = str.DeserializeFromString<Dictionary<string, object>>();

                    // The old key is removed after copying. When both old and new keys exist, the
                    // old value is discarded and the new one kept. Example: {analyticalwavelength:
                    // 320} becomes {backgroundcorrectionwl: 320}.
                    if (dict.TryGetValue("analyticalwavelength", out object aw))
                    {
                        if (!dict.ContainsKey("backgroundcorrectionwl"))
                            dict.Add("backgroundcorrectionwl", aw);

                        dict.Remove("analyticalwavelength");
                    }

                    if (dict.TryGetValue("useanalyticalwavelength", out object uaw))
                    {
                        if (!dict.ContainsKey("usebackgroundcorrection"))
                            dict.Add("usebackgroundcorrection", uaw);

                        dict.Remove("useanalyticalwavelength");
                    }

                    if( dict.ContainsKey("DynamicColumns"))
                        dict.Remove("DynamicColumns");
                       
                    // Save 
                    measurement.BlobDictionary["WorkflowArgs"] = dict.SerializeToString();
                }
            }


            // Same quant conversion as the nucleic acid path: PARAM-format strings are kept, and
            // an empty conversion result keeps the original string.
            if (measurement.BlobDictionary.ContainsKey("quant"))
            {
                var str = measurement.BlobDictionary["quant"] as string;
                string quantBlob = string.Empty;

                // Transfer quant blob into SprectrumResult
                if (str.IndexOf("PARAM") < 0) // Not ParamObject string format
                {
                    var quantPair = str.DeserializeFromString<Dictionary<string, object>>();

                    quantBlob = CreateSprectrumResult(_proteinsLabelsResultGroupNames, quantPair);
                }

                if (!string.IsNullOrEmpty(quantBlob))
                    measurement.BlobDictionary["quant"] = quantBlob;
            }

            if (measurement.BlobDictionary.ContainsKey("AlertMetaDataList"))
            {
                ProcessAlertMetaData(measurement.BlobDictionary);

                // Remove "AlertMetaDataList" from blob
                measurement.BlobDictionary.Remove("AlertMetaDataList");
            }

            // Remove "LongestPedestalPathlength" from blob, as it's not used.
            if (measurement.BlobDictionary.ContainsKey("LongestPedestalPathlength"))
                measurement.BlobDictionary.Remove("LongestPedestalPathlength");

            ChangeSampleNameofDataVector(measurement);

            return DataConverter.TableRowFromMeasurement(measurement, experimentAppType);
        }

        /// <summary>
        /// The camera diagnostics conversion moves heater and stir values from their long
        /// PcModeDiagnosticsImageCheck keys to short keys, and deletes status and count keys. It
        /// then collapses the image capture result into one DiagnosticsImageData blob. No
        /// sample-name sync or quant conversion happens here.
        /// </summary>
        public static MeasurementTableRow DiagnosticsCameraTableRowFromMeasurement(Measurement measurement, string experimentAppType)
        {
            string HeaterTarget = "PcModeDiagnosticsImageCheck.MeasureDiagCamera.PcModeDiagnosticsImageCheck.heatertarget";
            // Each move removes the long key first; when the short key already exists it is kept
            // and the long key's value is dropped. The same pattern repeats for heatertemp,
            // heateron and stirspeed.
            if (measurement.BlobDictionary.TryGetValue(HeaterTarget, out object keyHeaterTargetValue))
            {
                measurement.BlobDictionary.Remove(HeaterTarget);
                if (!measurement.BlobDictionary.ContainsKey("heatertarget"))
                    measurement.BlobDictionary.Add("heatertarget", keyHeaterTargetValue);
            }

            string HeaterTemp = "PcModeDiagnosticsImageCheck.MeasureDiagCamera.PcModeDiagnosticsImageCheck.heatertemp";
            if (measurement.BlobDictionary.TryGetValue(HeaterTemp, out object keyHeaterTempValue))
            {
                measurement.BlobDictionary.Remove(HeaterTemp);
                if (!measurement.BlobDictionary.ContainsKey("heatertemp"))
                    measurement.BlobDictionary.Add("heatertemp", keyHeaterTempValue);
            }

            string HeaterOn = "PcModeDiagnosticsImageCheck.MeasureDiagCamera.PcModeDiagnosticsImageCheck.heateron";
            if (measurement.BlobDictionary.TryGetValue(HeaterOn, out object keyHeaterOnValue))
            {
                measurement.BlobDictionary.Remove(HeaterOn);
                if (!measurement.BlobDictionary.ContainsKey("heateron"))
                    measurement.BlobDictionary.Add("heateron", keyHeaterOnValue);
            }

            string StirSpeed = "PcModeDiagnosticsImageCheck.MeasureDiagCamera.PcModeDiagnosticsImageCheck.stirspeed";
            if (measurement.BlobDictionary.TryGetValue(StirSpeed, out object keyStirSpeedValue))
            {
                measurement.BlobDictionary.Remove(StirSpeed);
                if (!measurement.BlobDictionary.ContainsKey("stirspeed"))
                    measurement.BlobDictionary.Add("stirspeed", keyStirSpeedValue);
            }

            // Remove "start.MeasurementType" from blob, as it's unneeded.
            if (measurement.BlobDictionary.ContainsKey("PcModeDiagnosticsImageCheck.start.MeasurementType"))
                measurement.BlobDictionary.Remove("PcModeDiagnosticsImageCheck.start.MeasurementType");

            // Remove "MeasureDiagCamera.Status" from blob, as it's unneeded.
            if (measurement.BlobDictionary.ContainsKey("PcModeDiagnosticsImageCheck.MeasureDiagCamera.Status"))
                measurement.BlobDictionary.Remove("PcModeDiagnosticsImageCheck.MeasureDiagCamera.Status");

            // Remove "NumberOfImageCaptures" from blob, as it's unneeded.
            if (measurement.BlobDictionary.ContainsKey("PcModeDiagnosticsImageCheck.MeasureDiagCamera.NumberOfImageCaptures"))
                measurement.BlobDictionary.Remove("PcModeDiagnosticsImageCheck.MeasureDiagCamera.NumberOfImageCaptures");

            // Remove "LongestPedestalPathlength" from blob, as it's not used.
            if (measurement.BlobDictionary.ContainsKey("LongestPedestalPathlength"))
                measurement.BlobDictionary.Remove("LongestPedestalPathlength");

            // Moves blob of "ImageCaptureResult" into "DiagnosticsImageData"
            const string keyImageCaptureResult = "PcModeDiagnosticsImageCheck.ImageCapture.ImageCaptureResult";
            // The capture result must be a serialized Dictionary<string, string>.
            if (measurement.BlobDictionary.ContainsKey(keyImageCaptureResult))
            {
                var imageCaptureString = measurement.BlobDictionary[keyImageCaptureResult] as string;
                // Its entries are copied into a new dictionary and stored serialized under
                // DiagnosticsImageData, but only when that key is not already present.
                var imageCaptureResult = imageCaptureString.DeserializeFromString<Dictionary<string, string>>();

                // Adds a single blob of "ImageCaptureResult" to achieve reloading sample images.
                if (!measurement.BlobDictionary.ContainsKey("DiagnosticsImageData"))
                {
                    Dictionary<string, string> dictionary = new Dictionary<string, string>();
                    foreach (string strKey in imageCaptureResult.Keys)
                    {
                        dictionary.Add(strKey, imageCaptureResult[strKey]);
                    }
                    measurement.BlobDictionary.Add("DiagnosticsImageData", dictionary.SerializeToString());
                }

                

                // Each capture entry name is removed from the blob both as a bare key and with the
                // PcModeDiagnosticsImageCheck.ImageCapture. prefix. Example: entry "Image1"
                // removes "Image1" and "PcModeDiagnosticsImageCheck.ImageCapture.Image1", so those
                // values remain only inside DiagnosticsImageData.
                foreach (var KVPair in imageCaptureResult)
                {
                                       
                    // Remove old keys
                    if (measurement.BlobDictionary.ContainsKey(KVPair.Key))
                        measurement.BlobDictionary.Remove(KVPair.Key);

                    // Remove keys with the "PcModeDiagnosticsImageCheck.ImageCapture" prefix
                    if (measurement.BlobDictionary.ContainsKey("PcModeDiagnosticsImageCheck.ImageCapture." + KVPair.Key))
                        measurement.BlobDictionary.Remove("PcModeDiagnosticsImageCheck.ImageCapture." + KVPair.Key);
                }

                // Remove "ImageCaptureResult" from blob
                measurement.BlobDictionary.Remove(keyImageCaptureResult);
            }

            return DataConverter.TableRowFromMeasurement(measurement, experimentAppType);
        }

        /// <summary>
        /// The intensity diagnostics conversion cleans the blob, then returns three rows. The
        /// original measurement, carrying the Bias vector, comes first, followed by two copies
        /// carrying the UV and Vis vectors. Heater, stir, WorkflowArgs and diagnostics status keys
        /// are copied from the cleaned original into both copies.
        /// </summary>
        public static List<MeasurementTableRow> DiagnosticsIntensityTableRowsFromMeasurement(Measurement measurement,
                                                                                              string experimentAppType)
        {
            var measurementTableRows = new List<MeasurementTableRow>();
            var burstMeasurements = new List<Measurement>();

            const string diagnosticsIntensity = "PcMeasureDiagnosticsIntensityCheck.MeasureIntensity.PcMeasureDiagnosticsIntensityCheck.";

            // Null is rejected before the two copies are made with
            // DataConverter.CopyFromMeasurementWithoutBlob. Copy 0 later gets the UV vector and
            // copy 1 the Vis vector.
            if (measurement == null)
                throw new ArgumentNullException(nameof(measurement));

            // Split UV, Vis, Bias into individual measurements
            for (var i = 0; i < 2; i++)
                burstMeasurements.Add(DataConverter.CopyFromMeasurementWithoutBlob(measurement));

            // Remove "start.MeasurementType" from blob, as it's unneeded
            if (measurement.BlobDictionary.ContainsKey("PcMeasureDiagnosticsIntensityCheck.start.MeasurementType"))
                measurement.BlobDictionary.Remove("PcMeasureDiagnosticsIntensityCheck.start.MeasurementType");

            // Remove old old inappropriate keys
            if (measurement.BlobDictionary.ContainsKey("PcMeasureDiagnosticsIntensityCheck.MeasureIntensity.Status"))
                measurement.BlobDictionary.Remove("PcMeasureDiagnosticsIntensityCheck.MeasureIntensity.Status");

            // Remove "NumberOfImageCaptures" from blob, as it's unneeded.
            if (measurement.BlobDictionary.ContainsKey("PcMeasureDiagnosticsIntensityCheck.MeasureIntensity.NumberOfImageCaptures"))
                measurement.BlobDictionary.Remove("PcMeasureDiagnosticsIntensityCheck.MeasureIntensity.NumberOfImageCaptures");

            // Remove "heatertarget" from blob, move it into each measurement's "heatertarget"
            if (measurement.BlobDictionary.TryGetValue(diagnosticsIntensity + "heatertarget", out object keyHeaterTargetValue))
            {
                // As in the camera path, the prefixed key is removed and its value moves to the
                // short key only when the short key is absent. The out values captured here serve
                // as fallbacks in the copy loop below.
                measurement.BlobDictionary.Remove(diagnosticsIntensity + "heatertarget");
                if (!measurement.BlobDictionary.ContainsKey("heatertarget"))
                    measurement.BlobDictionary.Add("heatertarget", keyHeaterTargetValue);
            }

            // Remove "heatertemp" from blob, move it into each measurement's "heatertemp"
            if (measurement.BlobDictionary.TryGetValue(diagnosticsIntensity + "heatertemp", out object keyHeaterTempValue))
            {
                measurement.BlobDictionary.Remove(diagnosticsIntensity + "heatertemp");
                if (!measurement.BlobDictionary.ContainsKey("heatertemp"))
                    measurement.BlobDictionary.Add("heatertemp", keyHeaterTempValue);
            }

            // Remove "heateron" from blob, move it into each measurement's "heateron"
            if (measurement.BlobDictionary.TryGetValue(diagnosticsIntensity + "heateron", out object keyHeaterOnValue))
            {
                measurement.BlobDictionary.Remove(diagnosticsIntensity + "heateron");
                if (!measurement.BlobDictionary.ContainsKey("heateron"))
                    measurement.BlobDictionary.Add("heateron", keyHeaterOnValue);
            }

            // Remove "stirspeed" from blob, move it into each measurement's "stirspeed"
            if (measurement.BlobDictionary.TryGetValue(diagnosticsIntensity + "stirspeed", out object keyStirSpeedValue))
            {
                measurement.BlobDictionary.Remove(diagnosticsIntensity + "stirspeed");
                if (!measurement.BlobDictionary.ContainsKey("stirspeed"))
                    measurement.BlobDictionary.Add("stirspeed", keyStirSpeedValue);
            }

            // Remove "LongestPedestalPathlength" from blob, as it's not used.
            if (measurement.BlobDictionary.ContainsKey("LongestPedestalPathlength"))
                measurement.BlobDictionary.Remove("LongestPedestalPathlength");

            // Remove "AnalysisResult" from blob, as it's not used.
            if (measurement.BlobDictionary.ContainsKey("AnalysisResult"))
                measurement.BlobDictionary.Remove("AnalysisResult");

            // Remove state in PcMeasureDiagnosticsIntensityCheck.AnalyzeIntensity.AnalysisResult
            // Move it into new key "Diagnostics_Intensity"
            // Move UVStatus, BiasStatus and VisStatus into new key "DiagnosticsPassFailStatus"
            Dictionary<string, object> diagnosticsStatus = new Dictionary<string, object>();
            const string keyAnalyzeIntensityResults = "PcMeasureDiagnosticsIntensityCheck.AnalyzeIntensity.AnalysisResult";
            // The full analysis string is kept under Diagnostics_Intensity, and only UVStatus,
            // BiasStatus and VisStatus are pulled into a separate dictionary. Example: {UVStatus:
            // Pass, VisStatus: Fail, Peak: 3} yields {UVStatus: Pass, VisStatus: Fail}.
            if (measurement.BlobDictionary.ContainsKey(keyAnalyzeIntensityResults))
            {
                var analyzeIntensity = measurement.BlobDictionary[keyAnalyzeIntensityResults] as string;
                diagnosticsStatus = analyzeIntensity.DeserializeFromString<Dictionary<string, object>>()
                    .Where(x => x.Key.Equals("UVStatus") || x.Key.Equals("BiasStatus") || x.Key.Equals("VisStatus"))
                    .ToDictionary(x => x.Key, y => y.Value);
                
                if (!measurement.BlobDictionary.ContainsKey("Diagnostics_Intensity"))
                    measurement.BlobDictionary.Add("Diagnostics_Intensity", analyzeIntensity);
                measurement.BlobDictionary.Remove(keyAnalyzeIntensityResults);
            }

            // DiagnosticsPassFailStatus is added only when at least one status key was found and
            // the key is not already there.
            if (diagnosticsStatus != null && diagnosticsStatus.Count > 0 && !measurement.BlobDictionary.ContainsKey("DiagnosticsPassFailStatus"))
                measurement.BlobDictionary.Add("DiagnosticsPassFailStatus", diagnosticsStatus.SerializeToString()); 

            // For each copy, heater and stir values come from the original's short keys. They are
            // read with as string, so a non-string value becomes null, and a null value is stored
            // as an empty string. WorkflowArgs, DiagnosticsPassFailStatus and
            // Diagnostics_Intensity are copied only when the original has them.
            foreach (var burstMeasurement in burstMeasurements)
            {
                // Handle original "heatertemp"
                if (measurement.BlobDictionary.ContainsKey("heatertemp"))
                    keyHeaterTempValue = measurement.BlobDictionary["heatertemp"] as string;
                if (!burstMeasurement.BlobDictionary.ContainsKey("heatertemp"))
                    burstMeasurement.BlobDictionary.Add("heatertemp", keyHeaterTempValue ?? string.Empty);

                // Handle original "heatertarget"
                if (measurement.BlobDictionary.ContainsKey("heatertarget"))
                    keyHeaterTargetValue = measurement.BlobDictionary["heatertarget"] as string;
                if (!burstMeasurement.BlobDictionary.ContainsKey("heatertarget"))
                    burstMeasurement.BlobDictionary.Add("heatertarget", keyHeaterTargetValue ?? string.Empty);

                // Handle original "heateron"
                if (measurement.BlobDictionary.ContainsKey("heateron"))
                    keyHeaterOnValue = measurement.BlobDictionary["heateron"] as string;
                if (!burstMeasurement.BlobDictionary.ContainsKey("heateron"))
                    burstMeasurement.BlobDictionary.Add("heateron", keyHeaterOnValue ?? string.Empty);

                // Handle original "stirspeed"
                if (measurement.BlobDictionary.ContainsKey("stirspeed"))
                    keyStirSpeedValue = measurement.BlobDictionary["stirspeed"] as string;
                if (!burstMeasurement.BlobDictionary.ContainsKey("stirspeed"))
                    burstMeasurement.BlobDictionary.Add("stirspeed", keyStirSpeedValue ?? string.Empty);

                // Handle original "WorkflowArgs"
                var workflowArgs = string.Empty;
                if (measurement.BlobDictionary.ContainsKey("WorkflowArgs"))
                {
                    workflowArgs = measurement.BlobDictionary["WorkflowArgs"] as string;
                    if (!burstMeasurement.BlobDictionary.ContainsKey("WorkflowArgs"))
                        burstMeasurement.BlobDictionary.Add("WorkflowArgs", workflowArgs ?? string.Empty);
                }

                // Handle Diagnostics 
                var passFailStatus = string.Empty;
                if (measurement.BlobDictionary.ContainsKey("DiagnosticsPassFailStatus"))
                {
                    passFailStatus = measurement.BlobDictionary["DiagnosticsPassFailStatus"] as string;
                    if (!burstMeasurement.BlobDictionary.ContainsKey("DiagnosticsPassFailStatus"))
                        burstMeasurement.BlobDictionary.Add("DiagnosticsPassFailStatus", passFailStatus);
                }

                var intensityAnalysisResult = string.Empty;
                if (measurement.BlobDictionary.ContainsKey("Diagnostics_Intensity"))
                {
                    intensityAnalysisResult = measurement.BlobDictionary["Diagnostics_Intensity"] as string;
                    if (!burstMeasurement.BlobDictionary.ContainsKey("Diagnostics_Intensity"))
                        burstMeasurement.BlobDictionary.Add("Diagnostics_Intensity", intensityAnalysisResult);
                }
            }

            // add blob to each measurement
            const string keyUV = "PcMeasureDiagnosticsIntensityCheck.MeasureIntensity.SampleUV";
            const string keyVis = "PcMeasureDiagnosticsIntensityCheck.MeasureIntensity.SampleVis";
            const string keyBias = "PcMeasureDiagnosticsIntensityCheck.MeasureIntensity.SampleBias";
            string propertyValueDictionalry = string.Empty;

            // Convert 'PcMeasureDiagnosticsIntensityCheck.MeasureIntensity.SampleUV' to 'IDataVector' and save it as measurement's blob,
            // and remove that key from the original blob.
            var measurementUV = burstMeasurements[0];
            var measurementVis = burstMeasurements[1];
            // A vector is kept only when its string contains its channel's label under key 5, for
            // example ",5:UV,". The source key is removed from the original whether or not it
            // matched, so a non-matching vector is dropped.
            if (measurement.BlobDictionary.ContainsKey(keyUV))
            {
                propertyValueDictionalry = measurement.BlobDictionary[keyUV] as string;
                if (!measurementUV.BlobDictionary.ContainsKey("IDataVector") &&
                    propertyValueDictionalry.Contains(",5:UV,"))
                {
                    measurementUV.BlobDictionary.Add("IDataVector", propertyValueDictionalry);
                }
                measurement.BlobDictionary.Remove(keyUV);
            }

            if (measurement.BlobDictionary.ContainsKey(keyVis))
            {
                propertyValueDictionalry = measurement.BlobDictionary[keyVis] as string;
                if (!measurementVis.BlobDictionary.ContainsKey("IDataVector") &&
                    propertyValueDictionalry.Contains(",5:Vis,"))
                {
                    measurementVis.BlobDictionary.Add("IDataVector", propertyValueDictionalry);
                }
                measurement.BlobDictionary.Remove(keyVis);
            }

            if (measurement.BlobDictionary.ContainsKey(keyBias))
            {
                propertyValueDictionalry = measurement.BlobDictionary[keyBias] as string;
                // The Bias vector goes onto the original measurement, and only when it has no
                // IDataVector yet.
                if (!measurement.BlobDictionary.ContainsKey("IDataVector") &&
                    propertyValueDictionalry.Contains(",5:Bias,"))
                {
                    measurement.BlobDictionary.Add("IDataVector", propertyValueDictionalry);
                }
                measurement.BlobDictionary.Remove(keyBias);
            }

            // move original Intensity Measurement to first item
            burstMeasurements.Insert(0, measurement);

            // Create measurement table row
            foreach (var m in burstMeasurements)
            {
                // Inserting the original first gives the row order original (Bias), UV, Vis. All
                // rows use the same experimentAppType.
                measurementTableRows.Add(DataConverter.TableRowFromMeasurement(m, experimentAppType));
            }

            return measurementTableRows;
        }

        /// <summary>
        /// The PV diagnostics conversion cleans the blob and then returns one row for a Blank
        /// measurement. Any other type gets five rows: the original carrying the 1000d vector,
        /// followed by four copies carrying the 200d, 100d, 50d and 30d vectors. A null blob
        /// returns null rather than a list.
        /// </summary>
        public static List<MeasurementTableRow> DiagnosticsPvTableRowsFromMeasurement(
            Measurement measurement, string experimentAppType)
        {
            var measurementTableRows = new List<MeasurementTableRow>();

            const string diagnosticsPv = "PcMeasureDiagnosticsPV.MeasurePV.PcMeasureDiagnosticsPV.";
            if (measurement == null)
                throw new ArgumentNullException(nameof(measurement));

            if (measurement.BlobDictionary == null)
                return null;

            // Remove "start.MeasurementType" from blob, as it's unneeded
            if (measurement.BlobDictionary.ContainsKey("PcMeasureDiagnosticsPV.start.MeasurementType"))
                measurement.BlobDictionary.Remove("PcMeasureDiagnosticsPV.start.MeasurementType");

            // Remove old inappropriate keys
            if (measurement.BlobDictionary.ContainsKey("PcMeasureDiagnosticsPV.MeasurePV.Status"))
                measurement.BlobDictionary.Remove("PcMeasureDiagnosticsPV.MeasurePV.Status");

            if (measurement.BlobDictionary.ContainsKey("PcMeasureDiagnosticsPV.MeasurePV.WIBPotentialBadBlank"))
                measurement.BlobDictionary.Remove("PcMeasureDiagnosticsPV.MeasurePV.WIBPotentialBadBlank");

            // Remove "NumberOfImageCaptures" from blob, as it's unneeded.
            if (measurement.BlobDictionary.ContainsKey("PcMeasureDiagnosticsPV.MeasurePV.NumberOfImageCaptures"))
                measurement.BlobDictionary.Remove("PcMeasureDiagnosticsPV.MeasurePV.NumberOfImageCaptures");

            // Remove them, not used.
            const string PhotoPv = "PcMeasureDiagnosticsPV.ImageAnalysis.";
            if (measurement.BlobDictionary.ContainsKey(PhotoPv + "LightScatterFactor"))
                measurement.BlobDictionary.Remove(PhotoPv + "LightScatterFactor");

            if (measurement.BlobDictionary.ContainsKey(PhotoPv + "BubblenessFactor"))
                measurement.BlobDictionary.Remove(PhotoPv + "BubblenessFactor");

            if (measurement.BlobDictionary.ContainsKey(PhotoPv + "Status"))
                measurement.BlobDictionary.Remove(PhotoPv + "Status");

            if (measurement.BlobDictionary.ContainsKey(PhotoPv + "CompletionCode"))
                measurement.BlobDictionary.Remove(PhotoPv + "CompletionCode");

            // Remove "LongestPedestalPathlength" from blob, as it's not used.
            if (measurement.BlobDictionary.ContainsKey("LongestPedestalPathlength"))
                measurement.BlobDictionary.Remove("LongestPedestalPathlength");

            // Remove "AnalysisResult" from blob, as it's not used.
            if (measurement.BlobDictionary.ContainsKey("AnalysisResult"))
                measurement.BlobDictionary.Remove("AnalysisResult");

            // Remove "DIAGNOSTICSPV" from blob, as it's not used.
            if (measurement.BlobDictionary.ContainsKey("DIAGNOSTICSPV"))
                measurement.BlobDictionary.Remove("DIAGNOSTICSPV");

            // Remove "heatertemp" from blob, move it into each measurement's "heatertemp".
            if (measurement.BlobDictionary.TryGetValue(diagnosticsPv + "heatertemp", out object keyHeaterTempValue))
            {
                // Here the short key is set before the prefixed key is removed. The result is the
                // same move as in the intensity path, keeping any existing short value.
                if (!measurement.BlobDictionary.ContainsKey("heatertemp"))
                    measurement.BlobDictionary.Add("heatertemp", keyHeaterTempValue);
                measurement.BlobDictionary.Remove(diagnosticsPv + "heatertemp");
            }

            // Remove "heatertarget" from blob, move it into each measurement's "heatertarget"
            if (measurement.BlobDictionary.TryGetValue(diagnosticsPv + "heatertarget", out object keyHeaterTargetValue))
            {
                if (!measurement.BlobDictionary.ContainsKey("heatertarget"))
                    measurement.BlobDictionary.Add("heatertarget", keyHeaterTargetValue);
                measurement.BlobDictionary.Remove(diagnosticsPv + "heatertarget");
            }

            // Remove "heateron" from blob, move it into each measurement's "heateron"
            if (measurement.BlobDictionary.TryGetValue(diagnosticsPv + "heateron", out object keyHeaterOnValue))
            {
                if (!measurement.BlobDictionary.ContainsKey("heateron"))
                    measurement.BlobDictionary.Add("heateron", keyHeaterOnValue);
                measurement.BlobDictionary.Remove(diagnosticsPv + "heateron");
            }

            // Remove "stirspeed" from blob, move it into each measurement's "stirspeed"
            if (measurement.BlobDictionary.TryGetValue(diagnosticsPv + "stirspeed", out object keyStirSpeedValue))
            {
                if (!measurement.BlobDictionary.ContainsKey("stirspeed"))
                    measurement.BlobDictionary.Add("stirspeed", keyStirSpeedValue);
                measurement.BlobDictionary.Remove(diagnosticsPv + "stirspeed");
            }

            // Remove state in PcMeasureDiagnosticsPV.AnalyzePV.AnalysisResult
            // Move it into "Diagnostics_Pv"
            Dictionary<string, object> diagnosticsStatus = new Dictionary<string, object>();
            const string keyAnalyzePvResults = "PcMeasureDiagnosticsPV.AnalyzePV.AnalysisResult";
            if (measurement.BlobDictionary.ContainsKey(keyAnalyzePvResults))
            {
                var analyzePv = measurement.BlobDictionary[keyAnalyzePvResults] as string;
                // Only PVState is pulled out as pass/fail status; the full analysis string goes to
                // Diagnostics_Pv.
                diagnosticsStatus = analyzePv.DeserializeFromString<Dictionary<string, object>>()
                    .Where(x => x.Key.Equals("PVState"))
                    .ToDictionary(x => x.Key, y => y.Value);

                if (!measurement.BlobDictionary.ContainsKey("Diagnostics_Pv"))
                    measurement.BlobDictionary.Add("Diagnostics_Pv", analyzePv);
                measurement.BlobDictionary.Remove("PcMeasureDiagnosticsPV.AnalyzePV.AnalysisResult");
            }

            if (diagnosticsStatus != null && diagnosticsStatus.Count > 0 && !measurement.BlobDictionary.ContainsKey("DiagnosticsPassFailStatus"))
                measurement.BlobDictionary.Add("DiagnosticsPassFailStatus", diagnosticsStatus.SerializeToString()); 

            // A Blank measurement keeps every vector key not removed above and is returned as a
            // single row without being split.
            if (measurement.MeasurementType == "Blank")
            {
                measurementTableRows.Add(DataConverter.TableRowFromMeasurement(measurement, experimentAppType));
                return measurementTableRows;
            }

            // Split it into 5 measurements with individual DataVector and rename it.
            var burstMeasurements = new List<Measurement>();
            // Four copies plus the original make five rows. Copies 0 to 3 receive the 200d, 100d,
            // 50d and 30d vectors in that order.
            for (var i = 0; i < 4; i++)
                burstMeasurements.Add(DataConverter.CopyFromMeasurementWithoutBlob(measurement));
            
            // Copies receive only heatertemp, heatertarget and DiagnosticsPassFailStatus; heateron
            // and stirspeed stay on the original. heatertemp is added even when no value exists,
            // so a copy can hold a null heatertemp. heatertarget is added only when the original
            // has it.
            foreach (var burstMeasurement in burstMeasurements)
            {
                // Handle blob "heatertemp"
                if (measurement.BlobDictionary.ContainsKey("heatertemp"))
                    keyHeaterTempValue = measurement.BlobDictionary["heatertemp"] as string;
                if (!burstMeasurement.BlobDictionary.ContainsKey("heatertemp"))
                    burstMeasurement.BlobDictionary.Add("heatertemp", keyHeaterTempValue);

                // Handle blob "heatertarget"
                if (measurement.BlobDictionary.ContainsKey("heatertarget"))
                {
                    keyHeaterTargetValue = measurement.BlobDictionary["heatertarget"] as string;
                    if (!burstMeasurement.BlobDictionary.ContainsKey("heatertarget"))
                        burstMeasurement.BlobDictionary.Add("heatertarget", keyHeaterTargetValue);
                }

                // Handle Diagnostics
                if (measurement.BlobDictionary.ContainsKey("DiagnosticsPassFailStatus") &&
                    !burstMeasurement.BlobDictionary.ContainsKey("DiagnosticsPassFailStatus"))
                    burstMeasurement.BlobDictionary.Add("DiagnosticsPassFailStatus",
                        measurement.BlobDictionary["DiagnosticsPassFailStatus"]);
            }

            var measurement200Mm = burstMeasurements[0];
            var measurement100Mm = burstMeasurements[1];
            var measurement50Mm  = burstMeasurements[2];
            var measurement30Mm  = burstMeasurements[3];
            const string key1000Mm = "PcMeasureDiagnosticsPV.MeasurePV.1000d";
            const string key200Mm  = "PcMeasureDiagnosticsPV.MeasurePV.200d";
            const string key100Mm  = "PcMeasureDiagnosticsPV.MeasurePV.100d";
            const string key50Mm   = "PcMeasureDiagnosticsPV.MeasurePV.50d";
            const string key30Mm   = "PcMeasureDiagnosticsPV.MeasurePV.30d";
            string propertyValueDictionalry = string.Empty;
            
            // The 1000d vector becomes the original's IDataVector, replacing any existing one.
            // Each path string is accepted if it carries either its mm label or its d label under
            // key 5, for example ",5:1 mm," or ",5:1000d,6". Every source key is removed whether
            // or not it matched.
            if (measurement.BlobDictionary.ContainsKey(key1000Mm))
            {
                propertyValueDictionalry = measurement.BlobDictionary[key1000Mm] as string;
                if (!string.IsNullOrEmpty(propertyValueDictionalry) &&
                    (propertyValueDictionalry.Contains(",5:1 mm,") || propertyValueDictionalry.Contains(",5:1000d,6")))
                {
                    if (!measurement.BlobDictionary.ContainsKey("IDataVector"))
                        measurement.BlobDictionary.Add("IDataVector", propertyValueDictionalry);
                    else
                        measurement.BlobDictionary["IDataVector"] = propertyValueDictionalry;
                }
                measurement.BlobDictionary.Remove(key1000Mm);
            }

            if (measurement.BlobDictionary.ContainsKey(key200Mm))
            {
                propertyValueDictionalry = measurement.BlobDictionary[key200Mm] as string;
                // For the copies an existing IDataVector is kept. The 50d and 30d checks match
                // ",5:.05 mm" and ",5:.03 mm" without a trailing comma.
                if (!string.IsNullOrEmpty(propertyValueDictionalry) && 
                    (propertyValueDictionalry.Contains(",5:.2 mm,") || propertyValueDictionalry.Contains(",5:200d,6")))
                {
                    if (!measurement200Mm.BlobDictionary.ContainsKey("IDataVector"))
                        measurement200Mm.BlobDictionary.Add("IDataVector", propertyValueDictionalry);
                }
                measurement.BlobDictionary.Remove(key200Mm);
            }

            if (measurement.BlobDictionary.ContainsKey(key100Mm))
            {
                propertyValueDictionalry = measurement.BlobDictionary[key100Mm] as string;
                if (!string.IsNullOrEmpty(propertyValueDictionalry) &&
                    (propertyValueDictionalry.Contains(",5:.1 mm,") || propertyValueDictionalry.Contains(",5:100d,6")))
                {
                    if (!measurement100Mm.BlobDictionary.ContainsKey("IDataVector"))
                        measurement100Mm.BlobDictionary.Add("IDataVector", propertyValueDictionalry);
                }
                measurement.BlobDictionary.Remove(key100Mm);
            }

            if (measurement.BlobDictionary.ContainsKey(key50Mm))
            {
                propertyValueDictionalry = measurement.BlobDictionary[key50Mm] as string;
                if (!string.IsNullOrEmpty(propertyValueDictionalry) &&
                    (propertyValueDictionalry.Contains(",5:.05 mm") || propertyValueDictionalry.Contains(",5:50d,6")))
                {
                    if (!measurement50Mm.BlobDictionary.ContainsKey("IDataVector"))
                        measurement50Mm.BlobDictionary.Add("IDataVector", propertyValueDictionalry);
                }
                measurement.BlobDictionary.Remove(key50Mm);
            }

            if (measurement.BlobDictionary.ContainsKey(key30Mm))
            {
                propertyValueDictionalry = measurement.BlobDictionary[key30Mm] as string;
                if (!string.IsNullOrEmpty(propertyValueDictionalry) &&
                    (propertyValueDictionalry.Contains(",5:.03 mm") || propertyValueDictionalry.Contains(",5:30d,6")))
                {
                    if (!measurement30Mm.BlobDictionary.ContainsKey("IDataVector"))
                        measurement30Mm.BlobDictionary.Add("IDataVector", propertyValueDictionalry);
                }
                measurement.BlobDictionary.Remove(key30Mm);
            }

            // Handle Original WorkFlow
            if (measurement.BlobDictionary.ContainsKey("WorkflowArgs"))
            {
                // WorkflowArgs and Diagnostics_Pv are copied into each copy that lacks them.
                var workflowArgs = measurement.BlobDictionary["WorkflowArgs"] as string;
                foreach (var burstMeasurement in burstMeasurements)
                {
                    if (!burstMeasurement.BlobDictionary.ContainsKey("WorkflowArgs"))
                        burstMeasurement.BlobDictionary.Add("WorkflowArgs", workflowArgs);
                }
            }

            if (measurement.BlobDictionary.ContainsKey("Diagnostics_Pv"))
            {
                var pvAnalysisResult = measurement.BlobDictionary["Diagnostics_Pv"] as string;
                foreach (var burstMeasurement in burstMeasurements)
                {
                    if (!burstMeasurement.BlobDictionary.ContainsKey("Diagnostics_Pv"))
                        burstMeasurement.BlobDictionary.Add("Diagnostics_Pv", pvAnalysisResult);
                }
            }

            // Put the original Blank measurement as 1st IDataVector
            burstMeasurements.Insert(0, measurement);

            // Create measurement table row
            foreach (var m in burstMeasurements)
            {
                // Row order is the original (1000d), then 200d, 100d, 50d and 30d.
                measurementTableRows.Add(DataConverter.TableRowFromMeasurement(m, experimentAppType));
            }

            return measurementTableRows;
        }

        /// <summary>
        /// The custom method conversion rewrites WorkflowArgs from the embedded
        /// CustomMethod_Params: standard flag, curve type, standard concentration and grouping
        /// keys. It reshapes AnalysisResult: Standards get renamed curve keys, and Samples get a
        /// SpectrumResults quant blob. The method's result and equation names are added to the
        /// shared _customMethodResultGroupNames, which later Sample conversions also use.
        /// </summary>
        public static MeasurementTableRow CustomMethodTableRowFromMeasurement(Measurement measurement, string experimentAppType)
        {
            const string AnalyzeStandards_linear = "linear";
            const string AnalyzeStandards_2ndOrderPoly = "2ndorderpolynomial";
            const string AnalyzeStandards_3rdOrderPoly = "3rdorderpolynomial";
            const string AnalyzeStandards_2ndOrderPolyThroughZero = "2ndorderthroughzero";
            const string AnalyzeStandards_LinearThroughZero = "linearthroughzero";
            const string AnalyzeStandards_3rdOrderPolyThroughZero = "3rdorderthroughzero";

            // curveType holds the lowercase token chosen from CurveType and stays empty for names
            // outside the switch. concentration stays 0 and standardId stays -1 unless
            // WorkflowArgs supplies a parsable standardid.
            bool isCurveMethod = false;  // "linear", "2ndorderpolynomial", "3rdorderpolynomial", "2ndorderthroughzero", "linearthroughzero" and "3rdorderthroughzero"
            object curveType = string.Empty;
            float concentration = 0.0f;
            int standardId = -1;
            
            // Parse CustomMethod_Params from WorkflowArgs and put required keys into the original dictionary.
            if (measurement.BlobDictionary.TryGetValue("WorkflowArgs", out object workflowArgs))
            {
                Dictionary<string, object> wfaDictionary = null;
                if (!string.IsNullOrEmpty(workflowArgs.ToString()))
                {
                    // WorkflowArgs is handled only when its string form is non-empty and
                    // deserializes. Otherwise it stays unchanged and none of the standard keys are
                    // added.
                    if ((wfaDictionary = workflowArgs.ToString().DeserializeFromString<Dictionary<string, object>>()) != null)
                    {
                        // Step 1. Remove WorkflowArgs.IsStandardSample, and change MeasurementType to "Standard" when it's true.
                        if (wfaDictionary.TryGetValue("IsStandardSample", out object isStandardSample))
                        {
                            // A parsable true turns the measurement into a Standard, and false or
                            // unparsable text leaves the type alone. IsStandardSample is removed
                            // in both cases.
                            if (bool.TryParse(isStandardSample.ToString(), out bool IsStandard) && IsStandard == true)
                                measurement.MeasurementType = "Standard";
                            
                            wfaDictionary.Remove("IsStandardSample");
                        }

                        // Step 2.1 Assigns standardId
                        if (wfaDictionary.ContainsKey("standardid") && int.TryParse(wfaDictionary["standardid"].ToString(), out int parsedStandardId))
                            standardId = parsedStandardId;

                        // Step 2.2 Parse Concentration and Curve Type
                        if (wfaDictionary.TryGetValue("MethodParams",
                                                      out object methodParams))
                        {
                            // MethodParams is parsed from its string form into a dictionary, and
                            // CustomMethod_Params inside it into CustomMethodParametersInfo.
                            // Afterwards cmpInfo is serialized back into CustomMethod_Params, and
                            // MethodParams is replaced by the dictionary object instead of its
                            // original string.
                            var mpDictionary = methodParams?.ToString().DeserializeFromString<Dictionary<string, object>>();
                            if (mpDictionary != null &&
                                mpDictionary.TryGetValue("CustomMethod_Params",
                                                         out object customMethodParams))
                            {
                                var cmpInfo =
                                    customMethodParams.ToString().DeserializeFromString<CustomMethodParametersInfo>();
                                if (cmpInfo != null)
                                {
                                    // The assignment inside the condition records
                                    // IsStandardCurveMethod for the AnalysisResult step; only
                                    // standard curve methods get a curveType. Example: CurveType
                                    // SecondOrderPoly maps to "2ndorderpolynomial".
                                    if ((isCurveMethod = cmpInfo.IsStandardCurveMethod) == true)
                                    {
                                        switch (cmpInfo.CurveType.ToString())
                                        {
                                            case "Linear":
                                                curveType = AnalyzeStandards_linear;
                                                break;
                                            case "SecondOrderPoly":
                                                curveType = AnalyzeStandards_2ndOrderPoly;
                                                break;
                                            case "ThirdOrderPoly":
                                                curveType = AnalyzeStandards_3rdOrderPoly;
                                                break;
                                            case "SecondOrderPolyThruZero":
                                                curveType = AnalyzeStandards_2ndOrderPolyThroughZero;
                                                break;
                                            case "LinearThruZero":
                                                curveType = AnalyzeStandards_LinearThroughZero;
                                                break;
                                            case "ThirdOrderPolyThruZero":
                                                curveType = AnalyzeStandards_3rdOrderPolyThroughZero;
                                                break;
                                        }
                                    }

                                    // Extract result groups and items.
                                    if (!_customMethodResultGroupNames.Contains(cmpInfo.ResultName))
                                        _customMethodResultGroupNames.Add(cmpInfo.ResultName);

                                    // The result name and each formula equation name are added to
                                    // the static list once. The list is never cleared, so names
                                    // from earlier measurements also group later Sample results.
                                    if (cmpInfo.FormulaList != null && cmpInfo.FormulaList.Count > 0)
                                    {
                                        var formulaList = cmpInfo.FormulaList.Select(x => x.EquationName);
                                        foreach (var equationName in formulaList)
                                        {
                                            if (!_customMethodResultGroupNames.Contains(equationName))
                                                _customMethodResultGroupNames.Add(equationName);
                                        }
                                    }
                                    
                                    // Extract concentration
                                    if (cmpInfo.StandardList != null && cmpInfo.StandardList.Count > 0 && 
                                        standardId > -1 && standardId < cmpInfo.StandardList.Count)
                                    {
                                        // standardId indexes the standard list. Example:
                                        // standardid "1" with three standards takes
                                        // StandardList[1].StandardConcentration, while "3" or a
                                        // missing id leaves concentration at 0.
                                        concentration = cmpInfo.StandardList[standardId].StandardConcentration;
                                    }
                                }

                                // Updates Params in CustomMethod_Params.
                                mpDictionary["CustomMethod_Params"] =
                                    cmpInfo.SerializeToString();
                            }

                            // Updates CustomMethod_Params in WorkflowArgs.
                            wfaDictionary["MethodParams"] = mpDictionary;
                        }

                        // Step 3. Add the standard and grouping keys.
                        if (measurement.MeasurementType != "Blank")
                        {
                            // Blank measurements get none of these keys. isstandard and
                            // isreference both reflect whether the type is Standard, and existing
                            // values are never replaced.
                            if (!wfaDictionary.ContainsKey("isstandard"))
                                wfaDictionary.Add("isstandard",
                                    measurement.MeasurementType == "Standard");
                            
                            if (!wfaDictionary.ContainsKey("isreference"))
                                wfaDictionary.Add("isreference",
                                    measurement.MeasurementType == "Standard");

                            // fittype is added only when a curve token was chosen.
                            if (!wfaDictionary.ContainsKey("fittype") && 
                                    !string.IsNullOrEmpty(curveType?.ToString()))
                                wfaDictionary.Add("fittype", curveType);

                            // standardgroupid is copied from uvvisgroupid when that key exists.
                            if (!wfaDictionary.ContainsKey("standardgroupid") &&
                                wfaDictionary.TryGetValue("uvvisgroupid",
                                    out object uvvisGroupId))
                                wfaDictionary.Add("standardgroupid", uvvisGroupId);

                            // A missing replicategroupid gets a new random Guid, so two
                            // conversions of the same measurement without one produce different
                            // ids.
                            if (!wfaDictionary.ContainsKey("replicategroupid"))
                                wfaDictionary.Add("replicategroupid", Guid.NewGuid());

                            // concentration is added only when positive, so a standard with
                            // concentration 0 or an out-of-range standardid gets none.
                            if (!wfaDictionary.ContainsKey("concentration") &&
                                concentration > 0.0f)
                                wfaDictionary.Add("concentration", concentration);
                        }
                        // Save updated WorkflowArgs to blob
                        measurement.BlobDictionary["WorkflowArgs"] = wfaDictionary.SerializeToString();
                    }
                }
            }


            // AnalysisResult is parsed as a dictionary, and any top-level blob key that shares a
            // name with one of its keys is deleted, whatever the measurement type.
            // StandardsCurveStatus and QuantMethodState are dropped from the parsed copy. That
            // copy reaches the blob only through the Standard save or the Sample conversion, so
            // other types keep their original AnalysisResult string.
            if (measurement.BlobDictionary.ContainsKey("AnalysisResult"))
            {
                Dictionary<string, object> arDictionary = null;
                string strAnalysisResult = measurement.BlobDictionary["AnalysisResult"] as string;

                if (!string.IsNullOrEmpty(strAnalysisResult))
                {
                    if ((arDictionary = strAnalysisResult.DeserializeFromString<Dictionary<string, object>>()) != null)
                    {
                        // Remove keys of the original blob that are also in AnalysisResult
                        foreach (string key in arDictionary.Keys)
                        {
                            if (measurement.BlobDictionary.ContainsKey(key))
                                measurement.BlobDictionary.Remove(key);
                        }

                        // Remove "StandardsCurveStatus" from blob, as it's not used.
                        if (arDictionary.ContainsKey("StandardsCurveStatus"))
                            arDictionary.Remove("StandardsCurveStatus");

                        // Remove "QuantMethodState" from blob, as it's not used.
                        if (arDictionary.ContainsKey("QuantMethodState"))
                            arDictionary.Remove("QuantMethodState");

                        // Covert curve type into string to AnalysisResult
                        if (measurement.MeasurementType == "Standard")
                        {
                            // Add curve info into AnalysisResult
                            if (isCurveMethod && curveType != null)
                                if (!arDictionary.ContainsKey("Curvetype"))
                                    arDictionary.Add("Curvetype", curveType);

                            // Changes key "r2value" to "R2Value"
                            var newKey = "R2Value";
                            // Each lowercase key is renamed to its capitalized form only when the
                            // target key is absent; otherwise the lowercase value is dropped. The
                            // same rule covers standardcurve and absconcpairs, which becomes
                            // ConcentrationXYPairs. Curvetype, added above for curve methods, is
                            // an empty string when the curve name was not mapped.
                            if (arDictionary.TryGetValue("r2value", out object r2Value))
                            {
                                arDictionary.Remove("r2value");
                                if (!arDictionary.ContainsKey(newKey))
                                    arDictionary.Add(newKey, r2Value);
                            }

                            // Changes key "standardcurve" to "StandardCurve"
                            newKey = "StandardCurve";
                            if (arDictionary.TryGetValue("standardcurve",
                                                         out object standardCurve))
                            {
                                arDictionary.Remove("standardcurve");
                                if (!arDictionary.ContainsKey(newKey))
                                    arDictionary.Add(newKey, standardCurve);
                            }

                            // Changes key "absconcpairs" to "ConcentrationXYPairs"
                            newKey = "ConcentrationXYPairs";
                            if (arDictionary.TryGetValue("absconcpairs",
                                                         out object absConcentrationPairs))
                            {
                                arDictionary.Remove("absconcpairs");
                                if (!arDictionary.ContainsKey(newKey))
                                    arDictionary.Add(newKey, absConcentrationPairs);
                            }

                            // Save it
                            measurement.BlobDictionary["AnalysisResult"] = arDictionary.SerializeToString();
                        }

                        // A Sample's existing quant blob is converted unless it is already in
                        // PARAM form. With no quant blob, the parsed AnalysisResult itself is the
                        // source. AnalysisResult is removed either way, and an empty conversion
                        // keeps the existing quant string.
                        if (measurement.MeasurementType == "Sample")
                        {
                            var quantBlob = string.Empty;
                            if (measurement.BlobDictionary.ContainsKey("quant"))
                            {
                                var str = measurement.BlobDictionary["quant"] as string;
                                // Transfer quant blob into SprectrumResult
                                if (str.IndexOf("PARAM") < 0) // Not ParamObject string format
                                {
                                    var quantPair = str.DeserializeFromString<Dictionary<string, object>>();
                                    quantBlob = CreateSprectrumResult(_customMethodResultGroupNames, quantPair);
                                }
                            }
                            else
                            {
                                quantBlob = CreateSprectrumResult(_customMethodResultGroupNames, arDictionary);
                            }

                            if (!string.IsNullOrEmpty(quantBlob))
                                measurement.BlobDictionary["quant"] = quantBlob;

                            // Convert AnalysisResult into entries of custom method and remove AnalysisResult from blob.
                            measurement.BlobDictionary.Remove("AnalysisResult");
                        }
                    }
                }
            }

            ChangeSampleNameofDataVector(measurement);
            
            return DataConverter.TableRowFromMeasurement(measurement, experimentAppType);
        }

        /// <summary>
        /// The colorimetric conversion takes concentration and quant items from the quant blob and
        /// app type, then rewrites WorkflowArgs: standard flag, fit type token, concentration and
        /// proteinwave. For Standards, quant is replaced by an AnalysisResult with renamed curve
        /// keys. For Samples, quant is converted into SpectrumResults XML.
        /// </summary>
        internal static MeasurementTableRow ColorimetricsTableRowFromMeasurement(Measurement measurement, string experimentAppType)
        {
            object curveType = string.Empty;

            // determine quant items and protein wave for colorimetric
            Dictionary<string, object> quantResult = null;
            double dConcentration = 0.0f;
            double proteinwave = GetColorimetricsProteinwave(measurement.AppTypeSearchable);
            List<string> items = GetColorimetricsQuantItems(measurement.AppTypeSearchable);
            // With no quant blob, quantResult stays null and dConcentration stays 0, which skips
            // the whole quant reshaping further down.
            if (measurement.BlobDictionary.ContainsKey("quant"))
            {
                ExtensionMethods.GetQuantResults(measurement, out quantResult);
                dConcentration = ExtensionMethods.GetColorimetricsConcentration(quantResult);
            }

            // Parse WorkflowArgs
            if (measurement.BlobDictionary.TryGetValue("WorkflowArgs", out object workflowArgs))
            {
                Dictionary<string, object> wfaDictionary = null;
                if (!string.IsNullOrEmpty(workflowArgs.ToString()))
                {
                    // As in the custom method path, WorkflowArgs is edited only when it is
                    // non-empty and deserializes.
                    if ((wfaDictionary = workflowArgs.ToString().DeserializeFromString<Dictionary<string, object>>()) != null)
                    {
                        // Remove DynamicColumns and measurementsettings
                        if (wfaDictionary.ContainsKey("DynamicColumns"))
                            wfaDictionary.Remove("DynamicColumns");

                        if (wfaDictionary.ContainsKey("measurementsettings"))
                            wfaDictionary.Remove("measurementsettings");

                        // Remove IsStandardSample, and change MeasurementType to "Standard" when it's true.
                        if (wfaDictionary.TryGetValue("IsStandardSample", out object isStandardSample))
                        {
                            // isstandard gets the parsed flag, which is false when the text is not
                            // a boolean; an existing isstandard is kept. IsStandardSample is then
                            // removed.
                            if (bool.TryParse(isStandardSample.ToString(), out bool IsStandard) &&
                                IsStandard == true)
                                measurement.MeasurementType = "Standard";
                            if(!wfaDictionary.ContainsKey("isstandard"))
                                wfaDictionary.Add("isstandard", IsStandard);
                            wfaDictionary.Remove("IsStandardSample");

                        }

                        if (wfaDictionary.ContainsKey("fittype"))
                        {
                            // Curve names map to lowercase tokens, Interpolation included; any
                            // other name is kept unchanged. fittype is always rewritten with the
                            // result. Example: SecondOrderPolyThruZero becomes
                            // "2ndorderthroughzero".
                            switch (wfaDictionary["fittype"].ToString())
                            {
                                case "Linear":
                                    curveType = "linear";
                                    break;
                                case "SecondOrderPoly":
                                    curveType = "2ndorderpolynomial";
                                    break;
                                case "ThirdOrderPoly":
                                    curveType = "3rdorderpolynomial";
                                    break;
                                case "SecondOrderPolyThruZero":
                                    curveType = "2ndorderthroughzero";
                                    break;
                                case "LinearThruZero":
                                    curveType = "linearthroughzero";
                                    break;
                                case "ThirdOrderPolyThruZero":
                                    curveType = "3rdorderthroughzero";
                                    break;
                                case "Interpolation":
                                    curveType = "interpolation";
                                    break;
                                default:
                                    curveType = wfaDictionary["fittype"].ToString();
                                    break;
                            }

                            wfaDictionary["fittype"] = curveType;
                        }

                        // Standards get the concentration taken from the quant results, which is 0
                        // without a quant blob. proteinwave is added whenever it is missing, using
                        // 562 for unknown app types.
                        if (measurement.MeasurementType == "Standard" && !wfaDictionary.ContainsKey("concentration"))
                            wfaDictionary.Add("concentration", dConcentration);

                        if( !wfaDictionary.ContainsKey("proteinwave"))
                            wfaDictionary.Add("proteinwave", proteinwave);


                        // Save updated WorkflowArgs to blob
                        measurement.BlobDictionary["WorkflowArgs"] = wfaDictionary.SerializeToString();

                    }
                }
            }

            // Same key cleanup as in the custom method path: top-level blob keys that share a name
            // with a quant result are removed before reshaping.
            if (quantResult != null)
            {
                // Remove keys of the original blob that are also in the quant results
                foreach (string key in quantResult.Keys)
                {
                    if (measurement.BlobDictionary.ContainsKey(key))
                        measurement.BlobDictionary.Remove(key);
                }

                // Remove "StandardsCurveStatus" from blob, as it's not used.
                if (quantResult.ContainsKey("StandardsCurveStatus"))
                    quantResult.Remove("StandardsCurveStatus");

                // Remove "QuantMethodState" from blob, as it's not used.
                if (quantResult.ContainsKey("QuantMethodState"))
                    quantResult.Remove("QuantMethodState");

                // Unlike the custom method path, Curvetype overwrites an existing value here. The
                // reshaped results replace quant entirely and are stored as AnalysisResult.
                if (measurement.MeasurementType == "Standard")
                {
                    // Add curve info into AnalysisResult
                    if (!string.IsNullOrEmpty(curveType?.ToString()))
                    {
                        if (!quantResult.ContainsKey("Curvetype"))
                            quantResult.Add("Curvetype", curveType);
                        else
                            quantResult["Curvetype"] = curveType;
                    }

                    // Changes key "r2value" to "R2Value"
                    var newKey = "R2Value";
                    if (quantResult.TryGetValue("r2value", out object r2Value))
                    {
                        quantResult.Remove("r2value");
                        if (!quantResult.ContainsKey(newKey))
                            quantResult.Add(newKey, r2Value);
                    }

                    // Changes key "standardcurve" to "StandardCurve"
                    newKey = "StandardCurve";
                    if (quantResult.TryGetValue("standardcurve",
                                                 out object standardCurve))
                    {
                        quantResult.Remove("standardcurve");
                        if (!quantResult.ContainsKey(newKey))
                            quantResult.Add(newKey, standardCurve);
                    }

                    // Changes key "absconcpairs" to "ConcentrationXYPairs"
                    newKey = "ConcentrationXYPairs";
                    if (quantResult.TryGetValue("absconcpairs",
                                                 out object absConcentrationPairs))
                    {
                        quantResult.Remove("absconcpairs");
                        if (!quantResult.ContainsKey(newKey))
                            quantResult.Add(newKey, absConcentrationPairs);
                    }

                    if (measurement.BlobDictionary.ContainsKey("quant"))
                        measurement.BlobDictionary.Remove("quant");

                    if (measurement.BlobDictionary.ContainsKey("AnalysisResult"))
                        measurement.BlobDictionary["AnalysisResult"] = quantResult.SerializeToString();
                    else
                       measurement.BlobDictionary.Add("AnalysisResult", quantResult.SerializeToString());
                }

                // ProteinBradford, ProteinLowry and ProteinPierce660nm map to empty item lists.
                // For them no group matches, and a non-empty dictionary-format quant becomes a
                // SpectrumResults document with no groups.
                if (measurement.MeasurementType == "Sample")
                {
                    var quantBlob = string.Empty;
                    if (measurement.BlobDictionary.ContainsKey("quant"))
                    {
                        var str = measurement.BlobDictionary["quant"] as string;
                        // Transfer quant blob into SprectrumResult
                        if (str.IndexOf("PARAM") < 0) // Not ParamObject string format
                        {
                            var quantPair = str.DeserializeFromString<Dictionary<string, object>>();
                            quantBlob = CreateSprectrumResult(items, quantPair);
                        }
                    }
                    else
                    {
                        quantBlob = CreateSprectrumResult(items, quantResult);
                    }

                    if (!string.IsNullOrEmpty(quantBlob))
                        measurement.BlobDictionary["quant"] = quantBlob;
                }
            }

            ChangeSampleNameofDataVector(measurement);

            return DataConverter.TableRowFromMeasurement(measurement, experimentAppType);
        }

        /// <summary>
        /// Builds a parallel list of blob-less row copies and moves at most one WIB or diagnostics
        /// key into each copy's blob, removing it from the source row. Keys are checked in the
        /// order AnalysisResult, Diagnostics_Intensity, Diagnostics_Pv, UVVisWavelengths. A row
        /// with none of them hands its whole Blob to the copy. Example: a row with both
        /// AnalysisResult and UVVisWavelengths moves only AnalysisResult. The input rows are
        /// changed.
        /// </summary>
        public static List<MeasurementTableRow> MeasurementTableRowsWithGroupData(
            List<MeasurementTableRow> originalMeasurementTableRows)
        {
            var newMeasurementTableRows = new List<MeasurementTableRow>();
            foreach (var measurementTableRow in originalMeasurementTableRows)
            {
                // The copy starts with its own Blob, which receives only the moved key in the
                // first four branches.
                var newMeasurementTableRow = DataConverter.CopyFromMeasurementTableRowWithoutBlob(measurementTableRow);

                // Move WIB result into MeasurementTableRow.Blob that will be stored in Measurement.Blob
                if (measurementTableRow.Blob.ContainsKey("AnalysisResult"))
                {
                    newMeasurementTableRow.Blob.Add("AnalysisResult",
                                                    measurementTableRow.Blob["AnalysisResult"]);
                    measurementTableRow.Blob.Remove("AnalysisResult");
                }
                else if (measurementTableRow.Blob.ContainsKey("Diagnostics_Intensity"))
                {
                    newMeasurementTableRow.Blob.Add("Diagnostics_Intensity",
                        measurementTableRow.Blob["Diagnostics_Intensity"]);
                    measurementTableRow.Blob.Remove("Diagnostics_Intensity");
                }
                else if (measurementTableRow.Blob.ContainsKey("Diagnostics_Pv"))
                {
                    newMeasurementTableRow.Blob.Add("Diagnostics_Pv",
                        measurementTableRow.Blob["Diagnostics_Pv"]);
                    measurementTableRow.Blob.Remove("Diagnostics_Pv");
                }
                else if (measurementTableRow.Blob.ContainsKey("UVVisWavelengths"))
                {
                    newMeasurementTableRow.Blob.Add("UVVisWavelengths",
                        measurementTableRow.Blob["UVVisWavelengths"]);
                    measurementTableRow.Blob.Remove("UVVisWavelengths");
                }
                else
                {
                    newMeasurementTableRow.Blob = measurementTableRow.Blob;
                }

                newMeasurementTableRows.Add(newMeasurementTableRow);
            }

            return newMeasurementTableRows;
        }

        /// <summary>
        /// Produces one INSERT OR REPLACE statement per row, ordered by DateTime. OrderBy is
        /// stable, so rows with equal times keep their input order.
        /// </summary>
        public static List<string> SaveMeasurementAsSqlScript(List<MeasurementTableRow> measurementTableRows)
        {
            var statements = new List<string>();

            // CustomOrmSerializer produces the text stored in the Blob column. The two names
            // listed here get extra quoting when they appear in that text.
            var serializer = new NDO.DataStorage.CustomOrmSerializer();
            var definitionsProperties = new List<string>
            {
                "CustomMethod_Params",
                "ChemometricMethod_Params"
            };

            foreach (MeasurementTableRow mrow in measurementTableRows.OrderBy(x => x.DateTime))
            {
                
                // A null blob is serialized as an empty dictionary, so every statement has a Blob
                // value.
                var str = serializer.SerializeToString(mrow.Blob != null ? mrow.Blob : new Dictionary<string, object>());
                foreach (var definitionsProperty in definitionsProperties)
                {
                    // Each occurrence of CustomMethod_Params or ChemometricMethod_Params in the
                    // serialized text is wrapped in backslash-escaped double quotes. Example:
                    // CustomMethod_Params becomes \"CustomMethod_Params\".
                    if (str.IndexOf(definitionsProperty) > -1)
                    {
                        _logger.LogDebug("Find _ Characters!!");
                        str = str.Replace(definitionsProperty, "\\\"" + definitionsProperty + "\\\"");

                    }
                }


                // Fourteen values fill the quoted placeholders in column order, formatted through
                // SQLFormatProvider. Null or empty text fields become empty strings, while ids,
                // numbers and the date go to the provider as they are. Each statement ends with a
                // semicolon and a newline.
                statements.Add(string.Format(new NDO.DataStorage_S.SQLFormatProvider(), "INSERT OR REPLACE INTO Measurement (_id, AppType, AppTypeSearchable, BlankId, Blob, Concentration, DateTime, ExperimentId, ExperimentSetupId, MeasurementType, WibStatus, WibTypes,ExperimentName,BenchSerialNumber) VALUES ('{0}','{1}','{2}','{3}','{4}','{5}','{6}','{7}','{8}','{9}','{10}','{11}','{12}','{13}');\n",
                    mrow.Id, !string.IsNullOrEmpty(mrow.AppType) ? mrow.AppType : string.Empty,
                    !string.IsNullOrEmpty(mrow.AppTypeSearchable) ? mrow.AppTypeSearchable : string.Empty,
                    mrow.BlankId, str,
                    mrow.Concentration, mrow.DateTime, mrow.ExperimentId, mrow.ExperimentSetupId,
                    !string.IsNullOrEmpty(mrow.MeasurementType) ? mrow.MeasurementType : string.Empty,
                    !string.IsNullOrEmpty(mrow.WibStatus) ? mrow.WibStatus : string.Empty,
                    mrow.WibTypes,
                    !string.IsNullOrEmpty(mrow.ExperimentName) ? mrow.ExperimentName : string.Empty,
                    !string.IsNullOrEmpty(mrow.BenchSerialNumber) ? mrow.BenchSerialNumber : string.Empty));
            }

            return statements;
        }

        /// <summary>
        /// Same statement pattern for the Tags table, in input order, with null or empty Label and
        /// Tags written as empty strings.
        /// </summary>
        public static List<string> SaveTagsAsSqlScript(List<TagsTableRow> tagsTableRows)
        {
            var statements = new List<string>();
            foreach (TagsTableRow mrow in tagsTableRows)
            {
                statements.Add(string.Format(new NDO.DataStorage_S.SQLFormatProvider(), "INSERT OR REPLACE INTO Tags (_id, Label, MeasurementId, Tags) VALUES ('{0}','{1}','{2}','{3}');\n",
                            mrow.Id, !string.IsNullOrEmpty(mrow.Label) ? mrow.Label : string.Empty, mrow.MeasurementId,
                            !string.IsNullOrEmpty(mrow.Tags) ? mrow.Tags : string.Empty));
            }

            return statements;
        }

        /// <summary>
        /// Same statement pattern for the Groups table, in input order; only GroupKey and
        /// ItemSpecificData get the empty-string substitution.
        /// </summary>
        public static List<string> SaveGroupsAsSqlScript(List<GroupsTableRow> groupsTableRows)
        {
            var statements = new List<string>();
            foreach (GroupsTableRow mrow in groupsTableRows)
            {
                statements.Add(string.Format(new NDO.DataStorage_S.SQLFormatProvider(), "INSERT OR REPLACE INTO Groups (_id, GroupDataId, GroupId, GroupKey, ItemSpecificData, MeasurementId) VALUES ('{0}','{1}','{2}','{3}','{4}','{5}');\n",
                            mrow.Id, mrow.GroupDataId, mrow.GroupId,
                            !string.IsNullOrEmpty(mrow.GroupKey) ? mrow.GroupKey : string.Empty,
                            !string.IsNullOrEmpty(mrow.ItemSpecificData) ? mrow.ItemSpecificData : string.Empty,
                            mrow.MeasurementId));
            }

            return statements;
        }

        /// <summary>
        /// Same statement pattern for GroupData, writing only the id and BlobData, with null
        /// BlobData written as an empty string.
        /// </summary>
        public static List<string> SaveGroupDataAsSqlScript(List<GroupDataTableRow> groupDataTableRows)
        {
            var statements = new List<string>();
            foreach (GroupDataTableRow mrow in groupDataTableRows)
            {
                statements.Add(string.Format(new NDO.DataStorage_S.SQLFormatProvider(), "INSERT OR REPLACE INTO GroupData (_id, BlobData) VALUES ('{0}','{1}');\n",
                            mrow.Id, !string.IsNullOrEmpty(mrow.BlobData) ? mrow.BlobData : string.Empty));
            }

            return statements;
        }

        /// <summary>
        /// Adds every item of one result group to spectrumResults. Values that parse as double are
        /// stored as numbers, other non-empty values as their text, and null or empty values as an
        /// empty string. Example: "1.85" becomes 1.85 and "N/A" stays "N/A". The key is passed for
        /// all three name arguments, and _itemNum supplies the next process-wide index.
        /// </summary>
        private static void CreateSpectrumResultGroup(ParamProperties.SpectrumResults spectrumResults, string groupName,
                                          IEnumerable<KeyValuePair<string, object>> result)
        {
            foreach (KeyValuePair<string, object> item in result)
            {
                object formatedData = string.Empty;
                if (!string.IsNullOrEmpty(item.Value?.ToString()))
                {
                    double number;
                    if (double.TryParse(item.Value.ToString(), out number))
                    {
                        formatedData = number;
                    }
                    else
                    {
                        formatedData = item.Value.ToString();
                    }
                }

                // The group is looked up for each item, so it is created on the first item only;
                // an empty item sequence adds no group at all.
                RobsonDefines.IReportable group = spectrumResults.GetResultGroup(groupName);
                if (group == null)
                    group = spectrumResults.AddNewGroup(groupName, groupName);

                spectrumResults.AddItemToGroup(group, item.Key, item.Key, item.Key, formatedData, _itemNum++);
            }
        }

        /// <summary>
        /// Group names for nucleic acid quant results. CreateSprectrumResult puts a quant key into
        /// every group whose name it contains, so "A260" collects keys such as "A260" and "A260
        /// Corrected".
        /// </summary>
        private static List<string> _nucleicAcidResultGroupNames
            = new List<string> { "Nucleic Acid", "A230", "A260", "A280", "260/230", "260/280" };

        /// <summary>
        /// MicroArray group names. Because matching is by substring, a key such as "Dye 1 Abs"
        /// lands in both the "Dye 1 Abs" group and the "Dye 1" group.
        /// </summary>
        private static List<string> _microArrayResultGroupNames
            = new List<string> { "Nucleic Acid", "A260", "A280", "260/280", "Dye 1 Abs", "Dye 2 Abs", "Dye 1", "Dye 2" };

        /// <summary>
        /// Protein group names. A key such as "Protein A280 Conc" contains both "Protein A280" and
        /// "A280", so it appears in two groups.
        /// </summary>
        private static List<string> _proteinResultGroupNames
            = new List<string> { "Protein A280", "Protein A205", "A205", "A260", "A280", "260/280" };

        /// <summary>
        /// Group names for proteins and labels quant results, matched by substring in the order
        /// listed.
        /// </summary>
        private static List<string> _proteinsLabelsResultGroupNames
            = new List<string> { "Proteins and Labels", "A280", "260/280", "Dye 1 Abs", "Dye 2 Abs", "Dye 1", "Dye 2", "Dye1/280", "Dye2/280" };

        /// <summary>
        /// Starts with AnalysisWL and gains a name for each new result or equation name that
        /// CustomMethodTableRowFromMeasurement meets. It is static and never cleared, so it lasts
        /// across measurements and exports.
        /// </summary>
        private static List<string> _customMethodResultGroupNames = new List<string> { "AnalysisWL" };

        /// <summary>
        /// Quant group names per colorimetric app type. Only ProteinBCA has entries; the other
        /// three map to empty lists.
        /// </summary>
        private static Dictionary<string, List<string>> _colorimetricsResultGroupNames = new Dictionary<string, List<string>>()
        {
            { "ProteinBCA", new List<string>() { "ProteinBCA", "A562" } },
            { "ProteinBradford", new List<string>() },
            { "ProteinLowry", new List<string>() },
            { "ProteinPierce660nm", new List<string>() }
        };

        /// <summary>
        /// Converts a flat quant dictionary into a SpectrumResults ParamObject and returns its XML
        /// text. Each group name, in list order, collects every entry whose key contains it
        /// (case-sensitive substring). Null or empty inputs return an empty string, but a non-empty
        /// dictionary with no matching keys still returns a document with no groups. Example:
        /// groups [A260, A280] with keys {A260, A280, 260/280} give two groups of one item each.
        /// </summary>
        public static string CreateSprectrumResult(List<string> spectrumResultGroupNames, Dictionary<string, object> quantResults)
        {
            // The results object is built with an empty first argument and the fixed texts "Basic
            // CLS method" and "General method" before the inputs are checked.
            ParamProperties.SpectrumResults spectrumResults
                = new ParamProperties.SpectrumResults(String.Empty, "Basic CLS method", "General method");

            if (spectrumResultGroupNames == null || quantResults == null || quantResults.Count == 0)
                return string.Empty;

            foreach (var groupName in spectrumResultGroupNames)
            {
                // The Where query is evaluated twice, once by Count and once by the group builder,
                // so the matches are recomputed in between.
                IEnumerable<KeyValuePair<string, object>> items = quantResults.Where(x => x.Key.Contains(groupName));
                if (items.Count() > 0)
                {
                    CreateSpectrumResultGroup(spectrumResults, groupName, items);
                }
            }

            // SerializeToString
            return (SerializeToString(spectrumResults));
        }

        /// <summary>
        /// Wraps the element returned by the object's SaveObject in DOCUMENT and OBJECTS elements
        /// and returns the XML text. A null object gives an empty string. Shape:
        /// &lt;DOCUMENT&gt;&lt;OBJECTS&gt;saved element&lt;/OBJECTS&gt;&lt;/DOCUMENT&gt;.
        /// </summary>
        public static string SerializeToString(ParamObj.ParamObject result)
        {
            if (result == null)
                return (string.Empty);

            XmlDocument xmlDocument = new XmlDocument();
            XmlElement rootElement = xmlDocument.CreateElement("DOCUMENT");
            xmlDocument.AppendChild(rootElement);
            XmlElement objectsElement = xmlDocument.CreateElement("OBJECTS");
            rootElement.AppendChild(objectsElement);
            XmlElement resultElement = result.SaveObject(xmlDocument);
            objectsElement.AppendChild(resultElement);
            return xmlDocument.OuterXml;
        }

        /// <summary>
        /// Turns the WibMetaData entries of AlertMetaDataList into typed result objects stored
        /// directly in the blob dictionary: bad blank, bubbles and the two purity ratios. It does
        /// not remove the list; the converters above do that afterwards. Returns at once when the
        /// list key is absent.
        /// </summary>
        private static void ProcessAlertMetaData(Dictionary<string, object> blobDictionary)
        {
            if (!blobDictionary.ContainsKey("AlertMetaDataList"))
                return;

            // FindAll keeps only WibMetaData entries, and the result is then searched by
            // AnalysisType.
            var mataDataList = (blobDictionary["AlertMetaDataList"].ToString()).DeserializeFromString<List<AnalysisAlertMetaData>>()
                                                                                                       .FindAll(r => r.MetaDataType == AnalysisMetaDataType.WibMetaData);

            if (mataDataList != null && mataDataList.Count > 0)
            {
                // Create WibBlankResult from WibMetaData.
                AnalysisAlertMetaData badBlankMetaData = mataDataList.Find(r => r.WibMetaData?.AnalysisType == "WIBBlank");
                // The first WIBBlank entry wins. It replaces any existing bad blank value with a
                // result carrying only id, component name and help status.
                if (badBlankMetaData != null)
                {
                    WibBlankResult wibBlankResult = new WibBlankResult
                    {
                        MeasurementId = badBlankMetaData.WibMetaData.MeasurementId,
                        ComponentName = badBlankMetaData.WibMetaData.ComponentName,
                        HelpStatus = badBlankMetaData.WibMetaData.HelpStatus,
                    };
                    if (blobDictionary.ContainsKey("WibAnalysisResults_BadBlank"))
                        blobDictionary["WibAnalysisResults_BadBlank"] =
                           wibBlankResult;
                    else
                        blobDictionary.Add("WibAnalysisResults_BadBlank", wibBlankResult);
                }
                else if (blobDictionary.ContainsKey("WibAnalysisResults_BadBlank"))
                {
                    // Otherwise convert an existing DeconvolutionResult into a WibBlankResult
                    DeconvolutionResult deconvolutionResult;
                    // Without a WIBBlank entry, an existing bad blank value is converted only when
                    // it is a DeconvolutionResult object, and its help levels, spectra and results
                    // are copied too. Any other value, such as a string, is left as it is.
                    if ((deconvolutionResult = blobDictionary["WibAnalysisResults_BadBlank"] as DeconvolutionResult) != null)
                    {
                        WibBlankResult wibBlankResult = new WibBlankResult
                        {
                            MeasurementId = deconvolutionResult.MeasurementId,
                            ComponentName = deconvolutionResult.ComponentName,
                            HelpStatus = deconvolutionResult.HelpStatus,
                            HelpLevels = deconvolutionResult.HelpLevels,
                            WibSpectra = deconvolutionResult.Spectra,
                            WibResults = deconvolutionResult.Results
                        };

                        blobDictionary["WibAnalysisResults_BadBlank"] = wibBlankResult;
                    }
                }


                // Create WibBubblesResult with the bubbles data and add it as a blob key
                AnalysisAlertMetaData bubblesMetaData = mataDataList.Find(r => r.WibMetaData?.AnalysisType == "Bubbles");
                // The first Bubbles entry becomes WibAnalysisResults_Bubbles, replacing any
                // earlier value; without one the key is left untouched.
                if (bubblesMetaData != null)
                {
                    WibBubblesResult wibBubblesResult = new WibBubblesResult
                    {
                        MeasurementId = bubblesMetaData.WibMetaData.MeasurementId,
                        ComponentName = bubblesMetaData.WibMetaData.ComponentName,
                        HelpStatus = bubblesMetaData.WibMetaData.HelpStatus,
                    };
                    if (blobDictionary.ContainsKey("WibAnalysisResults_Bubbles"))
                        blobDictionary["WibAnalysisResults_Bubbles"] = wibBubblesResult;
                    else
                        blobDictionary.Add("WibAnalysisResults_Bubbles", wibBubblesResult);
                }
                

                // Create WibPurityRatioResult with PurityRatio data and add them as blob keys
                List<AnalysisAlertMetaData> purityRatioMetaData = mataDataList.FindAll(r => r.WibMetaData?.AnalysisType == "PurityRatio");
                if (purityRatioMetaData != null)
                {
                    // Checks 260/230 results
                    AnalysisAlertMetaData _260_230MetaData = purityRatioMetaData.FirstOrDefault(r => r.WibMetaData.ComponentName == "A260A230");
                    // Among PurityRatio entries, the first whose component is A260A230 becomes
                    // WibAnalysisResults_Purity_260_230, with only id, component name and help
                    // status. Other component names are ignored, and a missing one leaves its key
                    // untouched.
                    if (_260_230MetaData != null)
                    {
                        WibPurityRatioResult wibPurityRatioResult = new WibPurityRatioResult
                        {
                            MeasurementId = _260_230MetaData.WibMetaData.MeasurementId,
                            ComponentName = _260_230MetaData.WibMetaData.ComponentName,
                            HelpStatus = _260_230MetaData.WibMetaData.HelpStatus,
                        };
                        if (blobDictionary.ContainsKey("WibAnalysisResults_Purity_260_230"))
                            blobDictionary["WibAnalysisResults_Purity_260_230"] =
                                wibPurityRatioResult;
                        else
                            blobDictionary.Add("WibAnalysisResults_Purity_260_230",
                                               wibPurityRatioResult);
                    }

                    // Checks 260/280 results
                    AnalysisAlertMetaData _260_280MetaData = purityRatioMetaData.FirstOrDefault(r => r.WibMetaData.ComponentName == "A260A280");
                    // The first A260A280 entry is stored the same way under
                    // WibAnalysisResults_Purity_260_280, replacing any earlier value.
                    if (_260_280MetaData != null)
                    {
                        WibPurityRatioResult wibPurityRatioResult = new WibPurityRatioResult
                        {
                            MeasurementId = _260_280MetaData.WibMetaData.MeasurementId,
                            ComponentName = _260_280MetaData.WibMetaData.ComponentName,
                            HelpStatus = _260_280MetaData.WibMetaData.HelpStatus,
                        };

                        if (blobDictionary.ContainsKey("WibAnalysisResults_Purity_260_280"))
                            blobDictionary["WibAnalysisResults_Purity_260_280"] =
                                wibPurityRatioResult;
                        else
                            blobDictionary.Add("WibAnalysisResults_Purity_260_280",
                                               wibPurityRatioResult);
                    }
                }                
            }
        }

    }
}
