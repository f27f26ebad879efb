using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Linq;
using DordaVio.Toolset.Telemetry.Properties;

namespace DordaVio.Toolset.Telemetry
{
	/// <summary>
	/// A radio attached to a serial port. The port is persisted here; the line settings are set
	/// by each kind of radio, and persisted by those whose settings the user chooses.
	/// </summary>
	public abstract class SerialRadio : Radio
	{
		private readonly int[] m_availableBaudRates;
		private string m_serialPort = string.Empty;
		private int m_baudRate;
		private SerialPortDataBitCount m_dataBitCount;
		private StopBits m_stopPeriodDuration;
		private Parity m_parity;

		/// <param name="availableBaudRates">The baud rates the radio can use.</param>
		protected SerialRadio(IEnumerable<int> availableBaudRates)
		{
			if (availableBaudRates == null)
				{ throw new ArgumentNullException("availableBaudRates"); }

			m_availableBaudRates = availableBaudRates.ToArray();
			m_baudRate = m_availableBaudRates.First();
		}

		protected override void Deserialize(BinaryReader reader)
		{
			if (reader == null)
				{ throw new ArgumentNullException("reader"); }

			int version = reader.ReadInt32();
			if (version > s_currentVersion)
			{
				throw new PersistenceVersionTooNewException(
					Resources.PersistenceVersionTooNew);
			}

			base.Deserialize(reader);
			m_serialPort = reader.ReadString();
		}

		protected override void Serialize(BinaryWriter writer)
		{
			if (writer == null)
				{ throw new ArgumentNullException("writer"); }

			writer.Write(s_currentVersion);
			base.Serialize(writer);
			writer.Write(m_serialPort);
		}

		/// <summary>
		/// Gets or sets the serial port, as listed by <see cref="AvailableSerialPorts"/>.
		/// </summary>
		public string SerialPort
		{
			get { return m_serialPort; }
			set
			{
				if (m_serialPort != value)
				{
					m_serialPort = value ?? string.Empty;
					OnChanged(SerialPortChanged);
				}
			}
		}

		public event EventHandler SerialPortChanged;

		/// <summary>
		/// Gets the baud rate, which is one of the radio's available rates.
		/// </summary>
		public int BaudRate
		{
			get { return m_baudRate; }
			protected set
			{
				if (!m_availableBaudRates.Contains(value))
					{ throw new ArgumentOutOfRangeException("value"); }

				if (m_baudRate != value)
				{
					m_baudRate = value;
					OnChanged(BaudRateChanged);
				}
			}
		}

		public event EventHandler BaudRateChanged;

		public SerialPortDataBitCount DataBitCount
		{
			get { return m_dataBitCount; }
			protected set
			{
				if (m_dataBitCount != value)
				{
					m_dataBitCount = value;
					OnChanged(DataBitCountChanged);
				}
			}
		}

		public event EventHandler DataBitCountChanged;

		public StopBits StopPeriodDuration
		{
			get { return m_stopPeriodDuration; }
			protected set
			{
				if (m_stopPeriodDuration != value)
				{
					m_stopPeriodDuration = value;
					OnChanged(StopPeriodDurationChanged);
				}
			}
		}

		public event EventHandler StopPeriodDurationChanged;

		public Parity Parity
		{
			get { return m_parity; }
			protected set
			{
				if (m_parity != value)
				{
					m_parity = value;
					OnChanged(ParityChanged);
				}
			}
		}

		public event EventHandler ParityChanged;

		private void OnChanged(EventHandler handler)
		{
			if (handler != null)
				{ handler(this, EventArgs.Empty); }
		}

		/// <summary>
		/// Gets the serial ports of this PC.
		/// </summary>
		public static IEnumerable<string> AvailableSerialPorts
		{
			get { return SerialPortEnumerator.Instance.AvailableSerialPorts; }
		}

		/// <summary>
		/// Raised when serial ports come or go.
		/// </summary>
		public static event EventHandler AvailableSerialPortsChanged
		{
			add { SerialPortEnumerator.Instance.AvailableSerialPortsChanged += value; }
			remove { SerialPortEnumerator.Instance.AvailableSerialPortsChanged -= value; }
		}

		private const int s_currentVersion = 1;
	}
}
