/*
 * Creates a SetupLockingNode from the module's SetupLockingVariantSettings and its IsFavorite flag
 * each time Create is called.
 */
namespace DordaVio.Toolset.Setups.Nodes
{
  public class SetupLockingModule : DeviceModule
  {
    public SetupLockingModule() : base()
    {
    }

    public override SetupNode Create()
    {
      return new SetupLockingNode(GetSettings<SetupLockingVariantSettings>(), IsFavorite);
    }
  }
}
