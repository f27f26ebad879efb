using System;

namespace DordaVio.Toolset.Actions
{
    /// <summary>
    /// The base of the actions a metadata offers for its devices (see <see cref="MetadataActions"/>).
    /// </summary>
    public abstract class MetadataAction : MarshalByRefObject, IDisposable
    {
        private ActionVisibility m_visibility = ActionVisibility.Editable;

        /// <summary>
        /// Gets whether the action is shown, and whether it can be edited; the action sets it as its device's
        /// state allows.
        /// </summary>
        public ActionVisibility Visibility
        {
            get { return m_visibility; }
            protected set
            {
                if (m_visibility != value)
                {
                    m_visibility = value;
                    VisibilityChanged?.Invoke(this, EventArgs.Empty);
                }
            }
        }

        /// <summary>
        /// Occurs when <see cref="Visibility"/> changes.
        /// </summary>
        public event EventHandler VisibilityChanged;

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
        }
    }
}
