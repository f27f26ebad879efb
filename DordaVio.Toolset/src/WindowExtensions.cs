using System;
using System.Windows;
using System.Windows.Interop;

namespace DordaVio.Toolset
{
    /// <summary>
    /// Helpers for windows shown from metadata application domains, which know their owner only by its handle.
    /// </summary>
    public static class WindowExtensions
    {
        /// <summary>
        /// Makes the window with the handle the owner of the window.
        /// </summary>
        public static void SetOwner(this Window window, IntPtr ownerHandle)
        {
            if (window == null)
                throw new ArgumentNullException(nameof(window));

            new WindowInteropHelper(window).Owner = ownerHandle;
        }
    }
}
