/*
 * Shared helpers: running work on the UI dispatcher, an exclusive async guard, Unix timestamps
 * (GetTimeStamp is UTC milliseconds, ConvertToTimestamp is seconds), database index values,
 * dictionary merging, byte arrays, URL and MRAID command parsing, volume scripts, XAML helpers and
 * global exception logging.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using DraleRel.adplay;
using DraleRel.shared.CrossCuttingConcerns;
using Windows.ApplicationModel.Core;
using Windows.UI.Core;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Automation;
using Windows.UI.Xaml.Media.Imaging;

namespace DraleRel.utils
{
    internal static class MiscUtils
    {
        /// <summary>
        /// Posts the action to the main view's dispatcher and awaits a completion source set inside
        /// the callback, so the caller resumes only after the action has run; an exception thrown
        /// by the action is logged and then rethrown to the awaiting caller.
        /// </summary>
        internal static async Task ExecuteActionInUIThreadAsync(Action action, IDiagnosticLog log = null)
        {
            // With continuations run asynchronously, setting the result inside the dispatcher
            // callback does not run the caller's continuation inline on the UI thread.
            var done = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            _ = CoreApplication.MainView.CoreWindow.Dispatcher.RunAsync(CoreDispatcherPriority.Normal, () =>
            {
                try
                {
                    action();
                    done.TrySetResult(true);
                }
                catch (Exception ex)
                {
                    log?.Error(ex.ToString());
                    done.TrySetException(ex);
                }
            });
            await done.Task;
        }

        /// <summary>
        /// DispatchedHandler returns void, so the async lambda below is async void and the
        /// dispatcher treats it as done at its first await; the completion source is what makes the
        /// caller wait for the whole task, including its exceptions.
        /// </summary>
        internal static async Task ExecuteTaskInUIThreadAsync(Func<Task> task, IDiagnosticLog log = null)
        {
            var done = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            _ = CoreApplication.MainView.CoreWindow.Dispatcher.RunAsync(CoreDispatcherPriority.Normal, async () =>
            {
                try
                {
                    await task();
                    done.TrySetResult(true);
                }
                catch (Exception ex)
                {
                    log?.Error(ex.ToString());
                    done.TrySetException(ex);
                }
            });
            await done.Task;
        }

        /// <summary>
        /// The semaphore belongs to the caller; with an initial count of one, calls run one at a
        /// time in arrival order. Release sits in finally, so a task that throws, even before its
        /// first await, still frees the guard.
        /// </summary>
        internal static async Task<T> ExclusiveTaskExecutionGuard<T>(SemaphoreSlim guard, Func<Task<T>> task)
        {
            await guard.WaitAsync();
            try
            {
                return await task();
            }
            finally
            {
                guard.Release();
            }
        }

        // Index values must box types the database comparers know: DateTime becomes its ticks and
        // an enum its underlying integer.
        internal static object ToPrimitiveType<T>(this T value)
        {
            // Boxing first lets the type tests work for any T; a null reference stays null and is
            // returned as is.
            object boxed = value;
            if (boxed is DateTime date)
            {
                return date.Ticks;
            }
            if (boxed is Enum)
            {
                // For an enum declared as int this yields a boxed int, so two enum values compare
                // by their numbers.
                return Convert.ChangeType(boxed, Enum.GetUnderlyingType(boxed.GetType()));
            }
            return boxed;
        }

        internal static void SetZentezaAutomationID(this FrameworkElement element)
        {
            // The automation id is the element's Name, so elements created without a Name get an
            // empty id.
            AutomationProperties.SetAutomationId(element, element.Name);
        }

        internal static string GetCustomNameSpaceForDb(string ns, string suffix)
        {
            // Plain concatenation with no separator, so the suffix must bring its own delimiter if
            // one is wanted.
            return ns + suffix;
        }

        internal static long GetTimeStamp()
        {
            return DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        }

        internal static long GetTimeStampForNDaysAgo(int days)
        {
            // A negative days value gives a time in the future.
            return DateTimeOffset.UtcNow.AddDays(-days).ToUnixTimeMilliseconds();
        }

        internal static long ConvertToTimestamp(DateTime time)
        {
            // Unspecified and Local kinds are treated as local time by ToUniversalTime; the cast
            // truncates fractional seconds toward zero.
            return (long)(time.ToUniversalTime() - DateTime.UnixEpoch).TotalSeconds;
        }

        internal static long ConvertToTimestampInMilliseconds(DateTime time)
        {
            return (long)(time.ToUniversalTime() - DateTime.UnixEpoch).TotalMilliseconds;
        }

        internal static DateTime ConvertLocalTimeFromTimestamp(this double timestamp)
        {
            // Reverses ConvertToTimestamp: seconds since the Unix epoch, fractions kept, shown in
            // the local zone.
            return DateTime.UnixEpoch.AddSeconds(timestamp).ToLocalTime();
        }

        internal static void Merge<TKey, TValue>(this IDictionary<TKey, TValue> target, IDictionary<TKey, TValue> source)
        {
            if (source == null)
            {
                return;
            }
            foreach (var pair in source)
            {
                // The indexer overwrites, so for a key present in both dictionaries the source
                // value wins.
                target[pair.Key] = pair.Value;
            }
        }

        internal static Dictionary<string, string> AddRequestPlacement(string placement)
        {
            return JsonUtils.AddRequestPlacements(new[] { placement });
        }

        internal static string[] CleanUpPlacementsArray(string[] placements)
        {
            // Null input gives null; Distinct uses the default case-sensitive comparer and keeps
            // the first occurrence of each placement in its original order.
            return placements?.Where(p => !string.IsNullOrWhiteSpace(p)).Distinct().ToArray();
        }

        internal static byte[] CombineByteArrays(params byte[][] arrays)
        {
            // Arrays are joined in argument order, e.g. {1,2} and {3} give {1,2,3}.
            return arrays.SelectMany(a => a).ToArray();
        }

        internal static bool ByteArraysEquals(byte[] first, byte[] second)
        {
            if (first == null || second == null)
            {
                // Two nulls count as equal; exactly one null does not.
                return first == second;
            }
            return first.AsSpan().SequenceEqual(second);
        }

        internal static bool isZipArchive(Stream stream)
        {
            // At most four bytes are read and Position is put back, so the stream must be seekable
            // and the caller can then read it from where it was.
            var header = new byte[4];
            long position = stream.Position;
            // With throwOnEndOfStream false, a stream shorter than four bytes returns a smaller
            // count and fails the read == 4 test instead of throwing.
            int read = stream.ReadAtLeast(header, header.Length, false);
            stream.Position = position;
            return read == 4 && header[0] == 0x50 && header[1] == 0x4B && header[2] == 0x03 && header[3] == 0x04;
        }

        internal static string ConvertStringToBase64String(string text)
        {
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(text));
        }

        internal static BitmapImage LoadImageFromBase64(string base64)
        {
            var image = new BitmapImage();
            // Convert.FromBase64String throws FormatException on malformed input; no handling
            // happens here.
            image.SetSource(new MemoryStream(Convert.FromBase64String(base64)).AsRandomAccessStream());
            return image;
        }

        internal static string ConvertToValidFolderName(string name)
        {
            // Each invalid file name character becomes an underscore, e.g. "a:b?c" gives "a_b_c"
            // and "a::b" gives "a__b"; which characters count depends on the platform.
            return string.Join("_", name.Split(Path.GetInvalidFileNameChars()));
        }

        internal static string FixBadFilenameChars(string name) => ConvertToValidFolderName(name);

        internal static bool IsValidUrl(string url)
        {
            // Only absolute http and https URLs pass; relative paths, file and ms-appdata URIs
            // return false.
            return Uri.TryCreate(url, UriKind.Absolute, out Uri uri) && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps);
        }

        internal static string UriCombine(string baseUri, string relativeUri, IDiagnosticLog log)
        {
            try
            {
                return baseUri.TrimEnd('/') + "/" + relativeUri.TrimStart('/');
            }
            catch (Exception ex)
            {
                log?.Error(ex.ToString());
                return null;
            }
        }

        // Values stay escaped as in Uri.Query; callers unescape the ones they use.
        internal static Dictionary<string, string> SplitJSCommandToDictionary(string query)
        {
            var result = new Dictionary<string, string>();
            // Splits on the first '=' only, e.g. "?a=1&b&c=x=y" gives a="1", b="" and c="x=y"; a
            // repeated key keeps its last value.
            foreach (var part in (query ?? string.Empty).TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries))
            {
                int separator = part.IndexOf('=');
                if (separator < 0)
                {
                    result[part] = string.Empty;
                }
                else
                {
                    result[part.Substring(0, separator)] = part.Substring(separator + 1);
                }
            }
            return result;
        }

        // Campaign strings are pipe-delimited: the campaign id comes first, then the creative id.
        internal static void ParseCampaignAndCreative(string campaign, out string campaignId, out string creativeId, IDiagnosticLog log)
        {
            // Both outputs start empty, so a null campaign (caught below) or one without a pipe
            // still leaves defined values, e.g. "c1" gives c1 and an empty creative id.
            campaignId = string.Empty;
            creativeId = string.Empty;
            try
            {
                var parts = campaign.Split('|');
                campaignId = parts[0];
                if (parts.Length > 1)
                {
                    creativeId = parts[1];
                }
            }
            catch (Exception ex)
            {
                log?.Error(ex.ToString());
            }
        }

        internal static double MakeSureVolumeInRange(double volume, IDiagnosticLog log)
        {
            // Example: 1.5 logs a warning and returns 1; -0.2 returns 0.
            if (volume < 0 || volume > 1)
            {
                log?.Warn(string.Format("Volume {0} is out of range 0..1 and will be clamped.", volume));
                return Math.Clamp(volume, 0, 1);
            }
            return volume;
        }

        internal static string GetHowlerVolumeJavaScript(double volume, IDiagnosticLog log)
        {
            // Invariant culture keeps the decimal point a dot, e.g. 0.5 rather than "0,5" on some
            // locales, so the script stays valid JavaScript.
            var level = MakeSureVolumeInRange(volume, log).ToString(System.Globalization.CultureInfo.InvariantCulture);
            // The window.Howler guard makes the script a no-op on pages without that library.
            return $"window.Howler && window.Howler.volume({level});";
        }

        internal static string GetHtml5VolumeControlJavascript(double volume, IDiagnosticLog log)
        {
            var level = MakeSureVolumeInRange(volume, log).ToString(System.Globalization.CultureInfo.InvariantCulture);
            // The doubled braces escape interpolation; the script sets volume on every video and
            // audio element present when it runs.
            return $"(function(){{var m=document.querySelectorAll('video, audio');for(var i=0;i<m.length;i++){{m[i].volume={level};}}}})();";
        }

        // Store links (ms-windows-store: or microsoft.com) carry a 12-character product id, either
        // as the ProductId query value or as the last path segment.
        internal static bool GetWindowsProductID(string ns, Uri uri, out string productId)
        {
            productId = null;
            try
            {
                if (uri == null || !uri.IsAbsoluteUri)
                {
                    return false;
                }
                // Any ms-windows-store URI counts whatever its host; web links must be
                // microsoft.com or one of its subdomains.
                bool isStore = uri.Scheme.Equals("ms-windows-store", StringComparison.OrdinalIgnoreCase)
                    || uri.Host.Equals("microsoft.com", StringComparison.OrdinalIgnoreCase)
                    || uri.Host.EndsWith(".microsoft.com", StringComparison.OrdinalIgnoreCase);
                if (!isStore)
                {
                    return false;
                }
                // The query form wins when present; it needs exactly twelve letters or digits
                // followed by '&' or the end, case-insensitively.
                var match = Regex.Match(uri.Query, @"[?&]productid=([0-9a-z]{12})(&|$)", RegexOptions.IgnoreCase);
                if (!match.Success)
                {
                    // Fallback: the last path segment, with an optional trailing slash, must
                    // itself be exactly twelve letters or digits.
                    match = Regex.Match(uri.AbsolutePath, @"/([0-9a-z]{12})/?$", RegexOptions.IgnoreCase);
                }
                if (match.Success)
                {
                    productId = match.Groups[1].Value;
                }
                return match.Success;
            }
            catch (Exception ex)
            {
                // The error is logged only when an environment is registered for the namespace; a
                // null namespace is looked up as the empty key.
                if (InstanceManager.Environemnt.TryGetValue(ns ?? string.Empty, out IEnvironment env))
                {
                    env.GetLogger<InstanceManager>().Error(ex.ToString());
                }
                return false;
            }
        }

        internal static string GetCurrentCLDRTimeZone()
        {
            var local = TimeZoneInfo.Local;
            // Order of preference: an IANA id the system already has, a conversion of the Windows
            // id, the TZMap table, then the raw Windows id.
            if (local.HasIanaId)
            {
                return local.Id;
            }
            if (TimeZoneInfo.TryConvertWindowsIdToIanaId(local.Id, out string ianaId))
            {
                return ianaId;
            }
            return TZMap.WindowsIanaMap.FirstOrDefault(t => t.Windows == local.Id)?.Olson ?? local.Id;
        }

        // An embedded ad's container, otherwise the ad's own page.
        internal static FrameworkElement FindDialogParent(IAdViewPlay player)
        {
            return (player.AdContext?.AdConfig?.AdContainer as FrameworkElement) ?? player.Page;
        }

        internal static void SafelyWriteErrorToLog(IDiagnosticLog log, Exception exception)
        {
            // Any failure of the logger itself is swallowed, so this can be called from catch
            // blocks without throwing again.
            try
            {
                log?.Error(exception?.ToString());
            }
            catch
            {
            }
        }

        internal static void Global_UnhandledException(IDiagnosticLog log, object sender, Windows.UI.Xaml.UnhandledExceptionEventArgs e)
        {
            log?.Error(string.Format("Unhandled exception: {0}", e.Message));
            // The message is logged every time; the full exception only when one is attached.
            if (e.Exception != null)
            {
                log?.Exception(e.Exception);
            }
        }

        internal static void TaskScheduler_UnobservedTaskException(IDiagnosticLog log, object sender, UnobservedTaskExceptionEventArgs e)
        {
            log?.Exception(e.Exception);
            // Marking the exception observed after logging keeps the runtime from escalating it
            // under its unobserved task exception policy.
            e.SetObserved();
        }
    }
}
