/*
 * Wraps a native component helper held in m_pHelper and answers protection, feature, variant, send
 * and dongle-state queries by calling into NativeMethods. Most methods follow one pattern:
 * allocate native buffers with NativeMethods.@new, copy the managed bytes into them, make one
 * native call, then free the buffers with NativeMethods.delete before returning. Every query
 * passes m_pHelper, and Destroy frees that helper and nulls the field. So these methods depend on
 * the helper having been created first and not yet destroyed.
 */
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
        // Methods
        [return: MarshalAs(UnmanagedType.U1)]
        public unsafe bool CanChangeVariant(ICollection<byte> oldProtectionCode, ICollection<byte> newProtectionCode)
        {
            // A null collection leaves its length at 0 and its buffer at null, and the native call
            // receives that pair unchanged.
            int oldCodeLength = 0;
            int newCodeLength = 0;
            byte* oldCodeBuffer = null;
            byte* newCodeBuffer = null;

            if (oldProtectionCode != null)
            {
                oldCodeLength = oldProtectionCode.Count;
                // The buffer is sized from Count, and the loop then writes one byte per enumerated
                // element. For example, a collection {1, 2, 3} gives a 3-byte native buffer
                // holding 1, 2, 3.
                oldCodeBuffer = (byte*)NativeMethods.@new((uint)oldCodeLength);
                byte* cursor = oldCodeBuffer;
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

            // The copies exist only for the duration of this call, because both buffers are freed
            // as soon as it returns.
            bool result = NativeMethods.CanChangeVariant(m_pHelper, oldCodeBuffer, oldCodeLength, newCodeBuffer, newCodeLength);
            NativeMethods.delete(oldCodeBuffer);
            NativeMethods.delete(newCodeBuffer);
            return result;
        }

        /// <summary>
        /// Checks that the setup may move from the old protection code to the new one (null: no
        /// variant) and returns the new lock manager data, or null when that is refused.
        /// </summary>
        public unsafe MemoryStream CheckAndRelockVariant(ICollection<byte> oldProtectionCode, ICollection<byte> newProtectionCode, MemoryStream variant)
        {
            int oldCodeLength, newCodeLength, variantLength, resultLength;
            byte* oldCodeBuffer = CopyToNative(oldProtectionCode, out oldCodeLength);
            byte* newCodeBuffer = CopyToNative(newProtectionCode, out newCodeLength);
            byte* variantBuffer = CopyToNative(variant, out variantLength);
            // The native call reports the size of the buffer it returns through &resultLength, and
            // TakeFromNative turns that pointer and length into the returned stream.
            byte* result = NativeMethods.CheckAndRelockVariant(m_pHelper, oldCodeBuffer, oldCodeLength, newCodeBuffer, newCodeLength, variantBuffer, variantLength, &resultLength);
            NativeMethods.delete(oldCodeBuffer);
            NativeMethods.delete(newCodeBuffer);
            NativeMethods.delete(variantBuffer);
            return TakeFromNative(result, resultLength);
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public unsafe bool CheckDataProtection(MemoryStream protectionCode)
        {
            // A null stream yields false without reaching native code, unlike
            // CheckSetupProtection, which throws.
            bool result = false;
            if (protectionCode != null)
            {
                // ToArray copies the whole stream regardless of its current Position, so the
                // copied bytes match Length.
                int length = (int)protectionCode.Length;
                byte* buffer = (byte*)NativeMethods.@new((uint)length);
                byte[] bytes = protectionCode.ToArray();
                for (int i = 0; i < bytes.Length; i++)
                {
                    buffer[i] = bytes[i];
                }
                // This makes the method the stream-based form of CheckSetupProtection with
                // allowUnprotectedSetups fixed to true.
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
            // A protection code is mandatory here, whereas the variant methods accept null as "no
            // code".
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
            // Lock data and setup are required, but the protection code is optional and becomes a
            // null buffer with length 0 when absent.
            if (lockData == null)
            {
                throw new ArgumentNullException("lockData");
            }
            if (setup == null)
            {
                throw new ArgumentNullException("setup");
            }

            int lockLength = (int)lockData.Length;
            int setupLength = (int)setup.Length;
            int codeLength = 0;
            // Both stream buffers are allocated from the stream lengths before any copying takes
            // place.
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

            byte[] setupBytes = setup.ToArray();
            for (int i = 0; i < setupBytes.Length; i++)
            {
                setupBuffer[i] = setupBytes[i];
            }

            // The three buffers are passed as pointer/length pairs in the order lock data,
            // protection code, setup, and all three are released after the call.
            bool result = NativeMethods.CanSend(m_pHelper, lockBuffer, lockLength, codeBuffer, codeLength, setupBuffer, setupLength);
            NativeMethods.delete(lockBuffer);
            NativeMethods.delete(codeBuffer);
            NativeMethods.delete(setupBuffer);
            return result;
        }

        private unsafe void Destroy()
        {
            // The manufacturer information belongs to this manager, not to its wrappers.
            ReleaseManufacturerInformation();

            CComponentHelper* helper = m_pHelper;
            if (helper != null)
            {
                NativeMethods.DestroyHelper(helper);
                // DestroyHelper runs before delete because the memory came from @new and was
                // constructed in place by ConstructComponentHelper.
                NativeMethods.delete(helper);
                // Clearing the field makes a repeated Destroy skip this block instead of
                // destroying the same helper twice.
                m_pHelper = null;
            }
        }

        public unsafe string GetCustomerName()
        {
            // The returned characters are read up to their terminating null into a managed string,
            // and the native copy is then deleted.
            char* name = NativeMethods.GetCustomerName(m_pHelper);
            string customerName;
            if (name != null)
            {
                customerName = new string(name);
                NativeMethods.delete(name);
            }
            else
            {
                // A null native result is reported as an empty name rather than null.
                customerName = string.Empty;
            }
            return customerName;
        }

        public unsafe DongleState GetState()
        {
            // The native integer state is cast directly to DongleState, so its values must match
            // the enum's members.
            return (DongleState)NativeMethods.GetState(m_pHelper);
        }
    }
}
