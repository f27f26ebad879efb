using System;
using System.IO;
using System.Linq;
using DordaVio.Toolset.Setups.DataSets;

namespace DordaVio.Toolset.Setups
{
  /// <summary>
  ///   Describes a base class for device variant decode information.
  /// </summary>
  public abstract class DeviceVariantDecodeInformation
  {
    /// <summary>
    ///   Initializes a new <see cref="DeviceVariantDecodeInformation" />.
    /// </summary>
    /// <param name="settings">The variant settings of the device for which the variant information shall be decoded.</param>
    protected DeviceVariantDecodeInformation(VariantSettingsCollection settings)
    {
      // A null settings collection is accepted here, but GetSettings will then fail on first use.
      m_settings = settings;
    }

    /// <summary>
    ///   The variant settings of the device for which the variant information shall be decoded.
    /// </summary>
    private readonly VariantSettingsCollection m_settings;

    /// <summary>
    ///   Decodes the next record size.
    /// </summary>
    /// <param name="stream">The <see cref="Stream" /> containing the record to decode.</param>
    /// <param name="requiredRecordName">
    ///   The name of the <see cref="IByteCompile" /> implentation that is required to decode the
    ///   record. This is mainly used for sanity check.
    /// </param>
    /// <returns>The size of the next record.</returns>
    public abstract Int32 DecodeRecordSize(Stream stream, String requiredRecordName);

    /// <summary>
    ///   Gets the variant settings of the desired type.
    /// </summary>
    /// <typeparam name="TSettings">The type of the variant settings that shall be returned.</typeparam>
    /// <returns>An instance of <typeparamref name="TSettings" />.</returns>
    public TSettings GetSettings<TSettings>() where TSettings : VariantSettings, new()
    {
      // Only the first settings object of the requested type is used, so any duplicates are
      // ignored.
      var requestedSettings = m_settings.OfType<TSettings>().FirstOrDefault();

      if (requestedSettings == null)
      {
        requestedSettings = new TSettings();
        // A missing settings object is created with its defaults and added to the shared
        // collection, so later calls return this same instance. This means calling a getter
        // changes the device's settings.
        m_settings.Add(requestedSettings);
      }

      return requestedSettings;
    }

    /// <summary>
    ///   Applies settings of a DeviceVariant to a given <see cref="Stream" />.
    /// </summary>
    /// <param name="stream">The stream containing the saved settings.</param>
    /// <param name="record">The byte compilable object that is to be applied.</param>
    /// <param name="recordSize">The number of bytes of the record in <paramref name="stream" />.</param>
    public static void ApplySettingsFromStream(IByteCompile record, Stream stream, Int32 recordSize)
    {
      if (record == null)
        throw new ArgumentNullException("record");
      if (stream == null)
        throw new ArgumentNullException("stream");

      using (Stream memoryStream = new MemoryStream())
      {
        // The record's current state is compiled first, so the buffer starts out holding the full
        // current layout.
        record.Compile(memoryStream);
        memoryStream.Seek(0, SeekOrigin.Begin);
        // The stored bytes are copied over the start of that buffer. If the stored section is
        // shorter than the current layout, the tail keeps the record's current values. For
        // example, a 10-byte stored record over a 16-byte compiled record leaves the last 6 bytes
        // unchanged.
        stream.CopySectionTo(memoryStream, recordSize);
        memoryStream.Seek(0, SeekOrigin.Begin);
        record.Decompile(memoryStream);
      }
    }
  }
}
