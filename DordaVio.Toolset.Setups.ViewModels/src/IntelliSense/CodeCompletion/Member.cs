using System;

namespace DordaVio.Toolset.Setups.ViewModels.IntelliSense.CodeCompletion
{
    /// <summary>
    /// The member container that is used for member IntelliSense.
    /// </summary>
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core", false)]
    internal class Member
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="Member"/> class.
        /// </summary>
        /// <param name="type">The member type.</param>
        public Member(MemberType type)
            : this(type, false)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="Member"/> class.
        /// </summary>
        /// <param name="type">The member type.</param>
        /// <param name="addEndSymbol">Indicates whether end symbol should be added after method name.</param>
        public Member(MemberType type, bool addEndSymbol)
        {
            // Both setters are private and assigned only here, so an entry's kind and end-symbol
            // flag stay fixed once it is built.
            Type = type;
            // Stored as given for every member type without checking for a method, so readers
            // should ignore it for other kinds; the one-argument constructor passes false.
            AddEndSymbol = addEndSymbol;
        }

        /// <summary>
        /// Gets the member type.
        /// </summary>
        public MemberType Type { get; private set; }

        /// <summary>
        /// Gets a value indicating whether end symbol should be added after method name.
        /// This is only valid for method members.
        /// </summary>
        public bool AddEndSymbol { get; private set; }
    }
}
