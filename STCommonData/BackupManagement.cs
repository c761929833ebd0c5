/*
 * Defines the model a backup index hands to its host and the contract for browsing it. Machines
 * list their volumes, and each volume has a root folder. Folders hold a mixed list of folders and
 * files, and each file keeps its versions, each tied to the backup that stored it. A host gets
 * machines or volumes from an IBackupIndexManager, asks it for a volume's root and walks down with
 * GetChildren. It reads versions, or searches with a BackupIndexFileSearchQuery whose category
 * filters come from the category classes.
 */
namespace STCommonData.BackupManagement
{
    using System;
    using System.Collections.Generic;
    using STCommonData.CategoryManagement;

    /// <summary>
    /// An item of a backup index: a folder or a file.
    /// </summary>
    public interface ISavedItem
    {
        string HashName { get; set; }

        ulong Id { get; set; }

        IMachine Machine { get; set; }

        string Name { get; set; }

        IFolder ParentFolder { get; set; }

        IVolume Volume { get; set; }
    }

    public interface IFolder : ISavedItem
    {
        /// <summary>
        /// Holds folders and files together as ISavedItem, so callers tell them apart by testing
        /// for IFile, as the example host does.
        /// </summary>
        List<ISavedItem> Content { get; set; }

        string FullPath { get; set; }

        bool IsRoot { get; set; }
    }

    /// <summary>
    /// A folder that gathers real folders, such as a Windows library.
    /// </summary>
    public interface IVirtualFolder : IFolder
    {
        List<string> RealFolderList { get; set; }
    }

    public interface IFile : ISavedItem
    {
        string Extension { get; set; }

        /// <summary>
        /// Has no setter, so callers can read the path but never assign it.
        /// </summary>
        string FileFullPath { get; }

        /// <summary>
        /// The example host reads this version's modification date and size for every file it
        /// lists.
        /// </summary>
        IFileVersion LastBackupedVersion { get; set; }

        List<IFileVersion> Versions { get; set; }
    }

    public interface IFileVersion
    {
        IBackup Backup { get; set; }

        /// <summary>
        /// Read-only on a version, while the matching value on IBackup can be set.
        /// </summary>
        DateTime BackupDateTime { get; }

        IFile File { get; set; }

        string HashName { get; set; }

        ulong Id { get; set; }

        DateTime ModificationDateTime { get; set; }

        ulong Size { get; set; }

        uint NumVersionID { get; set; }
    }

    public interface IBackup
    {
        string ArchiveName { get; set; }

        DateTime BackupDateTime { get; set; }

        string Description { get; set; }

        string GUID { get; set; }

        ulong Id { get; set; }

        IVolume TargetVolume { get; set; }

        int Type { get; set; }
    }

    public interface IVolume
    {
        bool Fixed { get; set; }

        ulong Id { get; set; }

        IMachine Machine { get; set; }

        string MountPoint { get; set; }

        IFolder RootFolder { get; set; }

        string VolumeID { get; set; }

        string VolumeSN { get; set; }
    }

    public interface IMachine
    {
        int Archive { get; set; }

        ulong BucketSize { get; set; }

        ulong BytesCount { get; set; }

        DateTime CreationDateTime { get; set; }

        DateTime ExpiryDateTime { get; set; }

        ulong FileCount { get; set; }

        ulong Id { get; set; }

        string LicenseCode { get; set; }

        string MachineAuth { get; set; }

        string Name { get; set; }

        string SysID { get; set; }

        List<IVolume> Volumes { get; set; }
    }

    /// <summary>
    /// A search in a backup index: a name to look for and categories that filter the files.
    /// </summary>
    public class BackupIndexFileSearchQuery
    {
        public BackupIndexFileSearchQuery()
        {
            // Starts with an empty list, so callers can add categories at once and a query with
            // none added filters nothing in by category.
            FilterByCategories = new List<CategoryFBExtension>();
        }

        public string FileNameConstraint { get; set; }

        public List<CategoryFBExtension> FilterByCategories { get; set; }

        public object SearchContext { get; set; }
    }

    /// <summary>
    /// A backup index the host browses, searches and restores from.
    /// </summary>
    public interface IBackupIndexManager
    {
        uint affinity { get; }

        int CountStrictSearch(BackupIndexFileSearchQuery query);

        IEnumerable<ISavedItem> GetChildren(IFolder currentItem);

        IEnumerable<IFileVersion> GetFolderContentLastVersions(IFolder currentFolder, List<CategoryFBExtension> filterByCategories);

        IEnumerable<IFileVersion> GetVirtualFolderContentLastVersions(IVirtualFolder currentFolder, List<CategoryFBExtension> filterByCategories);

        IEnumerable<IMachine> GetMachines();

        IEnumerable<IFileVersion> GetVersions(IFile currentFile, IFile fileRoot);

        IFolder GetVolumeRoot(IVolume currentVolume);

        IEnumerable<IVolume> GetVolumes();

        IEnumerable<IVolume> GetVolumes(IMachine currentMachine);

        void Initialize(Dictionary<string, string> configurationSettings);

        IEnumerable<IFile> Search(BackupIndexFileSearchQuery query);

        /// <summary>
        /// The virtual-folder counterpart of GetChildren, for folders such as Windows libraries
        /// that gather several real folders.
        /// </summary>
        IEnumerable<ISavedItem> GetWinLibListChildren(IVirtualFolder currentItem);
    }
}
