namespace DordaVio.Toolset.Setups.Alarms
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics.CodeAnalysis;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Windows;

    /// <summary>
    /// A collection for <see cref="Alarm"/> instances.
    /// </summary>
    /// <remarks>
    /// <para>
    /// This class is for internal use only.
    /// </para>
    /// </remarks>
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core")]
    public sealed class AlarmCollection : TypedSetupElementCollection<Alarm, AlarmsNode>
    {
        #region Construction and Finalization

        /// <summary>
        /// Initializes a new <see cref="AlarmCollection"/> instance.
        /// </summary>
        internal AlarmCollection()
            : base(true)
        {
        }

        #endregion
        #region Public Properties

        /// <summary>
        /// An enumerable of all <see cref="Alarm"/> types.
        /// </summary>
        public static IEnumerable<Guid> Types
        {
            get
            {
                return SetupElementFactory<Alarm>.ElementTypeIdentifiers;
            }
        }

        #endregion
        #region Public Methods

        /// <summary>
        /// Gets the display name for a alarm type, if it has been registered.
        /// </summary>
        /// <param name="streamType">
        /// The <see cref="Guid"/> of the alarm type - see <see cref="Types"/>.
        /// </param>
        /// <returns>
        /// The type name, or an empty <see cref="string"/> if no type has been registered for the identifier.
        /// </returns>
        public static string GetDisplayNameForType(Guid streamType)
        {
            return SetupElementFactory<Alarm>.GetElementName(streamType);
        }

        /// <summary>
        /// Add a new <see cref="Alarm"/> item.
        /// </summary>
        /// <param name="name">
        /// The name of the new <see cref="Alarm"/>.
        /// </param>
        /// <param name="alarmType">
        /// The <see cref="Guid"/> of the <see cref="Types"/> being added.
        /// </param>
        /// <returns>
        /// The newly created <see cref="Alarm"/>.
        /// </returns>
        public Alarm Add(string name, Guid alarmType)
        {
            if (string.IsNullOrEmpty(name))
            {
                throw new ArgumentNullException("name");
            }

            // Check whether the collection is editable.
            if (this.IsReadOnly)
            {
                throw new NotEditableException();
            }

            // Create the item.
            Alarm item;
            // Creation, naming and adding all happen inside one token, so they undo as a single
            // step. The step's label includes the alarm name and is formatted with the invariant
            // culture.
            using (UndoRedoToken token = this.GetUndoToken(
                string.Format(CultureInfo.InvariantCulture, AlarmsResources.UndoAddAlarm, name)))
            {
                item = SetupElementFactory<Alarm>.Create(alarmType);
                // The factory gives every alarm the default name "Alarm", so the requested name is
                // set before the item is added. The child name used by the collection is then the
                // caller's name.
                item.Name = name;

                // Add the item.
                this.AddItem(item);
            }

            return item;
        }

        /// <summary>
        /// Remove a selection of <see cref="Alarm"/> instances.
        /// </summary>
        /// <param name="alarms">
        /// The <see cref="Alarm"/> instances to remove.
        /// </param>
        [SuppressMessage(
            "Microsoft.Design", 
            "CA1002:DoNotExposeGenericLists")]
        public void RemoveAlarms(List<Alarm> alarms)
        {
            // Check whether the collection is editable.
            if (this.IsReadOnly)
            {
                throw new NotEditableException();
            }

            // The read-only check happens first, so a read-only collection is never partially
            // modified.
            this.RemoveItemRange(alarms);
        }

        /// <summary>
        /// Imports a <see cref="Alarm"/> for the specified reader.
        /// </summary>
        /// <param name="reader">
        /// The reader.
        /// </param>
        public void Import(BinaryReader reader)
        {
            // Validate.
            if (reader == null)
            {
                throw new ArgumentNullException("reader");
            }

            if (this.IsReadOnly)
            {
                throw new NotEditableException();
            }

            // Import the item.
            bool newerVersion = false;
            using (UndoRedoToken token = this.GetUndoToken(AlarmsResources.UndoImportAlarm))
            {
                try
                {
                    this.AddItem(SetupElementFactory<Alarm>.Import(reader));
                }
                catch (IOException ioEx)
                {
                    // Only the "version too new" failure is recognised, by matching the exception
                    // message against the resource text. That case is swallowed and nothing is
                    // added. Any other IOException propagates out of the undo scope.
                    if (ioEx.Message == DordaVio.Toolset.Setups.Properties.Resources.PersistenceVersionTooNew)
                    {
                        // Show message to user.
                        newerVersion = true;
                    }
                    else
                    {
                        throw;
                    }
                }
            }

            // Check whether a message should be shown to the user.
            if (newerVersion)
            {
                // The dialog is shown only after the undo token has been disposed, so the undo
                // step is closed before the modal message box blocks.
                Xceed.Wpf.Toolkit.MessageBox.Show(
                    MetadataSpecificApp.Current.MainWindowHandle,
                    string.Format(
                        CultureInfo.CurrentCulture,
                        DordaVio.Toolset.Setups.Properties.Resources.ErrorPersistenceVersionTooNew,
                        AlarmsResources.AlarmTypeName),
                    ApplicationDetails.ApplicationName,
                    MessageBoxButton.OK,
                    MessageBoxImage.Hand);
            }
        }

        /// <summary>
        /// Imports a selection of <see cref="Alarm"/>s from the specified readers.
        /// </summary>
        /// <param name="readers">
        /// The readers.
        /// </param>
        public void Import(IEnumerable<BinaryReader> readers)
        {
            // Validate.
            if (readers == null || !readers.Any())
            {
                // An empty sequence is rejected just like null. The sequence is enumerated twice,
                // by Any and by the loop, so it must yield the same readers each time.
                throw new ArgumentNullException("readers");
            }

            if (this.IsReadOnly)
            {
                throw new NotEditableException();
            }

            // Read until empty.
            bool newerVersion = false;
            List<Alarm> imported;
            using (UndoRedoToken token = this.GetUndoToken(AlarmsResources.UndoImportAlarms))
            {
                imported = new List<Alarm>();
                foreach (BinaryReader reader in readers)
                {
                    try
                    {
                        // A reader whose data is too new is skipped and the remaining readers are
                        // still imported. Any other IOException aborts the whole import, and
                        // nothing is added, because alarms are only added after the loop.
                        imported.Add(SetupElementFactory<Alarm>.Import(reader));
                    }
                    catch (IOException ioEx)
                    {
                        if (ioEx.Message == DordaVio.Toolset.Setups.Properties.Resources.PersistenceVersionTooNew)
                        {
                            // Show message to user.
                            newerVersion = true;
                        }
                        else
                        {
                            throw;
                        }
                    }
                }

                // Finish.
                if (imported.Any())
                {
                    // All imported alarms are added in one range call inside the token, so undo
                    // removes them as a single step. The call is skipped when every reader was too
                    // new.
                    this.AddItemRange(imported);
                }
            }

            // Check whether a message should be shown to the user.
            if (newerVersion)
            {
                // One dialog is shown, with plural wording, however many readers were too new.
                Xceed.Wpf.Toolkit.MessageBox.Show(
                    MetadataSpecificApp.Current.MainWindowHandle,
                    string.Format(
                        CultureInfo.CurrentCulture,
                        DordaVio.Toolset.Setups.Properties.Resources.ErrorPersistenceVersionTooNewPlural, 
                        AlarmsResources.AlarmTypeNamePlural),
                    ApplicationDetails.ApplicationName,
                    MessageBoxButton.OK,
                    MessageBoxImage.Hand);
            }
        }

        #endregion
        #region Protected Methods

        /// <summary>
        /// Creates a new <see cref="Alarm"/> item.
        /// </summary>
        /// <param name="type">
        /// The <see cref="Guid"/> of the type to create.
        /// </param>
        /// <returns>
        /// The new <see cref="Alarm"/>.
        /// </returns>
        protected override Alarm CreateItem(Guid type)
        {
            return SetupElementFactory<Alarm>.Create(type);
        }

        /// <summary>
        /// Gets the persistence type of the <see cref="Alarm"/>.
        /// </summary>
        /// <param name="item">
        /// The <see cref="Alarm"/> for which to get the persistence type.
        /// </param>
        /// <returns>
        /// The <see cref="Guid"/> to be used when persisting this item.
        /// </returns>
        protected override Guid GetPersistenceType(Alarm item)
        {
            // The persisted type is the identifier the factory was registered under, so it must
            // stay registered for saved alarms to be recreated.
            return SetupElementFactory<Alarm>.GetElementTypeIdentifier(item);
        }

        /// <summary>
        /// Gets the child name for the specified item.
        /// </summary>
        /// <param name="item">
        /// The item for which to get the child name.
        /// </param>
        /// <returns>
        /// The child name.
        /// </returns>
        protected override string GetChildName(Alarm item)
        {
            if (item == null)
            {
                throw new ArgumentNullException("item");
            }

            // Child names come from the alarm's Name, so renaming an alarm changes its child name.
            return item.Name;
        }

        #endregion
    }
}
