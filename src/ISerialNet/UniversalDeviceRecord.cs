/*
 * Wraps an arbitrary device object and takes its description, equality and hash code from it. Also
 * declares an abstract record type that builds an ISerial port for a given IType.
 */
namespace ISerialNet
{
    public class UniversalDeviceRecord
    {
        public object NativeRecord { get; protected set; }
        public string Description { get { return NativeRecord?.ToString() ?? "Null Record"; } }
        public UniversalDeviceRecord(object nativeRecord_)
        {
            NativeRecord = nativeRecord_;
        }

        public override string ToString()
        {
            return Description;
        }

        public override bool Equals(object? obj)
        {
            if (obj == null) { return false; }
            // obj.Equals receives the wrapped record. Comparing two wrappers therefore ends in
            // comparing their native records, and a wrapper also equals a bare native record equal
            // to its own.
            return obj.Equals(NativeRecord);
        }

        public override int GetHashCode()
        {
            return NativeRecord.GetHashCode();
        }
    }
    public abstract class GenericDeviceRecord
    {
        public abstract ISerial MakePort();
        public ISerial Port { get; protected set; }
        protected GenericDeviceRecord(IType type)
        {
            IType = type;
        }

        public IType IType { get; protected set; }
    }
}
