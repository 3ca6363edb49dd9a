/*
 * Computes an 8-bit table-driven checksum, keeping the running value in LastCrc between calls, so
 * ProcessByte and ProcessBlockOfData can be mixed and each frame needs a freshly seeded instance.
 */
namespace SerialLinkLayer
{
    class CyclicRedundancyCheck
    {
        public byte LastCrc;
        private readonly byte[] lowNibbleTable = new byte[] { 0, 94, 188, 226, 97, 63, 221, 131, 194, 156, 126, 32, 163, 253, 31, 65 };
        private readonly byte[] highNibbleTable = new byte[] { 0, 157, 35, 190, 70, 219, 101, 248, 140, 17, 175, 50, 202, 87, 233, 116 };

        public CyclicRedundancyCheck(byte seed)
        {
            LastCrc = seed;
        }

        private CyclicRedundancyCheck(){}

        public byte ProcessBlockOfData(byte[] data)
        {
            byte tableIndex;
            for (int cnt = 0; cnt < data.Length; cnt++)
            {
                tableIndex = (byte)(data[cnt] ^ LastCrc);
                // Each step splits the index into its low and high nibble and XORs one entry from
                // each 16-entry table to form the new value.
                LastCrc = (byte)(lowNibbleTable[tableIndex & 0x0f] ^ highNibbleTable[tableIndex >> 4]);
            }
            return LastCrc;
        }

        public void ProcessByte(byte data)
        {
            byte tableIndex = (byte)(data ^ LastCrc);
            LastCrc = (byte)(lowNibbleTable[tableIndex & 0x0f] ^ highNibbleTable[tableIndex >> 4]);
        }
    }
}
