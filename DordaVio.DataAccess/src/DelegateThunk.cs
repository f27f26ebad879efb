using System;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Security.Permissions;

namespace DordaVio.DataAccess
{
	/// <summary>
	/// This is a C++ trick to allow a compiled delegate to permeate the barrier between managed and
	/// unmanaged code.
	/// </summary>
	internal sealed class DelegateThunk : IDisposable
	{
		/// <summary>
		/// Construct the <c>DelegateThunk</c> object.
		/// </summary>
		public DelegateThunk( Delegate del )
		{
			// The GCHandle keeps the delegate alive. The function pointer is valid only while the
			// handle is allocated.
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
			if (disposing)
			{
			// release unmanaged resources
			m_handle.Free( );
			}
		 }
    
		public void Dispose( )
		{
			Dispose(true);
			// GC.SuppressFinalize has no effect here because there is no finalizer, and the handle
			// is not freed without Dispose.
			GC.SuppressFinalize(this);
		}
		#endregion

		#region Data
		private GCHandle m_handle;		// Handle to the delegate
		private IntPtr m_functionPointer; // address of the unmanaged function, a fusion of the delegate and its instance
		#endregion
	}
}
