using System;
using System.Collections.Generic;
using DordaVio.Calibration;
using DordaVio.Toolset;

namespace DordaVio.DataAccess
{
	/// <summary>
	/// The setup a <see cref="TelemetryProvider"/> publishes: outing information, channels
	/// (watch channels among them), groups and blobs.
	/// </summary>
	public sealed unsafe class TelemetrySetup : DAECreator
	{
		private CInternalDAECreator* m_pCreator;

		public TelemetrySetup(PdsOutingInformation setupInformation, bool isLittleEndian)
		{
			if (setupInformation == null)
			{
				throw new ArgumentNullException("setupInformation");
			}
			m_pCreator = CInternalDAECreator.Create();
			Check(m_pCreator->SetProperties(OutingInformation.FromPdsOutingInformation(setupInformation), isLittleEndian));
		}

		public void AddBasicChannel(string name, DataType dataType, Quantity quantity, ChannelDisplayProperties properties, bool isWatch, IEnumerable<string> groups)
		{
			if (properties == null) throw new ArgumentException("Invalid properties", "properties");
			AddBasicChannelCore(name, dataType, quantity, properties, isWatch, groups);
		}

		/// <summary>
		/// As for <see cref="DAECreator"/>, the unit text is set on the caller's properties.
		/// </summary>
		public void AddBasicChannel(string name, DataType dataType, string unit, ChannelDisplayProperties properties, bool isWatch, IEnumerable<string> groups)
		{
			if (properties == null) throw new ArgumentException("Invalid properties", "properties");
			properties.UserUnit = unit;
			properties.DisplayUnit = Unit.Base;
			AddBasicChannelCore(name, dataType, Quantity.None, properties, isWatch, groups);
		}

		public void AddNormalizedChannel(string name, DataType rawDataType, DataType returnedDataType, Quantity quantity, double gain, double offset,
			ChannelDisplayProperties properties, bool isWatch, IEnumerable<string> groups)
		{
			if (properties == null) throw new ArgumentException("Invalid properties", "properties");
			AddNormalizedChannelCore(name, rawDataType, returnedDataType, quantity, gain, offset, properties, isWatch, groups);
		}

		public void AddNormalizedChannel(string name, DataType rawDataType, DataType returnedDataType, string unit, double gain, double offset,
			ChannelDisplayProperties properties, bool isWatch, IEnumerable<string> groups)
		{
			if (properties == null) throw new ArgumentException("Invalid properties", "properties");
			properties.UserUnit = unit;
			properties.DisplayUnit = Unit.Base;
			AddNormalizedChannelCore(name, rawDataType, returnedDataType, Quantity.None, gain, offset, properties, isWatch, groups);
		}

		public void AddMathChannel(string name, DataType dataType, Quantity quantity, PcodeRecord pcode, ChannelDisplayProperties properties, bool isWatch, IEnumerable<string> groups)
		{
			if (properties == null) throw new ArgumentException("Invalid properties", "properties");
			AddMathChannelCore(name, dataType, quantity, pcode, properties, isWatch, groups);
		}

		public void AddMathChannel(string name, DataType dataType, string unit, PcodeRecord pcode, ChannelDisplayProperties properties, bool isWatch, IEnumerable<string> groups)
		{
			if (properties == null) throw new ArgumentException("Invalid properties", "properties");
			properties.UserUnit = unit;
			properties.DisplayUnit = Unit.Base;
			AddMathChannelCore(name, dataType, Quantity.None, pcode, properties, isWatch, groups);
		}

		protected override CInternalDAECreator* GetCreator()
		{
			if (m_pCreator == null)
			{
				throw new ObjectDisposedException("TelemetrySetup");
			}
			return m_pCreator;
		}

		protected override void Dispose(bool disposing)
		{
			if (m_pCreator != null)
			{
				CInternalDAECreator.Delete(m_pCreator);
				m_pCreator = null;
			}
			base.Dispose(disposing);
		}
	}
}
