using System;
using System.Collections.Generic;
using System.Windows.Data;

namespace DordaVio.Toolset.Shell.Setup
{
    /// <summary>
    /// Sorts groups whose Name is a DateTime. A non-DateTime name throws InvalidCastException.
    /// </summary>
    class LastModifiedComparer : IComparer<CollectionViewGroup>
    {
        private readonly bool m_isAscendingOrder;

        /// <summary>
        /// Initializes a new instance of the <see cref="LastModifiedComparer"/> class.
        /// </summary>
        /// <param name="isAscendingOrder">True to accend, false to descend.</param>
        public LastModifiedComparer(bool isAscendingOrder)
        {
            m_isAscendingOrder = isAscendingOrder;
        }

        public int Compare(CollectionViewGroup x, CollectionViewGroup y)
        {
            int compareForward;
            if (x is null)
            {
                if (y is null)
                {
                    compareForward = 0;
                }
                else
                {
                    // Null groups sort after every real group in ascending order.
                    compareForward = 1; // Note that when descending, we will return the negated value
                }
            }
            else
            {
                if (y is null)
                {
                    compareForward = -1;
                }
                else
                {
                    compareForward = DateTime.Compare((DateTime)x.Name, (DateTime)y.Name);
                }
            }

            // When descending, the whole result is negated, which also moves null groups to the
            // front.
            return m_isAscendingOrder ? compareForward : -compareForward;
        }
    }
}
