/*
 * Holds the descriptive properties of one device as a plain settable record, along with the time
 * it was last updated. It can also produce an independent copy of itself.
 */
using System;

namespace DordaVio.Toolset.Telemetry.Service
{
   /// <summary>
   /// Contains device properties for storing in the <see cref="DataStore"/>.
   /// </summary>
   public sealed class DevicePropertiesMapping
   {
      /// <summary>
      /// Gets/sets a <see cref="String"/> value.
      /// </summary>
      public String DeviceType { get; set; }
      /// <summary>
      /// Gets/sets a <see cref="Int32"/> value.
      /// </summary>
      public Int32 SerialNumber { get; set; }
      /// <summary>
      /// Gets/sets a <see cref="String"/> value.
      /// </summary>
      public String DeviceId { get; set; }
      /// <summary>
      /// Gets/sets a <see cref="String"/> value.
      /// </summary>
      public String Name { get; set; }
      /// <summary>
      /// Gets/sets a <see cref="String"/> value.
      /// </summary>
      public String DeviceCategory { get; set; }
      /// <summary>
      /// Gets/sets a <see cref="String"/> value.
      /// </summary>
      public String ShortComment { get; set; }
      /// <summary>
      /// Gets/sets a <see cref="String"/> value.
      /// </summary>
      public String LongComment { get; set; }
      /// <summary>
      /// Gets/sets a <see cref="String"/> value.
      /// </summary>
      public String UserComment { get; set; }
      /// <summary>
      /// Gets/sets a <see cref="DateTime"/> value.
      /// </summary>
      public DateTime LastUpdateTime { get; set; }

      /// <summary>
      /// Clones this <see cref="DevicePropertiesMapping"/>.
      /// </summary>
      /// <returns>A copy of this <see cref="DevicePropertiesMapping"/>.</returns>
      public DevicePropertiesMapping Clone()
      {
         // Builds a new object and copies every property across one by one. Each property is a
         // string, an Int32 or a DateTime, and strings can't be changed in place. So setting a
         // property on the copy or on the original later never changes the other. Any property
         // added to the class must also be added here, or clones will silently leave it at its
         // default.
         return new DevicePropertiesMapping
         {
            DeviceType = DeviceType,
            SerialNumber = SerialNumber,
            DeviceId = DeviceId,
            Name = Name,
            DeviceCategory = DeviceCategory,
            ShortComment = ShortComment,
            LongComment = LongComment,
            UserComment = UserComment,
            LastUpdateTime = LastUpdateTime
         };
      }
   }
}
