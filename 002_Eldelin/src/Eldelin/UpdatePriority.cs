namespace Eldelin
{
    /// <summary>
    /// The update server's "priority=" value.
    /// </summary>
    public enum UpdatePriority
    {
        Optional,
        Recommended,
        Mandatory,
    }
}
