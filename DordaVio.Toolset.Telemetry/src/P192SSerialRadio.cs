using System.IO;
using System.IO.Ports;
using DordaVio.Toolset.Telemetry.Properties;

namespace DordaVio.Toolset.Telemetry
{
	/// <summary>
	/// Defines a P192S serial telemetry radio.
	/// </summary>
	/// <allowreentrantcalls>false</allowreentrantcalls>
	/// <allowresponseprocessing>false</allowresponseprocessing>
	public sealed class P192SSerialRadio : SerialRadio
	{
		/// <summary>
		/// Initializes a new instance of the P192SSerialRadio class.
		/// </summary>
		internal P192SSerialRadio()
			: base(new int[] { s_baudRate })
		{
			// Fixed serial settings for this radio, applied after the base constructor receives
			// the one-rate list.
			BaudRate = s_baudRate;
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

			// Adds no fields of its own; the version prefix alone marks this level in the stream.
			base.Deserialize(reader);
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
			// Only the version and the base data are written; the fixed serial settings are
			// reapplied by the constructor.
			base.Serialize(writer);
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
				return SourceType.P192SRadio;
			}
		}

		/// <summary>
		/// The standard baud rate, which is 19200 bps.
		/// </summary>
		private const int s_baudRate = 19200;

		/// <summary>
		/// The standard data bit count, which is 8.
		/// </summary>
		private const SerialPortDataBitCount s_dataBitCount =
			SerialPortDataBitCount.Eight;

		/// <summary>
		/// The standard stop bit value, which is 1.
		/// </summary>
		private const StopBits s_stopBits = StopBits.One;

		/// <summary>
		/// The standard parity checking, which is none.
		/// </summary>
		private const Parity s_parity = Parity.None;

		/// <summary>
		/// The current version number of this class.
		/// </summary>
		private const int s_currentVersion = 1;

		/// <summary>
		/// Gets the standard baud rate for the device.
		/// </summary>
		///
		/// <value>Standard baud rate for the device.</value>
		public static int StandardBaudRate
		{
			get { return s_baudRate; }
		}
	}
}
