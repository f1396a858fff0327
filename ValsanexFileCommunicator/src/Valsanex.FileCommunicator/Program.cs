/*
 * Starts the desktop program by running MainForm on an STA thread, and provides JoinString, an
 * extension that joins strings with a separator.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

namespace Valsanex.FileCommunicator
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new MainForm());
        }

        /// <summary>
        /// An empty sequence gives an empty string.
        /// </summary>
        public static string JoinString(this IEnumerable<string> list, string stSeparator)
        {
            return String.Join(stSeparator, list.ToArray());
        }
    }
}
