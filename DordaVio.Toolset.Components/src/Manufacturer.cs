/*
 * Wraps a native manufacturer object held by pointer and exposes its license flag, status text and
 * user level through NativeMethods calls. Each getter passes the stored pointer to a native
 * function and then calls GC.KeepAlive on the wrapper. Dispose tears down and frees the native
 * object through Destroy.
 */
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

        public bool IsLicensed {
            get {
                // KeepAlive keeps this wrapper reachable until the native call using its pointer
                // has returned.
                bool result = NativeMethods.IsManufacturerLicensed(m_pManufacturer);
                GC.KeepAlive(this);
                return result;
            }
        }

        public string Status {
            get {
                char* status = NativeMethods.GetManufacturerStatus(m_pManufacturer);
                GC.KeepAlive(this);
                if (status == null) {
                    return string.Empty;
                }
                // The native text is copied up to its first null char before delete frees it, so
                // the copy must come first.
                string result = new string(status);
                NativeMethods.delete(status);
                return result;
            }
        }

        public int UserLevel {
            get {
                int result = NativeMethods.GetManufacturerUserLevel(m_pManufacturer);
                GC.KeepAlive(this);
                return result;
            }
        }

        private void Destroy() {
            if (m_pManufacturer != null) {
                // Native teardown runs before the memory is freed, and clearing the pointer makes
                // a second Dispose do nothing.
                NativeMethods.DestroyManufacturer(m_pManufacturer);
                NativeMethods.delete(m_pManufacturer);
                m_pManufacturer = null;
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
