/*
 * Runs a window that lists serial ports, opens the selected one and then keeps a seven-value state
 * exchange going with the connected device. Connecting goes through connectToSerial, and the
 * port's ConnectionChanged event stores the open port and starts onlineMethod, which loops on a
 * worker thread until the port reports closed. The worker sends local_states about once a second
 * and writes each decoded reply into remote_states. Between sends, updateVolatileVars is posted to
 * the UI thread through the captured context oc; it copies slider values into local_states and
 * pushes remote_states into the tank controls, and log output is posted the same way.
 */
using ISerialNet;
using System.Diagnostics;
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Collections.ObjectModel;
using System.Collections.Generic;

namespace G710Simulator
{
    /// <summary>
    /// Interaction logic for Simulator.xaml
    /// </summary>
    public partial class Simulator : Window
    {
        static readonly string titlestr = "Sender Simulator v1.01";

        /// <summary>
        /// UI-thread context captured in the constructor; log writes and tank updates from the
        /// worker loop are posted through it.
        /// </summary>
        private System.Threading.SynchronizationContext? oc;

        /// <summary>
        /// Starts as ISerial.Dummy and is replaced by the opened SerialPort only in
        /// Uart_ConnectionChanged; onlineMethod and connectClick check IsOpen on whichever object
        /// is current.
        /// </summary>
        private ISerial port = ISerial.Dummy;
        /// <summary>
        /// Indices 0 to 6 hold the seven slider values in the order fr1, gr1, bl1, fr2, gr2, bl2,
        /// gal; written on the UI thread, read by the worker when building each command.
        /// </summary>
        private volatile byte[] local_states = new byte[8];
        /// <summary>
        /// Same index order as local_states; filled by the worker from each accepted reply and
        /// shown by updateVolatileVars.
        /// </summary>
        private volatile byte[] remote_states = new byte[8];

        /// <summary>
        /// Rebuilds the list from the current serial port names and also empties the log; any HID
        /// or BLE records added earlier are dropped as well.
        /// </summary>
        protected void findDevices()
        {
            devices.Clear();

            log.Clear();

            foreach (var record in ISerialNet.SerialPort.GetPortNames)
            {
                devices.Add(record);
            }

        }
        /// <summary>
        /// Runs the exchange on a thread-pool thread so the 1 ms polling sleep does not block the
        /// window.
        /// </summary>
        protected async void onlineMethod()
        {
            await Task.Run(async () =>
            {
                Stopwatch stopwatch = Stopwatch.StartNew();
                writeLogLine("Update Process Started.");
                // Limits the UI refresh to a single post per one-second cycle instead of one on
                // every 1 ms pass.
                bool once = false;

                while (port.IsOpen == true)
                {
                    if (stopwatch.ElapsedMilliseconds > 1000)
                    {
                        // With sliders at 10, 20, 0, 0, 0, 0, 5 this builds ATALL=10,20,0,0,0,0,5
                        // followed by a carriage return, the same character set as the port's
                        // NewLineChar.
                        string command = "ATALL=" + local_states[0].ToString() + "," + local_states[1].ToString() + "," + local_states[2].ToString() + "," + local_states[3].ToString() +
                                        "," + local_states[4].ToString() + "," + local_states[5].ToString() + "," + local_states[6].ToString() + '\r';

                        Console.Write(command);
                        // Passes 500 as the timeout; when success is false, remote_states keep
                        // their previous values.
                        var retval = await port.ReadLine(command, 500);

                        if (retval.success)
                        {
                            var buf = new ISerialNet.ByteBuffer(retval.response);

                            if(buf.FromB64())
                            {
                                // Copies at most seven bytes; a shorter decoded reply only
                                // overwrites the leading entries.
                                for(int i = 0; i < 7 && i < buf.Count; i++)
                                {
                                    remote_states[i] = buf[i];
                                }
                            }    
                            

                        }
                        // Clearing once and restarting the stopwatch re-arms the single UI
                        // refresh, so sliders are sampled again before the next send.
                        once = false;
                        stopwatch.Restart();
                    }
                    else
                    {
                        if (!once)
                        {
                            // Queues the slider read and display refresh on the UI thread, because
                            // the slider controls are read there rather than on this worker
                            // thread.
                            updateVolatileVars();
                            once = true;
                        }
                        Thread.Sleep(1);
                    }
                }

                writeLogLine("Update Process Ended.");
            });
        }
        protected void updateVolatileVars()
        {
            this.oc?.Post((object? s) =>
            {
                // The byte cast keeps only the low eight bits of each slider value.
                local_states[0] = (byte)this.fr1.Value;
                local_states[1] = (byte)this.gr1.Value;
                local_states[2] = (byte)this.bl1.Value;
                local_states[3] = (byte)this.fr2.Value;
                local_states[4] = (byte)this.gr2.Value;
                local_states[5] = (byte)this.bl2.Value;
                local_states[6] = (byte)this.gal.Value;

                this.fr1.RemoteValue = (remote_states[0]);
                this.gr1.RemoteValue = (remote_states[1]);
                this.bl1.RemoteValue = (remote_states[2]);
                this.fr2.RemoteValue = (remote_states[3]);
                this.gr2.RemoteValue = (remote_states[4]);
                this.bl2.RemoteValue = (remote_states[5]);
                this.gal.RemoteValue = (remote_states[6]);

            }, null);
        }
        /// <summary>
        /// Subscribes to both events before Open so the ConnectionChanged result that starts the
        /// exchange loop is seen; the port field itself is set only by that handler.
        /// </summary>
        protected async Task connectToSerial(ISerialNet.SerialPort.DeviceRecord device)
        {
            device.BaudRate = 115200;
            ISerialNet.SerialPort uart = new (device);
            uart.ConnectionChanged += Uart_ConnectionChanged;
            uart.LogEvent += Uart_LogEvent;

            uart.Mode = RxMode.Synchronous;
            // Carriage return matches the terminator appended to each ATALL command.
            uart.NewLineChar = '\r';
            await uart.Open();
        }

        private void Uart_LogEvent(object? sender, string text)
        {
            writeLogLine(text);
        }

        private void Uart_ConnectionChanged(object? sender, ConnectionResponse r)
        {
            if (r.Result)
            {
                setConnectedUI(true);
                // Stores the opened port so the loop's IsOpen and ReadLine calls go to it; the
                // COM1 object is used only if the sender is not a SerialPort.
                this.port = (sender as ISerialNet.SerialPort) ?? new ISerialNet.SerialPort("COM1", 115200);
                // Started after port is set, since the loop exits at once while IsOpen is false.
                this.onlineMethod();
            }
            else
            {
                setConnectedUI(false);
                this.port = ISerial.Dummy;
            }
        }
        /// <summary>
        /// Adds each HID record returned for the two given ids to the device list; enumeration
        /// exceptions are only written to the console, and the tuple returned is (false, null) on
        /// every path.
        /// </summary>
        protected (bool, HIDPort.DeviceRecord?) find_hid()
        {
            try
            {
                List<HIDPort.DeviceRecord> hid_devices = HIDPort.GetHidDevices(0x483, 0x5750);

                if (hid_devices.Count > 0)
                {
                    foreach (var record in hid_devices)
                    {
                        devices.Add(record);
                    }
                }

            }
            catch (Exception)
            {
                Console.WriteLine("Detection exception");
            }

            return (false, null);
        }

        /// <summary>
        /// Discovered records join the same list, but connect accepts only serial records and logs
        /// Incompatible Device for the rest.
        /// </summary>
        private void Scanner_DeviceDiscovered(BLE.DeviceRecord adv)
        {
            devices.Add(adv);
        }
        protected ObservableCollection<object> devices = new();
        public Simulator()
        {
            InitializeComponent();
            // Must run on the UI thread to capture its context; the plain SynchronizationContext
            // fallback would post work to the thread pool instead.
            this.oc = System.Threading.SynchronizationContext.Current ?? new();
            deviceList.ItemsSource = devices;
            findDevices();
            this.Title = titlestr;
        }
        protected void setConnectedUI(bool connected)
        {
            if (connected)
            {
                deviceList.IsEnabled = false;
                findButton.IsEnabled = false;
                connectButton.Content = "Disconnect";

            }
            else
            {
                deviceList.IsEnabled = true;
                findButton.IsEnabled = true;
                connectButton.Content = "Connect";
            }
        }
        void detectClick(object sender, RoutedEventArgs e)
        {
            findDevices();
        }
        /// <summary>
        /// Toggles: closes an open port, otherwise connects the selected entry; setConnectedUI is
        /// called only from Uart_ConnectionChanged, not here.
        /// </summary>
        async void connectClick(object sender, RoutedEventArgs e)
        {
            if (port.IsOpen == false)
            {
                if (deviceList.SelectedIndex > -1)
                {
                    await connect();
                }
                else
                {
                    writeLogLine("No device selected");
                }

            }
            else
            {
                port.Close();
            }
        }
        private async Task connect()
        {
            var device = deviceList.SelectedItem;

            if (device is ISerialNet.SerialPort.DeviceRecord record)
            {
                await connectToSerial(record);
            }
            else
            {
                writeLogLine("Incompatible Device");
            }
        }
        protected void writeLog(string text)
        {
            this.oc?.Post((object? s) =>
            {

                log.AppendText(text);
                log.Focus();
                log.ScrollToEnd();
            }, null);
        }
        /// <summary>
        /// Same as writeLog but appends a carriage return after the text.
        /// </summary>
        protected void writeLogLine(string text)
        {
            this.oc?.Post((object? s) =>
            {
                log.AppendText(text + '\r');
                log.Focus();
                log.ScrollToEnd();

            }, null);
        }
        /// <summary>
        /// DragMove is valid only while the left button is held, hence the check.
        /// </summary>
        private void dragWindow(object sender, MouseButtonEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed)
                DragMove();
        }
        void closeButton(object sender, RoutedEventArgs e)
        {
            Close();
        }
        private async void deviceSelectClick(object sender, MouseButtonEventArgs e)
        {
            await connect();
        }
        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            base.OnClosing(e);
        }
    }
}
