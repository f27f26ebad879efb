/*
 * Orders code packages for an IComparer-based sort. Packages whose minimum toolset version is at
 * most the running assembly's version come before those needing a newer toolset. Within each
 * group, titles run in descending natural order. If either argument is not a CodePackageData, the
 * result is 0.
 */
using System;
using System.Windows;
using DordaVio.Toolset.Ethernet.CodeLoading;

namespace DordaVio.Toolset.Shell.Devices
{
    #region CodePackageDataComparer

    internal class CodePackageDataComparer : System.Collections.IComparer
    {
        /// <summary>
        /// This is read once per comparer, and each package's MinimumToolsetVersion is measured
        /// against it.
        /// </summary>
        private System.Version m_currentToolsetVersion =
            System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;

        public int Compare(object x, object y)
        {
            int result = 0;
            bool stableVersionPrimary = false;

            CodePackageData xCodePackage = x as CodePackageData;
            CodePackageData yCodePackage = y as CodePackageData;

            if (null != xCodePackage && null != yCodePackage)
            {
                if (xCodePackage.MinimumToolsetVersion <= m_currentToolsetVersion)
                {
                    if (yCodePackage.MinimumToolsetVersion <= m_currentToolsetVersion)
                    {
                        // both is stable
                        result = NaturalStringComparer.Instance.Compare(
                            xCodePackage.Title,
                            yCodePackage.Title);
                        stableVersionPrimary = true;
                    }
                    else
                    {
                        // x meets the current toolset and y does not, so x sorts first.
                        result = -1;
                    }
                }
                else if (yCodePackage.MinimumToolsetVersion <= m_currentToolsetVersion)
                {
                    result = 1;
                }
                else
                {
                    // both is unstable
                    result = NaturalStringComparer.Instance.Compare(
                        xCodePackage.Title,
                        yCodePackage.Title);
                    stableVersionPrimary = true;
                }
            }

            if (stableVersionPrimary && result != 0)
            {
                // This turns ascending natural title order into descending. For example, "Pkg 2"
                // against "Pkg 10" compares to -1, becomes 1, so "Pkg 10" sorts first. The group
                // results of -1 and 1 are left unflipped.
                result *= -1;
            }

            return result;
        }
    }

    #endregion
}
