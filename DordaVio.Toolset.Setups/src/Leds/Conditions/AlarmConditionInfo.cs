/*
 * A base for LED conditions whose source is an alarm. It writes its own version number before the
 * generic condition data and copies the chosen key into the alarm requirement.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using DordaVio.Toolset.Setups.Alarms;

namespace DordaVio.Toolset.Setups.Leds.Conditions
{
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core", false)]
    public abstract class AlarmConditionInfo
        : ConditionInfo<AlarmKey, AlarmRequirement>
    {
        const Int32 s_currentVersion = 1;

        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0")]
        protected override void Deserialize(BinaryReader reader)
        {
            var persistedVersion = reader.ReadInt32();
            // Newer versions fail; the generic base then reads its own version number from the
            // stream.
            if (persistedVersion > s_currentVersion)
                throw new IOException(PersistenceVersionTooNew);

            base.Deserialize(reader);
        }

        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0")]
        protected override void Serialize(BinaryWriter writer)
        {
            writer.Write(s_currentVersion);

            base.Serialize(writer);
        }

        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0")]
        protected override void UpdateSourceRequirement(AlarmRequirement requirement, AlarmKey key)
        {
            // The key is null when the LED configuration is not required on the system, which
            // clears the requirement's key.
            requirement.Key = key;
        }
    }
}
