/*
 * Discovers devices over BLE and HID, lists them, and opens a port to the chosen one. Once the
 * port reports a connection, it reads the product version and hands a matching device model to one
 * of the UI panels. It also runs firmware updates for G709 units by asking the running firmware to
 * switch to its bootloader on a second, separate port, and it scales the whole layout to the
 * window size. Shared state runs along one path: Loaded starts the scanners, connect opens Port,
 * Port_ConnectionChanged fills sys and selectedDevice, and setConnectedUI either stops scanning or
 * clears the list and scans again.
 */
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Collections.ObjectModel;
using ISerialNet;
using static ISerialNet.BLE;
using static ISerialNet.HIDPort;
using Microsoft.Win32;
using System.ComponentModel;
using System.Windows.Media.Imaging;
using G710Simulator;
using G70xSystem;
using System.Threading;

namespace G70xTool
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Bound as devicesBox's ItemsSource in the constructor; the scanner handlers add and
        /// remove entries, and setConnectedUI empties it on disconnect.
        /// </summary>
        protected ObservableCollection<SupportedDeviceUI> devices = new();
        ISerialNet.BLE.Scanner bleScanner = new();
        ISerialNet.HIDPort.Scanner hidScanner = new();
        /// <summary>
        /// A new instance is created for each successful connection and only holds a valid Product
        /// after GetVersion succeeds.
        /// </summary>
        protected G70xSys? sys = null;
        public Product ProductType { get; protected set; }
        /// <summary>
        /// Set by openFwClick; fwUpdateClick refuses to start without it, and the updater receives
        /// it with the null-forgiving operator on that basis.
        /// </summary>
        private G70xSystem.GenericFirmware? fw = null;
        /// <summary>
        /// Set only by deviceSelected when the chosen entry wraps a BLE record, and cleared for
        /// other entries or when the version read fails; the firmware path and the advertisement
        /// parsing both read it.
        /// </summary>
        private SupportedDeviceUI? selectedDeviceFromList;
        /// <summary>
        /// The panel that took over the connected device; setConnectedUI shows, hides and resets
        /// it, and the read, write and calibrate buttons forward to it.
        /// </summary>
        private DeviceControl? selectedDevice;
        /// <summary>
        /// Indexed directly by ActiveTank from update packets, so its order, fixed in the
        /// constructor, is the tank-number mapping.
        /// </summary>
        private LilTank[] waterTanksArray;
        /// <summary>
        /// The one tank currently marked Selected, starting as fr1; it is swapped in Soul_Update
        /// and cleared in setConnectedUI.
        /// </summary>
        private LilTank selectedStateTank;
        /// <summary>
        /// Raised when the main Port opens or closes; on open, the product reported by GetVersion
        /// picks which model class and which panel are used.
        /// </summary>
        private async void Port_ConnectionChanged(object? sender, ConnectionResponse r)
        {
            if (r.Result)
            {
                Util.WriteLogLine("Connected");
                sys = new G70xSys(Port);
                if (await sys.GetVersion())
                {
                    // G709 and G709BTP7 share the soulUIV2 panel with G708, and IsDisplayDevice
                    // tells them apart; a product not listed here gets no takeover, but the
                    // connected UI is still shown.
                    switch (sys.Product)
                    {
                        case Product.SOUL:
                            {
                                Soul_V1 device = new(sys);
                                selectedDevice = soulUIV1;
                                // A failed takeover closes the port instead of leaving a
                                // half-initialised device attached.
                                if (!await selectedDevice.TakeOver(device))
                                    Port?.Close();
                            }
                            break;
                        case Product.G709:
                        case Product.G709BTP7:
                            {
                                BTP7v1 device = new(sys);
                                selectedDevice = soulUIV2;
                                soulUIV2.IsDisplayDevice = true;
                                if (!await selectedDevice.TakeOver(device))
                                {
                                    Port?.Close();
                                }
                                else
                                    device.Update += Soul_Update;
                            }
                            break;
                        case Product.G708:
                            {
                                Soul_V2 device = new(sys);
                                selectedDevice = soulUIV2;
                                soulUIV2.IsDisplayDevice = false;
                                if (!await selectedDevice.TakeOver(device))
                                {
                                    Port?.Close();
                                }
                                else
                                    device.Update += Soul_Update;
                            }
                            break;
                    }
                    setConnectedUI(r.Result);
                }
                else
                {
                    // Without a version there is no product to dispatch on, so the selection is
                    // dropped, the port is closed and the disconnected UI is restored.
                    selectedDeviceFromList = null;
                    Util.WriteLogLine("Couldn't retrieve version string");
                    Port?.Close();
                    setConnectedUI(false);
                }
            }
            else
            {
                Util.WriteLogLine("Disconnected");
                setConnectedUI(r.Result);
            }
        }

        /// <summary>
        /// Copies an update packet onto the tank gauges. Levels 0–2 feed fr1, gr1 and bl1, levels
        /// 3–5 feed fr2, gr2 and bl2, level 6 feeds gal and level 7 feeds lpg1, so the packet needs
        /// at least eight levels.
        /// </summary>
        private void Soul_Update(object? sender, G70xSys.UpdatePacket e)
        {

            // The work is posted to the context captured at construction so the controls are
            // touched on the UI thread; if appContext is null the update is skipped.
            appContext?.Post(s =>
            {
                fr1.Level = e.Levels[0];
                gr1.Level = e.Levels[1];
                bl1.Level = e.Levels[2];
                lpg1.Level = e.Levels[7];
                fr2.Level = e.Levels[3];
                gr2.Level = e.Levels[4];
                bl2.Level = e.Levels[5];
                gal.Level = e.Levels[6];
                //water tank state
                if (e.ActiveTank > 0 && e.ActiveTank < 8)
                {
                    // The old tank is cleared before the new one is set, so exactly one tank stays
                    // highlighted.
                    selectedStateTank.Selected = false;
                    selectedStateTank = waterTanksArray[e.ActiveTank];
                    selectedStateTank.Selected = true;
                }
            }, null);
        }

        /// <summary>
        /// Starts an update only when a device is selected, a firmware file is loaded and the
        /// device name contains "G709"; each failed check is logged.
        /// </summary>
        private void fwUpdateClick(object sender, RoutedEventArgs e)
        {
            if (selectedDeviceFromList != null)
            {

                if (fw != null)
                {
                    // This is a plain substring test on the record's text, so a name such as
                    // "G709Bootloader" also passes.
                    if (selectedDeviceFromList?.DeviceRecord?.ToString()?.Contains("G709") == true)
                        updateFirmware();
                    else
                        Util.WriteLogLine("Unsupported device");
                }
                else
                    Util.WriteLogLine("No firmware file loaded");
            }
            else
                Util.WriteLogLine("No device selected");
        }

        private void updateToggleClick(object sender, RoutedEventArgs e)
        {
            // While update mode is on, the connect button is disabled; deviceConnect checks the
            // same toggle, so a normal session cannot be started alongside an update.
            if (updateToggle.IsChecked == true)
            {
                fwUpdatePanel.Visibility = Visibility.Visible;
                connectButton.IsEnabled = false;
            }
            else
            {
                fwUpdatePanel.Visibility = Visibility.Hidden;
                connectButton.IsEnabled = true;
            }
        }

        private void openFwClick(object sender, RoutedEventArgs e)
        {
            try
            {
                // A fresh dialog is used each time, and cancelling it leaves the previously loaded
                // firmware in place.
                OpenFileDialog fileDialog = new()
                {
                    Filter = "G709 Firmware (*.g709)|*.g709"
                };
                if (fileDialog.ShowDialog() == true)
                {
                    byte[] bytes = File.ReadAllBytes(fileDialog.FileName);
                    // Each load replaces fw with a new image built from the file bytes at a fixed
                    // base address.
                    fw = new G70xSystem.G709BTP7Updater.Firmware(0x8003800, bytes);
                    fwProgress.Value = 0;
                    // Maximum becomes the total slice count across all sectors, and each "[TICK]"
                    // in Upd_Message advances Value by one; for example, 3 sectors of 4 slices
                    // give a Maximum of 12.
                    fwProgress.Maximum = 0;
                    for (int i = 0; i < fw.Sectors.Count; i++)
                    {
                        for (int j = 0; j < fw.Sectors[i].Slices.Count; j++)
                        {
                            fwProgress.Maximum++;
                        }
                    }
                    logBox.Clear();
                    Util.WriteLogLine(fileDialog.FileName + " Loaded");
                    Util.WriteLogLine("Size: " + fw.Size);
                    Util.WriteLogLine("Sectors: " + fw.Sectors.Count);
                    Util.WriteLogLine("CRC: " + fw.CRC32E.ToString("X8"));
                    fwUpdateName.Text = Path.GetFileName(fileDialog.FileName);
                }
            }
            catch (Exception ex)
            {
                // Errors from reading or parsing the file are only logged; if the read or the
                // Firmware constructor throws, fw keeps its previous value.
                Util.WriteLogLine(ex.Message);
            }
        }

        /// <summary>
        /// Opens a separate port built from the selected record, not the main Port, with its own
        /// handlers. Open's outcome arrives through Port_ConnectionChanged_NonBootLoader.
        /// </summary>
        protected void updateFirmware()
        {
            var serial = selectedDeviceFromList?.DeviceRecord?.MakePort();

            if (serial != null)
            {
                serial.ConnectionChanged += Port_ConnectionChanged_NonBootLoader;
                serial.LogEvent += Port_LogEvent_NonBootloader;
                logBox.Clear();
                Util.WriteLogLine("Trying to open port " + serial);
                serial.Open();
            }
            else
                Util.WriteLogLine("Please select a device first");
        }

        private void Port_LogEvent_NonBootloader(object? sender, string text)
        {
            Util.WriteLogLine(text);
        }

        /// <summary>
        /// Runs the bootloader handshake. "@?" is queried first: an "APP" reply triggers
        /// "AT+BOOTL=0", a pause and a second query that must answer "BOOT", while an immediate
        /// "BOOT" reply means the unit is already in the bootloader. Any other reply aborts.
        /// </summary>
        private async void Port_ConnectionChanged_NonBootLoader(object? sender, ConnectionResponse r)
        {
            if (sender is not ISerialNet.ISerial port)
                return;
            if (r.Result)
            {
                bool readyToUpdate = false;
                // ReadLine sends a request and waits for its reply, which requires synchronous
                // receive mode.
                port.Mode = RxMode.Synchronous;
                var result = await port.ReadLine("@?\r", 500);
                if (result.success)
                {
                    Util.WriteLogLine(result.response);
                    if (result.response.Contains("APP"))
                    {
                        var bootResult = await port.ReadLine("AT+BOOTL=0\r", 500);
                        if (bootResult.success)
                        {
                            Util.WriteLogLine(bootResult.response);
                            //wait for the firmware to switch to the bootloader
                            Thread.Sleep(500);
                            // The same identification query is sent again, and this time the unit
                            // must answer as the bootloader.
                            result = await port.ReadLine("@?\r", 500);
                            if (result.success)
                                if (result.response.Contains("BOOT"))
                                {
                                    readyToUpdate = true;
                                    // A further pause is made before the updater starts talking to
                                    // the freshly started bootloader.
                                    Thread.Sleep(500);
                                }
                                else
                                {
                                    Util.WriteLogLine("Bootloader failed to identify itself, aborting.");
                                }
                            else
                            {
                                // No answer to the second query after the boot command means the
                                // unit did not come back as a bootloader.
                                Util.WriteLogLine("This unit doesn't support firmware updates.");
                            }
                        }
                    }
                    else if (result.response.Contains("BOOT"))
                    {
                        readyToUpdate = true;
                    }
                    else
                    {
                        Util.WriteLogLine("Firmware update failed.");
                    }
                    if (readyToUpdate == true)
                    {
                        // These controls stay disabled for the whole update and are enabled again
                        // only in the disconnection branch below.
                        updateToggle.IsEnabled = false;
                        devicesBox.IsEnabled = false;
                        updateButton.IsEnabled = false;
                        openFirmwareButton.IsEnabled = false;
                        port.Mode = RxMode.Synchronous;

                        // fw is non-null here because fwUpdateClick checks it before this port is
                        // opened.
                        FirmwareUpdater? upd = new G709BTP7Updater(port, fw!);
                        upd.Message += Upd_Message;
                        fwProgress.Value = 0;
                        if (upd == null) return;
                        // Progress, log text and completion are reported back through Upd_Message.
                        upd.Update();
                    }
                }
                // no update: the port closes, and its disconnection detaches these handlers
                if (!readyToUpdate)
                    port.Close();
            }
            else
            {
                // On disconnection the controls are restored, and both handlers are removed from
                // this port object.
                updateToggle.IsEnabled = true;
                devicesBox.IsEnabled = true;
                updateButton.IsEnabled = true;
                openFirmwareButton.IsEnabled = true;
                port.ConnectionChanged -= Port_ConnectionChanged_NonBootLoader;
                port.LogEvent -= Port_LogEvent_NonBootloader;
            }
        }

        /// <summary>
        /// Interprets updater messages: "[TICK]" advances the progress bar, "[END]" finishes, and
        /// any other text is logged as it stands.
        /// </summary>
        private void Upd_Message(object? sender, string e)
        {
            var dev = sender as FirmwareUpdater;
            switch (e)
            {
                case "[TICK]":
                    fwProgress.Value++;
                    break;
                case "[END]":
                    // Only a successful update jumps to the application and closes the port; after
                    // a failed one the port is left as it is.
                    if (dev?.UpdateSuccessful == true)
                    {
                        dev?.JumpToApp();
                        dev?.Port?.Close();
                    }
                    break;
                default:
                    Util.WriteLogLine(e);
                    break;
            }

        }

        /// <summary>
        /// Starts as ISerial.Dummy so that IsOpen and Close can be called before any device is
        /// chosen; connectButtonClick replaces it with the selected device's port.
        /// </summary>
        ISerialNet.ISerial Port { get; set; } = ISerialNet.ISerial.Dummy;

        /// <summary>
        /// Static and set in MainWindow_Loaded; presetsDir is the "presets" folder under the
        /// working directory at load time.
        /// </summary>
        public static string workingDir = "";
        public static string presetsDir = "";

        private string version = "v1.18";
        
        /// <summary>
        /// Captured on the thread that constructs the window, so posts from device events run on
        /// that thread.
        /// </summary>
        SynchronizationContext? appContext = SynchronizationContext.Current;
        public MainWindow()
        {

            InitializeComponent();
            devicesBox.ItemsSource = devices;
            Loaded += MainWindow_Loaded;
            Closing += MainWindow_Closing;
            versionText.Text = version;
            // lpg1 sits at index 0 so that indices 1–7 line up with the ActiveTank values accepted
            // in Soul_Update.
            waterTanksArray = [lpg1, fr1, gr1, bl1, fr2, gr2, bl2, gal];
            selectedStateTank = fr1;
        }

        /// <summary>
        /// Persists the window size; the file path comes from LoadSettings, which runs in
        /// MainWindow_Loaded.
        /// </summary>
        private void MainWindow_Closing(object? sender, System.ComponentModel.CancelEventArgs e)
        {
            SaveSettings();
        }

        private string appDir = "";
        private readonly string settingsName = "g70xsettings.ini";
        private string settingsFileName = "";

        /// <summary>
        /// Reads the JSON settings file from the current directory; if the file is missing, or
        /// deserializes to null, the defaults are kept. The stored size is then applied to the
        /// window.
        /// </summary>
        protected void LoadSettings()
        {
            appDir = Directory.GetCurrentDirectory();
            settingsFileName = Path.Combine(appDir, settingsName);
            if (File.Exists(settingsFileName))
            {
                var data = File.ReadAllText(settingsFileName);
                // Malformed JSON makes JsonSerializer.Deserialize throw a JsonException, and
                // nothing here catches it.
                settings = System.Text.Json.JsonSerializer.Deserialize<Settings>(data) ?? new Settings();
            }
            this.Width = settings.WindowWidth;
            this.Height = settings.WindowHeight;

        }

        /// <summary>
        /// Overwrites the settings file with the current width and height written into the settings
        /// object.
        /// </summary>
        protected void SaveSettings()
        {

            using (StreamWriter outputFile = new StreamWriter(settingsFileName))
            {
                settings.WindowWidth = this.Width;
                settings.WindowHeight = this.Height;
                outputFile.Write(System.Text.Json.JsonSerializer.Serialize(settings));
            }

        }

        private Settings settings = new();

        /// <summary>
        /// Logging is hooked up first, so that messages from the settings load and the scanners
        /// reach logBox. BLE scanning then uses name filters, HID scanning a VID/PID pair, and
        /// finally the presets folder is created if it is missing.
        /// </summary>
        private void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            Util.LogTextBox = logBox;
            G70xSystem.Util.LogHandler = Util.WriteLog;
            LoadSettings();
            bleScanner.Filter.Add("G709");
            bleScanner.Filter.Add("Soul");
            bleScanner.Filter.Add("G709Bootloader");
            bleScanner.DeviceBroadcast += BleScanner_DeviceBroadcast;
            // Scan returns false where BLE is unavailable; this is only logged, and HID scanning
            // goes ahead regardless.
            var result = bleScanner.Scan();
            if (!result)
            {
                Util.WriteLogLine("BLE not supported");
            }
            hidScanner.Filter.Add(new VidPidPair(0x0483, 0x5750));
            hidScanner.HidAttachmentEvent += HidScanner_HidAttachmentEvent;
            hidScanner.Scan();
            workingDir = Directory.GetCurrentDirectory();
            presetsDir = Path.Combine(workingDir, "presets");
            if (!Directory.Exists(presetsDir))
                Directory.CreateDirectory(presetsDir);
        }
        /// <summary>
        /// HID attach events add an entry without a duplicate check; detach events remove the first
        /// entry whose record equals the reported one.
        /// </summary>
        private void HidScanner_HidAttachmentEvent(object? sender, ISerialNet.HIDPort.DeviceRecord hidRecord, bool attached)
        {
            if (attached)
            {
                devices.Add(new SupportedDeviceUI(hidRecord));
            }
            else
            {
                //board removed
                var dev = devices.ToList().FindIndex((SupportedDeviceUI uc) => { return uc.DeviceRecord.Equals(hidRecord); });
                // An unknown record gives -1 from FindIndex, so nothing is removed.
                if (dev > -1)
                    devices.RemoveAt(dev);
            }
        }
        /// <summary>
        /// Keeps the list in step with BLE advertisements: New adds an entry, Gone removes one, and
        /// Update refreshes the broadcast flag and, for the selected device, the tank levels.
        /// </summary>
        private void BleScanner_DeviceBroadcast(object sender, ISerialNet.BLE.DeviceRecord adv, ISerialNet.BLE.Scanner.AdvertisementCode code)
        {
            switch (code)
            {
                case ISerialNet.BLE.Scanner.AdvertisementCode.Update:
                    {
                        var dev = devices.ToList().FindIndex((uc) => { return uc.DeviceRecord.Equals(adv); });
                        if (dev > -1)
                        {
                            // At least three bytes are needed before byte 2 can be read.
                            if (adv != null && adv.ManufacturerData != null && adv.ManufacturerData.Length > 2)
                            {
                                //we need to append the broadcast bit. this also resets the UI so we don't want to do it on every packet.
                                bool broadcastState = Convert.ToBoolean(adv.ManufacturerData[2] & 0x80);
                                // The top bit of byte 2 becomes the entry's Selected flag; for
                                // example, 0x85 gives true and 0x05 gives false.
                                devices[dev].Selected = broadcastState;
                                devicesBox.Items.Refresh();
                                // Only advertisements from the device chosen in the list drive the
                                // tank gauges.
                                if (selectedDeviceFromList?.DeviceRecord?.Equals(adv) == true)
                                    parseManufacturerData(adv.ManufacturerData);
                            }
                        }
                    }
                    break;
                case ISerialNet.BLE.Scanner.AdvertisementCode.New:
                    devices.Add(new SupportedDeviceUI(adv));
                    break;

                case ISerialNet.BLE.Scanner.AdvertisementCode.Gone:
                    {
                        int dev = devices.ToList().FindIndex((SupportedDeviceUI uc) => { return uc.DeviceRecord.Equals(adv); });
                        if (dev > -1)
                            devices.RemoveAt(dev);
                    }
                    break;
            }
        }

        private void dragWindow(object sender, MouseButtonEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed)
                DragMove();
        }

        private void closeButtonClick(object sender, RoutedEventArgs e)
        {

            Close();
        }
        private void buttonMouseEnter(object sender, MouseEventArgs e)
        {
            closeButton.Content = new Image()
            {
                Source = new BitmapImage(new Uri("/G70xTool;component/resources/close_black.png", UriKind.Relative)),
                VerticalAlignment = VerticalAlignment.Center
            };
        }
        private void buttonMouseLeave(object sender, MouseEventArgs e)
        {

            closeButton.Content = new Image()
            {
                Source = new BitmapImage(new Uri("/G70xTool;component/resources/close_red.png", UriKind.Relative)),
                VerticalAlignment = VerticalAlignment.Center
            };
        }

        /// <summary>
        /// Only entries that wrap a BLE record become the selection. Any other entry clears the
        /// selection and resets the gauges, and an item that is not a SupportedDeviceUI also turns
        /// off update mode; an index of -1 changes nothing.
        /// </summary>
        private void deviceSelected(object sender, SelectionChangedEventArgs e)
        {

            if (devicesBox.SelectedIndex > -1)
            {
                if (devicesBox.SelectedItem is SupportedDeviceUI device)
                    if (device.DeviceRecord is ISerialNet.BLE.DeviceRecord)
                    {
                        selectedDeviceFromList = device;
                        fwUpdateDeviceSelectionText.Text = selectedDeviceFromList.ToString() + " Selected";
                        broadcastDeviceLabel.Text = selectedDeviceFromList.ToString();
                    }
                    else
                    {
                        fwUpdateDeviceSelectionText.Text = "No device selected";
                        broadcastDeviceLabel.Text = "No device selected";
                        selectedDeviceFromList = null;
                        resetLilTanks();    
                    }
                else
                {
                    selectedDeviceFromList = null;
                    updateToggle.IsChecked = false;
                    fwUpdatePanel.Visibility = Visibility.Hidden;
                    resetLilTanks();
                }
            }
        }
        protected void resetLilTanks()
        {
            fr1.Reset();
            gr1.Reset();
            bl1.Reset();
            fr2.Reset();
            gr2.Reset();
            bl2.Reset();
            gal.Reset();
            lpg1.Reset();
        }
        /// <summary>
        /// Only 14-byte payloads are used: bytes 3–5 go to fr1, gr1 and bl1, bytes 6–8 to fr2, gr2
        /// and bl2, byte 9 to gal and byte 10 to lpg1. Any other length is ignored.
        /// </summary>
        protected void parseManufacturerData(byte[] bytes)
        {
            if (bytes.Length == 14)
            {
                //tanks: tanks levels
                fr1.Level = bytes[3];
                gr1.Level = bytes[4];
                bl1.Level = bytes[5];
                lpg1.Level = bytes[10];
                fr2.Level = bytes[6];
                gr2.Level = bytes[7];
                bl2.Level = bytes[8];
                gal.Level = bytes[9];
            }
        }

        /// <summary>
        /// Connecting shows the device panel, stops both scanners and hides the update toggle.
        /// Disconnecting resets and hides the panel, clears the list and both scanners' records,
        /// and scans again, so devices are rediscovered from scratch.
        /// </summary>
        protected void setConnectedUI(bool val)
        {
            string btnText = "";
            if (val)
            {
                btnText = "Disconnect";
                selectedDevice?.setVisibility(Visibility.Visible);
                bleScanner.Stop();
                hidScanner.Stop();
                updateToggle.Visibility = Visibility.Hidden;
            }
            else
            {
                selectedDevice?.Reset();
                updateToggle.Visibility = Visibility.Visible;
                btnText = "Connect";
                selectedDevice?.setVisibility(Visibility.Hidden);
                holdingGrid.SetValue(Grid.ColumnSpanProperty, 1);
                devices.Clear();
                bleScanner.Advertisements.Clear();
                hidScanner.Devices.Clear();
                var result = bleScanner.Scan();
                if (!result)
                {
                    Util.WriteLogLine("BLE not supported");
                }
                hidScanner.Scan();
            }
            configText.Visibility = (val == false) ? Visibility.Hidden : Visibility.Visible;
            writeButton.Visibility = (val == false) ? Visibility.Hidden : Visibility.Visible;
            readButton.Visibility = (val == false) ? Visibility.Hidden : Visibility.Visible;
            calibrateButton.Visibility = (val == false) ? Visibility.Hidden : Visibility.Visible;
            devicesBox.Visibility = (val == true) ? Visibility.Hidden : Visibility.Visible;
            // The tank highlight is cleared on both connect and disconnect.
            selectedStateTank.Selected = false;
            connectionButtonText.Text = btnText;
        }

        private void Port_LogEvent(object? sender, string text)
        {
            Util.WriteLog(text);
        }

        /// <summary>
        /// Toggles the connection: a closed port starts a connection to the selected entry, and an
        /// open port is closed.
        /// </summary>
        void connectButtonClick(object sender, RoutedEventArgs? e)
        {
            if (Port?.IsOpen != true)
            {
                logBox.Clear();
                if (devicesBox.SelectedIndex > -1)
                {
                    Util.WriteLogLine("Connecting...");
                    if (devicesBox.SelectedItem is SupportedDeviceUI device)
                        Port = device.DeviceRecord?.MakePort();
                    if (Port != null)
                    {
                        // A 250 ms timeout and synchronous mode are set before Open, so the
                        // version read in Port_ConnectionChanged already uses them.
                        Port.Timeout = 250;
                        Port.Mode = RxMode.Synchronous;
                        Port.LogEvent += Port_LogEvent;
                        Port.ConnectionChanged += Port_ConnectionChanged;
                        Port.Open();
                    }
                    else
                        Util.WriteLogLine("Port is null after selection, something is wrong.");
                }
                else
                {
                    MessageBox.Show("No device selected");
                }
            }
            else
            {
                Port?.Close();
            }

        }

        /// <summary>
        /// Mouse-triggered connect that reuses connectButtonClick but is refused while update mode
        /// is checked.
        /// </summary>
        private void deviceConnect(object sender, MouseButtonEventArgs e)
        {

            if (updateToggle.IsChecked == false)
                connectButtonClick(this, new());
            else
                Util.WriteLogLine("Can't connect while update mode is active");

        }

        private async void readButtonClick(object sender, RoutedEventArgs e)
        {
            await selectedDevice!.LoadButtonClick();
        }

        private void writeButtonClick(object sender, RoutedEventArgs e)
        {
            selectedDevice?.SaveButtonClick();
        }
        private void Window_SourceInitialized(object sender, EventArgs e)
        {
            // The aspect-ratio handler is registered here, once the window is initialised.
            WindowAspectRatio.Register((Window)sender);
        }

        private void openSimulator(object sender, RoutedEventArgs e)
        {
            Simulator simulator = new Simulator();
            simulator.Show();
        }

        private void calibrateButtonClick(object sender, RoutedEventArgs e)
        {
            selectedDevice?.calibrateButtonClick();
        }
        #region ScaleValue Dependency Property

        /// <summary>
        /// The scale factor bound by the layout, defaulting to 1.0, with every assignment passed
        /// through OnCoerceScaleValue.
        /// </summary>
        public static readonly DependencyProperty ScaleValueProperty = DependencyProperty.Register("ScaleValue", typeof(double), typeof(MainWindow), new UIPropertyMetadata(1.0, new PropertyChangedCallback(OnScaleValueChanged), new CoerceValueCallback(OnCoerceScaleValue)));

        /// <summary>
        /// Static coercion entry point that forwards to the instance override when the object is a
        /// MainWindow, and otherwise returns the value unchanged.
        /// </summary>
        private static object OnCoerceScaleValue(DependencyObject o, object value)
        {
            MainWindow? mainWindow = o as MainWindow;
            if (mainWindow != null)
                return mainWindow.OnCoerceScaleValue((double)value);
            else
                return value;
        }

        private static void OnScaleValueChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            MainWindow mainWindow = o as MainWindow;
            if (mainWindow != null)
                mainWindow.OnScaleValueChanged((double)e.OldValue, (double)e.NewValue);
        }

        /// <summary>
        /// NaN becomes 1, and anything below 0.1 is raised to 0.1; for example, 0.05 becomes 0.1
        /// and 0.8 stays 0.8.
        /// </summary>
        protected virtual double OnCoerceScaleValue(double value)
        {
            if (double.IsNaN(value))
                return 1.0f;

            value = Math.Max(0.1, value);
            return value;
        }

        protected virtual void OnScaleValueChanged(double oldValue, double newValue)
        {
        }

        public double ScaleValue
        {
            get
            {
                return (double)GetValue(ScaleValueProperty);
            }
            set
            {
                SetValue(ScaleValueProperty, value);
            }
        }

        #endregion
        private void MainGrid_SizeChanged(object sender, EventArgs e)
        {

            CalculateScale();

        }

        /// <summary>
        /// Uses the smaller of the two axis ratios so the layout fits both ways; for example, a
        /// 800×550 window gives 0.8 and 1.0, so the scale is 0.8.
        /// </summary>
        private void CalculateScale()
        {
            double yScale = ActualHeight / 550f; /// Number 550f is the absolute height of the Grid that stores the entire application.
            double xScale = ActualWidth / 1000f; /// Number 1000f is the absolute width of the Grid that stores the entire application.
            double value = Math.Min(xScale, yScale);
            // The value is coerced here, and SetValue then coerces it again through the registered
            // callback.
            ScaleValue = (double)OnCoerceScaleValue(myMainWindow, value);
        }
    }
}
