using System;
using System.Diagnostics;
using System.IO;

namespace DordaVio.Toolset;

/// <summary>
/// A static class that provides extension methods for serializing, deserializing and validating enumerations.
/// </summary>
public static class EnumExtensions
{
    /// <summary>
    /// Serializes an enumeration value to a stream.
    /// </summary>
    /// <typeparam name="TEnum">The type of enumeration.</typeparam>
    /// <param name="writer">The writer for the stream that the value will be serialized to.</param>
    /// <param name="value">The value to serialize.</param>
    /// <exception cref="ArgumentNullException"><paramref name="writer"/> is <see langword="null"/>.</exception>
    public static void Write<TEnum>(this BinaryWriter writer, TEnum value) where TEnum : struct, Enum
    {
        if (writer == null)
            throw new ArgumentNullException(nameof(writer));

        // Validate is compiled only in DEBUG builds, so in release a non-enum type argument
        // reaches the cast below and fails there instead.
        Validate<TEnum>();

        // The runtime uses Int32 for all enumerations
        writer.Write((int)(object)value);
    }

    /// <summary>
    /// Deserializes an enumeration value from a stream.
    /// </summary>
    /// <typeparam name="TEnum">The type of enumeration to deserialize.</typeparam>
    /// <param name="reader">The reader for the stream that contains the value.</param>
    /// <returns>The deserialized enumeration value.</returns>
    /// <exception cref="ArgumentNullException"><paramref name="reader"/> is <see langword="null"/>.</exception>
    public static TEnum ReadEnum<TEnum>(this BinaryReader reader)
    {
        if (reader == null)
            throw new ArgumentNullException(nameof(reader));

        // The value is read back as four bytes, so a stream written with a different enum width
        // will be misaligned from here on.
        Validate<TEnum>();

        // The runtime uses Int32 for all enumerations
        return (TEnum)(object)reader.ReadInt32();
    }

    /// <summary>
    /// Calls to this method are removed entirely outside DEBUG builds, including the argument
    /// checks inside it.
    /// </summary>
    [Conditional("DEBUG")]
    private static void Validate<TEnum>()
    {
        if (typeof(TEnum).IsEnum == false)
            throw new NotSupportedException("The specified type parameter is not an enumeration");
    }
}
