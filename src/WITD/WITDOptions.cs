namespace WITD
{
    /// <summary>
    /// What to do when a work item type of the same name already exists in the target project.
    /// </summary>
    public enum WITDOptions
    {
        /// <summary>Imports over the existing type.</summary>
        Overwrite,
        /// <summary>Imports the source type under a new name.</summary>
        RenameNew,
        /// <summary>Renames the existing type, then imports the source type under its own name.</summary>
        RenameOld,
        /// <summary>Leaves the existing type as it is.</summary>
        Skip
    }
}
