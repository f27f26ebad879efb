using System;
using System.Collections.Specialized;
using System.Globalization;
using System.Windows.Media;

namespace DordaVio.Toolset.Setups.SystemStatuses {
    /// <summary>
    /// A collection of SystemState objects. SystemState objects can only be owned by one SystemStates collection.
    /// </summary>
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core", false)]
    public sealed class SystemStateCollection
        : SetupElementCollection<SystemState, SystemStatus> {
        internal SystemStateCollection(Action<NotifyCollectionChangedEventArgs> onCollectionChanged)
            : base(true, onCollectionChanged) {
        }

        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0")]
        protected override string GetChildName(SystemState item) {
            return item.Name;
        }

        /// <summary>
        /// Add a SystemState Element (SystemState) to the collection
        /// </summary>
        /// <remarks>
        /// <para>
        /// This method create a new instance of a SystemState object, with the specified name,  
        /// and adds it to the collections internal list.
        /// </para>
        /// </remarks>
        /// <param name="name">
        /// A value that the newly created SystemState object will be initialized with.
        /// </param>
        /// <param name="color">
        /// A <see cref="Color"/> value that the newly created SystemState object will be initialized with.
        /// </param>
        /// <param name="stateValue">
        /// A value that the newly created SystemState object will be initialized with.
        /// </param>
        /// <param name="isDefault">
        /// A value that the newly created SystemState object will be initialized with.
        /// </param>
        public void Add(string name, 
                        Color color, 
                        uint stateValue,
                        bool isDefault
            ) {
            // Checked before the undo token is opened, so a rejected add leaves no undo entry.
            if (IsReadOnly) {
                throw new NotEditableException();
            }

            // Construction, property setup and insertion share one undo token, so they undo as a
            // single step.
            using (GetUndoToken(string.Format(CultureInfo.CurrentCulture, SystemStatusesResources.AddSystemStateUndoToken, name))) {
                // Properties are set before the item is added. A state from this overload has a
                // fixed value, so mixing it with Add(string) in one collection fails validation.
                AddItem(new SystemState(stateValue) {
                    Name = name, 
                    Color = color, 
                    IsDefault = isDefault
                });
            }
        }

        /// <summary>
        /// Add a SystemState Element (SystemState) to the collection
        /// </summary>
        /// <remarks>
        /// <para>
        /// This method create a new instance of a SystemState object, with default settings.  
        /// and adds it to the collections internal list.
        /// </para>
        /// </remarks>
        /// <param name="name">
        /// A value that the newly created SystemState will be given.
        /// </param>
        public SystemState Add(string name) {
            if (IsReadOnly) {
                throw new NotEditableException();
            }

            SystemState retval;

            using (GetUndoToken(string.Format(CultureInfo.CurrentCulture, SystemStatusesResources.AddSystemStateUndoToken, name))) {
                // No fixed value here: the state gets a position-based value when the parent
                // builds its channel. The instance is returned so callers can set colour and the
                // default flag afterwards.
                retval = new SystemState() {
                    Name = name
                };
                AddItem(retval);
            }

            return retval;
        }
    }
}
