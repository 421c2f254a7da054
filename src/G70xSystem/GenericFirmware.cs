using ISerialNet;

namespace G70xSystem
{
    /// <summary>
    /// A Firmware implents the ability to inspect, dice, and slice firmware in raw binary format, suitable for programing.
    /// </summary>
    public abstract class GenericFirmware
    {
        /// <summary>
        /// The address of the firmware, 32bit aka 0x00000000
        /// </summary>
        public int Address { get; protected set; }
        /// <summary>
        /// The CRC32E16 of the entire body of the firmware as one set of bytes
        /// </summary>
        public uint CRC32E { get; protected set; }
        /// <summary>
        /// The sectors the firmware is split into
        /// </summary>
        public List<Sector> Sectors { get; protected set; }
        /// <summary>
        /// The ammount of bytes each sector slice should contain.
        /// </summary>
        public int SliceSize { get; protected set; }
        /// <summary>
        /// The total byte count of all of the data in the entire firmware payload
        /// </summary>
        public int Size { get; protected set; }

        /// <summary>
        /// Sectors are always cut at 2048 bytes regardless of sliceSize, which only sets the slice
        /// length inside each sector. For 5000 bytes at base B, this gives sectors of 2048, 2048
        /// and 904 bytes at B, B+2048 and B+4096, and Size is 5000.
        /// </summary>
        public GenericFirmware(int baseAddress, byte[] binaryData, int sliceSize)
        {
            // The CRC covers the whole image, while each Sector keeps its own CRC over its own
            // bytes.
            CRC32E = CRC.CRC32_Ethernet(binaryData);
            Address = baseAddress;
            SliceSize = sliceSize;
            Size = 0;
            List<byte[]> sectors = Sector.diceAndSlice(binaryData, 2048);
            Sectors = [];
            for (int i = 0; i < sectors.Count; i++)
            {
                Sectors.Add(new Sector(baseAddress, sectors[i], sliceSize));
                baseAddress += sectors[i].Length;
                Size += sectors[i].Length;
            }
        }

        /// <summary>
        /// Every slice is sliceSize bytes except a shorter final remainder. If sliceSize is at
        /// least the array length, the input array itself is returned as the only entry, including
        /// when it is empty. A zero sliceSize with a non-empty array throws DivideByZeroException.
        /// </summary>
        public static List<byte[]> SplitIntoChunks(byte[] array, int sliceSize)
        {
            List<byte[]> slices = [];
            
            if (sliceSize < array.Length)
            {
                int whole = array.Length / sliceSize;
                int remain = array.Length % sliceSize;

                for(int i = 0; i < whole; i++)
                {
                    byte[] newSlice = new byte[sliceSize];
                    Buffer.BlockCopy(array,i * sliceSize, newSlice, 0, newSlice.Length);
                    slices.Add(newSlice);
                }

                if (remain > 0)
                {
                    byte[] lastSlice = new byte[remain];
                    // The offset slices.Count * sliceSize equals whole * sliceSize here, so this
                    // starts right after the last full slice.
                    Buffer.BlockCopy(array, slices.Count * sliceSize, lastSlice, 0, remain);
                    slices.Add(lastSlice);
                }
            }
            else
                slices.Add(array);
            return slices;
        }
    }

    public class Sector
    {
        public List<byte[]> Slices { get; protected set; }
        public int Address { get; protected set; }
        public uint CRC32E { get; protected set; }
        /// <summary>
        /// This is recomputed on every read by summing the slice lengths.
        /// </summary>
        public int Size { get { int ret = 0; for (int i = 0; i < Slices.Count; i++) { ret += Slices[i].Length; } return ret; } }

        private int sliceSize;

        public Sector(int address, byte[] bytes, int sliceSize_)
        {
            sliceSize = sliceSize_;
            Address = address;
            Slices = diceAndSlice(bytes, sliceSize);
            CRC32E = CRC.CRC32_Ethernet(bytes);
        }

        /// <summary>
        /// For 5000 bytes with sliceSize 2048, this returns 2048, 2048 and 904. An array no longer
        /// than sliceSize is returned as is, not copied.
        /// </summary>
        public static List<byte[]> diceAndSlice(byte[] array, int sliceSize)
        {
            List<byte[]> sectors = [];
            
            if (sliceSize < array.Length)
            {
                int whole = array.Length / sliceSize;
                int remain = array.Length % sliceSize;

                for(int i = 0; i < whole; i++)
                {
                    byte[] newSlice = new byte[sliceSize];
                    Buffer.BlockCopy(array,i * sliceSize, newSlice, 0, newSlice.Length);
                    sectors.Add(newSlice);
                }

                if (remain > 0)
                {
                    byte[] lastSlice = new byte[remain];
                    Buffer.BlockCopy(array, sectors.Count * sliceSize, lastSlice, 0, remain);
                    
                    sectors.Add(lastSlice);
                }
            }
            else
                sectors.Add(array);
            return sectors;
            
        }
    }
}
