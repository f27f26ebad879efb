using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Permissions;

namespace DordaVio.DataAccess
{
	/// <summary>
	/// Reads live data: the setups, samples, events and outing information that arrive from a
	/// telemetry server or from broadcasts.
	/// </summary>
	[SecurityPermission(SecurityAction.Demand, UnmanagedCode = true)]
	[SecurityPermission(SecurityAction.InheritanceDemand, UnmanagedCode = true)]
	public abstract unsafe class RTReader : IDisposable
	{
		private delegate void NotifyDelegate();

		private CInternalRTReader* m_pRTReader;
		private PdsReader m_pdsReader;
		private DelegateThunk m_setupChanged;
		private DelegateThunk m_propertiesChanged;

		/// <remarks>Must be created on a thread with apartment state STA.</remarks>
		protected RTReader(RTReaderSettings settings)
		{
			if (settings == null)
			{
				throw new ArgumentNullException("settings");
			}
			m_pdsReader = new PdsReader();
			m_setupChanged = new DelegateThunk(new NotifyDelegate(OnSetupChanged));
			m_propertiesChanged = new DelegateThunk(new NotifyDelegate(OnPropertiesChanged));
			m_pRTReader = CInternalRTReader.Create(m_setupChanged.GetFunctionPointer(), m_propertiesChanged.GetFunctionPointer());
			m_pdsReader.SetInterfaces(m_pRTReader->GetInterfaces());
		}

		/// <summary>
		/// Gets the reader of the data received so far.
		/// </summary>
		public IPdsReader Reader
		{
			get { return m_pdsReader; }
		}

		/// <summary>
		/// Raised, on the receiving thread, when a setup arrives; channel ids asked for before are
		/// no longer served.
		/// </summary>
		public event SetupChangeHandler SetupChanged;

		/// <summary>
		/// Asks the server to send the data of these channels.
		/// </summary>
		public void RequestChannels(IEnumerable<string> channelNames)
		{
			ChangeRequests(channelNames, true);
		}

		public void RevokeChannels(IEnumerable<string> channelNames)
		{
			ChangeRequests(channelNames, false);
		}

		private void ChangeRequests(IEnumerable<string> channelNames, bool requested)
		{
			if (channelNames == null)
			{
				throw new ArgumentNullException("channelNames");
			}
			int hr = GetRTReader()->RequestChannels(channelNames.ToArray(), requested);
			if (hr < 0)
			{
				throw ErrorHandler.GetExceptionForHResult(hr);
			}
		}

		internal CInternalRTReader* GetRTReader()
		{
			if (m_pRTReader == null)
			{
				throw new ObjectDisposedException(GetType().Name);
			}
			return m_pRTReader;
		}

		private void OnSetupChanged()
		{
			m_pdsReader.ClearCachedIds();
			SetupChangeHandler setupChanged = SetupChanged;
			if (setupChanged != null)
			{
				setupChanged(this, EventArgs.Empty);
			}
		}

		private void OnPropertiesChanged()
		{
			m_pdsReader.LoadOutingInformation();
		}

		protected virtual void Dispose(bool disposing)
		{
			if (m_pRTReader != null)
			{
				// The connection is closed first, so no callback runs once the thunks are freed.
				m_pdsReader.SetInterfaces(null);
				CInternalRTReader.Delete(m_pRTReader);
				m_pRTReader = null;
				m_setupChanged.Dispose();
				m_propertiesChanged.Dispose();
				if (disposing)
				{
					m_pdsReader.Dispose();
				}
			}
		}

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}
	}

	/// <summary>
	/// The settings every kind of <see cref="RTReader"/> takes.
	/// </summary>
	public abstract class RTReaderSettings
	{
	}

	/// <summary>
	/// The settings of a <see cref="DirectConnectionRTReader"/>.
	/// </summary>
	public sealed class DirectConnectionRTReaderSettings : RTReaderSettings
	{
		private TimeSpan m_connectTimeout = TimeSpan.FromSeconds(5);

		/// <summary>
		/// Gets or sets how long to wait for the server to accept the connection (5 seconds by default).
		/// </summary>
		public TimeSpan ConnectTimeout
		{
			get { return m_connectTimeout; }
			set
			{
				if (value <= TimeSpan.Zero)
				{
					throw new DataAccessException("The connect timeout must be positive.");
				}
				m_connectTimeout = value;
			}
		}

		public static DirectConnectionRTReaderSettings Default
		{
			get { return new DirectConnectionRTReaderSettings(); }
		}
	}
}
