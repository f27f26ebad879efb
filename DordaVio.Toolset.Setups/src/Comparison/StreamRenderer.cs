using System;
using System.Globalization;
using DordaVio.Toolset.Setups;
using DordaVio.Toolset.Setups.Streams;

namespace DordaVio.Toolset.Setups.Comparison
{
   /// <summary>
   /// Obsolete: moved to DordaVio.Toolset.Metadata.Core.
   /// </summary>
   [Obsolete("Moved to DordaVio.Toolset.Metadata.Core")]
   public abstract class StreamRenderer : SetupElementRenderer
   {
      #region Construction

      protected StreamRenderer(IOStream stream)
         : base(stream)
      {
         // Locked if protected and code does not match
         IsLocked = stream.IsProtected && !stream.ProtectionCodeMatchesDongle;
         // Runs even when the stream is locked, unlike AlarmsNodeRenderer, which skips populating.
         Populate(stream);
      }

      #endregion

      #region Properties

      /// <summary>
      /// The direction of the IO stream.
      /// </summary>
      public string Direction
      {
         get;
         private set;
      }

      /// <summary>
      /// The timeout of the IO stream.
      /// </summary>
      public string Timeout
      {
         get;
         private set;
      }

      /// <summary>
      /// The description associated with the IO stream.
      /// </summary>
      public string Description
      {
         get; 
         private set;
      }

      /// <summary>
      /// The port and baud rate of the CAN stream.
      /// </summary>
      public string Port
      {
         get;
         protected set;
      }


      #endregion

      #region Methods

      private void Populate(IOStream stream)
      {
         Identifier = stream.Name;
         Name = stream.Name;
         Direction = EnumLabelConverter.Format(stream.Direction);

         // Zero or negative timeouts leave Timeout null, so they show as no value.
         if (stream.Timeout > TimeSpan.Zero)
         {
            Timeout = String.Format(CultureInfo.CurrentCulture, ComparisonResources.TimeInSecondsFormat, stream.Timeout.TotalSeconds);
         }

         Description = stream.Description;
      }

      #endregion
   }
}
