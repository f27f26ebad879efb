using DordaVio.Toolset.PropertyDatabases;
using System;
using System.IO;
using System.Reflection;

namespace DordaVio.Toolset.Metadata
{
    /// <summary>
    /// A dummy class used for remoting parameters.
    /// Must be marked as serializable even though never serialized.
    /// </summary>
    [Serializable]
    internal class MetadataContextParameters
    {
        /// <summary>
        /// Gets the key.
        /// </summary>
        /// <value>
        /// The key.
        /// </value>
        public MetadataKey Key
        {
            // Set by whoever builds the parameters; nothing here checks it.
            get;
            set;
        }

        /// <summary>
        /// Gets the root package cache folder.
        /// </summary>
        /// <value>
        /// The root package cache folder.
        /// </value>
        public string PackageFolderRoot
        {
            // Plain auto properties with no validation; callers must fill each one before use.
            get;
            set;
        }

        /// <summary>
        /// Gets the auto coding folder.
        /// </summary>
        /// <value>
        /// The auto coding folder.
        /// </value>
        public string AutoCodingFolder
        {
            get;
            set;
        }

        /// <summary>
        /// Gets the channel database.
        /// </summary>
        /// <value>
        /// The channel database.
        /// </value>
        public IChannelDatabase ChannelDatabase
        {
            get;
            set;
        }

        /// <summary>
        /// Gets the diagnostic options.
        /// </summary>
        /// <value>
        /// The diagnostic options.
        /// </value>
        public IDiagnosticOptions DiagnosticOptions
        {
            get;
            set;
        }

        /// <summary>
        /// Gets the entry assembly.
        /// </summary>
        /// <value>
        /// The entry assembly.
        /// </value>
        public Assembly EntryAssembly
        {
            get;
            set;
        }

        /// <summary>
        /// Gets the show protected content callback.
        /// </summary>
        /// <value>
        /// The show protected content callback.
        /// </value>
        public Func<MemoryStream, bool> ShowProtectedContent
        {
            // A delegate; the class summary says instances are never serialized.
            get;
            set;
        }
    }
}
