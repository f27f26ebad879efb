using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Runtime.Remoting.Lifetime;
using System.Windows.Media;
using DordaVio.Diagnostics;

namespace DordaVio.Toolset.PropertyDatabases
{
    /// <summary>
    /// The display properties of every channel the Toolset has met, by channel identifier. A
    /// database made with a file path loads that file and writes it back after each change.
    /// </summary>
    public class ChannelDatabase : MarshalByRefObject, IChannelDatabase
    {
        /// <summary>
        /// The extension of a channel database file.
        /// </summary>
        public const string DefaultFileExtensionWithDot = ".tcl";

        private const int s_currentVersion = 2;
        private const int s_legacyVersion = 1;
        private const string s_logSource = "ChannelDatabase";
        private const uint s_defaultColorArgb = 0xFF000000;

        private readonly object m_lock = new object();
        private readonly string m_filePath;
        private readonly Dictionary<ChannelIdentifier, Entry> m_entries = new Dictionary<ChannelIdentifier, Entry>();
        private readonly KeyCollection m_keys = new KeyCollection();

        /// <summary>
        /// Initializes a new, empty database held in memory.
        /// </summary>
        public ChannelDatabase()
        {
        }

        /// <summary>
        /// Initializes a new database kept in the file given, loading it if it exists.
        /// </summary>
        public ChannelDatabase(string filePath)
        {
            if (string.IsNullOrEmpty(filePath))
                throw new ArgumentNullException(nameof(filePath));

            m_filePath = filePath;
            if (File.Exists(filePath))
            {
                try
                {
                    using (var stream = File.OpenRead(filePath))
                    {
                        ImportCore(stream, true);
                    }
                }
                catch (IOException ex)
                {
                    Log.Add(s_logSource, ex);
                }
            }
        }

        public virtual event QueryRemoveChannelEventHandler QueryRemoval;

        public virtual event EventHandler<ChannelsEditedEventArgs> ChannelsEdited;

        /// <summary>
        /// Gets a value indicating whether this database is a snapshot (a copy that is not kept in
        /// a file).
        /// </summary>
        public bool IsSnapshot => m_filePath == null;

        /// <summary>
        /// Gets the identifiers of the channels in the database.
        /// </summary>
        public virtual IObservableCollection<ChannelIdentifier> Keys => m_keys;

        public ILease GetLifetimeServiceAsILease() => GetLifetimeService() as ILease;

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
        }

        public virtual IChannelDisplayInformation GetInformation(ChannelIdentifier identifier)
        {
            if (identifier == null)
                throw new ArgumentNullException(nameof(identifier));

            lock (m_lock)
            {
                // A channel the database does not hold yet (one being made) is shown with the defaults.
                return new ChannelDisplayInformation(m_entries.TryGetValue(identifier, out Entry entry) ? entry : Entry.For(identifier));
            }
        }

        public virtual IEnumerable<IChannelDisplayInformation> GetInformation(IEnumerable<ChannelIdentifier> identifiers)
        {
            if (identifiers == null)
                throw new ArgumentNullException(nameof(identifiers));

            return identifiers.Select(GetInformation).ToList();
        }

        /// <summary>
        /// Gets the channels, leaving out diagnostic or hidden ones unless asked for.
        /// </summary>
        public virtual IEnumerable<ChannelIdentifier> GetFilteredIdentifiers(bool includeDiagnosticChannels, bool includeHiddenChannels)
        {
            lock (m_lock)
            {
                return m_entries.Where(pair => (includeDiagnosticChannels || !pair.Value.IsDiagnostic)
                                               && (includeHiddenChannels || !pair.Value.IsHidden))
                                .Select(pair => pair.Key)
                                .ToList();
            }
        }

        public virtual bool IsDiagnostic(ChannelIdentifier identifier) => Read(identifier, entry => entry.IsDiagnostic);

        public virtual bool IsHidden(ChannelIdentifier identifier) => Read(identifier, entry => entry.IsHidden);

        public virtual bool AreAnyIdentifiersHidden(IEnumerable<ChannelIdentifier> identifiers)
        {
            if (identifiers == null)
                throw new ArgumentNullException(nameof(identifiers));

            return identifiers.Any(IsHidden);
        }

        public virtual void EnsureContains(ChannelIdentifier identifier)
        {
            EnsureContains(identifier, null);
        }

        /// <summary>
        /// Adds the channel if it is missing, with the suggested display properties or, without
        /// them, the defaults.
        /// </summary>
        public virtual void EnsureContains(ChannelIdentifier identifier, IChannelDisplayInformation suggestedInfo)
        {
            if (identifier == null)
                throw new ArgumentNullException(nameof(identifier));

            bool added = false;
            lock (m_lock)
            {
                if (!m_entries.ContainsKey(identifier))
                {
                    m_entries.Add(identifier, suggestedInfo == null ? Entry.For(identifier) : Entry.From(suggestedInfo));
                    m_keys.Add(identifier);
                    added = true;
                }
            }

            if (added)
            {
                Save();
            }
        }

        public virtual void Edit(ChannelIdentifier identifier, ChannelDisplayProperty property, object newValue)
        {
            Edit(new[] { identifier }, property, newValue);
        }

        /// <summary>
        /// Sets one display property of the channels (adding any that are missing).
        /// </summary>
        public virtual void Edit(IEnumerable<ChannelIdentifier> identifiers, ChannelDisplayProperty property, object newValue)
        {
            if (identifiers == null)
                throw new ArgumentNullException(nameof(identifiers));

            var edited = identifiers.ToList();
            lock (m_lock)
            {
                foreach (var identifier in edited)
                {
                    GetOrAdd(identifier).Set(property, newValue);
                }
            }

            Changed(edited);
        }

        public virtual void MarkAsDiagnostic(ChannelIdentifier identifier)
        {
            Edit(identifier, ChannelDisplayProperty.IsDiagnostic, true);
        }

        public virtual void MarkAsHidden(ChannelIdentifier identifier)
        {
            lock (m_lock)
            {
                GetOrAdd(identifier).IsHidden = true;
            }

            Changed(new[] { identifier });
        }

        public virtual void RevertToDefault(ChannelIdentifier identifier)
        {
            RevertToDefault(new[] { identifier });
        }

        /// <summary>
        /// Puts the display properties of the channels back to the defaults; whether a channel is
        /// diagnostic or hidden stays.
        /// </summary>
        public virtual void RevertToDefault(IEnumerable<ChannelIdentifier> identifiers)
        {
            if (identifiers == null)
                throw new ArgumentNullException(nameof(identifiers));

            var reverted = new List<ChannelIdentifier>();
            lock (m_lock)
            {
                foreach (var identifier in identifiers)
                {
                    if (m_entries.TryGetValue(identifier, out Entry entry))
                    {
                        m_entries[identifier] = Entry.For(identifier, entry.IsDiagnostic, entry.IsHidden);
                        reverted.Add(identifier);
                    }
                }
            }

            Changed(reverted);
        }

        /// <summary>
        /// Removes the channel unless a handler of <see cref="QueryRemoval"/> retains it.
        /// </summary>
        public virtual void TryRemove(ChannelIdentifier identifier, out bool wasRemoved)
        {
            if (identifier == null)
                throw new ArgumentNullException(nameof(identifier));

            var args = new QueryRemoveChannelEventArgument(identifier);
            QueryRemoval?.Invoke(this, args);

            wasRemoved = false;
            if (!args.ShouldRetain)
            {
                lock (m_lock)
                {
                    wasRemoved = m_entries.Remove(identifier);
                    if (wasRemoved)
                    {
                        m_keys.Remove(identifier);
                    }
                }

                if (wasRemoved)
                {
                    Save();
                }
            }
        }

        /// <summary>
        /// Determines whether any channel in the stream is already in the database.
        /// </summary>
        public virtual bool AnyDuplicates(Stream sourceStream)
        {
            var entries = ReadEntries(sourceStream);
            lock (m_lock)
            {
                return entries.Any(pair => m_entries.ContainsKey(pair.Key));
            }
        }

        /// <summary>
        /// Adds the channels in the stream; with <paramref name="replaceExistingEntries"/> they
        /// also replace the ones already present.
        /// </summary>
        public virtual void Import(Stream sourceStream, bool replaceExistingEntries)
        {
            var changed = ImportCore(sourceStream, replaceExistingEntries);
            Changed(changed);
        }

        internal virtual void Export(Stream destinationStream)
        {
            List<ChannelIdentifier> all;
            lock (m_lock)
            {
                all = m_entries.Keys.ToList();
            }
            Export(all, destinationStream);
        }

        public virtual void Export(IEnumerable<ChannelIdentifier> channelsToExport, Stream destinationStream)
        {
            WriteEntries(channelsToExport, destinationStream, s_currentVersion);
        }

        /// <summary>
        /// Exports in the format of earlier Toolsets, which do not know hidden channels.
        /// </summary>
        public virtual void ExportLegacy(IEnumerable<ChannelIdentifier> channelsToExport, Stream destinationStream)
        {
            WriteEntries(channelsToExport, destinationStream, s_legacyVersion);
        }

        internal static uint ToArgb(Color color)
        {
            return ((uint)color.A << 24) | ((uint)color.R << 16) | ((uint)color.G << 8) | color.B;
        }

        private T Read<T>(ChannelIdentifier identifier, Func<Entry, T> read)
        {
            if (identifier == null)
                throw new ArgumentNullException(nameof(identifier));

            lock (m_lock)
            {
                return m_entries.TryGetValue(identifier, out Entry entry) ? read(entry) : default(T);
            }
        }

        private Entry GetOrAdd(ChannelIdentifier identifier)
        {
            if (identifier == null)
                throw new ArgumentNullException(nameof(identifier));

            if (!m_entries.TryGetValue(identifier, out Entry entry))
            {
                entry = Entry.For(identifier);
                m_entries.Add(identifier, entry);
                m_keys.Add(identifier);
            }
            return entry;
        }

        private List<ChannelIdentifier> ImportCore(Stream sourceStream, bool replaceExistingEntries)
        {
            var changed = new List<ChannelIdentifier>();
            var entries = ReadEntries(sourceStream);
            lock (m_lock)
            {
                foreach (var pair in entries)
                {
                    if (!m_entries.ContainsKey(pair.Key))
                    {
                        m_entries.Add(pair.Key, pair.Value);
                        m_keys.Add(pair.Key);
                        changed.Add(pair.Key);
                    }
                    else if (replaceExistingEntries)
                    {
                        m_entries[pair.Key] = pair.Value;
                        changed.Add(pair.Key);
                    }
                }
            }
            return changed;
        }

        private void Changed(ICollection<ChannelIdentifier> identifiers)
        {
            if (identifiers.Count == 0)
                return;

            Save();
            ChannelsEdited?.Invoke(this, new ChannelsEditedEventArgs(identifiers));
        }

        private void Save()
        {
            if (m_filePath == null)
                return;

            string directory = Path.GetDirectoryName(m_filePath);
            if (!string.IsNullOrEmpty(directory))
                Directory.CreateDirectory(directory);

            IOOperation.PerformWithRetries(() =>
            {
                using (var stream = File.Create(m_filePath))
                {
                    Export(stream);
                }
                return true;
            });
        }

        private void WriteEntries(IEnumerable<ChannelIdentifier> identifiers, Stream destinationStream, int version)
        {
            if (identifiers == null)
                throw new ArgumentNullException(nameof(identifiers));
            if (destinationStream == null)
                throw new ArgumentNullException(nameof(destinationStream));

            List<KeyValuePair<ChannelIdentifier, Entry>> entries;
            lock (m_lock)
            {
                entries = identifiers.Distinct()
                                     .Where(m_entries.ContainsKey)
                                     .Select(id => new KeyValuePair<ChannelIdentifier, Entry>(id, m_entries[id]))
                                     .ToList();
            }

            var writer = new BinaryWriter(destinationStream);
            writer.Write(version);
            writer.Write(entries.Count);
            foreach (var pair in entries)
            {
                writer.Write(pair.Key.Name);
                writer.Write((int)pair.Key.Quantity);
                writer.Write(pair.Key.UserUnit);
                pair.Value.Write(writer, version);
            }
            writer.Flush();
        }

        private static List<KeyValuePair<ChannelIdentifier, Entry>> ReadEntries(Stream sourceStream)
        {
            if (sourceStream == null)
                throw new ArgumentNullException(nameof(sourceStream));

            var reader = new BinaryReader(sourceStream);
            int version = reader.ReadInt32();
            if (version > s_currentVersion)
                throw new PersistenceVersionTooNewException(Properties.Resources.PersistenceVersionTooNew);

            int count = reader.ReadInt32();
            var entries = new List<KeyValuePair<ChannelIdentifier, Entry>>(count);
            for (int i = 0; i < count; i++)
            {
                string name = reader.ReadString();
                var quantity = (Quantity)reader.ReadInt32();
                string userUnit = reader.ReadString();
                var identifier = quantity == Quantity.None ? new ChannelIdentifier(name, userUnit) : new ChannelIdentifier(name, quantity);
                entries.Add(new KeyValuePair<ChannelIdentifier, Entry>(identifier, Entry.Read(reader, version)));
            }
            return entries;
        }

        /// <summary>
        /// The display properties of one channel, colour kept as ARGB.
        /// </summary>
        internal sealed class Entry
        {
            public Unit Unit;
            public bool AutoScale = true;
            public double DisplayMinimum;
            public double DisplayMaximum = 100.0;
            public uint ColorArgb = s_defaultColorArgb;
            public int DecimalPlaces = 2;
            public bool AlarmEnabled;
            public double AlarmMinimum;
            public double AlarmMaximum;
            public bool IsDiagnostic;
            public bool IsHidden;

            /// <summary>
            /// The defaults of a channel: its quantity's default unit (the user type's is
            /// <see cref="Unit.None"/>), as a math channel of the quantity takes it for its output.
            /// </summary>
            public static Entry For(ChannelIdentifier identifier, bool isDiagnostic = false, bool isHidden = false)
            {
                return new Entry { Unit = UnitsDatabase.Instance.DefaultUnit(identifier.Quantity), IsDiagnostic = isDiagnostic, IsHidden = isHidden };
            }

            public static Entry From(IChannelDisplayInformation info)
            {
                return new Entry
                {
                    Unit = info.Unit,
                    AutoScale = info.AutoScale,
                    DisplayMinimum = info.DisplayMinimum,
                    DisplayMaximum = info.DisplayMaximum,
                    ColorArgb = ToArgb(info.Color),
                    DecimalPlaces = info.DecimalPlaces,
                    AlarmEnabled = info.AlarmEnabled,
                    AlarmMinimum = info.AlarmMinimum,
                    AlarmMaximum = info.AlarmMaximum,
                    IsDiagnostic = info.IsDiagnostic,
                    IsHidden = info.IsHidden,
                };
            }

            public void Set(ChannelDisplayProperty property, object value)
            {
                switch (property)
                {
                    case ChannelDisplayProperty.Unit: Unit = (Unit)value; break;
                    case ChannelDisplayProperty.AutoScale: AutoScale = (bool)value; break;
                    case ChannelDisplayProperty.DisplayMinimum: DisplayMinimum = Convert.ToDouble(value); break;
                    case ChannelDisplayProperty.DisplayMaximum: DisplayMaximum = Convert.ToDouble(value); break;
                    case ChannelDisplayProperty.Color: ColorArgb = ToArgb((Color)value); break;
                    case ChannelDisplayProperty.DecimalPlaces: DecimalPlaces = Convert.ToInt32(value); break;
                    case ChannelDisplayProperty.AlarmEnabled: AlarmEnabled = (bool)value; break;
                    case ChannelDisplayProperty.AlarmMinimum: AlarmMinimum = Convert.ToDouble(value); break;
                    case ChannelDisplayProperty.AlarmMaximum: AlarmMaximum = Convert.ToDouble(value); break;
                    case ChannelDisplayProperty.IsDiagnostic: IsDiagnostic = (bool)value; break;
                    default: throw new UnexpectedEnumValueException(nameof(property), (int)property, typeof(ChannelDisplayProperty));
                }
            }

            public void Write(BinaryWriter writer, int version)
            {
                writer.Write((int)Unit);
                writer.Write(AutoScale);
                writer.Write(DisplayMinimum);
                writer.Write(DisplayMaximum);
                writer.Write(ColorArgb);
                writer.Write(DecimalPlaces);
                writer.Write(AlarmEnabled);
                writer.Write(AlarmMinimum);
                writer.Write(AlarmMaximum);
                writer.Write(IsDiagnostic);
                if (version > s_legacyVersion)
                {
                    writer.Write(IsHidden);
                }
            }

            public static Entry Read(BinaryReader reader, int version)
            {
                var entry = new Entry
                {
                    Unit = (Unit)reader.ReadInt32(),
                    AutoScale = reader.ReadBoolean(),
                    DisplayMinimum = reader.ReadDouble(),
                    DisplayMaximum = reader.ReadDouble(),
                    ColorArgb = reader.ReadUInt32(),
                    DecimalPlaces = reader.ReadInt32(),
                    AlarmEnabled = reader.ReadBoolean(),
                    AlarmMinimum = reader.ReadDouble(),
                    AlarmMaximum = reader.ReadDouble(),
                    IsDiagnostic = reader.ReadBoolean(),
                };
                if (version > s_legacyVersion)
                {
                    entry.IsHidden = reader.ReadBoolean();
                }
                return entry;
            }
        }

        private sealed class KeyCollection : ObservableCollection<ChannelIdentifier>, IObservableCollection<ChannelIdentifier>
        {
        }
    }
}
