/*
 * Bitwise CRC routines that process each byte most significant bit first, with no reflection, and
 * return the raw register with no final XOR. The named helpers fix the polynomial. Since nothing
 * is applied at the end, passing an earlier result as firstCRC continues the checksum over further
 * data.
 */
namespace ISerialNet
{
    public static class CRC
    {
       public static UInt32 CRC32(byte[] data,UInt32 poly,UInt32 firstCRC)
        {            
            UInt32 crc = firstCRC;
            foreach (byte b in data)
            {                
                crc ^=  (UInt32)(b << 24);
                for (int i = 0; i < 8; i++)
                {
                    if ((crc & 0x80000000) != 0) { crc = (crc << 1) ^ poly; } 
                    else { crc <<= 1; }

                }
            }
            return crc;
        }

        public static UInt32 CRC32_Ethernet(byte[] data, UInt32 firstCRC = 0xFFFFFFFF)
        {
            return CRC32(data, 0x04C11DB7, firstCRC);
        }

        public static UInt16 CRC16(byte[] data,UInt16 poly,UInt16 firstCRC) 
        {
            UInt16 crc = firstCRC;
            for(int j = 0; j < data.Length; j++) 
            {
                crc ^= (UInt16)(data[j] << 8);
                for (int i = 0; i < 8; i++) 
                {
                    if ((crc & 0x8000) > 0)
                    {
                        // The shift happens in int and the cast drops bit 16. Example: crc 0x8000
                        // with poly 0x1021 gives 0x11021, cast to 0x1021.
                        crc = (UInt16)((crc << 1) ^ poly);                        
                    }
                    else
                    {
                        crc <<= 1;
                    }
                }
            }
            return crc;
        }
        public static UInt16 CRC16_CCITT(byte[] data, UInt16 firstCRC)
        {
           return CRC16(data, 0x1021, firstCRC);
        }


    }
}
