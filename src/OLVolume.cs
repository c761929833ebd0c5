/*
 * Describes one volume of a backed-up machine. Fixed always reads false and ignores writes.
 * OLIndexManager sets MountPoint from the upper-cased root folder path when only one machine
 * exists.
 */
using STCommonData.BackupManagement;

namespace ZaldeNix
{
    public class OLVolume :IVolume
    {
        #region Properties

        public bool Fixed { get { return false; } set { } }
        public ulong Id { get; set; }
        public IMachine Machine { get; set; }
        public string MountPoint { get; set; }
        public IFolder RootFolder { get; set; }
        public string VolumeID { get; set; }
        public string VolumeSN { get; set; }

        #endregion Properties

        #region Constructors
        public OLVolume()
        {

        }
        #endregion Constructors

    }
}
