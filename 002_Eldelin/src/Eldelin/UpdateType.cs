namespace Eldelin
{
    /// <summary>
    /// The update server's "type=" value. The updater only installs whole application bundles.
    /// </summary>
    public enum UpdateType
    {
        Full,
    }
}
