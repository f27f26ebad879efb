/*
 * Wraps a native licensed-feature pointer handed over by ComponentManager.ObtainFeature and asks
 * the native side for the licence state and expiry on each read. It frees that pointer once when
 * disposed.
 */
using System;

namespace DordaVio.Toolset.Components {
    internal unsafe partial class LicensedFeature : IFeature {
        private CLicensedFeature* m_pLicensedFeature;

        public LicensedFeature(CLicensedFeature* pLicensedFeature) {
            m_pLicensedFeature = pLicensedFeature;

            if (pLicensedFeature == null) {
                throw new ArgumentNullException("pLicensedFeature");
            }
        }

        public virtual bool IsLicensed {
            get {
                bool result = NativeMethods.IsFeatureLicensed(m_pLicensedFeature);
                // Keeps this object alive until the native call has finished with the pointer.
                GC.KeepAlive(this);
                return result;
            }
        }

        public virtual DateTime ExpiryDate {
            get {
                long ticks = NativeMethods.GetFeatureExpiry(m_pLicensedFeature);
                GC.KeepAlive(this);
                // The native value is read as DateTime ticks.
                return new DateTime(ticks);
            }
        }

        private void Destroy() {
            if (m_pLicensedFeature != null) {
                NativeMethods.delete(m_pLicensedFeature);
                // Nulling the pointer turns a second Dispose into a no-op instead of a second
                // delete.
                m_pLicensedFeature = null;
            }
        }

        protected virtual void Dispose(bool disposeAll) {
            if (disposeAll) {
                Destroy();
            }
        }

        public void Dispose() {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
