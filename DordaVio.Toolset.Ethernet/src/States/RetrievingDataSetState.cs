namespace DordaVio.Toolset.Ethernet.States
{
   /// <summary>
   /// The state associated with retrieving data sets.
   /// </summary>
   public enum RetrievingDataSetState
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
      /// Specifies that the download operation succeeded and the data set retrieved successfully.
      /// </summary>
      /// <remarks>
      /// <para>When success is reported, non-<see langword="null"/> data should be expected.</para>
      /// </remarks>
      Success = 2,

      /// <summary>
      /// Specifies that the download operation failed.
      /// </summary>
      /// <remarks>
      /// <para>When failed is reported, <see langword="null"/> data should be expected.</para>
      /// </remarks>
      Failed = 3
   }
}
