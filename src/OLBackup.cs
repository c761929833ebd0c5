/*
 * Describes one backup (archive name, time, description, identifiers, target volume and type) as
 * settable properties that satisfy the IBackup contract, with no logic of its own.
 */
namespace ZaldeNix
{
    using System;

    using global::STCommonData.BackupManagement;
    using global::STCommonData.Context;

    public class OLBackup : IBackup
    {
        #region IBackup Members

        public string ArchiveName { get; set; }

        public DateTime BackupDateTime { get; set; }

        public string Description { get; set; }

        public string GUID { get; set; }

        public ulong Id { get; set; }

        public IVolume TargetVolume { get; set; }

        public int Type { get; set; }

        #endregion
    }
}
