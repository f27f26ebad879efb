namespace DordaVio.Toolset.Setups.Alarms
{
    using System;
    using System.Diagnostics.CodeAnalysis;

    /// <summary>
    /// Information about each <see cref="Alarm"/> on a <see cref="Device"/>.
    /// </summary>
    [SuppressMessage("Microsoft.Naming", "CA1710:IdentifiersShouldHaveCorrectSuffix")]
    [Obsolete("Moved to DordaVio.Toolset.Metadata.Core", false)]
    public class AlarmInformationCache : InformationCacheDictionary<AlarmKey, AlarmInformation>
    {
        #region Construction and Finalization

        /// <summary>
        /// Prevents a default instance of the AlarmInformationCache class from being created.
        /// </summary>
        internal AlarmInformationCache()
        {
        }

        #endregion
    }
}
