using System;
using System.IO;
using DordaVio.Toolset.Setups.Interfaces;

namespace DordaVio.Toolset.Setups
{
	/// <summary>
	/// A setup node whose content is saved in setup files, and can be exported and imported on its own.
	/// </summary>
	public interface IPersistableSetupNode : ISetupNode, IExportable, IImportable
	{
	}

	/// <summary>
	/// Base class of the setup nodes whose content is saved in setup files (nodes of other kinds are rebuilt from the
	/// device description only).
	/// </summary>
	public abstract class PersistableSetupNode : SetupNode, IPersistableSetupNode
	{
		/// <summary>Writes the content of the node, for <see cref="Import"/>.</summary>
		public void Export(BinaryWriter writer)
		{
			if (writer == null)
				throw new ArgumentNullException(nameof(writer));
			writer.Write(SetupNodeType);
			// Exporting is not saving: the node keeps its unsaved state.
			var hadUnsavedChanges = HasUnsavedChanges;
			Serialize(writer);
			if (hadUnsavedChanges)
				MarkAsHavingUnsavedChanges();
		}

		/// <summary>Replaces the content of the node by content written by <see cref="Export"/> from a node of the same type.</summary>
		public void Import(BinaryReader reader)
		{
			if (reader == null)
				throw new ArgumentNullException(nameof(reader));
			if (LockedByParent)
				throw new NotEditableException();
			if (reader.ReadGuid() != SetupNodeType)
				throw new IOException(Properties.Resources.PersistenceWrongMetadata);
			using (GetUndoToken(Properties.Resources.ImportNodeUndoToken))
			{
				Load(reader);
				MarkAsHavingUnsavedChanges();
			}
		}
	}
}
