namespace DordaVio.Toolset.Setups.Buttons
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics.CodeAnalysis;
    using System.Linq;
    using DordaVio.Toolset.Metadata.Core;
    using System.Windows.Media;

    /// <summary>
    /// This class is used as the base class for providing device specific configuration for the push button
    /// class.  This class acts as the device-specific boundary to the common framework.  A sub-class can will derive
    /// from this type and invoke the static <see cref="Register"/> method in order to configure behavior;
    /// </summary>
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core", false)]
    public abstract class PushButtonConfiguration
    {
        /// <summary>
        ///  Holds the set of available operations;  this set is filled by a call to the <see cref="Register"/>
        ///  method which must be overridden by all specializations.
        /// </summary>
        private static IEnumerable<Operation> s_operations = Enumerable.Empty<PushButtonConfiguration.Operation>();

        /// <summary>
        ///  Holds the set of bits;  this set is filled be the <see cref="DefineChannel"/> method which must
        ///  be overridden by all specializations.
        /// </summary>
        private static IEnumerable<BitFieldEntryInfo> s_entries = Enumerable.Empty<BitFieldEntryInfo>();

        /// <summary>
        ///  Stores the channel rate
        /// </summary>
        private static int s_channelRate;

        /// <summary>
        ///  Initializes a new instance of the <see cref="PushButtonConfiguration"/> class.
        /// </summary>
        protected PushButtonConfiguration()
        {
        }

        /// <summary>
        /// This type is used internally to communicate the button press options;  it is not used by the Toolset but
        /// user's can subscribe to the events named using the <see cref="EventName"/> property;  the events are
        /// fired on-board by the device when the method <see cref="global::Pi.Devices.Pi.ReportButtonEvents"/> is
        /// called.
        /// </summary>
        protected internal sealed class  Operation
        {
            /// <summary>
            /// Initializes a new instance of the <see cref="Operation"/> class.
            /// </summary>
            /// <param name="name">The name of the operation.</param>
            /// <param name="eventName">Name of the event which will be generated if this buttons transitions
            /// in a way that matches the mask and value fields below;  the event is suffixed to the variable
            /// name to obtain the complete event name.</param>
            public Operation(string name, string eventName)
            {
                // With this overload Mask and Value stay 0.
                Name = name;
                EventName = eventName;
            }

            /// <summary>
            /// Initializes a new instance of the <see cref="Operation"/> class.
            /// </summary>
            /// <param name="name">The name of the operation.</param>
            /// <param name="eventName">Name of the event which will be generated if this buttons transitions
            /// in a way that matches the mask and value fields below;  the event is suffixed to the variable
            /// name to obtain the complete event name.</param>
            /// <param name="mask">bits in the mask which are explicitly checked.</param>
            /// <param name="value">values of the bits in the mask.</param>
            /// <remarks>
            /// There are two steps to determining which operation should occur.  The first step compares the
            /// mask and value pair below with the bits in the channel value (the channel consisting of the
            /// bit field assignment below).  If these values are the same an event is generated and (optionally)
            /// a counter is incremented.
            /// All masks and values should be bit wise disjoint (i.e. there should be no overlap between) with
            /// a single operation.
            /// Multiple operations can match a single bit pattern in the channel.
            /// </remarks>
            public Operation(string name, string eventName, uint mask, uint value)
            {
                // Mask and Value are stored as given, with no check on overlap between operations.
                Name = name;
                EventName = eventName;
                Mask = mask;
                Value = value;
            }

            /// <summary>
            /// Gets the name of the operation.
            /// </summary>
            public string Name
            {
                get;
                private set;
            }

            /// <summary>
            /// Gets name of the event which should be signaled when this operation occurs;  it is
            /// a suffix value for the name of the button and both must be valid variable names.
            /// </summary>
            public string EventName
            {
                get;
                private set;
            }

            /// <summary>
            /// Gets the mask for the button;  this value when bitwise ANDed with the current channel
            /// value (which is shared by all buttons in the group) yields the specific bit set for
            /// this button.
            /// </summary>
            public uint Mask
            {
                get;
                private set;
            }

            /// <summary>
            /// Gets the bit set value which should be used to determine whether a button press is
            /// releveant:  is ANDed with the result of the masked channel value set;  if they are
            /// they are equal the button has changed state.
            /// </summary>
            public uint Value
            {
                get;
                private set;
            }
        }

        /// <summary>
        /// Represents a set of buttons status bits, status bits are 32 bit masks in a group
        /// </summary>
        protected internal sealed class BitFieldEntryInfo
        {
            /// <summary>
            /// Gets the name of the bit field.
            /// </summary>
            /// <value>
            /// The name of the bit field.
            /// </value>
            public string BitFieldName { get; private set; }

            /// <summary>
            /// Gets the abbrevated name of the bit field.
            /// </summary>
            /// <value>
            /// The abbrevated name of the bit field.
            /// </value>
            public string BitFieldNameAbbreviated { get; private set; }

            /// <summary>
            /// Gets the bitmask of the bit field.
            /// </summary>
            /// <value>
            /// The bitmask of the bit field.
            /// </value>
            public uint Bitmask { get; private set; }

            /// <summary>
            /// Gets the inactive text for this bit field.
            /// </summary>
            /// <value>
            /// The inactive text for this bit field.
            /// </value>
            public string InactiveText { get; private set; }

            /// <summary>
            /// Gets the active text for this bit field.
            /// </summary>
            /// <value>
            /// The active text for this bit field.
            /// </value>
            public string ActiveText { get; private set; }

            /// <summary>
            /// Gets the inactive color for this bit field.
            /// </summary>
            /// <value>
            /// The inactive color for this bit field.
            /// </value>
            public Color InactiveColor { get; private set; }

            /// <summary>
            /// Gets the active color for this bit field.
            /// </summary>
            /// <value>
            /// The active color for this bit field.
            /// </value>
            public Color ActiveColor { get; private set; }

            /// <summary>
            /// Initializes a new instance of the BitFieldEntryInfo class.
            /// </summary>
            /// <param name="bitFieldName">Name of the bit field.</param>
            /// <param name="bitFieldNameAbbreviated">The abbrevated name of the bit field.</param>
            /// <param name="bitmask">The bitmask of the bit field.</param>
            /// <param name="inactiveText">The inactive text for this bit field.</param>
            /// <param name="activeText">The active text for this bit field.</param>
            /// <param name="inactiveColor">The inactive color for this bit field.</param>
            /// <param name="activeColor">The active color for this bit field.</param>
            public BitFieldEntryInfo(string bitFieldName, string bitFieldNameAbbreviated, uint bitmask, string inactiveText, string activeText, Color inactiveColor, Color activeColor)
            {
                BitFieldName = bitFieldName;
                BitFieldNameAbbreviated = bitFieldNameAbbreviated;
                Bitmask = bitmask;
                InactiveText = inactiveText;
                ActiveText = activeText;
                InactiveColor = inactiveColor;
                ActiveColor = activeColor;
            }
        }

        /// <summary>
        ///  Gets the set of operations;  in button groups all the operation should appear only once;  a compile
        ///  warning will be issued if two or more push buttons have an operation with the same name.
        /// </summary>
        internal static IEnumerable<Operation> AvailableOperations
        {
            // This is the sequence passed to Register, kept by reference and not copied. Each
            // button rebuild enumerates it again, so a deferred query would be re-evaluated every
            // time.
            get
            {
                return s_operations;
            }
        }

        /// <summary>
        ///  Gets the event band identifer;  events will be generated by this band (all events are 64 bit safe).
        /// </summary>
        internal static ushort EventIdBand
        {
            // This stays 0 until Register runs. Every button event is created with it.
            get;
            private set;
        }

        /// <summary>
        ///  Gets the minimum preferred rate;  this value is  used to determine the preferred rate of the
        ///  kernel variable;  the value is expressed in milliseconds.
        /// </summary>
        internal static int MinimumPreferredRate
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets the bit field entries.
        /// </summary>
        internal static IEnumerable<BitFieldEntryInfo> BitFieldEntries
        {
            // This is empty until DefineChannel runs. PushButton only reads it when
            // ShouldGenerateChannels is true.
            get { return s_entries; }
        }

        /// <summary>
        /// Gets the channel rate.
        /// </summary>
        internal static int ChannelRate
        {
            // This is 0 until DefineChannel runs. Buttons built earlier keep 0 as their preferred
            // channel rate.
            get { return s_channelRate; }
        }

        /// <summary>
        /// Gets a value indicating whether channels should be automatically generated.
        /// </summary>
        internal static bool ShouldGenerateChannels
        {
            // Only DefineChannel sets this, and nothing here resets it.
            get;
            private set;
        }

        /// <summary>
        ///  This method is used to register a set of buttons operations with a configured device.
        /// </summary>
        /// <param name="operations">The set of operations;  executing a setup with more than 32 operations is not supported;  at least one operation is required.</param>
        /// <param name="eventIdBand">The event id band to fire the events for this given instance.</param>
        /// <param name="minimumPreferredRate">Configures the minimum channel preferred rate;  this value is used to specify a channel preferred rate
        /// expressed in milliseconds (for example a value of "50" would set a lowest preferred channel rate of 50 milliseconds);  limiting the preferred rate
        /// will reduce the load on the USB bus at the cost of increased latency;  the actual used rate may be more than the requested rate if another
        /// resource (button, channel, etc.) requires a faster rate.</param>
        /// <remarks>
        /// This method can only be called once;  sub-sequent calls will be rejected.  If you don't want the symbols to be exposed on your device then you can
        /// pass an empty array or null for the <paramref name="operations"/> argument.
        /// The device's resource information is verified to determine the valid operations and here only configured
        /// (enabled).  This configuration should be done after the device has been configured and should not be
        /// changed once configuration occurs.
        /// </remarks>
        protected static void Register(IEnumerable<Operation> operations, ushort eventIdBand, int minimumPreferredRate)
        {
            // An empty sequence is rejected with ArgumentException before any static state
            // changes.
            if (!operations.Any())
            {
                throw new ArgumentException(@"At least one button state must be supplied", "operations");
            }

            // Zero and negative rates are rejected, so 50 means a lowest preferred rate of 50 ms.
            if (minimumPreferredRate <= 0)
            {
                throw new ArgumentOutOfRangeException("minimumPreferredRate");
            }

            // Stored by reference. Buttons pick up the new set the next time they rebuild their
            // events.
            s_operations = operations;

            // These values are static, so all buttons in the process share them.
            PushButtonConfiguration.EventIdBand = eventIdBand;
            PushButtonConfiguration.MinimumPreferredRate = minimumPreferredRate;
        }

        /// <summary>
        /// This method is used to create the (optional) channel which will be used to monitor push buttons' state.  If
        /// this method is not called then no bit fields will be registered.
        /// </summary>
        /// <param name="entries">The set of bit fields;  by default this channel will be placed at the rate given by
        /// the value in <paramref name="channelRate"/>.</param>
        /// <param name="channelRate">The rate at which the channel should be updated, this value is expressed in ms.</param>
        /// <exception cref="ArgumentException">No bit fields supplied</exception>
        protected static void DefineChannel(IEnumerable<BitFieldEntryInfo> entries, int channelRate)
        {
            // An empty sequence is rejected. The channelRate argument is not range-checked.
            if (!entries.Any())
            {
                throw new ArgumentException(@"At least one entry must be supplied", "entries");
            }

            s_entries = entries;
            s_channelRate = channelRate;
            // Channel generation is switched on only here, so buttons built before this call have
            // no channel until they rebuild.
            PushButtonConfiguration.ShouldGenerateChannels = true;
        }
    }
}
