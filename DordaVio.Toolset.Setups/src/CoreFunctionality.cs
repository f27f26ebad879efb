using System;
using System.IO;

namespace DordaVio.Toolset.Setups
{
  /// <summary>
  ///   Describes a core functionality of the toolset in for example protocols.
  /// </summary>
  public class CoreFunctionality : Resource
  {
    /// <summary>
    ///   The current version number of this <see cref="Type" />.
    /// </summary>
    private const int s_currentVersion = 1;

    /// <summary>
    ///   Initializes a new <see cref="CoreFunctionality"/>.
    /// </summary>
    public CoreFunctionality(String name)
      : base(name)
    {
      // An empty name is rejected as well as null, and both cases raise ArgumentNullException
      // rather than ArgumentException.
      if (String.IsNullOrEmpty(name))
        throw new ArgumentNullException("name");
    }

    /// <summary>
    ///   Deserializes the instance from a <see cref="BinaryReader" />.
    /// </summary>
    /// <param name="reader">The <see cref="BinaryReader" /> instance deserialized from.</param>
    protected override void Deserialize(BinaryReader reader)
    {
      if (reader == null)
        throw new ArgumentNullException("reader");

      // The version number leads the record and must be consumed before the base fields. Data from
      // an older or equal version is read on, while a newer version is refused so that fields this
      // version cannot understand are never misread.
      if (reader.ReadInt32() > s_currentVersion)
        throw new PersistenceVersionTooNewException(SetupElement.PersistenceVersionTooNew);

      // Base fields follow the version number, matching the order Serialize writes them in.
      base.Deserialize(reader);
    }

    /// <summary>
    ///   Serializes the instance to a <see cref="BinaryWriter" />.
    /// </summary>
    /// <param name="writer">The <see cref="BinaryWriter" />s instance serialized to.</param>
    protected override void Serialize(BinaryWriter writer)
    {
      if (writer == null)
        throw new ArgumentNullException("writer");

      // The version is written first so Deserialize can check it before reading anything else.
      // Raise s_currentVersion whenever the written layout changes.
      writer.Write(s_currentVersion);
      base.Serialize(writer);
    }

    /// <summary>
    ///   Alarms the black box of the device.
    /// </summary>
    public static readonly string Alarms = Properties.Resources.AlarmsCoreFunctionality;

    /// <summary>
    ///   ButtonS
    /// </summary>
    public static readonly string Buttons = Properties.Resources.ButtonsCoreFunctionality;

    /// <summary>
    ///   period of time to wait after a can packet timed out
    /// </summary>
    public static readonly string CanPacketTimeoutCompiler = Properties.Resources.CanPacketTimeoutCompilerCoreFunctionality;

    /// <summary>
    ///   period of time to wait after a can packet timed out
    /// </summary>
    public static readonly string CanPacketTimeoutProvider = Properties.Resources.CanPacketTimeoutProviderCoreFunctionality;

    /// <summary>
    ///   decodes a value from a Controller Area Network telegram.
    /// </summary>
    public static readonly string CanStreamDecode = Properties.Resources.CanStreamDecodeCoreFunctionality;

    /// <summary>
    ///   encodes a value into a Controller Area Network telegram.
    /// </summary>
    public static readonly string CanStreamEncode = Properties.Resources.CanStreamEncodeCoreFunctionality;

    /// <summary>
    ///   The name of the <see cref="Channel" /> core functionality.
    /// </summary>
    public static readonly string Channels = Properties.Resources.ChannelsCoreFunctionality;

    /// <summary>
    ///   Events
    /// </summary>
    public static readonly string Events = Properties.Resources.EventsCoreFunctionality;

    /// <summary>
    ///   Leds
    /// </summary>
    public static readonly string Leds = Properties.Resources.LedsCoreFunctionality;

    /// <summary>
    ///   Latches
    /// </summary>
    public static readonly string Latches = Properties.Resources.LatchesCoreFunctionality;

    /// <summary>
    ///   1-dimensional to 2-dimensional lookup of values subject to calibration via a lookup table
    /// </summary>
    public static readonly string LookupTables = Properties.Resources.LookupTablesCoreFunctionality;

    /// <summary>
    ///   The name of the <see cref="MathematicalChannel" /> core functionality.
    /// </summary>
    public static readonly string MathChannels = Properties.Resources.MathChannelsCoreFunctionality;

    /// <summary>
    ///   decodes a multiplexed value from a Controller Area Network transmission.
    /// </summary>
    public static readonly string MultiplexedCanStreamDecode = Properties.Resources.MultiplexedCanStreamDecodeCoreFunctionality;

    /// <summary>
    ///   encodes a multiplexed value into a Controller Area Network transmission.
    /// </summary>
    public static readonly string MultiplexedCanStreamEncode = Properties.Resources.MultiplexedCanStreamEncodeCoreFunctionality;

    /// <summary>
    ///   The name of the <see cref="ProtectedChannel" /> core functionality.
    /// </summary>
    public static readonly string ProtectedChannels = Properties.Resources.ProtectedChannelsCoreFunctionality;

    /// <summary>
    ///   decodes a value from a serial transmission.
    /// </summary>
    public static readonly string SerialStreamDecode = Properties.Resources.SerialStreamDecodeCoreFunctionality;

    /// <summary>
    ///   encodes a value into a Controller serial transmission.
    /// </summary>
    public static readonly string SerialStreamEncode = Properties.Resources.SerialStreamEncodeCoreFunctionality;

    /// <summary>
    ///   Statuses of areas of the system
    /// </summary>
    public static readonly string SystemStatuses = Properties.Resources.SystemStatusesCoreFunctionality;

    /// <summary>
    ///   Telemetry
    /// </summary>
    public static readonly string Telemetry = Properties.Resources.TelemetryCoreFunctionality;

    /// <summary>
    ///   accepting an analog voltage input encoded into a can telegram
    /// </summary>
    public static readonly string VirtualAnalogVoltageInputDecodeOverCan = Properties.Resources.VirtualAnalogVoltageInputDecodeOverCanCoreFunctionality;

    /// <summary>
    ///   encoding an analog voltage input accepted by sensor data in a can telegram
    /// </summary>
    public static readonly string VirtualAnalogVoltageInputEncodeOverCan = Properties.Resources.VirtualAnalogVoltageInputEncodeOverCanCoreFunctionality;

    /// <summary>
    ///   accepting an digital level input encoded into a can telegram
    /// </summary>
    public static readonly string VirtualDigitalLevelInputDecodeOverCan = Properties.Resources.VirtualDigitalLevelInputDecodeOverCanCoreFunctionality;

    /// <summary>
    ///   encoding an digital level input accepted by sensor data in a can telegram
    /// </summary>
    public static readonly string VirtualDigitalLevelInputEncodeOverCan = Properties.Resources.VirtualDigitalLevelInputEncodeOverCanCoreFunctionality;

    /// <inheritdoc />
    public sealed override bool IsProtected
    {
      // Core functionalities are never protected, and the sealed override keeps subclasses from
      // changing that.
      get { return false; }
    }

    /// <inheritdoc />
    public override String TypeName
    {
      get { return Properties.Resources.CoreFunctionalityTypeName; }
    }

    /// <summary>
    /// The key carries only the name, so two core functionalities with the same name produce equal
    /// keys as far as this code shows.
    /// </summary>
    protected override ResourceKey CreateResourceKey()
    {
      return new CoreFunctionalityKey(Name);
    }

    /// <summary>
    /// This must name the same type that CreateResourceKey returns, or key type checks will
    /// disagree with the keys actually created.
    /// </summary>
    protected override Type ResourceKeyType
    {
      get { return typeof(CoreFunctionalityKey); }
    }
  }
}
