/*
 * Maps each entity to a table by code. Database.CreateSessionFactory picks these ClassMapping
 * classes up from public types and compiles them into one NHibernate configuration. Most entities
 * use assigned ids, so the caller must set Id before saving. Tag, Setting and ExperimentSetup
 * instead get a GuidComb id generated at save. Values that have no table of their own, such as
 * dictionaries and method parameter objects, go through JsvType. JsvType keeps each value as JSV
 * text in one column and also uses that text for comparing and copying.
 */
using System;
using System.Data.Common;
using NHibernate;
using NHibernate.Engine;
using NHibernate.Mapping.ByCode;
using NHibernate.Mapping.ByCode.Conformist;
using NHibernate.SqlTypes;
using NHibernate.UserTypes;
using NServiceKit.Text;

namespace Pegasus.Backend.Core.DataObjects
{
    public class MeasurementMapping : ClassMapping<Measurement>
    {
        public MeasurementMapping()
        {
            // With an assigned id, NHibernate never generates a value. A Measurement saved with
            // Guid.Empty is stored under that id.
            Id(x => x.Id, m => m.Generator(Generators.Assigned));
            Property(x => x.ExperimentId);
            Property(x => x.BlankId);
            Property(x => x.AppType);
            Property(x => x.AppTypeSearchable);
            Property(x => x.DateTime);
            Property(x => x.MeasurementType);
            Property(x => x.WibStatus);
            Property(x => x.WibTypes);
            Property(x => x.ExperimentSetupId);
            Property(x => x.Concentration);
            Property(x => x.ExperimentName);
            Property(x => x.BenchSerialNumber);
            Property(x => x.Label);
            Property(x => x.SampleName);
            Property(x => x.UserName);
            // NHibernate reads the Blob getter at flush time, so a dictionary edited through
            // BlobDictionary is serialized here.
            Property(x => x.Blob, m => m.Type(NHibernateUtil.BinaryBlob));
        }
    }

    public class ExperimentMapping : ClassMapping<Experiment>
    {
        public ExperimentMapping()
        {
            Id(x => x.Id, m => m.Generator(Generators.Assigned));
            Property(x => x.ExperimentName);
            Property(x => x.ApplicationType);
            Property(x => x.ApplicationSubType);
            Property(x => x.SerialNumber);
            Property(x => x.SoftwareVersion);
            Property(x => x.FirmwareVersion);
            Property(x => x.UserName);
            Property(x => x.MeasurementCount);
            Property(x => x.StartTime);
            Property(x => x.EndTime);
            Property(x => x.FirstMeasurementTime);
            Property(x => x.LastMeasurementTime);
            // Tags are linked through the join table ExperimentTag with the columns ExperimentId
            // and TagId. NoLazy loads them together with the experiment, so they stay readable
            // after the repository's short-lived session has closed. No delete cascade is set, so
            // removing an experiment leaves its tags in place.
            Bag(x => x.Tags, c =>
            {
                c.Table("ExperimentTag");
                c.Key(k => k.Column("ExperimentId"));
                c.Cascade(NHibernate.Mapping.ByCode.Cascade.Persist);
                c.Lazy(CollectionLazy.NoLazy);
            }, r => r.ManyToMany(m => m.Column("TagId")));
            // This bag is lazy by default. Reading Measurements on an experiment whose session has
            // closed cannot load it.
            Bag(x => x.Measurements, c =>
            {
                c.Key(k =>
                {
                    k.Column("ExperimentId");
                    // With "none", schema export creates no foreign-key constraint. A
                    // measurement's ExperimentId can therefore point at an experiment that is not
                    // stored.
                    k.ForeignKey("none");
                });
                // Inverse: the Measurement's own ExperimentId column owns the link. Adding a
                // measurement to this list alone writes nothing.
                c.Inverse(true);
            }, r => r.OneToMany());
        }
    }

    public class TagMapping : ClassMapping<Tag>
    {
        public TagMapping()
        {
            // GuidComb lets NHibernate generate the Id when the tag is saved, so callers leave it
            // unset.
            Id(x => x.Id, m => m.Generator(Generators.GuidComb));
            Property(x => x.Name);
        }
    }

    public class DigitalSignatureMapping : ClassMapping<DigitalSignature>
    {
        public DigitalSignatureMapping()
        {
            Id(x => x.Id, m => m.Generator(Generators.Assigned));
            Property(x => x.ParentId);
            Property(x => x.Type);
            Property(x => x.Signer);
            Property(x => x.Reason);
            Property(x => x.SignedTime);
            Property(x => x.Signature, m => m.Type(NHibernateUtil.BinaryBlob));
        }
    }

    public class SettingMapping : ClassMapping<Setting>
    {
        public SettingMapping()
        {
            Id(x => x.Id, m => m.Generator(Generators.GuidComb));
            Property(x => x.Name);
            Property(x => x.Value);
            // The whole dictionary goes into one text column as JSV. NHibernate detects changes by
            // comparing the serialized text.
            Property(x => x.BlobDictionary, m => m.Type<JsvType<System.Collections.Generic.Dictionary<string, object>>>());
        }
    }

    public class ExperimentSetupMapping : ClassMapping<ExperimentSetup>
    {
        public ExperimentSetupMapping()
        {
            Id(x => x.Id, m => m.Generator(Generators.GuidComb));
            Property(x => x.AppType);
            Property(x => x.BlobData, m => m.Type<JsvType<System.Collections.Generic.Dictionary<string, object>>>());
        }
    }

    public class ChemometricMethodMapping : ClassMapping<ChemometricMethod>
    {
        public ChemometricMethodMapping()
        {
            Id(x => x.Id, m => m.Generator(Generators.Assigned));
            // The type argument must be the property's runtime type, or the cast in JsvType.Text
            // throws InvalidCastException. The full name is needed because this file does not
            // import DataStorage.SharedObjects.
            Property(x => x.Method, m => m.Type<JsvType<DataStorage.SharedObjects.ChemometricMethodParametersInfo>>());
            Property(x => x.Author);
            Property(x => x.CreationDate);
        }
    }

    public class CustomMethodMapping : ClassMapping<CustomMethod>
    {
        public CustomMethodMapping()
        {
            Id(x => x.Id, m => m.Generator(Generators.Assigned));
            Property(x => x.Method, m => m.Type<JsvType<DataStorage.SharedObjects.CustomMethodParametersInfo>>());
            Property(x => x.Author);
            Property(x => x.CreationDate);
        }
    }

    public class KineticsMethodMapping : ClassMapping<KineticsMethod>
    {
        public KineticsMethodMapping()
        {
            Id(x => x.Id, m => m.Generator(Generators.Assigned));
            // This resolves to the KineticsMethodParametersInfo declared in Entities.cs, which
            // shares this namespace.
            Property(x => x.Method, m => m.Type<JsvType<KineticsMethodParametersInfo>>());
            Property(x => x.Author);
            Property(x => x.CreationDate);
        }
    }

    public class ProteinMethodMapping : ClassMapping<ProteinMethod>
    {
        public ProteinMethodMapping()
        {
            Id(x => x.Id, m => m.Generator(Generators.Assigned));
            Property(x => x.Method, m => m.Type<JsvType<ProteinMethodParametersInfo>>());
            Property(x => x.Author);
            Property(x => x.CreationDate);
        }
    }

    public class ColorimetricsStandardDataMethodMapping : ClassMapping<ColorimetricsStandardDataMethod>
    {
        public ColorimetricsStandardDataMethodMapping()
        {
            Id(x => x.Id, m => m.Generator(Generators.Assigned));
            Property(x => x.Method, m => m.Type<JsvType<Pegasus.Common.Contracts.DataEngine.ColorimetricsStandardData>>());
            Property(x => x.Author);
            Property(x => x.CreationDate);
        }
    }

    public class DyeMapping : ClassMapping<Dye>
    {
        public DyeMapping()
        {
            // The table name is given explicitly here. The other mappings leave the table name to
            // NHibernate's default.
            Table("dye");
            Id(x => x.Id, m => m.Generator(Generators.Assigned));
            Property(x => x.Name);
            Property(x => x.Coefficient);
            Property(x => x.WaveLength);
            Property(x => x.Unit);
            Property(x => x.Correction260);
            Property(x => x.Correction280);
            Property(x => x.IsLocked);
            Property(x => x.IsActive);
            Property(x => x.IsDefault);
            Property(x => x.Sequence);
        }
    }

    public class MicroArrayMapping : ClassMapping<MicroArray>
    {
        public MicroArrayMapping()
        {
            Id(x => x.Id, m => m.Generator(Generators.Assigned));
            Property(x => x.Name);
            Property(x => x.Coefficient);
            Property(x => x.WaveLength);
        }
    }

    /// <summary>Keeps a whole object in one text column, as its JSV text.</summary>
    public class JsvType<T> : IUserType
    {
        /// <summary>
        /// A single text column holds the entire serialized value.
        /// </summary>
        public SqlType[] SqlTypes => new SqlType[] { new StringClobSqlType() };

        public Type ReturnedType => typeof(T);

        /// <summary>
        /// Because the value is mutable, NHibernate keeps a DeepCopy snapshot at load and compares
        /// it with Equals at flush. Changes made inside the object are therefore detected and
        /// written.
        /// </summary>
        public bool IsMutable => true;

        /// <summary>
        /// Two values count as equal exactly when their JSV text matches. Two nulls compare equal
        /// because both texts are null. The new modifier hides the static object.Equals(object,
        /// object), which this IUserType member shares a signature with.
        /// </summary>
        public new bool Equals(object x, object y)
        {
            return Text(x) == Text(y);
        }

        public int GetHashCode(object x)
        {
            // A null value hashes as the empty string, which keeps GetHashCode consistent with
            // Equals.
            return (Text(x) ?? string.Empty).GetHashCode();
        }

        public object NullSafeGet(DbDataReader rs, string[] names, ISessionImplementor session, object owner)
        {
            int index = rs.GetOrdinal(names[0]);
            // The single mapped column's text is parsed back into a T, and a database NULL becomes
            // null.
            return rs.IsDBNull(index) ? null : (object)TypeSerializer.DeserializeFromString<T>(rs.GetString(index));
        }

        public void NullSafeSet(DbCommand cmd, object value, int index, ISessionImplementor session)
        {
            // A null value is bound as DBNull. Any other value is bound as its JSV text.
            cmd.Parameters[index].Value = value == null ? (object)DBNull.Value : Text(value);
        }

        public object DeepCopy(object value)
        {
            // The copy is made by a round trip through text, so it shares no references with the
            // original, which is what the dirty-check snapshot relies on. Each call costs one
            // serialize and one deserialize.
            return value == null ? null : (object)TypeSerializer.DeserializeFromString<T>(Text(value));
        }

        public object Replace(object original, object target, object owner)
        {
            // Merge, cache assembly and disassembly all hand NHibernate an independent copy. No
            // caller's object is ever passed through.
            return DeepCopy(original);
        }

        public object Assemble(object cached, object owner)
        {
            return DeepCopy(cached);
        }

        public object Disassemble(object value)
        {
            return DeepCopy(value);
        }

        private static string Text(object value)
        {
            // The cast throws when the value is not a T.
            return value == null ? null : TypeSerializer.SerializeToString((T)value);
        }
    }
}
