using System;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using DordaVio.Toolset.Telemetry.Properties;

namespace DordaVio.Toolset.Telemetry
{
	/// <summary>
	/// Defines a telemetry radio.
	/// </summary>
	/// <allowreentrantcalls>false</allowreentrantcalls>
	/// <allowresponseprocessing>false</allowresponseprocessing>
	public abstract class Radio : Source
	{
		/// <summary>
		/// Initializes a new instance of the Radio class.
		/// </summary>
		protected Radio()
		{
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
			if (reader == null)
				{ throw new ArgumentNullException("reader"); }

			// The Radio layer has its own version prefix, written between the subclass's prefix
			// and the Source data.
			int version = reader.ReadInt32();
			if (version > s_currentVersion)
			{
				throw new PersistenceVersionTooNewException(
					Resources.PersistenceVersionTooNew);
			}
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
			if (writer == null)
				{ throw new ArgumentNullException("writer"); }

			writer.Write(s_currentVersion);
			base.Serialize(writer);
		}

		/// <summary>
		/// Upgrades a radio stored in an older format, which had no name, and
		/// gives it a generated name.
		/// </summary>
		///
		/// <param name="reader">The reader containing old data.</param>
		protected void Upgrade(BinaryReader reader)
		{
			if (reader == null)
				{ throw new ArgumentNullException("reader"); }

			// Reads the Source data directly with no Radio version prefix, because version 1
			// streams did not write one.
			base.Deserialize(reader);
			// Generated names count up across the whole process, so the first upgraded radio gets
			// the prefix followed by 1, the next the prefix followed by 2, and so on; the names
			// are not checked against existing radio names.
			Name = string.Format(CultureInfo.CurrentCulture, "{0}{1}",
				DefaultSourceNamePrefix, s_nextUpgradedRadioNumber);
			s_nextUpgradedRadioNumber++;
		}

		/// <summary>
		/// Validate name of source.
		/// </summary>
		///
		/// <param name="value">Name to validate.</param>
		///
		/// <exception cref="ArgumentNullException">The name value was null or
		/// empty.</exception>
		/// <exception cref="ArgumentException">The name value was too long to be
		/// persisted on a radio or in a file.</exception>
		protected override void ValidateName(string value)
		{
			if (string.IsNullOrEmpty(value))
				{ throw new ArgumentNullException("value"); }

			// One of the 32 slots is kept for a terminator, so names may be at most 31 characters;
			// 32 characters throws.
			if (value.Length >= s_maxNameLengthIncludingNull)
				{ throw new ArgumentException("Name too long", "value"); }
		}

		/// <summary>
		/// Gets the maximum number of characters that a radio stores for the name.
		/// </summary>
		///
		/// <value>Maximum name length, including string terminator.</value>
		public static int MaximumNameLengthIncludingNull
		{
			get { return s_maxNameLengthIncludingNull; }
		}

		/// <summary>
		/// Gets the default name prefix for a new radio.
		/// </summary>
		///
		/// <value>Prefix for generating unique radio names.</value>
		public static string DefaultSourceNamePrefix
		{
			get { return Resources.DefaultSourceNamePrefix; }
		}

		/// <summary>Maximum name length, including the string terminator.</summary>
		private const int s_maxNameLengthIncludingNull = 32;

		/// <summary>The current version number of this data.</summary>
		private const int s_currentVersion = 1;

		/// <summary>
		/// Number for friendly name of first unnamed upgraded radio.
		/// </summary>
		private static int s_nextUpgradedRadioNumber = 1;
	}
}
