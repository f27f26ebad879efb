using System;

namespace DordaVio.Toolset
{
    /// <summary>
    /// Represents an operation to associate a device (e.g. an auxiliary device) with another
    /// device, named by its device name and serial number; the connection that carries it
    /// (e.g. Ethernet) derives from it and moves it through its <see cref="Step"/>s.
    /// </summary>
    public abstract class AssociateDeviceOperation : IDisposable
    {
        private AssociateDeviceStep m_step;

        /// <summary>
        /// Initialises a new instance of the <see cref="AssociateDeviceOperation"/> class.
        /// </summary>
        /// <param name="deviceName">The name of the device to associate with.</param>
        /// <param name="deviceSerialNumber">The serial number of the device to associate with.</param>
        protected AssociateDeviceOperation(string deviceName, int deviceSerialNumber)
        {
            DeviceName = deviceName;
            DeviceSerialNumber = deviceSerialNumber;
        }

        /// <summary>
        /// Gets the name of the device to associate with.
        /// </summary>
        public string DeviceName { get; }

        /// <summary>
        /// Gets the serial number of the device to associate with.
        /// </summary>
        public int DeviceSerialNumber { get; }

        /// <summary>
        /// Gets the step of the operation.
        /// </summary>
        public AssociateDeviceStep Step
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
