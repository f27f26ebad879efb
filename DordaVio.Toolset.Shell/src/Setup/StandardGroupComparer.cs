/*
 * Sorts WPF collection-view groups whose names are StandardSetupGroup values into one direction
 * chosen at construction. The public Compare first handles null groups. It then picks one of three
 * private overloads by which group names are StandardSetupGroup values. Favorites beats every
 * other name in either direction, and only the remaining standard-group order is flipped by the
 * direction flag. If neither name is a StandardSetupGroup, the groups compare as equal.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Windows.Data;
using DordaVio.Toolset.Setups;

namespace DordaVio.Toolset.Shell.Setup
{
    /// <summary>
    /// Orders setup groups: nulls last, Favorites always first, other standard groups by their own
    /// order ascending or descending, non-standard names after standard ones when ascending and
    /// before them when descending.
    /// </summary>
    public class StandardGroupComparer : IComparer<CollectionViewGroup>
    {
        //true for ascending false for descending         
        private readonly Boolean m_isAscendingOrder;
        
        public StandardGroupComparer(Boolean isAscendingOrder)
        {
            // The direction is fixed for the comparer's life, so a different sort direction needs
            // a new instance.
            m_isAscendingOrder = isAscendingOrder;
        }

        [SuppressMessage("Microsoft.Usage", "CA1801:ReviewUnusedParameters", MessageId = "y", Justification = "Future Use."), SuppressMessage("Microsoft.Maintainability", "CA1502:AvoidExcessiveComplexity", Justification = "Comparison of groups fails without the logic.")]
        public Int32 Compare(CollectionViewGroup x, CollectionViewGroup y)
        {
            // Stays 0 when neither group name is a StandardSetupGroup, so such groups compare as
            // equal.
            Int32 result = 0;

            if (x == null)
            {
                if (y == null)
                {
                    result = 0;
                }
                else
                {
                    // A null x returns 1 and a null y returns -1, so null groups sort after all
                    // others regardless of the direction flag.
                    result = 1;
                }
            }
            else
            {
                if (y == null)
                {
                    result = -1;
                }
                else
                {
                    if (x.Name is StandardSetupGroup && y.Name is StandardSetupGroup)
                    {
                        StandardSetupGroup xGrp = (StandardSetupGroup)x.Name;
                        StandardSetupGroup yGrp = (StandardSetupGroup)y.Name;
                        // Two non-standard names compare as equal and keep their relative order.
                        result = Compare(xGrp, yGrp);
                    }
                    else if (x.Name is StandardSetupGroup)
                    {
                        StandardSetupGroup xGrp = (StandardSetupGroup)x.Name;
                        result = Compare(xGrp, y.Name);
                    }
                    else if (y.Name is StandardSetupGroup)
                    {
                        StandardSetupGroup yGrp = (StandardSetupGroup)y.Name;
                        result = Compare(x.Name, yGrp);
                    }
                }
            }

            return result;
        }

        private Int32 Compare(StandardSetupGroup x, StandardSetupGroup y)
        {
            // Only the sign of CompareTo is used. For example, when descending, a negative result
            // such as -1 becomes 1, so y comes first.
            Int32 result = x.CompareTo(y);
            // Equal groups return 0 before the Favorites check, so Favorites compared with itself is
            // 0.
            if (result != 0)
            {
                // The Favorites checks run after CompareTo and skip the negation below, so
                // Favorites stays first even when descending.
                if (x == StandardSetupGroup.Favorites)
                {
                    result = -1;
                }
                else if (y == StandardSetupGroup.Favorites)
                {
                    result = 1;
                }
                else
                {
                    result = m_isAscendingOrder ? result : -result;
                }
            }
            return result;
        }

        /// <summary>
        /// Favorites goes first even before non-standard names.
        /// </summary>
        private Int32 Compare(StandardSetupGroup x, Object y)
        {
            Int32 result;
            if (x == StandardSetupGroup.Favorites)
            {
                result = -1;
            }
            else
            {
                // When ascending, a standard group other than Favorites returns 1, so it sorts
                // after a non-standard name. When descending, it sorts before one.
                result = m_isAscendingOrder == true ? 1 : -1;
            }
            return result;
        }

        private Int32 Compare(Object x, StandardSetupGroup y)
        {
            Int32 result;
            if (y == StandardSetupGroup.Favorites)
            {
                result = 1;
            }
            else
            {
                // Mirrors the overload above with the arguments swapped, so swapping x and y flips
                // the sign and the order stays consistent.
                result = m_isAscendingOrder == true ? -1 : 1;
            }
            return result;
        }
    }
}
