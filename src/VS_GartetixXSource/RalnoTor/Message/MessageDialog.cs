/*
 * A thin wrapper over the WinForms MessageBox; its icon enum reuses MessageBoxIcon values so a
 * cast converts it.
 */
using System.Windows.Forms;

namespace Gartetix.GartetixX.Message
{
    public enum MessageDialogIcon
    {
        /// <summary>
        /// Equal to MessageBoxIcon.Error, so the cast in Show maps it directly.
        /// </summary>
        Error = MessageBoxIcon.Error
    }

    public static class MessageDialog
    {
        public static DialogResult Show(string aText, string aCaption, MessageBoxButtons aButtons, MessageDialogIcon aIcon)
        {
            return MessageBox.Show(aText, aCaption, aButtons, (MessageBoxIcon)aIcon);
        }
    }
}
