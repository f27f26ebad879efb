/*
 * A requirement for a latch resource with no usage restrictions. Its binary format puts its own
 * version number before the base requirement data. Key narrows the base resource key to LatchKey,
 * and resource validation never reports any result.
 */
using System.Linq;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;

namespace DordaVio.Toolset.Setups.Latches
{
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core", false)]
    public class LatchRequirement : ResourceRequirement
    {
        private const Int32 currentVersion = 1;

        public LatchRequirement(FixedRequirements fixedRequirements)
            : base(UsageRestrictions.None, fixedRequirements)
        { }

        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0")]
        protected override void Deserialize(BinaryReader reader)
        {
            var version = reader.ReadInt32();
            // Data from a newer format version is rejected with an IOException; version 1 or lower
            // goes on to the base reader.
            if (version > currentVersion)
                throw new IOException(PersistenceVersionTooNew);

            base.Deserialize(reader);
        }

        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0")]
        protected override void Serialize(BinaryWriter writer)
        {
            writer.Write(currentVersion);

            base.Serialize(writer);
        }

        new public LatchKey Key
        {
            // The "as" cast returns null when the stored key is not a LatchKey, rather than
            // throwing.
            get { return base.ResourceKey as LatchKey; }
            set { base.ResourceKey = value; }
        }

        public override IEnumerable<ValidationResult> ValidateResource(Resource resource)
        {
            return Enumerable.Empty<ValidationResult>();
        }
    }
}
