/*
 * Edits the warning and shutdown alarm settings of one tank: each alarm has a setpoint and a
 * numbered target picked from a combo box. Assigning WorkingTank loads the tank's values into the
 * controls and picks a background by tank ID. OK writes the control values back into that same
 * Tank object and then raises ButtonClick with Ok. Cancel raises ButtonClick without writing
 * anything, so the tank keeps its values. WorkingTank should be assigned before OK is pressed, or
 * the values go into the default Tank created with the control.
 */
using System;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows;

namespace G70xTool
{
    public partial class AlarmSettingsUI : UserControl
    {
        public enum ButtonClicked
        {
            Ok = 0,
            Cancel
        }

        /// <summary>
        /// This must be declared above the brush fields, because static initializers run in text
        /// order and the brushes call it.
        /// </summary>
        static protected BrushConverter converter = new BrushConverter();

        public static readonly Brush blueFluid = converter.ConvertFrom("#00b4ff") as SolidColorBrush;
        public static readonly Brush greyFluid = converter.ConvertFrom("#c3c3c3") as SolidColorBrush;
        public static readonly Brush blackFluid = converter.ConvertFrom("#808080") as SolidColorBrush;
        public static readonly Brush lpgFluid = converter.ConvertFrom("#ceeaff") as SolidColorBrush;

        /// <summary>
        /// Listeners tell OK from Cancel by the enum value passed as the event argument.
        /// </summary>
        public event EventHandler<ButtonClicked> ButtonClick;

        protected void onButtonClicked(ButtonClicked buttonClicked)
        {
            ButtonClick?.Invoke(this, buttonClicked);
        }

        public G70xSystem.Tank WorkingTank
        {
            get { return tank; }
            set 
            { 
                tank = value;
                // The backgrounds array has eight entries, so the ID must cast to 0 through 7. For
                // example, 7 gives lpgFluid, and 8 would throw when the array is indexed.
                int index = (int)tank.ID;

                Background = backgrounds[index];
                idBox.Text = tank.Name;

                setpoint1Box.Text = tank.WarningSetpoint.ToString();
                setpoint2Box.Text = tank.ShutdownSetpoint.ToString();

                // A target of 14 or more is shown as entry 13, the "None" entry. For example, 20
                // shows as 13, and pressing OK stores 13 in place of 20.
                mapping1Box.SelectedIndex = tank.WarningTarget < 14 ? tank.WarningTarget : 13;
                mapping2Box.SelectedIndex = tank.ShutdownTarget < 14 ? tank.ShutdownTarget : 13;
            }
        }

        /// <summary>
        /// This is indexed by the numeric tank ID, and several IDs share the same colour.
        /// </summary>
        protected readonly Brush[] backgrounds = new Brush[]{ blueFluid, greyFluid, blackFluid,
                                                              blueFluid, greyFluid, blackFluid, 
                                                              greyFluid , lpgFluid
                                                            };

        /// <summary>
        /// Starting with a Tank instead of null means OK does not throw before WorkingTank is
        /// assigned.
        /// </summary>
        private G70xSystem.Tank tank = new G70xSystem.Tank();

        public AlarmSettingsUI()
        {
            InitializeComponent();

            // The grey background stays until a tank is assigned.
            Background = blackFluid;
        }

        private void okButtonClick(object sender, RoutedEventArgs e)
        {
            // GetValue limits each setpoint to 100, and empty or unparsable text becomes 0.
            tank.WarningSetpoint = setpoint1Box.GetValue();
            tank.ShutdownSetpoint = setpoint2Box.GetValue();
            // The combo box index is stored as the target number, so the order of its items sets
            // the target codes.
            tank.WarningTarget = (byte)mapping1Box.SelectedIndex;
            tank.ShutdownTarget = (byte)mapping2Box.SelectedIndex;

            onButtonClicked(ButtonClicked.Ok);
        }

        private void cancelButtonClick(object sender, RoutedEventArgs e)
        {
            onButtonClicked(ButtonClicked.Cancel);
        }

        private void lowAlarmComboSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var comboBox = sender as ComboBox;
            if (comboBox == null)
                return;
            // Entry 0 turns off the polarity choice and forces ground. Entry 13 leaves the panel
            // as it was, and any other entry turns the choice back on.
            switch(comboBox.SelectedIndex)
            {
                case 13: break; //this is the "None" selection

                case 0: polPanel1.IsEnabled = false;
                        gnd1Radio.IsChecked = true;
                    break;

                default: polPanel1.IsEnabled = true;
                    break;  //this are all relay selections
            }
        }

        private void hiAlarmComboSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var comboBox = sender as ComboBox;
            if (comboBox == null)
                return;
            // This works like the other selection handler, but for the second polarity panel and
            // ground radio button.
            switch(comboBox.SelectedIndex)
            {
                case 13: break; //this is the "None" selection

                case 0: polPanel2.IsEnabled = false;
                        gnd2Radio.IsChecked = true;
                    break;

                default: polPanel2.IsEnabled = true;
                    break;  //this are all relay selections
            }
        }
    }
}
