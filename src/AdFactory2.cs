/*
 * Static entry point that starts one ad controller per process and exposes privacy and display
 * settings. Every GetInstance overload ends in the two-argument one: its first call registers the
 * shared environment under the SDK namespace, wires network, UI and display controllers, picks the
 * storage format and cache limits, then creates and keeps the controller; later calls return that
 * controller but throw if the app id or endpoint differ. DisposeInstance drops the controller and
 * all environments so the next call starts over. The consent and display accessors swallow
 * exceptions and fall back to fixed defaults.
 */
using System;
using System.Runtime.InteropServices;
using DraleRel.shared.Controllers;
using DraleRel.shared;
using DraleRel.shared.Controllers._6._7.x;
using DraleRel.shared.Models;
using Windows.Foundation;
using Windows.Foundation.Metadata;
using DraleRel.Models;
using DraleRel.shared.Controllers._6._11.x;
using Windows.UI.Xaml;

namespace DraleRel
{
    [MarshalingBehavior(MarshalingType.Agile), Threading(ThreadingModel.Both), Version(101384192u), Activatable(101384192u), Static(typeof(IAdFactoryStatic), 101384192u)]
    internal sealed class AdFactory2 : IAdFactoryClass
    {
        /// <summary>
        /// Key for this SDK's environment in InstanceManager; every lookup here and
        /// DisposeInstance's default argument use the same value.
        /// </summary>
        internal const string k_sdkNamespace = "DraleRel";
        /// <summary>
        /// The single controller handed out by GetInstance; null before the first successful call
        /// and after DisposeInstance.
        /// </summary>
        private static ZentezaAdController s_instance = null;
        private static readonly object s_instanceLock = new object();
        /// <summary>
        /// When true at first initialization it marks the environment fatal like a clean start,
        /// then is cleared so it applies once.
        /// </summary>
        private static bool s_needCleanupForCoppa = false;

        /// <summary>
        /// Reports false when no controller exists or the controller's own check throws.
        /// </summary>
        public static bool IsInitialized()
        {
            bool isInitialized = false;
            try
            {
                if (s_instance != null)
                    isInitialized = s_instance.IsInitialized();
            }
            catch (Exception)
            {

            }
            return isInitialized;
        }

        [Obsolete, Deprecated("This can only be used internally.  Use GetInstance(string appID, AdInitConfig config)", DeprecationType.Deprecate, 101384192u)]
        static public ZentezaAdController GetInstance([In] string appID, [In] params string[] placements)
        {
            return GetInstance(appID, new AdInitConfig(), placements);
        }

        static public ZentezaAdController GetInstance([In]string appID)
        {
            return GetInstance(appID, new AdInitConfig());
        }

        [Obsolete, Deprecated("This can only be used internally.  Use GetInstance(string appID, AdInitConfig config)", DeprecationType.Deprecate, 101384192u)]
        static public ZentezaAdController GetInstance([In]string appID, [In]AdInitConfig config, [In] params string[] placements)
        {
            return GetInstance(appID, config);
        }

        /// <summary>
        /// Marks this as the overload Windows Runtime projections pick among the two-parameter
        /// GetInstance overloads.
        /// </summary>
        [DefaultOverload]
        static public ZentezaAdController GetInstance([In]string appID, [In]AdInitConfig config)
        {

            // Reading Application.Current throws when no XAML application is running; that becomes
            // NotSupportedException before any state changes.
            try
            {
                var app = Application.Current;
            }
            catch (Exception)
            {
                throw new System.NotSupportedException("DraleRel does not support environments that does not provide XAML framework");
            }

            AdInitConfig rtConfig = config;

            if (rtConfig == null)
                rtConfig = new AdInitConfig();

            // Falls back to the built-in endpoint when none is given or it lacks a scheme or host;
            // a complete endpoint keeps its original text, which repeat calls compare against.
            string endPoint = (rtConfig.ApiEndpoint == null ||
                        String.IsNullOrEmpty(rtConfig.ApiEndpoint.Scheme) ||
                        String.IsNullOrEmpty(rtConfig.ApiEndpoint.Host)) ?
                    new System.Uri("https://config.ads.example/").OriginalString : rtConfig.ApiEndpoint.OriginalString;

            // A null or empty app id becomes a fixed test id; others are trimmed, so " abc " is
            // stored and compared as "abc".
            string publisherID = String.IsNullOrEmpty(appID) ? "zentezaTest" : appID.Trim();

            // Disk minimums and the banner refresh switch are applied on every call, before the
            // initialized check, so a later call can change them; refresh is only ever switched
            // off here, never back on.
            SetupMiniumDiskSpaceRequirements(rtConfig);
            if (rtConfig.DisableBannerRefresh)
                DraleRel.shared.Models.SkinnyBanners.SkinnyBannerStateMachine.PublisherDisabledRefresh = true;

            // First call, or first after DisposeInstance: builds the environment and the
            // controller.
            lock (s_instanceLock)
            {
            if (s_instance == null)
            {
                InstanceManager.RegisterNameSpace(k_sdkNamespace, new StandardEnvironment());

                // A pending environment cleanup also forces a clean start, and the combined value
                // is kept on the config for later readers.
                rtConfig.CleanStart = rtConfig.CleanStart || InstanceManager.Environemnt[k_sdkNamespace].NeedCleanup;
                if (rtConfig.CleanStart || s_needCleanupForCoppa)
                {
                    InstanceManager.Environemnt[k_sdkNamespace].IsFatal = true;
                    s_needCleanupForCoppa = false;
                }

                // Records the start before the remaining setup; WatchForEndOfInitialization on the
                // new controller below is its counterpart.
                InstanceManager.Environemnt[k_sdkNamespace].SessionDataController.RememberInitializationStart();

                var localStorage = InstanceManager.Environemnt[k_sdkNamespace].LocalStorage;
                var deviceInfo = InstanceManager.Environemnt[k_sdkNamespace].DeviceInfo;
                var cleverCacheController = InstanceManager.Environemnt[k_sdkNamespace].CleverCacheController;

                DraleRel.shared.PluginModel.SetupPluginHeaderString(k_sdkNamespace, rtConfig);

                // Network manager, endpoint, publisher id and UI and display controllers are
                // stored in the environment before the controller is constructed.
                InstanceManager.Environemnt[k_sdkNamespace].NetworkManager = new NetworkManager(k_sdkNamespace, true);
                InstanceManager.Environemnt[k_sdkNamespace].EndPoint = endPoint;
                InstanceManager.Environemnt[k_sdkNamespace].DeviceId.PublisherId = publisherID;
                InstanceManager.Environemnt[k_sdkNamespace].PreviousUIController = new PreviousUIController(k_sdkNamespace);
                InstanceManager.Environemnt[k_sdkNamespace].DisplayAdController = new DraleRel.shared.Controllers.DisplayAdController(k_sdkNamespace);

                // Process-wide switch; its negation is saved to the session data once the
                // controller exists.
                DeviceInfo.s_disableAshwidTracking = rtConfig.DisableAshwidTracking;

                // XML storage only when explicitly chosen; JSON custom serialization and any other
                // value select JSON storage.
                switch (rtConfig.SerializationStrategy)
                {
                    case SerializationMode.XmlSerialization:
                        DataStorageController.UseJsonStorage = false;
                        break;
                    case SerializationMode.JsonCustomSerialization:
                    default:
                        DataStorageController.UseJsonStorage = true;
                        break;
                }

                InstanceManager.Environemnt[k_sdkNamespace].CleverCacheController.SetPublisherCleverCacheSize(rtConfig.ZentezaCleverCacheSize);
                InstanceManager.Environemnt[k_sdkNamespace].CleverCacheController.SetPublisherCleverCacheExpirationInDays(rtConfig.ZentezaCleverCacheExpirationInDays);

                s_instance = new ZentezaAdController(k_sdkNamespace);
                new StartupLogger(s_instance, k_sdkNamespace);

                InstanceManager.Environemnt[k_sdkNamespace].SessionDataController.WatchForEndOfInitialization(s_instance);
                InstanceManager.Environemnt[k_sdkNamespace].SessionDataController.RememberAshwidEnabled(!DeviceInfo.s_disableAshwidTracking);
            }
            else if (!publisherID.Equals(InstanceManager.Environemnt[k_sdkNamespace].DeviceId.PublisherId) || !AreEndpointsEqual(endPoint, InstanceManager.Environemnt[k_sdkNamespace].EndPoint))
            {
                // The publisher id must match exactly and the endpoint by Uri equality; otherwise
                // the call fails here with both the stored and requested values in the message.
                throw new System.InvalidOperationException($"DraleRel is already initialized with different AppID and/or EndPoint." +
                    $"  Originally initialized with {InstanceManager.Environemnt[k_sdkNamespace].DeviceId.PublisherId}/{InstanceManager.Environemnt[k_sdkNamespace].EndPoint} but tried to initialize again with {publisherID}/{endPoint}");
            }
            }

            // On a matching repeat call the existing controller is returned, and this call's
            // config has no effect beyond the disk and refresh settings applied above.
            return s_instance;
        }

        /// <summary>
        /// Blank or unparsable endpoints count as different, which makes a repeat GetInstance
        /// throw; parsed ones compare with Uri equality, so scheme and host letter case do not
        /// matter.
        /// </summary>
        private static bool AreEndpointsEqual(string currentEndpoint, string initializedEndPoint)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(currentEndpoint) || string.IsNullOrWhiteSpace(initializedEndPoint))
                {
                    return false;
                }

                Uri current = new Uri(currentEndpoint);
                Uri initialized = new Uri(initializedEndPoint);
                return current == initialized;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// A null minimum leaves the current global value unchanged; a set one is cast to ulong and
        /// stored on LowDiskSpaceController.
        /// </summary>
        private static void SetupMiniumDiskSpaceRequirements(AdInitConfig cfg)
        {
            if (cfg.MinimumDiskSpaceForInit != null)
            {
                LowDiskSpaceController.MinimumDiskSpaceForInit = (ulong)cfg.MinimumDiskSpaceForInit;
            }

            if (cfg.MinimumDiskSpaceForAd != null)
            {
                LowDiskSpaceController.MinimumDiskSpaceForAd = (ulong)cfg.MinimumDiskSpaceForAd;
            }
        }

        /// <summary>
        /// Stores the proxy address process-wide on HttpClientModel as given, with no checks.
        /// </summary>
        static public void ForceUnityProxy([In] string proxy)
        {
            HttpClientModel.ProxyAddress = proxy;
        }

        static public string GetSdkVersion()
        {
            return SdkVersionModel.SdkVersion;
        }

        /// <summary>
        /// Drops the controller, disposes the given namespace's database if registered, then clears
        /// every environment, not only that namespace; the next GetInstance runs first
        /// initialization again. The COPPA cleanup flag is left as it is.
        /// </summary>
        static internal void DisposeInstance(string nameSpace = "DraleRel")
        {
            if (s_instance != null)
            {
                s_instance = null;
            }

            if (InstanceManager.Environemnt.ContainsKey(nameSpace))
            {
                InstanceManager.Environemnt[nameSpace].DbInstance?.Dispose();
            }

            InstanceManager.Environemnt.Clear();
        }

        /// <summary>
        /// Failures are swallowed, so the caller gets no sign that the consent was not saved.
        /// </summary>
        static public void UpdateCcpaStatus([In] ConsentOption status)
        {
            try
            {
                CcpaController.SetCcpaConsentStatus(k_sdkNamespace, status);
            }
            catch (System.Exception)
            {

            }
        }

        /// <summary>
        /// Returns OptedIn when the lookup throws.
        /// </summary>
        static public ConsentOption GetCcpaStatus()
        {
            try
            {
                return CcpaController.GetConsentStatus(k_sdkNamespace);
            }
            catch (System.Exception)
            {

            }
            return ConsentOption.OptedIn;
        }

        static public void UpdateCoppaStatus([In] bool value)
        {
            try
            {
                CoppaController.SetCoppaStatus(k_sdkNamespace, value);
            }
            catch (System.Exception)
            {

            }
        }

        /// <summary>
        /// Anything other than true from the controller, or an exception, reports false.
        /// </summary>
        static public bool GetCoppaStatus()
        {
            try
            {
                return CoppaController.GetCoppaStatus(k_sdkNamespace) == true;
            }
            catch (System.Exception)
            {

            }
            return false;
        }

        /// <summary>
        /// ShowInPopup sets the popup flag; Legacy and any other value clear it. The flag is a
        /// static on DisplayAdController shared across the process.
        /// </summary>
        static public void SetMethodOfDisplayingAds([In] AdPresentationMode method)
        {
            try
            {
                switch (method)
                {
                    case AdPresentationMode.ShowInPopup:
                        DisplayAdController.s_showAdsInPopups = true;
                        break;
                    case AdPresentationMode.Legacy:
                    default:
                        DisplayAdController.s_showAdsInPopups = false;
                        break;

                }
            }
            catch (System.Exception)
            {

            }
        }

        /// <summary>
        /// Reads the same flag back, giving Legacy if reading throws.
        /// </summary>
        static public AdPresentationMode GetMethodOfDisplayingAds()
        {
            try
            {
                if (DisplayAdController.s_showAdsInPopups)
                {
                    return AdPresentationMode.ShowInPopup;
                }
                else
                {
                    return AdPresentationMode.Legacy;
                }
            }
            catch (System.Exception)
            {

            }
            return AdPresentationMode.Legacy;
        }

    }
}
