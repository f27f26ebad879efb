using System;
using System.Text;

namespace DordaVio.Toolset;

/// <summary>
/// A static class that provides helpers for validating string encoding.
/// </summary>
public static class EncodingHelper
{
    /// <summary>
    /// Determines whether a string can be completely encoded with a specified character encoding.
    /// </summary>
    /// <param name="value">The string to encode.</param>
    /// <param name="encoding">An encoding to test.</param>
    /// <returns><c>true</c> if <paramref name="value"/> can be encoded wiht
    /// <paramref name="encoding"/> without losing any characters; otherwise,
    /// <c>false</c>.</returns>
    /// <exception cref="ArgumentNullException">
    /// <para><paramref name="value"/> is <see langword="null"/>.</para>
    /// <para><strong>-or-</strong></para>
    /// <para><paramref name="encoding"/> is <see langword="null"/>.</para>
    /// </exception>
    public static bool CanEncodeWithoutLoss(this string value, Encoding encoding)
    {
        if (value == null)
            throw new ArgumentNullException(nameof(value));
        if (encoding == null)
            throw new ArgumentNullException(nameof(encoding));

        // The passed encoding may carry a replacement fallback that hides unmappable characters,
        // so a copy with an exception fallback is built from its code page and any loss surfaces
        // as EncoderFallbackException.
        var encoder = Encoding.GetEncoding(encoding.CodePage, EncoderFallback.ExceptionFallback, DecoderFallback.ReplacementFallback).GetEncoder();

        var isValid = false;

        var chars = value.ToCharArray();
        try
        {
            // Flushing with true makes a trailing lone surrogate count as unencodable instead of
            // staying buffered in the encoder.
            var bytes = new byte[encoder.GetByteCount(chars, 0, chars.Length, true)];
            encoder.GetBytes(chars, 0, chars.Length, bytes, 0, true);
            isValid = true;
        }
        catch (EncoderFallbackException)
        { }

        // An empty string encodes to zero bytes and so returns true.
        return isValid;
    }
}
