/*
 * Models an LED condition that is driven by a system status: it stores a chosen state name and a
 * ConditionTest as static smart properties, and keeps the source requirement's State in step with
 * that name. Serialize writes a version number, the base data, then state and test. Deserialize
 * reads them back in the same order, and Upgrade reads the older layout that has no leading
 * version. Setting State, or changing Source, refreshes the requirement and calls UpdateChannel.
 * On a source change, a stored state that the resolved SystemStatus does not offer is replaced by
 * that status's first state. States is resolved from the Setup again each time it is enumerated.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.IO;
using System.Linq.Expressions;
using DordaVio.Toolset.Setups.SystemStatuses;

namespace DordaVio.Toolset.Setups.Leds.Conditions
{
    /// <summary>
    ///   Represents the condition info for state information of the system.
    /// </summary>
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core")]
    public abstract class SystemStatusConditionInfo : ConditionInfo<SystemStatusKey, SystemStatusRequirement>
    {
        #region Persistence

        private const Int32 s_currentVersion = 2;

        /// <summary>
        ///   Upgrades this instance.
        /// </summary>
        /// <param name="reader">The reader.</param>
        [System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Usage", "CA2222:DoNotDecreaseInheritedMemberVisibility")]
        internal void Upgrade(BinaryReader reader)
        {
            // The stream read here has no leading version number. Passing 1 sends it down the
            // base.Upgrade branch of the shared reader.
            this.Deserialize(reader, 1);
        }

        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0")]
        protected override void Deserialize(BinaryReader reader)
        {
            // Serialize writes this version first, so it must be read before anything else.
            Int32 persistedVersion = reader.ReadInt32();
            this.Deserialize(reader, persistedVersion);
        }

        private void Deserialize(BinaryReader reader, Int32 persistedVersion)
        {
            // Only versions up to 2 are accepted. For example, 3 throws an IOException. Any value
            // other than 1, including 0 or a negative number, is read as the current layout.
            if (persistedVersion > s_currentVersion)
            {
                throw new IOException(PersistenceVersionTooNew);
            }

            if (persistedVersion == 1)
            {
                base.Upgrade(reader);
            }
            else
            {
                base.Deserialize(reader);
            }

            // The state and the test come after the base data, in the same order that Serialize
            // writes them. Swapping these reads would misread every stored condition.
            s_state.Read(this, reader);
            s_test.Read(this, reader);
        }

        [System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0")]
        protected override void Serialize(BinaryWriter writer)
        {
            // Writes the version, base data, state and test, which is the exact order Deserialize
            // reads back.
            writer.Write(s_currentVersion);
            base.Serialize(writer);
            s_state.Write(this, writer);
            s_test.Write(this, writer);
        }

        #endregion

        /// <summary>
        /// These property descriptors are shared by all instances. Each call passes `this` to get
        /// or set that instance's value.
        /// </summary>
        private static readonly SmartProperty<String, SystemStatusConditionInfo> s_state;
        private static readonly SmartProperty<ConditionTest, SystemStatusConditionInfo> s_test;

        [SuppressMessage("Microsoft.Performance", "CA1810:InitializeReferenceTypeStaticFieldsInline")]
        static SystemStatusConditionInfo()
        {
            ParameterExpression parameter = Expression.Parameter(typeof(SystemStatusConditionInfo), "condition");
            // The getter is built by reflection on "get_State", so renaming the State property
            // makes GetMethod return null and the static constructor fails.
            Expression<Func<SystemStatusConditionInfo, String>> stateGetter = Expression.Lambda<Func<SystemStatusConditionInfo, String>>(Expression.Property(parameter, typeof(SystemStatusConditionInfo).GetMethod("get_State")), parameter);
            s_state = CreateProperty(
                stateGetter,
                new PersistedStringData<SystemStatusConditionInfo>((condition, state) => condition.OnStateChanged(EventArgs.Empty)));

            parameter = Expression.Parameter(typeof(SystemStatusConditionInfo), "condition");
            Expression<Func<SystemStatusConditionInfo, ConditionTest>> testGetter = Expression.Lambda<Func<SystemStatusConditionInfo, ConditionTest>>(Expression.Property(parameter, typeof(SystemStatusConditionInfo).GetMethod("get_Test")), parameter);
            s_test = CreateProperty(
                testGetter,
                new EnumData<SystemStatusConditionInfo, ConditionTest>((condition, test) => condition.OnTestChanged(EventArgs.Empty)));

            LinkErrorsFromSource(s_state);
            LinkErrorsFromSource(s_test);
        }

        internal SystemStatusConditionInfo()
        {
            // New instances start with an empty state rather than null.
            s_state.SetValue(this, String.Empty);
        }

        protected override void OnInitialized()
        {
            base.OnInitialized();
            // Deserialization fills the state through s_state.Read rather than the State setter.
            // This step therefore pushes the loaded value into SourceRequirement.
            this.UpdateStateRequirement(s_state.GetValue(this));
        }

        #region Persisted Properties

        /// <summary>
        ///   Gets or sets the state.
        /// </summary>
        /// <value>The state.</value>
        public String State
        {
            get
            {
                return s_state.GetValue(this);
            }
            set
            {
                // A locked condition rejects any edit before anything is compared or stored.
                if (this.LockedByParent)
                {
                    throw new NotEditableException();
                }

                // Null is stored as an empty string. Setting null while the state is already ""
                // returns at the equality check without making an undo step.
                if (value == null)
                {
                    value = String.Empty;
                }

                if (s_state.GetValue(this) == value)
                {
                    return;
                }

                // The store, the requirement update and the channel update run inside one undo
                // token's scope. The using block disposes the token even if a step throws.
                using (var token = this.GetUndoToken(ConditionsResources.SetStateUndoToken))
                {
                    s_state.SetValue(this, value);
                    this.UpdateStateRequirement(value);
                    this.UpdateChannel();
                }
            }
        }

        /// <summary>
        ///   Event is raised when the <see cref="State"/> property is changed.
        /// </summary>
        public event EventHandler StateChanged;

        /// <summary>
        ///   Represents the event handler for the <see cref="StateChanged"/> event.
        /// </summary>
        private void OnStateChanged(EventArgs e)
        {
            // The channel is refreshed before subscribers are notified, so handlers see the
            // updated channel.
            this.UpdateChannel();

            if (this.StateChanged != null)
            {
                this.StateChanged(this, e);
            }
        }

        private void UpdateStateRequirement(String state)
        {
            // SourceRequirement.State mirrors the condition's State.
            this.SourceRequirement.State = state;
        }

        /// <summary>
        ///   Called when the Source is about to be changed.
        /// </summary>
        protected override void OnSourceChanging()
        {
            // The order matters here: the state is corrected against the available states first,
            // so the requirement receives the corrected value, and only then are the source
            // requirement and base updated.
            this.UpdateState();
            this.UpdateStateRequirement(this.State);
            this.UpdateSourceRequirement();
            base.OnSourceChanging();
        }

        /// <summary>
        ///   Updates the state property.
        /// </summary>
        private void UpdateState()
        {
            // Without a Source or a Setup the available states cannot be resolved, so the stored
            // state is kept as it is.
            if (this.Source == null || this.Setup == null)
            {
                return;
            }

            IEnumerable<String> states = this.States;
            // For example, if States is {"Idle", "Run"} and State is "Stop", State becomes "Idle".
            // If no states exist, FirstOrDefault stores null. The store goes straight to s_state,
            // skipping the setter's lock check and undo token.
            if (states.Contains(this.State))
            {
                return;
            }

            s_state.SetValue(this, states.FirstOrDefault());
        }

        /// <summary>
        ///   Gets the states available for this instance..
        /// </summary>
        public IEnumerable<String> States
        {
            get
            {
                // A resource that is missing or is not a SystemStatus makes the sequence empty.
                // Because this is an iterator, resolution happens on each enumeration.
                SystemStatus status = this.Source == null || this.Setup == null ? null : this.Setup.ResolveResource(this.Source) as SystemStatus;
                if (status == null)
                {
                    yield break;
                }

                foreach (SystemState state in status.States)
                {
                    yield return state.Name;
                }
            }
        }

        /// <summary>
        ///   Gets or sets the test enum.
        /// </summary>
        /// <value>The test enum.</value>
        public ConditionTest Test
        {
            get
            {
                return s_test.GetValue(this);
            }
            set
            {
                // Editing is refused while the parent locks this condition. The value is then
                // stored directly, and the property callback raises TestChanged.
                if (this.LockedByParent)
                {
                    throw new NotEditableException();
                }

                s_test.SetValue(this, value);
            }
        }

        /// <summary>
        ///   Event is raised when the <see cref="Test"/> property is changed.
        /// </summary>
        public event EventHandler TestChanged;

        /// <summary>
        ///   Represents the event handler for the <see cref="TestChanged"/> event.
        /// </summary>
        private void OnTestChanged(EventArgs e)
        {
            if (this.TestChanged != null)
            {
                this.TestChanged(this, e);
            }
        }

        #endregion

        /// <summary>
        ///   Updates the requirement for the specified key.
        /// </summary>
        /// <param name="requirement">The requirement.</param>
        /// <param name="key">The key.</param>
        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId="0")]
        protected override void UpdateSourceRequirement(SystemStatusRequirement requirement, SystemStatusKey key)
        {
            // Only the key is copied onto the requirement. The state is set separately through
            // UpdateStateRequirement.
            requirement.Key = key;
        }
    }
}
