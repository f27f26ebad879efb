using System;
using System.Collections.Generic;
using System.IO;

namespace DordaVio.Toolset.Setups
{
	/// <summary>
	/// The node at the top of a setup: it holds the nodes created from the modules of the device description, and is
	/// the starting point of the URIs of the elements in them.
	/// </summary>
	public sealed class RootFolder : SetupNode
	{
		private const int s_currentVersion = 1;
		private static readonly Guid s_nodeType = new Guid("{0C6B7B4E-2B91-4E1F-8C5F-7D3A9E21B6A4}");
		private static readonly SmartProperty<ContentCollection, RootFolder> s_contents =
			CreateProperty(folder => folder.ContentNodes, new InternalPersistedCollectionData<RootFolder, ContentCollection, SetupNode>());

		/// <summary>Gets the namespace of the URIs of the nodes of a setup.</summary>
		public static string UriNamespace => "Root";

		/// <summary>Gets the text that follows the namespace in the URI of the root folder itself.</summary>
		public static string RootFolderMarker => "\\";

		internal RootFolder()
		{
			Visibility = SetupNodeVisibility.Editable;
			s_contents.SetValue(this, new ContentCollection());
		}

		protected override void Deserialize(BinaryReader reader)
		{
			if (reader.ReadInt32() > s_currentVersion)
				throw new PersistenceVersionTooNewException(PersistenceVersionTooNew);
			base.Deserialize(reader);
			s_contents.Read(this, reader);
		}

		protected override void Serialize(BinaryWriter writer)
		{
			writer.Write(s_currentVersion);
			base.Serialize(writer);
			s_contents.Write(this, writer);
		}

		/// <summary>Gets the nodes of the setup.</summary>
		public IEnumerable<SetupNode> Contents => ContentNodes;

		private ContentCollection ContentNodes => s_contents.GetValue(this);

		internal void Add(SetupNode node)
		{
			if (node == null)
				throw new ArgumentNullException(nameof(node));
			ContentNodes.AddNode(node);
		}

		public override string Uri => UriNamespace + Setup.NamespaceSeparator + RootFolderMarker;

		/// <summary>Resolves the part of a URI after the root folder marker.</summary>
		internal SetupElement Resolve(string path)
		{
			return string.IsNullOrEmpty(path) ? this : ResolveChildUri(this, path);
		}

		protected override Guid NodeType => s_nodeType;

		protected override string GetLocalizedName() => SetupsResources.RootFolderNodeName;

		/// <summary>
		/// The nodes of the device modules: fixed once the setup is created, and saved by node type so that each node
		/// reads its own data back.
		/// </summary>
		private sealed class ContentCollection : FixedContentSetupElementCollection<SetupNode, RootFolder, Guid>
		{
			public ContentCollection()
				: base(true)
			{
			}

			internal void AddNode(SetupNode node)
			{
				AddItem(node);
			}

			protected override bool ShouldPersistItem(SetupNode data) => data is PersistableSetupNode;

			protected override Guid GetIdentifier(SetupNode item) => item.SetupNodeType;

			protected override Guid ReadIdentifier(BinaryReader reader) => reader.ReadGuid();

			protected override void WriteIdentifier(Guid id, BinaryWriter writer) => writer.Write(id);

			protected override string GetChildName(SetupNode item) => item.Name;
		}
	}
}
