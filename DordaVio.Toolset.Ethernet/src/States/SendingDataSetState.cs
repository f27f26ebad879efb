namespace DordaVio.Toolset.Ethernet.States
{
   /// <summary>
   /// The state associated with sending data sets.
   /// </summary>
   public enum SendingDataSetState
   {
      /// <summary>
      /// Specifies that the download operation has been queued and is waiting to be executed.
      /// </summary>
      Queued = 0,

      /// <summary>
      /// Specifies that the download operation has is processing.
      /// </summary>
      Processing = 1,

      /// <summary>
      /// Specifies that the download operation succeeded.
      /// </summary>
      Success = 2,

      /// <summary>
      /// Specifies that the download operation failed.
      /// </summary>
      Failed = 3
   }
}
