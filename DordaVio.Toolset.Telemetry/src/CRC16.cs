using System;

namespace DordaVio.Toolset.Telemetry
{
    /// <summary>
    /// A 16-bit cyclic redundancy check over a generator polynomial, most significant bit first,
    /// with no final XOR (0x1021 gives the CCITT check).
    /// </summary>
    internal sealed class CRC16
    {
        private readonly ushort[] m_table = new ushort[256];

        public CRC16(ushort polynomial)
        {
            for (int value = 0; value < 256; value++)
            {
                ushort crc = (ushort)(value << 8);
                for (int bit = 0; bit < 8; bit++)
                    crc = (crc & 0x8000) != 0 ? (ushort)((crc << 1) ^ polynomial) : (ushort)(crc << 1);

                m_table[value] = crc;
            }
        }

        /// <summary>
        /// Calculates the check of the first <paramref name="length"/> bytes, starting from
        /// <paramref name="seed"/>.
        /// </summary>
        public ushort CalculateChecksum(ushort seed, byte[] data, int length)
        {
            if (data == null)
                throw new ArgumentNullException(nameof(data));

            ushort crc = seed;
            for (int i = 0; i < length; i++)
                crc = (ushort)((crc << 8) ^ m_table[((crc >> 8) ^ data[i]) & 0xff]);

            return crc;
        }
    }
}
