using System;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace DordaVio.Toolset.RemovableStorage
{
    /// <summary>
    /// Creates a file of a given length without writing its contents. This takes the Windows right to manage
    /// volumes (SetFileValidData), which only an elevated process holds; elsewhere, or without the right, nothing
    /// is created and the caller writes the file out itself.
    /// </summary>
    internal static class FastFileCreator
    {
        private const string s_manageVolumePrivilege = "SeManageVolumePrivilege";
        private const uint s_privilegeEnabled = 2;
        private const uint s_adjustPrivileges = 0x20;
        private const uint s_query = 0x8;

        /// <summary>
        /// Creates <paramref name="filePath"/> with <paramref name="length"/> bytes. Returns false when the file
        /// could not be created this way.
        /// </summary>
        public static bool CreateFile(string filePath, long length)
        {
            if (!ProcessTokens.IsCurrentProcessElevated || !EnableManageVolumePrivilege())
            {
                return false;
            }

            using (var stream = new FileStream(filePath, FileMode.Create, FileAccess.ReadWrite, FileShare.None))
            {
                stream.SetLength(length);
                return SetFileValidData(stream.SafeFileHandle, length);
            }
        }

        private static bool EnableManageVolumePrivilege()
        {
            IntPtr token;
            if (!OpenProcessToken(GetCurrentProcess(), s_adjustPrivileges | s_query, out token))
            {
                return false;
            }

            try
            {
                var privileges = new TokenPrivileges { PrivilegeCount = 1, Attributes = s_privilegeEnabled };
                return LookupPrivilegeValue(null, s_manageVolumePrivilege, out privileges.Luid)
                       && AdjustTokenPrivileges(token, false, ref privileges, 0, IntPtr.Zero, IntPtr.Zero)
                       && Marshal.GetLastWin32Error() == 0;
            }
            finally
            {
                CloseHandle(token);
            }
        }

        [StructLayout(LayoutKind.Sequential, Pack = 4)]
        private struct TokenPrivileges
        {
            public uint PrivilegeCount;
            public long Luid;
            public uint Attributes;
        }

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool SetFileValidData(SafeFileHandle file, long validDataLength);

        [DllImport("kernel32.dll")]
        private static extern IntPtr GetCurrentProcess();

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CloseHandle(IntPtr handle);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool OpenProcessToken(IntPtr processHandle, uint desiredAccess, out IntPtr tokenHandle);

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool LookupPrivilegeValue(string systemName, string name, out long luid);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool AdjustTokenPrivileges(IntPtr tokenHandle, bool disableAllPrivileges, ref TokenPrivileges newState,
                                                         uint bufferLength, IntPtr previousState, IntPtr returnLength);
    }
}
