using ISerialNet;

namespace G70xTool
{
    /// <summary>
    /// An item of MainWindow's devices list: a unit found over BLE or USB HID
    /// </summary>
    public class SupportedDeviceUI
    {
        /// <summary>
        /// This wrapper supplies the display text. DeviceRecord keeps the raw record given to the
        /// same constructor.
        /// </summary>
        protected SupportedDevice device;

        public GenericDeviceRecord DeviceRecord { get; protected set; }

        /// <summary>
        /// The unit's broadcast bit, shown in its text
        /// </summary>
        public bool Selected { get; set; } = false;

        public SupportedDeviceUI(BLE.DeviceRecord record)
        {
            DeviceRecord = record;
            device = new BLEDevice(record);
        }

        public SupportedDeviceUI(HIDPort.DeviceRecord record)
        {
            DeviceRecord = record;
            device = new USBDevice(record);
        }

        public override string ToString()
        {
            // The suffix follows Selected, but the list shows the change only when it asks for the
            // text again.
            return device.ToString() + (Selected ? " (broadcasting)" : "");
        }
    }
}
