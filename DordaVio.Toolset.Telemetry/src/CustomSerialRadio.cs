using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using DordaVio.Toolset.Telemetry.Properties;

namespace DordaVio.Toolset.Telemetry
{
	/// <summary>
	/// Defines a custom serial telemetry radio.
	/// </summary>
	/// <allowreentrantcalls>false</allowreentrantcalls>
	/// <allowresponseprocessing>false</allowresponseprocessing>
	public class CustomSerialRadio : SerialRadio
	{
		/// <summary>
		/// Initializes a new instance of the CustomSerialRadio class.
		/// </summary>
		internal CustomSerialRadio()
			: base(s_availableBaudRates)
		{
			// These assignments run after the base constructor has received the list of allowed
			// baud rates, so the default rate must be one of them.
			BaudRate = s_defaultBaudRate;
			DataBitCount = s_defaultDataBitCount;
			StopPeriodDuration = s_defaultStopPeriodDuration;
			Parity = s_defaultParity;
		}

		/// <summary>
		/// When overridden in a derived class, this method reads all persistent
		/// data from its source, and updates the values of that object to match.
		/// </summary>
		/// <allowreentrantcalls>false</allowreentrantcalls>
		/// <allowresponseprocessing>false</allowresponseprocessing>
		///
		/// <param name="reader">The binary reader that can be used to retrieve
		/// persistent data.</param>
		protected override void Deserialize(BinaryReader reader)
		{
			// Unlike the other radios, this method does not check the reader for null; a null
			// reader fails on this first read.
			int version = reader.ReadInt32();
			if (version > s_currentVersion)
			{
				throw new PersistenceVersionTooNewException(
					Resources.PersistenceVersionTooNew);
			}

			// The base serial settings are read first to match the order Serialize writes them;
			// reading the four fields in a different order would misread the stream.
			base.Deserialize(reader);
			// The stored settings replace the defaults set by the constructor.
			BaudRate = reader.ReadInt32();
			DataBitCount = reader.ReadEnum<SerialPortDataBitCount>();
			StopPeriodDuration = reader.ReadEnum<StopBits>();
			Parity = reader.ReadEnum<Parity>();
		}

		/// <summary>
		/// When overridden in a derived class, this method writes all
		/// persistent data to its target.
		/// </summary>
		/// <allowreentrantcalls>false</allowreentrantcalls>
		/// <allowresponseprocessing>false</allowresponseprocessing>
		///
		/// <param name="writer">The binary writer that can be used to store
		/// persistent data.</param>
		protected override void Serialize(BinaryWriter writer)
		{
			// GsmSerialRadio calls this method through base, so its stream contains this version
			// prefix and these four fields before its own data.
			writer.Write(s_currentVersion);
			base.Serialize(writer);
			writer.Write(BaudRate);
			// The enum values are written through the writer's enum overloads and must be read
			// back with ReadEnum of the same types.
			writer.Write(DataBitCount);
			writer.Write(StopPeriodDuration);
			writer.Write(Parity);
		}

		/// <summary>
		/// Gets or sets the transmission rate of data over the serial port.
		/// </summary>
		///
		/// <value>The physical baud rate of the serial connection.</value>
		///
		/// <remarks>Typical values are 1200, 2400, 4800, 9600, 19200, 38400, 57600
		/// and 115200.</remarks>
		public new int BaudRate
		{
			get { return base.BaudRate; }
			set { base.BaudRate = value; }
		}

		/// <summary>
		/// Gets or sets the number of data bits used on the serial port.
		/// </summary>
		///
		/// <value>One of the <see
		/// cref="SerialPortDataBitCount"/> values representing the
		/// data bits (5, 6, 7, or 8) or
		/// <see cref="SerialPortDataBitCount.Default"/>.</value>
		public new SerialPortDataBitCount DataBitCount
		{
			get { return base.DataBitCount; }
			set { base.DataBitCount = value; }
		}

		/// <summary>
		/// Gets or sets the number of stop bits used on the serial port.
		/// </summary>
		///
		/// <value>One of the <see
		/// cref="System.IO.Ports.StopBits"/> values representing the
		/// number of stop bits used (1, 1.5, or 2), or the value <see
		/// cref="System.IO.Ports.StopBits.None"/> if stop bits are
		/// not to be used.</value>
		public new StopBits StopPeriodDuration
		{
			get { return base.StopPeriodDuration; }
			set { base.StopPeriodDuration = value; }
		}

		/// <summary>
		/// Gets or sets the protocol used for parity checking.
		/// </summary>
		///
		/// <value>One of the <see
		/// cref="System.IO.Ports.Parity"/> values indicating the parity
		/// bit protocol.</value>
		public new Parity Parity
		{
			get { return base.Parity; }
			set { base.Parity = value; }
		}

		/// <summary>
		/// Returns the type of telemetry generator that should deal with components
		/// of this type.
		/// </summary>
		///
		/// <value>One of the <see cref="Telemetry.SourceType"/> values specifying the
		/// type of telemetry source that this object represents.</value>
		public override SourceType SourceType
		{
			get { return SourceType.CustomSerialRadio; }
		}

		/// <summary>
		/// Gets the suggested default speed the serial port should run at.
		/// </summary>
		/// <value>Default serial port data rate speed.</value>
		public static int DefaultBaudRate
		{
			get { return s_defaultBaudRate; }
		}

		/// <summary>
		/// Gets the suggested default number of data bits per byte for the serial
		/// port.
		/// </summary>
		/// <value>Default serial port data bit count.</value>
		public static SerialPortDataBitCount DefaultDataBitCount
		{
			get { return s_defaultDataBitCount; }
		}

		/// <summary>
		/// Gets the suggested default number of stop bits per byte for the serial
		/// port.
		/// </summary>
		/// <value>Serial port stop period.</value>
		public static StopBits DefaultStopPeriodDuration
		{
			get { return s_defaultStopPeriodDuration; }
		}

		/// <summary>
		/// Gets the suggested default parity calculation mode for the serial port.
		/// </summary>
		/// <value>Serial port parity calculation mode.</value>
		public static Parity DefaultParity
		{
			get { return s_defaultParity; }
		}

		/// <summary>
		/// Gets the full list of possible baud rate values.
		/// </summary>
		///
		/// <value>List of legal port speed values.</value>
		///
		/// <returns>The list of legal baud rate values.</returns>
		public static IEnumerable<int> PossibleBaudRates
		{
			get { return s_availableBaudRates; }
		}

		/// <summary>
		/// Baud rates available on this type.
		/// </summary>
		private static readonly int[] s_availableBaudRates = new int[]
			{ 300, 600, 1200, 2400, 4800, 9600, 19200, 38400, 57600, 115200,
				230400, 460800 };

		/// <summary>
		/// The current version number of this class.
		/// </summary>
		private const int s_currentVersion = 1;

		/// <summary>
		/// The default baud rate, which is 19,200 bits per second.
		/// </summary>
		private const int s_defaultBaudRate = 19200;

		/// <summary>
		/// The standard data bit count, which is 8.
		/// </summary>
		private const SerialPortDataBitCount s_defaultDataBitCount =
			SerialPortDataBitCount.Eight;

		/// <summary>
		/// The standard stop bit value, which is 1.
		/// </summary>
		private const StopBits s_defaultStopPeriodDuration = StopBits.One;

		/// <summary>
		/// The standard parity checking, which is None.
		/// </summary>
		private const Parity s_defaultParity = Parity.None;
	}
}
