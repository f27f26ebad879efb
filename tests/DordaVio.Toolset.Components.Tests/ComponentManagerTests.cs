using System;
using System.IO;
using System.Linq;
using DordaVio.Toolset.Components;
using Xunit;

namespace DordaVio.Toolset.Components.Tests
{
    /// <summary>
    /// The licence manager as a new user meets it: no dongle is plugged in and no licence is installed.
    /// </summary>
    public class ComponentManagerTests
    {
        private static readonly byte[] s_protectionCode = { 0x12, 0x34, 0x56, 0x78 };

        private static MemoryStream Stream(params byte[] bytes)
        {
            return new MemoryStream(bytes);
        }

        [Fact]
        public void GetState_WithoutDongle_IsNotPresent()
        {
            Assert.Equal(DongleState.NotPresent, ComponentManager.Instance.GetState());
            Assert.Equal(string.Empty, ComponentManager.Instance.GetCustomerName());
        }

        [Fact]
        public void Features_WithoutLicence_AreRefused()
        {
            Assert.False(ComponentManager.Instance.CheckFeature(80));
            using (IFeature feature = ComponentManager.Instance.ObtainFeature(80))
            {
                Assert.False(feature.IsLicensed);
            }
        }

        [Fact]
        public void CanSend_RefusesProtectedSetup_AllowsUnprotected()
        {
            ComponentManager manager = ComponentManager.Instance;
            Assert.False(manager.CanSend(Stream(1, 2), s_protectionCode, Stream(3, 4)));
            Assert.True(manager.CanSend(Stream(1, 2), null, Stream(3, 4)));
            Assert.Throws<ArgumentNullException>(() => manager.CanSend(null, s_protectionCode, Stream(3, 4)));
        }

        [Fact]
        public void GetManufacturers_WithoutLicence_IsEmpty()
        {
            Assert.Empty(ComponentManager.Instance.GetManufacturers());
        }

        [Fact]
        public void Protection_UnprotectedPassesOnlyWhereAllowed_ProtectedNever()
        {
            ComponentManager manager = ComponentManager.Instance;
            Assert.True(manager.CheckSetupProtection(new byte[0], true));
            Assert.False(manager.CheckSetupProtection(new byte[0], false));
            Assert.False(manager.CheckSetupProtection(s_protectionCode, true));
            Assert.False(manager.CheckDataProtection(null));
            Assert.False(manager.CheckDataProtection(Stream(s_protectionCode)));
        }

        [Fact]
        public void LockingAndVariants_WithoutLicence_AreRefused()
        {
            ComponentManager manager = ComponentManager.Instance;
            Assert.True(manager.IsLocked(Stream(1), s_protectionCode, Stream(2)));
            Assert.Null(manager.Lock(Stream(1), s_protectionCode, Stream(2)));
            Assert.Null(manager.Unlock(Stream(1), s_protectionCode, s_protectionCode, Stream(2)));
            Assert.Null(manager.CheckAndRelockSetup(Stream(1), s_protectionCode, Stream(2)));
            Assert.Null(manager.CheckAndRelockVariant(s_protectionCode, null, null));
            Assert.False(manager.CanChangeVariant(s_protectionCode, s_protectionCode));
        }

        [Fact]
        public void IsLocked_WithoutLockData_ThrowsArgumentException()
        {
            // The setups list takes an ArgumentException here as a corrupt setup.
            Assert.ThrowsAny<ArgumentException>(() => ComponentManager.Instance.IsLocked(null, s_protectionCode, Stream(2)));
        }
    }
}
