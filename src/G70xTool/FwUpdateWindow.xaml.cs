/*
 * Lets the user send a boot command carrying a hexadecimal key over the given port. It also lets
 * the user pick a .bin image, which is built into a Firmware at 0x08080000 with 256-byte chunks.
 * Key entry is filtered to hex digits while typing and parsed when the update button is pressed.
 */
using System;
using ISerialNet;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using static ISerialNet.BLE;

namespace G70xTool
{
    /// <summary>
    /// Interaction logic for FwUpdateWindow.xaml
    /// </summary>
    public partial class FwUpdateWindow : Window
    {
        public ISerial? Port { get; protected set; }
        private char[] chars = new char[] { '0', '1', '2', '3',
                '4', '5', '6', '7', '8', '9', 'A', 'B', 'C',
                'D', 'E', 'F', 'a', 'b', 'c', 'd', 'e', 'f' };
        public FwUpdateWindow(Client port)
        {
            InitializeComponent();

            Port = port;
        }

        private (bool valid, ushort key) getSaveKey()
        {
            ushort key = 0;

            // Parsing as hex fails for an empty box or for anything above FFFF; either case shows
            // a message and reports the key invalid.
            if(!ushort.TryParse(
                keyBox.Text,
                System.Globalization.NumberStyles.HexNumber,
                System.Globalization.CultureInfo.InvariantCulture,
                out key))
            {
                MessageBox.Show("Invalid Key");
                return (false,0);
            }

            return (true, key);
        }

        private void skeyPreview(object sender, TextCompositionEventArgs e)
        {
            bool result = true;

            for (int i = 0; i < e.Text.Length; i++)
            {
                // Any non-hex character in the composed text rejects the whole input, while empty
                // text passes.
                result &= chars.Contains(e.Text[i]);
            }

            if (!result)
            {
                e.Handled = true;
            }

            base.OnPreviewTextInput(e);
        }

        private void updateButtonClick(object sender, RoutedEventArgs e)
        {
            var saveKey = getSaveKey();

            if (saveKey.valid)
            {
                // The key is sent in decimal, not as typed: entering 1A sends "AT+BOOTL=26"
                // followed by a carriage return.
                string cmd = string.Concat("AT+BOOTL=", saveKey.key.ToString(),'\r');
                Port?.Write(cmd);
            }
        }

        private void openButtonClick(object sender, RoutedEventArgs e)
        {
            Microsoft.Win32.OpenFileDialog openFileDialog = new Microsoft.Win32.OpenFileDialog();
            openFileDialog.Filter = "binary files (*.bin)|*.bin";

            if(openFileDialog.ShowDialog() == true)
            {
                byte[] binary = System.IO.File.ReadAllBytes(openFileDialog.FileName);
                Firmware firmware = new Firmware(0x08080000, binary, 256);
            }
        }
    }
}
