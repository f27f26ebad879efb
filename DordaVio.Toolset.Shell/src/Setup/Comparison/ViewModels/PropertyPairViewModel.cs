/*
 * Holds one named property's source and target values with its comparison state, raising
 * notifications through NotifyPropertyChangedBase when a value, the state or the display offset
 * changes. Values and state are set only by the constructor and by Swap. Swap exchanges the two
 * values and mirrors the one-sided states, so the pair reads from the other direction.
 * DisplayOffset is the only member with a public setter.
 */
using DordaVio.Toolset.Setups.Interfaces;
using DordaVio.Toolset.ViewModels;
using System;
using System.ComponentModel;
using System.Diagnostics;

namespace DordaVio.Toolset.Shell.Setup.Comparison.ViewModels
{
    /// <summary>
    /// Viewmodel for a pair of properties
    /// </summary>
    [DebuggerDisplay("PropertyPairViewModel = {DisplayName}")]
    public class PropertyPairViewModel : NotifyPropertyChangedBase, IPropertyPairViewModel, IHasDisplayName, IHasSetupComparisonState, ISwappable
    {
        #region Fields

        private object m_sourceValue;
        private object m_targetValue;
        private SetupComparisonState m_state;
        private double m_offset;

        #endregion Fields

        #region Constructor

        /// <summary>
        /// Initializes a new instance of the <see cref="PropertyPairViewModel"/> class.
        /// </summary>
        public PropertyPairViewModel(
            string name,
            object sourceValue,
            object targetValue,
            SetupComparisonState state)
        {
            // An empty name is rejected too, although the exception type still reports a null
            // argument.
            if (string.IsNullOrEmpty(name))
            {
                throw new ArgumentNullException(nameof(name));
            }

            // Exactly one side may be null; a pair with nothing on either side is refused.
            if (sourceValue == null && targetValue == null)
            {
                throw new NotSupportedException("Tokens cannot both be null");
            }

            // Fields are written directly, so construction raises no change notifications.
            m_sourceValue = sourceValue;
            m_targetValue = targetValue;
            m_state = state;
            DisplayName = name;
        }

        #endregion Constructor

        #region Properties

        /// <inheritdoc />
        public string DisplayName { get; private set; }

        /// <inheritdoc />
        public double DisplayOffset
        {
            get { return m_offset; }
            set
            {
                // Exact double comparison; the event fires only when the stored offset really
                // differs.
                if (m_offset != value)
                {
                    m_offset = value;
                    OnPropertyChanged(new PropertyChangedEventArgs(nameof(DisplayOffset)));
                }
            }
        }

        /// <inheritdoc />
        public SetupComparisonState State
        {
            get { return m_state; }
            private set
            {
                if (m_state != value)
                {
                    m_state = value;
                    OnPropertyChanged(new PropertyChangedEventArgs(nameof(State)));
                }
            }
        }

        /// <inheritdoc />
        public object SourceValue
        {
            get { return m_sourceValue; }
            private set
            {
                // For object values != compares references, so two separately boxed equal numbers
                // still count as a change and raise the event.
                if (m_sourceValue != value)
                {
                    m_sourceValue = value;
                    OnPropertyChanged(new PropertyChangedEventArgs(nameof(SourceValue)));
                }
            }
        }

        /// <inheritdoc />
        public object TargetValue
        {
            get { return m_targetValue; }
            private set
            {
                if (m_targetValue != value)
                {
                    m_targetValue = value;
                    OnPropertyChanged(new PropertyChangedEventArgs(nameof(TargetValue)));
                }
            }
        }

        /// <inheritdoc />
        public void Swap()
        {
            // Both values are captured before either setter runs, so the second assignment is not
            // affected by the first; each setter raises its own notification.
            object value = SourceValue;
            object targetValue = TargetValue;
            SourceValue = targetValue;
            TargetValue = value;

            // One-sided states flip, e.g. OnlyExistsInSource becomes OnlyExistsInTarget and the
            // reverse; any other state is left unchanged.
            if (State == SetupComparisonState.OnlyExistsInSource)
            {
                State = SetupComparisonState.OnlyExistsInTarget;
                return;
            }

            if (State == SetupComparisonState.OnlyExistsInTarget)
            {
                State = SetupComparisonState.OnlyExistsInSource;
                return;
            }
        }

        #endregion Properties
    }
}
