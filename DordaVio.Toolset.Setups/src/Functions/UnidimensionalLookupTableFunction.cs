/*
 * Models a one-dimensional lookup table as a math function: an entry collection of site/output
 * pairs plus an interpolation mode, each held in a smart property built in the static constructor.
 * Serialize and Deserialize move a version number, then the base data, then the mode, then the
 * entries, and both must keep that order. BuildEvaluationTree turns the table into a LutNode with
 * one table index and an input channel node. If the sites descend, it reverses both sites and
 * output values so they line up in ascending site order. The nested validation requires at least
 * two entries with strictly monotonic sites, and it revalidates the function whenever an entry's
 * site changes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Xml.Serialization;
using DordaVio.Calibration;
using DordaVio.Dbc;
using DordaVio.Toolset.Setups.Channels;
using DordaVio.Toolset.Setups.Validators;

namespace DordaVio.Toolset.Setups.Functions
{
  /// <summary>
  /// Implements a math function that analytically models a function
  /// supporting the <see cref="IUnidimensionalLookupTableFunction"/> interface.
  /// </summary>
  [Obsolete( "Moved to DordaVio.Toolset.Metadata.Core", false )]
  public sealed class UnidimensionalLookupTableFunction : MathFunction
  {
    #region Persistence

    /// <summary>
    /// Serialize writes this value first, and Deserialize rejects any larger stored version with an
    /// IOException instead of misreading a newer layout.
    /// </summary>
    private const Int32 s_currentVersion = 1;

    # endregion

    #region InterpolationModeChanged Event

    /// <summary>
    /// An event that clients can use to be notified whenever the
    /// interpolation mode property changes.
    /// </summary>
    public event EventHandler InterpolationModeChanged;

    /// <summary>
    /// Raises the InterpolationModeChanged event.
    /// </summary>
    /// <param name="e">EventArgs associated with this event.</param>
    private void OnInterpolationModeChanged( EventArgs e )
    {
      // The null check covers the case of no subscribers. This method is reached through the
      // callback given to the smart property in the static constructor.
      if( InterpolationModeChanged != null ) { InterpolationModeChanged( this, e ); }
    }

    #endregion

    #region InterpolationMode Property

    /// <summary>
    /// A smart property that implements the InterpolationMode property.
    /// </summary>
    private static readonly SmartProperty<LookupTableInterpolationMode, UnidimensionalLookupTableFunction>
      s_interpolationMode;

    /// <summary>
    /// Gets or sets the interpolation mode of the lookup table.
    /// </summary>
    public LookupTableInterpolationMode InterpolationMode
    {
      get { return s_interpolationMode.GetValue( this ); }
      set
      {
        // The lock is checked before SetValue, so a locked function throws without changing the
        // value or raising InterpolationModeChanged.
        if( LockedByParent ) { throw new NotEditableException(); }
        s_interpolationMode.SetValue( this, value );
      }
    }

    /// <summary>
    /// Static constructor for the UnidimensionalLookupTableFunction class
    /// </summary>
    static UnidimensionalLookupTableFunction()
    {
      // Set up the interpolation mode property.
      var functionParameter = Expression.Parameter( typeof ( UnidimensionalLookupTableFunction ), "function" );
      // The getter is an expression tree that references the get_InterpolationMode accessor, and
      // CreateProperty receives it together with the data object. The callback passed to EnumData
      // forwards to OnInterpolationModeChanged.
      Expression<Func<UnidimensionalLookupTableFunction, LookupTableInterpolationMode>>
        interpolationModeGetter =
          Expression.Lambda<Func<UnidimensionalLookupTableFunction, LookupTableInterpolationMode>>(
            Expression.Property(
              functionParameter,
              typeof ( UnidimensionalLookupTableFunction ).GetMethod(
                "get_InterpolationMode",
                new Type[]
                  {
                  } ) ),
            functionParameter );
      s_interpolationMode = CreateProperty(
        interpolationModeGetter,
        new EnumData<UnidimensionalLookupTableFunction, LookupTableInterpolationMode>(
            ( function, mode ) => function.OnInterpolationModeChanged( EventArgs.Empty ) )
        );

      // Set up the table entries property.
      var entriesFunctionParameter = Expression.Parameter( typeof ( UnidimensionalLookupTableFunction ), "function" );
      // Built the same way as the mode property, but the collection data carries
      // LookupTableEntryValidation, so the minimum-count and monotonic rules apply to the entries.
      Expression<Func<UnidimensionalLookupTableFunction, UnidimensionalLookupTableEntryCollection>> entriesGetter =
        Expression.Lambda<Func<UnidimensionalLookupTableFunction, UnidimensionalLookupTableEntryCollection>>(
          Expression.Property(
            entriesFunctionParameter,
            typeof ( UnidimensionalLookupTableFunction ).GetMethod(
              "get_Entries",
              new Type[]
                {
                } ) ),
          entriesFunctionParameter );
      s_entries = CreateProperty(
        entriesGetter,
        new PersistedCollectionData<UnidimensionalLookupTableFunction,
          UnidimensionalLookupTableEntryCollection, UnidimensionalLookupTableEntry>(
          new LookupTableEntryValidation() ) );
    }

    #endregion

    #region Entries Property

    /// <summary>
    /// A smart property that implements the Entries property.
    /// </summary>
    private static readonly SmartProperty<UnidimensionalLookupTableEntryCollection, UnidimensionalLookupTableFunction>
      s_entries;

    /// <summary>
    /// Gets the entries of the lookup table.
    /// </summary>
    public UnidimensionalLookupTableEntryCollection Entries
    {
      get { return s_entries.GetValue( this ); }
    }

    #endregion

    #region GetChannelName

    /// <summary>
    /// Called each time the evaluation tree is built, so the LUT node name uses the channel name
    /// current at build time, not the one at construction.
    /// </summary>
    private Func<String> m_getChannelName;

    #endregion

    #region Class Constructor

    internal UnidimensionalLookupTableFunction( Func<ChannelKey> getKeyInput, Func<String> getChannelName )
      : base( getKeyInput )
    {
      // The collection must be stored through the smart property first, because the Entries getter
      // reads it back from s_entries.
      s_entries.SetValue( this, new UnidimensionalLookupTableEntryCollection() );
      m_getChannelName = getChannelName;

      Entries.SetNullTable();
    }

    #endregion

    [SuppressMessage( "Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0" )]
    protected override void Deserialize( BinaryReader reader )
    {
      var version = reader.ReadInt32();
      // Any stored version up to the current one is accepted and read with the layout below.
      if( version > s_currentVersion ) { throw new IOException( PersistenceVersionTooNew ); }

      // Must mirror the write order in Serialize: base data, interpolation mode, then entries.
      base.Deserialize( reader );
      s_interpolationMode.Read( this, reader );
      s_entries.Read( this, reader );
    }

    [SuppressMessage( "Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0" )]
    protected override void Serialize( BinaryWriter writer )
    {
      writer.Write( s_currentVersion );

      base.Serialize( writer );
      s_interpolationMode.Write( this, writer );
      s_entries.Write( this, writer );
    }

    #region MathFunction Members

    public override Boolean UsesRegisters()
    {
      return false;
    }

    [SuppressMessage( "Microsoft.Reliability", "CA2000:Dispose objects before losing scope",
      Justification = "Caller to dispose of returned object" )]
    protected override MathNode BuildEvaluationTree()
    {
      var eval = new LutNode();

      // always give it a unique name
      eval.Name = String.Format( CultureInfo.CurrentCulture,
                                 FunctionsResources.LookupTableNameFormat,
                                 m_getChannelName() );

      eval.Lut = new Lut();

      // Read once and reused by both loops below, so sites and values are reordered consistently.
      // A null result, meaning no two consecutive sites differ, sends the build to the
      // NotSupportedException in the else branch.
      var axisRequiresInversion = IsAxisInverted;

      if( axisRequiresInversion.HasValue )
      {
        var internalIndex = new LutIndex();
        internalIndex.FitType = FitType.Table;

        // create an interpolation object
        switch( InterpolationMode )
        {
          case LookupTableInterpolationMode.Interpolate:
            internalIndex.InterpolationType = InterpolationType.Interpolate;
            break;

          case LookupTableInterpolationMode.Extrapolate:
            internalIndex.InterpolationType = InterpolationType.Extrapolate;
            break;

          case LookupTableInterpolationMode.SampleAndHold:
            internalIndex.InterpolationType = InterpolationType.SampleAndHold;
            break;

          default:
            // Any mode value other than the three handled members, such as an undefined cast
            // integer, stops the build here.
            throw new UnexpectedEnumValueException( "InterpolationMode", (Int32)InterpolationMode,
                                                    typeof ( LookupTableInterpolationMode ) );
        }

        // add the sites from the function
        internalIndex.Sites = Entries.Count;
        // One slot per entry. When the axis is inverted, the entries are enumerated in reverse, so
        // the sites 10, 5, 0 are stored as 0, 5, 10.
        Double[] calSites = new Double[ internalIndex.Sites ];
        Int32 doubleIndex = 0;
        foreach( UnidimensionalLookupTableEntry entry in axisRequiresInversion.Value ? Entries.Reverse() : Entries )
        {
          calSites[ doubleIndex ] = entry.Site;
          ++doubleIndex;
        }
        internalIndex.Values = calSites;

        eval.Lut.Indices.Add( internalIndex );

        // add the variable node
        ChannelKey key = GetKeyInput();
        var input = new ChannelNode
          {
            Name = key.Name,
          };
        // The input key must resolve to a Channel, because its data type is copied onto the node.
        // Any other resource, or none, raises NotSupportedException.
        var ch = Setup.ResolveResource( key ) as Channel;
        if( ch != null )
        {
          input.DataType = ch.DataType.AsTypeCode();
        }
        else
        {
          throw new NotSupportedException();
        }

        eval.MathNodeList.Add( input );

        eval.Lut.Values = new Double[ Entries.Count ];
        Int32 i = 0;
        foreach( UnidimensionalLookupTableEntry entry in Entries )
        {
          // This mirrors the reversal used for the sites. With 3 entries inverted, the entry at i
          // = 0 (site 10, output a) goes to slot 2, so the values end as c, b, a and match the
          // sites 0, 5, 10.
          var internalIndexForThisEntry = axisRequiresInversion.Value
            ? Entries.Count - i - 1
            : i;

          eval.Lut.Values[ internalIndexForThisEntry ] = entry.OutputValue;

          ++i;
        }
      }
      else
      {
        throw new NotSupportedException();
      }

      return eval;
    }

    protected override String GetUriTypeName()
    {
      // This literal is the function's type name as returned by GetUriTypeName.
      return "LookupTable";
    }

    protected override void OnValidate()
    {
      base.OnValidate();

      // Runs after the base validation has completed.
      OnAllPropertiesChanged();
    }

    #endregion

    /// <summary>
    /// Retrieves a value which indicates if the X axis is inverted, a value of null
    /// indicates that the state of the axis cannot be determined.
    /// </summary>
    internal Boolean? IsAxisInverted
    {
      get
      {
        // The scan stops at the first pair of consecutive sites that differ. For example, 3, 3, 7
        // gives false and 7, 3 gives true, while a single entry, an empty table or all-equal sites
        // leave null. NaN marks that no previous site has been seen yet. A NaN site also resets
        // the scan, so the entry after it is treated as the first.
        Boolean? state = null;
        Double previousEntrySite = Double.NaN;

        // iterate over the sites list.
        foreach( UnidimensionalLookupTableEntry entry in Entries )
        {
          if( !Double.IsNaN( previousEntrySite ) )
          {
            if( entry.Site > previousEntrySite )
            {
              state = false;
              break;
            }
            else if( entry.Site < previousEntrySite )
            {
              state = true;
              break;
            }
          }

          previousEntrySite = entry.Site;
        }

        return state;
      }
    }

    #region Nested type: LookupTableEntryValidation

    /// <summary>
    /// The list validation is attached to the Entries smart property when that property is built in
    /// the static constructor.
    /// </summary>
    private sealed class LookupTableEntryValidation : ListValidation<UnidimensionalLookupTableEntry,
      UnidimensionalLookupTableFunction>
    {
      public LookupTableEntryValidation()
      {
        // Fewer than two entries is reported with the TooFewLookupTableAxisSites message.
        AddValidator(
          new MinimumItemCountValidator<UnidimensionalLookupTableEntry, UnidimensionalLookupTableFunction>(
            2,
            FunctionsResources.TooFewLookupTableAxisSites ) );
        // Sites are compared through entry.Site in StrictlyMonotonic mode, so repeated site values
        // are reported with the SitesInLookupTableAxisNotMonotonic message.
        AddValidator(
          new InternalMonotonicValidator<UnidimensionalLookupTableEntry, Double, UnidimensionalLookupTableFunction>(
            entry => entry.Site,
            InternalMonotonicMode.StrictlyMonotonic,
            FunctionsResources.SitesInLookupTableAxisNotMonotonic ) );
        // ChangeHandlers is keyed by entry, so each entry is subscribed at most once even if it is
        // added again. The stored handler revalidates the owning function whenever that entry's
        // site changes.
        AddChangeHandler = ( entry, function ) =>
          {
            if( !ChangeHandlers.ContainsKey( entry ) )
            {
              EventHandler handler = ( sender, args ) => Revalidate( function );
              entry.SiteChanged += handler;
              ChangeHandlers.Add( entry, handler );
            }
          };
        // The exact stored delegate is removed, so the entry stops triggering revalidation. An
        // entry with no stored handler is ignored.
        RemoveChangeHandler = ( entry, function ) =>
          {
            EventHandler handler;
            if( ChangeHandlers.TryGetValue( entry, out handler ) )
            {
              entry.SiteChanged -= handler;
              ChangeHandlers.Remove( entry );
            }
          };
      }
    }

    #endregion
  }
}
