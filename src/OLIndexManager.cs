/*
 * Answers the shared backup index interface for online backups by passing queries to an
 * OLCoreMapper channel and adapting the results. GetInstance is the only way to create an
 * instance, and it runs Initialize, which opens the channel only when a server URL, a login and a
 * password are configured. Machines and volumes are fetched once and kept in two dictionaries
 * keyed by Id. GetVolumes fills them, and Search and GetWinLibListChildren fill them before
 * handing them to the mapper. Dispose closes the channel.
 */
using STCommonData.BackupManagement;
using STCommonData.CategoryManagement;
using STCommonData.Context;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace ZaldeNix
{
    public class OLIndexManager : IBackupIndexManager, IDisposable
    {
        #region Fields

        /// <summary>
        /// Set only through Dispose(bool). While false, every Dispose call closes the channel.
        /// </summary>
        private bool isDispose;
        /// <summary>
        /// Filled on first use and never cleared, so later calls return the first results without
        /// asking the server again.
        /// </summary>
        private readonly Dictionary<ulong, IMachine> cacheMachines = new Dictionary<ulong, IMachine>();
        private readonly Dictionary<ulong, IVolume> cacheVolumes = new Dictionary<ulong, IVolume>();

        readonly private OLCoreMapper coreMapper = new OLCoreMapper();

        #endregion Fields

        #region Properties

        /// <summary>
        /// False until Initialize has passed its configuration checks and InitializeChannelEx has
        /// returned without throwing.
        /// </summary>
        public bool IsInitComplete { get; private set; }

        #endregion Properties

        #region Constructors

        private OLIndexManager()
        {

        }

        #endregion Constructors

        #region Static Methods

        /// <summary>
        /// Initialize runs before the instance is returned, so a missing key leaves IsInitComplete
        /// false rather than throwing.
        /// </summary>
        public static IBackupIndexManager GetInstance(Dictionary<string, string> configurationSettings)
        {
            OLIndexManager olIndexManager = new OLIndexManager();
            olIndexManager.Initialize(configurationSettings);
            return olIndexManager;
        }


        #endregion Static Methods

        #region Dispose Method

        /// <summary>
        /// Closes the channel first; passing true then marks the instance as disposed, which makes
        /// later calls to Dispose skip closing the channel.
        /// </summary>
        public void Dispose(bool disposing)
        {
            Dispose();
            isDispose = disposing;
        }

        public void Dispose()
        {
            // The channel is closed only while the flag is false; a repeated call finds the
            // channel already closed.
            if (!isDispose)
            {
                coreMapper.CloseChannel();
            }
        }

        #endregion Dispose Method

        #region Interface

        public uint affinity
        {
            get
            {
                return 2;
            }
        }

        public int CountStrictSearch(BackupIndexFileSearchQuery query)
        {
            return -1;
        }

        /// <summary>
        /// The as-cast turns a folder of any other type into null before it reaches the mapper.
        /// </summary>
        public IEnumerable<ISavedItem> GetChildren(IFolder currentItem)
        {
            return coreMapper.GetChildren(currentItem as OLFolder);
        }

        public IEnumerable<IFileVersion> GetFolderContentLastVersions(IFolder currentFolder, List<CategoryFBExtension> filterByCategories)
        {
            // Folders of other types yield an empty list without calling the mapper.
            if (!(currentFolder is OLFolder))
            {
                return new List<IFileVersion>();
            }

            List<string> extensionsList = new List<string>();

            if (filterByCategories != null)
            {
                // Categories are flattened into one list of extension names, and duplicates are
                // kept. For example, categories {doc, txt} and {jpg} give [doc, txt, jpg]. A null
                // filter passes an empty list.
                foreach (CategoryFBExtension categoryFBExtension in filterByCategories)
                {
                    foreach (ExtensionFBExtension extensionFBExtension in categoryFBExtension.FBExtensions)
                    {
                        extensionsList.Add(extensionFBExtension.extName);
                    }
                }
            }

            return coreMapper.GetFolderContentLastVersions((OLFolder)currentFolder, extensionsList);
        }

        public IEnumerable<IFileVersion> GetVirtualFolderContentLastVersions(IVirtualFolder currentFolder, List<CategoryFBExtension> filterByCategories)
        {
            WorkContext.Instance.LogMgr.WriteLog("GetVirtualFolderContentLastVersions(IVirtualFolder CurrentFolder)", LogLevel.Info);

            List<IFileVersion> endList = new List<IFileVersion>();

            OLVirtualFolder currentVirtualFolder = currentFolder as OLVirtualFolder;

            if (currentVirtualFolder == null)
            {
                return endList;
            }

            try
            {
                // The real folders behind the virtual folder are found by search, and then each
                // folder's last versions are gathered in turn.
                IEnumerable<ISavedItem> children = GetWinLibListChildren(currentFolder);
                // The list is reused as it is when the children already form a List, and copied
                // otherwise.
                List<ISavedItem> LFolders = children as List<ISavedItem>;

                if (LFolders == null)
                {
                    LFolders = children.ToList();
                }

                // Cast is lazy, so a child that is not an OLFolder throws during the loop. The
                // catch below then returns the versions gathered before that child.
                IEnumerable<OLFolder> olFolders = LFolders.Cast<OLFolder>();

                foreach (OLFolder f in olFolders)
                {
                    // The extension list is rebuilt for every folder, with the same contents each
                    // time.
                    List<string> extensionsList = new List<string>();

                    if (filterByCategories != null)
                    {
                        foreach (CategoryFBExtension category in filterByCategories)
                        {
                            foreach (ExtensionFBExtension ext in category.FBExtensions)
                            {
                                extensionsList.Add(ext.extName);
                            }
                        }
                    }

                    endList.AddRange(coreMapper.GetFolderContentLastVersions(f, extensionsList));
                }
            }
            catch (Exception e)
            {
                WorkContext.Instance.LogMgr.WriteLog("GetVirtualFolderContentLastVersions has failed !", LogLevel.Error);
                WorkContext.Instance.LogMgr.WriteLog(e.Message, LogLevel.Error);
            }

            return endList;


        }

        public IEnumerable<IMachine> GetMachines()
        {
            List<IMachine> machines = new List<IMachine>();

            // Once the cache holds machines, a new list of the cached values is returned with no
            // server call.
            if (cacheMachines.Count > 0)
            {
                foreach (KeyValuePair<ulong, IMachine> kp in cacheMachines)
                {
                    machines.Add(kp.Value);
                }
                return machines;
            }

            // Both paths return a List<IMachine>, which GetVolumes relies on when it casts the
            // result with as.
            machines = coreMapper.GetMachines().Cast<IMachine>().ToList();

            foreach (IMachine m in machines)
            {
                // A duplicate Id makes Add throw, and the machines added before it stay in the
                // cache.
                cacheMachines.Add(m.Id, m);
            }

            return machines;
        }

        public IEnumerable<IFileVersion> GetVersions(IFile currentFile, IFile fileRoot)
        {
            // The as-cast turns a file of any other type into null. fileRoot is passed on
            // unchanged.
            return coreMapper.GetVersions(currentFile as OLFile, fileRoot);
        }

        public IFolder GetVolumeRoot(IVolume currentVolume)
        {
            // A null volume is only logged and is still passed to the mapper as null.
            if (currentVolume == null)
            {
                WorkContext.Instance.LogMgr.WriteLog("current volume information is null ", LogLevel.Fatal);
            }

            return this.coreMapper.GetRootFolder(currentVolume as OLVolume);
        }

        public IEnumerable<IVolume> GetVolumes()
        {
            List<IVolume> volumeList = new List<IVolume>();

            if (cacheVolumes == null)
            {
                WorkContext.Instance.LogMgr.WriteLog("cacheVolumes is null ", LogLevel.Fatal);
                return volumeList;
            }

            // A filled cache returns its volumes as they are, so the mount-point pass below runs
            // only on the first successful fill.
            if (cacheVolumes.Count > 0)
            {
                foreach (var dicentryVolume in cacheVolumes)
                {
                    volumeList.Add(dicentryVolume.Value);
                }

                return volumeList;
            }

            WorkContext.Instance.LogMgr.WriteLog("Online Get Machines", LogLevel.Fatal);
            List<IMachine> machines = GetMachines() as List<IMachine>;

            if (machines == null)
            {
                WorkContext.Instance.LogMgr.WriteLog("Online Get Machines no machines ! ", LogLevel.Fatal);
                return volumeList;
            }

            // Each machine must be an OLMachine, because the loop cast sits outside the try and
            // throws for any other type.
            foreach (OLMachine machine in machines)
            {
                try
                {
                    // The mapper's result replaces the machine's Volumes. A failure is logged per
                    // machine and the loop moves on, so one failing machine does not stop the
                    // others.
                    machine.Volumes = coreMapper.GetVolumeByMachine(machine).Cast<IVolume>().ToList();

                    if (machine.Volumes != null)
                    {
                        // Every volume goes into the returned list, including null entries, which
                        // the loop below leaves out of the cache.
                        volumeList.AddRange(machine.Volumes);
                        foreach (IVolume volume in machine.Volumes)
                        {
                            if (volume == null)
                            {
                                WorkContext.Instance.LogMgr.WriteLog("Volume is null", LogLevel.Debug);
                                continue;
                            }

                            WorkContext.Instance.LogMgr.WriteLog("Add in cache Vold ID: " + volume.Id.ToString(CultureInfo.InvariantCulture), LogLevel.Debug);
                            // A duplicate volume Id throws. The per-machine catch then skips the
                            // rest of that machine's volumes for the cache, though they are
                            // already in the returned list.
                            cacheVolumes.Add(volume.Id, volume);
                        }
                    }
                    else
                    {
                        WorkContext.Instance.LogMgr.WriteLog("Online Volumes information are null", LogLevel.Debug);
                    }
                }
                catch (Exception e)
                {
                    WorkContext.Instance.LogMgr.WriteLog("Online Get Machines" + e.Message + "Stack " + e.StackTrace, LogLevel.Fatal);
                }
            }

            // Mount points are set only when exactly one machine exists. Each one is the root
            // folder's path upper-cased with the current culture, so a root of "c:\" gives "C:\".
            if (machines.Count == 1)
            {
                WorkContext.Instance.LogMgr.WriteLog("only one machine found.", LogLevel.Fatal);
                OLMachine currentMachine = machines[0] as OLMachine;

                if (currentMachine != null)
                {
                    foreach (OLVolume volume in currentMachine.Volumes)
                    {
                        if (volume == null)
                        {
                            WorkContext.Instance.LogMgr.WriteLog("Volume is null", LogLevel.Debug);
                            continue;
                        }
                        // When the volume has no root folder yet, the root is fetched from the
                        // mapper.
                        var currentRoot = volume.RootFolder == null ? GetVolumeRoot(volume) : volume.RootFolder;

                        if (currentRoot != null)
                        {
                            if (currentRoot.FullPath == null)
                            {
                                WorkContext.Instance.LogMgr.WriteLog("Volume Full path is null", LogLevel.Debug);
                                // A null path is replaced on the root folder itself, so the mount
                                // point becomes an empty string.
                                currentRoot.FullPath = string.Empty;
                            }

                            volume.MountPoint = currentRoot.FullPath;
                            volume.MountPoint = volume.MountPoint.ToUpper();
                        }
                        else
                        {
                            WorkContext.Instance.LogMgr.WriteLog("root folder is null", LogLevel.Debug);
                        }
                    }
                }
            }

            return volumeList;
        }

        public IEnumerable<IVolume> GetVolumes(IMachine currentMachine)
        {
            List<IVolume> volumeList = new List<IVolume>();

            OLMachine realMachine = currentMachine as OLMachine;
            // An empty cache is filled first, because GetVolumes() sets Volumes on the machine
            // objects it holds.
            if (cacheVolumes.Count == 0)
            {
                try
                {
                    this.GetVolumes();
                }
                catch (Exception e)
                {
                    WorkContext.Instance.LogMgr.WriteLog("Online Get Volumes has failed !" + e.Message + "Stack " + e.StackTrace, LogLevel.Error);
                }
            }

            // The result comes from the given machine's own Volumes list, not from the cache. A
            // null or non-OLMachine argument gives an empty list.
            if (realMachine != null)
            {
                if (realMachine.Volumes != null)
                {
                    volumeList.AddRange(realMachine.Volumes);
                }
            }
            else
            {
                WorkContext.Instance.LogMgr.WriteLog("Current Machine is null ", LogLevel.Warning);
            }

            return volumeList;
        }

        public void Initialize(Dictionary<string, string> configurationSettings)
        {
            // Reset first, so a repeated call whose checks fail reads as not initialized.
            IsInitComplete = false;
            string olServerURL = string.Empty;
            string olLogin = string.Empty;
            string olPassword = string.Empty;
            string olMachine = string.Empty;

            // All four keys must exist. The machine ID may be empty, but the URL, login and
            // password may not. A null dictionary throws.
            if (configurationSettings.TryGetValue("OLServerURL", out olServerURL)
                && configurationSettings.TryGetValue("OLLogin", out olLogin)
                && configurationSettings.TryGetValue("OLPassword", out olPassword)
                && configurationSettings.TryGetValue("OLMachineID", out olMachine))
            {
                // detect is backup is ON or OFF
                if (!string.IsNullOrEmpty(olServerURL) && !string.IsNullOrEmpty(olLogin) && !string.IsNullOrEmpty(olPassword))
                {
                    // Create an account object containing a set of login/password and Online Backup server IP to connect to it
                    OLAccount lOLAccount = new OLAccount();
                    // Passed by ref for the mapper to fill. The value is not read after the call.
                    UserStatusEnum lUserStatusEnum = UserStatusEnum.USER_UNKNOWN_STATUS;
                    lOLAccount.ServerURL = olServerURL;
                    lOLAccount.Login = olLogin;
                    lOLAccount.PassWord = olPassword;
                    lOLAccount.CurrentMachineAuth = olMachine;

                    coreMapper.InitializeChannelEx(lOLAccount, ref lUserStatusEnum);

                    // Set whenever InitializeChannelEx returns without throwing, whatever status
                    // it reported.
                    IsInitComplete = true;
                }
            }
        }

        public IEnumerable<IFile> Search(BackupIndexFileSearchQuery query)
        {
            try
            {
                // A failed volume load is only logged, and the search still runs with whatever the
                // caches hold.
                GetVolumes();
            }
            catch (Exception e)
            {
                WorkContext.Instance.LogMgr.WriteLog("Online Get Volumes has failed !" + e.Message + "Stack " + e.StackTrace, LogLevel.Error);
            }

            // A query that is not an OLBackupIndexFileSearchQuery is copied into one.
            IEnumerable<IFile> foundFiles = coreMapper.Search(query as OLBackupIndexFileSearchQuery ?? (query == null ? null : OLBackupIndexFileSearchQuery.CopyFrom(query)), cacheMachines, cacheVolumes);

            return foundFiles;
        }

        public IEnumerable<ISavedItem> GetWinLibListChildren(IVirtualFolder currentItem)
        {
            List<ISavedItem> endList = new List<ISavedItem>();

            // Virtual folders of other types yield an empty list.
            if (!(currentItem is OLVirtualFolder))
            {
                return endList;
            }
            try
            {
                GetVolumes();
            }
            catch (Exception e)
            {
                WorkContext.Instance.LogMgr.WriteLog("Online Get Volumes has failed !" + e.Message + "Stack " + e.StackTrace, LogLevel.Error);
            }

            // Each real folder path becomes a file-name constraint. Results are appended in the
            // order of RealFolderList.
            foreach (string RealFolderPath in currentItem.RealFolderList)
            {
                OLBackupIndexFileSearchQuery query = new OLBackupIndexFileSearchQuery();
                query.FileNameConstraint = RealFolderPath;
                endList.AddRange(coreMapper.SearchFromVirtualFolder(query, cacheMachines, cacheVolumes));
            }

            return endList;
        }


        #endregion Interface
    }
}
