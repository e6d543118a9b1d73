// Stand-in for the Windows Runtime's platform and device namespaces (ApplicationModel, Security.Cryptography,
// ExchangeActiveSyncProvisioning, Networking.Connectivity, System.*, Graphics.Display, Devices.Geolocation,
// Gaming.Input, Web), for running the SDK off Windows. Values come from this machine
// through .NET where it has them; a device this machine lacks (battery, gamepad, GPS, cellular) reads as absent.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.Storage.Streams;

namespace Windows.ApplicationModel
{
    public struct PackageVersion
    {
        public ushort Major;
        public ushort Minor;
        public ushort Build;
        public ushort Revision;
    }

    public sealed class PackageId
    {
        public PackageVersion Version { get; internal set; }
    }

    public sealed class Package
    {
        private static Package s_current;
        public static Package Current => s_current ?? (s_current = new Package());
        public PackageId Id { get; }

        private Package()
        {
            var v = (Assembly.GetEntryAssembly() ?? typeof(Package).Assembly).GetName().Version ?? new global::System.Version(1, 0, 0, 0);
            Id = new PackageId { Version = new PackageVersion { Major = (ushort)v.Major, Minor = (ushort)v.Minor, Build = (ushort)Math.Max(0, v.Build), Revision = (ushort)Math.Max(0, v.Revision) } };
        }
    }

    public sealed class SuspendingDeferral
    {
        public bool IsCompleted { get; private set; }
        public void Complete() => IsCompleted = true;
    }

    public sealed class SuspendingOperation
    {
        public DateTimeOffset Deadline { get; } = DateTimeOffset.Now.AddSeconds(5);
        /// <summary>
        /// Each call makes a new deferral that is linked to nothing, so Complete only sets its own
        /// flag; in Windows, suspension waits until the deferral is completed.
        /// </summary>
        public SuspendingDeferral GetDeferral() => new SuspendingDeferral();
    }

    public sealed class SuspendingEventArgs
    {
        public SuspendingOperation SuspendingOperation { get; } = new SuspendingOperation();
    }
}

namespace Windows.Security.Cryptography
{
    public static class CryptographicBuffer
    {
        public static string EncodeToHexString(IBuffer buffer) => global::System.Convert.ToHexString(buffer.ToArray()).ToLowerInvariant();
    }
}

namespace Windows.Security.Cryptography.Core
{
    public static class HashAlgorithmNames
    {
        public static string Md5 => "MD5";
        public static string Sha1 => "SHA1";
        public static string Sha256 => "SHA256";
    }

    public sealed class HashAlgorithmProvider
    {
        private readonly string m_name;
        private HashAlgorithmProvider(string name) { m_name = name; }

        public static HashAlgorithmProvider OpenAlgorithm(string algorithm)
        {
            // Only these three names open here; Windows also opens SHA384 and SHA512.
            if (algorithm != "MD5" && algorithm != "SHA1" && algorithm != "SHA256") throw new ArgumentException("Unsupported hash algorithm: " + algorithm);
            return new HashAlgorithmProvider(algorithm);
        }

        public IBuffer HashData(IBuffer data)
        {
            byte[] bytes = data.ToArray();
            switch (m_name)
            {
                case "MD5": return global::System.Security.Cryptography.MD5.HashData(bytes).AsBuffer();
                case "SHA1": return global::System.Security.Cryptography.SHA1.HashData(bytes).AsBuffer();
                default: return global::System.Security.Cryptography.SHA256.HashData(bytes).AsBuffer();
            }
        }
    }
}

namespace Windows.Security.ExchangeActiveSyncProvisioning
{
    public sealed class EasClientDeviceInformation
    {
        public string SystemProductName => Environment.MachineName;
        public string SystemManufacturer => "Unknown";
        public string OperatingSystem => global::System.Runtime.InteropServices.RuntimeInformation.OSDescription;
        public string FriendlyName => Environment.MachineName;
        public Guid Id => new Guid(global::System.Security.Cryptography.MD5.HashData(global::System.Text.Encoding.UTF8.GetBytes(Environment.MachineName)));
    }
}

namespace Windows.Networking.Connectivity
{
    public enum NetworkConnectivityLevel { None = 0, LocalAccess = 1, ConstrainedInternetAccess = 2, InternetAccess = 3 }

    [Flags]
    public enum WwanDataClass : uint
    {
        None = 0, Gprs = 1, Edge = 2, Umts = 4, Hsdpa = 8, Hsupa = 16, Lte = 32, Cdma1xRtt = 65536, Cdma1xEvdo = 131072,
        Cdma1xEvdoRevA = 262144, Cdma1xEvdv = 524288, Cdma3xRtt = 1048576, Cdma1xEvdoRevB = 2097152, UmbRevC = 4194304, Custom = 2147483648
    }

    public delegate void NetworkStatusChangedEventHandler(object sender);

    public sealed class NetworkAdapter
    {
        public uint IanaInterfaceType { get; internal set; }
    }

    public sealed class WwanConnectionProfileDetails
    {
        public WwanDataClass GetCurrentDataClass() => WwanDataClass.None;
    }

    public sealed class ConnectionProfile
    {
        internal NetworkInterface Interface;
        public NetworkAdapter NetworkAdapter => new NetworkAdapter { IanaInterfaceType = (uint)Interface.NetworkInterfaceType };
        public bool IsWwanConnectionProfile => Interface.NetworkInterfaceType == NetworkInterfaceType.Wwanpp || Interface.NetworkInterfaceType == NetworkInterfaceType.Wwanpp2;
        public bool IsWlanConnectionProfile => Interface.NetworkInterfaceType == NetworkInterfaceType.Wireless80211;
        public WwanConnectionProfileDetails WwanConnectionProfileDetails => IsWwanConnectionProfile ? new WwanConnectionProfileDetails() : null;
        public string ProfileName => Interface.Name;
        public IReadOnlyList<string> GetNetworkNames() => new[] { Interface.Name };
        /// <summary>
        /// Any adapter that is up and is not loopback reports InternetAccess with no check that the
        /// internet can be reached, whereas Windows measures the actual level.
        /// </summary>
        public NetworkConnectivityLevel GetNetworkConnectivityLevel() =>
            Interface.OperationalStatus != OperationalStatus.Up ? NetworkConnectivityLevel.None :
            Interface.NetworkInterfaceType == NetworkInterfaceType.Loopback ? NetworkConnectivityLevel.LocalAccess : NetworkConnectivityLevel.InternetAccess;
    }

    public static class NetworkInformation
    {
        public static event NetworkStatusChangedEventHandler NetworkStatusChanged
        {
            // Remove does nothing, so a handler added here keeps firing, always with a null
            // sender; Windows takes the handler off again on remove.
            add { global::System.Net.NetworkInformation.NetworkChange.NetworkAvailabilityChanged += (s, e) => value(null); }
            remove { }
        }

        public static IReadOnlyList<ConnectionProfile> GetConnectionProfiles() =>
            NetworkInterface.GetAllNetworkInterfaces().Select(n => new ConnectionProfile { Interface = n }).ToList();

        // The profile of the first working adapter that is not loopback, or the loopback one when it is all there is.
        public static ConnectionProfile GetInternetConnectionProfile()
        {
            var up = NetworkInterface.GetAllNetworkInterfaces().Where(n => n.OperationalStatus == OperationalStatus.Up || n.OperationalStatus == OperationalStatus.Unknown).ToList();
            var best = up.FirstOrDefault(n => n.NetworkInterfaceType != NetworkInterfaceType.Loopback) ?? up.FirstOrDefault();
            return best == null ? null : new ConnectionProfile { Interface = best };
        }
    }
}

namespace Windows.System
{
    public static class Launcher
    {
        // No shell to hand the link to: the request is kept so a run can show it.
        public static readonly List<Uri> LaunchedUris = new List<Uri>();
        /// <summary>
        /// The result is true for every URI, even one that no app handles; Windows gives false when
        /// nothing was launched.
        /// </summary>
        public static IAsyncOperation<bool> LaunchUriAsync(Uri uri)
        {
            lock (LaunchedUris) LaunchedUris.Add(uri);
            return Task.FromResult(true).AsAsyncOperation();
        }
    }
}

namespace Windows.System.Profile
{
    public sealed class AnalyticsVersionInfo
    {
        public string DeviceFamily => "Windows.Desktop";
        public string DeviceFamilyVersion
        {
            get
            {
                // The version is the host's own, so off Windows this packs, for example, a Linux
                // kernel version. Each part is clamped to 0..65535 and takes 16 bits, so
                // 10.0.19045.0 gives 2814751015239680.
                var v = Environment.OSVersion.Version;
                ulong part(int x) => (ulong)Math.Max(0, x) & 0xFFFF;
                return ((part(v.Major) << 48) | (part(v.Minor) << 32) | (part(v.Build) << 16) | part(v.Revision)).ToString();
            }
        }
    }

    public static class AnalyticsInfo
    {
        public static AnalyticsVersionInfo VersionInfo { get; } = new AnalyticsVersionInfo();
    }

    public sealed class HardwareToken
    {
        public IBuffer Id { get; internal set; }
    }

    public static class HardwareIdentification
    {
        /// <summary>
        /// The nonce is ignored and the id is a SHA-256 of the machine name and the entry
        /// assembly's name, so it is the same on each call; the Windows token also carries a
        /// signature and a certificate, which this one lacks.
        /// </summary>
        public static HardwareToken GetPackageSpecificToken(IBuffer nonce) =>
            new HardwareToken { Id = global::System.Security.Cryptography.SHA256.HashData(global::System.Text.Encoding.UTF8.GetBytes(Environment.MachineName + "|" + (Assembly.GetEntryAssembly()?.GetName().Name ?? ""))).AsBuffer() };
    }
}

namespace Windows.System.UserProfile
{
    public static class AdvertisingManager
    {
        // Advertising ids are off on this machine.
        public static string AdvertisingId => string.Empty;
    }
}

namespace Windows.System.Power
{
    public enum BatteryStatus { NotPresent = 0, Discharging = 1, Idle = 2, Charging = 3 }
    public enum EnergySaverStatus { Disabled = 0, Off = 1, On = 2 }

    public static class PowerManager
    {
        public static BatteryStatus BatteryStatus => BatteryStatus.NotPresent;
        public static EnergySaverStatus EnergySaverStatus => EnergySaverStatus.Disabled;
        public static int RemainingChargePercent => 100;
    }
}

namespace Windows.System.Display
{
    public sealed class DisplayRequest
    {
        public int ActiveCount { get; private set; }
        public void RequestActive() => ActiveCount++;
        public void RequestRelease() { if (ActiveCount == 0) throw new InvalidOperationException("No active request."); ActiveCount--; }
    }
}

namespace Windows.Graphics.Display
{
    [Flags]
    public enum DisplayOrientations : uint { None = 0, Landscape = 1, Portrait = 2, LandscapeFlipped = 4, PortraitFlipped = 8 }

    public sealed class DisplayInformation
    {
        private static readonly DisplayInformation s_view = new DisplayInformation();
        public static DisplayOrientations AutoRotationPreferences { get; set; }
        public static DisplayInformation GetForCurrentView() => s_view;
        public DisplayOrientations CurrentOrientation => DisplayOrientations.Landscape;
        public double RawPixelsPerViewPixel => 1.0;
    }
}

namespace Windows.Devices.Geolocation
{
    public struct BasicGeoposition
    {
        public double Latitude;
        public double Longitude;
        public double Altitude;
    }

    public sealed class Geopoint
    {
        public Geopoint(BasicGeoposition position) { Position = position; }
        public BasicGeoposition Position { get; }
    }

    public sealed class Geocoordinate
    {
        public double Accuracy { get; internal set; }
        public Geopoint Point { get; internal set; }
        public double? Speed { get; internal set; }
        public DateTimeOffset Timestamp { get; internal set; }
    }

    public sealed class Geoposition
    {
        public Geocoordinate Coordinate { get; internal set; }
    }

    public sealed class Geolocator
    {
        // This machine has no location device; the request fails as it does when access is denied.
        public IAsyncOperation<Geoposition> GetGeopositionAsync() =>
            Task.FromException<Geoposition>(new UnauthorizedAccessException("Location is not available on this machine.")).AsAsyncOperation();
    }
}

namespace Windows.Gaming.Input
{
    [Flags]
    public enum GamepadButtons : uint
    {
        None = 0, Menu = 1, View = 2, A = 4, B = 8, X = 16, Y = 32, DPadUp = 64, DPadDown = 128, DPadLeft = 256, DPadRight = 512,
        LeftShoulder = 1024, RightShoulder = 2048, LeftThumbstick = 4096, RightThumbstick = 8192
    }

    public struct GamepadReading
    {
        public ulong Timestamp;
        public GamepadButtons Buttons;
        public double LeftTrigger;
        public double RightTrigger;
        public double LeftThumbstickX;
        public double LeftThumbstickY;
        public double RightThumbstickX;
        public double RightThumbstickY;
    }

    public sealed class Gamepad
    {
        // No gamepad is connected to this machine; a host may add one it drives itself.
        public static IList<Gamepad> Gamepads { get; } = new List<Gamepad>();
        public GamepadReading Reading { get; set; }
        public GamepadReading GetCurrentReading() => Reading;
    }
}

namespace Windows.Web
{
    public interface IUriToStreamResolver
    {
        IAsyncOperation<IInputStream> UriToStreamAsync(Uri uri);
    }

    public enum WebErrorStatus { Unknown = 0 }
}
