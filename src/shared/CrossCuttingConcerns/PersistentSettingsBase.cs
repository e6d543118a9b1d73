/*
 * Maps each persistent device setting to a fixed key and exposes it as a typed property or method,
 * leaving storage to abstract string, bool, int and long primitives that a subclass implements.
 * Enum-valued settings are stored by member name and parsed back with Enum.Parse, so a blank or
 * unrecognised name falls back to a default such as Unknown or Publisher. Many accessors hold the
 * static s_syncLock; C# locks are re-entrant, so primitives taking it again on the same thread
 * don't deadlock. Per-namespace flags are keyed as prefix, namespace and suffix joined together.
 */
using System;

using DraleRel.shared.Controllers;
using DraleRel.shared.Controllers._6._7.x;
using DraleRel.shared.Models.Compliance;

// ReSharper disable once CheckNamespace
namespace DraleRel.shared.CrossCuttingConcerns
{
    internal abstract class PersistentSettingsBase : LoggableBase<PersistentSettingsBase>
    {
        #region Keys
        /// <summary>
        /// These literal strings are the names written to storage; changing one leaves previously
        /// saved values unreachable under the new name.
        /// </summary>
        internal const string k_platformDisabledMsaid = "PlatformDisabledMsaid";
        internal const string k_coppaConsent = "CoppaConsent";
        internal const string k_ccpaConsent = "CcpaConsent";
        internal const string k_gdprConsent = "GdprConsent";
        internal const string k_gdprSource = "GdprSource";
        internal const string k_gdprTimeStamp = "GdprConsentTimestamp";
        protected const string k_watchForGdprTimeout = "WatchForGdprTimeout";
        internal const string k_gdprConsentMessageVersion = "GdprConsentMessageVersion";
        protected const string k_gdprLastConsentMessageVersionFromServer = "GdprLastConsentMessageVersionFromServer";
        protected const string k_userSegEnabled = "UserSegEnabled";
        protected const string k_isPayingUser = "UserSegIsPayingUser";
        protected const string k_daysInApplication = "UserSegDaysInApplication";
        protected const string k_consecutiveDaysInApplication = "UserSegConsecutiveDaysInApplication";
        protected const string k_numberOfAdsClicked = "UserSegNumberOfAdsClicked";
        protected const string k_isViralUser = "UserSegIsViralUser";
        protected const string k_lastRunningDate = "UserSegLastRunningDate";
        
        protected const string k_sdk_vision_data_cache_field = "sdk_vision_data_cache_field";
        protected const string k_sdk_vision_clear_shared_cache_timestamp = "sdk_vision_clear_shared_cache_timestamp";
        protected const string k_cleverCacheLastLoadedSize = "clever_cache_last_loaded_size";
        
        protected const string k_zenteza_user_agent = "zenteza_user_agent";
        protected const string k_zenteza_windows_version = "zenteza_windows_version";

        protected const string k_videoPosition = "videoPlayed";
        protected const string k_tokenApiLastBackgroundTime = "tokenApiLastBackgroundTime";
        protected const string k_lastCacheBustTimestamp = "lastCacheBustTimestamp";
        internal const string k_configExtension = "configExtension";

        // our zenteza settings
        private const string k_plusVersion = "+version";
        /// <summary>
        /// Prefix for the per-namespace keys in the AD POSITION SYNC region, joined as prefix +
        /// namespace + suffix.
        /// </summary>
        private const string k_zentezaUnderscore = "zenteza_";
        #endregion

        #region Abstract Methods
        /// <summary>
        /// Produces a readable dump of whatever the subclass's store holds.
        /// </summary>
        public abstract string GetSettingsReport();

        /// <summary>
        /// Used by CoppaConsentStatus and PlatformDisabledMsaid to tell a stored false apart from
        /// no value at all.
        /// </summary>
        protected abstract bool HasSetting(string propertyName);

        protected abstract void RemoveSetting(string keyName);

        /// <summary>
        /// PersistentSettings returns null for a missing key, and most string-backed properties
        /// here treat null or whitespace as unset.
        /// </summary>
        protected abstract string GetString(string propertyName);

        protected abstract void SetString(string propertyName, string value);

        protected abstract bool GetBool(string propertyName);

        protected abstract void SetBool(string propertyName, bool value);

        protected abstract long GetLong(string propertyName);

        protected abstract void SetLong(string propertyName, long value);

        protected abstract int GetInt(string propertyName);

        protected abstract void SetInt(string propertyName, int value);
        #endregion
        public PersistentSettingsBase(string nameSpace): base(nameSpace)
        {
        }
        /// <summary>
        /// Static, so instances built for different namespaces still serialize against each other
        /// when they touch the shared store.
        /// </summary>
        protected static object s_syncLock = new object();
        
        #region COPPA
        /// <summary>
        /// Has three states: null when nothing was ever stored, otherwise the stored bool. An
        /// exception while reading is logged and yields false rather than null.
        /// </summary>
        public bool? CoppaConsentStatus
        {
            get
            {
                try
                {
                    lock (s_syncLock)
                    {
                        if (!HasSetting(k_coppaConsent))
                        {
                            return null;
                        }
                        return GetBool(k_coppaConsent);
                    }
                }
                catch (Exception e)
                {
                    SafelyLogError(e);
                    return false;
                }
            }
            set
            {
                lock (s_syncLock)
                {
                    // A null can't be stored here, so it is rejected with a logged error and the
                    // stored value is left as it was; RemoveAllCoppaSettings is what returns the
                    // status to null.
                    if (value.HasValue)
                    {
                        SetBool(k_coppaConsent, value.Value);
                    }
                    else
                    {
                        SafelyLogError("Tried to set COPPA to a null value!");
                    }
                }
            }
        }
        /// <summary>
        /// After removal CoppaConsentStatus reads as null again; a failure during removal is logged
        /// and swallowed.
        /// </summary>
        public void RemoveAllCoppaSettings()
        {
            try
            {
                lock (s_syncLock)
                {
                    RemoveSetting(k_coppaConsent);
                }
            }
            catch (Exception e)
            {
                SafelyLogError(e);
            }
        }
        #endregion

        #region MSAID

        /// <summary>
        /// Unlike CoppaConsentStatus, an absent key and a failed read both come back as false.
        /// </summary>
        public bool PlatformDisabledMsaid
        {
            get
            {
                try
                {
                    lock (s_syncLock)
                    {
                        if (!HasSetting(k_platformDisabledMsaid))
                        {
                            return false;
                        }
                        return GetBool(k_platformDisabledMsaid);
                    }
                }
                catch (Exception e)
                {
                    SafelyLogError(e);
                    return false;
                }
            }
            set
            {
                lock (s_syncLock)
                {
                    SetBool(k_platformDisabledMsaid, value);
                }
            }
        }

        #endregion
        
        #region CCPA

        public CcpaConsentStatusInternal CcpaInternalConsentStatus
        {
            get
            {
                try
                {
                    lock (s_syncLock)
                    {
                        // The status is kept as its enum name, written by the setter with
                        // ToString; a blank value means it was never set.
                        var ccpaConsentStatusString = GetString(k_ccpaConsent);
                        if (string.IsNullOrWhiteSpace(ccpaConsentStatusString))
                        {
                            return CcpaConsentStatusInternal.Unknown;
                        }
                        // Enum.Parse throws on a name that no member carries, and the catch turns
                        // that into Unknown.
                        return (CcpaConsentStatusInternal) Enum.Parse(typeof(CcpaConsentStatusInternal),
                            ccpaConsentStatusString);
                    }
                }
                catch (Exception e)
                {
                    SafelyLogError(e);
                    return CcpaConsentStatusInternal.Unknown;
                }
            }
            set
            {
                lock (s_syncLock)
                {
                    SetString(k_ccpaConsent, value.ToString());
                }
            }
        }
        /// <summary>
        /// Removes all of our *possible* setttings from when we may have previously set the consent of CCPA
        /// </summary>
        public void RemoveAllCcpaSettings()
        {
            try
            {
                lock (s_syncLock)
                {
                    RemoveSetting(k_ccpaConsent);
                }
            }
            catch (Exception e)
            {
                SafelyLogError(e);
            }
        }

        #endregion
        
        #region GDPR
        /// <summary>
        /// Clears each GDPR-related key, including the timeout-watch flag and the server's last
        /// message version. Later reads then return their defaults: ZentezaConsentUnknown,
        /// Publisher, null strings, 0 and false.
        /// </summary>
        public void RemoveAllGDPRSettings()
        {
            try
            {
                lock (s_syncLock)
                {
                    RemoveSetting(k_gdprConsent);
                    RemoveSetting(k_gdprSource);
                    RemoveSetting(k_gdprConsentMessageVersion);
                    RemoveSetting(k_gdprLastConsentMessageVersionFromServer);
                    RemoveSetting(k_gdprTimeStamp);
                    RemoveSetting(k_watchForGdprTimeout);
                }
            }
            catch (Exception e)
            {
                SafelyLogError(e);
            }
        }
        public ZentezaConsentStatusInternal GdprConsentStatus
        {
            get
            {
                try
                {
                    lock (s_syncLock)
                    {
                        var gdprConsentStatusString = GetString(k_gdprConsent);
                        if (string.IsNullOrWhiteSpace(gdprConsentStatusString))
                        {
                            return ZentezaConsentStatusInternal.ZentezaConsentUnknown;
                        }
                        // Uses the same storage scheme as CCPA: the name written by the setter is
                        // parsed back, and an unknown name lands in the catch and reads as
                        // ZentezaConsentUnknown.
                        return (ZentezaConsentStatusInternal) Enum.Parse(typeof(ZentezaConsentStatusInternal),
                            gdprConsentStatusString);
                    }
                }
                catch (Exception e)
                {
                    SafelyLogError(e);
                    return ZentezaConsentStatusInternal.ZentezaConsentUnknown;
                }
            }
            set
            {
                lock (s_syncLock)
                {
                    SetString(k_gdprConsent, value.ToString());
                }
            }
        }
        
        public GdprConsentSourceKind GdprConsentSource
        {
            get
            {
                try
                {
                    lock (s_syncLock)
                    {
                        var gdprConsentSource = GetString(k_gdprSource);
                        if (string.IsNullOrWhiteSpace(gdprConsentSource))
                        {
                            // Publisher is the default source when no source was recorded or the
                            // stored name can't be parsed.
                            return GdprConsentSourceKind.Publisher;
                        }
                        return (GdprConsentSourceKind) Enum.Parse(typeof(GdprConsentSourceKind),
                            gdprConsentSource);
                    }
                }
                catch (Exception e)
                {
                    SafelyLogError(e);
                    return GdprConsentSourceKind.Publisher;
                }
            }
            set
            {
                lock (s_syncLock)
                {
                    SetString(k_gdprSource, value.ToString());
                }
            }
        }
        
        /// <summary>
        /// These pass-through accessors take no lock of their own, and a missing version reads as
        /// null from GetString.
        /// </summary>
        public string GdprConsentMessageVersion
        {
            get { return GetString(k_gdprConsentMessageVersion); }
            set
            {
                SetString(k_gdprConsentMessageVersion, value);
            }
        }
        /// <summary>
        /// Kept under its own key, separate from GdprConsentMessageVersion; RemoveAllGDPRSettings
        /// clears both.
        /// </summary>
        public string GdprLastConsentMessageVersionFromServer
        {
            get { return GetString(k_gdprLastConsentMessageVersionFromServer); }
            set { SetString(k_gdprLastConsentMessageVersionFromServer, value); }
        }
        /// <summary>
        /// A missing or unparseable timestamp reads as 0 through GetLong; the unit is whatever the
        /// caller stored.
        /// </summary>
        public long GdprConsentTimestamp
        {
            get { return GetLong(k_gdprTimeStamp); }
            set { SetLong(k_gdprTimeStamp, value); }
        }
        /// <summary>
        /// Read and written without s_syncLock here; an absent key reads as false.
        /// </summary>
        public bool WatchForGDPRTimeout
        {
            get
            {
                return GetBool(k_watchForGdprTimeout);
            }
            set
            {
                SetBool(k_watchForGdprTimeout, value);
            }
        }
        #endregion

        #region LEGACY AGGREGATION

        /// <summary>
        /// Blank or missing values become an empty string, so this getter never returns null.
        /// </summary>
        public string DefaultUserAgent
        {
            get
            {
                string result = GetString(k_zenteza_user_agent);

                if (string.IsNullOrWhiteSpace(result))
                {
                    result = string.Empty;
                }

                return result;
            }
            set { SetString(k_zenteza_user_agent, value); }
        }

        /// <summary>
        /// Same empty-string normalisation as DefaultUserAgent.
        /// </summary>
        public string WindowsVersion
        {
            get
            {
                string result = GetString(k_zenteza_windows_version);

                if (string.IsNullOrWhiteSpace(result))
                {
                    result = string.Empty;
                }

                return result;
            }
            set { SetString(k_zenteza_windows_version, value); }
        }
        #endregion
        
        #region DATA SCIENCE
        /// <summary>
        /// Returns exactly what GetString gives, so null when unset, unlike the normalised string
        /// properties around it.
        /// </summary>
        public string DataScienceCacheField
        {
            get { return GetString(k_sdk_vision_data_cache_field); }
            set { SetString(k_sdk_vision_data_cache_field, value); }
        }

        public string ClearSharedCacheTimestamp
        {
            get
            {
                string result = GetString(k_sdk_vision_clear_shared_cache_timestamp);

                if (string.IsNullOrWhiteSpace(result))
                {
                    result = string.Empty;
                }

                return result;
            }
            set { SetString(k_sdk_vision_clear_shared_cache_timestamp, value); }
        }

        /// <summary>
        /// Builds one key per placement, for example placement "top" gives
        /// "clever_cache_last_loaded_size_top". A null placement leaves only the trailing
        /// underscore, so all null placements share one key.
        /// </summary>
        private string GetPlacementCleverCacheSizeKey(string placement)
        {
            return $"{k_cleverCacheLastLoadedSize}_{placement}";
        }

        /// <summary>
        /// Holds the lock across building the key and parsing. An unset placement returns
        /// BannerSize.Unknown directly, and an unrecognised stored name returns it after a logged
        /// error.
        /// </summary>
        public BannerSize GetCleverCacheLastLoadedSize(string placement)
        {
            try
            {
                lock (s_syncLock)
                {
                    string key = GetPlacementCleverCacheSizeKey(placement);
                    string result = GetString(key);

                    if (string.IsNullOrWhiteSpace(result))
                    {
                        return BannerSize.Unknown;
                    }

                    return (BannerSize)Enum.Parse(typeof(BannerSize), result);
                }
            }
            catch (Exception e)
            {
                SafelyLogError(e);
                return BannerSize.Unknown;
            }
        }

        /// <summary>
        /// Stores the member name for the getter to parse back. Setting Unknown stores the text
        /// "Unknown", which reads back as Unknown through Enum.Parse rather than through the
        /// blank-value path.
        /// </summary>
        public void SetCleverCacheLastLoadedSize(string placement, BannerSize newSize)
        {
            lock (s_syncLock)
            {
                string key = GetPlacementCleverCacheSizeKey(placement);
                SetString(key, newSize.ToString());
            }
        }
        #endregion

        #region AD SERVER COMMUNICATION
        /// <summary>
        /// Both timestamps default to 0 when never stored or when the stored text doesn't parse as
        /// a long.
        /// </summary>
        public long SdkTokenApiSuspendTimestamp
        {
            get { return GetLong(k_tokenApiLastBackgroundTime); }
            set { SetLong(k_tokenApiLastBackgroundTime, value); }
        }

        public long LastCacheBustTimestamp
        {
            get { return GetLong(k_lastCacheBustTimestamp); }
            set { SetLong(k_lastCacheBustTimestamp, value); }
        }

        public string ConfigExtension
        {
            get
            {
                string result = GetString(k_configExtension);

                if (string.IsNullOrWhiteSpace(result))
                {
                    result = string.Empty;
                }

                return result;
            }
            // Normalising on write as well as on read means a null or whitespace value is saved as
            // an empty string.
            set
            {
                string finalValue = value;

                if (string.IsNullOrWhiteSpace(finalValue))
                {
                    finalValue = string.Empty;
                }

                SetString(k_configExtension, finalValue);
            }
        }

        #endregion
        
        #region AD POSITION SYNC
        public void SetFirstStart(bool value, string ns)
        {
            // For namespace "abc" this writes "1" or "0" under "zenteza_abc+installed".
            SetString(k_zentezaUnderscore + ns + "+installed", value ? "1" : "0");
        }

        /// <summary>
        /// A namespace with no stored flag counts as a first start. After that only "1" reads as
        /// true, so "0" or any other text reads as false.
        /// </summary>
        public bool IsFirstStart(string ns)
        {
            string result = GetString(k_zentezaUnderscore + ns + "+installed");

            if (string.IsNullOrWhiteSpace(result))
            {
                return true;
            }

            return result == "1";
        }

        /// <summary>
        /// Static so the key can be built without an instance; namespace "abc" gives
        /// "zenteza_abc+version".
        /// </summary>
        public static string GetSdkVersionKey(string ns)
        {
            return k_zentezaUnderscore + ns + k_plusVersion;
        }

        /// <summary>
        /// Returns an empty string rather than null when no version was stored for the namespace.
        /// </summary>
        public string GetSdkVersion(string ns)
        {
            string versionKey = GetSdkVersionKey(ns);
            string result = GetString(versionKey);

            if (string.IsNullOrWhiteSpace(result))
            {
                return string.Empty;
            }

            return result;
        }

        public void SetSdkVersion(string ns, string newVersion)
        {
            string versionKey = GetSdkVersionKey(ns);
            SetString(versionKey, newVersion);
        }

        /// <summary>
        /// Uses the same "1"/"0" encoding as SetFirstStart, under the "+fatal" suffix.
        /// </summary>
        public void SetIsFatal(bool value, string ns)
        {
            SetString(k_zentezaUnderscore + ns + "+fatal", value ? "1" : "0");
        }

        /// <summary>
        /// The default here is the opposite of IsFirstStart: an unset flag reads as false, and only
        /// "1" reads as true.
        /// </summary>
        public bool GetIsFatal(string ns)
        {
            string fatalKey = k_zentezaUnderscore + ns + "+fatal";

            if (string.IsNullOrWhiteSpace(GetString(fatalKey)))
            {
                return false;
            }

            return GetString(fatalKey) == "1";
        }
        #endregion
    }
}
