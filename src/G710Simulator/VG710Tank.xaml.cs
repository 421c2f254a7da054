/*
 * Shows one tank as a slider for the local level beside a fill bar for the level reported by the
 * device. Identifier picks the caption, Value exposes the slider as an integer, and RemoteValue
 * drives the bar. Both the slider handler and the RemoteValue setter rewrite the two labels, so
 * level shows the local percentage and rlevel the remote one in brackets.
 */
using System.Windows;
using System.Windows.Controls;

namespace G710Simulator
{
    /// <summary>
    /// Interaction logic for VG710Tank.xaml
    /// </summary>
    public partial class VG710Tank : UserControl
    {
        /// <summary>
        /// Indexed by the ID ordinal, so its order must match the enum; Galley is 6, the last
        /// entry.
        /// </summary>
        public readonly string[] TankLabel = { "Fresh 1", "Grey 1", "Black 1", "Fresh 2", "Grey 2", "Black 2", "Galley" };

        public enum ID
        {
            Fresh_1,
            Grey_1,
            Black_1,
            Fresh_2,
            Grey_2,
            Black_2,
            Galley

        }
        protected ID id;
        protected int remoteValue;
        public ID Identifier 
        { 
            get 
            {
                return this.id;
            } 
            set 
            { 
                this.id = value; 
                tankID.Content = TankLabel[(int)id];
            
            } 
        
        }

        public int RemoteValue
        {
            get
            {
                return this.remoteValue;
            }
            set
            {
                
                remoteValue = value;

                fillBar.Value = remoteValue;

                level.Content = slider.Value.ToString() + "%";
                rlevel.Content = "(" + remoteValue.ToString() + "%)";
            }

        }

        public int Value
        {
            get
            {
                // The cast truncates a fractional slider value, so 42.7 reads as 42.
                return (int)slider.Value;

            }
        
        }

        public VG710Tank()
        {
            InitializeComponent();
 
            slider.Value = 0;
            slider.ValueChanged += Slider_ValueChanged;


            // Stepping to 1 and back to 0 makes ValueChanged fire after subscribing, because
            // assigning 0 again would raise no event, so both labels start filled.
            slider.Value = 1;
            slider.Value = 0;


        }

        private void Slider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            level.Content = (slider.Value.ToString() + "%");
            rlevel.Content = "(" + remoteValue.ToString() + "%)";
        }
    }
}
