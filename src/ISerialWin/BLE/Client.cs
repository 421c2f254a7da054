/*
 * Opens a virtual serial connection to one BLE device, identified by an address taken from a
 * scanner record. Open resolves the address to a BluetoothLEDevice and wraps it in a BLEStream.
 * Only when that stream opens does it become the port's stream. Every outcome is reported as a
 * ConnectionResponse rather than a thrown exception.
 */
using System;
using System.Diagnostics;
using System.Threading.Tasks;
using Windows.Devices.Bluetooth;
namespace ISerialNet
{
    public partial class BLE
    {
        public class Client : ISerial
        {
            protected DeviceRecord advertisement;
            protected DeviceRecord scandata;

            /// <summary>
            /// Null or 0 skips the device lookup in Open, which then reports that the device was
            /// null.
            /// </summary>
            public ulong? Address { get; set; }
            // HResult = -2147020577
            private readonly int E_DEVICE_NOT_AVAILABLE = unchecked((int)0x800710DF);

            public override IType Type { get; protected set; } = IType.Bluetooth;

            protected int mtu = 20;


            protected readonly int safeMtu = 20;
            protected readonly int mtuOverhead = 3;

            public string Name { get; protected set; } = string.Empty;

            public Client(DeviceRecord ad)
            {
                advertisement = ad;
                Name = advertisement?.Name;
                Address = ad?.Address;
            }


            protected override string getPortDescription()
            {
                ulong address = Address ?? 0;
                // For example, Name "Tag" and address 0xAB12 give "[Tag]" + DescriptionDivider +
                // "[00AB12]". A null address prints as 000000.
                return "[" + Name + "]" + DescriptionDivider + "[" + address.ToString("X6") + "]";
            }

            /// <summary>
            /// Guards against overlapping Open calls. Each return path of Open clears it, so a
            /// failed attempt does not block later ones.
            /// </summary>
            private volatile bool connecting = false;
            public override async Task<ConnectionResponse> Open()
            {
                ConnectionResponse result;
                if (connecting)
                {
                    return new ConnectionResponse(false, "Connection attempt already in progress");
                }
                connecting = true;

                BluetoothLEDevice? device = null;

                try
                {
                    // This is a lifted comparison, so a null Address is not greater than 0 and
                    // device stays null.
                    if (Address > 0)
                    {
                        // set task to wait until open is complete
                        device = await BluetoothLEDevice.FromBluetoothAddressAsync((ulong)Address);
                    }
                }
                catch(Exception ex) when (ex.HResult == E_DEVICE_NOT_AVAILABLE)
                {
                    // The not-available HResult gets its own message; any other lookup failure
                    // returns the exception's message.
                    connecting = false;
                    return new ConnectionResponse(false, "BLE not supported");
                }
                catch(Exception e)
                {
                    connecting = false;
                    return new ConnectionResponse(false, e.Message);
                }
                if (device != null) 
                {
                    try
                    {

                        var bleStream = new BLEStream(device);
                        bleStream.LogEvent += BleStream_LogEvent;
                        var openTimer = Stopwatch.StartNew();

                        // The BLEStream becomes the port's stream and readStream is called only
                        // after its Open returns true. On false the stream is disposed instead.
                        var bleStreamConnected = await bleStream.Open();
                        if (bleStreamConnected)
                        {
                            onLogEvent($"Open took {openTimer.ElapsedMilliseconds}ms");
                            stream = bleStream;
                            readStream();
                            connecting = false;
                            OnConnectionChanged(new ConnectionResponse(true, "BLE Virtual Serial Port Connected"));
                            result = new ConnectionResponse(true, "Connected to " + bleStream.ToString());
                        }
                        else
                        {
                            bleStream.Dispose();
                            connecting = false;
                            result = new ConnectionResponse(false, "BLE device not supported");
                        }


                    }
                    catch(Exception e)
                    {
                        device.Dispose();
                        connecting = false;
                        result = new ConnectionResponse(false, e.Message);
                    }
                }
                else
                {
                    connecting = false;
                    result = new ConnectionResponse(false, "BLE Device was null");
                }
                return result;
            }

            /// <summary>
            /// Forwards the stream's log lines through the port's own log event, so callers
            /// subscribe in one place.
            /// </summary>
            private void BleStream_LogEvent(string text)
            {
                onLogEvent(text);
            }
        }
    }
}
