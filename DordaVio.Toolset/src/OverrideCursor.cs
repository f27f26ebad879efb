namespace DordaVio.Toolset
{
    using System;
    using System.Windows.Input;

    /// <summary>
    /// Shows a cursor over the whole application while it lives: the cursor shown before comes back on dispose.
    /// </summary>
    public sealed class OverrideCursor : IDisposable
    {
        private readonly Cursor m_previous;
        private bool m_disposed;

        public OverrideCursor(Cursor cursor)
        {
            m_previous = Mouse.OverrideCursor;
            Mouse.OverrideCursor = cursor;
        }

        public void Dispose()
        {
            if (!m_disposed)
            {
                m_disposed = true;
                Mouse.OverrideCursor = m_previous;
            }
        }
    }
}
