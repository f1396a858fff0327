/*
 * Two-field login dialog built on InputForm whose second box masks its text; Show pre-fills both
 * boxes from the given info and returns a new LoginInfo holding what was entered, or null unless
 * OK was pressed.
 */
using System;
using System.Windows.Forms;

namespace Valsanex.FileCommunicator
{
    /// <summary>
    /// ログインダイアログ
    /// </summary>
    public class LoginForm : InputForm
    {
        public class LoginInfo
        {
            public string User { get; set; }
            public string Password { get; set; }
        }

        private LoginForm()
            : base( "ログイン", "ユーザ名", "パスワード" )
        {
            mTextBoxes[ 1 ].UseSystemPasswordChar = true;
        }

        /// <summary>
        /// 入力されたログイン情報を返す。キャンセル時は null
        /// </summary>
        public static LoginInfo Show( IWin32Window owner, LoginInfo info )
        {
            using( var form = new LoginForm() )
            {
                // info is read directly, so it must not be null.
                form.mTextBoxes[ 0 ].Text = info.User;
                form.mTextBoxes[ 1 ].Text = info.Password;
                if( form.ShowDialog( owner ) != DialogResult.OK )
                {
                    return null;
                }
                return new LoginInfo { User = form.mTextBoxes[ 0 ].Text, Password = form.mTextBoxes[ 1 ].Text };
            }
        }
    }
}
