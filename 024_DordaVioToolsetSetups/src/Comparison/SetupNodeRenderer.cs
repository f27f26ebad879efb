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
		}
	}
}
