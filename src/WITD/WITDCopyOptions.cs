namespace WITD
{
    /// <summary>
    /// Work item type settings of one copy run.
    /// </summary>
    public class WITDCopyOptions
    {
        private bool _validateOnly;
        private bool _includeWITDs;
        private WITDOptions _options;
        private bool _removeWITDs;
        private bool _includeWorkItems;

        /// <summary>
        /// When true, the chosen types are only validated against the targets and nothing is
        /// written to them.
        /// </summary>
        public bool ValidateOnly
        {
            get { return _validateOnly; }
            set { _validateOnly = value; }
        }

        /// <summary>
        /// Whether the chosen work item types are validated and imported.
        /// </summary>
        public bool IncludeWITDs
        {
            get { return _includeWITDs; }
            set { _includeWITDs = value; }
        }

        /// <summary>
        /// What to do with a type that already exists in the target.
        /// </summary>
        public WITDOptions Options
        {
            get { return _options; }
            set { _options = value; }
        }

        /// <summary>
        /// Whether target types that are not being imported are destroyed, with their work items.
        /// </summary>
        public bool RemoveWITDs
        {
            get { return _removeWITDs; }
            set { _removeWITDs = value; }
        }

        /// <summary>
        /// Whether work items are copied too.
        /// </summary>
        public bool IncludeWorkItems
        {
            get { return _includeWorkItems; }
            set { _includeWorkItems = value; }
        }

        /// <summary>
        /// Allows or forbids the removal of target types that are not being imported. This sets
        /// the same value as RemoveWITDs.
        /// </summary>
        public void SetAllowRemoval(bool allow)
        {
            _removeWITDs = allow;
        }
    }
}
