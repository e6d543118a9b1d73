/*
 * Works out once, at construction, how the device reaches the internet, and exposes the answer
 * through three read-only properties. These are a ConfigConnectionType value, a coarse label
 * (wifi, mobile or unknown) and a detail label naming Wi-Fi or a cellular technology. The
 * constructor reads the current internet connection profile and classifies its adapter's IANA
 * interface type. For a mobile broadband profile it then maps the current data class onto a
 * Constants connection label. A failure is logged through the logger of the environment registered
 * for the given namespace, and the values set so far stay in place.
 */
using Windows.Networking.Connectivity;

namespace DraleRel
{
    class ConnectionInfo
    {
        /// <summary>
        /// Only WIFI or OTHER is assigned here; mobile connections also count as OTHER.
        /// </summary>
        public ConfigConnectionType ConnectionType { get; private set; }
        public string Type { get; private set; } = Constants.CONNECTION_TYPE_UNKNOWN;
        public string Detail { get; private set; } = Constants.CONNECTION_UNKNOWN;

        public ConnectionInfo(string ns)
        {
            ConnectionType = ConfigConnectionType.OTHER;
            try
            {
                var profile = NetworkInformation.GetInternetConnectionProfile();
                if (profile == null)
                {
                    // With no internet profile the defaults stand: OTHER, "unknown" and "UNKNOWN".
                    return;
                }
                
                // https://en.wikipedia.org/wiki/List_of_IP_protocol_numbers
                // https://networkengineering.stackexchange.com/questions/21642/what-is-the-iana-type-reported-by-networkadapter-iana-interface-type-for-cellula/37619#37619
                var ianaType = profile.NetworkAdapter.IanaInterfaceType;
                
                // IANA interface type 71 is IEEE 802.11 and 6 is Ethernet, so a wired connection
                // is also reported as Wi-Fi.
                if (ianaType == 71 || ianaType == 6)
                {
                    ConnectionType = ConfigConnectionType.WIFI;
                    Type = Constants.CONNECTION_TYPE_WIFI;
                    Detail = Constants.CONNECTION_WIFI;
                    return;
                }

                // Any other adapter counts as mobile; Detail stays UNKNOWN unless the profile is a
                // WWAN one.
                ConnectionType = ConfigConnectionType.OTHER;
                Type = Constants.CONNECTION_TYPE_MOBILE;
                if (profile.IsWwanConnectionProfile)
                {
                    var dataClass = profile.WwanConnectionProfileDetails.GetCurrentDataClass();
                    // The switch matches exact values, so a data class not listed here, or a value
                    // combining several flags, ends in the default case.
                    switch (dataClass)
                    {
                        // https://docs.microsoft.com/en-us/uwp/api/Windows.Networking.Connectivity.WwanDataClass
                        case WwanDataClass.Edge: // 2
                            Detail = Constants.CONNECTION_EDGE; break;
                        case WwanDataClass.Gprs: // 1
                            Detail = Constants.CONNECTION_GPRS; break;
                        case WwanDataClass.Cdma1xEvdo: // 131072
                            Detail = Constants.CONNECTION_EVDO; break;
                        case WwanDataClass.Cdma1xEvdoRevA: // 262144
                            Detail = Constants.CONNECTION_EVDOA; break;
                        case WwanDataClass.Cdma1xRtt: // 65536
                            Detail = Constants.CONNECTION_1XRTT; break;
                        case WwanDataClass.Cdma1xEvdoRevB: // 2097152
                            Detail = Constants.CONNECTION_EVDOB; break;
                        case WwanDataClass.Hsdpa: // 8
                            Detail = Constants.CONNECTION_HSDPA; break;
                        case WwanDataClass.Hsupa: // 16
                            Detail = Constants.CONNECTION_HSUPA; break;
                        case WwanDataClass.Umts: // 4
                            Detail = Constants.CONNECTION_UMTS; break;
                        case WwanDataClass.Lte: // 32
                            Detail = Constants.CONNECTION_LTE; break;
                        case WwanDataClass.Cdma3xRtt: // 1048576
                            Detail = Constants.CONNECTION_3XRTT; break;
                        case WwanDataClass.UmbRevC: // 4194304
                            Detail = Constants.CONNECTION_UMB; break;
                        case WwanDataClass.Cdma1xEvdv: // 524288
                            Detail = Constants.CONNECTION_EVDV; break;
                        default:
                            Detail = Constants.CONNECTION_UNKNOWN; break;
                    }
                }
            }
            catch (System.Exception e)
            {
                // The ?. skips logging when no logger is returned; the exception is not rethrown,
                // so construction completes with whatever was set before the failure.
                InstanceManager.Environemnt[ns].GetLogger<ConnectionInfo>()?.Error(e.ToString());
            }
        }
    }
}
