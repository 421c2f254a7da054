/*
 * Follows one BLE device by its address. Each Beacon runs its own advertisement watcher, filtered
 * by the stored Name, and keeps the latest advertisement and scan response whose sender address
 * equals Address. It exposes the manufacturer-data sections of that advertisement as raw bytes.
 * Start launches the watcher on a thread-pool task that polls its status every millisecond;
 * Watcher_Received stores matching packets and calls updateData, and Watcher_Stopped raises
 * ScanFinished. Both events are posted to the SynchronizationContext captured in the constructor.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.Advertisement;

namespace ISerialNet
{
    public partial class BLE
    {
        public class Beacon
        {
            /// <summary>
            /// Sets Active or Passive mode on each watcher that Start creates. Only the constructor
            /// taking a bool sets it, so the other two leave it false and scan passively.
            /// </summary>
            protected bool activeScan;
            // To show an example of receiving advertisements, we defiend an advertisement watcher.
            // This will enable us to define our prefered advertising packet parameters.
            protected BluetoothLEAdvertisementWatcher watcher;
            /// <summary>
            /// Captured from the constructing thread, and every event of this class is delivered
            /// through it. When it is null the posts are skipped and no handler runs.
            /// </summary>
            protected SynchronizationContext oContext;

            // To be used in an event
            public event EventHandler UpdateAvailable;

            public event EventHandler ScanFinished;

            // Allows multithreaded Update notifications
            protected void onUpdateAvailable()
            {
                oContext?.Post(s => UpdateAvailable?.Invoke(this, EventArgs.Empty), null);
            }

            protected void onScanFinished()
            {
                oContext?.Post(s => ScanFinished?.Invoke(this, EventArgs.Empty), null);
            }

            /// <summary>
            /// Compared with each received packet's address. While it is null no packet matches,
            /// and the log lines print it as 0.
            /// </summary>
            public ulong? Address { get; protected set; }

            public string Name { get; protected set; }

            public bool IsRunning { get; protected set; }

            /// <summary>
            /// Copies the payload of only the first manufacturer section in the current
            /// Advertisement into a new array. An advertisement with no sections yields an empty
            /// array, never null.
            /// </summary>
            public byte[] GetAdvBytes()
            {
                var data = Advertisement.ManufacturerData;
                if (data.Count > 0)
                {
                    BluetoothLEManufacturerData manufacturerSection = data[0];
                    byte[] d = new byte[manufacturerSection.Data.Length];
                    using (var reader = Windows.Storage.Streams.DataReader.FromBuffer(manufacturerSection.Data))
                    {
                        reader.ReadBytes(d);
                    }
                    return d;
                }
                else
                {
                    return new byte[0];
                }
            }

            /// <summary>
            /// Snapshot of the advertisement's manufacturer sections, taken by updateData. It is
            /// replaced rather than cleared, and keeps its old contents when a new advertisement
            /// carries none.
            /// </summary>
            public List<BluetoothLEManufacturerData> ManufacturerData { get; protected set; }

            public BluetoothLEAdvertisement Advertisement { get; protected set; } = new BluetoothLEAdvertisement();

            public BluetoothLEAdvertisement ScanResponse { get; protected set; } = new BluetoothLEAdvertisement();

            /// <summary>
            /// Takes the address, name and advertisement from a scanner record, then calls
            /// updateData so ManufacturerData reflects that record's most recent packet.
            /// </summary>
            public Beacon(DeviceRecord adv)
            {
                ManufacturerData = new List<BluetoothLEManufacturerData>();
                watcher = new BluetoothLEAdvertisementWatcher();
                oContext = SynchronizationContext.Current;

                Address = adv.Address;
                Name = adv.Name;
                Advertisement = adv.Contents;
                updateData();
            }

            /// <summary>
            /// Starts with an empty advertisement, so updateData finds no sections and
            /// ManufacturerData stays empty until a matching packet arrives.
            /// </summary>
            public Beacon(string name, ulong address)
            {
                ManufacturerData = new List<BluetoothLEManufacturerData>();
                watcher = new BluetoothLEAdvertisementWatcher();
                oContext = SynchronizationContext.Current;

                Address = address;
                Name = name;
                Advertisement = new BluetoothLEAdvertisement();
                updateData();
            }


            public Beacon(DeviceRecord adv, bool active)
            {
                ManufacturerData = new List<BluetoothLEManufacturerData>();
                activeScan = active;

                watcher = new BluetoothLEAdvertisementWatcher();
                watcher.ScanningMode = activeScan ? BluetoothLEScanningMode.Active : BluetoothLEScanningMode.Passive;
                oContext = SynchronizationContext.Current;

                Address = adv.Address;
                Name = adv.Name;
                Advertisement = adv.Contents;
                updateData();
            }

            /// <summary>
            /// Scans for at most duration milliseconds: with 3000, polling continues until the
            /// stopwatch passes 3000 ms or the watcher stops earlier. A call while the current
            /// watcher is Started returns at once. Being async void, callers cannot await the end
            /// of the scan and learn of it only through ScanFinished.
            /// </summary>
            public async void Start(int duration)
            {
                if (watcher?.Status == BluetoothLEAdvertisementWatcherStatus.Started)
                    return;

                ulong address = Address ?? 0;
                System.Console.WriteLine("Beacon Watcher: " + address.ToString("X6") + " Started");

                await Task.Run(() =>
                {
                    Stopwatch timer = new Stopwatch();
                    timer.Start();
                    // A fresh watcher is built on each start, so the scanning mode and the Name
                    // filter use current values. The filter only passes packets whose local name
                    // equals Name.
                    watcher = new BluetoothLEAdvertisementWatcher();
                    watcher.ScanningMode = activeScan ? BluetoothLEScanningMode.Active : BluetoothLEScanningMode.Passive;
                    watcher.AdvertisementFilter.Advertisement = new BluetoothLEAdvertisement { LocalName = Name };
                    watcher.Received += Watcher_Received;
                    watcher.Stopped += Watcher_Stopped;

                    // Begin watching out for events.
                    watcher.Start();
                    while (timer.ElapsedMilliseconds <= duration)
                    {
                        if (watcher.Status == BluetoothLEAdvertisementWatcherStatus.Stopped)
                            break;
                        Thread.Sleep(1);
                    }


                    // Received is detached before Stop so nothing is stored after the time window.
                    // Stopped stays attached so Watcher_Stopped can still raise ScanFinished.
                    watcher.Received -= Watcher_Received;
                    watcher.Stop();
                });
            }


            /// <summary>
            /// Scans with no time limit. The task polls every millisecond until the watcher reports
            /// Stopped or Aborted, and IsRunning is true only during that loop.
            /// </summary>
            public async void Start()
            {
                if (watcher?.Status == BluetoothLEAdvertisementWatcherStatus.Started)
                    return;

                ulong address = Address ?? 0;
                System.Console.WriteLine("Beacon Watcher: " + address.ToString("X6") + " Started");

                await Task.Run(() =>
                {
                    watcher = new BluetoothLEAdvertisementWatcher();
                    watcher.ScanningMode = activeScan ? BluetoothLEScanningMode.Active : BluetoothLEScanningMode.Passive;
                    watcher.AdvertisementFilter.Advertisement = new BluetoothLEAdvertisement { LocalName = Name };
                    watcher.Received += Watcher_Received;
                    watcher.Stopped += Watcher_Stopped;


                    watcher.Start();
                    IsRunning = true;
                    while (watcher.Status != BluetoothLEAdvertisementWatcherStatus.Stopped && watcher.Status != BluetoothLEAdvertisementWatcherStatus.Aborted)
                    {
                        Thread.Sleep(1);
                    }
                    IsRunning = false;

                    watcher.Received -= Watcher_Received;
                    watcher.Stop();
                });
            }

            public void Stop()
            {
                // Ends whichever watcher the last Start created. The polling loop in Start then
                // sees the Stopped status and detaches Received.
                watcher?.Stop();
            }

            /// <summary>
            /// Detaches itself from the watcher held in the field, logs the address as at least six
            /// hex digits (0x1A2B becomes 001A2B), then posts ScanFinished.
            /// </summary>
            private void Watcher_Stopped(BluetoothLEAdvertisementWatcher sender, BluetoothLEAdvertisementWatcherStoppedEventArgs args)
            {
                ulong address = Address ?? 0;
                watcher.Stopped -= Watcher_Stopped;
                System.Console.WriteLine("Beacon Watcher: " + address.ToString("X6") + " Stopped");

                onScanFinished();
            }

            private void Watcher_Received(BluetoothLEAdvertisementWatcher sender, BluetoothLEAdvertisementReceivedEventArgs args)
            {
                if (args.BluetoothAddress == Address)
                {
                    // Scan responses go to ScanResponse and leave Advertisement untouched. Because
                    // updateData reads only Advertisement, it re-reports the previous manufacturer
                    // data after a scan response.
                    if (args.IsScanResponse)
                    {
                        ScanResponse = args.Advertisement;
                    }
                    else
                    {
                        Advertisement = args.Advertisement;
                    }
                    updateData();
                    System.Console.WriteLine($"{args.BluetoothAddress.ToString("X6")} POSTED\r");
                }
                else
                {
                    System.Console.WriteLine($"{args.BluetoothAddress.ToString("X6")}\r");
                }
                


            }

            /// <summary>
            /// Returns two parallel lists in which index i holds the company id and payload copy of
            /// section i. For example, sections (0x1234, 3 bytes) and (0x5678, 0 bytes) give ids
            /// [0x1234, 0x5678] and data arrays of lengths 3 and 0.
            /// </summary>
            public (List<ushort> ids, List<byte[]> data) GetManufacturerDataBytes()
            {
                List<ushort> ids = new List<ushort>();
                List<byte[]> data = new List<byte[]>();
                for (int i = 0; i < ManufacturerData.Count; i++)
                {
                    ids.Add(ManufacturerData[i].CompanyId);
                    byte[] d = new byte[ManufacturerData[i].Data.Length];
                    using (var reader = Windows.Storage.Streams.DataReader.FromBuffer(ManufacturerData[i].Data))
                    {
                        reader.ReadBytes(d);
                    }
                    data.Add(d);

                }
                return (ids, data);
            }


            /// <summary>
            /// Copies the current Advertisement's sections into a new list and posts
            /// UpdateAvailable. When there are no sections, nothing changes and no event is raised.
            /// </summary>
            protected void updateData()
            {
                var data = Advertisement.ManufacturerData;
                if (data.Count > 0)
                {
                    ManufacturerData = new List<BluetoothLEManufacturerData>();
                    ManufacturerData.AddRange(data);
                    onUpdateAvailable();
                }
            }

        }
    }
}
