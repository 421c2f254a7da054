/*
 * Edits two per-output flags, polarity and NC switching, held in parallel lists indexed by the
 * selected row of outputsList. Init stores the caller's lists by reference and clears the
 * selection, so later radio clicks write straight into those lists. Selecting a row loads its
 * flags into the radio pairs, and the click handlers write the checked state back.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace G70xTool
{
    /// <summary>
    /// Lógica de interacción para OutputsPanel.xaml
    /// </summary>
    public partial class OutputsPanel : UserControl
    {
        public Button MultiplexerButton { get { return multiplexButton; } }

        public List<bool> OutputPolarity { get; protected set; } = new List<bool>();
        public List<bool> OutputSwitchNC { get; protected set; } = new List<bool>();
        public OutputsPanel()
        {
            InitializeComponent();
        }

        public void Init(List<bool> _pol, List<bool> _nc)
        {
            // When a row was selected, clearing it raises outputSelected, which disables the
            // editing panels.
            outputsList.UnselectAll();
            OutputPolarity = _pol;
            OutputSwitchNC = _nc;
        }

        private void outputSelected(object sender, SelectionChangedEventArgs e)
        {
            int index = outputsList.SelectedIndex;

            if (index > -1)
            {
                polPanel.IsEnabled = true;
                switchPanel.IsEnabled = true;
                selectedOutput.Text = (outputsList.SelectedItem as ListBoxItem)?.Content as string ?? "X";
                // Each list needs at least as many entries as outputsList has rows, or indexing
                // here throws.
                vRadio.IsChecked = OutputPolarity[index];
                gndRadio.IsChecked = !vRadio.IsChecked;
                ncRadio.IsChecked = OutputSwitchNC[index];
                noRadio.IsChecked = !ncRadio.IsChecked;
            }
            else
            {
                polPanel.IsEnabled = false;
                switchPanel.IsEnabled = false;
            }
        }

        private void polClick(object sender, RoutedEventArgs e)
        {
            int index = outputsList.SelectedIndex;

            if (index > -1)
            {
                // Stores true when the +V radio is checked and false otherwise; an indeterminate
                // radio counts as false.
                OutputPolarity[index] = vRadio.IsChecked.GetValueOrDefault();
            }
        }

        private void noClick(object sender, RoutedEventArgs e)
        {
            int index = outputsList.SelectedIndex;

            if (index > -1)
            {
                OutputSwitchNC[index] = ncRadio.IsChecked.GetValueOrDefault();
            }
        }
    }
}
