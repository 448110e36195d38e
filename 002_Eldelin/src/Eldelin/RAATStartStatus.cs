namespace Eldelin
{
    /// <summary>
    /// How RAATServer reached the service: an already running one, or one it started.
    /// </summary>
    public enum RAATStartStatus
    {
        Connected,
        Started,
    }
}
