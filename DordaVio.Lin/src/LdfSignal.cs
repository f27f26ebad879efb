/*
 * Describes a signal by name, scalar or array kind, bit width, initial value, publishing node and
 * subscribing nodes, all set once by the internal constructor.
 */
namespace DordaVio.Lin
{
    /// <summary>
    /// Defines a signal object that exists within a frame.
    /// </summary>
    public sealed class LdfSignal
    {
        // ----- protected interface -----

        internal LdfSignal(string name, LdfSignalType signalType, int size, ulong initialValue, string publishedBy, string[] subscribedBy)
        {
            Name = name;
            SignalType = signalType;
            SizeInBits = size;
            InitialValue = initialValue;
            PublishedBy = publishedBy;
            // The caller's array is kept, not copied, so later changes to its elements show
            // through SubscribedBy.
            SubscribedBy = subscribedBy;
        }

        // ----- public interface -----

        public string Name
        {
            get;
            private set;
        }

        public LdfSignalType SignalType
        {
            get;
            private set;
        }

        public int SizeInBits
        {
            get;
            private set;
        }

        public ulong InitialValue
        {
            get;
            private set;
        }

        public string PublishedBy
        {
            get;
            private set;
        }

        public string[] SubscribedBy
        {
            get;
            private set;
        }

        /// <summary>
        /// The only property settable after construction, and only from inside the assembly; it
        /// holds an encoding name rather than an object and stays null until assigned.
        /// </summary>
        public string Encoding
        {
            get;
            internal set;
        }
    }
}
