using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq.Expressions;
using System.Reflection;
using DordaVio.Toolset.Setups;

namespace DordaVio.Toolset.Setups.SerialPorts
{
    /// <summary>Represents a communications over a uart interface.</summary>
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core")]
    public abstract class Uart : SetupElement
    {
        /// <summary>
        /// Written first by Serialize and checked first by Deserialize; data stamped with a higher
        /// number is refused, so raise this only together with a change to the persisted layout.
        /// </summary>
        private const Int32 s_currentVersion = 0x1;

        /// <summary>
        /// Receiver and transmitter are stored through smart properties so they are persisted and
        /// restored along with the rest of the element; either may stay null when its direction is
        /// not allowed.
        /// </summary>
        private static readonly SmartProperty<SerialPort, Uart> s_receiver;
        private static readonly SmartProperty<SerialPort, Uart> s_transmitter;
        private static readonly SmartProperty<Boolean, Uart> s_isTerminated;
        private static readonly SmartProperty<SerialPortInterface, Uart> s_interface;
        /// <summary>
        /// Filled lazily by GetDescrptionForStopBits on first use; empty until then.
        /// </summary>
        private static readonly Dictionary<SerialPortStopPeriodDuration, String> s_stopBitDescriptions;
        /// <summary>
        /// Filled lazily by GetDescriptionForDataBits on first use; empty until then.
        /// </summary>
        private static readonly Dictionary<SerialPortDataBitCount, String> s_dataBitDescriptions;

        /// <summary>Initializes a new <see cref="Uart"/> instance.</summary>
        /// <param name="name">The value of the <see cref="Name"/> property.</param>
        /// <param name="rates">The value of the <see cref="AvailableBaudRates"/> property.</param>
        /// <param name="rxAllowed">Specifies if the <see cref="Receiver"/> property will return a non-null object.</param>
        /// <param name="txAllowed">Specifies if the <see cref="Transmitter"/> property will return a non-null object.</param>
        /// <param name="bitsPerCharacter">The value of the <see cref="AvailableDataBitCounts"/> property.</param>
        /// <param name="stopBits">The value of the <see cref="AvailableStopBits"/> property.</param>
        /// <param name="parities">The value of the <see cref="AvailableParities"/> property.</param>
        /// <param name="interfaces">The value of the <see cref="AvailableSerialInterfaces"/> property.</param>
        /// <param name="termination">The value of the <see cref="AvailableTerminations"/> property.</param>
        /// <param name="description">The value of the <see cref="WiringDescription"/> property.</param>
        /// <exception cref="ArgumentNullException">Parameter <paramref name="name"/> is <c>null</c>, an empty <see cref="String"/>,
        /// or consists entirely of whitespace characters.<br/>- or -<br/>Parameter <paramref name="rates"/> is <c>null</c>.<br/>- 
        /// or -<br/>Parameter <paramref name="bitsPerCharacter"/> is <c>null</c>.<br/>- or -<br/>Parameter <paramref name="stopBits"/> 
        /// is <c>null</c>.<br/>- or -<br/>Parameter <paramref name="parities"/> is <c>null</c>.<br/>- or -<br/>Parameter 
        /// <paramref name="interfaces"/> is <c>null</c>.</exception>
        protected Uart(String name, IList<Int32> rates, Boolean rxAllowed, Boolean txAllowed, IList<SerialPortDataBitCount> bitsPerCharacter, IList<SerialPortStopPeriodDuration> stopBits, IList<SerialPortParity> parities, IList<SerialPortInterface> interfaces, SerialPortTermination termination, String description)
        {
            // Only null or empty is rejected here; a name of whitespace alone passes despite the
            // documented contract.
            if (String.IsNullOrEmpty(name))
            {
                throw new ArgumentNullException(nameof(name));
            }

            // A missing wiring description falls back to the port name so WiringDescription is
            // never null or empty.
            if (String.IsNullOrEmpty(description))
            {
                description = name;
            }

            // Every capability list must hold at least one entry; empty lists are reported as
            // ArgumentNullException, like null ones.
            if (rates == null || rates.Count <= 0)
            {
                throw new ArgumentNullException(nameof(rates));
            }
            if (bitsPerCharacter == null || bitsPerCharacter.Count <= 0)
            {
                throw new ArgumentNullException(nameof(bitsPerCharacter));
            }
            if (stopBits == null || stopBits.Count <= 0)
            {
                throw new ArgumentNullException(nameof(stopBits));
            }
            if (parities == null || parities.Count <= 0)
            {
                throw new ArgumentNullException(nameof(parities));
            }
            if (interfaces == null || interfaces.Count <= 0)
            {
                throw new ArgumentNullException(nameof(interfaces));
            }

            Name = name;
            WiringDescription = description;
            // The read-only wrappers are views over the caller's lists, so later changes to those
            // lists show through here.
            AvailableBaudRates = new ReadOnlyCollection<Int32>(rates);
            AvailableDataBitCounts = new ReadOnlyCollection<SerialPortDataBitCount>(bitsPerCharacter);
            AvailableSerialInterfaces = new ReadOnlyCollection<SerialPortInterface>(interfaces);
            AvailableParities = new ReadOnlyCollection<SerialPortParity>(parities);
            AvailableStopBits = new ReadOnlyCollection<SerialPortStopPeriodDuration>(stopBits);
            AvailableTerminations = termination;

            // Initial termination follows the supported mode: only a Terminated mode starts
            // terminated; Unterminated and Unselectable start unterminated.
            s_isTerminated.SetValue(this, termination == SerialPortTermination.Terminated);
            // The first listed interface is the default; Deserialize falls back to the same entry
            // when a loaded value is no longer offered.
            s_interface.SetValue(this, interfaces.First());
            if (rxAllowed)
            {
                // Port names derive from Name, for example a port named "COM1" gets "COM1 (Rx)"
                // and "COM1 (Tx)".
                s_receiver.SetValue(this, new SerialPort(GetDefaultSerialPortName(this, SerialPortDataDirection.Receive), SerialPortDataDirection.Receive));
            }
            if (txAllowed)
            {
                s_transmitter.SetValue(this, new SerialPort(GetDefaultSerialPortName(this, SerialPortDataDirection.Transmit), SerialPortDataDirection.Transmit));
            }
        }

        /// <summary>Loads this object's state from a reader.</summary>
        /// <param name="reader">The binary reader.</param>
        /// <exception cref="ArgumentNullException">Parameter <paramref name="reader"/> is <c>null</c>.</exception>
        /// <exception cref="IOException">Data being read is corrupt or was produced by a unrecognized later version of this class.</exception>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0")]
        protected override void Deserialize(BinaryReader reader)
        {
            // The version must be read before anything else because Serialize writes it before the
            // base data.
            Int32 version = reader.ReadInt32();
            if (version > s_currentVersion)
            {
                throw new IOException(PersistenceVersionTooNew);
            }

            // Read order must mirror Serialize exactly: base data, receiver, transmitter,
            // termination, interface.
            base.Deserialize(reader);
            s_receiver.Read(this, reader);
            s_transmitter.Read(this, reader);
            s_isTerminated.Read(this, reader);
            s_interface.Read(this, reader);

            // If we encountered a former termination select, but this port does no longer support termination.
            if (AvailableTerminations != SerialPortTermination.Configurable)
            {
                // For fixed terminations the stored flag is overwritten by the mode: Terminated
                // forces true, Unterminated forces false, and the element is marked unsaved so the
                // corrected value is written back.
                Boolean shouldBeTerminated = (AvailableTerminations != SerialPortTermination.Unterminated);
                if (s_isTerminated.GetValue(this) != shouldBeTerminated)
                {
                    s_isTerminated.SetValue(this, shouldBeTerminated);
                    MarkAsHavingUnsavedChanges();
                }
            }

            // A loaded interface no longer offered by this port is replaced by the first available
            // one and marked as unsaved.
            if (!AvailableSerialInterfaces.Contains(s_interface.GetValue(this)))
            {
                s_interface.SetValue(this, AvailableSerialInterfaces.First());
                MarkAsHavingUnsavedChanges();
            }
        }

        /// <summary>Writes this object's state to a writer.</summary>
        /// <param name="writer">The binary writer.</param>
        /// <exception cref="ArgumentNullException">Parameter <paramref name="writer"/> is <c>null</c>.</exception>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0")]
        protected override void Serialize(BinaryWriter writer)
        {
            // Version goes first so Deserialize can reject newer data before touching any other
            // field.
            writer.Write(s_currentVersion);

            base.Serialize(writer);
            s_receiver.Write(this, writer);
            s_transmitter.Write(this, writer);
            s_isTerminated.Write(this, writer);
            s_interface.Write(this, writer);
        }

        /// <summary>Gets a <see cref="Boolean"/> value indicating if this instance can be edited.</summary>
        /// <returns><c>true</c> if the current instance can be edited; otherwise, <c>false</c>.</returns>
        public Boolean IsEditable
        {
            get
            {
                return !LockedByParent;
            }
        }

        /// <summary>Gets the name shown to the user.</summary>
        /// <returns>An object of type <see cref="String"/> evaluating the name of the serial port.</returns>
        public String Name { get; private set; }

        /// <summary>Gets a description used to remind the user about how the given serial port must be wired to off-system components.</summary>
        /// <returns>A description of how the receiver is to be attached to the rest of the system.</returns>
        public String WiringDescription { get; private set; }

        /// <summary>Returns a <see cref="SerialPort"/> indicating how this object receives data.</summary>
        /// <returns>An object of type <see cref="SerialPort"/> providing information about the port's display
        /// name and role; or <c>null</c> if the object is a transmitter exclusively.</returns>
        public SerialPort Receiver
        {
            get
            {
                return s_receiver.GetValue(this);
            }
        }

        /// <summary>Returns a <see cref="SerialPort"/> indicating how this object transmits data.</summary>
        /// <returns>An object of type <see cref="SerialPort"/> providing information about the port's display
        /// name and role; or <c>null</c> if the object is a receiver exclusively.</returns>
        public SerialPort Transmitter
        {
            get
            {
                return s_transmitter.GetValue(this);
            }
        }

        /// <summary>Gets the collection of possible baud rates.</summary>
        /// <returns>An object of type <see cref="IEnumerable{T}"/> of type <see cref="Int32"/>.</returns>
        public IEnumerable<Int32> AvailableBaudRates { get; private set; }

        /// <summary>Gets the currently selected baud rate.</summary>
        /// <returns>A value evaluating the current baud rate in bits/second.</returns>
        public Int32 BaudRate { get; private set; }

        /// <summary>Gets a collection of <see cref="SerialPortDataBitCount"/> values of all supported data bit counts.</summary>
        /// <returns>An object of type <see cref="IEnumerable{T}"/> of type <see cref="SerialPortDataBitCount"/>.</returns>
        public IEnumerable<SerialPortDataBitCount> AvailableDataBitCounts { get; private set; }

        /// <summary>Gets the currently selected data bit count.</summary>
        /// <returns>A value evaluating the current data bit count.</returns>
        public SerialPortDataBitCount DataBitCount { get; private set; }

        /// <summary>Gets the collection of possible electrical serial port interfaces.</summary>
        /// <returns>An object of type <see cref="IEnumerable{T}"/> of type <see cref="SerialPortInterface"/>.</returns>
        public IEnumerable<SerialPortInterface> AvailableSerialInterfaces { get; private set; }

        /// <summary>Gets or sets current electrical serial port interface.</summary>
        /// <returns>A value evaluating the current electrical serial port interface.</returns>
        /// <exception cref="NotEditableException">This object has been locked down and cannot be edited.</exception>
        /// <exception cref="ArgumentOutOfRangeException">The value is not one of the <see cref="AvailableSerialInterfaces"/>.</exception>
        public SerialPortInterface SerialInterface
        {
            get
            {
                return s_interface.GetValue(this);
            }
            set
            {
                // Rejected when locked by the parent, and values outside AvailableSerialInterfaces
                // are rejected even when unlocked.
                if (!LockedByParent)
                {
                    if (AvailableSerialInterfaces.Contains(value))
                    {
                        s_interface.SetValue(this, value);
                    }
                    else
                    {
                        throw new ArgumentOutOfRangeException(nameof(value));
                    }
                }
                else
                {
                    throw new NotEditableException();
                }
            }
        }

        /// <summary>Occurs when the interface changes.</summary>
        public event EventHandler SerialInterfaceChanged;

        /// <summary>Raises the <see cref="SerialInterfaceChanged"/> event.</summary>
        /// <param name="args">An object of type <see cref="EventArgs"/> providing information about the event.</param>
        protected virtual void OnSerialInterfaceChanged(EventArgs args)
        {
            // The change notification passed to the interface smart property in the static
            // constructor calls this.
            if (SerialInterfaceChanged != null)
            {
                SerialInterfaceChanged(this, args);
            }
        }

        /// <summary>Gets the collection of possible parities.</summary>
        /// <returns>An object of type <see cref="IEnumerable{T}"/> of type <see cref="SerialPortParity"/>.</returns>
        public IEnumerable<SerialPortParity> AvailableParities { get; private set; }

        /// <summary>Gets the currently selected parity.</summary>
        /// <returns>A value evaluating the current parity.</returns>
        public SerialPortParity Parity { get; private set; }

        /// <summary>Gets the collection of possible stop bit periods.</summary>
        /// <returns>An object of type <see cref="IEnumerable{T}"/> of type <see cref="SerialPortStopPeriodDuration"/>.</returns>
        public IEnumerable<SerialPortStopPeriodDuration> AvailableStopBits { get; private set; }

        /// <summary>Gets the currently selected stop bit period.</summary>
        /// <returns>A value evaluating the current stop bit period.</returns>
        public SerialPortStopPeriodDuration StopBits { get; private set; }

        /// <summary>Gets a <see cref="SerialPortTermination"/> value indicating the supported terminations.</summary>
        /// <returns>A value evaluating terminations supported by this serial port.</returns>
        public SerialPortTermination AvailableTerminations { get; private set; }

        /// <summary>Gets a <see cref="Boolean"/> value indicating if this serial port is terminated.</summary>
        /// <returns><c>true</c> if line termination is currently enabled by this serial port; otherwise, <c>false</c>.</returns>
        /// <exception cref="NotEditableException">This object has been locked down and cannot be edited.<br/>- or -<br/>This object
        /// has a fixed <see cref="AvailableTerminations"/> instance.</exception>
        public Boolean IsTerminated
        {
            get
            {
                return s_isTerminated.GetValue(this);
            }
            set
            {
                // Only a port whose termination is Unselectable accepts a new value; fixed modes
                // throw NotEditableException even when unlocked.
                if (!LockedByParent && AvailableTerminations == SerialPortTermination.Configurable)
                {
                    s_isTerminated.SetValue(this, value);
                }
                else
                {
                    throw new NotEditableException();
                }
            }
        }

        /// <summary>Occurs when <see cref="IsTerminated"/> is modified.</summary>
        public event EventHandler IsTerminatedChanged;

        /// <summary>Raises the <see cref="IsTerminatedChanged"/> event.</summary>
        /// <param name="args">An object of type <see cref="EventArgs"/> providing information about the event.</param>
        protected virtual void OnIsTerminatedChanged(EventArgs args)
        {
            // The change notification passed to the termination smart property in the static
            // constructor calls this.
            if (IsTerminatedChanged != null)
            {
                IsTerminatedChanged(this, args);
            }
        }

        /// <summary>Validates registered serial port requirements against this object's capabilities.</summary>
        /// <param name="serialPort">The port used as the context for validation (usually name).</param>
        /// <returns>An object of type <see cref="IEnumerable{T}"/> of type <see cref="ValidationResult"/> providing any validation
        /// issues or <c>null</c>.</returns>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Maintainability", "CA1502:AvoidExcessiveComplexity")]
        internal IEnumerable<ValidationResult> ValidateSerialPortRequirements(SerialPort serialPort)
        {
            // Stays null until the first problem is found, so the method returns null, not an
            // empty list, when all requirements fit.
            List<ValidationResult> invalidResults = null;
            // Receive and transmit requirements are pooled so one baud rate, parity, stop bit and
            // data bit setting must satisfy both directions.
            List<SerialPortRequirement> requirements = new List<SerialPortRequirement>();
            if (Receiver != null)
            {
                IEnumerable<SerialPortRequirement> receiveRequirements = Receiver.Requirements;
                requirements.AddRange(receiveRequirements);
                foreach (SerialPortRequirement requirement in receiveRequirements)
                {                
                    // A requirement registered on the receiver must itself be a receive
                    // requirement; a mismatch is reported against the requirement itself.
                    if (requirement.Direction != SerialPortDataDirection.Receive)
                    {
                        if (invalidResults == null)
                        {
                            invalidResults = new List<ValidationResult>();
                        }
                        invalidResults.Add(new ValidationResult(requirement, String.Format(CultureInfo.CurrentCulture, SerialPortsResources.InvalidDirectionTransmit, requirement.Key.Name), ValidationSeverity.Error));
                    }
                }
            }
            if (Transmitter != null)
            {
                IEnumerable<SerialPortRequirement> transmitRequirements = Transmitter.Requirements;
                requirements.AddRange(transmitRequirements);
                foreach (SerialPortRequirement requirement in transmitRequirements)
                {                
                    // A requirement registered on the transmitter must itself be a transmit
                    // requirement.
                    if (requirement.Direction != SerialPortDataDirection.Transmit)
                    {
                        if (invalidResults == null)
                        {
                            invalidResults = new List<ValidationResult>();
                        }
                        invalidResults.Add(new ValidationResult(requirement, String.Format(CultureInfo.CurrentCulture, SerialPortsResources.InvalidDirectionReceive, requirement.Key.Name), ValidationSeverity.Error));
                    }
                }
            }
            Boolean insufficientBaudRateSupport = false;
            Boolean insufficientParitySupport = false;
            Boolean insufficientStopBitsSupport = false;
            Boolean insufficientBitsPerCharacterSupport = false;
            {
                // The first requirement seeds BaudRate, Parity, StopBits and DataBitCount; every
                // later one is compared with those values.
                Boolean isFirst = true;
                foreach (SerialPortRequirement requirement in requirements)
                {
                    // If a requirement calls for a baud rate that is not supported, add validation result.
                    if (!AvailableBaudRates.Contains(requirement.BaudRate))
                    {
                        if (invalidResults == null)
                        {
                            invalidResults = new List<ValidationResult>();
                        }
                        // Unsupported values are reported against the requirement's Parent, using
                        // the name of the port passed in, not this object's Name.
                        invalidResults.Add(new ValidationResult(requirement.Parent, String.Format(CultureInfo.CurrentCulture, SerialPortsResources.InvalidBaudRate, serialPort.Name, requirement.BaudRate), ValidationSeverity.Error));
                    }

                    // If a requirement calls for a specific electrical serial port interface and this instance doesn't support it.
                    if (requirement.InterfaceConstraintApplies)
                    {
                        // We save the above check as some devices may ignore the interface when it doesn't support it.
                        if (AvailableSerialInterfaces.Contains(requirement.Interface))
                        {
                            // Check that the interface requirement is provided by the device.
                            if (SerialInterface != requirement.Interface)
                            {
                                // The interface is offered but another one is selected, so the
                                // user must change SerialInterface.
                                if (invalidResults == null)
                                {
                                    invalidResults = new List<ValidationResult>();
                                }
                                invalidResults.Add(new ValidationResult(requirement.Parent, String.Format(CultureInfo.CurrentCulture, SerialPortsResources.ModeDoesNotMatch, serialPort.Name, requirement.Interface), ValidationSeverity.Error));
                            }
                        }
                        else
                        {
                            // The interface cannot be offered by this port at all.
                            if (invalidResults == null)
                            {
                                invalidResults = new List<ValidationResult>();
                            }
                            invalidResults.Add(new ValidationResult(requirement.Parent, String.Format(CultureInfo.CurrentCulture, SerialPortsResources.InvalidMode, serialPort.Name, requirement.Interface), ValidationSeverity.Error));
                        }
                    }

                    // If a requirement calls for a parity value that is not supported, add validation result.
                    if (!AvailableParities.Contains(requirement.Parity))
                    {
                        if (invalidResults == null)
                        {
                            invalidResults = new List<ValidationResult>();
                        }
                        invalidResults.Add(new ValidationResult(requirement.Parent, String.Format(CultureInfo.CurrentCulture, (requirement.Direction == SerialPortDataDirection.Transmit) ? SerialPortsResources.InvalidParityTransmit : SerialPortsResources.InvalidParityReceive, serialPort.Name, requirement.Parity), ValidationSeverity.Error));
                    }
                    
                    // If a requirement calls for a stop bit amount that is not supported, add validation result.
                    if (!AvailableStopBits.Contains(requirement.StopBits))
                    {
                        if (invalidResults == null)
                        {
                            invalidResults = new List<ValidationResult>();
                        }
                        invalidResults.Add(new ValidationResult(requirement.Parent, String.Format(CultureInfo.CurrentCulture, (requirement.Direction == SerialPortDataDirection.Transmit) ? SerialPortsResources.InvalidStopBitsTransmit : SerialPortsResources.InvalidStopBitsReceive, serialPort.Name, GetDescrptionForStopBits(requirement.StopBits)), ValidationSeverity.Error));
                    }

                    // If a requirement calls for a data bit amount that is not supported, add validation result.
                    if (!AvailableDataBitCounts.Contains(requirement.DataBitCount))
                    {
                        if (invalidResults == null)
                        {
                            invalidResults = new List<ValidationResult>();
                        }
                        invalidResults.Add(new ValidationResult(requirement.Parent, String.Format(CultureInfo.CurrentCulture, (requirement.Direction == SerialPortDataDirection.Transmit) ? SerialPortsResources.InvalidBitsPerCharacterTransmit : SerialPortsResources.InvalidBitsPerCharacterReceive, serialPort.Name, GetDescriptionForDataBits(requirement.DataBitCount)), ValidationSeverity.Error));
                    }

                    // If this is the first requirement, store the requested value directly as the desired capability.
                    if (isFirst)
                    {
                        // These are overwritten on every validation run, so they reflect the first
                        // requirement of the latest run; with no requirements they keep their
                        // previous values.
                        BaudRate = requirement.BaudRate;
                        Parity = requirement.Parity;
                        StopBits = requirement.StopBits;
                        DataBitCount = requirement.DataBitCount;
                        isFirst = false;
                    }
                    else // This is not the first requirement.
                    {
                        // If a requirement calls for a baud rate that is different from a previously recorded baudrate, note it somewhere.
                        if (BaudRate != requirement.BaudRate)
                        {
                            // A mismatch only sets a flag here; one error per requirement is added
                            // after the loop so every involved device is flagged.
                            insufficientBaudRateSupport = true;
                        }

                        // If a requirement calls for a parity that is different from a previously recorded parity, note it somewhere.
                        if (Parity != requirement.Parity)
                        {
                            insufficientParitySupport = true;
                        }

                        // If a requirement calls for a stop bit amount that is different from a previously recorded request, note it somewhere.
                        if (StopBits != requirement.StopBits)
                        {
                            insufficientStopBitsSupport = true;
                        }

                        // If a requirement calls for a data bit amount that is different from a previously recorded data bit request, note it somewhere.
                        if (DataBitCount != requirement.DataBitCount)
                        {
                            insufficientBitsPerCharacterSupport = true;
                        }
                    }
                }

                // If several requirements call for different baud rates.
                if (insufficientBaudRateSupport)
                {
                    // If we've not searched for and/or found invalid requirements.
                    if (invalidResults == null)
                    {
                        invalidResults = new List<ValidationResult>();
                    }
                    // Every requirement is reported, including those that agree with the first
                    // one; with three requirements and one differing baud rate, three errors are
                    // added.
                    foreach (SerialPortRequirement requirement in requirements)
                    {
                        invalidResults.Add(new ValidationResult(requirement.Parent, String.Format(CultureInfo.CurrentCulture, SerialPortsResources.MultipleBaudRatesRequired, serialPort.Name), ValidationSeverity.Error));
                    }
                }

                // If several requirements call for different parities.
                if (insufficientParitySupport)
                {
                    // If we've not searched for and/or found invalid requirements.
                    if (invalidResults == null)
                    {
                        invalidResults = new List<ValidationResult>();
                    }
                    foreach (SerialPortRequirement requirement in requirements)
                    {
                        invalidResults.Add(new ValidationResult(requirement.Parent, String.Format(CultureInfo.CurrentCulture, (requirement.Direction == SerialPortDataDirection.Transmit) ? SerialPortsResources.MultipleTransmitParitiesRequired : SerialPortsResources.MultipleReceiveParitiesRequired, serialPort.Name), ValidationSeverity.Error));
                    }
                }

                // If several requirements call for different amounts of stop bits.
                if (insufficientStopBitsSupport)
                {
                    // If we've not searched for and/or found invalid requirements.
                    if (invalidResults == null)
                    {
                        invalidResults = new List<ValidationResult>();
                    }
                    foreach (SerialPortRequirement requirement in requirements)
                    {
                        invalidResults.Add(new ValidationResult(requirement.Parent, String.Format(CultureInfo.CurrentCulture, (requirement.Direction == SerialPortDataDirection.Transmit) ? SerialPortsResources.MultipleTransmitStopBitsRequired : SerialPortsResources.MultipleReceiveStopBitsRequired, serialPort.Name), ValidationSeverity.Error));
                    }
                }

                // If several requirements call for different amounts of data bits.
                if (insufficientBitsPerCharacterSupport)
                {
                    // If we've not searched for and/or found invalid requirements.
                    if (invalidResults == null)
                    {
                        invalidResults = new List<ValidationResult>();
                    }
                    foreach (SerialPortRequirement requirement in requirements)
                    {
                        invalidResults.Add(new ValidationResult(requirement.Parent, String.Format(CultureInfo.CurrentCulture, (requirement.Direction == SerialPortDataDirection.Transmit) ? SerialPortsResources.MultipleTransmitBitsPerCharacterRequired : SerialPortsResources.MultipleReceiveBitsPerCharacterRequired, serialPort.Name), ValidationSeverity.Error));
                    }
                }

                // Recomputed on every validation run; true when at least one requirement exists in
                // either direction.
                IsRequiredOnSystem = requirements.Any();
                return invalidResults;
            }
        }

        /// <summary>Gets a <see cref="Boolean"/> value matching whether this serial port is required on the system or not.</summary>
        /// <returns><c>true</c> if this serial port is required; otherwise, <c>false</c>.</returns>
        protected Boolean IsRequiredOnSystem { get; private set; }

        /// <summary>
        /// Description text comes from each enum member's DescriptionAttribute, falling back to the
        /// member name; the table is built once and then reused.
        /// </summary>
        private static String GetDescrptionForStopBits(SerialPortStopPeriodDuration stopBits)
        {
            // The table is filled without locking, so concurrent first calls may race on the
            // shared dictionary.
            if (s_stopBitDescriptions.Count == 0)
            {
                FieldInfo[] fields = typeof(SerialPortStopPeriodDuration).GetFields(BindingFlags.Public | BindingFlags.Static);
                foreach (FieldInfo field in fields)
                {
                    String name = field.Name;
                    DescriptionAttribute description = Attribute.GetCustomAttribute(field, typeof(DescriptionAttribute), false) as DescriptionAttribute;
                    if (description != null)
                    {
                        name = description.Description;
                    }
                    s_stopBitDescriptions.Add((SerialPortStopPeriodDuration)field.GetValue(null), name);
                }
            }
            // Throws KeyNotFoundException for a value that is no defined member of the enum.
            return s_stopBitDescriptions[stopBits];
        }

        /// <summary>
        /// Same lazy lookup as for stop bits, built from SerialPortDataBitCount members.
        /// </summary>
        private static String GetDescriptionForDataBits(SerialPortDataBitCount dataBits)
        {
            if (s_dataBitDescriptions.Count == 0)
            {
                FieldInfo[] fields = typeof(SerialPortDataBitCount).GetFields(BindingFlags.Public | BindingFlags.Static);
                foreach (FieldInfo field in fields)
                {
                    String name = field.Name;
                    DescriptionAttribute description = Attribute.GetCustomAttribute(field, typeof(DescriptionAttribute), false) as DescriptionAttribute;
                    if (description != null)
                    {
                        name = description.Description;
                    }
                    s_dataBitDescriptions.Add((SerialPortDataBitCount)field.GetValue(null), name);
                }
            }
            // Throws KeyNotFoundException for a value that is no defined member of the enum.
            return s_dataBitDescriptions[dataBits];
        }
        
        private static String GetDefaultSerialPortName(Uart parent, SerialPortDataDirection direction)
        {
            switch(direction)
            {
                case SerialPortDataDirection.Receive:
                    return parent.Name + " (Rx)";
                case SerialPortDataDirection.Transmit:
                    return parent.Name + " (Tx)";
                default:                
                    // Only Receive and Transmit yield a name; any other direction value throws.
                    throw new UnexpectedEnumValueException(nameof(direction), (Int32)direction, typeof(SerialPortDataDirection));
            }
        }

        static Uart()
        {
            ParameterExpression receiverParameter = Expression.Parameter(typeof(Uart), "element");
            // Each smart property is bound through an expression over its public getter, which is
            // looked up by its accessor name, so renaming a property breaks this lookup at type
            // initialisation.
            s_receiver = CreateProperty<SerialPort, Uart>(Expression.Lambda<Func<Uart, SerialPort>>(Expression.Property(receiverParameter, typeof(Uart).GetMethod("get_Receiver")), receiverParameter), new NullableSetupElementData<Uart, SerialPort>());
            ParameterExpression transmitterParameter = Expression.Parameter(typeof(Uart), "element");
            s_transmitter = CreateProperty<SerialPort, Uart>(Expression.Lambda<Func<Uart, SerialPort>>(Expression.Property(transmitterParameter, typeof(Uart).GetMethod("get_Transmitter")), transmitterParameter), new NullableSetupElementData<Uart, SerialPort>());
            ParameterExpression serialPortParameter = Expression.Parameter(typeof(Uart), "serialPort");
            Expression<Func<Uart, Boolean>> isTerminated = Expression.Lambda<Func<Uart, Boolean>>(Expression.Property(serialPortParameter, typeof(Uart).GetMethod("get_IsTerminated")), serialPortParameter);
            // The termination and interface properties are given callbacks that raise the matching
            // changed events when the value changes.
            s_isTerminated = CreateProperty<Boolean, Uart>(isTerminated, new PersistedBooleanData<Uart>((serialPort, terminated) => serialPort.OnIsTerminatedChanged(EventArgs.Empty)));
            ParameterExpression interfaceParameter = Expression.Parameter(typeof(Uart), "serialPort");
            Expression<Func<Uart, SerialPortInterface>> interfaceExpression = Expression.Lambda<Func<Uart, SerialPortInterface>>(Expression.Property(interfaceParameter, typeof(Uart).GetMethod("get_SerialInterface")), interfaceParameter);
            s_interface = CreateProperty<SerialPortInterface, Uart>(interfaceExpression, new EnumData<Uart, SerialPortInterface>((serialPort, serialInterface) => serialPort.OnSerialInterfaceChanged(EventArgs.Empty)));
            // The description tables are created empty here and filled on first lookup.
            s_stopBitDescriptions = new Dictionary<SerialPortStopPeriodDuration, String>();
            s_dataBitDescriptions = new Dictionary<SerialPortDataBitCount, String>();
        }
    }
}
