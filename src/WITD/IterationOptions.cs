namespace WITD
{
    /// <summary>
    /// How the source project's iteration tree is copied into a target project.
    /// </summary>
    public enum IterationOptions
    {
        /// <summary>Makes the target's iteration tree the source's: nodes the source lacks are deleted.</summary>
        OverwriteAll,
        /// <summary>Creates the nodes the target lacks and keeps the others.</summary>
        AddMissing
    }
}
