using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;

namespace DordaVio.Toolset.Setups.Events
{
    /// <summary>
    /// A note that an event of some kind occurred within a PacketInspection capture.
    /// </summary>
    [SuppressMessage("Microsoft.Naming", "CA1716:IdentifiersShouldNotMatchKeywords", MessageId = "Event")]
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core", false)]
    public class VariableNameEvent : Event
    {
        #region Serialization Constants

        /// <summary>
        /// The current version of the <see cref="VariableNameEvent"/> class.
        /// </summary>
        private const int s_currentVersion = 1;

        #endregion

        #region Instance Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="VariableNameEvent"/> class with an empty description and no decodes.
        /// </summary>
        /// <param name="idBand">
        /// The band Id of the event.
        /// </param>
        public VariableNameEvent(ushort idBand)
            : base(idBand, String.Empty, null)
        {
            // Documented.
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="VariableNameEvent"/> class with fixed description.
        /// </summary>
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
        public VariableNameEvent(ushort idBand, String description, IEnumerable<InformationDecodeArgument> decodes = null)
            : base(idBand, description, decodes)
        {
            // Documented.
        }
        #endregion

        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0")]
        protected override void Deserialize(BinaryReader reader)
        {
            // Each layer reads its own version, so the stream holds this class's version, then
            // Event's version and fields, then the base data. Serialize must write them in the
            // same order.
            int persistenceVersion = reader.ReadInt32();
            if (persistenceVersion > s_currentVersion)
            {
                throw new IOException(PersistenceVersionTooNew);
            }
            base.Deserialize(reader);
        }

        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0")]
        protected override void Serialize(BinaryWriter writer)
        {
            writer.Write(s_currentVersion);
            base.Serialize(writer);
        }

        #region Public Members
        
        /// <summary>
        /// Gets or sets the name of the event, used as the key.
        /// </summary>
        public new String Name
        {
            get
            {
                return base.Name;
            }
            set
            {
                // Renaming is only allowed while the event is editable. The change then reaches
                // OnNameChanged, which moves the compilation-cache entry to the new name while the
                // event is in use.
                if (IsEditable)
                {
                    base.Name = value;
                }
                else
                {
                    throw new NotEditableException();
                }
            }
        }

        #endregion

        #region Events Members

        /// <summary>
        /// Because this event is declared new, only handlers attached through a VariableNameEvent
        /// reference receive it.
        /// </summary>
        public new event EventHandler NameChanged;

        protected override void OnNameChanged(EventArgs e)
        {
            base.OnNameChanged(e);
            // It is raised after the base handling, so the compilation cache already reflects the
            // new name when handlers run.
            var handler = NameChanged;
            if (handler != null)
            {
                handler(this, e);
            }
        }

        #endregion
    }
}
