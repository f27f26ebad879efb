using System;

namespace DordaVio.Toolset
{
    /// <summary>
    /// Represents an operation to reset a device; the connection that carries it (e.g. Ethernet)
    /// derives from it and moves it through its <see cref="Step"/>s.
    /// </summary>
    public abstract class ResetDeviceOperation : IDisposable
    {
        private ResetDeviceStep m_step;

        /// <summary>
        /// Gets the step of the operation.
        /// </summary>
        public ResetDeviceStep Step
        {
            get { return m_step; }
            protected set
            {
                if (m_step != value)
                {
                    m_step = value;
                    StepChanged?.Invoke(this, EventArgs.Empty);
                }
            }
        }

        /// <summary>
        /// Occurs when the <see cref="Step"/> property changes.
        /// </summary>
        public event EventHandler StepChanged;

        /// <summary>
        /// Releases the resources used by the operation.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Releases the resources used by the operation.
        /// </summary>
        /// <param name="disposing"><c>true</c> when called from <see cref="Dispose()"/>.</param>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
                StepChanged = null;
        }
    }
}
