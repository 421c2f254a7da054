/*
 * Holds the latest advertisement seen from one BLE address. The first manufacturer section's bytes
 * are kept apart according to whether they came in a plain advertisement or a scan response.
 * Equality and hashing use only Address, so a scanner can find an existing record using a new one
 * built from the next packet and then call Update on it. Update stamps the UTC time that the
 * scanner's timeout check compares against, and raises PropertyChanged for Contents.
 */
using System;
using System.ComponentModel;
using Windows.Devices.Bluetooth.Advertisement;
using Windows.Storage.Streams;

namespace ISerialNet
{
    public partial class BLE
    {
        // Time recieved
        // which adv

        public class DeviceRecord : GenericDeviceRecord, INotifyPropertyChanged
        {

            // the advertisements are stored here along with its timestamp
            // any new scans will replace the old ones

            public ulong Address { get; protected set; }
            
            public BluetoothLEAdvertisement Contents { get; set; }
            public BluetoothLEAdvertisementType Type { get; set; }

            /// <summary>
            /// Read from whichever packet arrived last, so a scan response without a local name
            /// makes Name empty.
            /// </summary>
            public string Name { get { return Contents.LocalName; } }
            public DateTime Timestamp { get; protected set; } = DateTime.UtcNow;

            public string Cursor { get; set; } = "";
            public byte[] ManufacturerData { get; protected set; } = Array.Empty<byte>();
            public byte[] ScanResponse { get; protected set; } = Array.Empty<byte>();

            public DeviceRecord(BluetoothLEAdvertisementReceivedEventArgs args) : base(IType.Bluetooth)
            {
                Address = args.BluetoothAddress;
                Contents = args.Advertisement;
                Type = args.AdvertisementType;
                Update(args);
            }
            #region INotifyPropertyChanged Members
            public event PropertyChangedEventHandler? PropertyChanged;

            protected void OnPropertyChanged(string name)
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
            }
            #endregion
            public override string ToString()
            {
                // An empty local name shows as "Unknown". For example, "Tag" with address 0x1A2B3C
                // and an empty Cursor gives "Tag [1A2B3C]" with the default divider.
                string name = (Contents.LocalName.Equals(string.Empty) ? "Unknown" : Contents.LocalName);
                return name + DescriptionDivider + "[" + Address.ToString("X6") + "]" + Cursor;
            }
            /// <summary>
            /// Contents is replaced before the bytes are read because getDataFromAdvertisement
            /// reads Contents.
            /// </summary>
            public void Update(BluetoothLEAdvertisementReceivedEventArgs adv)
            {
                Contents = adv.Advertisement;
                if (adv.IsScanResponse)
                {
                    ScanResponse = getDataFromAdvertisement();
                }
                else
                {
                    ManufacturerData = getDataFromAdvertisement();
                }
                
                Timestamp = DateTime.UtcNow;
                OnPropertyChanged(nameof(Contents));
            }

            protected byte[] getDataFromAdvertisement()
            {
                var data = Contents.ManufacturerData;
                if (data.Count > 0)
                {
                    BluetoothLEManufacturerData manufacturerSection = data[0];
                    byte[] d = new byte[manufacturerSection.Data.Length];
                    using (var reader = DataReader.FromBuffer(manufacturerSection.Data))
                    {
                        reader.ReadBytes(d);
                    }
                    return d;
                }
                else
                {
                    return Array.Empty<byte>();
                }
            }

            /// <summary>
            /// Besides other records, any object with a public ulong Address property compares
            /// equal when the values match. Anything else, including null, is unequal.
            /// </summary>
            public override bool Equals(object obj)
            {
                if (obj is DeviceRecord comparedData)
                {
                    return Address.Equals(comparedData.Address);
                }
                else
                {
                    var val = obj?.GetType().GetProperty("Address")?.GetValue(obj);
                    if(val is ulong i)
                    {
                        return Address.Equals(i);
                    }
                    
                }
                return false;
            }
            public override int GetHashCode()
            {
                return Address.GetHashCode();
            }

            /// <summary>
            /// Creates the Client once and caches it in Port. The 500 ms Timeout is applied only on
            /// first creation, and later calls return the same instance.
            /// </summary>
            public override ISerial MakePort()
            {
                if(Port is null)
                {
                    Port = new Client(this);
                    Port.Timeout = 500;
                }
                return Port;
            }

            /// <summary>
            /// Static, so changing it affects ToString for every record.
            /// </summary>
            public static string DescriptionDivider { get; set; } = " ";
        }
    }
}
