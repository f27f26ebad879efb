namespace DordaVio.Toolset.Setups.Streams
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics.CodeAnalysis;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Windows;
    using DordaVio.Toolset.Setups.Properties;
    using Xceed.Wpf.Toolkit;

    /// <summary>
    /// The setup's list of streams. New streams come from the stream factory, and removals and
    /// imports respect dongle protection on protected streams.
    /// </summary>
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core", false)]
    public class IOStreamCollection : TypedSetupElementCollection<IOStream, StreamsNode>
    {
        /// <summary>
        /// Initializes a new instance of the 
        /// <see cref="IOStreamCollection"/> class.
        /// </summary>        
        internal IOStreamCollection()
            : base(true)
        {
        }

        /// <summary>
        /// The types of <see cref="IOStream"/>
        /// objects on this list.
        /// </summary>
        public static IEnumerable<Guid> Types
        {
            // The type ids the factory can create. Add(IOStream) accepts only streams whose
            // StreamType is in this set.
            get { return SetupElementFactory<IOStream>.ElementTypeIdentifiers; }
        }

        /// <summary>
        /// Gets the translated name of the <see cref="IOStream"/>
        /// of the given type.
        /// </summary>
        /// <param name="streamType">The type to identify.</param>
        /// <returns>The name associated with the given type.</returns>
        public static string GetDisplayNameForType(Guid streamType)
        {
            return SetupElementFactory<IOStream>.GetElementName(streamType);
        }

        /// <summary>
        /// Adds a new IOStream to the setup.
        /// </summary>
        /// <param name="name">Name to give the new IOStream.</param>
        /// <param name="ioStreamType">Type of IOStream to add.</param>
        /// <returns>A new IOStream that was added this setup.</returns>
        /// <exception cref="ArgumentNullException">
        /// <para><paramref name="name"/> is null or empty.</para>
        /// </exception>
        /// <exception cref="ArgumentException">
        /// <para><paramref name="ioStreamType"/> is not a guid for a type supported by the system.</para>
        /// </exception>
        /// <exception cref="ArgumentNullException">
        /// <para><paramref name="ioStreamType"/> is not a valid <see cref="SetupElementFactory{T}"/> key.</para>
        /// </exception>
        /// <exception cref="NotEditableException">
        /// <para>The collection is read-only.</para>
        /// </exception>
        public IOStream Add(string name, Guid ioStreamType)
        {
            // An empty name is rejected with ArgumentNullException, the same as null. Read-only is
            // checked only after the name.
            if (string.IsNullOrEmpty(name))
            {
                throw new ArgumentNullException("name");
            }
            else if (IsReadOnly)
            {
                throw new NotEditableException();
            }

            IOStream child = null;

            // Creation, naming and insertion share one undo token, so a single undo removes the
            // new stream. The undo label includes the name.
            using (UndoRedoToken token = GetUndoToken(
                string.Format(
                    CultureInfo.InvariantCulture,
                    StreamsResources.AddIOStreamUndoToken,
                    name)))
            {
                // An unknown type fails here, before anything has been added to the collection.
                child = SetupElementFactory<IOStream>.Create(ioStreamType);
                child.Name = name;

                AddItem(child);
            }

            return child;
        }

        /// <summary>
        /// Adds an existing IOStream to the setup.
        /// </summary>
        /// <param name="stream">The IOStream to add to 
        /// this collection.</param>
        /// <exception cref="ArgumentNullException">
        /// <para><paramref name="stream"/> is null.</para>
        /// </exception>
        /// <exception cref="ArgumentException">
        /// <para><paramref name="stream"/> has an unsupported stream type.</para>
        /// </exception>
        /// <exception cref="NotEditableException">
        /// <para>The collection is read-only.</para>
        /// </exception>
        public void Add(IOStream stream)
        {
            // Checks run in order: null, then a supported stream type, then read-only.
            if (stream == null)
            {
                throw new ArgumentNullException("stream");
            }
            else if (!SetupElementFactory<IOStream>.ElementTypeIdentifiers.Contains(
                                                     stream.StreamType))
            {
                throw new ArgumentException("Unsupported stream type", "stream");
            }
            else if (IsReadOnly)
            {
                throw new NotEditableException();
            }

            // The stream is inserted with the name it already has.
            AddItem(stream);
        }

        /// <summary>
        /// Removes the given streams from this list.
        /// </summary>
        /// <param name="streams">List of streams to remove.</param>
        [SuppressMessage(
            "Microsoft.Design",
            "CA1002:DoNotExposeGenericLists")]
        public void RemoveStreams(List<IOStream> streams)
        {
            // A null list throws from Any. If even one protected stream does not match the dongle,
            // the whole batch is rejected and nothing is removed.
            if (IsReadOnly)
            {
                throw new NotEditableException();
            }
            else if (streams.Any(stream => stream.IsProtected && !stream.ProtectionCodeMatchesDongle))
            {
                throw new NotEditableException(
                    "You need an appropriate dongle to remove protected streams.");
            }

            RemoveItemRange(streams);
        }

        /// <summary>
        /// Imports an <see cref="IOStream"/> from the given data reader and adds it 
        /// to this collection.
        /// </summary>
        /// <param name="reader">Reader to use.</param>
        /// <exception cref="NotEditableException">
        /// The collection is read only.
        /// </exception>
        /// <exception cref="ArgumentNullException">
        /// <para><paramref name="reader"/> is null.</para>
        /// </exception>
        [Obsolete("Use the version that takes an IEnumerable of BinaryReaders.", true)]
        public void Import(BinaryReader reader)
        {
            if (reader == null)
            {
                throw new ArgumentNullException("reader");
            }
            else if (IsReadOnly)
            {
                throw new NotEditableException();
            }

            // Set when the stream was written by a newer version. The dialog is then shown after
            // the undo token is closed instead of the exception propagating.
            bool showErrorDialog = false;
            using (UndoRedoToken token = GetUndoToken(StreamsResources.ImportIOStreamUndoToken))
            {
                try
                {
                    AddItem(SetupElementFactory<IOStream>.Import(reader));
                }
                catch (IOException e)
                {
                    // A newer-version failure is recognized only by its message text, so this
                    // depends on the thrown message equaling this resource string. Any other
                    // IOException propagates.
                    if (e.Message == Resources.PersistenceVersionTooNew)
                    {
                        showErrorDialog = true;
                    }
                    else
                    {
                        throw;
                    }
                }
            }

            if (showErrorDialog)
            {
                Xceed.Wpf.Toolkit.MessageBox.Show(
                    MetadataSpecificApp.Current.MainWindowHandle,
                    string.Format(
                        CultureInfo.CurrentCulture,
                        Resources.ErrorPersistenceVersionTooNew,
                        StreamsResources.StreamTypeName),
                    ApplicationDetails.ApplicationName,
                    MessageBoxButton.OK,
                    MessageBoxImage.Hand);
            }
        }

        /// <summary>
        /// Imports an <see cref="IOStream"/> from the given data reader and adds it 
        /// to this collection.
        /// </summary>
        /// <param name="readers">
        /// An <see cref="IEnumerable{T}"/> of <see cref="BinaryReader"/>.
        /// </param>
        /// <param name="shouldImportProtectedStream">
        /// Called when a protected stream is there and the stream needs to be determined 
        /// if it should be imported.
        /// The parameter is the name of the protected stream.
        /// The return value is true if the stream should be imported.
        /// </param>
        /// <param name="shouldReplaceProtectedStream">
        /// Called when a protected stream is to be replaced.
        /// The parameter is the name of the protected stream.
        /// The return value is true if the stream should be replaced.
        /// </param>
        /// <exception cref="NotEditableException">
        /// The collection is read only.
        /// </exception>
        /// <exception cref="ArgumentNullException">
        /// <para><paramref name="readers"/> is null.</para>
        /// </exception>
        public void Import(IEnumerable<BinaryReader> readers, Func<string, bool> shouldImportProtectedStream, Func<string, bool> shouldReplaceProtectedStream) 
        {
            // A null or empty sequence both raise ArgumentNullException. readers is enumerated
            // again below, so it must support being enumerated more than once.
            if (readers == null || !readers.Any())
            {
               throw new ArgumentNullException("readers");
            }

            if (shouldImportProtectedStream == null)
            {
                throw new ArgumentNullException("shouldImportProtectedStream");
            }

            if (shouldReplaceProtectedStream == null)
            {
                throw new ArgumentNullException("shouldReplaceProtectedStream");
            }
            else if (IsReadOnly)
            {
                throw new NotEditableException();
            }

            // Set when any reader holds a newer-version stream. One dialog covers all such skipped
            // streams.
            bool showErrorDialog = false;
            // One undo token covers both the replacements removed and the streams added, so a
            // single undo reverts the whole import.
            using (UndoRedoToken token = GetUndoToken(StreamsResources.ImportIOStreamsUndoToken))
            {
                /**
                 1) Protected streams that are part of the same dongle are imported.
                 2) Protected streams that already exist in the document are replaced if confirmed.
                 3) Protected streams that are not part of the current dongle are prompted to add or skip.
                 */
                var nonOverlappingStreams = new List<IOStream>();
                var existingStreams = new List<IOStream>();
                foreach (var reader in readers)
                {
                    IOStream streamToImport = null;
                    try
                    {
                        streamToImport = SetupElementFactory<IOStream>.Import(reader);
                    }
                    catch (IOException e)
                    {
                        // A newer-version stream is skipped and the loop continues. Any other
                        // IOException aborts the import, and because the collection only changes
                        // after the loop, nothing is added.
                        if (e.Message == Resources.PersistenceVersionTooNew)
                        {
                            showErrorDialog = true;
                            continue;
                        }

                        throw;
                    }

                    // Protected streams should not be overwritten in case they belong to another Dongle
                    if (streamToImport.IsProtected)
                    {
                        // A protected stream counts as already present only if both its name and
                        // its protection code match. Same name with a different code falls through
                        // to the dongle check as a new stream.
                        IOStream existingStream = this.FirstOrDefault(s => s.Name == streamToImport.Name && s.IsProtected && s.ProtectionCode.EqualTo(streamToImport.ProtectionCode));
                        if (existingStream != null)
                        {
                            // Declining keeps the existing stream and drops the imported one.
                            if (shouldReplaceProtectedStream(streamToImport.Name))
                            {
                                existingStreams.Add(existingStream);
                                nonOverlappingStreams.Add(streamToImport);
                            }
                        }
                        else
                        {
                            // A protected stream that is not yet present is imported without
                            // asking when the setup's dongle accepts its code. Otherwise the user
                            // decides.
                            if (((SetupElement)Parent).Setup.CheckDongleProtectionCode(streamToImport.ProtectionCode))
                            {
                                nonOverlappingStreams.Add(streamToImport);
                            }
                            else
                            {
                                if (shouldImportProtectedStream(streamToImport.Name))
                                {
                                    nonOverlappingStreams.Add(streamToImport);
                                }
                            }
                        }
                    }
                    else
                    {
                        // Unprotected streams are always added, with no name comparison in this
                        // method.
                        nonOverlappingStreams.Add(streamToImport);
                    }
                }

                // When nothing is to be added, nothing is removed either. Replaced streams are
                // removed before their replacements are added.
                if (nonOverlappingStreams.Any())
                {
                    RemoveItemRange(existingStreams);
                    AddItemRange(nonOverlappingStreams);
                }
            }

            if (showErrorDialog)
            {
                // Shown after the undo token is closed, and once per import no matter how many
                // streams were skipped.
                Xceed.Wpf.Toolkit.MessageBox.Show(
                    MetadataSpecificApp.Current.MainWindowHandle,
                    string.Format(
                        CultureInfo.CurrentCulture,
                        Resources.ErrorPersistenceVersionTooNewPlural,
                        StreamsResources.StreamTypeNamePlural),
                    ApplicationDetails.ApplicationName,
                    MessageBoxButton.OK,
                    MessageBoxImage.Hand);
            }
        }

        /// <summary>
        /// Creates a new item.
        /// </summary>
        /// <param name="type">The type of item to create.</param>
        /// <returns>The new item.</returns>
        protected override IOStream CreateItem(Guid type)
        {
            // The type id comes from GetPersistenceType, that is, the factory's StreamType key.
            return SetupElementFactory<IOStream>.Create(type);
        }

        /// <summary>
        /// Gets the persistence type of the given child object.
        /// </summary>
        /// <param name="item">
        /// Object to get type of.
        /// </param>
        /// <returns>A value unique to the <paramref name="item"/>'s type.</returns>
        [SuppressMessage(
            "Microsoft.Design",
            "CA1062:Validate arguments of public methods",
            MessageId = "0")]
        protected override Guid GetPersistenceType(IOStream item)
        {
            // The persisted type is the StreamType guid, which CreateItem passes back to the
            // factory when loading.
            return item.StreamType;
        }

        /// <summary>
        /// Gets the name of the given item.
        /// </summary>
        /// <param name="item">
        /// Item to get name of.
        /// </param>
        /// <returns>The name of the given item.</returns>
        [SuppressMessage(
            "Microsoft.Design",
            "CA1062:Validate arguments of public methods",
            MessageId = "0")]
        protected override string GetChildName(IOStream item)
        {
            return item.Name;
        }
    }
}
