namespace WITD
{
    /// <summary>
    /// What to do when a query of the same name already exists in the target folder.
    /// </summary>
    public enum QueryOptions
    {
        /// <summary>Replaces the existing query.</summary>
        Overwrite,
        /// <summary>Imports the source query under a new name.</summary>
        RenameNew,
        /// <summary>Renames the existing query, then imports the source query under its own name.</summary>
        RenameOld,
        /// <summary>Leaves the existing query as it is.</summary>
        Skip
    }
}
