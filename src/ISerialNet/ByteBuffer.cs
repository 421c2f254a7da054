/*
 * A growable byte list used both to build packets and to read them back in sequence. The Add
 * methods append values in the machine's byte order through BitConverter, or as ASCII text. The
 * parameterless Get methods read values at a shared read pointer in the same order and advance it
 * by each value's width. The Get overloads that take a location read at that offset and leave the
 * pointer alone. The Base64 methods replace the whole content in place.
 */
namespace ISerialNet
{
    public class ByteBuffer: List<byte>
    {
        /// <summary>
        /// Read position for the sequential Get methods. SetPointer sets it, RewindPointer and
        /// Clear zero it, and each successful read advances it.
        /// </summary>
        protected int ptr = 0;
        /// <summary>
        /// Moves the pointer only when location is below Count. Otherwise it returns false and the
        /// pointer stays put, so on an empty buffer every non-negative location is refused.
        /// </summary>
        public bool SetPointer(int location)
        {
            if (location < Count)
            {    
                ptr = location;
                return true;
            }
            return false;
        }
        public void RewindPointer()
        { ptr = 0; }
        public ByteBuffer() { }
        public ByteBuffer(byte[] b)
        {
            this.AddRange(b);
        }
        /// <summary>
        /// Copies at most len bytes from start, clamped to the end of b. A start at or past b's end
        /// leaves the buffer empty. Example: b of 10 bytes, start 7, len 5 copies bytes 7 to 9.
        /// </summary>
        public ByteBuffer(byte[] b, int start, int len)
        {
            if (start < b.Length)
            {
                int bytesInArray = b.Length - start;
                int bytesToCopy = bytesInArray < len ? bytesInArray : len;
                byte[] b2 = new byte[bytesToCopy];

                Buffer.BlockCopy(b, start, b2, 0, bytesToCopy);
                this.AddRange(b2);
                   
            }
        }
        public ByteBuffer(string s)
        {
            this.AddRange(System.Text.Encoding.ASCII.GetBytes(s));
        }
        /// <summary>
        /// Replaces the content with its Base64 text as ASCII bytes; Clear also resets the pointer.
        /// </summary>
        public void ToBase64()
        {
            var s = Convert.ToBase64String(ToArray());
            Clear(); AddString(s);
        }
        public void ToBase64(char terminator)
        {
            var s = Convert.ToBase64String(ToArray());
            Clear(); AddString(s);
            // The char is cast to a byte, so only its low eight bits are stored.
            Add((byte)terminator);
        }
        /// <summary>
        /// Decodes the content, read as ASCII text, back into bytes. On invalid Base64 it prints
        /// the exception message and returns false. The content is kept as it was, because Clear
        /// runs only after decoding succeeds.
        /// </summary>
        public bool FromBase64()
        {
            try
            {
                var b = Convert.FromBase64String(System.Text.Encoding.ASCII.GetString(this.ToArray()));
                Clear(); AddRange(b);
                return true;
            }
            catch (Exception ex) { Console.WriteLine(ex.Message); }
            return false;
        }
        public override string ToString()
        {
            return System.Text.Encoding.ASCII.GetString(this.ToArray());
        }
        /// <summary>
        /// Returns up to len characters from start, clamped to the end; a start at or past Count
        /// gives an empty string. Example: Count 10, start 8, len 5 gives the characters at 8 and
        /// 9.
        /// </summary>
        public string ToString(int start, int len)
        {
            string s = "";
            if (start < Count)
            {
                 s = System.Text.Encoding.ASCII.GetString(this.ToArray());
                int iLen = start + len < Count ? len : Count - start;
                s = s.Substring(start, iLen);
            }
            return s;
        }
        /// <summary>
        /// Decodes the same way as FromBase64, but on failure it prints the undecoded text rather
        /// than the exception message.
        /// </summary>
        public bool FromB64()
        {
            string s = ToString();
            try
            {
                var b = Convert.FromBase64String(s);
                Clear(); AddRange(b);
                return true;
            }
            catch { Console.WriteLine(s); return false; }
        }
        /// <summary>
        /// Also resets the read pointer. This hides List.Clear rather than overriding it, so a call
        /// through a List&lt;byte&gt; reference leaves the pointer as it was.
        /// </summary>
        public void Clear()
        {
            base.Clear();ptr = 0;
        }
        /// <summary>
        /// Appends count bytes of src from srcOffset. List.GetRange throws when that range runs
        /// past src, and nothing is added then.
        /// </summary>
        public void AddRange(byte[] src,int srcOffset,int count)
        {
            List<byte> l = new List<byte>(src);
            this.AddRange(l.GetRange(srcOffset, count));
        }
        /// <summary>
        /// Like every Add below, this writes the value's bytes in machine byte order, as the
        /// matching Get expects. Sizes: 16-bit types add 2 bytes, 32-bit types and float add 4,
        /// 64-bit types and double add 8, and bool adds 1.
        /// </summary>
        public void AddUInt16(UInt16 value)
        {
            var b = BitConverter.GetBytes(value);
            AddRange(b);
        }
        public void AddInt16(Int16 value)
        {
            var b = BitConverter.GetBytes(value);
            AddRange(b);
        }
        public void AddUInt32(UInt32 value)
        {
            var b = BitConverter.GetBytes(value);
            AddRange(b);
        }
        public void AddInt32(Int32 value)
        {
            var b = BitConverter.GetBytes(value);
            AddRange(b);
        }
        public void AddUInt64(UInt64 value)
        {
            var b = BitConverter.GetBytes(value);
            AddRange(b);
        }
        public void AddInt64(Int64 value)
        {
            var b = BitConverter.GetBytes(value);
            AddRange(b);
        }
        public void AddFloat(float value)
        {
            var b = BitConverter.GetBytes(value);
            AddRange(b);
        }
        public void AddDouble(double value)
        {
            var b = BitConverter.GetBytes(value);
            AddRange(b);
        }
        public void AddBool(bool value)
        {
            var b = BitConverter.GetBytes(value);
            AddRange(b);
        }
        public void AddString(string value)
        {
            AddRange(System.Text.Encoding.ASCII.GetBytes(value));
        }
        public void AddByteBuffer(ByteBuffer buffer)
        {
            AddRange(buffer.ToArray());
        }
        /// <summary>
        /// Returns an array exactly length bytes long when start is inside the buffer. Only bytes
        /// up to Count are copied, and the rest stay zero. Example: Count 6, start 4, length 4
        /// gives two real bytes and then two zeros.
        /// </summary>
        public byte[] ToArray(int start,int length)
        {
            byte[] result = new byte[0];
            Int32 readSize = 0;
            if (start >= Count) { return result; }
            if (start + length > Count) 
            { readSize = Count - start; }
            else { readSize = length; }
            var cp = base.ToArray();
            result = new byte[length];
            Buffer.BlockCopy(cp,start,result, 0, readSize);
            return result;
        }
        /// <summary>
        /// Reading past the end throws from the list indexer, and the pointer does not move.
        /// </summary>
        public byte GetUInt8()
        {
            byte result = this[ptr];
            ptr+=1;
            return result;
        }
        public SByte GetInt8()
        {
            byte result = this[ptr];
            ptr+=1;
            return (sbyte)result;
        }
        public Int16 GetInt16()
        {
            // Each multi-byte Get copies the whole list into an array and lets BitConverter read
            // at the pointer. It throws when fewer bytes than the width remain, and the pointer
            // advances only after a successful read.
            Int16 result = BitConverter.ToInt16(this.ToArray(),ptr);
            ptr += 2;
            return result;
        }
        public UInt16 GetUInt16()
        {

            UInt16 result = BitConverter.ToUInt16(this.ToArray(), ptr);
            ptr += 2;
            return result;
        }
        public Int32 GetInt32()
        {
            var result = BitConverter.ToInt32(this.ToArray(), ptr);
            ptr += 4;
            return result;
        }
        public UInt32 GetUInt32()
        {
            var result = BitConverter.ToUInt32(this.ToArray(), ptr);
            ptr += 4;
            return result;
        }
        public Int64 GetInt64()
        {
            var result = BitConverter.ToInt64(this.ToArray(), ptr);
            ptr += 8;
            return result;
        }
        public UInt64 GetUInt64()
        {
            var result = BitConverter.ToUInt64(this.ToArray(), ptr);
            ptr += 8;
            return result;
        }
        public float GetFloat()
        {
            var result = BitConverter.ToSingle(this.ToArray(), ptr);
            ptr += 4;
            return result;
        }
        public double GetDouble()
        {
            var result = BitConverter.ToDouble(this.ToArray(), ptr);
            ptr += 8;
            return result;
        }
        /// <summary>
        /// Any nonzero byte reads as true. An out-of-range pointer is swallowed: it returns false
        /// without moving the pointer.
        /// </summary>
        public bool GetBool()
        {
            try
            {
                var result = Convert.ToBoolean(this[ptr]);
                ptr+= 1;
                return result;
            }
            catch { return false; }
        }
        /// <summary>
        /// Reads a zero-terminated ASCII string. It scans from the pointer through the first zero
        /// byte, or to the end if there is none, and consumes the terminator. Example: bytes A, B,
        /// 0, C at pointer 0 give "AB" and leave the pointer at 3. A scan that reaches the end
        /// wraps the pointer to 0. Because this[ptr] is read first, an empty buffer or a pointer at
        /// Count throws.
        /// </summary>
        public string GetString()
        {
            int i = ptr;
            byte c = 0;
            do { c = this[i++]; }
            while (c != 0 && i < Count);
            var byteRange= this.GetRange(ptr, i-ptr);
            ptr = i;

            if (ptr >= Count) { ptr = 0; }
            return System.Text.Encoding.ASCII.GetString(byteRange.ToArray()).Trim(('\0'));
        }
        /// <summary>
        /// The location overloads read at an absolute offset and never change the read pointer.
        /// </summary>
        public Int16 GetInt16(int location)
        {
            

            return BitConverter.ToInt16(this.ToArray(), location);
        }
        public UInt16 GetUInt16(int location)
        {
           return BitConverter.ToUInt16(this.ToArray(), location);
        }
        public Int32 GetInt32(int location)
        {
            return BitConverter.ToInt32(this.ToArray(), location);
        }
        public UInt32 GetUInt32(int location)
        {
           return BitConverter.ToUInt32(this.ToArray(), location);
        }
        public Int64 GetInt64(int location)
        {
            return BitConverter.ToInt64(this.ToArray(), location);
        }
        public UInt64 GetUInt64(int location)
        {
            return BitConverter.ToUInt64(this.ToArray(), location);
        }
        public float GetFloat(int location)
        {
            return BitConverter.ToSingle(this.ToArray(), location);
        }
        public double GetDouble(int location)
        {
            return BitConverter.ToDouble(this.ToArray(), location);
        }
        /// <summary>
        /// Returns false both for a zero byte and for an out-of-range location.
        /// </summary>
        public bool GetBool(int location)
        {
            try
            {
                return Convert.ToBoolean(this[location]);
            }
            catch
            { return false; }
        }
    }
}
