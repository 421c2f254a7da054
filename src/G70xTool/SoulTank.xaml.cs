/*
 * Shows one tank's enable checkbox and special-option checkbox. Setting ID chooses the liquid
 * picture, the special checkbox caption and the label, and TankConfig moves the Enabled and
 * StackCal flags between a Tank object and the two checkboxes. Reading TankConfig first copies the
 * current checkbox states into the held tank, so it always returns what the user sees.
 */
using System;
using System.Windows.Controls;
using System.Windows;
using System.Windows.Media.Imaging;

using G70xSystem;

using static G70xSystem.Tank;

namespace G70xTool
{
    /// <summary>
    /// Interaction logic for SoulTank.xaml
    /// </summary>
    public partial class SoulTank : UserControl
    {
        protected TankID id;
        public TankID ID 
        { 
            get { return id; } 
            set 
            {
                id = value;

                // IDs without a case leave the picture and caption as they were.
                switch (id)
                {

                    case TankID.Fresh_1:
                    case TankID.Fresh_2:
                        liquidBG.Source = new BitmapImage(new Uri("/G70xTool;component/resources/wave_blue.png", UriKind.Relative));
                        specialCheck.Content = "Stacked";
                        break;
                    case TankID.Grey_1:
                    case TankID.Grey_2:
                    case TankID.Grey_3:
                        liquidBG.Source = new BitmapImage(new Uri("/G70xTool;component/resources/wave_grey.png", UriKind.Relative));
                        specialCheck.Content = "Stacked";
                        break;
                    case TankID.Black_1:
                    case TankID.Black_2:
                        liquidBG.Source = new BitmapImage(new Uri("/G70xTool;component/resources/wave_black_g.png", UriKind.Relative));
                        specialCheck.Content = "Stacked";
                        break;
                    case TankID.LPG:
                        liquidBG.Source = new BitmapImage(new Uri("/G70xTool;component/resources/wave_lpg.png", UriKind.Relative));
                        specialCheck.Content = "Calibrated";
                        // For LPG the same checkbox, still bound to StackCal, is captioned
                        // Calibrated and greyed out so the user cannot change it.
                        specialCheck.IsEnabled = false;
                        break;
                }

                idText.Text = GetIdString((int)id);
            }
        }
        private Tank tank = new Tank();
        public Tank TankConfig
        {
            get 
            { 
                // An indeterminate checkbox (null) counts as unchecked.
                tank.Enabled = enabledCheck.IsChecked ?? false;
                tank.StackCal = specialCheck.IsChecked ?? false;
                return tank; 
            }
            set 
            { 
                tank = value;
                enabledCheck.IsChecked = tank.Enabled;
                specialCheck.IsChecked = tank.StackCal;
            }
        }
        public SoulTank() {
            InitializeComponent();


        }

        public string GetIdString(int id)
        {
            // Numbers outside the enum give "Undefined"; defined ones show their name with
            // underscores as spaces, so Fresh_1 becomes "Fresh 1".
            if (Enum.IsDefined(typeof(TankID), id))
            {     
               return ((TankID)id).ToString().Replace('_', ' ');
            }
            return "Undefined";
        }

    }
}
