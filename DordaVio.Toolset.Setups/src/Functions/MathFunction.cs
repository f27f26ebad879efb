using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Threading;
using DordaVio.Calibration;
using DordaVio.Toolset.Setups.Channels;
using DordaVio.Toolset.Setups.Constants;

namespace DordaVio.Toolset.Setups.Functions
{
    /// <summary>
    /// Represents a function that operates on channel input to form output.  May be used in pipelines to perform
    /// lookups, scales, etc.
    /// </summary>
    /// <remarks>
    /// Translation of <see cref="PcodeRecord"/> to <see cref="MathFunction"/> is non-trivial since support for
    /// certain pcode instructions depends on the presence of certain other attributes of the parent pipeline
    /// (e.g., clock) and would need to cache entire pipelines in order to generate pcode.<para/>
    /// 
    /// Runtime evaluation of <see cref="MathFunction"/> objects may be accomplished with a call to
    /// <see cref="GetEvaluationTree"/> and subsequent refactoring of <see cref="MathNode"/> objects.
    /// </remarks>
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core", false)]
    public abstract class MathFunction : SetupElement
    {
        /// <summary>
        /// Version of the data this base class writes; derived classes write their own version
        /// afterwards in their own Serialize.
        /// </summary>
        private const int s_currentVersion = 1;

        private EventHandler m_inputsChanged;

        private EventHandler m_usesRegistersChanged;

        /// <summary>
        /// Inputs are exposed only through read-only wrappers created in the constructor; derived
        /// classes change them through AddInput and ClearInputs.
        /// </summary>
        private readonly List<ChannelKey> m_channelInputs = [ ];

        private readonly List<ConstantKey> m_constantInputs = [ ];

        private readonly List<LookupTableInputInfo> m_lookupTableInputs = [ ];

        private readonly Func<ChannelKey> m_getKeyInput;
        
        private bool m_usesRegisters;
        
        private bool m_haveCachedRegisterUsage;

        protected MathFunction(Func<ChannelKey> getKeyInput)
        {
            // The delegate is called later by GetKeyInput and UsesRegisters, so it is rejected
            // here rather than failing at first use.
            if (getKeyInput == null)
                throw new ArgumentNullException("getKeyInput");

            // The wrappers are live views over the lists, so later AddInput or ClearInputs calls
            // show through without reassigning these properties.
            ChannelInputs = new ReadOnlyCollection<ChannelKey>(m_channelInputs);
            ConstantInputs = new ReadOnlyCollection<ConstantKey>(m_constantInputs);
            LookupTableInputs = new ReadOnlyCollection<LookupTableInputInfo>(m_lookupTableInputs);
            m_getKeyInput = getKeyInput;
        }

        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0")]
        protected override void Deserialize(BinaryReader reader)
        {
            int version = reader.ReadInt32();
            if (version > s_currentVersion)
                throw new IOException(PersistenceVersionTooNew);

            base.Deserialize(reader);
        }

        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0")]
        protected override void Serialize(BinaryWriter writer)
        {
            writer.Write(s_currentVersion);
            base.Serialize(writer);
        }

        /// <summary>Allows derivations to add inputs of type <see cref="ChannelKey"/>.</summary>
        /// <param name="input">Value for <paramref name="input"/> to add.</param>
        protected void AddInput(ChannelKey input)
        {
            // No duplicate or null check; the same key may appear more than once.
            m_channelInputs.Add(input);
        }

        /// <summary>Allows derivations to add inputs of type <see cref="ConstantKey"/>.</summary>
        /// <param name="input">Value for <paramref name="input"/> to add.</param>
        protected void AddInput(ConstantKey input)
        {
            m_constantInputs.Add(input);
        }

        /// <summary>Allows derivations to add inputs of type <see cref="LookupTableInputInfo"/>.</summary>
        /// <param name="input">Value for <paramref name="input"/> to add.</param>
        protected void AddInput(LookupTableInputInfo input)
        {
            m_lookupTableInputs.Add(input);
        }

        /// <summary>Removes all function inputs.</summary>
        protected void ClearInputs()
        {
            // Clears all three kinds together; no InputsChanged notification is raised here, so
            // callers must raise it if needed.
            m_channelInputs.Clear();
            m_constantInputs.Clear();
            m_lookupTableInputs.Clear();
        }

        /// <summary>Gets the key of this function's parent math channel input.</summary>
        /// <returns>Parent math channel output key.</returns>
        [SuppressMessage("Microsoft.Design", "CA1024:UsePropertiesWhereAppropriate")]
        protected ChannelKey GetKeyInput()
        {
            return m_getKeyInput();
        }

        /// <summary>Gets channel inputs of this function.</summary>
        /// <remarks>Any <see cref="ChannelKey"/> objects returned by this property are used as function inputs.</remarks>
        public IEnumerable<ChannelKey> ChannelInputs { get; private set; }

        /// <summary>Gets constant inputs of this function.</summary>
        /// <remarks>Any <see cref="ConstantKey"/> objects returned by this property are used as function inputs.</remarks>
        public IEnumerable<ConstantKey> ConstantInputs { get; private set; }

        /// <summary>Gets lookup table inputs of this function.</summary>
        /// <remarks>
        /// Any <see cref="LookupTableInputInfo"/> objects returned by this property are used as function inputs.
        /// </remarks>
        public IEnumerable<LookupTableInputInfo> LookupTableInputs { get; private set; }

        /// <summary>Occurs after one or more inputs change.</summary>
        public event EventHandler InputsChanged
        {
            add
            {
                var origHandler = m_inputsChanged;
                EventHandler curHandler;
                // Compare-exchange loop so concurrent subscriptions are not lost.
                do
                {
                    curHandler = origHandler;
                    var newHandler = (EventHandler)Delegate.Combine(curHandler, value);
                    origHandler = Interlocked.CompareExchange(ref m_inputsChanged, newHandler, curHandler);
                }
                while (origHandler != curHandler);
            }
            remove
            {
                var origHandler = m_inputsChanged;
                EventHandler curHandler;
                do
                {
                    curHandler = origHandler;
                    var newHandler = (EventHandler)Delegate.Remove(curHandler, value);
                    origHandler = Interlocked.CompareExchange(ref m_inputsChanged, newHandler, curHandler);
                }
                while(origHandler != curHandler);
            }
        }

        /// <summary>Raises the <see cref="InputsChanged"/> event.</summary>
        /// <param name="e"><see cref="EventArgs"/> parameter for <see cref="InputsChanged"/>.</param>
        protected virtual void OnInputsChanged(EventArgs e)
        {
            m_inputsChanged?.Invoke(this, e);
        }

        /// <summary>
        /// Indicates whether runtime evaluation of this <see cref="MathFunction"/> Pcode requires the use of
        /// temporary variables.
        /// </summary>
        /// <returns>Boolean value indicating if Pcode evaluation requires the use of temporary variables.</returns>
        /// <remarks>This implementation determines return value by validation of the evaluation tree</remarks>
        public virtual bool UsesRegisters()
        {
            // The result is computed once and cached until OnUsesRegistersChanged resets the flag;
            // input changes alone do not invalidate it.
            if (!m_haveCachedRegisterUsage)
            {
                // The flag is set before building the tree, so if building or optimising throws,
                // later calls return the stale default rather than retrying.
                m_haveCachedRegisterUsage = true;
                MathNode tree = GetEvaluationTree();
                if (tree != null)
                {
                    // GetKeyInput must return a non-null key here; a function with no key input
                    // would fail on Name, which is why ConstantFunction overrides this method.
                    using (var pcode = new PcodeRecord(GetKeyInput().Name, null, tree))
                        m_usesRegisters = pcode.Optimise(new Dictionary<string, PcodeRecord>());
                }
                else
                {
                    m_usesRegisters = false;
                }
            }
            return m_usesRegisters;
        }

        /// <summary>Occurs after the value from <see cref="UsesRegisters()"/> has changed.</summary>
        public event EventHandler UsesRegistersChanged
        {
            add
            {
                var origHandler = m_usesRegistersChanged;
                EventHandler curHandler;
                do
                {
                    curHandler = origHandler;
                    var newHandler = (EventHandler)Delegate.Combine(curHandler, value);
                    origHandler = Interlocked.CompareExchange(ref m_usesRegistersChanged, newHandler,
                        curHandler);
                }
                while (origHandler != curHandler);
            }
            remove
            {
                var origHandler = m_usesRegistersChanged;
                EventHandler curHandler;
                do
                {
                    curHandler = origHandler;
                    var newHandler = (EventHandler)Delegate.Remove(curHandler, value);
                    origHandler = Interlocked.CompareExchange(ref m_usesRegistersChanged, newHandler,
                        curHandler);
                }
                while (origHandler != curHandler);
            }
        }

        /// <summary>Raises the <see cref="UsesRegistersChanged"/> event.</summary>
        /// <param name="e"><see cref="EventArgs"/> parameter for <see cref="UsesRegistersChanged"/>.</param>
        [SuppressMessage("Microsoft.Naming", "CA1702:CompoundWordsShouldBeCasedCorrectly", MessageId="OnUses")]
        protected virtual void OnUsesRegistersChanged(EventArgs e)
        {
            // Clears the cached register usage before notifying, so handlers that query
            // UsesRegisters get a freshly computed value.
            m_haveCachedRegisterUsage = false;
            m_usesRegistersChanged?.Invoke(this, e);
        }

        /// <summary>Gets a safe-fail tree (i.e. unless the tree is much too complex, it's okay to return null).</summary>
        /// <returns><see cref="MathNode"/> used to evaluate this <see cref="MathFunction"/>.</returns>
        protected abstract MathNode BuildEvaluationTree();

        /// <summary>Gets the evaluation tree of this function.</summary>
        [SuppressMessage("Microsoft.Design", "CA1024:UsePropertiesWhereAppropriate")]
        internal MathNode GetEvaluationTree()
        {
            // Builds a new tree on every call; nothing is cached, and the result may be null.
            return BuildEvaluationTree();
        }
    }
}
