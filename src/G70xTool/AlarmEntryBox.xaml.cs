/*
 * A numeric entry field for a setpoint, paired with a toggle button whose label follows its
 * checked state. Keystrokes are filtered to digits, and GetValue turns the text into a byte no
 * greater than 100.
 */
using System.Text.RegularExpressions;
using System.Windows.Controls;
using System.Windows.Input;

namespace G70xTool
{
    /// <summary>
    /// Interaction logic for AlarmEntryBox.xaml
    /// </summary>
    public partial class AlarmEntryBox : UserControl
    {
        public AlarmEntryBox()
        {
            InitializeComponent();
        }

        public string Text
        {
            get { return contentBox.Text; }
            set { contentBox.Text = value; }
        }

        /// <summary>
        /// The setpoint, a tank level in percent: larger numbers stand for 100
        /// </summary>
        public byte GetValue()
        {
            int value=0;

            // If parsing fails, for example on empty text or a number too large for an int such as
            // "99999999999", TryParse leaves value at 0.
            int.TryParse(contentBox.Text, out value);

            // For example, "250" gives 100 and "42" gives 42.
            return (byte)Math.Min(value, 100);
        }

        public bool Above
        {
            get { return aboveButton.IsChecked.GetValueOrDefault(); }
            set 
            { 
                aboveButton.IsChecked = value;
                // The label is set with the same mapping that buttonClicked uses, so setting Above
                // from code and clicking the button give the same text.
                aboveButton.Content = value ? "Below" : "Above";
            }
        }

        private void textInput(object sender, TextCompositionEventArgs e)
        {
            Regex regex = new Regex("[^0-9]+"); // regular expression for non-numeric
            // Marking the event handled stops any typed chunk that contains a non-digit from
            // reaching the text box.
            e.Handled = regex.IsMatch(e.Text);
        }

        private void buttonClicked(object sender, System.Windows.RoutedEventArgs e)
        {
            aboveButton.Content = aboveButton.IsChecked.GetValueOrDefault() ? "Below" : "Above";
        }
    }
}
