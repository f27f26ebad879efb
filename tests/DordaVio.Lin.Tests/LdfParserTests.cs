using System.IO;
using Xunit;

namespace DordaVio.Lin.Tests
{
	public class LdfParserTests
	{
		private const string s_ldf = @"LIN_description_file;
LIN_protocol_version = ""2.1"";
LIN_language_version = ""2.1"";
LIN_speed = 19.2 kbps;

Nodes {
  Master: Ecu, 5 ms, 0.1 ms;
  Slaves: Door;
}

Signals {
  Speed: 8, 0, Ecu, Door;
  Lock: 1, 0, Door, Ecu;
}

Frames {
  EcuFrame: 0x10, Ecu, 2 {
    Speed, 0;
  }
  DoorFrame: 0x11, Door, 1 {
    Lock, 0;
  }
}

Node_attributes {
}

Schedule_tables {
  Normal {
    EcuFrame delay 10 ms;
    DoorFrame delay 10 ms;
  }
}
";

		private static string Write(string text)
		{
			var path = Path.GetTempFileName();
			File.WriteAllText(path, text);
			return path;
		}

		[Fact]
		public void ParsesNodesSignalsAndFrames()
		{
			var file = LdfParser.Parse(Write(s_ldf));

			Assert.Equal(19.2, file.LinSpeedKbps);
			Assert.Equal(5.0, file.TimebaseMs);
			Assert.Equal(2, file.Frames.Count);
			Assert.Equal(0x10, file.Frames["EcuFrame"].Id);
			Assert.Equal("Door", file.Frames["DoorFrame"].PublishedBy);
			Assert.Equal(0, file.Frames["EcuFrame"].Signals["Speed"]);
			Assert.Equal(2, file.ScheduleTables["Normal"].Entries.Count);
			Assert.Equal(new[] { "Lock", "Speed" }, new System.Collections.Generic.SortedSet<string>(file.Signals.Keys));
		}

		[Fact]
		public void NodeAttributeAfterConfigurableFramesIsRead()
		{
			var file = LdfParser.Parse(Write(s_ldf.Replace("Node_attributes {", @"Node_attributes {
  Door {
    LIN_protocol = ""2.1"";
    configured_NAD = 0x02;
    product_id = 0x1E, 0x1, 0;
    configurable_frames {
      DoorFrame;
    }
    response_tolerance = 38 %;
  }")));

			Assert.Equal(38.0, file.Nodes["Door"].ResponseTolerancePerc);
		}

		[Fact]
		public void ArrayInitialValueIsPackedFromItsHexBytes()
		{
			var file = LdfParser.Parse(Write(s_ldf.Replace("  Lock: 1, 0, Door, Ecu;", "  Lock: 1, 0, Door, Ecu;\n  Serial: 16, {0x12, 0x34}, Ecu, Door;")));

			Assert.Equal(0x1234UL, file.Signals["Serial"].InitialValue);
		}

		[Fact]
		public void SignalWithABracedInitialValueIsAnArray()
		{
			var file = LdfParser.Parse(Write(s_ldf.Replace("  Lock: 1, 0, Door, Ecu;", "  Lock: 1, 0, Door, Ecu;\n  Serial: 16, {18, 52}, Ecu, Door;")));

			Assert.Equal(LdfSignalType.Array, file.Signals["Serial"].SignalType);
		}

		[Fact]
		public void ErrorLineIsReportedWithItsNumber()
		{
			// The second frame names a publisher that is not a node (line 20).
			var path = Write(s_ldf.Replace("DoorFrame: 0x11, Door, 1", "DoorFrame: 0x11, Window, 1"));

			var error = Assert.Throws<LdfParseException>(() => LdfParser.Parse(path));
			Assert.Equal(20, error.LineNumber);
		}

		[Fact]
		public void MissingFileIsAParseError()
		{
			Assert.Throws<LdfParseException>(() => LdfParser.Parse(Path.Combine(Path.GetTempPath(), "no-such-file.ldf")));
		}
	}
}
