/*
 * Declares a parameter class with no members besides its default constructor.
 */
namespace ZaldeNix
{
    public class OLParameters
    {
        #region Constructors
        public OLParameters() {}
        #endregion Constructors
    }
}
