using System;

namespace DordaVio.Toolset
{
    /// <summary>
    /// Represents an operation to give a device a new name; the connection that carries it
    /// (e.g. Ethernet) derives from it and moves it through its <see cref="Step"/>s.
    /// </summary>
    public abstract class RenameDeviceOperation : IDisposable
    {
        private RenameDeviceStep m_step;

        /// <summary>
        /// Initialises a new instance of the <see cref="RenameDeviceOperation"/> class.
        /// </summary>
        /// <param name="name">The new name of the device.</param>
        protected RenameDeviceOperation(string name)
        {
            Name = name;
        }

        /// <summary>
        /// Gets the new name of the device.
        /// </summary>
        public string Name { get; }

        /// <summary>
        /// Gets the step of the operation.
        /// </summary>
        public RenameDeviceStep Step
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
