/*
 * Exposes this module's version string as a compile-time constant.
 */
#region NameSpaces

using System.Runtime.Versioning;
using STCommonData.Context;

#endregion

namespace ZaldeNix
{
    public class ModuleInfo
    {
        #region Static Fields

        public const string ModuleVersion = "1.0.0.56890";

        #endregion
    }
}
