using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Security;

namespace DordaVio.Toolset.Components
{
    [SecuritySafeCritical]
    public partial class ComponentManager : IDisposable
    {
        // Fields
        [SecurityCritical]
        private unsafe CComponentHelper* m_pHelper;
        /// <summary>
        /// The single instance is created when the type is first used, so the native helper is
        /// allocated once per AppDomain and shared by every caller.
        /// </summary>
        private static ComponentManager s_componentManager = new ComponentManager();

        // Properties
        public static ComponentManager Instance
        {
            get
            {
                return s_componentManager;
            }
        }

        // Constructors
        private unsafe ComponentManager()
        {
            CComponentHelper* memory = (CComponentHelper*)NativeMethods.@new(16u);
            bool constructed = false;
            CComponentHelper* helper;
            try
            {
                // If the 16-byte allocation fails, the helper stays null and every later native
                // call receives a null helper pointer.
                helper = memory != null ? NativeMethods.CreateHelper(memory) : null;
                constructed = true;
            }
            finally
            {
                // Frees the raw block only when CreateHelper threw; on success the block is owned
                // by m_pHelper and released in DisposeInternal.
                if (!constructed)
                {
                    NativeMethods.delete(memory);
                }
            }
            m_pHelper = helper;
        }

        // Methods
        [return: MarshalAs(UnmanagedType.U1)]
        public unsafe bool CanChangeVariant(MemoryStream lockData, ICollection<byte> oldProtectionCode, ICollection<byte> newProtectionCode, MemoryStream variant)
        {
            if (lockData == null)
            {
                throw new ArgumentNullException("lockData");
            }

            // The stream length is cast to int, so the copy loop relies on the lock data staying
            // below 2 GB.
            int lockLength = (int)lockData.Length;
            int oldCodeLength = 0;
            int newCodeLength = 0;
            int variantLength = 0;
            byte* lockBuffer = (byte*)NativeMethods.@new((uint)lockLength);
            byte* oldCodeBuffer = null;
            byte* newCodeBuffer = null;
            byte* variantBuffer = null;

            // ToArray copies the whole stream regardless of Position, so the byte count matches
            // lockLength.
            byte[] lockBytes = lockData.ToArray();
            for (int i = 0; i < lockBytes.Length; i++)
            {
                lockBuffer[i] = lockBytes[i];
            }

            // A null code is passed to native code as a null pointer with length zero, which
            // differs from an empty collection, where a zero-byte block is allocated.
            if (oldProtectionCode != null)
            {
                oldCodeLength = oldProtectionCode.Count;
                oldCodeBuffer = (byte*)NativeMethods.@new((uint)oldCodeLength);
                byte* cursor = oldCodeBuffer;
                // Count must match the number of items enumerated; a collection that yields more
                // bytes than Count writes past the end of the native buffer.
                foreach (byte value in oldProtectionCode)
                {
                    *cursor = value;
                    cursor++;
                }
            }

            if (newProtectionCode != null)
            {
                newCodeLength = newProtectionCode.Count;
                newCodeBuffer = (byte*)NativeMethods.@new((uint)newCodeLength);
                byte* cursor = newCodeBuffer;
                foreach (byte value in newProtectionCode)
                {
                    *cursor = value;
                    cursor++;
                }
            }

            if (variant != null)
            {
                variantLength = (int)variant.Length;
                variantBuffer = (byte*)NativeMethods.@new((uint)variantLength);
                byte[] variantBytes = variant.ToArray();
                for (int i = 0; i < variantBytes.Length; i++)
                {
                    variantBuffer[i] = variantBytes[i];
                }
            }

            // The buffers are freed only after the native call returns, so the native side must
            // not keep these pointers once the call ends.
            bool result = NativeMethods.CanChangeVariant(m_pHelper, lockBuffer, lockLength, oldCodeBuffer, oldCodeLength, newCodeBuffer, newCodeLength, variantBuffer, variantLength);
            // Deleting a null pointer is passed straight to the native delete for the optional
            // buffers that were never allocated.
            NativeMethods.delete(lockBuffer);
            NativeMethods.delete(oldCodeBuffer);
            NativeMethods.delete(newCodeBuffer);
            NativeMethods.delete(variantBuffer);
            return result;
        }

        public MemoryStream CheckAndRelockVariant(MemoryStream lockData, ICollection<byte> oldProtectionCode, ICollection<byte> newProtectionCode, MemoryStream oldVariant, MemoryStream newVariant)
        {
            // Forwards null for the last two arguments of the longer overload.
            return this.CheckAndRelockVariant(lockData, oldProtectionCode, newProtectionCode, oldVariant, newVariant, null, null);
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public unsafe bool CheckDataProtection(MemoryStream protectionCode)
        {
            bool result = false;
            // A null stream returns false without calling native code, whereas
            // CheckSetupProtection throws on null.
            if (protectionCode != null)
            {
                int length = (int)protectionCode.Length;
                byte* buffer = (byte*)NativeMethods.@new((uint)length);
                byte[] bytes = protectionCode.ToArray();
                for (int i = 0; i < bytes.Length; i++)
                {
                    buffer[i] = bytes[i];
                }
                // Data protection uses the same native check as setups, with unprotected data
                // always allowed.
                result = NativeMethods.CheckSetupProtection(m_pHelper, buffer, length, true);
                NativeMethods.delete(buffer);
            }
            return result;
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public unsafe bool CheckFeature(int featureId)
        {
            return NativeMethods.CheckFeature(m_pHelper, featureId);
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public unsafe bool CheckSetupProtection(ICollection<byte> protectionCode, [MarshalAs(UnmanagedType.U1)] bool allowUnprotectedSetups)
        {
            if (protectionCode == null)
            {
                throw new ArgumentNullException("protectionCode");
            }

            int length = protectionCode.Count;
            byte* buffer = (byte*)NativeMethods.@new((uint)length);
            byte* cursor = buffer;
            foreach (byte value in protectionCode)
            {
                *cursor = value;
                cursor++;
            }

            bool result = NativeMethods.CheckSetupProtection(m_pHelper, buffer, length, allowUnprotectedSetups);
            NativeMethods.delete(buffer);
            return result;
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public unsafe bool CanSend(MemoryStream lockData, ICollection<byte> protectionCode, MemoryStream setup)
        {
            if (lockData == null)
            {
                throw new ArgumentNullException("lockData");
            }
            // Unlike the protection code, lock data and setup are required, so they are checked
            // before any native memory is allocated.
            if (setup == null)
            {
                throw new ArgumentNullException("setup");
            }

            int lockLength = (int)lockData.Length;
            int setupLength = (int)setup.Length;
            int codeLength = 0;
            byte* lockBuffer = (byte*)NativeMethods.@new((uint)lockLength);
            byte* setupBuffer = (byte*)NativeMethods.@new((uint)setupLength);
            byte* codeBuffer = null;

            byte[] lockBytes = lockData.ToArray();
            for (int i = 0; i < lockBytes.Length; i++)
            {
                lockBuffer[i] = lockBytes[i];
            }

            if (protectionCode != null)
            {
                codeLength = protectionCode.Count;
                codeBuffer = (byte*)NativeMethods.@new((uint)codeLength);
                byte* cursor = codeBuffer;
                foreach (byte value in protectionCode)
                {
                    *cursor = value;
                    cursor++;
                }
            }

            // The setup bytes are copied only after the protection code, but every buffer is
            // filled before the native call reads them.
            byte[] setupBytes = setup.ToArray();
            for (int i = 0; i < setupBytes.Length; i++)
            {
                setupBuffer[i] = setupBytes[i];
            }

            bool result = NativeMethods.CanSend(m_pHelper, lockBuffer, lockLength, codeBuffer, codeLength, setupBuffer, setupLength);
            NativeMethods.delete(lockBuffer);
            NativeMethods.delete(codeBuffer);
            NativeMethods.delete(setupBuffer);
            return result;
        }

        private unsafe void DisposeInternal()
        {
            // The pointer is cleared after deletion, so calling Dispose twice does not free the
            // helper twice.
            CComponentHelper* helper = m_pHelper;
            if (helper != null)
            {
                NativeMethods.DestroyHelper(helper);
                // DestroyHelper runs before delete because the memory came from @new and was
                // constructed in place by CreateHelper.
                NativeMethods.delete(helper);
                m_pHelper = null;
            }
        }

        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            // There is no finalizer, so the native helper is released only through an explicit
            // Dispose call.
            if (disposing)
            {
                this.DisposeInternal();
            }
        }

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        public unsafe string GetCustomerName()
        {
            char* name = NativeMethods.GetCustomerName(m_pHelper);
            string customerName;
            if (name != null)
            {
                // The native string is copied into a managed string before it is freed, so the
                // returned value does not depend on native memory.
                customerName = new string(name);
                NativeMethods.delete(name);
            }
            else
            {
                // A null native name becomes an empty string, so callers never receive null.
                customerName = string.Empty;
            }
            return customerName;
        }

        public unsafe DongleState GetState()
        {
            // The native return value is cast without any check, so a code outside zero to five
            // becomes an unnamed DongleState value.
            return (DongleState)NativeMethods.GetState(m_pHelper);
        }
    }

    public enum DongleState
    {
        NotPresent = 0,
        Valid = 1,
        Invalid = 2,
        Expired = 3,
        Corrupt = 4,
        Error = 5
    }
}
