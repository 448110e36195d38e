using System;
using System.Net.NetworkInformation;

namespace Eldelin
{
    /// <summary>
    /// Raises ReachabilityChanged whenever a local address or the network availability changes.
    /// </summary>
    public class NetworkReachability
    {
        private static readonly NetworkReachability _instance = new NetworkReachability();

        public static NetworkReachability Instance
        {
            get { return _instance; }
        }

        public event Action<NetworkReachability> ReachabilityChanged;

        private NetworkReachability()
        {
            try
            {
                NetworkChange.NetworkAddressChanged += (sender, e) => _OnChanged();
                NetworkChange.NetworkAvailabilityChanged += (sender, e) => _OnChanged();
            }
            catch (Exception e)
            {
                Base.Log.WriteWarning("network change notifications are not available: " + e.Message);
            }
        }

        private void _OnChanged()
        {
            var handlers = ReachabilityChanged;
            if (handlers == null)
            {
                return;
            }
            foreach (Action<NetworkReachability> h in handlers.GetInvocationList())
            {
                try
                {
                    h(this);
                }
                catch (Exception e)
                {
                    Base.Log.WriteException("reachability handler failed", e);
                }
            }
        }
    }
}
