namespace DordaVio.Toolset.Ethernet.Offload
{
   /// <summary>
   /// The state of the availability of background outing data.
   /// </summary>
   internal enum BackgroundOutingDataState
   {
      /// <summary>
      /// Indicates that it is unknown whether the device supports background outing data.
      /// </summary>
      Unknown = 0,

      /// <summary>
      /// Indicates that the device does not support background outing data.
      /// </summary>
      Unsupported = 1,

      /// <summary>
      /// Indicates that the device supports background outing data, but no synchronisation data is
      /// available for use.
      /// </summary>
      SupportedWithoutSyncData = 2,

      /// <summary>
      /// Indicates that the device supports background outing data, and synchronisation data is
      /// available for use.
      /// </summary>
      Supported = 3
   }
}
