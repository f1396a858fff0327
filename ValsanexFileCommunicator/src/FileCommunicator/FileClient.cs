/*
 * Runs the client side of a binary request/response protocol for browsing, downloading, uploading,
 * deleting, creating and renaming files on a remote server. Each request is a byte array that
 * starts with a Command byte, usually followed by the session id from BitConverter and then the
 * arguments, and is sent through a ZipTcpClientEx with a retry count. StartSession has to succeed
 * first, because it stores the session id that every later request carries. Session, browsing and
 * download requests go over mClient, and the upload-side requests go over mUploadClient. Download
 * and Upload issue per-block asynchronous requests and poll arrays that the callbacks fill, then
 * write or count the blocks in index order and rethrow the first exception a callback recorded.
 */
using Valsanex.Tool.Net;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Valsanex.FileCommunicator
{
    public class FileClient
    {
        /// <summary>
        /// Each value is written as the first byte of a request. Numbering starts at 1 and the rest
        /// follow in declaration order, so reordering or inserting a member changes the byte the
        /// server receives for every command after it.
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
        /// Size of one upload block, 1 MiB. A 2,500,000-byte file is split into ceil(2500000 /
        /// 1048576) = 3 blocks, and the last one holds 402,848 bytes.
        /// </summary>
        private const int BLOCK_SIZE = 1024 * 1024;
        /// <summary>
        /// Passed unchanged to every Send and SendAsync call in the class.
        /// </summary>
        private const int RETRY_CNT = 3;

        /// <summary>
        /// Set by StartSession from the first four reply bytes and copied into every later request.
        /// A negative value means no session was granted.
        /// </summary>
        private int mClientSessionId;
        /// <summary>
        /// Carries the session, listing, directory-change and download requests, including the
        /// asynchronous block and group fetches.
        /// </summary>
        private ZipTcpClientEx mClient;
        /// <summary>
        /// Carries CheckUploadFiles, the upload name and block requests, DeleteFile, CreateDir and
        /// Rename. The constructor builds it with the compression method passed a second time.
        /// </summary>
        private ZipTcpClientEx mUploadClient;

        /// <summary>
        /// Parses one listing entry: either a name alone, or name|size|ticks separated by '|'. For
        /// "&lt;docs&gt;" the result is FileName "docs", IsDir true, Size -1 and LastWriteTime
        /// null. For "a.txt|120|0" the result is FileName "a.txt", Size 120 and a LastWriteTime of
        /// zero ticks.
        /// </summary>
        private class ViewFileInfo : IViewFileInfo
        {
            public string FileName { get; private set; }
            public long Size { get; private set; }
            public DateTime? LastWriteTime { get; private set; }
            public bool IsDir { get; private set; }

            public ViewFileInfo (string strFileNameInfo)
            {
                var tmp = strFileNameInfo.Split('|');

                // Angle brackets are trimmed from both ends of the name, while IsDir below is
                // judged from the untrimmed string, so the marker still counts after it has been
                // removed from FileName.
                FileName = tmp[0].Trim('<', '>');

                // When only the name is present, Size -1 and a null LastWriteTime signal that
                // neither a size nor a time was sent.
                if (tmp.Length >= 2)
                {
                    Size = Convert.ToInt64(tmp[1]);
                    // The third field is read as a tick count for the DateTime constructor.
                    LastWriteTime = new DateTime(Convert.ToInt64(tmp[2]));
                }
                else
                {
                    Size = -1;
                    LastWriteTime = null;
                }

                IsDir = strFileNameInfo.StartsWith("<");
            }
        }
        /// <summary>
        /// Gives callers read-only access to the parsed listing entries. The setters stay private
        /// inside ViewFileInfo.
        /// </summary>
        public interface IViewFileInfo
        {
            string FileName { get; }
            long Size { get; }
            DateTime? LastWriteTime { get; }
            bool IsDir { get; }
        }

        /// <summary>
        /// Decodes the '*' markers on a download entry. "x.dat**" yields IsGroup true,
        /// IsGroupParent true and FileName "x.dat". "y.dat*" yields IsGroup true and IsGroupParent
        /// false. A name without '*' is a plain file. A parent always also counts as a group,
        /// because it ends with '*' too.
        /// </summary>
        private class DownloadFileInfo : IDownloadFileInfo
        {
            public string FileName { get; private set; }
            public bool IsGroup { get; private set; }
            public bool IsGroupParent { get; private set; }

            public DownloadFileInfo (string strFileNameInfo)
            {
                IsGroup = strFileNameInfo.EndsWith("*");
                IsGroupParent = strFileNameInfo.EndsWith("**");

                FileName = strFileNameInfo.TrimEnd('*');
            }
        }
        public interface IDownloadFileInfo
        {
            string FileName { get; }
            bool IsGroup { get; }
            bool IsGroupParent { get; }
        }

        /// <summary>
        /// Tracks one group download in flight, keyed by the index of its parent entry in the
        /// download list. The asynchronous callback adds to TotalSize and sets Finished or
        /// Exception. Download reads and removes items through RemoveFinishedItem.
        /// </summary>
        private class GroupQueueItem
        {
            public int FileIdx { get; set; }
            /// <summary>
            /// Sum of the bytes written for the group's child files. Download adds it to its
            /// running total only once the item is finished.
            /// </summary>
            public int TotalSize { get; set; }
            public bool Finished { get; set; }
            public Exception Exception { get; set; }

            /// <summary>
            /// 完了したアイテムをキューから削除し、その合計サイズを返す。例外が設定されていればスローする。
            /// </summary>
            public static long RemoveFinishedItem(List<GroupQueueItem> groupQueue, out int nRemoveCnt)
            {
                long nRemovedSize = 0;
                nRemoveCnt = 0;

                // The whole scan holds the list's lock, which is the same lock Download uses to
                // add items and look them up. Walking from the end keeps RemoveAt from shifting
                // items that have not been visited yet.
                lock (groupQueue)
                for (int i = groupQueue.Count - 1; i >= 0; i--)
                {
                    // The exception check comes before the Finished check, so a failed item is
                    // thrown at once, stays in the list, and its size is never counted.
                    if (groupQueue[i].Exception != null)
                    {
                        throw groupQueue[i].Exception;
                    }
                    if (groupQueue[i].Finished)
                    {
                        nRemovedSize += groupQueue[i].TotalSize;
                        groupQueue.RemoveAt(i);
                        nRemoveCnt++;
                    }
                }

                return nRemovedSize;
            }
        }

        /// <summary>
        /// Builds two connections to the same host and port, which lets upload requests run on a
        /// separate client from browsing and download requests.
        /// </summary>
        public FileClient(string strHost, int nPort, ZipTcpClient.CompressionMethod method)
        {
            mClient = new ZipTcpClientEx(strHost, nPort, method);
            mUploadClient = new ZipTcpClientEx(strHost, nPort, method, method);
        }

        /// <summary>
        /// 接続を開始する。
        /// </summary>
        public bool StartSession(string strUser, string strPassword, out bool isReadOnly)
        {
            // The request is the command byte, a 4-byte byte length, then "user/password" in
            // UTF-8. It carries no session id, and a null user or password is sent as an empty
            // string.
            isReadOnly = false;

            // ユーザーIDとパスワードをサーバーに送信
            string strUserPassword = (strUser ?? "") + "/" + (strPassword ?? "");
            List<byte> buff = new List<byte>();
            buff.Add((byte)Command.GetNewSessionId);
            byte[] UserPasswordBytes = Encoding.UTF8.GetBytes(strUserPassword);
            buff.AddRange(BitConverter.GetBytes(UserPasswordBytes.Length));
            buff.AddRange(UserPasswordBytes);

            // The reply holds the session id at offset 0. For a non-negative id, the byte at
            // offset 4 is the read-only flag, and any nonzero value sets isReadOnly.
            byte[] bytes = mClient.Send(buff.ToArray(), RETRY_CNT);
            mClientSessionId = BitConverter.ToInt32(bytes, 0);
            if (mClientSessionId >=0)
            {
                isReadOnly = (bytes[4] != 0);
            }

            // Returns true only for a non-negative id. The id is stored even when it is negative,
            // and later requests send whatever value was stored.
            return (mClientSessionId >= 0);
        }
        /// <summary>
        /// カレントディレクトリ内のファイル名一覧を取得する。（フォーマット：<DIR名>|-1|-1, ファイル名|ファイルサイズ|タイムスタンプ）
        /// </summary>
        public IViewFileInfo[] GetFileNames()
        {
            // The request is 5 bytes: the command, then the session id at offset 1. The reply is
            // UTF-8 entries joined by ';'.
            List<string> names = new List<string>();

            byte[] bytes = new byte[1 + sizeof(int)];
            bytes[0] = (byte)Command.GetFileNames;
            Array.Copy(BitConverter.GetBytes(mClientSessionId), 0, bytes, 1, sizeof(int));

            bytes = mClient.Send(bytes, RETRY_CNT);
            var nameStr = Encoding.UTF8.GetString(bytes);
            // An empty reply gives an empty array. Splitting an empty string would instead give
            // one empty entry, which would be parsed as a nameless file.
            if (!string.IsNullOrEmpty(nameStr))
            {
                names.AddRange(nameStr.Split(';'));
            }

            return names.Select(name => new ViewFileInfo(name)).ToArray();
        }
        /// <summary>
        /// 共有名一覧を取得する。（フォーマット：共有名）
        /// </summary>
        public string[] GetShareNames()
        {
            // Uses the same 5-byte request as GetFileNames and returns the ';'-separated names
            // unparsed, with an empty reply giving an empty array.
            List<string> names = new List<string>();

            byte[] bytes = new byte[1 + sizeof(int)];
            bytes[0] = (byte)Command.GetShareNames;
            Array.Copy(BitConverter.GetBytes(mClientSessionId), 0, bytes, 1, sizeof(int));

            bytes = mClient.Send(bytes, RETRY_CNT);
            var nameStr = Encoding.UTF8.GetString(bytes);
            if (!string.IsNullOrEmpty(nameStr))
            {
                names.AddRange(nameStr.Split(';'));
            }

            return names.ToArray();
        }
        /// <summary>
        /// 共有番号変更。また、内部でカレントディレクトリ内のファイル名一覧を取得して返す。(共有番号変更にあたって、カレントディレクトリは共有のルートディレクトリにリセットされる）
        /// </summary>
        public IViewFileInfo[] ChangeShareNo(int nShareNo)
        {
            // The request is 9 bytes: the command, the session id at offset 1, and the share
            // number at offset 5. The reply is a listing parsed the same way as in GetFileNames.
            byte[] bytes = new byte[1 + sizeof(int) + sizeof(int)];
            bytes[0] = (byte)Command.ChangeShareNo;
            Array.Copy(BitConverter.GetBytes(mClientSessionId), 0, bytes, 1, sizeof(int));
            Array.Copy(BitConverter.GetBytes(nShareNo), 0, bytes, 5, sizeof(int));

            bytes = mClient.Send(bytes, RETRY_CNT);
            var nameStr = Encoding.UTF8.GetString(bytes);
            List<string> names = new List<string>();
            if (!string.IsNullOrEmpty(nameStr))
            {
                names.AddRange(nameStr.Split(';'));
            }

            return names.Select(name => new ViewFileInfo(name)).ToArray();
        }
        /// <summary>
        /// カレントディレクトリを１つ上がる。
        /// </summary>
        public IViewFileInfo[] ChangeDirToParent(out bool cannotAccess)
        {
            // Shares the ChangeDir command with ChangeDirToChild. The two differ only in the index
            // at offset 5, which here is -1.
            cannotAccess = false;

            byte[] bytes = new byte[1 + sizeof(int) + sizeof(int)];
            bytes[0] = (byte)Command.ChangeDir;
            Array.Copy(BitConverter.GetBytes(mClientSessionId), 0, bytes, 1, sizeof(int));

            Array.Copy(BitConverter.GetBytes(-1), 0, bytes, 5, sizeof(int));

            bytes = mClient.Send(bytes, RETRY_CNT);
            var nameStr = Encoding.UTF8.GetString(bytes);

            // This exact reply means the move was refused. The method sets cannotAccess and
            // returns null instead of a listing, so callers must check the flag before using the
            // result.
            if (nameStr == "<<<NG>>>")
            {
                cannotAccess = true;

                return null;
            }

            List<string> names = new List<string>();
            if (!string.IsNullOrEmpty(nameStr))
            {
                names.AddRange(nameStr.Split(';'));
            }

            return names.Select(name => new ViewFileInfo(name)).ToArray();
        }
        /// <summary>
        /// カレントディレクトリのサブディレクトリに入る。
        /// </summary>
        public IViewFileInfo[] ChangeDirToChild(int nFileIdx, out bool cannotAccess)
        {
            // nFileIdx is sent as-is at offset 5, as an index into the listing that the server
            // last returned. A refusal is reported the same way as in ChangeDirToParent.
            cannotAccess = false;

            byte[] bytes = new byte[1 + sizeof(int) + sizeof(int)];
            bytes[0] = (byte)Command.ChangeDir;
            Array.Copy(BitConverter.GetBytes(mClientSessionId), 0, bytes, 1, sizeof(int));

            Array.Copy(BitConverter.GetBytes(nFileIdx), 0, bytes, 5, sizeof(int));

            bytes = mClient.Send(bytes, RETRY_CNT);
            var nameStr = Encoding.UTF8.GetString(bytes);

            if (nameStr == "<<<NG>>>")
            {
                cannotAccess = true;

                return null;
            }

            List<string> names = new List<string>();
            if (!string.IsNullOrEmpty(nameStr))
            {
                names.AddRange(nameStr.Split(';'));
            }

            return names.Select(name => new ViewFileInfo(name)).ToArray();
        }
        /// <summary>
        /// カレントディレクトリを指定名のディレクトリに変更
        /// </summary>
        public IViewFileInfo[] ChangeDirTo(string strCurrentDir, out bool cannotAccess)
        {
            // The request is the command, the session id, a 4-byte byte length, then the UTF-8
            // path. The reply is handled like the other directory changes.
            cannotAccess = false;

            // Backslashes are turned into forward slashes before encoding, so "a\b" is sent as
            // "a/b".
            strCurrentDir = strCurrentDir.Replace("\\", "/");
            byte[] dirBytes = Encoding.UTF8.GetBytes(strCurrentDir);

            List<byte> buff = new List<byte>();
            buff.Add((byte)Command.ChangeDirTo);
            buff.AddRange(BitConverter.GetBytes(mClientSessionId));
            buff.AddRange(BitConverter.GetBytes(dirBytes.Length));
            buff.AddRange(dirBytes);

            var bytes = mClient.Send(buff.ToArray(), RETRY_CNT);
            var nameStr = Encoding.UTF8.GetString(bytes);

            if (nameStr == "<<<NG>>>")
            {
                cannotAccess = true;

                return null;
            }

            List<string> names = new List<string>();
            if (!string.IsNullOrEmpty(nameStr))
            {
                names.AddRange(nameStr.Split(';'));
            }

            return names.Select(name => new ViewFileInfo(name)).ToArray();
        }

        /// <summary>
        /// ダウンロード対象ファイル情報を取得する。
        /// </summary>
        public void GetDownloadFileNames(int[] nFileIdxArr, out List<IDownloadFileInfo> fileInfoList, out List<string> strDirNames)
        {
            // The request is the command, the session id, the index count, then four bytes per
            // index. Indices [3, 7] give 1 + 4 + 4 + 8 = 17 bytes.
            fileInfoList = new List<IDownloadFileInfo>();
            strDirNames = new List<string>();

            List<byte> buff = new List<byte>();
            buff.Add((byte)Command.GetDownloadFileNames);
            buff.AddRange(BitConverter.GetBytes(mClientSessionId));
            buff.AddRange(BitConverter.GetBytes(nFileIdxArr.Length));
            foreach (var nFileIdx in nFileIdxArr)
            {
                buff.AddRange(BitConverter.GetBytes(nFileIdx));
            }

            var bytes = mClient.Send(buff.ToArray(), RETRY_CNT);

            var nameStr = Encoding.UTF8.GetString(bytes);

            // The reply is two '\n'-separated parts. The first is the ';'-joined file entries with
            // their '*' markers, and the second is the ';'-joined directory names. The second part
            // is read by position, so the reply has to contain the newline.
            var fileNames = nameStr.Split('\n')[0];
            var dirNames = nameStr.Split('\n')[1];

            if (!string.IsNullOrEmpty(fileNames))
            {
                fileInfoList.AddRange(fileNames.Split(';').Select(fileInfo => new DownloadFileInfo(fileInfo)));
            }
            if (!string.IsNullOrEmpty(dirNames))
            {
                strDirNames.AddRange(dirNames.Split(';'));
            }
        }
        /// <summary>
        /// 取得した対象ファイル一覧（ファイル＋グループファイル）からダウンロードを実施する。
        /// </summary>
        public void Download(string strDownloadDir, List<IDownloadFileInfo> fileInfoList, List<string> strDirNames,
                                Action<int, int> onFileProgressChanged,
                                Action<int, int, long, long> onBlockProgressChanged)
        {
            // The elapsed milliseconds are passed to every block progress callback, alongside the
            // running byte total.
            System.Diagnostics.Stopwatch sw = new System.Diagnostics.Stopwatch();
            sw.Start();

            var nFileNum = fileInfoList.Count;

            // nTotalDownloadSize counts bytes already written to disk. nDownloadFileCnt counts
            // finished entries, where each group member counts when it is reached and each group
            // parent counts when its whole group has been written.
            long nTotalDownloadSize = 0;
            int nDownloadFileCnt = 0;

            // 送信処理したグループファイルを格納する List。直近のものファイルのみ格納する
            List<GroupQueueItem> groupQueue = new List<GroupQueueItem>();
            // Finds the queue item for a parent index under the list's lock. It returns null once
            // RemoveFinishedItem has removed that item.
            Func<int, GroupQueueItem> getGroupQueueItem = idx => { lock (groupQueue) return groupQueue.Where(item => item.FileIdx == idx).FirstOrDefault(); };

            // j is sent to the server as the file index, so fileInfoList must keep the order that
            // GetDownloadFileNames returned.
            for (int j = 0; j < nFileNum; j++)
            {
                int removeCnt;
                // Finished groups are collected at the start of each entry, adding their sizes and
                // counts. An exception recorded by a group callback is rethrown here.
                nTotalDownloadSize += GroupQueueItem.RemoveFinishedItem(groupQueue, out removeCnt);
                nDownloadFileCnt += removeCnt;

                var fileInfo = fileInfoList[j];

                // A group parent triggers one asynchronous request that brings back the data of
                // every child. Members that are not parents are only counted, because their bytes
                // arrive inside the parent's response.
                if (fileInfo.IsGroup)
                {
                    // グループ親の場合、全ファイルのダウンロードを要求し、中身の分解までは内部で実施。
                    if (fileInfo.IsGroupParent)
                    {
                        // The item is added before the request starts, so that the callback can
                        // always find it by index.
                        lock (groupQueue)
                        {
                            groupQueue.Add(new GroupQueueItem() { FileIdx = j });
                        }
                        // All names are passed so the callback can map the child indices in the
                        // response back to file names. Each child file is opened with CreateNew,
                        // its length is added to the item's TotalSize, and its directory is
                        // created first if needed.
                        GetDownloadGroupData(j, fileInfoList.Select(info=>info.FileName).ToList(), (fileIdx, fileNames, groupData) =>
                            {
                                for (int k = 0; k < fileNames.Count; k++)
                                {
                                    var filePath = CombineDownloadPath(strDownloadDir, fileNames[k]);
                                    var parentDir = Path.GetDirectoryName(filePath);
                                    if (!Directory.Exists(parentDir))
                                    {
                                        Directory.CreateDirectory(parentDir);
                                    }
                                    using (FileStream stream = new FileStream(filePath, FileMode.CreateNew, FileAccess.Write, FileShare.Read))
                                    {
                                        var bytes = groupData[k];
                                        getGroupQueueItem(fileIdx).TotalSize += bytes.Length;
                                        stream.Write(bytes, 0, bytes.Length);
                                    }
                                }
                                // Finished is set only after every child has been written, so the
                                // main loop never counts a group that is only partly on disk.
                                getGroupQueueItem(fileIdx).Finished = true;
                            }, (param, ex)=>
                            {
                                // param is the parent index that GetDownloadGroupData passes as
                                // the asynchronous state, so the cast finds the same item.
                                getGroupQueueItem((int)param).Exception = ex;
                            });

                        // Keeps no more than 10 groups pending. The loop polls every 10 ms and
                        // collects finished ones, or rethrows their exception, before the next
                        // entry is handled.
                        while (groupQueue.Count > 10)
                        {
                            Thread.Sleep(10);
                            nTotalDownloadSize += GroupQueueItem.RemoveFinishedItem(groupQueue, out removeCnt);
                            nDownloadFileCnt += removeCnt;
                        }
                    }
                    else
                    {
                        // The member is counted now, because its data is written by its parent's
                        // callback.
                        nDownloadFileCnt++;
                    }

                    // The group path reports block progress as 1 of 1, along with the running byte
                    // total.
                    if (onBlockProgressChanged != null)
                    {
                        onBlockProgressChanged(1, 1, nTotalDownloadSize, sw.ElapsedMilliseconds);
                    }
                }
                else
                {
                    // A plain file is fetched block by block. The block count is requested
                    // synchronously, then each block is requested asynchronously with its index as
                    // the state, and the callback stores the block in that slot.
                    var nBlockCnt = GetDownloadBlockCnt(j);

                    var fileDataArr = new byte[nBlockCnt][];
                    Exception downloadException = null;
                    Action<object, byte[]> downloadCallback = (asyncState, blockBytes) =>
                    {
                        int blockIdx = (int)asyncState;
                        fileDataArr[blockIdx] = blockBytes;
                    };
                    Action<object, Exception> onDownloadException = (asyncState, ex) =>
                    {
                        downloadException = ex;
                    };

                    // nSavingBlockIdx is the next block to write. saveFile writes the blocks that
                    // have arrived in a row from there, clears each slot to release its memory,
                    // and stops at the first gap. If blocks 0 and 2 have arrived but 1 has not,
                    // only 0 is written, and 1 and 2 follow on a later call.
                    int nSavingBlockIdx = 0;
                    Action<FileStream> saveFile = (stream) =>
                    {
                        // 受信順に書き込み
                        for (int blockIdx = nSavingBlockIdx; blockIdx < nBlockCnt; blockIdx++)
                        {
                            var fileData = fileDataArr[blockIdx];
                            if (fileData == null)
                            {
                                break;
                            }
                            stream.Write(fileData, 0, fileData.Length);
                            nTotalDownloadSize += fileData.Length;
                            fileDataArr[blockIdx] = null;
                            nSavingBlockIdx++;
                        }
                    };

                    var filePath = CombineDownloadPath(strDownloadDir, fileInfo.FileName);
                    var parentDir = Path.GetDirectoryName(filePath);
                    if (!Directory.Exists(parentDir))
                    {
                        Directory.CreateDirectory(parentDir);
                    }
                    // CreateNew makes opening fail when a file already exists at the target path.
                    // The stream stays open while all of the file's blocks are requested and
                    // written.
                    using (FileStream stream = new FileStream(filePath, FileMode.CreateNew, FileAccess.Write, FileShare.Read))
                    {
                        // Every block request is issued without waiting for its reply, and
                        // whatever has arrived in order is written in between. No further requests
                        // are issued once an exception has been recorded.
                        for (int blockIdx = 0; blockIdx < nBlockCnt; blockIdx++)
                        {
                            if (downloadException != null)
                            {
                                break;
                            }

                            // ブロックを受信
                            GetDownloadBlockData(j, blockIdx, downloadCallback, onDownloadException);

                            saveFile(stream);
                            if (onBlockProgressChanged != null)
                            {
                                onBlockProgressChanged(nSavingBlockIdx, nBlockCnt, nTotalDownloadSize, sw.ElapsedMilliseconds);
                            }
                        }

                        // After all requests are out, polls every 10 ms until every block has been
                        // written or an exception is recorded.
                        while (nSavingBlockIdx < nBlockCnt)
                        {
                            if (downloadException != null)
                            {
                                break;
                            }

                            Thread.Sleep(10);

                            saveFile(stream);
                            if (onBlockProgressChanged != null)
                            {
                                onBlockProgressChanged(nSavingBlockIdx, nBlockCnt, nTotalDownloadSize, sw.ElapsedMilliseconds);
                            }
                        }

                        // The exception is thrown inside the using block, so the stream is closed
                        // first, and the blocks written so far stay in the file.
                        if (downloadException != null)
                        {
                            throw downloadException;
                        }
                    }

                    nDownloadFileCnt++;
                }
                // Reported after every entry. Group parents whose data is still pending are not
                // yet included in the count.
                if (onFileProgressChanged != null)
                {
                    onFileProgressChanged(nDownloadFileCnt, nFileNum);
                }
            }

            // 残りのグループを完了まで待つ
            while (groupQueue.Count > 0)
            {
                Thread.Sleep(10);
                int removeCnt;
                nTotalDownloadSize += GroupQueueItem.RemoveFinishedItem(groupQueue, out removeCnt);
                nDownloadFileCnt += removeCnt;
                if (onBlockProgressChanged != null)
                {
                    onBlockProgressChanged(1, 1, nTotalDownloadSize, sw.ElapsedMilliseconds);
                }
                // File progress is reported here only when a pass actually removed a finished
                // group.
                if (removeCnt > 0 && onFileProgressChanged != null)
                {
                    onFileProgressChanged(nDownloadFileCnt, nFileNum);
                }
            }

            // Directories listed by GetDownloadFileNames are created last, so they exist locally
            // even when no file was downloaded into them. Their names go through the same
            // containment check as file names.
            foreach (var strDirName in strDirNames)
            {
                var dirName = CombineDownloadPath(strDownloadDir, strDirName);
                if (!Directory.Exists(dirName))
                {
                    Directory.CreateDirectory(dirName);
                }
            }
        }

        /// <summary>
        /// 事前検査し、クライアント、サーバーの処理時間を１回分に減らす。
        /// </summary>
        public int CheckUploadFiles(string strBaseDir, ICollection<string> strFileNames, bool isOverwriteMode)
        {
            var strFileNameInfo = strFileNames
                .Select(name => name.Substring(strBaseDir.Length).Trim(Path.DirectorySeparatorChar)).ToArray();
            var strFileNameInfoPath = Program.JoinString(strFileNameInfo, ";");

            // In overwrite mode, the ';'-joined list is sent with the prefix "overwrite:" on the
            // same string.
            if (isOverwriteMode)
            {
                strFileNameInfoPath = "overwrite:" + strFileNameInfoPath;
            }

            var fileNameBytes = Encoding.UTF8.GetBytes(strFileNameInfoPath);
            // The request is the command, the session id at offset 1, the byte length at offset 5,
            // and the UTF-8 text from offset 9.
            byte[] bytes = new byte[1 + sizeof(int) + sizeof(int) + fileNameBytes.Length];
            bytes[0] = (byte)Command.CheckUploadFiles;
            Array.Copy(BitConverter.GetBytes(mClientSessionId), 0, bytes, 1, sizeof(int));
            Array.Copy(BitConverter.GetBytes(fileNameBytes.Length), 0, bytes, 5, sizeof(int));
            Array.Copy(fileNameBytes, 0, bytes, 9, fileNameBytes.Length);

            // The server's first four reply bytes are returned as an int without interpretation.
            bytes = mUploadClient.Send(bytes, RETRY_CNT);

            var result = BitConverter.ToInt32(bytes, 0);

            return result;
        }
        public void Upload(string strBaseDir, ICollection<string> strFileNames, Action<int, int> onFileProgressChanged, Action<int, int, long, long> onBlockProgressChanged)
        {
            System.Diagnostics.Stopwatch sw = new System.Diagnostics.Stopwatch();
            sw.Start();

            // Relative names are built the same way as in CheckUploadFiles. They are matched to
            // the files by the counter j while strFileNames is enumerated again, so both passes
            // must yield the same order.
            var strRelativeFileNameArr = strFileNames
                .Select(name=>name.Substring(strBaseDir.Length).Trim(Path.DirectorySeparatorChar)).ToArray();
            var nFileNum = strFileNames.Count;

            long nTotalUploadSize = 0;

            int j = -1;
            foreach (var strFileName in strFileNames)
            {
                j++;
                // A 0-byte file gives 0 blocks. Its name is still registered, but no block data is
                // sent.
                var size = new FileInfo(strFileName).Length;
                int nBlockCnt = (int)decimal.Ceiling((decimal)size / BLOCK_SIZE);

                // The name and block count are registered synchronously before any block of the
                // file is sent. The returned int is not checked.
                SetUploadFileName(strRelativeFileNameArr[j], nBlockCnt);

                // The callback marks blocks as confirmed in uploadFinished. uploadSize keeps each
                // block's length, so confirmed bytes can be added up in order.
                bool[] uploadFinished = new bool[nBlockCnt];
                int[] uploadSize = new int[nBlockCnt];
                Exception uploadException = null;
                Action<object, byte[]> uploadCallback = (asyncState, blockBytes) =>
                {
                    int blockIdx = (int)asyncState;
                    uploadFinished[blockIdx] = true;
                };
                Action<object, Exception> onUploadException = (asyncState, ex) =>
                {
                    uploadException = ex;
                };

                // nUploadingBlockIdx counts the confirmed blocks in a row from block 0.
                // handleHistory advances it, adding each block's size, and stops at the first
                // unconfirmed block.
                int nUploadingBlockIdx = 0;
                Action handleHistory = () =>
                {
                    for (int blockIdx = nUploadingBlockIdx; blockIdx < nBlockCnt; blockIdx++)
                    {
                        if (!uploadFinished[blockIdx])
                        {
                            break;
                        }

                        nTotalUploadSize += uploadSize[blockIdx];
                        nUploadingBlockIdx++;
                    }
                };

                using (var stream = new FileStream(strFileName, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    for (int blockIdx = 0; blockIdx < nBlockCnt; blockIdx++)
                    {
                        // A short read is copied into an array of the exact length, so only the
                        // bytes actually read are sent. For a 2,500,000-byte file, the third block
                        // is 402,848 bytes.
                        byte[] blockBytes = new byte[BLOCK_SIZE];
                        int blockSize = stream.Read(blockBytes, 0, blockBytes.Length);
                        if (blockSize < blockBytes.Length)
                        {
                            var tmp = new byte[blockSize];
                            Array.Copy(blockBytes, 0, tmp, 0, blockSize);
                            blockBytes = tmp;
                        }
                        uploadSize[blockIdx] = blockBytes.Length;

                        // ブロックアップロード
                        SetUploadBlockData(blockIdx, blockBytes, uploadCallback, onUploadException);

                        handleHistory();

                        // Limits how far confirmations may lag behind. At blockIdx 15, this loop
                        // waits until nUploadingBlockIdx reaches 5, polling every 10 ms, and gives
                        // up early once an exception is recorded.
                        while (nUploadingBlockIdx < blockIdx - 10)
                        {
                            if (uploadException != null)
                            {
                                break;
                            }
                            Thread.Sleep(10);

                            handleHistory();
                        }
                        // A recorded exception is thrown before any progress is reported for this
                        // block, and the using block closes the file.
                        if (uploadException != null)
                        {
                            throw uploadException;
                        }

                        if (onBlockProgressChanged != null)
                        {
                            onBlockProgressChanged(nUploadingBlockIdx, nBlockCnt, nTotalUploadSize, sw.ElapsedMilliseconds);
                        }
                    }

                    // 残りアップロード状況待ち
                    while (nUploadingBlockIdx < nBlockCnt)
                    {
                        if (uploadException != null)
                        {
                            break;
                        }
                        Thread.Sleep(10);

                        handleHistory();

                        if (onBlockProgressChanged != null)
                        {
                            onBlockProgressChanged(nUploadingBlockIdx, nBlockCnt, nTotalUploadSize, sw.ElapsedMilliseconds);
                        }
                    }

                    if (uploadException != null)
                    {
                        throw uploadException;
                    }
                }

                // File progress is reported only after every block of the file has been confirmed.
                if (onFileProgressChanged != null)
                {
                    onFileProgressChanged(j + 1, nFileNum);
                }
            }
        }

        /// <summary>
        /// 指定ファイルを削除する。
        /// </summary>
        public int DeleteFile(int[] nFileIdxArr)
        {
            // The request is the command, the session id, the index count at offset 5, then four
            // bytes per index from offset 9. Two indices give 17 bytes.
            byte[] bytes = new byte[1 + sizeof(int) + sizeof(int) + 4 * nFileIdxArr.Length];
            bytes[0] = (byte)Command.DeleteFile;
            Array.Copy(BitConverter.GetBytes(mClientSessionId), 0, bytes, 1, sizeof(int));
            Array.Copy(BitConverter.GetBytes(nFileIdxArr.Length), 0, bytes, 5, sizeof(int));

            int to = 9;
            foreach (var nFileIdx in nFileIdxArr)
            {
                Array.Copy(BitConverter.GetBytes(nFileIdx), 0, bytes, to, sizeof(int));
                to += 4;
            }

            bytes = mUploadClient.Send(bytes, RETRY_CNT);

            var result = BitConverter.ToInt32(bytes, 0);

            return result;
        }

        /// <summary>
        /// 指定ディレクトリを作成する。
        /// </summary>
        public int CreateDir(ICollection<string> strDirNames)
        {
            // Names are joined by ';' and sent as UTF-8, with the byte length at offset 5 and the
            // text from offset 9. The server's int reply is returned as-is.
            byte[] strDirNamesBytes = Encoding.UTF8.GetBytes(Program.JoinString(strDirNames, ";"));
            byte[] bytes = new byte[1 + sizeof(int) + sizeof(int) + strDirNamesBytes.Length];
            bytes[0] = (byte)Command.CreateDir;
            Array.Copy(BitConverter.GetBytes(mClientSessionId), 0, bytes, 1, sizeof(int));

            Array.Copy(BitConverter.GetBytes(strDirNamesBytes.Length), 0, bytes, 5, sizeof(int));
            Array.Copy(strDirNamesBytes, 0, bytes, 9, strDirNamesBytes.Length);

            bytes = mUploadClient.Send(bytes, RETRY_CNT);

            var result = BitConverter.ToInt32(bytes, 0);

            return result;
        }

        /// <summary>
        /// 指定ファイルをリネームする。
        /// </summary>
        public int Rename(int nFileIdx, string strNewName)
        {
            // The request holds the file index at offset 5, the UTF-8 name length at offset 9, and
            // the name from offset 13. The int reply is returned unchanged.
            byte[] strNewNameBytes = Encoding.UTF8.GetBytes(strNewName);
            byte[] bytes = new byte[1 + sizeof(int) + sizeof(int) + sizeof(int) + strNewNameBytes.Length];
            bytes[0] = (byte)Command.Rename;
            Array.Copy(BitConverter.GetBytes(mClientSessionId), 0, bytes, 1, sizeof(int));

            Array.Copy(BitConverter.GetBytes(nFileIdx), 0, bytes, 5, sizeof(int));
            Array.Copy(BitConverter.GetBytes(strNewNameBytes.Length), 0, bytes, 9, sizeof(int));
            Array.Copy(strNewNameBytes, 0, bytes, 13, strNewNameBytes.Length);

            bytes = mUploadClient.Send(bytes, RETRY_CNT);

            var result = BitConverter.ToInt32(bytes, 0);

            return result;
        }

        /// <summary>
        /// サーバから受け取った名前をダウンロード先フォルダと結合する。フォルダの外を指す名前は例外。
        /// </summary>
        private static string CombineDownloadPath(string strDownloadDir, string strName)
        {
            // A null or empty download directory stands for the current directory. Both full paths
            // lose any trailing separators before they are compared.
            var strBaseFullPath = Path.GetFullPath(string.IsNullOrEmpty(strDownloadDir) ? "." : strDownloadDir)
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            var strFullPath = Path.GetFullPath(Path.Combine(strBaseFullPath + Path.DirectorySeparatorChar, strName))
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            // The target must equal the base or start with the base plus a separator, compared
            // case-insensitively. The separator keeps "C:\dl2\x" from passing as being inside
            // "C:\dl". A name such as "..\x" under base "C:\dl" resolves to "C:\x" and throws.
            if (!string.Equals(strFullPath, strBaseFullPath, StringComparison.OrdinalIgnoreCase)
                && !strFullPath.StartsWith(strBaseFullPath + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            {
                throw new IOException("Invalid file name: " + strName);
            }
            // The returned path is combined from the directory as given, which may be relative,
            // rather than from the resolved full path.
            return Path.Combine(strDownloadDir, strName);
        }

        /// <summary>
        /// ダウンロードブロック数を取得する。
        /// </summary>
        private int GetDownloadBlockCnt(int nFileIdx)
        {
            // A 9-byte synchronous request: the command, the session id, and the file index at
            // offset 5. The first four reply bytes give the block count.
            byte[] bytes = new byte[1 + sizeof(int) + sizeof(int)];
            bytes[0] = (byte)Command.GetDownloadBlockCnt;
            Array.Copy(BitConverter.GetBytes(mClientSessionId), 0, bytes, 1, sizeof(int));
            Array.Copy(BitConverter.GetBytes(nFileIdx), 0, bytes, 5, sizeof(int));

            bytes = mClient.Send(bytes, RETRY_CNT);
            var result = BitConverter.ToInt32(bytes, 0);

            return result;
        }

        /// <summary>
        /// ダウンロードブロックの非同期 Send を開始する。
        /// </summary>
        /// <param name="sendCallback">async に Send 完了したコールバック</param>
        /// <param name="onException">async に例外が発生したコールバック</param>
        private void GetDownloadBlockData(int nFileIdx, int nBlockIdx, Action<object, byte[]> sendCallback, Action<object, Exception> onException)
        {
            // A 13-byte request with the file index at offset 5 and the block index at offset 9.
            // The block index is also the asynchronous state, which Download's callback uses as
            // the slot number.
            byte[] bytes = new byte[1 + sizeof(int) + sizeof(int) + sizeof(int)];
            bytes[0] = (byte)Command.GetDownloadBlockData;
            Array.Copy(BitConverter.GetBytes(mClientSessionId), 0, bytes, 1, sizeof(int));
            Array.Copy(BitConverter.GetBytes(nFileIdx), 0, bytes, 5, sizeof(int));
            Array.Copy(BitConverter.GetBytes(nBlockIdx), 0, bytes, 9, sizeof(int));

            // こちらは指定された送信圧縮モード
            mClient.SendAsync(bytes, nBlockIdx, sendCallback, onException, RETRY_CNT);
        }

        /// <summary>
        /// ダウンロードグループデータの非同期 Send を開始する。
        /// </summary>
        /// <param name="onException">async に例外が発生したコールバック</param>
        private void GetDownloadGroupData(int nParentFileIdx, List<string> strAllFileNames, Action<int, List<string>, List<byte[]>> sendCallback, Action<object, Exception> onException)
        {
            byte[] bytes = new byte[1 + sizeof(int) + sizeof(int)];
            bytes[0] = (byte)Command.GetDownloadGroupData;
            Array.Copy(BitConverter.GetBytes(mClientSessionId), 0, bytes, 1, sizeof(int));
            Array.Copy(BitConverter.GetBytes(nParentFileIdx), 0, bytes, 5, sizeof(int));

            // The parent index is the asynchronous state, which the exception callback in Download
            // casts back to find its queue item.
            mClient.SendAsync(bytes, nParentFileIdx, (param, responseBytes) =>
            { 
                List<string> fileNames = new List<string>();
                List<byte[]> groupData = new List<byte[]>();

                int j = 0;
                // The response is an int child count, then for each child an int index into
                // strAllFileNames, an int length and that many bytes. Two children (index 5 with 3
                // bytes, index 6 with 0 bytes) take 4 + 11 + 8 = 23 bytes.
                int nChildNum = BitConverter.ToInt32(responseBytes, j);
                j += sizeof(int);
                for (int i = 0; i < nChildNum; i++)
                {
                    int nFileIdx = BitConverter.ToInt32(responseBytes, j);
                    j += sizeof(int);

                    int nBlockSize = BitConverter.ToInt32(responseBytes, j);
                    j += sizeof(int);
                    byte[] blockBytes = new byte[nBlockSize];
                    Array.Copy(responseBytes, j, blockBytes, 0, nBlockSize);
                    j += nBlockSize;

                    fileNames.Add(strAllFileNames[nFileIdx]);
                    groupData.Add(blockBytes);
                }

                // The callback receives the parent index captured from the method argument,
                // together with the names and data lists in response order.
                sendCallback(nParentFileIdx, fileNames, groupData);
            }, onException, RETRY_CNT);
        }

        /// <summary>
        /// アップロードファイル名を設定する
        /// </summary>
        private int SetUploadFileName(string strFileName, int nBlockCnt)
        {
            // The request is the command, the session id, the name length at offset 5, the UTF-8
            // name from offset 9, and then the block count. A 5-byte name puts the count at offset
            // 14, for 18 bytes in total.
            var fileNameBytes = Encoding.UTF8.GetBytes(strFileName);
            byte[] bytes = new byte[1 + sizeof(int) + sizeof(int) + fileNameBytes.Length + sizeof(int)];
            bytes[0] = (byte)Command.SetUploadFileName;
            Array.Copy(BitConverter.GetBytes(mClientSessionId), 0, bytes, 1, sizeof(int));
            Array.Copy(BitConverter.GetBytes(fileNameBytes.Length), 0, bytes, 5, sizeof(int));
            Array.Copy(fileNameBytes, 0, bytes, 9, fileNameBytes.Length);
            Array.Copy(BitConverter.GetBytes(nBlockCnt), 0, bytes, 9 + fileNameBytes.Length, sizeof(int));

            bytes = mUploadClient.Send(bytes, RETRY_CNT);

            var result = BitConverter.ToInt32(bytes, 0);

            return result;
        }

        /// <summary>
        /// アップロードブロックを送信する
        /// </summary>
        /// <param name="sendCallback">ブロック送信完了時にコールバックされる。</param>
        private void SetUploadBlockData(int nBlockIdx, byte[] blockBytes, Action<object, byte[]> sendCallback, Action<object, Exception> onException)
        {
            // The block index goes at offset 5, the data length at offset 9 and the data from
            // offset 13. The block index is also passed as the asynchronous state that Upload's
            // callback casts to mark that block as confirmed.
            byte[] bytes = new byte[1 + sizeof(int) + sizeof(int) + sizeof(int) + blockBytes.Length];
            bytes[0] = (byte)Command.SetUploadBlockData;
            Array.Copy(BitConverter.GetBytes(mClientSessionId), 0, bytes, 1, sizeof(int));
            Array.Copy(BitConverter.GetBytes(nBlockIdx), 0, bytes, 5, sizeof(int));
            Array.Copy(BitConverter.GetBytes(blockBytes.Length), 0, bytes, 9, sizeof(int));
            Array.Copy(blockBytes, 0, bytes, 13, blockBytes.Length);

            mUploadClient.SendAsync(bytes, nBlockIdx, sendCallback, onException, RETRY_CNT);
        }

    }
}
