namespace DordaVio.Toolset.Setups.Channels
{
    using System;
    using System.Diagnostics.CodeAnalysis;
    using System.IO;
    using System.Linq.Expressions;
    using DordaVio.Toolset.Setups.Functions;
    using DordaVio.Toolset.Setups.LookupTables;

    /// <summary>
    /// LookupTable input to a math calucation.
    /// </summary>
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core", false)]
    public sealed class LookupTableMathInputData : VariableQuantityMathInputData
    {
        #region +  Fields  +

        #region - RTTI -

        /// <summary>
        /// Holds the current data format version.
        /// </summary>
        private const int s_currentVersion = 1;

        /// <summary>
        /// LookupTable requirement.
        /// </summary>
        private static readonly SmartProperty<LookupTableKey, LookupTableMathInputData> s_lookupTable;

        /// <summary>
        /// LookupTable dimensions.
        /// </summary>
        private static readonly SmartProperty<int, LookupTableMathInputData> s_dimensions;

        /// <summary>
        /// LookupTable requirement.
        /// </summary>
        private static readonly SmartProperty<LookupTableRequirement, LookupTableMathInputData> s_requirement;

        /// <summary>
        /// LookupTable requirement on the system.
        /// </summary>
        private static readonly SmartProperty<LookupTableRequirement, LookupTableMathInputData> s_onSystemRequirement;

        #endregion

        #region - Events -

        /// <summary>
        /// Event that signals a change to the number of inputs of this lookup table.
        /// </summary>
        public event EventHandler DimensionsChanged;

        #endregion

        #region - Members -

        /// <summary>
        /// Holds a reference to this object's LookupTable.
        /// </summary>
        private LookupTable m_lookupTable;

        #endregion

        #endregion

        #region +  Constructors  +

        /// <summary>
        /// Initializes static member of the LookupTableMathInputData class.
        /// </summary>
        [SuppressMessage("Microsoft.Performance", "CA1810:InitializeReferenceTypeStaticFieldsInline", Justification = "The static constructor is used specifically to create constant SmartProperties.")]
        static LookupTableMathInputData()
        {
            // A change to the lookup table key re-targets the listener on the referenced table.
            SmartPropertyData<LookupTableMathInputData, LookupTableKey> lutData = new ResourceKeyData<LookupTableMathInputData, LookupTableKey>((data, key) => data.OnLookupTableChanged());
            Expression<Func<LookupTableMathInputData, LookupTableKey>> lutExpression = entry => entry.LookupTable;
            s_lookupTable = CreateProperty(lutExpression, lutData);

            // Dimensions is persisted, and any change to it raises DimensionsChanged and refreshes
            // the requirement.
            SmartPropertyData<LookupTableMathInputData, int> lutd = new PersistedIntegerData<LookupTableMathInputData>(
                (lut, value) => lut.OnDimensionsChanged(EventArgs.Empty));
            Expression<Func<LookupTableMathInputData, int>> lutdExpression = lut => lut.Dimensions;
            s_dimensions = CreateProperty(lutdExpression, lutd);

            // These two requirements are hidden, so they are not shown as editable properties.
            s_requirement = CreateHiddenProperty(new SmartPropertyData<LookupTableMathInputData, LookupTableRequirement>());
            s_onSystemRequirement = CreateHiddenProperty(new SmartPropertyData<LookupTableMathInputData, LookupTableRequirement>());

            // Errors from either requirement are linked onto the LookupTable property.
            s_lookupTable.LinkErrorsFrom(s_requirement);
            s_lookupTable.LinkErrorsFrom(s_onSystemRequirement);
        }

        /// <summary>
        /// Initializes a new instance of the LookupTableMathInputData class.
        /// </summary>
        internal LookupTableMathInputData()
        {
            // Without a key, the on-system requirement skips key validation and checks the
            // quantity only.
            s_onSystemRequirement.SetValue(this, new LookupTableRequirement(KeyValidation.None, FixedRequirements.None));
            s_requirement.SetValue(this, new LookupTableRequirement(KeyValidation.None, FixedRequirements.None));
        }

        /// <summary>
        /// Initializes a new instance of the LookupTableMathInputData class.
        /// </summary>
        /// <param name="lookupTable">The lookup table.</param>
        internal LookupTableMathInputData(LookupTableKey lookupTable)
        {
            // The key is stored first, and then the same key is placed in both requirements.
            s_lookupTable.SetValue(this, lookupTable);
            s_requirement.SetValue(
                this,
                new LookupTableRequirement(KeyValidation.None, FixedRequirements.None)
                {
                    QuantityConstraintApplies = true,
                    Key = lookupTable
                });

            // This starts out carrying the key, so IsRequiredOnSystem is true for a non-null key.
            s_onSystemRequirement.SetValue(
                this,
                new LookupTableRequirement(KeyValidation.None, FixedRequirements.None) { Key = lookupTable });

        }

        #endregion

        #region +  Methods  +

        /// <summary>
        /// Deserialize the passed BinaryReader into the calling object.
        /// </summary>
        /// <param name="reader">Reader to re-inflate from.</param>
        /// <exception cref="IOException">The serialized data is corrupt or incomplete.</exception>
        /// <exception cref="ArgumentNullException">reader is a null reference (Nothing in Visual Basic).</exception>
        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0", Justification = "Guaranteed to be not null.")]
        protected override void Deserialize(BinaryReader reader)
        {
            // Only an upper bound is checked. Any version up to s_currentVersion is read.
            int version = reader.ReadInt32();
            if (version > s_currentVersion) {
                throw new IOException(PersistenceVersionTooNew);
            }
            base.Deserialize(reader);

            // These reads must follow the base data in the same order Serialize writes them: key,
            // then dimensions.
            s_lookupTable.Read(this, reader);
            s_dimensions.Read(this, reader);
            // This brings both requirement fields into line with the quantity and dimensions just
            // restored.
            UpdateQuantityRequirement();
            UpdateDimensionsRequirement();
            // The requirement key is set to the restored lookup table key.
            LookupTableRequirement r = s_requirement.GetValue(this);
            r.Key = s_lookupTable.GetValue(this);
        }

        /// <summary>
        /// Serialize the calling object to the passed BinaryWriter.
        /// </summary>
        /// <param name="writer">Writer to deflate to.</param>
        /// <exception cref="ArgumentNullException">writer is a null reference (Nothing in Visual Basic).</exception>
        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0", Justification = "Guaranteed to be not null.")]
        protected override void Serialize(BinaryWriter writer)
        {
            // The write order is version, base data, key, then dimensions, which matches
            // Deserialize.
            writer.Write(s_currentVersion);
            base.Serialize(writer);

            s_lookupTable.Write(this, writer);
            s_dimensions.Write(this, writer);
        }

        /// <summary>
        /// Overrides the OnUsageChanged method and links to and unlinks from various properties and events as appropriate.
        /// </summary>
        /// <param name="e">A blank System.EventArgs to pass to event listeners.</param>
        protected override void OnUsageChanged(EventArgs e)
        {
            // Notifications are hooked only while the input is in use, and they are released when
            // it stops being used.
            if (InUse) {
                HookupNotifications();
            } else {
                UnhookNotifications();
            }

            base.OnUsageChanged(e);
        }

        /// <summary>
        /// Hooks up various notifications.
        /// </summary>
        private void HookupNotifications()
        {
            // If the key does not yet resolve, only ResourcesChanged is watched. An Added event
            // for this key leads back here and resolves the table.
            Setup.ResourcesChanged -= Setup_ResourcesChanged;
            Setup.ResourcesChanged += Setup_ResourcesChanged;
            if (LookupTable != null) {
                // The result is kept so that the DimensionsChanged handler can be removed later.
                m_lookupTable = Setup.ResolveResource<LookupTable>(LookupTable);
                if (m_lookupTable != null) {
                    m_lookupTable.DimensionsChanged += m_lookupTable_DimensionsChanged; 
                }
            }
        }

        /// <summary>
        /// Removes various notifications.
        /// </summary>
        private void UnhookNotifications()
        {
            Setup.ResourcesChanged -= Setup_ResourcesChanged;

            // Clearing the reference makes the next hookup resolve the table again instead of
            // reusing a stale one.
            if (m_lookupTable != null) {
                m_lookupTable.DimensionsChanged -= m_lookupTable_DimensionsChanged;
                m_lookupTable = null;
            }
        }

        /// <summary>
        /// Event handler for changes to resources.
        /// </summary>
        /// <param name="sender">The object raising the event.</param>
        /// <param name="e">Event arguments.</param>
        private void Setup_ResourcesChanged(object sender, ResourcesChangedEventArgs e)
        {
            // This acts only when a key is set and the change involves lookup table keys.
            if (LookupTable != null && e.ContainsType<LookupTableKey>()) {
                if (e.Added.Contains(LookupTable)) {
                    HookupNotifications();
                } else if (e.Removed.Contains(LookupTable)) {
                    UnhookNotifications();
                    Setup.ResourcesChanged += Setup_ResourcesChanged;
                }
            }
        }

        /// <summary>
        /// Event handler for changes to the number of inputs on the referenced lookup table.
        /// </summary>
        /// <param name="sender">Object raising the event.</param>
        /// <param name="e">Event data.</param>
        /// <remarks>Resource changing events are processed by a specific instance of histalab setup.  Changes to this resource may affect math channels that are not resources but are using that instance of the resource.<br/>
        /// Because of this, you may have to do considerable work to notify math channels of this input in order to get the math channel to revalidate itself.</remarks>
        private void m_lookupTable_DimensionsChanged(object sender, EventArgs e)
        {
            // Nothing is done before initialisation or while undo/redo is in progress.
            if (HasBeenInitialized && !Setup.IsPerformingUndoOrRedo) {
                // Only a MathChannel parent is revalidated, and any other parent is ignored.
                MathChannel channel = Parent as MathChannel;
                if (channel != null) {
                    Setup.Revalidate(channel.Function);
                }
            }
        }

        /// <summary>
        /// Gets the LookupTable for this input.
        /// </summary>
        public LookupTableKey LookupTable
        {
            get {
                return s_lookupTable.GetValue(this);
            }
        }

        /// <summary>
        /// Called when the lookup table key changes.
        /// </summary>
        private void OnLookupTableChanged()
        {
            // Unhooking and then hooking moves the dimensions listener from the old table to the
            // newly keyed one. This uses the same guards as the dimensions handler.
            LookupTableRequirement r = s_requirement.GetValue(this);
            if (r != null) {
                r.Key = LookupTable;
            }
            LookupTableRequirement onSystem = s_onSystemRequirement.GetValue(this);
            if (onSystem != null && onSystem.Key != null) {
                onSystem.Key = LookupTable;
            }
            if (HasBeenInitialized && InUse && !Setup.IsPerformingUndoOrRedo) {
                UnhookNotifications();
                HookupNotifications();
            }
        }

        /// <summary>
        /// Returns a <see cref="LookupTableInputInfo" /> for this input.
        /// </summary>
        /// <returns>An <see cref="LookupTableInputInfo" />  for this input.</returns>
        [SuppressMessage("Microsoft.Design", "CA1024:UsePropertiesWhereAppropriate", Justification = "The returned object is always unique and a function is a better representation of this")]
        public LookupTableInputInfo GetInputInfo()
        {
            // A new object is returned on every call. Compare these with
            // LookupTableInputInfoComparer, which matches on key name and Dimensions.
            return new LookupTableInputInfo { Key = LookupTable, Dimensions = Dimensions };
        }

        /// <summary>
        /// Gets or sets the dimensions of the lookup table.
        /// </summary>
        public int Dimensions
        {
            get {
                return s_dimensions.GetValue(this);
            }

            set {
                s_dimensions.SetValue(this, value);
            }
        }

        /// <summary>
        /// Does pre-event work for the DimensionsChanged event.
        /// </summary>
        /// <param name="e">Event data.</param>
        private void OnDimensionsChanged(EventArgs e)
        {
            // Listeners run before the requirement is updated, so during the event they still see
            // the previous dimensions there.
            if (DimensionsChanged != null) {
                DimensionsChanged(this, e);
            }

            UpdateDimensionsRequirement();
        }

        /// <summary>
        /// Updates the requirement for the dimensions of the lookup table.
        /// </summary>
        private void UpdateDimensionsRequirement()
        {
            LookupTableRequirement r = s_requirement.GetValue(this);
            r.Dimensions = Dimensions;
        }

        /// <summary>
        /// Overrides the OnQuantityChanged method to update the parent mode.
        /// </summary>
        /// <param name="e">Event arguments for the OnQuantityChanged event.</param>
        protected override void OnQuantityChanged(EventArgs e)
        {
            // The base handling runs first, and then the requirement takes the new quantity.
            base.OnQuantityChanged(e);
            UpdateQuantityRequirement();
        }

        /// <summary>
        /// Updates the Parent mode to match the quantity of the input.
        /// </summary>
        private void UpdateQuantityRequirement()
        {
            LookupTableRequirement r = s_requirement.GetValue(this);
            r.Quantity = Quantity;
        }

        /// <summary>
        /// Gets or sets a value indicating whether this input is required on the system level for the current run.
        /// </summary>
        internal bool IsRequiredOnSystem
        {
            get {
                // A non-null key on the on-system requirement is what marks the input as required.
                return s_onSystemRequirement.GetValue(this).Key != null;
            }

            set {
                LookupTableRequirement r = s_onSystemRequirement.GetValue(this);
                // Setting the property to false clears the key, and setting it to true copies in
                // the current lookup table key.
                r.Key = value ? LookupTable : null;
            }
        }

        #endregion
    }
}
