/*
 * Wraps one entry of the native array that ComponentManager.GetManufacturers caches. Each property
 * calls the native side again, copies any returned string or byte block into a managed object and
 * frees the native copy. The wrapper doesn't own its entry: ComponentManager frees the entries in
 * ReleaseManufacturerInformation, so Dispose here does nothing.
 */
using System;
using System.IO;
using DordaVio.Toolset.Licensing;

namespace DordaVio.Toolset.Components {
    internal unsafe class ManufacturerInformation : IManufacturerInformation, IDisposable {
        private CManufacturerInformation* m_pInfo;

        public ManufacturerInformation(CManufacturerInformation* pInfo) {
            m_pInfo = pInfo;

            if (pInfo == null) {
                throw new ArgumentNullException("pInfo");
            }
        }

        public bool IsValid {
            get {
                bool result = NativeMethods.IsManufacturerInformationValid(m_pInfo);
                GC.KeepAlive(this);
                return result;
            }
        }

        public string Name {
            get {
                char* name = NativeMethods.GetManufacturerName(m_pInfo);
                GC.KeepAlive(this);
                // A null native name reads as an empty string, never null.
                if (name == null) {
                    return string.Empty;
                }
                // new string(char*) reads up to the first null character, so the native name must
                // be null-terminated.
                string result = new string(name);
                // Freed once it has been copied into the managed string.
                NativeMethods.delete(name);
                return result;
            }
        }

        public DateTime Expires {
            get {
                long ticks = NativeMethods.GetManufacturerExpiry(m_pInfo);
                GC.KeepAlive(this);
                return new DateTime(ticks);
            }
        }

        public MemoryStream ProtectionCode {
            get {
                int length;
                byte* code = NativeMethods.GetManufacturerProtectionCode(m_pInfo, &length);
                GC.KeepAlive(this);
                byte[] bytes = new byte[length];
                for (int i = 0; i < length; i++) {
                    bytes[i] = code[i];
                }
                NativeMethods.delete(code);
                // Passing false makes the stream read-only, so callers can't change the copied
                // code.
                return new MemoryStream(bytes, false);
            }
        }

        /// <summary>
        /// Obtains the manufacturer's licences; the caller disposes the result.
        /// </summary>
        public IManufacturer Obtain() {
            IManufacturer result = new Manufacturer(NativeMethods.ObtainManufacturer(m_pInfo));
            GC.KeepAlive(this);
            return result;
        }

        protected virtual void Dispose(bool disposeAll) {
        }

        public void Dispose() {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
