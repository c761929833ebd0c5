/*
 * Extends the shared file search query with text derived from its file name constraint and
 * category filter, and can build one from a plain query. CopyFrom moves the three inputs across.
 * The properties read them again on each get, so the text follows later changes to the constraint.
 */
namespace ZaldeNix
{
    using global::STCommonData.Context;

    using global::STCommonData.BackupManagement;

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
                if (string.IsNullOrEmpty(this.FileNameConstraint) && this.FilterByCategories.Count == 0)
                {
                    return string.Empty;
                }

                return string.Empty;
            }
        }

        /// <summary>
        /// Gets CountFolderStrictQueryCommandText.
        /// </summary>
        public string CountFolderStrictQueryCommandText
        {
            get
            {
                if (string.IsNullOrEmpty(this.FileNameConstraint))
                {
                    return string.Empty;
                }

                return string.Empty;
            }
        }

        /// <summary>
        /// Gets QueryCommandText.
        /// </summary>
        public string QueryCommandText
        {
            get
            {
                // A null or empty constraint with no category filter yields an empty string.
                // FilterByCategories is read only when the constraint is empty, so it must not be
                // null in that case.
                if (string.IsNullOrEmpty(this.FileNameConstraint) && this.FilterByCategories.Count == 0)
                {
                    return string.Empty;
                }

                // Wraps the constraint in percent signs, so "report" gives "%report%". With
                // categories set but no constraint, the null or empty constraint gives "%%".
                return "%" + this.FileNameConstraint + "%";
            }
        }
        #endregion

        /// <summary>
        /// The category collection is shared with the source query, not copied, so later changes to
        /// one show in the other; sourceQuery must not be null.
        /// </summary>
        public static OLBackupIndexFileSearchQuery CopyFrom(BackupIndexFileSearchQuery sourceQuery)
        {
            return new OLBackupIndexFileSearchQuery()
                                                {
                                                    FileNameConstraint = sourceQuery.FileNameConstraint,
                                                    FilterByCategories = sourceQuery.FilterByCategories,
                                                    SearchContext = sourceQuery.SearchContext
                                                };
        }
    }
}
