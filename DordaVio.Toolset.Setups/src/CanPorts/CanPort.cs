/*
 * Models a CAN port resource. A subclass constructor sets its fixed hardware limits once:
 * connector description, directions, baud rates, message-object capacity and termination options.
 * Its effective directions, baud rate and message-object count are recomputed from the
 * CanPortRequirement objects that refer to it. OnValidateRequirements merges those requirements
 * and checks identifier clashes, capacity, baud rate agreement and exclusivity, reporting each
 * finding against every affected requirement's parent. Only the termination flag is serialized
 * here, behind a version number, and Deserialize reapplies any fixed termination option after
 * reading. The static s_comparer is reset and reused for each identifier check.
 */
#define CODE_ANALYSIS

using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Linq;

namespace DordaVio.Toolset.Setups.CanPorts
{
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core", false)]
    public abstract class CanPort : Resource
    {
        #region Fields

        /// <summary>
        /// Written ahead of the data by Serialize; Deserialize rejects any stream whose version is
        /// higher than this.
        /// </summary>
        private const int s_currentVersion = 1;
        /// <summary>
        /// Holds the termination flag per port; the callback given here calls
        /// OnIsTerminatedChanged, which raises IsTerminatedChanged.
        /// </summary>
        private static readonly SmartProperty<Boolean, CanPort> s_isTerminated = SetupElement.CreateProperty<Boolean, CanPort>(canPort => canPort.IsTerminated, new PersistedBooleanData<CanPort>((canPort, isTerminated) => canPort.OnIsTerminatedChanged(EventArgs.Empty)));
        /// <summary>
        /// One shared instance serves both identifier checks; ValidateCanIdsUnique resets its
        /// duplicate flag before every sort.
        /// </summary>
        private static readonly SortComparer s_comparer = new SortComparer();
        /// <summary>
        /// Cached arguments reused for every MessageObjectCount property-change notification.
        /// </summary>
        private static readonly PropertyChangedEventArgs s_messageObjectsCountPropertyChangedEventArgs = new PropertyChangedEventArgs("MessageObjectCount");

        #endregion

        #region Construction and disposal

        /// <summary>
        /// Takes the port's hardware limits; apart from the termination flag, none of these values
        /// is written by Serialize in this class.
        /// </summary>
        protected CanPort(String name, IList<Int32> rates, CanPortDataDirections direction, Int32 messageObjects, CanPortTermination termination, String description) : base(name)
        {
            // Empty strings are rejected like null, both with ArgumentNullException; an empty rate
            // list is rejected the same way.
            if (String.IsNullOrEmpty(name))
                throw new ArgumentNullException("name");
            if (String.IsNullOrEmpty(description))
                throw new ArgumentNullException("description");
            if (rates == null || rates.Count <= 0)
                throw new ArgumentNullException("rates");
            // Zero or negative capacity is refused, so MaximumMessageObjectCount is always at
            // least 1.
            if (messageObjects <= 0)
                throw new ArgumentOutOfRangeException("messageObjects");

            DefaultName = name;
            PhysicalConnectorDescription = description;
            AvailableDirections = direction;
            // ReadOnlyCollection wraps the caller's list rather than copying it, so callers of
            // AvailableBaudRates cannot edit it through a cast.
            AvailableBaudRates = new System.Collections.ObjectModel.ReadOnlyCollection<Int32>(rates);
            MaximumMessageObjectCount = messageObjects;
            AvailableTerminationOptions = termination;
            // Initial termination follows the options: Unterminated starts off, and every other
            // option, Configurable included, starts on.
            s_isTerminated.SetValue(this, termination != CanPortTermination.Unterminated);
        }

        #endregion

        #region SetupElement Members

        /// <summary>
        /// Reads in the same order Serialize writes: version, base data, then the termination flag.
        /// </summary>
        protected override void Deserialize(BinaryReader reader)
        {
            if (reader == null)
                throw new ArgumentNullException("reader");

            Int32 version = reader.ReadInt32();
            if (version > s_currentVersion)
                throw new IOException(PersistenceVersionTooNew);

            base.Deserialize(reader);

            s_isTerminated.Read(this, reader);

            if (AvailableTerminationOptions != CanPortTermination.Configurable) // Enforce the fixed termination setting even if it has been changed in the settings file
            {
                // Example: a port whose options are Unterminated but which reads true from the
                // stream is set back to false and marked as having unsaved changes.
                bool wasTerminated = s_isTerminated.GetValue(this);
                bool mustBeTerminated = AvailableTerminationOptions != CanPortTermination.Unterminated;
                if (wasTerminated != mustBeTerminated)
                {
                    s_isTerminated.SetValue(this, mustBeTerminated);
                    MarkAsHavingUnsavedChanges();
                }
            }
        }

        protected override void Serialize(BinaryWriter writer)
        {
            if (writer == null)
                throw new ArgumentNullException("writer");

            // The version goes first so Deserialize can refuse a newer format before reading
            // anything else.
            writer.Write(s_currentVersion);

            base.Serialize(writer);

            s_isTerminated.Write(this, writer);
        }

        #endregion

        #region Public Properties

        /// <summary>
        /// Gets the name of the <see cref="CanPort"/>.
        /// </summary>
        public String DefaultName { get; private set; }

        /// <summary>
        /// Gets/Sets the name of the <see cref="CanPort"/>.
        /// </summary>
        public new String Name
        {
            get
            {
                return base.Name;
            }
            set
            {
                // Renaming throws NotEditableException when IsEditable is false; CreateResourceKey
                // builds the key from the current Name.
                if (IsEditable)
                    base.Name = value;
                else
                    throw new NotEditableException();
            }
        }

        public event EventHandler NameChanged;

        /// <summary>
        /// Runs the base handling first, then raises this class's own NameChanged event.
        /// </summary>
        protected override void OnNameChanged(EventArgs e)
        {
            base.OnNameChanged(e);

            if (NameChanged != null)
                NameChanged(this, e);
        }

        /// <summary>
        /// Gets the description of the physical connector.
        /// </summary>
        public String PhysicalConnectorDescription { get; private set; }

        /// <summary>
        /// Gets the data directions available for the CAN port.
        /// </summary>
        public CanPortDataDirections AvailableDirections { get; private set; }

        /// <summary>
        /// Gets/Sets the used the data direction(s) of the CAN port.
        /// </summary>
        public CanPortDataDirections Directions { get; private set; }

        /// <summary>
        /// Gets the available baud rates. The list of baud rates is defined by the port which the CAN port maps to.
        /// </summary>
        public IEnumerable<Int32> AvailableBaudRates { get; private set; }

        /// <summary>
        /// Gets/Sets the baud rate of the CAN port.
        /// </summary>
        public Int32 BaudRate { get; private set; }

        /// <summary>
        /// Gets the maximum number of message objects, that can be instantiated at once.
        /// </summary>
        public Int32 MaximumMessageObjectCount { get; private set; }

        /// <summary>
        /// Gets the number of message objects that are required by all setups combined. As this number may exceed MaximumMessageObjectCount, it must be treated as requirement only.
        /// </summary>
        public Int32 MessageObjectCount { get; private set; }

        public event EventHandler MessageObjectCountChanged;

        /// <summary>
        /// Raises MessageObjectCountChanged, then PropertyChanged for MessageObjectCount; in this
        /// class it is called only from OnValidateRequirements, when the count actually changes.
        /// </summary>
        protected virtual void OnMessageObjectCountChanged(EventArgs args)
        {
            EventHandler handler = MessageObjectCountChanged;
            if (handler != null)
                handler(this, args);

            OnPropertyChanged(s_messageObjectsCountPropertyChangedEventArgs);
        }

        /// <summary>
        /// Gets the available termination options.
        /// </summary>
        public CanPortTermination AvailableTerminationOptions { get; private set; }

        /// <summary>
        /// Gets/Sets whether the physical CAN bus should be terminated applying a termination resistor (if possible).
        /// </summary>
        public Boolean IsTerminated
        {
            get { return s_isTerminated.GetValue(this); }
            set
            {
                // Writable only on an editable port with Configurable options; a fixed option is
                // applied by the constructor and restored by Deserialize.
                if (IsEditable && AvailableTerminationOptions == CanPortTermination.Configurable)
                    s_isTerminated.SetValue(this, value);
                else
                    throw new NotEditableException();
            }
        }

        public event EventHandler IsTerminatedChanged;

        protected virtual void OnIsTerminatedChanged(EventArgs args)
        {
            EventHandler handler = IsTerminatedChanged;
            if (handler != null)
                handler(this, args);
        }

        /// <summary>
        /// Always false, and sealed so no subclass can report a CAN port as protected.
        /// </summary>
        public sealed override bool IsProtected
        {
            get { return false; }
        }

        public override String TypeName
        {
            get { return CanPortsResources.CanPortTypeName; }
        }

        #endregion

        #region Resource Members

        /// <summary>
        /// Keys the port by its current Name; CanPortRequirement resolves ports through a
        /// CanPortKey.
        /// </summary>
        protected override ResourceKey CreateResourceKey()
        {
            return new CanPortKey(Name);
        }

        /// <summary>
        /// Merges every CanPortRequirement into the port's effective Directions, BaudRate and
        /// MessageObjectCount, then reports duplicate identifiers, over-capacity, differing baud
        /// rates and conflicting exclusivity. These properties change as a side effect of
        /// validation. With no requirements, Directions and BaudRate keep their previous values
        /// while MessageObjectCount becomes 0.
        /// </summary>
        [SuppressMessage("Microsoft.Maintainability", "CA1502:AvoidExcessiveComplexity")]
        protected override IEnumerable<ValidationResult> OnValidateRequirements(IEnumerable<ResourceRequirement> resourceRequirements)
        {
            // Stays null until a finding is needed; EnsureValidationResultsInitialized is called
            // before each Add, and the return falls back to errors when nothing was added.
            List<ValidationResult> results = null;
            IEnumerable<ValidationResult> errors = base.OnValidateRequirements(resourceRequirements);

            #region Find combined values

            bool isFirstRequirement = true;
            bool differentRates = false;
            HashSet<SetupElement> elementsRequiringExclusivity = new HashSet<SetupElement>();
            Int32 requiredMessageObjects = 0;
            List<CanIdInfo> standardMessageIds = new List<CanIdInfo>();
            List<CanIdInfo> extendedMessageIds = new List<CanIdInfo>();

            foreach (CanPortRequirement inputRequirement in resourceRequirements.OfType<CanPortRequirement>())
            {
                CanPortRequirement canPortRequirement = inputRequirement;
                if (canPortRequirement != null)
                {
                    // The first requirement seeds the values that later requirements are ORed into
                    // or compared against.
                    if (isFirstRequirement)
                    {
                        // Take the first requirement's values
                        Directions = canPortRequirement.Directions;
                        BaudRate = canPortRequirement.BaudRate;
                        isFirstRequirement = false;
                    }
                    else
                    {
                        // Combine rest of requirements with first requirement's values
                        Directions |= canPortRequirement.Directions;

                        // Any rate that differs from the first one sets the flag; BaudRate itself
                        // keeps the first requirement's rate.
                        if (BaudRate != canPortRequirement.BaudRate)
                            differentRates = true;
                    }

                    // Parents go into a set, so several exclusive requirements from one element
                    // count once.
                    if (canPortRequirement.IsExclusive)
                        elementsRequiringExclusivity.Add(canPortRequirement.Parent);

                    foreach (Int32 id in canPortRequirement.ExtendedMessageIds)
                        extendedMessageIds.Add(new CanIdInfo(canPortRequirement, id));

                    foreach (Int32 id in canPortRequirement.StandardMessageIds)
                        standardMessageIds.Add(new CanIdInfo(canPortRequirement, id));

                    // Example: requirements with 3 and 5 identifiers sum to 8, which is compared
                    // with MaximumMessageObjectCount below and stored as MessageObjectCount.
                    requiredMessageObjects += canPortRequirement.MessageObjectCount;
                }
            }

            #endregion

            // Standard and extended identifiers are checked separately, so the same number in both
            // lists is no clash.
            ValidateCanIdsUnique(standardMessageIds, false, ref results, errors);
            ValidateCanIdsUnique(extendedMessageIds, true, ref results, errors);

            // Example: with a capacity of 16 and a total of 18, an Error is added for the parent
            // of every requirement, not only the last one counted.
            if (requiredMessageObjects > MaximumMessageObjectCount)
            {
                EnsureValidationResultsInitialized(ref results, errors);

                foreach (CanPortRequirement canPortRequirement in resourceRequirements.OfType<CanPortRequirement>())
                    results.Add(new ValidationResult(canPortRequirement.Parent, String.Format(CultureInfo.CurrentCulture, CanPortsResources.TooManyMessageObjectsConsumed, Name), ValidationSeverity.Error));
            }

            // Differing rates are only a Warning, while BaudRate still holds the first
            // requirement's value.
            if (differentRates)
            {
                EnsureValidationResultsInitialized(ref results, errors);

                foreach (CanPortRequirement canPortRequirement in resourceRequirements.OfType<CanPortRequirement>())
                    results.Add(new ValidationResult(canPortRequirement.Parent, String.Format(CultureInfo.CurrentCulture, CanPortsResources.MultipleBaudRatesRequired, Name), ValidationSeverity.Warning));
            }

            // Warns when an element demands exclusivity but the port is shared: either several
            // elements demand it, or some requirement belongs to an element other than the single
            // exclusive one. Example: two requirements from one element, one of them exclusive,
            // pass; a requirement from a second element makes every requirement warn.
            if (elementsRequiringExclusivity.Any() && (elementsRequiringExclusivity.Count > 1 || resourceRequirements.OfType<CanPortRequirement>().Any(inputRequirement => inputRequirement.Parent != elementsRequiringExclusivity.First())))
            {
                EnsureValidationResultsInitialized(ref results, errors);

                foreach (CanPortRequirement canPortRequirement in resourceRequirements.OfType<CanPortRequirement>())
                    results.Add(new ValidationResult(canPortRequirement.Parent, String.Format(CultureInfo.CurrentCulture, CanPortsResources.ExclusiveNotPossibleWithMultipleUsage, Name), ValidationSeverity.Warning));
            }

            // The event fires only on a real change, so repeated validation with the same
            // requirements raises nothing.
            if (MessageObjectCount != requiredMessageObjects)
            {
                MessageObjectCount = requiredMessageObjects;
                OnMessageObjectCountChanged(EventArgs.Empty);
            }

            return results ?? errors;
        }

        #region Class CanIdInfo

        /// <summary>
        /// Pairs an identifier with the requirement that asked for it, so a clash can be reported
        /// against that requirement's parent.
        /// </summary>
        private sealed class CanIdInfo
        {
            public CanIdInfo(CanPortRequirement requirement, Int32 id)
            {
                Requirement = requirement;
                Id = id;
            }

            public CanPortRequirement Requirement { get; private set; }

            public Int32 Id { get; private set; }
        }

        #endregion

        #region Class SortComparer

        /// <summary>
        /// Orders by Id with nulls last and records whether any comparison returned equal. The flag
        /// only decides whether the sorted list is walked; the warnings themselves come from
        /// comparing neighbours in that walk.
        /// </summary>
        private sealed class SortComparer : Comparer<CanIdInfo>
        {
            public override int Compare(CanIdInfo x, CanIdInfo y)
            {
                Int32 result;

                if (x == null)
                {
                    if (y == null)
                        result = 0;
                    else
                        result = 1;
                }
                else if (y == null)
                {
                    result = -1;
                }
                else
                {
                    result = Comparer<Int32>.Default.Compare(x.Id, y.Id);
                }

                if (result == 0)
                    HasDuplicates = true;

                return result;
            }

            public void Reset()
            {
                HasDuplicates = false;
            }

            public bool HasDuplicates { get; private set; }
        }

        #endregion

        /// <summary>
        /// Sorts the list in place so that equal IDs become adjacent, then compares each entry with
        /// the previous one. Example: ID 5 from requirements A, B and C warns for B and A when B is
        /// reached, and for C alone when C is reached, because lastDuplicateWasAdded shows the
        /// earlier ones were already reported. Each entry in a run is thus reported exactly once.
        /// </summary>
        private void ValidateCanIdsUnique(List<CanIdInfo> ids, bool isExtendedId, ref List<ValidationResult> results, IEnumerable<ValidationResult> errors)
        {
            s_comparer.Reset();
            ids.Sort(s_comparer);

            if (s_comparer.HasDuplicates)
            {
                bool lastDuplicateWasAdded = false;
                bool isFirstId = true;

                CanIdInfo lastCanId = null;
                // The -1 start value is never compared, because isFirstId skips the first entry.
                Int32 lastId = -1;
                foreach (CanIdInfo canId in ids)
                {
                    Int32 currentId = canId.Id;
                    if (isFirstId)
                    {
                        isFirstId = false;
                    }
                    else
                    {
                        if (lastId == currentId)
                        {
                            EnsureValidationResultsInitialized(ref results, errors);

                            results.Add(new ValidationResult(canId.Requirement.Parent, String.Format(CultureInfo.CurrentCulture, isExtendedId ? CanPortsResources.ExtendedCanIdentifierRequiredMoreThanOnce : CanPortsResources.StandardCanIdentifierRequiredMoreThanOnce, canId.Id, Name), ValidationSeverity.Warning));
                            if (!lastDuplicateWasAdded)
                                results.Add(new ValidationResult(lastCanId.Requirement.Parent, String.Format(CultureInfo.CurrentCulture, isExtendedId ? CanPortsResources.ExtendedCanIdentifierRequiredMoreThanOnce : CanPortsResources.StandardCanIdentifierRequiredMoreThanOnce, lastCanId.Id, Name), ValidationSeverity.Warning));

                            lastDuplicateWasAdded = true;
                        }
                        else
                        {
                            // A new identifier ends the run, so the next repeat again reports the
                            // entry before it as well.
                            lastDuplicateWasAdded = false;
                        }
                    }

                    lastId = currentId;
                    lastCanId = canId;
                }
            }
        }

        /// <summary>
        /// Tells the base class which key type identifies this resource; it matches the type built
        /// in CreateResourceKey.
        /// </summary>
        protected override Type ResourceKeyType
        {
            get { return typeof(CanPortKey); }
        }

        #endregion
    }
}
