/*
 * Drives a native online backup engine through OLCoreMapper and OLCoreHandler and turns its polled
 * status into .NET events. StartBackupNow asks the engine to back up, raises OnBackupStart and
 * starts a watcher thread. That thread polls the engine every second, pulls the current step and
 * progress through native callbacks, and raises OnBackupEnd once the engine stops. The callbacks
 * GetStep and NotifyProgessInfo share state with the watcher through the plain fields isBackingUp,
 * doNotifyFileProgress, doNotifyEndBackup and lastErrorCode. Native results come back as integer
 * codes, and the code treats 1 as success.
 */
namespace ZaldeNix
{
    using System;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Runtime.InteropServices;
    using System.Text;
    using System.Threading;

    using global::STCommonData.Context;

    public class OLBackupServiceManager
    {
        #region Delegate Definitions

            /// <summary>
            /// Receives a status code: OnBackupStart passes the default code, and OnBackupEnd
            /// passes the code GetStep stored last.
            /// </summary>
            public delegate void BackupHandler(KD_last_status_code errorCode);

            public delegate void GetStepHandler(string lastStatus);

            public delegate void NotifyProgessInfoHandler(
                int totalProgress,
                int estimateBackupFilesCount,
                int currentBackedUpFilesCount,
                string lastStatusFileType);

            /// <summary>
            /// Per-file progress: the engine's total progress, the status text it returned, and the
            /// computed time left.
            /// </summary>
            public delegate void ReportFileProgessInfoHandler(
                int progression,
                string lastStatusFile,
                TimeSpan timeLeft);

            /// <summary>
            /// Overall progress as a percentage of files backed up, with the computed time left.
            /// </summary>
            public delegate void ReportProgessInfoHandler(
                int progression,
                TimeSpan timeLeft);
        #endregion

        #region Events
            public event BackupHandler OnBackupEnd;

            public event BackupHandler OnBackupStart;

            /// <summary>
            /// Raised only while the last step set doNotifyFileProgress, that is, while sending a
            /// file or during most of the steps that stop the backup.
            /// </summary>
            public event ReportFileProgessInfoHandler OnNotifyFileProgressInfo;

            public event ReportProgessInfoHandler OnNotifyProgressInfo;

            /// <summary>
            /// Raised with the engine's status text each time the engine calls back GetStep.
            /// </summary>
            public event GetStepHandler OnStepChanged;
        #endregion

        #region Fields

            /// <summary>
            /// Set when the watcher starts and cleared by NotifyEndBackup, so the watcher skips its
            /// own OnBackupEnd once NotifyProgessInfo has raised it.
            /// </summary>
            private bool doNotifyEndBackup;
            private bool doNotifyFileProgress;
            /// <summary>
            /// True from a successful start until GetStep sees a stopping status or StopService
            /// succeeds. The watcher loop runs, and progress is reported as partial, only while it
            /// is set.
            /// </summary>
            private bool isBackingUp;
            /// <summary>
            /// Last computed time-left in seconds, reused when no files have been processed yet.
            /// </summary>
            private int lastSecondsRemaining;
            /// <summary>
            /// Latest status code from GetStep, handed to OnBackupEnd handlers.
            /// </summary>
            private KD_last_status_code lastErrorCode = KD_last_status_code.en_lsc_default_code;
            /// <summary>
            /// Time at which StartBackupNow started the backup; CalculateEta measures elapsed time
            /// from it.
            /// </summary>
            private DateTime backupProcessStarted;
        #endregion
        /// <summary>
        ///  Gets a value indicating whether DoBackuping.
        /// </summary>
        public bool DoBackuping { get; private set; }

        /// <summary>
        /// Gets ServiceState.
        /// </summary>
        #region Public Properties

            public enumOnlineBackupServiceState ServiceState
            {
                // Reports Error when the configured service path is missing or empty, or when an
                // exception occurs. Otherwise it reports Started if any process named Backup is
                // running and Stopped if none is. The path is only checked for emptiness and is
                // not used to find the process.
                get
                {
                    var state = enumOnlineBackupServiceState.Stopped;
                    try
                    {
                        var backupServicePath = WorkContext.Instance.ContextSettings["OLBackupServiceExePath"];
                        if (!string.IsNullOrEmpty(backupServicePath))
                        {
                            state = enumOnlineBackupServiceState.Stopped;
                            // GetProcessesByName matches the process name without its .exe
                            // extension.
                            var processes = Process.GetProcessesByName("Backup");
                            if (processes.Any())
                            {
                                state = enumOnlineBackupServiceState.Started;
                            }
                        }
                        else
                        {
                            WorkContext.Instance.LogMgr.WriteLog("Error getting Online backup service state: Service path undefined", LogLevel.Error);
                            state = enumOnlineBackupServiceState.Error;
                        }

                    }
                    catch (Exception ex)
                    {
                        state = enumOnlineBackupServiceState.Error;
                        WorkContext.Instance.LogMgr.WriteLog("Error getting Online backup service state: " + ex.Message, LogLevel.Error);
                    }

                    return state;
                }
            }
        #endregion

       
        #region Public Methods and Operators

        /// <summary>
        /// Blocks the caller. It retries the native stop every 500 ms until it returns 1, with no
        /// limit on attempts, then waits a further 5 seconds. Exceptions are logged and swallowed,
        /// and isBackingUp is not cleared here.
        /// </summary>
        public void CancelBackup()
        {
            try
            {
                var cancelState = OLCoreMapper.StopService();
                while (cancelState != 1) // 1 is success
                {
                    cancelState = OLCoreMapper.StopService();
                    Thread.Sleep(500);
                }

                Thread.Sleep(5000);
            }
            catch (Exception ex)
            {
                WorkContext.Instance.LogMgr.WriteLog("Unable to cancel backup" + ex.Message, LogLevel.Error);
            }
        }

        /// <summary>
        /// Returns true only when a proxy host is given and the native check returns 1. The native
        /// side can write a reason into the 1024-character buffer, and that reason is logged on
        /// failure.
        /// </summary>
        public bool CheckProxySettings(string proxyHost, uint proxyPort, string username, string password, string remoteServer, uint remoteServerPort)
        {
            var success = false;
            try
            {
                var sb = new StringBuilder(1024);
                uint result = 0;
                if (!string.IsNullOrEmpty(proxyHost))
                {
                    // sb.Capacity tells the native call how many characters it may write into sb.
                    result = OLCoreMapper.CheckProxySettings(proxyHost, proxyPort, username, password, remoteServer, remoteServerPort, sb, sb.Capacity);
                }
                else
                {
                    WorkContext.Instance.LogMgr.WriteLog("No proxy Host has set!", LogLevel.Error);
                }

                // With no host, result stays 0, so the method returns false and also logs the
                // untouched reason buffer.
                success = result == 1; //successful
                if (!success)
                {
                    WorkContext.Instance.LogMgr.WriteLog("Error checking proxy settings reason : " + sb, LogLevel.Error);
                }
            }
            catch (Exception ex)
            {
                WorkContext.Instance.LogMgr.WriteLog("Error checking proxy settings: " + ex.Message, LogLevel.Error);
            }

            return success;
        }

        /// <summary>
        /// Tells the engine its settings changed. Any return other than 1 is logged as critical and
        /// gives false, and exceptions from the native call are not caught here.
        /// </summary>
        public bool NotifySettingsUpdate()
        {
            var retVal = OLCoreMapper.SettingsUpdate();
            if (retVal != 1) //successful
            {
                WorkContext.Instance.LogMgr.WriteLog(
                    "Update settings failed ! ", LogLevel.Critical);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Starts a backup only after CreateEFSSystem succeeds. When BackupNow returns 1, it
        /// records the start time, raises OnBackupStart and hands monitoring to a new watcher
        /// thread, so true means started, not finished. Any failure or exception gives false.
        /// </summary>
        public bool StartBackupNow()
        {
            var success = false;
            try
            {
                if (OLCoreMapper.CreateEFSSystem())
                {
                    var backupRetVal = OLCoreMapper.BackupNow();
                    if (backupRetVal != 1)
                    {
                        this.isBackingUp = false;
                    }
                    else
                    {
                        this.isBackingUp = true;
                        backupProcessStarted = DateTime.Now;
                        // Copying the event to a local before the null check stops a handler
                        // removed on another thread from causing a call through null.
                        var backupStart = this.OnBackupStart;
                        if (backupStart != null)
                        {
                            backupStart(KD_last_status_code.en_lsc_default_code);
                        }

                        // The watcher runs WatchBackinUp, which raises OnBackupEnd from that
                        // thread once the engine goes idle or reports a stopping status.
                        var watchBackinUpThread = new Thread(this.WatchBackinUp);
                        watchBackinUpThread.TrySetApartmentState(ApartmentState.STA);
                        watchBackinUpThread.Start();

                        success = true;
                    }
                }
                else
                {
                    WorkContext.Instance.LogMgr.WriteLog("Unable to encrypt File System : ", LogLevel.Critical);
                }
            }
            catch (Exception ex)
            {
                WorkContext.Instance.LogMgr.WriteLog("StartService error: " + ex.Message, LogLevel.Error);
            }

            return success;
        }

        /// <summary>
        /// Launches the configured executable from its own folder, without the shell and with no
        /// window. A successful launch returns true and sets isBackingUp even if CreateEFSSystem
        /// then fails, which is only logged. Unlike StartBackupNow, it starts no watcher, records
        /// no start time and raises no event.
        /// </summary>
        public bool StartService()
        {
            var success = false;

            try
            {
                var backupServicePath = WorkContext.Instance.ContextSettings["OLBackupServiceExePath"];
                if (!string.IsNullOrEmpty(backupServicePath) && File.Exists(backupServicePath))
                {
                    var proc = new Process
                        {
                            StartInfo =
                                {
                                    FileName =
                                        backupServicePath,
                                    WorkingDirectory =
                                        Path.GetDirectoryName(
                                            backupServicePath),
                                    UseShellExecute =
                                        false,
                                    CreateNoWindow =
                                        true
                                }
                        };

                    if (proc.Start())
                    {
                        success = true;
                        this.isBackingUp = true;

                        if (!OLCoreMapper.CreateEFSSystem())
                        {
                            WorkContext.Instance.LogMgr.WriteLog("Unable to encrypt File System : ", LogLevel.Critical);
                        }
                    }
                }
                else
                {
                    WorkContext.Instance.LogMgr.WriteLog("StartService error: Invalid service path", LogLevel.Error);
                }
            }
            catch (Exception ex)
            {
                WorkContext.Instance.LogMgr.WriteLog("StartService error: " + ex.Message, LogLevel.Error);
            }
            return success;
        }

        /// <summary>
        /// Waits 2 seconds after the native stop whatever the result. Only a return of 1 clears
        /// isBackingUp and gives true.
        /// </summary>
        public bool StopService()
        {
            var result = OLCoreMapper.StopService();
            Thread.Sleep(2000);
            if (result != 1)
            {
                return false;
            }

            this.isBackingUp = false;
            return true;
        }
        #endregion

        #region Methods

        /// <summary>
        /// The engine calls this back through GetCurrentStep. It raises OnStepChanged with the
        /// status text read as UTF-16 and stores the code for OnBackupEnd. From that code it
        /// decides whether per-file progress is reported and whether the backup counts as stopped.
        /// </summary>
        private void GetStep(IntPtr lastStatus, int last_status_code)
        {
            bool needCancel = false;
            var stepChanged = this.OnStepChanged;
            if (stepChanged != null)
            {
                stepChanged(Marshal.PtrToStringUni(lastStatus));
            }

            var kd = (KD_last_status_code)last_status_code;
            this.lastErrorCode = kd;

            // Among the working steps, only en_lsc_sending_file turns file progress on. The
            // connection, network, maintenance, blocked, proxy, no-folders and suspend codes turn
            // it on and stop the backup. en_lsc_backup_is_up_to_date stops the backup with file
            // progress off.
            switch (kd)
            {
                case KD_last_status_code.en_lsc_compute_changes_to_file:
                    this.doNotifyFileProgress = false;
                    break;

                case KD_last_status_code.en_lsc_saving_changed_blocks:
                    this.doNotifyFileProgress = false;
                    break;

                case KD_last_status_code.en_lsc_sending_file:
                    this.doNotifyFileProgress = true;
                    break;

                case KD_last_status_code.en_lsc_storing_encrypted_file:
                    this.doNotifyFileProgress = false;
                    break;

                case KD_last_status_code.en_lsc_marking_files_for_backup:
                    this.doNotifyFileProgress = false;
                    break;

                case KD_last_status_code.en_lsc_backup_cancelled_by_user:
                    this.doNotifyFileProgress = false;
                    break;

                case KD_last_status_code.en_lsc_paused_due_to_user_activity:
                    this.doNotifyFileProgress = false;
                    break;

                case KD_last_status_code.en_lsc_lost_connection_to_server:
                    this.doNotifyFileProgress = true;
                    needCancel = true;
                    break;

                case KD_last_status_code.en_lsc_updated_program_file:
                    this.doNotifyFileProgress = false;
                    break;

                case KD_last_status_code.en_lsc_requesting_updates:
                    this.doNotifyFileProgress = false;
                    break;

                case KD_last_status_code.en_lsc_version_check:
                    this.doNotifyFileProgress = false;
                    break;

                case KD_last_status_code.en_lsc_searching_for_changed_files:
                    this.doNotifyFileProgress = false;
                    break;

                case KD_last_status_code.en_lsc_network_is_not_connected:
                    this.doNotifyFileProgress = true;
                    needCancel = true;
                    break;

                case KD_last_status_code.en_lsc_server_is_performing_maintenance:
                    this.doNotifyFileProgress = true;
                    needCancel = true;
                    break;

                case KD_last_status_code.en_lsc_processing:
                    this.doNotifyFileProgress = false;
                    break;

                case KD_last_status_code.en_lsc_initialize_system:
                    this.doNotifyFileProgress = false;
                    break;

                case KD_last_status_code.en_lsc_backup_logfiles:
                    this.doNotifyFileProgress = false;
                    break;

                case KD_last_status_code.en_lsc_check_remote:
                    this.doNotifyFileProgress = false;
                    break;

                case KD_last_status_code.en_lsc_request_settings:
                    this.doNotifyFileProgress = false;
                    break;

                case KD_last_status_code.en_lsc_no_folders_selected_for_backup:
                    this.doNotifyFileProgress = true;
                    needCancel = true;
                    break;

                case KD_last_status_code.en_lsc_backup_is_up_to_date:
                    this.doNotifyFileProgress = false;
                    needCancel = true;
                    break;

                case KD_last_status_code.en_lsc_supend_backup_only:
                    this.doNotifyFileProgress = true;
                    needCancel = true;
                    break;

                case KD_last_status_code.en_lsc_request_crcs:
                    this.doNotifyFileProgress = false;
                    break;

                case KD_last_status_code.en_lsc_generate_file_signatures:
                    this.doNotifyFileProgress = false;
                    break;

                case KD_last_status_code.en_lsc_encrypt_file:
                    this.doNotifyFileProgress = false;
                    break;

                case KD_last_status_code.en_lsc_verify_file_signatures:
                    this.doNotifyFileProgress = false;
                    break;

                case KD_last_status_code.en_lsc_verify_encryption:
                    this.doNotifyFileProgress = false;
                    break;

                case KD_last_status_code.en_lsc_request_cache_file:
                    this.doNotifyFileProgress = false;
                    break;

                case KD_last_status_code.en_lsc_blocked_out:
                    this.doNotifyFileProgress = true;
                    needCancel = true;
                    break;

                case KD_last_status_code.en_lsc_lost_connection_to_proxy_server:
                    this.doNotifyFileProgress = true;
                    needCancel = true;
                    break;

                case KD_last_status_code.en_lsc_proxy_authentication_failed:
                    this.doNotifyFileProgress = true;
                    needCancel = true;
                    break;

                case KD_last_status_code.en_lsc_default_code:
                    this.doNotifyFileProgress = false;
                    break;

                // Any code not listed stops the backup and leaves doNotifyFileProgress as it was.
                default:
                    needCancel = true;
                    break;
            }

            // Clearing isBackingUp ends the watcher loop after this pass. It also makes a
            // following NotifyProgessInfo call report 100% and raise OnBackupEnd.
            if (needCancel)
            {
                this.isBackingUp = false;
            }
        }

        /// <summary>
        /// Clears doNotifyEndBackup first so the watcher does not raise the event again. It then
        /// calls each subscribed handler in turn on the current thread with lastErrorCode.
        /// </summary>
        private void NotifyEndBackup()
        {
            this.doNotifyEndBackup = false;
            var endBackup = this.OnBackupEnd;
            if (endBackup != null)
            {
                foreach (var d in endBackup.GetInvocationList())
                {
                    var handler = d as BackupHandler;
                    if (handler != null)
                    {
                        handler(lastErrorCode);
                    }
                    else
                    {
                        d.DynamicInvoke(lastErrorCode);
                    }
                }
            }
        }

        /// <summary>
        /// Multiplies the average seconds per processed element by the elements left. Started 100 s
        /// ago with 20 of 120 done gives 100 / 20 × 100 = 500 s. With nothing processed yet it
        /// returns the previous estimate, which is 0 on first use, and the cast truncates to whole
        /// seconds.
        /// </summary>
        private TimeSpan CalculateEta(DateTime processStarted, int totalElements, int processedElements)
        {
            
            var timeElapsed = DateTime.Now - processStarted;
            if (processedElements > 0)
            {
                lastSecondsRemaining = (int)((timeElapsed.TotalSeconds / processedElements) * (totalElements - processedElements));
            }
            
            return new TimeSpan(0, 0, 0, lastSecondsRemaining);
        }

        /// <summary>
        /// The engine calls this back through GetProgressStatus. It derives a percentage and time
        /// left from the file counts, raises both progress events, and raises OnBackupEnd once
        /// isBackingUp is false.
        /// </summary>
        private void NotifyProgessInfo(
            int totalProgress,
            int estimateBackupFilesCount,
            int currentBackedUpFilesCount,
            IntPtr lastStatusFileType)
        {

            var status = Marshal.PtrToStringUni(lastStatusFileType);

            int percentProgression = 0;
            var timeLeft = new TimeSpan(0, 0, 0, 0);
            if (isBackingUp)
            {
                // Integer percentage: 37 of 120 files gives 3700 / 120 = 30. With an estimate of 0
                // or less, the percentage stays 0 and time left stays zero.
                if (estimateBackupFilesCount > 0 )
                {
                    percentProgression = (currentBackedUpFilesCount * 100) / (estimateBackupFilesCount);
                    timeLeft = this.CalculateEta(backupProcessStarted, estimateBackupFilesCount, currentBackedUpFilesCount);
                }
            }
            else
            {
                // Once the backup has stopped, both the percentage and the engine's total are
                // forced to 100.
                percentProgression = 100;
                totalProgress = 100;
            }

            var reportProgress = this.OnNotifyProgressInfo;
            if (reportProgress != null)
            {
                foreach (var d in reportProgress.GetInvocationList())
                {
                    var handler = d as ReportProgessInfoHandler;
                    if (handler != null)
                    {
                        // BeginInvoke runs each handler asynchronously on a thread-pool thread.
                        // The callback therefore does not wait for listeners, and handlers may run
                        // on different threads in any order.
                        handler.BeginInvoke(percentProgression, timeLeft, null, null);
                    }
                    else
                    {
                        d.DynamicInvoke(percentProgression, timeLeft);
                    }
                }
            }

            var reportFileProgress = this.OnNotifyFileProgressInfo;
            // File progress is sent only while the step set by GetStep allows it. It carries the
            // engine's totalProgress, not the computed percentage.
            if (doNotifyFileProgress && reportFileProgress != null)
            {
                foreach (var d in reportFileProgress.GetInvocationList())
                {
                    var handler = d as ReportFileProgessInfoHandler;
                    if (handler != null)
                    {
                        handler.BeginInvoke(totalProgress, status, timeLeft, null, null);
                    }
                    else
                    {
                        d.DynamicInvoke(totalProgress, status, timeLeft);
                    }
                }
            }

            if (this.isBackingUp == false)
            {
                this.NotifyEndBackup();
            }
        }

        /// <summary>
        /// Runs on the thread StartBackupNow creates. Each pass polls the engine up to four times,
        /// one second apart, until it reports backing up or animating, then pulls the current step
        /// and progress through the native callbacks. The loop ends when isBackingUp is cleared or
        /// when four polls in a row find no activity.
        /// </summary>
        private void WatchBackinUp()
        {
            this.DoBackuping = true;
            this.doNotifyEndBackup = true;

            Thread.Sleep(500);

            while (this.isBackingUp && this.DoBackuping)
            {
                var count = 0;
                bool isAnimate;
                do
                {
                    // Retries after the first poll are logged, so an idle engine leaves up to
                    // three log entries per pass.
                    if (count > 0)
                    {
                        WorkContext.Instance.LogMgr.WriteLog("Watch Backing Up - attempt  " + count, LogLevel.Critical);
                    }

                    Thread.Sleep(1000);
                    isAnimate = OLCoreMapper.IsBackinUpNow() || OLCoreMapper.IsAnimate();
                    count++;
                }
                while (!isAnimate && count < 4);

                // The step is requested before progress, so the flags GetStep sets are in place
                // when progress is reported.
                OLCoreHandler.GetCurrentStep(this.GetStep);
                OLCoreHandler.GetProgressStatus(this.NotifyProgessInfo);

                // If four polls showed no activity, DoBackuping turns false and the loop stops
                // after this pass's callbacks.
                this.DoBackuping = isAnimate;
            }

            // OnBackupEnd is raised here only if NotifyProgessInfo has not already raised it, for
            // example when the loop ended because four polls found no activity.
            if (this.doNotifyEndBackup)
            {
                this.NotifyEndBackup();
            }
        }
        #endregion
    }
}
