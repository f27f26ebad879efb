namespace DordaVio
{
    using System;

    /// <summary>
    /// Raises events through a handler that may be null (no subscribers).
    /// </summary>
    public static class EventHandlerExtensions
    {
        /// <summary>
        /// Invokes the handler, if there is one, with <see cref="EventArgs.Empty"/> when no arguments are given.
        /// </summary>
        public static void RaiseEvent(this EventHandler handler, object sender, EventArgs e = null)
        {
            handler?.Invoke(sender, e ?? EventArgs.Empty);
        }
    }
}
