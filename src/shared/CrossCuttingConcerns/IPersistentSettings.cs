/*
 * Stores settings that must survive restarts, grouped by concern. These cover CCPA and GDPR
 * consent with the consent source, message version and timestamp, a token suspension time,
 * user-agent details, cache and cache-bust values, a config extension and a platform flag. Banner
 * sizes for the shared cache are read and written per placement. GetSettingsReport returns a
 * string report.
 */
using DraleRel.shared.CrossCuttingConcerns;
using DraleRel.shared.Models.Compliance;
using DraleRel.shared.Controllers._6._7.x;

namespace DraleRel.shared.CrossCuttingConcerns
{
    internal interface IPersistentSettings
    {
        #region CCPA
        CcpaConsentStatusInternal CcpaInternalConsentStatus 
        { 
            get;
            set;
        }

        void RemoveAllCcpaSettings();
        #endregion

        #region GDPR

        ZentezaConsentStatusInternal GdprConsentStatus { get; set; }
        GdprConsentSourceKind GdprConsentSource { get; set; }
        string GdprConsentMessageVersion { get; set; }
        long GdprConsentTimestamp { get; set; }

        void RemoveAllGDPRSettings();

        bool WatchForGDPRTimeout { get; set; }
        string GdprLastConsentMessageVersionFromServer { get; set; }

        #endregion

        #region SDK Token Api

        long SdkTokenApiSuspendTimestamp { get; set; }

        #endregion
        #region UserAgent info

        string DefaultUserAgent { get; set; }

        string WindowsVersion { get; set; }

        #endregion
        string DataScienceCacheField { get; set; }

        string ClearSharedCacheTimestamp { get; set; }        

        #region CacheBuster Controller

        long LastCacheBustTimestamp { get; set; }

        #endregion

        string ConfigExtension { get; set; }

        bool PlatformDisabledMsaid { get; set; }

        #region Clever cache

        BannerSize GetCleverCacheLastLoadedSize(string placement);

        void SetCleverCacheLastLoadedSize(string placement, BannerSize size);
        #endregion

        string GetSettingsReport();


        #region old scheme settings
        /// <summary>
        /// These take the namespace as a parameter, unlike the settings above, so a single store
        /// can keep separate first-start, SDK version and fatal values for each namespace.
        /// </summary>
        bool IsFirstStart(string nameSpace);
        void SetFirstStart(bool value, string nameSpace);

        string GetSdkVersion(string nameSpace);
        void SetSdkVersion(string nameSpace, string newVersion);

        bool GetIsFatal(string nameSpace);
        void SetIsFatal(bool value, string nameSpace);
        #endregion
    }
}
