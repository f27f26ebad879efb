using System;
using DordaVio.Toolset.Licensing;

namespace DordaVio.Toolset.Components {
    internal unsafe partial class Manufacturer : IManufacturer {
        private CManufacturer* m_pManufacturer;

        public Manufacturer(CManufacturer* pManufacturer) {
            m_pManufacturer = pManufacturer;

            // A null pointer throws, so every constructed instance has a non-null m_pManufacturer.
            if (pManufacturer == null) {
                throw new ArgumentNullException("pManufacturer");
            }
        }

        protected virtual void Dispose(bool disposeAll) {
            // Destroy runs only when disposeAll is true.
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
