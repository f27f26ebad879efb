using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Security.Principal;

namespace DordaVio.Toolset.RemovableStorage
{
    /// <summary>
    /// Reads the rights of the current process's token.
    /// </summary>
    internal static class ProcessTokens
    {
        private const int s_tokenElevation = 20;

        /// <summary>
        /// Gets a value indicating whether the process runs with an elevated Windows token (never elsewhere, where
        /// there is no such token).
        /// </summary>
        public static bool IsCurrentProcessElevated
        {
            get
            {
                if (Environment.OSVersion.Platform != PlatformID.Win32NT)
                {
                    return false;
                }

                using (WindowsIdentity identity = WindowsIdentity.GetCurrent())
                {
                    int elevated;
                    int returnLength;
                    if (!GetTokenInformation(identity.Token, s_tokenElevation, out elevated, sizeof(int), out returnLength))
                    {
                        throw new Win32Exception(Marshal.GetLastWin32Error());
                    }
                    return elevated != 0;
                }
            }
        }

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool GetTokenInformation(IntPtr tokenHandle, int tokenInformationClass, out int tokenInformation, int tokenInformationLength, out int returnLength);
    }
}
