/*
 * Appends one timestamped line per exception, using the exception's full ToString text, to a log
 * file. Default writes Error.log in the application's base directory, and the lock serializes
 * writes through the same instance.
 */
using System;
using System.IO;

namespace Valsanex.Tool
{
    /// <summary>
    /// プログラムと同じフォルダのログファイルに追記する簡易ロガー
    /// </summary>
    public class SimpleLogger
    {
        public static readonly SimpleLogger Default = new SimpleLogger(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Error.log"));

        private string mFileName;

        public SimpleLogger(string strFileName)
        {
            mFileName = strFileName;
        }

        public void Error(Exception ex)
        {
            lock (this)
            {
                File.AppendAllText(mFileName, DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss") + " " + ex + Environment.NewLine);
            }
        }
    }
}
