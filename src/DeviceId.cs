/*
 * Describes the app and device for ad requests and logs. The hardware id, app version and package
 * name are each computed on first read and cached in a field, so later reads reuse the first
 * result. Three builders turn these values into output: a form-post dictionary, a query dictionary
 * and a multi-line text summary. The last two also fetch ids from PrivacyIds on every call rather
 * than from the cache.
 */
using System;
using System.Collections.Generic;
using System.Net;
using Windows.ApplicationModel;
using Windows.UI.Xaml;
using DraleRel.shared.Models;

namespace DraleRel
{
    class DeviceId : IDeviceId
    {
        private string hardwareId;
        private string sPackageName;
        private string appVersion;
        
        private readonly string m_namespace;
        private readonly IDiagnosticLog m_log;

        /// <summary>
        /// Keeps its built-in default until a caller assigns one; all three builders read it.
        /// </summary>
        public string PublisherId { get; set; } = "zentezaTest";

        public DeviceId(string ns)
        {
            m_namespace = ns;
            m_log = InstanceManager.Environemnt[ns].GetLogger<DeviceId>();
        }
        
        public string HardwareId
        {
            get
            {
                if(hardwareId == null)
                {
                    hardwareId = PrivacyIds.GetApplicationSpecificHardwareId();
                }
                return hardwareId;
            }
        }

        public string AppVersion
        {
            get
            {
                if (appVersion == null)
                {
                    appVersion = string.Format("{0}.{1}.{2}",  Package.Current.Id.Version.Major, Package.Current.Id.Version.Minor, Package.Current.Id.Version.Build);
                }
                return appVersion;
            }
        }

        public string PackageName
        {
            get
            {
                if (sPackageName == null)
                {
                    try
                    {
                        // This is the full type name of the running Application subclass, not the
                        // package identity name.
                        sPackageName = Application.Current.GetType().FullName;
                    }
                    catch (Exception e)
                    {
                        // The fallback is cached as well, so the lookup is not retried on later
                        // reads.
                        sPackageName = "invalid package name";
                        m_log?.Error(e.ToString());
                    }
                }

                // The raw name is cached and encoded on each read; UrlEncode turns spaces into
                // '+', giving "invalid+package+name" for the fallback.
                return WebUtility.UrlEncode(sPackageName);
            }
        }

        public Dictionary<string, string> AsUrlPost()
        {
            var result = new Dictionary<string, string>();
            result.Add("app[id]", this.PublisherId);
            result.Add("app[bundle]", this.PackageName);
            result.Add("app[ver]", this.AppVersion);
            return result;
        }

        public string AsString()
        {
            // Format argument 3 is the newline, placed before every field so each one starts a new
            // line; the Ashwid field calls PrivacyIds directly instead of using the cached
            // HardwareId, unless the DeviceInfo flag replaces it with a notice.
            return string.Format("{3}Publisher Id : {0};{3}Package Name: {1};{3}Version : {2};{3}Advertiser ID: {4};{3}Ashwid:{5}",
                                 PublisherId,
                                 PackageName,
                                 AppVersion,
                                 Environment.NewLine,
                                 PrivacyIds.SafelyGetRealAdvertisingId(),
                                 DeviceInfo.s_disableAshwidTracking ? "**Publisher has turned off Ashwid Tracking**" : PrivacyIds.GetApplicationSpecificHardwareId());
        }

        public Dictionary<string, string> AsQuery(bool msaidDisabledByPlatform)
        {
            var result = new Dictionary<string, string>();
            result.Add("app_id", PublisherId);
            // The flag is passed straight through; whether an id comes back is decided inside
            // PrivacyIds.
            result.Add("ifa", PrivacyIds.GetMsaidIfWeShould(msaidDisabledByPlatform));
            return result;
        }
    }
}
