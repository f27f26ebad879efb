using System;
using System.Collections.Generic;
using System.Globalization;

namespace DordaVio.Toolset.Offload
{
    /// <summary>
    /// Indicates the state of an outing period or an error.
    /// </summary>
    public class OutingStatusInformation
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="OutingStatusInformation"/> class.
        /// </summary>
        /// <param name="state">The state.</param>
        public OutingStatusInformation(OutingOffloadState state)
        {
            State = state;
            Error = OutingError.None;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="OutingStatusInformation"/> class.
        /// </summary>
        /// <param name="error">The error.</param>
        public OutingStatusInformation(OutingError error)
        {
            // A state built from only an error is always in the Error state.
            State = OutingOffloadState.Error;
            Error = error;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="OutingStatusInformation"/> class.
        /// </summary>
        /// <param name="state">The state.</param>
        /// <param name="error">The error.</param>
        public OutingStatusInformation(OutingOffloadState state, OutingError error)
        {
            State = state;
            Error = error;
        }

        /// <summary>
        /// Gets the outing state.
        /// </summary>
        /// <value>The state.</value>
        public OutingOffloadState State { get; private set; }

        /// <summary>
        /// Gets the outing error
        /// </summary>
        /// <value>The error.</value>
        public OutingError Error { get; private set; }

        public override string ToString()
        {
            return string.Format(CultureInfo.InvariantCulture, "{0}: State:{1}, Error:{2}", nameof(OutingStatusInformation), State, Error);
        }
    }

    /// <summary>
    /// Compares outing status information.
    /// </summary>
    public class OutingStatusInformationComparer : IEqualityComparer<OutingStatusInformation>
    {
        /// <summary>
        /// Private constructor to ensure only one option is exposed
        /// </summary>
        private OutingStatusInformationComparer()
        {
        }

        /// <summary>
        /// The outing status information comparer instance.
        /// </summary>
        public static readonly OutingStatusInformationComparer Instance = new OutingStatusInformationComparer();

        /// <inheritdoc />
        public bool Equals(OutingStatusInformation x, OutingStatusInformation y)
        {
            // Two nulls are not equal here, so a null status never matches anything, including
            // another null.
            var equal = false;
            if (x != null && y != null)
            {
                equal = x.Error == y.Error && x.State == y.State;
            }

            return equal;
        }

        /// <inheritdoc />
        public int GetHashCode(OutingStatusInformation obj)
        {
            if (obj == null)
            {
                throw new ArgumentNullException(nameof(obj));
            }

            unchecked
            {
                // XOR combines the two fields consistently with Equals, which compares exactly
                // these two.
                return obj.Error.GetHashCode() ^ obj.State.GetHashCode();
            }
        }
    }
}
