namespace ZaldeNix
{
    /// <summary>
    /// Represents a restore progress report (used to feed back progress information to the GUI)
    /// </summary>
    public class OLRestoreProgressEventArgs
    {
        #region Constructors
        public OLRestoreProgressEventArgs() {}
        #endregion Constructors

        #region Properties

        public string FileName { get; set; }
        
        public ulong ProgressBytes { get; set; }

        /// <summary>
        /// Percent completion kept beside the byte counts.
        /// </summary>
        public float ProgressPct { get; set; }
        
        public ulong ProgressRangeBytes { get; set; }

        public RestoreStep Step { get; set; }
        
        #endregion Properties
    }

    /// <summary>
    /// Represents all the restore stage of the process: preparing the file and downloading in the restored file.
    /// </summary>
    public enum RestoreStep
    {
        /// <summary>
        /// The restore steps follow the order listed: preparing the file, then downloading.
        /// </summary>
        PreparingFile,
        Downloading

    }


    /// <summary>
    /// handles the restore progress report
    /// </summary>
    public delegate void RestoreProgressEventHandler(OLRestoreProgressEventArgs e);


}
