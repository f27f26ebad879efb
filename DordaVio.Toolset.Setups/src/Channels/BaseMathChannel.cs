using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using DordaVio.Calibration;
using DordaVio.Toolset.Setups.Channels;
using DordaVio.Toolset.Setups.Constants;
using DordaVio.Toolset.Setups.Functions;
using DordaVio.Toolset.Setups.Validators;

namespace DordaVio.Toolset.Setups.Channels
{
    /// <summary>
    /// A MathChannel takes a math function as input and
    /// creates a channel that will produce values according to the mathematics
    /// expressed as the mathfunction.
    /// </summary>
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core", false)]
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling")]
    public abstract class BaseMathChannel : Channel, IMathNodeProvider
    {
        #region Internal Types

        /// <summary>
        /// Streams carry version 1 when the channel has no lookup-table inputs and version 2 when
        /// it has some. Both layouts are identical except that version 2 appends the lookup-table
        /// collection at the end.
        /// </summary>
        const int s_noLookupTablesVersion = 1;  // This is the normal version, it's what we save only if we have no lookup table inputs
        const int s_lookupTablesVersion = 2;    // This is the version we save if we have lookup tables.  The content is identical apart from the table input collection

        /// <summary>
        /// Deserialize rejects any stream whose version is above this value. A new layout therefore
        /// needs a new constant here and a matching branch in both Serialize and Deserialize.
        /// </summary>
        const int s_currentVersion = s_lookupTablesVersion;  // This is what the highest version we support is.

        #endregion

        #region Constructors / Destructors

        /// <summary>
        /// Creates a new BaseMathChannel object.
        /// </summary>
        protected BaseMathChannel()
        {
            // Setup inputs
            s_channelInputs.SetValue(this, new ChannelMathInputDataCollection(OnChannelInputsChanged));
            // The change callbacks are passed in here so that the stash-and-reuse of removed
            // inputs works from the start.
            s_constantInputs.SetValue(this, new ConstantMathInputDataCollection(OnConstantInputsChanged));
            s_lookupTableInputs.SetValue(this, new LookupTableMathInputDataCollection(OnLookupTableInputsChanged));

            // Setup output default units
            s_outputUnit.SetValue(this, s_unitsDatabase.DefaultUnit(Quantity));

            // Setup self requirement and math requirements

            s_mathChannelFunctionalityRequirement.SetValue(this,
                new CoreFunctionalityRequirement { Key = new CoreFunctionalityKey(CoreFunctionality.MathChannels) });
            // The self requirement starts without a key. UpdateSelfRequirement fills it in after
            // initialization.
            s_selfRequirement.SetValue(this, new ChannelRequirement(KeyValidation.None, FixedRequirements.None));
        }
        #endregion

        #region Serialization

        /// <summary>
        /// Deserializes the object from the stream.
        /// </summary>
        /// <param name="reader">The binary reader.</param>
        /// <seealso cref="GetStreamId" />
        /// <seealso cref="Serialize" />
        protected override void Deserialize(System.IO.BinaryReader reader)
        {
            if (reader == null)
                throw new ArgumentNullException("reader");

            // The version comes before the base data, so it must be read first. The read order
            // below must match the write order in Serialize exactly.
            int version = reader.ReadInt32();
            if (version > s_currentVersion)
                throw new System.IO.IOException(SetupElement.PersistenceVersionTooNew);

            base.Deserialize(reader);
            s_channelInputs.Read(this, reader);
            s_constantInputs.Read(this, reader);
            s_outputUnit.Read(this, reader);

            // Hook channel math input data to notify us.  Note: we are deserializing, so this is a *new* object that notifies us
            foreach (ChannelMathInputData input in ChannelInputs)
                HookUpChannelMathInputDataNotifications(input);

            // Lookup tables only exist in the newer version of the math channel
            if (version > s_noLookupTablesVersion)
                s_lookupTableInputs.Read(this, reader);
        }

        /// <summary>
        /// Serializes the object to the stream.
        /// </summary>
        /// <param name="writer">The binary writer.</param>
        /// <seealso cref="GetStreamId" />
        /// <seealso cref="Deserialize" />
        protected override void Serialize(System.IO.BinaryWriter writer)
        {
            if (writer == null)
                throw new ArgumentNullException("writer");

            bool needLookupTables = LookupTableInputs.Count > 0;

            // The version is chosen from the content, so a channel with no lookup tables always
            // saves as version 1.
            writer.Write(needLookupTables ? s_lookupTablesVersion : s_noLookupTablesVersion);
            base.Serialize(writer);
            s_channelInputs.Write(this, writer);
            s_constantInputs.Write(this, writer);
            s_outputUnit.Write(this, writer);

            // The lookup tables are written last and only under version 2, which matches the
            // version check at the end of Deserialize.
            if (needLookupTables)
                s_lookupTableInputs.Write(this, writer);
        }

        #endregion

        #region SetupElement Overrides

        protected override void OnInitialized()
        {
            base.OnInitialized();
            // UpdateSelfRequirement skips uninitialized channels, so the requirement is first set
            // here.
            UpdateSelfRequirement();
        }

        #endregion

        #region Properties

        /// <summary>
        /// Gets or sets the Name of this channel.
        /// </summary>
        /// <seealso cref="VerifyName" />
        public new string Name
        {
            get { return base.Name; }

            set
            {
                if (!IsEditable)
                    throw new NotEditableException();

                base.Name = value;
            }
        }

        /// <summary>
        /// Occurs when the name changed.
        /// </summary>
        public event EventHandler NameChanged;

        /// <summary>
        /// Called when NameChanged.
        /// </summary>
        protected override void OnNameChanged(EventArgs e)
        {
            base.OnNameChanged(e);

            // The self requirement's key is built from the name, so it has to follow renames.
            UpdateSelfRequirement();

            if (NameChanged != null)
                NameChanged(this, e);
        }

        /// <summary>Gets the name of the channel.</summary>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1024:UsePropertiesWhereAppropriate")]
        public string GetChannelName()
        {
            return Name;
        }
        
        /// <summary>
        /// Gets or sets the quantity of data stored in this channel.
        /// </summary>
        public new Quantity Quantity
        {
            get { return base.Quantity; }

            set
            {
                if (!IsEditable)
                    throw new NotEditableException();

                if (base.Quantity != value)
                {
                    // The default output unit and the preview callback run inside the same undo
                    // token as the quantity change. This runs only when the value actually
                    // differs.
                    using (GetUndoToken("Change Channel Quantity"))
                    {
                        base.Quantity = value;

                        // Set the default unit since it probably changed
                        SetDefaultOutputUnit();

                        OnPreviewQuantityChanged(EventArgs.Empty);
                    }
                }
            }
        }

        /// <summary>
        /// Sets the output unit directly, without going through the OutputUnit setter. That skips
        /// its editability check and preview hook. A channel with no name keeps its current unit,
        /// and (Quantity)0 gives (Unit)0.
        /// </summary>
        private void SetDefaultOutputUnit()
        {
            var channelName = Name;
            if (!string.IsNullOrEmpty(channelName))
            {
                Unit defaultUnit = (Unit)0;

                Quantity quantity = Quantity;

                if (quantity != (Quantity)0)
                {
                    defaultUnit = Metadata.MetadataContext.Current.ChannelDatabase.GetInformation(
                        new PropertyDatabases.ChannelIdentifier(channelName, quantity)).Unit;
                }

                s_outputUnit.SetValue(this, defaultUnit);
            }
        }

        /// <summary>
        /// Raised when [PreviewQuantityChanged]
        /// </summary>
        /// <remarks>Use this to validate that the change is ok and cancel the changes if
        /// they aren't acceptable.</remarks>
        protected virtual void OnPreviewQuantityChanged(EventArgs e)
        { }

        /// <summary>
        /// Called when Quantity changed.
        /// </summary>
        protected override void OnQuantityChanged(EventArgs e)
        {
            base.OnQuantityChanged(e);
            // The output unit is validated against Quantity, so a change of quantity requires it
            // to be checked again.
            s_outputUnit.Revalidate(this);
        }

        /// <summary>
        /// Gets or sets the UserUnit of this channel, for converted the stored values in
        /// the channel to user friendly units.
        /// </summary>
        public new string UserUnit
        {
            get { return base.UserUnit; }

            set
            {
                if (!IsEditable)
                    throw new NotEditableException();

                using (GetUndoToken(ChannelResources.SetUserUnitUndoToken))
                {
                    base.UserUnit = value;

                    OnPreviewUserUnitChanged(EventArgs.Empty);
                }
            }
        }

        protected virtual void OnPreviewUserUnitChanged(EventArgs e)
        { }

        /// <summary>
        /// Gets or sets the data type of the data in the channel.
        /// </summary>
        /// <seealso cref="DordaVio.Toolset.DataType" />
        public new DordaVio.Toolset.DataType DataType
        {
            get { return base.DataType; }

            set
            {
                if (!IsEditable)
                    throw new NotEditableException();

                using (GetUndoToken(ChannelResources.SetDataTypeUndoToken))
                {
                    base.DataType = value;

                    OnPreviewDataTypeChanged(EventArgs.Empty);
                }
            }
        }

        /// <summary>
        /// Raised when [PreviewDataTypeChanged].
        /// </summary>
        /// <remarks>Use this to validate that the change is ok and cancel the change if
        /// it isn't acceptable.</remarks>
        protected virtual void OnPreviewDataTypeChanged(EventArgs e)
        { }

        /// <summary>
        /// Gets or sets the unit to use when creating samples for this math channel.
        /// </summary>
        /// <value>The output unit.</value>
        public Unit OutputUnit
        {
            get { return s_outputUnit.GetValue(this); }

            set
            {
                if (!IsEditable)
                    throw new NotEditableException();

                using (GetUndoToken(ChannelResources.SetOutputUnitUndoToken))
                {
                    s_outputUnit.SetValue(this, value);

                    OnPreviewOutputUnitChanged(EventArgs.Empty);
                }
            }
        }

        /// <summary>
        /// Raised before the OutputUnit changes, to verify/adjust the change.
        /// </summary>
        /// <remarks>Use this callback to validate/adjust the output unit change.  Throwing
        /// an exception here cancels the change.</remarks>
        protected virtual void OnPreviewOutputUnitChanged(EventArgs e)
        {
        }

        /// <summary>
        /// Occurs when the unit to use when creating samples for this math channel changes.
        /// </summary>
        /// <value>The output unit.</value>
        public event EventHandler OutputUnitChanged;

        /// <summary>
        /// Called when the OutputUnit of this channel changed.
        /// </summary>
        protected virtual void OnOutputUnitChanged(EventArgs e)
        {
            if (OutputUnitChanged != null)
                OutputUnitChanged(this, e);
        }

        /// <summary>
        /// Gets the inputs to this math channel, that are the source of samples for this channel's
        /// math function.
        /// </summary>
        /// <value>The math inputs.</value>
        public ChannelMathInputDataCollection ChannelInputs
        {
            get { return s_channelInputs.GetValue(this); }
        }

        /// <summary>
        /// Gets the input constants to this math channel.
        /// </summary>
        /// <value>The input constants.</value>
        public ConstantMathInputDataCollection ConstantInputs
        {
            get { return s_constantInputs.GetValue(this); }
        }

        /// <summary>
        /// Gets the lookup tables that are used by the math function.
        /// </summary>
        public LookupTableMathInputDataCollection LookupTableInputs
        {
            get { return s_lookupTableInputs.GetValue(this); }
        }

        /// <summary>
        /// Removed inputs are kept by key so that re-adding the same key restores the earlier data
        /// and its settings. The first removed entry for a key wins, and later ones for that key
        /// are ignored.
        /// </summary>
        void OnChannelInputsChanged(NotifyCollectionChangedEventArgs args)
        {
            if (args.OldItems != null)
            {
                foreach (ChannelMathInputData input in args.OldItems)
                {
                    ChannelKey channelKey = input.Channel;

                    if (!m_previousChannelInputData.ContainsKey(channelKey))
                        m_previousChannelInputData.Add(channelKey, input);
                }
            }

            MarkChannelInputsForRevalidation();
        }

        void OnConstantInputsChanged(NotifyCollectionChangedEventArgs args)
        {
            if (args.OldItems != null)
            {
                foreach (ConstantMathInputData input in args.OldItems)
                {
                    ConstantKey constantKey = input.Constant;

                    if (!m_previousConstantInputData.ContainsKey(constantKey))
                        m_previousConstantInputData.Add(constantKey, input);
                }
            }

            MarkConstantInputsForRevalidation();
        }

        void OnLookupTableInputsChanged(NotifyCollectionChangedEventArgs args)
        {
            if (args.OldItems != null)
            {
                foreach (LookupTableMathInputData input in args.OldItems)
                {
                    LookupTables.LookupTableKey LookupTableKey = input.LookupTable;

                    if (!m_previousLookupTableInputData.ContainsKey(LookupTableKey))
                        m_previousLookupTableInputData.Add(LookupTableKey, input);
                }
            }

            MarkLookupTableInputsForRevalidation();
        }

        /// <summary>
        /// These dictionaries use the same ResourceKeyComparer as UpdateInputs, so a key removed
        /// there will be found again when it is recreated.
        /// </summary>
        private readonly Dictionary<ChannelKey, ChannelMathInputData> m_previousChannelInputData =
            new Dictionary<ChannelKey, ChannelMathInputData>(ResourceKeyComparer<ChannelKey>.Default);
        private readonly Dictionary<ConstantKey, ConstantMathInputData> m_previousConstantInputData =
            new Dictionary<ConstantKey, ConstantMathInputData>(ResourceKeyComparer<ConstantKey>.Default);
        private readonly Dictionary<LookupTables.LookupTableKey, LookupTableMathInputData> m_previousLookupTableInputData =
            new Dictionary<LookupTables.LookupTableKey, LookupTableMathInputData>(ResourceKeyComparer<LookupTables.LookupTableKey>.Default);

        #endregion

        #region SetupElement Overrides

        protected override void OnUsageChanged(EventArgs e)
        {
            base.OnUsageChanged(e);

            // Input requirements are pushed only while the channel is in use, and the Update
            // methods check InUse again themselves.
            if (InUse)
            {
                UpdateInputChannelRequirements();
                UpdateInputLookupTableRequirements();
            }
        }

        protected override void OnIsRequiredOnSystemChanged(EventArgs e)
        {
            base.OnIsRequiredOnSystemChanged(e);

            UpdateInputChannelRequirements();
            UpdateInputLookupTableRequirements();
        }

        #endregion

        #region Inputs and Dependencies

        /// <summary>
        /// Called by derived classes when they need to update the math input channels
        /// for new input channels that are needed.
        /// </summary>
        protected void UpdateInputs()
        {
            // Channel inputs are the only ones that get rate notifications hooked and unhooked.
            UpdateInputs(s_channelInputs.GetValue(this),
                GetInputChannels(),
                channelInput => channelInput.Channel,
                key => CreateMathInputDataFromChannelKey(key),
                s_channelInputComparer,
                channelInput => HookUpChannelMathInputDataNotifications(channelInput),
                channelInput => UnHookChannelMathInputDataNotifications(channelInput));

            UpdateInputs(s_constantInputs.GetValue(this),
                GetInputConstants(),
                constantInput => constantInput.Constant,
                key => CreateMathInputDataFromConstantKey(key),
                s_constantInputComparer);

            UpdateInputs(s_lookupTableInputs.GetValue(this),
                GetInputLookupTables(),
                lookupTableInput => lookupTableInput.GetInputInfo(),
                info => CreateMathInputDataFromLookupTableInputInfo(info),
                s_lookupTableInputComparer);

            // Requirements are refreshed after the sync so that newly created inputs also receive
            // the channel's IsRequiredOnSystem.
            UpdateInputChannelRequirements();
            UpdateInputLookupTableRequirements();

            // Protection depends on the consumed channels, which may just have changed.
            OnIsProtectedChanged(EventArgs.Empty);
        }

        ChannelMathInputData CreateMathInputDataFromChannelKey(ChannelKey key)
        {
            ChannelMathInputData data;

            // Stored data is reused and taken out of the dictionary, so each stored entry is
            // handed back at most once.
            if (m_previousChannelInputData.TryGetValue(key, out data))
            {
                m_previousChannelInputData.Remove(key);
            }
            else
            {
                // New data gets a quantity only when the channel resolves. If the setup exists but
                // the channel does not resolve, the unit becomes (Unit)0. Without a setup, neither
                // the quantity nor the unit is set.
                data = new ChannelMathInputData(key);

                Setup setup = Setup;
                if (setup != null)
                {
                    Channel channel = setup.ResolveResource(key) as Channel;
                    Quantity quantity = (Quantity)0;
                    if (channel != null)
                    {
                        quantity = channel.Quantity;
                        data.Quantity = quantity;
                    }
                    data.Unit = quantity == (Quantity)0
                        ? ((Unit)0)
                        : Metadata.MetadataContext.Current.ChannelDatabase.GetInformation(
                            new PropertyDatabases.ChannelIdentifier(key.Name, quantity)).Unit;
                }
            }
            return data;
        }

        ConstantMathInputData CreateMathInputDataFromConstantKey(ConstantKey key)
        {
            ConstantMathInputData data;

            if (m_previousConstantInputData.TryGetValue(key, out data))
            {
                m_previousConstantInputData.Remove(key);
            }
            else
            {
                data = new ConstantMathInputData(key);
                Setup setup = Setup;

                // Look up the constant and match the data's quantity to it
                if (setup != null)
                {
                    Constants.Constant c = setup.ResolveResource(key) as Constants.Constant;
                    if (c != null)
                        data.Quantity = c.Quantity;
                }
            }

            return data;
        }

        LookupTableMathInputData CreateMathInputDataFromLookupTableInputInfo(LookupTableInputInfo info)
        {
            LookupTableMathInputData data;

            if (m_previousLookupTableInputData.TryGetValue(info.Key, out data))
            {
                m_previousLookupTableInputData.Remove(info.Key);
                // Reused lookup-table data keeps its other settings, but its dimensions always
                // come from the current function input.
                data.Dimensions = info.Dimensions; // Make sure dimensions get updated
            }
            else
            {
                data = new LookupTableMathInputData(info.Key) { Dimensions = info.Dimensions };
                Setup setup = Setup;

                // Look up the table and match the data's quantity to it
                if (setup != null)
                {
                    LookupTables.LookupTable t = setup.ResolveResource(info.Key) as LookupTables.LookupTable;
                    if (t != null)
                        data.Quantity = t.Quantity;
                }
            }

            return data;
        }

        #region Inputs to function

        void HookUpChannelMathInputDataNotifications(ChannelMathInputData data)
        {
            data.LimitRateChanged += data_Changed;
            data.MaximumRateChanged += data_Changed;
        }

        void UnHookChannelMathInputDataNotifications(ChannelMathInputData data)
        {
            data.LimitRateChanged -= data_Changed;
            data.MaximumRateChanged -= data_Changed;
        }

        void data_Changed(object sender, EventArgs e)
        {
            OnInputInformationChanged(EventArgs.Empty);
        }

        #region Abstract Inputs

        /// <summary>
        /// Gets the inputs resource keys.
        /// </summary>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1024:UsePropertiesWhereAppropriate")]
        protected IEnumerable<ChannelKey> GetInputChannels()
        {
            return GetFunction().ChannelInputs;
        }

        /// <summary>
        /// Gets the inputs resource keys.
        /// </summary>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1024:UsePropertiesWhereAppropriate")]
        protected IEnumerable<ConstantKey> GetInputConstants()
        {
            return GetFunction().ConstantInputs;
        }

        /// <summary>
        /// Gets the inputs resource keys.
        /// </summary>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1024:UsePropertiesWhereAppropriate")]
        protected IEnumerable<LookupTableInputInfo> GetInputLookupTables()
        {
            return GetFunction().LookupTableInputs;
        }

        /// <summary>
        /// Gets the function of this math channel.
        /// </summary>
        /// <remarks>This must be overridden in derived classes.</remarks>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1024:UsePropertiesWhereAppropriate")]
        protected abstract MathFunction GetFunction();


        #endregion

        // Called by derived classes to unhook notifications from the channel
        protected void OnFunctionChanging()
        {
            GetFunction().UsesRegistersChanged -= Function_UsesRegistersChanged;
        }

        // Called by derived classes to hook up notifications to the channel
        protected void OnFunctionChanged()
        {
            GetFunction().UsesRegistersChanged += Function_UsesRegistersChanged;
        }

        void Function_UsesRegistersChanged(object sender, EventArgs e)
        {
            OnMustBeEvaluatedOnSystemChanged(EventArgs.Empty);
        }

        /// <summary>
        /// Syncs a math input collection with the function's current input keys. Keys are matched
        /// through the comparer. Data whose key is no longer an input is unhooked and removed, and
        /// each key not yet present gets data from createNewData. Hooks are optional and only
        /// channel inputs pass them.
        /// </summary>
        static void UpdateInputs<TData, TCollection, TResourceKey>(
            TCollection collection,
            IEnumerable<TResourceKey> functionInputs,
            Func<TData, TResourceKey> getResourceKeyFromData,
            Func<TResourceKey, TData> createNewData,
            IEqualityComparer<TResourceKey> comparer,
            Action<TData> hookUpNotifications = null,
            Action<TData> unHookNotifications = null)
            where TData : MathInputData
            where TCollection : MathInputDataCollection<TData>
        {
            // Do the removals
            List<TData> toRemove = new List<TData>();

            // Removals are only collected while enumerating the collection and are applied as one
            // batch afterwards. This avoids changing the collection during the loop.
            foreach (TData data in collection)
            {
                if (!functionInputs.Contains(getResourceKeyFromData(data), comparer))
                {
                    if (unHookNotifications != null)
                        unHookNotifications(data);

                    toRemove.Add(data);
                }
            }

            // Removals run before insertions. The removed data can then reach the collection's
            // change callback, which keeps it in the previous-input dictionary, and createNewData
            // below can hand it back if the same key returns.
            collection.RemoveItems(toRemove);
            toRemove.Clear();

            // Do the insertions
            foreach (TResourceKey input in functionInputs)
            {
                bool contained = collection.Any(inputData =>
                    comparer.Equals(getResourceKeyFromData(inputData), input));

                if (!contained)
                {
                    // Define new datum
                    TData datum = createNewData(input);
                    if (hookUpNotifications != null)
                        hookUpNotifications(datum);

                    // Insert it
                    toRemove.Add(datum);
                }
            }

            collection.AddItems(toRemove);
        }

        void UpdateInputChannelRequirements()
        {
            if (InUse)
            {
                // IsRequiredOnSystem is read once, and only when there is at least one input. With
                // no inputs nothing is read or set.
                bool? newRequired = null;

                foreach (ChannelMathInputData input in s_channelInputs.GetValue(this))
                {
                    if (newRequired == null)
                        newRequired = IsRequiredOnSystem;

                    input.IsRequiredOnSystem = newRequired.Value;
                }
            }
        }

        void UpdateInputLookupTableRequirements()
        {
            if (InUse)
            {
                // IsRequiredOnSystem is read once, and only when there is at least one table
                // input.
                bool? newRequired = null;

                foreach (LookupTableMathInputData input in s_lookupTableInputs.GetValue(this))
                {
                    if (newRequired == null)
                        newRequired = IsRequiredOnSystem;

                    input.IsRequiredOnSystem = newRequired.Value;
                }
            }
        }

        /// <summary>
        /// Marks the key input for revalidation, and triggers a notification for the channel's
        /// MustBeEvaluatedOnSystem changed too.
        /// </summary>
        /// <remarks>This is called after the channel's key input changes.</remarks>
        protected virtual void OnKeyInputChanged(EventArgs e)
        {
            // The key input affects MustBeEvaluatedOnSystem, so the self requirement and its
            // listeners are refreshed too.
            MarkChannelInputsForRevalidation();
            OnMustBeEvaluatedOnSystemChanged(EventArgs.Empty);
        }

        #endregion

        #endregion

        #region IMathNodeProvider Members

        /// <summary>
        /// Gets the channel input information, which is a map of channel keys to a number which is the
        /// consumed rate.
        /// </summary>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1024:UsePropertiesWhereAppropriate")]
        protected virtual IDictionary<ChannelKey, int> GetChannelInputInformation()
        {
            // Builds a map from each input channel to the rate it consumes, where int.MaxValue
            // means no limit. For example, LimitRate on with a MaximumRate of 100 maps to 100, and
            // LimitRate off maps to int.MaxValue. Add throws if two inputs have keys the comparer
            // treats as equal.
            Dictionary<ChannelKey, int> dictionary = new Dictionary<ChannelKey, int>(s_channelInputComparer);

            foreach (ChannelMathInputData input in ChannelInputs)
            {
                if (input.LimitRate)
                {
                    if (input.UseMaximumRateOfChannel)
                    {
                        // If the input channel does not resolve, its rate falls back to
                        // int.MaxValue, the same as an unlimited input.
                        Channel channel = Setup.ResolveResource(input.Channel) as Channel;

                        dictionary.Add(input.Channel, channel != null ? channel.MaximumRate : int.MaxValue);
                    }
                    else
                    {
                        dictionary.Add(input.Channel, input.MaximumRate);
                    }
                }
                else dictionary.Add(input.Channel, int.MaxValue);
            }
            return dictionary;
        }

        public event EventHandler InputInformationChanged;

        protected virtual void OnInputInformationChanged(EventArgs e)
        {
            if (InputInformationChanged != null)
                InputInformationChanged(this, e);
        }

        public IEnumerable<ChannelKey> ConsumedChannels
        {
            // A new dictionary is built on every call, so callers should not hold on to the
            // returned keys expecting them to update.
            get { return GetChannelInputInformation().Keys; }
        }

        IDictionary<ChannelKey, int> IMathNodeProvider.ConsumedChannelsAndRates
        {
            // The interface gets a read-only wrapper around a freshly built map, so callers cannot
            // change the channel's inputs through it.
            get { return new ReadOnlyDictionary<ChannelKey, int>(GetChannelInputInformation()); }
        }

        /// <summary>
        /// Returns a value indicating whether or not this response channel must be evaluated
        /// on the system.
        /// </summary>
        /// <returns>
        /// <c>true</c> if this instance must be evaluated on system; otherwise, <c>false</c>.
        /// </returns>
        /// <remarks>
        /// A math channel should always be evaluated on the system if it uses some registers, 
        /// while it can be evaluated on the client instead if it uses only input channels.
        /// </remarks>
        public bool MustBeEvaluatedOnSystem()
        {
            // Without a key input the channel must be evaluated on the system. With one, the
            // decision rests on whether the function uses registers.
            var channelKey = GetKeyInput();
            return channelKey == null ? true : GetFunction().UsesRegisters();
        }

        public event EventHandler MustBeEvaluatedOnSystemChanged;

        protected virtual void OnMustBeEvaluatedOnSystemChanged(EventArgs e)
        {
            UpdateSelfRequirement();

            if (MustBeEvaluatedOnSystemChanged != null)
                MustBeEvaluatedOnSystemChanged(this, e);
        }

        /// <summary>
        /// The self requirement carries this channel's name only while it must be evaluated on the
        /// system and has a name. Otherwise its key is null. Nothing happens before initialization,
        /// which is why OnInitialized calls this once.
        /// </summary>
        void UpdateSelfRequirement()
        {
            if (HasBeenInitialized)
            {
                var channelName = Name;
                s_selfRequirement.GetValue(this).Key =
                    MustBeEvaluatedOnSystem() && !string.IsNullOrEmpty(channelName)
                    ? new ChannelKey(channelName) : null;
            }
        }

        internal void FunctionUseOfRegistersChanged()
        {
            OnMustBeEvaluatedOnSystemChanged(EventArgs.Empty);
        }

        #endregion

        #region Evaluation

        /// <summary>
        /// Gets the tree representing the calibration equation necessary to transform the values.
        /// </summary>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1024:UsePropertiesWhereAppropriate")]
        public MathNode GetEvaluationTree()
        {
            // Input nodes are first converted by ApplyUnitConversion. The combined result is then
            // converted between unit (Unit)0 and OutputUnit for the channel's Quantity.
            double gain = s_unitsDatabase.Gain(Quantity, OutputUnit, 0);
            double offset = s_unitsDatabase.Offset(Quantity, OutputUnit, 0);
            return GenerateEvaluationTree().Traverse(ApplyUnitConversion).ApplyConversion(gain, offset);
        }

        protected virtual MathNode GenerateEvaluationTree()
        {
            return GetFunction().GetEvaluationTree();
        }

        /// <summary>
        /// Returns the first input whose name matches exactly, using an ordinal, case-sensitive
        /// comparison. Returns null when no input matches.
        /// </summary>
        protected virtual MathInputData GetMathInputDataForInput(string name, bool isConstant)
        {
            MathInputData mathInputData = null;

            if (isConstant)
            {
                foreach (ConstantMathInputData input in s_constantInputs.GetValue(this))
                {
                    if (input.Constant.Name == name)
                    {
                        mathInputData = input;
                        break;
                    }
                }
            }
            else
            {
                foreach (ChannelMathInputData input in s_channelInputs.GetValue(this))
                {
                    if (input.Channel.Name == name)
                    {
                        mathInputData = input;
                        break;
                    }
                }
            }
            return mathInputData;
        }

        protected virtual MathInputData GetMathLookupTableNodeInputDataForInput(string name)
        {
            MathInputData mathInputData = null;

            foreach (LookupTableMathInputData input in s_lookupTableInputs.GetValue(this))
            {
                if (input.LookupTable.Name == name)
                {
                    mathInputData = input;
                    break;
                }
            }

            return mathInputData;
        }

        /// <summary>
        /// Channel nodes are always converted, using the stored input Unit. Named constants are
        /// converted from the constant's own unit. Lookup nodes are converted only when the table
        /// resolves. A quantity mismatch between a resource and its input data throws
        /// NotSupportedException.
        /// </summary>
        MathNode ApplyUnitConversion(MathNode node)
        {
            ChannelNode channelNode = node as ChannelNode;

            if (channelNode != null)
            {
                MathInputData mathData = GetMathInputDataForInput(channelNode.Name, false);

                double gain = s_unitsDatabase.Gain(mathData.Quantity, (Unit)0, mathData.Unit);
                double offset = s_unitsDatabase.Offset(mathData.Quantity, (Unit)0, mathData.Unit);

                node = channelNode.ApplyConversion(gain, offset);
            }
            else
            {
                // Convert constants and lookups to the current user unit

                ConstNode c = node as ConstNode;
                if (c != null)
                {
                    // Constants with a literal value have no setup resource, so they are left
                    // unconverted.
                    if (!c.HasValue)
                    {
                        // Only need a conversion if it's not hardwired
                        MathInputData mathData = GetMathInputDataForInput(c.Name, true);
                        Constant constant = Setup.ResolveResource(new ConstantKey(c.Name)) as Constant;

                        if (constant.Quantity == mathData.Quantity)
                        {
                            double gain = s_unitsDatabase.Gain(mathData.Quantity, constant.Value.Unit, mathData.Unit);
                            double offset = s_unitsDatabase.Offset(mathData.Quantity, constant.Value.Unit, mathData.Unit);

                            node = c.ApplyConversion(gain, offset);
                        }
                        else
                            throw new NotSupportedException();
                    }
                }
                else
                {
                    LutNode l = node as LutNode;
                    if (l != null)
                    {
                        MathInputData mathData = GetMathLookupTableNodeInputDataForInput(l.Name);
                        LookupTables.LookupTable table = Setup.ResolveResource(new LookupTables.LookupTableKey(l.Name)) as LookupTables.LookupTable;

                        // If the table does not resolve, its node is returned unchanged.
                        if (table != null)
                        {
                            if (table.Quantity == mathData.Quantity)
                            {
                                double gain = s_unitsDatabase.Gain(mathData.Quantity, (Unit)0, mathData.Unit);
                                double offset = s_unitsDatabase.Offset(mathData.Quantity, (Unit)0, mathData.Unit);

                                node = l.ApplyConversion(gain, offset);
                            }
                            else
                                throw new NotSupportedException();
                        }
                    }
                }
            }
            
            return node;
        }

        #endregion

        #region Revalidation

        /// <summary>
        /// These methods do nothing while the channel has no setup.
        /// </summary>
        protected void MarkChannelInputsForRevalidation()
        {
            Setup setup = Setup;
            if (setup != null)
            {
                foreach (ChannelMathInputData channelMathInputData in ChannelInputs)
                {
                    setup.Revalidate(channelMathInputData);
                }
            }
        }

        protected void MarkConstantInputsForRevalidation()
        {
            Setup setup = Setup;
            if (setup != null)
            {
                foreach (ConstantMathInputData constantMathInputData in ConstantInputs)
                {
                    setup.Revalidate(constantMathInputData);
                }
            }
        }

        protected void MarkLookupTableInputsForRevalidation()
        {
            Setup setup = Setup;
            if (setup != null)
            {
                foreach (LookupTableMathInputData lookupTableMathInputData in LookupTableInputs)
                {
                    setup.Revalidate(lookupTableMathInputData);
                }
            }
        }

        #endregion

        #region Isprotected

        private bool m_determiningIsProtected;

        /// <summary>
        /// Gets a flag indicating whether this channel is protected.
        /// </summary>
        /// <remarks>
        /// A math channel is protected if its own definition is protected, or if
        /// any of its inputs are protected.
        /// </remarks>
        public override bool IsProtected
        {
            get
            {
                bool result = false;

                // This prevents this array test from winding up with an infinite recursion
                if (!m_determiningIsProtected)
                {
                    m_determiningIsProtected = true;
                    try
                    {
                        result = base.IsProtected;

                        Setup setup = Setup;
                        if (!result && setup != null)
                        {
                            // The channel is also protected when any consumed channel that resolves is
                            // protected. Consumed channels that do not resolve are ignored.
                            foreach (ChannelKey input in ConsumedChannels)
                            {
                                Channel channel = setup.ResolveResource<Channel>(input);
                                if (channel != null && channel.IsProtected)
                                {
                                    result = true;
                                    break;
                                }
                            }
                        }
                    }
                    finally
                    {
                        m_determiningIsProtected = false;
                    }
                }

                return result;
            }
        }

        #endregion

        #region Validation

        #region Properties

        /// <summary>
        /// A change to the output unit raises OutputUnitChanged, and values are validated as units
        /// of the channel's current Quantity.
        /// </summary>
        static readonly SmartProperty<Unit, BaseMathChannel> s_outputUnit = SetupElement.CreateProperty<Unit, BaseMathChannel>(
            channel => channel.OutputUnit,
            new EnumData<BaseMathChannel, Unit>(
                (channel, unit) => channel.OnOutputUnitChanged(EventArgs.Empty),
                new UnitValidation<BaseMathChannel>(channel => channel.Quantity))
            );

        static readonly SmartProperty<ChannelMathInputDataCollection, BaseMathChannel> s_channelInputs = SetupElement.CreateProperty<ChannelMathInputDataCollection, BaseMathChannel>(
            channel => channel.ChannelInputs,
            new PersistedCollectionData<BaseMathChannel, ChannelMathInputDataCollection, ChannelMathInputData>()
            );

        static readonly SmartProperty<ConstantMathInputDataCollection, BaseMathChannel> s_constantInputs = SetupElement.CreateProperty<ConstantMathInputDataCollection, BaseMathChannel>(
            channel => channel.ConstantInputs,
            new PersistedCollectionData<BaseMathChannel, ConstantMathInputDataCollection, ConstantMathInputData>()
            );

        static readonly SmartProperty<LookupTableMathInputDataCollection, BaseMathChannel> s_lookupTableInputs = SetupElement.CreateProperty<LookupTableMathInputDataCollection, BaseMathChannel>(
            channel => channel.LookupTableInputs,
            new PersistedCollectionData<BaseMathChannel, LookupTableMathInputDataCollection, LookupTableMathInputData>()
            );

        static readonly SmartProperty<CoreFunctionalityRequirement, BaseMathChannel> s_mathChannelFunctionalityRequirement = SetupElement.CreateHiddenProperty<CoreFunctionalityRequirement, BaseMathChannel>(
            new SmartPropertyData<BaseMathChannel, CoreFunctionalityRequirement>()
            );

        static readonly SmartProperty<ChannelRequirement, BaseMathChannel> s_selfRequirement = SetupElement.CreateHiddenProperty<ChannelRequirement, BaseMathChannel>(
            new SmartPropertyData<BaseMathChannel, ChannelRequirement>());

        #endregion

        static readonly UnitsDatabase s_unitsDatabase = new UnitsDatabase();
        static readonly ResourceKeyComparer<ChannelKey> s_channelInputComparer = ResourceKeyComparer<ChannelKey>.Default;
        static readonly ResourceKeyComparer<ConstantKey> s_constantInputComparer = ResourceKeyComparer<ConstantKey>.Default;
        static readonly LookupTableInputInfoComparer s_lookupTableInputComparer = LookupTableInputInfoComparer.Default;

        #endregion

        #region Convenience
        #region Setup object resource

        /// <summary>
        /// Gets the function key to key input.
        /// </summary>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1024:UsePropertiesWhereAppropriate")]
        public abstract ChannelKey GetKeyInput();

        #endregion
        #endregion
    }

}
