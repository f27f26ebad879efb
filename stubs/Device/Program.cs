// A stand-in for a data logger on Ethernet, for machines that have none. It is not part of the
// product: it plays the device's side of the project's own protocols (discovery and keep-alive,
// OS utility messages, data sets, offload, background outing summary, code load by TFTP),
// reading and writing them with the message classes of Qualefen.Chp.Communication (003) and
// DordaVio.CodeLoading (011). It binds only the loopback address it is given, so several can run
// at once and the machine's network is never touched. Only its identity is fixed in advance (the
// settings below); every answer comes from the request and from what it holds in memory.
//
//   mono Device.exe 127.0.0.2 [Setting=value ...]     e.g. Name=Car2 SerialNumber=42 IsLittleEndian=true
//
// From tests: using (DeviceStandIn.Start(IPAddress.Parse("127.0.0.2"))) { ... }
//
// Code files. The stand-in programs only a code file in a layout of its own, whatever its name
// or section, and then reports the version that the code holds (GetVersionRequest), as a device
// reports the version of the code it was loaded with:
//   bytes 0-3   the ASCII mark "SIFW"
//   bytes 4-7   the product number that the code programs, 32-bit big-endian (e.g. 7)
//   bytes 8-11  its version, 32-bit big-endian, as GetVersionResponse carries it: 0xP0MMmmpp,
//               a prefix digit P, then major, minor and patch bytes (0x10010300 is "1 1.3.0")
//   bytes 12-   the code itself, any bytes
// e.g. printf 'SIFW\x00\x00\x00\x07\x10\x01\x03\x00' > Main.bin; cat code.bin >> Main.bin
// Any other file is received but not programmed: the code load fails (NoExecute) and the device
// keeps the versions it had. Until a code load, it reports the versions of its ProductVersions setting.

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading;

namespace Stubs.Device
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            IPAddress address;
            if (args.Length == 0 || !IPAddress.TryParse(args[0], out address) || !IPAddress.IsLoopback(address))
            {
                Console.Error.WriteLine("Usage: Device.exe 127.0.0.x [Setting=value ...]");
                Console.Error.WriteLine("Settings: " + string.Join(", ", typeof(DeviceSettings).GetProperties().Select(p => p.Name)));
                return 2;
            }

            var stop = new ManualResetEvent(false);
            Console.CancelKeyPress += (sender, e) => { e.Cancel = true; stop.Set(); };
            using (DeviceStandIn.Start(address, DeviceSettings.Parse(args.Skip(1)), Console.Out))
            {
                stop.WaitOne();
            }
            return 0;
        }
    }

    /// <summary>
    /// The device's identity and ports. Each can be given on the command line as Name=value.
    /// </summary>
    public sealed class DeviceSettings
    {
        public string Name { get; set; } = "StandIn";
        public int SerialNumber { get; set; } = 1001;
        public string MetafileName { get; set; } = "StandIn";
        public int MetafileVersion { get; set; } = 1;
        public string DeviceType { get; set; } = "StandIn";
        /// <summary>Reported in a variant record when set.</summary>
        public string Variant { get; set; }
        public string OSVersion { get; set; } = "1.0.0";
        public string BootVersion { get; set; } = "1.0.0";
        public string ApplicationVersion { get; set; } = "1.0.0";
        /// <summary>Answer to GetVersionRequest until a code load sets its product's version from the code: product:version pairs, e.g. "1:0x10010000,2:0x10020300".</summary>
        public string ProductVersions { get; set; } = "1:0x10010000";
        /// <summary>The setup the device holds when started; a setup sent to it (see SetupGuidDataSet) replaces it at the next reset.</summary>
        public Guid SetupIdentifier { get; set; }
        /// <summary>The data set whose 16 bytes (Guid.ToByteArray) name the setup stored; read at each reset, as a device starts the setup it holds.</summary>
        public string SetupGuidDataSet { get; set; } = "Setup.guid";
        /// <summary>Byte order of every message; it picks the discovery port (50001 little, 50000 and 13000 big).</summary>
        public bool IsLittleEndian { get; set; }
        /// <summary>UDP port of the OS utility messages and TCP port of the data sets.</summary>
        public int OSPort { get; set; } = 50010;
        /// <summary>TCP port of the offload (outing file) service.</summary>
        public int OffloadPort { get; set; } = 50011;
        /// <summary>A folder whose tree (var/log/...) is served as the device's files; none: a small built-in outing.</summary>
        public string OutingFolder { get; set; }
        /// <summary>The flash sections code loads are taken for, comma-separated; none: any. A code load for another section is refused (NoEntity).</summary>
        public string Sections { get; set; }

        public static DeviceSettings Parse(IEnumerable<string> arguments)
        {
            var settings = new DeviceSettings();
            foreach (var argument in arguments)
            {
                var separator = argument.IndexOf('=');
                var property = separator > 0 ? typeof(DeviceSettings).GetProperty(argument.Substring(0, separator), BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase) : null;
                if (property == null)
                {
                    throw new ArgumentException("Unknown setting: " + argument);
                }
                var text = argument.Substring(separator + 1);
                property.SetValue(settings, property.PropertyType == typeof(Guid) ? Guid.Parse(text) : Convert.ChangeType(text, property.PropertyType, CultureInfo.InvariantCulture));
            }
            return settings;
        }
    }
}
