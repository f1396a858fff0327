/*
 * Runs either as a file server or as a client that browses and transfers files on a remote share,
 * depending on the Server/Client radio buttons. The constructor reads command-line options and an
 * optional ini file into the text boxes and prepares the icon list. OnLoad can start a client
 * session on its own from /AS with /S, /D, /U and /P. buttonStart_Click creates the FileServer or
 * FileClient and switches the controls; the button caption ("開始" or "停止") is the running state
 * that both it and OnLoad read. Every client handler calls mFileClient and then rebuilds
 * listViewFiles, whose row 0 is always "..", so list row i is client index i-1.
 * labelCurrentDir.Text holds the current remote path that navigation and RenewFileList share.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.IO;
using System.Windows.Forms;

using Valsanex.Tool;
using Valsanex.Tool.Net;

namespace Valsanex.FileCommunicator
{
    /// <summary>
    /// クライアント・サーバ両用ファイル交換
    /// </summary>
    public partial class MainForm : Form
    {
        /// <summary>
        /// Created by a server-mode start and disposed on stop or when the form closes; null while
        /// no server is running.
        /// </summary>
        private FileServer mFileServer;
        /// <summary>
        /// Replaced on each client start and used by every client-side handler, which therefore
        /// only work after a start has succeeded.
        /// </summary>
        private FileClient mFileClient;

        /// <summary>
        /// Reads the radio button live; while a session runs both radio buttons are disabled, so
        /// the value stays fixed.
        /// </summary>
        private bool IsServer 
        {
            get
            {
                return radioButtonServer.Checked;
            }
        }

        // サイズ調整時の Filesize 欄の幅調整用
        private int mFileNameColumnWidthDiff;         

        /// <summary>
        /// コマンドラインオプション
        /// </summary>
        /// <remarks>
        /// Key はオプション文字、 Value はオプションの値
        /// オプションの値がnullの場合、未設定、
        /// 対象がOption1 の場合、設定ありは"x" を格納
        /// </remarks>
        Dictionary<string, string> mCommandLineOptions;
 
        /// <summary>
        /// Built in OnLoad from /U and /P and read by the login loop in buttonStart_Click; cleared
        /// after a failed login so later attempts fall back to the dialog.
        /// </summary>
        LoginForm.LoginInfo mAutoLoginInfo;

        /// <summary>
        /// Taken from the StartSession result; hides the upload, delete and new-folder buttons and
        /// cancels every rename.
        /// </summary>
        private bool mReadOnly;

        /// <summary>
        /// Fallback start folder for the upload and download dialogs whenever a remembered folder
        /// no longer exists.
        /// </summary>
        private static readonly string DesktopDir = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);

        /// <summary>
        /// Remembered between transfers so each dialog reopens where the last one ended.
        /// </summary>
        private string mLastDownloadDir = DesktopDir;
        private string mLastUploadDir = DesktopDir;

        public MainForm()
        {
            InitializeComponent();

            // コマンドラインオプション分解
            var option1 = new string[]{ "AS" };  // コマンドラインで設定される場合、無条件でTrue
            // Value options are seeded with null, so reading "S", "D", "U" or "P" later never
            // throws; "AS" exists as a key only when it was given.
            var option2 = new string[]{ "S", "D", "U", "P" };  // コマンドラインで設定される場合、値が必要
            mCommandLineOptions = option2.ToDictionary( opt => opt, opt => (string)null );
            // Holds the value option still waiting for its argument; while it is set, the next
            // argument becomes that value even if it starts with "/".
            string lastOption = null;
            // Example: "app.exe /AS /S host:1234 /U bob" gives AS="x", S="host:1234", U="bob". The
            // exe path and unknown options fall through and are ignored. Matching is
            // case-sensitive, so "/as" is ignored. Giving "/AS" twice makes Add throw for the
            // duplicate key.
            foreach( var arg in Environment.GetCommandLineArgs() )
            {
                if( lastOption == null && arg.StartsWith("/") && arg.Length >= 2 )
                {
                    var option = arg.Substring( 1 );
                    if( option1.Contains( option ) )
                    {
                        // "x" marks a flag option that is present; OnLoad only tests whether the
                        // key exists.
                        mCommandLineOptions.Add( option, "x"  );
                    }
                    else if( mCommandLineOptions.ContainsKey(option) )
                    {
                        // Remembers the option so the next argument is stored as its value.
                        lastOption = option;
                    }
                }
                else
                {
                    if( lastOption != null )
                    {
                        // A repeated value option overwrites its earlier value.
                        mCommandLineOptions[lastOption] = arg;
                        lastOption = null;
                    }
                }
            }
            
            // Checking Client raises radioButtonClient_CheckedChanged, which hides the server-only
            // controls; the designer leaves both radio buttons unchecked.
            radioButtonClient.Checked = true;
            textBoxHost.Text = "localhost";
            textBoxPort.Text = "1234";
            // Index 1 is the "LZ4" entry of comboBoxMode.
            comboBoxMode.SelectedIndex = 1;

            // Default shared folder; the server reads one root per line from this box.
            textBoxRootDir.Text = Path.Combine( Application.StartupPath, "Files" );

            // With the designer sizes this is 556 - 340 = 216, the width kept for the date and
            // size columns when the list resizes.
            mFileNameColumnWidthDiff =  listViewFiles.Width - listViewFiles.Columns[0].Width;

            // 引数に ini ファイルが渡された場合、その内容で上書き
            var param1 = Environment.GetCommandLineArgs().Skip(1).FirstOrDefault();
            // Only the first real argument is checked, so an ini file must come before any
            // /options. The match is case-insensitive: "Setup.INI" qualifies.
            if( (param1 ?? "").ToLower().EndsWith(".ini") )
            {
                // Each direct TextBox child of the form is looked up by its control name, such as
                // "textBoxPort"; only non-empty values override the defaults set above.
                var ini = new IniFile( param1 );
                foreach( Control control in Controls )
                {
                    if( control is TextBox )
                    {
                        var value = ini.GetValue( control.Name );
                        if( !String.IsNullOrEmpty( value ) )
                        {
                            control.Text = value;
                        }
                    }
                }
            }      

            // ファイルアイコン用
            var tmpDir = Path.Combine( Application.StartupPath, "Tmp" );
            // The Tmp folder must exist because CreateListViewItem creates empty sample files in
            // it to get icons for each extension.
            if( !Directory.Exists( tmpDir ) )
            {
                Directory.CreateDirectory( tmpDir );

            }
            // The Tmp folder's own icon serves as the folder icon and is added first, so it gets
            // image index 0, which directory rows and the double-click check rely on.
            var iconFolder = Win32Api.GetSmallIcon( tmpDir );
            listViewFiles.SmallImageList = new ImageList();
            listViewFiles.SmallImageList.ColorDepth = ColorDepth.Depth32Bit;
            listViewFiles.SmallImageList.Images.Add( iconFolder );            
        }

        /// <summary>
        /// Handles the /AS auto-start; without /AS it only runs the base load.
        /// </summary>
        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);

            try
            {
                // コマンドラインからの自動ログイン
                if( mCommandLineOptions.ContainsKey( "AS" ) )  // use as client
                {
                    // Always readable because "S" was seeded in the constructor; null means /S had
                    // no value.
                    var serverId =  mCommandLineOptions["S"];
                    if( String.IsNullOrEmpty( serverId ) )
                    {
                        MessageBoxUtil.ShowCenter( this, "接続先のサーバが指定されていません。", Text, MessageBoxButtons.OK, MessageBoxIcon.Error );
                        Close();
                        return;
                    }
                    var host = serverId;
                    string port = null;
                    // "host:port" is split on the colon, e.g. "srv:1234" gives host "srv" and port
                    // "1234"; without a colon the port box keeps its current value.
                    if( serverId.Contains( ":" ) )
                    {
                        host = serverId.Split( ':' )[ 0 ];
                        port = serverId.Split( ':' )[ 1 ];
                    }

                    var cwd = mCommandLineOptions[ "D" ];
                    var user = mCommandLineOptions[ "U" ];
                    var password = mCommandLineOptions[ "P" ];

                    textBoxHost.Text = host;
                    if( port != null )
                    {
                        textBoxPort.Text = port;
                    }

                    // A user without /P still produces login info; the login loop then shows the
                    // dialog with this info instead of logging in directly.
                    if( !String.IsNullOrEmpty( user ) )
                    {
                        mAutoLoginInfo = new LoginForm.LoginInfo { User = user, Password = password };
                    }
                    // The click handler catches and shows its own errors, so success is checked
                    // afterwards: a successful start changes the caption to "停止".
                    buttonStart_Click( buttonStart, null );
                    if( buttonStart.Text == "開始" )  // endbles to start
                    {
                        this.Close();
                        return;
                    }
                    // Hidden so the user cannot stop the session that was opened from the command
                    // line.
                    buttonStart.Visible = false;   // hide button to avoid accidental stop

                    // ファイルリストにディレクトリ指定 ("|"の有無によって、処理を変更)
                    if( !String.IsNullOrEmpty( cwd ) )
                    {
                        // "/D share|path" selects a share first, e.g. "docs|/a/b/" gives share
                        // "docs" and path "/a/b/".
                        if( cwd.Contains( "|" ) )   // 共有指定あり
                        {
                            var idx = cwd.IndexOf( "|" );
                            var shareName = cwd.Substring( 0, idx );
                            cwd = cwd.Substring( idx + 1 );

                            // 共有の変更
                            var shareNames = comboBoxShare.Items.Cast<string>().ToArray();
                            var shareNo = Array.IndexOf( shareNames, shareName );
                            if( shareNo >= 0 )
                            {
                                // The share is switched on the client here, then the handler is
                                // detached so setting SelectedIndex does not call ChangeShareNo a
                                // second time and reset the listing to the share root.
                                mFileClient.ChangeShareNo( shareNo );
                                comboBoxShare.SelectedIndexChanged -= comboBoxShare_SelectedIndexChanged;
                                comboBoxShare.SelectedIndex = shareNo;
                                comboBoxShare.SelectedIndexChanged += comboBoxShare_SelectedIndexChanged;
                            }
                            else
                            {
                                MessageBoxUtil.ShowCenter( this, "共有名(" + shareName + ")が見つかりません。", Text, MessageBoxButtons.OK, MessageBoxIcon.Error );
                                Close();
                                return;
                            }
                        }
                        bool noAccess;
                        // noAccess reports that the server refused the directory; the form then
                        // closes.
                        var viewFileInfo = mFileClient.ChangeDirTo( cwd, out noAccess );
                        if( noAccess )
                        {
                            MessageBoxUtil.ShowCenter( this, "アクセスできません。", Text, MessageBoxButtons.OK, MessageBoxIcon.Error );
                            Close();
                            return;
                        }

                        listViewFiles.Items.Clear();
                        listViewFiles.Items.Add( CreateListViewItem( ".." ) );
                        foreach( var item in viewFileInfo )
                        {
                            listViewFiles.Items.Add( CreateListViewItem( item ) );
                        }
                        // Stored exactly as given on the command line; later double-clicks append
                        // names to this text.
                        labelCurrentDir.Text = cwd;
                    }
                }
            }
            catch( Exception ex )
            {
                // Any failure during auto-start shows the details and closes the form.
                MessageBoxUtil.ShowCenter( this, ex.Message + "(" + ex.GetType().FullName + ")\r\n" + ex.StackTrace, Text, MessageBoxButtons.OK, MessageBoxIcon.Error );
                Close();
            }
        }

        /// <summary>
        /// Stops a running server when the window closes; the client needs nothing here.
        /// </summary>
        protected override void OnClosed(EventArgs e)
        {
            base.OnClosed(e);

            if( mFileServer != null )
            {
                mFileServer.Dispose();
                mFileServer = null;
            }
        }

        // Client/Server ラジオボタンの選択による、画面の表示変更
        private void radioButtonClient_CheckedChanged(object sender, EventArgs e)
        {
            // Host and compression apply only to the client; the shared folders and login lines
            // apply only to the server.
            labelHost.Visible = !IsServer;
            textBoxHost.Visible = !IsServer;
            comboBoxMode.Visible = !IsServer;

            textBoxRootDir.Visible = IsServer;
            labelRootDir.Visible = IsServer;
            textBoxUserInfo.Visible = IsServer;
            labelUserInfo.Visible = IsServer;

            // 位置調整
            if( IsServer ) 
            {
                // The original position and widths go into Tag before widening, so switching back
                // to Client can restore them; a null Tag means Server was never chosen.
                buttonStart.Tag = buttonStart.Location;
                textBoxRootDir.Tag = textBoxRootDir.Width;
                textBoxUserInfo.Tag = textBoxUserInfo.Width;

                // With the 800 px minimum width the boxes become 756 px wide, and the start button
                // moves 120 px down and is right-aligned at 14 + 756 - 75 = 695.
                textBoxRootDir.Width = MinimumSize.Width - 44;  // 幼稚さが目立つが気にしない。とりあえず動けばいいのだ
                textBoxUserInfo.Width = MinimumSize.Width - 44;
                buttonStart.Top += 120;

                buttonStart.Left = 14 + textBoxRootDir.Width - buttonStart.Width;
            }
            else
            {
                if( buttonStart.Tag != null )
                {
                    // Restores the saved values, so repeated switching does not keep adding the
                    // 120 px offset.
                    buttonStart.Location = (Point)buttonStart.Tag;

                    textBoxRootDir.Width = (int)textBoxRootDir.Tag;
                    textBoxUserInfo.Width = (int)textBoxUserInfo.Tag;
                }
            }
        }

        // 開始ボタンのクリック
        private void buttonStart_Click(object sender, EventArgs e)
        {
            try
            {
                // Disabled during the work to block a second click; the finally block enables it
                // again even after an error or a cancelled login.
                buttonStart.Enabled = false;

                bool toStart = buttonStart.Text == "開始";

                // 開始
                if( toStart )
                {
                    if( IsServer )
                    {
                        var users = new Dictionary<string, FileServer.UserInfo>();
                        // Each non-blank line is "user/password" or "user:readonly/password"; the
                        // read-only tag is case-insensitive.
                        var lines = textBoxUserInfo.Text.Split( '\n' ).Select( line => line.Trim() ).Where( item => !String.IsNullOrEmpty( item ));
                        foreach( var line in lines )
                        {
                            var pos = line.IndexOf( "/" );
                            // pos >= 1 requires a user name and pos != Length-1 requires a
                            // password. The split is at the first "/", so "a/b/c" gives user "a"
                            // and password "b/c".
                            if( pos >= 1 && pos != line.Length-1 )
                            {
                                var user = line.Substring( 0, pos );
                                bool isReadOnly = false;
                                if( user.Contains( ":" ) )
                                {
                                    var strs = user.Split( ':' );
                                    user = strs[ 0 ];
                                    // Example: "guest:ReadOnly/abc" gives user "guest", read-only,
                                    // password "abc"; any other tag after ":" leaves the user
                                    // writable.
                                    isReadOnly = strs[ 1 ].ToLower() == "readonly";
                                }
                                var password = line.Substring( pos+1 );
                                // A duplicate user name makes Add throw, and the generic handler
                                // below reports it.
                                users.Add( user, new FileServer.UserInfo { Password = password, IsReadOnly = isReadOnly } );
                            }
                            else
                            {
                                // ApplicationException is caught below and shows only its message,
                                // without a stack trace.
                                throw new ApplicationException( "ログイン情報はuser/passwordの形式で設定してください。" );
                            }
                        }

                        // A non-numeric port throws FormatException before any server is created.
                        var port = Convert.ToInt32( textBoxPort.Text );
                        var roots = new List<string>();
                        var shareNames = new List<string>();
                        // Each line is "name|folder" or just a folder; a line without a name
                        // stores null, and the two lists stay parallel by index.
                        var lines2 = textBoxRootDir.Text.Split( '\n' ).Select( line => line.Trim() ).Where( line => !String.IsNullOrEmpty( line ) );
                        foreach( var line in lines2 )
                        {
                            var p = line.IndexOf("|");
                            if( p >= 0 )
                            {
                                shareNames.Add( line.Substring( 0, p ) );
                                roots.Add( line.Substring( p + 1 ) );
                            }
                            else
                            {
                                shareNames.Add( null );
                                roots.Add( line );
                            }
                        }

                        // If the constructor throws, mFileServer keeps its old value and the
                        // caption stays "開始".
                        mFileServer = new FileServer( port, shareNames.ToArray(), roots.ToArray(), users );
                    }
                    else
                    {
                        // 圧縮モード
                        var mode = ZipTcpClient.CompressionMethod.NoZip;
                        // Any other index, including 0 ("圧縮なし"), keeps NoZip.
                        switch( comboBoxMode.SelectedIndex )
                        {
                            case 1: mode = ZipTcpClient.CompressionMethod.Lz4; break;
                            case 2: mode = ZipTcpClient.CompressionMethod.GZip; break;
                        }

                        mFileClient = new FileClient( textBoxHost.Text, Convert.ToInt32( textBoxPort.Text ), mode );
                        bool isReadOnly = false;
                        // The first attempt sends no credentials; true means the server opened a
                        // session without a login.
                        bool isLogin = mFileClient.StartSession( null, null, out isReadOnly );
                        if( !isLogin )            // require login
                        {
                            var loginInfo = new LoginForm.LoginInfo();
                            // Repeats until a login succeeds or the dialog returns null.
                            for(;;)
                            {
                                if( mAutoLoginInfo != null )  // auto login use /U, /P option
                                {
                                    if( !String.IsNullOrEmpty( mAutoLoginInfo.Password ) )
                                    {
                                        // Auto-login info that has a password is tried once
                                        // without showing the dialog.
                                        loginInfo = mAutoLoginInfo;
                                    }
                                    else
                                    {
                                        loginInfo = LoginForm.Show( this, mAutoLoginInfo );
                                    }
                                }
                                else
                                {
                                    loginInfo = LoginForm.Show( this, loginInfo );
                                }
                                // A cancelled dialog leaves the caption at "開始", which is how
                                // OnLoad detects that the auto-start failed.
                                if( loginInfo == null )
                                {
                                    return;  // cancel start
                                }
                                // An empty user or password counts as a failure without contacting
                                // the server, because && short-circuits.
                                isLogin = !String.IsNullOrEmpty( loginInfo.User ) && !String.IsNullOrEmpty( loginInfo.Password ) &&
                                    mFileClient.StartSession( loginInfo.User, loginInfo.Password, out isReadOnly );
                                if( isLogin )
                                {
                                    break;
                                }
                                else
                                {
                                    MessageBoxUtil.ShowCenter( this, "ログインに失敗しました。", Text, MessageBoxButtons.OK, MessageBoxIcon.Error );
                                    // After a failure, the next pass shows the dialog and passes
                                    // the info that just failed.
                                    mAutoLoginInfo = null;
                                }
                            }
                        }
                        mReadOnly = isReadOnly;

                        // ファイルリスト表示
                { // 最初は多分空
                        // The session starts at the root of the first share, with ".." as row 0.
                        var viewFileInfo = mFileClient.GetFileNames();
                        listViewFiles.Items.Clear();
                        listViewFiles.Items.Add( CreateListViewItem( ".." ) );
                        foreach( var item in viewFileInfo )
                        {
                            listViewFiles.Items.Add( CreateListViewItem( item ) );
                        }
}
{  // share
                        var shareNames = mFileClient.GetShareNames();
                        // Detached so that setting SelectedIndex to 0 does not trigger
                        // ChangeShareNo. An empty share list makes that assignment throw, which
                        // the generic handler reports.
                        comboBoxShare.SelectedIndexChanged -= comboBoxShare_SelectedIndexChanged;
                        comboBoxShare.Items.Clear();
                        comboBoxShare.Items.AddRange( shareNames );
                        comboBoxShare.SelectedIndex = 0;
                        comboBoxShare.SelectedIndexChanged += comboBoxShare_SelectedIndexChanged;
}
                        labelCurrentDir.Text = "/";
                    }
                }
                // 停止
                else
                {
                    // In client mode, stopping only changes the controls below.
                    if( mFileServer != null )
                    {
                        mFileServer.Dispose();
                        mFileServer = null;
                    }
                }

                // This caption is the running state that the next click and OnLoad test.
                buttonStart.Text = toStart ? "停止" : "開始";

                // Client/Server ラジオボタンの使用可否
                radioButtonServer.Enabled = !toStart;
                radioButtonClient.Enabled = !toStart;
                textBoxHost.Enabled = !toStart;
                textBoxPort.Enabled = !toStart;
                textBoxRootDir.Enabled = !toStart;
                textBoxUserInfo.Enabled = !toStart;
                listViewFiles.Visible = toStart && !IsServer;
                comboBoxShare.Visible = toStart && !IsServer;
                labelCurrentDir.Visible = toStart && !IsServer;
                buttonDownload.Visible = toStart && !IsServer;
                buttonUpload.Visible = toStart && !IsServer && !mReadOnly;  // ReadOnly時は非表示
                buttonDelete.Visible = toStart && !IsServer && !mReadOnly;
                buttonNewDir.Visible = toStart && !IsServer && !mReadOnly;
                progressBarFile.Visible = toStart && !IsServer;
                progressBarBlock.Visible = toStart && !IsServer;
                labelBps.Visible = toStart && !IsServer;
                comboBoxMode.Enabled = !toStart;
            }
            catch( ApplicationException ex ) // 既知の異常
            {
                // Expected input errors show only the message.
                MessageBoxUtil.ShowCenter( this, ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error );
            }
            catch( Exception ex )
            {
                MessageBoxUtil.ShowCenter( this, ex.Message + "(" + ex.GetType().FullName + ")\r\n" + ex.StackTrace, Text, MessageBoxButtons.OK, MessageBoxIcon.Error );
            }
            finally
            {
                buttonStart.Enabled = true;
            }
        }

        // ダブルクリック(ディレクトリ移動)
        private void listViewFiles_DoubleClick(object sender, EventArgs e)
        {
            try
            {
                // The list is disabled while the server call runs to block repeated double-clicks;
                // finally enables it again and returns focus.
                listViewFiles.Enabled = false;

                // 1つ選択時のみ
                if( listViewFiles.SelectedIndices.Count == 1 )
                {
                    var idx = listViewFiles.SelectedIndices[ 0 ];
                    var item = listViewFiles.Items[ idx ];

                    var baseDirName = labelCurrentDir.Text;
                    FileClient.IViewFileInfo[] viewFileInfos = null;
                    bool noAccess = false;
                    // Example: at "/a/b/", trimming gives "/a/b", whose last "/" is at index 2, so
                    // the new path is "/a/"; at "/" no slash is left and the path stays "/".
                    if( item.SubItems[ 0 ].Text == ".." )  // 親ディレクトリへ移動
                    {
                        viewFileInfos = mFileClient.ChangeDirToParent( out noAccess );
                        var p = baseDirName.TrimEnd( '/' ).LastIndexOf( "/" );
                        if( p >= 0 )
                        {
                            baseDirName = baseDirName.Substring( 0, p + 1 );
                        }
                    }
                    else if( item.ImageIndex == 0 )  // 子ディレクトリへ移動(フォルダアイコンは先頭にあるから0)
                    {
                        viewFileInfos = mFileClient.ChangeDirToChild( idx - 1, out noAccess ); // 1つ目が "..", 引数はフォルダ考慮外だから idx-1
                        // Example: "/a/" plus the folder "c" gives "/a/c/".
                        baseDirName = baseDirName + item.SubItems[ 0 ].Text + "/";
                    }
                    else
                    {
                        // Double-clicking a file does nothing; the finally block still runs.
                        return;
                    }

                    // When access is refused, the list and the path label keep their previous
                    // state.
                    if( noAccess )
                    {
                        MessageBoxUtil.ShowCenter( this, "アクセスできません。", Text, MessageBoxButtons.OK, MessageBoxIcon.Error );
                        return;
                    }

                    listViewFiles.Items.Clear();
                    listViewFiles.Items.Add( CreateListViewItem( ".." ) );
                    foreach( var viewFileInfo in viewFileInfos )
                    {
                        listViewFiles.Items.Add( CreateListViewItem( viewFileInfo ) );
                    }

                    labelCurrentDir.Text = baseDirName;
                }
            }
            catch( Exception ex )
            {
                MessageBoxUtil.ShowCenter( this, ex.Message + "(" + ex.GetType().FullName + ")\r\n" + ex.StackTrace, Text, MessageBoxButtons.OK, MessageBoxIcon.Error );
            }
            finally
            {
                listViewFiles.Enabled = true;
                listViewFiles.Focus();
            }
        }

        // キー押下(Enterでディレクトリ移動)
        private void listViewFiles_KeyPress(object sender, KeyPressEventArgs e)
        {
            try
            {
                // Enter ("\r") reuses the double-click navigation.
                if( e.KeyChar == '\r' )
                {
                    listViewFiles_DoubleClick( sender, e );
                }
            }
            catch( Exception ex )
            {
                MessageBoxUtil.ShowCenter( this, ex.Message + "(" + ex.GetType().FullName + ")\r\n" + ex.StackTrace, Text, MessageBoxButtons.OK, MessageBoxIcon.Error );
            }
        }

        // キー押下(F2リネーム)
        private void listViewFiles_KeyUp(object sender, KeyEventArgs e)
        {
            try
            {
                // F2 starts editing only with exactly one row selected; BeforeLabelEdit decides
                // whether the edit may go ahead.
                if( e.KeyCode == Keys.F2 && listViewFiles.SelectedItems.Count == 1 )
                {
                    listViewFiles.SelectedItems[ 0 ].BeginEdit();
                }
            }
            catch( Exception ex )
            {
                MessageBoxUtil.ShowCenter( this, ex.Message + "(" + ex.GetType().FullName + ")\r\n" + ex.StackTrace, Text, MessageBoxButtons.OK, MessageBoxIcon.Error );
            }
        }

        // リネーム直前(".."は不可)
        private void listViewFiles_BeforeLabelEdit(object sender, LabelEditEventArgs e)
        {
            // Row 0 is ".." and cannot be renamed; read-only sessions cannot rename anything.
            if( e.Item == 0 ) // index 0 is ".."
            {
                e.CancelEdit = true;
            }
            if( mReadOnly )
            {
                e.CancelEdit = true;
            }
        }

        // リネーム実行
        private void listViewFiles_AfterLabelEdit(object sender, LabelEditEventArgs e)
        {
            try
            {
                // WinForms passes a null Label when the edit is cancelled or left unchanged; an
                // empty name is refused the same way.
                if( String.IsNullOrEmpty( e.Label ) )
                {
                    e.CancelEdit = true;
                    return;
                }
                // Row index minus one because of the ".." row. 2 means the name is already taken,
                // 1 means the rename failed, and any other result keeps the typed label.
                var result = mFileClient.Rename( e.Item - 1, e.Label );
                if( result == 2 )
                {
                    MessageBoxUtil.ShowCenter( this, "既に同じ名前のファイル/フォルダが存在します。", Text, MessageBoxButtons.OK, MessageBoxIcon.Error );
                    e.CancelEdit = true;
                    return;
                }
                else if( result == 1 )
                {
                    MessageBoxUtil.ShowCenter( this, "名前を変更できません。", Text, MessageBoxButtons.OK, MessageBoxIcon.Error );
                    e.CancelEdit = true;
                    // BeginInvoke rebuilds the list after this edit event has finished rather than
                    // inside it.
                    this.BeginInvoke( new Action( () => RenewFileList() ) );  // リストに反映されない(ファイル名が元の名前)のでリストを再作成
                }
            }
            catch( Exception ex )
            {
                MessageBoxUtil.ShowCenter( this, ex.Message + "(" + ex.GetType().FullName + ")\r\n" + ex.StackTrace, Text, MessageBoxButtons.OK, MessageBoxIcon.Error );
            }
        }

        // リサイズ (ファイル名欄の文字が Filesize表示欄に重ならない対処)
        private void listViewFiles_Resize(object sender, EventArgs e)
        {
            // Keeps the date and size columns at a constant total width: at 656 px the name column
            // becomes 656 - 216 = 440.
            listViewFiles.Columns[0].Width = listViewFiles.Width - mFileNameColumnWidthDiff; 
        }

        // ファイルダウンロード
        private void buttonDownload_Click(Object sender, EventArgs e)
        {
            // Saved so the finally block can restore the title after it showed the progress count.
            var strTitle = Text;
            try
            {
                // Also disables Start, so the session cannot be stopped during a transfer.
                ClientButtonsEnable = false;
                // Nothing selected, or only the ".." row, counts as no selection.
                if( listViewFiles.SelectedIndices.Count == 0 || (listViewFiles.SelectedIndices.Count == 1 && listViewFiles.SelectedIndices[ 0 ] == 0) )
                {
                    MessageBoxUtil.ShowCenter( this, "ファイル/フォルダが選択されていません。", Text, MessageBoxButtons.OK);
                    return;
                }

                // 選択行のファイル情報をサーバから取得
                var indices = listViewFiles.SelectedIndices.Cast<int>().Where( idx => idx != 0 ).Select( idx => idx-1 ).ToArray();
                List<FileClient.IDownloadFileInfo> fileInfos;
                List<string> emptyDirNames;
                // Expands the selection into the files to transfer plus the empty folders, whose
                // names are used below as paths relative to the target folder.
                mFileClient.GetDownloadFileNames( indices, out fileInfos, out emptyDirNames );
                var fileNames = fileInfos.Select( info => info.FileName ).ToArray();

                // フォルダ選択
                string strBaseDir = null;
                // Reopens the folder dialog until the chosen folder has no name conflicts, or the
                // user cancels.
                for(;;)
                {
                    using(  var dlg = new FolderBrowserDialog() )
                    {
                        dlg.Description = "フォルダを指定してください。";
                        // A remembered folder that was deleted falls back to the desktop.
                        if( !Directory.Exists( mLastDownloadDir ) )
                        {
                            mLastDownloadDir = DesktopDir;
                        }
                        dlg.SelectedPath = mLastDownloadDir;
	                    if( dlg.SelectedPath != DesktopDir )
	                    {
	                        SendKeys.Send("{TAB}{TAB}{RIGHT}");  // デスクトップを選択すると新規作成ができなくなるので、少しオフセットする
	                    }
                        if( dlg.ShowDialog( this ) != DialogResult.OK )
                        {
                            return;
                        }

                        strBaseDir = dlg.SelectedPath;
                        // Remembered before the conflict check, so a retry reopens at the same
                        // folder.
                        mLastDownloadDir = strBaseDir;
                    }

                    // 上書きチェック
                    { // ファイル
                        bool retryFlag = false;
                        foreach( var fileName in fileNames )
                        {
                            // A single existing file with the same relative name rejects the whole
                            // folder; overwriting is not offered.
                            if( File.Exists( Path.Combine( strBaseDir, fileName ) ) )
                            {
                                MessageBoxUtil.ShowCenter( this, "既に同じ名前のファイルが存在します。\r\n別のフォルダを指定してください。", Text, MessageBoxButtons.OK, MessageBoxIcon.Error );
                                retryFlag = true;
                                break;
                            }
                        }
                        // continue skips the break below and shows the folder dialog again.
                        if( retryFlag == true ) { continue; }
					}
                    { // ディレクトリ
                        bool retryFlag = false;
                        foreach( var emptyDirName in emptyDirNames )
                        {
                            // Empty folders that already exist reject the target folder the same
                            // way.
                            if( Directory.Exists( Path.Combine( strBaseDir, emptyDirName ) ) )
                            {
                                MessageBoxUtil.ShowCenter( this, "既に同じ名前のフォルダが存在します。\r\n別のフォルダを指定してください。", Text, MessageBoxButtons.OK, MessageBoxIcon.Error );
                                retryFlag = true;
                                break;
                            }
                        }
                        if( retryFlag == true ) { continue; }
                    }

                    break;  // 選択フォルダに古いファイル無し
                }

                // ダウンロード
                Text = strTitle + " 0/" + fileNames.Length + "ファイル完了。";
                progressBarFile.Value = 0;
                progressBarBlock.Value = 0;
                labelBps.Text = "";
Application.DoEvents();  // ないと progressBar表示が開始するときしか表示更新されない
                // The first callback reports finished files, e.g. 3 of 4 sets the file bar to 75;
                // the second reports block progress and speed through ShowProgress.
                mFileClient.Download( strBaseDir, fileInfos, emptyDirNames, ( nFileIdx, nFileCnt ) =>
                {
                    Text = strTitle + " " + nFileIdx + "/" + nFileCnt + "ファイル完了。";
                    progressBarFile.Value = nFileIdx * 100 / nFileCnt;
					Application.DoEvents();  // ないと progress bar表示が開始するときしか表示更新されない
                }, ( nSavingBlockIdx, nBlockCnt, nTotalDownloadSize, nTotalMsec ) =>
                {
                    ShowProgress( nSavingBlockIdx, nBlockCnt, nTotalDownloadSize, nTotalMsec );
					Application.DoEvents();  // ないと progress bar表示が開始するときしか表示更新されない
                } );
            }
            catch( Exception ex )
            {
                MessageBoxUtil.ShowCenter( this, ex.Message + "(" + ex.GetType().FullName + ")\r\n" + ex.StackTrace, Text, MessageBoxButtons.OK, MessageBoxIcon.Error );
            }
            finally
            {
                // Runs on every exit, including the early returns, so both bars end at 100 even
                // after a cancel or an error.
                ClientButtonsEnable = true;
                Text = strTitle;  
                progressBarFile.Value = 100;
                progressBarBlock.Value = 100;
				((Button)sender).Focus();  // 既定のボタン設定用
            }
        }

        // ファイルアップロード
        private void buttonUpload_Click(Object sender, EventArgs e)
        {
            var strTitle = Text;
            try
            {
                ClientButtonsEnable = false;
                string[] strFileNames = null;
                using( var dlg = new OpenFileDialog() )
                {
                    // Several files can be picked, all from one folder.
                    dlg.Multiselect = true;
                    if( !Directory.Exists( mLastUploadDir ) )
                    {
                        mLastUploadDir = DesktopDir;
                    }
                    // Opens where the last upload came from, or on the desktop.
                    dlg.InitialDirectory = mLastUploadDir;
                    if( dlg.ShowDialog( this ) != DialogResult.OK )
                    {
                        return;
                    }
                    strFileNames = dlg.FileNames;
                }
                // All chosen files share one folder, so the first file's folder is the upload
                // base.
                mLastUploadDir = Path.GetDirectoryName( strFileNames[ 0 ] );

                // UploadFiles handles the overwrite questions, progress display and list refresh.
                UploadFiles( mLastUploadDir, strFileNames );
            }
            catch( Exception ex )
            {
                MessageBoxUtil.ShowCenter( this, ex.Message + "(" + ex.GetType().FullName + ")\r\n" + ex.StackTrace, Text, MessageBoxButtons.OK, MessageBoxIcon.Error );
            }
            finally
            {
                ClientButtonsEnable = true;
                Text = strTitle;
                progressBarFile.Value = 100;
                progressBarBlock.Value = 100;
				((Button)sender).Focus();  // 既定のボタン設定用
            }
        }

        // 新しいフォルダボタン
        private void buttonNewDir_Click(object sender, EventArgs e)
        {
            var strTitle = Text;
            try
            {
                ClientButtonsEnable = false;

                // Asks again until a usable name is created; an empty or cancelled input returns
                // without refreshing the list.
                for(;;)
                {

                    var strDirName = InputForm.Show( this, "フォルダ名を入力してください。", null );
                    if( String.IsNullOrEmpty( strDirName ) )
                    {
                        return;
                    }

                    // Checked against every row's name, including files and "..", with
                    // case-sensitive comparison.
                    var isExists = listViewFiles.Items.Cast<ListViewItem>().Any( item => item.SubItems[0].Text == strDirName );
                    if( isExists )
                    {
                        MessageBoxUtil.ShowCenter( this, "既に同じ名前のフォルダが存在します。", Text, MessageBoxButtons.OK, MessageBoxIcon.Error );
                    }
                    else if( strDirName.IndexOfAny( Path.GetInvalidFileNameChars() ) >= 0 ) // 使用不可の文字・名称
                    {
                        MessageBoxUtil.ShowCenter( this, "使用できない文字が含まれています。", Text, MessageBoxButtons.OK, MessageBoxIcon.Error );
                    }
                    else
                    {
                        // A result of 1 means the server could not create the folder, so the
                        // prompt repeats; any other result ends the loop.
                        var result = mFileClient.CreateDir( new string[]{ strDirName } );
                        if( result != 1 )  // 正常, 異常以外
                        {
                            break;
                        }
                        MessageBoxUtil.ShowCenter( this, "フォルダを作成できません。", Text, MessageBoxButtons.OK, MessageBoxIcon.Error );
                    }
                }

                // ファイル一覧再取得
                RenewFileList();
            }
            catch( Exception ex )
            {
                MessageBoxUtil.ShowCenter( this, ex.Message + "(" + ex.GetType().FullName + ")\r\n" + ex.StackTrace, Text, MessageBoxButtons.OK, MessageBoxIcon.Error );
            }
            finally
            {
                ClientButtonsEnable = true;
                buttonStart.Enabled = true;
                Text = strTitle;
				((Button)sender).Focus();  // 既定のボタン設定用
            }
        }

        // 削除ボタン
        private void buttonDelete_Click(object sender, EventArgs e)
        {
            var strTitle = Text;
            try
            {
                ClientButtonsEnable = false;

                // The same selection rule as for download: ".." alone does not count.
                if( listViewFiles.SelectedIndices.Count == 0 || (listViewFiles.SelectedIndices.Count == 1 && listViewFiles.SelectedIndices[ 0 ] == 0) )
                {
                    MessageBoxUtil.ShowCenter( this, "ファイル/フォルダが選択されていません。", Text, MessageBoxButtons.OK );
                    return;
                }

                // 削除確認
                var result = MessageBoxUtil.ShowCenter( this, "選択中のファイル/フォルダを削除しますか？", Text,
                     MessageBoxButtons.YesNo, MessageBoxIcon.Question );
                // Anything but Yes cancels without touching the server.
                if( result != DialogResult.Yes )
                {
                    return;
                }

                // Row indices become client indices by dropping ".." and subtracting one.
                var indices = listViewFiles.SelectedIndices.Cast<int>().Where( idx => idx != 0 ).Select( idx => idx - 1 ).ToArray();

                // A result of 1 means some entries could not be deleted; the list is reloaded
                // first so it shows what remains.
                var ret = mFileClient.DeleteFile( indices );

                // ファイル一覧再取得
                RenewFileList();
                if( ret == 1 )
                {
                    MessageBoxUtil.ShowCenter( this, "削除に失敗したファイル/フォルダがあります。", Text, MessageBoxButtons.OK, MessageBoxIcon.Error );
                }
            }
            catch( Exception ex )
            {
                MessageBoxUtil.ShowCenter( this, ex.Message + "(" + ex.GetType().FullName + ")\r\n" + ex.StackTrace, Text, MessageBoxButtons.OK, MessageBoxIcon.Error );
            }
            finally
            {
                ClientButtonsEnable = true;
                buttonStart.Enabled = true;
                Text = strTitle;
				((Button)sender).Focus();  // 既定のボタン設定用
            }
        }

        // カレントディレクトリのクリック(直接入力開始)
        private void labelCurrentDir_Click(object sender, EventArgs e)
        {
            // Swaps the path label for an editable box at the same spot, with the caret after the
            // current path.
            textBoxCurrentDir.Text = labelCurrentDir.Text;
            labelCurrentDir.Visible = false;
            textBoxCurrentDir.Visible = true;
            textBoxCurrentDir.Focus();
            textBoxCurrentDir.Select( textBoxCurrentDir.Text.Length, 0 );
        }

        // 直接入力確定
        private void textBoxCurrentDir_KeyPress(object sender, KeyPressEventArgs e)
        {
            // Only Enter commits; other keys edit the text normally.
            if( e.KeyChar != '\r' )
            {
                return;
            }
            // Marked handled so the Enter character is not passed on to the text box.
            e.Handled = true;

            textBoxCurrentDir.Visible = false;
            labelCurrentDir.Visible = true;

            // Normalizes to a slash-wrapped path: "a\b" becomes "/a/b/", and an empty entry gives
            // "//", which becomes "/".
            var path = "/" + textBoxCurrentDir.Text.Replace( "\\", "/" ).Trim( '/' ) + "/";
            if( path == "//" )
            {
                path = "/";
            }

            bool noAccess = false;
            // When access is refused, the label keeps the previous path and the list is unchanged.
            var viewFileInfo = mFileClient.ChangeDirTo( path, out noAccess );
            if( noAccess )
            {
                MessageBoxUtil.ShowCenter( this, "アクセスできません。", Text, MessageBoxButtons.OK, MessageBoxIcon.Error );
                return;
            }

            listViewFiles.Items.Clear();
            listViewFiles.Items.Add( CreateListViewItem( ".." ) );
            foreach( var item in viewFileInfo )
            {
                listViewFiles.Items.Add( CreateListViewItem( item ) );
            }
            labelCurrentDir.Text = path;
        }

        // 直接入力キャンセル
        private void textBoxCurrentDir_Leave(object sender, EventArgs e)
        {
            // Leaving the box cancels the entry without navigating.
            textBoxCurrentDir.Visible = false;
            labelCurrentDir.Visible = true;
        }

        // 共有変更
        private void comboBoxShare_SelectedIndexChanged(object sender, EventArgs e)
        {
            try
            {
                // Switching shares returns the new share's root listing, so the path label resets
                // to "/".
                var viewFileInfo = mFileClient.ChangeShareNo( comboBoxShare.SelectedIndex );
                listViewFiles.Items.Clear();
                listViewFiles.Items.Add( CreateListViewItem( ".." ) );
                foreach( var item in viewFileInfo )
                {
                    listViewFiles.Items.Add( CreateListViewItem( item ) );
                }
                labelCurrentDir.Text = "/";
            }
            catch( Exception ex )
            {
                MessageBoxUtil.ShowCenter( this, ex.Message + "(" + ex.GetType().FullName + ")\r\n" + ex.StackTrace, Text, MessageBoxButtons.OK, MessageBoxIcon.Error );
            }
        }

        /// <summary>
        /// Shortens a scaled speed to at most five characters. Values of 1000 or more are truncated
        /// to whole numbers (1023.9 gives "1023"); smaller values are floored to four decimals and
        /// cut, e.g. 12.34567 gives "12.34" and 123.4 gives "123.4".
        /// </summary>
        private string DecToStr( decimal d )
        {
            if( d >= 1000 )
            {
                return ((int)d).ToString();
            }
            var s = (Decimal.Floor( d * 10000 ) / 10000).ToString( "F4" );
            // TrimEnd removes a dangling decimal point when the cut lands right after it.
            return s.Substring( 0, 5 ).TrimEnd( '.' );
        }

        /// <summary>
        /// Sets the block bar and the speed label from the running totals that the transfer
        /// callbacks report.
        /// </summary>
        private void ShowProgress( int nSavingBlockIdx, int nBlockCnt, long nTotalDownloadSize, long nTotalMsec )
        {
            if( nTotalMsec == 0)
            {
                // Avoids dividing by zero when the first block finishes within the same
                // millisecond.
                nTotalMsec = 1;
            }
            progressBarBlock.Value = 100 * nSavingBlockIdx / nBlockCnt;
            // Bytes per second; e.g. 5,242,880 bytes in 2000 ms give 2,621,440, which falls in the
            // M range: 2.5 becomes "2.500M".
            var bps = ( decimal )nTotalDownloadSize * 1000 / nTotalMsec;  // 1000 to sec
            var str =
                (
                    bps < 1024 ? "" + (int)bps :
                    bps < (decimal)1024 * 1024 ? DecToStr( bps / 1024 ) + "K" :
                    bps < (decimal)1024 * 1024 * 1024 ? DecToStr( bps / 1024 / 1024 ) + "M" : DecToStr( bps / 1024 / 1024 / 1024 ) + "G"
                );
            labelBps.Text = str + "バイト/秒";
        }

        /// <summary>
        /// Builds one list row: ".." has no image and no details; folders use image 0 with blank
        /// date and size; files show a date, a size in KB and an icon keyed by their lowercase
        /// extension.
        /// </summary>
        private ListViewItem CreateListViewItem( string strFileName, long nSize, DateTime? dtLastWriteTime, bool isDir    )
        {
            if( strFileName == ".." )
            {
                return new ListViewItem( new string[] { "..", "", "" } );
            }
            if( isDir )
            {
                return new ListViewItem( new string[] { strFileName, "", "" }, 0 );
            }

            // Example: "Report.PDF" gives ".pdf"; a name without an extension gives ".", and its
            // sample file is just "tmp".
            var ext = "." + Path.GetExtension( strFileName ).Trim( '.' ).ToLower();
            // Each extension's icon is fetched once, by creating an empty sample file such as
            // "Tmp/tmp.pdf" and asking Windows for its associated icon.
            if( !listViewFiles.SmallImageList.Images.ContainsKey( ext ) )
            {
                var tmpDir = Path.Combine( Application.StartupPath, "Tmp" );
                var tmpFilename = Path.Combine( tmpDir, "tmp" + ext.TrimEnd( '.' ) );
                if( !File.Exists( tmpFilename ) )
                {
                    File.Create( tmpFilename ).Dispose();
                }
                var icon = Icon.ExtractAssociatedIcon( tmpFilename );

                listViewFiles.SmallImageList.Images.Add( ext, icon );
            }

            // File rows need a date: a null value here throws InvalidOperationException.
            var strLastWriteTime = dtLastWriteTime.Value.ToString( "yyyy/MM/dd HH:mm" );
            // Rounds up to whole KB: 0 bytes gives "0KB", 1 byte gives "1KB", and 1,500,000 bytes
            // give "1,465KB".
            var strSize = ((nSize + 1023) / 1024).ToString( "#,0" ) + "KB";

            return new ListViewItem( new string[] { strFileName, strLastWriteTime, strSize }, ext );
        }
        /// <summary>
        /// Used for the ".." row, which returns before any date or size is read.
        /// </summary>
        private ListViewItem CreateListViewItem( string strFileName )  // ".." 用, Add時に キャストしなくて済む
        {
            return CreateListViewItem( strFileName, -1, null, false );
        }
        /// <summary>
        /// Unpacks one server listing entry into the general overload.
        /// </summary>
        private ListViewItem CreateListViewItem( FileClient.IViewFileInfo viewFileInfo )  // CreateListViewItem( string strFileName ) とオーバーロード
        {
            return CreateListViewItem( viewFileInfo.FileName, viewFileInfo.Size, viewFileInfo.LastWriteTime, viewFileInfo.IsDir );
        }

        /// <summary>
        /// Reloads the current folder by navigating again to the path in labelCurrentDir; when
        /// access is refused the old list stays.
        /// </summary>
        private void RenewFileList()
        {
            var strCurDir = labelCurrentDir.Text;
            var noAccess = false;
            var fi = mFileClient.ChangeDirTo( strCurDir, out noAccess );
            if( noAccess )
            {
                MessageBoxUtil.ShowCenter( this, "アクセスできません。", Text, MessageBoxButtons.OK, MessageBoxIcon.Error );
                return;
            }
            listViewFiles.Items.Clear();
            listViewFiles.Items.Add( CreateListViewItem( ".." ) );
            foreach( var item in fi )
            {
                listViewFiles.Items.Add( CreateListViewItem( item ) );
            }

        }

        /// <summary>
        /// Write-only switch used to lock the client buttons, including Start, for the length of an
        /// operation.
        /// </summary>
        private bool ClientButtonsEnable
        {
            set
            {
                buttonNewDir.Enabled = value;
                buttonDelete.Enabled = value;
                buttonUpload.Enabled = value;
                buttonDownload.Enabled = value;
                buttonStart.Enabled = value;
            }
        }

        /// <summary>
        /// Checks for name conflicts first: 1 from the first check means some files already exist
        /// on the server, and the question defaults to No. 1 from the second check, which allows
        /// overwriting, means the files still cannot be replaced.
        /// </summary>
        private void UploadFiles( string strBaseDir, ICollection<string> strFileNames )
        {
            var strTitle = Text;

            var ret = mFileClient.CheckUploadFiles( strBaseDir, strFileNames, false );
            if( ret == 1 ) // 上書き要求
            {
                var dlgResult = MessageBoxUtil.ShowCenter( this, "既に同じ名前のファイルが存在します。\r\n置き換えますか？", Text,
                    MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2 );
                if( dlgResult != DialogResult.Yes )
                {
                    return;
                }

                ret = mFileClient.CheckUploadFiles( strBaseDir, strFileNames, true );
                if( ret == 1 ) // サーバで読み取り専用で上書きできない
                {
                    MessageBoxUtil.ShowCenter( this, "ファイルを変更できません。", Text, MessageBoxButtons.OK, MessageBoxIcon.Error );
                    return;
                }
            }

            // The title shows "0/N" files completed; the calling handler restores it.
            Text = strTitle + " 0/" + strFileNames.Count + "ファイル完了。";
            progressBarFile.Value = 0;
            progressBarBlock.Value = 0;
            labelBps.Text = "";
Application.DoEvents();  // ないと progress bar表示が開始するときしか表示更新されない

            // The callbacks drive the same progress display as the download.
            mFileClient.Upload( strBaseDir, strFileNames, 
                ( nFileIdx, nFileCnt ) =>
                {
                    Text = strTitle + " " + nFileIdx + "/" + nFileCnt + "ファイル完了。";
                    progressBarFile.Value = nFileIdx * 100 / nFileCnt;
					Application.DoEvents();  // ないと progress bar表示が開始するときしか表示更新されない
                }, ( nSavingBlockIdx, nBlockCnt, nTotalUploadSize, nTotalMsec ) =>
                {
                    ShowProgress( nSavingBlockIdx, nBlockCnt, nTotalUploadSize, nTotalMsec );
					Application.DoEvents();  // ないと progress bar表示が開始するときしか表示更新されない
                }
            );

            // Reloads the folder so the uploaded files appear.
            RenewFileList();
        }
		
    }
}
