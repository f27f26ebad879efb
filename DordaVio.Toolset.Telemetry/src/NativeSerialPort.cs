using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Threading;

namespace DordaVio.Toolset.Telemetry
{
	/// <summary>
	/// A serial port that a radio's data is read from. While it is open a thread of its own reads
	/// the port, keeps what arrives until it is read and raises <see cref="DataReceived"/>; it also
	/// watches the carrier detect line for those subscribed to <see cref="CDHoldingChanged"/>.
	/// </summary>
	public sealed class NativeSerialPort : IDisposable
	{
		private static readonly TimeSpan s_readTimeout = TimeSpan.FromMilliseconds(100);

		private readonly SerialPort m_port;
		private readonly object m_receivedLock = new object();
		private readonly Queue<byte> m_received = new Queue<byte>();
		private readonly byte[] m_readBuffer = new byte[4096];
		private Thread m_readThread;
		private volatile bool m_isReading;
		private bool m_cdHolding;

		public NativeSerialPort(string portName, int baudRate, Parity parity, int dataBits, StopBits stopBits)
		{
			m_port = new SerialPort(portName, baudRate, parity, dataBits, stopBits)
			{
				ReadTimeout = (int)s_readTimeout.TotalMilliseconds,
				Handshake = Handshake.None
			};
		}

		public string PortName
		{
			get { return m_port.PortName; }
			set { m_port.PortName = value; }
		}

		public int BaudRate
		{
			get { return m_port.BaudRate; }
			set { m_port.BaudRate = value; }
		}

		public Parity Parity
		{
			get { return m_port.Parity; }
			set { m_port.Parity = value; }
		}

		public int DataBits
		{
			get { return m_port.DataBits; }
			set { m_port.DataBits = value; }
		}

		public StopBits StopBits
		{
			get { return m_port.StopBits; }
			set { m_port.StopBits = value; }
		}

		public bool IsOpen => m_port.IsOpen;

		/// <summary>
		/// Gets a value indicating whether the carrier detect line is held (a modem is connected).
		/// </summary>
		public bool CDHolding => m_port.IsOpen && m_port.CDHolding;

		/// <summary>
		/// Raised on the port's thread when data has arrived.
		/// </summary>
		public event EventHandler DataReceived;

		/// <summary>
		/// Raised on the port's thread when the carrier detect line changes.
		/// </summary>
		public event EventHandler CDHoldingChanged;

		/// <summary>
		/// Gets the number of bytes received and not yet read.
		/// </summary>
		public int BytesToRead
		{
			get
			{
				lock (m_receivedLock)
					return m_received.Count;
			}
		}

		public void Open()
		{
			m_port.Open();

			lock (m_receivedLock)
				m_received.Clear();

			m_isReading = true;
			m_readThread = new Thread(ReadThreadProc) { IsBackground = true, Name = "Serial port " + m_port.PortName };
			m_readThread.Start();
		}

		public void Close()
		{
			m_isReading = false;

			Thread readThread = m_readThread;
			m_readThread = null;
			if (readThread != null && readThread != Thread.CurrentThread)
				readThread.Join();

			m_port.Close();
		}

		/// <summary>
		/// Reads received bytes; returns how many were read.
		/// </summary>
		public int Read(byte[] buffer, int offset, int count)
		{
			if (buffer == null)
				throw new ArgumentNullException(nameof(buffer));

			int read = 0;
			lock (m_receivedLock)
			{
				while (read < count && m_received.Count > 0)
					buffer[offset + read++] = m_received.Dequeue();
			}

			return read;
		}

		public void Write(byte[] buffer, int offset, int count)
		{
			m_port.Write(buffer, offset, count);
		}

		public void Dispose()
		{
			if (m_port.IsOpen)
				Close();

			m_port.Dispose();
		}

		private void ReadThreadProc()
		{
			while (m_isReading)
			{
				int count = 0;
				try
				{
					count = m_port.BaseStream.Read(m_readBuffer, 0, m_readBuffer.Length);
				}
				catch (TimeoutException)
				{
				}
				catch (IOException)
				{
					if (!m_isReading)
						break;
				}

				if (count > 0)
				{
					lock (m_receivedLock)
					{
						for (int i = 0; i < count; i++)
							m_received.Enqueue(m_readBuffer[i]);
					}

					DataReceived?.Invoke(this, EventArgs.Empty);
				}

				if (CDHoldingChanged != null)
					CheckCDHolding();
			}
		}

		private void CheckCDHolding()
		{
			bool cdHolding;
			try
			{
				cdHolding = CDHolding;
			}
			catch (IOException)
			{
				return;
			}

			if (cdHolding != m_cdHolding)
			{
				m_cdHolding = cdHolding;
				CDHoldingChanged?.Invoke(this, EventArgs.Empty);
			}
		}
	}
}
