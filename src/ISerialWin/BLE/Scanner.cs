/*
 * Runs a general BLE advertisement watch and keeps one DeviceRecord per address in Advertisements.
 * Watcher_Received filters each packet by connectability and name, then either adds a new record
 * or updates the stored one. A background task started by advTimeoutTracker drops records not
 * refreshed within AdvertisementTimeout. Stop or the scan-period timer stops the watcher, and
 * Watcher_Stopped then clears Scanning and raises ScanFinished.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Windows.Devices.Bluetooth.Advertisement;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;

namespace ISerialNet
{
    public partial class BLE
    {
        public class Scanner
        {   
            protected System.Timers.Timer timer;
            protected BluetoothLEAdvertisementWatcher watcher;

            public bool BLESupported { get; protected set; } = false;

            // send filter results only
            public List<string> Filter { get; set; } = new List<string>();
            public bool ShowConnectableOnly { get; set; } = false;
            
            public string MACFilter { get; set; } = string.Empty;
            public bool Scanning { get; protected set; } = false;
            /// <summary>
            /// Shared between the watcher callback and the timeout task; both touch it only under a
            /// lock on the list itself.
            /// </summary>
            public List<DeviceRecord> Advertisements { get; protected set; }

            /// <summary>
            /// In milliseconds, but the timeout check converts it to whole seconds by integer
            /// division: 5000 gives 5 s and 1500 gives 1 s.
            /// </summary>
            public uint AdvertisementTimeout { get; set; } = 5000;


            /// <summary>
            /// With no context captured, no DeviceBroadcast or ScanFinished handler is invoked.
            /// </summary>
            protected SynchronizationContext oContext = SynchronizationContext.Current;

            public event EventHandler ScanFinished;

            protected void onScanFinished()
            {
                oContext?.Post(s => ScanFinished?.Invoke(this, EventArgs.Empty), null);
            }

            public delegate void BroadcastEvent(object sender, DeviceRecord adv, AdvertisementCode code);
            public event BroadcastEvent DeviceBroadcast;
            protected void OnDeviceBroadcast(DeviceRecord adv, AdvertisementCode code)
            {
                oContext?.Post(s => DeviceBroadcast?.Invoke(this, adv, code), null);
            }

            public Scanner()
            {
                Scanning = false;
                Advertisements = new List<DeviceRecord>();
                ShowConnectableOnly = false;
            }
            public bool Scan()
            {
                if(Scanning == false)
                {
                    try
                    {
                        // Clearing first means a new scan reports every device as New again.
                        Advertisements.Clear();
                        // update the sync context right before the watcher starts
                        oContext = SynchronizationContext.Current;
                        watcher = new BluetoothLEAdvertisementWatcher();
                        watcher.Received += Watcher_Received;
                        watcher.Stopped += Watcher_Stopped;
                        watcher.Start();
                        timer = new System.Timers.Timer(5000);
                        timer.Elapsed += Timer_Elapsed;
                        Scanning = true;
                        // Scanning must be true before this call because the tracker's loop exits
                        // as soon as Scanning is false.
                        advTimeoutTracker();
                        BLESupported = true;
                        return true;
                    }
                    catch (Exception e)
                    {
                        // Any failure creating or starting the watcher marks BLE as unsupported
                        // instead of throwing.
                        BLESupported = false;
                        Console.WriteLine(e.Message);
                        return false;
                    }
                    
                }
                else
                {
                    return false;
                }
            }

            public bool Scan(int scanPeriod)
            {
                if (Scanning == false)
                {
                    Advertisements.Clear();
                    // update the sync context right before the watcher starts
                    oContext = SynchronizationContext.Current;
                    watcher = new BluetoothLEAdvertisementWatcher();
                    // Active mode also requests scan responses, which DeviceRecord.Update stores
                    // separately.
                    watcher.ScanningMode = BluetoothLEScanningMode.Active;
                    watcher.Received += Watcher_Received;
                    watcher.Stopped += Watcher_Stopped;
                    watcher.Start();

                    // Fires after scanPeriod milliseconds; for example, 3000 stops the watcher
                    // about 3 s after the start.
                    timer = new System.Timers.Timer(scanPeriod);
                    timer.Elapsed += Timer_Elapsed;
                    timer.Start();
                    Scanning = true;
                    advTimeoutTracker();
                    return true;
                }
                else
                {
                    return false;
                }
            }
            // was the advertisement recieved too long ago?
            protected void advTimeoutTracker()
            {
                Stopwatch sw = new Stopwatch();
                sw.Start();
                // Checks about once per second, sleeping 10 ms between polls. It works on a copy
                // of the list so the lock is not held while posting.
                Task.Run(() =>
                {
                    while (Scanning)
                    {
                        
                        if (sw.ElapsedMilliseconds > 1000)
                        {
                            DeviceRecord[] current;
                            lock (Advertisements) current = Advertisements.ToArray();
                            foreach (DeviceRecord adv in current)
                            {
                                // For example, a record last updated 6 s ago exceeds the 5 s limit
                                // from the 5000 ms default and is reported Gone.
                                if(adv?.Timestamp is not null && DateTime.UtcNow - adv.Timestamp > new TimeSpan(0, 0, (int)(AdvertisementTimeout / 1000)))
                                {
                                    // Both the Gone notification and the removal run on the
                                    // captured context. OnDeviceBroadcast posts again, so handlers
                                    // run after the record has left the list.
                                    oContext?.Post(s => {
                                        OnDeviceBroadcast(adv, AdvertisementCode.Gone);
                                        lock (Advertisements) Advertisements.Remove(adv);
                                    }, null);
                                }
                            }
                            sw.Restart();
                        }
                        
                        
                        Thread.Sleep(10);
                    }
                });
            }

            public void Stop()
            {
                if (Scanning)
                {
                    // Received is detached first, so no packet is recorded between the stop
                    // request and Watcher_Stopped.
                    watcher.Received -= Watcher_Received;
                    watcher?.Stop();
                }
            }

            /// <summary>
            /// Raised on a thread-pool thread. It only stops the watcher and leaves the state
            /// changes to Watcher_Stopped.
            /// </summary>
            private void Timer_Elapsed(object sender, ElapsedEventArgs e)
            {
                watcher.Received -= Watcher_Received;
                watcher?.Stop();
            }
            private void Watcher_Stopped(BluetoothLEAdvertisementWatcher sender, BluetoothLEAdvertisementWatcherStoppedEventArgs args)
            {
                watcher.Stopped -= Watcher_Stopped;
                timer.Elapsed -= Timer_Elapsed;

                timer?.Stop();
                // Clearing Scanning also ends the timeout task's loop and lets Scan start again.
                Scanning = false;

                onScanFinished();
            }
            private void Watcher_Received(BluetoothLEAdvertisementWatcher sender, BluetoothLEAdvertisementReceivedEventArgs args)
            {
                // Built before filtering because the name filter reads Name from the record.
                DeviceRecord record = new DeviceRecord(args);

                if (ShowConnectableOnly == true && args.IsConnectable == false)
                {
                    return;
                }
                if(Filter.Count > 0)
                {
                    bool match = false;
                    foreach(string filter in Filter)
                    {
                        // Case-sensitive substring match; the packet is kept if any filter
                        // matches.
                        if (record.Name.Contains(filter))
                        {
                            match = true;
                            break;
                        }
                    }
                    if (match == false)
                        return;
                }

                lock (Advertisements)
                {
                    if(!Advertisements.Contains(record))
                    {
                        Advertisements.Add(record);
                        OnDeviceBroadcast(record, AdvertisementCode.New);
                    }
                    else
                    {
                        int index = Advertisements.IndexOf(record);
                        if(index > -1)
                        {
                            // The stored instance is updated and broadcast, so subscribers keep
                            // one object per address.
                            Advertisements[index].Update(args);
                            OnDeviceBroadcast(Advertisements[index], AdvertisementCode.Update);
                        }
                    }
                }

            }

            public enum AdvertisementCode : int
            {
                New,
                Gone,
                Update
            }
        }
    }
}
