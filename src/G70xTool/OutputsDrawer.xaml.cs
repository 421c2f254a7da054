/*
 * Relabels a toggle button after each click by keeping the text before the first space and
 * appending [+V] when checked or [GND] when not, so "OUT1 [GND]" becomes "OUT1 [+V]". Labels
 * without a space and non-string content are left alone.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace G70xTool
{
    /// <summary>
    /// Lógica de interacción para OutputsDrawer.xaml
    /// </summary>
    public partial class OutputsDrawer : UserControl
    {
        public OutputsDrawer()
        {
            InitializeComponent();
        }

        private void buttonClick(object sender, RoutedEventArgs e)
        {
            ToggleButton? button = sender as ToggleButton;

            string?[] args = ((button?.Content as string) ?? "x").Split(' ');

            if(args.Length > 1)
            {
                button!.Content = args[0] + ' ' + (button.IsChecked.GetValueOrDefault() ? "[+V]" : "[GND]");
            }
        }
    }
}
