namespace ZaldeNix
{
    /// <summary>
    /// Online backup file version extended with a local delta file name and a time stamp.
    /// </summary>
    public class OLHybridFileVersion : OLFileVersion
    {
        #region Properties

        public string LocalDeltaFileName { get; set; }

        public ulong TimeStamp { get; set; }

        #endregion Properties

        #region Constructors
        public OLHybridFileVersion()
        {
        }
        #endregion Constructors
    }
}
