using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using JetBrains.Annotations;

namespace DordaVio.Toolset.Setups.Events
{
    /// <summary>
    /// A note that an event of some kind occurred within a PacketInspection capture.
    /// </summary>
    [SuppressMessage("Microsoft.Naming", "CA1716:IdentifiersShouldNotMatchKeywords", MessageId = "Event")]
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core", false)]
    public class Event : Resource
    {

        #region Serialization Constants

        /// <summary>
        /// The current version of the <see cref="Event"/> class.
        /// </summary>
        private const int s_currentVersion = 1;

        #endregion

        #region Static Properties

        /// <summary>
        /// Description property.
        /// </summary>
        private static readonly SmartProperty<String, Event> s_description = CreateProperty(
            derived => derived.Description,
            new PersistedStringData<Event>(
                (derived, value) => derived.OnDescriptionChanged(EventArgs.Empty)));

        /// <summary>
        /// InformationDecodes property.
        /// </summary>
        private static readonly SmartProperty<InformationDecodeCollection, Event> s_informationDecodes = CreateProperty(
            derived => derived.InformationDecodes, 
            new PersistedCollectionData<Event, InformationDecodeCollection, InformationDecode>(new DecodeValidation()));

        /// <summary>
        /// The core functionality requirement for events, which is used internally whenever an event is added.
        /// </summary>
        private static readonly SmartProperty<CoreFunctionalityRequirement, Event> s_eventFunctionalityRequirement = 
            CreateHiddenProperty(new SmartPropertyData<Event, CoreFunctionalityRequirement>());
        
        #endregion

        #region Instance Fields

        /// <summary>
        /// The private id band used to allocate an event id when stored in new captures.
        /// </summary>
        private readonly ushort m_idBand;

        /// <summary>
        /// Indicates that the description, and thus the decodes, is fixed and cannot be changed.
        /// </summary>
        private readonly bool m_fixedDescription;

        /// <summary>
        /// The event information refers to the information of an event held at an idBand. This can only be set for non fixedDescription events
        /// </summary>
        private EventInformation m_information;

        /// <summary>
        /// A reference to the event name during the compilation or capture of an event.
        /// The event, name, id and Band will always be fixed after the setup opens for compilation or capture.
        /// This allows the name to be cached separately during compilation and referenced rapidly during 
        /// a capture as there is no need for a cross-thread invocation to the setup.
        /// </summary>
        private EventKey m_registeredKey;

        /// <summary>
        /// The information added to the compilation cache for a fixed id, or null when none was added.
        /// </summary>
        private FixedEventInformation m_fixedInformation;

        #endregion

        #region Instance Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="Event"/> class with fixed name and description.
        /// </summary>
        /// <param name="name">
        /// The name of the event.
        /// </param>
        /// <param name="description">
        /// The description of the event.
        /// </param>
        /// <param name="decodes">
        /// A sequence of <see cref="InformationDecodeArgument"/> instances describing the decodes to populate,
        /// or <see langword="null"/> for no decodes.
        /// </param>
        /// <param name="id">
        /// The fixed Id for the event.
        /// </param>
        public Event([NotNull]string name, 
                     [NotNull]string description,
                     [CanBeNull]IEnumerable<InformationDecodeArgument> decodes,
                     uint id)
            : this(name, description, decodes, id, false)
        {
            // Documented.
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="Event"/> class with fixed name and description.
        /// </summary>
        /// <param name="name">
        /// The name of the event.
        /// </param>
        /// <param name="description">
        /// The description of the event.
        /// </param>
        /// <param name="decodes">
        /// A sequence of <see cref="InformationDecodeArgument"/> instances describing the decodes to populate,
        /// or <see langword="null"/> for no decodes.
        /// </param>
        /// <param name="id">
        /// The fixed Id for the event.
        /// </param>
        /// <param name="isDiagnostic">
        /// Indicates whether this event is for diagnostic only.
        /// </param>
        public Event([NotNull]string name, 
                     [NotNull]string description,
                     [CanBeNull]IEnumerable<InformationDecodeArgument> decodes,
                     uint id,
                     bool isDiagnostic)
            : base(name)
        {
            // Empty names are rejected as well as null, and both throw ArgumentNullException.
            if (String.IsNullOrEmpty(name))
            {
                throw new ArgumentNullException("name");
            }
            // A fixed id makes OnUsageChanged register FixedId as given instead of allocating an
            // id in a band, and m_idBand stays 0.
            HasFixedId = true;
            FixedId = id;

            // A null description is stored as an empty string rather than rejected.
            s_description.SetValue(this, description ?? String.Empty);

            InformationDecodeCollection fixedDecodes = new InformationDecodeCollection();
            s_informationDecodes.SetValue(this, fixedDecodes);
            // SetDecodes fills the collection and then locks it.
            SetDecodes(decodes, fixedDecodes);

            s_eventFunctionalityRequirement.SetValue(this, new CoreFunctionalityRequirement
            {
                Key = new CoreFunctionalityKey(CoreFunctionality.Events) 
            });

            // With a fixed description, Serialize and Deserialize skip the description and
            // decodes, and the values set here are kept.
            m_fixedDescription = true;
            // Only this constructor sets IsDiagnostic.
            IsDiagnostic = isDiagnostic;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="Event"/> class with fixed name and description.
        /// </summary>
        /// <param name="name">
        /// The name of the event.
        /// </param>
        /// <param name="idBand">
        /// The band Id of the event.
        /// </param>
        /// <param name="description">
        /// The description of the event.
        /// </param>
        /// <param name="decodes">
        /// A sequence of <see cref="InformationDecodeArgument"/> instances describing the decodes to populate,
        /// or <see langword="null"/> for no decodes.
        /// </param>
        public Event([NotNull]string name, ushort idBand, [NotNull]string description, [CanBeNull]IEnumerable<InformationDecodeArgument> decodes) : base(name)
        {
            // This applies the same name rule as the fixed-id constructor, but this event gets its
            // id allocated within idBand when the cache prepares for compilation.
            if (String.IsNullOrEmpty(name))
            {
                throw new ArgumentNullException("name");
            }

            s_description.SetValue(this, description ?? String.Empty);
            m_idBand = idBand;
            
            InformationDecodeCollection fixedDecodes = new InformationDecodeCollection();
            s_informationDecodes.SetValue(this, fixedDecodes);
            SetDecodes(decodes, fixedDecodes);

            s_eventFunctionalityRequirement.SetValue(this, new CoreFunctionalityRequirement
            {
                Key = new CoreFunctionalityKey(CoreFunctionality.Events) 
            });

            m_fixedDescription = true;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="Event"/> class for a sub class only.
        /// </summary>
        /// <param name="idBand">
        /// The band Id of the event.
        /// </param>
        /// <param name="description">
        /// The description of the event. This is fixed and cannot be changed in future.
        /// </param>
        /// <param name="decodes">
        /// A sequence of <see cref="InformationDecodeArgument"/> instances describing the decodes to populate,
        /// or <see langword="null"/> for no decodes.
        /// </param>
        protected Event(ushort idBand, [NotNull] string description, [CanBeNull] IEnumerable<InformationDecodeArgument> decodes)
            : base(String.Empty)
        {
            // Unlike the public constructors, a null description throws here instead of becoming
            // empty. The name starts empty, so the event is not registered in the compilation
            // cache until a name is given.
            if (description == null)
            {
                throw new ArgumentNullException("description");
            }
            s_description.SetValue(this, description);
            m_idBand = idBand;

            InformationDecodeCollection fixedDecodes = new InformationDecodeCollection();
            s_informationDecodes.SetValue(this, fixedDecodes);
            SetDecodes(decodes, fixedDecodes);

            s_eventFunctionalityRequirement.SetValue(this, new CoreFunctionalityRequirement
            {
                Key = new CoreFunctionalityKey(CoreFunctionality.Events) 
            });

            m_fixedDescription = true;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="Event"/> class for a sub class only.
        /// </summary>
        /// <param name="idBand">
        /// The band Id of the event.
        /// </param>
        protected Event(ushort idBand)
            : base(String.Empty)
        {
            // This is the only constructor that leaves m_fixedDescription false, so the
            // description and decodes of such an event are persisted. Its decode collection is
            // also not locked here.
            s_description.SetValue(this, String.Empty);
            m_idBand = idBand;

            s_informationDecodes.SetValue(this, new InformationDecodeCollection());

            s_eventFunctionalityRequirement.SetValue(this, new CoreFunctionalityRequirement
            {
                Key = new CoreFunctionalityKey(CoreFunctionality.Events) 
            });
        }

        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0")]
        protected override void Deserialize(BinaryReader reader)
        {
            // The version comes first and must not exceed s_currentVersion, while equal or older
            // versions load. The fields that follow must be read in the order Serialize writes
            // them.
            int persistenceVersion = reader.ReadInt32();
            if (persistenceVersion > s_currentVersion)
            {
                throw new IOException(PersistenceVersionTooNew);
            }
            base.Deserialize(reader);

            if (!m_fixedDescription) // Only deserialize a custom event
            {
                s_description.Read(this, reader);
                s_informationDecodes.Read(this, reader);
            }
        }

        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0")]
        protected override void Serialize(BinaryWriter writer)
        {
            // The version is written before the base data, matching the read order in Deserialize.
            writer.Write(s_currentVersion);
            base.Serialize(writer);

            if (!m_fixedDescription) // Don't serialize a fixed description
            {
                s_description.Write(this, writer);
                s_informationDecodes.Write(this, writer);
            }
        }

        /// <summary>
        /// Only string and numeric arguments are accepted. Any other type throws
        /// NotSupportedException, and the decodes added before it stay in the collection.
        /// </summary>
        private static void SetDecodes(IEnumerable<InformationDecodeArgument> decodes, InformationDecodeCollection decodesCollection)
        {
            if (decodes != null)
            {
                foreach (InformationDecodeArgument decodeArgument in decodes)
                {
                    StringInformationDecodeArgument stringArgument = decodeArgument as StringInformationDecodeArgument;
                    if (stringArgument != null)
                    {
                        decodesCollection.Add(stringArgument.Start, stringArgument.Length);
                    }
                    else
                    {
                        NumericInformationDecodeArgument numericArgument = decodeArgument as NumericInformationDecodeArgument;
                        if (numericArgument != null)
                        {
                            decodesCollection.Add(numericArgument.Start, numericArgument.DataType);
                        }
                        else
                        {
                            throw new NotSupportedException();
                        }
                    }
                }
            }
            // The collection is locked even when decodes is null, so every event built through
            // this path ends with a locked collection.
            decodesCollection.LockDecodes();
        }

        protected override ResourceKey CreateResourceKey()
        {
            return new EventKey(Name);
        }

        #endregion

        #region Instance Properties

        public override String TypeName
        {
            get
            {
                return EventsResources.EventTypeName;
            }
        }

        /// <summary>
        /// Description property.
        /// </summary>
        public String Description
        {
            get
            {
                return s_description.GetValue(this);
            }
            protected set
            {
                // The description can only be changed while the event is editable; otherwise
                // NotEditableException is thrown.
                if (IsEditable)
                {
                    s_description.SetValue(this, value);
                }
                else
                {
                    throw new NotEditableException();
                }
            }
        }

        protected virtual void OnDescriptionChanged(EventArgs e)
        {
            // Documented.
        }

        /// <summary>
        /// InformationDecodes property.
        /// </summary>
        public InformationDecodeCollection InformationDecodes
        {
            get
            {
                return s_informationDecodes.GetValue(this);
            }
        }

        public bool HasFixedId { get; private set; }

        public uint FixedId { get; private set; }

        #endregion

        protected override void OnNameChanged(EventArgs e)
        {
            base.OnNameChanged(e);
            // m_registeredKey still holds the previous name, so the old entry is removed first.
            // The event registers again under the new name only while it is in use.
            UnRegisterEventFromCompilationCache();
            if (m_fixedInformation != null)
            {
                GetCompilationCache().Remove(m_registeredKey, m_fixedInformation);
                m_fixedInformation = null;
            }
            if (InUse)
            {
                if (HasFixedId)
                {
                    RegisterEventInCompilationCache(FixedId);
                }
                else
                {
                    RegisterEventInCompilationCache();
                }
            }
        }

        public sealed override bool IsProtected
        {
            get 
            { 
                return false;
            }
        }

        protected override void OnUsageChanged(EventArgs e)
        {
            // Fixed-id events register their given id. Other events register an EventInformation
            // whose id is allocated in their band when the cache prepares for compilation.
            if (InUse)
            {
                if (HasFixedId)
                {
                    RegisterEventInCompilationCache(FixedId);
                }
                else
                {
                    RegisterEventInCompilationCache();
                }
            }
            else
            {
                UnRegisterEventFromCompilationCache();
            }
            base.OnUsageChanged(e);
        }

        private void RegisterEventInCompilationCache()
        {
            // An unnamed event, such as one built by a protected constructor before a name is set,
            // is not registered.
            if (!String.IsNullOrEmpty(Name))
            {
                // The key is kept so that unregistering after a rename still finds the entry made
                // under the old name.
                m_registeredKey = new EventKey(Name);
                m_information = new EventInformation(m_idBand);
                GetCompilationCache().Add(m_registeredKey, m_information);
            }
        }

        private void RegisterEventInCompilationCache(uint id)
        {
            EventKey key = new EventKey(Name);
            EventInformationCache cache = GetCompilationCache();
            // An entry already registered under this name is left in place, and this id is not
            // added.
            if (!cache.ContainsKey(key))
            {
                m_registeredKey = key;
                m_fixedInformation = new FixedEventInformation(id);
                cache.Add(key, m_fixedInformation);
            }
        }

        /// <summary>
        /// Only band registrations set m_information, so entries added with a fixed id are not
        /// removed here.
        /// </summary>
        private void UnRegisterEventFromCompilationCache()
        {
            // We only unregister if we had registered an event in the first place.
            if (m_information != null)
            {
                GetCompilationCache().Remove(m_registeredKey, m_information);
            }
        }

        private EventInformationCache GetCompilationCache()
        {
            // There is one cache per setup, created on first use and shared by all of its events.
            EventInformationCache cache = Setup.GetCompilationCache<EventInformationCache, EventKey>();
            if (cache == null)
            {
                cache = new EventInformationCache();
                Setup.AddCompilationCache(cache);
            }
            return cache;
        }

        /// <summary>
        /// Gets the type of the resource key associated with resources of this type.
        /// </summary>
        /// <value>
        /// A <see cref="Type"/> indicating the type of resource key associated with resources of this type.
        /// </value>
        protected override Type ResourceKeyType
        {
            get
            {
                return typeof(EventKey);
            }
        }

        #region Nested types

        private sealed class DecodeValidation : ListValidation<InformationDecode, Event>
        {
            protected override void OnInitialize()
            {
                // Decode ranges are inclusive: Start 4 with Length 4 covers bytes 4 to 7, so a
                // decode starting at byte 7 overlaps it. Length 0 gives an end before the start
                // and is reported as empty or inverted.
                AddValidator(new Validators.NonOverlappingRangeValidator<InformationDecode, int, Event>(
                    x => x.Start,
                    x => x.Start + x.Length - 1,
                    EventsResources.OverlappingEventDecodesDefinedError,
                    EventsResources.EmptyOrInvertedDecodeRegionDefinedError));
            }
        }

        #endregion
    }
}
