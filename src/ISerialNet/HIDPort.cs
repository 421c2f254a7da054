/*
 * Exposes a USB HID device, found through HidSharp, as an ISerial port whose traffic travels in
 * fixed-size reports. Open picks the device by path, or else the first one matching the vendor and
 * product IDs, opens its stream and starts the base class reading. Write splits outgoing bytes
 * into chunks of at most 62 bytes, each prefixed with a three-byte header, and processData strips
 * that header from incoming reports. The nested Scanner polls its VID/PID filter list on a
 * background task about once a second and raises attach and detach events as records appear or go
 * stale.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using HidSharp;


namespace ISerialNet;
public class HIDPort : ISerial
{
    /// <summary>
    /// Builds one record per attached HID device matching vid and pid, reading each device's
    /// friendly name, serial number and path.
    /// </summary>
    public static List<DeviceRecord> GetHidDevices(int vid, int pid)
    {
        var devicesList = DeviceList.Local.GetHidDevices(vid, pid);
        List<DeviceRecord> hidList = new List<DeviceRecord>();
        foreach (HidDevice hidDevice in devicesList)
        {
            // A device whose name or serial cannot be read throws, and is left out of the list
            // instead of failing the whole enumeration.
            try
            {
                hidList.Add(new DeviceRecord(hidDevice.VendorID, hidDevice.ProductID, hidDevice.GetFriendlyName(), hidDevice.GetSerialNumber(), hidDevice.DevicePath));
            }
            catch
            {
            }
        }
        return hidList;
    }

    public DeviceRecord DevInfo { get; protected set; }

    public override IType Type { get; protected set; } = IType.USBHID;

    protected HidDevice device { get; set; }
    /// <summary>
    /// Packets waiting here are sent by an in-progress Write once its own data has been fully
    /// written.
    /// </summary>
    protected ConcurrentQueue<byte[]> txQueue = new(); 
    protected SemaphoreSlim txLock = new(1, 1);
    /// <summary>
    /// Payload bytes per report; the three header bytes Write prepends are not counted.
    /// </summary>
    private readonly int reportSize = 62;

    public HIDPort(DeviceRecord devInfo)
    {
        DevInfo = devInfo;
    }
    public HIDPort(int vid, int pid)
    {
        DevInfo = new DeviceRecord(vid, pid, string.Empty, string.Empty, string.Empty);
    }

    /// <summary>
    /// Identity is the Serial string alone, so two records with the same serial compare equal even
    /// if their paths or IDs differ. TimeStamp is what Scanner uses to age out devices that stop
    /// showing up.
    /// </summary>
    public class DeviceRecord : GenericDeviceRecord
    {
        public override string ToString()
        {
            return FriendlyName + " [" + Serial + "]";
        }

        public int VendorID { get; protected set; } = -1;
        public int ProductID { get; protected set; } = -1;
        public string FriendlyName { get; protected set; } = "N/A";
        public string Serial { get; protected set; } = "N/A";
        public string DevicePath { get; protected set; } = "N/A";
        public DateTime TimeStamp { get; protected set; } = DateTime.UtcNow;

        public DeviceRecord(int vid, int pid, string fname, string serial, string devicePath) : base(IType.USBHID)
        {
            VendorID = vid;
            ProductID = pid;
            FriendlyName = fname;
            Serial = serial;
            DevicePath = devicePath;
            TimeStamp = DateTime.UtcNow;
        }
        public void Update()
        {
            TimeStamp = DateTime.UtcNow;
        }

        public override bool Equals(object? obj)
        {
            if (obj is DeviceRecord rcd)
            {
                return this.Serial.Equals(rcd.Serial);
            }

            // For any other type, equality falls back to reading a string property named Serial by
            // reflection; a missing or non-string property gives false.
            var res = obj?.GetType().GetProperty("Serial")?.GetValue(obj) as string;
            return res is not null && Serial.Equals(res);
        }
        public override int GetHashCode()
        {
            return Serial.GetHashCode();
        }
        /// <summary>
        /// The port is created once and cached on the record, so later calls return the same
        /// instance with Timeout set to 250.
        /// </summary>
        public override ISerial? MakePort()
        {
            if (Port == null)
            {
                Port = new HIDPort(this)
                {
                    Timeout = 250
                };
            }
            return Port;
        }
    }

    public override async Task<ConnectionResponse> Open()
    {
        // VendorID is -1 only when a record was built without IDs.
        if (DevInfo?.VendorID == -1) { return new ConnectionResponse(false, "Invalid Vendor ID"); }
        // Proceeds when IsOpen is false or null.
        if (!IsOpen ?? true)
        {
            var devicesList = DeviceList.Local.GetHidDevices(DevInfo?.VendorID, DevInfo?.ProductID);
            HidDevice? d = null;
            try
            {
                await Task.Run(() =>
                {
                    // With a stored path, only the device with exactly that path is used. If none
                    // matches, device becomes null, no stream opens and the "no Stream" response
                    // is returned. With an empty path, the first matching device is taken.
                    if (DevInfo?.DevicePath.Equals(string.Empty) != true)
                    {
                        foreach (HidDevice rcd in devicesList)
                        {
                            if (rcd.DevicePath.Equals(DevInfo?.DevicePath))
                            {
                                d = rcd;
                                break;
                            }
                        }
                        device = d;
                    }
                    else if (devicesList.Count() > 0) { device = devicesList.ElementAt(0); }
                    stream = device?.Open();
                });
            }
            catch (Exception ex)
            {
                return new ConnectionResponse(false, ex.Message);
            }

            if (stream != null)
            {
                // -1 disables the stream timeouts, so reads block until a report arrives.
                stream.ReadTimeout = -1;
                stream.WriteTimeout = -1;
                // Listeners are notified before readStream starts, so they know the port is open
                // before any data is processed.
                OnConnectionChanged(new ConnectionResponse(true, "HID Device Open"));
                readStream();
                return new ConnectionResponse(true, "HID Device Open");

            }
            else { return new ConnectionResponse(false, "Error Opening Device, no Stream"); }
        }
        else { return new ConnectionResponse(false, "HID Device already open"); }
    }
    /// <summary>
    /// txLock lets only one caller write to the stream at a time.
    /// </summary>
    public override async Task Write(byte[] data)
    {
        await txLock.WaitAsync();
        try
        {
            if (txQueue.Count == 0)
            {
                await Task.Run(async () =>
                {
                    ByteBuffer buffData = new ByteBuffer(data);
                    do
                    {
                        // Takes up to reportSize bytes from the front of the remaining data.
                        // Example: 130 bytes go out as reports of 62, 62 and 6 payload bytes.
                        var buffRead = buffData.GetRange(0, buffData.Count < reportSize ? buffData.Count : reportSize);
                        buffData.RemoveRange(0, buffRead.Count);
                        // Header is 0x01, 0x00, then the payload length. The 6-byte tail above is
                        // sent as 01 00 06 followed by its 6 bytes.
                        buffRead.InsertRange(0, new byte[] { 0x01, 0x00, (byte)buffRead.Count });

                        await stream!.WriteAsync(buffRead.ToArray());
                        // When the current data is exhausted, one queued packet is loaded, and the
                        // loop keeps sending until both are empty.
                        if (buffData.Count == 0 && txQueue.Count > 0)
                        {
                            if (txQueue.TryDequeue(out var packet))
                            {
                                buffData = new ByteBuffer(packet);
                            }
                        }

                    } while (buffData.Count > 0);
                }
                );
            }
            else { txQueue.Enqueue(data); }
        }
        finally { txLock.Release(); }
    }

    protected override string getPortDescription()
    {
        return DevInfo?.ToString() ?? "Null HID Name";
    }

    /// <summary>
    /// Reverses Write's framing: byte 2 holds the payload length, and that many bytes from index 3
    /// are appended to the receive buffer. Example: a report beginning 01 00 05 adds its next 5
    /// bytes.
    /// </summary>
    protected override void processData(byte[] src, int count)
    {
        int len = src[2];
        buffer.Add(src, 3, len);
    }

    /// <summary>
    /// Polls for attached HID devices matching Filter and keeps Devices in step with them. Add
    /// VID/PID pairs to Filter before scanning, since an empty filter finds nothing.
    /// </summary>
    public class Scanner
    {
        public delegate void AttachmentEvent(object sender, DeviceRecord hidRecord, bool attached);
        public event AttachmentEvent? HidAttachmentEvent;
        protected void OnHidAttachmentEvent(DeviceRecord adv, bool attached)
        {
            // Events are posted to the context captured at construction. When none existed, a
            // default SynchronizationContext is used, which runs the handlers on the thread pool.
            oc?.Post(_ => { HidAttachmentEvent?.Invoke(this, adv, attached); }, null);
        }

        public bool Scanning { get; protected set; } = false;
        public List<DeviceRecord> Devices { get; protected set; } = new();
        public List<VidPidPair> Filter { get; protected set; } = new();

        protected SynchronizationContext? oc = SynchronizationContext.Current ?? new SynchronizationContext();
        public Scanner()
        {
        }

        public void Scan()
        {
            scan(0);
        }
        public void Scan(int duration)
        {
            scan(duration);
        }
        public void Stop()
        {
            Scanning = false;
        }

        /// <summary>
        /// The Scanning check keeps a second call from starting another loop while one is running.
        /// Stop clears the flag, and the loop exits within about one 10 ms sleep.
        /// </summary>
        protected void scan(int duration)
        {
            if (!this.Scanning)
            {
                this.Scanning = true;
                Task.Run(() =>
                {
                    var durTimer = new Stopwatch();
                    // With duration 0 the stopwatch never starts, ElapsedMilliseconds stays 0 and
                    // the 0 <= 0 test keeps the loop running until Stop. With 5000 it ends once
                    // more than 5000 ms have passed.
                    if (duration > 0) { durTimer.Start(); }
                    var refreshTimer = Stopwatch.StartNew();
                    while (this.Scanning && durTimer.ElapsedMilliseconds <= duration)
                    {
                        // The first refresh happens only after more than a second has passed, not
                        // at once.
                        if (refreshTimer.ElapsedMilliseconds > 1000)
                        {
                            foreach (var f in this.Filter)
                            {
                                foreach (var rcd in HIDPort.GetHidDevices(f.VID, f.PID))
                                {
                                    // IndexOf uses DeviceRecord.Equals, so devices are matched by
                                    // serial. A known device only gets its TimeStamp refreshed.
                                    int idx = this.Devices.IndexOf(rcd);
                                    if (idx < 0)
                                    {
                                        this.Devices.Add(rcd);
                                        OnHidAttachmentEvent(rcd, true);
                                    }
                                    else
                                    {
                                        this.Devices[idx].Update();
                                    }
                                };
                            }

                            // Iterates a copy so entries can be removed from Devices during the
                            // loop.
                            foreach (var m in this.Devices.ToList())
                            {
                                // Every device seen in this pass was just stamped. Refreshes are a
                                // little over 1000 ms apart, so only devices missing from this
                                // pass are older than 1005 ms and get reported as detached.
                                if (DateTime.UtcNow - m.TimeStamp > TimeSpan.FromMilliseconds(1005))
                                {
                                    this.Devices.Remove(m);
                                    OnHidAttachmentEvent(m, false);
                                }
                            }
                            refreshTimer.Restart();
                        }
                        Thread.Sleep(10);
                    }
                    this.Scanning = false;
                });
            }
        }
    }
}
