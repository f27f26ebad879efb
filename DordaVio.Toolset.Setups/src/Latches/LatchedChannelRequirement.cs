using System;
using DordaVio.Toolset.Setups.Channels;
using System.IO;
using System.Globalization;

namespace DordaVio.Toolset.Setups.Latches
{
    /// <summary>
    /// Represents a requirement for a <see cref="P:LatchedChannel"/>.
    /// </summary>
    /// <remarks>
    /// <para>
    /// This class is similar to <see cref="P:ChannelRequirement"/>,
    /// but adds the <see cref="AveragingTime"/> property.
    /// </para>
    /// </remarks>
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core", false)]
    public class LatchedChannelRequirement : ResourceRequirement<LatchedChannel>
    {
        #region AveragingTime
        /// <summary>
        /// Stored as persisted time data. Every change raises AveragingTimeChanged through the
        /// callback.
        /// </summary>
        private static readonly SmartProperty<TimeSpan, LatchedChannelRequirement> s_averagingTime = SetupElement.CreateProperty(channel => channel.AveragingTime, new PersistedTimeSpanData<LatchedChannelRequirement>((channel, time) => channel.OnAveragingTimeChanged(EventArgs.Empty)));
        /// <summary>
        /// Gets or sets the minimum amount of time data must be averaged
        /// when this channel is used.
        /// </summary>
        public TimeSpan AveragingTime
        {
            get
            {
                return s_averagingTime.GetValue(this);
            }
            set
            {
                // This is the only check: any value is accepted, and a value equal to the current
                // one is still stored.
                if (LockedByParent)
                {
                    throw new NotEditableException();
                }

                s_averagingTime.SetValue(this, value);
            }
        }
        /// <summary>
        /// Occurs when <see cref="AveragingTime"/> is changed.
        /// </summary>
        /// <remarks>
        /// <para>
        /// Derived classes can override <see cref="OnAveragingTimeChanged"/> to
        /// receive notifications when this event occurs.
        /// </para>
        /// </remarks>
        public event EventHandler AveragingTimeChanged;
        /// <summary>
        /// Raises the <see cref="AveragingTimeChanged"/> event.
        /// </summary>
        /// <param name="e">
        /// An <see cref="EventArgs"/> object that identifies
        /// the event.
        /// </param>
        /// <remarks>
        /// <para>
        /// This method is called when the value of <see cref="AveragingTime"/> is changed.
        /// Raises the <see cref="AveragingTimeChanged"/> event.
        /// </para>
        /// </remarks>
        protected virtual void OnAveragingTimeChanged(EventArgs e)
        {
            if (AveragingTimeChanged != null)
            {
                AveragingTimeChanged(this, e);
            }
        }
        #endregion
        #region ctor
        /// <summary>
        /// Initializes a new instance of the <see cref="LatchedChannelRequirement"/>
        /// class.
        /// </summary>
        /// <param name="validation">
        /// Determines whether resources must exist (<see cref="KeyValidation.MustExist"/>),
        /// or whether no validation checks are performed (<see cref="KeyValidation.NoValidation"/>).
        /// </param>
        /// <param name="fixedRequirements">
        /// The fixed requirements.
        /// </param>        
        public LatchedChannelRequirement(KeyValidation validation, FixedRequirements fixedRequirements)
            : base(UsageRestrictions.None, validation, fixedRequirements)
        {
            // One second by default, the same default as the latched channel's stored averaging
            // time.
            s_averagingTime.SetValue(this, new TimeSpan(0, 0, 1));
        }
        #endregion
        #region Serialize and Deserialize
        private const int s_currentVersion = 2;
        /// <summary>
        /// Restores the state of this object
        /// from a stream.
        /// </summary>
        /// <param name="reader">
        /// The stream to read state from.
        /// </param>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0")]
        protected override void Deserialize(BinaryReader reader)
        {
            int backwardCompatibilityVersion = reader.ReadInt32();
            if (backwardCompatibilityVersion > s_currentVersion)
            {
                throw new IOException(PersistenceVersionTooNew);
            }

            base.Deserialize(reader);

            // Version 1 streams have no averaging time, so the constructor's one-second default is
            // kept.
            if (backwardCompatibilityVersion > 1)
            {
                s_averagingTime.Read(this, reader);
            }
        }
        /// <summary>
        /// Saves the state of this object
        /// to a stream.
        /// </summary>
        /// <param name="writer">
        /// The stream to write the state of this object to.
        /// </param>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0")]
        protected override void Serialize(BinaryWriter writer)
        {
            // The version is written first and the averaging time last, matching the order
            // Deserialize reads them.
            writer.Write(s_currentVersion);
            base.Serialize(writer);
            s_averagingTime.Write(this, writer);
        }
        #endregion
        /// <summary>
        /// Gets or sets the required key.
        /// </summary>
        public ChannelKey Key
        {
            get
            {
                // Null when there is no key, or when the key is not a channel key.
                return ResourceKey as ChannelKey;
            }
            set
            {
                ResourceKey = value;
            }
        }        
        /// <summary>
        /// Constructs an error message that says
        /// the <paramref name="resource"/> is not of the correct
        /// type for this requirement.
        /// </summary>
        /// <param name="resource">
        /// The <see cref="Resource"/> that is of the wrong type.
        /// </param>
        /// <returns>
        /// An error message.
        /// </returns>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0")]
        protected override string GetWrongResourceTypeErrorMessage(Resource resource)
        {
            return string.Format(CultureInfo.CurrentCulture, LatchesResources.ResourceIsNotALatchedChannel, resource.Name);
        }
        /// <summary>
        /// Gets the display name for <see cref="ChannelKey"/>.
        /// </summary>
        /// <returns>
        /// The display name for <see cref="ChannelKey"/>,
        /// or an empty string if unknown.
        /// </returns>
        protected override string GetResourceTypeDisplayName()
        {
            return ResourceKey.GetTypeDisplayName(typeof(ChannelKey));
        }
    }
}
