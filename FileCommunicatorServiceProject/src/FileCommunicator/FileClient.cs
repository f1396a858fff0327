/*
 * Client side of a block-based file transfer protocol. Each public method builds a request whose
 * first byte is a Command value and whose next four bytes are the session id from StartSession,
 * sends it through one of two ZipTcpClientEx connections, and decodes the reply. StartSession has
 * to succeed first, since every later request carries mClientSessionId. Browsing, listing and
 * downloading go over mClient, and uploading, deleting, creating directories and renaming go over
 * mUploadClient. Download takes the two lists that GetDownloadFileNames fills. Download and Upload
 * move data in blocks of up to BLOCK_SIZE with asynchronous sends, poll every 10 ms until finished
 * blocks can be written or counted in order, and report progress through caller callbacks.
 */
using Valsanex.Tool.Net;
using static Valsanex.Tool.Net.ZipTcpClient;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Diagnostics;
using System.IO;

namespace Valsanex.FileCommunicator
{
    public class FileClient
    {
        /// <summary>
        /// Block size of 1,048,576 bytes, used when Upload splits a file. For example, a
        /// 3,000,000-byte file becomes three blocks, and the last holds 902,848 bytes.
        /// </summary>
        private const int BLOCK_SIZE = 1024 * 1024;
        /// <summary>
        /// Retry count passed to every Send and SendAsync call in this class.
        /// </summary>
        private const int RETRY_CNT = 3;

        /// <summary>
        /// An entry from the GetDownloadFileNames reply. A trailing '*' marks a group member, and
        /// '**' marks the member that fetches the whole group.
        /// </summary>
        public interface IDownloadFileInfo
        {
            string FileName { get; }
            bool IsGroup { get; }
            bool IsGroupParent { get; }
        }
        /// <summary>
        /// An entry of a directory or share listing, as parsed by ViewFileInfo.
        /// </summary>
        public interface IViewFileInfo
        {
            string FileName { get; }
            long Size { get; }
            DateTime? LastWriteTime { get; }
            bool IsDir { get; }
        }
        private class ViewFileInfo : IViewFileInfo
        {
            public string FileName { get; private set; }
            public long Size { get; private set; }
            public DateTime? LastWriteTime { get; private set; }
            public bool IsDir { get; private set; }

            /// <summary>
            /// Parses one listing entry of the form name or name|size|ticks. Angle brackets are
            /// stripped from the name and IsDir is taken from a leading '&lt;'. For example,
            /// "&lt;docs&gt;" gives FileName "docs", Size -1, a null LastWriteTime and IsDir true.
            /// "a.txt|12|t" gives Size 12 and a time built from t.
            /// </summary>
            public ViewFileInfo(string strFileNameInfo)
            {
                var tmp = strFileNameInfo.Split('|');
                FileName = tmp[0].Trim('<', '>');
                if (tmp.Length >= 2)
                {
                    Size = Convert.ToInt64(tmp[1]);
                    // The third field is read as DateTime ticks, in 100-nanosecond units, because
                    // it goes to the DateTime(long) constructor.
                    LastWriteTime = new DateTime(Convert.ToInt64(tmp[2]));
                }
                else
                {
                    Size = -1;
                    LastWriteTime = null;
                }
                // Tested on the raw entry, not on the trimmed FileName, which no longer has the
                // bracket.
                IsDir = strFileNameInfo.StartsWith("<");
            }
        }

        private class DownloadFileInfo : IDownloadFileInfo
        {
            public string FileName { get; private set; }
            public bool IsGroup { get; private set; }
            public bool IsGroupParent { get; private set; }

            /// <summary>
            /// Examples: "a.txt**" sets IsGroup and IsGroupParent and gives FileName "a.txt".
            /// "b.txt*" sets only IsGroup. TrimEnd removes every trailing star.
            /// </summary>
            public DownloadFileInfo(string strFileNameInfo)
            {
                IsGroup = strFileNameInfo.EndsWith("*");
                IsGroupParent = strFileNameInfo.EndsWith("**");
                FileName = strFileNameInfo.TrimEnd('*');
            }
        }

        /// <summary>
        /// Values start at 1 and rise by one in declaration order, so GetShareNames is 2 and Rename
        /// is 16. These numbers are the request's first byte, so inserting or reordering members
        /// changes what is sent.
        /// </summary>
        internal enum Command
        {
            GetNewSessionId = 1,
            GetShareNames,
            ChangeShareNo,
            GetFileNames,
            ChangeDir,
            ChangeDirTo,
            GetDownloadFileNames,
            GetDownloadBlockCnt,
            GetDownloadBlockData,
            GetDownloadGroupData,
            CheckUploadFiles,
            SetUploadFileName,
            SetUploadBlockData,
            DeleteFile,
            CreateDir,
            Rename,
        }

        /// <summary>
        /// Id returned by StartSession and copied into bytes 1 to 4 of every later request. A
        /// negative value means the login was refused.
        /// </summary>
        private int mClientSessionId;

        /// <summary>
        /// Connection for session setup, browsing and downloads. mUploadClient handles uploads and
        /// the commands that change files.
        /// </summary>
        private ZipTcpClientEx mClient;
        private ZipTcpClientEx mUploadClient;
        public FileClient(string strHost, int nPort, ZipTcpClient.CompressionMethod method)
        {
            mClient = new ZipTcpClientEx(strHost, nPort, method);
            // The upload connection receives the compression method for both of its two
            // compression arguments.
            mUploadClient = new ZipTcpClientEx(strHost, nPort, method, method);
        }

        /// <summary>
        /// Request layout: the command byte, a 4-byte length, then the UTF-8 bytes of
        /// "user/password", with a null user or password sent as empty. The reply's first four
        /// bytes are the session id. When the id is non-negative, a non-zero fifth byte marks the
        /// session read-only. Returns true exactly when the id is zero or more.
        /// </summary>
        public bool StartSession(string strUser, string strPassword, out bool isReadOnly)
        {
            isReadOnly = false;
            var strLoginInfo = (strUser ?? "") + "/" + (strPassword ?? "");
            var sendBytes = new List<byte>();
            sendBytes.Add((byte)Command.GetNewSessionId);
            var temp = Encoding.UTF8.GetBytes(strLoginInfo);
            sendBytes.AddRange(BitConverter.GetBytes(temp.Length));
            sendBytes.AddRange(temp);
            var responseBytes = mClient.Send(sendBytes.ToArray(), RETRY_CNT);
            // The id is stored even when it is negative, so later requests carry the failed id.
            mClientSessionId = BitConverter.ToInt32(responseBytes, 0);
            if (mClientSessionId >= 0)
            {
                isReadOnly = responseBytes[4] != 0;
            }

            return mClientSessionId >= 0;
        }

        /// <summary>
        /// Sends the 5-byte request of command plus session id. The reply is UTF-8 entries joined
        /// by ';', and each is parsed by ViewFileInfo. An empty reply gives an empty array, not one
        /// blank entry.
        /// </summary>
        public IViewFileInfo[] GetFileNames()
        {
            var fileNames = new List<string>();
            var sendBytes = new byte[5];
            sendBytes[0] = (byte)Command.GetFileNames;
            Array.Copy(BitConverter.GetBytes(mClientSessionId), 0, sendBytes, 1, 4);
            var responseBytes = mClient.Send(sendBytes, RETRY_CNT);
            var str = Encoding.UTF8.GetString(responseBytes);
            if (!string.IsNullOrEmpty(str))
            {
                fileNames.AddRange(str.Split(';'));
            }
            return fileNames.Select(name => new ViewFileInfo(name)).ToArray();
        }

        /// <summary>
        /// Same framing as GetFileNames, but the ';'-separated share names are returned as plain
        /// strings.
        /// </summary>
        public string[] GetShareNames()
        {
            List<string> strShareNames = new List<string>();
            var sendBytes = new byte[5];
            sendBytes[0] = (byte)Command.GetShareNames;
            Array.Copy(BitConverter.GetBytes(mClientSessionId), 0, sendBytes, 1, 4);
            var responseBytes = mClient.Send(sendBytes, RETRY_CNT);
            var str = Encoding.UTF8.GetString(responseBytes);
            if (!string.IsNullOrEmpty(str))
            {
                strShareNames.AddRange(str.Split(';'));
            }
            return strShareNames.ToArray();
        }

        /// <summary>
        /// The share number goes at offset 5 of a 9-byte request. The reply is parsed as the
        /// listing of the selected share.
        /// </summary>
        public IViewFileInfo[] ChangeShareNo(int nShareNo)
        {
            var sendBytes = new byte[9];
            sendBytes[0] = (byte)Command.ChangeShareNo;
            Array.Copy(BitConverter.GetBytes(mClientSessionId), 0, sendBytes, 1, 4);
            Array.Copy(BitConverter.GetBytes(nShareNo), 0, sendBytes, 5, 4);
            var responseBytes = mClient.Send(sendBytes, RETRY_CNT);
            var str = Encoding.UTF8.GetString(responseBytes);
            var fileNames = new List<string>();
            if (!string.IsNullOrEmpty(str))
            {
                fileNames.AddRange(str.Split(';'));
            }
            return fileNames.Select(name => new ViewFileInfo(name)).ToArray();
        }

        /// <summary>
        /// The reply "&lt;&lt;&lt;NG&gt;&gt;&gt;" sets cannotAccess and makes the method return
        /// null, so callers must check the flag before using the result. Any other reply is parsed
        /// as the new directory's listing.
        /// </summary>
        public IViewFileInfo[] ChangeDirToParent(out bool cannotAccess)
        {
            cannotAccess = false;
            var sendBytes = new byte[9];
            sendBytes[0] = (byte)Command.ChangeDir;
            Array.Copy(BitConverter.GetBytes(mClientSessionId), 0, sendBytes, 1, 4);
            // -1 in the index slot asks for the parent. ChangeDirToChild sends the same command
            // with a real entry index.
            Array.Copy(BitConverter.GetBytes(-1), 0, sendBytes, 5, 4);
            var responseBytes = mClient.Send(sendBytes, RETRY_CNT);
            var str = Encoding.UTF8.GetString(responseBytes);
            if (str == "<<<NG>>>")
            {
                cannotAccess = true;
                return null;
            }
            var fileNames = new List<string>();
            if (!string.IsNullOrEmpty(str))
            {
                fileNames.AddRange(str.Split(';'));
            }
            return fileNames.Select(name => new ViewFileInfo(name)).ToArray();
        }

        /// <summary>
        /// Same request and reply handling as ChangeDirToParent, but it sends the chosen entry's
        /// index instead of -1.
        /// </summary>
        public IViewFileInfo[] ChangeDirToChild(int nFileIdx, out bool cannotAccess)
        {
            cannotAccess = false;
            var sendBytes = new byte[9];
            sendBytes[0] = (byte)Command.ChangeDir;
            Array.Copy(BitConverter.GetBytes(mClientSessionId), 0, sendBytes, 1, 4);
            Array.Copy(BitConverter.GetBytes(nFileIdx), 0, sendBytes, 5, 4);
            var responseBytes = mClient.Send(sendBytes, RETRY_CNT);
            var str = Encoding.UTF8.GetString(responseBytes);
            if (str == "<<<NG>>>")
            {
                cannotAccess = true;
                return null;
            }
            var fileNames = new List<string>();
            if (!string.IsNullOrEmpty(str))
            {
                fileNames.AddRange(str.Split(';'));
            }
            return fileNames.Select(name => new ViewFileInfo(name)).ToArray();
        }

        /// <summary>
        /// Unlike the index-based moves, this sends a whole path as length-prefixed UTF-8, after
        /// replacing backslashes with '/' (for example, "a\b" becomes "a/b"). A
        /// "&lt;&lt;&lt;NG&gt;&gt;&gt;" reply is handled as in the other directory changes.
        /// </summary>
        public IViewFileInfo[] ChangeDirTo(string strCurrentDir, out bool cannotAccess)
        {
            cannotAccess = false;
            strCurrentDir = strCurrentDir.Replace(@"\", "/");
            var currentDirBytes = Encoding.UTF8.GetBytes(strCurrentDir);            
            var sendBytes = new List<byte>();
            sendBytes.Add((byte)Command.ChangeDirTo);
            sendBytes.AddRange(BitConverter.GetBytes(mClientSessionId));
            sendBytes.AddRange(BitConverter.GetBytes(currentDirBytes.Length));
            sendBytes.AddRange(currentDirBytes);
            var responseBytes = mClient.Send(sendBytes.ToArray(), RETRY_CNT);
            var str = Encoding.UTF8.GetString(responseBytes);
            if (str == "<<<NG>>>")
            {
                cannotAccess = true;
                return null;
            }
            var fileNames = new List<string>();
            if (!string.IsNullOrEmpty(str))
            {
                fileNames.AddRange(str.Split(';'));
            }
            return fileNames.Select(name => new ViewFileInfo(name)).ToArray();
        }

        /// <summary>
        /// Request layout: command, session id, index count, then each index as four bytes. The
        /// reply is two '\n'-separated lines. The first is ';'-joined download entries and the
        /// second is ';'-joined directory names. Both output lists are created before sending, so
        /// on success they are non-null even when empty.
        /// </summary>
        public void GetDownloadFileNames(int[] nFileIdxArr, out List<IDownloadFileInfo> fileInfoList, out List<string> strDirNames)
        {
            fileInfoList = new List<IDownloadFileInfo>();
            strDirNames = new List<string>();
            var sendBytes = new List<byte>();
            sendBytes.Add((byte)Command.GetDownloadFileNames);
            sendBytes.AddRange(BitConverter.GetBytes(mClientSessionId));
            sendBytes.AddRange(BitConverter.GetBytes(nFileIdxArr.Length));
            foreach (int nFileIdx in nFileIdxArr)
            {
                sendBytes.AddRange(BitConverter.GetBytes(nFileIdx));
            }
            var responseBytes = mClient.Send(sendBytes.ToArray(), RETRY_CNT);
            var response = Encoding.UTF8.GetString(responseBytes);
            // A reply without a '\n' makes the [1] index on the next line throw
            // IndexOutOfRangeException.
            var fileNames = response.Split('\n')[0];
            var directoryNames = response.Split('\n')[1];
            if (!string.IsNullOrEmpty(fileNames))
            {
                fileInfoList.AddRange(
                    fileNames.Split(';').Select(fileInfo => new DownloadFileInfo(fileInfo))
                    .Cast<IDownloadFileInfo>());
            }
            if (!string.IsNullOrEmpty(directoryNames))
            {
                strDirNames.AddRange(directoryNames.Split(';'));
            }
        }

        /// <summary>
        /// Walks fileInfoList in order. A group parent asks for its whole group asynchronously and
        /// is tracked in groupQueue. Other group members are only counted, because the parent's
        /// reply carries their data. Plain files are fetched block by block and written in order.
        /// Afterwards it waits for the queue to drain and then creates every listed directory.
        /// onFileProgressChanged gets completed and total file counts. onBlockProgressChanged gets
        /// saved blocks, block count, total bytes and elapsed milliseconds.
        /// </summary>
        public void Download(string strDownloadDir, List<IDownloadFileInfo> fileInfoList, List<string> strDirNames, Action<int, int> onFileProgressChanged, Action<int, int, long, long> onBlockProgressChanged)
        {
            var stopwatch = new Stopwatch();
            stopwatch.Start();
            int downloadFileCnt = fileInfoList.Count;
            long nTotalDownloadSize = 0;
            int nCompleteCnt = 0;
            int nRemoveCnt;
            var groupQueue = new List<GroupQueueItem>();
            // Looks up the queue entry for a parent index under the list lock, returning null if
            // no entry has that index.
            Func<int, GroupQueueItem> getGroupQueueItem = idx => { lock (groupQueue) return groupQueue.Where(item => item.FileIdx == idx).FirstOrDefault(); };
            for (int downloadFileIdx = 0; downloadFileIdx < downloadFileCnt; ++downloadFileIdx)
            {
                // Each pass first collects finished group downloads, adding their byte totals and
                // counts. A stored group exception is rethrown here.
                nTotalDownloadSize += GroupQueueItem.RemoveFinishedItem(groupQueue, out nRemoveCnt);
                nCompleteCnt += nRemoveCnt;
                var fileInfo = fileInfoList[downloadFileIdx];
                if (fileInfo.IsGroup)
                {
                    if (fileInfo.IsGroupParent)
                    {
                        lock (groupQueue)
                        {
                            groupQueue.Add(new GroupQueueItem()
                            {
                                FileIdx = downloadFileIdx,
                            });
                        }
                        // All names are passed so that the reply's file indexes can be mapped back
                        // to names inside GetDownloadGroupData.
                        GetDownloadGroupData(downloadFileIdx, fileInfoList.Select(info => info.FileName).ToList(),
                            (fileIdx, fileNames, groupData) =>
                            {
                                for (int nFileNameIdx = 0; nFileNameIdx < fileNames.Count; nFileNameIdx++)
                                {
                                    var strDownloadPath = CombineDownloadPath(strDownloadDir, fileNames[nFileNameIdx]);
                                    var strDirPath = Path.GetDirectoryName(strDownloadPath);
                                    if (!Directory.Exists(strDirPath))
                                    {
                                        Directory.CreateDirectory(strDirPath);
                                    }
                                    // FileMode.CreateNew throws IOException if the target file
                                    // already exists, so an existing local file is never
                                    // overwritten.
                                    using (var stream = new FileStream(strDownloadPath, FileMode.CreateNew, FileAccess.Write, FileShare.Read))
                                    {
                                        var bytes = groupData[nFileNameIdx];
                                        getGroupQueueItem(fileIdx).TotalSize += bytes.Length;
                                        stream.Write(bytes, 0, bytes.Length);
                                    }
                                }
                                getGroupQueueItem(fileIdx).Finished = true;
                            }
                            , (param, ex) =>
                            {
                                getGroupQueueItem((int)param).Exception = ex;
                            });
                        // Waits in 10 ms steps while more than ten group requests are queued,
                        // collecting finished ones so the count can drop.
                        while (groupQueue.Count > 10)
                        {
                            System.Threading.Thread.Sleep(10);
                            nTotalDownloadSize += GroupQueueItem.RemoveFinishedItem(groupQueue, out nRemoveCnt);
                            nCompleteCnt += nRemoveCnt;
                        }
                    }
                    else
                    {
                        // A non-parent member is counted as complete here, because its bytes are
                        // written by its parent's callback.
                        nCompleteCnt++;
                    }
                    if (onBlockProgressChanged != null)
                    {
                        // Group items report block progress as 1 of 1, with the running byte
                        // total.
                        onBlockProgressChanged(1, 1, nTotalDownloadSize, stopwatch.ElapsedMilliseconds);
                    }
                }
                else
                {
                    // A plain file asks the server for its block count first. That count sizes the
                    // slot array that replies fill by block index.
                    int nBlockCnt = GetDownloadBlockCnt(downloadFileIdx);
                    var fileDataArr = new byte[nBlockCnt][];
                    Exception downloadException = null;
                    // SendAsync was given the block index as its state, so each reply is stored in
                    // the slot of its own block.
                    Action<object, byte[]> sendCallback = (asyncState, blockBytes) =>
                    {
                        int nBlockIdx = (int)asyncState;
                        fileDataArr[nBlockIdx] = blockBytes;
                    };
                    Action<object, Exception> onException = (asyncState, ex) =>
                    {
                        downloadException = ex;
                    };
                    int nSavingBlockIdx = 0;
                    // Writes arrived blocks in order from nSavingBlockIdx and stops at the first
                    // empty slot, so the file is written in sequence even if replies come out of
                    // order. For example, if blocks 0 and 2 have arrived, only block 0 is written
                    // and nSavingBlockIdx becomes 1. Each written slot is cleared to free its
                    // memory.
                    Action<FileStream> saveToStream = stream =>
                    {
                        for (int nBlockIdx = nSavingBlockIdx; nBlockIdx < nBlockCnt; nBlockIdx++)
                        {
                            var blockData = fileDataArr[nBlockIdx];
                            if (blockData == null)
                            {
                                break;
                            }
                            stream.Write(blockData, 0, blockData.Length);
                            nTotalDownloadSize += blockData.Length;
                            fileDataArr[nBlockIdx] = null;
                            nSavingBlockIdx++;
                        }
                    };
                    string strDownloadPath = CombineDownloadPath(strDownloadDir, fileInfo.FileName);
                    var strDirPath = Path.GetDirectoryName(strDownloadPath);
                    if (!Directory.Exists(strDirPath))
                    {
                        Directory.CreateDirectory(strDirPath);
                    }
                    using (var stream = new FileStream(strDownloadPath, FileMode.CreateNew, FileAccess.Write, FileShare.Read))
                    {
                        // Each pass sends one block request and then writes whatever contiguous
                        // blocks are ready. Sending stops once a failure is recorded.
                        for (int nBlockIdx = 0; nBlockIdx < nBlockCnt; nBlockIdx++)
                        {                            
                            if (downloadException != null)
                            {
                                break;
                            }
                            GetDownloadBlockData(downloadFileIdx, nBlockIdx, sendCallback, onException);
                            saveToStream(stream);
                            if (onBlockProgressChanged != null)
                            {
                                onBlockProgressChanged(nSavingBlockIdx, nBlockCnt, nTotalDownloadSize, stopwatch.ElapsedMilliseconds);
                            }
                        }
                        // After every request is sent, polls every 10 ms until all blocks are
                        // written or a failure is recorded.
                        while (nSavingBlockIdx < nBlockCnt)
                        {
                            if (downloadException != null)
                            {
                                break;
                            }
                            System.Threading.Thread.Sleep(10);
                            saveToStream(stream);
                            if (onBlockProgressChanged != null)
                            {
                                onBlockProgressChanged(nSavingBlockIdx, nBlockCnt, nTotalDownloadSize, stopwatch.ElapsedMilliseconds);
                            }
                        }
                        // The recorded exception is thrown inside the using block. The stream is
                        // closed and the partly written file stays on disk.
                        if (downloadException != null)
                        {
                            throw downloadException;
                        }
                    }
                    nCompleteCnt++;
                }
                if (onFileProgressChanged != null)
                {
                    onFileProgressChanged(nCompleteCnt, downloadFileCnt);
                }
            }
            // Drains the remaining group requests. File progress is reported only on passes that
            // removed finished items.
            while (groupQueue.Count > 0)
            {
                System.Threading.Thread.Sleep(10);
                nTotalDownloadSize += GroupQueueItem.RemoveFinishedItem(groupQueue, out nRemoveCnt);
                nCompleteCnt += nRemoveCnt;
                if (onBlockProgressChanged != null)
                {
                    onBlockProgressChanged(1, 1, nTotalDownloadSize, stopwatch.ElapsedMilliseconds);
                }
                if (nRemoveCnt > 0 && onFileProgressChanged != null)
                {
                    onFileProgressChanged(nCompleteCnt, downloadFileCnt);
                }
            }
            // Directories are created last, so directories that no downloaded file falls under
            // still appear locally. Each name passes the same path check as the files.
            foreach (var strDirName in strDirNames)
            {
                var strLocalDirPath = CombineDownloadPath(strDownloadDir, strDirName);
                if (!Directory.Exists(strLocalDirPath))
                {
                    Directory.CreateDirectory(strLocalDirPath);
                }
            }
        }

        public int CheckUploadFiles(string strBaseDir, ICollection<string> strFileNames, bool isOverwriteMode)
        {
            var fileNames = strFileNames.Select(name => name.Substring(strBaseDir.Length).Trim(Path.DirectorySeparatorChar)).ToArray();
            var strNames = Program.JoinString(fileNames, ";");
            if (isOverwriteMode)
            {
                strNames = "overwrite:" + strNames;
            }
            var strNamesBytes = Encoding.UTF8.GetBytes(strNames);
            var sendBytes = new byte[9 + strNamesBytes.Length];
            sendBytes[0] = (byte)Command.CheckUploadFiles;
            Array.Copy(BitConverter.GetBytes(mClientSessionId), 0, sendBytes, 1, 4);
            Array.Copy(BitConverter.GetBytes(strNamesBytes.Length), 0, sendBytes, 5, 4);
            Array.Copy(strNamesBytes, 0, sendBytes, 9, strNamesBytes.Length);
            var responseBytes = mUploadClient.Send(sendBytes, RETRY_CNT);
            return BitConverter.ToInt32(responseBytes, 0);
        }

        /// <summary>
        /// For each file: compute the block count, announce the relative name and count with
        /// SetUploadFileName, then read and send the blocks asynchronously. The callback only flags
        /// a block done. updateUploadProgress advances over contiguous done blocks and adds their
        /// sizes, so byte progress counts only blocks confirmed in order. A zero-byte file gives
        /// zero blocks and sends only its name.
        /// </summary>
        public void Upload(string strBaseDir, ICollection<string> strFileNames, Action<int, int> onFileProgressChanged, Action<int, int, long, long> onBlockProgressChanged)
        {
            var stopwatch = new Stopwatch();
            stopwatch.Start();
            var fileNames = strFileNames.Select(name => name.Substring(strBaseDir.Length).Trim(Path.DirectorySeparatorChar)).ToArray();
            var nUploadFilesCnt = strFileNames.Count;
            long nTotalUploadSize = 0;
            int nFileIdx = -1;
            foreach (var strFilePath in strFileNames)
            {
                nFileIdx++;
                var fileSize = new FileInfo(strFilePath).Length;
                // Decimal division then Ceiling rounds a partial last block up. For example,
                // 3,000,000 / 1,048,576 ≈ 2.86, which gives 3, while 0 bytes gives 0.
                var nBlockCnt = (int)decimal.Ceiling((decimal)fileSize / BLOCK_SIZE);
                SetUploadFileName(fileNames[nFileIdx], nBlockCnt);
                var uploadFinished = new bool[nBlockCnt];
                var uploadSize = new int[nBlockCnt];
                Exception uploadException = null;
                Action<object, byte[]> sendCallback = (asyncState, blockBytes) =>
                {
                    int nBlockIdx = (int)asyncState;
                    uploadFinished[nBlockIdx] = true;
                };
                Action<object, Exception> onException = (asyncState, ex) =>
                {
                    uploadException = ex;
                };
                int nUploadingBlockIdx = 0;
                Action updateUploadProgress = () =>
                {
                    for (int nBlockIdx = nUploadingBlockIdx; nBlockIdx < nBlockCnt; nBlockIdx++)
                    {
                        if (!uploadFinished[nBlockIdx])
                        {
                            break;
                        }
                        nTotalUploadSize += uploadSize[nBlockIdx];
                        nUploadingBlockIdx++;
                    }
                };
                using (var stream = new FileStream(strFilePath, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    for (int nBlockIdx = 0; nBlockIdx < nBlockCnt; nBlockIdx++)
                    {
                        var blockBytes = new byte[BLOCK_SIZE];
                        int nReadSize = stream.Read(blockBytes, 0, blockBytes.Length);
                        // A short read, normally the last block, is copied into an exact-size
                        // array. That way the block's length field and its progress size match the
                        // real data.
                        if (nReadSize < blockBytes.Length)
                        {
                            var work = new byte[nReadSize];
                            Array.Copy(blockBytes, 0, work, 0, nReadSize);
                            blockBytes = work;
                        }
                        uploadSize[nBlockIdx] = blockBytes.Length;
                        SetUploadBlockData(nBlockIdx, blockBytes, sendCallback, onException);
                        updateUploadProgress();
                        // Throttles sending. After block 15 is sent, this waits until blocks 0 to
                        // 4 are confirmed, keeping the confirmed prefix within ten blocks of the
                        // newest one. It stops waiting on a recorded failure, which is thrown just
                        // below.
                        while (nUploadingBlockIdx < nBlockIdx - 10)
                        {
                            if (uploadException != null)
                            {
                                break;
                            }
                            System.Threading.Thread.Sleep(10);
                            updateUploadProgress();
                        }
                        if (uploadException != null)
                        {
                            throw uploadException;
                        }
                        if (onBlockProgressChanged != null)
                        {
                            onBlockProgressChanged(nUploadingBlockIdx, nBlockCnt, nTotalUploadSize, stopwatch.ElapsedMilliseconds);
                        }
                    }
                }
                // After the file is closed, polls every 10 ms until every block of this file is
                // confirmed or a failure is recorded.
                while (nUploadingBlockIdx < nBlockCnt)
                {
                    if (uploadException != null)
                    {
                        break;
                    }
                    System.Threading.Thread.Sleep(10);
                    updateUploadProgress();
                    if (onBlockProgressChanged != null)
                    {
                        onBlockProgressChanged(nUploadingBlockIdx, nBlockCnt, nTotalUploadSize, stopwatch.ElapsedMilliseconds);
                    }
                }
                if (uploadException != null)
                {
                    throw uploadException;
                }
                if (onFileProgressChanged != null)
                {
                    // File progress counts whole files, so the first finished file reports 1 of
                    // the total.
                    onFileProgressChanged(nFileIdx + 1, nUploadFilesCnt);
                }
            }
        }

        /// <summary>
        /// Request size is 9 + 4n: command, session id, count, then each index as four bytes. It
        /// goes over the upload connection, and the first reply int is returned.
        /// </summary>
        public int DeleteFile(int[] nFileIdxArr)
        {
            var sendBytes = new byte[9 + 4 * nFileIdxArr.Length];
            sendBytes[0] = (byte)Command.DeleteFile;
            Array.Copy(BitConverter.GetBytes(mClientSessionId), 0, sendBytes, 1, 4);
            Array.Copy(BitConverter.GetBytes(nFileIdxArr.Length), 0, sendBytes, 5, 4);
            int nOffset = 9;
            foreach(var nFileIdx in nFileIdxArr)
            {
                Array.Copy(BitConverter.GetBytes(nFileIdx), 0, sendBytes, nOffset, 4);
                nOffset += 4;
            }
            var responseBytes = mUploadClient.Send(sendBytes, RETRY_CNT);
            return BitConverter.ToInt32(responseBytes, 0);
        }

        /// <summary>
        /// Directory names are joined with ';' by JoinString and sent length-prefixed in UTF-8. The
        /// first reply int is returned.
        /// </summary>
        public int CreateDir(ICollection<string> strDirNames)
        {
            var dirBytes = Encoding.UTF8.GetBytes(Program.JoinString(strDirNames, ";"));
            var sendBytes = new byte[9 + dirBytes.Length];
            sendBytes[0] = (byte)Command.CreateDir;
            Array.Copy(BitConverter.GetBytes(mClientSessionId), 0, sendBytes, 1, 4);
            Array.Copy(BitConverter.GetBytes(dirBytes.Length), 0, sendBytes, 5, 4);
            Array.Copy(dirBytes, 0, sendBytes, 9, dirBytes.Length);
            var responseBytes = mUploadClient.Send(sendBytes, RETRY_CNT);
            return BitConverter.ToInt32(responseBytes, 0);
        }

        /// <summary>
        /// Layout: command, session id, entry index at offset 5, name length at 9, and the UTF-8
        /// name from 13. The first reply int is returned.
        /// </summary>
        public int Rename(int nFileIdx, string strNewName)
        {
            var nameBytes = Encoding.UTF8.GetBytes(strNewName);
            var sendBytes = new byte[13 + nameBytes.Length];
            sendBytes[0] = (byte)Command.Rename;
            Array.Copy(BitConverter.GetBytes(mClientSessionId), 0, sendBytes, 1, 4);
            Array.Copy(BitConverter.GetBytes(nFileIdx), 0, sendBytes, 5, 4);
            Array.Copy(BitConverter.GetBytes(nameBytes.Length), 0, sendBytes, 9, 4);
            Array.Copy(nameBytes, 0, sendBytes, 13, nameBytes.Length);
            var responseBytes = mUploadClient.Send(sendBytes, RETRY_CNT);
            return BitConverter.ToInt32(responseBytes, 0);
        }


        /// <summary>
        /// Resolves strName under the download directory, using the current directory when it is
        /// null or empty. Path.GetFullPath collapses ".." segments and rooted names, and an
        /// IOException is thrown unless the result is the base itself or lies beneath it, compared
        /// case-insensitively. For example, with base "C:\dl", "sub\a.txt" passes, while "..\x.txt"
        /// resolves to "C:\x.txt" and is rejected. The value returned is the plain Path.Combine of
        /// the given directory and name.
        /// </summary>
        private static string CombineDownloadPath(string strDownloadDir, string strName)
        {
            var strBaseFullPath = Path.GetFullPath(string.IsNullOrEmpty(strDownloadDir) ? "." : strDownloadDir)
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            var strFullPath = Path.GetFullPath(Path.Combine(strBaseFullPath + Path.DirectorySeparatorChar, strName))
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            // Comparing against the base plus a separator keeps a sibling such as "C:\dl2" from
            // matching the base "C:\dl". Trimming trailing separators above ensures there is
            // exactly one separator.
            if (!string.Equals(strFullPath, strBaseFullPath, StringComparison.OrdinalIgnoreCase)
                && !strFullPath.StartsWith(strBaseFullPath + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            {
                throw new IOException("Invalid file name: " + strName);
            }
            return Path.Combine(strDownloadDir, strName);
        }

        /// <summary>
        /// Asks the server how many blocks the given download entry has. The first reply int is
        /// returned unchanged.
        /// </summary>
        private int GetDownloadBlockCnt(int nFileIdx)
        {
            var sendBytes = new byte[9];
            sendBytes[0] = (byte)Command.GetDownloadBlockCnt;
            Array.Copy(BitConverter.GetBytes(mClientSessionId), 0, sendBytes, 1, 4);
            Array.Copy(BitConverter.GetBytes(nFileIdx), 0, sendBytes, 5, 4);
            var responseBytes = mClient.Send(sendBytes, RETRY_CNT);
            int nBlockCnt = BitConverter.ToInt32(responseBytes, 0);
            return nBlockCnt;
        }

        /// <summary>
        /// Request layout: command, session id, file index, block index. The block index is the
        /// async state, so sendCallback can put the reply in the matching slot.
        /// </summary>
        private void GetDownloadBlockData(int nFileIdx, int nBlockIdx, Action<object, byte[]> sendCallback, Action<object, Exception> onException)
        {
            var sendBytes = new byte[13];
            sendBytes[0] = (byte)Command.GetDownloadBlockData;
            Array.Copy(BitConverter.GetBytes(mClientSessionId), 0, sendBytes, 1, 4);
            Array.Copy(BitConverter.GetBytes(nFileIdx), 0, sendBytes, 5, 4);
            Array.Copy(BitConverter.GetBytes(nBlockIdx), 0, sendBytes, 9, 4);
            mClient.SendAsync(sendBytes, nBlockIdx, sendCallback, onException, RETRY_CNT, false);
        }

        /// <summary>
        /// The reply holds a 4-byte entry count, then for each entry a 4-byte file index, a 4-byte
        /// size and that many data bytes. Each index is mapped to its name through strAllFileNames.
        /// sendCallback then receives the parent index with parallel lists of names and data. For
        /// example, count 2 means two index-size-data records follow, one after the other.
        /// </summary>
        private void GetDownloadGroupData(int nParentFileIdx, List<string> strAllFileNames, Action<int, List<string>, List<byte[]>> sendCallback, Action<object, Exception> onException)
        {
            var sendBytes = new byte[9];
            sendBytes[0] = (byte)Command.GetDownloadGroupData;
            Array.Copy(BitConverter.GetBytes(mClientSessionId), 0, sendBytes, 1, 4);
            Array.Copy(BitConverter.GetBytes(nParentFileIdx), 0, sendBytes, 5, 4);
            mClient.SendAsync(sendBytes, nParentFileIdx, (param, responseBytes) =>
            {
                var fileNames = new List<string>();
                var groupData = new List<byte[]>();
                int offset = 0;
                int nGroupIdxCnt = BitConverter.ToInt32(responseBytes, 0);
                offset += 4;
                for (int nGroupIdx = 0; nGroupIdx < nGroupIdxCnt; nGroupIdx++)
                {
                    var nFileIdx = BitConverter.ToInt32(responseBytes, offset);
                    offset += 4;
                    var nDataSize = BitConverter.ToInt32(responseBytes, offset);
                    offset += 4;
                    var bytes = new byte[nDataSize];
                    Array.Copy(responseBytes, offset, bytes, 0, nDataSize);
                    offset += nDataSize;
                    fileNames.Add(strAllFileNames[nFileIdx]);
                    groupData.Add(bytes);
                }
                sendCallback(nParentFileIdx, fileNames, groupData);
            }, onException, RETRY_CNT, false);
        }

        private int SetUploadFileName(string strFileName, int nBlockCnt)
        {
            var fileNameBytes = Encoding.UTF8.GetBytes(strFileName);
            var sendBytes = new byte[9 + fileNameBytes.Length + 4];
            sendBytes[0] = (byte)Command.SetUploadFileName;
            Array.Copy(BitConverter.GetBytes(mClientSessionId), 0, sendBytes, 1, 4);
            Array.Copy(BitConverter.GetBytes(fileNameBytes.Length), 0, sendBytes, 5, 4);
            Array.Copy(fileNameBytes, 0, sendBytes, 9, fileNameBytes.Length);
            Array.Copy(BitConverter.GetBytes(nBlockCnt), 0, sendBytes, 9 + fileNameBytes.Length, 4);
            var responseBytes = mUploadClient.Send(sendBytes, RETRY_CNT);
            return BitConverter.ToInt32(responseBytes, 0);
        }

        private void SetUploadBlockData(int nBlockIdx, byte[] blockBytes, Action<object, byte[]> sendCallback, Action<object, Exception> onException)
        {
            var sendBytes = new byte[13 + blockBytes.Length];
            sendBytes[0] = (byte)Command.SetUploadBlockData;
            Array.Copy(BitConverter.GetBytes(mClientSessionId), 0, sendBytes, 1, 4);
            Array.Copy(BitConverter.GetBytes(nBlockIdx), 0, sendBytes, 5, 4);
            Array.Copy(BitConverter.GetBytes(blockBytes.Length), 0, sendBytes, 9, 4);
            Array.Copy(blockBytes, 0, sendBytes, 13, blockBytes.Length);
            mUploadClient.SendAsync(sendBytes, nBlockIdx, sendCallback, onException, RETRY_CNT, false);
        }

        /// <summary>
        /// Tracks one outstanding group download by its parent index. TotalSize adds up the written
        /// bytes, Finished is set once every file is written, and Exception holds a reported
        /// failure.
        /// </summary>
        private class GroupQueueItem
        {
            public int FileIdx { get; set; }
            public int TotalSize { get; set; }
            public bool Finished { get; set; }
            public Exception Exception { get; set; }
            /// <summary>
            /// Scans from the end under the list lock, so RemoveAt does not shift entries not yet
            /// visited. The first stored exception it meets is thrown. Otherwise it removes
            /// finished entries and returns their summed sizes, with their count in nRemoveCnt.
            /// </summary>
            public static long RemoveFinishedItem(List<GroupQueueItem> groupQueue, out int nRemoveCnt)
            {
                long nTotalDownloadSize = 0;
                nRemoveCnt = 0;
                lock (groupQueue)
                for (int nQueueIdx = groupQueue.Count - 1; nQueueIdx >= 0; nQueueIdx--)
                {
                    if (groupQueue[nQueueIdx].Exception != null)
                    {
                        throw groupQueue[nQueueIdx].Exception;
                    }
                    if (groupQueue[nQueueIdx].Finished)
                    {
                        nTotalDownloadSize += groupQueue[nQueueIdx].TotalSize;
                        groupQueue.RemoveAt(nQueueIdx);
                        nRemoveCnt++;
                    }
                }
                return nTotalDownloadSize;
            }
        }
    }
}
