/*
 * Holds a VID and PID as integers, set once through the constructor.
 */
namespace ISerialNet
{
    public class VidPidPair
    {
        public int VID { get; protected set; }
        public int PID { get; protected set; }
        public VidPidPair(int vID, int pID)
        {
            VID = vID;
            PID = pID;
        }
    }
}
