/*
 * A setup element that pairs an input channel with a derived latched channel and an averaging
 * time, each kept in a static smart property. Setting Input builds the latched channel name from
 * the input's name. The input's change callback then pushes both keys into hidden requirement
 * objects, and errors from those requirements appear on Input. The averaging time is copied into
 * the latched requirement when it is set and after loading. Deserialize reads the three properties
 * in the same order Serialize writes them, after the version number and the base data.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;

namespace DordaVio.Toolset.Setups.Latches
{
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core", false)]
    public sealed class LatchedItem : SetupElement
    {
        const Int32 s_currentVersion = 1;

        static readonly SmartProperty<Channels.ChannelKey, LatchedItem> s_input;
        static readonly SmartProperty<Channels.ChannelKey, LatchedItem> s_latchedInput;
        static readonly SmartProperty<TimeSpan, LatchedItem> s_averagingTime;
        static readonly SmartProperty<LatchedChannelRequirement, LatchedItem> s_latchedInputRequirement;
        static readonly SmartProperty<Channels.ChannelRequirement, LatchedItem> s_inputRequirement;

        [SuppressMessage("Microsoft.Performance", "CA1810:InitializeReferenceTypeStaticFieldsInline")]
        static LatchedItem()
        {
            // Input's data callback raises InputChanged and refreshes both requirements whenever
            // the stored input key changes.
            s_input = CreateProperty<Channels.ChannelKey, LatchedItem>(channel => channel.Input, new ResourceKeyData<LatchedItem, Channels.ChannelKey>(
                (channel, key) => channel.OnInputChanged(EventArgs.Empty)));

            // LatchedInput has no change callback; its requirement is refreshed through
            // OnInputChanged or Deserialize.
            s_latchedInput = CreateProperty<Channels.ChannelKey, LatchedItem>(channel => channel.LatchedInput, new ResourceKeyData<LatchedItem, Channels.ChannelKey>());

            s_averagingTime = CreateProperty<TimeSpan, LatchedItem>(channel => channel.AveragingTime, new PersistedTimeSpanData<LatchedItem>(
                (channel, time) => channel.OnAveragingTimeChanged(EventArgs.Empty)));

            // The requirement objects live in hidden properties. Serialize never writes them, so
            // they are rebuilt from the keys.
            s_latchedInputRequirement = CreateHiddenProperty<LatchedChannelRequirement, LatchedItem>(new SmartPropertyData<LatchedItem, LatchedChannelRequirement>());
            s_inputRequirement = CreateHiddenProperty<Channels.ChannelRequirement, LatchedItem>(new SmartPropertyData<LatchedItem, Channels.ChannelRequirement>());

            // Errors from both requirements are reported on Input, so a problem with the latched
            // channel shows on the property the user edits.
            s_input.LinkErrorsFrom(s_inputRequirement);
            s_input.LinkErrorsFrom(s_latchedInputRequirement);
        }

        internal LatchedItem()
        {
            // Both requirements report an error while they have no key; the averaging time starts
            // at one second.
            s_inputRequirement.SetValue(this, new Channels.ChannelRequirement(KeyValidation.ErrorWhenNoKey, FixedRequirements.None));
            s_latchedInputRequirement.SetValue(this, new LatchedChannelRequirement(KeyValidation.ErrorWhenNoKey, FixedRequirements.None));
            s_averagingTime.SetValue(this, new TimeSpan(0, 0, 1));
        }

        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0")]
        protected override void Deserialize(BinaryReader reader)
        {
            var version = reader.ReadInt32();
            if (version > s_currentVersion)
                throw new IOException(PersistenceVersionTooNew);

            base.Deserialize(reader);

            // This order must match Serialize: input, latched input, averaging time.
            s_input.Read(this, reader);
            s_latchedInput.Read(this, reader);
            s_averagingTime.Read(this, reader);

            // The requirements are not persisted, so they are rebuilt from the loaded keys and the
            // loaded averaging time.
            UpdateInputRequirement();
            UpdateLatchRequirement();
            s_latchedInputRequirement.GetValue(this).AveragingTime = s_averagingTime.GetValue(this);
        }

        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0")]
        protected override void Serialize(BinaryWriter writer)
        {
            writer.Write(s_currentVersion);

            base.Serialize(writer);

            s_input.Write(this, writer);
            s_latchedInput.Write(this, writer);
            s_averagingTime.Write(this, writer);
        }

        public TimeSpan AveragingTime
        {
            get { return s_averagingTime.GetValue(this); }
            set
            {
                // Edits are refused while the parent locks this element.
                if (LockedByParent)
                    throw new NotEditableException();

                if (s_averagingTime.GetValue(this) != value)
                {
                    // The value and the latched requirement's averaging time are both changed
                    // inside the same undo token scope, which is disposed when the block ends.
                    using (GetUndoToken(LatchesResources.SetAveragingTimeUndoToken))
                    {
                        s_averagingTime.SetValue(this, value);
                        s_latchedInputRequirement.GetValue(this).AveragingTime = value;
                    }
                }
            }
        }

        public event EventHandler AveragingTimeChanged;

        void OnAveragingTimeChanged(EventArgs e)
        {
            AveragingTimeChanged?.Invoke(this, e);
        }

        public Channels.ChannelKey Input
        {
            get { return s_input.GetValue(this); }
            set
            {
                if (LockedByParent)
                    throw new NotEditableException();

                // Keys are compared with ResourceKeyComparer, so assigning an equal key creates no
                // undo step and leaves the latched channel unchanged.
                if (!ResourceKeyComparer<Channels.ChannelKey>.Default.Equals(s_input.GetValue(this), value))
                {
                    using (var token = GetUndoToken(LatchesResources.SetLatchChannelInputUndoToken))
                    {
                        // The (object) cast makes the null test bypass any overloaded equality
                        // operator. An input named X gets a latched name from the LatchChannelName
                        // format with X; a null input gets the unknown-input name.
                        var newLatchKey = new Channels.ChannelKey((object)value != null ?
                            string.Format(CultureInfo.CurrentCulture, LatchesResources.LatchChannelName, value.Name) : LatchesResources.LatchChannelNameForUnknownInput);

                        // The latched key is stored before the input. That way, when the input's
                        // change callback refreshes the latch requirement, it already reads the
                        // new latched key.
                        s_latchedInput.SetValue(this, newLatchKey);
                        s_input.SetValue(this, value);
                    }
                }
            }
        }

        public event EventHandler InputChanged;

        void OnInputChanged(EventArgs e)
        {
            InputChanged?.Invoke(this, e);

            UpdateInputRequirement();
            UpdateLatchRequirement();
        }

        /// <summary>
        /// Read-only; it changes only when Input is set or data is loaded.
        /// </summary>
        public Channels.ChannelKey LatchedInput
        {
            get { return s_latchedInput.GetValue(this); }
        }

        void UpdateInputRequirement()
        {
            s_inputRequirement.GetValue(this).Key = Input;
        }

        void UpdateLatchRequirement()
        {
            s_latchedInputRequirement.GetValue(this).Key = s_latchedInput.GetValue(this);
        }
    }
}
