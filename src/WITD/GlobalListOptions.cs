namespace WITD
{
    /// <summary>
    /// How global lists are copied from the source collection to the target collection.
    /// </summary>
    public enum GlobalListOptions
    {
        /// <summary>Imports every source list, replacing target lists of the same name.</summary>
        OverwriteAll,
        /// <summary>Imports only the source lists that the target lacks.</summary>
        AddMissing,
        /// <summary>Copies no list at collection level; the lists travel inside the exported WITDs.</summary>
        AddToWITDOnly
    }
}
