using System;

namespace DordaVio.Toolset.Actions
{
    /// <summary>
    /// The base of the actions a metadata offers for its devices (see <see cref="MetadataActions"/>).
    /// </summary>
    public abstract class MetadataAction : MarshalByRefObject, IDisposable
    {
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
