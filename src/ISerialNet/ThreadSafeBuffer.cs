/*
 * A byte list whose AddRange, Add and TakeRange each hold a one-slot semaphore for their whole
 * run. The semaphore is released in finally, even when the body throws.
 */
using System.Threading;

namespace ISerialNet
{
    public class ThreadSafeBuffer: List<byte>
    {
        protected SemaphoreSlim semaphore = new SemaphoreSlim(1, 1);
        public ThreadSafeBuffer():base()
        {

        }
        public new void AddRange(byte[] b)
        {
            semaphore.Wait();
            try {
                for (int i = 0; i < b.Length; i++) 
                    Add(b[i]);
            }
            finally { semaphore.Release(); }
        }
        public new void Add(byte[] src,int start,int count)
        {
            semaphore.Wait();
            try
            {
                // Clamps to the end of src. Example: start 5 and count 10 over 8 bytes adds 3.
                int srcCount = start + count < src.Length ? count : src.Length - start;
                for (int i = 0; i < srcCount; i++)
                    Add(src[start + i]);
            }
            finally { semaphore.Release(); }
        }
        public byte[] TakeRange(int start, int count)
        {
            semaphore.Wait();
            try
            {
                List<byte> b = new List<byte>();
                if (start < Count)
                {
                    // The taken bytes are removed from the list. Example: with Count 5,
                    // TakeRange(1, 10) returns 4 bytes and leaves only the first. A start at or
                    // past Count returns an empty array.
                    int countToTake = start + count < Count ? count : Count - start;
                    for (int i = 0; i < countToTake; i++)
                    {
                        b.Add(this[start]);RemoveAt(start);
                         
                    }
                }
                return b.ToArray();
            }
            finally { semaphore.Release(); }
        }
    }
}
