/*
 * Models one file in an online backup index, with its name, optional parent folder, versions,
 * machine and volume. FileFullPath and HashName are computed from Name and ParentFolder when read,
 * so those two should be set before either is read. Versions creates an empty list on first read,
 * so callers can add to it without a null check. archiveCode and NumVersionID carry values beyond
 * the shared file interface.
 */
using STCommonData.BackupManagement;
using System.Collections.Generic;
using System.IO;

namespace ZaldeNix
{
    /// <summary>
    /// Data model providing access for online backup files
    /// </summary>
    public class OLFile : IFile
    {
        #region Properties

        #region Interface

        public string Extension { get; set; }

        public string FileFullPath
        {
            get
            {
                string fileFullPath = string.Empty;

                // If Path.Combine throws, for example on a null Name, the parent path and the name
                // are joined by hand with a backslash.
                try
                {
                    if (ParentFolder != null && !string.IsNullOrEmpty(ParentFolder.FullPath))
                    {
                        // Example: a parent FullPath of "C:\Docs" and a Name of "a.txt" give
                        // "C:\Docs\a.txt".
                        fileFullPath = Path.Combine(ParentFolder.FullPath, Name);
                    }
                    else
                    {
                        // With no parent, or a parent with an empty path, the result is the bare
                        // name, which may be null.
                        fileFullPath = Name;
                    }
                }
                catch
                {
                    fileFullPath = (ParentFolder != null ? ParentFolder.FullPath : string.Empty) + "\\" + Name;
                }

                return fileFullPath;
            }
        }

        private string _HashName = string.Empty;
        public string HashName
        {
            get
            {
                // The value is built only while the field is empty and a parent folder exists,
                // then kept; "a.txt" becomes "a.txt_OL". Later changes to Name do not alter a kept
                // value. Without a parent, an empty string is returned and the next read tries
                // again.
                if (string.IsNullOrEmpty(_HashName))
                {
                    if (ParentFolder != null)
                    {
                        _HashName = Name + "_OL";
                    }
                }
                return _HashName;
            }
            set
            {
                _HashName = value;
            }
        }
        public ulong Id { get; set; }

        public IFileVersion LastBackupedVersion { get; set; }
        public IMachine Machine { get; set; }
        public string Name { get; set; }
        public IFolder ParentFolder { get; set; }

        private List<IFileVersion> _Versions;

        public List<IFileVersion> Versions
        {
            get
            {
                if (_Versions == null)
                {
                    _Versions = new List<IFileVersion>();
                }
                return _Versions;
            }
            set
            {
                _Versions = value;
            }
        }


        public IVolume Volume { get; set; }

        #endregion Interface

        #region Online specialization
        public ulong archiveCode { get; set; }
        public uint NumVersionID { get; set; }

        #endregion Online specialization

        #endregion Properties

        #region Constructors
        public OLFile()
        {
        }
        #endregion Constructors
    }
}
