/*
 * Models one backed-up version of an online file. BackupDateTime is read-only and returns
 * ModificationDateTime, so the two never differ. HashName is derived from the owning file's name
 * when first read.
 */
using STCommonData.BackupManagement;
using System;

namespace ZaldeNix
{
    /// <summary>
    /// Data model providing access for online backup versions
    /// </summary>
    public class OLFileVersion : IFileVersion
    {
        #region Properties
        public IBackup Backup { get; set; }

        public DateTime BackupDateTime
        {
            get
            {
                return ModificationDateTime;
            }
        }

        public IFile File { get; set; }
        private string hashName = string.Empty;
        public string HashName
        {
            get
            {
                // Built only when empty and File has a parent folder, then kept; File.Name "a.txt"
                // gives "a.txt_OL". Otherwise an empty string is returned, and the next read tries
                // again.
                if (string.IsNullOrEmpty(hashName))
                {
                    if (File != null && File.ParentFolder != null)
                    {
                        hashName = File.Name + "_OL";
                    }
                }

                return hashName;
            }
            set
            {
                hashName = value;
            }
        }
        public ulong Id { get; set; }

        public DateTime ModificationDateTime { get; set; }


        public ulong Size { get; set; }

        public uint NumVersionID { get; set; }

        #endregion Properties

        #region Constructors
        public OLFileVersion()
        {
        }
        #endregion Constructors
    }
}
