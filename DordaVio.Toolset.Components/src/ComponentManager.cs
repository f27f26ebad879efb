using System;
using System.Collections.Generic;
using System.IO;
using DordaVio.Toolset.Licensing;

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

        private readonly object m_manufacturerInformationLock = new object();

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

        /// <summary>
        /// The manufacturer licences installed. They are read from the helper once (the shell
        /// loads them early on a pool thread) and kept until the manager is disposed.
        /// </summary>
        public unsafe IEnumerable<IManufacturerInformation> GetManufacturers() {
            var manufacturers = new List<IManufacturerInformation>();
            lock (m_manufacturerInformationLock) {
                if (m_ppManufacturerInformation == null) {
                    uint count;
                    m_ppManufacturerInformation = NativeMethods.GetManufacturerInformation(m_pHelper, &count);
                    m_nManufacturerInformationCount = count;
                }
                for (uint i = 0; i < m_nManufacturerInformationCount; i++) {
                    manufacturers.Add(new ManufacturerInformation(m_ppManufacturerInformation[i]));
                }
            }
            return manufacturers;
        }

        private unsafe void ReleaseManufacturerInformation() {
            lock (m_manufacturerInformationLock) {
                if (m_ppManufacturerInformation != null) {
                    for (uint i = 0; i < m_nManufacturerInformationCount; i++) {
                        NativeMethods.DestroyManufacturerInformation(m_ppManufacturerInformation[i]);
                        NativeMethods.delete(m_ppManufacturerInformation[i]);
                    }
                    NativeMethods.delete(m_ppManufacturerInformation);
                    m_ppManufacturerInformation = null;
                    m_nManufacturerInformationCount = 0;
                }
            }
        }

        /// <summary>
        /// Obtains the feature: from the dongle where it carries the feature, else as a licence.
        /// The caller disposes the result; it is never null, and IsLicensed tells whether it is held.
        /// </summary>
        public unsafe IFeature ObtainFeature(int featureId) {
            long expiryTicks;
            if (NativeMethods.GetDongleFeatureExpiry(m_pHelper, featureId, &expiryTicks)) {
                return new DongleFeature(new DateTime(expiryTicks));
            }
            return new LicensedFeature(NativeMethods.ObtainFeature(m_pHelper, featureId));
        }

        /// <summary>
        /// Whether the lock data keeps the setup data locked for the protection code.
        /// </summary>
        public unsafe bool IsLocked(MemoryStream lockData, ICollection<byte> protectionCode, MemoryStream data) {
            if (lockData == null) {
                throw new ArgumentNullException("lockData");
            }
            if (data == null) {
                throw new ArgumentNullException("data");
            }
            int lockLength, codeLength, dataLength;
            byte* lockBuffer = CopyToNative(lockData, out lockLength);
            byte* codeBuffer = CopyToNative(protectionCode, out codeLength);
            byte* dataBuffer = CopyToNative(data, out dataLength);
            bool result = NativeMethods.IsLocked(m_pHelper, lockBuffer, lockLength, codeBuffer, codeLength, dataBuffer, dataLength);
            NativeMethods.delete(lockBuffer);
            NativeMethods.delete(codeBuffer);
            NativeMethods.delete(dataBuffer);
            return result;
        }

        /// <summary>
        /// Locks the data with the protection code: the new lock data, or null when refused.
        /// </summary>
        public unsafe MemoryStream Lock(MemoryStream lockData, ICollection<byte> protectionCode, MemoryStream data) {
            int lockLength, codeLength, dataLength, resultLength;
            byte* lockBuffer = CopyToNative(lockData, out lockLength);
            byte* codeBuffer = CopyToNative(protectionCode, out codeLength);
            byte* dataBuffer = CopyToNative(data, out dataLength);
            byte* result = NativeMethods.Lock(m_pHelper, lockBuffer, lockLength, codeBuffer, codeLength, dataBuffer, dataLength, &resultLength);
            NativeMethods.delete(lockBuffer);
            NativeMethods.delete(codeBuffer);
            NativeMethods.delete(dataBuffer);
            return TakeFromNative(result, resultLength);
        }

        /// <summary>
        /// Unlocks the data locked under the old protection code and locks it under the new one:
        /// the new lock data, or null when refused.
        /// </summary>
        public unsafe MemoryStream Unlock(MemoryStream lockData, ICollection<byte> oldProtectionCode, ICollection<byte> newProtectionCode, MemoryStream data) {
            int lockLength, oldCodeLength, newCodeLength, dataLength, resultLength;
            byte* lockBuffer = CopyToNative(lockData, out lockLength);
            byte* oldCodeBuffer = CopyToNative(oldProtectionCode, out oldCodeLength);
            byte* newCodeBuffer = CopyToNative(newProtectionCode, out newCodeLength);
            byte* dataBuffer = CopyToNative(data, out dataLength);
            byte* result = NativeMethods.Unlock(m_pHelper, lockBuffer, lockLength, oldCodeBuffer, oldCodeLength, newCodeBuffer, newCodeLength, dataBuffer, dataLength, &resultLength);
            NativeMethods.delete(lockBuffer);
            NativeMethods.delete(oldCodeBuffer);
            NativeMethods.delete(newCodeBuffer);
            NativeMethods.delete(dataBuffer);
            return TakeFromNative(result, resultLength);
        }

        /// <summary>
        /// Checks the setup's lock manager data and relocks it over the setup as it is now: the new
        /// lock data, or null when refused.
        /// </summary>
        public unsafe MemoryStream CheckAndRelockSetup(MemoryStream lockData, ICollection<byte> protectionCode, MemoryStream setup) {
            int lockLength, codeLength, setupLength, resultLength;
            byte* lockBuffer = CopyToNative(lockData, out lockLength);
            byte* codeBuffer = CopyToNative(protectionCode, out codeLength);
            byte* setupBuffer = CopyToNative(setup, out setupLength);
            byte* result = NativeMethods.CheckAndRelockSetup(m_pHelper, lockBuffer, lockLength, codeBuffer, codeLength, setupBuffer, setupLength, &resultLength);
            NativeMethods.delete(lockBuffer);
            NativeMethods.delete(codeBuffer);
            NativeMethods.delete(setupBuffer);
            return TakeFromNative(result, resultLength);
        }

        /// <summary>
        /// A native copy of the bytes (null, length zero for null), freed with NativeMethods.delete.
        /// </summary>
        private static unsafe byte* CopyToNative(ICollection<byte> bytes, out int length) {
            length = 0;
            if (bytes == null) {
                return null;
            }
            length = bytes.Count;
            byte* buffer = (byte*)NativeMethods.@new((uint)length);
            byte* cursor = buffer;
            foreach (byte value in bytes) {
                *cursor = value;
                cursor++;
            }
            return buffer;
        }

        private static unsafe byte* CopyToNative(MemoryStream stream, out int length) {
            return CopyToNative(stream == null ? null : stream.ToArray(), out length);
        }

        /// <summary>
        /// The native result as a stream (null stays null); the native block is freed.
        /// </summary>
        private static unsafe MemoryStream TakeFromNative(byte* buffer, int length) {
            if (buffer == null) {
                return null;
            }
            byte[] bytes = new byte[length];
            for (int i = 0; i < length; i++) {
                bytes[i] = buffer[i];
            }
            NativeMethods.delete(buffer);
            return new MemoryStream(bytes);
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
