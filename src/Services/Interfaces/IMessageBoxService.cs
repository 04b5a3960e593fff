/*
 * Wraps Windows Forms message boxes in an interface that returns the user's DialogResult; the
 * Error, Warning and Information variants take only text and buttons.
 */
using System.Windows.Forms;

namespace BelviLin.Services.Interfaces
{
    public interface IMessageBoxService
    {
        /// <summary>
        /// Defaults give an empty caption, an OK button and no icon.
        /// </summary>
        DialogResult Show(
            string text,
            string caption = "",
            MessageBoxButtons buttons = MessageBoxButtons.OK,
            MessageBoxIcon icon = MessageBoxIcon.None);

        DialogResult ShowError(
            string text,
            MessageBoxButtons buttons = MessageBoxButtons.OK);

        DialogResult ShowWarning(
            string text,
            MessageBoxButtons buttons = MessageBoxButtons.OK);

        DialogResult ShowInformation(
            string text,
            MessageBoxButtons buttons = MessageBoxButtons.OK);
    }
}
