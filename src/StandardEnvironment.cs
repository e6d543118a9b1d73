/*
 * Acts as the per-namespace service hub for the ad component: each shared service or controller is
 * built lazily on first access under a lock and reused afterwards. GetDbSafeAsync opens the local
 * database once, and later callers await that same initialization. It first wipes the namespace's
 * stored files and database if a Fatal log set the persisted IsFatal flag on an earlier run. Log
 * turns messages from loggers into Diagnostic events, and the constructor relays the app's
 * Suspending and Resuming events to this object's own events. It also holds retry, delay, endpoint
 * and storage settings.
 */
using System;
using System.Collections.Concurrent;
using System.Threading.Tasks;
using Windows.Storage;
using Windows.UI.Xaml;
using DraleRel.shared;
using DraleRel.shared.CrossCuttingConcerns;
using DraleRel.shared.Models;
using DraleRel.shared.Models.Compliance;
using DraleRel.shared.Models.CleverCache;
using DraleRel.shared.Models.SessionData.Events;
using Controllers = DraleRel.shared.Controllers;
using DraleRel.shared.Models.Storage;
using DraleRel.shared.Models.Network;
using DraleRel.shared.Models.SdkVision;
using DraleRel.shared.Controllers;
using DraleRel.shared.Controllers._6._8.x;
using DraleRel.shared.Controllers._6._9.x;
using DraleRel.shared.Controllers._6._11.x;

namespace DraleRel
{
  class StandardEnvironment : IEnvironment, ILogConsumer
  {
    IDiagnosticLog log;

    /// <summary>
    /// The logger is assigned first because both relayed handlers log through it. An exception
    /// thrown by a subscriber is logged and never reaches the Application event. Resuming
    /// subscribers get fresh EventArgs rather than the original arguments, while Suspending
    /// subscribers get the original SuspendingEventArgs.
    /// </summary>
    public StandardEnvironment()
    {
      log = GetLogger<StandardEnvironment>();
      Application.Current.Resuming += (sender, e) =>
        {
          try
          {
            Resuming?.Invoke(sender, new System.EventArgs());
          }
          catch (Exception ex)
          {
            log.Error(nameof(Resuming), ex);
          }
        };
      Application.Current.Suspending += (sender, e) =>
        {
          try
          {
            Suspending?.Invoke(sender, e);
          }
          catch (Exception ex)
          {
            log.Error("Suspending2", ex);
          }
        };

      log.Info($"SDK Version {SdkVersionModel.SdkVersion}");
    }

    /// <summary>
    /// Starting with an empty handler means invoking Diagnostic works even when no one has
    /// subscribed.
    /// </summary>
    public event EventHandler<DiagnosticLogEvent> Diagnostic = (s, e) => { };

    public string NameSpace { get; set; } = null;

    public bool IsFirstStart
    {
      get
      {
        return PersistentSettings.IsFirstStart(NameSpace);
      }
      set
      {
        PersistentSettings.SetFirstStart(value, NameSpace);
      }
    }

    /// <summary>
    /// Reading this property has a side effect: it stores the current SDK version in persistent
    /// settings. The result is true only when this is not a first start and the version changed.
    /// Because the operator is the non-short-circuit &amp;, IsFirstStart is read even when the
    /// version did not change.
    /// </summary>
    public bool NeedCleanup
    {
      get
      {
        bool sdkUpdated = SdkVersionModel.DidVersionChange;
        PersistentSettings.SetSdkVersion(NameSpace, SdkVersionModel.SdkVersion);
        return (!IsFirstStart) & sdkUpdated;
      }
    }

    /// <summary>
    /// Returns a new container on every read, so callers that need one player must keep the
    /// returned instance.
    /// </summary>
    public adplay.IAdViewPlay AdPlayer
    {
      get
      {
        return new adplay.AdViewContainer(NameSpace);
      }
    }

    /// <summary>
    /// The lazy properties below all follow one pattern. Under m_syncLock, the service is created
    /// once with the NameSpace value current at that moment and returned on every later read.
    /// Changing NameSpace afterwards does not rebuild services that already exist.
    /// </summary>
    public IPersistentSettings PersistentSettings
    {
      get
      {
        lock (m_syncLock)
        {
          if (m_persistentSettings == null)
            m_persistentSettings = new PersistentSettings(NameSpace);
          return m_persistentSettings;
        }
      }
    }

    public ILocalStorage LocalStorage
    {
      get
      {
        lock (m_syncLock)
        {
          if (m_localStorage == null)
            m_localStorage = new LocalStorage(NameSpace);
          return m_localStorage;
        }
      }
    }

    public IGDPRManager GDPRManager
    {
      get
      {
        lock (m_syncLock)
        {
          if (m_gdprManager == null)
            m_gdprManager = new GdprManager(NameSpace);
          return m_gdprManager;
        }
      }
    }

    public ISdkVisionController SdkVisionController
    {
      get
      {
        lock (m_syncLock)
        {
          if (m_sdkVisionController == null)
            m_sdkVisionController = new SdkVisionController(NameSpace);
          return m_sdkVisionController;
        }
      }
    }

    public ICleverCacheController CleverCacheController
    {
      get
      {
        lock (m_syncLock)
        {
          if (m_cleverCacheController == null)
            m_cleverCacheController = new CleverCacheController(NameSpace);
          return m_cleverCacheController;
        }
      }
    }

    /// <summary>
    /// If the constructor throws, the exception is logged and null is returned. The field stays
    /// null, so the next read tries to build the controller again.
    /// </summary>
    public ISkinnyBannerController SkinnyBannerController
    {
      get
      {
        lock (m_syncLock)
        {
          if (m_skinnyBannerController == null)
          {
            try
            {
              m_skinnyBannerController = new SkinnyBannerController(NameSpace);
            }
            catch (Exception ex)
            {
              log?.Exception(ex);
            }
          }
          return m_skinnyBannerController;
        }
      }
    }

    public IOnDeviceDecisioningController OnDeviceDecisioningController
    {
      get
      {
        lock (m_syncLock)
        {
          if (m_onDeviceDecisioningController == null)
            m_onDeviceDecisioningController = new OnDeviceDecisioningController(NameSpace);
          return m_onDeviceDecisioningController;
        }
      }
    }

    public ICacheBusterController CacheBusterController
    {
      get
      {
        lock (m_syncLock)
        {
          if (m_cacheBusterController == null)
            m_cacheBusterController = new CacheBusterController(NameSpace);
          return m_cacheBusterController;
        }
      }
    }

    public ILoggingController LoggingController
    {
      get
      {
        lock (m_syncLock)
        {
          if (m_loggingController == null)
            m_loggingController = new LoggingController(NameSpace);
          return m_loggingController;
        }
      }
    }

    public ISessionDataController SessionDataController
    {
      get
      {
        lock (m_syncLock)
        {
          if (m_sessionDataController == null)
            m_sessionDataController = new SessionDataController(NameSpace);
          return m_sessionDataController;
        }
      }
    }

    public ICoppaController CoppaController
    {
      get
      {
        lock (m_syncLock)
        {
          if (m_coppaController == null)
            m_coppaController = new CoppaController(NameSpace);
          return m_coppaController;
        }
      }
    }

    public ISdkTokenApiController SdkTokenApiController
    {
      get
      {
        lock (m_syncLock)
        {
          if (m_sdkTokenApiController == null)
            m_sdkTokenApiController = new SdkTokenApiController(NameSpace);
          return m_sdkTokenApiController;
        }
      }
    }

    public IHbPreCacheController HbPreCacheController
    {
      get
      {
        lock (m_syncLock)
        {
          if (m_hbPreCacheController == null)
            m_hbPreCacheController = new HbPreCacheController(NameSpace);
          return m_hbPreCacheController;
        }
      }
    }

    public IConfigController ConfigController
    {
      get
      {
        lock (m_syncLock)
        {
          if (m_configController == null)
            m_configController = new ConfigController(NameSpace);
          return m_configController;
        }
      }
    }

    public Controllers.Mraid.IMraidExpandResizeController MraidExpandResizeController
    {
      get
      {
        lock (m_syncLock)
        {
          if (m_mraidExpandResizeController == null)
            m_mraidExpandResizeController = new Controllers.Mraid.MraidExpandResizeController(NameSpace);
          return m_mraidExpandResizeController;
        }
      }
    }

    IGDPRManager m_gdprManager = null;
    Controllers.Mraid.IMraidExpandResizeController m_mraidExpandResizeController = null;
    ISdkVisionController m_sdkVisionController = null;
    ICleverCacheController m_cleverCacheController = null;
    ISkinnyBannerController m_skinnyBannerController = null;
    IOnDeviceDecisioningController m_onDeviceDecisioningController = null;
    ICacheBusterController m_cacheBusterController = null;
    ILoggingController m_loggingController = null;
    ISdkTokenApiController m_sdkTokenApiController = null;
    IHbPreCacheController m_hbPreCacheController = null;
    IConfigController m_configController = null;
    ISessionDataController m_sessionDataController = null;
    ICoppaController m_coppaController = null;
    IPersistentSettings m_persistentSettings = null;
    ILocalStorage m_localStorage = null;

    public IDeviceInfo DeviceInfo
    {
      get
      {
        lock (m_syncLock)
        {
          if (deviceInfo == null)
            deviceInfo = new DeviceInfo(NameSpace);
          return deviceInfo;
        }
      }
    }

    public IDeviceId DeviceId
    {
      get
      {
        lock (m_syncLock)
        {
          if (deviceId == null)
            deviceId = new DeviceId(NameSpace);
          return deviceId;
        }
      }
    }

    /// <summary>
    /// The concurrency of 5 is applied only to a manager this getter creates itself. A manager
    /// assigned through the setter keeps whatever concurrency it already has.
    /// </summary>
    public NetworkManager NetworkManager
    {
      get
      {
        lock (m_syncLock)
        {
          if (networkManager == null)
          {
            networkManager = new NetworkManager(NameSpace);
            networkManager.Concurrency = 5;
          }
          return networkManager;
        }
      }
      set
      {
        lock (m_syncLock)
        {
          networkManager = value;
        }
      }
    }

    /// <summary>
    /// Keyed by placement, so at most one AdManager exists per placement name.
    /// </summary>
    public ConcurrentDictionary<string, AdManager> AdManagers { get; set; } = new ConcurrentDictionary<string, AdManager>();

    /// <summary>
    /// Placements that already have a manager are skipped, so repeated calls are harmless. New
    /// managers are built with the AdManager constructor that takes no fetch mode or header-bidding
    /// arguments.
    /// </summary>
    public void CreateAdManagers(string ns, string endpoint, params string[] placements)
    {
      if (AdManagers == null)
        AdManagers = new ConcurrentDictionary<string, AdManager>();
      foreach (string placement in placements)
        if (!AdManagers.ContainsKey(placement))
          AdManagers.TryAdd(placement, new AdManager(ns, placement, endpoint));
    }

    /// <summary>
    /// Delegates each placement to CreateAdManager with header bidding off and a cache size of 0.
    /// The boolean results are discarded.
    /// </summary>
    public void CreateAdManagers(string ns, string endpoint, AdManager.AdFetchMode mode, params string[] placements)
    {
      foreach (string placement in placements)
        CreateAdManager(ns, endpoint, mode, placement, false, 0);
    }

    /// <summary>
    /// Returns false and leaves the existing manager untouched when the placement is already
    /// registered, and true when a new manager was added.
    /// </summary>
    public bool CreateAdManager(string ns, string endpoint, AdManager.AdFetchMode mode, string placement, bool isHeaderBidding, int maxHbCache)
    {
      if (AdManagers == null)
        AdManagers = new ConcurrentDictionary<string, AdManager>();
      if (AdManagers.ContainsKey(placement))
        return false;
      AdManagers.TryAdd(placement, new AdManager(ns, placement, endpoint, mode, isHeaderBidding, maxHbCache));
      return true;
    }

    /// <summary>
    /// The first caller creates dbReady under thisLock and performs the whole initialization. Every
    /// caller that arrives afterwards sees a non-null dbReady and only awaits its task.
    /// </summary>
    public async Task<DbInstance> GetDbSafeAsync()
    {
      {
        bool loaded = false;
        lock (thisLock)
        {
          if (dbReady == null)
          {
            dbReady = new TaskCompletionSource<bool>();
            loaded = true;
          }
        }
        // Waiters resume only after SetResult, at which point db has been built and initialized by
        // the first caller.
        if (!loaded)
        {
          await dbReady.Task; // just wait for it
        }
        else
        {
          // we were the one who started the initialization
          if (IsFatal)
          {
            // IsFatal is persisted, so a Fatal log from an earlier run triggers this wipe of the
            // namespace's stored items and database file before the database is reopened.
            log.Warn("There was fatal error (or COPPA reset) on previous run, going to make full cleanup");
            try
            {
              await LocalStorage.DeleteAllItemsInFolder(NameSpace);
              await LocalStorage.DeleteDb(NameSpace);
            }
            catch (Exception ex)
            {
              log.Error("Full cleanup fail", ex);
            }
            // The flag is cleared even when the deletion failed and was only logged, so the wipe
            // is attempted at most once per fatal event.
            IsFatal = false;
          }

          // The top-level folder is created before the database instance is built inside it. All
          // table mappings below are registered on the new instance before Initialize runs.
          try
          {
          var folder = await ZentezaFolderHandle.CreateTopLevelZentezaFolder(NameSpace);
          db = new DbInstance(NameSpace, folder);

          //
          // initial
          //
          db.Map<AdBundle>()
              .Automap(i => i.Id)
              .WithIndex("State", i => i.Status)
              .WithIndex("BestBefore", i => i.BestBefore)
          ;

          db.Map<AdSession>()
              .Automap(i => i.Id)
              ;

          // The composite StateWhen index covers State together with When. Group is indexed under
          // the name cid1.
          db.Map<NetworkRequest>()
              .Automap(i => i.Id)
              .WithIndex("StateWhen", i => i.State, i => i.When)
              .WithIndex("BestBefore", i => i.BestBefore)
              .WithIndex("cid1", i => i.Group)
          ;

          // Cache rows use their Url as the key and also keep a separate Url index.
          db.Map<CleverCacheDataRow>()
              .Automap(i => i.Url)
              .WithIndex("Url", i => i.Url)
              .WithIndex("DateCreated", i => i.DateCreated)
              .WithIndex("LastUsed", i => i.LastUsed)
              .WithIndex("CacheFileName", i => i.CacheFileName)
              .WithIndex("LocalFileName", i => i.LocalFileName)
          ;

          // Vision rows use their Timestamp as the key.
          db.Map<SdkVisionDataRow>()
              .Automap(x => x.Timestamp)
              .WithIndex("Timestamp", x => x.Timestamp)
              .WithIndex("AdvertiserAppId", x => x.AdvertiserAppId)
              .WithIndex("CampaignId", x => x.CampaignId)
              .WithIndex("CreativeId", x => x.CreativeId);

          db.Map<SessionDataRow2>()
              .Automap(i => i.Id)
              .WithIndex("timestamp", i => i.Timestamp);

          db.Initialize();
          // Completing the source releases every caller that is waiting on the task.
          dbReady.SetResult(true);
          }
          catch (Exception ex)
          {
            var failed = dbReady;
            lock (thisLock)
            {
              dbReady = null;
            }
            failed.SetException(ex);
            throw;
          }

        }
      }
      return db;
    }

    /// <summary>
    /// Builds a new request on every read, stamped with the standard headers, the SDK user agent
    /// and the device's publisher id.
    /// </summary>
    public NetworkRequest NetworkRequest
    {
      get
      {
        var request = new NetworkRequest();
        NetworkHeaders.SetupStandardHeaders(request, SDKUserAgent, DeviceId.PublisherId);
        return request;
      }
    }

    public string SDKUserAgent
    {
      get
      {
        return NetworkHeaders.SDKUserAgent(PluginName);
      }
    }

    /// <summary>
    /// Passes the device's platform user agent and PluginName to NetworkHeaders and returns the
    /// request it gives back. SetDefaultUserAgent passes only the device's user agent.
    /// </summary>
    public NetworkRequest SetPlatformUserAgent(NetworkRequest original)
    {
      return NetworkHeaders.SetPlatformAgent(original, DeviceInfo.UserAgent, PluginName);
    }

    public NetworkRequest SetDefaultUserAgent(NetworkRequest original)
    {
      return NetworkHeaders.SetDefaultUserAgent(original, DeviceInfo.UserAgent);
    }

    public string PluginName { get; set; } = "native";

    // configuration
    public string EndPoint { get; set; } = "https://config.ads-network.example/";

    string[] placements;
    /// <summary>
    /// Values are stored only after being passed through CleanUpPlacementsArray, so the getter
    /// returns the processed array, not the one assigned.
    /// </summary>
    public string[] Placements
    {
      get => placements;
      set => placements = utils.MiscUtils.CleanUpPlacementsArray(value);
    }

    public ISharedConfig Config { get; set; } = new SharedConfig();

    // fatals
    public bool IsFatal
    {
      get
      {
        return PersistentSettings.GetIsFatal(NameSpace);
      }
      set
      {
        PersistentSettings.SetIsFatal(value, NameSpace);
      }
    }

    public TimeSpan DelayForSoftError { get; set; } = TimeSpan.FromSeconds(30);
    public TimeSpan DelayForHardError { get; set; } = TimeSpan.FromMinutes(5);
    public TimeSpan DelayForBackoff { get; set; } = TimeSpan.FromSeconds(3);

    public int RetryAttemptsNormal { get; set; } = 3;
    public int RetryAttemptCritical { get; set; } = 9;
    public int RetryAttemptsImportant { get; set; } = 100;

    public TimeSpan LocationUpdateDelay { get; set; } = TimeSpan.FromMinutes(15);

    // storage
    public int MaxEventsInReportAd { get; set; } = 1000;

    // components/controllers
    public IDiagnosticLog GetLogger<T>()
    {
      return new Logger<T>(this);
    }

    /// <summary>
    /// A Fatal level first sets the persisted IsFatal flag, which causes a full storage wipe at the
    /// next database initialization. values[0] is the message. A trailing Exception is split off,
    /// and any values in between become string.Format arguments.
    /// </summary>
    public void Log(Type t, LogLevel level, params object[] values)
    {
      if (level == LogLevel.Fatal)
        IsFatal = true;

      if (Diagnostic != null)
        try
        {
          string message = null;
          if (values != null)
            if (values[0] != null)
              message = values[0] as string;
          Exception ex = null;
          if (values.Length > 1)
          {
            int i = 1;
            int l = values.Length - 1;
            if (values[l] is Exception)
            {
              ex = (Exception)values[l];
              --l;
            }
            // Example: for values {"Got {0} of {1}", 3, 5, ex}, l starts at 3, drops to 2 after ex
            // is taken, length is 2, and the message becomes "Got 3 of 5". For {"msg", ex}, length
            // is 0 and the message is used unformatted.
            int length = l - i + 1;
            if (length > 0)
            {
              object[] args = new object[length];
              for (int k = i, j = 0; k <= l; ++k, ++j)
                args[j] = values[k];
              message = string.Format(message, args);
            }
          }
          Diagnostic(this, new DiagnosticLogEvent { Exception = ex, Message = message, Level = level, Type = t });
        }
        catch (Exception ex)
        {
          // If building or raising the event fails, a single Warn event describes the failure. An
          // error in that second attempt is swallowed.
          try
          {
            Diagnostic(this, new DiagnosticLogEvent { Exception = ex, Message = "Log Consumer error", Level = LogLevel.Warn, Type = typeof(StandardEnvironment) });
          }
          catch (Exception)
          {
            // Do nothing loging could lead and endless loop of log consuming erroring
          }
        }
    }

    // db instance
    internal DbInstance db;

    /// <summary>
    /// Requires db to have been set through GetDbSafeAsync or DbInstance. The table's header is
    /// checked and its recorded data size compared with the effective size. It is then fully loaded
    /// and compacted. On any failure the table is purged and returned empty, unless rethrow is
    /// true, in which case the exception propagates after logging.
    /// </summary>
    public TypedDbTable<T> GetTableSafe<T>(string tag = "", bool rethrow = false) where T : DBEntity
    {
      var table = db.Table<T>(tag);
      try
      {
        table.CheckHeader();
        var info = table.GetInfo();
        if (info.DataSize < info.EffectiveDataSize)
          throw new Exception("Corrupted file, datasize less than expected");
        table.LoadAll();
        table.Compact();
      }
      catch (Exception ex)
      {
        log.Error("Compact Error (db corrupted?)", ex);
        if (rethrow)
          throw;
        table.Purge();
      }

      return table;
    }

    /// <summary>
    /// Disposes only the database instance. The lazily created services are left untouched.
    /// </summary>
    public void Dispose()
    {
      db.Dispose();
    }

    /// <summary>
    /// Allows the database instance to be set directly without going through GetDbSafeAsync.
    /// dbReady is not touched by this setter.
    /// </summary>
    public DbInstance DbInstance { get => db; set => db = value; }

    PreviousUIController m_previousUIController;

    /// <summary>
    /// This controller and DisplayAdController are guarded by m_lockObject rather than m_syncLock.
    /// Their setters can replace or clear the cached instance, and a cleared instance is rebuilt on
    /// the next read.
    /// </summary>
    public PreviousUIController PreviousUIController
    {
      get
      {
        lock (m_lockObject)
        {
          if (m_previousUIController == null)
          {
            m_previousUIController = new PreviousUIController(NameSpace);
          }
          return m_previousUIController;
        }
      }
      set
      {
        lock (m_lockObject)
        {
          m_previousUIController = value;
        }
      }
    }

    DisplayAdController m_displayAdController;

    public DisplayAdController DisplayAdController
    {
      get
      {
        lock (m_lockObject)
        {
          if (m_displayAdController == null)
          {
            m_displayAdController = new DisplayAdController(NameSpace);
          }
          return m_displayAdController;
        }
      }
      set
      {
        lock (m_lockObject)
        {
          m_displayAdController = value;
        }
      }
    }

    object m_lockObject = new object();
    NetworkManager networkManager;
    /// <summary>
    /// Guards only the creation check for dbReady in GetDbSafeAsync.
    /// </summary>
    object thisLock = new object();
    object m_syncLock = new object();
    IDeviceInfo deviceInfo;
    IDeviceId deviceId;

    // Reinit flag
    TaskCompletionSource<bool> dbReady = null;
    public event EventHandler<Windows.ApplicationModel.SuspendingEventArgs> Suspending;
    public event EventHandler<System.EventArgs> Resuming;

    /// <summary>
    /// Treats the presence of the Windows Phone hardware-buttons type as the sign of a mobile
    /// device.
    /// </summary>
    public bool IsMobileDevice => Windows.Foundation.Metadata.ApiInformation.IsTypePresent("Windows.Phone.UI.Input.HardwareButtons");
  }
}
