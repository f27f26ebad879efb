using System;
using System.IO;
using System.Net;

namespace DordaVio.Toolset;

/// <summary>
/// A static class that provides extension methods for <see cref="IPEndPoint"/> instances.
/// </summary>
public static class IPEndPointExtensions
{
    /// <summary>
    /// Writes an IP endpoint to a BinaryWriter
    /// </summary>
    /// <param name="writer">The writer for the stream that the IP address will be written to.</param>
    /// <param name="endPoint">The IP endpoint to write.</param>
    public static void Write(this BinaryWriter writer, IPEndPoint endPoint)
    {
        if (writer == null)
            throw new ArgumentNullException(nameof(writer));
        if (endPoint == null)
            throw new ArgumentNullException(nameof(endPoint));

        // The address is written with its length prefix before the port, and ReadIPEndPoint must
        // read them in the same order.
        writer.Write(endPoint.Address);
        writer.Write(endPoint.Port);
    }

    /// <summary>
    /// Reads an IP Endpoint from a <see cref="BinaryReader"/>
    /// </summary>
    /// <param name="reader">The reader for the stream that contains the IP address.</param>
    /// <returns>The <see cref="IPEndPoint"/> that was read from the <paramref name="reader"/>.</returns>
    public static IPEndPoint ReadIPEndPoint(this BinaryReader reader)
    {
        // C# evaluates arguments left to right, so the address is read before the port as written;
        // a port outside 0 to 65535 makes the constructor throw.
        return new IPEndPoint(reader.ReadIPAddress(), reader.ReadInt32());
    }
}
