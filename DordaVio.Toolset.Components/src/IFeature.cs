/*
 * Disposable contract reporting a feature's license status and expiry date.
 */
using System;
using System.Runtime.InteropServices;

namespace DordaVio.Toolset.Components
{
	public interface IFeature : IDisposable
	{
		bool IsLicensed
		{
			// The getter's boolean is marshaled as one unsigned byte for unmanaged callers.
			[return: MarshalAs(UnmanagedType.U1)]
			get;
		}

		DateTime ExpiryDate
		{
			get;
		}
	}
}
