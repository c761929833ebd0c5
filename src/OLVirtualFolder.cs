/*
 * Describes an online virtual folder for the backup model through IVirtualFolder, mostly with
 * plain properties. Content and HashName are lazy: one creates an empty list on first read, the
 * other builds and caches a key from Name.
 */
#region NameSpaces

using System.Collections.Generic;
using STCommonData.BackupManagement;

#endregion

namespace ZaldeNix
{
    public class OLVirtualFolder : IVirtualFolder
    {
        #region Variables

        private List<ISavedItem> _Content;
        private string _HashName = string.Empty;

        #endregion

        #region Properties

        public List<ISavedItem> Content
        {
            // Never returns null: setting null makes the next read create a fresh empty list.
            get { return _Content ?? (_Content = new List<ISavedItem>()); }
            set { _Content = value; }
        }
        public string FullPath { get; set; }
        public string HashName
        {
            get
            {
                if (string.IsNullOrEmpty(_HashName))
                {
                    // Whatever FullPath holds, the result is Name plus "_OL", so "Docs" gives
                    // "Docs_OL" and a null Name gives "_OL". The value stays cached until it is
                    // set to null or empty.
                    _HashName = string.IsNullOrEmpty(FullPath) ? Name + "_OL" : Name + "_OL";
                }
                return _HashName;
            }
            set { _HashName = value; }
        }
        public ulong Id { get; set; }
        public bool IsRoot { get; set; }
        public IMachine Machine { get; set; }
        public string Name { get; set; }
        public IFolder ParentFolder { get; set; }
        public IVolume Volume { get; set; }
        public List<string> RealFolderList { get; set; } 

        #endregion
    }
}
