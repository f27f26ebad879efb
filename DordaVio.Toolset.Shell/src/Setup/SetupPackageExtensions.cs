/*
 * Extension methods on a setup file path that change, remove or re-lock the security variant
 * stored in the setup file. Each operation reads the file's current protection code through
 * SetupPackage and passes the old code, and sometimes a new one, to ComponentManager.Instance.
 * That call returns a fresh lock-data stream, or null to refuse. Only a non-null stream is written
 * back with SetLockingInformation, under either the Variant or the Setup lock type. Variant
 * changes can also be allowed without a license, by comparing the two variants' tokens in
 * CapabilitiesTokenCache.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using DordaVio.Toolset.Components;
using DordaVio.Toolset.Metadata;
using DordaVio.Toolset.Setups;

namespace DordaVio.Toolset.Shell.Setup
{
    /// <summary>
    /// Extension methods for the SetupPackage class.
    /// </summary>
    public static class SetupPackageExtensions
    {
        /// <summary>
        /// Determines whether the specified setup file can change to the given variant.
        /// </summary>
        /// <param name="setupFilePath">The setup file path.</param>
        /// <param name="protectionCode">Byte collection containing decrypted license, serial number, etc.</param>
        /// <returns>
        ///   <c>true</c> if this instance can change variant; otherwise, <c>false</c>.
        /// </returns>
        public static bool CanChangeVariant(this string setupFilePath,
            ICollection<byte> protectionCode)
        {
            // The protection code currently stored in the setup file is the "old" side of the
            // comparison; the caller's code is the requested one.
            ICollection<byte> oldProtectionCode
                = SetupPackage.GetProtectionCode(setupFilePath);

            // The decision is left entirely to ComponentManager, which compares the stored code
            // with the requested one.
            return ComponentManager.Instance.CanChangeVariant(oldProtectionCode, protectionCode);
        }

        /// <summary>
        /// Determines whether the specified setup file can change to the given variant.
        /// </summary>
        /// <param name="setupFilePath">The setup file path.</param>
        /// <param name="protectionCode">Byte collection containing decrypted license, serial number, etc.</param>
        /// <returns>
        ///   <c>true</c> if this instance can change variant; otherwise, <c>false</c>.
        /// </returns>
        public static bool CanChangeVariant(this string setupFilePath,
            ICollection<byte> protectionCode,
            string metadataName,
            string currentVariantName,
            string targetVariantName,
            Version currentVariantVersion,
            Version targetVariantVersion)
        {
            // The license check runs first; the catalog-based check is only consulted when it
            // returns false, so either one succeeding allows the change.
            return CanChangeVariant(setupFilePath, protectionCode)
                || CanChangeVariantWithoutLicense(metadataName, currentVariantName, targetVariantName, currentVariantVersion, targetVariantVersion);
        }

        /// <summary>
        /// Allows a change when both variants are known in the token cache and are compatible. They
        /// must agree on whether their encrypted protection codes count as null. They must also
        /// either share a name or have byte-identical codes. For example, A 1.0 to A 2.0 passes
        /// even with different codes, while A 1.0 to B 1.0 passes only if both codes are equal.
        /// </summary>
        private static bool CanChangeVariantWithoutLicense(
            string metadataName,
            string currentVariantName,
            string targetVariantName,
            Version currentVariantVersion,
            Version targetVariantVersion)
        {
            bool r = false;
            // A token matches only when both name and version match; the first such entry for this
            // metadata name is taken.
            CapabilitiesTokenPackage targetToken
                = CapabilitiesTokenCache.Instance.GetVariants(metadataName).FirstOrDefault(v => v.VariantName == targetVariantName && v.VariantVersion == targetVariantVersion);

            // An unknown target variant leaves r false, so the method returns false without
            // looking up the current variant.
            if (targetToken != null)
            {
                CapabilitiesTokenPackage currentToken
                   = CapabilitiesTokenCache.Instance.GetVariants(metadataName).FirstOrDefault(v => v.VariantName == currentVariantName && v.VariantVersion == currentVariantVersion);

                if (currentToken != null)
                {
                    ICollection<Byte> currentProtectionCode = currentToken.ReadVerifiedVariantProperties().EncryptedProtectionCode;
                    // The flag is true when IsNullProtectionCode reports false; the check below
                    // only needs both flags to agree, so a null code can never pair with a
                    // non-null one.
                    bool currentProtectionIsNull = !SetupPackage.IsNullProtectionCode(currentProtectionCode);
                    ICollection<Byte> targetProtectionCode = targetToken.ReadVerifiedVariantProperties().EncryptedProtectionCode;
                    bool targetProtectionIsNull = !SetupPackage.IsNullProtectionCode(targetProtectionCode);
                    // SequenceEqual compares the codes byte by byte, in order, so the same bytes
                    // in a different order do not match.
                    r = currentProtectionIsNull == targetProtectionIsNull
                        && (currentVariantName == targetVariantName
                            || currentProtectionCode.SequenceEqual(targetProtectionCode)
                            );
                }
            }

            return r;
        }

        /// <summary>
        /// With a null token nothing is read: both the returned info and oldProtectionCode stay
        /// null, and the callers then treat the change as failed.
        /// </summary>
        private static SetupLockingInformation GetSecurityInfo(string setupFilePath, CapabilitiesTokenPackage token, out ICollection<Byte> oldProtectionCode)
        {
            SetupLockingInformation securityInfo = null;
            oldProtectionCode = null;

            if (token != null)
            {
                securityInfo = SetupPackage.GetLockingInformation(setupFilePath, LockType.Variant);
                oldProtectionCode = SetupPackage.GetProtectionCode(setupFilePath);
            }

            return securityInfo;
        }

        /// <summary>
        /// Convenience overload that passes no current variant name.
        /// </summary>
        private static MemoryStream GenerateLockDataAndProtectionCode(string setupFilePath, CapabilitiesTokenPackage token, out ICollection<Byte> protectionCode)
        {
            return GenerateLockDataAndProtectionCode(setupFilePath, token, null, out protectionCode);
        }

        private static MemoryStream GenerateLockDataAndProtectionCode(string setupFilePath, CapabilitiesTokenPackage token, string currentVariantName, out ICollection<Byte> protectionCode)
        {
            MemoryStream lockData;
            ICollection<Byte> oldProtectionCode
                = SetupPackage.GetProtectionCode(setupFilePath);

            // The whole token is streamed into memory so ComponentManager can build the new
            // variant lock data from it together with both protection codes.
            using (MemoryStream innerTokenStream = new MemoryStream())
            {
                token.CopyTo(innerTokenStream);

                protectionCode = token.ReadVerifiedVariantProperties().EncryptedProtectionCode;

                // A null result means ComponentManager refused the relock; callers then leave the
                // file unchanged.
                lockData = ComponentManager.Instance.CheckAndRelockVariant(oldProtectionCode, protectionCode, innerTokenStream);
            }

            return lockData;
        }

        /// <summary>
        /// Changes the security variant of a setup file.
        /// </summary>
        /// <param name="setupFilePath">The setup file path.</param>
        /// <param name="token">The capabilities token of the target variant.</param>
        /// <returns>
        ///   <c>true</c> if the change is successfull; otherwise, <c>false</c>.
        /// </returns>
        public static bool ChangeVariant(this string setupFilePath, CapabilitiesTokenPackage token)
        {
            // Stays false unless both the setup lock and the variant lock data were produced.
            bool r = false;

            ICollection<byte> oldProtectionCode;

            using (SetupLockingInformation securityInfo = GetSecurityInfo(setupFilePath, token, out oldProtectionCode))
            {
                if (securityInfo != null)
                {
                    ICollection<Byte> protectionCode;

                    using (MemoryStream lockData = GenerateLockDataAndProtectionCode(setupFilePath, token, out protectionCode))
                    {
                        if (lockData != null)
                        {
                            bool lockValid = true;

                            // A setup file may also carry a Setup lock tied to the protection
                            // code, so that lock is moved to the new code before the variant
                            // itself is swapped.
                            using (SetupLockingInformation lockInfo = SetupPackage.GetLockingInformation(setupFilePath, LockType.Setup))
                            {
                                if (lockInfo != null && lockInfo.LockData != null)
                                {
                                    // Once Setup lock data exists, the change proceeds only if
                                    // Unlock succeeds; a file without Setup lock data keeps
                                    // lockValid true.
                                    lockValid = false;

                                    // The Setup lock is rebuilt from the old code to the new code,
                                    // so it stays readable after the variant changes.
                                    using (MemoryStream newLockData = ComponentManager.Instance.Unlock(lockInfo.LockData, oldProtectionCode, protectionCode, lockInfo.Data))
                                    {
                                        if (newLockData != null)
                                        {
                                            SetupPackage.SetLockingInformation(setupFilePath, LockType.Setup, newLockData);
                                            lockValid = true;
                                        }
                                    }
                                }
                            }

                            // If the Setup lock could not be moved, neither the variant nor its
                            // lock data is written. The Setup lock is left as it was, because it
                            // is only rewritten when Unlock succeeds.
                            if (lockValid)
                            {
                                // The token is stored before the matching Variant lock data, so
                                // both describe the new variant when the method returns true.
                                SetupPackage.SetVariant(setupFilePath, token);
                                SetupPackage.SetLockingInformation(setupFilePath, LockType.Variant, lockData);
                                r = true;
                            }
                        }
                    }
                }
            }

            return r;
        }

        /// <summary>
        /// Changes the security variant of a setup file.
        /// </summary>
        /// <param name="setupFilePath">The setup file path.</param>
        /// <param name="token">The capabilities token of the target variant.</param>
        /// <returns>
        ///   <c>true</c> if the change is successfull; otherwise, <c>false</c>.
        /// </returns>
        internal static bool ChangeVariantWithoutLicense(this string setupFilePath, CapabilitiesTokenPackage token)
        {
            bool r = false;

            ICollection<byte> oldProtectionCode;

            using (SetupLockingInformation securityInfo = GetSecurityInfo(setupFilePath, token, out oldProtectionCode))
            {
                string deviceName;
                // The device name from the metadata serves as the key for the token cache lookup
                // in the license-free check.
                using (MetadataPackage metadata = MetadataPackage.OpenRead(setupFilePath))
                {
                    deviceName = metadata.DeviceName;
                }

                Version currentVariantVersion;
                // The name and version of the variant now in the file are the "current" side of
                // the comparison with the target token.
                string currentVariantName = SetupPackage.GetVariantNameAndVersion(setupFilePath, out currentVariantVersion);

                // The file's own stored protection code is passed as the code to check. The
                // six-argument overload then falls back to comparing the two variants' tokens in
                // the cache.
                if (CanChangeVariant(setupFilePath, oldProtectionCode, deviceName, currentVariantName, token.VariantName, currentVariantVersion, token.VariantVersion))
                {
                    if (securityInfo != null)
                    {
                        ICollection<Byte> protectionCode;

                        // Unlike ChangeVariant, this path does not move a Setup lock; only the
                        // Variant lock data is regenerated.
                        using (MemoryStream lockData = GenerateLockDataAndProtectionCode(setupFilePath, token, currentVariantName, out protectionCode))
                        {
                            if (lockData != null)
                            {
                                SetupPackage.SetVariant(setupFilePath, token);
                                SetupPackage.SetLockingInformation(setupFilePath, LockType.Variant, lockData);
                                r = true;
                            }
                        }
                    }
                }
            }

            return r;
        }

        /// <summary>
        /// Removes the variant from the specified setup file.
        /// </summary>
        /// <param name="setupFilePath">The setup file path.</param>
        public static void RemoveVariant(this string setupFilePath)
        {
            ICollection<byte> oldProtectionCode
                = SetupPackage.GetProtectionCode(setupFilePath);

            // A null new code and a null token stream ask ComponentManager for lock data that
            // describes a file with no variant.
            using (MemoryStream lockData = ComponentManager.Instance.CheckAndRelockVariant(oldProtectionCode, null, null))
            {
                if (lockData != null)
                {
                    // The variant is removed and its lock data rewritten only when
                    // ComponentManager returned data; otherwise the file is left as it was, with
                    // no result reported.
                    SetupPackage.RemoveVariant(setupFilePath);
                    SetupPackage.SetLockingInformation(setupFilePath, LockType.Variant, lockData);
                }
            }
        }

        /// <summary>
        /// Locks the specified setup file.
        /// </summary>
        /// <param name="setupFilePath">The setup file path.</param>
        /// <returns>
        ///   <c>true</c> if the lock is successfull; otherwise, <c>false</c>.
        /// </returns>
        public static bool Lock(string setupFilePath)
        {
            // Returns false when the file has no Setup lock information or when ComponentManager
            // refuses to produce lock data.
            bool r = false;

            using (SetupLockingInformation lockInfo
                = SetupPackage.GetLockingInformation(setupFilePath, LockType.Setup))
            {
                // Without Setup lock information there is nothing to re-lock, and the file is not
                // touched.
                if (lockInfo != null)
                {
                    ICollection<byte> protectionCode
                        = SetupPackage.GetProtectionCode(setupFilePath);

                    //Re-lock the file with the same protection code
                    using (MemoryStream lockData
                        = ComponentManager.Instance.Lock(lockInfo.LockData, protectionCode, lockInfo.Data))
                    {
                        if (lockData != null)
                        {
                            SetupPackage.SetLockingInformation(setupFilePath, LockType.Setup, lockData);
                            r = true;
                        }
                    }
                }
            }

            return r;
        }

        /// <summary>
        /// Unlocks the specified setup file.
        /// </summary>
        /// <param name="setupFilePath">The setup file path.</param>
        /// <returns>
        ///   <c>true</c> if the unlock successfull; otherwise, <c>false</c>.
        /// </returns>
        public static bool Unlock(string setupFilePath)
        {
            bool r = false;

            using (SetupLockingInformation lockInfo
                = SetupPackage.GetLockingInformation(setupFilePath, LockType.Setup))
            {
                // Unlocking needs existing lock data as well as the lock information; without
                // either, the method returns false.
                if (lockInfo != null && lockInfo.LockData != null)
                {
                    ICollection<byte> protectionCode
                        = SetupPackage.GetProtectionCode(setupFilePath);

                    // The stored code is passed as both old and new code, so the file's protection
                    // code stays the same and only the lock state changes.
                    using (MemoryStream lockData
                        = ComponentManager.Instance.Unlock(lockInfo.LockData, protectionCode, protectionCode, lockInfo.Data))
                    {
                        if (lockData != null)
                        {
                            SetupPackage.SetLockingInformation(setupFilePath, LockType.Setup, lockData);
                            r = true;
                        }
                    }
                }
            }

            return r;
        }
    }
}
