/*
 * Front panel for one Soul_V1 device, plugged into the host through DeviceControl. TakeOver binds
 * the device, reads its diagnostics and then its tank configuration, and copies the eight tanks
 * into the eight SoulTank controls. Load repeats those reads, and Save copies the controls back
 * into the device object and sends its save string over the port. Presets are JSON files: saving
 * one snapshots the device plus the current controls, loading one fills the controls only, and the
 * recent menu lists every file in the presets folder. Soul is null until TakeOver is called with a
 * Soul_V1, and every device command uses it.
 */
using System.Windows;
using Microsoft.Win32;
using System.IO;
using System.Text.Json;
using System.Windows.Controls;
using System.Threading.Tasks;


using G70xSystem;
using static G70xSystem.Product;

using System;

namespace G70xTool
{
    /// <summary>
    /// Interaction logic for Soul_V1_UI.xaml
    /// </summary>
    public partial class Soul_V1_UI : UserControl, DeviceControl
    {
        public Soul_V1 Soul { get; protected set; }
        public Soul_V1_UI()
        {
            InitializeComponent();
            // The recent menu is filled once the control is loaded, and again after TakeOver and
            // after each preset save.
            Loaded += Soul_V1_UI_Loaded;
        }

        private void Soul_V1_UI_Loaded(object sender, RoutedEventArgs e)
        {
            // reload the recent presets menu
            reloadPresets();
        }

        protected void reloadPresets()
        {
            if (recentMenu.Items.Count > 0)
            {
                for (int i = 0; i < recentMenu.Items.Count; i++)
                {
                    // Handlers are detached before Clear so the discarded items keep no link to
                    // this control.
                    if (recentMenu.Items[i] is MenuItem m)
                    {
                        m.Click -= Item_Click;
                    }
                }
                recentMenu.Items.Clear();
            }


                // Every file in the folder is listed, whatever its extension, and each Preset
                // header keeps the path that Item_Click later loads.
                string[] files = Directory.GetFiles(MainWindow.presetsDir);
            foreach (var file in files)
            {
                MenuItem item = new MenuItem();
                item.Header = new Preset(file);
                item.Click += new RoutedEventHandler(Item_Click);
                recentMenu.Items.Add(item);
            }
        }


        async void DeviceControl.calibrateButtonClick()
        {
            // The second argument (100 here, 250 for save) is passed straight to ReadPacket. An
            // empty reply only reaches the log, with no message box.
            var res = await Soul.Port.ReadPacket("AT+LPGCAL=1\r", 100);
            if (res.Count > 0)
            {
                var resStr = Util.CleanString(res.ToString());
                // Any reply containing ERROR counts as failure; any other non-empty reply counts
                // as success.
                if (resStr.Contains("ERROR"))
                {
                    MessageBox.Show("Calibration failed");
                }
                else
                {
                    MessageBox.Show("Calibrated LPG successfully");
                }
                
                Util.WriteLogLine(resStr);
            }
            else
            {
                Util.WriteLogLine("No calibration response");
            }
        }

        /// <summary>
        /// Same two reads, in the same order, as TakeOver, but the results are copied into the
        /// controls inline and the presets menu is not reloaded.
        /// </summary>
        async Task DeviceControl.LoadButtonClick()
        {
            Util.WriteLogLine("Reloading configuration");
            // get the soul firmware version
            if (await Soul.GetDiagnostics())
            {
                // get the tank config
                if (await Soul.GetTankConfig())
                {
                    // populate the UI elements
                    fresh1.TankConfig = Soul.Tanks[0];
                    grey1.TankConfig = Soul.Tanks[1];
                    black1.TankConfig = Soul.Tanks[2];

                    fresh2.TankConfig = Soul.Tanks[3];
                    grey2.TankConfig = Soul.Tanks[4];
                    black2.TankConfig = Soul.Tanks[5];

                    grey3.TankConfig = Soul.Tanks[6];
                    lpg.TankConfig = Soul.Tanks[7];

                    soulInfo.Text = Soul.Serial;
                    fwInfo.Text = Soul.VerStr;
                }
                else
                {
                    Util.WriteLogLine("Couldn't get Tank Configuration");
                }
            }
            else
            {
                Util.WriteLogLine("Couldn't get Soul Diagnostics");
            }
        }
        async void DeviceControl.SaveButtonClick()
        {
            // pull config data into Soul system
            uiToRam(Soul);

            // Send save command
            string saveString = Soul.GetSaveString();
            Util.WriteLogLine(saveString);
            var res = await Soul.Port.ReadPacket(saveString, 250);

            if (res.Count > 0)
            {
                string resStr = Util.CleanString(res.ToString());
                string[] resStrs = resStr.Split('\r');
                // The next-to-last piece after splitting on carriage returns must be OK. If the
                // cleaned reply ends in a carriage return, "A\rOK\r" splits into "A", "OK" and an
                // empty last piece, so the check lands on OK. A reply with no carriage return
                // gives a single piece and is reported as failed.
                if (resStrs.Length >= 2 && resStrs[^2].Equals("OK"))
                {
                    MessageBox.Show("Saved successfully");
                }
                else
                {
                    MessageBox.Show("Save failed");
                }
                Util.WriteLogLine(resStr);
            }
            else
            {
                Util.WriteLogLine("No response to save command");
            }
        }

        /// <summary>
        /// Slots 0 to 7 hold fresh 1, grey 1, black 1, fresh 2, grey 2, black 2, grey 3 and LPG,
        /// the same order ramToUI and LoadButtonClick read them in; a null system is ignored.
        /// </summary>
        private void uiToRam(G70xSystem.G70xSys s)
        {
            if (s is not null)
            {
                // write data to the config
                s.Tanks[0] = fresh1.TankConfig;
                s.Tanks[1] = grey1.TankConfig;
                s.Tanks[2] = black1.TankConfig;

                s.Tanks[3] = fresh2.TankConfig;
                s.Tanks[4] = grey2.TankConfig;
                s.Tanks[5] = black2.TankConfig;

                s.Tanks[6] = grey3.TankConfig;
                s.Tanks[7] = lpg.TankConfig;
            }
        }

        void DeviceControl.setVisibility(System.Windows.Visibility visibility) { Visibility = visibility; }


        async Task<bool> DeviceControl.TakeOver(G70xSys _sys)
        {
            // check that we've got a model
            if (_sys is not Soul_V1 soul)
            {
                Util.WriteLogLine("Object passed to Soul_V1_UI is not a SoulV1 class");
                return false;
            }
            // link soul pointer
            Soul = soul;


            // get the soul firmware version
            if (await Soul.GetDiagnostics())
            {
                // get the tank config
                if (await Soul.GetTankConfig())
                {
                    // populate the UI elements
                    ramToUI(Soul);

                    soulInfo.Text = Soul.Serial;
                    fwInfo.Text = Soul.VerStr;

                    reloadPresets();
                    return true;
                }
                else
                {
                    Util.WriteLogLine("Couldn't get Tank Configuration");
                }
            }
            else
            {
                Util.WriteLogLine("Couldn't get Soul Diagnostics");
            }
            return false;
        }

        protected void ramToUI(G70xSystem.G70xSys s)
        {
            if (s is not null)
            {
                fresh1.TankConfig = s.Tanks[0];
                grey1.TankConfig = s.Tanks[1];
                black1.TankConfig = s.Tanks[2];

                fresh2.TankConfig = s.Tanks[3];
                grey2.TankConfig = s.Tanks[4];
                black2.TankConfig = s.Tanks[5];

                grey3.TankConfig = s.Tanks[6];
                lpg.TankConfig = s.Tanks[7];
            }
        }

        void DeviceControl.Reset() { }

        /// <summary>
        /// Only the tank controls are filled; the device is not touched until SaveButtonClick sends
        /// them. Read or JSON errors are caught and only their message is logged.
        /// </summary>
        protected void loadPreset(string path)
        {
            try
            {
                var resJSON = File.ReadAllText(path);

                G70xSys? res = JsonSerializer.Deserialize<G70xSys>(resJSON);
                if (res is not null)
                {
                    ramToUI(res);
                }
                else
                {
                    Util.WriteLogLine("Failed to deserialize preset");
                }
            }
            catch (Exception ex)
            {
                Util.WriteLogLine(ex.Message);
            }
        }

        private void Open_Button_Click(object sender, RoutedEventArgs e)
        {
            OpenFileDialog fileDialog = new OpenFileDialog();
            fileDialog.Filter = "70x Settings File | *.s7x";
            if (fileDialog.ShowDialog() == true)
            {
                loadPreset(fileDialog.FileName);
            }
            
        }
        private void Save_Button_Click(object sender, RoutedEventArgs e)
        {
            // get copy of cal data
            Soul_V1 soul = new (Soul);
            // get existing data from the soul device
            soul.Import(Soul);
            // override data with data from the interface
            uiToRam(soul);

            // save data to a file
            SaveFileDialog saveDialog = new();
            saveDialog.InitialDirectory = MainWindow.presetsDir;
            saveDialog.Filter = "70x Settings File | *.s7x";
            saveDialog.DefaultExt = "s7x";

            if (saveDialog.ShowDialog() == true)
            {
                JsonSerializerOptions options = new JsonSerializerOptions()
                {
                    WriteIndented = true
                };
                string resJSON = JsonSerializer.Serialize(soul, options);
                using (StreamWriter outputFile = new StreamWriter(saveDialog.FileName))
                {
                    outputFile.WriteLine(resJSON);
                }
            }
            // Runs even when the dialog is cancelled, and rebuilds the menu from whatever files
            // the folder holds now.
            reloadPresets();
        }

        private void Item_Click(object sender, RoutedEventArgs e)
        {
            if (sender is MenuItem item)
            {
                if (item.Header is Preset p)
                {
                    // The menu is built once per reload, so a listed file may have been deleted
                    // since; a missing file is logged instead of loaded.
                    if (File.Exists(p.Path))
                    {
                        loadPreset(p.Path);
                    }
                    else
                    {
                        Util.WriteLogLine("Preset doesn't exist in file system");
                    }
                }
            }
        }
    }
}
