/*
 * Reads and writes a binary merge file made of a header (format version, metadata name, major and
 * minor version, creation date, comment), a length-prefixed block of merge instructions and a
 * changelog. The first constructor takes what is needed to write a new file, and Create then
 * generates the instructions from the source setup and writes everything to the path held in Name.
 * The second constructor reads an existing file straight away through Load. Either way, the
 * instruction stream and changelog end up held by the object and are released by Dispose.
 */
using System;
using System.IO;

using DordaVio.Toolset.Metadata;
using DordaVio.Toolset.Setups;
using DordaVio.Toolset.Setups.Changelog;

namespace DordaVio.Toolset.Shell.Setup.Comparison
{
    internal sealed class MergeFile : IDisposable
    {
        #region Fields
        /// <summary>
        /// Passed to the source setup when Create generates the merge data; only the writing
        /// constructor sets it.
        /// </summary>
        private readonly IMergeInstructions m_mergeInstructions;
        private readonly IOuterSetupViewModel m_sourceSetup;
        /// <summary>
        /// Not readonly because Load replaces it with the changelog read from a version 2 file.
        /// </summary>
        private ISetupChangelog m_changelog;

        /// <summary>
        /// Written first in every file. Load rejects files with a higher number and treats version
        /// 1 as having neither a size prefix nor a changelog.
        /// </summary>
        private const int s_formatVersion = 2;
        /// <summary>
        /// Filled on first use by MergeFilesDirectory and reused after that.
        /// </summary>
        private static string s_mergeFilesDirectory;
        #endregion // Fields

        #region Construction
        /// <summary>
        /// Name is the file path that Create writes to. A null or empty name is rejected, while a
        /// null comment is allowed. Only the major and minor parts of the metadata version are
        /// kept.
        /// </summary>
        public MergeFile(string name, string comment, IMetadataKey metadataKey, IMergeInstructions mergeInstructions, IOuterSetupViewModel sourceSetup, ISetupChangelog changelog)
        {
            if (String.IsNullOrEmpty(name))
            { throw new ArgumentNullException("name"); }

            if (metadataKey == null)
            { throw new ArgumentNullException("metadataKey"); }

            if (mergeInstructions == null)
            { throw new ArgumentNullException("mergeInstructions"); }

            if (sourceSetup == null)
            { throw new ArgumentNullException("sourceSetup"); }

            if (changelog == null)
            { throw new ArgumentNullException("changelog"); }

            this.Name = name;
            this.Comment = comment;

            this.MetadataName = metadataKey.MetadataName;
            this.MetadataMajorVersion = metadataKey.MetadataVersion.Major;
            this.MetadataMinorVersion = metadataKey.MetadataVersion.Minor;


            m_mergeInstructions = mergeInstructions;
            m_sourceSetup = sourceSetup;
            m_changelog = changelog;
        }

        /// <summary>
        /// Name becomes the path, and every other value comes from the file. Any read or format
        /// error from Load propagates out of the constructor.
        /// </summary>
        public MergeFile(string filePath)
        {
            if (String.IsNullOrEmpty(filePath))
            { throw new ArgumentNullException("filePath"); }

            this.Name = filePath;

            this.Load(filePath);
        }

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Releases the instruction stream and, if it is disposable, the changelog.
        /// </summary>
        private void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (this.MergeInstructions != null)
                { this.MergeInstructions.Dispose(); }

                IDisposable disposableChangelog = m_changelog as IDisposable;

                if (disposableChangelog != null)
                { disposableChangelog.Dispose(); }
            }
        }
        #endregion // Construction

        #region Properties
        public string Name { get; private set; }

        public string MetadataName { get; private set; }

        public int MetadataMajorVersion { get; private set; }

        public int MetadataMinorVersion { get; private set; }

        public string Comment { get; private set; }

        public DateTime CreationDate { get; private set; }

        public Stream MergeInstructions { get; private set; }

        public ISetupChangelog Changelog
        {
            get { return m_changelog; }
        }

        public static string FileExtensionWithPeriod
        {
            get { return ".merge"; }
        }

        public static string MergeFilesDirectory
        {
            get
            {
                // Computed again whenever the cached value is null or empty.
                if (String.IsNullOrEmpty(s_mergeFilesDirectory))
                {
                    s_mergeFilesDirectory = ApplicationDetails.GetSubStore("Merge");
                }

                return s_mergeFilesDirectory;
            }
        }
        #endregion // Properties

        #region Methods
        public void Create()
        {
            // Set to a new UTC time on each call, so a second Create call stamps a new date.
            this.CreationDate = DateTime.UtcNow;

            using (FileStream fs = File.Create(this.Name))
            {
                using (BinaryWriter writer = new BinaryWriter(fs))
                {
                    writer.Write(s_formatVersion);
                    writer.Write(this.MetadataName);
                    writer.Write(this.MetadataMajorVersion);
                    writer.Write(this.MetadataMinorVersion);
                    writer.Write(this.CreationDate);
                    // A null comment is written as an empty string because BinaryWriter cannot
                    // write a null string.
                    writer.Write(this.Comment ?? String.Empty);

                    // Generate the merge data from the source setup
                    this.MergeInstructions = m_sourceSetup.GenerateMergeData(m_mergeInstructions);

                    // Write the stream size
                    writer.Write(this.MergeInstructions.Length);

                    // Write the stream
                    this.MergeInstructions.Position = 0;
                    // The stream is rewound before copying so all of it is written. It is rewound
                    // again afterwards so callers can read it from the start.
                    this.MergeInstructions.CopyTo(writer.BaseStream);
                    this.MergeInstructions.Position = 0;

                    // Write the changelog
                    SetupPackage.WriteChangelog(m_changelog, writer);
                }
            }
        }

        private void Load(string filePath)
        {
            using (FileStream fs = File.OpenRead(filePath))
            {
                using (BinaryReader reader = new BinaryReader(fs))
                {
                    // The header must be read in exactly the order Create wrote it.
                    int fileFormatVersion = reader.ReadInt32();

                    if (fileFormatVersion > s_formatVersion)
                    { throw new IOException(SetupResources.MergeFileFormatVersionTooNew); }

                    // Always read the header values
                    this.MetadataName = reader.ReadString();
                    this.MetadataMajorVersion = reader.ReadInt32();
                    this.MetadataMinorVersion = reader.ReadInt32();
                    this.CreationDate = reader.ReadDateTime();
                    this.Comment = reader.ReadString();


                    // Version 1 files are broken so never plan to read the changelog
                    if (fileFormatVersion == 1)
                    {
                        // In version 1, every byte after the header is taken as merge
                        // instructions, and the changelog is left unset.
                        this.MergeInstructions = new MemoryStream();
                        reader.BaseStream.CopyTo(this.MergeInstructions);
                        this.MergeInstructions.Position = 0;

                        return;
                    }

                    // Version 2 (or greater) files we load the merge section, which starts with the stream size
                    // and then we read the changelog.
                    if (fileFormatVersion > 1)
                    {
                        // Get the merge instruction stream size
                        long size = reader.ReadInt64();
                        // Exactly size bytes are copied so the reader stops where the changelog
                        // begins. For example, with 500 instruction bytes, the 8-byte size is
                        // followed by 500 bytes and then the changelog.
                        this.MergeInstructions = new MemoryStream();

                        reader.BaseStream.CopySectionTo(this.MergeInstructions, size);
                        this.MergeInstructions.Position = 0;

                        // The changelog is read from whatever follows the instruction section.
                        m_changelog = SetupPackage.ReadChangelog(reader);
                    }
                }
            }
        }
        #endregion // Methods
    }
}
