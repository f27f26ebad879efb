#region Using statements

using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using DordaVio.Dbc;
using DordaVio.Toolset.Setups.Channels;

#endregion

namespace DordaVio.Toolset.Setups.IO
{
  /// <summary>
  /// Defines an abstract IO element that is responsible for its own timing.
  /// </summary>
  [Obsolete( "Moved to DordaVio.Toolset.Metadata.Core", false )]
  public abstract class RateDeterminedIOElement : IOElement
  {
    #region Persistence

    /// <summary>
    /// Only this version number is persisted at this level, and Deserialize rejects anything
    /// higher.
    /// </summary>
    private const Int32 s_currentVersion = 1;

    #endregion

    /// <summary>
    /// Gets the list of produced channels.
    /// </summary>
    [SuppressMessage( "Microsoft.Design", "CA1024:UsePropertiesWhereAppropriate" )]
    protected abstract IEnumerable<ChannelKey> GetProducedChannels();

    protected RateDeterminedIOElement( string name, string description, int minRate, int maxRate )
      : base( name, description )
    {
      #region Argument Checks

      // Both rates must be positive and the minimum may not exceed the maximum. Equal values, such
      // as 100 and 100, are accepted.
      if( minRate <= 0 ) { throw new ArgumentOutOfRangeException( "minRate" ); }

      if( maxRate <= 0 ) { throw new ArgumentOutOfRangeException( "maxRate" ); }

      if( maxRate < minRate ) { throw new ArgumentOutOfRangeException( "maxRate", "maxRate must be greater than minRate" ); }

      #endregion

      // The available range is fixed at construction. The current range starts equal to it and
      // afterwards changes only through SetNewRates.
      AvailableMinimumRate = minRate;
      AvailableMaximumRate = maxRate;
      MinimumRate = minRate;
      MaximumRate = maxRate;
    }

    #region Persistence Methods

    /// <summary>
    /// Deserializes this <see cref="RateDeterminedIOElement"/>.
    /// </summary>
    /// <param name="reader"><see cref="BinaryReader"/> from which this instance is to be deserialized from.</param>
    [SuppressMessage( "Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0" )]
    protected override void Deserialize( BinaryReader reader )
    {
      // No rate values are read here. The stream holds only the version at this level, followed by
      // the base data.
      var version = reader.ReadInt32();
      if( version > s_currentVersion ) { throw new IOException( PersistenceVersionTooNew ); }

      base.Deserialize( reader );
    }

    /// <summary>
    /// Serializes this <see cref="RateDeterminedIOElement"/>.
    /// </summary>
    /// <param name="writer"><see cref="BinaryWriter"/> to which this instance is to be serialized to.</param>
    [SuppressMessage( "Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0" )]
    protected override void Serialize( BinaryWriter writer )
    {
      writer.Write( s_currentVersion );

      base.Serialize( writer );
    }

    #endregion Persistence



    #region MinimumRate Property

    /// <summary>
    /// Gets the <see cref="MinimumRate"/> property.
    /// </summary>
    /// <value>The minimum rate of this I/O element (in Hz).</value>
    public Int32 MinimumRate { get; private set; }

    #endregion

    #region MaximumRate Property

    /// <summary>
    /// Gets the <see cref="MaximumRate"/> property.
    /// </summary>
    /// <value>The maximum rate of this I/O element (in Hz).</value>
    public Int32 MaximumRate { get; private set; }

    /// <summary>
    /// Sets the minimum and maximum rates.
    /// </summary>
    /// <param name="minimum">Minimum rate of this I/O element (in Hz).</param>
    /// <param name="maximum">Maximum rate of this I/O element (in Hz).</param>
    protected void SetNewRates( Int32 minimum, Int32 maximum )
    {
      // RatesChanged fires at most once even when both bounds change, and not at all when neither
      // does.
      var newValueIsDifferent = false;
      if( MinimumRate != minimum )
      {
        newValueIsDifferent = true;
        MinimumRate = minimum;
      }
      if( MaximumRate != maximum )
      {
        newValueIsDifferent = true;
        MaximumRate = maximum;
      }

      if( newValueIsDifferent )
      {
        OnRatesChanged( EventArgs.Empty );
      }
    }

    #region RatesChanged Event

    /// <summary>
    /// Event that signifies that the Rates property has been modified.
    /// </summary>
    public event EventHandler RatesChanged;

    /// <summary>
    /// Handles the RatesChanged event.
    /// </summary>
    /// <param name="args">EventArgs associated with this event.</param>
    protected virtual void OnRatesChanged( EventArgs args )
    {
      if( RatesChanged != null ) { RatesChanged( this, args ); }
    }

    #endregion

    #endregion

    /// <summary>
    /// Retrieves the minimum allowed sample rate for this IO element.
    /// </summary>
    public Int32 AvailableMinimumRate { get; private set; }

    /// <summary>
    /// Retrieves the maximum allowed sample rate for this IO element.
    /// </summary>
    public Int32 AvailableMaximumRate { get; private set; }

    /// <summary>
    /// Returns the values from the protected method overload to the internal assembly.
    /// </summary>
    /// <returns>An IEnumerable of the output channels</returns>
    internal IEnumerable<ChannelKey> InternalGetProducedChannels()
    {
      // This lets code in this assembly read the produced channels while the abstract member stays
      // protected.
      return GetProducedChannels();
    }
  }
}
