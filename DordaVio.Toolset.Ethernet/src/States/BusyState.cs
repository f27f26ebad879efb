using System;

using DordaVio.Diagnostics;


namespace DordaVio.Toolset.Ethernet.States
{
	/// <summary>
	/// A state representing 'busy', e.g. erasing.
	/// </summary>
	internal class BusyState : DeviceState
	{
		//---------------------------------------------------------------------
		#region Construction

		public BusyState(
			EthernetDevice device)
			: base(device)
		{ }

		#endregion // Construction


		//---------------------------------------------------------------------
		#region Properties

		public override DeviceStateType StateType
		{
			get
			{
				return ( DeviceStateType.Busy );
			}
		}

		#endregion // Properties


		//---------------------------------------------------------------------
		#region Methods

		public override void Initialize()
		{
			// Currently none

		} // Initialize()


		/// <summary>
		/// Only the main connection, with an empty or null ancillary name, going down ends the busy
		/// state; ancillary connection changes are ignored.
		/// </summary>
		protected override void OnConnectionStateChanged(
			string ancillaryName, bool isConnected)
		{
			// If the main connection went down, move to Disconnected state
			if( string.IsNullOrEmpty( ancillaryName ) &&
				( false == isConnected ) )
			{
				OnDisconnected( EventArgs.Empty );

			} // if()

		} // OnConnectionStateChanged()

		#endregion // Methods

	} // class BusyState

} // namespace DordaVio.Toolset.Ethernet.States
