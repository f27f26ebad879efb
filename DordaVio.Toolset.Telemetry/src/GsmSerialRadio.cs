using System;
using System.IO;
using DordaVio.Toolset.Telemetry.Properties;

namespace DordaVio.Toolset.Telemetry
{
	/// <summary>
	/// Defines a GSM serial telemetry radio.
	/// </summary>
	/// <allowreentrantcalls>false</allowreentrantcalls>
	/// <allowresponseprocessing>false</allowresponseprocessing>
	public sealed class GsmSerialRadio : CustomSerialRadio
	{
		/// <summary>
		/// Initializes a new instance of the GsmSerialRadio class.
		/// </summary>
		internal GsmSerialRadio()
		{
			// Setting an empty string still raises PhoneNumberChanged, because the setter treats
			// an empty current value as changed.
			PhoneNumber = string.Empty;
			RedialIsEnabled = DefaultRedialIsEnabled;
			RedialTimeout = DefaultRedialTimeout;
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
			// Each class level reads its own version before calling base, matching the order of
			// prefixes that Serialize writes.
			int version = reader.ReadInt32();
			if (version > s_currentVersion)
			{
				throw new PersistenceVersionTooNewException(
					Resources.PersistenceVersionTooNew);
			}

			// The CustomSerialRadio fields come first in the stream, ahead of the GSM fields.
			base.Deserialize(reader);
			PhoneNumber = reader.ReadString();
			RedialIsEnabled = reader.ReadBoolean();
			// ReadTimeSpan must match the encoding used by the writer's TimeSpan overload.
			RedialTimeout = reader.ReadTimeSpan();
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
			writer.Write(PhoneNumber);
			writer.Write(RedialIsEnabled);
			// Field order here must stay in step with Deserialize: phone number, redial flag, then
			// timeout.
			writer.Write(RedialTimeout);
		}

		/// <summary>
		/// Gets or sets the GSM modem phone number to connect to.
		/// </summary>
		///
		/// <value>Phone number to send commands to on the GSM modem.</value>
		public string PhoneNumber
		{
			get
			{
				return m_phoneNumber;
			}
			set
			{
				// While the stored number is null or empty, every assignment counts as a change
				// and raises the event, even when the new value is the same.
				if (string.IsNullOrEmpty(m_phoneNumber) ||
					!m_phoneNumber.Equals(value, StringComparison.Ordinal))
				{
					m_phoneNumber = value;
					OnPhoneNumberChanged(EventArgs.Empty);
				}
			}
		}

		/// <summary>
		/// Occurs whenever the PhoneNumber value has changed.
		/// </summary>
		public event EventHandler PhoneNumberChanged;

		/// <summary>
		/// This method raises the <see cref="PhoneNumberChanged"/> event.
		/// </summary>
		/// <allowreentrantcalls>false</allowreentrantcalls>
		/// <allowresponseprocessing>false</allowresponseprocessing>
		///
		/// <param name="args">An EventArgs that contains the event data.</param>
		private void OnPhoneNumberChanged(EventArgs args)
		{
			if (PhoneNumberChanged != null)
				{ PhoneNumberChanged(this, args); }
		}

		/// <summary>
		/// Gets or sets whether re-fetching of data should occur when a communication
		/// failure occurs or an unexpected disconnect occurs.
		/// </summary>
		///
		/// <value>Whether re-fetching of data should occur in unexpected disconnect
		/// situations.</value>
		public bool RedialIsEnabled
		{
			get
			{
				return m_redialIsEnabled;
			}
			set
			{
				if (m_redialIsEnabled != value)
				{
					m_redialIsEnabled = value;
					OnRedialIsEnabledChanged(EventArgs.Empty);
				}
			}
		}

		/// <summary>
		/// Occurs whenever the RedialIsEnabled value has changed.
		/// </summary>
		public event EventHandler RedialIsEnabledChanged;

		/// <summary>
		/// This method raises the <see cref="RedialIsEnabledChanged"/> event.
		/// </summary>
		/// <allowreentrantcalls>false</allowreentrantcalls>
		/// <allowresponseprocessing>false</allowresponseprocessing>
		///
		/// <param name="args">An EventArgs that contains the event data.</param>
		private void OnRedialIsEnabledChanged(EventArgs args)
		{
			if (RedialIsEnabledChanged != null)
				{ RedialIsEnabledChanged(this, args); }
		}

		/// <summary>
		/// Gets or sets how often redial should occur if enabled.
		/// </summary>
		///
		/// <value>Timespan between last communication failure and re-dial attempt.
		/// </value>
		public TimeSpan RedialTimeout
		{
			get
			{
				return m_redialTimeout;
			}
			set
			{
				// A TimeSpan is a value type, so this compares durations; an unchanged duration
				// raises no event.
				if (m_redialTimeout != value)
				{
					m_redialTimeout = value;
					OnRedialTimeoutChanged(EventArgs.Empty);
				}
			}
		}

		/// <summary>
		/// Occurs whenever the RedialTimeout value has changed.
		/// </summary>
		public event EventHandler RedialTimeoutChanged;

		/// <summary>
		/// This method raises the <see cref="RedialTimeoutChanged"/> event.
		/// </summary>
		/// <allowreentrantcalls>false</allowreentrantcalls>
		/// <allowresponseprocessing>false</allowresponseprocessing>
		///
		/// <param name="args">An EventArgs that contains the event data.</param>
		private void OnRedialTimeoutChanged(EventArgs args)
		{
			if (RedialTimeoutChanged != null)
				{ RedialTimeoutChanged(this, args); }
		}

		/// <summary>
		/// Returns the type of telemetry generator that should deal with components
		/// of this type.
		/// </summary>
		///
		/// <value>One of the <see cref="Telemetry.SourceType"/> values specifying
		/// the type of telemetry source that this object represents.</value>
		public override SourceType SourceType
		{
			get
			{
				return SourceType.GsmSerialRadio;
			}
		}

		/// <summary>
		/// Gets whether when the connection is dropped unexpectedly, the radio
		/// should redial.
		/// </summary>
		///
		/// <value>Whether by default re-fetching of data is enabled or not.</value>
		public static bool DefaultRedialIsEnabled
		{
			get
			{
				return s_defaultRedialIsEnabled;
			}
		}

		/// <summary>
		/// Gets the standard redial timeout value.
		/// </summary>
		///
		/// <value>Default unexpected disconnect redial timeout.</value>
		public static TimeSpan DefaultRedialTimeout
		{
			get
			{
				return s_defaultRedialTimeout;
			}
		}

		/// <summary>
		/// Default redial interval, which is 1 second.
		/// </summary>
		private static readonly TimeSpan s_defaultRedialTimeout =
			TimeSpan.FromSeconds(1);

		/// <summary>
		/// The current version number of this class.
		/// </summary>
		private const int s_currentVersion = 1;

		/// <summary>
		/// Whether redial is enabled by default.
		/// </summary>
		private const bool s_defaultRedialIsEnabled = true;

		/// <summary>
		/// Whether the radio should re-dial.
		/// </summary>
		private bool m_redialIsEnabled;

		/// <summary>
		/// If redial is enabled, the time to wait before re-dialing.
		/// </summary>
		private TimeSpan m_redialTimeout;

		/// <summary>
		/// The GSM phone number to connect to.
		/// </summary>
		private string m_phoneNumber;
	}
}
