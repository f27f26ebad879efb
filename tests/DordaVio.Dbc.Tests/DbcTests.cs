using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace DordaVio.Dbc.Tests
{
    public class DbcTests : IDisposable
    {
        // Two messages: an Intel (little endian, @1) unsigned signal and a Motorola (big endian, @0)
        // signed one; the second message's raw ID carries the extended-frame flag.
        private const string s_twoMessages =
@"VERSION ""1.0""

NS_ :
    CM_
    BA_DEF_

BS_:

BU_: Engine Dash

BO_ 100 EngineData: 8 Engine
 SG_ EngineSpeed : 0|16@1+ (0.25,0) [0|16383.75] ""rpm"" Dash

BO_ 2147484160 Temperatures: 4 Engine
 SG_ CoolantTemp : 7|12@0- (0.1,-40) [-40|150] ""degC"" Dash
";

        private readonly List<string> m_files = new List<string>();

        private string WriteFile(string text)
        {
            string path = Path.GetTempFileName();
            m_files.Add(path);
            File.WriteAllText(path, text);
            return path;
        }

        public void Dispose()
        {
            m_files.ForEach(File.Delete);
        }

        private static Signal SignalOf(DbcFile file, uint rawId, string name)
        {
            return file.Messages[rawId].Signals[name];
        }

        [Fact]
        public void Parse_ReadsMessagesAndSignalLayouts()
        {
            var warnings = new List<string>();
            DbcFile file = DbcParser.Parse(WriteFile(s_twoMessages), warnings.Add);

            Assert.Empty(warnings);
            Assert.Equal("1.0", file.Version);
            Assert.Equal(new[] { "Dash", "Engine" }, file.Nodes.Keys.OrderBy(k => k));

            Message engine = file.Messages[100];
            Assert.Equal(100u, engine.CanId);
            Assert.False(engine.IsExtended);
            Assert.Equal(8u, engine.LengthBytes);
            Signal speed = SignalOf(file, 100, "EngineSpeed");
            Assert.Equal(new object[] { 0u, 16u, ByteOrder.LittleEndian, ValueType.Unsigned, 0.25, 0.0, "rpm" },
                new object[] { speed.StartBit, speed.LengthBits, speed.ByteOrder, speed.ValueType, speed.Gain, speed.Offset, speed.UnitString });

            Message temperatures = file.Messages[2147484160];
            Assert.Equal(0x200u, temperatures.CanId);
            Assert.True(temperatures.IsExtended);
            Signal coolant = SignalOf(file, 2147484160, "CoolantTemp");
            Assert.Equal(new object[] { 7u, 12u, ByteOrder.BigEndian, ValueType.Signed, 0.1, -40.0, "degC", -40.0, 150.0 },
                new object[] { coolant.StartBit, coolant.LengthBits, coolant.ByteOrder, coolant.ValueType, coolant.Gain, coolant.Offset, coolant.UnitString, coolant.Min, coolant.Max });
        }

        [Fact]
        public void Parse_LineWithErrorWarnsAndTheRestParses()
        {
            string text = s_twoMessages.Replace(
                " SG_ EngineSpeed",
                " SG_ Broken : 16|8@1+ (1,0)\r\n SG_ EngineSpeed");
            var warnings = new List<string>();

            DbcFile file = DbcParser.Parse(WriteFile(text), warnings.Add);

            Assert.Equal(new[] { "Line 12: Found a signal with insufficient parameters" }, warnings);
            Assert.Equal(new[] { "EngineSpeed" }, file.Messages[100].Signals.Keys);
            Assert.Equal(12u, SignalOf(file, 2147484160, "CoolantTemp").LengthBits);
        }

        [Fact]
        public void Parse_FloatAttributeDefaultWithADotReadsUnderACommaCulture()
        {
            string text = s_twoMessages + @"
BA_DEF_ BO_ ""CycleFactor"" FLOAT 0 10;
BA_DEF_DEF_ ""CycleFactor"" 1.5;
";
            var culture = System.Threading.Thread.CurrentThread.CurrentCulture;
            System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("fr-FR");
            try
            {
                DbcFile file = DbcParser.Parse(WriteFile(text), null);

                Assert.Equal("1.5", file.AttributeDefaults["CycleFactor"]);
            }
            finally
            {
                System.Threading.Thread.CurrentThread.CurrentCulture = culture;
            }
        }

        [Fact]
        public void Parse_MissingSectionThrowsWithItsLine()
        {
            var exception = Assert.Throws<DbcParseException>(
                () => DbcParser.Parse(WriteFile(s_twoMessages.Replace("BS_:", "")), null));

            Assert.Equal("Line 3: Failed to find the BS_: section", exception.Message);
        }

        [Fact]
        public void Write_ParsesBackTheSame()
        {
            DbcFile original = DbcParser.Parse(WriteFile(s_twoMessages), null);
            string written = WriteFile("");

            DbcWriter.Write(written, original);
            var warnings = new List<string>();
            DbcFile reread = DbcParser.Parse(written, warnings.Add);

            Assert.Empty(warnings);
            Assert.Equal(original.Version, reread.Version);
            Assert.Equal(original.Nodes.Keys, reread.Nodes.Keys);
            Assert.Equal(original.Messages.Keys, reread.Messages.Keys);
            foreach (uint id in original.Messages.Keys)
            {
                Message before = original.Messages[id];
                Message after = reread.Messages[id];
                Assert.Equal(new object[] { before.Name, before.CanId, before.IsExtended, before.LengthBytes, before.TransmitterNodeName },
                    new object[] { after.Name, after.CanId, after.IsExtended, after.LengthBytes, after.TransmitterNodeName });
                foreach (Signal s in before.Signals.Values)
                {
                    Signal r = after.Signals[s.Name];
                    Assert.Equal(new object[] { s.StartBit, s.LengthBits, s.ByteOrder, s.ValueType, s.Gain, s.Offset, s.Min, s.Max, s.UnitString, string.Join(",", s.ReceiverNodes) },
                        new object[] { r.StartBit, r.LengthBits, r.ByteOrder, r.ValueType, r.Gain, r.Offset, r.Min, r.Max, r.UnitString, string.Join(",", r.ReceiverNodes) });
                }
            }
        }
    }
}
