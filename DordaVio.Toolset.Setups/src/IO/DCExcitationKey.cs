namespace DordaVio.Toolset.Setups.IO {
   using System;
   using System.IO;

   /// <summary>
   /// Represents a key to an excitation resource.
   /// </summary>
   /// <remarks>
   /// This class is typically used in conjunction with the <see cref="DCExcitation"/> base class.
   /// See the that class's remarks topic for more details on implementing a driver setup
   /// that uses DC excitations.
   /// </remarks>
   /// <threadsafety static="true" instance="true" />
   [Obsolete("Moved to DordaVio.Toolset.Metadata.Core", false)]
   public sealed class DCExcitationKey : ResourceKey {

      /// <summary>
      /// The static constructor runs once, before the first use of this type, so the display name
      /// is registered before any key instance exists or any lookup by key type can ask for it.
      /// </summary>
      static DCExcitationKey() {
         // Both this key and DCExcitation.TypeName use IOResources.DCExcitationTypeName, so the
         // catalog and key lookups show the same text. If you change one, change the other too.
         ResourceKey.RegisterTypeDisplayName(typeof(DCExcitationKey), IOResources.DCExcitationTypeName);
      }
      #region ctors
      /// <summary>
      /// Initializes a new instance of the <see cref="DCExcitationKey"/> class.
      /// </summary>
      /// <param name="name">Specifies the unique name of the DC excitation.</param>
      /// <exception cref="ArgumentException">
      /// <para>
      /// <paramref name="name"/> is NULL (<b>Nothing</b> in Visual Basic).
      /// </para>
      /// <para>- or -</para>
      /// <para>The <paramref name="name"/> parameter is defined as an empty string ("").</para>
      /// </exception>
      /// <exception cref="ArgumentNullException"><paramref name="name"/> is <see langword="null"/></exception>
      public DCExcitationKey(string name)
         : base(name) {
      }

      /// <summary>
      /// Initializes a new instance of the <see cref="DCExcitationKey"/> class.
      /// </summary>
      /// <param name="reader">A binary reader from which the setup element data is deserialized.</param>
      /// <exception cref="ArgumentNullException"><paramref name="reader"/> is <see langword="null"/></exception>
      /// <exception cref="ArgumentException">
      /// <para>The serialized key does not have the expected type.</para>
      /// <para>- or -</para>
      /// <para>The serialized key specifies an invalid string representation of the
      /// database identity.</para>
      /// </exception>
      public DCExcitationKey(BinaryReader reader)
         : base(reader) {
      }
      #endregion
   }
}
