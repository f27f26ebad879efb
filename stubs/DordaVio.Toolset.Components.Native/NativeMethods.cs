// A stand-in for the native licence-dongle helper that DordaVio.Toolset.Components wraps (CComponentHelper,
// CLicensedFeature, CManufacturer, CManufacturerInformation and their functions). The dongle is a device that
// can't be had here: this helper never finds one and holds no licence, so it answers "no dongle" and refuses
// every protected check. Memory is real native memory (@new/delete), as the managed wrappers expect.
using System;
using System.Runtime.InteropServices;
using System.Security.Cryptography;

namespace DordaVio.Toolset.Components {
    /// <summary>The helper object; ComponentManager allocates 24 bytes and constructs it in place.</summary>
    [StructLayout(LayoutKind.Sequential, Size = 24)]
    public struct CComponentHelper {
        /// <summary>A DongleState value found when the helper was constructed.</summary>
        internal int m_state;
    }

    /// <summary>A licence requested for one feature.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct CLicensedFeature {
        internal int m_featureId;
        internal byte m_licensed;
        internal long m_expiryTicks;
    }

    /// <summary>The summary of one manufacturer licence.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public unsafe struct CManufacturerInformation {
        internal byte m_valid;
        internal long m_expiryTicks;
        internal char* m_name;
        internal byte* m_protectionCode;
        internal int m_protectionCodeLength;
        internal int m_userLevel;
    }

    /// <summary>The licences obtained for one manufacturer.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public unsafe struct CManufacturer {
        internal byte m_licensed;
        internal int m_userLevel;
        internal char* m_status;
    }

    public static unsafe class NativeMethods {
        private const int s_noDongle = 0;

        public static void* @new(uint size) {
            // A zero-byte request still gets its own block, as operator new does.
            return (void*)Marshal.AllocHGlobal((int)Math.Max(size, 1u));
        }

        public static void delete(void* memory) {
            if (memory != null) {
                Marshal.FreeHGlobal((IntPtr)memory);
            }
        }

        public static CComponentHelper* ConstructComponentHelper(CComponentHelper* helper) {
            // The dongle probe finds nothing: there is no dongle on this machine.
            helper->m_state = s_noDongle;
            return helper;
        }

        public static void DestroyHelper(CComponentHelper* helper) {
        }

        public static int GetState(CComponentHelper* helper) {
            return helper == null ? s_noDongle : helper->m_state;
        }

        /// <summary>The customer name is read from the dongle; with none there is no name.</summary>
        public static char* GetCustomerName(CComponentHelper* helper) {
            return null;
        }

        /// <summary>
        /// Whether a licence of this helper unlocks the protection code. No dongle is found and no licence is
        /// installed, so no code is ever unlocked.
        /// </summary>
        private static bool IsUnlocked(CComponentHelper* helper, byte* protectionCode, int protectionCodeLength) {
            return false;
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public static bool CheckFeature(CComponentHelper* helper, int featureId) {
            return false;
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public static bool GetDongleFeatureExpiry(CComponentHelper* helper, int featureId, long* expiryTicks) {
            // Only a dongle carries features, and there is none.
            *expiryTicks = 0;
            return false;
        }

        public static CLicensedFeature* ObtainFeature(CComponentHelper* helper, int featureId) {
            // The request is answered with a licence object that holds no licence.
            CLicensedFeature* feature = (CLicensedFeature*)@new((uint)sizeof(CLicensedFeature));
            feature->m_featureId = featureId;
            feature->m_licensed = 0;
            feature->m_expiryTicks = 0;
            return feature;
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public static bool IsFeatureLicensed(CLicensedFeature* feature) {
            return feature->m_licensed != 0;
        }

        public static long GetFeatureExpiry(CLicensedFeature* feature) {
            return feature->m_expiryTicks;
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public static bool CheckSetupProtection(CComponentHelper* helper, byte* protectionCode, int protectionCodeLength, [MarshalAs(UnmanagedType.U1)] bool allowUnprotectedSetups) {
            // An empty code protects nothing: it passes only where the caller allows unprotected setups.
            if (protectionCodeLength == 0) {
                return allowUnprotectedSetups;
            }
            return IsUnlocked(helper, protectionCode, protectionCodeLength);
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public static bool CanSend(CComponentHelper* helper, byte* lockData, int lockDataLength, byte* protectionCode, int protectionCodeLength, byte* setup, int setupLength) {
            return protectionCodeLength == 0 || IsUnlocked(helper, protectionCode, protectionCodeLength);
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public static bool CanChangeVariant(CComponentHelper* helper, byte* oldProtectionCode, int oldProtectionCodeLength, byte* newProtectionCode, int newProtectionCodeLength) {
            // Both the code left and the code taken on must be unlocked, where they protect anything.
            return (oldProtectionCodeLength == 0 || IsUnlocked(helper, oldProtectionCode, oldProtectionCodeLength))
                && (newProtectionCodeLength == 0 || IsUnlocked(helper, newProtectionCode, newProtectionCodeLength));
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public static bool IsLocked(CComponentHelper* helper, byte* lockData, int lockDataLength, byte* protectionCode, int protectionCodeLength, byte* data, int dataLength) {
            return protectionCodeLength != 0 && !IsUnlocked(helper, protectionCode, protectionCodeLength);
        }

        /// <summary>
        /// New lock data under a protection code is signed with the key of a licence; with no licence there is no
        /// key, so every lock, unlock and relock under one is refused (null, length zero).
        /// </summary>
        private static byte* RefuseLockData(int* resultLength) {
            *resultLength = 0;
            return null;
        }

        public static byte* Lock(CComponentHelper* helper, byte* lockData, int lockDataLength, byte* protectionCode, int protectionCodeLength, byte* data, int dataLength, int* resultLength) {
            return RefuseLockData(resultLength);
        }

        public static byte* Unlock(CComponentHelper* helper, byte* lockData, int lockDataLength, byte* oldProtectionCode, int oldProtectionCodeLength, byte* newProtectionCode, int newProtectionCodeLength, byte* data, int dataLength, int* resultLength) {
            return RefuseLockData(resultLength);
        }

        public static byte* CheckAndRelockVariant(CComponentHelper* helper, byte* oldProtectionCode, int oldProtectionCodeLength, byte* newProtectionCode, int newProtectionCodeLength, byte* variant, int variantLength, int* resultLength) {
            return RefuseLockData(resultLength);
        }

        public static byte* CheckAndRelockSetup(CComponentHelper* helper, byte* lockData, int lockDataLength, byte* protectionCode, int protectionCodeLength, byte* setup, int setupLength, int* resultLength) {
            // A setup without a protection code is locked by no licence: its lock data, a digest of the setup, binds
            // only its content.
            return protectionCodeLength == 0 ? Digest(setup, setupLength, resultLength) : RefuseLockData(resultLength);
        }

        private static byte* Digest(byte* data, int dataLength, int* resultLength) {
            byte[] bytes = new byte[dataLength];
            if (dataLength > 0) {
                Marshal.Copy((IntPtr)data, bytes, 0, dataLength);
            }
            byte[] digest;
            using (SHA256 algorithm = SHA256.Create()) {
                digest = algorithm.ComputeHash(bytes);
            }
            byte* result = (byte*)@new((uint)digest.Length);
            Marshal.Copy(digest, 0, (IntPtr)result, digest.Length);
            *resultLength = digest.Length;
            return result;
        }

        /// <summary>The manufacturer licences installed: none, so an empty array.</summary>
        public static CManufacturerInformation** GetManufacturerInformation(CComponentHelper* helper, uint* count) {
            *count = 0;
            return (CManufacturerInformation**)@new(0);
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public static bool IsManufacturerInformationValid(CManufacturerInformation* info) {
            return info->m_valid != 0;
        }

        public static long GetManufacturerExpiry(CManufacturerInformation* info) {
            return info->m_expiryTicks;
        }

        /// <summary>A copy of the name; the caller deletes it.</summary>
        public static char* GetManufacturerName(CManufacturerInformation* info) {
            return CopyString(info->m_name);
        }

        /// <summary>A copy of the protection code; the caller deletes it.</summary>
        public static byte* GetManufacturerProtectionCode(CManufacturerInformation* info, int* length) {
            *length = info->m_protectionCodeLength;
            byte* code = (byte*)@new((uint)info->m_protectionCodeLength);
            Buffer.MemoryCopy(info->m_protectionCode, code, info->m_protectionCodeLength, info->m_protectionCodeLength);
            return code;
        }

        public static CManufacturer* ObtainManufacturer(CManufacturerInformation* info) {
            CManufacturer* manufacturer = (CManufacturer*)@new((uint)sizeof(CManufacturer));
            manufacturer->m_licensed = info->m_valid;
            manufacturer->m_userLevel = info->m_userLevel;
            manufacturer->m_status = null;
            return manufacturer;
        }

        public static void DestroyManufacturerInformation(CManufacturerInformation* info) {
            delete(info->m_name);
            delete(info->m_protectionCode);
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public static bool IsManufacturerLicensed(CManufacturer* manufacturer) {
            return manufacturer->m_licensed != 0;
        }

        public static int GetManufacturerUserLevel(CManufacturer* manufacturer) {
            return manufacturer->m_userLevel;
        }

        /// <summary>A copy of the status text; the caller deletes it.</summary>
        public static char* GetManufacturerStatus(CManufacturer* manufacturer) {
            return CopyString(manufacturer->m_status);
        }

        public static void DestroyManufacturer(CManufacturer* manufacturer) {
            delete(manufacturer->m_status);
        }

        private static char* CopyString(char* text) {
            if (text == null) {
                return null;
            }
            int length = 0;
            while (text[length] != '\0') {
                length++;
            }
            char* copy = (char*)@new((uint)((length + 1) * sizeof(char)));
            Buffer.MemoryCopy(text, copy, (length + 1) * sizeof(char), (length + 1) * sizeof(char));
            return copy;
        }
    }
}
