using System;

namespace Base
{
    /// <summary>
    /// One place where failed web requests are reported, whichever client made them.
    /// </summary>
    public static class HttpFailure
    {
        public static void Notify(string url, Exception e)
        {
            Log.WriteDebug(string.Format("[http] request to {0} failed: {1}: {2}", url, e.GetType().Name, e.Message));
        }
    }
}
