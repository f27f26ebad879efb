using System.IO;
using System.IO.Ports;
using DordaVio.Toolset.Telemetry.Properties;

namespace DordaVio.Toolset.Telemetry
{
	/// <summary>
	/// Defines a P900 serial telemetry radio.
	/// </summary>
	/// <allowreentrantcalls>false</allowreentrantcalls>
	/// <allowresponseprocessing>false</allowresponseprocessing>
	public sealed class P900SerialRadio : SerialRadio
	{
		/// <summary>Baud rates available on this type.</summary>
		private static readonly int[] s_availableBaudRates = new int[]
			{ 9600, 19200, 38400, 57600, 115200 };

		/// <summary>
		/// Initializes a new instance of the P900SerialRadio class.
		/// </summary>
		internal P900SerialRadio()
			: base(s_availableBaudRates)
		{
			BaudRate = s_defaultBaudRate;
			DataBitCount = s_dataBitCount;
			StopPeriodDuration = s_stopBits;
			Parity = s_parity;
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
			int version = reader.ReadInt32();
			if (version > s_currentVersion)
			{
				throw new PersistenceVersionTooNewException(
					Resources.PersistenceVersionTooNew);
			}

			// The base data is read before the baud rate, matching the order Serialize writes
			// them.
			base.Deserialize(reader);
			// Of the serial settings only the baud rate is persisted; data bits, stop bits and
			// parity always come from the constructor.
			base.BaudRate = reader.ReadInt32();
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
			writer.Write(s_currentVersion);
			base.Serialize(writer);
			// Must stay in step with Deserialize, which reads this value right after the base
			// data.
			writer.Write(BaudRate);
		}

		/// <summary>
		/// Gets or sets the transmission rate of data over the serial port.
		/// </summary>
		///
		/// <value>The physical baud rate of the serial connection.</value>
		///
		/// <remarks>Typical values are 1200, 2400, 4800, 9600, 19200, 38400,
		/// 57600, and 115200.</remarks>
		public new int BaudRate
		{
			get { return base.BaudRate; }
			set { base.BaudRate = value; }
		}

		/// <summary>
		/// Returns the type of telemetry generator that should deal
		/// with components of this type.
		/// </summary>
		///
		/// <value>One of the <see cref="Telemetry.SourceType"/>
		/// values specifying the type of telemetry source that this object
		/// represents.</value>
		public override SourceType SourceType
		{
			get
			{
				return SourceType.P900Radio;
			}
		}

		/// <summary>
		/// The current version number of this class.
		/// </summary>
		private const int s_currentVersion = 1;

		/// <summary>
		/// Suggested baud rate to be used (57600 bps).
		/// </summary>
		private const int s_defaultBaudRate = 57600;

		/// <summary>
		/// Data bit count per frame (8 bits).
		/// </summary>
		private const SerialPortDataBitCount s_dataBitCount =
			SerialPortDataBitCount.Eight;

		/// <summary>
		/// Stop bits should be used to delimit each frame (1 bit).
		/// </summary>
		private const StopBits s_stopBits = StopBits.One;

		/// <summary>
		/// There should be no parity checking on the serial channel.
		/// </summary>
		private const Parity s_parity = Parity.None;

		/// <summary>
		/// Gets the standard baud rate.
		/// </summary>
		///
		/// <value>Standard baud rate for the device.</value>
		public static int StandardBaudRate
		{
			get { return s_defaultBaudRate; }
		}
	}
}
