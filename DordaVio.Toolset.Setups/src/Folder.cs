using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;

namespace DordaVio.Toolset.Setups
{
	/// <summary>
	/// A setup node holding other setup nodes, which users add from the node types the folder makes available.
	/// </summary>
	public class Folder : PersistableSetupNode
	{
		private const int s_currentVersion = 1;
		private static readonly Guid s_nodeType = new Guid("{5B0E8C2A-6F3D-4E55-9A1C-2D7B41F0C6E3}");
		private static readonly SmartProperty<SetupNodeCollection, Folder> s_setupNodes =
			CreateProperty(folder => folder.SetupNodes, new InternalPersistedCollectionData<Folder, SetupNodeCollection, SetupNode>());

		private readonly string m_name;

		/// <summary>
		/// Initializes a new instance of the <see cref="Folder"/> class.
		/// </summary>
		/// <param name="name">The name of the folder.</param>
		/// <param name="availableNodes">The factories of the node types users can add to the folder.</param>
		/// <param name="isFavorite">Whether the folder is one of the user's favourite nodes.</param>
		public Folder(string name, Collection<SetupNodeFactory> availableNodes, bool isFavorite)
		{
			if (string.IsNullOrEmpty(name))
				throw new ArgumentNullException(nameof(name));
			if (availableNodes == null)
				throw new ArgumentNullException(nameof(availableNodes));
			m_name = name;
			IsFavorite = isFavorite;
			s_setupNodes.SetValue(this, new SetupNodeCollection(availableNodes.ToDictionary(factory => factory.NodeType)));
		}

		protected override void Deserialize(BinaryReader reader)
		{
			if (reader == null)
				throw new ArgumentNullException(nameof(reader));
			if (reader.ReadInt32() > s_currentVersion)
				throw new PersistenceVersionTooNewException(PersistenceVersionTooNew);
			base.Deserialize(reader);
			s_setupNodes.Read(this, reader);
		}

		protected override void Serialize(BinaryWriter writer)
		{
			if (writer == null)
				throw new ArgumentNullException(nameof(writer));
			writer.Write(s_currentVersion);
			base.Serialize(writer);
			s_setupNodes.Write(this, writer);
		}

		/// <summary>Gets the nodes of the folder.</summary>
		public SetupNodeCollection SetupNodes => s_setupNodes.GetValue(this);

		/// <summary>Gets the node type of folders.</summary>
		public static Guid GetNodeType() => s_nodeType;

		protected override Guid NodeType => s_nodeType;

		protected override string GetLocalizedName() => m_name;
	}
}
