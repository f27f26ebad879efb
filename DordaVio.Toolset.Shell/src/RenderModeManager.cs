namespace DordaVio.Toolset.Shell
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Runtime.InteropServices;
    using System.Windows;
    using System.Windows.Interop;
    using DordaVio.Diagnostics;

    /// <summary>
    /// Chooses how the windows of this session render: hardware accelerated (the default) or in software, as the
    /// command line asks, and falls back to software rendering for the rest of the session when the graphics driver
    /// fails in one of the known ways.
    /// </summary>
    internal static class RenderModeManager
    {
        private const string s_source = "RenderModeManager";

        /// <summary>
        /// HRESULTs of the render thread failures that software rendering avoids (UCEERR_RENDERTHREADFAILURE and
        /// the driver's device-lost and out-of-video-memory errors).
        /// </summary>
        private static readonly int[] s_knownIssueHResults =
        {
            unchecked((int)0x88980406),
            unchecked((int)0x88760868),
            unchecked((int)0x8876017C),
        };

        private static readonly List<WeakReference<Window>> s_windows = new List<WeakReference<Window>>();

        /// <summary>
        /// Gets or sets the render mode of the windows of this session.
        /// </summary>
        public static RenderMode WindowRenderModeForThisSession { get; set; } = RenderMode.Default;

        /// <summary>
        /// Renders <paramref name="window"/> in the session's render mode, now or as soon as it has a native window,
        /// and in software once a known issue has been met.
        /// </summary>
        public static void AttachToWindow(Window window)
        {
            if (window == null)
            {
                throw new ArgumentNullException(nameof(window));
            }

            lock (s_windows)
            {
                s_windows.Add(new WeakReference<Window>(window));
            }

            if (!ApplyRenderMode(window))
            {
                window.SourceInitialized += (sender, e) => ApplyRenderMode((Window)sender);
            }
        }

        /// <summary>
        /// Switches the session to software rendering when <paramref name="exception"/> (or an exception inside it)
        /// is one of the known graphics failures.
        /// </summary>
        /// <returns>Whether the exception was a known issue.</returns>
        public static bool HandleKnownIssueException(Exception exception)
        {
            if (!IsKnownIssue(exception))
            {
                return false;
            }

            if (WindowRenderModeForThisSession != RenderMode.SoftwareOnly)
            {
                Log.Add(Severity.Warning, s_source, "Graphics failure ({0}); switching to software rendering", exception.Message);
                WindowRenderModeForThisSession = RenderMode.SoftwareOnly;

                List<Window> windows;
                lock (s_windows)
                {
                    s_windows.RemoveAll(reference => !reference.TryGetTarget(out _));
                    windows = s_windows.Select(reference => reference.TryGetTarget(out Window w) ? w : null).Where(w => w != null).ToList();
                }

                foreach (Window window in windows)
                {
                    window.Dispatcher.BeginInvoke((Action)(() => ApplyRenderMode(window)));
                }
            }

            return true;
        }

        private static bool IsKnownIssue(Exception exception)
        {
            for (Exception current = exception; current != null; current = current.InnerException)
            {
                if ((current is COMException || current is ExternalException) && s_knownIssueHResults.Contains(current.HResult))
                {
                    return true;
                }
            }

            return false;
        }

        private static bool ApplyRenderMode(Window window)
        {
            var source = PresentationSource.FromVisual(window) as HwndSource;
            if (source?.CompositionTarget == null)
            {
                return false;
            }

            source.CompositionTarget.RenderMode = WindowRenderModeForThisSession;
            return true;
        }
    }
}
