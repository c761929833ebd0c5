/*
 * Covers restoring file versions to disk and deleting backed-up files, folders and lists. It also
 * covers offering machines for migration. Every action runs against a fixture server folder. Each
 * test browses the index to reach versions, then acts on them through a core mapper or an account
 * manager. Results are confirmed by looking directly at the stored files under the server folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using STCommonData.BackupManagement;
using STCommonData.Context;
using Xunit;

namespace ZaldeNix.Tests
{
    public class RestoreAndDeleteTests
    {
        private readonly ServerFolder server = new ServerFolder();
        private readonly OLIndexManager index;

        public RestoreAndDeleteTests()
        {
            server.Member("anna", "password=pw\n");
            server.Machine("anna", "OFFICE", "auth=tok-office\n");
            // OLD is marked archived and holds no versions. It exists so the migration test can
            // show that it is left out.
            server.Machine("anna", "OLD", "auth=tok-old\narchive=1\n");
            server.Version("anna", "OFFICE", "C/Docs/report.txt", 1000, "first text");
            server.Version("anna", "OFFICE", "C/Docs/report.txt", 2000, "second text");
            server.Version("anna", "OFFICE", "C/Docs/Sub/photo.jpg", 1500, "jpg");
            server.Version("anna", "OFFICE", "C/readme.md", 1200, "read me");
            server.Use("anna", "pw", "tok-office");
            // The index opens in the constructor, so tests that add a cache path afterward must
            // list files again to see deltas.
            index = (OLIndexManager)OLIndexManager.GetInstance(WorkContext.Instance.ContextSettings);
        }

        /// <summary>
        /// Walks from the only volume's root along slash-separated names. An empty path returns the
        /// root itself.
        /// </summary>
        private IFolder Folder(string path)
        {
            IFolder folder = index.GetVolumeRoot(index.GetVolumes().Single());
            foreach (var name in path.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries))
            {
                folder = index.GetChildren(folder).OfType<IFolder>().Single(f => f.Name == name);
            }
            return folder;
        }

        private IFile File(string folder, string name)
        {
            return index.GetChildren(Folder(folder)).OfType<IFile>().Single(f => f.Name == name);
        }

        /// <summary>
        /// Maps a path below OFFICE to where its files sit on disk; version files there end in "@"
        /// and a seconds value.
        /// </summary>
        private string Stored(string path)
        {
            return Path.Combine(server.Root, "anna", "OFFICE", path);
        }

        /// <summary>
        /// Opens a channel with the server URL from the settings and OFFICE's token. The status is
        /// passed by reference and left unchecked here.
        /// </summary>
        private static OLCoreMapper RestoreMapper()
        {
            var mapper = new OLCoreMapper();
            var status = UserStatusEnum.USER_UNKNOWN_STATUS;
            var account = new OLAccount { ServerURL = WorkContext.Instance.ContextSettings["OLServerURL"], CurrentMachineAuth = "tok-office" };
            mapper.InitializeChannelEx(account, ref status);
            return mapper;
        }

        [Fact]
        public void RestoresAVersionWithProgressCallbacks()
        {
            var report = File("Docs", "report.txt");
            var first = (OLFileVersion)index.GetVersions(report, report).First();
            var target = Path.Combine(ServerFolder.NewFolder(), "out", "report.txt");
            var controls = new List<int>();
            string reportedName = null;
            long transferred = 0;
            // Records every control code, takes the target name from a UTF-16 string pointer and
            // sums the transferred byte counts. It returns 1 on every call.
            OLCoreMapper.GlobalCallBack callback = (context, control, data, bytes) =>
            {
                controls.Add(control);
                if (control == (int)CallbackControlCodesEnum.CONTROL_SETFILENAME) reportedName = Marshal.PtrToStringUni(data);
                if (control == (int)CallbackControlCodesEnum.CONTROL_DATA_TRANSFER) transferred += bytes;
                return 1;
            };

            var mapper = RestoreMapper();
            // The "out" directory does not exist yet, so a successful restore must create it.
            Assert.True(mapper.RestoreFile(first, target, callback));
            Assert.Equal("first text", System.IO.File.ReadAllText(target));
            Assert.Equal(target, reportedName);
            Assert.Contains((int)CallbackControlCodesEnum.CONTROL_SETDATASIZE, controls);
            // 10 is the length of "first text", the content of the oldest version.
            Assert.Equal(10, transferred);

            mapper.CloseChannel();
            // After the channel closes, the mapper reports it as unusable.
            Assert.False(mapper.ChannelIsOk());
        }

        [Fact]
        public void RestoresALocalDeltaAndNothingForAnUnknownVersion()
        {
            var cache = ServerFolder.NewFolder();
            WorkContext.Instance.ContextSettings["OLLocalCachePath"] = cache;
            var docs = Folder("Docs");
            var report = File("Docs", "report.txt");
            System.IO.File.WriteAllText(Path.Combine(cache, docs.Id + "_" + report.Id + "_" + report.LastBackupedVersion.Id + "_3000.dat"), "delta text");
            var delta = File("Docs", "report.txt").LastBackupedVersion;
            var folder = ServerFolder.NewFolder();
            var mapper = RestoreMapper();

            // A hybrid version is restored from the cached delta's content, not from the server
            // copy.
            Assert.True(mapper.RestoreFile((OLFileVersion)delta, Path.Combine(folder, "delta.txt"), null));
            Assert.Equal("delta text", System.IO.File.ReadAllText(Path.Combine(folder, "delta.txt")));

            // No stored version has id 12345, so the restore fails and no target file is created.
            var missing = new OLFileVersion { Id = 12345, File = report, Size = 3 };
            Assert.False(mapper.RestoreFile(missing, Path.Combine(folder, "missing.txt"), null));
            Assert.False(System.IO.File.Exists(Path.Combine(folder, "missing.txt")));
        }

        [Fact]
        public void DeletesOneFileWithAllItsVersions()
        {
            var report = File("Docs", "report.txt");
            Assert.True(new OLAccountManager().StartDeleteFile(report.LastBackupedVersion));
            // Both stored versions of report.txt go. GetFiles ignores the Sub directory, so the
            // folder reads as empty.
            Assert.Empty(Directory.GetFiles(Stored("C/Docs")));
            // A second delete of the same file fails because nothing remains to remove.
            Assert.False(new OLAccountManager().StartDeleteFile(report.LastBackupedVersion));
        }

        [Fact]
        public void DeletesAListWithProgressAndEndNotifications()
        {
            var versions = new List<IFileVersion> { File("Docs", "report.txt").LastBackupedVersion, File("", "readme.md").LastBackupedVersion };
            var manager = new OLAccountManager();
            var progress = new List<int>();
            var ends = new List<DeleteReasonCodeError>();
            manager.OnNotifyDeleteFileProgressInfo = (percent, name) => progress.Add(percent);
            var failed = new List<object>();
            manager.OnDeleteEnd = (errors, code) => { ends.Add(code); failed.AddRange(errors); };

            Assert.True(manager.StartDeleteFileCollection(versions));
            // Progress is reported per item as a percentage: 50 after the first of two, 100 after
            // the second.
            Assert.Equal(new[] { 50, 100 }, progress);
            Assert.False(System.IO.File.Exists(Stored("C/readme.md@1200")));

            Assert.False(manager.StartDeleteFileCollection(versions.Take(1).ToList()));
            // The second call fails on the already-deleted report. Its end notification carries an
            // error code after the first call's success.
            Assert.Equal(new[] { DeleteReasonCodeError.Success, DeleteReasonCodeError.Error_DeleteFiles }, ends.ToArray());
            // The failure list holds the file object, not the version that was passed in.
            Assert.Same(versions[0].File, Assert.Single(failed));
        }

        [Fact]
        public void DeletesAMixedListOfFilesAndFolders()
        {
            var manager = new OLAccountManager();
            var failed = new List<object>();
            manager.OnDeleteEnd = (errors, code) => failed.AddRange(errors);
            var items = new List<object> { Folder("Docs/Sub"), File("", "readme.md").LastBackupedVersion, "not an item" };

            // The string is neither a folder nor a version. It is reported as failed and makes the
            // call return false, while the valid items are still deleted.
            Assert.False(manager.StartDeleteFileAndFolderCollection(items));
            Assert.False(Directory.Exists(Stored("C/Docs/Sub")));
            Assert.False(System.IO.File.Exists(Stored("C/readme.md@1200")));
            Assert.Equal("not an item", Assert.Single(failed));
            // Deleting the Sub folder leaves files in its parent folder in place.
            Assert.True(System.IO.File.Exists(Stored("C/Docs/report.txt@2000")));
        }

        [Fact]
        public void OffersUnarchivedMachinesForMigrationWithTheirTokens()
        {
            var manager = new OLAccountManager();
            List<OLMachine> machines;
            Assert.True(manager.DoMigrationAccount(out machines));
            // Only OFFICE is offered; the archived OLD machine is excluded.
            Assert.Equal("OFFICE", Assert.Single(machines).Name);

            machines[0].MachineAuth = null;
            // The machine token is filled in again from the server's records.
            Assert.True(manager.UpdateMachineList(ref machines));
            Assert.Equal("tok-office", machines[0].MachineAuth);
        }
    }
}
