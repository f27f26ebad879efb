using System;

namespace DordaVio.Toolset.Setups
{
  /// <summary>
  ///   An implementation of the <see cref="IDynamicDataSetInfo" /> interface
  ///   that can be used to create dynamic data set infos for internal purposes.
  /// </summary>
  public class DynamicDataSetInfo : IDynamicDataSetInfo
  {
    /// <summary>
    ///   The dynamically changing checksum of the data set.
    /// </summary>
    private UInt32 m_checksum;

    /// <summary>
    ///   Initializes a new <see cref="DynamicDataSetInfo" /> object.
    /// </summary>
    /// <param name="name">The name of the data set.</param>
    /// <param name="description">The description of the data set.</param>
    public DynamicDataSetInfo(String name, String description)
    {
      if (String.IsNullOrEmpty(name))
        throw new ArgumentNullException("name");

      Name = name;
      Description = description;
    }

    /// <inheritdoc />
    public String Name { get; private set; }

    /// <inheritdoc />
    public String Description { get; private set; }

    /// <inheritdoc />
    public UInt32 Checksum
    {
      get { return m_checksum; }
      set
      {
        // Assigning the same value again does not raise the event, so subscribers are notified
        // only on real changes.
        if (value != m_checksum)
        {
          m_checksum = value;
          // The null check and the invoke read the field twice, so a handler removed on another
          // thread in between can cause a NullReferenceException.
          if (ChecksumChanged != null)
            ChecksumChanged(this, EventArgs.Empty);
        }
      }
    }

    /// <inheritdoc />
    public event EventHandler ChecksumChanged;
  }
}
