using System;
using System.IO;
using System.Net;

namespace DordaVio.Toolset;

/// <summary>
/// A static class that provides extension methods for <see cref="IPAddress"/> instances.
/// </summary>
public static class IPAddressExtensions
{
    /// <summary>
    /// Guesses the subnet mask for an IP address on the basis of its class.
    /// </summary>
    /// <param name="address">The IP address to guess a subnet mask for.</param>
    /// <returns>The guessed subnet mask.</returns>
    /// <exception cref="ArgumentNullException"><paramref name="address"/> is <see langword="null"/>.</exception>
    public static IPAddress GuessSubnetMask(this IPAddress address)
    {
        if (address == null)
            throw new ArgumentNullException(nameof(address));

        var addressBytes = address.GetAddressBytes();

        IPAddress subnetMask;
        // GetAddressBytes returns 16 bytes for IPv6, so these checks test the first two IPv6 bytes
        // the same way.
        if (addressBytes[0] == 169 && addressBytes[1] == 254)
        {
            //Auto IP
            subnetMask = IPAddress.Parse("255.255.0.0");
        }
        else if (addressBytes[0] == 10)
        {
            //Class A
            subnetMask = IPAddress.Parse("255.0.0.0");
        }
        else if(addressBytes[0] == 172 && (addressBytes[1] & 0xF0) == 16)
        {
            //Class B
            subnetMask = IPAddress.Parse("255.255.0.0");
        }
        else if (addressBytes[0] == 192 && addressBytes[1] == 168)
        {
            //Class C
            subnetMask = IPAddress.Parse("255.255.255.0");
        }
        else
            //Classless
            subnetMask = IPAddress.Parse("255.255.0.0");
        return subnetMask;
    }

    /// <summary>
    /// Writes an IP address to a binary stream.
    /// </summary>
    /// <param name="writer">The writer for the stream that the IP address will be written to.</param>
    /// <param name="address">The IP address to write.</param>
    /// <exception cref="ArgumentNullException"><paramref name="writer"/> is <see langword="null"/>.</exception>
    /// <exception cref="ArgumentNullException"><paramref name="address"/> is <see langword="null"/>.</exception>
    public static void Write(this BinaryWriter writer, IPAddress address)
    {
        if (writer == null)
            throw new ArgumentNullException(nameof(writer));
        if (address == null)
            throw new ArgumentNullException(nameof(address));

        var addressBytes = address.GetAddressBytes();
        // The length prefix lets the reader take either 4 IPv4 bytes or 16 IPv6 bytes.
        writer.Write(addressBytes.Length);
        writer.Write(addressBytes);
    }

    /// <summary>
    /// Reads an IP address from a binary stream.
    /// </summary>
    /// <param name="reader">The reader for the stream that contains the IP address.</param>
    /// <returns>The IP address that was read from the stream.</returns>
    /// <exception cref="ArgumentNullException"><paramref name="reader"/> is <see langword="null"/>.</exception>
    public static IPAddress ReadIPAddress(this BinaryReader reader)
    {
        if (reader == null)
            throw new ArgumentNullException(nameof(reader));

        // A truncated stream yields fewer bytes than the prefix, and the IPAddress constructor
        // rejects lengths other than 4 or 16.
        var addressLength = reader.ReadInt32();
        return new IPAddress(reader.ReadBytes(addressLength));
    }

    public static bool IsSubnetMaskValidForDevices(this IPAddress subnetMask)
    {
        const int requiredAddressLength = 4;
        const int requiredFillBits = 8;
        bool isValid = false;
        byte[] addressBytes = subnetMask.GetAddressBytes();
        if (addressBytes.Length == requiredAddressLength)
        {
            bool isCurrentBitSet = true;
            int addressByteIndex = 0;

            //we can't just see how many consecutive bits are filled, we also have to check they start on the left
            for (; addressByteIndex < requiredAddressLength - 1 && isCurrentBitSet; addressByteIndex++)
            {
                //Remove set bits, going from the left, stop when we find an unset one.
                byte currentByte = addressBytes[addressByteIndex];
                // Shifting left after each test moves the next bit into the top position; leftover
                // bits after the first zero make currentByte nonzero.
                for (int bitIndex = 0; isCurrentBitSet && bitIndex < requiredFillBits; bitIndex++)
                {
                    isCurrentBitSet = (currentByte & (1 << (requiredFillBits - 1))) != 0;
                    currentByte <<= 1;
                }

                // Once a zero bit is found isCurrentBitSet stays false and the outer loop stops,
                // so later bytes go to the zero check below.
                isValid = currentByte == 0;
            }

            //finish going through the bytes, making sure any bits now set are actually valid
            for (; addressByteIndex < requiredAddressLength && isValid; addressByteIndex++)
            {
                // The last byte is never scanned for set bits, so any nonzero final byte makes the
                // mask invalid.
                isValid = addressBytes[addressByteIndex] == 0;
            }
        }

        return isValid;
    }
}
