/*
 * Turns an experiment's measurements into a list of SQL script lines. The list starts with a
 * version header, followed by sections for measurements, tags, groups and group data, chosen by
 * the application. ProcessExport picks the sections from ApplicationMajorType and ApplicationType,
 * and their order matters. Each measurement step stores its enriched rows in
 * _measurementTableRows, which the tag and group steps read. Each group step stores
 * _groupTableRows, which the group-data steps read. Row building and SQL text come from
 * ExportAsSqlScriptHelper and DataConverter; this class gathers rows, assigns group and group-data
 * ids, and packs blob data, and UV-Vis exports first rewrite measurement blobs and blank links in
 * place.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using DataStorage.Schema;
using NDO.DataStorage;
using NHibernate;
using Pegasus.Backend.Core.DataObjects;
using Pegasus.Backend.Core.Repositories;
using Pegasus.Common.Contracts.DataEngine;
using ParamObject;
using ParamProperties;
using Pegasus.Common.Utilities;
using NServiceKit.Text;
using IRSpectra;
using NDO.Resources;
using Pegasus.Client.Core.Resources.Localization;



namespace Pegasus.Backend.Engines.DataEngine.Exporter
{
    public class ExportAsSqlScript : ExporterBase
    {
        /// <summary>
        /// Written into the first script line, giving "#Version:1" followed by CRLF.
        /// </summary>
        private readonly String _sqlVersion = "1";
        /// <summary>
        /// Used only by SaveTagsAsSqlScript to load the experiment and its tags.
        /// </summary>
        private readonly IRepository<Experiment> _experimentRepository;
        /// <summary>
        /// Rows of the latest measurement step after group data was merged in; tags and groups are
        /// built from these, so a measurement step must run before them in every export.
        /// </summary>
        private List<MeasurementTableRow> _measurementTableRows;
        /// <summary>
        /// Group rows of the latest group step, read by the group-data steps to learn which
        /// group-data id each measurement row belongs to.
        /// </summary>
        private List<GroupsTableRow> _groupTableRows;

        public ExportAsSqlScript(IRepository<Measurement> measurementRepository, IRepository<Experiment> experimentRepository)
            : base(measurementRepository, null)
        {
            _experimentRepository = experimentRepository;
        }

        /// <summary>
        /// Every branch emits measurements first so the shared row fields are set before the tag
        /// and group steps read them. A Diagnostics export whose ApplicationType matches none of
        /// the three checks yields only the header line. Exceptions reach the caller.
        /// </summary>
        protected override List<string> ProcessExport(ExportDataParameter exportDataParameter)
        {
            var sqlScriptLines = new List<string>();

            try
            {
                sqlScriptLines.Add(String.Format("#Version:{0}{1}", _sqlVersion, "\r\n"));

                // Matching is exact and case-sensitive; any major type not listed takes the
                // default branch, which emits measurements and tags only.
                switch (ApplicationMajorType)
                {
                    case "NucleicAcid":
                        sqlScriptLines.AddRange(SaveNucleicAcidMeasurementsAsSqlScript());
                        sqlScriptLines.AddRange(SaveTagsAsSqlScript(exportDataParameter.ExperimentId));
                        break;
                    case "MicroArray":
                        sqlScriptLines.AddRange(SaveMicroArrayMeasurementsAsSqlScript());
                        sqlScriptLines.AddRange(SaveTagsAsSqlScript(exportDataParameter.ExperimentId));
                        break;
                    case "ProteinA205":
                    case "ProteinA280":
                        sqlScriptLines.AddRange(SaveProteinMeasurementsAsSqlScript());
                        sqlScriptLines.AddRange(SaveTagsAsSqlScript(exportDataParameter.ExperimentId));
                        break;
                    case "ProteinsAndLabels":
                        sqlScriptLines.AddRange(SaveProteinsLabelsMeasurementsAsSqlScript());
                        sqlScriptLines.AddRange(SaveTagsAsSqlScript(exportDataParameter.ExperimentId));
                        break;
                    case "Diagnostics":
                        if (ApplicationType == "DiagnosticsCamera")
                        {
                            sqlScriptLines.AddRange(SaveDiagnosticsCameraMeasurementsAsSqlScript());
                            sqlScriptLines.AddRange(SaveTagsAsSqlScript(exportDataParameter.ExperimentId));
                        }
                        else if (ApplicationType == "DiagnosticsIntensityCheck")
                        {
                            sqlScriptLines.AddRange(SaveDiagnosticsIntensityMeasurementAsSqlScript());
                            sqlScriptLines.AddRange(SaveTagsAsSqlScript(exportDataParameter.ExperimentId));
                            // Groups must come before group data, because SaveGroupDataAsSqlScript
                            // walks the _groupTableRows this call stores.
                            sqlScriptLines.AddRange(SaveGroupsAsSqlScript("DIAGNOSTICSINTENSITY"));
                            sqlScriptLines.AddRange(SaveGroupDataAsSqlScript());
                        }
                        else if (ApplicationType == "DiagnosticsPV")
                        {
                            sqlScriptLines.AddRange(SaveDiagnosticsPvMeasurementAsSqlScript());
                            sqlScriptLines.AddRange(SaveTagsAsSqlScript(exportDataParameter.ExperimentId));
                            sqlScriptLines.AddRange(SaveGroupsAsSqlScript("DIAGNOSTICSPV"));
                            sqlScriptLines.AddRange(SaveGroupDataAsSqlScript());
                        }
                        break;
                    case "UVVis":
                        sqlScriptLines.AddRange(SaveUVvisMeasurementsAsSqlScript());
                        sqlScriptLines.AddRange(SaveTagsAsSqlScript(exportDataParameter.ExperimentId));
                        sqlScriptLines.AddRange(SaveGroupsAsSqlScript("UVVIS"));
                        sqlScriptLines.AddRange(SaveGroupDataAsSqlScript());
                        break;
                    case "Customs":
                        //Ignore the app specific quant 
                        if (ApplicationType == "CustomMethodWithFormula") ApplicationType = "Customs";
                        // When ApplicationType was just renamed, the app string built inside
                        // becomes "Customs^Customs", and any later read of ApplicationType also
                        // sees "Customs".
                        sqlScriptLines.AddRange(SaveCustomMethodMeasurementAsSqlScript());
                        sqlScriptLines.AddRange(SaveTagsAsSqlScript(exportDataParameter.ExperimentId));
                        // Custom and colorimetric exports take standard and replicate groups from
                        // workflow args, and their group data comes from each standard's
                        // AnalysisResult rather than a fixed blob key.
                        sqlScriptLines.AddRange(SaveCustomGroupsAsSqlScript());
                        sqlScriptLines.AddRange(SaveCustomMethodGroupDataAsSqlScript());
                        break;
                    case "Colorimetrics":
                        sqlScriptLines.AddRange(SaveColorimetricsMeasurementAsSqlScript());
                        sqlScriptLines.AddRange(SaveTagsAsSqlScript(exportDataParameter.ExperimentId));
                        sqlScriptLines.AddRange(SaveCustomGroupsAsSqlScript());
                        sqlScriptLines.AddRange(SaveCustomMethodGroupDataAsSqlScript());
                        break;
                    default:
                        sqlScriptLines.AddRange(SaveMeasurementsAsSqlScript());
                        sqlScriptLines.AddRange(SaveTagsAsSqlScript(exportDataParameter.ExperimentId));
                        break;
                }
            }
            catch (Exception ex)
            {
                throw;
            }

            return sqlScriptLines;
        }

        /// <summary>
        /// Converts each measurement with the colorimetric row builder, skipping those for which it
        /// returns null, and passes the "Major^Type" app string. The enriched rows go to
        /// _measurementTableRows for later steps, while the script lines are generated from the
        /// rows collected here.
        /// </summary>
        private IEnumerable<string> SaveColorimetricsMeasurementAsSqlScript()
        {
            var measurementTableRows = new List<MeasurementTableRow>();

            var appString = ApplicationMajorType + "^" + ApplicationType;

            foreach (var measurement in FullMeasurements)
            {
                var measurementTableRow = ExportAsSqlScriptHelper.ColorimetricsTableRowFromMeasurement(measurement, appString);
                
                if (measurementTableRow == null) continue;

                measurementTableRows.Add(measurementTableRow);
            }

            _measurementTableRows = ExportAsSqlScriptHelper.MeasurementTableRowsWithGroupData(measurementTableRows);

            return ExportAsSqlScriptHelper.SaveMeasurementAsSqlScript(measurementTableRows);
        }

        /// <summary>
        /// Path for major types not listed in ProcessExport; unlike the other builders,
        /// DataConverter's rows are added without a null check.
        /// </summary>
        private List<string> SaveMeasurementsAsSqlScript()
        {
            var measurementTableRows = new List<MeasurementTableRow>();

            var appString = ApplicationMajorType + "^" + ApplicationType;

            foreach (var measurement in FullMeasurements)
            {
                var measurementTableRow = DataConverter.TableRowFromMeasurement(measurement, appString);
                measurementTableRows.Add(measurementTableRow);
            }

            _measurementTableRows = ExportAsSqlScriptHelper.MeasurementTableRowsWithGroupData(measurementTableRows);

            return ExportAsSqlScriptHelper.SaveMeasurementAsSqlScript(measurementTableRows);
        }

        /// <summary>
        /// Normalises the UV-Vis measurement blobs first, then converts only the measurements the
        /// UV-Vis row builder accepts.
        /// </summary>
        private List<string> SaveUVvisMeasurementsAsSqlScript()
        {
            var measurementTableRows = new List<MeasurementTableRow>();

            var appString = ApplicationMajorType + "^" + ApplicationType;

            // Runs before conversion so the rewritten WorkflowArgs, pathlengths and BlankIds are
            // already in place when rows are built.
            PreProcessUVvisMeasurement();

            foreach (var measurement in FullMeasurements)
            {
                var uvvisMeasurementRow = ExportAsSqlScriptHelper.UVvisTableRowFromMeasurement(measurement, appString);
                
                if (uvvisMeasurementRow == null) continue;

                measurementTableRows.Add(uvvisMeasurementRow);
            }

            _measurementTableRows = ExportAsSqlScriptHelper.MeasurementTableRowsWithGroupData(measurementTableRows);

            return ExportAsSqlScriptHelper.SaveMeasurementAsSqlScript(measurementTableRows);
        }

        /// <summary>
        /// Makes the measurements agree with the last Sample: its "uvvislist" array is copied into
        /// each measurement's WorkflowArgs, a pedestal pathlength is taken from each data vector,
        /// and each measurement is linked to the first Blank. Last throws if there is no Sample,
        /// and the sample's args must contain "uvvislist" or the indexer throws. If the sample has
        /// no WorkflowArgs or they deserialize to null, nothing is changed, pathlengths and blank
        /// links included.
        /// </summary>
        private void PreProcessUVvisMeasurement()
        {
            Measurement sample = FullMeasurements.Last(m => m.MeasurementType == "Sample");

            if (!sample.BlobDictionary.ContainsKey("WorkflowArgs")) return;

            var args = TypeSerializer.DeserializeFromString<Dictionary<string, string>>(sample.BlobDictionary["WorkflowArgs"] as String);

            if (args == null) return;

            var uvvisList = TypeSerializer.DeserializeFromString<int[]>(args["uvvislist"]);

            // Iterates Measurements, not FullMeasurements; only these items get their args,
            // pathlength and BlankId rewritten.
            foreach (var measurement in Measurements)
            {
                if (measurement.BlobDictionary.ContainsKey("WorkflowArgs"))
                {
                    args = TypeSerializer.DeserializeFromString<Dictionary<string, string>>(measurement.BlobDictionary["WorkflowArgs"] as String);

                    if (args != null)
                    {
                        if (args.ContainsKey("uvvislist"))
                        {
                            var standardUvvisList = TypeSerializer.DeserializeFromString<int[]>(args["uvvislist"]);

                            // Replaced only when the arrays differ element by element, e.g. [1,2]
                            // under a sample holding [1,2,3] becomes [1,2,3].
                            if (!standardUvvisList.SequenceEqual(uvvisList))
                            {
                                args["uvvislist"] = TypeSerializer.SerializeToString<int[]>(uvvisList);
                            }
                        }
                        else
                        {
                            args.Add("uvvislist", TypeSerializer.SerializeToString<int[]>(uvvisList));
                        }
                    }

                    // Re-serialized into the blob whenever WorkflowArgs existed, even if nothing
                    // in the args changed.
                    measurement.BlobDictionary["WorkflowArgs"] = TypeSerializer.SerializeToString<Dictionary<string, string>>(args);
                }

                // Stays 0 when there is no data vector or it can't be deserialized, and then the
                // stored pathlength is left untouched.
                var pathlength = 0.0;

                if (measurement.BlobDictionary.ContainsKey("IDataVector"))
                {
                    var datavector = measurement.BlobDictionary["IDataVector"].ToString()?.DeserializeDVFromString();

                    if (datavector != null)
                    {
                        pathlength = datavector.GetPedestalPathlength();
                    }
                }

                // Only a positive pathlength is stored, after multiplying by 1000 (0.001 becomes
                // 1.0); the key is overwritten if present and added otherwise.
                if (pathlength > 0)
                {
                    //Convert to mm to old value
                    pathlength *= 1000;
                    if (measurement.BlobDictionary.ContainsKey("LongestPedestalPathlength"))
                    {
                        measurement.BlobDictionary["LongestPedestalPathlength"] = pathlength;
                    }
                    else
                    {
                        measurement.BlobDictionary.Add("LongestPedestalPathlength", pathlength);
                    }
                }
            }

            // Only the first Blank counts: its own BlankId is cleared, then every item in
            // Measurements is pointed at it. With no Blank, existing BlankIds are kept.
            var blankMeasurment = FullMeasurements.FirstOrDefault(x => x.MeasurementType == "Blank");

            if (blankMeasurment != null && blankMeasurment.BlankId != Guid.Empty)
            {
                blankMeasurment.BlankId = Guid.Empty;
            }

            if (blankMeasurment != null)
            {
                Measurements.ForEach(m => m.BlankId = blankMeasurment.Id);
            }
        }

        /// <summary>
        /// Measurements the nucleic-acid builder returns null for are left out of both the script
        /// and the rows the tag and group steps use.
        /// </summary>
        private List<string> SaveNucleicAcidMeasurementsAsSqlScript()
        {
            var measurementTableRows = new List<MeasurementTableRow>();

            var appString = ApplicationMajorType + "^" + ApplicationType;

            foreach (var measurement in FullMeasurements)
            {
                var nucleicAcidMeasurementRow = ExportAsSqlScriptHelper.NucleicAcidTableRowFromMeasurement(measurement, appString);
                
                if (nucleicAcidMeasurementRow == null) continue;

                measurementTableRows.Add(nucleicAcidMeasurementRow);
            }

            _measurementTableRows = ExportAsSqlScriptHelper.MeasurementTableRowsWithGroupData(measurementTableRows);

            return ExportAsSqlScriptHelper.SaveMeasurementAsSqlScript(measurementTableRows);
        }

        /// <summary>
        /// Microarray rows are built without the "Major^Type" app string that the other measurement
        /// builders pass.
        /// </summary>
        private List<string> SaveMicroArrayMeasurementsAsSqlScript()
        {
            var measurementTableRows = new List<MeasurementTableRow>();

            foreach (var measurement in FullMeasurements)
            {
                var mircoArrayTableRow = ExportAsSqlScriptHelper.MicroArrayTableRowFromMeasurement(measurement, "");
                if (mircoArrayTableRow == null) continue;

                measurementTableRows.Add(mircoArrayTableRow);
            }

            _measurementTableRows = ExportAsSqlScriptHelper.MeasurementTableRowsWithGroupData(measurementTableRows);

            return ExportAsSqlScriptHelper.SaveMeasurementAsSqlScript(measurementTableRows);
        }

        /// <summary>
        /// Shared by the A205 and A280 protein exports; the protein row builder decides per
        /// measurement, returning null to skip it.
        /// </summary>
        private List<string> SaveProteinMeasurementsAsSqlScript()
        {
            var measurementTableRows = new List<MeasurementTableRow>();

            var appString = ApplicationMajorType + "^" + ApplicationType;

            foreach (var measurement in FullMeasurements)
            {
                var proteinMeasurementRow = ExportAsSqlScriptHelper.ProteinTableRowFromMeasurement(measurement, appString);
                if (proteinMeasurementRow == null) continue;

                measurementTableRows.Add(proteinMeasurementRow);
            }

            _measurementTableRows = ExportAsSqlScriptHelper.MeasurementTableRowsWithGroupData(measurementTableRows);

            return ExportAsSqlScriptHelper.SaveMeasurementAsSqlScript(measurementTableRows);
        }

        private List<string> SaveProteinsLabelsMeasurementsAsSqlScript()
        {
            var measurementTableRows = new List<MeasurementTableRow>();

            var appString = ApplicationMajorType + "^" + ApplicationType;

            foreach (var measurement in FullMeasurements)
            {
                var proteinMeasurementRow = ExportAsSqlScriptHelper.ProteinsLabelsTableRowFromMeasurement(measurement, appString);
                if (proteinMeasurementRow == null) continue;

                measurementTableRows.Add(proteinMeasurementRow);
            }

            _measurementTableRows = ExportAsSqlScriptHelper.MeasurementTableRowsWithGroupData(measurementTableRows);

            return ExportAsSqlScriptHelper.SaveMeasurementAsSqlScript(measurementTableRows);
        }

        /// <summary>
        /// Distinct drops repeated entries according to Measurement's equality before conversion,
        /// so one measurement listed twice yields one row.
        /// </summary>
        private List<string> SaveDiagnosticsCameraMeasurementsAsSqlScript()
        {
            var measurementTableRows = new List<MeasurementTableRow>();
            // Cleared up front, then replaced with the enriched rows once the loop finishes.
            _measurementTableRows = new List<MeasurementTableRow>();

            var appString = ApplicationMajorType + "^" + ApplicationType;

            //Remove Diag Duplicates issue in #196919 on IR

            foreach (var measurement in FullMeasurements.Distinct())
            {
                var diagMeasurementRow = ExportAsSqlScriptHelper.DiagnosticsCameraTableRowFromMeasurement(measurement, appString);
                if (diagMeasurementRow == null) continue;

                measurementTableRows.Add(diagMeasurementRow);
            }

            _measurementTableRows = ExportAsSqlScriptHelper.MeasurementTableRowsWithGroupData(measurementTableRows);

            return ExportAsSqlScriptHelper.SaveMeasurementAsSqlScript(measurementTableRows);
        }

        /// <summary>
        /// One measurement can produce several rows here, so AddRange is used and the row count may
        /// exceed the measurement count; a null result skips the measurement.
        /// </summary>
        private List<string> SaveDiagnosticsIntensityMeasurementAsSqlScript()
        {
            var measurementTableRows = new List<MeasurementTableRow>();
            _measurementTableRows = new List<MeasurementTableRow>();

            var appString = ApplicationMajorType + "^" + ApplicationType;

            foreach (var measurement in FullMeasurements)
            {
                var diagMeasurementRows = ExportAsSqlScriptHelper.DiagnosticsIntensityTableRowsFromMeasurement(measurement, appString);

                if (diagMeasurementRows == null) continue;

                measurementTableRows.AddRange(diagMeasurementRows);
            }

            _measurementTableRows = ExportAsSqlScriptHelper.MeasurementTableRowsWithGroupData(measurementTableRows);

            return ExportAsSqlScriptHelper.SaveMeasurementAsSqlScript(measurementTableRows);
        }

        /// <summary>
        /// As with intensity checks, each PV measurement may yield several rows, and a null result
        /// skips it.
        /// </summary>
        private List<string> SaveDiagnosticsPvMeasurementAsSqlScript()
        {
            var measurementTableRows = new List<MeasurementTableRow>();
            _measurementTableRows = new List<MeasurementTableRow>();

            var appString = ApplicationMajorType + "^" + ApplicationType;

            foreach (var measurement in FullMeasurements)
            {
                var diagMeasurementRows = ExportAsSqlScriptHelper.DiagnosticsPvTableRowsFromMeasurement(measurement, appString);
                if (diagMeasurementRows == null) continue;

                measurementTableRows.AddRange(diagMeasurementRows);
            }

            _measurementTableRows = ExportAsSqlScriptHelper.MeasurementTableRowsWithGroupData(measurementTableRows);

            return ExportAsSqlScriptHelper.SaveMeasurementAsSqlScript(measurementTableRows);
        }

        /// <summary>
        /// Called after ProcessExport may have renamed ApplicationType, so the app string built
        /// here reflects that rename.
        /// </summary>
        private List<string> SaveCustomMethodMeasurementAsSqlScript()
        {
            var measurementTableRows = new List<MeasurementTableRow>();
            _measurementTableRows = new List<MeasurementTableRow>();

            var appString = ApplicationMajorType + "^" + ApplicationType;

            foreach (var measurement in FullMeasurements)
            {
                var cmMeasurementRow = ExportAsSqlScriptHelper.CustomMethodTableRowFromMeasurement(measurement, appString);
                if (cmMeasurementRow == null) continue;

                measurementTableRows.Add(cmMeasurementRow);
            }

            _measurementTableRows = ExportAsSqlScriptHelper.MeasurementTableRowsWithGroupData(measurementTableRows);

            return ExportAsSqlScriptHelper.SaveMeasurementAsSqlScript(measurementTableRows);
        }

        /// <summary>
        /// Builds one tag row per exported measurement row, each carrying all the experiment's tag
        /// names joined by "|". For tags "A" and "B" the builder holds "A|B|" and the trailing bar
        /// is dropped to give "A|B". experimentId must be a valid Guid string or the Guid
        /// constructor throws. The tag rows follow _measurementTableRows, so a measurement step
        /// must have run first.
        /// </summary>
        private List<String> SaveTagsAsSqlScript(string experimentId)
        {
            var tagsTableRows = new List<TagsTableRow>();

            var tags = new StringBuilder();

            using ISession tagSession = _experimentRepository.OpenSession();
            var experiment = _experimentRepository.GetWithSession(tagSession, new Guid(experimentId));

            // A missing experiment is treated as one with no tags; the session opened above is
            // disposed when the method returns.
            var tagsList = experiment?.Tags.ToList() ?? new List<Tag>();
            foreach (Tag tag in tagsList)
            {
                tags.Append(tag.Name).Append("|");
            }

            if (tags.Length >= 1) tags.Remove(tags.Length - 1, 1);

            foreach (var measurementId in _measurementTableRows.Select(x => x.Id))
            {
                tagsTableRows.Add(new TagsTableRow { MeasurementId = measurementId, Tags = tags.ToString() });
            }

            return ExportAsSqlScriptHelper.SaveTagsAsSqlScript(tagsTableRows);
        }

        /// <summary>
        /// Assigns replicate groups to each non-Blank measurement row in order. A row keeps the
        /// current group until its WorkflowArgs name a different "replicategroupid", which starts a
        /// group with a fresh group-data id. Ids X, X, Y give two rows sharing one group-data id
        /// and a third with a new one, while X, Y, X give three group-data ids. Rows before any
        /// replicate id fall into a random starting group. The rows are stored in _groupTableRows
        /// and written with the given group key.
        /// </summary>
        private List<String> SaveGroupsAsSqlScript(String groupKey)
        {
            var groupTableRows = new List<GroupsTableRow>();

            var replicateGroupId = Guid.NewGuid();
            var replicateGroupDataId = Guid.NewGuid();

            foreach (var measurement in _measurementTableRows.Where(x => x.MeasurementType != "Blank"))
            {
                if (measurement.Blob.ContainsKey("WorkflowArgs"))
                {
                    //The param values changes to string if its saving to normal column in XML.  
                    var measurementWorkflowArgs = TypeSerializer.DeserializeFromString<Dictionary<string, string>>(measurement.Blob["WorkflowArgs"] as String);
                    // The check compares strings, so an id in the args is seen as the current
                    // group only when it matches Guid.ToString's lowercase hyphenated form.
                    if (measurementWorkflowArgs.ContainsKey("replicategroupid"))
                    {
                        //If ReplicateGroupId not equal to replicateGroup, then new Group
                        if(replicateGroupId.ToString() != measurementWorkflowArgs["replicategroupid"]) 
                        {
                            replicateGroupId = new Guid(measurementWorkflowArgs["replicategroupid"]);
                            replicateGroupDataId = Guid.NewGuid();
                        }
                    }
                }
                
                groupTableRows.Add(new GroupsTableRow
                {
                    Id = Guid.NewGuid(),
                    GroupId = replicateGroupId,
                    GroupDataId = replicateGroupDataId,
                    MeasurementId = measurement.Id,
                    GroupKey = groupKey
                });
            }

            _groupTableRows = groupTableRows;
            return ExportAsSqlScriptHelper.SaveGroupsAsSqlScript(groupTableRows);
        }

        /// <summary>
        /// Handles Standard rows only. A standard with "standardgroupid" gets a STANDARD row whose
        /// GroupDataId is one id shared by all standards in the export, with its "concentration"
        /// arg as item data (null if absent). A standard with "replicategroupid" also gets a
        /// REPLICATE row with an empty GroupDataId, which the custom group-data step skips.
        /// Standards without WorkflowArgs get no rows.
        /// </summary>
        private List<String> SaveCustomGroupsAsSqlScript()
        {
            var groupTableRows = new List<GroupsTableRow>();

            var standardGroupId = Guid.NewGuid();

            foreach (var measurement in _measurementTableRows.Where(x => x.MeasurementType == "Standard"))
            {
                if (!measurement.Blob.ContainsKey("WorkflowArgs")) continue;

                var itemArgs = measurement.Blob["WorkflowArgs"] as string;
                var measurementWorkflowArgs = TypeSerializer.DeserializeFromString<Dictionary<string, string>>(itemArgs);

                if (measurementWorkflowArgs.ContainsKey("standardgroupid"))
                {
                    measurementWorkflowArgs.TryGetValue("concentration", out string concentration);

                    groupTableRows.Add(new GroupsTableRow
                    {
                        Id = Guid.NewGuid(),
                        GroupId = new Guid(measurementWorkflowArgs["standardgroupid"]),
                        GroupDataId = standardGroupId,
                        MeasurementId = measurement.Id,
                        GroupKey = "STANDARD",
                        ItemSpecificData = concentration
                    });
                }

                if (measurementWorkflowArgs.ContainsKey("replicategroupid"))
                {
                    groupTableRows.Add(new GroupsTableRow
                    {
                        Id = Guid.NewGuid(),
                        GroupId = new Guid(measurementWorkflowArgs["replicategroupid"]),
                        GroupDataId = Guid.Empty,
                        MeasurementId = measurement.Id,
                        GroupKey = "REPLICATE",
                        ItemSpecificData = ""
                    });
                }
            }

            _groupTableRows = groupTableRows;

            return ExportAsSqlScriptHelper.SaveGroupsAsSqlScript(groupTableRows);
        }

        /// <summary>
        /// The blob key is chosen from ApplicationType. For each group row whose non-Blank
        /// measurement carries that key, a dictionary holding just that key is serialized with
        /// CustomOrmSerializer under the row's GroupDataId. Because the dictionary is cleared after
        /// each use, group rows sharing a GroupDataId each produce their own entry with that id.
        /// Rows whose measurement is missing or lacks the key add nothing.
        /// </summary>
        private List<string> SaveGroupDataAsSqlScript()
        {
            var dataStorageSerializer = new CustomOrmSerializer();
            var groupDataTableRows = new List<GroupDataTableRow>();
            var dictionary = new Dictionary<string, object>();

            var blobKey = "";
            if (ApplicationType == "DiagnosticsIntensityCheck") blobKey = "Diagnostics_Intensity";
            else if (ApplicationType == "DiagnosticsPV") blobKey = "Diagnostics_Pv";
            else if (ApplicationType == "UVVis") blobKey = "UVVisWavelengths";

            foreach (var groupTableRow in _groupTableRows)
            {
                var measurement = _measurementTableRows.Find(x => x.Id == groupTableRow.MeasurementId && x.MeasurementType != "Blank");

                if (measurement == null) continue;
                
                //if the key exists in the blob, add the json string (stored as string) to dictionary with specific tag

                if (measurement.Blob.ContainsKey(blobKey))
                {
                    // Kept as the string stored in the blob, not parsed, so the group data carries
                    // the same text as the measurement.
                    var blob = measurement.Blob[blobKey] as String;
                    if (!dictionary.ContainsKey(blobKey))
                    {
                        dictionary.Add(blobKey, blob);
                    }
                }

                if (dictionary.Count > 0)
                {
                    groupDataTableRows.Add(new GroupDataTableRow { Id = groupTableRow.GroupDataId, BlobData = dataStorageSerializer.SerializeToString(dictionary) });
                    dictionary.Clear();
                }
            }

            return ExportAsSqlScriptHelper.SaveGroupDataAsSqlScript(groupDataTableRows);
        }

        /// <summary>
        /// Each STANDARD group row becomes a group-data row under the shared standard group-data
        /// id, re-serialized with CustomOrmSerializer. This happens only when its measurement has
        /// an AnalysisResult that is non-empty and deserializes to a dictionary. The empty-id
        /// REPLICATE rows are skipped. Several standards therefore produce several entries with the
        /// same id.
        /// </summary>
        private List<String> SaveCustomMethodGroupDataAsSqlScript()
        {
            var dataStorageSerializer = new CustomOrmSerializer();
            var groupDataTableRows = new List<GroupDataTableRow>();

            foreach (var groupTableRow in _groupTableRows)
            {
                if (groupTableRow.GroupDataId == Guid.Empty) continue;

                var measurement = _measurementTableRows.Find(x => x.Id == groupTableRow.MeasurementId && x.MeasurementType == "Standard");

                if (measurement == null) continue;

                if (measurement.Blob.ContainsKey("AnalysisResult"))
                {
                    var analysisResultXml = measurement.Blob["AnalysisResult"] as string;
                    
                    if (String.IsNullOrEmpty(analysisResultXml)) continue;

                    var analysisDictionary = TypeSerializer.DeserializeFromString<Dictionary<string, object>>(analysisResultXml);
                    if (analysisDictionary == null) continue;

                    groupDataTableRows.Add(new GroupDataTableRow { Id = groupTableRow.GroupDataId, BlobData = dataStorageSerializer.SerializeToString(analysisDictionary) });
                }
            }

            return ExportAsSqlScriptHelper.SaveGroupDataAsSqlScript(groupDataTableRows);
        }
    }
}
