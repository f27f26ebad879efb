using System;
using System.IO;
using System.Diagnostics.CodeAnalysis;
using DordaVio.Toolset.Libraries;

namespace DordaVio.Toolset.Setups.Lin
{
    /// <summary>
    /// LIN port key.
    /// </summary>
    [Obsolete( "Moved to DordaVio.Toolset.Metadata.Core" )]
    public sealed class LinPortKey : ResourceKey
    {
        /// <summary>
        /// Runs once, before the type is first used, so the display name is registered before any
        /// key is shown.
        /// </summary>
        static LinPortKey()
        {
            RegisterTypeDisplayName( typeof( LinPortKey ), LinResources.LINPortTypeName );
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="LinPortKey"/> class.
        /// </summary>
        /// <param name="name">Name of the port</param>
        public LinPortKey(string name) : base(name)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="LinPortKey"/> class.
        /// </summary>
        /// <param name="reader">Binary reader</param>
        [SuppressMessage( "Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0" )]
        public LinPortKey(BinaryReader reader) : base(reader)
        {
        }
    }
}
