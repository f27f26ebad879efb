using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Threading;

namespace DordaVio.Toolset.Telemetry
{
	/// <summary>
	/// Lists the serial ports of the PC, and tells when ports come or go (the list is checked every
	/// few seconds).
	/// </summary>
	internal sealed class SerialPortEnumerator
	{
		private static readonly TimeSpan s_pollInterval = TimeSpan.FromSeconds(2);
		private static readonly Lazy<SerialPortEnumerator> s_instance = new Lazy<SerialPortEnumerator>(() => new SerialPortEnumerator());

		private readonly object m_lock = new object();
		private readonly Timer m_timer;
		private string[] m_ports;

		private SerialPortEnumerator()
		{
			m_ports = GetPortNames();
			m_timer = new Timer(Poll, null, s_pollInterval, s_pollInterval);
		}

		public static SerialPortEnumerator Instance => s_instance.Value;

		public IEnumerable<string> AvailableSerialPorts
		{
			get
			{
				lock (m_lock)
					return m_ports.ToList();
			}
		}

		public event EventHandler AvailableSerialPortsChanged;

		/// <summary>
		/// Gives the device name of a listed port: the part before any description in brackets.
		/// </summary>
		public static string ExtractDeviceName(string serialPort)
		{
			if (serialPort == null)
				throw new ArgumentNullException(nameof(serialPort));

			int description = serialPort.IndexOf(" (", StringComparison.Ordinal);
			return description < 0 ? serialPort.Trim() : serialPort.Substring(0, description).Trim();
		}

		private static string[] GetPortNames()
		{
			return SerialPort.GetPortNames().Distinct().OrderBy(name => name, StringComparer.Ordinal).ToArray();
		}

		private void Poll(object state)
		{
			string[] ports = GetPortNames();
			bool changed;

			lock (m_lock)
			{
				changed = !ports.SequenceEqual(m_ports);
				m_ports = ports;
			}

			if (changed)
				AvailableSerialPortsChanged?.Invoke(this, EventArgs.Empty);
		}
	}
}
