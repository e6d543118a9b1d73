/*
 * Gathers device facts for ad requests and turns them into form-style key/value parameters. The
 * constructor posts screen-size and user-agent work to the UI thread and starts a free-space query
 * on a background task, without waiting for either. It then reads hardware names and the mobile
 * carrier synchronously. Each piece of work signals its own TaskCompletionSource, so callers
 * should await WaitForCompletionOfAllTasks before reading ScreenWidth, ScreenHeight, UserAgent or
 * FreeSpc. AsUrlPost and AsRealtimeAdUrlPost build the parameter maps, and the static flags can
 * rename Windows keys to Android ones or drop the hardware id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading.Tasks;
using Windows.Graphics.Display;
using Windows.Networking.Connectivity;
using Windows.Security.ExchangeActiveSyncProvisioning;
using Windows.Storage;
using Windows.System.Power;
using Windows.System.Profile;
using Windows.UI.Core;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Navigation;
using DraleRel.shared;
using DraleRel.shared.CrossCuttingConcerns;
using DraleRel.shared.Models;
using DraleRel.shared.Views;
using DraleRel.utils;
using System.Diagnostics.Contracts;
using Windows.System;
using System.Globalization;

namespace DraleRel
{
    class DeviceInfo : IDeviceInfo
    {
        /// <summary>
        /// These flags are static, so they affect every instance. s_disableAshwidTracking is read
        /// only by AsUrlPost. s_simulateAndroidDevice changes UserAgent, OsName and the keys
        /// AsUrlPost produces.
        /// </summary>
        internal static bool s_disableAshwidTracking = false;
        internal static bool s_simulateAndroidDevice = false;
        
        private readonly string m_nameSpace;
        private readonly IDiagnosticLog m_log;
        /// <summary>
        /// Each completion source is set exactly once, when its piece of work ends. SetResult
        /// throws if a source is set a second time.
        /// </summary>
        private TaskCompletionSource<bool> m_doneGettingUserAgentString = new TaskCompletionSource<bool>();
        private TaskCompletionSource<bool> m_doneWithUI = new TaskCompletionSource<bool>();
        private TaskCompletionSource<bool> m_doneWithBackground = new TaskCompletionSource<bool>();
        private TaskCompletionSource<bool> m_doneWithNetworking = new TaskCompletionSource<bool>();
        
        public DeviceInfo(string nameSpace)
        {
            m_nameSpace = nameSpace;
            m_log = InstanceManager.Environemnt[m_nameSpace].GetLogger<DeviceInfo>();

            try
            {
                // The settings object is read here, before the UI-thread closure runs, and that
                // closure reads and writes the cached user agent through it.
                var persistentSettings = InstanceManager.Environemnt[m_nameSpace].PersistentSettings;
                // This is not awaited, so the constructor carries on while this runs on the UI
                // thread. DisplayInformation.GetForCurrentView needs a thread that has a view.
                MiscUtils.ExecuteActionInUIThreadAsync(() =>
                {
                    try
                    {
                        var resolutionScale = DisplayInformation.GetForCurrentView().RawPixelsPerViewPixel;
                        // Window bounds are in view pixels; scaling them gives physical pixels.
                        // For example, 1280 × 1.5 gives 1920.
                        ScreenWidth = Math.Round(WindowBoundsProvider.GetWindowWidth() * resolutionScale);
                        ScreenHeight = Math.Round(WindowBoundsProvider.GetWindowHeight() * resolutionScale);

                        // The user agent is cached in persistent settings, so the WebView round
                        // trip is only needed when no cached value exists.
                        if (string.IsNullOrWhiteSpace(persistentSettings.DefaultUserAgent))
                        {
                            // The callback sets both the property and the persisted setting. The
                            // completion source is set later, by the WebView load handler, not
                            // here.
                            GetDefaultUserAgentString(m_doneGettingUserAgentString,
                                userAgent => UserAgent = persistentSettings.DefaultUserAgent = userAgent,
                                m_log);
                        }
                        else
                        {
                            UserAgent = persistentSettings.DefaultUserAgent;
                            m_doneGettingUserAgentString.SetResult(true);
                        }
                    }
                    catch (Exception ex)
                    {
                        m_log?.Error(ex.ToString());
                        m_doneGettingUserAgentString.TrySetResult(false);
                    }
                    finally
                    {
                        // The UI part is marked done even on error. The user agent source may
                        // still be pending at this point, because the WebView finishes loading
                        // later.
                        m_doneWithUI.SetResult(true);
                    }
                }, m_log);

                // Like the UI work, this task is started but not awaited. FreeSpc stays 0 until it
                // finishes, and also stays 0 if the query throws.
                Task.Run(async () =>
                {
                    try
                    {
                        FreeSpc = await LocalStorage.GetFreeSpace();
                    }
                    catch(Exception ex)
                    {
                        m_log?.Error(ex.ToString());
                    }
                    finally
                    {
                        m_doneWithBackground.SetResult(true);
                    }
                });


            }
            finally {
                
                var myTasks = new List<Task>
                {
                    m_doneWithUI.Task,
                    m_doneWithBackground.Task,
                    m_doneGettingUserAgentString.Task
                };

                Task.WhenAll(myTasks);
            }
            
            // get hardware information
            try
            {
                // EasClientDeviceInformation supplies the product name, manufacturer and operating
                // system name.
                EasClientDeviceInformation info = new EasClientDeviceInformation();
                Model = info.SystemProductName;
                Manufacturer = info.SystemManufacturer;
                OsName = info.OperatingSystem;
                // Get network operator
                foreach (var prof in NetworkInformation.GetConnectionProfiles())
                {
                    // Only WWAN profiles whose adapter reports one of the two listed interface
                    // types are considered.
                    if (prof.IsWwanConnectionProfile)
                    {
                        if (prof.NetworkAdapter.IanaInterfaceType == 243 || prof.NetworkAdapter.IanaInterfaceType == 244 /*IANA_INTERFACE_TYPE_WWANPP2  244 */)
                        {
                            // The first network name of a matching profile is used. If several
                            // profiles match, the last one wins, and NetworkOperator stays null if
                            // none match.
                            if (prof.GetNetworkNames().Count > 0)
                            {
                                NetworkOperator = prof.GetNetworkNames()[0];
                            }
                        }
                    }
                }
           
            }
            catch (Exception ex)
            {
                m_log?.Error(ex.ToString());
            }
            finally
            {
                // This part runs synchronously, so its source is already complete when the
                // constructor returns.
                m_doneWithNetworking.SetResult(true);
            }
        }

        /// <summary>
        /// The returned task finishes only after the UI work, the free-space query, the user agent
        /// (from cache or from the WebView) and the hardware step have all signalled.
        /// </summary>
        public async Task WaitForCompletionOfAllTasks()
        {
            var myTasks = new List<Task>
            {
                m_doneWithUI.Task,
                m_doneWithBackground.Task,
                m_doneGettingUserAgentString.Task,
                m_doneWithNetworking.Task
            };

            await Task.WhenAll(myTasks);
        }

        /// <summary>
        /// Loads an empty page in a WebView and reads navigator.userAgent once the load completes.
        /// The WebView is kept in a field so it stays referenced until the handler runs, and the
        /// field is cleared afterwards. The navigated source is set to true on success and false on
        /// failure.
        /// </summary>
        void GetDefaultUserAgentString(TaskCompletionSource<bool> navigated, Action<string> saveUserAgentString, IDiagnosticLog log)
        {
            webViewForUaAgent = new WebView();
            webViewForUaAgent.LoadCompleted += async (s, arg) =>
            {
                try
                {
                    var value = await webViewForUaAgent.InvokeScriptAsync("eval", new[] { "navigator.userAgent;" });
                    saveUserAgentString(value);
                    navigated.SetResult(true);
                }
                catch(Exception ex)
                {
                    navigated.SetResult(false);
                    log?.Error(ex.ToString());
                }
                finally
                {
                    webViewForUaAgent = null;
                }
            };
            webViewForUaAgent.NavigateToString("<html></html>");
        }

        WebView webViewForUaAgent;
        string m_userAgentString;
        public string UserAgent
        {
            // While simulating, a fixed Android string is returned. The real value is still stored
            // and comes back when the flag is cleared.
            get => s_simulateAndroidDevice ? "Mozilla/5.0 (Linux; Android 8.0.0; SM-G960F Build/R16NW) AppleWebKit/537.36 (KHTML, like Gecko) Chrome/62.0.3202.84 Mobile Safari/537.36" : m_userAgentString;
            private set => m_userAgentString = value;
        }

        public double ScreenWidth { get; set; }

        public double ScreenHeight { get; set; }

        public ulong FreeSpc { get; set; }

        public string NetworkOperator { get; private set; }

        public bool AdTrackingEnabled => PrivacyIds.AdTrackingEnabled;
        
        string osVersion;
        public string OsVersion
        {
            get
            {
                // The value is computed once and then cached. The setter can override it, and
                // setting it to null makes the next read recompute it.
                if (osVersion == null)
                {
                    // https://msdn.microsoft.com/en-us/library/windows/desktop/dn424972.aspx
                    var v = ulong.Parse(AnalyticsInfo.VersionInfo.DeviceFamilyVersion);
                    // DeviceFamilyVersion is a decimal string of a 64-bit number that packs four
                    // 16-bit fields. For example, 2814751014977536 is 0x000A00004A610000, which
                    // gives "10.0.19041.0".
                    var major = (v & 0xFFFF000000000000L) >> 48;
                    var minor = (v & 0x0000FFFF00000000L) >> 32;
                    var build = (v & 0x00000000FFFF0000L) >> 16;
                    var revision = (v & 0x000000000000FFFFL);
                    osVersion = string.Format("{0}.{1}.{2}.{3}", major, minor, build, revision);
                }
                return osVersion;
            }
            set => osVersion = value;
        }

        public string Manufacturer { get; private set; }

        public string Model { get; private set; }
        
        string hardwareId;
        public string HardwareId
        {
            get
            {
                // The hardware id is cached after the first lookup. If that lookup throws, the
                // advertising id is used instead; a null fallback is retried on each read.
                if (hardwareId == null)
                {
                    try
                    {
                        hardwareId = PrivacyIds.GetApplicationSpecificHardwareId();
                    }
                    catch
                    {
                        hardwareId = PrivacyIds.SafelyGetRealAdvertisingId();
                    }
                }
                return hardwareId;
            }
        }

        public string BatteryState
        {
            get
            {
                // The enum name is returned as text, for example "Charging" or "NotPresent".
                var ret = PowerManager.BatteryStatus.ToString();
                if (string.IsNullOrWhiteSpace(ret))
                {
                    ret = "NotPresent";
                }
                return ret;
            }
        }

        public static string BatterySaverEnabledStatus
        {
            get
            {
                // When energy saver is On this gives "1"; any other status gives "0". The property
                // is static so that AsRealtimeAdUrlPost2 can use it.
                var ret = PowerManager.EnergySaverStatus == EnergySaverStatus.On
                    ? "1"
                    : "0";
                if (string.IsNullOrWhiteSpace(ret))
                {
                    ret = "0";
                }
                return ret;
            }
        }

        public string BatteryLevel
        {
            get
            {
                // The percent is turned into a fraction, so 73 becomes 0.73. It is formatted with
                // the invariant culture, so the decimal separator is always a dot.
                var ret = (PowerManager.RemainingChargePercent / 100.0).ToString(CultureInfo.InvariantCulture);
                if (string.IsNullOrWhiteSpace(ret))
                {
                    ret = "-1";
                }
                return ret;
            }
        }
        
        /// <summary>
        /// Values are read at call time, so the screen size, user agent and free space may still be
        /// defaults if the constructor's async work has not finished. Any exception is logged and
        /// null is returned.
        /// </summary>
        public Dictionary<string, string> AsUrlPost(bool platformDisabledMsaid)
        {
            try
            {
                var info = new ConnectionInfo(m_nameSpace);
                // device[lmt] inverts the tracking flag: "1" when ad tracking is off and "0" when
                // it is on.
                var limitTrackingString = "1";
                if (PrivacyIds.AdTrackingEnabled)
                {
                    limitTrackingString = "0";
                }
                var ret = new Dictionary<string, string>
                {
                    ["device[osv]"] = OsVersion,
                    ["device[carrier]"] = NetworkOperator,
                    ["device[os]"] = "windows",
                    ["device[h]"] = ScreenHeight.ToString(),
                    ["device[w]"] = ScreenWidth.ToString(),
                    ["device[ua]"] = UserAgent, //UWP has no user agent http://stackoverflow.com/questions/30958843/how-to-obtain-a-user-agent-string-from-c-sharp-managed-code-on-windows-store-a
                    ["device[model]"] = Model,
                    ["device[ifa]"] = PrivacyIds.GetMsaidIfWeShould(platformDisabledMsaid),
                    ["device[lmt]"] = limitTrackingString,
                    ["device[make]"] = Manufacturer,
                    ["device[ext][zenteza][windows][locale]"] = CultureInfo.CurrentCulture.Name,
                    ["device[ext][zenteza][windows][msaid]"] = PrivacyIds.GetMsaidIfWeShould(platformDisabledMsaid),
                    ["device[ext][zenteza][windows][ashwid]"] = HardwareId,
                    ["device[ext][zenteza][windows][language]"] = CultureInfo.CurrentCulture.TwoLetterISOLanguageName,
                    ["device[ext][zenteza][windows][connection_type]"] = info.Type,
                    ["device[ext][zenteza][windows][battery_state]"] = BatteryState,
                    ["device[ext][zenteza][windows][battery_saver_enabled]"] = BatterySaverEnabledStatus,
                    ["device[ext][zenteza][windows][battery_level]"] = BatteryLevel,
                    ["device[ext][zenteza][windows][storage_bytes_available]"] = FreeSpc.ToString(),
                    ["device[ext][zenteza][windows][time_zone]"] = MiscUtils.GetCurrentCLDRTimeZone(),
                    ["device[ext][zenteza][windows][os_name]"] = OsName
                };

                // The Android rewrite runs after the whole map is built, so it renames every
                // Windows-specific key.
                if (s_disableAshwidTracking)
                    ret.Remove("device[ext][zenteza][windows][ashwid]");

                if (s_simulateAndroidDevice)
                    SimulateAndroidDeviceInfo(ret);

                return ret;
            }
            catch (Exception ex)
            {
                m_log.Error(ex.ToString());
                return null;
            }
        }

        /// <summary>
        /// Unlike AsUrlPost, this reports battery saver as "True"/"False" and language as the full
        /// culture name. It has no exception handling of its own.
        /// </summary>
        public static Dictionary<string, string> AsRealtimeAdUrlPost2(bool platformDisabledMsaid)
        {
            return new Dictionary<string, string>
            {
                ["device[battery_saver_enabled]"] = (!"0".Equals(BatterySaverEnabledStatus)).ToString(),
                ["device[language]"] = CultureInfo.CurrentCulture.Name,
                ["device[time_zone]"] = MiscUtils.GetCurrentCLDRTimeZone(),
                ["device[ifa]"] = PrivacyIds.GetMsaidIfWeShould(platformDisabledMsaid),
                ["device[windows][ashwid]"] = PrivacyIds.GetAshwhidIfWeShould()
            };
        }
        
        /// <summary>
        /// This instance wrapper logs any failure from the static builder and returns null.
        /// </summary>
        public Dictionary<string, string> AsRealtimeAdUrlPost(bool platformDisabledMsaid)
        {
            try
            {
                return AsRealtimeAdUrlPost2(platformDisabledMsaid);
            }
            catch (Exception ex)
            {
                m_log.Error(ex.ToString());
                return null;
            }
        }

        private static void SimulateAndroidDeviceInfo(Dictionary<string, string> dict)
        {
            dict["device[os]"] = "android";
            // The keys are copied first, because changing a dictionary while enumerating its Keys
            // throws. For example, "device[ext][zenteza][windows][locale]" becomes
            // "device[ext][zenteza][android][locale]". Add throws if the renamed key already
            // exists.
            var keys = new List<string>(dict.Keys);
            foreach (var key in keys)
            {
                if (key.Contains("[windows]"))
                {
                    dict.Add(key.Replace("[windows]", "[android]"), dict[key]);
                    dict.Remove(key);
                }
            }
        }
        
        string m_osName;

        public string OsName
        {
            // While simulating, this returns "ANDROID" instead of the name read from
            // EasClientDeviceInformation.
            get => s_simulateAndroidDevice ? "ANDROID" : m_osName;
            private set => m_osName = value;
        }
    }
}
