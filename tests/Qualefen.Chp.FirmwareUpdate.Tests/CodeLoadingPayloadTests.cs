using System.Collections.Generic;
using System.IO;
using Qualefen.Chp.CodePackage;
using Qualefen.Chp.Communication.Connectivity;
using Xunit;

namespace Qualefen.Chp.FirmwareUpdate.Tests
{
    public class CodeLoadingPayloadTests
    {
        sealed class ReportedComponent : IFirmwareUpdateDeviceComponent
        {
            public string Name { get; set; }
            public string VersionDescription { get; set; }
            public System.Version Version { get; set; }
        }

        static bool Verify(ReportedComponent reported, List<string> errors)
        {
            var payload = new CodeLoadingPayload(new CodeFile { DisplayName = "Main", Path = "Main.bin" }, new MemoryStream(new byte[] { 1 }),
                new[] { new ComponentVersion("Main", null, "Main 2.1", null) });
            return payload.VerifyDeviceComponents(new[] { reported }, "Car", "ValidatingFileVersion", errors);
        }

        [Fact]
        public void DeviceComponentsAreCheckedByNumberFirstThenByDescription()
        {
            // A box description may extend the package's after a space; any other difference fails.
            Assert.True(Verify(new ReportedComponent { Name = "Main", VersionDescription = "Main 2.1 (build 7)" }, null));
            Assert.False(Verify(new ReportedComponent { Name = "Main", VersionDescription = "Main 2.10" }, null));

            var errors = new List<string>();
            Assert.False(Verify(new ReportedComponent { Name = "Main", VersionDescription = "Main 2.1", Version = new System.Version(2, 1) }, errors));
            Assert.Equal("Version of code after successful update is different from expected version.", Assert.Single(errors));
        }
    }
}
