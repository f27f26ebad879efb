/*
 * Wraps one condition of an LED pattern whose concrete ConditionInfo object depends on a
 * ConditionType, which starts as Channel. Both values live in SmartProperty statics; whenever the
 * type is set, read or upgraded, CreateCondition replaces the info with a fresh instance of the
 * matching class, so the type must come before the info in the stream. Once the element is
 * initialized, initialization and enabled-state changes ask the info to update its channel.
 */
using System;
using DordaVio.Toolset.Setups.Channels;
using DordaVio.Toolset.Setups.Leds.Conditions;
using System.Diagnostics.CodeAnalysis;
using System.IO;

namespace DordaVio.Toolset.Setups.Leds
{
    /// <summary>
    /// The LedCondition contains a led condition which can be attached to led patterns.
    /// </summary>
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core")]
    public sealed class LedCondition : SetupElement, ILedCondition
    {
        /// <summary>
        /// Written first in every stream; on reading, higher versions are rejected and equal or
        /// lower ones accepted.
        /// </summary>
        const int s_currentVersion = 1;

        [SuppressMessage("Microsoft.Usage", "CA2214:DoNotCallOverridableMethodsInConstructors")]
        internal LedCondition()
        {
            // Stores the default type directly, bypassing the ConditionType setter with its undo
            // token and ConditionChanging event.
            s_conditionType.SetValue(this, ConditionType.Channel);
            CreateCondition(ConditionType.Channel);
        }

        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0")]
        protected override void Deserialize(BinaryReader reader)
        {
            int version = reader.ReadInt32();
            if (version > s_currentVersion)
                throw new IOException(PersistenceVersionTooNew);

            base.Deserialize(reader);

            s_conditionType.Read(this, reader);
            // A fresh info of the type just read is created before the info data that follows is
            // read.
            CreateCondition(s_conditionType.GetValue(this));

            s_condition.Read(this, reader);
        }

        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0")]
        protected override void Serialize(BinaryWriter writer)
        {
            writer.Write(s_currentVersion);

            base.Serialize(writer);

            // Type is written before the info, matching the order Deserialize and Upgrade read
            // them.
            s_conditionType.Write(this, writer);
            s_condition.Write(this, writer);
        }

        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0")]
        internal void Upgrade(BinaryReader reader)
        {
            s_conditionType.Read(this, reader);
            CreateCondition(s_conditionType.GetValue(this));

            s_condition.Read(this, reader);
        }

        /// <summary>
        /// Gets the led condition info
        /// </summary>
        public ConditionInfo Condition
        {
            get { return s_condition.GetValue(this); }
        }

        /// <summary>
        /// Gets or sets the led condition type
        /// </summary>
        public ConditionType ConditionType
        {
            get { return s_conditionType.GetValue(this); }
            set
            {
                // Setting the current value again does nothing and records no undo step.
                if (s_conditionType.GetValue(this) != value)
                {
                    using (GetUndoToken(LedsResources.SetConditionTypeUndoToken))
                    {
                        // Raises ConditionChanging before the info is replaced.
                        OnConditionTypeChanging(EventArgs.Empty);

                        s_conditionType.SetValue(this, value);
                        // The previous info and its settings are discarded for a new, empty
                        // instance of the new type.
                        CreateCondition(value);
                    }
                }
            }
        }

        /// <summary>
        /// Event called when the led condition type has changed
        /// </summary>
        public event EventHandler ConditionTypeChanged;

        void OnConditionTypeChanged(EventArgs e)
        {
            if (ConditionTypeChanged != null)
                ConditionTypeChanged(this, e);
        }

        void CreateCondition(ConditionType type)
        {
            switch (type)
            {
                case ConditionType.SystemStatus:
                    s_condition.SetValue(this, new LedSystemStatusConditionInfo());
                    break;
                case ConditionType.Channel:
                    s_condition.SetValue(this, new LedChannelConditionInfo());
                    break;
                case ConditionType.BitField:
                    s_condition.SetValue(this, new LedBitFieldConditionInfo());
                    break;
                case ConditionType.Alarm:
                    s_condition.SetValue(this, new LedAlarmConditionInfo());
                    break;
                default:
                    // Any value outside the four handled types throws.
                    throw new UnexpectedEnumValueException("type", (int)type, typeof(ConditionType));
            }
        }

        /// <summary>
        /// Event called when the condition will change
        /// </summary>
        public event EventHandler ConditionChanging;

        /// <summary>
        /// Event called when the condition has changed
        /// </summary>
        public event EventHandler ConditionChanged;

        void OnConditionTypeChanging(EventArgs e)
        {
            if (ConditionChanging != null)
                ConditionChanging(this, e);
        }

        void OnConditionChanged(EventArgs e)
        {
            if (ConditionChanged != null)
                ConditionChanged(this, e);
        }

        void CreateConditionChannel()
        {
            // Does nothing before initialization; OnInitialized calls this again once the element
            // is initialized.
            if (HasBeenInitialized)
                Condition.UpdateChannel();
        }

        /// <see cref="SetupElement.OnInitialized"/>
        protected override void OnInitialized()
        {
            base.OnInitialized();

            CreateConditionChannel();
        }

        /// <see cref="SetupElement.OnIsEnabledChanged"/>.
        protected override void OnIsEnabledChanged(EventArgs e)
        {
            base.OnIsEnabledChanged(e);

            CreateConditionChannel();
        }

        /// <summary>
        /// Forces the condition info to update its data requirements.
        /// </summary>
        internal void UpdateRequirements()
        {
            // Delegates to the current info, which is replaced whenever the condition type
            // changes.
            Condition.UpdateRequirements();
        }

        /// <summary>
        /// Its callback raises ConditionTypeChanged.
        /// </summary>
        static readonly SmartProperty<ConditionType, LedCondition> s_conditionType = CreateProperty<ConditionType, LedCondition>(
            condition => condition.ConditionType,
            new EnumData<LedCondition, ConditionType>((condition, type) => condition.OnConditionTypeChanged(EventArgs.Empty)));

        /// <summary>
        /// Its callback raises ConditionChanged.
        /// </summary>
        static readonly SmartProperty<ConditionInfo, LedCondition> s_condition = CreateProperty<ConditionInfo, LedCondition>(
            condition => condition.Condition,
            new SetupElementData<LedCondition, ConditionInfo>((condition, info) => condition.OnConditionChanged(EventArgs.Empty)));
    }
}
