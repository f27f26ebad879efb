using System;

namespace DordaVio.Toolset.ViewModels
{
    /// <summary>
    /// A <see cref="NotifyPropertyChangedBase"/> that holds resources: derived classes release
    /// them in <see cref="Dispose(bool)"/>, which runs once.
    /// </summary>
    [Serializable]
    public abstract class DisposableNotifyPropertyChangedBase : NotifyPropertyChangedBase, IDisposable
    {
        [NonSerialized]
        private bool m_isDisposed;

        /// <summary>
        /// Gets a value indicating whether the object has been disposed.
        /// </summary>
        protected bool IsDisposed => m_isDisposed;

        public void Dispose()
        {
            if (!m_isDisposed)
            {
                Dispose(true);
                m_isDisposed = true;
                GC.SuppressFinalize(this);
            }
        }

        /// <summary>
        /// Releases the object's resources; <paramref name="disposing"/> is true when called from
        /// <see cref="Dispose()"/>.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
        }
    }
}
