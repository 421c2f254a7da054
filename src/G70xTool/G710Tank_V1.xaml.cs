/*
 * Shows and edits one tank's configuration as a card. Assigning TankConfig imports the data into a
 * private Tank, mirrors its flags into checkboxes and hides the card when the tank is unsupported.
 * Reading TankConfig copies the checkbox states back into that same Tank and returns it. Setting
 * ID picks the background image and the checkbox label, and the alarms button is surfaced as
 * ButtonClicked for the host to handle.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace G70xTool
{
    /// <summary>
    /// Interaction logic for G710Tank_V1.xaml
    /// </summary>
    public partial class G710Tank_V1 : UserControl
    {
        protected G70xSystem.TankID id;

        public event EventHandler? ButtonClicked;

        protected void onButtonClicked()
        {
            ButtonClicked?.Invoke(this, EventArgs.Empty);
        }

        public G70xSystem.Tank TankConfig
        { 
            set
            {
                tank.Import(value);

                if (tank.Supported)
                {
                    enabledCheck.IsChecked = tank.Enabled;
                    specialCheck.IsChecked = tank.StackCal;
                    // The alarms box is checked unless both the warning and the shutdown targets
                    // equal 0b1101.
                    alarmsCheckbox.IsChecked = (tank.WarningTarget != 0b1101) || (tank.ShutdownTarget != 0b1101);
                }
                else
                    enabledCheck.IsChecked = specialCheck.IsChecked = false;

                // Hidden keeps the card's layout space, so neighbouring cards do not shift.
                this.Visibility = tank.Supported ? Visibility.Visible : Visibility.Hidden;
                
            }
            get
            {
                // An indeterminate checkbox is stored as false. The object returned is the same
                // instance held in the tank field, not a copy.
                tank.Enabled = enabledCheck.IsChecked.GetValueOrDefault();
                tank.StackCal = specialCheck.IsChecked.GetValueOrDefault();

                return tank;
            }
        }

        public G70xSystem.TankID ID
        {
            get
            {
                return id;
            }
            set
            {
                id = value;

                switch(id)
                {
                    case G70xSystem.TankID.Fresh_1:
                    case G70xSystem.TankID.Fresh_2:
                        liquidBG.Source = new BitmapImage(new Uri("/G70xTool;component/resources/wave_blue.png", UriKind.Relative));
                        this.specialCheck.Content = "Stacked";
                        break;

                    case G70xSystem.TankID.Grey_1:
                    case G70xSystem.TankID.Grey_2:
                    case G70xSystem.TankID.Grey_3:
                        liquidBG.Source = new BitmapImage(new Uri("/G70xTool;component/resources/wave_grey.png", UriKind.Relative));
                        this.specialCheck.Content = "Stacked";
                        break;

                    case G70xSystem.TankID.Black_1:
                    case G70xSystem.TankID.Black_2:
                        liquidBG.Source = new BitmapImage(new Uri("/G70xTool;component/resources/wave_black_g.png", UriKind.Relative));
                        this.specialCheck.Content = "Stacked";
                        break;

                    case G70xSystem.TankID.LPG:
                        liquidBG.Source = new BitmapImage(new Uri("/G70xTool;component/resources/wave_lpg.png", UriKind.Relative));
                        this.specialCheck.Content = "Calibrated";
                        // Only LPG disables the second checkbox and labels it Calibrated.
                        this.specialCheck.IsEnabled = false;
                        break;
                }

                // IDs not matched by a case keep the previous image and label. The text reads
                // "Undefined" only for values that are not TankID members.
                idText.Text = GetIdString((int)id);
            }
        }

        public string GetIdString(int id)
        {
            if(Enum.IsDefined(typeof(G70xSystem.TankID), id))
            {
                // Underscores become spaces, so Fresh_1 is shown as "Fresh 1".
                return ((G70xSystem.TankID)id).ToString().Replace('_', ' ');
            }
            else
            {
                return "Undefined";
            }
        }
        public G710Tank_V1()
        {
            InitializeComponent();
            this.IsEnabledChanged += G710Tank_V1_IsEnabledChanged;
        }

        /// <summary>
        /// Shared by both TankConfig accessors; it stays an empty Tank until a config is assigned.
        /// </summary>
        G70xSystem.Tank tank = new G70xSystem.Tank();

        private void G710Tank_V1_IsEnabledChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // IsEnabled already holds the new value when this event fires. The card therefore
            // greys out and hides its liquid image as soon as it, or an ancestor, is disabled.
            if(base.IsEnabled)
            {
                mainBorder.BorderBrush = Brushes.Black;
                mainGrid.Background = Brushes.Transparent;
                liquidBG.Visibility = Visibility.Visible;
            }
            else
            {
                mainBorder.BorderBrush = Brushes.Gray;
                mainGrid.Background = Brushes.LightGray;
                liquidBG.Visibility = Visibility.Hidden;
            }
       }

        private void alarmsButtonClicked(object sender, RoutedEventArgs e)
        {
            onButtonClicked();
        }
    }
}
