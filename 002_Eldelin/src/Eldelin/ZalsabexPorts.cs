using Base;
using System;
using System.Collections.Generic;

namespace Eldelin
{
    /// <summary>
    /// Don't add new ports here. They're legacy, from when this file is used in other build chains as part of specifying stuff we must never bind to when
    /// looking for ports to use.
    /// </summary>
    public class ZalsabexPorts
    {
        /// <summary>
        /// Fixed single ports; the ranges below are half-open, with End excluded.
        /// </summary>
        public const int IPNP = 9001;
        public const int SOOC_LOG = 9002;
        public const int SOOD = 9003;
        public const int ROONBRIDGEREFCOUNT = 9004;
        public const int ROONBRIDGEREFCOUNT_DEV = 9005;
        public const int ApiPortRangeStart = 9150;
        public const int ApiPortRangeEnd = 9200;
        /// <summary>
        /// Each Start equals the previous End, so the ranges touch without overlapping.
        /// </summary>
        public const int RaatServerPortRangeStart = 9200;
        public const int RaatServerPortRangeEnd = 9250;
        public const int ZalsabexBridgePortRangeStart = 9250;
        public const int ZalsabexBridgePortRangeEnd = 9300;

        public const int ZalsabexProductionPortRangeStart = 9300;
        public const int ZalsabexProductionPortRangeEnd = 9310;

        public const int ZalsabexDevPortRangeStart = 9310;
        public const int ZalsabexDevPortRangeEnd = 9320;

        public const int ZalsabexOtherPortRangeStart = 9320;
        public const int ZalsabexOtherPortRangeEnd = 9330;

        public const int ZalsabexServerProductionPortRangeStart = 9330;
        public const int ZalsabexServerProductionPortRangeEnd = 9340;

        public const int ZalsabexServerDevPortRangeStart = 9340;
        public const int ZalsabexServerDevPortRangeEnd = 9350;

        public const int ZalsabexServerOtherPortRangeStart = 9350;
        public const int ZalsabexServerOtherPortRangeEnd = 9360;

        /// <summary>
        /// The range of ports we use for the API is (when we're up and running), 9150-9199 inclusive
        /// </summary>
        public static IEnumerable<int> ApiPortRange
        {
            get
            {
                for (int i = ApiPortRangeStart; i < ApiPortRangeEnd; ++i)
                {
                    yield return i;
                }
            }
        }

        /// <summary>
        /// The range of ports we use for the RAAT server is (when we're up and running) 9200-9249 inclusive
        /// </summary>
        public static IEnumerable<int> RaatServerPortRange
        {
            get
            {
                for( int i=RaatServerPortRangeStart; i<RaatServerPortRangeEnd; ++i)
                {
                    yield return i;
                }
            }
        }

        /// <summary>
        /// For the bridge, the port range is 9250-9299 inclusive
        /// </summary>
        public static IEnumerable<int> ZalsabexBridgePortRange
        {
            get
            {
                for( int i=ZalsabexBridgePortRangeStart; i<ZalsabexBridgePortRangeEnd; ++i)
                {
                    yield return i;
                }
            }
        }

        /// <summary>
        /// The range of ports we use depends on the app and its name modifier:
        /// app: 9300-9309 (prod), 9310-9319 (dev), 9320-9329 (other)
        /// server: 9330-9339 (prod), 9340-9349 (dev), 9350-9359 (other)
        /// </summary>
        public static IEnumerable<int> AppSpecificPortRange
        {
            get {
                // Picks a 10-port block by app name and modifier; an empty modifier means
                // production, "-dev" (as in "Zalsabex-dev") means dev, anything else "other".
                if (Base.Utils.AppName.ToLowerInvariant() == "zalsabex")
                {
                    if (string.IsNullOrWhiteSpace(Base.Utils.AppNameModifier))
                    {
                        return ZalsabexProductionPortRange;
                    }
                    else if (Base.Utils.AppNameModifier.ToLowerInvariant() == "-dev")
                    {
                        return ZalsabexDevPortRange;
                    }
                    else
                    {
                        return ZalsabexOtherPortRange;
                    }
                }
                else if (Base.Utils.AppName.ToLowerInvariant() == "roonserver")
                {
                    if (string.IsNullOrWhiteSpace(Base.Utils.AppNameModifier))
                    {
                        return ZalsabexServerProductionPortRange;
                    }
                    else if (Base.Utils.AppNameModifier.ToLowerInvariant() == "-dev")
                    {
                        return ZalsabexServerDevPortRange;
                    }
                    else
                    {
                        return ZalsabexServerOtherPortRange;
                    }
                }
                // Any other app name throws, and a null AppName throws NullReferenceException
                // above.
                throw new NotImplementedException("port range for app " + Base.Utils.AppName + " with modifier " + Base.Utils.AppNameModifier + " not yet implemented");
            }
        }

        public static IEnumerable<int> ZalsabexProductionPortRange
        {
            get
            {
                for (int i = ZalsabexProductionPortRangeStart; i < ZalsabexProductionPortRangeEnd; ++i)
                {
                    yield return i;
                }
            }
        }

        public static IEnumerable<int> ZalsabexDevPortRange
        {
            get
            {
                for (int i = ZalsabexDevPortRangeStart; i < ZalsabexDevPortRangeEnd; ++i)
                {
                    yield return i;
                }
            }
        }

        public static IEnumerable<int> ZalsabexOtherPortRange
        {
            get
            {
                for (int i = ZalsabexOtherPortRangeStart; i < ZalsabexOtherPortRangeEnd; ++i)
                {
                    yield return i;
                }
            }
        }

        public static IEnumerable<int> ZalsabexServerProductionPortRange
        {
            get
            {
                for (int i = ZalsabexServerProductionPortRangeStart; i < ZalsabexServerProductionPortRangeEnd; ++i)
                {
                    yield return i;
                }
            }
        }

        public static IEnumerable<int> ZalsabexServerDevPortRange
        {
            get
            {
                for (int i = ZalsabexServerDevPortRangeStart; i < ZalsabexServerDevPortRangeEnd; ++i)
                {
                    yield return i;
                }
            }
        }

        public static IEnumerable<int> ZalsabexServerOtherPortRange
        {
            get
            {
                for (int i = ZalsabexServerOtherPortRangeStart; i < ZalsabexServerOtherPortRangeEnd; ++i)
                {
                    yield return i;
                }
            }
        }

        public const int EphemeralPortRangeStart = 30000;
        /// <summary>
        /// Because End is excluded, 65535 itself is never yielded.
        /// </summary>
        public const int EphemeralPortRangeEnd = 65535;

        public static IEnumerable<int> EphemeralPortRange
        {
            get
            {
                for (int i = EphemeralPortRangeStart; i < EphemeralPortRangeEnd; ++i)
                {
                    yield return i;
                }
            }
        }
    }
}
