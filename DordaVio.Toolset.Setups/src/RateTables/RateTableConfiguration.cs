using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Globalization;

using DordaVio.Toolset.Setups.Events;
using DordaVio.Toolset.Setups.Properties;

namespace DordaVio.Toolset.Setups.RateTables
{
    /// <summary>
    /// Abstract base class for rate-table configurations controlling the
    /// circumstances under which data are to be logged.
    /// </summary>
    /// <remarks>
    /// <para>
    /// Specifically, a rate-table configuration specifies the zero or more
    /// events and/or conditions that control the start and end of data
    /// logging.
    /// </para>
    /// <para>
    /// Valid rate-table configuration classes include
    /// <see cref="DordaVio.Toolset.Setups.RateTables.AlwaysConfiguration"/>,
    /// <see cref="DordaVio.Toolset.Setups.RateTables.ContinuousConfiguration"/>,
    /// <see cref="DordaVio.Toolset.Setups.RateTables.BurstEventsConfiguration"/>,
    /// <see cref="DordaVio.Toolset.Setups.RateTables.BurstConditionsConfiguration"/>.
    /// </para>
    /// <para>
    /// Interfaces don't need to know anything about these classes other
    /// than that they derive from <see
    /// cref="DordaVio.Toolset.Setups.RateTables.RateTableConfiguration"/>.
    /// </para>
    /// </remarks>
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core", false)]
    
    
    
    public abstract class RateTableConfiguration : SetupElement
    {
        #region Constants

        // version 2:  added pre- and post-trigger times
        private const int s_currentVersion = 2;

        #endregion

        #region Fields

        /// <summary>
        /// Hidden property holding the requirement that the start key must satisfy; the static
        /// constructor routes its validation errors onto the Start property, so problems with the
        /// key are reported against Start.
        /// </summary>
        private static readonly
        SmartProperty<EventRequirement, RateTableConfiguration>
        s_startRequirement =
            CreateHiddenProperty<EventRequirement, RateTableConfiguration>(
                new SmartPropertyData<RateTableConfiguration, EventRequirement>());

        /// <summary>
        /// Hidden counterpart for the stop key; its errors are routed onto the Stop property by the
        /// static constructor.
        /// </summary>
        private static readonly
        SmartProperty<EventRequirement, RateTableConfiguration>
        s_stopRequirement =
            CreateHiddenProperty<EventRequirement, RateTableConfiguration>(
                new SmartPropertyData<RateTableConfiguration, EventRequirement>());

        /// <summary>
        /// The change callback keeps the start requirement's key in step with Start, so every
        /// assignment, including one made while deserializing, updates what the requirement checks.
        /// </summary>
        private static readonly
        SmartProperty<EventKey, RateTableConfiguration> s_start =
            CreateProperty<EventKey, RateTableConfiguration>(
                config => config.Start,
                new ResourceKeyData<RateTableConfiguration, EventKey>(
                    (config, value) => config.OnStartChanged(EventArgs.Empty)));

        /// <summary>
        /// The change callback keeps the stop requirement's key in step with Stop in the same way
        /// as for Start.
        /// </summary>
        private static readonly
        SmartProperty<EventKey, RateTableConfiguration> s_stop =
            CreateProperty<EventKey, RateTableConfiguration>(
                config => config.Stop,
                new ResourceKeyData<RateTableConfiguration, EventKey>(
                    (config, value) => config.OnStopChanged(EventArgs.Empty)));

        /// <summary>
        /// Persisted as a TimeSpan; only streams at version 2 or later contain it, so after loading
        /// an older stream it keeps whatever value it already had.
        /// </summary>
        private static readonly SmartProperty<TimeSpan, RateTableConfiguration>
        s_preTriggerTime =
            CreateProperty<TimeSpan, RateTableConfiguration>(
                config => config.PreTriggerTime,
                new PersistedTimeSpanData<RateTableConfiguration>(
                    (config, value) => config.OnPreTriggerTimeChanged(EventArgs.Empty)));

        private static readonly SmartProperty<TimeSpan, RateTableConfiguration>
        s_postTriggerTime =
            CreateProperty<TimeSpan, RateTableConfiguration>(
                config => config.PostTriggerTime,
                new PersistedTimeSpanData<RateTableConfiguration>(
                    (config, value) => config.OnPostTriggerTimeChanged(EventArgs.Empty)));

        /// <summary>
        /// Upper bound used by OnValidate for burst configurations only; continuous configurations
        /// require zero instead. For example, 10.5 s is rejected and exactly 10 s is accepted.
        /// </summary>
        private static readonly TimeSpan s_maxPreTriggerTime =
            TimeSpan.FromSeconds(10);

        private static readonly TimeSpan s_maxPostTriggerTime =
            TimeSpan.FromSeconds(10);

        #endregion

        #region Static constructor

        /// <summary>
        /// The links are set up in a static constructor because each one joins two static fields,
        /// and both must already exist before they can be linked.
        /// </summary>
        [SuppressMessage(
             "Microsoft.Performance", "CA1810:InitializeReferenceTypeStaticFieldsInline"
            )]
        static RateTableConfiguration()
        {
            // From here on, errors recorded on the hidden requirement appear on the visible key
            // property.
            s_start.LinkErrorsFrom(s_startRequirement);
            s_stop.LinkErrorsFrom(s_stopRequirement);
        }

        #endregion

        // invariant:
        //  if IsContinuous, then pre- and post-trigger times are zero
        private bool m_mustHaveStopEvent;

        // whether to check configuration for zero duration (i.e., zero
        // pre- and post-trigger times)
        private bool m_checkForZeroDuration;

        #region Constructor

        /// <summary>
        /// Initializes an empty configuration.
        /// </summary>
        /// <param name="isContinuous">
        /// <code>true</code> if the configuration defines a continuous rate
        /// table; <code>false</code> otherwise.
        /// </param>
        /// <param name="mustHaveStopEvent">
        /// <code>true</code> if the configuration must have a resource key
        /// associated with the stop event; otherwise, <code>false</code>.
        /// </param>
        /// <param name="checkForZeroDuration">
        /// <code>true</code> if the test whether the rate-table logging
        /// duration is zero should be performed.
        /// </param>
        protected RateTableConfiguration(bool isContinuous,
                                         bool mustHaveStopEvent,
                                         bool checkForZeroDuration)
        {
            // This value is fixed for the object's lifetime, since the setter is private and is
            // only called here. OnValidate relies on it to choose between the zero rule and the
            // range rule.
            IsContinuous = isContinuous;
                
            m_mustHaveStopEvent = mustHaveStopEvent;
            m_checkForZeroDuration = checkForZeroDuration;

            // The requirements are created after the flags are set and before any subclass
            // constructor assigns Start or Stop. The change callbacks write into these objects, so
            // they must already exist at that point.
            s_startRequirement.SetValue(this, new EventRequirement(
                    KeyValidation.None,
                    FixedRequirements.None | FixedRequirements.None
                ));

            // The start requirement checks its key against the owner, while the stop requirement
            // uses KeyValidation.None.
            s_stopRequirement.SetValue(this, new EventRequirement(
                    KeyValidation.None,
                    FixedRequirements.None | FixedRequirements.None
                ));
        }
        #endregion

        #region Serialization

        /// <summary>
        /// Restores the persisted data of this element from the specified
        /// stream and reader.
        /// </summary>
        /// <remarks>
        /// By calling <see
        /// cref="DordaVio.Toolset.Setups.SetupElement.Deserialize"/> in
        /// deriving classes, this method must restore the persisted data
        /// of the inherited classes before it restores its own persisted
        /// data.
        /// </remarks>
        /// <param name="reader">
        /// A binary reader for accessing the data that are being read from
        /// the element's stream.
        /// </param>
        [SuppressMessage(
             "Microsoft.Design", "CA1062:Validate arguments of public methods",
             MessageId = "0"
            )]
        protected override void Deserialize(BinaryReader reader)
        {
            // The stream starts with this class's own version number, which is read before the
            // base data. The fields must be read in exactly the order Serialize writes them.
            int version = reader.ReadInt32();

            // A newer format cannot be read reliably, so the load fails here instead of misreading
            // the fields that follow.
            if (version > s_currentVersion)
                throw new IOException(PersistenceVersionTooNew);

            // Base data comes before this class's fields, matching the order used in Serialize.
            base.Deserialize(reader);

            // Reading through the property raises the change callback, which also refreshes the
            // matching requirement's key.
            s_start.Read(this, reader);
            s_stop.Read(this, reader);

            // properties added in version 2
            if (version >= 2)
            {
                // Version 1 streams end after Stop, so reading these fields unconditionally would
                // run past this element's data.
                s_preTriggerTime.Read(this, reader);
                s_postTriggerTime.Read(this, reader);
            }
        }

        /// <summary>
        /// Stores the persisted data of this element to the specified
        /// stream.
        /// </summary>
        /// <remarks>
        /// By calling <see cref="DordaVio.Toolset.Setups.SetupElement.Serialize"/> in
        /// deriving classes, this method must persist the data of its own
        /// inherited classes.
        /// </remarks>
        /// <param name="writer">
        /// A binary writer for storing the values of the configuration object's
        /// inherited classes and itself.
        /// </param>
        [SuppressMessage(
             "Microsoft.Design", "CA1062:Validate arguments of public methods",
             MessageId = "0"
            )]
        protected override void Serialize(BinaryWriter writer)
        {
            // The version is always written as the current one, and all four fields are always
            // written. A version 1 reader would therefore reject this output.
            writer.Write(s_currentVersion);

            base.Serialize(writer);
            {
                // The write order must match the read order in Deserialize: Start, Stop,
                // pre-trigger time, post-trigger time.
                s_start.Write(this, writer);
                s_stop.Write(this, writer);
                s_preTriggerTime.Write(this, writer);
                s_postTriggerTime.Write(this, writer);
            }
        }

        #endregion

        #region Properties

        /// <summary>
        /// Gets a value indicating whether the configuration defines a
        /// continuously sampled rate table.
        /// </summary>
        /// <value>
        /// <code>true</code> if the configuration defines a continuously
        /// sampled rate table; <code>false</code> if it defines an
        /// event-driven, or waveform-driven rate table.
        /// </value>
        /// <remarks>
        /// <para>
        /// This property distinguishes between burst rate tables, i.e.,
        /// rate tables that define pre- and post-trigger periods in which
        /// data are sampled in burst mode; and continuous rate tables, i.e.,
        /// rate tables that run continuously.
        /// </para>
        /// <para>
        /// Continuous rate tables typically define a continuous sampling
        /// of data during the whole operation of the underlying control
        /// program.
        /// </para>
        /// </remarks>
        public bool IsContinuous { get; private set; }

        /// <summary>
        /// Gets or sets the resource key identifying the event that starts
        /// the logging of data.
        /// </summary>
        /// <value>
        /// For continuous configurations, the resource key identifying the
        /// event that starts data logging; otherwise, the resource key
        /// identifying the event that starts data logging as well as the
        /// burst mode.
        /// </value>
        /// <exception cref="DordaVio.Toolset.Setups.NotEditableException">
        /// In a set operation, this setup element already belongs to a
        /// composite setup element, or it is already being edited.
        /// </exception>
        public EventKey Start
        {
            [ResourceGetter]
            get { return s_start.GetValue(this); }

            [ResourceSetter]
            set
            {
                // Edits are refused while a parent holds the element; no value or requirement
                // changes in that case.
                if (LockedByParent)
                    throw new NotEditableException();

                s_start.SetValue(this, value);
            }
        }

        /// <summary>
        /// Called after the value of the <see cref="Start"/> property has
        /// changed.
        /// </summary>
        /// <param name="e">
        /// An <see cref="System.EventArgs"/> that contains the event data.
        /// </param>
        protected virtual void OnStartChanged(EventArgs e)
        {
            UpdateStartRequirement();
        }

        private void UpdateStartRequirement()
        {
            // Mirrors the current key into the requirement used by validation. If this step is
            // skipped, start-key errors are checked against a stale key.
            s_startRequirement.GetValue(this).Key = Start;
        }

        /// <summary>
        /// Gets or sets the resource key identifying the event that stops
        /// burst-mode data logging.
        /// </summary>
        /// <value>
        /// For continuous configurations,
        /// a null reference; otherwise, the resource key identifying the event that stops
        /// burst-mode data logging.
        /// </value>
        /// <exception cref="DordaVio.Toolset.Setups.NotEditableException">
        /// In a set operation, this setup element already belongs to a
        /// composite setup element, or it is already being edited.
        /// </exception>
        public EventKey Stop
        {
            [ResourceGetter]
            get { return s_stop.GetValue(this); }

            [ResourceSetter]
            set
            {
                if (LockedByParent)
                    throw new NotEditableException();

                s_stop.SetValue(this, value);
            }
        }

        /// <summary>
        /// Called after the value of the <see cref="Stop"/> property has
        /// changed.
        /// </summary>
        /// <param name="e">
        /// An <see cref="System.EventArgs"/> that contains the event data.
        /// </param>
        protected virtual void OnStopChanged(EventArgs e)
        {
            UpdateStopRequirement();
        }

        private void UpdateStopRequirement()
        {
            // Mirrors Stop into its requirement. A null Stop is copied as null.
            s_stopRequirement.GetValue(this).Key = Stop;
        }

        /// <summary>
        /// Gets or sets the amount of time sampling occurs before the
        /// configured Start event fires.
        /// </summary>
        public TimeSpan PreTriggerTime
        {
            get { return s_preTriggerTime.GetValue(this); }

            set
            {
                // make sure the configuration is not part of a composite
                // setup element
                if (LockedByParent)
                    throw new NotEditableException();

                s_preTriggerTime.SetValue(this, value);
            }
        }

        /// <summary>
        /// Occurs after the value of the <see cref="PreTriggerTime"/>
        /// property has changed.
        /// </summary>
        public event EventHandler PreTriggerTimeChanged;

        /// <summary>
        /// Raises the <see cref="PreTriggerTimeChanged"/> event.
        /// </summary>
        /// <param name="e">
        /// An <see cref="System.EventArgs"/> that contains the event data.
        /// </param>
        protected virtual void OnPreTriggerTimeChanged(EventArgs e)
        {
            // The handler is raised with EventArgs.Empty whatever argument is passed in.
            if (PreTriggerTimeChanged != null)
                PreTriggerTimeChanged(this, EventArgs.Empty);
        }

        /// <summary>
        /// Gets or sets the amount of time sampling occurs after the
        /// configured Stop event fires.
        /// </summary>
        public TimeSpan PostTriggerTime
        {
            get { return s_postTriggerTime.GetValue(this); }

            set
            {
                // make sure the configuration is not part of a composite
                // setup element
                if (LockedByParent)
                    throw new NotEditableException();

                s_postTriggerTime.SetValue(this, value);
            }
        }

        /// <summary>
        /// Occurs after the value of the <see cref="PostTriggerTime"/>
        /// property has changed.
        /// </summary>
        public event EventHandler PostTriggerTimeChanged;

        /// <summary>
        /// Raises the <see cref="PostTriggerTimeChanged"/> event.
        /// </summary>
        /// <param name="e">
        /// An <see cref="System.EventArgs"/> that contains the event data.
        /// </param>
        protected virtual void OnPostTriggerTimeChanged(EventArgs e)
        {
            if (PostTriggerTimeChanged != null)
                PostTriggerTimeChanged(this, EventArgs.Empty);
        }

        /// <summary>
        /// Gets or indicates whether the stop event is required.
        /// </summary>
        /// <value>
        /// <para>
        /// <code>true</code> if <see cref="Stop"/> must
        /// reference an event; otherwise, <code>false</code>.
        /// </para>
        /// </value>
        public bool MustHaveStopEvent
        {
            get { return m_mustHaveStopEvent; }
            protected set
            {
                // The event fires only on a real change, so assigning the same value again is
                // silent.
                if (m_mustHaveStopEvent != value)
                {
                    m_mustHaveStopEvent = value;
                    OnMustHaveStopEventChanged(EventArgs.Empty);
                }
            }
        }

        /// <summary>
        /// Occurs after the value of the <see cref="MustHaveStopEvent"/>
        /// property has changed.
        /// </summary>
        public event EventHandler MustHaveStopEventChanged;

        /// <summary>
        /// Raises the <see cref="MustHaveStopEventChanged"/> event.
        /// </summary>
        /// <param name="e">
        /// An <see cref="System.EventArgs"/> that contains the event data.
        /// </param>
        protected virtual void OnMustHaveStopEventChanged(EventArgs e)
        {
            if (MustHaveStopEventChanged != null)
                MustHaveStopEventChanged(this, EventArgs.Empty);
        }
        #endregion

        /// <summary>
        /// Performs data validation of the configuration
        /// element.
        /// </summary>
        protected override void OnValidate()
        {
            // Errors from earlier runs on the properties checked below are cleared first, so a
            // corrected value does not keep reporting a stale error.
            ClearErrorsForProperty(s_stop);
            ClearErrorsForProperty(s_preTriggerTime);
            ClearErrorsForProperty(s_postTriggerTime);

            // start events are optional, so Start is not checked

            base.OnValidate();

            //
            // create errors, if necessary
            //
            if (MustHaveStopEvent && Stop == null)
            {
                // A missing stop key is an error only when the configuration requires one; for
                // burst-events configurations this follows UsesStopEvent.
                AddErrorForProperty(s_stop, new ValidationResult(this,
                       String.Format(CultureInfo.CurrentCulture, Resources.NoResourceReferencedError,
                            ResourceKey.GetTypeDisplayName(typeof(EventKey))),
                       ValidationSeverity.Error
                   ));
            }

            // Continuous configurations must keep both trigger times at exactly zero, and no range
            // check is applied to them.
            if (IsContinuous)
            {
                if (PreTriggerTime != TimeSpan.Zero)
                {
                    AddErrorForProperty(s_preTriggerTime, new ValidationResult(this,
                            RateTablesResources.ContinuousPreTriggerNotAllowedError,
                            ValidationSeverity.Error
                        ));
                }

                if (PostTriggerTime != TimeSpan.Zero)
                {
                    AddErrorForProperty(s_postTriggerTime, new ValidationResult(this,
                            RateTablesResources.ContinuousPostTriggerNotAllowedError,
                            ValidationSeverity.Error
                        ));
                }
            }
            else
            {
                // The range checks run only when the value is at or below the maximum. A value
                // above the limit produces only the too-long error, never a negative error as
                // well.
                if (PreTriggerTime > s_maxPreTriggerTime)
                {
                    AddErrorForProperty(s_preTriggerTime, new ValidationResult(this,
                            RateTablesResources.PreTriggerTooLongError,
                            ValidationSeverity.Error
                        ));
                }
                else if (PreTriggerTime < TimeSpan.Zero)
                {
                    AddErrorForProperty(s_preTriggerTime, new ValidationResult(this,
                            RateTablesResources.PreTriggerNegativeError,
                            ValidationSeverity.Error
                        ));
                }

                if (PostTriggerTime > s_maxPostTriggerTime)
                {
                    AddErrorForProperty(s_postTriggerTime, new ValidationResult(this,
                            RateTablesResources.PostTriggerTooLongError,
                            ValidationSeverity.Error
                        ));
                }
                else if (PostTriggerTime < TimeSpan.Zero)
                {
                    AddErrorForProperty(s_postTriggerTime, new ValidationResult(this,
                            RateTablesResources.PostTriggerNegativeError,
                            ValidationSeverity.Error
                        ));
                }

                // This check applies only to burst configurations created with
                // checkForZeroDuration set to true.
                if (m_checkForZeroDuration)
                {
                    // A burst with no stop event and zero pre- and post-trigger times would log
                    // nothing, so it is rejected. Once a stop event is required, the stop event
                    // bounds the burst and the check does not apply.
                    if (!MustHaveStopEvent &&
                        PreTriggerTime == TimeSpan.Zero &&
                        PostTriggerTime == TimeSpan.Zero)
                    {
                        // The error is attached to the post-trigger time, even though both times
                        // contribute to the condition.
                        AddErrorForProperty(s_postTriggerTime, new ValidationResult(this,
                                RateTablesResources.BurstLoggerZeroDuration,
                                ValidationSeverity.Error
                            ));
                    }
                }
            }
        }
    }
}
