namespace WITD
{
    /// <summary>
    /// Query settings of one copy run.
    /// </summary>
    public class QueryCopyOptions
    {
        private bool _includeQueries;
        private QueryOptions _options;
        private bool _removeQueries;

        /// <summary>
        /// Whether the source project's team queries are copied.
        /// </summary>
        public bool IncludeQueries
        {
            get { return _includeQueries; }
            set { _includeQueries = value; }
        }

        /// <summary>
        /// What to do with a query that already exists in the target.
        /// </summary>
        public QueryOptions Options
        {
            get { return _options; }
            set { _options = value; }
        }

        /// <summary>
        /// Whether the target's existing queries are deleted before the copy.
        /// </summary>
        public bool RemoveQueries
        {
            get { return _removeQueries; }
            set { _removeQueries = value; }
        }
    }
}
