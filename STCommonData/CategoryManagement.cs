namespace STCommonData.CategoryManagement
{
    using System.Collections.Generic;

    /// <summary>
    /// A file category and the extensions that belong to it.
    /// </summary>
    public class CategoryFBExtension
    {
        public CategoryFBExtension()
        {
            FBExtensions = new List<ExtensionFBExtension>();
        }

        public List<ExtensionFBExtension> FBExtensions { get; set; }
    }

    /// <summary>
    /// One extension of a category, without its leading dot, for example "doc".
    /// </summary>
    public class ExtensionFBExtension
    {
        public string extName { get; set; }
    }
}
