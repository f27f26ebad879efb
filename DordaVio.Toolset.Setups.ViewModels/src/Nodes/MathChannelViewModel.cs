/*
 * Binds a MathChannel to the UI, mirroring its channel and lookup-table inputs as child view
 * models and exposing its key input, fixed rates and equation. The constructor builds both child
 * lists and subscribes to the model's collection, quantity and name events, and Dispose undoes
 * each subscription. Each input list is rebuilt in full on any model change and shown sorted by
 * name through its default collection view. Equation edits are held in m_pendingEquation and
 * written to the model by UpdateEquation one second after the last edit, on the dispatcher
 * captured at construction, and only while the channel has a non-empty name.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading;
using System.Windows.Data;
using System.Windows.Threading;
using DordaVio.Toolset.Setups.Channels;

namespace DordaVio.Toolset.Setups.ViewModels.Nodes
{
    /// <summary>
    /// Provides binding logic for the <see cref="DordaVio.Toolset.Setups.Channels.MathChannel"/> class.
    /// </summary>
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core", false)]
    [SuppressMessage("Microsoft.Naming", "CA1702:CompoundWordsShouldBeCasedCorrectly", MessageId = "ChannelView")]
    [DefaultView(typeof(MathChannelView))]
    public class MathChannelViewModel : ViewModelBase
    {
        /// <summary>
        /// Natural-order comparers used as CustomSort on the default views, so bound lists are
        /// ordered by input name while the collections themselves keep model order.
        /// </summary>
        private static readonly NaturalStringComparer<ChannelMathInputDataViewModel> s_inputChannelComparer =
            new NaturalStringComparer<ChannelMathInputDataViewModel>(
                vm => vm.Input.Channel.Name);
        private static readonly NaturalStringComparer<LookupTableMathInputDataViewModel> s_inputLookupTableComparer =
            new NaturalStringComparer<LookupTableMathInputDataViewModel>(
                vm => vm.Input.LookupTable.Name);

        /// <summary>
        /// Event args are cached once and reused for every notification of the same property.
        /// </summary>
        private static readonly PropertyChangedEventArgs s_possibleKeyInputsChangedArgs = new PropertyChangedEventArgs("PossibleKeyInputs");
        private static readonly PropertyChangedEventArgs s_keyInputChangedArgs = new PropertyChangedEventArgs("KeyInput");
        private static readonly PropertyChangedEventArgs s_isUserTypeChangedArgs = new PropertyChangedEventArgs("IsUserType");
        private static readonly PropertyChangedEventArgs s_equationChangedArgs = new PropertyChangedEventArgs("Equation");

        private static readonly PropertyChangedEventArgs s_channelInputsPresentChangedArgs = new PropertyChangedEventArgs("ChannelInputsPresent");
        private static readonly PropertyChangedEventArgs s_lookupTableInputsPresentChangedArgs = new PropertyChangedEventArgs("LookupTableInputsPresent");

        /// <summary>
        /// Equation text typed but not yet written to the model; null means nothing is pending, and
        /// the Equation getter then falls back to the model's value.
        /// </summary>
        private string m_pendingEquation;
        /// <summary>
        /// The timer callback runs on a thread-pool thread, so UpdateEquation is marshalled back to
        /// this dispatcher before the model is touched.
        /// </summary>
        private readonly Dispatcher m_dispatcher;
        /// <summary>
        /// One-shot delay timer, replaced on each edit so the write happens one second after the
        /// last change.
        /// </summary>
        private Timer m_timer;

        /// <summary>
        /// These are the default views that bindings to ChannelInputs and LookupTableInputs also
        /// use, so the custom sort applies to what the UI shows.
        /// </summary>
        private readonly ICollectionView m_channelInputsView;
        private readonly ICollectionView m_lookupTableInputsView;

        #region Constructors

        /// <summary>
        /// Initialises a new instance of the <see cref="MathChannelViewModel"/> class.
        /// </summary>
        public MathChannelViewModel(MathChannel mathChannel) : base(mathChannel)
        {
            if (mathChannel == null)
            {
                throw new ArgumentNullException("mathChannel");
            }


            // Captures the dispatcher of the constructing thread for later timer callbacks.
            m_dispatcher = Dispatcher.CurrentDispatcher;

            Channel = mathChannel;

            ChannelInputs = new ObservableCollection<ChannelMathInputDataViewModel>();
            // The cast below holds because the default view of an ObservableCollection is a
            // ListCollectionView.
            m_channelInputsView = CollectionViewSource.GetDefaultView(ChannelInputs);
            ((ListCollectionView)m_channelInputsView).CustomSort = s_inputChannelComparer;
            Channel.ChannelInputs.CollectionChanged += ChannelInputs_CollectionChanged;

            LookupTableInputs = new ObservableCollection<LookupTableMathInputDataViewModel>();
            m_lookupTableInputsView = CollectionViewSource.GetDefaultView(LookupTableInputs);
            ((ListCollectionView)m_lookupTableInputsView).CustomSort = s_inputLookupTableComparer;
            Channel.LookupTableInputs.CollectionChanged += LookupTableInputs_CollectionChanged;

            Channel.QuantityChanged += Channel_QuantityChanged;
            Channel.NameChanged += Channel_NameChanged;

            // Fills both lists once, after the handlers are attached, so later model changes
            // trigger a full rebuild.
            UpdateChannelInputs();
            UpdateLookupTableInputs();

            MapPropertyErrors(() => Equation, () => Channel.Function.Equation, Channel.Function);
        }

        #endregion

        #region ViewModelBase Implementations

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Detaches every model handler attached in the constructor so the model no longer
                // holds this view model alive.
                if (Channel != null)
                {
                    Channel.ChannelInputs.CollectionChanged -= ChannelInputs_CollectionChanged;
                    Channel.LookupTableInputs.CollectionChanged -= LookupTableInputs_CollectionChanged;
                    Channel.QuantityChanged -= Channel_QuantityChanged;
                    Channel.NameChanged -= Channel_NameChanged;
                }
                DisposeAndClear(ChannelInputs);
                DisposeAndClear(LookupTableInputs);
                if (m_timer != null)
                {
                    m_timer.Dispose();
                    m_timer = null;
                }

                // Flushes any pending equation edit to the model before teardown, so text still
                // waiting on the timer is not lost.
                UpdateEquation();

                RemovePropertyErrorsMapping(() => Equation, () => Channel.Function.Equation, Channel.Function);
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Disposes the child view models, so they unhook from the model, and empties the list.
        /// </summary>
        private static void DisposeAndClear<T>(ObservableCollection<T> viewModels) where T : IDisposable
        {
            // Each child is disposed before the list is emptied, which runs on every rebuild as
            // well as on Dispose.
            foreach (T vm in viewModels)
            {
                vm.Dispose();
            }
            viewModels.Clear();
        }

        #endregion

        #region Public Properties

        public MathChannel Channel
        {
            get;
            private set;
        }

        #endregion

        #region Channel Inputs
        
        public ObservableCollection<ChannelMathInputDataViewModel> ChannelInputs
        {
            get;
            private set;
        }

        private void ChannelInputs_CollectionChanged(Object sender, NotifyCollectionChangedEventArgs e)
        {
            // Any change, whatever its kind, rebuilds the whole list; PossibleKeyInputs is derived
            // from the same model inputs, so it is re-announced too.
            UpdateChannelInputs();
            OnPropertyChanged(s_possibleKeyInputsChangedArgs);
            OnPropertyChanged(s_channelInputsPresentChangedArgs);
        }

        private void UpdateChannelInputs()
        {
            DisposeAndClear(ChannelInputs);
            foreach (ChannelMathInputData i in Channel.ChannelInputs)
            {
                ChannelInputs.Add(new ChannelMathInputDataViewModel(Channel, i));
            }
            // This setter raises no change notification; the collection-changed handler raises it
            // afterwards.
            ChannelInputsPresent = ChannelInputs.Any();
        }

        public Boolean ChannelInputsPresent
        {
            get;
            set;
        }

        #endregion

        #region Fixed Rates

        public IEnumerable<Int32> FixedRates
        {
            get
            {
                // A positive maximum caps the offered rates, e.g. system rates 100, 500, 1000 with
                // maximum 500 yield 100 and 500; zero or less means no cap. The filter is lazy and
                // reads the maximum again on each enumeration.
                if (Channel.Setup.DeviceParameters.MaximumSynchronousRate > 0)
                {
                    return
                        Channel.Setup.DeviceParameters.SystemRates.
                                Where(r => r <= Channel.Setup.DeviceParameters.MaximumSynchronousRate);
                }
                else
                {
                    return Channel.Setup.DeviceParameters.SystemRates;
                }
            }
        }

        #endregion

        #region Lookup Table Inputs
        
        public ObservableCollection<LookupTableMathInputDataViewModel> LookupTableInputs
        {
            get;
            private set;
        }

        private void LookupTableInputs_CollectionChanged(Object sender, NotifyCollectionChangedEventArgs e)
        {
            UpdateLookupTableInputs();
            // Unlike the channel-input handler, only the presence flag is re-announced here.
            OnPropertyChanged(s_lookupTableInputsPresentChangedArgs);
        }

        private void UpdateLookupTableInputs()
        {
            DisposeAndClear(LookupTableInputs);
            foreach (LookupTableMathInputData i in Channel.LookupTableInputs)
            {
                LookupTableInputs.Add(new LookupTableMathInputDataViewModel(i));
            }
            // As with ChannelInputsPresent, the notification is left to the collection-changed
            // handler.
            LookupTableInputsPresent = LookupTableInputs.Any();
        }

        public Boolean LookupTableInputsPresent
        {
            get;
            set;
        }

        #endregion

        #region Key Input

        public IEnumerable<String> PossibleKeyInputs
        {
            get
            {
                // Yields every channel input's name in model order, then the current key input
                // only if no input matched it, so a bound selection keeps its value. With inputs
                // A, B and key C the result is A, B, C; with key B it is A, B.
                ChannelKey currentKeyInput = Channel.KeyInput;
                bool currentKeyInputValid = currentKeyInput != null;
                foreach (ChannelMathInputData i in Channel.ChannelInputs)
                {
                    if (currentKeyInputValid && ResourceKeyComparer<ChannelKey>.Default.Equals(i.Channel, currentKeyInput))
                    {
                        currentKeyInputValid = false;
                    }
                    yield return i.Channel.Name;
                }
                if (currentKeyInputValid)
                {
                    yield return currentKeyInput.Name;
                }
            }
        }

        public String KeyInput
        {
            get
            {
                // The key input is shown only in fixed-rate mode; in any other mode the getter
                // returns null even if the model holds a key.
                if (Channel.KeyInput == null || Channel.RateMode != MathChannelRateMode.FixedRate)
                {
                    return null;
                }
                else
                {
                    return Channel.KeyInput.Name;
                }
            }
            set
            {
                // Null or empty text clears the key; the comparer check means setting the same key
                // again raises no notifications.
                ChannelKey newKeyInput = String.IsNullOrEmpty(value) ? null : new ChannelKey(value);
                if (!ResourceKeyComparer<ChannelKey>.Default.Equals(newKeyInput, Channel.KeyInput))
                {
                    Channel.KeyInput = newKeyInput;
                    OnPropertyChanged(s_keyInputChangedArgs);
                    OnPropertyChanged(s_possibleKeyInputsChangedArgs);
                }
            }
        }

        #endregion

        #region Equation

        public Boolean IsUserType
        {
            get
            {
                // Re-announced through Channel_QuantityChanged whenever the model's quantity
                // changes.
                return Channel.Quantity == Quantity.User;
            }
        }

        public String Equation
        {
            get
            {
                return m_pendingEquation ?? Channel.Function.Equation;
            }
            set
            {
                // Compared with the shown value, which may be pending text; the old timer is
                // always dropped, so each edit restarts the one-second wait, and typing back the
                // model's own equation cancels the pending write.
                if (value != Equation)
                {
                    if (m_timer != null)
                    {
                        m_timer.Dispose();
                    }
                    if (value != Channel.Function.Equation)
                    {
                        m_pendingEquation = value;
                        // Due time 1000 ms with an infinite period makes the timer fire exactly
                        // once.
                        m_timer = new Timer(m_timer_Elapsed, null, 1000, Timeout.Infinite);
                    }
                    else
                    {
                        m_pendingEquation = null;
                    }
                }
            }
        }

        private void UpdateEquation()
        {
            // While the channel name is empty the pending text is kept rather than written, and
            // Channel_NameChanged retries the write once a name is set.
            if (!String.IsNullOrEmpty(Channel.Name) && m_pendingEquation != null)
            {
                // If the model already holds the same text, the pending value is just dropped and
                // no change is raised.
                if (Channel.Function.Equation != m_pendingEquation)
                {
                    Channel.Function.Equation = m_pendingEquation;
                    m_pendingEquation = null;
                    OnPropertyChanged(s_equationChangedArgs);
                }
                else
                {
                    m_pendingEquation = null;
                }
            }
        }

        #endregion

        #region Event Handlers

        private void Channel_QuantityChanged(Object sender, EventArgs e)
        {
            OnPropertyChanged(s_isUserTypeChangedArgs);
        }

        private void Channel_NameChanged(Object sender, EventArgs e)
        {
            // Retries a write that UpdateEquation skipped while the channel name was empty.
            UpdateEquation();
        }
        
        private void m_timer_Elapsed(Object state)
        {
            // BeginInvoke queues the write asynchronously, so the timer thread never waits on the
            // UI thread.
            m_dispatcher.BeginInvoke(new Action(UpdateEquation));
        }

        #endregion
    }
}
