using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using DordaVio.Dbc;
using DordaVio.Toolset.Setups.Channels;

namespace DordaVio.Toolset.Setups.IO
{
  [Obsolete( "Moved to DordaVio.Toolset.Metadata.Core", false )]
  public abstract class IOElement : Resource
  {
    #region Persistence

    /// <summary>
    /// Serialize writes this first, and Deserialize rejects any higher version.
    /// </summary>
    private const Int32 s_currentVersion = 1;

    #endregion

    /// <summary>
    /// Gets the available IO element categories
    /// </summary>
    public abstract IEnumerable<Guid> Categories { get; }

    protected IOElement( string defaultName, string description )
      : base( defaultName )
    {
      #region Argument Checks

      // An empty string is rejected as well as null, and both are reported as
      // ArgumentNullException.
      if( String.IsNullOrEmpty( defaultName ) ) { throw new ArgumentNullException( "defaultName" ); }

      if( String.IsNullOrEmpty( description ) ) { throw new ArgumentNullException( "description" ); }

      #endregion

      m_physicalConnectorDescription = description;
      // The default name also seeds DisplayName, so a new element starts with a non-empty display
      // name.
      s_displayName.SetValue( this, defaultName );
    }

    [SuppressMessage( "Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0" )]
    protected override void Deserialize( BinaryReader reader )
    {
      // Name is captured before the base reads the stream and restored afterwards. The name given
      // at construction therefore survives loading, and only DisplayName comes from the stream.
      string originalName = Name;

      var version = reader.ReadInt32();
      if( version > s_currentVersion ) { throw new IOException( PersistenceVersionTooNew ); }

      // The read order must mirror Serialize: version, base data, then display name.
      base.Deserialize( reader );
      s_displayName.Read( this, reader );

      Name = originalName;
    }

    [SuppressMessage( "Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0" )]
    protected override void Serialize( BinaryWriter writer )
    {
      writer.Write( s_currentVersion );

      base.Serialize( writer );
      s_displayName.Write( this, writer );
    }

    ///<summary>
    /// Raised when the name has changed
    ///</summary>
    public event EventHandler NameChanged;

    protected override void OnRaiseNameChanged( EventArgs e )
    {
      base.OnRaiseNameChanged( e );
      // Subscribers are notified only after the base class has handled the change.
      if( NameChanged != null ) { NameChanged( this, e ); }
    }

    #region DisplayName Property

    /// <summary>
    /// A smart property that implements the DisplayName property.
    /// </summary>
    private static readonly SmartProperty<string, IOElement>
      s_displayName;

    /// <summary>
    /// Static constructor for the IOElement class
    /// </summary>
    static IOElement()
    {
      var ioElementParameter = Expression.Parameter( typeof ( IOElement ), "ioElement" );
      Expression<Func<IOElement, string>> displayNameGetter =
        Expression.Lambda<Func<IOElement, string>>(
          Expression.Property(
            ioElementParameter,
            typeof ( IOElement ).GetMethod(
              "get_DisplayName",
              new Type[]
                {
                } ) ),
          ioElementParameter );
      // Every display-name change raises DisplayNameChanged through this callback.
      s_displayName = CreateProperty<string, IOElement>(
        displayNameGetter,
        new PersistedStringData<IOElement>(
          ( ioElement, displayName ) => ioElement.OnDisplayNameChanged( EventArgs.Empty ) ) );
    }

    /// <summary>
    /// Accesses the name of the IO Element
    /// </summary>
    public string DisplayName
    {
      get { return s_displayName.GetValue( this ); }
      set
      {
        // The setter accepts null or empty values. Validation reports them as errors instead of
        // rejecting them here.
        if( !IsEditable ) { throw new NotEditableException(); }
        s_displayName.SetValue( this, value );
      }
    }

    /// <summary>
    /// Occurs when the DisplayName property has changed.
    /// </summary>
    public event EventHandler DisplayNameChanged;

    /// <summary>
    /// Handles the DisplayNameChanged event.
    /// </summary>
    /// <param name="e">EventArgs associated with this event.</param>
    protected virtual void OnDisplayNameChanged( EventArgs e )
    {
      if( DisplayNameChanged != null ) { DisplayNameChanged( this, e ); }
    }

    #endregion

    /// <summary>
    /// Supports Virtual IOElements, which do not correspond to hardware.
    /// </summary>
    /// <value>Returns value indicating whether this IOElement represents hardware.</value>
    public virtual bool IsVirtual
    {
      get { return false; }
    }

    #region PhysicalConnectorDescription Property

    /// <summary>
    /// Backing store for the <see cref="IOElement.PhysicalConnectorDescription"/> property.
    /// </summary>
    private String m_physicalConnectorDescription;

    /// <summary>
    /// Gets or sets the <see cref="IOElement.PhysicalConnectorDescription"/> property.
    /// </summary>
    /// <value>The physical connector description.</value>
    /// <exception cref="ArgumentNullException"> value is not specified.</exception>
    public virtual String PhysicalConnectorDescription
    {
      get { return m_physicalConnectorDescription; }
      protected set
      {
        #region Precondition Check

        // Empty counts as missing, the same as in the constructor.
        if( String.IsNullOrEmpty( value ) ) { throw new ArgumentNullException( "value" ); }

        #endregion

        // The comparison is ordinal, so a change in case alone raises the event. Assigning an
        // identical string raises nothing.
        Boolean changed = !String.Equals( m_physicalConnectorDescription, value, StringComparison.Ordinal );

        if( changed )
        {
          m_physicalConnectorDescription = value;

          OnPhysicalConnectorDescriptionChanged( EventArgs.Empty );
        }
      }
    }

    /// <summary>
    /// Event that signifies that the PhysicalConnectorDescription property has been modified.
    /// </summary>
    public event EventHandler PhysicalConnectorDescriptionChanged;

    /// <summary>
    /// Handles the PhysicalConnectorDescriptionChanged event.
    /// </summary>
    /// <param name="e">EventArgs associated with this event.</param>
    protected virtual void OnPhysicalConnectorDescriptionChanged( EventArgs e )
    {
      if( PhysicalConnectorDescriptionChanged != null ) { PhysicalConnectorDescriptionChanged( this, e ); }
    }

    #endregion

    #region Validation and Categories

    /// <summary>
    /// Validates this <see cref="IOElement" />.
    /// </summary>
    protected override void OnValidate()
    {
      base.OnValidate();

      // Ensure the IOElement display name is not null or empty.
      ClearErrorsForProperty( s_displayName );
      // The error for this property is cleared first, so a corrected name leaves no stale error
      // behind.
      if( String.IsNullOrEmpty( DisplayName ) )
      {
        AddErrorForProperty(
          s_displayName,
          new ValidationResult( this, IOResources.IOElementDisplayNameEmpty, ValidationSeverity.Error )
          );
      }
    }

    /// <summary>
    /// Returns a <see cref="Guid"/> for a type.
    /// </summary>
    /// <param name="type">IOElement Type.</param>
    [SuppressMessage( "Microsoft.Design", "CA1011:ConsiderPassingBaseTypesAsParameters" )]
    [SuppressMessage( "Microsoft.Naming", "CA2204:Literals should be spelled correctly", MessageId = "IOElement" )]
    [SuppressMessage( "Microsoft.Naming", "CA2204:Literals should be spelled correctly",
      MessageId = "IOElementCategoryAttribute" )]
    public static Guid CategoryFromType( Type type )
    {
      // With inherit set to true, a category attribute on a base type also applies to derived
      // types. If several match, the first one returned wins.
      Attribute[] attrs = Attribute.GetCustomAttributes( type, true );
      var attr = attrs.FirstOrDefault( x => x is IOElementCategoryAttribute ) as IOElementCategoryAttribute;

      if( attr == null ) { throw new InvalidOperationException( "Types derived from IOElement must specify an IOElementCategoryAttribute" ); }

      return attr.Category;
    }

    #endregion

    #region GroupName Property

    public virtual string GroupName { get { return null; } }

    public event EventHandler GroupNameChanged;

    protected virtual void OnGroupNameChanged( EventArgs e )
    {
      // The handler is copied to a local so a subscriber detaching between the null check and the
      // call cannot cause a null invocation.
      var handler = GroupNameChanged;
      if( handler != null )
      {
        handler( this, e );
      }
    }

    #endregion
  }
}
