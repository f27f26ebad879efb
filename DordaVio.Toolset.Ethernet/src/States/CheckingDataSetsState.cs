using System;
using System.Collections.Generic;
using System.Linq;

using Qualefen.Chp.Communication.DataSets;
using Qualefen.Chp.Communication.DataSets.Messages;

using DordaVio.Diagnostics;
using DordaVio.Sockets;


namespace DordaVio.Toolset.Ethernet.States
{
	/// <summary>
	/// A state representing 'been through identify'
	/// </summary>
	internal class CheckingDataSetsState : DeviceState
	{
		//---------------------------------------------------------------------
		#region Constants

		private const string s_source = "CheckingDataSetsState";

		#endregion // Constants


		//---------------------------------------------------------------------
		#region Members

		private DataSetChecker m_dataSetChecker;

		private IEnumerable<string> m_dataSets;

		private IEnumerator<string> m_dataSetEnumerator;

		/// <summary>
		/// Maps data set name to checksum; a data set the unit reports as not found is stored as 0.
		/// </summary>
		private readonly Dictionary<string, uint> m_checksums =
			new Dictionary<string, uint>();

		#endregion // Members


		//---------------------------------------------------------------------
		#region Construction

		public CheckingDataSetsState(
			EthernetDevice device,
			IEnumerable<string> dataSets)
			: base(device)
		{
			if (device == null)
			{
				throw new ArgumentNullException("device");
			} // if
			// The copy is taken once so the enumerator walks a fixed list even if the caller's
			// sequence changes later; a null dataSets throws here.
			m_dataSets = dataSets.ToList();
			// One data set is checked at a time; the enumerator marks which one is outstanding,
			// and replies are matched against Current.
			m_dataSetEnumerator = m_dataSets.GetEnumerator();

		} // CheckingDataSetsState()


		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				// Unhooks the handlers before disposing the checker so a late reply cannot advance
				// a disposed state.
				CleanupDataSetChecker();

			} // if

			base.Dispose(disposing);

		} // Dispose()

		#endregion // Construction


		//---------------------------------------------------------------------
		#region Properties

		public override DeviceStateType StateType
		{
			get
			{
				return (DeviceStateType.CheckingDataSets);
			}
		}


		public Dictionary<string, uint> Checksums
		{
			get { return m_checksums; }
		}

		#endregion // Properties


		//---------------------------------------------------------------------
		#region Public methods

		public override void Initialize()
		{
			CheckDataSets();

		} // Initialize()


		protected override void OnConnectionStateChanged(
			string ancillaryName, bool isConnected)
		{
			// If the main connection went down, move to Disconnected state
			if (string.IsNullOrEmpty(ancillaryName) &&
				(false == isConnected))
			{
				OnDisconnected(EventArgs.Empty);

			} // if()

		} // OnConnectionStateChanged()

		#endregion // Public methods


		//---------------------------------------------------------------------
		#region Methods

		/// <summary>
		/// Begin checking the data sets
		/// </summary>
		private void CheckDataSets()
		{
			// Anything to check?
			if (m_dataSets.Any() == true)
			{
				// Is there a setup on the box though?
				if (Device.SetupIdentifier != Guid.Empty)
				{
					// Check the first one!
					// Don't move onto the next one until we get a response for this one.

					// Get an ethernet socket for the device.
					CreateDataSetChecker();
					// Starts the chain: each successful reply calls CheckNextDataSet again until
					// the enumerator runs out and the state completes.
					CheckNextDataSet();
				}
				else
				{
					Log.Add(Severity.Debug, s_source,
						"No setup present on box - not checking dynamic datasets");
					// With no setup on the unit (empty Guid) nothing is checked and Checksums
					// stays empty.
					OnCompleted(EventArgs.Empty);
				}

			} // if()
			else
			{
				Log.Add(Severity.Debug, s_source,
					"No dynamic datasets to check");
				OnCompleted(EventArgs.Empty);

			} // else

		} // CheckDataSets()


		/// <summary>
		/// Move to the next data set and check it
		/// </summary>
		private void CheckNextDataSet()
		{
			// Move onto the next data set, if there is one
			if (m_dataSetEnumerator.MoveNext() == true)
			{
				// Check the data
				m_dataSetChecker.Check(m_dataSetEnumerator.Current, true);
			} // if
			else
			{
				OnCompleted(EventArgs.Empty);

			} // else

		} // CheckNextDataSet()


		/// <summary>
		/// Create a new data set checker
		/// </summary>
		private void CreateDataSetChecker()
		{
			Log.Add(Severity.Verbose, s_source, "Creating dataset checker");
			m_dataSetChecker = new DataSetChecker(Device, OSEndPoint,
				new DataSetSocketHandler(Device.IsLittleEndian), Device.DynamicDataSetsPatchingToken);
			m_dataSetChecker.CheckedDataSet += m_dataSetChecker_CheckedDataSet;
			m_dataSetChecker.Error += m_dataSetChecker_Error;
			m_dataSetChecker.Disconnected += m_dataSetChecker_Disconnected;

		} // CreateDataSetChecker()


		/// <summary>
		/// Cleanup the data set checker
		/// </summary>
		private void CleanupDataSetChecker()
		{
			Log.Add(Severity.Verbose, s_source, "Cleaning up dataset checker");
			if (m_dataSetChecker != null)
			{
				m_dataSetChecker.CheckedDataSet -= m_dataSetChecker_CheckedDataSet;
				m_dataSetChecker.Error -= m_dataSetChecker_Error;
				m_dataSetChecker.Disconnected -= m_dataSetChecker_Disconnected;
				m_dataSetChecker.Dispose();
				m_dataSetChecker = null;

			} // if

		} // CleanupDataSetChecker()

		#endregion // Methods


		//---------------------------------------------------------------------
		#region Event handling

		private void m_dataSetChecker_CheckedDataSet(
			object sender, CheckedDataSetMessageEventArgs e)
		{
			// Make sure this is for this data set
			if (e.Response.DataSetName == m_dataSetEnumerator.Current)
			{
				// Only a reply for the data set currently being checked moves the sequence on; a
				// stale reply is logged and dropped, as the else branch shows.
				if (e.Response.ErrorCode == Qualefen.Chp.Communication.OSError.Success)
				{
					Log.Add(Severity.Verbose, s_source,
						"Checked dataset " + e.Response.DataSetName);

					m_checksums[e.Response.DataSetName] = e.Response.Checksum;
					CheckNextDataSet();
				}
				else if (e.Response.ErrorCode == Qualefen.Chp.Communication.OSError.FileNotFound)
				{
					// Allow for empty dynamic datasets
					Log.Add(Severity.Verbose, s_source,
						"Failed to check dataset " + e.Response.DataSetName + " (file not found)");

					// Not found counts as an empty data set, so checking carries on with a
					// checksum of 0 rather than failing the state.
					m_checksums[m_dataSetEnumerator.Current] = 0;
					CheckNextDataSet();
				}
				else
				{
					Log.Add(Severity.Verbose, s_source,
						"Failed to check dataset " + e.Response.DataSetName + " (" + e.Response.ErrorCode.ToString() + ")");

					// Any other error code stops the sequence; no further data sets are requested.
					OnError(EventArgs.Empty);
				}
			} // if
			else
			{
				Log.Add(Severity.Verbose, s_source,
					"Ignoring checked dataset response for " + e.Response.DataSetName);
			} // else

		} // m_dataSetChecker_CheckedDataSet()


		private void m_dataSetChecker_Disconnected(object sender, EventArgs e)
		{
			OnDisconnected(EventArgs.Empty);

		} // m_dataSetChecker_Disconnected()


		private void m_dataSetChecker_Error(object sender, EventArgs e)
		{
			OnError(EventArgs.Empty);

		} // m_dataSetChecker_Error()

		#endregion // Event handling

	} // class CheckingDataSetsState

} // DordaVio.Toolset.Ethernet.States
