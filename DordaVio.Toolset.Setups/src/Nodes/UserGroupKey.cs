using System.IO;

namespace DordaVio.Toolset.Setups.Nodes
{
    /// <summary>
    ///     Identifies <see cref="UserGroup" /> and provides a display name.
    /// </summary>
    public sealed class UserGroupKey : ResourceKey
    {
        /// <summary>
        ///     Initializes the <see cref="UserGroupKey" />.
        /// </summary>
        static UserGroupKey()
        {
            // The static constructor registers the display name and the hidden flag once, before
            // the first key of this type is used.
            RegisterTypeDisplayName(typeof(UserGroupKey), NodesResources.UserGroupTypeName);
            RegisterAsHidden(typeof(UserGroupKey));
        }

        /// <summary>
        ///     Initializes a new instance.
        /// </summary>
        /// <param name="name">
        ///     The name that should be returned as <see cref="ResourceKey.Name" />. Must not be null, empty or
        ///     consist of whitespace characters only.
        /// </param>
        public UserGroupKey(string name)
            : base(name)
        {
        }

        /// <summary>
        ///     Initializes a new instance.
        /// </summary>
        /// <param name="reader">The reader for the initial binary state.</param>
        public UserGroupKey(System.IO.BinaryReader reader)
            : base(reader)
        {
        }
    }
}
