using System;
using DordaVio.Toolset.Licensing;

namespace DordaVio.Toolset.Components {
    internal unsafe class ManufacturerInformation : IManufacturerInformation, IDisposable {
        private CManufacturerInformation* m_pInfo;

        public ManufacturerInformation(CManufacturerInformation* pInfo) {
            m_pInfo = pInfo;

            // A null pointer throws before the wrapper is handed out.
            if (pInfo == null) {
                throw new ArgumentNullException("pInfo");
            }
        }

        /// <summary>
        /// Releases nothing; the native object behind m_pInfo is left untouched.
        /// </summary>
        protected virtual void Dispose(bool disposeAll) {
        }

        public void Dispose() {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
