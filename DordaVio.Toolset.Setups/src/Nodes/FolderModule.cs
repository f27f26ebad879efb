using System;
using System.Collections.ObjectModel;


namespace DordaVio.Toolset.Setups.Nodes
{
    /// <summary>
    /// Module to create a folder
    /// </summary>
	[Obsolete( "Moved to DordaVio.Toolset.Metadata.Core" )]
	public sealed class FolderModule : DeviceModule
	{
		#region Fields
		/// <summary>
		/// The same list is passed to every folder this module creates, so changes to it reach
		/// folders made later.
		/// </summary>
		private readonly Collection<SetupNodeFactory> m_availableNodes = new Collection<SetupNodeFactory>();
		#endregion

		#region Construction
		/// <summary>
		/// Create a new instance
		/// </summary>
		public FolderModule()
		{
		}
		#endregion

		#region Public Properties
		/// <summary>
		/// Nodes which can be added to the setup folder
		/// </summary>
		public Collection<SetupNodeFactory> AvailableNodes
		{
			get
			{
				return m_availableNodes;
			}
		}

		#endregion

		#region Public Methods
		/// <summary>
		/// Create a new node
		/// </summary>
		/// <returns></returns>
		public override SetupNode Create()
		{
			// Every new folder starts with the default localized name.
			return new Folder( NodeResources.NewFolderName, m_availableNodes, IsFavorite );
		}

		#endregion
	}
}
