namespace DordaVio.Toolset.Setups.Comparison
{
	/// <summary>
	/// The part of the comparison report for a setup node. A locked node shows only its hash, so that two locked nodes
	/// compare equal exactly when their content is equal.
	/// </summary>
	public abstract class SetupNodeRenderer : Renderer
	{
		protected SetupNodeRenderer(ISetupNode node, string hash)
		{
			if (node == null)
				throw new System.ArgumentNullException(nameof(node));
			Identifier = node.Name;
			Name = node.Name;
			Uri = node.Uri;
			IsLocked = node.LockedByParent;
			Hash = hash;
			CanMerge = node is IPersistableSetupNode && !IsLocked;
		}

		/// <summary>
		/// Gets a value indicating whether the node can be merged from one setup into another: a merge exports the
		/// node's content and imports it over the node of the same URI, which a persistable node that is not locked
		/// allows. The comparison offers to merge a pair of nodes that both sides (or the one holding it) allow.
		/// </summary>
		public bool CanMerge { get; }
	}
}
