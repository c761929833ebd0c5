/*
 * Models a folder node in an online backup tree: its path, name, parent, machine and volume, and
 * its children in Content. Content is created empty on first read, so callers can add children
 * directly. HashName is derived from Name when first read and then kept.
 */
using STCommonData.BackupManagement;
using System.Collections.Generic;


namespace ZaldeNix
{
    public class OLFolder :  IFolder
    {
        #region Properties

        #region Interface
        private List<ISavedItem> _Content;

        public List<ISavedItem> Content
        {
            get
            {
                if (_Content == null)
                {
                    _Content = new List<ISavedItem>();
                }

                return _Content;
            }
            set
            {
                _Content = value;
            }
        }

        public string FullPath { get; set; }
        private string _HashName = string.Empty;
        public string HashName
        {
            get
            {
                // Both branches build the same value, so the result is Name followed by "_OL"
                // whether or not FullPath is set. For example, "Docs" becomes "Docs_OL". A null
                // Name gives "_OL".
                if (string.IsNullOrEmpty(_HashName))
                {
                    if (!string.IsNullOrEmpty(FullPath))
                    {
                        _HashName = Name + "_OL";
                    }
                    else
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

        public bool IsRoot { get; set; }
        public IMachine Machine { get; set; }
        public string Name { get; set; }
        public IFolder ParentFolder { get; set; }
        public IVolume Volume { get; set; }

        #endregion Interface

        #endregion Properties

        #region Constructors
        public OLFolder()
        {
        }

        #endregion Constructors
    }
}
