// Stand-in for the native data engine (DataAccessEngine) behind DordaVio.DataAccess: the engine's
// objects are handed out as pointers to small unmanaged blocks, each holding a handle to the
// managed object that does the work, so the wrappers keep their pointer fields and null checks.
using System;
using System.Runtime.InteropServices;

namespace DataAccessEngine
{
	/// <summary>
	/// Allocates, resolves and frees the unmanaged blocks that stand for engine objects.
	/// </summary>
	public static unsafe class NativeHandle
	{
		public static T* Alloc<T>(object target) where T : unmanaged
		{
			IntPtr* block = (IntPtr*)Marshal.AllocHGlobal(IntPtr.Size);
			*block = GCHandle.ToIntPtr(GCHandle.Alloc(target));
			return (T*)block;
		}

		public static object Target(void* block)
		{
			return GCHandle.FromIntPtr(*(IntPtr*)block).Target;
		}

		public static void Free(void* block)
		{
			if (block == null)
			{
				return;
			}
			GCHandle.FromIntPtr(*(IntPtr*)block).Free();
			Marshal.FreeHGlobal((IntPtr)block);
		}
	}

	/// <summary>
	/// The engine's result codes; they match the codes DordaVio.DataAccess maps to exceptions.
	/// </summary>
	public static class HResults
	{
		public const int S_OK = 0;
		public const int E_LOCKTIMEOUT = unchecked((int)0x80000002);
		public const int E_FILENOTFOUND = unchecked((int)0x80000003);
		public const int E_READONLYFILE = unchecked((int)0x80000007);
		public const int E_READERROR = unchecked((int)0x80000009);
		public const int E_ITEMALREADYEXISTS = unchecked((int)0x8000000B);
		public const int E_ISMATHCHANNEL = unchecked((int)0x8000000C);
		public const int E_BADFILE = unchecked((int)0x8000000E);
		public const int E_BADFILEVERSION = unchecked((int)0x8000000F);
		public const int E_WRITEERROR = unchecked((int)0x80000010);
		public const int E_READERRORAPERIODIC = unchecked((int)0x80000011);
		public const int E_INVALIDOPERATION = unchecked((int)0x8000001A);
		public const int E_INVALIDDATATYPE = unchecked((int)0x80000030);
		public const int E_CHANNELNOTFOUND = unchecked((int)0x80000032);
		public const int E_GROUP_NOT_FOUND = unchecked((int)0x80000042);
	}
}
