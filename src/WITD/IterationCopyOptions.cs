namespace WITD
{
    /// <summary>
    /// Iteration settings of one copy run.
    /// </summary>
    public class IterationCopyOptions
    {
        private bool _includeIterations;
        private IterationOptions _options;

        /// <summary>
        /// Whether iterations are copied at all.
        /// </summary>
        public bool IncludeIterations
        {
            get { return _includeIterations; }
            set { _includeIterations = value; }
        }

        /// <summary>
        /// How the iteration tree is copied. Only read when IncludeIterations is true.
        /// </summary>
        public IterationOptions Options
        {
            get { return _options; }
            set { _options = value; }
        }
    }
}
