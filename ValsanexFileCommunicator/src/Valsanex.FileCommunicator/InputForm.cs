/*
 * Builds a fixed-size modal dialog with one label and text box per caption, stacked 42 pixels
 * apart, plus OK and cancel buttons bound to Enter and Escape; derived dialogs reuse the
 * constructor and read the boxes through mTextBoxes.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace Valsanex.FileCommunicator
{
    /// <summary>
    /// 1行入力ダイアログ (入力欄は見出しの数だけ並ぶ)
    /// </summary>
    public class InputForm : Form
    {
        /// <summary>
        /// Protected so derived dialogs can preset and read the boxes; index i belongs to the i-th
        /// caption.
        /// </summary>
        protected TextBox[] mTextBoxes;

        protected InputForm( string title, params string[] labels )
        {
            Text = title;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            // Height grows with the caption count: two captions give 42 * 2 + 50 = 134, and the
            // buttons then sit 35 pixels above the bottom at y = 99.
            ClientSize = new Size( 328, 42 * labels.Length + 50 );

            mTextBoxes = labels.Select( ( label, i ) =>
            {
                Controls.Add( new Label { Text = label, Location = new Point( 12, 12 + 42 * i ), AutoSize = true } );
                var textBox = new TextBox { Location = new Point( 14, 28 + 42 * i ), Width = 300 };
                Controls.Add( textBox );
                return textBox;
            } ).ToArray();

            var buttonOK = new Button { Text = "OK", DialogResult = DialogResult.OK, Location = new Point( 158, ClientSize.Height - 35 ) };
            var buttonCancel = new Button { Text = "キャンセル", DialogResult = DialogResult.Cancel, Location = new Point( 239, ClientSize.Height - 35 ) };
            Controls.Add( buttonOK );
            Controls.Add( buttonCancel );
            AcceptButton = buttonOK;
            CancelButton = buttonCancel;
        }

        /// <summary>
        /// 入力された文字列を返す。キャンセル時は null
        /// </summary>
        public static string Show( IWin32Window owner, string message, string defaultText )
        {
            using( var form = new InputForm( "入力", message ) )
            {
                form.mTextBoxes[ 0 ].Text = defaultText;
                // The text is read before the using block disposes the form; any result but OK,
                // including closing the window, gives null.
                return form.ShowDialog( owner ) == DialogResult.OK ? form.mTextBoxes[ 0 ].Text : null;
            }
        }
    }
}
