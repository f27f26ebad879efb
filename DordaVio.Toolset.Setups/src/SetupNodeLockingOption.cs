using System;

namespace DordaVio.Toolset.Setups
{
    /// <summary>
    /// Represents an option which applies to the locking behaviour of DG capabilities.
    /// </summary>
    public sealed class SetupNodeLockingOption
    {
        private readonly Func<bool> m_getIsEnabled;
        private readonly Action<bool> m_setIsEnabled;

        /// <summary>
        /// Initializes a new instance of the <see cref="SetupNodeLockingOption"/> with a name, description
        /// and functions to get and set the value.
        /// </summary>
        /// <param name="name">The name of the locking option.</param>
        /// <param name="description">The description of the option.</param>
        /// <param name="getIsEnabled">The function to get a value to indicate whether locking is enabled.</param>
        /// <param name="setIsEnabled">The function to set the value to indicate whether locking is enabled.</param>
        public SetupNodeLockingOption(string name, string description, Func<bool> getIsEnabled, Action<bool> setIsEnabled)
        {
            if (string.IsNullOrEmpty(name))
                throw new ArgumentNullException(nameof(name));
            if (getIsEnabled == null)
                throw new ArgumentNullException(nameof(getIsEnabled));
            if (setIsEnabled == null)
                throw new ArgumentNullException(nameof(setIsEnabled));

            Name = name;
            Description = description;
            m_getIsEnabled = getIsEnabled;
            m_setIsEnabled = setIsEnabled;
        }

        /// <summary>
        /// The name of the setup node option.
        /// </summary>
        public string Name { get; private set; }

        /// <summary>
        /// The description of the setup node option.
        /// </summary>
        public string Description { get; private set; }

        /// <summary>
        /// The boolean value which the option represents.
        /// </summary>
        public bool IsEnabled { get => m_getIsEnabled(); set => m_setIsEnabled(value); }
    }
}
