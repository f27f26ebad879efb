namespace DordaVio.Toolset.Setups.Lin
{
   using System;
   using System.Globalization;
   using System.IO;
   using System.Linq.Expressions;

   /// <summary>
   /// Topology setup requirement for specific Lin port.
   /// </summary>
   [Obsolete("Moved to DordaVio.Toolset.Metadata.Core", false)]
   public sealed class LinPortRequirement : ResourceRequirement<LinPort>
   {
      #region Constants and Fields

      private const int s_currentVersion = 1;

      /// <summary>
      /// Changing the mode or baud rate through these properties raises OnChanged with empty event
      /// data.
      /// </summary>
      private static readonly SmartProperty<LinPortMode, LinPortRequirement> s_mode =
         CreateProperty(
            (LinPortRequirement requirement) => requirement.Mode,
            new EnumData<LinPortRequirement, LinPortMode>((requirement, direction) => requirement.OnChanged(EventArgs.Empty)));

      private static readonly SmartProperty<int, LinPortRequirement> s_baudRate =
         CreateProperty(
            (LinPortRequirement requirement) => requirement.BaudRate,
            new PersistedIntegerData<LinPortRequirement>((requirement, baudRate) => requirement.OnChanged(EventArgs.Empty)));

      #endregion Constants and Fields

      #region Constructors and Destructors

      /// <summary>
      /// Constructs a new instance of the <see cref="LinPortRequirement"/> class.
      /// </summary>
      /// <param name="validation">Key validation.</param>
      /// <param name="fixedRequirements">Fixed requirements.</param>
      public LinPortRequirement(KeyValidation validation, FixedRequirements fixedRequirements)
         : base(UsageRestrictions.None, validation, fixedRequirements)
      {
      }

      #endregion Constructors and Destructors

      #region Methods

      /// <summary>
      ///   Deserializes this setup element.
      /// </summary>
      /// <param name="reader">
      /// The reader from which serialized data is read.
      /// </param>
      /// <exception cref="ObjectDisposedException">
      /// This setup element has been disposed.
      /// </exception>
      /// <exception cref="IOException">
      /// The persistent form of the requirement is malformed.
      /// </exception>        
      [System.Diagnostics.CodeAnalysis.SuppressMessage(
         "Microsoft.Design", 
         "CA1062:Validate arguments of public methods",
         MessageId = "0")]      
      protected override void Deserialize(BinaryReader reader)
      {
         // The version number comes first so a stream written by a newer format is rejected before
         // any field is read; older or equal versions fall through and are read with the current
         // layout.
         int version = reader.ReadInt32();
         if (version > LinPortRequirement.s_currentVersion)
         {
            throw new IOException(SetupElement.PersistenceVersionTooNew);
         }

         // The read order must mirror Serialize exactly: version, base data, baud rate, then mode.
         // Reordering either method without the other corrupts every saved requirement.
         base.Deserialize(reader);
         LinPortRequirement.s_baudRate.Read(this, reader);
         LinPortRequirement.s_mode.Read(this, reader);            
      }

      /// <summary>
      ///   Serializes this instance.
      /// </summary>
      /// <param name="writer">
      /// The writer to where the serialized data is written.
      /// </param>
      /// <exception cref="ObjectDisposedException">
      /// This setup element has been disposed.
      /// </exception>
      [System.Diagnostics.CodeAnalysis.SuppressMessage(
         "Microsoft.Design",
         "CA1062:Validate arguments of public methods",
         MessageId = "0")]      
      protected override void Serialize(BinaryWriter writer)
      {
         // Bump this constant when the layout below changes, and teach Deserialize to handle the
         // older versions it will then still accept.
         writer.Write(LinPortRequirement.s_currentVersion);
         base.Serialize(writer);
         LinPortRequirement.s_baudRate.Write(this, writer);            
         LinPortRequirement.s_mode.Write(this, writer);
      }

      #endregion Methods      

      #region Properties

      /// <summary>
      ///   Gets or sets a key for this resource requirement.
      /// </summary>
      public LinPortKey Key
      {
         get
         {
            // Returns null when the stored key is not a LinPortKey, so callers must handle a null
            // key.
            return this.ResourceKey as LinPortKey;
         }

         set
         {
            this.ResourceKey = value;
         }
      }

      /// <summary>
      ///   Gets the Lin port to which this resource is resolved; or <b>Null</b> in case
      ///   it cannot be resolved.
      /// </summary>
      private LinPort Port
      {
         get
         {
            LinPort port = null;
            // Resolution is skipped until the element has been initialized, so validation before
            // then sees no port and adds no baud rate error.
            if (this.Key != null && this.HasBeenInitialized)
            {
               // A resource of another type yields null rather than an exception; that case is
               // reported through GetWrongResourceTypeErrorMessage.
               port = this.Setup.ResolveResource(this.Key) as LinPort;
            }

            return port;
         }
      }

      /// <summary>
      ///   Gets or sets the master/slave mode.
      /// </summary>
      public LinPortMode Mode
      {
         get
         {
            return LinPortRequirement.s_mode.GetValue(this);
         }

         set
         {
            // Both setters refuse changes on read-only instances; assigning a value goes through
            // the smart property, whose change callback raises OnChanged.
            if (this.IsReadOnly)
            {
               throw new NotEditableException();
            }

            LinPortRequirement.s_mode.SetValue(this, value);
         }
      }

      /// <summary>
      ///   Gets or sets expected Lin baud rate.
      /// </summary>
      public int BaudRate
      {
         get
         {
            return LinPortRequirement.s_baudRate.GetValue(this);
         }

         set
         {
            if (this.IsReadOnly)
            {
               throw new NotEditableException();
            }

            LinPortRequirement.s_baudRate.SetValue(this, value);
         }
      }
      #endregion Properties

      #region Overrides of ResourceRequirement

      /// <summary>
      ///   Determines display name for this resource type.
      /// </summary>
      /// <returns>Display name.</returns>
      protected override string GetResourceTypeDisplayName()
      {
         return ResourceKey.GetTypeDisplayName(typeof(LinPortKey));
      }

      /// <summary>
      ///   Gets the error message used when the resolved resource is not a Lin port.
      /// </summary>
      /// <param name="resource">The resource that was resolved.</param>
      /// <returns>Error message.</returns>
      [System.Diagnostics.CodeAnalysis.SuppressMessage(
         "Microsoft.Design",
         "CA1062:Validate arguments of public methods",
         MessageId = "0")]      
      protected override string GetWrongResourceTypeErrorMessage(Resource resource)
      {
         return string.Format(CultureInfo.CurrentCulture, LinResources.ResourceIsNotALINPort, resource.Name);
      }

      /// <summary>
      /// Performs actual validation process.
      /// </summary>
      protected override void OnValidate()
      {
         // Baud rate errors from an earlier run are cleared first, so a rate that has since become
         // valid, or a disabled or unresolved port, leaves no stale error behind.
         this.ClearErrorsForProperty(LinPortRequirement.s_baudRate);
         
         base.OnValidate();

         if (this.IsEnabled == true)
         {
            LinPort port = this.Port;
            
            // An unresolved port produces no baud rate error here; the range check only runs once
            // the key resolves to a LinPort.
            if (port != null)
            {
               // Both bounds are inclusive: with a port range of 1000 to 20000, a rate of 20000
               // passes and 20001 is reported.
               if (this.BaudRate < port.MinimumBaudRate || this.BaudRate > port.MaximumBaudRate)
               {
                  this.AddErrorForProperty(
                     LinPortRequirement.s_baudRate, 
                     new ValidationResult(
                        this,
                        string.Format(
                           CultureInfo.CurrentCulture, 
                           LinResources.InvalidBaudRate,
                           port.Name, 
                           port.MinimumBaudRate, 
                           port.MaximumBaudRate)));
               }
            }
         }
      }
      #endregion
   }
}
