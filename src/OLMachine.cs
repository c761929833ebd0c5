/*
 * Holds the details of one backed-up machine as plain settable properties, plus the volumes that
 * OLIndexManager.GetVolumes later replaces with the mapper's result.
 */
using STCommonData.BackupManagement;
using System;
using System.Collections.Generic;

namespace ZaldeNix
{
    public class OLMachine :IMachine
    {
        #region Properties

        #region Interface

        public int Archive { get; set; }

        public ulong BucketSize { get; set; }

        public ulong BytesCount { get; set; }

        public DateTime CreationDateTime { get; set; }

        public DateTime ExpiryDateTime { get; set; }

        public ulong FileCount { get; set; }

        public ulong Id { get; set; }

        public string LicenseCode { get; set; }

        public string MachineAuth { get; set; }

        public string Name { get; set; }

        public string SysID { get; set; }

        public List<IVolume> Volumes { get; set; }

        #endregion Interface

        #endregion Properties

        #region Constructors
        public OLMachine()
        {
            // Starts as an empty list, so Volumes is not null until a caller assigns null.
            this.Volumes = new List<IVolume>();
        }

        #endregion Constructors
    }
}
