/*
 * Declares the SDK's internal enums and contracts alongside the public ad factory and
 * event-argument types. Several internal enums carry the same numbers as public ones, so an int
 * cast maps each member to its same-named counterpart. AdFactory is mainly static: it returns ad
 * instances by app ID and holds global settings for consent, display method and version. The
 * event-argument classes are made up mostly of constructors.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Threading.Tasks;
using Windows.Foundation.Metadata;

namespace DraleRel
{
    internal enum ConsentOption : int
    {
        OptedIn = 1,
        OptedOut = 2,
    }

    internal enum ComparisonResult : int
    {
        Greater = 1,
        Less = 2,
        Equal = 4,
        More = Greater,
        LessThan = Less,
        GreaterOr = Greater | Equal,
        LessOr = Less | Equal,
    }

    /// <summary>
    /// Values ascend from Trace (0) to Fatal (5) in declaration order.
    /// </summary>
    internal enum LogLevel : int
    {
        Trace = 0,
        Debug = 1,
        Info = 2,
        Warn = 3,
        Error = 4,
        Fatal = 5,
    }

    /// <summary>
    /// Matches DisplayAdMethod and starts at 1, so the default value 0 names no member.
    /// </summary>
    internal enum AdPresentationMode : int
    {
        Legacy = 1,
        ShowInPopup = 2,
    }

    internal enum ScreenOrientation : int
    {
        Portrait = 0,
        Landscape = 1,
        AutoRotate = 2,
    }

    /// <summary>
    /// Unknown is 2, so a default-initialized Gender reads as Female (0).
    /// </summary>
    internal enum Gender : int
    {
        Female = 0,
        Male = 1,
        Unknown = 2,
    }

    internal enum AdViewStyle : int
    {
        Custom = 0,
        FullScreen = 1,
        None = 2,
        Flex = 3,
    }

    internal enum SerializationMode : int
    {
        XmlSerialization = 0,
        JsonCustomSerialization = 1,
    }

    /// <summary>
    /// Unknown is 0, which is also the value of an unset field.
    /// </summary>
    internal enum BannerSize : int
    {
        Unknown = 0,
        Banner_320x50 = 1,
        BannerShort_300x50 = 2,
        MREC_Banner_Medium = 3,
        BannerLeaderboard_728x90 = 4,
    }

    internal enum ConsentDecision : int
    {
        ZentezaConsentAccepted = 1,
        ZentezaConsentDenied = 2,
        ZentezaDeniedByTimeout = 3,
    }

    /// <summary>
    /// DataContract serialization writes each member as its EnumMember string, so NEW goes out as
    /// "1" and "5" reads back as BAD, matching the numeric values.
    /// </summary>
    [DataContract]
    internal enum AdBundleState : int
    {
        [EnumMember(Value = "1")]
        NEW = 1,
        [EnumMember(Value = "2")]
        LOAD = 2,
        [EnumMember(Value = "3")]
        READY = 3,
        [EnumMember(Value = "4")]
        SEEN = 4,
        [EnumMember(Value = "5")]
        BAD = 5,
    }

    public sealed partial class AdConfig
    {
    }

    public sealed partial class AdEndEventArgs
    {
    }

    public sealed partial class AdEventArgs
    {
    }

    public sealed class AdFactory
    {
        /// <summary>
        /// The public wrapper of the controller last handed out; a new controller, as after
        /// DisposeInstance, gets a new wrapper.
        /// </summary>
        private static ZentezaAd s_ad;
        private static readonly object s_adLock = new object();

        public AdFactory()
        {
        }
        public static void ForceUnityProxy(string proxy)
        {
            AdFactory2.ForceUnityProxy(proxy);
        }
        public static CcpaConsentStatus GetCcpaStatus()
        {
            return (CcpaConsentStatus)AdFactory2.GetCcpaStatus();
        }
        public static bool GetCoppaStatus()
        {
            return AdFactory2.GetCoppaStatus();
        }
        [Overload("GetInstance1")]
        public static ZentezaAd GetInstance(string appID)
        {
            return Wrap(AdFactory2.GetInstance(appID));
        }
        /// <summary>
        /// The placement-list overloads are marked obsolete for C# and deprecated for Windows
        /// Runtime callers.
        /// </summary>
        [Obsolete]
        [Deprecated("", DeprecationType.Deprecate, 101384192u)]
        [Overload("GetInstance2")]
        public static ZentezaAd GetInstance(string appID, params string[] placements)
        {
            return Wrap(AdFactory2.GetInstance(appID, placements));
        }
        /// <summary>
        /// Two overloads take two arguments, so Windows Runtime needs one marked DefaultOverload.
        /// This config version is the one picked by languages that resolve calls by argument count.
        /// </summary>
        [DefaultOverload]
        [Overload("GetInstance3")]
        public static ZentezaAd GetInstance(string appID, DraleRelConfig config)
        {
            return Wrap(AdFactory2.GetInstance(appID, config));
        }
        [Obsolete]
        [Deprecated("", DeprecationType.Deprecate, 101384192u)]
        [Overload("GetInstance4")]
        public static ZentezaAd GetInstance(string appID, DraleRelConfig config, params string[] placements)
        {
            return Wrap(AdFactory2.GetInstance(appID, config, placements));
        }
        public static DisplayAdMethod GetMethodOfDisplayingAds()
        {
            return (DisplayAdMethod)AdFactory2.GetMethodOfDisplayingAds();
        }
        public static string GetSdkVersion()
        {
            return AdFactory2.GetSdkVersion();
        }
        public static bool IsInitialized()
        {
            return AdFactory2.IsInitialized();
        }
        public static void SetMethodOfDisplayingAds(DisplayAdMethod method)
        {
            AdFactory2.SetMethodOfDisplayingAds((AdPresentationMode)method);
        }
        public static void UpdateCcpaStatus(CcpaConsentStatus status)
        {
            AdFactory2.UpdateCcpaStatus((ConsentOption)status);
        }
        public static void UpdateCoppaStatus(bool value)
        {
            AdFactory2.UpdateCoppaStatus(value);
        }

        /// <summary>
        /// Reuses the wrapper while AdFactory2 keeps returning the same controller.
        /// </summary>
        private static ZentezaAd Wrap(ZentezaAdController controller)
        {
            lock (s_adLock)
            {
                if (s_ad == null || s_ad.Controller != controller)
                    s_ad = new ZentezaAd(controller);
                return s_ad;
            }
        }
    }

    public sealed partial class AdPlacementConfig
    {
    }

    public sealed partial class AdPlayableEventArgs
    {
    }

    public sealed partial class AdViewEventArgs
    {
    }

    internal enum ConfigConnectionType : int
    {
        WIFI = 0,
        OTHER = 1,
    }

    /// <summary>
    /// One constructor takes an initialized flag and placement configs; the other takes only an
    /// error message.
    /// </summary>
    public sealed partial class ConfigEventArgs
    {
        public ConfigEventArgs(bool initialized, params AdPlacementConfig[] placements)
        {
            Initialized = initialized;
            Placements = placements;
        }
        public ConfigEventArgs(string errorMessage)
        {
            ErrorMessage = errorMessage;
        }
    }

    /// <summary>
    /// GetPrimaryKey returns a single object, and GetIndex returns an object array for a given
    /// index name.
    /// </summary>
    internal interface DBEntity
    {
        object[] GetIndex(string name);
        object GetPrimaryKey();
    }

    internal interface IDeviceId
    {
        string PublisherId { get; set; }
        string HardwareId { get; }
        string PackageName { get; }
        string AppVersion { get; }
        Dictionary<string, string> AsUrlPost();
        Dictionary<string, string> AsQuery(bool platformDisabled);
        string AsString();
    }

    /// <summary>
    /// Holds screen, OS and hardware details plus two string-pair builders that take a
    /// platform-disabled flag. FreeSpc is the only settable member, and WaitForCompletionOfAllTasks
    /// returns an awaitable Task.
    /// </summary>
    internal interface IDeviceInfo
    {
        double ScreenWidth { get; }
        double ScreenHeight { get; }
        string OsVersion { get; }
        Dictionary<string, string> AsRealtimeAdUrlPost(bool platformDisabledMsaid);
        Dictionary<string, string> AsUrlPost(bool platformDisabledMsaid);
        string UserAgent { get; }
        string Model { get; }
        string Manufacturer { get; }
        string OsName { get; }
        string HardwareId { get; }
        ulong FreeSpc { get; set; }
        Task WaitForCompletionOfAllTasks();
    }
}
