/*
 * Describes the internal environment that the SDK's parts share: app lifecycle and diagnostic
 * events, namespace, endpoint and placement settings, ad managers keyed by string, database
 * access, and one getter per sub-controller. It also carries retry and delay settings, user-agent
 * helpers and a Dispose method. A single implementing object can therefore give every component
 * the same network, storage and configuration state.
 */
using System;
using System.Collections.Concurrent;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading.Tasks;
using DraleRel.adplay;
using DraleRel.shared.Controllers;
using DraleRel.shared.Controllers._6._11.x;
using DraleRel.shared.Controllers._6._8.x;
using DraleRel.shared.Controllers._6._9.x;
using DraleRel.shared.Controllers.Mraid;
using DraleRel.shared.CrossCuttingConcerns;
using DraleRel.shared.Models.Compliance;

namespace DraleRel
{
    internal interface IEnvironment
    {
        // events
        event EventHandler<DiagnosticLogEvent> Diagnostic;
        /// <summary>
        /// Suspending and Resuming report the app's lifecycle; Suspending carries the platform's
        /// SuspendingEventArgs.
        /// </summary>
        event EventHandler<Windows.ApplicationModel.SuspendingEventArgs> Suspending;
        event EventHandler<EventArgs> Resuming;

        // config
        string                                       NameSpace    { get; set; }
        NetworkManager                               NetworkManager { get; set; }
        ConcurrentDictionary<string, AdManager>      AdManagers     { get; set; }
        /// <summary>
        /// Both overloads take placements as params, so callers may pass none, one or several; the
        /// second overload also picks an AdManager.AdFetchMode.
        /// </summary>
        void CreateAdManagers(string ns, string endpoint, params string[] placements);
        void CreateAdManagers(string ns,
                              string endpoint,
                              AdManager.AdFetchMode mode,
                              params string[] placements);
        /// <summary>
        /// Creates a manager for one placement, with header bidding switched on or off and a cap on
        /// cached header-bidding entries, and reports the outcome as a bool.
        /// </summary>
        bool CreateAdManager(string ns,
                             string endpoint,
                             AdManager.AdFetchMode mode,
                             string placement,
                             bool isHeaderBidding,
                             int maxHbCache);

        // db
        Task<DbInstance> GetDbSafeAsync();
        /// <summary>
        /// T must derive from DBEntity; placement and rethrow are both optional, and rethrow
        /// defaults to false.
        /// </summary>
        TypedDbTable<T> GetTableSafe<T>(string placement = "", bool rethrow = false) where T : DBEntity;

        // subobjects
        IAdViewPlay AdPlayer { get; }
        IGDPRManager GDPRManager { get; }
        IMraidExpandResizeController MraidExpandResizeController { get; }
        ISdkVisionController SdkVisionController { get; }
        ICleverCacheController CleverCacheController { get; }
        ISkinnyBannerController SkinnyBannerController { get; }
        IOnDeviceDecisioningController OnDeviceDecisioningController { get; }
        ICacheBusterController CacheBusterController { get; }
        ILoggingController LoggingController { get; }
        ISdkTokenApiController SdkTokenApiController { get; }
        IHbPreCacheController HbPreCacheController { get; }
        IConfigController ConfigController { get; }
        ISessionDataController SessionDataController { get; }
        ICoppaController CoppaController { get; }
        IPersistentSettings PersistentSettings { get; }
        IDeviceInfo DeviceInfo { get; }
        ILocalStorage LocalStorage { get; }
        IDeviceId DeviceId { get; }

        bool IsFirstStart { get; set; }
        bool NeedCleanup { get; }
        bool IsFatal { get; set; }
        string PluginName { get; set; }
        string EndPoint { get; set; }
        string[] Placements { get; set; }
        NetworkRequest NetworkRequest { get; }
        ISharedConfig Config { get; set; }

        IDiagnosticLog GetLogger<T>();

        // from sharedvaluedepot
        TimeSpan DelayForBackoff { get; set; }
        TimeSpan DelayForSoftError { get; set; }
        TimeSpan DelayForHardError { get; set; }
        int RetryAttemptsImportant { get; set; }
        int RetryAttemptsNormal { get; set; }
        int RetryAttemptCritical { get; set; }
        int MaxEventsInReportAd { get; set; }
        TimeSpan LocationUpdateDelay { get; set; }
        bool IsMobileDevice { get; }
        /// <summary>
        /// Both helpers take a NetworkRequest and return one, applying either the platform user
        /// agent or the default user agent.
        /// </summary>
        NetworkRequest SetPlatformUserAgent(NetworkRequest original);
        NetworkRequest SetDefaultUserAgent(NetworkRequest original);

        DbInstance DbInstance { get; set; }

        PreviousUIController PreviousUIController { get; set; }

        DisplayAdController DisplayAdController { get; set; }

        string SDKUserAgent { get; }

        /// <summary>
        /// Dispose is declared on the interface itself rather than through IDisposable, so a using
        /// statement cannot call it on an IEnvironment reference.
        /// </summary>
        void Dispose();
    }
}
