using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using DordaVio.Toolset.Setups.Streams;
using DordaVio.Toolset.Setups.ViewModels.Properties;
using DordaVio.Toolset.Setups.ViewModels.Streams.Units;
using DordaVio.Toolset.ViewModels;

namespace DordaVio.Toolset.Setups.ViewModels.Streams
{
    /// <summary>
    /// View model for a single signal inside a Dbc file.
    /// </summary>
    [System.Obsolete("Moved to DordaVio.Toolset.Metadata.Core")]
    public class DbcSignalViewModel : NotifyPropertyChangedBase
    {
        /// <summary>
        /// Events.
        /// </summary>
        #region Events

        /// <summary>
        /// Occurs when the IsEnabled property value changes.
        /// </summary>
        public event EventHandler IsEnabledChanged;

        /// <summary>
        /// Occurs when the Quantity property value changes.
        /// </summary>
        public event EventHandler QuantityChanged;

        /// <summary>
        /// Occurs when the Unit property value changes.
        /// </summary>
        public event EventHandler UnitChanged;

        /// <summary>
        /// Occurs when the UnitMappingType property value changes.
        /// </summary>
        public event EventHandler UnitMappingTypeChanged;

        /// <summary>
        /// Occurs when the HasUnappliedChanges property value changes.
        /// </summary>
        public event EventHandler HasUnappliedChangesChanged;

        #endregion

        /// <summary>
        /// Fields.
        /// </summary>
        #region Fields

        private const string s_useFullSignalNamesPropertyName = "UseFullSignalNames";

        private readonly UnitManager m_unitManager;
        
        private bool m_haveProcessedUnitString;
        private Quantity m_quantity;
        private Unit m_unit;
        private string m_unitString;
        private UnitMapping m_unitMapping;
        private UnitMappingType? m_unitMappingType;
        private bool m_hasUnitMappingApplied;
        private double m_unitGain;
        private double m_unitOffset;
        private bool m_hasUnsavedChanges;

        #endregion

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="message">The parent message data context.</param>
        /// <param name="signal">The signal to wrap.</param>
        /// <param name="direction">The direction of the logger IO stream.</param>
        /// <param name="unitManager">The current unit mapping manager.</param>
        #region Constructor
        internal DbcSignalViewModel(DbcMessageViewModel message, Dbc.Signal signal, IOStreamDirection direction, UnitManager unitManager)
        {
            Message = message;
            Signal = signal;
            m_unitManager = unitManager;
            // Multiplexed or multiplexor signals can only be imported for input streams; for any
            // other direction they are forced off below so they never reach the setup.
            CanImport = signal.MuxType == Dbc.MuxType.Normal || direction == IOStreamDirection.Decode;
            if (!CanImport)
            {
                // Deselect this signal
                signal.IsEnabled = false;
            }
            // The static settings object holds this view model only through a weak reference, so
            // it does not keep it alive; the handler detaches itself at the first change after the
            // view model is gone. (WPF's weak event managers are not implemented on Mono.)
            var weakThis = new WeakReference(this);
            PropertyChangedEventHandler handler = null;
            handler = (sender, e) =>
            {
                var target = (DbcSignalViewModel)weakThis.Target;
                if (target != null)
                    target.Default_PropertyChanged(sender, e);
                else
                    Settings.Default.PropertyChanged -= handler;
            };
            Settings.Default.PropertyChanged += handler;
        }

        #endregion

        /// <summary>
        /// Public interface.
        /// </summary>
        #region Public interface

        /// <summary>
        /// Whether or not this element is enabled.
        /// </summary>
        public bool IsEnabled
        {
            get { return Signal.IsEnabled; }
            set
            {
                // Need to check with CanImport flag because element can be disabled if User has selected 
                // Multiplexed (dependent) signal as input. However, if user toggles signal from another source 
                // (i.e. run the sourcecode), it will be disabled again.
                if (CanImport && value != Signal.IsEnabled)
                {
                    Signal.IsEnabled = value;
                    OnIsEnabledChanged();
                }
            }
        }

        private void OnIsEnabledChanged()
        {
            if (IsEnabledChanged != null)
            {
                IsEnabledChanged(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// The parent DBC Message that owns this signal.
        /// </summary>
        public DbcMessageViewModel Message { get; private set; }

        /// <summary>
        /// The signal.
        /// </summary>
        public Dbc.Signal Signal { get; private set; }

        /// <summary>
        /// Whether or not the user can import this signal.
        /// </summary>
        public bool CanImport { get; private set; }

        /// <summary>
        /// The name for display.
        /// </summary>
        public string Name
        {
            get
            {
                // Reread on each call; Default_PropertyChanged raises the Name change when this
                // setting flips.
                return Settings.Default.UseFullSignalNames
                    ? Signal.FullName
                    : Signal.Name;
            }
        }

        /// <summary>
        /// Get/set signal quantity mapping.
        /// </summary>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Usage", "CA2214:DoNotCallOverridableMethodsInConstructors")]
        public Quantity Quantity
        {
            get
            {
                ProcessUnitString();
                return m_quantity;
            }
            private set
            {
                // Events are raised only when the value actually changes.
                if (m_quantity != value)
                {
                    m_quantity = value;
                    OnQuantityChanged();
                }
            }
        }

        private void OnQuantityChanged()
        {
            if (QuantityChanged != null)
            {
                QuantityChanged(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Get the unit string of this signal
        /// </summary>
        public string UnitString
        {
            get
            {
                ProcessUnitString();
                return m_unitString;
            }
        }

        /// <summary>
        /// Get/set signal unit mapping.
        /// </summary>
        public Unit Unit
        {
            get
            {
                ProcessUnitString();
                return m_unit;
            }
            private set
            {
                if (m_unit != value)
                {
                    m_unit = value;
                    OnUnitChanged();
                }
            }
        }

        private void OnUnitChanged()
        {
            if (UnitChanged != null)
            {
                UnitChanged(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Get the unit mapping of this signal
        /// </summary>
        public UnitMapping UnitMapping
        {
            get
            {
                ProcessUnitString();
                return m_unitMapping;
            }
        }

        /// <summary>
        /// Get/set the unit mapping type.
        /// </summary>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Usage", "CA2214:DoNotCallOverridableMethodsInConstructors")]
        public UnitMappingType UnitMappingType
        {
            get
            {
                // Check if the type hasn't been computed
                if (!m_unitMappingType.HasValue)
                {
                    // Build type
                    ProcessUnitString();
                    // Empty is decided from the signal's own unit text, not from the processed
                    // m_unitString.
                    if (String.IsNullOrEmpty(Signal.UnitString))
                    {
                        // The type is cached until OnUnitMappingTypeChanged clears it; anything
                        // that changes the mapping must call that method or this value goes stale.
                        m_unitMappingType = UnitMappingType.Empty;
                    }
                    else
                    {
                        var type = UnitMappingType.Standard;
                        // Check if we need a unit mapping at all
                        if (m_unitMapping != null)
                        {
                            var isDefault = false;
                            // Check if it's what the signal already contains
                            if (m_unitManager.ContainsKey(Signal.UnitString))
                            {
                                var d = m_unitManager.Get(Signal.UnitString);
                                // While edits are pending, compare the pending values held in this
                                // view model rather than the mapping object, which already holds
                                // the unapplied edits.
                                var m = HasUnappliedChanges ? new UnitMapping(Signal.UnitString, this.Quantity, this.Unit, m_unitGain, m_unitOffset) : m_unitMapping;
                                // A mapping equal to the one the manager stores for this text
                                // counts as Default rather than Custom.
                                isDefault = d.Equals(m);
                            }
                            if (isDefault)
                            {
                                type = UnitMappingType.Default;
                            }
                            else if (m_quantity == Quantity.None)
                            {
                                // No quantity selected: the unit string is deliberately unmapped
                                type = m_hasUnitMappingApplied ? UnitMappingType.Custom : UnitMappingType.None;
                            }
                            else
                            {
                                type = UnitMappingType.Custom;
                            }
                        }
                        m_unitMappingType = type;
                    }
                }
                // Every branch above assigns m_unitMappingType, so Value is always set here.
                return m_unitMappingType.Value;
            }
        }

        private void OnUnitMappingTypeChanged()
        {
            // Reset and notify
            m_unitMappingType = null;
            if (UnitMappingTypeChanged != null)
            {
                UnitMappingTypeChanged(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Whether or not the signal has unapplied changes.
        /// </summary>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Usage", "CA2214:DoNotCallOverridableMethodsInConstructors")]
        public bool HasUnappliedChanges
        {
            get { return m_hasUnsavedChanges; }
            private set
            {
                if (m_hasUnsavedChanges != value)
                {
                    m_hasUnsavedChanges = value;
                    OnHasUnappliedChangesChanged();
                }
            }
        }

        private void OnHasUnappliedChangesChanged()
        {
            if (HasUnappliedChangesChanged != null)
            {
                HasUnappliedChangesChanged(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Get the multiplex index of this signal.
        /// </summary>
        public string MuxIndex
        {
            get
            {
                // Normal signals have no multiplex index and return null; the multiplexor itself
                // is shown as "*".
                string muxIndex = null;
                switch (Signal.MuxType)
                {
                    case Dbc.MuxType.MultiplexerSwitch:
                        muxIndex = "*";
                        break;
                    case Dbc.MuxType.Multiplexed:
                        muxIndex = Signal.MuxIndex.ToString(CultureInfo.CurrentCulture);
                        break;
                }
                return muxIndex;
            }
        }

        #endregion

        /// <summary>
        /// Implementation.
        /// </summary>
        #region Implementation

        private void Default_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == s_useFullSignalNamesPropertyName)
            {
                OnPropertyChanged(() => Name);
            }
        }

        /// <summary>
        /// Apply the unit string of this signal to itself.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "Need to catch all.")]
        public void ApplyUnitMapping()
        {
            // Make sure we have a mapping, otherwise we can't apply anything
            if (m_unitMapping != null)
            {
                // Save applied condition
                m_hasUnitMappingApplied = true;
                // Save changes
                if (HasUnappliedChanges)
                {
                    // Assign units from current mapping
                    this.Quantity = m_unitMapping.Quantity;
                    this.Unit = m_unitMapping.Unit;
                    // Gain, offset and the unit text only follow the mapping when it names a
                    // quantity; with Quantity.None the signal keeps its raw text and a neutral
                    // gain of 1 and offset of 0.
                    if (m_quantity != Quantity.None)
                    {
                        // Assign the gain and offset in the new unit
                        m_unitGain = m_unitMapping.Gain;
                        m_unitOffset = m_unitMapping.Offset;
                        // Assign current unit string
                        m_unitString = UnitsDatabase.Instance.UnitAbbr(m_quantity, m_unit);
                    }
                    else
                    {
                        // Without a quantity, no gain or offset is applied
                        m_unitGain = 1;
                        m_unitOffset = 0;
                    }
                    // Reset sentinel
                    HasUnappliedChanges = false;
                }
                // Signal to the world
                OnUnitMappingTypeChanged();
            }
        }

        /// <summary>
        /// Apply the local unit mapping to the unit mapping manager.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "Need to catch all")]
        public void ApplyUnitMapping(UnitMapping source)
        {
            if (m_unitMapping != null)
            {
                // The source is copied into the manager's mapping object, so every signal sharing
                // that unit text sees the change through its own PropertyChanged handler.
                m_unitMapping.CopyFrom(source);
                // The copy raises PropertyChanged and so sets HasUnappliedChanges, which lets the
                // following apply take the new values.
                ApplyUnitMapping();
            }
        }

        /// <summary>
        /// Revert the unit string of this signal to its current default mapping.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "Need to catch all.")]
        public void RevertUnitMapping()
        {
            if (m_unitMapping != null)
            {
                // Reset returns the shared mapping to its default, which also raises
                // PropertyChanged and marks unapplied changes; those flags are cleared again
                // below.
                m_unitMapping.Reset();
                m_unitString = m_unitMapping.UnitString;
                this.Quantity = m_unitMapping.Quantity;
                this.Unit = m_unitMapping.Unit;
                // Default Gain & Offset
                m_unitGain = 1.0;
                m_unitOffset = 0.0;
                m_hasUnitMappingApplied = false;
                HasUnappliedChanges = false;
                OnUnitMappingTypeChanged();
            }
        }

        /// <summary>
        /// Apply the unit mapping wrapper--if any--to the underlying signal object, 
        /// contextually building proper unit mappings.
        /// </summary>
        public void ApplyUnitMappingToSignal()
        {
            // Disabled signals are left untouched, so their unit string, gain and offset stay as
            // read from the file.
            if (IsEnabled)
            {
                Signal.Quantity = m_quantity;
                if (m_quantity == Quantity.None)
                {
                    // With no quantity the unit text is kept as it stands and no gain or offset is
                    // applied to the signal.
                    Signal.UnitString = m_unitString;
                }
                else
                {
                    // Assign the unit mapping 
                    Signal.UnitString = null;
                    Signal.Unit = m_unit;
                    if (m_unitMapping != null)
                    {
                        // Gain and offset are multiplied into the signal's current values, so
                        // calling this twice on the same signal applies the mapping twice.
                        Signal.Gain *= m_unitGain;
                        // Offset is scaled by the same gain before adding the mapping offset so
                        // the result is (raw * gain + offset) * unitGain + unitOffset. With gain
                        // 2, offset 1, unitGain 10 and unitOffset 5 the signal ends with gain 20
                        // and offset 15.
                        Signal.Offset = Signal.Offset * m_unitGain + m_unitOffset;
                    }
                }
            }
        }

        /// <summary>
        /// Process the unit string if necesary.
        /// </summary>
        private void ProcessUnitString()
        {
            if (!m_haveProcessedUnitString)
            {
                // The flag is set before parsing so the property getters called from here and from
                // event handlers do not start parsing again.
                m_haveProcessedUnitString = true;
                m_unitString = Signal.UnitString;
                if (!String.IsNullOrEmpty(m_unitString))
                {
                    // Abbreviations are tried first, then descriptions; only when neither matches
                    // is the text treated as a custom unit that needs a mapping.
                    if (UnitsDatabase.Instance.QuantityFromUnitAbbr(m_unitString, out m_quantity))
                    {
                        UnitsDatabase.Instance.UnitFromUnitAbbr(m_unitString, out m_unit);
                    }
                    else
                        if (UnitsDatabase.Instance.QuantityFromUnitDesc(m_unitString, out m_quantity))
                        {
                            UnitsDatabase.Instance.UnitFromUnitDesc(m_unitString, out m_unit);
                        }
                        else
                        {
                            // Signal is using some custom formatting, See if we have mapping for the input
                            m_hasUnitMappingApplied = m_unitManager.ContainsKey(m_unitString);
                            // Either an existing mapping or a new one will always be returned
                            m_unitMapping = m_unitManager.Get(m_unitString);
                            // Listen for changes
                            m_unitMapping.PropertyChanged += m_unitMapping_PropertyChanged;
                            m_quantity = m_unitMapping.Quantity;
                            m_unit = m_unitMapping.Unit;
                            m_unitGain = m_unitMapping.Gain;
                            m_unitOffset = m_unitMapping.Offset;
                        }
                    // If a known unit mapping string is attached to the value, we can use it.
                    if (m_quantity != Quantity.None)
                    {
                        // Any text that resolved to a quantity is rewritten to the canonical
                        // abbreviation, so UnitString may differ from the text in the file.
                        m_unitString = UnitsDatabase.Instance.UnitAbbr(m_quantity, m_unit);
                    }
                }
            }
        }

        private void m_unitMapping_PropertyChanged(object sender, EventArgs e)
        {
            // Any property change on the mapping, including changes made through another signal
            // sharing it, marks this signal as having pending edits.
            HasUnappliedChanges = true;
            OnUnitMappingTypeChanged();
        }
        
        #endregion
    }
}
