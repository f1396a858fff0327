/*
 * Thin wrapper that passes its arguments to MessageBox.Show with an owner window; the icon
 * defaults to none and the default button to the first one.
 */
using System.Windows.Forms;

namespace Valsanex.Tool
{
    /// <summary>
    /// オーナーの上に表示するメッセージボックス
    /// </summary>
    public static class MessageBoxUtil
    {
        public static DialogResult ShowCenter(IWin32Window owner, string text, string caption, MessageBoxButtons buttons,
                                              MessageBoxIcon icon = MessageBoxIcon.None,
                                              MessageBoxDefaultButton defaultButton = MessageBoxDefaultButton.Button1)
        {
            return MessageBox.Show(owner, text, caption, buttons, icon, defaultButton);
        }
    }
}
