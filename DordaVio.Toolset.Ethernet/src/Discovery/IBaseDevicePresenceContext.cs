/*
 * Declares a single RaiseChange call that implementers use to signal a change.
 */
namespace DordaVio.Toolset.Ethernet.Discovery
{
  internal interface IBaseDevicePresenceContext
  {
    void RaiseChange();
  }
}
