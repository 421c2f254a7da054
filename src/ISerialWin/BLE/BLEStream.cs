/*
 * Presents a BLE unit's serial service as a blocking Stream. Open picks, in the device's service
 * order, the first service with a Notify characteristic and a Write or WriteWithoutResponse
 * characteristic whose notifications can be enabled. Each notification is then queued whole in
 * received, and Read hands the queued bytes out across as many calls as the caller's count needs.
 * Writes go out in pieces no longer than maxPayload. A disconnect or Dispose cancels closing,
 * which ends a blocked Read with 0 and makes later writes throw.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Storage.Streams;

namespace ISerialNet
{
    public partial class BLE
    {
        // A Stream over the unit's BLE serial service: one characteristic notifies the data
        // coming from the unit, another one takes the data written to it.
        public class BLEStream : Stream
        {
            public event InnerLog? LogEvent;
            protected void onLogEvent(string text) => LogEvent?.Invoke(text);

            protected BluetoothLEDevice device;
            protected GattDeviceService? serialService;
            protected GattCharacteristic? rxCharacteristic;
            protected GattCharacteristic? txCharacteristic;
            /// <summary>
            /// Open switches this to WriteWithoutResponse when the write characteristic lacks the
            /// Write property.
            /// </summary>
            protected GattWriteOption writeOption = GattWriteOption.WriteWithResponse;
            /// <summary>
            /// 20 bytes is the payload of BLE's default 23-byte ATT MTU; Open raises it from the
            /// session's PDU size.
            /// </summary>
            protected int maxPayload = 20;

            /// <summary>
            /// One array per notification, added on the notification thread and taken by Read.
            /// </summary>
            protected BlockingCollection<byte[]> received = new();
            protected CancellationTokenSource closing = new();
            /// <summary>
            /// The chunk Read is handing out and how much of it is used; it starts empty so that
            /// the first Read takes from received.
            /// </summary>
            protected byte[] pending = Array.Empty<byte>();
            protected int pendingOffset = 0;
            protected bool disposed = false;

            public BLEStream(BluetoothLEDevice device_)
            {
                device = device_;
                device.ConnectionStatusChanged += Device_ConnectionStatusChanged;
            }

            public async Task<bool> Open()
            {
                // Uncached asks the device itself rather than the system's cached GATT table.
                var services = await device.GetGattServicesAsync(BluetoothCacheMode.Uncached);
                if (services.Status != GattCommunicationStatus.Success)
                {
                    onLogEvent("GATT services unavailable: " + services.Status);
                    return false;
                }
                foreach (var service in services.Services)
                {
                    var characteristics = await service.GetCharacteristicsAsync(BluetoothCacheMode.Uncached);
                    if (characteristics.Status != GattCommunicationStatus.Success)
                        continue;

                    // Within one service, the first Notify and the first writable characteristic
                    // are taken; because of the else, a characteristic with both properties can
                    // only become notify.
                    GattCharacteristic? notify = null;
                    GattCharacteristic? write = null;
                    foreach (var c in characteristics.Characteristics)
                    {
                        var p = c.CharacteristicProperties;
                        if (notify is null && p.HasFlag(GattCharacteristicProperties.Notify))
                            notify = c;
                        else if (write is null && (p.HasFlag(GattCharacteristicProperties.Write) || p.HasFlag(GattCharacteristicProperties.WriteWithoutResponse)))
                            write = c;
                    }
                    if (notify is null || write is null)
                        continue;

                    // ValueChanged fires only after the CCCD enables notifications; a service that
                    // refuses this is skipped.
                    var status = await notify.WriteClientCharacteristicConfigurationDescriptorAsync(GattClientCharacteristicConfigurationDescriptorValue.Notify);
                    if (status != GattCommunicationStatus.Success)
                        continue;

                    notify.ValueChanged += Rx_ValueChanged;
                    serialService = service;
                    // Only the chosen service stays open, in serialService, for Dispose.
                    foreach (var other in services.Services)
                        if (other != service)
                            other.Dispose();
                    rxCharacteristic = notify;
                    txCharacteristic = write;
                    if (!write.CharacteristicProperties.HasFlag(GattCharacteristicProperties.Write))
                        writeOption = GattWriteOption.WriteWithoutResponse;

                    using (var session = await GattSession.FromDeviceIdAsync(device.BluetoothDeviceId))
                    {
                        // MaxPduSize is the ATT MTU, and a write carries 3 header bytes, so 247
                        // gives 244 bytes a write; it never goes below 20.
                        maxPayload = Math.Max(20, session.MaxPduSize - 3);
                    }
                    onLogEvent("Serial service " + service.Uuid + ", " + maxPayload + " bytes a write");
                    return true;
                }
                // No service had both characteristics with notifications on.
                foreach (var service in services.Services)
                    service.Dispose();
                onLogEvent("No serial service found");
                return false;
            }

            private void Rx_ValueChanged(GattCharacteristic sender, GattValueChangedEventArgs args)
            {
                byte[] data = new byte[args.CharacteristicValue.Length];
                using (var reader = DataReader.FromBuffer(args.CharacteristicValue))
                {
                    reader.ReadBytes(data);
                }
                received.Add(data);
            }

            private void Device_ConnectionStatusChanged(BluetoothLEDevice sender, object args)
            {
                if (sender.ConnectionStatus == BluetoothConnectionStatus.Disconnected)
                {
                    onLogEvent("BLE device disconnected");
                    closing.Cancel();
                }
            }

            /// <summary>
            /// One call returns bytes from a single notification only: a 30-byte notification read
            /// with count 16 gives 16, then 14. When nothing is pending, it blocks on received
            /// until data arrives or closing is cancelled, and then it returns 0, which Stream
            /// readers take as end of stream.
            /// </summary>
            public override int Read(byte[] buffer, int offset, int count)
            {
                if (pendingOffset >= pending.Length)
                {
                    try
                    {
                        pending = received.Take(closing.Token);
                        pendingOffset = 0;
                    }
                    catch (OperationCanceledException) { return 0; }
                }
                int n = Math.Min(count, pending.Length - pendingOffset);
                System.Buffer.BlockCopy(pending, pendingOffset, buffer, offset, n);
                pendingOffset += n;
                return n;
            }

            /// <summary>
            /// Blocks the caller until every piece has been written.
            /// </summary>
            public override void Write(byte[] buffer, int offset, int count)
            {
                WriteAsync(buffer, offset, count, CancellationToken.None).GetAwaiter().GetResult();
            }

            public override async Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken)
            {
                // Throws before a successful Open, and after a disconnect or Dispose.
                if (txCharacteristic is null || closing.IsCancellationRequested)
                    throw new IOException("BLE stream is not open");

                // For example, count 50 with maxPayload 20 writes 20, 20, then 10; count 0 writes
                // nothing.
                for (int sent = 0; sent < count; sent += maxPayload)
                {
                    byte[] piece = new byte[Math.Min(maxPayload, count - sent)];
                    System.Buffer.BlockCopy(buffer, offset + sent, piece, 0, piece.Length);
                    var writer = new DataWriter();
                    writer.WriteBytes(piece);
                    // Each piece is awaited before the next, which keeps the order; a failed
                    // status throws, and the rest is not sent.
                    var result = await txCharacteristic.WriteValueWithResultAsync(writer.DetachBuffer(), writeOption);
                    if (result.Status != GattCommunicationStatus.Success)
                        throw new IOException("BLE write failed: " + result.Status);
                }
            }

            /// <summary>
            /// The flag makes a second Dispose do nothing; cancelling first wakes a Read blocked in
            /// Take.
            /// </summary>
            protected override void Dispose(bool disposing)
            {
                if (disposing && !disposed)
                {
                    disposed = true;
                    closing.Cancel();
                    if (rxCharacteristic is not null)
                        rxCharacteristic.ValueChanged -= Rx_ValueChanged;
                    serialService?.Dispose();
                    device.ConnectionStatusChanged -= Device_ConnectionStatusChanged;
                    device.Dispose();
                }
                base.Dispose(disposing);
            }

            public override string ToString()
            {
                // X6 gives the address in hex, padded to at least six digits.
                return device.Name + " [" + device.BluetoothAddress.ToString("X6") + "]";
            }

            public override bool CanRead => true;
            public override bool CanSeek => false;
            public override bool CanWrite => true;
            public override long Length => throw new NotSupportedException();
            public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
            /// <summary>
            /// There is nothing to flush: each write is sent before WriteAsync returns.
            /// </summary>
            public override void Flush() { }
            public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
            public override void SetLength(long value) => throw new NotSupportedException();
        }
    }
}
