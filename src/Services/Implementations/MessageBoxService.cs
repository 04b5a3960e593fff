/*
 * Wraps the Windows Forms message box behind IMessageBoxService, so callers can show dialogs
 * through an interface. Show passes every argument straight through, and the error, warning and
 * information helpers fix the caption and icon. Each returns the DialogResult of the button the
 * user pressed.
 */
using BelviLin.Services.Interfaces;
using System.Windows.Forms;

namespace BelviLin.Services.Implementations
{
    public class MessageBoxService : IMessageBoxService
    {
        public DialogResult Show(string text, string caption = "", MessageBoxButtons buttons = MessageBoxButtons.OK, MessageBoxIcon icon = MessageBoxIcon.None)
        {
            return MessageBox.Show(text, caption, buttons, icon);
        }

        public DialogResult ShowError(string text, MessageBoxButtons buttons = MessageBoxButtons.OK)
        {
            return Show(text, "Error", buttons, icon: MessageBoxIcon.Error);
        }

        public DialogResult ShowWarning(string text, MessageBoxButtons buttons = MessageBoxButtons.OK)
        {
            return Show(text, "Warning", buttons, icon: MessageBoxIcon.Warning);
        }

        public DialogResult ShowInformation(string text, MessageBoxButtons buttons = MessageBoxButtons.OK)
        {
            return Show(text, "Information", buttons, icon: MessageBoxIcon.Information);
        }
    }
}
