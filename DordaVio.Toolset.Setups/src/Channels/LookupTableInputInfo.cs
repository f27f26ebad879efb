namespace DordaVio.Toolset.Setups.Channels
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics.CodeAnalysis;
    using DordaVio.Toolset.Setups.Functions;
    using DordaVio.Toolset.Setups.LookupTables;

    /// <summary>
    /// Describes an input to a LookupTableFunction.
    /// </summary>
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core", false)]
    public sealed class LookupTableInputInfo
    {
        #region +  Properties  +

        /// <summary>
        /// Gets or sets the key of the consumed resource.
        /// </summary>
        public LookupTableKey Key { get; set; }

        /// <summary>
        /// Gets or sets the dimensions of the input.
        /// </summary>
        public int Dimensions { get; set; }

        #endregion
    }

    /// <summary>
    /// Compares lookup table inputs.
    /// </summary>
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core", false)]
    public sealed class LookupTableInputInfoComparer : IEqualityComparer<LookupTableInputInfo>, IComparer<LookupTableInputInfo>
    {
        #region +  Fields  +

        /// <summary>
        /// The default lookup table input comparer.
        /// </summary>
        private static readonly LookupTableInputInfoComparer s_default = new LookupTableInputInfoComparer();

        #endregion

        #region +  Constructors  +

        /// <summary>
        /// Initializes a new instance of the LookupTableInputInfoComparer class.
        /// </summary>
        private LookupTableInputInfoComparer()
        {
        }

        #endregion

        #region +  Properties  +

        /// <summary>
        /// Gets an instance of the LookupTableInputInfoComparer class.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1000:DoNotDeclareStaticMembersOnGenericTypes", Justification = "There is only ever once instance of the type")]
        public static LookupTableInputInfoComparer Default
        {
            // This is the single shared instance. The private constructor prevents any other from
            // being made.
            get {
                return s_default;
            }
        }

        #endregion

        #region +  Methods  +

        /// <summary>
        /// Returns a value indicating whether the two objects are equal.
        /// </summary>
        /// <param name="x">The first LookupTableInputInfo to compare.</param>
        /// <param name="y">The second LookupTableInputInfo to compare.</param>
        /// <returns>true is the values are equal; false otherwise.</returns>
        public bool Equals(LookupTableInputInfo x, LookupTableInputInfo y)
        {
            // The result stays false unless one of the conditions below proves the two equal.
            bool result = false;

            // The same reference counts as equal, and that includes two nulls. Otherwise both must
            // be non-null and match on runtime type, key name (ordinal) and Dimensions, so "A"
            // with 2 and "A" with 3 differ. Key must not be null.
            if (object.ReferenceEquals(x, y)) {
                result = true;
            } else if (x != null && y != null && x.GetType() == y.GetType() && x.Key.Name == y.Key.Name && x.Dimensions == y.Dimensions) {
                result = true;
            }

            return result;
        }

        /// <summary>
        /// Returns a hash code for the supplied object.
        /// </summary>
        /// <param name="obj">The object to hash.</param>
        /// <returns>The hash code.</returns>
        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0", Justification = "Guaranteed to not be null.")]        
        public int GetHashCode(LookupTableInputInfo obj)
        {
            // The hash combines exactly the fields that Equals compares, so equal inputs hash
            // alike. Both obj and its Key are dereferenced, so neither may be null.
            return obj.GetType().GetHashCode() ^ obj.Key.Name.GetHashCode() ^ obj.Dimensions.GetHashCode();
        }

        /// <summary>
        /// Compares two lookup table inputs.
        /// </summary>
        /// <param name="x">The first lookup table input to compare.</param>
        /// <param name="y">The second lookup table input to compare.</param>
        /// <returns>
        /// A signed number indicating the relative values of x and y.
        /// If the number is less than zero, x is less than y.
        /// If the number is zero, x is equal to y.
        /// If the number is greater than zero, x is greater than y.
        /// </returns>
        public int Compare(LookupTableInputInfo x, LookupTableInputInfo y)
        {
            int result;

            // Null sorts before any input, and two nulls compare as equal.
            if (x == null) {
                result = y == null ? 0 : -1;
            } else if (y == null) {
                result = 1;
            } else if (object.ReferenceEquals(x, y)) {
                result = 0;
            } else {
                // Inputs are ordered by key name (ordinal), then by Dimensions: ("A",2) comes
                // before ("A",3), and both come before ("B",1). The runtime type is not part of
                // the ordering.
                result = string.Compare(x.Key.Name, y.Key.Name, StringComparison.Ordinal);
                if (result == 0) {
                    if (x.Dimensions > y.Dimensions) {
                        result = 1;
                    } else if (x.Dimensions < y.Dimensions) {
                        result = -1;
                    }
                }
            }

            return result;            
        }

        #endregion
    }
}
