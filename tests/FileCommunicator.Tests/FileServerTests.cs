/*
 * xUnit tests that run a real FileServer through TestServer and drive it over localhost with
 * FileClient, covering browsing, shares, download listing and group packing, upload, delete,
 * create, rename, read-only refusal and each compression mode. Each server lives in a using block
 * so it is disposed when the test ends. Most file operations name entries by their index in the
 * session's latest listing, which IndexOf refreshes by changing to the share root before looking
 * the name up.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Valsanex.FileCommunicator;
using Valsanex.Tool.Net;
using Xunit;

namespace FileCommunicator.Tests
{
    public class FileServerTests
    {
        const int MiB = 1024 * 1024;

        static string[] Names(IEnumerable<FileClient.IViewFileInfo> infos)
        {
            return infos.Select(info => info.FileName).ToArray();
        }

        /// <summary>
        /// Returns -1 when the name is absent; the ChangeDirTo call also resets the session's
        /// listing to the share root, which is what the returned index refers to.
        /// </summary>
        static int IndexOf(FileClient client, string name)
        {
            bool noAccess;
            return Array.IndexOf(Names(client.ChangeDirTo("/", out noAccess)), name);
        }

        /// <summary>
        /// One writable and one read-only account; the MainForm server-mode test enters the same
        /// pairs as text.
        /// </summary>
        static Dictionary<string, FileServer.UserInfo> Users()
        {
            return new Dictionary<string, FileServer.UserInfo>
            {
                { "user", new FileServer.UserInfo { Password = "pass" } },
                { "ro", new FileServer.UserInfo { Password = "pw", IsReadOnly = true } },
            };
        }

        [Fact]
        public void LoginIsAnonymousWithoutUsersAndCheckedWithUsers()
        {
            bool isReadOnly;
            using (var server = new TestServer())
            {
                // With no user table, null credentials open a session that is not read-only.
                Assert.True(new FileClient("localhost", server.Port, ZipTcpClient.CompressionMethod.NoZip).StartSession(null, null, out isReadOnly));
                Assert.False(isReadOnly);
            }
            using (var server = new TestServer(Users()))
            {
                TestServer.AssertUsersLogIn(server.Port);
            }
        }

        [Fact]
        public void BrowsesFoldersWithinTheShareRoot()
        {
            using (var server = new TestServer())
            {
                Directory.CreateDirectory(Path.Combine(server.Share(), "b", "c"));
                File.WriteAllText(Path.Combine(server.Share(), "a.txt"), "a");
                var client = server.Login();
                bool noAccess;

                var top = client.GetFileNames();
                // The folder is listed before the file although its name sorts after it, and a
                // file's Size is its byte count.
                Assert.Equal(new[] { "b", "a.txt" }, Names(top));
                Assert.True(top[0].IsDir);
                Assert.Equal(1, top[1].Size);
                Assert.Equal(new[] { "c" }, Names(client.ChangeDirToChild(0, out noAccess)));
                Assert.Equal(Names(top), Names(client.ChangeDirToParent(out noAccess)));
                Assert.False(noAccess);
                // Going up from the share root is refused: the result is null and noAccess is set.
                Assert.Null(client.ChangeDirToParent(out noAccess));
                Assert.True(noAccess);

                Assert.Empty(client.ChangeDirTo("/b/c/", out noAccess));
                Assert.False(noAccess);
                Assert.Null(client.ChangeDirTo("/missing/", out noAccess));
                Assert.True(noAccess);
                // Absolute paths start at the share root; a missing folder or one that climbs
                // above the root is refused the same way.
                Assert.Null(client.ChangeDirTo("/../", out noAccess));
                Assert.True(noAccess);

                var port = TestServer.FreePort();
                // A share path ending in a separator must navigate alike, so the child and parent
                // changes are repeated against a second server given that path.
                using (new FileServer(port, new[] { "Slashed" }, new[] { server.Share() + Path.DirectorySeparatorChar }, null))
                {
                    var slashed = new FileClient("localhost", port, ZipTcpClient.CompressionMethod.NoZip);
                    bool isReadOnly;
                    slashed.StartSession(null, null, out isReadOnly);
                    Assert.Equal(new[] { "c" }, Names(slashed.ChangeDirToChild(0, out noAccess)));
                    Assert.Equal(Names(top), Names(slashed.ChangeDirToParent(out noAccess)));
                }
            }
        }

        [Fact]
        public void ListsSharesAndChangesToTheSecond()
        {
            using (var server = new TestServer(shareCount: 2))
            {
                File.WriteAllText(Path.Combine(server.Share(1), "second.txt"), "2");
                var client = server.Login();

                Assert.Equal(new[] { "Share0", "Share1" }, client.GetShareNames());
                // A second session is opened before the share change so the test can show that the
                // chosen share is held per session.
                var other = server.Login();
                Assert.Equal(new[] { "second.txt" }, Names(client.ChangeShareNo(1)));
                Assert.Equal(new[] { "second.txt" }, Names(client.GetFileNames()));

                bool noAccess;
                Assert.Empty(other.ChangeDirTo("/", out noAccess));
                // An index past the last share throws and leaves the other session on share 0, and
                // a new login also starts on share 0, which is empty here.
                Assert.Throws<ZipTcpServer.ServerException>(() => other.ChangeShareNo(2));
                Assert.Empty(other.ChangeDirTo("/", out noAccess));
                Assert.Empty(server.Login().GetFileNames());
            }
        }

        [Fact]
        public void DownloadsAFolderWithBigAndSmallFilesAndAnEmptyFolder()
        {
            using (var server = new TestServer())
            {
                var files = new[] { "big.bin", "s1.txt", Path.Combine("sub", "s2.txt"), Path.Combine("sub", "s3.txt") }
                    .Select(name => Path.Combine("data", name)).ToArray();
                var sizes = new[] { 2 * MiB + 123, 100, 600 * 1024, 600 * 1024 + 1 };
                var contents = files.Select((name, i) => TestServer.WriteFile(Path.Combine(server.Share(), name), sizes[i])).ToArray();
                Directory.CreateDirectory(Path.Combine(server.Share(), "data", "empty"));
                var client = server.Login();

                List<FileClient.IDownloadFileInfo> fileInfos;
                List<string> emptyDirNames;
                // Index 0 is the data folder, the only entry at the share root, so the reply
                // expands it recursively.
                client.GetDownloadFileNames(new[] { 0 }, out fileInfos, out emptyDirNames);
                // Both sides are sorted because the order of a recursive file search is not fixed.
                Assert.Equal(files.OrderBy(name => name), fileInfos.Select(info => info.FileName).OrderBy(name => name));
                // Only data/empty is reported, since data and sub both hold files.
                Assert.Equal(new[] { Path.Combine("data", "empty") }, emptyDirNames);

                var target = TestServer.NewTempDir();
                // Download takes both lists from GetDownloadFileNames, writes each file under
                // target by its relative name and recreates the empty folder.
                client.Download(target, fileInfos, emptyDirNames, null, null);
                for (int i = 0; i < files.Length; i++)
                    Assert.Equal(contents[i], File.ReadAllBytes(Path.Combine(target, files[i])));
                Assert.True(Directory.Exists(Path.Combine(target, "data", "empty")));
                Directory.Delete(target, true);
            }
        }

        [Fact]
        public void PacksSmallFilesIntoGroupsWithinABlock()
        {
            using (var server = new TestServer())
            {
                var sizes = new Dictionary<string, int> { { "s1", 100 }, { "s2", 600 * 1024 }, { "s3", 600 * 1024 }, { "big", MiB }, { "s4", 0 } };
                foreach (var size in sizes)
                    TestServer.WriteFile(Path.Combine(server.Share(), size.Key), size.Value);
                var client = server.Login();

                List<FileClient.IDownloadFileInfo> fileInfos;
                List<string> emptyDirNames;
                // Indices are sent in the dictionary's order and the reply keeps that order, which
                // the flag lists below follow.
                client.GetDownloadFileNames(sizes.Keys.Select(name => IndexOf(client, name)).ToArray(), out fileInfos, out emptyDirNames);

                Assert.Equal(sizes.Keys, fileInfos.Select(info => info.FileName));
                // Traced: s1 (100 bytes) opens group 0 as parent, s2 (600 KiB) joins it, s3 (600
                // KiB) would overflow so it opens group 1 as parent, big (1 MiB) is not below the
                // block and stays ungrouped, and s4 (0 bytes) joins group 1; so the block lies
                // between 600 KiB plus 100 bytes and 1 MiB.
                Assert.Equal(new[] { true, true, true, false, true }, fileInfos.Select(info => info.IsGroup));
                Assert.Equal(new[] { true, false, true, false, false }, fileInfos.Select(info => info.IsGroupParent));
                Assert.Empty(emptyDirNames);
            }
        }

        [Fact]
        public void UploadsFilesAfterTheOverwriteQuestion()
        {
            using (var server = new TestServer())
            {
                var local = TestServer.NewTempDir();
                var names = new[] { Path.Combine(local, "big.bin"), Path.Combine(local, "small.txt") };
                var big = TestServer.WriteFile(names[0], 3 * MiB + 7);
                var small = TestServer.WriteFile(names[1], 10);
                File.WriteAllText(Path.Combine(server.Share(), "small.txt"), "old");
                var client = server.Login();

                // Only small.txt already exists on the server, so the first check counts 1; with
                // the flag set the same check gives 0.
                Assert.Equal(1, client.CheckUploadFiles(local, names, false));
                Assert.Equal(0, client.CheckUploadFiles(local, names, true));
                // Upload sends the file of over 3 MiB and overwrites the old small.txt; both are
                // then compared byte for byte.
                client.Upload(local, names, null, null);

                Assert.Equal(big, File.ReadAllBytes(Path.Combine(server.Share(), "big.bin")));
                Assert.Equal(small, File.ReadAllBytes(Path.Combine(server.Share(), "small.txt")));

                var baseDir = Directory.CreateDirectory(Path.Combine(local, "base")).FullName;
                // A path that climbs out of the given base folder is refused by both the check and
                // the upload, and no small.txt appears in server.Root.
                var outside = new[] { Path.Combine(baseDir, "..", "small.txt") };
                Assert.Throws<ZipTcpServer.ServerException>(() => client.CheckUploadFiles(baseDir, outside, false));
                Assert.Throws<ZipTcpServer.ServerException>(() => client.Upload(baseDir, outside, null, null));
                Assert.False(File.Exists(Path.Combine(server.Root, "small.txt")));
                Directory.Delete(local, true);
            }
        }

        [Fact]
        public void DeletesAFileAndAFolder()
        {
            using (var server = new TestServer())
            {
                TestServer.WriteFile(Path.Combine(server.Share(), "dir", "inner.txt"), 5);
                TestServer.WriteFile(Path.Combine(server.Share(), "file.txt"), 5);
                TestServer.WriteFile(Path.Combine(server.Share(), "keep.txt"), 5);
                var client = server.Login();

                // Both indices come from the same root listing; the call returns 0 and only
                // keep.txt remains, so the non-empty folder went with its content.
                Assert.Equal(0, client.DeleteFile(new[] { IndexOf(client, "dir"), IndexOf(client, "file.txt") }));
                Assert.Equal(new[] { "keep.txt" }, Directory.GetFileSystemEntries(server.Share()).Select(Path.GetFileName));
            }
        }

        [Fact]
        public void CreatesAFolder()
        {
            using (var server = new TestServer())
            {
                var client = server.Login();
                Assert.Equal(0, client.CreateDir(new[] { "new" }));
                Assert.True(Directory.Exists(Path.Combine(server.Share(), "new")));
                // A name that climbs above the share returns 1 and creates nothing in server.Root.
                Assert.Equal(1, client.CreateDir(new[] { Path.Combine("..", "outside") }));
                Assert.False(Directory.Exists(Path.Combine(server.Root, "outside")));
            }
        }

        [Fact]
        public void RenamesAndRefusesAnExistingName()
        {
            using (var server = new TestServer())
            {
                File.WriteAllText(Path.Combine(server.Share(), "a.txt"), "a");
                File.WriteAllText(Path.Combine(server.Share(), "b.txt"), "b");
                Directory.CreateDirectory(Path.Combine(server.Share(), "dir"));
                var client = server.Login();

                // The same index is reused for the later renames without refreshing the listing.
                var index = IndexOf(client, "a.txt");
                Assert.Equal(0, client.Rename(index, "c.txt"));
                Assert.Equal("a", File.ReadAllText(Path.Combine(server.Share(), "c.txt")));
                // A target name that already exists gives 2, and one that climbs above the share
                // gives 1; in both cases c.txt stays in place.
                Assert.Equal(2, client.Rename(index, "b.txt"));
                Assert.Equal(1, client.Rename(index, Path.Combine("..", "c.txt")));
                Assert.True(File.Exists(Path.Combine(server.Share(), "c.txt")));
                Assert.Equal(0, client.Rename(IndexOf(client, "dir"), "folder"));
                Assert.True(Directory.Exists(Path.Combine(server.Share(), "folder")));
            }
        }

        [Fact]
        public void ReadOnlySessionCannotWrite()
        {
            using (var server = new TestServer(Users()))
            {
                var client = server.Login("ro", "pw");
                // The read-only account's CreateDir is refused with ServerException code -2, and
                // no folder is made.
                var ex = Assert.Throws<ZipTcpServer.ServerException>(() => client.CreateDir(new[] { "new" }));
                Assert.Equal(-2, ex.Code);
                Assert.False(Directory.Exists(Path.Combine(server.Share(), "new")));
            }
        }

        /// <summary>
        /// Runs once per compression mode; the file is over 1 MiB, a size the packing test shows is
        /// not grouped, so it travels as a single file both ways.
        /// </summary>
        [Theory]
        [InlineData(ZipTcpClient.CompressionMethod.NoZip)]
        [InlineData(ZipTcpClient.CompressionMethod.Lz4)]
        [InlineData(ZipTcpClient.CompressionMethod.GZip)]
        public void CompressionModeCarriesABigFileBothWays(ZipTcpClient.CompressionMethod mode)
        {
            using (var server = new TestServer())
            {
                var local = TestServer.NewTempDir();
                var path = Path.Combine(local, "big.bin");
                var content = TestServer.WriteFile(path, MiB + 5);
                var client = server.Login(mode: mode);

                // No file of that name is on the server yet, so the check counts 0.
                Assert.Equal(0, client.CheckUploadFiles(local, new[] { path }, false));
                client.Upload(local, new[] { path }, null, null);
                Assert.Equal(content, File.ReadAllBytes(Path.Combine(server.Share(), "big.bin")));

                List<FileClient.IDownloadFileInfo> fileInfos;
                List<string> emptyDirNames;
                client.GetDownloadFileNames(new[] { IndexOf(client, "big.bin") }, out fileInfos, out emptyDirNames);
                var target = TestServer.NewTempDir();
                client.Download(target, fileInfos, emptyDirNames, null, null);
                Assert.Equal(content, File.ReadAllBytes(Path.Combine(target, "big.bin")));
                Directory.Delete(local, true);
                Directory.Delete(target, true);
            }
        }
    }
}
