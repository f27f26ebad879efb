/*
 * Base view model for one entry in a CAN packet's contents. It wraps a PacketContent together with
 * its owning packet view model. When the content is a ChannelContent, it listens to the channel's
 * data type and quantity events and raises change notifications for the data type list and the
 * unit display flags; Dispose removes these handlers. Subclasses supply Name and may override the
 * editability flags, the display flags and OnQuantityChanged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DordaVio.Toolset.Setups.Streams;
using DordaVio.Toolset.Setups.ViewModels.Properties;
using System.Linq.Expressions;

namespace DordaVio.Toolset.Setups.ViewModels.Streams
{
  [Obsolete("Moved to DordaVio.Toolset.Metadata.Core")]
  public abstract class CanPacketContentViewModel : ViewModelBase
  {
    private static readonly IEnumerable<DataType> s_allDataTypes = (IEnumerable<DataType>)Enum.GetValues(typeof(DataType));
    /// <summary>
    /// Floating-point types are left out of the choices offered for new selections.
    /// </summary>
    private static readonly IEnumerable<DataType> s_supportedDataTypes = s_allDataTypes.Where(dt => !dt.IsFloatingPoint());
    private ChannelContent m_channel;

    protected internal CanPacketContentViewModel(CanPacketViewModel packet, PacketContent content) : base(content)
    {
      Packet = packet;
      Content = content;
      // For other content types m_channel stays null and no events are subscribed.
      m_channel = content as ChannelContent;
      if (m_channel != null)
      {
        m_channel.DataTypeChanged += m_channel_DataTypeChanged;
        m_channel.QuantityChanged += m_channel_QuantityChanged;
      }
    }

    protected override void Dispose(bool disposing)
    {
      if (disposing && m_channel != null)
      {
        m_channel.DataTypeChanged -= m_channel_DataTypeChanged;
        m_channel.QuantityChanged -= m_channel_QuantityChanged;
        // Clearing the field makes QuantityIsUserType false after disposal.
        m_channel = null;
      }
      base.Dispose(disposing);
    }

    public event EventHandler NameChanged;

    protected void OnNameChanged()
    {
      // Bound views are notified before NameChanged subscribers run.
      OnPropertyChanged(() => Name);
      var handler = NameChanged;
      if (handler != null) { handler(this, EventArgs.Empty); }
    }

    public virtual bool CanEditName { get { return true; } }

    public abstract string Name { get; set; }

    public CanPacketViewModel Packet { get; private set; }

    public PacketContent Content { get; private set; }

    /// <summary>
    /// Reads m_channel without a null check, so it is valid only for channel content. It yields the
    /// supported types in enum order and appends the channel's current type when that type is not
    /// among them, so a floating-point type that is already set stays selectable as the last entry.
    /// </summary>
    public IEnumerable<DataType> DataTypes
    {
      get
      {
        bool hasCurrentDataType = false;
        foreach (var dataType in s_supportedDataTypes)
        {
          if (dataType == m_channel.DataType) { hasCurrentDataType = true; }
          yield return dataType;
        }
        if (!hasCurrentDataType) { yield return m_channel.DataType; }
      }
    }

    public virtual bool DisplayStandardProperties { get { return true; } }

    /// <summary>
    /// The two unit flags exclude each other, and both are false when standard properties are not
    /// displayed.
    /// </summary>
    public bool DisplayUnitProperties { get { return DisplayStandardProperties && !QuantityIsUserType; } }

    public bool DisplayUserUnitProperties { get { return DisplayStandardProperties && QuantityIsUserType; } }

    public bool QuantityIsUserType { get { return m_channel != null && m_channel.Quantity == Quantity.User; } }

    public virtual bool CanEditMuxIndex { get { return false; } }

    public void Remove()
    {
      // The cast throws if the parent is not a PacketContentContainer.
      var parent = (PacketContentContainer)Content.Parent;
      parent.Contents.Remove(Content);
    }

    private void m_channel_DataTypeChanged(object sender, EventArgs e)
    {
      OnPropertyChanged(() => DataTypes);
    }

    private void m_channel_QuantityChanged(object sender, EventArgs e)
    {
      // The subclass hook runs before the dependent properties raise their notifications.
      OnQuantityChanged();
      OnPropertyChanged(() => QuantityIsUserType);
      OnPropertyChanged(() => DisplayUnitProperties);
      OnPropertyChanged(() => DisplayUserUnitProperties);
    }

    protected virtual void OnQuantityChanged()
    {
    }
  }
}
