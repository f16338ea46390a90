namespace WITD
{
    /// <summary>
    /// Outcome of copying one query into the target.
    /// </summary>
    public enum ImportResult
    {
        /// <summary>The query was saved in the target.</summary>
        Success,
        /// <summary>Saving the query failed.</summary>
        Exception,
        /// <summary>The query exists in the target and the duplicate option is none of the known ones.</summary>
        InvalidOnDup,
        /// <summary>The query refers to an area or iteration that the target lacks.</summary>
        MissingAreasOrIterations,
        /// <summary>The query exists in the target and was left as it is.</summary>
        Skipped
    }
}
