using System;
using System.Linq;
using DordaVio;
using DordaVio.Toolset.Components;

namespace DordaVio.Toolset.Setups.Nodes
{
    /// <summary>
    ///     Factory for instances of the <see cref="UserGroup" /> type.
    /// </summary>
    internal sealed class UserGroupFactory : UserGroupFactory<UserGroup>
    {
        /// <summary>
        ///     The type id of the user group factory.
        /// </summary>
        private static readonly Guid s_userGroupType = new Guid("{CC38B25F-A947-445D-999A-3D00BFA16627}");

        /// <summary>
        ///     Prevents a default instance of the <see cref="UserGroupFactory" /> type from being created.
        /// </summary>
        private UserGroupFactory()
        {
        }

        /// <summary>
        ///     Gets the name of the factory.
        /// </summary>
        protected override string Name
        {
            get { return SetupsResources.UserGroupTypeName; }
        }

        /// <summary>
        ///     Gets a <see cref="Guid" /> that uniquely identifies a <see cref="UserGroup" />, which should be used
        ///     for persisting setups.
        /// </summary>
        public static Guid UserGroupType
        {
            get { return s_userGroupType; }
        }

        /// <summary>
        ///     Registers the factory and default instances.
        /// </summary>
        public static void Register()
        {
            // The factory is registered under the fixed type Guid, which is stored in persisted
            // setups and must not change.
            Register(s_userGroupType, new UserGroupFactory());
        }

        /// <summary>
        ///     Creates a new user group.
        /// </summary>
        /// <returns>The created user group instance.</returns>
        protected override UserGroup Create()
        {
            // Creates a group with default values; level and name are set by the caller or by
            // import.
            return new UserGroup();
        }
    }
}
