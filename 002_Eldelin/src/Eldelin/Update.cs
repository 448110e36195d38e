namespace Eldelin
{
    /// <summary>
    /// An update offered by the update server.
    /// </summary>
    public interface Update
    {
        Version Version { get; }
        UpdatePriority Priority { get; }
        /// <summary>
        /// The downloaded file, or null before the download has finished.
        /// </summary>
        string PathOnDisk { get; }
        bool IsDownloaded { get; }
    }
}
