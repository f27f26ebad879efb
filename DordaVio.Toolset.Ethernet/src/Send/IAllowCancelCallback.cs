/*
 * Receives whether an operation may currently be cancelled and whether it is long running.
 */
namespace DordaVio.Toolset.Ethernet.Send
{
   internal interface IAllowCancelCallback
   {
      void OnAllowCancel(bool allowCancel);

      void OnLongRunning(bool longRunning);
   }
}
