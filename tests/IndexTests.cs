/*
 * Checks the backup index against a fixture server folder holding two machines under one login.
 * Each test builds the index through Open after the constructor has written the fixture and the
 * account settings. It then walks machines, volumes, folders and files through the index,
 * mirroring how a browser would descend. Some tests add a local cache folder of delta files before
 * opening, to see how they merge with the server's versions. Search tests cover name matches,
 * folder expansion, category filtering and drive paths.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using STCommonData.BackupManagement;
using STCommonData.CategoryManagement;
using STCommonData.Context;
using Xunit;

namespace ZaldeNix.Tests
{
    public class IndexTests
    {
        /// <summary>
        /// Constructing the server folder clears the shared context settings and points the server
        /// URL at a fresh temp root. xUnit builds a new instance for every test, so no test sees
        /// another test's settings or files.
        /// </summary>
        private readonly ServerFolder server = new ServerFolder();

        /// <summary>
        /// OFFICE stores two versions of report.txt plus three other files on two drives. HOME
        /// holds one file. The account settings select OFFICE's token, which the machine-listing
        /// test relies on.
        /// </summary>
        public IndexTests()
        {
            server.Member("anna", "password=pw\n");
            server.Machine("anna", "OFFICE", "auth=tok-office\nservicetag=ST-OFFICE\n");
            server.Machine("anna", "HOME", "auth=tok-home\n");
            server.Version("anna", "OFFICE", "C/Docs/report.txt", 1000, "v1");
            server.Version("anna", "OFFICE", "C/Docs/report.txt", 2000, "version 2");
            server.Version("anna", "OFFICE", "C/Docs/Sub/photo.jpg", 1500, "jpg");
            server.Version("anna", "OFFICE", "C/readme.md", 1200, "read me");
            server.Version("anna", "OFFICE", "D/Music/song.mp3", 1300, "la");
            server.Version("anna", "HOME", "C/notes.txt", 1100, "notes");
            server.Use("anna", "pw", "tok-office");
        }

        /// <summary>
        /// Reads the shared context settings when called, so a test must change settings such as
        /// the cache path before calling this.
        /// </summary>
        private OLIndexManager Open()
        {
            return (OLIndexManager)OLIndexManager.GetInstance(WorkContext.Instance.ContextSettings);
        }

        /// <summary>
        /// Throws unless exactly one volume matches the machine name and mount point.
        /// </summary>
        private static IFolder Root(OLIndexManager index, string machine, string mountPoint)
        {
            var volume = index.GetVolumes().Single(v => v.Machine.Name == machine && v.MountPoint == mountPoint);
            return index.GetVolumeRoot(volume);
        }

        /// <summary>
        /// Filters the children by item type before matching the name, so a folder and a file may
        /// share a name without ambiguity.
        /// </summary>
        private static T Child<T>(OLIndexManager index, IFolder folder, string name) where T : ISavedItem
        {
            return index.GetChildren(folder).OfType<T>().Single(i => i.Name == name);
        }

        /// <summary>
        /// Builds a single category holding one extension, in the list form that both folder
        /// listing and search take as a filter.
        /// </summary>
        private static List<CategoryFBExtension> Category(string extension)
        {
            var category = new CategoryFBExtension();
            category.FBExtensions.Add(new ExtensionFBExtension { extName = extension });
            return new List<CategoryFBExtension> { category };
        }

        [Fact]
        public void ConnectsAndDisposeClosesTheChannel()
        {
            var index = Open();
            Assert.True(index.IsInitComplete);
            var root = Root(index, "OFFICE", "C:\\");
            Assert.NotEmpty(index.GetChildren(root));

            // Once disposed, the index still answers browsing calls but returns empty children
            // rather than throwing.
            index.Dispose();
            Assert.Empty(index.GetChildren(root));

            var disposing = Open();
            disposing.Dispose(true);
            Assert.Empty(disposing.GetChildren(root));
        }

        [Fact]
        public void EmptyPasswordLeavesTheIndexUnconnected()
        {
            // Overwrites only the password; login and machine token stay as the constructor set
            // them.
            server.Use("anna", "", "tok-office");
            var index = Open();
            Assert.False(index.IsInitComplete);
            Assert.Empty(index.GetMachines());
        }

        [Fact]
        public void UnknownMachineTokenGivesNoMachines()
        {
            server.Use("anna", "pw", "tok-unknown");
            Assert.Empty(Open().GetMachines());
        }

        [Fact]
        public void ListsTheAccountsMachinesWithTheirCounts()
        {
            // Sorting by name places HOME at index 0 and OFFICE at index 1.
            var machines = Open().GetMachines().OrderBy(m => m.Name).ToList();
            Assert.Equal(new[] { "HOME", "OFFICE" }, machines.Select(m => m.Name));
            // Counts versions, not distinct files: report.txt contributes two, so OFFICE totals 5.
            Assert.Equal(5UL, machines[1].FileCount);
            // Byte count is the sum of every stored version's length: 2 + 9 + 3 + 7 + 2 = 23.
            Assert.Equal((ulong)"v1version 2jpgread mela".Length, machines[1].BytesCount);
            Assert.Equal("ST-OFFICE", machines[1].SysID);
            Assert.NotEqual(machines[0].Id, machines[1].Id);
        }

        [Fact]
        public void ServiceTagSettingShowsThatMachineUnderTheLocalName()
        {
            // With this setting, the matching machine is listed under the local computer name
            // upper-cased, while the other machine keeps its stored name.
            WorkContext.Instance.ContextSettings["ServiceTag"] = "office";
            var names = Open().GetMachines().Select(m => m.Name);
            Assert.Contains(Environment.MachineName.ToUpper(), names);
            Assert.Contains("HOME", names);
        }

        [Fact]
        public void ListsVolumesOfTheAccountAndOfEachMachine()
        {
            var index = Open();
            var all = index.GetVolumes().ToList();
            // OFFICE contributes C and D, and HOME contributes C, giving three volumes across the
            // account.
            Assert.Equal(3, all.Count);
            var office = index.GetMachines().Single(m => m.Name == "OFFICE");
            Assert.Equal(new[] { "C:\\", "D:\\" }, index.GetVolumes(office).Select(v => v.MountPoint).OrderBy(m => m));
            // Volumes listed per machine refer back to the same machine object instance, not to an
            // equal copy.
            Assert.All(index.GetVolumes(office), v => Assert.Same(office, v.Machine));
        }

        [Fact]
        public void OpensAVolumesRootFolder()
        {
            var root = Root(Open(), "OFFICE", "D:\\");
            Assert.True(root.IsRoot);
            Assert.Equal("D:\\", root.FullPath);
            // A volume root has id 0.
            Assert.Equal(0UL, root.Id);
        }

        [Fact]
        public void BrowsesFoldersWithEachFilesLastVersion()
        {
            var index = Open();
            var root = Root(index, "OFFICE", "C:\\");
            var readme = Child<IFile>(index, root, "readme.md");
            Assert.Equal(ServerFolder.At(1200), readme.LastBackupedVersion.ModificationDateTime);

            var docs = Child<IFolder>(index, root, "Docs");
            var report = Child<IFile>(index, docs, "report.txt");
            Assert.Equal(ServerFolder.At(2000), report.LastBackupedVersion.ModificationDateTime);
            // Size is the content length of the newest version, "version 2", which is 9 bytes.
            Assert.Equal(9UL, report.LastBackupedVersion.Size);
            Assert.Equal("Sub", Child<IFolder>(index, docs, "Sub").Name);
            Assert.Equal(".txt", report.Extension);
        }

        [Fact]
        public void NewerLocalDeltaWinsAndAnOlderOneDoesNot()
        {
            var cache = ServerFolder.NewFolder();
            WorkContext.Instance.ContextSettings["OLLocalCachePath"] = cache;
            var index = Open();
            var docs = Child<IFolder>(index, Root(index, "OFFICE", "C:\\"), "Docs");
            var report = Child<OLFile>(index, docs, "report.txt");
            // Cache files are named folder id, file id, version id and a seconds value, joined by
            // underscores, with a .dat suffix.
            var prefix = docs.Id + "_" + report.Id + "_" + report.LastBackupedVersion.Id + "_";
            File.WriteAllText(Path.Combine(cache, prefix + "1999.dat"), "old");
            // A delta at 1999 seconds is older than the server's 2000, so the server version still
            // stands as the last one.
            Assert.IsNotType<OLHybridFileVersion>(Child<IFile>(index, docs, "report.txt").LastBackupedVersion);

            File.WriteAllText(Path.Combine(cache, prefix + "3000.dat"), "newer");
            // The children are fetched again because the delta is only taken into account when the
            // file is listed anew.
            var last = Assert.IsType<OLHybridFileVersion>(Child<IFile>(index, docs, "report.txt").LastBackupedVersion);
            Assert.Equal(ServerFolder.At(3000), last.ModificationDateTime);
            // The hybrid version keeps the server version's id but carries the delta's time, 3000.
            Assert.Equal(report.LastBackupedVersion.Id, last.Id);
        }

        [Fact]
        public void LastVersionsOfAFolderFollowTheCategoryFilter()
        {
            var index = Open();
            var root = Root(index, "OFFICE", "C:\\");
            // A null filter returns the last version of every file below the root, including files
            // in nested subfolders. D's song and HOME's notes fall outside this volume.
            var all = index.GetFolderContentLastVersions(root, null).Select(v => v.File.Name).OrderBy(n => n);
            Assert.Equal(new[] { "photo.jpg", "readme.md", "report.txt" }, all);

            // The upper-case "JPG" still selects photo.jpg, so extension matching ignores case.
            var photos = index.GetFolderContentLastVersions(root, Category("JPG")).ToList();
            Assert.Equal("photo.jpg", Assert.Single(photos).File.Name);
        }

        [Fact]
        public void ListsAFilesServerVersionsAndLocalDeltas()
        {
            var cache = ServerFolder.NewFolder();
            WorkContext.Instance.ContextSettings["OLLocalCachePath"] = cache;
            var index = Open();
            var docs = Child<IFolder>(index, Root(index, "OFFICE", "C:\\"), "Docs");
            var report = Child<IFile>(index, docs, "report.txt");
            File.WriteAllText(Path.Combine(cache, docs.Id + "_" + report.Id + "_" + report.LastBackupedVersion.Id + "_5000.dat"), "delta");

            var versions = index.GetVersions(report, report).ToList();
            Assert.Equal(3, versions.Count);
            Assert.Equal(new[] { 1U, 2U }, versions.Take(2).Select(v => v.NumVersionID));
            Assert.Equal(new[] { ServerFolder.At(1000), ServerFolder.At(2000) }, versions.Take(2).Select(v => v.ModificationDateTime));
            Assert.Equal(new[] { 2UL, 9UL }, versions.Take(2).Select(v => v.Size));
            Assert.Equal(ServerFolder.At(5000), Assert.IsType<OLHybridFileVersion>(versions[2]).ModificationDateTime);
        }

        [Fact]
        public void SearchFindsFilesByNameWithTheirFolders()
        {
            // "REPORT" matches report.txt despite the difference in case.
            var found = Open().Search(new BackupIndexFileSearchQuery { FileNameConstraint = "REPORT" }).ToList();
            var report = Assert.Single(found);
            Assert.Equal("report.txt", report.Name);
            // The hit carries its parent folder with the full drive path and its owning machine.
            Assert.Equal("C:\\Docs", report.ParentFolder.FullPath);
            Assert.Equal(ServerFolder.At(2000), report.LastBackupedVersion.ModificationDateTime);
            Assert.Equal("OFFICE", report.Machine.Name);
        }

        [Fact]
        public void SearchExpandsFolderHitsOnceAndFiltersByCategory()
        {
            var index = Open();
            // No file name contains "sub", but the Sub folder does, so its file is returned in its
            // place.
            var inSub = index.Search(new OLBackupIndexFileSearchQuery { FileNameConstraint = "sub" }).ToList();
            Assert.Equal("photo.jpg", Assert.Single(inSub).Name);

            // "o" matches report.txt directly and again through the Docs folder, yet it appears
            // once. The search also reaches HOME's notes.txt. The txt category drops photo.jpg.
            var query = new OLBackupIndexFileSearchQuery { FileNameConstraint = "o", FilterByCategories = Category("txt") };
            Assert.Equal(new[] { "notes.txt", "report.txt" }, index.Search(query).Select(f => f.Name).OrderBy(n => n));
        }

        [Fact]
        public void SearchWithADrivePathKeepsWhatLiesBelowIt()
        {
            var found = Open().Search(new OLBackupIndexFileSearchQuery { FileNameConstraint = "c:\\docs" }).ToList();
            // Order is asserted unsorted: the file directly in Docs comes before the one in its
            // Sub folder.
            Assert.Equal(new[] { "report.txt", "photo.jpg" }, found.Select(f => f.Name));
        }
    }
}
