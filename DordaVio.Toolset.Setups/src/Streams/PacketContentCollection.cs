using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.Linq;
using DordaVio.Toolset.Setups.Channels;

namespace DordaVio.Toolset.Setups.Streams
{
	/// <summary>
	/// The contents of a packet (or of a multiplex sequence): channels, bit field channels, inputs, push button groups,
	/// the multiplex identifier and multiplexed regions. The kind of each content is created for the direction of the
	/// stream (decode or encode) and saved with the content.
	/// </summary>
	[Obsolete("Moved to DordaVio.Toolset.Metadata.Core")]
	public sealed class PacketContentCollection : TypedSetupElementCollection<PacketContent, PacketContentContainer>
	{
		private static readonly Dictionary<PacketContentType, Guid> s_persistenceTypes = new Dictionary<PacketContentType, Guid>
		{
			{ PacketContentType.Channel, new Guid("{3B0F5D3E-6C6B-4F0A-8E1D-1C2A7B5E9D01}") },
			{ PacketContentType.BitFieldChannel, new Guid("{3B0F5D3E-6C6B-4F0A-8E1D-1C2A7B5E9D02}") },
			{ PacketContentType.PushButtonGroup, new Guid("{3B0F5D3E-6C6B-4F0A-8E1D-1C2A7B5E9D03}") },
			{ PacketContentType.AnalogVoltageInput, new Guid("{3B0F5D3E-6C6B-4F0A-8E1D-1C2A7B5E9D04}") },
			{ PacketContentType.DigitalLevelInput, new Guid("{3B0F5D3E-6C6B-4F0A-8E1D-1C2A7B5E9D05}") },
			{ PacketContentType.MultiplexIdentifier, new Guid("{3B0F5D3E-6C6B-4F0A-8E1D-1C2A7B5E9D06}") },
			{ PacketContentType.MultiplexedRegion, new Guid("{3B0F5D3E-6C6B-4F0A-8E1D-1C2A7B5E9D07}") },
		};

		private readonly IOStreamDirection m_direction;
		private readonly bool m_measuresAreInBits;
		private int m_rate;
		private int m_numberOfStates;

		internal PacketContentCollection(IOStreamDirection direction, bool measuresAreInBits, Action<NotifyCollectionChangedEventArgs> onCollectionChanged)
			: base(true, onCollectionChanged)
		{
			m_direction = direction;
			m_measuresAreInBits = measuresAreInBits;
		}

		/// <summary>Adds a content of the given kind.</summary>
		/// <param name="name">The name of the content, for the kinds that are named.</param>
		/// <param name="type">The kind of content.</param>
		/// <returns>The content added.</returns>
		public PacketContent Add(string name, PacketContentType type)
		{
			if (IsReadOnly)
				throw new NotEditableException();
			PacketContent content;
			using (GetUndoToken(StreamsResources.AddPacketContentUndoToken))
			{
				content = Create(type);
				AddItem(content);
				SetName(content, name);
				content.SetRate(m_rate);
			}
			return content;
		}

		/// <summary>Moves an existing content into this collection.</summary>
		public void Add(PacketContent content)
		{
			AddItem(content);
			content.SetRate(m_rate);
		}

		/// <summary>Sets the rate of the contents (the rate of the packet or of the sequence).</summary>
		internal void SetRate(int rate)
		{
			m_rate = rate;
			foreach (var content in this)
				content.SetRate(rate);
		}

		/// <summary>Tells the multiplexed regions the number of states of the multiplex identifier.</summary>
		internal void UpdateNumberOfStates()
		{
			var identifier = this.OfType<MultiplexIdentifierContent>().FirstOrDefault();
			m_numberOfStates = identifier != null ? identifier.NumberOfStates : 0;
			foreach (var region in this.OfType<MultiplexedRegionContent>())
				region.UpdateNumberOfStates(m_numberOfStates);
		}

		private static void SetName(PacketContent content, string name)
		{
			if (string.IsNullOrEmpty(name))
				return;
			switch (content)
			{
				case DecodeChannelContent channel:
					channel.Name = name;
					break;
				case DecodeBitFieldChannelContent bitFieldChannel:
					bitFieldChannel.Name = name;
					break;
				case DecodeAnalogVoltageInputContent analogInput:
					analogInput.Name = name;
					break;
				case DecodeDigitalLevelInputContent digitalInput:
					digitalInput.Name = name;
					break;
				case DecodePushButtonGroupContent decodeGroup:
					decodeGroup.Name = name;
					break;
				case EncodePushButtonGroupContent encodeGroup:
					encodeGroup.Name = name;
					break;
				case MultiplexedRegionContent region:
					region.Name = name;
					break;
				case EncodeChannelContent encodeChannel:
					encodeChannel.Channel = new ChannelKey(name);
					break;
				case EncodeBitFieldChannelContent encodeBitFieldChannel:
					encodeBitFieldChannel.Channel = new ChannelKey(name);
					break;
			}
		}

		private PacketContent Create(PacketContentType type)
		{
			var decode = m_direction == IOStreamDirection.Decode;
			switch (type)
			{
				case PacketContentType.Channel:
					return decode ? (PacketContent)new DecodeChannelContent(m_measuresAreInBits) : new EncodeChannelContent(m_measuresAreInBits);
				case PacketContentType.BitFieldChannel:
					return decode ? (PacketContent)new DecodeBitFieldChannelContent(m_measuresAreInBits) : new EncodeBitFieldChannelContent(m_measuresAreInBits);
				case PacketContentType.PushButtonGroup:
					return decode ? (PacketContent)new DecodePushButtonGroupContent(m_measuresAreInBits) : new EncodePushButtonGroupContent(m_measuresAreInBits);
				case PacketContentType.AnalogVoltageInput:
					return decode ? (PacketContent)new DecodeAnalogVoltageInputContent(m_measuresAreInBits) : new EncodeAnalogVoltageInputContent(m_measuresAreInBits);
				case PacketContentType.DigitalLevelInput:
					return decode ? (PacketContent)new DecodeDigitalLevelInputContent(m_measuresAreInBits) : new EncodeDigitalLevelInputContent(m_measuresAreInBits);
				case PacketContentType.MultiplexIdentifier:
					return new MultiplexIdentifierContent(m_measuresAreInBits);
				case PacketContentType.MultiplexedRegion:
					return new MultiplexedRegionContent(m_direction, m_measuresAreInBits, m_rate, m_numberOfStates);
				default:
					throw new UnexpectedEnumValueException(nameof(type), (int)type, typeof(PacketContentType));
			}
		}

		private static PacketContentType GetContentType(PacketContent item)
		{
			switch (item)
			{
				case ChannelContent _:
					return PacketContentType.Channel;
				case DecodeBitFieldChannelContent _:
				case EncodeBitFieldChannelContent _:
					return PacketContentType.BitFieldChannel;
				case PushButtonGroupContent _:
					return PacketContentType.PushButtonGroup;
				case AnalogVoltageInputContent _:
					return PacketContentType.AnalogVoltageInput;
				case DigitalLevelInputContent _:
					return PacketContentType.DigitalLevelInput;
				case MultiplexIdentifierContent _:
					return PacketContentType.MultiplexIdentifier;
				case MultiplexedRegionContent _:
					return PacketContentType.MultiplexedRegion;
				default:
					throw new NotSupportedException(string.Format(CultureInfo.CurrentCulture, StreamsResources.UnexpectedPacketContentTypeEncountered));
			}
		}

		protected override Guid GetPersistenceType(PacketContent item)
		{
			return s_persistenceTypes[GetContentType(item)];
		}

		protected override PacketContent CreateItem(Guid type)
		{
			var contentType = s_persistenceTypes.FirstOrDefault(pair => pair.Value == type);
			// An unknown type reads as null, and its data is skipped.
			return contentType.Value == type ? Create(contentType.Key) : null;
		}

		protected override string GetChildName(PacketContent item)
		{
			return item.InternalName;
		}
	}
}
