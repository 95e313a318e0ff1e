/*
 * Computes a 32-bit CRC for package header and image blocks by an MSB-first table lookup with
 * polynomial 0x04C11DB7, the given initial value and no final XOR or bit reflection.
 */
namespace DORVINIX.SAT.FwUpdateApi
{
    public class Crc32
    {
        #region fields

        private const int LookupTableSize = 256;
        private const uint GeneratorPolynomial = 0x04C11DB7;
        private const uint CrcInitialValue = 0xC704DD7B;
        private uint[]  _lookupTable;
        /// <summary>
        /// The table is built on first use and kept per instance; callers create a new instance for
        /// each check.
        /// </summary>
        private uint[] LookupTable => _lookupTable ?? (_lookupTable = InitLookupTable());
        #endregion

        public uint Calc(byte[] buffer)
        {
            uint crcValue = CrcInitialValue;
            foreach (byte t in buffer)
            {
                // Combines the CRC's top byte with the next input byte to pick a table entry, then
                // shifts in 8 bits; an empty buffer returns the initial value.
                crcValue = (crcValue << 8) ^ LookupTable[t ^ ((crcValue >> 24) & 0xFF)];
            }
            return crcValue;
        }

        private static uint[] InitLookupTable()
        {
            uint[] table = new uint[LookupTableSize];

            for (uint i = 0; i < LookupTableSize; i++)
            {
                uint tableEntry = i << 24;
                for (int j = 8; j > 0; j--)
                {
                    if ((tableEntry & 0x80000000) != 0)
                    {
                        tableEntry = (tableEntry << 1) ^ GeneratorPolynomial;
                    }
                    else
                    {
                        tableEntry <<= 1;
                    }
                }

                table[i] = tableEntry;
            }

            return table;
        }
    }

}
