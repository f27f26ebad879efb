using System;

namespace DordaVio.Toolset.Components {
    public partial class ComponentManager : IDisposable {
        /// <summary>
        /// Built once at type initialization; the private constructor keeps this the only instance.
        /// </summary>
        private static ComponentManager s_componentManager = new ComponentManager();

        private unsafe CComponentHelper* m_pHelper;

        private unsafe CLicensedFeature** m_ppRequestedLicenses = null;
        private unsafe CManufacturerInformation** m_ppManufacturerInformation = null;

        private uint m_nManufacturerInformationCount;

        private unsafe int* m_pnRequestedLicenseIds = null;
        private uint m_nRequestedLicenses = 0;

        public static ComponentManager Instance {
            get {
                return s_componentManager;
            }
        }

        private unsafe ComponentManager() {
            // Raw native storage only; the helper is constructed in place below.
            CComponentHelper* pHelper = (CComponentHelper*)NativeMethods.@new(24);
            bool constructed = false;
            CComponentHelper* pResult;
            try {
                pResult = (pHelper == null) ? null : NativeMethods.ConstructComponentHelper(pHelper);
                constructed = true;
            } finally {
                // If construction throws, the raw block is freed and the exception still
                // propagates.
                if (!constructed) {
                    NativeMethods.delete(pHelper);
                }
            }
            // Null when allocation returned null.
            m_pHelper = pResult;
            GC.KeepAlive(this);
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
