/*
 * Shows a password prompt that checks the typed entry against a pass key given at construction and
 * reports the outcome through DialogResult, true on a match and false on cancel. An optional
 * on-screen digit keypad edits the same password box that the keyboard fills, so submit always
 * compares whatever the box holds at that moment.
 */
using System.Windows;

namespace BelviLin.UI.Windows
{
    /// <summary>
    /// Interaction logic for PasswordWindow.xaml
    /// </summary>
    public partial class PasswordWindow : Window
    {
        /// <summary>
        /// The value the entry must equal exactly; it is set once in the constructor.
        /// </summary>
        private readonly string _passKey;

        public PasswordWindow(string passKey, bool keypadEnabled)
        {
            InitializeComponent();
            _passKey = passKey;

            // When the keypad is turned off its row is collapsed to zero height rather than
            // removed, so the digit buttons still exist but cannot be seen.
            if (keypadEnabled == false)
            {
                Rw_Keypad.MaxHeight = 0;
            }
        }

        private void Btn_Submit_Click(object sender, RoutedEventArgs e)
        {
            // Plain ordinal string equality, so "1234" and "1234 " do not match.
            if (PwBx_Password_Entry.Password == _passKey)
            {
                DialogResult = true;
                Close();
            }
            else
            {
                // On a mismatch the window stays open and keeps the typed text, so the user can
                // correct it rather than retype it.
                TxBlk_Message.Text = "Incorrect password detected.";
                PwBx_Password_Entry.Focus();
            }
        }

        private void Btn_Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        private void Password_Screen_Loaded(object sender, RoutedEventArgs e)
        {
            PwBx_Password_Entry.Focus();
        }

        private void Btn_Return_Click(object sender, RoutedEventArgs e)
        {
            // Guards the empty case, since removing at index -1 would throw.
            if (PwBx_Password_Entry.Password.Length > 0)
            {
                // Backspace for the keypad: for "123" this removes index 2 and leaves "12".
                PwBx_Password_Entry.Password = PwBx_Password_Entry.Password.Remove(PwBx_Password_Entry.Password.Length - 1, 1);
            }
        }

        /// <summary>
        /// Each digit button appends its digit to the end of the entry, whatever the caret
        /// position.
        /// </summary>
        private void Btn_9_Click(object sender, RoutedEventArgs e)
        {
            PwBx_Password_Entry.Password += "9";
        }

        private void Btn_8_Click(object sender, RoutedEventArgs e)
        {
            PwBx_Password_Entry.Password += "8";
        }

        private void Btn_7_Click(object sender, RoutedEventArgs e)
        {
            PwBx_Password_Entry.Password += "7";
        }

        private void Btn_6_Click(object sender, RoutedEventArgs e)
        {
            PwBx_Password_Entry.Password += "6";
        }

        private void Btn_5_Click(object sender, RoutedEventArgs e)
        {
            PwBx_Password_Entry.Password += "5";
        }

        private void Btn_4_Click(object sender, RoutedEventArgs e)
        {
            PwBx_Password_Entry.Password += "4";
        }

        private void Btn_3_Click(object sender, RoutedEventArgs e)
        {
            PwBx_Password_Entry.Password += "3";
        }

        private void Btn_2_Click(object sender, RoutedEventArgs e)
        {
            PwBx_Password_Entry.Password += "2";
        }

        private void Btn_1_Click(object sender, RoutedEventArgs e)
        {
            PwBx_Password_Entry.Password += "1";
        }

        private void Btn_0_Click(object sender, RoutedEventArgs e)
        {
            PwBx_Password_Entry.Password += "0";
        }
    }
}
