namespace DordaVio.Toolset.Setups.Nodes {
   using System;
   using System.Diagnostics.CodeAnalysis;
   using System.IO;
   using System.Linq;
   using DordaVio.Toolset.Setups.Channels;
   using DordaVio.Toolset.Setups.Comparison;
   using DordaVio.Toolset.Setups.Constants;
   using DordaVio.Toolset.Setups.Validators;

   /// <summary>
   /// A setup node that wraps a collection of mathematical channels.
   /// </summary>
   [Obsolete("Moved to DordaVio.Toolset.Metadata.Core")]
   public class MathNode : PersistableSetupNode {
      /// <summary>
      /// The current persistence version.
      /// </summary>
      private const Int32 s_currentVersion = 1;

      /// <summary>
      /// The <see cref="Channels"/> property.
      /// </summary>
      private static readonly SmartProperty<MathChannelCollection, MathNode> s_channels;

      /// <summary>
      /// The <see cref="Constants"/> property.
      /// </summary>
      private static readonly SmartProperty<MathConstantCollection, MathNode> s_constants;

      /// <summary>
      /// The name of the node.
      /// </summary>
      private readonly String m_nodeName;

      /// <summary>
      /// The <see cref="Guid"/> that uniquely identifies the math node type.
      /// </summary>
      private readonly Guid m_nodeType;

      /// <summary>
      /// Initializes a new instance of the <see cref="MathNode"/> class.
      /// </summary>
      /// <param name="name">
      /// The name of the node.
      /// </param>
      /// <param name="nodeType">
      /// The <see cref="Guid"/> that uniquely identifies the math node type.
      /// </param>
      /// <param name="maximumAllowedChannels">
      /// The maximum number of allowed math channels.
      /// </param>
      /// <param name="maximumAllowedConstants">
      /// The maximum number of allowed math constants.
      /// </param>
      /// <param name="visibility">
      /// The <see cref="SetupNodeVisibility"/> for this node.
      /// </param>
      [Obsolete("New code should use the constructor that allows the isFavorite flag to be passed.", true)]
      public MathNode(String name, Guid nodeType, Int32 maximumAllowedChannels, Int32 maximumAllowedConstants,
                      SetupNodeVisibility visibility)
         : this(name, nodeType, maximumAllowedChannels, maximumAllowedConstants, visibility, false) {
      }

      /// <summary>
      /// Initializes a new instance of the <see cref="MathNode"/> class.
      /// </summary>
      /// <param name="name">
      /// The name of the node.
      /// </param>
      /// <param name="nodeType">
      /// The <see cref="Guid"/> that uniquely identifies the math node type.
      /// </param>
      /// <param name="maximumAllowedChannels">
      /// The maximum number of allowed math channels.
      /// </param>
      /// <param name="maximumAllowedConstants">
      /// The maximum number of allowed math constants.
      /// </param>
      /// <param name="visibility">
      /// The <see cref="SetupNodeVisibility"/> for this node.
      /// </param>
      /// <param name="isFavorite">
      /// A value indicating whether the node is marked as a favorite in the setup browser.
      /// </param>
      public MathNode(String name, Guid nodeType, Int32 maximumAllowedChannels, Int32 maximumAllowedConstants,
                      SetupNodeVisibility visibility, Boolean isFavorite) {
         // A null or empty name is refused because GetLocalizedName returns this string unchanged
         // as the node's display name.
         if (String.IsNullOrEmpty(name))
            throw new ArgumentNullException("name");
         // Guid.Empty is refused because NodeType reports this value as the identity of the node
         // type.
         if (nodeType == Guid.Empty)
            throw new ArgumentNullException("nodeType");

         m_nodeName = name;
         m_nodeType = nodeType;
         Visibility = visibility;
         IsFavorite = isFavorite;
         // Each node gets its own pair of collections, built here with the limits passed in;
         // Deserialize later loads into these same instances.
         s_channels.SetValue(this, new MathChannelCollection(maximumAllowedChannels));
         s_constants.SetValue(this, new MathConstantCollection(maximumAllowedConstants));

         // Each visibility sets the starting state. Hidden and VisibleLocked lock the node,
         // HideDisable disables it, and VisibleModifiable leaves it editable.
         switch (Visibility) {
            case SetupNodeVisibility.Locked:
               Lock();
               break;
            case SetupNodeVisibility.Hidden:
               IsEnabled = false;
               break;
            case SetupNodeVisibility.ReadOnly:
               Lock();
               break;
            case SetupNodeVisibility.Editable:
               break;
            default:
               // A value outside the four known members fails construction, so any new visibility
               // needs its own case here.
               throw new UnexpectedEnumValueException("Visibility", (Int32)Visibility, typeof(SetupNodeVisibility));
         }
      }

      /// <summary>
      /// Read the object data from the stream.
      /// </summary>
      /// <param name="reader">
      /// The reader to read from.
      /// </param>
      [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0")]
      protected override void Deserialize(BinaryReader reader) {
         // The version is the first Int32 of the node's data, because Serialize writes it before
         // the base data.
         var serializedVersion = reader.ReadInt32();
         // Versions up to s_currentVersion are accepted. A newer version is refused because its
         // layout cannot be known.
         if (serializedVersion > s_currentVersion) {
            throw new IOException(PersistenceVersionTooNew);
         }
         // The base data, channels and constants must be read in the same order Serialize writes
         // them, or every later field is misread.
         base.Deserialize(reader);
         // This runs after the base data is read, so IsEnabled follows the Visibility value held
         // once loading is done. OnInitialized applies the same rule.
         IsEnabled = (Visibility != SetupNodeVisibility.Hidden);
         // Channels and constants are loaded into the collections the constructor created, not
         // into new ones.
         s_channels.Read(this, reader);
         s_constants.Read(this, reader);
      }

      /// <summary>
      /// Write the object data to the stream.
      /// </summary>
      /// <param name="writer">
      /// The writer to serialize to.
      /// </param>
      [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0")]
      protected override void Serialize(BinaryWriter writer) {
         // The write order is version, base data, channels, constants, and Deserialize depends on
         // it.
         writer.Write(s_currentVersion);
         base.Serialize(writer);
         s_channels.Write(this, writer);
         s_constants.Write(this, writer);
      }

      /// <summary>
      /// Gets the collection of mathematical channels defined for this setup.
      /// </summary>
      public MathChannelCollection Channels {
         get { return s_channels.GetValue(this); }
      }

      /// <summary>
      /// Gets the collection of mathematical constants defined for this setup.
      /// </summary>
      public MathConstantCollection Constants {
         get { return s_constants.GetValue(this); }
      }

      /// <summary>
      /// Gets the localized name of the node.
      /// </summary>
      /// <returns>
      /// The localized name of the node.
      /// </returns>
      protected override String GetLocalizedName() {
         return m_nodeName;
      }

      /// <summary>
      /// Gets the node type.
      /// </summary>
      protected override Guid NodeType {
         get {
            return m_nodeType;
         }
      }

      /// <summary>
      /// Perform setup when this instance is initialized.
      /// </summary>
      protected override void OnInitialized() {
         base.OnInitialized();
         // HideDisable is the only visibility that leaves the node disabled.
         IsEnabled = (Visibility != SetupNodeVisibility.Hidden);
      }

      /// <summary>
      /// Generates a renderer for the derived class.
      /// </summary>
      /// <returns>
      /// The new <see cref="Renderer"/>.
      /// </returns>
      protected override Renderer GenerateRenderer() {
         return new MathNodeRenderer(this, GenerateReportHash());
      }

      /// <summary>
      /// Validates that a list does not hold more items than the node allows.
      /// </summary>
      /// <typeparam name="TData">
      /// The data type.
      /// </typeparam>
      private sealed class ContentsValidation<TData> : ListValidation<TData, MathNode> {
         /// <summary>
         /// Initializes a new instance of the <see cref="ContentsValidation{TData}"/> class.
         /// </summary>
         /// <param name="message">
         /// The message to display if the validation fails.
         /// </param>
         public ContentsValidation(String message) {
            // The limit is read from the node each time validation runs, not fixed here, so each
            // node is checked against its own collection's maximum.
            AddValidator(new MaximumItemCountValidator<TData, MathNode>(node => typeof(TData) == typeof(MathConstant) ? node.Constants.MaximumConstants : node.Channels.MaximumChannels, message));
         }
      }

      /// <summary>
      /// Gets the Guid that uniquely identifies the math channel type.
      /// </summary>
      public static Guid MathChannelType {
         get {
            return MathChannelFactory.MathChannelType;
         }
      }

      /// <summary>
      /// Initializes static members of the <see cref="MathNode"/> class.
      /// </summary>
      static MathNode() {
         // These properties are created once for the type, and every instance stores its own
         // values through them. Each collection gets a ContentsValidation that carries its own
         // too-many message.
         s_channels = CreateProperty(node => node.Channels,
                                     new PersistedCollectionData<MathNode, MathChannelCollection, MathChannel>(new ContentsValidation<MathChannel>(NodeResources.TooManyMathChannelsDefined)));
         s_constants = CreateProperty(node => node.Constants,
                                      new PersistedCollectionData<MathNode, MathConstantCollection, MathConstant>(new ContentsValidation<MathConstant>(NodeResources.TooManyMathConstantsDefined)));
      }
   }
}
