/*
 * Builds one text record for an experiment: its id, the experiment itself, its tags and its
 * experiment-level digital signatures, then every measurement in FullMeasurements from
 * ExporterBase. Each object is serialized with TypeSerializer and written after a fixed prefix on
 * its own CRLF-terminated line. The experiment is read through a session opened on the experiment
 * repository, and the record is built while that session is open. A final "hash:" line is computed
 * over all text written before it. On success the whole record is the single element of the
 * returned list.
 */
namespace Pegasus.Backend.Engines.DataEngine
{
    using NDO.Resources;
    using Pegasus.Backend.Core.DataObjects;
    using Pegasus.Backend.Core.Repositories;
    using Pegasus.Common.Contracts.DataEngine;
    using Pegasus.Common.Contracts.DataEngine.TransferObjects;
    using Pegasus.Common.Utilities;
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Security.Cryptography;
    using System.Text;
    using NHibernate;
    using NServiceKit.Text;
    using System.Threading;
    using Pegasus.Common.Constants;
    using DataContainers;

    /// <summary>
    /// ExportAsNed is used exporting data as pegasus NED file.
    /// </summary>
    public class ExportAsNed : ExporterBase
    {
        /// <summary>
        /// Set by the constructor; the base constructor gets only the measurement repository and
        /// null as its second argument.
        /// </summary>
        private IRepository<Experiment> _experimentRepository;
        private IRepository<Tag> _tagRepository;
        private IRepository<DigitalSignature> _digitalSignatureRepository;
        /// <summary>
        /// ctor of ExportAsNed
        /// </summary>
        /// <param name="measurementRepository"></param>
        /// <param name="experimentRepository"></param>
        /// <param name="tagRepository"></param>
        /// <param name="digitalSignatureRepository"></param>
        public ExportAsNed(IRepository<Measurement> measurementRepository, IRepository<Experiment> experimentRepository, IRepository<Tag> tagRepository, IRepository<DigitalSignature> digitalSignatureRepository) : base(measurementRepository, null)
        {
            _experimentRepository = experimentRepository;
            _tagRepository = tagRepository;
            _digitalSignatureRepository = digitalSignatureRepository;
        }

        /// <summary>
        /// ProcessExport for NED
        /// </summary>
        /// <param name="exportDataParameter">param to use </param>
        /// <returns></returns>
        protected override List<string> ProcessExport(ExportDataParameter exportDataParameter)
        {
            // Holds either the full record or, when the experiment is not found, a single message
            // line; the caller gets a list in both cases.
            var returnResult = new List<string>();
            try
            {
                var experimentId = exportDataParameter.ExperimentId;
                // The Guid constructor throws for an id that is not in GUID format, and that
                // exception leaves through the catch below.
                var expguid = new Guid(experimentId);
                // The session is disposed when the try block exits, so every read of the
                // experiment's members below happens inside it.
                using var expsession = _experimentRepository.OpenSession();
                var experiment = _experimentRepository.GetWithSession(expsession, expguid);

                if (experiment == null)
                {
                    returnResult.Add("Could not find the experiment by id " + experimentId);
                    return returnResult;
                }

                // Each tag's Experiments back-reference is cleared and the experiment's Tags set
                // to null before serializing, so the experiment line and the tags line do not nest
                // each other; these changes are made to the entities loaded in expsession.
                List<Tag> tags = experiment.Tags.Select(i => { i.Experiments = null; return i; }).ToList();
                experiment.Tags = null;
                Thread.Sleep(500);
                // Only signatures whose parent is this experiment and whose type is Experiment are
                // exported.
                var digitalSignatures =
                    _digitalSignatureRepository.FindBy(
                        s => s.ParentId == experiment.Id && s.Type == SignatureType.Experiment).ToList();

                var serializedExp = TypeSerializer.SerializeToString(experiment);
                var serializedTags = TypeSerializer.SerializeToString(tags);
                var serializedSignature = TypeSerializer.SerializeToString(digitalSignatures);

                StringBuilder sb = new StringBuilder();
                // Lines come in the order idguid, experiment, tags, signatures, one measurement
                // line per measurement, then hash; each prefix ends at the line's first colon.
                sb.Append("idguid:").Append(experimentId).Append("\r\n");
                sb.Append("experiment:").Append(serializedExp).Append("\r\n");
                sb.Append("tags:").Append(serializedTags).Append("\r\n");
                sb.Append("signatures:").Append(serializedSignature).Append("\r\n");

                foreach (Measurement m in FullMeasurements)
                {
                    // For a Sample with a non-empty Label, the SampleName entry of the blob
                    // dictionary is set to the label (added if absent) and re-encoded into m.Blob;
                    // other types and unlabeled samples keep their blob as loaded.
                    if (m.MeasurementType == "Sample")
                    {
                        var dic = m.Blob.DeserializeDictionaryFromBytes();
                        if (!string.IsNullOrEmpty(m.Label))
                        {
                            if (dic.ContainsKey("SampleName"))
                            {
                                dic["SampleName"] = m.Label;
                            }
                            else
                            {
                                dic.Add("SampleName", m.Label);
                            }

                            m.Blob = dic.SerializeDictionaryToBytes();
                        }
                    }
                    // Every measurement is written, whether or not its blob was rewritten above.
                    var serializedMeasurement = TypeSerializer.SerializeToString(m);
                    sb.Append("measurement:").Append(serializedMeasurement).Append("\r\n");
                }



                // The hash covers all earlier text, including the CRLF after the last measurement,
                // but not the hash line itself, which gets no trailing CRLF.
                var hashline = "hash:" + GenHashFromString(sb.ToString());
                sb.Append(hashline);
                returnResult.Add(sb.ToString());
                return returnResult;
            }
            catch (Exception e)
            {
                throw;
            }
        }

        /// <summary>
        /// Prepends a fixed salt, takes SHA-256 of the UTF-8 bytes, and turns the 32 hash bytes
        /// into a string by UTF-8 decoding them; any CR or LF characters in that string become
        /// "_cr_" and "_nl_" so the hash stays on one line.
        /// </summary>
        private string GenHashFromString(string strData)
        {
            string salt = "HASH_SALT_PLACEHOLDER";
            string saltedText = salt + strData;
            using var sha256 = SHA256.Create();
            var hashBytes = sha256.ComputeHash(Encoding.UTF8.GetBytes(saltedText));
            return Encoding.UTF8.GetString(hashBytes).Replace("\r", "_cr_").Replace("\n", "_nl_");
        }
    }
}
