using DordaVio.Toolset.Setups.Nodes;
using System;

namespace DordaVio.Toolset.Setups
{
    /// <summary>
    /// Provides options which are related to the privilege level of the current user. Currently this is to provide capabilities
    /// associated with configurable locking behaviour.
    /// </summary>
    public sealed class SetupNodeUserLevelOption
    {
        private readonly Func<int> m_getLeastPrivilegedUserLevelAllowed;
        private readonly Action<int> m_setLeastPrivilegedUserLevelAllowed;
        private bool m_isLocked;

        /// <summary>
        /// Initializes a new instance of the <see cref="SetupNodeUserLevelOption"/> specifying all information about the node.
        /// </summary>
        /// <param name="name">The name of the <see cref="SetupNodeUserLevelOption"/>.</param>
        /// <param name="description">A description of the <see cref="SetupNodeUserLevelOption"/>.</param>
        /// <param name="ordering">The ordering.</param>
        /// <param name="getLeastPrivilegedUserLevelAllowed">A method which obtains the value which represents the least privileged user level.</param>
        /// <param name="setLeastPrivilegedUserLevelAllowed">A method which sets the value which represents the least privileged user level.</param>
        /// <exception cref="ArgumentOutOfRangeException"><paramref name="ordering"/> is less than zero or 2147483647 (the value used for <see cref="int.MaxValue"/>.</exception>
        public SetupNodeUserLevelOption(string name, string description, int ordering, Func<int> getLeastPrivilegedUserLevelAllowed, Action<int> setLeastPrivilegedUserLevelAllowed)
            : this(name, description, ordering, setLeastPrivilegedUserLevelAllowed)
        {
            // int.MaxValue is kept for the least privileged option, so that option always sorts
            // last.
            if (ordering < 0 || ordering == int.MaxValue)
                throw new ArgumentOutOfRangeException(nameof(ordering));
            if (getLeastPrivilegedUserLevelAllowed == null)
                throw new ArgumentNullException(nameof(getLeastPrivilegedUserLevelAllowed));
            m_getLeastPrivilegedUserLevelAllowed = getLeastPrivilegedUserLevelAllowed;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="SetupNodeUserLevelOption"/> specifying all information about the node.
        /// </summary>
        /// <param name="name">The name of the <see cref="SetupNodeUserLevelOption"/>.</param>
        /// <param name="description">A description of the <see cref="SetupNodeUserLevelOption"/>.</param>
        /// <param name="setLeastPrivilegedUserLevelAllowed">A method which sets the value which represents the least privileged user level.</param>
        public SetupNodeUserLevelOption(string name, string description, Action<int> setLeastPrivilegedUserLevelAllowed)
            : this(name, description, int.MaxValue, setLeastPrivilegedUserLevelAllowed)
        {
            
        }

        /// <summary>
        /// Shared checks; only the public overload with a getter validates ordering.
        /// </summary>
        private SetupNodeUserLevelOption(string name, string description, int ordering, Action<int> setLeastPrivilegedUserLevelAllowed)
        {
            if (string.IsNullOrEmpty(name))
                throw new ArgumentNullException(nameof(name));
            if (string.IsNullOrEmpty(description))
                throw new ArgumentNullException(nameof(description));
            if (setLeastPrivilegedUserLevelAllowed == null)
                throw new ArgumentNullException(nameof(setLeastPrivilegedUserLevelAllowed));

            Name = name;
            Description = description;
            Ordering = ordering;
            m_setLeastPrivilegedUserLevelAllowed = setLeastPrivilegedUserLevelAllowed;
        }

        /// <summary>
        /// The name of options for this node.
        /// </summary>
        public string Name { get; private set; }

        /// <summary>
        /// A value which describes what the option represents.
        /// </summary>
        public string Description { get; private set; }

        /// <summary>
        /// An ordering value for the user level option, which means that options are likely to be presented in this order.
        /// </summary>
        public int Ordering { get; private set; }

        /// <summary>
        /// True if created with <see cref="SetupNodeUserLevelOption(string, string, Action{int})"/>, otherwise false.
        /// </summary>
        public bool IsLeastPrivilegedOption => m_getLeastPrivilegedUserLevelAllowed == null;

        /// <summary>
        /// The selection's minimum user requirement.
        /// </summary>
        public int LeastPrivilegedUserLevelAllowed
        {
            // The least privileged option has no getter and always reports
            // UserGroup.LeastPrivilegedLevel.
            get => IsLeastPrivilegedOption ? UserGroup.LeastPrivilegedLevel : m_getLeastPrivilegedUserLevelAllowed();
            set
            {
                if (m_isLocked)
                    throw new NotEditableException();
                // The most privileged level, or anything beyond it, is not accepted as a minimum.
                if (value <= UserGroup.MostPrivilegedLevel)
                    throw new ArgumentOutOfRangeException(nameof(value));
                m_setLeastPrivilegedUserLevelAllowed(value);
            }
        }

        internal void Lock()
        {
            m_isLocked = true;
        }
    }
}
