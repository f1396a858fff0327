/*
 * Answers a download-listing request by expanding the chosen entries of the session's current
 * listing into file paths relative to the current folder. It also collects the empty folders under
 * any chosen folder and records a size and a group for each file on the session. DownFileNames and
 * DownFileProps are filled in step by index, so later requests can look up file i in both. Each
 * call clears and rebuilds them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Text;

namespace Valsanex.FileCommunicator
{
    public partial class FileServer
    {
        /// <summary>
        /// 選択されたファイル/フォルダからダウンロードするファイルと空フォルダを求める
        /// </summary>
        /// <remarks>
        /// 応答: ファイル名 (カレントフォルダからの相対パス) を ";" 区切り、"\n"、空フォルダ名を ";" 区切り。
        /// ブロックより小さいファイルは合計がブロック以内のグループにまとめ、
        /// グループの先頭 (親) には "**"、それ以外のメンバには "*" を付ける。
        /// </remarks>
        private byte[] GetDownloadFileNames(byte[] reqBytes)
        {
            // The request holds the session id from byte 1, the index count at byte 5, then that
            // many 4-byte indices into session.FileNames starting at byte 9.
            var nSessionId = CheckSessionId(reqBytes, 1);
            var session = mSessionDict[nSessionId];

            var nFileIdxCnt = BitConverter.ToInt32(reqBytes, 5);
            var emptyDirNames = new List<string>();
            session.DownFileNames.Clear();
            session.DownFileProps.Clear();
            for (int i = 0; i < nFileIdxCnt; i++)
            {
                // Only the part before the first '|' is the name; a name wrapped in '<' and '>' is
                // a folder, and anything else is added as a single file.
                var strName = session.FileNames[BitConverter.ToInt32(reqBytes, 9 + 4 * i)].Split('|')[0];
                if (!strName.StartsWith("<"))
                {
                    session.DownFileNames.Add(strName);
                    continue;
                }

                strName = strName.Trim('<', '>');
                string strDirFullName = Path.Combine(session.CurrentDir, strName);
                // Strips the folder's full path and prepends the folder name, so
                // CurrentDir/x/sub/y.txt under chosen folder x becomes x/sub/y.txt, and the folder
                // itself maps to just x.
                Func<string, string> toDownName = (fullName) =>
                    Path.Combine(strName, fullName.Substring(strDirFullName.Length).TrimStart(Path.DirectorySeparatorChar));

                session.DownFileNames.AddRange(Directory.GetFiles(strDirFullName, "*", SearchOption.AllDirectories).Select(toDownName));
                // The chosen folder itself is included so that selecting an empty folder still
                // reports it; a folder counts as empty only when it holds no files and no
                // subfolders.
                emptyDirNames.AddRange(new[] { strDirFullName }
                    .Concat(Directory.GetDirectories(strDirFullName, "*", SearchOption.AllDirectories))
                    .Where((dir) => !Directory.EnumerateFileSystemEntries(dir).Any())
                    .Select(toDownName));
            }

            var downNames = new List<string>();
            int nGroup = -1;
            long nGroupSize = 0;
            for (int i = 0; i < session.DownFileNames.Count; i++)
            {
                // GetDownFullName(i) reads DownFileNames, so every name must be in place before
                // this loop starts.
                var prop = new SessionInfo.DownFileProp() { Size = new FileInfo(session.GetDownFullName(i)).Length, Group = -1 };
                // Files at or above BLOCK_SIZE stay in group -1 and get no mark; smaller ones are
                // packed greedily in order, e.g. with a block of 1000 and sizes 300, 500, 400 the
                // 300 opens group 0 as parent, the 500 joins (800), and the 400 would make 1200 so
                // it opens group 1; a large file in between does not close the current group, and
                // an exact fill is allowed.
                if (prop.Size < BLOCK_SIZE)
                {
                    if (nGroup < 0 || nGroupSize + prop.Size > BLOCK_SIZE)
                    {
                        nGroup++;
                        nGroupSize = 0;
                        prop.GroupParent = true;
                    }
                    nGroupSize += prop.Size;
                    prop.Group = nGroup;
                }
                session.DownFileProps.Add(prop);
                downNames.Add(session.DownFileNames[i] + (prop.GroupParent ? "**" : prop.Group >= 0 ? "*" : ""));
            }

            return Encoding.UTF8.GetBytes(Program.JoinString(downNames, ";") + "\n" + Program.JoinString(emptyDirNames, ";"));
        }
    }
}
