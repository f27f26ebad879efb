using System;
using System.Runtime.InteropServices;

namespace DordaVio.DataAccess
{
	/// <summary>
	/// Keeps the client peer information delegate alive and exposes it to unmanaged code.
	/// </summary>
	internal sealed class ClientPeerInfoThunk : IDisposable
	{
		public ClientPeerInfoThunk( Delegate del )
		{
			// Allocating the handle keeps the delegate alive for as long as the native side holds
			// the pointer.
			m_handle = GCHandle.Alloc( del );
			m_functionPointer = Marshal.GetFunctionPointerForDelegate( del );
		}

		public IntPtr GetFunctionPointer( )
		{
			return m_functionPointer;
		}

		#region IDisposable Members
		protected void Dispose( bool disposing )
		{
			if ( disposing )
			{
				// Calling Dispose a second time frees an already freed handle and throws.
				m_handle.Free( );
			}
		}

		public void Dispose( )
		{
			Dispose( true );
			GC.SuppressFinalize( this );
		}
		#endregion

		#region Data
		private GCHandle m_handle;		// Handle to the delegate
		private IntPtr m_functionPointer; // address of the unmanaged function
		#endregion
	}
}
