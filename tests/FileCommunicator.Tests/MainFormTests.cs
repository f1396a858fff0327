/*
 * Tests that open the desktop MainForm as a real window, set its controls by name and press its
 * start button. They check server mode through network logins, client mode through the file list,
 * and IniFile lookups by key. The extern alias picks MainForm from the desktop assembly.
 */
extern alias desktop;

using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Valsanex.Tool;
using Xunit;
using MainForm = desktop::Valsanex.FileCommunicator.MainForm;

namespace FileCommunicator.Tests
{
    /// <summary>
    /// MainForm opened in a real window (run under Xvfb where there is no display).
    /// </summary>
    public class MainFormTests
    {
        static T Find<T>(Form form, string name) where T : Control
        {
            // Searches child controls at any depth; Single throws unless exactly one control has
            // the name.
            return (T)form.Controls.Find(name, true).Single();
        }

        /// <summary>
        /// Clicks the start button, closing and counting any dialog it opens.
        /// </summary>
        static int ClickStart(Form form)
        {
            // PerformClick runs synchronously, so a modal dialog it opens would block the test;
            // while that dialog's message loop runs, the timer closes every form other than the
            // main one, and the set counts each dialog once even if seen on several ticks.
            var dialogs = new HashSet<Form>();
            using (var timer = new Timer { Interval = 100 })
            {
                timer.Tick += (sender, e) =>
                {
                    foreach (var dialog in Application.OpenForms.Cast<Form>().Where(open => open != form).ToArray())
                    {
                        dialogs.Add(dialog);
                        dialog.Close();
                    }
                };
                timer.Start();
                // The timer is disposed after the click returns, so it cannot close forms opened
                // later.
                Find<Button>(form, "buttonStart").PerformClick();
            }
            return dialogs.Count;
        }

        [Fact]
        public void ServerModeServesItsUsersAndRefusesAMalformedUserLine()
        {
            var dir = TestServer.NewTempDir();
            var port = TestServer.FreePort();
            using (var form = new MainForm())
            {
                form.Show();
                Find<RadioButton>(form, "radioButtonServer").Checked = true;
                Find<TextBox>(form, "textBoxPort").Text = port.ToString();
                Find<TextBox>(form, "textBoxRootDir").Text = "Docs|" + dir;
                // Each line holds a user and password; the ro line carries ':readonly', and the
                // pairs match the user table in FileServerTests.
                Find<TextBox>(form, "textBoxUserInfo").Text = "user/pass\r\nro:readonly/pw";
                Assert.Equal(0, ClickStart(form));

                var client = TestServer.AssertUsersLogIn(port);
                Assert.Equal(new[] { "Docs" }, client.GetShareNames());

                // Clicked again before the user text is replaced, so the next click starts anew
                // and has to parse the malformed line.
                ClickStart(form);
                Find<TextBox>(form, "textBoxUserInfo").Text = "malformed";
                // A malformed line opens one dialog and leaves the button showing its start
                // caption.
                Assert.Equal(1, ClickStart(form));
                Assert.Equal("開始", Find<Button>(form, "buttonStart").Text);
            }
            Directory.Delete(dir, true);
        }

        [Fact]
        public void ClientModeListsTheSharedFiles()
        {
            using (var server = new TestServer())
            using (var form = new MainForm())
            {
                Directory.CreateDirectory(Path.Combine(server.Share(), "folder"));
                File.WriteAllText(Path.Combine(server.Share(), "file.txt"), "x");
                form.Show();
                Find<TextBox>(form, "textBoxPort").Text = server.Port.ToString();
                // Only the port is set; no dialog opens, and the list shows '..' first, then the
                // folder, then the file.
                Assert.Equal(0, ClickStart(form));

                var items = Find<ListView>(form, "listViewFiles").Items.Cast<ListViewItem>().Select(item => item.Text);
                Assert.Equal(new[] { "..", "folder", "file.txt" }, items);
            }
        }

        [Fact]
        public void IniFileGivesValuesByKey()
        {
            var path = Path.GetTempFileName();
            // Spaces around '=' are dropped, and a key that is absent gives null.
            File.WriteAllLines(path, new[] { "[MainForm]", "textBoxHost = server.example", "textBoxPort=4321" });
            var ini = new IniFile(path);
            Assert.Equal("server.example", ini.GetValue("textBoxHost"));
            Assert.Equal("4321", ini.GetValue("textBoxPort"));
            Assert.Null(ini.GetValue("textBoxRootDir"));
            File.Delete(path);
        }
    }
}
