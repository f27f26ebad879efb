/*
 * Bundles a PdsReader with a PdsModify and keeps the reader's cached metadata in step with edits
 * made through the modifier. The modifier gets the reader's LoadOutingInformation as a callback,
 * and each of its four change events reloads one matching cache in the reader. Reader and Modify
 * both throw while the native pointer is null. Modify also checks that the modifier is initialized
 * and passes the modifier's internal handle to the reader on every access. Disposal calls Close,
 * then disposes the reader, and finally unhooks and disposes the modifier.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.ExceptionServices;
using System.Security.Permissions;

namespace DordaVio.DataAccess
{
	///<summary>Represents a reader that can access serial data files.</summary>
	[SecurityPermission(SecurityAction.Demand, Flags = SecurityPermissionFlag.UnmanagedCode)]
	[SecurityPermission(SecurityAction.InheritanceDemand, Flags = SecurityPermissionFlag.UnmanagedCode)]
	public sealed partial class PdsFileReader : IDisposable
	{
		#region Fields
		private PdsReader m_pdsReader;
		private PdsModify m_pdsModify;
		private unsafe CInternalPdsFileReader* m_pPdsFileReader;

		#endregion

		#region Constructors
		public unsafe PdsFileReader()
		{
			m_pPdsFileReader = null;
			PdsReader pdsReader = new PdsReader();
			this.m_pdsReader = pdsReader;
			// The parameterless LoadOutingInformation overload is passed, so each callback from
			// the modifier reloads outing information with the argument true.
			this.m_pdsModify = new PdsModify(new System.Action(pdsReader.LoadOutingInformation));
			// ReleaseCommon detaches these four handlers again before disposing the modifier.
			this.m_pdsModify.ChannelsChanged += new System.EventHandler(this.m_pdsModify_ChannelsChanged);
			this.m_pdsModify.EventsChanged += new System.EventHandler(this.m_pdsModify_EventsChanged);
			this.m_pdsModify.BlobsChanged += new System.EventHandler(this.m_pdsModify_BlobsChanged);
			this.m_pdsModify.ConstantsChanged += new System.EventHandler(this.m_pdsModify_ConstantsChanged);
		}

        #endregion

        #region internal methods
		private void DisposeManaged()
		{
			this.ReleaseCommon();
		}

        [HandleProcessCorruptedStateExceptions]
		protected void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
		{
			// Both branches end in ReleaseCommon, so the work done is the same whichever way
			// Dispose(bool) is reached.
			if (disposing)
			{
				this.DisposeManaged();
			}
			else
			{
				this.ReleaseCommon();
			}
		}

		private void ReleaseCommon()
		{
			// Close runs before the reader and modifier are disposed and their fields are nulled.
			this.Close();

			if (this.m_pdsReader != null)
			{
				this.m_pdsReader.Dispose();
				this.m_pdsReader = null;
			}

			if (this.m_pdsModify != null)
			{
				// A new delegate works for removal because delegates compare equal when their
				// target and method match.
				this.m_pdsModify.ChannelsChanged -= new System.EventHandler(this.m_pdsModify_ChannelsChanged);
				this.m_pdsModify.EventsChanged -= new System.EventHandler(this.m_pdsModify_EventsChanged);
				this.m_pdsModify.BlobsChanged -= new System.EventHandler(this.m_pdsModify_BlobsChanged);
				this.m_pdsModify.ConstantsChanged -= new System.EventHandler(this.m_pdsModify_ConstantsChanged);
				if (this.m_pdsModify != null)
				{
					this.m_pdsModify.Dispose();
				}
				this.m_pdsModify = null;
			}
		}

		public unsafe IPdsReader Reader
		{
			get
			{
				// The getter throws the exception ErrorHandler builds from this HRESULT until the
				// native pointer is set.
				if (this.m_pPdsFileReader == null)
				{
					throw ErrorHandler.GetExceptionForHResult(unchecked((int)0x80000003));
				}
				return m_pdsReader;
			}
		}

		public unsafe IPdsModify Modify
		{
			get
			{
				if (this.m_pPdsFileReader == null)
				{
					throw ErrorHandler.GetExceptionForHResult(unchecked((int)0x80000003));
				}
				// CheckInitialized runs first, so the reader never receives the internal handle of
				// a modifier that failed the check.
				this.m_pdsModify.CheckInitialized();
				// This runs on every access, so the reader always holds the handle of the modifier
				// it returns.
				this.m_pdsReader.SetModify(this.m_pdsModify.GetInternalModify());
				return m_pdsModify;
			}
		}

		///<returns>The time to wait before timing out a read/write.</returns>
		public static TimeSpan Timeout
		{
			get
			{
				// EngineFunctions supplies the value as ticks of 100 ns each; 10,000,000 ticks is one
				// second.
				TimeSpan timeout = new TimeSpan(PdsReader.GetTimeoutTicks());
				return timeout;
			}
		}

		private void m_pdsModify_ChannelsChanged(object sender, EventArgs e)
		{
			// After channels are edited, the descriptions are reloaded, so later channel queries
			// on the reader reflect the change.
			m_pdsReader.LoadChannelDescriptions();
		}

		private void m_pdsModify_EventsChanged(object sender, EventArgs e)
		{
			m_pdsReader.LoadEventNames();
		}

		private void m_pdsModify_BlobsChanged(object sender, EventArgs e)
		{
			m_pdsReader.LoadBlobDescriptions();
		}

		private void m_pdsModify_ConstantsChanged(object sender, EventArgs e)
		{
			m_pdsReader.LoadConstants();
		}
		#endregion

		#region IDisposable Members
		public void Dispose()
		{
			this.Dispose(true);
			// Finalization is suppressed only after Dispose(true) has completed its release work.
			GC.SuppressFinalize(this);
		}
		#endregion
	}
}
