using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Windows.Media;
using DordaVio;
using DordaVio.Toolset.PropertyDatabases;
using DordaVio.Toolset.ViewModels;

namespace DordaVio.Toolset.Shell.Channels
{
    /// <summary>
    /// A view model for the details user control.
    /// </summary>
    public class DetailsViewModel : NotifyPropertyChangedBase, IDataErrorInfo
    {
        #region Constructors

        /// <summary>
        /// Creates a new <see cref="DetailsViewModel"/>.
        /// </summary>
        /// <param name="channelIdentifiers">The channels which the user control will display information about.</param>
        /// <param name="channelDatabase">The database describing channel display preferences.</param>
        /// <exception cref="ArgumentNullException">
        /// <paramref name="channelIdentifiers"/> is null.
        /// — or —
        /// <paramref name="channelIdentifiers"/> contains no elements.
        /// — or —
        /// <paramref name="channelDatabase"/> is null.
        /// </exception>
        public DetailsViewModel(IEnumerable<ChannelIdentifier> channelIdentifiers, ChannelDatabase channelDatabase)
        {
            if (channelIdentifiers == null)
            {
                throw new ArgumentNullException(nameof(channelIdentifiers));
            }

            if (!channelIdentifiers.Any())
            {
                throw new ArgumentNullException(nameof(channelIdentifiers), @"Cannot be empty.");
            }

            if (channelDatabase == null)
            {
                throw new ArgumentNullException(nameof(channelDatabase));
            }

            m_channelDatabase = channelDatabase;
            // The identifiers are copied once here, so later commits edit exactly the channels
            // shown when the view model was made.
            m_channelIdentifiers = new System.Collections.ObjectModel.ReadOnlyCollection<ChannelIdentifier>(channelIdentifiers.ToList());

            // We determine what is common about the channels.
            // We do this by scanning the channels list for properties that are the same.
            // Whatever we find common between the channels goes onto the UI for viewing/editing.
            // We keep track of what we find that is different - that information should remain invisible to the user.
            foreach (var propertyName in s_propertyNamesByString.Values)
            {
                // The dirty map must be filled before the scan, because
                // FindWhereMultiplePropertyValuesExist copies its keys as the starting list of
                // shared properties. There is one key per ChannelDisplayProperty value, and every
                // key starts clean.
                m_isDirty.Add(propertyName, false);
            }

            List<ChannelDisplayProperty> propertiesThatAreTheSame;
            List<ChannelDisplayProperty> propertiesThatAreDifferent;
            bool quantitiesAreTheSame;
            bool namesAreTheSame;
            bool userUnitsAreTheSame;

            FindWhereMultiplePropertyValuesExist(
                channelIdentifiers,
                out propertiesThatAreTheSame,
                out propertiesThatAreDifferent,
                out quantitiesAreTheSame,
                out namesAreTheSame,
                out userUnitsAreTheSame);

            // This must run after the scan. The scan writes the first channel's values into every
            // backing field, and this step then overwrites only the fields that differ with their
            // "multiple values" placeholders.
            InitializeBackingFieldsToRepresentConflict(propertiesThatAreDifferent);

            // Every shown value that is common to all channels is taken from the first channel,
            // because FindWhereMultiplePropertyValuesExist compares each channel only against the
            // first one.
            var firstNonNullItem = channelIdentifiers.First();
            Quantity = quantitiesAreTheSame ? s_unitDatabase.QuantityDesc(firstNonNullItem.Quantity) : ChannelResources.DetailsViewModel_MultipleValues;
            Name = namesAreTheSame ? firstNonNullItem.Name : ChannelResources.DetailsViewModel_MultipleValues;
            UserUnit = userUnitsAreTheSame ? firstNonNullItem.UserUnit : ChannelResources.DetailsViewModel_MultipleValues;

            if (quantitiesAreTheSame)
            {
                foreach (var unit in s_unitDatabase.Units(firstNonNullItem.Quantity))
                {
                    var possibleUnit = s_unitDatabase.UnitDesc(firstNonNullItem.Quantity, unit);
                    m_possibleUnits.Add(possibleUnit);
                }

                // The default quantity has no unit to choose from, so the user unit is shown
                // instead and the unit cannot be edited.
                if (firstNonNullItem.Quantity == default(DordaVio.Quantity))
                {
                    ShowUnitInsteadOfUserUnit = false;
                    IsUnitReadOnly = true;
                }
                else
                {
                    ShowUnitInsteadOfUserUnit = true;
                    IsUnitReadOnly = false;
                }
            }
            else
            {
                // With mixed quantities no single unit list applies. The list holds only the
                // placeholder, and the unit editor stays visible but read-only.
                m_possibleUnits.Add(ChannelResources.DetailsViewModel_MultipleValues);
                ShowUnitInsteadOfUserUnit = true;
                IsUnitReadOnly = true;
            }

            // If any of the channels is hidden, every property is read-only for the whole
            // selection.
            AreAllPropertiesReadOnly = m_channelDatabase.AreAnyIdentifiersHidden(channelIdentifiers);
        }

        /// <summary>
        /// Works out which identifier parts and display properties are equal across all channels.
        /// It also fills the backing fields from the first channel. The identifiers must not be
        /// empty, which the constructor checks.
        /// </summary>
        private void FindWhereMultiplePropertyValuesExist(
            IEnumerable<ChannelIdentifier> channelIdentifiers,
            out List<ChannelDisplayProperty> propertiesThatAreTheSame,
            out List<ChannelDisplayProperty> propertiesThatAreDifferent,
            out bool quantitiesAreTheSame,
            out bool namesAreTheSame,
            out bool userUnitsAreTheSame)
        {
            ChannelIdentifier firstItem = null;
            IChannelDisplayInformation firstInfo = null;

            propertiesThatAreTheSame = new List<ChannelDisplayProperty>(m_isDirty.Keys);
            propertiesThatAreDifferent = new List<ChannelDisplayProperty>();
            quantitiesAreTheSame = true;
            namesAreTheSame = true;
            userUnitsAreTheSame = true;

            foreach (var channel in channelIdentifiers)
            {
                var currentInfo = m_channelDatabase.GetInformation(channel);

                // The first channel seeds every backing field and is not compared with anything. A
                // single channel therefore leaves all properties in the "same" list.
                if (firstItem == null)
                {
                    firstItem = channel;
                    firstInfo = currentInfo;

                    m_autoScale = currentInfo.AutoScale;
                    m_color = currentInfo.Color;
                    m_colorBrush = new SolidColorBrush { Color = m_color };
                    // The "R" format writes each double so that it parses back to the same value.
                    // With the current culture it matches the culture used by ParseDouble.
                    m_displayMinimum = currentInfo.DisplayMinimum.ToString("R", CultureInfo.CurrentCulture);
                    m_displayMaximum = currentInfo.DisplayMaximum.ToString("R", CultureInfo.CurrentCulture);
                    m_decimalPlaces = currentInfo.DecimalPlaces.ToString(CultureInfo.CurrentCulture);
                    m_alarmEnabled = currentInfo.AlarmEnabled;
                    m_alarmMinimum = currentInfo.AlarmMinimum.ToString("R", CultureInfo.CurrentCulture);
                    m_toolboxAlarmMaximum = currentInfo.AlarmMaximum.ToString("R", CultureInfo.CurrentCulture);
                    // A channel with the default quantity has no unit description, so its unit
                    // text is left empty.
                    m_unit = channel.Quantity == default(DordaVio.Quantity) ? string.Empty : s_unitDatabase.UnitDesc(channel.Quantity, currentInfo.Unit);
                    continue;
                }

                if (quantitiesAreTheSame)
                {
                    quantitiesAreTheSame = firstItem.Quantity == channel.Quantity;
                }

                if (namesAreTheSame)
                {
                    namesAreTheSame = firstItem.Name == channel.Name;
                }

                if (userUnitsAreTheSame)
                {
                    userUnitsAreTheSame = firstItem.UserUnit == channel.UserUnit;
                }

                foreach (var propertyThatIsTheSame in propertiesThatAreTheSame)
                {
                    bool infoIsEqual;

                    switch (propertyThatIsTheSame)
                    {
                        case ChannelDisplayProperty.AutoScale:
                            infoIsEqual = firstInfo.AutoScale == currentInfo.AutoScale;
                            break;

                        case ChannelDisplayProperty.Color:
                            infoIsEqual = firstInfo.Color == currentInfo.Color;
                            break;

                        case ChannelDisplayProperty.DisplayMaximum:
                            infoIsEqual = firstInfo.DisplayMaximum == currentInfo.DisplayMaximum;
                            break;

                        case ChannelDisplayProperty.DisplayMinimum:
                            infoIsEqual = firstInfo.DisplayMinimum == currentInfo.DisplayMinimum;
                            break;

                        case ChannelDisplayProperty.DecimalPlaces:
                            infoIsEqual = firstInfo.DecimalPlaces == currentInfo.DecimalPlaces;
                            break;

                        case ChannelDisplayProperty.AlarmEnabled:
                            infoIsEqual = firstInfo.AlarmEnabled == currentInfo.AlarmEnabled;
                            break;

                        case ChannelDisplayProperty.AlarmMaximum:
                            infoIsEqual = firstInfo.AlarmMaximum == currentInfo.AlarmMaximum;
                            break;

                        case ChannelDisplayProperty.AlarmMinimum:
                            infoIsEqual = firstInfo.AlarmMinimum == currentInfo.AlarmMinimum;
                            break;

                        case ChannelDisplayProperty.Unit:
                            // Units are compared only within the same quantity. Two channels with
                            // an equal Unit value but different quantities count as different.
                            infoIsEqual = firstItem.Quantity == channel.Quantity && 
                                          firstInfo.Unit == currentInfo.Unit;
                            break;

                        case ChannelDisplayProperty.IsDiagnostic:
                            infoIsEqual = firstInfo.IsDiagnostic == currentInfo.IsDiagnostic;
                            break;

                        default:
                            throw new UnexpectedEnumValueException(nameof(propertyThatIsTheSame), (int)propertyThatIsTheSame, typeof(ChannelDisplayProperty));
                    }

                    if (!infoIsEqual)
                    {
                        propertiesThatAreDifferent.Add(propertyThatIsTheSame);
                    }
                }

                // Properties are removed here, after the inner loop, because removing them from
                // propertiesThatAreTheSame while it is being enumerated would throw
                // InvalidOperationException. A property stays in propertiesThatAreDifferent once
                // added, so each property appears there at most once.
                foreach (var propertyThatIsDifferent in propertiesThatAreDifferent)
                {
                    propertiesThatAreTheSame.Remove(propertyThatIsDifferent);
                }

                // Scanning stops once the quantity, the name, the user unit and every display
                // property all differ. After that, later channels cannot make anything common
                // again, so the remaining database lookups are skipped.
                if (quantitiesAreTheSame ||
                    namesAreTheSame ||
                    userUnitsAreTheSame ||
                    propertiesThatAreTheSame.Any())
                {
                    continue;
                }

                // We can stop looking...
                return;
            }
        }

        /// <summary>
        /// Puts placeholders into the backing fields of properties that differ between channels:
        /// null for the tri-state flags, the "multiple values" text for the text fields, and a
        /// hatched brush for the colour. The fields are set directly, so no change notification is
        /// raised and nothing is marked dirty.
        /// </summary>
        private void InitializeBackingFieldsToRepresentConflict(IEnumerable<ChannelDisplayProperty> propertiesThatAreDifferent)
        {
            // Backing fields should be initialized to invalid (but not erroneous) values.
            foreach (var differentProperty in propertiesThatAreDifferent)
            {
                switch (differentProperty)
                {
                    case ChannelDisplayProperty.AutoScale:
                        m_autoScale = null;
                        break;

                    case ChannelDisplayProperty.Color:
                        // The colour field still needs some value, so white is stored, while the
                        // hatched brush shows the user that the colours differ.
                        m_color = Colors.White;
                        m_colorBrush = s_multipleColorsBrush;
                        break;

                    case ChannelDisplayProperty.DisplayMaximum:
                        m_displayMaximum = ChannelResources.DetailsViewModel_MultipleValues;
                        break;

                    case ChannelDisplayProperty.DisplayMinimum:
                        m_displayMinimum = ChannelResources.DetailsViewModel_MultipleValues;
                        break;

                    case ChannelDisplayProperty.DecimalPlaces:
                        m_decimalPlaces = ChannelResources.DetailsViewModel_MultipleValues;
                        break;

                    case ChannelDisplayProperty.AlarmEnabled:
                        m_alarmEnabled = null;
                        break;

                    case ChannelDisplayProperty.AlarmMaximum:
                        m_toolboxAlarmMaximum = ChannelResources.DetailsViewModel_MultipleValues;
                        break;

                    case ChannelDisplayProperty.AlarmMinimum:
                        m_alarmMinimum = ChannelResources.DetailsViewModel_MultipleValues;
                        break;

                    case ChannelDisplayProperty.Unit:
                        m_unit = ChannelResources.DetailsViewModel_MultipleValues;
                        break;

                    // IsDiagnostic has no backing field, so there is nothing to reset.
                    case ChannelDisplayProperty.IsDiagnostic:
                        break;
                    default:
                        throw new UnexpectedEnumValueException("property", (int)differentProperty, typeof(ChannelDisplayProperty));
                }
            }
        }

        #endregion //Constructors

        #region Methods

        /// <summary>
        /// Commits any changes that have been made where possible.
        /// </summary>
        internal void CommitChangesWherePossible()
        {
            // The keys are copied to an array because the loop writes m_isDirty[property] = false.
            // Writing to the dictionary while enumerating its live key collection would throw.
            foreach (var property in m_isDirty.Keys.ToArray())
            {
                if (!m_isDirty[property])
                {
                    continue;
                }

                object value;
                string error;
                // A value that fails validation stays dirty. It keeps showing its error through
                // the indexer and is tried again on the next commit.
                if (!RetrieveValueForProperty(property, out error, out value))
                {
                    continue;
                }

                // One edit applies the value to every selected channel at once. Properties the
                // user never touched keep each channel's own value.
                m_channelDatabase.Edit(m_channelIdentifiers, property, value);
                m_isDirty[property] = false;
            }
        }

        /// <summary>
        /// Converts the edited value of a property into the value to be stored.
        /// </summary>
        /// <param name="property">The property whose value is retrieved.</param>
        /// <param name="error">The error message, or <see cref="string.Empty"/> if the value is valid.</param>
        /// <param name="value">The converted value, or <c>null</c> if it could not be converted.</param>
        /// <returns><c>true</c> if the value is valid; otherwise, <c>false</c>.</returns>
        private bool RetrieveValueForProperty(ChannelDisplayProperty property, out string error, out object value)
        {
            value = null;

            // Converts the text or flag held for a property into the value to store. Any non-empty
            // error means the value must not be committed.
            switch (property)
            {
                case ChannelDisplayProperty.AutoScale:
                    error = string.Empty;
                    value = m_autoScale.Value;
                    break;

                case ChannelDisplayProperty.Color:
                    error = string.Empty;
                    value = m_color;
                    break;

                case ChannelDisplayProperty.DisplayMaximum:
                    error = ParseDouble(m_displayMaximum, ref value);
                    break;

                case ChannelDisplayProperty.DisplayMinimum:
                    error = ParseDouble(m_displayMinimum, ref value);
                    break;

                case ChannelDisplayProperty.DecimalPlaces:
                    // Empty text is reported as missing rather than as an unparsable number.
                    if (string.IsNullOrEmpty(m_decimalPlaces))
                    {
                        error = ChannelResources.DetailsViewModel_YouMustSpecifyAValue;
                    }
                    else
                    {
                        int decimalPlaces;
                        if (!int.TryParse(m_decimalPlaces, NumberStyles.Integer, CultureInfo.CurrentCulture, out decimalPlaces))
                        {
                            error = ChannelResources.DetailsViewModel_NotAValidNumber;
                        }
                        else if (decimalPlaces < 0 || decimalPlaces > 9)
                        {
                            error = ChannelResources.DetailsViewModel_DecimalPlacesOutOfRange;
                        }
                        else
                        {
                            error = string.Empty;
                            value = decimalPlaces;
                        }
                    }

                    break;

                case ChannelDisplayProperty.AlarmEnabled:
                    value = m_alarmEnabled;
                    error = string.Empty;
                    break;

                case ChannelDisplayProperty.AlarmMaximum:
                    error = ParseDouble(m_toolboxAlarmMaximum, ref value);
                    break;

                case ChannelDisplayProperty.AlarmMinimum:
                    error = ParseDouble(m_alarmMinimum, ref value);
                    break;

                case ChannelDisplayProperty.Unit:
                    error = string.Empty;
                    DordaVio.Unit unit;
                    s_unitDatabase.UnitFromUnitDesc(m_unit, out unit);
                    value = unit;
                    break;

                case ChannelDisplayProperty.IsDiagnostic:
                    error = string.Empty;
                    break;

                default:
                    throw new InvalidEnumArgumentException(nameof(property), (int)property, typeof(ChannelDisplayProperty));
            }

            return string.IsNullOrEmpty(error);
        }

        /// <summary>
        /// Parses a number entered by the user.
        /// </summary>
        /// <param name="text">The text to parse.</param>
        /// <param name="value">Receives the parsed number if the text is valid.</param>
        /// <returns>The error message, or <see cref="string.Empty"/> if the text is valid.</returns>
        private static string ParseDouble(string text, ref object value)
        {
            // Null or empty text counts as "no value"; any other text that fails to parse counts
            // as "not a number".
            if (string.IsNullOrEmpty(text))
            {
                return ChannelResources.DetailsViewModel_YouMustSpecifyAValue;
            }

            double number;
            // The text is parsed with the current culture, matching how the values were first
            // formatted for display.
            if (!double.TryParse(text, NumberStyles.Number, CultureInfo.CurrentCulture, out number))
            {
                return ChannelResources.DetailsViewModel_NotAValidNumber;
            }

            value = number;
            return string.Empty;
        }

        /// <summary>
        /// Maps each ChannelDisplayProperty name to its value. The view's property names must match
        /// these enum names, or the indexer throws.
        /// </summary>
        private static IDictionary<string, ChannelDisplayProperty> GetChannelDisplayPropertyNames()
        {
            var propertyNames = new Dictionary<string, ChannelDisplayProperty>();

            foreach (var property in Enum.GetValues(typeof(ChannelDisplayProperty)))
            {
                var name = Enum.GetName(typeof(ChannelDisplayProperty), property);
                propertyNames.Add(name, (ChannelDisplayProperty)property);
            }

            return propertyNames;
        }

        #endregion //Methods

        #region Properties

        /// <summary>
        /// Gets a value indicating whether the user may edit the properties of the represented channel(s).
        /// </summary>
        public bool AreAllPropertiesReadOnly { get; private set; }

        /// <summary>
        /// Gets the name of the channel.
        /// </summary>
        public string Name { get; private set; }

        /// <summary>
        /// Gets the name of the quantity in which the channel is measured.
        /// </summary>
        public string Quantity { get; private set; }

        /// <summary>
        /// Gets or sets a value indicating whether the channel supports auto-scaling.
        /// </summary>
        public bool? AutoScale
        {
            get
            {
                return m_autoScale;
            }

            set
            {
                // Null is what a differing value looks like at first, so it is refused when set
                // from the view.
                if (m_autoScale != value)
                {
                    m_autoScale = value;
                    if (!m_autoScale.HasValue)
                    {
                        throw new ArgumentException(@"This property may not be set to 'null'.", nameof(value));
                    }

                    m_isDirty[ChannelDisplayProperty.AutoScale] = true;
                    OnPropertyChanged(s_isAutoScalePropertyChangedEventArgs);
                }
            }
        }

        /// <summary>
        /// Gets or sets the identifier for the unit in which the channel is measured.
        /// </summary>
        public string Unit
        {
            get
            {
                return m_unit;
            }

            set
            {
                if (m_unit != value)
                {
                    if (IsUnitReadOnly)
                    {
                        // When the unit is read-only, the only change let through is the
                        // placeholder being replaced by null. Any other change throws
                        // ReadOnlyException.
                        if (m_unit == ChannelResources.DetailsViewModel_MultipleValues && value == null)
                        {
                            // Allow this special case to pass. It is only permitted if 'IsUnitReadOnly' is true
                            // because it forces the user interface to update.
                        }
                        else
                        {
                            throw new ReadOnlyException();
                        }
                    }

                    // The dirty flag is set before the change notification, so a validation query
                    // raised by the notification already sees this property as edited.
                    if (!IsUnitReadOnly)
                    {
                        m_isDirty[ChannelDisplayProperty.Unit] = true;
                    }

                    m_unit = value;
                    OnPropertyChanged(s_unitPropertyChangedEventArgs);
                }
            }
        }

        /// <summary>
        /// Gets a value indicating whether the unit may not be changed.
        /// </summary>
        public bool IsUnitReadOnly { get; private set; }

        /// <summary>
        /// Gets a value indicating whether the unit editor control should be visible.
        /// </summary>
        /// <remarks>
        /// If this member returns <c>true</c>, a unit converter control should be visible.
        /// </remarks>
        public bool ShowUnitInsteadOfUserUnit { get; private set; }

        /// <summary>
        /// Gets a collection storing all possible unit values to choose from.
        /// </summary>
        /// <value>
        /// A collection of all possible unit values to choose from.
        /// </value>
        public ICollection<string> PossibleUnits
        {
            get
            {
                return m_possibleUnits;
            }
        }

        /// <summary>
        /// Gets the user unit.
        /// </summary>
        public string UserUnit { get; private set; }

        /// <summary>
        /// Gets or sets the minimum value of the range used to display the channel's value.
        /// </summary>
        public string DisplayMinimum
        {
            get
            {
                return m_displayMinimum;
            }

            set
            {
                if (m_displayMinimum != value)
                {
                    m_displayMinimum = value;
                    m_isDirty[ChannelDisplayProperty.DisplayMinimum] = true;
                    OnPropertyChanged(s_displayMimimumPropertyChangedEventArgs);
                }
            }
        }

        /// <summary>
        /// Gets or sets the maximum value of the range used to display the channel's value.
        /// </summary>
        public string DisplayMaximum
        {
            get
            {
                return m_displayMaximum;
            }

            set
            {
                if (m_displayMaximum != value)
                {
                    m_displayMaximum = value;
                    m_isDirty[ChannelDisplayProperty.DisplayMaximum] = true;
                    OnPropertyChanged(s_displayMaximumPropertyChangedEventArgs);
                }
            }
        }

        /// <summary>
        /// Gets a brush for displaying the color value.
        /// </summary>
        public Brush ColorBrush
        {
            get
            {
                return m_colorBrush;
            }

            private set
            {
                if (!m_colorBrush.Equals(value))
                {
                    m_colorBrush = value;
                    OnPropertyChanged(s_colorBrushPropertyChangedEventArgs);
                }
            }
        }

        /// <summary>
        /// Gets or sets the channel's display color.
        /// </summary>
        public Color Color
        {
            get
            {
                return m_color;
            }

            set
            {
                if (m_color != value)
                {
                    m_color = value;
                    m_isDirty[ChannelDisplayProperty.Color] = true;
                    OnPropertyChanged(s_colorPropertyChangedEventArgs);
                    // The brush is rebuilt from the new colour. The ColorBrush setter raises its
                    // own notification only if the new brush is not equal to the current one.
                    ColorBrush = new SolidColorBrush { Color = value };
                }
            }
        }

        /// <summary>
        /// Gets a collection of possible display colors from which to choose.
        /// </summary>
        public static ICollection<Color> PossibleColors
        {
            get
            {
                // The same standard colour set is offered regardless of which channels are
                // selected.
                return ColorExtensions.StandardColors;
            }
        }

        /// <summary>
        /// Gets or sets the number of decimal places to show.
        /// </summary>
        public string DecimalPlaces
        {
            get
            {
                return m_decimalPlaces;
            }

            set
            {
                if (m_decimalPlaces != value)
                {
                    m_decimalPlaces = value;
                    m_isDirty[ChannelDisplayProperty.DecimalPlaces] = true;
                    OnPropertyChanged(s_decimalPlacesPropertyChangedEventArgs);
                }
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether alarms are enabled on the channel.
        /// </summary>
        public bool? AlarmEnabled
        {
            get
            {
                return m_alarmEnabled;
            }

            set
            {
                if (m_alarmEnabled != value)
                {
                    m_alarmEnabled = value;
                    if (!m_alarmEnabled.HasValue)
                    {
                        throw new ArgumentException(@"This property may not be set to 'null'.", nameof(value));
                    }

                    m_isDirty[ChannelDisplayProperty.AlarmEnabled] = true;
                    OnPropertyChanged(s_alarmEnabledPropertyChangedEventArgs);
                }
            }
        }

        /// <summary>
        /// Gets or sets the channel's minimum alarm value.
        /// </summary>
        public string AlarmMinimum
        {
            get
            {
                return m_alarmMinimum;
            }

            set
            {
                if (m_alarmMinimum != value)
                {
                    m_alarmMinimum = value;
                    m_isDirty[ChannelDisplayProperty.AlarmMinimum] = true;
                    OnPropertyChanged(s_alarmMinimumPropertyChangedEventArgs);
                }
            }
        }

        /// <summary>
        /// Gets or sets the channel's maximum alarm value.
        /// </summary>
        public string AlarmMaximum
        {
            get
            {
                return m_toolboxAlarmMaximum;
            }

            set
            {
                if (m_toolboxAlarmMaximum != value)
                {
                    m_toolboxAlarmMaximum = value;
                    m_isDirty[ChannelDisplayProperty.AlarmMaximum] = true;
                    OnPropertyChanged(s_toolboxAlarmMaximumPropertyChangedEventArgs);
                }
            }
        }

        #region IDataErrorInfo

        /// <summary>
        /// Gets an error message indicating what is wrong with this object.
        /// </summary>
        public string Error
        {
            get
            {
                // Errors are reported only per property through the indexer. The object as a whole
                // never reports one.
                return string.Empty;
            }
        }

        /// <summary>
        /// Gets the error message for the specified property.
        /// </summary>
        /// <param name="columnName">The name of a property.</param>
        /// <returns>The error message for the specified property if that property conatins an error; otherwise, <see cref="string.Empty"/>.</returns>
        /// <exception cref="ArgumentException">
        /// <paramref name="columnName"/> is not a recognized property name.
        /// </exception>
        public string this[string columnName]
        {
            get
            {
                string error;

                ChannelDisplayProperty property;
                // The column name is looked up by its exact enum name. The property names on this
                // class match the enum names, so a binding to, say, "DisplayMinimum" resolves.
                if (s_propertyNamesByString.TryGetValue(columnName, out property))
                {
                    // Properties the user has not changed report no error, so the "multiple
                    // values" placeholder in an untouched field is not flagged as an invalid
                    // number.
                    if (m_isDirty[property])
                    {
                        object value;
                        RetrieveValueForProperty(property, out error, out value);
                    }
                    else
                    {
                        error = string.Empty;
                    }
                }
                else
                {
                    throw new ArgumentException("There is no property of that name.", nameof(columnName));
                }

                return error;
            }
        }

        #endregion //IDataErrorInfo

        #endregion //Properties

        #region Fields

        /// <summary>
        /// Indicates the channel identifiers that the used control is providing detail on.
        /// </summary>
        private readonly ICollection<ChannelIdentifier> m_channelIdentifiers;

        /// <summary>
        /// Indicates the database of channel property values.
        /// </summary>
        /// <example>
        /// Determines what the alarm levels are, in this particular context (it may vary in other databases).
        /// </example>
        private readonly ChannelDatabase m_channelDatabase;

        /// <summary>
        /// Indicates the collection of possible units for use with the quantity described by <see cref="Quantity"/>.
        /// </summary>
        private readonly System.Collections.ObjectModel.Collection<string> m_possibleUnits = new System.Collections.ObjectModel.Collection<string>();

        /// <summary>
        /// Indicates properties that are dirty after a user change.
        /// </summary>
        private readonly Dictionary<ChannelDisplayProperty, bool> m_isDirty = new Dictionary<ChannelDisplayProperty, bool>();

        private static readonly UnitsDatabase s_unitDatabase = new UnitsDatabase();
        /// <summary>
        /// This is built once from the enum and shared by all instances. It supplies both the
        /// dirty-map keys and the indexer's name lookup.
        /// </summary>
        private static readonly IDictionary<string, ChannelDisplayProperty> s_propertyNamesByString = new ReadOnlyDictionary<string, ChannelDisplayProperty>(GetChannelDisplayPropertyNames());

        /// <summary>
        /// These event argument objects are created once and reused, so raising a notification
        /// allocates nothing.
        /// </summary>
        private static readonly PropertyChangedEventArgs s_isAutoScalePropertyChangedEventArgs = new PropertyChangedEventArgs(nameof(DetailsViewModel.AutoScale));
        private static readonly PropertyChangedEventArgs s_unitPropertyChangedEventArgs = new PropertyChangedEventArgs(nameof(DetailsViewModel.Unit));
        private static readonly PropertyChangedEventArgs s_displayMimimumPropertyChangedEventArgs = new PropertyChangedEventArgs(nameof(DetailsViewModel.DisplayMinimum));
        private static readonly PropertyChangedEventArgs s_displayMaximumPropertyChangedEventArgs = new PropertyChangedEventArgs(nameof(DetailsViewModel.DisplayMaximum));
        private static readonly PropertyChangedEventArgs s_colorBrushPropertyChangedEventArgs = new PropertyChangedEventArgs(nameof(DetailsViewModel.ColorBrush));
        private static readonly PropertyChangedEventArgs s_colorPropertyChangedEventArgs = new PropertyChangedEventArgs(nameof(DetailsViewModel.Color));
        private static readonly PropertyChangedEventArgs s_decimalPlacesPropertyChangedEventArgs = new PropertyChangedEventArgs(nameof(DetailsViewModel.DecimalPlaces));
        private static readonly PropertyChangedEventArgs s_alarmEnabledPropertyChangedEventArgs = new PropertyChangedEventArgs(nameof(DetailsViewModel.AlarmEnabled));
        private static readonly PropertyChangedEventArgs s_alarmMinimumPropertyChangedEventArgs = new PropertyChangedEventArgs(nameof(DetailsViewModel.AlarmMinimum));
        private static readonly PropertyChangedEventArgs s_toolboxAlarmMaximumPropertyChangedEventArgs = new PropertyChangedEventArgs(nameof(DetailsViewModel.AlarmMaximum));

        private Color m_color;
        private Brush m_colorBrush;
        private string m_unit;
        private bool? m_autoScale;

        private string m_displayMinimum;
        private string m_displayMaximum;
        private string m_decimalPlaces;
        private bool? m_alarmEnabled;
        private string m_alarmMinimum;
        private string m_toolboxAlarmMaximum;

        /// <summary>
        /// A 10 by 10 tile holding a black X. It is repeated across the swatch whenever the
        /// selected channels have different colours.
        /// </summary>
        private static readonly Brush s_multipleColorsBrush = new DrawingBrush
        {
            TileMode = TileMode.Tile,
            Stretch = Stretch.None,
            Viewport = new System.Windows.Rect(new System.Windows.Size(10, 10)),
            ViewportUnits = BrushMappingMode.Absolute,
            Drawing = new GeometryDrawing
            {
                Pen = new Pen(new SolidColorBrush(Colors.Black), 1),
                Geometry = new GeometryGroup
                {
                    Children =
                    {
                        new LineGeometry(new System.Windows.Point(0, 0), new System.Windows.Point(10, 10)),
                        new LineGeometry(new System.Windows.Point(10, 0), new System.Windows.Point(0, 10))
                    }
                }
            }
        };

        #endregion //Fields
    }
}
