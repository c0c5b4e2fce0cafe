namespace TivoOffloadService
{
    // State of the Media Access Key as reported by the TiVo nodes
    public enum MAKState : int
    {
        /// <summary>
        /// Only Invalid and Unknown count as invalid for callers.
        /// </summary>
        Valid = 1,
        Invalid = 2,
        Unknown = 3,
        Refresh = 4,
        Error = 100,
    }
}
