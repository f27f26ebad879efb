/*
 * Models a channel whose every sample is one double value, stored and persisted as a smart
 * property with a change event. A hidden ConstantFunction, created in the constructor, reads
 * Constant through a delegate each time it builds its tree, so its ConstNode reflects the value at
 * build time. The channel has no key input. Only the version, the base data and the constant are
 * serialized; the function is rebuilt by the constructor.
 */
using System;
using System.IO;
using System.Linq.Expressions;
using System.Threading;
using DordaVio.Calibration;
using DordaVio.Toolset.Setups.Functions;

namespace DordaVio.Toolset.Setups.Channels
{
    /// <summary>
    /// Represents a channel of constant values.  Equal to <see cref="DordaVio.Calibration.ConstNode"/> in runtime
    /// evaluation.
    /// </summary>
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core", false)]
    public class ConstantChannel : BaseMathChannel
    {
        /// <summary>
        /// Written ahead of the channel's data; Deserialize rejects streams with a higher version.
        /// </summary>
        private const int s_currentVersion = 1;

        private EventHandler m_constantChanged;

        /// <summary>
        /// Registered in the static constructor with a callback that raises ConstantChanged.
        /// </summary>
        private static readonly SmartProperty<double, ConstantChannel> s_constant;

        /// <summary>
        /// Hidden property that holds the function instance created in the constructor; Serialize
        /// does not write it.
        /// </summary>
        private static readonly SmartProperty<ConstantFunction, ConstantChannel> s_constantFunction;

        /// <summary>Initializes a new instance of the <see cref="ConstantChannel"/> class.</summary>
        public ConstantChannel()
        {
            // The lambda reads Constant when it runs rather than copying it, so trees built after
            // a change use the new value.
            s_constantFunction.SetValue(this, new ConstantFunction(() => Constant, GetKeyInput));
        }

        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0")]
        protected override void Deserialize(BinaryReader reader)
        {
            int version = reader.ReadInt32();
            if (version > s_currentVersion)
                throw new IOException(PersistenceVersionTooNew);

            // Reads in the same order Serialize writes: version, base data, constant.
            base.Deserialize(reader);
            s_constant.Read(this, reader);
        }

        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0")]
        protected override void Serialize(BinaryWriter writer)
        {
            writer.Write(s_currentVersion);
            base.Serialize(writer);
            s_constant.Write(this, writer);
        }

        /// <summary>Gets or sets the constant value shared by all samples in this channel.</summary>
        public double Constant
        {
            get { return s_constant.GetValue(this); }
            set
            {
                // Setting the value on a channel that is not editable throws NotEditableException
                // and leaves the constant unchanged.
                if (!IsEditable)
                    throw new NotEditableException();

                // The PersistedDoubleData callback from the static constructor raises
                // ConstantChanged on this channel.
                s_constant.SetValue(this, value);
            }
        }

        /// <summary>Occurs after the value of <see cref="Constant"/> has changed.</summary>
        public event EventHandler ConstantChanged
        {
            add
            {
                // thread-safe version of: m_constantChanged += value;
                var origHandler = m_constantChanged;
                EventHandler curHandler;
                do
                {
                    curHandler = origHandler;
                    var newHandler = (EventHandler)Delegate.Combine(curHandler, value);
                    // The exchange succeeds only if the delegate is unchanged since it was read;
                    // otherwise the loop retries with the newer value.
                    origHandler = Interlocked.CompareExchange(ref m_constantChanged, newHandler,
                        curHandler);
                }
                while (origHandler != curHandler);
            }
            remove
            {
                // thread-safe version of: m_constantChanged -= value;
                var origHandler = m_constantChanged;
                EventHandler curHandler;
                do
                {
                    curHandler = origHandler;
                    var newHandler = (EventHandler)Delegate.Remove(curHandler, value);
                    origHandler = Interlocked.CompareExchange(ref m_constantChanged, newHandler,
                        curHandler);
                }
                while (origHandler != curHandler);
            }
        }

        private void OnConstantChanged(EventArgs args)
        {
            // The field is read once, so a subscriber removed at the same moment cannot cause a
            // null invocation.
            m_constantChanged?.Invoke(this, args);
        }

        protected override MathFunction GetFunction()
        {
            // Returns the instance created in the constructor, the same one on every call.
            return s_constantFunction.GetValue(this);
        }

        public override ChannelKey GetKeyInput()
        {
            // A constant channel has no key channel, so the function's GetKeyInput delegate also
            // yields null.
            return null;
        }

        private sealed class ConstantFunction : MathFunction
        {
            private readonly Func<double> m_constant;

            public ConstantFunction(Func<double> constant, Func<ChannelKey> getKeyInput) : base(getKeyInput)
            {
                m_constant = constant;
            }

            public override bool UsesRegisters()
            {
                // Overriding this skips the base implementation, which builds a PcodeRecord from
                // GetKeyInput().Name and would meet the null key.
                return false;
            }

            protected override MathNode BuildEvaluationTree()
            {
                // Calls the delegate for each new tree, so the node holds the constant's value at
                // build time.
                return new ConstNode(m_constant());
            }

            protected override string GetUriTypeName()
            {
                return "Constant";
            }
        }

        static ConstantChannel()
        {
            // Builds channel => channel.Constant from the reflected getter as the expression that
            // identifies the persisted property.
            var constExpression = Expression.Parameter(typeof(ConstantChannel), "channel");

            var constValueExp =
                    Expression.Lambda<Func<ConstantChannel, double>>(Expression.Property(constExpression,
                    typeof(ConstantChannel).GetMethod("get_Constant", Type.EmptyTypes)), constExpression);

            s_constant = CreateProperty(constValueExp, new PersistedDoubleData<ConstantChannel>((channel, Constant) =>
                channel.OnConstantChanged(EventArgs.Empty)));

            // Hidden and not persisted; the value is set by the instance constructor.
            s_constantFunction = CreateHiddenProperty(new SmartPropertyData<ConstantChannel, ConstantFunction>());
        }
    }
}
