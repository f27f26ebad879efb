namespace DordaVio.Toolset.Ethernet.States
{
   /// <summary>
   /// The state associated with the OS message.
   /// </summary>
   public enum OsMessageState
   {
      /// <summary>
      /// Specifies that the OS message is queued.
      /// </summary>
      Queued = 0,

      /// <summary>
      /// Specifies that the OS message succeeded.
      /// </summary>
      Succeeded = 1,

      /// <summary>
      /// Specifies that the OS message failed.
      /// </summary>
      Failed = 2
   }
}
