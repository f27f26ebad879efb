using System;
using System.IO;
using DordaVio.Toolset.Setups.DataSets;

namespace DordaVio.Toolset.Setups
{
  /// <summary>
  ///   Describes a base class for device variant creation information.
  /// </summary>
  public abstract class DeviceVariantCreationInformation
  {
    /// <summary>
    ///   Gets the number of records that have been added so far.
    /// </summary>
    public int RecordCount { get; private set; }

    /// <summary>
    ///   Add the information to an output <see cref="Stream" />.
    /// </summary>
    /// <param name="stream">The <see cref="Stream" /> the information shall be added to.</param>
    /// <param name="record">The byte compilable record that shall be added.</param>
    /// <param name="recordName">The name of the record.</param>
    /// <param name="recordSize">The size of the record.</param>
    /// <exception cref="ArgumentNullException">Gets thrown in case <paramref name="stream" /> is <c>null</c>.</exception>
    public abstract void AddRecordToStream(Stream stream, IByteCompile record, string recordName, uint recordSize);

    /// <summary>
    ///   Adds more than 1 records of information.
    /// </summary>
    /// <param name="count">The number of records that shall be added.</param>
    /// <exception cref="ArgumentOutOfRangeException">Gets thrown in case <paramref name="count" /> is 0 or negative.</exception>
    public void AddRecords(int count)
    {
      // Zero and negative counts are refused, so RecordCount can never be lowered through this
      // method.
      if (count <= 0)
      {
        throw new ArgumentOutOfRangeException("count");
      }
      // There is no overflow check. In the default unchecked context a sum above Int32.MaxValue
      // wraps to a negative number.
      RecordCount += count;
    }

    /// <summary>
    ///   Add a single record of information.
    /// </summary>
    public void AddRecord()
    {
      // Unlike AddRecords(1), this needs no argument check and always adds exactly one.
      ++RecordCount;
    }
  }
}
