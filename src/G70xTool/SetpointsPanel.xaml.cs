/*
 * Edits the two setpoints of a single tank. Assigning WorkingTank fills the boxes and tints the
 * panel, and the Ok button copies the edited values back into that tank before raising
 * ButtonClick. Cancel raises the event without touching the tank, so a parent listening to
 * ButtonClick decides what to do with the result in either case.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

using G70xSystem;

namespace G70xTool
{
    /// <summary>
    /// Interaction logic for SetpointsPanel.xaml
    /// </summary>
    public partial class SetpointsPanel : UserControl
    {
        public enum ButtonClicked
        {
            Ok,
            Cancel
        }
        /// <summary>
        /// Raised with Ok only after the tank has been updated, and with Cancel when it has not.
        /// </summary>
        public event EventHandler<ButtonClicked> ButtonClick;
        protected void onButtonClicked(ButtonClicked buttonClicked) { ButtonClick?.Invoke(this, buttonClicked); }

        private Tank tank = new();
        public Tank WorkingTank 
        { 
            get { return tank; } 
            set 
            { 
                tank = value;

                // The tank ID indexes backgrounds directly, so it must lie between 0 and 7 or the
                // lookup throws.
                int b = (int)tank.ID;

                // set background
                Background = backgrounds[b];
                
                // set text stuff
                idBox.Text = tank.Name;

                setpoint1Box.Text = tank.WarningSetpoint.ToString();
                setpoint2Box.Text = tank.ShutdownSetpoint.ToString();

                setpoint1Box.Above = tank.Warning_Below_NC;
                setpoint2Box.Above = tank.Shutdown_Below_NC;

                // Targets 14 and above all select the last entry, index 13. For example, a target
                // of 20 shows index 13, and pressing Ok would then store 13.
                mapping1Box.SelectedIndex = (tank.WarningTarget >= 14) ? 13 : (int)tank.WarningTarget;
                mapping2Box.SelectedIndex = (tank.ShutdownTarget >= 14) ? 13 : (int)tank.ShutdownTarget;
            }
        }

        /// <summary>
        /// Declared ahead of the brushes because static initializers run in text order, and the
        /// brushes need the converter already built.
        /// </summary>
        protected static BrushConverter converter = new BrushConverter();

        protected static readonly Brush blueFluid  = (SolidColorBrush)converter.ConvertFrom("#00b4ff");  // blue
        protected static readonly Brush greyFluid  = (SolidColorBrush)converter.ConvertFrom("#c3c3c3"); // grey
        protected static readonly Brush blackFluid = (SolidColorBrush)converter.ConvertFrom("#808080"); // black
        protected static readonly Brush lpgFluid   = (SolidColorBrush)converter.ConvertFrom("#ceeaff");  // lpg

        // gaseous LPG essentially takes the same form as gaseous propane. V1 gaseous propane will look the best then
        protected readonly Brush[] backgrounds = [blueFluid, greyFluid, blackFluid, blueFluid, greyFluid, blackFluid, greyFluid, lpgFluid];


        public SetpointsPanel()
        {
            InitializeComponent();
            // Default tint until a tank is assigned.
            Background = blackFluid;
        }

        private void okButtonClick(object sender, RoutedEventArgs e)
        {
            // return setpoint info to the tank
            tank.WarningSetpoint = setpoint1Box.GetValue();
            tank.ShutdownSetpoint = setpoint2Box.GetValue();
            tank.WarningTarget = (byte)(mapping1Box.SelectedIndex);
            tank.ShutdownTarget = (byte)(mapping2Box.SelectedIndex);
            // The boxes' Above flags map onto the Below_NC fields, mirroring the WorkingTank
            // setter.
            tank.Warning_Below_NC = setpoint1Box.Above;
            tank.Shutdown_Below_NC = setpoint2Box.Above;
            // notify parent of event
            onButtonClicked(ButtonClicked.Ok);
        }

        private void cancelButtonClick(object sender, RoutedEventArgs e)
        {
            // notify parent of event, no further action needed
            onButtonClicked(ButtonClicked.Cancel);
        }
    }
}
