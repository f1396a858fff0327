/*
 * Serves a file-sharing protocol through a compressing TCP server. Each request is a byte array
 * whose first byte selects a command, and the handler returns a byte array reply. A client first
 * gets a session id, which may need a user/password check. Every later request carries that id at
 * offset 1, and CheckSessionId checks it against mSessionDict. Each session keeps a current share,
 * a current directory and a cached listing in FileNames that SetCurrentDir rebuilds, and many
 * commands pick entries by their index in that listing. Downloads are read in 1 MB blocks, while
 * uploads are announced first and then written block by block in index order.
 */
using Valsanex.Tool.Net;
using Valsanex.Tool;
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace Valsanex.FileCommunicator
{
    public partial class FileServer : IDisposable
    {
        /// <summary>
        /// Size of one transfer block: ReadBlock seeks to index times this value, and
        /// GetDownloadBlockCnt divides the file length by it.
        /// </summary>
        const int BLOCK_SIZE = 1024 * 1024; // 1MB
        /// <summary>
        /// Number of distinct session ids made at start-up. After this many logins, GetNewSessionId
        /// wraps and reuses the oldest id, which drops the session that held it.
        /// </summary>
        const int SESSION_SIZE = 100000;

        ZipTcpServerEx mServer;

        /// <summary>
        /// Live sessions keyed by id. An entry is replaced when the ring in mSessionIdArr hands out
        /// its id again.
        /// </summary>
        Dictionary<int, SessionInfo> mSessionDict = new Dictionary<int, SessionInfo>();
        /// <summary>
        /// Pre-generated random, non-negative, non-zero, distinct ids, handed out in array order as
        /// a ring.
        /// </summary>
        int[] mSessionIdArr;
        /// <summary>
        /// Next position in mSessionIdArr to hand out; it wraps to 0 at the end.
        /// </summary>
        int mNextSessionIdIdx;
        /// <summary>
        /// Share names and top directories share the same index, so share number N uses
        /// mShareNames[N] and mServerTopDirArr[N].
        /// </summary>
        string[] mShareNames;
        string[] mServerTopDirArr;
        /// <summary>
        /// Login table keyed by user id. When it is null or empty, GetNewSessionId accepts any
        /// request and gives the session write access.
        /// </summary>
        Dictionary<string, UserInfo> mUserInfoDict;

        public FileServer(int nPort, string[] strShareNames, string[] strServerTopDirArr, Dictionary<string, UserInfo> userInfoDict)
        {
            // Dispatches on the command byte req[0]. Any exception is logged and then rethrown to
            // the base server. A command byte with no matching case gets a null reply.
            mServer = new ZipTcpServerEx(nPort, (req) =>
            {
                try
                {
                    switch ((FileClient.Command)req[0])
                    {
                        case FileClient.Command.GetNewSessionId: return GetNewSessionId(req);
                        case FileClient.Command.GetShareNames: return GetShareNames(req);
                        case FileClient.Command.ChangeShareNo: return ChangeShareNo(req);
                        case FileClient.Command.GetFileNames: return GetFileNames(req);
                        case FileClient.Command.ChangeDir: return ChangeDir(req);
                        case FileClient.Command.ChangeDirTo: return ChangeDirTo(req);
                        case FileClient.Command.GetDownloadFileNames: return GetDownloadFileNames(req);
                        case FileClient.Command.GetDownloadBlockCnt: return GetDownloadBlockCnt(req);
                        case FileClient.Command.GetDownloadBlockData: return GetDownloadBlockData(req);
                        case FileClient.Command.GetDownloadGroupData: return GetDownloadGroupData(req);
                        case FileClient.Command.CheckUploadFiles: return CheckUploadFiles(req);
                        case FileClient.Command.SetUploadFileName: return SetUploadFileName(req);
                        case FileClient.Command.SetUploadBlockData: return SetUploadBlockData(req);
                        case FileClient.Command.DeleteFile: return DeleteFile(req);
                        case FileClient.Command.CreateDir: return CreateDir(req);
                        case FileClient.Command.Rename: return Rename(req);
                    }
                }
                catch(Exception ex)
                {
                    SimpleLogger.Default.Error(ex);
                    throw;
                }
                return null;
            });

            // Blank share names get defaults, so index 0 becomes "Main" and index 2 becomes
            // "Sub2". The loop writes into the caller's array, which therefore sees the defaults
            // too.
            mShareNames = strShareNames;
            for(int i = 0; i < mShareNames.Length; i++)
            {
                if (string.IsNullOrEmpty(mShareNames[i]))
                    mShareNames[i] = (i == 0) ? "Main" : "Sub" + i; 
            }

            mServerTopDirArr = strServerTopDirArr;

            mUserInfoDict = userInfoDict;

            // Fills the set with SESSION_SIZE distinct values from a cryptographic generator.
            // Masking with int.MaxValue clears the sign bit, so every value is non-negative, and 0
            // is rejected.
            HashSet<int> randHashSet = new HashSet<int>();
            using (RandomNumberGenerator rand = RandomNumberGenerator.Create())
            {
                byte[] randBytes = new byte[4];
                while (randHashSet.Count < SESSION_SIZE)
                {
                    rand.GetBytes(randBytes);
                    var nVal = BitConverter.ToInt32(randBytes, 0) & int.MaxValue;
                    if (nVal != 0 && !randHashSet.Contains(nVal))
                        randHashSet.Add(nVal);
                }
            }
            mSessionIdArr = randHashSet.ToArray();
        }

        /// <summary>
        /// Request layout: command byte, a 4-byte length at offset 1, then that many UTF-8 bytes of
        /// "user/password". The reply is 5 bytes holding the id and a read-only flag, or the 4
        /// bytes of -1 when the login fails.
        /// </summary>
        private byte[] GetNewSessionId(byte[] reqBytes)
        {
            var nUserInfoLen = BitConverter.ToInt32(reqBytes, 1);
            string strUserInfo = "";
            if (nUserInfoLen > 0)
                strUserInfo = Encoding.UTF8.GetString(reqBytes, 5, nUserInfoLen);

            bool isReadOnly = false;
            if (mUserInfoDict != null && mUserInfoDict.Count > 0)
            {
                var nSepIdx = strUserInfo.IndexOf("/");
                // Rejects a missing separator or an empty user or password part. For example,
                // "/pw" gives index 0 and "bob/" gives index Length-1.
                if (nSepIdx < 0 || nSepIdx == 0 || nSepIdx == strUserInfo.Length - 1)
                    return BitConverter.GetBytes(-1);

                // The text is split at the first slash, so the password may itself contain '/'.
                string strUserID = strUserInfo.Substring(0, nSepIdx);
                string strUserPassword = strUserInfo.Substring(nSepIdx + 1);

                if (!mUserInfoDict.ContainsKey(strUserID) || mUserInfoDict[strUserID].Password != strUserPassword)
                    return BitConverter.GetBytes(-1);

                isReadOnly = mUserInfoDict[strUserID].IsReadOnly;
            }

            // Takes the next id from the ring. Remove comes first because Dictionary.Add throws if
            // an older session still holds the same id.
            int nSessionId = mSessionIdArr[mNextSessionIdIdx];
            mSessionDict.Remove(nSessionId);
            mSessionDict.Add(nSessionId, new SessionInfo() { IsReadOnly = isReadOnly });
            mNextSessionIdIdx++;
            if (mNextSessionIdIdx >= mSessionIdArr.Length)
                mNextSessionIdIdx = 0;

            // A new session starts in share 0's top directory with its listing loaded, which
            // matches the default CurrentShareNo of 0.
            SetCurrentDir(nSessionId, mServerTopDirArr[0]);

            byte[] idBytes = new byte[5];
            Array.Copy(BitConverter.GetBytes(nSessionId), 0, idBytes, 0, 4);
            idBytes[4] = (byte)(isReadOnly ? 1 : 0);
            return idBytes;
        }

        /// <summary>
        /// Only needs a valid session. The reply is the share names joined by ';' and encoded as
        /// UTF-8.
        /// </summary>
        private byte[] GetShareNames(byte[] reqBytes)
        {
            CheckSessionId(reqBytes, 1);
            string strShareNames = Program.JoinString(mShareNames, ";");
            return Encoding.UTF8.GetBytes(strShareNames);
        }

        /// <summary>
        /// Switches the session to share nShareNo, read from offset 5, and returns that share's
        /// top-level listing. The path is normalised to end in exactly one separator, so
        /// "D:\data\\" becomes "D:\data\".
        /// </summary>
        private byte[] ChangeShareNo(byte[] reqBytes)
        {
            var nSessionId = CheckSessionId(reqBytes, 1);
            int nShareNo = BitConverter.ToInt32(reqBytes, 5);

            // An out-of-range share number throws here at the array access, before the session
            // state is touched.
            SetCurrentDir(nSessionId, mServerTopDirArr[nShareNo].TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar);
            mSessionDict[nSessionId].CurrentShareNo = nShareNo;

            var strFileNames = Program.JoinString(mSessionDict[nSessionId].FileNames, ";");
            return Encoding.UTF8.GetBytes(strFileNames);
        }

        /// <summary>
        /// Returns the cached listing without reading the disk again. Folder entries look like
        /// "&lt;dir&gt;" and file entries like "name|size|ticks", all joined by ';'.
        /// </summary>
        private byte[] GetFileNames(byte[] reqBytes)
        {
            var nSessionId = CheckSessionId(reqBytes, 1);
            var strFileNames = Program.JoinString(mSessionDict[nSessionId].FileNames, ";");
            return Encoding.UTF8.GetBytes(strFileNames);
        }

        /// <summary>
        /// Moves into listing entry nIdx, or to the parent when nIdx is negative. The reply is the
        /// new listing, or the text &lt;&lt;&lt;NG&gt;&gt;&gt; when the move is refused.
        /// </summary>
        private byte[] ChangeDir(byte[] reqBytes)
        {
            var nSessionId = CheckSessionId(reqBytes, 1);
            int nIdx = BitConverter.ToInt32(reqBytes, 5);

            string strNewDir = null;

            if (nIdx < 0) // Go to parent directory
            {
                // A current directory that ends in ':' after trailing backslashes are trimmed is a
                // drive root such as "C:\", so there is nowhere to go up to.
                if (mSessionDict[nSessionId].CurrentDir.TrimEnd('\\').EndsWith(":"))
                    return Encoding.UTF8.GetBytes("<<<NG>>>");
                else
                    strNewDir = Path.GetDirectoryName(mSessionDict[nSessionId].CurrentDir);
            }
            else
            {
                // Folder entries are stored as "<name>", so trimming the brackets gives the folder
                // name. A file entry keeps its "|size|ticks" suffix and then fails the
                // Directory.Exists check below.
                var strName = mSessionDict[nSessionId].FileNames[nIdx].Trim('<', '>');
                strNewDir = Path.Combine(mSessionDict[nSessionId].CurrentDir, strName);
            }

            // The new path must start with the current share's top directory, compared as text
            // with the trailing separator removed.
            if (!strNewDir.StartsWith(mServerTopDirArr[mSessionDict[nSessionId].CurrentShareNo].TrimEnd(Path.DirectorySeparatorChar)))
                return Encoding.UTF8.GetBytes("<<<NG>>>");

            if (!Directory.Exists(strNewDir))
                return Encoding.UTF8.GetBytes("<<<NG>>>");

            // Any path that contains "..", even one that passed the checks above, is refused.
            if (strNewDir.Contains(".."))
                return Encoding.UTF8.GetBytes("<<<NG>>>");

            SetCurrentDir(nSessionId, strNewDir);

            var strFileNames = Program.JoinString(mSessionDict[nSessionId].FileNames, ";");
            return Encoding.UTF8.GetBytes(strFileNames);
        }

        /// <summary>
        /// Jumps to a share-relative path given as UTF-8 text with '/' separators; its length is at
        /// offset 5 and its bytes start at offset 9. For example, "/a/b/" under the top directory
        /// "C:\share" becomes "C:\share\a\b".
        /// </summary>
        private byte[] ChangeDirTo(byte[] reqBytes)
        {
            var nSessionId = CheckSessionId(reqBytes, 1);
            int nPathLen = BitConverter.ToInt32(reqBytes, 5);
            var strDestPath = Encoding.UTF8.GetString(reqBytes, 9, nPathLen);
            var strBaseDir = mServerTopDirArr[mSessionDict[nSessionId].CurrentShareNo].TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar; // "C:\"
            var strNewDir = Path.Combine(strBaseDir, strDestPath.Trim('/').Replace('/', Path.DirectorySeparatorChar));

            // IsInShare resolves the path with GetFullPath before comparing, so only a directory
            // at or under the current share's top is accepted.
            if (!Directory.Exists(strNewDir) || !IsInShare(nSessionId, strNewDir))
                return Encoding.UTF8.GetBytes("<<<NG>>>");

            if (strNewDir.Contains(".."))
                return Encoding.UTF8.GetBytes("<<<NG>>>");

            // Refuses any path segment made only of spaces, either between two backslashes or at
            // the end, such as "C:\share\  \x" or "C:\share\ ".
            if (Regex.IsMatch(strNewDir, @"\\[ ]+\\") || Regex.IsMatch(strNewDir, @"\\[ ]+$"))
                return Encoding.UTF8.GetBytes("<<<NG>>>");

            SetCurrentDir(nSessionId, strNewDir);

            var strFileNames = Program.JoinString(mSessionDict[nSessionId].FileNames, ";");
            return Encoding.UTF8.GetBytes(strFileNames);
        }

        /// <summary>
        /// Counts the 1 MB blocks in download entry nFileIdx, rounding up. A 2,500,000-byte file
        /// gives 2,500,000 / 1,048,576 ≈ 2.38, so 3 blocks, and an empty file gives 0.
        /// </summary>
        private byte[] GetDownloadBlockCnt(byte[] reqBytes)
        {
            var nSessionId = CheckSessionId(reqBytes, 1);

            int nFileIdx = BitConverter.ToInt32(reqBytes, 5);

            string fileName = mSessionDict[nSessionId].GetDownFullName(nFileIdx);

            long fileSize = new FileInfo(fileName).Length;
            int nCnt = (int)decimal.Ceiling((decimal)fileSize / BLOCK_SIZE);

            return BitConverter.GetBytes(nCnt);
        }

        /// <summary>
        /// Returns block nBlockIdx (offset 9) of download entry nFileIdx (offset 5). The file is
        /// opened per request with read sharing, and the final block comes back shorter than
        /// BLOCK_SIZE.
        /// </summary>
        private byte[] GetDownloadBlockData(byte[] reqBytes)
        {
            var nSessionId = CheckSessionId(reqBytes, 1);

            int nFileIdx = BitConverter.ToInt32(reqBytes, 5);
            int nBlockIdx = BitConverter.ToInt32(reqBytes, 9);

            byte[] buffer = null;

            string fileName = mSessionDict[nSessionId].GetDownFullName(nFileIdx);
            using (FileStream stream = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                buffer = ReadBlock(stream, nBlockIdx);
            }

            return buffer;
        }

        /// <summary>
        /// Returns, in one reply, the first block of every download entry whose Group equals that
        /// of nFileIdx, including nFileIdx itself.
        /// </summary>
        private byte[] GetDownloadGroupData(byte[] reqBytes)
        {
            var nSessionId = CheckSessionId(reqBytes, 1);

            int nFileIdx = BitConverter.ToInt32(reqBytes, 5);

            int nGroup = mSessionDict[nSessionId].DownFileProps[nFileIdx].Group;
            List<int> groupFileIdxList = new List<int>();
            for (int i = 0; i < mSessionDict[nSessionId].DownFileProps.Count; i++)
            {
                var prop = mSessionDict[nSessionId].DownFileProps[i];
                if (prop.Group == nGroup)
                    groupFileIdxList.Add(i);
            }

            List<byte[]> groupFileDataList = new List<byte[]>();
            foreach (var nGroupFileIdx in groupFileIdxList)
            {
                string fileName = mSessionDict[nSessionId].GetDownFullName(nGroupFileIdx);
                using (FileStream stream = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    groupFileDataList.Add(ReadBlock(stream, 0));
                }
            }

            // Reply layout: a count, then for each file its index, its data length and its data.
            // Two files of 10 and 20 bytes need 4 + 2*4 + 2*4 + 30 = 50 bytes. Only block 0 is
            // read, so a file larger than BLOCK_SIZE contributes just its first 1,048,576 bytes.
            byte[] buffer = new byte[4 + 4 * groupFileIdxList.Count + 4 * groupFileDataList.Count +
                                     groupFileDataList.Sum((bytes) => bytes.Length)];
            int nPos = 0;

            Array.Copy(BitConverter.GetBytes(groupFileIdxList.Count), 0, buffer, nPos, 4);
            nPos += 4;
            for (int i = 0; i < groupFileIdxList.Count; i++)
            {
                Array.Copy(BitConverter.GetBytes(groupFileIdxList[i]), 0, buffer, nPos, 4);
                nPos += 4;

                Array.Copy(BitConverter.GetBytes(groupFileDataList[i].Length), 0, buffer, nPos, 4);
                nPos += 4;

                Array.Copy(groupFileDataList[i], 0, buffer, nPos, groupFileDataList[i].Length);
                nPos += groupFileDataList[i].Length;
            }

            return buffer;
        }

        /// <summary>
        /// Prepares upload targets as empty files in the current directory. The ';'-separated names
        /// (length at offset 5, text from offset 9) may start with "overwrite:". Reply 0 means
        /// every name was prepared. Reply 1 means an existing file was found without overwrite, or
        /// it could not be deleted. A name outside the share throws ServerException(-2).
        /// </summary>
        private byte[] CheckUploadFiles(byte[] reqBytes)
        {
            var nSessionId = CheckSessionId(reqBytes, 1, checkWritable: true);

            int nFilesLen = BitConverter.ToInt32(reqBytes, 5);
            var strFileNames = Encoding.UTF8.GetString(reqBytes, 9, nFilesLen);

            var bOverWrite = strFileNames.StartsWith("overwrite:");
            if (bOverWrite)
                strFileNames = strFileNames.Substring("overwrite:".Length);

            var fileNames = strFileNames.Split(';');

            // Names are handled one at a time, so on a reply of 1 the earlier names have already
            // been created or deleted. A name listed twice without overwrite returns 1 on its
            // second pass, because the first pass created it.
            foreach (var fileName in fileNames)
            {
                string fullName = Path.Combine(mSessionDict[nSessionId].CurrentDir, fileName);
                if (!IsInShare(nSessionId, fullName))
                    throw new ZipTcpServer.ServerException(-2);

                if (File.Exists(fullName))
                {
                    if (bOverWrite)
                    {
                        try
                        {
                            File.Delete(fullName);
                        }
                        catch
                        {
                            return BitConverter.GetBytes(1);
                        }
                    }
                    else
                        return BitConverter.GetBytes(1);
                }

                // Missing parent folders are created, so a name such as "sub\x.txt" works even
                // when sub does not exist yet.
                string dirName = Path.GetDirectoryName(fullName);
                if (!Directory.Exists(dirName))
                    Directory.CreateDirectory(dirName);

                // Creates the empty file that SetUploadBlockData later appends to. CreateNew
                // throws if the file exists by this point.
                new FileStream(fullName, FileMode.CreateNew, FileAccess.Write, FileShare.Read).Dispose();
            }

            return BitConverter.GetBytes(0);
        }

        /// <summary>
        /// Starts one file's upload. It stores the name (length at offset 5, UTF-8 from offset 9),
        /// allocates one slot per expected block and resets the write position. The file itself is
        /// not touched here. Later blocks are appended to whatever the file already holds, which
        /// after CheckUploadFiles is nothing.
        /// </summary>
        private byte[] SetUploadFileName(byte[] reqBytes)
        {
            var nSessionId = CheckSessionId(reqBytes, 1, checkWritable: true);

            int nFileNameLen = BitConverter.ToInt32(reqBytes, 5);
            var strFileName = Encoding.UTF8.GetString(reqBytes, 9, nFileNameLen);
            // The block count sits right after the name bytes, so its offset depends on the name
            // length; a 10-byte name puts it at offset 19.
            int nBlockCnt = BitConverter.ToInt32(reqBytes, 9 + nFileNameLen);

            mSessionDict[nSessionId].UploadFileName = strFileName;
            mSessionDict[nSessionId].UploadBuffer = new byte[nBlockCnt][];
            mSessionDict[nSessionId].UploadSavingIdx = 0;

            return BitConverter.GetBytes(0);
        }

        /// <summary>
        /// Stores block nBlockIdx (offset 5) of nBufferLen bytes (offset 9, data from offset 13),
        /// then appends every consecutive stored block from UploadSavingIdx onward. Blocks may
        /// arrive out of order: if 3 blocks arrive as 1, 0, 2, the first call writes nothing, the
        /// second writes blocks 0 and 1, and the third writes block 2.
        /// </summary>
        private byte[] SetUploadBlockData(byte[] reqBytes)
        {
            var nSessionId = CheckSessionId(reqBytes, 1, checkWritable: true);

            int nBlockIdx = BitConverter.ToInt32(reqBytes, 5);
            int nBufferLen = BitConverter.ToInt32(reqBytes, 9);

            Byte[] buffer = new byte[nBufferLen];
            Array.Copy(reqBytes, 13, buffer, 0, buffer.Length);

            mSessionDict[nSessionId].UploadBuffer[nBlockIdx] = buffer;

            // Write File
            lock (mSessionDict[nSessionId])
            {
                FileStream uploadFileStream = null;
                try
                {
                    // Inside the session lock, only one request at a time runs this write pass for
                    // the session, so each block is appended once and in index order.
                    int nblockCnt = mSessionDict[nSessionId].UploadBuffer.Length;
                    int nStartIdx = mSessionDict[nSessionId].UploadSavingIdx;
                    string strPath = Path.Combine(mSessionDict[nSessionId].CurrentDir,
                                                  mSessionDict[nSessionId].UploadFileName);
                    // The target path is checked against the share on every pass, before anything
                    // is written.
                    if (!IsInShare(nSessionId, strPath))
                        throw new ZipTcpServer.ServerException(-2);

                    for (int i = nStartIdx; i < nblockCnt; i++)
                    {
                        var uploadBuffer = mSessionDict[nSessionId].UploadBuffer[i];
                        // Stops at the first missing block. Later blocks stay buffered until
                        // another call fills the gap.
                        if (uploadBuffer == null)
                            break;

                        // The file is opened in Append mode, and only once at least one block is
                        // ready to write.
                        if (uploadFileStream == null)
                            uploadFileStream = new FileStream(strPath, FileMode.Append, FileAccess.Write, FileShare.Read);

                        uploadFileStream.Write(uploadBuffer, 0, uploadBuffer.Length);
                        // Clearing the slot frees its memory, and moving UploadSavingIdx past it
                        // lets the next pass resume here.
                        mSessionDict[nSessionId].UploadBuffer[i] = null;
                        mSessionDict[nSessionId].UploadSavingIdx++;
                    }
                }
                finally
                {
                    if (uploadFileStream != null)
                        uploadFileStream.Dispose();
                }
            }

            return BitConverter.GetBytes(0);
        }


        /// <summary>
        /// Deletes listing entries by index: a count at offset 5, then that many 4-byte indexes
        /// from offset 9. Folders are removed with their contents, and files by the name before the
        /// first '|'. The reply is 1 at the first failure, with earlier deletions already done. The
        /// cached listing is not rebuilt here, so its indexes still name the removed entries until
        /// the next directory change.
        /// </summary>
        private byte[] DeleteFile(byte[] reqBytes)
        {
            var nSessionId = CheckSessionId(reqBytes, 1, checkWritable: true);

            var nFileIdxCnt = BitConverter.ToInt32(reqBytes, 5);
            List<int> nFileIdxList = new List<int>();
            for (int i = 0; i < nFileIdxCnt; i ++)
                nFileIdxList.Add(BitConverter.ToInt32(reqBytes, 9 + 4 * i));

            foreach (var nFileIdx in nFileIdxList)
            {
                // Splits on '|' first and then trims the brackets, so the folder entry "<docs>"
                // gives "docs" and "a.txt|12|99" gives "a.txt".
                var fileName = mSessionDict[nSessionId].FileNames[nFileIdx].Split('|')[0];
                string fullName = Path.Combine(mSessionDict[nSessionId].CurrentDir, fileName.Trim('<', '>'));
                try
                {
                    if (fileName.StartsWith("<"))
                        Directory.Delete(fullName, true);
                    else
                        File.Delete(fullName);
                }
                catch
                {
                    return BitConverter.GetBytes(1);
                }
            }

            return BitConverter.GetBytes(0);
        }

        /// <summary>
        /// Creates each ';'-separated folder name (length at offset 5, text from offset 9) under
        /// the current directory, along with any intermediate folders. Existing folders are
        /// skipped. The reply is 1 at the first name that is outside the share or fails, with
        /// earlier folders already created, and 0 otherwise.
        /// </summary>
        private byte[] CreateDir(byte[] reqBytes)
        {
            var nSessionId = CheckSessionId(reqBytes, 1, checkWritable: true);

            int nFolderNameLen = BitConverter.ToInt32(reqBytes, 5);
            var strFolderName = Encoding.UTF8.GetString(reqBytes, 9, nFolderNameLen);

            var folderNames = strFolderName.Split(';');

            foreach (var folderName in folderNames)
            {
                string fullName = Path.Combine(mSessionDict[nSessionId].CurrentDir, folderName);
                if (!IsInShare(nSessionId, fullName))
                    return BitConverter.GetBytes(1);

                if (!Directory.Exists(fullName))
                {
                    try
                    {
                        Directory.CreateDirectory(fullName);
                    }
                    catch
                    {
                        return BitConverter.GetBytes(1);
                    }
                }
            }

            return BitConverter.GetBytes(0);
        }

        /// <summary>
        /// Renames listing entry nFileIdx (offset 5) to a new name (length at offset 9, text from
        /// offset 13) in the current directory and updates that cached entry in place. Replies: 0
        /// done, 1 outside the share or the move failed, 2 the target name is already taken.
        /// </summary>
        private byte[] Rename(byte[] reqBytes)
        {
            var nSessionId = CheckSessionId(reqBytes, 1, checkWritable: true);

            int nFileIdx = BitConverter.ToInt32(reqBytes, 5);
            int nNewNameLen = BitConverter.ToInt32(reqBytes, 9);
            var strNewName = Encoding.UTF8.GetString(reqBytes, 13, nNewNameLen);

            bool bIsFolder = mSessionDict[nSessionId].FileNames[nFileIdx].StartsWith("<");
            string strCurFullName = mSessionDict[nSessionId].GetFullName(nFileIdx);
            string strNewFullName = Path.Combine(mSessionDict[nSessionId].CurrentDir, strNewName);
            if (!IsInShare(nSessionId, strNewFullName))
                return BitConverter.GetBytes(1);

            if (bIsFolder)
            {
                // For a folder, only an existing folder of that name returns 2. Any other clash
                // makes Directory.Move throw, which gives 1.
                if (Directory.Exists(strNewFullName))
                    return BitConverter.GetBytes(2);

                try
                {
                    Directory.Move(strCurFullName, strNewFullName);
                    // The updated entry keeps the "<name>" format, so later index-based commands
                    // see the new folder name.
                    mSessionDict[nSessionId].FileNames[nFileIdx] = "<" + strNewName + ">";
                }
                catch
                {
                    return BitConverter.GetBytes(1);
                }
            }
            else
            {
                if (File.Exists(strNewFullName))
                    return BitConverter.GetBytes(2);

                try
                {
                    File.Move(strCurFullName, strNewFullName);
                    var info = new FileInfo(strNewFullName);
                    // The file entry is rebuilt from the moved file's name, length and last-write
                    // ticks, in the same "name|size|ticks" format that SetCurrentDir uses.
                    mSessionDict[nSessionId].FileNames[nFileIdx] = info.Name + "|" + info.Length + "|" + info.LastWriteTime.Ticks;
                }
                catch
                {
                    return BitConverter.GetBytes(1);
                }
            }

            return BitConverter.GetBytes(0);

        }

        /// <summary>
        /// Seeks to nBlockIdx * BLOCK_SIZE. The cast to long stops the offset from overflowing
        /// beyond 2 GB: block 3000 starts at 3,145,728,000.
        /// </summary>
        private byte[] ReadBlock(FileStream stream, int nBlockIdx)
        {
            stream.Seek((long)nBlockIdx * BLOCK_SIZE, SeekOrigin.Begin);
            Byte[] buffer = new byte[BLOCK_SIZE];
            int nreadBytes = stream.Read(buffer, 0, buffer.Length);
            // A full read returns the 1 MB buffer unchanged. A shorter read is copied into an
            // array of exactly nreadBytes, which is empty when the block lies beyond the end of
            // the file.
            if (nreadBytes == buffer.Length) return buffer;

            byte[] ret = new byte[nreadBytes];
            Array.Copy(buffer, ret, nreadBytes);
            return ret;
        }

        /// <summary>
        /// Reads the 4-byte id at nIdx and returns it if that session exists. An unknown id throws
        /// ServerException(-2), and so does a read-only session when checkWritable is set.
        /// </summary>
        private int CheckSessionId(byte[] reqBytes, int nIdx, bool checkWritable = false)
        {
            int nSessionId = BitConverter.ToInt32(reqBytes, nIdx);
            if (!mSessionDict.ContainsKey(nSessionId))
                throw new ZipTcpServer.ServerException(-2);

            if (checkWritable && mSessionDict[nSessionId].IsReadOnly)
                throw new ZipTcpServer.ServerException(-2);

            return nSessionId;
        }

        /// <summary>
        /// Sets the directory and rebuilds the cached listing, with folders first as "&lt;name&gt;"
        /// and then files as "name|size|ticks". Client indexes refer to this order. If the
        /// directory does not exist, DirectoryInfo throws after CurrentDir has already been set and
        /// the old listing cleared.
        /// </summary>
        private void SetCurrentDir(int nSessionId, string strCurrentDir)
        {
            mSessionDict[nSessionId].CurrentDir = strCurrentDir;
            mSessionDict[nSessionId].FileNames.Clear();
            mSessionDict[nSessionId].FileNames.AddRange(new DirectoryInfo(strCurrentDir).GetDirectories().Select((info) => "<" + info.Name + ">"));
            mSessionDict[nSessionId].FileNames.AddRange(new DirectoryInfo(strCurrentDir).GetFiles().Select((info) => info.Name + "|" + info.Length + "|" + info.LastWriteTime.Ticks));
        }

        /// <summary>
        /// Resolves both paths with GetFullPath, which collapses ".." segments, then accepts the
        /// top directory itself or anything below it. Adding the separator stops "C:\share2" from
        /// matching the top "C:\share".
        /// </summary>
        private bool IsInShare(int nSessionId, string strPath)
        {
            var strTopDir = Path.GetFullPath(mServerTopDirArr[mSessionDict[nSessionId].CurrentShareNo]).TrimEnd(Path.DirectorySeparatorChar);
            var strFullPath = Path.GetFullPath(strPath).TrimEnd(Path.DirectorySeparatorChar);
            return strFullPath == strTopDir || strFullPath.StartsWith(strTopDir + Path.DirectorySeparatorChar);
        }

        /// <summary>
        /// Per-session state, created by GetNewSessionId and reached through mSessionDict.
        /// </summary>
        private class SessionInfo
        {
            public int CurrentShareNo { get; set; }

            public string CurrentDir { get; set; }

            public List<string> FileNames { get; set; }
            /// <summary>
            /// Maps a listing entry to a path by trimming the brackets and dropping any size/ticks
            /// suffix, so "a.txt|12|99" gives CurrentDir\a.txt.
            /// </summary>
            public string GetFullName(int nIdx)
            {
                string strCurName = CurrentDir;
                string strName = FileNames[nIdx].Trim('<', '>');
                string strFullName = Path.Combine(strCurName, strName.Split('|')[0]);
                return strFullName;
            }

            public List<string> DownFileNames { get; set; }

            /// <summary>
            /// Extra data for each download entry, indexed the same way as DownFileNames. Group
            /// links entries that GetDownloadGroupData returns together.
            /// </summary>
            public class DownFileProp
            {
                public long Size { get; set; }
                public int Group { get; set; }
                public bool GroupParent { get; set; }
            }

            public List<DownFileProp> DownFileProps { get; set; }

            /// <summary>
            /// Download indexes refer to DownFileNames, not to the FileNames listing, and are
            /// resolved against the current directory.
            /// </summary>
            public string GetDownFullName(int nIdx)
            {
                string strName = DownFileNames[nIdx];
                string strFullName = Path.Combine(CurrentDir, strName);
                return strFullName;
            }

            public string UploadFileName { get; set; }
            /// <summary>
            /// One slot per expected block. A null slot means the block has not arrived yet or has
            /// already been written.
            /// </summary>
            public byte[][] UploadBuffer { get; set; }
            /// <summary>
            /// Index of the next block to append to the file.
            /// </summary>
            public int UploadSavingIdx { get; set; }

            public bool IsReadOnly { get; set; }

            /// <summary>
            /// The lists start empty, so Clear, Add and indexing work without null checks.
            /// </summary>
            public SessionInfo()
            {
                FileNames = new List<string>();
                DownFileNames = new List<string>();
                DownFileProps = new List<DownFileProp>();
                IsReadOnly = false;
            }

        }

        #region IDisposable Members

        /// <summary>
        /// Login entry. GetNewSessionId compares Password with ordinal string equality, and
        /// IsReadOnly makes commands that pass checkWritable throw.
        /// </summary>
        public class UserInfo
        {
            public string Password { get; set; }
            public bool IsReadOnly { get; set; }
        }

        /// <summary>
        /// Disposes the TCP server once; afterwards the field is null, so later calls do nothing.
        /// </summary>
        public void Dispose()
        {
            if (mServer != null)
            {
                mServer.Dispose();
                mServer = null;
            }
        }

        #endregion
    }
}
