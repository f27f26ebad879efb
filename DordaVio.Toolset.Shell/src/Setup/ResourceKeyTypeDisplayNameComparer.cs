namespace DordaVio.Toolset.Shell.Setup
{
    using System;
    using System.Collections;
    using System.Runtime.InteropServices;
    using DordaVio.Toolset.Setups;

    /// <summary>
    /// Orders Type objects by their resource key display name, with digit runs compared as numbers.
    /// </summary>
    public class ResourceKeyTypeDisplayNameComparer : IComparer
    {
        #region IComparer Implementation

        public int Compare(
            Object x,
            Object y)
        {
            Int32 comparison = 0;

            Type tx = x as Type;
            Type ty = y as Type;
            
            // Anything that is not a Type counts as null, and nulls sort after every Type; two
            // nulls compare as equal.
            if (tx == null)
            {
                if (ty == null)
                {
                    comparison = 0;
                }
                else
                {
                    comparison = 1;
                }
            }
            else
            {
                if (ty == null)
                {
                    comparison = -1;
                }
                else
                {
                    // StrCmpLogicalW ignores case and follows Windows Explorer ordering, so
                    // "Item2" sorts before "Item10".
                    comparison = ResourceKeyTypeDisplayNameComparer.SafeNativeMethods.StrCmpLogicalW(ResourceKey.GetTypeDisplayName(tx), ResourceKey.GetTypeDisplayName(ty));
                }
            }

            return comparison;
        }
        #endregion

        #region Helper classes

        /// <summary>
        /// Any .NET methods that wrap native functions should be nested under the
        /// SafeNativeMethods class.
        /// </summary>
        /// <remarks>
        /// This class should not be used directly. If you need to access a
        /// SafeNativeMethod from a class outside of this file, then you
        /// should create a managed wrapper function in this file to expose
        /// the functionality.
        /// </remarks>
        private static class SafeNativeMethods
        {
            // Performs logical comparison of two strings, numbers embedded within strings are compared
            // as numbers.  i.e. InternetExplorer2 < InternetExplorer10
            [DllImport("shlwapi.dll", CharSet = CharSet.Unicode)]
            public static extern Int32 StrCmpLogicalW(String psz1, String psz2);
        }

        #endregion Helper classes
    }
}
