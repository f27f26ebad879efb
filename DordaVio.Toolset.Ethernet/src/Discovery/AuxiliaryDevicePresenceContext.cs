using Qualefen.Chp.Communication.Discovery;

namespace DordaVio.Toolset.Ethernet.Discovery
{
	/// <summary>
	/// Internal class containing the presence information of an auxiliary device.
	/// </summary>
	internal sealed class AuxiliaryDevicePresenceContext : ILegacyAuxiliaryDevicePresenceContext
	{
		#region Constructors

		/// <summary>
		/// Initializes a new instance of the <see cref="AuxiliaryDevicePresenceContext"/> class.
		/// </summary>
		/// <param name="details">
		/// A reference to a collection of presence details of the device.
		/// </param>
		internal AuxiliaryDevicePresenceContext(ILegacyAncillaryDevicePresenceDetails details)
		{
			// Details is required at construction and its setter is private, so the context always
			// holds a non-null reference after construction.
			if (null == details)
			{
				throw new System.ArgumentNullException("details");
			}

			Details = details;
		}

		#endregion Constructors

		#region ILegacyAncillaryDeviceContext Members
		/// <summary>
		/// Gets a reference to the device presence details associated with the device.
		/// </summary>
		public ILegacyAncillaryDevicePresenceDetails Details
		{
			get;
			private set;	// Access to details is restricted to this class.
		}
		#endregion ILegacyAncillaryDeviceContext Members
	}
}
