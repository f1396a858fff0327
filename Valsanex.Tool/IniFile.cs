/*
 * Loads key=value lines from a file once, at construction, into a dictionary for lookups; a
 * missing file leaves it empty, so every lookup returns null.
 */
using System.Collections.Generic;
using System.IO;

namespace Valsanex.Tool
{
    /// <summary>
    /// key=value 形式の ini ファイル (セクションは区別しない)
    /// </summary>
    public class IniFile
    {
        private Dictionary<string, string> mValues = new Dictionary<string, string>();

        public IniFile(string strFileName)
        {
            if (!File.Exists(strFileName))
                return;

            foreach (var line in File.ReadAllLines(strFileName))
            {
                var nSepIdx = line.IndexOf('=');
                // Splits at the first '=', so values may contain '='. Lines without '=' or with an
                // empty key are skipped, and a repeated key keeps its last value.
                if (nSepIdx > 0)
                    mValues[line.Substring(0, nSepIdx).Trim()] = line.Substring(nSepIdx + 1).Trim();
            }
        }

        /// <summary>
        /// key の値。無ければ null
        /// </summary>
        public string GetValue(string key)
        {
            string value;
            return mValues.TryGetValue(key, out value) ? value : null;
        }
    }
}
