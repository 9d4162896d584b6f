/*
 * Computes the standard reflected CRC-32 (polynomial 0xEDB88320, initial value and final XOR
 * 0xFFFFFFFF) with a 256-entry table that is built once when the type initializes.
 */
using System;

namespace CalligraphyVectorBuilder;

internal static class Crc32
{
    private static readonly uint[] Table = BuildTable();

    public static uint Compute(ReadOnlySpan<byte> data)
    {
        uint crc = 0xFFFFFFFFu;
        for (int index = 0; index < data.Length; index++)
        {
            // The low byte of the running CRC XOR the input byte selects the table entry, which
            // replaces one bit-by-bit pass over those eight bits.
            crc = (crc >> 8) ^ Table[(int)((crc ^ data[index]) & 0xFF)];
        }

        return ~crc;
    }

    private static uint[] BuildTable()
    {
        uint[] table = new uint[256];
        for (uint index = 0; index < table.Length; index++)
        {
            uint value = index;
            for (int bit = 0; bit < 8; bit++)
            {
                value = (value & 1) != 0 ? (value >> 1) ^ 0xEDB88320u : value >> 1;
            }

            table[index] = value;
        }

        return table;
    }
}
