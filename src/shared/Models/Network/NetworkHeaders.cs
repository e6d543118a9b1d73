/*
 * Builds the HTTP headers the SDK sends. SetupStandardHeaders adds the user agent, SDK version,
 * language and app id to a request. It also adds two optional headers controlled by static flags,
 * which apply process-wide to every request set up after they change. SDKUserAgent composes the
 * SDK's own user-agent string, and the two Set...Agent methods replace any User-Agent a request
 * already carries, changing and returning that same request.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace DraleRel.shared.Models.Network
{
    /// <summary>
    /// This class is responsible ONLY for setting the network headers and is called by the 
    /// NetworkService class only when creating a request for a network call or any NetworkTrigger.
    /// </summary>
    class NetworkHeaders
    {
        /// <summary>
        /// Special "jaeger" header to help track what this SDK call will go to.
        /// </summary>
        internal static bool s_enableStageHeader;

        /// <summary>
        /// Special header to tell the servers to store more data.
        /// </summary>
        internal static bool s_enableVerboseHeader;

        /// <summary>
        /// Set the headers that are standard for every request.
        /// </summary>
        /// <param name="req">Request that may already have headers.</param>
        /// <param name="sdkUserAgent">Value for the User-Agent header.</param>
        /// <param name="appId">Value for the app id header.</param>
        internal static void SetupStandardHeaders(NetworkRequest req, string sdkUserAgent, string appId)
        {
            // ----- Header: User-Agent -----
            // Value = 'ZentezaWindows/5.10.0 (<some windows variant>; publisher platform + version)'
            req.Headers.Add("User-Agent", sdkUserAgent);

            // ----- Header: Zenteza-Version -----
            // Value = '<sdk version>'
            string sdkVersion = "5.10.0";

            // The version header uses this literal, while SDKUserAgent reads
            // SdkVersionModel.SdkVersion, so the two values come from separate sources.
            req.Headers.Add("Zenteza-Version", sdkVersion);

            // ----- Header: Accept-Language -----
            // Value = '<current culture name>'
            req.Headers.Add("Accept-Language", CultureInfo.CurrentCulture.Name.ToLower());

            // ----- Header: X-JAEGER -----
            // Value = 'stage' - tells jaeger routing to route this request to the pre-prod pipeline.
            if (s_enableStageHeader)
            {
                req.Headers.Add("X-JAEGER", "stage");
            }

            // ----- Header: Zenteza-Explain -----
            // Value = 'true' - this tells the servers to store more data on this request.
            if (s_enableVerboseHeader)
            {
                req.Headers.Add("Zenteza-Explain", "true");
            }

            // ----- Header: X-Zenteza-App-Id -----
            req.Headers.Add("X-Zenteza-App-Id", appId);
        }

        public static string SDKUserAgent(string pluginName)
        {

            // When the device-simulation flag is set, a fixed user-agent string is returned and
            // pluginName is ignored.
            if (DeviceInfo.s_simulateAndroidDevice)
            {
                return "ZentezaDroid/6.4.10";
            }

            string myVariant = "Windows 10";
            // Example: pluginName "MyPlugin" gives "(Windows 10; MyPlugin)" after the version, and
            // a null or empty name gives "(Windows 10)".
            return $"ZentezaWindows/{SdkVersionModel.SdkVersion} ({myVariant}{(string.IsNullOrEmpty(pluginName) ? "" : $"; {pluginName}")})";
        }

        internal static NetworkRequest SetPlatformAgent(NetworkRequest original, string userAgent, string pluginName)
        {
            // Removing the old value first leaves exactly one User-Agent entry, whatever the
            // request held before.
            if (original.Headers.ContainsKey("User-Agent"))
            {
                original.Headers.Remove("User-Agent");
            }

            // Places the caller's agent first, then a space, then the SDK agent from SDKUserAgent.
            original.Headers.Add("User-Agent", $"{userAgent} {SDKUserAgent(pluginName)}");
            return original;
        }

        internal static NetworkRequest SetDefaultUserAgent(NetworkRequest original, string userAgent)
        {
            if (original.Headers.ContainsKey("User-Agent"))
            {
                original.Headers.Remove("User-Agent");
            }

            // Unlike SetPlatformAgent, this uses the value as given, with no SDK suffix.
            original.Headers.Add("User-Agent", userAgent);
            return original;
        }
    } // end class
} // end namespace
