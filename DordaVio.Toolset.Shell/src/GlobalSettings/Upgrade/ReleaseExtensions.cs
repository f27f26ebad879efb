/*
 * Compares a Release against a System.Version field by field, treating the release's Patch as the
 * counterpart of the version's Revision. IsGreaterThan is a full ordering test, while
 * IsGreaterThanBuildOnly reports only newer builds within the same Major.Minor line.
 */
namespace DordaVio.Toolset.Shell.GlobalSettings.Upgrade
{
    using System;
    using Qualefen.Infrastructure.ApplicationUpdates;

    /// <summary>
    ///   ReleaseExtensions
    /// </summary>
    internal static class ReleaseExtensions
    {
        /// <summary>
        ///   IsGreaterThan
        /// </summary>
        /// <param name="release1"></param>
        /// <param name="release2"></param>
        /// <returns></returns>
        public static bool IsGreaterThan(this Release release1, Version release2)
        {
            bool result = false;
            if (release1.Major > release2.Major)
            {
                result = true;
            }
            else if (release1.Major == release2.Major)
            {
                if (release1.Minor > release2.Minor)
                {
                    result = true;
                }
                else if (release1.Minor == release2.Minor)
                {
                    if (release1.Build > release2.Build)
                    {
                        result = true;
                    }
                    else if (release1.Build == release2.Build && release1.Patch > release2.Revision)
                    {
                        result = true;
                    }
                }
            }

            return result;
        }

        /// <summary>
        ///    IsGreaterThanBuildOnly
        /// </summary>
        /// <param name="release1"></param>
        /// <param name="release2"></param>
        /// <returns></returns>
        public static bool IsGreaterThanBuildOnly(this Release release1, Version release2)
        {
            bool result = false;

            if (release1.Major == release2.Major && release1.Minor == release2.Minor)
            {
                if (release1.Build > release2.Build)
                {
                    result = true;
                }
                else if (release1.Build == release2.Build && release1.Patch > release2.Revision)
                {
                    result = true;
                }
            }

            return result;
        }
    }
}
