/*
 * Compact tank indicator with a coloured tag and a progress bar. Id sets the tag text and, by its
 * integer value, selects a background and a foreground from two parallel eight-entry brush arrays.
 * Level decodes a byte into either a percentage or a status name and redraws everything, including
 * those colours. The control starts and resets at the NA status, and Selected only swaps the
 * border colour.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace G70xTool
{
    /// <summary>
    /// Interaction logic for LilTank.xaml
    /// </summary>
    public partial class LilTank : UserControl
    {
        public enum FluidType : int
        {
            FR1 = 0,
            GR1 = 1,
            BL1 = 2,

            FR2 = 3,
            GR2 = 4,
            BL2 = 5,

            GAL = 6,
            LPG = 7
        }
        protected FluidType id;
        protected byte level;
        /// <summary>
        /// Both arrays are indexed by (int)id, so their order must match FluidType from FR1 to LPG.
        /// </summary>
        protected readonly Brush[] backgrounds = { Brushes.DodgerBlue, Brushes.Gray, Brushes.Black,  Brushes.DodgerBlue, Brushes.Gray, Brushes.Black, Brushes.Gray, Brushes.LightBlue};
        protected readonly Brush[] foregrounds = { Brushes.Black, Brushes.White, Brushes.White, Brushes.Black, Brushes.White, Brushes.White, Brushes.White, Brushes.Black};

        public LilTank()
        {
            InitializeComponent();

            progressBar.Maximum = 100;
            progressBar.Minimum = 0;

            Level = (byte)G70xSystem.TankException.NA;
        }

        public bool Selected
        {
            set
            {
                if (value == true)
                { 
                    this.mainBorder.BorderBrush = Brushes.Red;
                }
                else
                {
                    this.mainBorder.BorderBrush = Brushes.Black;

                }
            }
        }

        public FluidType Id
        {
            get { return id; }
            set { 
                id = value;
                // Tag colours are not updated here; they follow a new Id only on the next Level
                // assignment.
                idTag.Content = value.ToString();
            }
        }

        public byte Level
        {
            get { return level; }
            set {
                level = value;
                this.idTag.Background = backgrounds[(int)id];
                this.idTag.Foreground = foregrounds[(int)id];

                // Values 0–100 are percentages: 45 shows "45%" with the bar at 45. Values 101–112
                // show the TankException name with an empty bar, and 113 does the same but greys
                // the tag. Values of 114 and above show "UNK".
                if (level < 101)
                {
                    this.stateText.Text = level.ToString() + "%";
                    this.progressBar.Value = level;
                }
                else if (level < 113)
                {
                    // If a value in this range is not a TankException member, ToString prints the
                    // number instead.
                    G70xSystem.TankException status = (G70xSystem.TankException)level;
                    this.stateText.Text = status.ToString();

                    this.progressBar.Value = 0;
                }
                else if (level < 114)
                {
                    G70xSystem.TankException status = (G70xSystem.TankException)level;
                    this.stateText.Text = status.ToString();
                    this.idTag.Background = Brushes.Gray;
                    this.idTag.Foreground = Brushes.LightGray;
                    this.progressBar.Value = 0;
                }
                else
                {
                    this.stateText.Text = "UNK";
                    this.progressBar.Value = 0;
                }
            }
        }

        public void Reset()
        {
            Level = (byte)G70xSystem.TankException.NA;
        }
    }
}
