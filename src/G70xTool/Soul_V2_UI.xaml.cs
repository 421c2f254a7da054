/*
 * Lets the user view and edit a Soul V2 family unit once MainWindow hands it over through
 * TakeOver. TakeOver reads the unit's serial and configuration, copies them into eight tank
 * controls and the display settings, and then calls the unit's Start. Clicking a tank control
 * opens the setpoints panel on a clone of that tank's configuration, and only Ok copies the clone
 * back. Save copies the controls into the unit and writes it, Load rereads the unit and overwrites
 * the controls, and Reset stops it; Soul and editedTank are the state these handlers share.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

using G70xSystem;

namespace G70xTool
{
    /// <summary>
    /// Interaction logic for Soul_V2_UI.xaml: the screen of the Soul V2 family (Soul_V2 and BTP7v1 units)
    /// </summary>
    public partial class Soul_V2_UI : UserControl, DeviceControl
    {
        /// <summary>
        /// Null until TakeOver gets a Soul_V2, so Load, Save, calibrate and Reset check it before
        /// use.
        /// </summary>
        public Soul_V2? Soul { get; protected set; }

        /// <summary>
        /// A display unit shows its own display settings too
        /// </summary>
        public bool IsDisplayDevice
        {
            // The panel's visibility is the flag itself; uiToRam reads it to decide whether the
            // display settings go back to the unit.
            get { return displayPanel.Visibility == Visibility.Visible; }
            set { displayPanel.Visibility = value ? Visibility.Visible : Visibility.Collapsed; }
        }

        /// <summary>
        /// Position i pairs with the unit's Tanks[i] in ramToUI and uiToRam, so the order set in
        /// the constructor must match the unit's tank order.
        /// </summary>
        private readonly G710Tank_V1[] tanks;
        /// <summary>
        /// -1 while no tank is being edited.
        /// </summary>
        private int editedTank = -1;

        public Soul_V2_UI()
        {
            InitializeComponent();
            tanks = [fresh1, grey1, black1, fresh2, grey2, black2, grey3, lpg];
            foreach (var t in tanks)
                t.ButtonClicked += Tank_ButtonClicked;
            setpointsPanel.ButtonClick += SetpointsPanel_ButtonClick;
        }

        private void Tank_ButtonClicked(object? sender, EventArgs e)
        {
            // IndexOf gives -1 for a sender outside tanks, which leaves the panel closed.
            editedTank = Array.IndexOf(tanks, sender);
            if (editedTank > -1)
            {
                // The panel works on a copy, so Cancel leaves the control's configuration as it
                // was.
                setpointsPanel.WorkingTank = tanks[editedTank].TankConfig.Clone();
                setpointsPanel.Visibility = Visibility.Visible;
            }
        }

        private void SetpointsPanel_ButtonClick(object? sender, SetpointsPanel.ButtonClicked e)
        {
            if (e == SetpointsPanel.ButtonClicked.Ok && editedTank > -1)
                tanks[editedTank].TankConfig = setpointsPanel.WorkingTank;
            setpointsPanel.Visibility = Visibility.Hidden;
        }

        async Task<bool> DeviceControl.TakeOver(G70xSys _sys)
        {
            if (_sys is not Soul_V2 soul)
            {
                Util.WriteLogLine("Object passed to Soul_V2_UI is not a Soul_V2 class");
                return false;
            }
            // Kept even when reading the configuration fails, so a later Load still targets this
            // unit.
            Soul = soul;

            await soul.GetSerial();
            if (await soul.GetConfiguration())
            {
                ramToUI(soul);
                soul.Start();
                return true;
            }
            Util.WriteLogLine("Couldn't get configuration");
            return false;
        }

        async Task DeviceControl.LoadButtonClick()
        {
            Util.WriteLogLine("Reloading configuration");
            if (Soul is not null && await Soul.GetConfiguration())
                ramToUI(Soul);
            else
                Util.WriteLogLine("Couldn't get configuration");
        }

        async void DeviceControl.SaveButtonClick()
        {
            if (Soul is null)
                return;
            uiToRam(Soul);
            await Soul.Write();
        }

        async void DeviceControl.calibrateButtonClick()
        {
            if (Soul is not null)
                await Soul.CalibrateLPG();
        }

        void DeviceControl.Reset()
        {
            Soul?.Stop();
            setpointsPanel.Visibility = Visibility.Hidden;
        }

        void DeviceControl.setVisibility(Visibility visibility) { Visibility = visibility; }

        protected void ramToUI(G70xSys s)
        {
            for (int i = 0; i < tanks.Length; i++)
                tanks[i].TankConfig = s.Tanks[i];

            // the panel edits the unit's own lists
            outputsPanel.Init(s.OutputPolarity, s.OutputSwitchNC);

            // Display settings are always shown; IsDisplayDevice only limits what uiToRam writes
            // back.
            brightnessSlider.Value = s.Brightness;
            alwaysOnCheck.IsChecked = s.AlwaysOnDisplay;
            secondaryCheck.IsChecked = s.SecondaryDisplay;
            serialInfo.Text = s.Serial;
            fwInfo.Text = s.VerStr;
        }

        protected void uiToRam(G70xSys s)
        {
            for (int i = 0; i < tanks.Length; i++)
                s.Tanks[i].Import(tanks[i].TankConfig);

            if (IsDisplayDevice)
            {
                // The cast drops the fraction, so a slider at 3.7 stores 3.
                s.Brightness = (byte)brightnessSlider.Value;
                s.AlwaysOnDisplay = alwaysOnCheck.IsChecked.GetValueOrDefault();
                s.SecondaryDisplay = secondaryCheck.IsChecked.GetValueOrDefault();
            }
        }
    }
}
