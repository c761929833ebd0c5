namespace ZaldeNix
{
    using global::STCommonData.Context;

    using global::STCommonData.BackupManagement;

    /// <summary>
    /// Builds the search text from the file name filter and category filter held by the base query.
    /// </summary>
    public class OLBackupIndexFileSearchQuery : BackupIndexFileSearchQuery
    {
        #region Public Properties

        /// <summary>
        /// Gets CountFileStrictQueryCommandText.
        /// </summary>
        public string CountFileStrictQueryCommandText
        {
            get
            {
                // With neither a name filter nor any category, there is nothing to count, so an
                // empty string is returned; FilterByCategories must not be null here or this
                // throws.
                if (string.IsNullOrEmpty(this.FileNameConstraint) && this.FilterByCategories.Count == 0)
                {
                    return string.Empty;
                }

                var condition = string.Empty;
                var commandText = condition;
                return commandText;
            }
        }

        /// <summary>
        /// Gets CountFolderStrictQueryCommandText.
        /// </summary>
        public string CountFolderStrictQueryCommandText
        {
            get
            {
                // Folders are only matched by name, so categories play no part in this check.
                if (string.IsNullOrEmpty(this.FileNameConstraint))
                {
                    return string.Empty;
                }

                var condition = string.Empty;
                var commandText = condition;
                return commandText;
            }
        }

        /// <summary>
        /// Gets QueryCommandText.
        /// </summary>
        public string QueryCommandText
        {
            get
            {
                // Same empty-filter rule as the file count; FilterByCategories must not be null.
                if (string.IsNullOrEmpty(this.FileNameConstraint) && this.FilterByCategories.Count == 0)
                {
                    return string.Empty;
                }

                // Wraps the name in LIKE-style wildcards, e.g. "doc" becomes "%doc%"; a
                // category-only query with no name gives "%%", which matches any name.
                var condition = "%" + this.FileNameConstraint + "%";
                    
                return condition;
            }
        }
        #endregion

        /// <summary>
        /// The category collection is shared with the source query, not copied, so later changes to
        /// one show in the other; targetQuery must not be null.
        /// </summary>
        public static OLBackupIndexFileSearchQuery CopyFrom(BackupIndexFileSearchQuery targetQuery)
        {
            var destQuery = new OLBackupIndexFileSearchQuery()
                                                {
                                                    FileNameConstraint = targetQuery.FileNameConstraint,
                                                    FilterByCategories = targetQuery.FilterByCategories,
                                                    SearchContext = targetQuery.SearchContext
                                                };
            return destQuery;
        }
    }
}
