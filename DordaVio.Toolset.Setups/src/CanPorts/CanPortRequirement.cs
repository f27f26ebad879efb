/*
 * Describes what one setup element needs from a CAN port: directions, baud rate, exclusivity and
 * the standard and extended CAN identifiers it uses. Each value lives in a static SmartProperty.
 * Changes raise OnChanged, and so do edits to the identifier collections, which the constructor
 * subscribes to. The port is resolved through the setup by Key whenever it is needed. OnValidate
 * checks rate, identifier count and directions against that port, while
 * CanPort.OnValidateRequirements combines all requirements of one port.
 */
#define CODE_ANALYSIS

using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Linq;
using DordaVio.Toolset.Setups.Streams;
using DordaVio.Toolset.Setups.Validators;

namespace DordaVio.Toolset.Setups.CanPorts
{
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core", false)]
    public class CanPortRequirement : ResourceRequirement<CanPort>
    {
        #region Fields

        /// <summary>
        /// Streams of version 1 carry no identifier lists, and Deserialize reads those lists only
        /// for version 2 and up.
        /// </summary>
        private const int s_currentVersion = 2;
        private static readonly SmartProperty<CanPortDataDirections, CanPortRequirement> s_directions = SetupElement.CreateProperty<CanPortDataDirections, CanPortRequirement>(requirement => requirement.Directions, new EnumData<CanPortRequirement, CanPortDataDirections>((requirement, direction) => requirement.OnChanged(EventArgs.Empty)));
        private static readonly SmartProperty<int, CanPortRequirement> s_baudRate = SetupElement.CreateProperty<int, CanPortRequirement>(requirement => requirement.BaudRate, new PersistedIntegerData<CanPortRequirement>((requirement, baudRate) => requirement.OnChanged(EventArgs.Empty)));
        private static readonly SmartProperty<int, CanPortRequirement> s_messageObjectCount = SetupElement.CreateProperty<int, CanPortRequirement>(requirement => requirement.MessageObjectCount, new PersistedIntegerData<CanPortRequirement>((requirement, messageObjectCount) => requirement.OnChanged(EventArgs.Empty)));
        private static readonly SmartProperty<bool, CanPortRequirement> s_isExculsive = SetupElement.CreateProperty<bool, CanPortRequirement>(requirement => requirement.IsExclusive, new PersistedBooleanData<CanPortRequirement>((requirement, exculsive) => requirement.OnChanged(EventArgs.Empty)));
        private static readonly SmartProperty<IntegerCollection<CanPortRequirement>, CanPortRequirement> s_standardMessageIds = SetupElement.CreateProperty<IntegerCollection<CanPortRequirement>, CanPortRequirement>(requirement => requirement.StandardMessageIds, new PersistedCollectionData<CanPortRequirement, IntegerCollection<CanPortRequirement>, int>());
        private static readonly SmartProperty<IntegerCollection<CanPortRequirement>, CanPortRequirement> s_extendedMessageIds = SetupElement.CreateProperty<IntegerCollection<CanPortRequirement>, CanPortRequirement>(requirement => requirement.ExtendedMessageIds, new PersistedCollectionData<CanPortRequirement, IntegerCollection<CanPortRequirement>, int>());
        /// <summary>
        /// Checks that BaudRate is one of the rates offered by the resolved port.
        /// </summary>
        private static readonly CollectionMembershipValidator<int, CanPortRequirement> s_baudRateValidator = new CollectionMembershipValidator<int, CanPortRequirement>(requirement => requirement.AvailableBaudRates, CollectionMembershipKind.CollectionContainsValue, StreamsResources.InvalidBaudRate);

        #endregion

        #region Construction

        /// <summary>
        /// Each requirement gets its own identifier collections, whose changes are forwarded to
        /// OnChanged, so editing IDs counts as changing the requirement.
        /// </summary>
        public CanPortRequirement(KeyValidation validation, FixedRequirements fixedRequirements)
            : base(UsageRestrictions.None, validation, fixedRequirements)
        {
            IntegerCollection<CanPortRequirement> extendedMessageIds = new IntegerCollection<CanPortRequirement>();
            extendedMessageIds.CollectionChanged += collection_CollectionChanged;
            s_extendedMessageIds.SetValue(this, extendedMessageIds);

            IntegerCollection<CanPortRequirement> standardMessageIds = new IntegerCollection<CanPortRequirement>();
            standardMessageIds.CollectionChanged += collection_CollectionChanged;
            s_standardMessageIds.SetValue(this, standardMessageIds);
        }


        #endregion

        #region SetupElement Members

        protected override void Deserialize(BinaryReader reader)
        {
            if (reader == null)
                throw new ArgumentNullException("reader");

            // The version is checked before the base data, so a newer stream is refused after only
            // the version number has been read.
            int version = reader.ReadInt32();
            if (version > s_currentVersion)
                throw new IOException(PersistenceVersionTooNew);

            base.Deserialize(reader);

            s_baudRate.Read(this, reader);
            // The stored count is still read even though MessageObjectCount is computed from the
            // identifier lists; dropping this read would shift every later field.
            s_messageObjectCount.Read(this, reader);
            s_directions.Read(this, reader);
            s_isExculsive.Read(this, reader);

            // Version 1 streams end here and leave the constructor's collections in place.
            if (version >= 2)
            {
                s_standardMessageIds.Read(this, reader);
                s_extendedMessageIds.Read(this, reader);
            }
        }

        protected override void Serialize(BinaryWriter writer)
        {
            if (writer == null)
                throw new ArgumentNullException("writer");

            // Always writes the current version together with both identifier lists, so saved data
            // uses the newest layout.
            writer.Write(s_currentVersion);

            base.Serialize(writer);

            s_baudRate.Write(this, writer);
            s_messageObjectCount.Write(this, writer);
            s_directions.Write(this, writer);
            s_isExculsive.Write(this, writer);

            s_standardMessageIds.Write(this, writer);
            s_extendedMessageIds.Write(this, writer);
        }

        #endregion

        #region Public Properties

        public new CanPortKey Key
        {
            // Yields null when the stored key is of another type.
            get { return ResourceKey as CanPortKey; }
            set { ResourceKey = value; }
        }

        /// <summary>
        /// Resolved through the owning setup on every access; null when there is no key or no
        /// setup, or when the key maps to something other than a CanPort.
        /// </summary>
        private CanPort CanPort
        {
            get
            {
                CanPort canPort = null;

                if (Key != null && Setup != null)
                    canPort = Setup.ResolveResource(Key) as CanPort;

                return canPort;
            }
        }

        public CanPortDataDirections Directions
        {
            get { return s_directions.GetValue(this); }
            set
            {
                if (IsReadOnly)
                    throw new NotEditableException();

                s_directions.SetValue(this, value);
            }
        }

        public IEnumerable<int> AvailableBaudRates
        {
            get
            {
                IEnumerable<int> availableBaudRates = null;

                CanPort canPort = CanPort;
                if (canPort != null)
                    availableBaudRates = canPort.AvailableBaudRates;

                // An unresolved port yields an empty sequence rather than null, and that is what
                // s_baudRateValidator receives.
                return availableBaudRates ?? Enumerable.Empty<int>();
            }
        }

        public int BaudRate
        {
            get { return s_baudRate.GetValue(this); }
            set
            {
                if (IsReadOnly)
                    throw new NotEditableException();

                s_baudRate.SetValue(this, value);
            }
        }

        public int MessageObjectCount
        {
            // One message object per identifier: for example, 2 extended and 3 standard IDs give
            // 5, and a requirement with no IDs gives 0.
            get { return ExtendedMessageIds.Count + StandardMessageIds.Count; }
        }

        public bool IsExclusive
        {
            get { return s_isExculsive.GetValue(this); }
            set
            {
                if (IsReadOnly)
                    throw new NotEditableException();

                s_isExculsive.SetValue(this, value);
            }
        }

        public IntegerCollection<CanPortRequirement> ExtendedMessageIds
        {
            get { return s_extendedMessageIds.GetValue(this); }
        }

        public IntegerCollection<CanPortRequirement> StandardMessageIds
        {
            get { return s_standardMessageIds.GetValue(this); }
        }

        /// <summary>
        /// Any add, remove or reset in either identifier list marks the requirement changed.
        /// </summary>
        void collection_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            OnChanged(EventArgs.Empty);
        }

        #endregion

        #region ResourceRequirement members

        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0")]
        protected override string GetWrongResourceTypeErrorMessage(Resource resource)
        {
            return string.Format(CultureInfo.CurrentCulture, CanPortsResources.ResourceIsNotACanPort, resource.Name);
        }

        /// <summary>
        /// Clears this class's earlier errors first so a corrected value leaves none behind; while
        /// disabled, nothing new is checked.
        /// </summary>
        protected override void OnValidate()
        {
            // Clear own values
            ClearErrorsForProperty(s_baudRate);
            ClearErrorsForProperty(s_messageObjectCount);
            ClearErrorsForProperty(s_directions);

            base.OnValidate();

            if (IsEnabled)
            {
                ValidationResult validationResult = s_baudRateValidator.Validate(this, BaudRate);
                if (validationResult != null)
                    AddErrorForProperty(s_baudRate, validationResult);

                // The count cannot be negative here, so this fires exactly when both identifier
                // lists are empty.
                if (MessageObjectCount <= 0)
                    AddErrorForProperty(s_messageObjectCount, new ValidationResult(this, CanPortsResources.NumberOfMessageObjectsRequiredIsNegative, ValidationSeverity.Error));

                CanPort canPort = CanPort;
                if (canPort != null)
                {
                    // Masking with the port's directions drops every requested bit the port lacks.
                    // Example: Transmit | Receive requested on a receive-only port masks to
                    // Receive, which differs, so an error is added. The transmit message is chosen
                    // whenever Transmit is requested, otherwise the receive one.
                    if ((Directions & canPort.AvailableDirections) != Directions)
                        AddErrorForProperty(s_directions, new ValidationResult(this, String.Format(CultureInfo.CurrentCulture, (Directions & CanPortDataDirections.Transmit) == CanPortDataDirections.Transmit ? CanPortsResources.InvalidDirectionTransmit : CanPortsResources.InvalidDirectionReceive, canPort.Name), ValidationSeverity.Error));
                }
            }
        }

        /// <summary>
        /// Returns the display name registered by CanPortKey's static constructor.
        /// </summary>
        protected override string GetResourceTypeDisplayName()
        {
            return ResourceKey.GetTypeDisplayName(typeof(CanPortKey));
        }
        #endregion
    }
}
