using System;
using System.Collections.Generic;
using System.Linq;
using DordaVio.Toolset.Setups.Channels;

namespace DordaVio.Toolset.Setups.SystemStatuses
{
	/// <summary>
	/// What compiling needs of a system status: its channel, the mask of its bits in the channel, and the value of
	/// each of its states.
	/// </summary>
	[Obsolete("Moved to DordaVio.Toolset.Metadata.Core")]
	public sealed class SystemStatusInformation
	{
		private readonly Dictionary<string, uint> m_stateValues;

		internal SystemStatusInformation(ChannelKey channel, uint mask, IEnumerable<KeyValuePair<string, uint>> stateValues)
		{
			Channel = channel;
			Mask = mask;
			m_stateValues = stateValues.ToDictionary(pair => pair.Key, pair => pair.Value);
		}

		/// <summary>Gets the channel carrying the status.</summary>
		public ChannelKey Channel { get; internal set; }

		/// <summary>Gets the mask of the status bits in the channel.</summary>
		public uint Mask { get; }

		/// <summary>Gets the value of a state.</summary>
		public uint this[string state] => m_stateValues[state];
	}

	/// <summary>
	/// The system statuses of a setup, for compiling.
	/// </summary>
	[Obsolete("Moved to DordaVio.Toolset.Metadata.Core")]
	public class SystemStatusInformationCache : InformationCacheDictionary<SystemStatusKey, SystemStatusInformation>
	{
		internal SystemStatusInformationCache()
		{
		}

		/// <summary>Removes the entry of a key if it holds the given information.</summary>
		internal void Remove(SystemStatusKey key, SystemStatusInformation information)
		{
			if (TryGetValue(key, out var current) && ReferenceEquals(current, information))
				Remove(key);
		}
	}
}
