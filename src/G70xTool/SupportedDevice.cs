/*
 * Wraps either a BLE or an HID device record behind one base type that carries an SType tag and a
 * short display string, so both kinds can sit in one collection. ToString prefixes the tag, as in
 * "BLE - " followed by the record's own text, while ToSimpleString returns the record's text
 * alone.
 */
using System;

using ISerialNet;
using static ISerialNet.BLE;
using static ISerialNet.HIDPort;

namespace G70xTool
{
    public abstract class SupportedDevice
    {
        public enum SType
        {
            None = 0,
            USB = 1,
            BLE = 2
        }

        /// <summary>
        /// Each subclass constructor sets this once; until then it holds the enum default, None.
        /// </summary>
        public SType Type { get; protected set; }

        protected SupportedDevice() { }

        public abstract string ToSimpleString();
    }

    public class BLEDevice : SupportedDevice
    {
        public ISerialNet.BLE.DeviceRecord Device { get; protected set; }
        public BLEDevice(ISerialNet.BLE.DeviceRecord device)
        {
            this.Device = device;
            Type = SType.BLE;
        }

        public ulong Address { get { return Device.Address; } }

        public override string ToString()
        {
            return this.Type.ToString() + " - " + this.Device.ToString();
        }

        public override bool Equals(object? obj)
        {
            // Equality is decided by the wrapped record's Equals against the argument as passed,
            // and hashing by the record's hash code.
            return this.Device.Equals(obj);
        }

        public override int GetHashCode()
        {
            return Device.GetHashCode();
        }

        public override string ToSimpleString()
        {
            return Device.ToString();
        }
    }

    public class USBDevice : SupportedDevice
    {
        public ISerialNet.HIDPort.DeviceRecord Device { get; protected set; }

        public string Serial { get { return Device.Serial; } }

        public USBDevice(ISerialNet.HIDPort.DeviceRecord device)
        {
            this.Device = device;
            Type = SType.USB;
        }

        public override string ToString()
        {
            return this.Type.ToString() + " - " + this.Device.ToString();
        }

        public override bool Equals(object? obj)
        {
            // Same rule as BLEDevice: the wrapped record compares itself with the argument.
            return this.Device.Equals(obj);
        }

        public override int GetHashCode()
        {
            return Device.GetHashCode();
        }

        public override string ToSimpleString()
        {
            return Device.ToString();
        }
    }
}
