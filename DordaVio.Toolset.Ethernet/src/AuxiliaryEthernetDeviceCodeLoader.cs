/*
 * Forwards an auxiliary Ethernet device's events to a firmware updater that it creates from the
 * operation, endpoint and device info. The constructor subscribes to connection and component
 * changes. Each connection change is logged and routed to the updater's connected or disconnected
 * handler. Component changes go to UpdateComponents. Dispose releases the updater, then
 * unsubscribes.
 */
using Qualefen.Chp.Communication.Connectivity;
using Qualefen.Chp.FirmwareUpdate;
using DordaVio.Diagnostics;
using System;
using System.Globalization;
using System.Linq;
using System.Net;

namespace DordaVio.Toolset.Ethernet
{
	internal sealed class AuxiliaryEthernetDeviceCodeLoader : IDisposable
	{
		public AuxiliaryEthernetDeviceCodeLoader(AuxiliaryEthernetDevice device, UpdateEthernetFirmwareOperation operation, IPEndPoint endPoint, IPAddress localIpAddress, Action onComplete, bool isLittleEndian)
		{
			m_device = device;
			// The lambda reads IsConnected on every call, so the updater sees the live state
			// rather than the value at construction.
			m_firmwareUpdater = new AuxiliaryEthernetDeviceFirmwareUpdater(operation, endPoint, localIpAddress, onComplete, isLittleEndian, m_device.Key.ToDeviceInfo(), () => m_device.IsConnected);
			
			m_device.ComponentsChanged += m_device_ComponentsChanged;
			m_device.IsConnectedChanged += m_device_IsConnectedChanged;
		}

		private const string s_source = nameof(AuxiliaryEthernetDeviceCodeLoader);

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		private void Dispose(bool disposing)
		{
			if (disposing)
			{
				if (m_firmwareUpdater != null)
					m_firmwareUpdater.Dispose();

				if (m_device != null)
				{
					m_device.ComponentsChanged -= m_device_ComponentsChanged;
					m_device.IsConnectedChanged -= m_device_IsConnectedChanged;
					// Unsubscribing before clearing the reference keeps the device from holding
					// this loader alive through its event lists.
					m_device = null;
				}
			}
		}

		private void m_device_IsConnectedChanged(object sender, EventArgs e)
		{
			if (m_device.IsConnected)
			{
				AddLogEntry(Severity.Info, "Device connected");
				// Device info and components are read fresh on each event, so the updater gets the
				// state at that moment.
				m_firmwareUpdater.HandleDeviceConnected(m_device.Key.ToDeviceInfo(), m_device.Components.Cast<IFirmwareUpdateDeviceComponent>());
			}
			else
			{
				AddLogEntry(Severity.Info, "Device disconnected");
				m_firmwareUpdater.HandleDeviceDisconnected(m_device.Key.ToDeviceInfo(), m_device.Components.Cast<IFirmwareUpdateDeviceComponent>());
			}
		}

		private void m_device_ComponentsChanged(object sender, EventArgs e)
		{
			m_firmwareUpdater.UpdateComponents(m_device.Key.ToDeviceInfo(), m_device.Components.Cast<IFirmwareUpdateDeviceComponent>());
		}

		private void AddLogEntry(Severity severity, string description, params object[] parameterValues)
		{
			if (string.IsNullOrEmpty(description))
				throw new ArgumentNullException("description");

			string details;
			// With a payload, the entry also names its components and target file; without one, it
			// has only the device key, message and step.
			if (m_firmwareUpdater.Operation.Payload != null)
				details = string.Format(CultureInfo.InvariantCulture, "'{0}' {1} (component(s): {2}, file: {3}, state '{4}')", m_device.Key.ToString(), description, m_firmwareUpdater.Operation.Payload.ComponentNamesString, m_firmwareUpdater.Operation.Payload.Target, m_firmwareUpdater.Operation.Step);
			else
				details = string.Format(CultureInfo.InvariantCulture, "'{0}' {1} (state '{2}')", m_device.Key.ToString(), description, m_firmwareUpdater.Operation.Step);

			// parameterValues go to Log.Add as they are; the string.Format calls above do not use
			// them.
			Log.Add(severity, s_source, details, parameterValues);
		}

		AuxiliaryEthernetDeviceFirmwareUpdater m_firmwareUpdater;
		AuxiliaryEthernetDevice m_device;
	}
}
