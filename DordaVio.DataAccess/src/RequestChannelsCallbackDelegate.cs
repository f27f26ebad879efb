/*
 * Unsafe callback signature receiving a raw pointer to nCount 64-bit ids.
 */
namespace DordaVio.DataAccess
{
	public unsafe delegate void RequestChannelsCallbackDelegate(long* pnIds, int nCount);
}
