/*
 * Callback signatures for the stages of an update: scanning, downloading and installing. Those
 * tied to one update take it as an Update, and the failure callbacks also carry the Exception.
 */
using System;

namespace Eldelin
{
    public delegate void UpdateAvailableDelegate(Update update);

    public delegate void UpdateNotNeededDelegate();

    public delegate void ScanFailedDelegate(Exception error);

    /// <summary>
    /// All eight values come back through out parameters in one call, and C# makes an
    /// implementation assign each of them before it returns normally.
    /// </summary>
    public delegate bool GetApplicationInfoDelegate(out string serial, out string userid, out string coredeviceid, out string deviceid, out string product, out string branding, out string desired_branch, out Version version);

    public delegate void DownloadCompletedDelegate(Update update);

    public delegate void DownloadProgressChangedDelegate(Update update, int progressPercentage);

    public delegate void DownloadFailedDelegate(Update update, Exception error);

    public delegate void InstallCompletedDelegate(Update update);

    public delegate void InstallFailedDelegate(Update update, Exception error);
}
