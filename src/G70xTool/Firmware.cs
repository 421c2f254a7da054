/*
 * Turns a raw firmware image into an addressed, two-level structure for transfer. The whole image
 * gets a CRC and is cut into 2048-byte sectors laid end to end from the base address. Each sector
 * is then cut into chunks of the requested size and gets its own CRC. Both classes carry the same
 * static splitter, which returns full-size pieces followed by one shorter tail.
 */
using ISerialNet;
using System;
using System.Collections.Generic;

namespace G70xTool
{
    public class Firmware
    {
        public int Address { get; protected set; }
        public uint CRC32E { get; protected set; }
        public List<Sector> Sectors { get; protected set; }
        public int ChunkSize { get; protected set; }
        public int Size { get; protected set; }

        public Firmware(int baseAddress, byte[] binaryData, int chunkSize)
        {

            this.CRC32E = CRC.CRC32_Ethernet(binaryData, 0xFFFFFFFF);
            this.Address = baseAddress;
            this.ChunkSize = chunkSize;
            this.Size = 0;

            // Sectors are always 2048 bytes here, whatever chunkSize is. For example, a 5000-byte
            // image yields sectors of 2048, 2048 and 904 bytes at base, base+2048 and base+4096.
            List<byte[]> sectors = Sector.SplitIntoChunks(binaryData, 2048);
            Sectors = new List<Sector>();

            for(int i = 0; i < sectors.Count; i++) 
            {
                Sectors.Add(new Sector(baseAddress, sectors[i], chunkSize));
                // Each sector starts where the previous one ended, so Size ends equal to the image
                // length.
                baseAddress += sectors[i].Length;

                this.Size += sectors[i].Length;
            }
        }

        public static List<byte[]> SplitIntoChunks(byte[] array, int chunkSize)
        {
            List<byte[]> chunks = new List<byte[]>();

            // When the array is no longer than chunkSize, including an empty array, the array
            // itself is returned as the only element rather than a copy. A zero chunkSize with
            // non-empty input divides by zero below.
            if(chunkSize < array.Length)
            {
                int chunkCount = array.Length / chunkSize;
                int remaining = array.Length % chunkSize;

                for(int i = 0; i < chunkCount; i++)
                {
                    byte[] chunk = new byte[chunkSize];
                    Buffer.BlockCopy(array, (i * chunkSize), chunk, 0,chunk.Length);
                    chunks.Add(chunk);
                }

                if(remaining > 0)
                {
                    byte[] chunk = new byte[remaining];
                    // chunks.Count equals chunkCount at this point, so the tail starts right after
                    // the last full chunk.
                    Buffer.BlockCopy(array, (chunks.Count * chunkSize), chunk, 0, remaining);
                    chunks.Add(chunk);
                }
            }
            else
            {
                chunks.Add(array);
            }

            return chunks;
        }
    }

    public class Sector
    {
        public int ChunkSize { get; protected set; }
        public List<byte[]> Chunks { get; protected set; }
        public int Address { get; protected set; }
        public uint CRC32E { get; protected set; }

        public Sector(int address, byte[] bytes, int chunkSize)
        {
            this.ChunkSize = chunkSize;
            this.Address = address;
            this.Chunks = SplitIntoChunks(bytes, chunkSize);
            this.CRC32E = CRC.CRC32_Ethernet(bytes, 0xFFFFFFFF);
        }

        public static List<byte[]> SplitIntoChunks(byte[] array, int chunkSize)
        {
            List<byte[]> chunks = new List<byte[]>();

            if (chunkSize < array.Length)
            {
                int chunkCount = array.Length / chunkSize;
                int remaining = array.Length % chunkSize;

                for (int i = 0; i < chunkCount; i++)
                {
                    byte[] chunk = new byte[chunkSize];
                    Buffer.BlockCopy(array, (i * chunkSize), chunk, 0, chunk.Length);
                    chunks.Add(chunk);
                }

                if (remaining > 0)
                {
                    byte[] chunk = new byte[remaining];
                    Buffer.BlockCopy(array, (chunks.Count * chunkSize), chunk, 0, remaining);
                    chunks.Add(chunk);
                }
            }
            else
            {
                chunks.Add(array);
            }

            return chunks;
        }
    }
}
