/*
 * Brings a device's clock into line with the local clock. Run subscribes to the device's utility
 * socket handler, sends a time request and records when it was sent. The message handler compares
 * the returned device time with local time, sends a set-time message if they are too far apart,
 * and then raises Complete. A failed send goes through OnRetrieveBoxTimeFailed, which also ends
 * with Complete. OnComplete clears m_isActive, and after that both paths do nothing.
 */
using System;
using System.Windows.Threading;

using Qualefen.Chp.Communication;
using Qualefen.Chp.Communication.OSMessages;

namespace DordaVio.Toolset.Ethernet
{
	internal sealed class ClockSynchronizer : IDisposable
	{
		//---------------------------------------------------------------------
		#region Constants

		private const string s_logSource = "ClockSynchronizer";
		/// <summary>
		/// Allowed drift in either direction: a 90 s difference is over 60, so the clock is set,
		/// while a 30 s difference is only logged as in sync.
		/// </summary>
		private const int s_clockSyncronizationThresholdSeconds = 60;

		/// <summary>
		/// Time after the last request before it is resent. The check only runs when some other
		/// message arrives.
		/// </summary>
		private static readonly TimeSpan s_timeoutPeriod = TimeSpan.FromSeconds(15);

		#endregion // Constants


		//---------------------------------------------------------------------
		#region Member variables

		private readonly EthernetDevice m_device;

		private OSUtilitySocketHandler m_utilitySocketHandler;

		private bool m_isActive;

		private bool m_isDisposed;

		/// <summary>
		/// Captured on the thread that builds the object, so the failure callback can be moved back
		/// to that thread.
		/// </summary>
		private readonly Dispatcher m_dispatcher = Dispatcher.CurrentDispatcher;

		private DateTime m_lastSendTime = DateTime.MinValue;

		#endregion // Member variables


		//---------------------------------------------------------------------
		#region Construction

		public ClockSynchronizer(EthernetDevice device)
		{
			if (device == null)
				throw new ArgumentNullException("device");

			m_device = device;
		}

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		private void Dispose(bool isDisposing)
		{
			if (isDisposing && (m_utilitySocketHandler != null))
			{
				// Remove the event handlers
				m_utilitySocketHandler.MessageReceived -= m_utilitySocketHandler_MessageReceived;
				m_utilitySocketHandler = null;
			}

			m_isDisposed = true;
		}

		#endregion // Construction


		//---------------------------------------------------------------------
		#region Public methods

		public void Run()
		{
			m_isActive = true;

			m_utilitySocketHandler = m_device.UtilitySocketHandler;

			m_utilitySocketHandler.MessageReceived += m_utilitySocketHandler_MessageReceived;

			// Uses the endpoint stored under the empty-string key, with OnRetrieveBoxTimeFailed as
			// the send's failure callback.
			m_utilitySocketHandler.SendMessage(new GetTimeMessage(), m_device.IPEndPoints[String.Empty], OnRetrieveBoxTimeFailed);
			m_lastSendTime = DateTime.UtcNow;
		}

		#endregion // Public methods


		//---------------------------------------------------------------------
		#region Event handling

		private void m_utilitySocketHandler_MessageReceived(object sender, OSUtilityMessageReceivedEventArgs e)
		{
			if (m_isActive)
			{
				GetTimeResponseMessage getTimeResponse = e.Message as GetTimeResponseMessage;
				if (getTimeResponse != null)
				{
					// Positive when the local clock is ahead of the device.
					var timeDiff = DateTime.Now - getTimeResponse.Time;

					if (Math.Abs(timeDiff.TotalSeconds) > s_clockSyncronizationThresholdSeconds)
					{
						DordaVio.Diagnostics.Log.Add(DordaVio.Diagnostics.Severity.Debug, s_logSource,
							"Synchronizing clock ({0}s difference)", (int)timeDiff.TotalSeconds);

						// OK, it's different from the usual 'pings'... but at the end of the day,
						// we just want to set the clock. It doesn't really matter...
						m_utilitySocketHandler.SendMessage(new SetTimeMessage() { Time = DateTime.Now }, m_device.IPEndPoints[String.Empty]);
					}
					else
					{
						DordaVio.Diagnostics.Log.Add(DordaVio.Diagnostics.Severity.Debug, s_logSource,
							"Clocks are in sync");
					}

					// Synchronisation complete
					OnComplete();
				}
				else
				{
					// Any message other than a time response gives a chance to resend, once 15 s
					// have passed since the last request.
					if (m_lastSendTime.Add(s_timeoutPeriod) < DateTime.UtcNow)
					{
						m_utilitySocketHandler.SendMessage(new GetTimeMessage(), m_device.IPEndPoints[String.Empty], OnRetrieveBoxTimeFailed);
						m_lastSendTime = DateTime.UtcNow;
					}
				}
			}
		}

		private void OnRetrieveBoxTimeFailed()
		{
			if (!m_isDisposed)
			{
				// Failure may be reported on another thread, so the call is re-posted to the
				// constructing thread before m_isActive is read or Complete raised.
				if (!m_dispatcher.CheckAccess())
				{
					m_dispatcher.BeginInvoke(DispatcherPriority.Normal, (Action)OnRetrieveBoxTimeFailed);
				}
				else
				{
					if (m_isActive)
					{
						DordaVio.Diagnostics.Log.Add(DordaVio.Diagnostics.Severity.Error, s_logSource,
							"Timeout waiting for device time response");
						OnComplete();
					}
				}
			}
		}

		private void OnComplete()
		{
			m_isActive = false;

			// After disposal the run is still marked finished, but Complete is not raised.
			if (!m_isDisposed && (Complete != null))
			{
				Complete(this, EventArgs.Empty);
			}
		}

		#endregion // Event handling


		#region Public events

		public event EventHandler Complete;

		#endregion // Public events
	}
}
