namespace WITD
{
    /// <summary>
    /// Global list settings of one copy run.
    /// </summary>
    public class GlobalListCopyOptions
    {
        private bool _includeGlobalList;
        private GlobalListOptions _options;

        /// <summary>
        /// Whether global lists are copied at all.
        /// </summary>
        public bool IncludeGlobalList
        {
            get { return _includeGlobalList; }
            set { _includeGlobalList = value; }
        }

        /// <summary>
        /// How the lists are copied. Only read when IncludeGlobalList is true.
        /// </summary>
        public GlobalListOptions Options
        {
            get { return _options; }
            set { _options = value; }
        }
    }
}
