using System;

namespace DordaVio.Dbc
{
    /// <summary>
    /// Helper class for conversion between start bit and end bit
    /// </summary>
    public static class BitCalculator
    {
        /// <summary>
        /// A classic CAN frame carries 8 bytes, so bit numbers run 0 to 63 and a signal is at most
        /// 64 bits long.
        /// </summary>
        private const uint BitsInCanFrame = 64;

        private const uint BytesInCanFrame = 8;

        /// <summary>
        /// Maximum value of a bit number
        /// </summary>
        public static uint MaxBitNumber { get { return BitsInCanFrame - 1; } }

        /// <summary>
        /// Minimum value of a bit number
        /// </summary>
        public static uint MinBitNumber { get { return 0; } }

        /// <summary>
        /// Maxiumum signal length in bits
        /// </summary>
        public static uint MaxLength { get { return BitsInCanFrame; } }

        /// <summary>
        /// Returns the start bit, calculated from the end bit
        /// </summary>
        /// <param name="endBit">End bit</param>
        /// <param name="lengthBits">Length in bits</param>
        /// <param name="byteOrder">Byte order</param>
        /// <param name="bitNumbering">Bit numbering</param>
        /// <returns>Calculated start bit</returns>
        public static uint StartBitFromEndBit(uint endBit, uint lengthBits, ByteOrder byteOrder,
            BitNumbering bitNumbering)
        {
            // Only the length is checked. endBit is not range checked, and when lengthBits exceeds
            // endBit + 1 the unsigned subtraction wraps around in an unchecked context instead of
            // throwing.
            if (lengthBits < 1 || lengthBits > MaxLength)
            {
                throw new ArgumentOutOfRangeException("lengthBits", DbcFileResources.Error_LengthOutOfRange);
            }
            uint startBit = endBit;
            switch (byteOrder)
            {
                // For little-endian both numbering schemes agree, so bitNumbering is not
                // consulted.
                case ByteOrder.LittleEndian:
                    startBit = CalculateStartBitFromEndBitInFollowsEndianness(endBit, lengthBits);
                    break;

                case ByteOrder.BigEndian:
                    switch (bitNumbering)
                    {
                        case BitNumbering.FollowsEndianness:
                            startBit = CalculateStartBitFromEndBitInFollowsEndianness(endBit, lengthBits);
                            break;

                        // OSEK positions are first mapped to the follows-endianness layout, where
                        // the signal occupies a continuous run, then the result is mapped back:
                        // end bit 7, length 8 becomes 63, then 56, then start bit 0.
                        case BitNumbering.OSEK:
                            uint endBitFollwingEndianness = OsekToFollowsEndianness(endBit, byteOrder);
                            uint followsEndianness = CalculateStartBitFromEndBitInFollowsEndianness(endBitFollwingEndianness, lengthBits);
                            startBit = FollowsEndiannessToOsek(followsEndianness, byteOrder);
                            break;

                        default:
                            throw new UnexpectedEnumValueException(
                                "bitNumbering", (int)bitNumbering, typeof(BitNumbering));
                    }
                    break;

                default:
                    throw new UnexpectedEnumValueException("byteOrder", (int)byteOrder, typeof(ByteOrder));
            }
            return startBit;
        }

        /// <summary>
        /// Returns the end bit, calculated from the start bit
        /// </summary>
        /// <param name="startBit">Start bit</param>
        /// <param name="lengthBits">Length in bits</param>
        /// <param name="byteOrder">Byte order</param>
        /// <param name="bitNumbering">Bit numbering</param>
        /// <returns>Calculated end bit</returns>
        public static uint EndBitFromStartBit(uint startBit, uint lengthBits, ByteOrder byteOrder,
            BitNumbering bitNumbering)
        {
            // Same length rule as StartBitFromEndBit; startBit is not range checked.
            if (lengthBits < 1 || lengthBits > MaxLength)
            {
                throw new ArgumentOutOfRangeException("lengthBits", DbcFileResources.Error_LengthOutOfRange);
            }
            uint endBit = startBit;
            switch (byteOrder)
            {
                case ByteOrder.LittleEndian:
                    endBit = CalculateEndBitFromStartBitInFollowsEndianness(startBit, lengthBits);
                    break;

                case ByteOrder.BigEndian:
                    switch (bitNumbering)
                    {
                        case BitNumbering.FollowsEndianness:
                            endBit = CalculateEndBitFromStartBitInFollowsEndianness(startBit, lengthBits);
                            break;

                        // Mirror of the OSEK case above: start bit 0, length 8 becomes 56, then
                        // 63, then end bit 7.
                        case BitNumbering.OSEK:
                            uint startBitFollwingEndianness = OsekToFollowsEndianness(startBit, byteOrder);
                            uint followsEndianness = CalculateEndBitFromStartBitInFollowsEndianness(startBitFollwingEndianness, lengthBits);
                            endBit = FollowsEndiannessToOsek(followsEndianness, byteOrder);
                            break;

                        default:
                            throw new UnexpectedEnumValueException(
                                "bitNumbering", (int)bitNumbering, typeof(BitNumbering));
                    }
                    break;

                default:
                    throw new UnexpectedEnumValueException("byteOrder", (int)byteOrder, typeof(ByteOrder));
            }
            return endBit;
        }

        private static uint CalculateStartBitFromEndBitInFollowsEndianness(uint endBit, uint lengthBits)
        {
            // Example: end bit 15, length 8 gives 15 + 1 - 8 = 8.
            return endBit + 1 - lengthBits;
        }

        private static uint CalculateEndBitFromStartBitInFollowsEndianness(uint startBit, uint lengthBits)
        {
            // Example: start bit 8, length 8 gives 8 + 7 = 15. With start bit 0 the subtraction
            // wraps and the addition wraps back, giving length - 1.
            return lengthBits + (startBit - 1);
        }

        /// <summary>
        /// Bit numbering in OSEK is byte wise from 0 to 7, but all the other numbering systems number
        /// the bits as 0 to 63 when signals are on a contiuous region of the bus. 
        /// for example bit 8 in OSEK mode is bit 15 (MSB of second byte) in Endianness mode 
        /// </summary>
        /// <param name="bit"> bit to be converted</param>
        /// <param name="byteOrder">"LittleEndian" or "BigEndian"</param>
        /// <returns>converted bit obtained from OSEK bits</returns>
        public static uint OsekToFollowsEndianness(uint bit, ByteOrder byteOrder)
        {
            return SwapBitNumbering(bit,byteOrder);
        }

        /// <summary>
        /// Bit numbering in OSEK is byte wise from 0 to 7, but all the other numbering systems number
        /// the bits as 0 to 63 when signals are on a contiuous region of the bus. 
        /// for example bit 15 (MSB of second byte) in Endianness mode is bit 8 in OSEK mode
        /// </summary>
        /// <param name="bit"> bit to be converted</param>
        /// <param name="byteOrder">"LittleEndian" or "BigEndian"</param>
        /// <returns>converted bit obtained from the endianness representation</returns>
        public static uint FollowsEndiannessToOsek(uint bit, ByteOrder byteOrder)
        {
            return SwapBitNumbering(bit, byteOrder);
        }

        /// <summary>
        /// Mirrors the byte index (byte b becomes byte 7 - b) and keeps the bit within the byte, so
        /// the mapping is its own inverse and serves both directions: 8 becomes 48, and 48 becomes
        /// 8.
        /// </summary>
        private static uint SwapBitNumbering(uint bit, ByteOrder byteOrder)
        {
            uint result;
            switch (byteOrder)
            {
                case ByteOrder.LittleEndian:
                    result = bit;
                    break;

                case ByteOrder.BigEndian:
                    // Expects bit 0 to 63; from 64 the byte index passes 7 and the unsigned result
                    // wraps.
                    result = ((BytesInCanFrame - (bit / 8) - 1) * 8) + (bit % 8);
                    break;

                default:
                    throw new UnexpectedEnumValueException("byteOrder", (int)byteOrder, typeof(ByteOrder));
            }

            return result;
        }
    }
}
