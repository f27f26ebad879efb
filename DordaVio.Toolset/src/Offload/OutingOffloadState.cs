using System.ComponentModel;

namespace DordaVio.Toolset.Offload
{
    /// <summary>
    /// Defines the offload state of an outing
    /// </summary>
    public enum OutingOffloadState
    {
		/// <summary>
		/// The offload can occur.
		/// </summary>
        Available = 0,

		/// <summary>
		/// The offload has been queued but not started.
		/// </summary>
        Pending,

		/// <summary>
		/// The offload is occuring.
		/// </summary>
        Processing,

		/// <summary>
		/// The offload is complete.
		/// </summary>
        Offloaded,

		/// <summary>
		/// The offload is complete, but the device was changed and can no longer be any more advanced offloads.
		/// </summary>
		[Description("Offloaded (No Longer Available)")]
        OffloadedNoLongerAvailable,

		/// <summary>
		/// The offload finished, but an error occurred.
		/// </summary>
        Error,

        /// <summary>
        /// Offload could not be confirmed on the device
        /// To indicate state where outing was offloaded but maybe not all outing files
        /// </summary>
        OffloadedWithWarning,
    }
}
