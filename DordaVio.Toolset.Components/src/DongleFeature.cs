/*
 * Stands for a feature the dongle carries. It always reports itself as licensed, returns the
 * expiry it was built with and holds no native memory, so disposing it does nothing.
 */
using System;

namespace DordaVio.Toolset.Components {
    internal class DongleFeature : IFeature {
        private DateTime m_expiry;

        public DongleFeature(DateTime expiry) {
            m_expiry = expiry;
        }

        public virtual bool IsLicensed {
            get {
                return true;
            }
        }

        public virtual DateTime ExpiryDate {
            get {
                return m_expiry;
            }
        }

        protected virtual void Dispose(bool disposeAll) {
        }

        public void Dispose() {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
