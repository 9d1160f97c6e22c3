namespace ManifestDedupEngineDotNet
{
    /// <summary>
    /// Values are fixed integers and must not be renumbered, since callers may pass them as
    /// numbers.
    /// </summary>
    public enum Operation
    {
        backup = 0,
        restore = 1,
        listfiles = 2,
        listdates = 3,
        listfileswidth = 4,
        clean = 5,
        prune = 6,
        pruneAndBackup = 7,
        freelist = 8,
        listdatestr = 9,
        startDiskCleanup = 10,
        forceConsistency = 11,
        /// <summary>
        /// Frees what the call before it allocated (the date list).
        /// </summary>
        none = -1,
    }
}
