/*
 * Supplies the kit version string and reports whether it differs from the version saved in the
 * app's local settings. Both values are built lazily under separate locks and then cached.
 */
using System;
using Windows.Storage;
using DraleRel.shared.CrossCuttingConcerns;

namespace DraleRel.shared.Models
{
	internal class SdkVersionModel
	{
		private static string s_sdkVersion;
		private static object s_lockObject = new object();

		public static string SdkVersion
		{
			get
			{
				lock (s_lockObject)
				{
					if ( string.IsNullOrWhiteSpace(s_sdkVersion) )
					{
						s_sdkVersion = CreateEarlyReleaseVersion("6.11.1");
					}
					return s_sdkVersion;
				}
			}
		}

		private static string CreateEarlyReleaseVersion(string sdkVersion)
		{
			try
			{
				sdkVersion = sdkVersion.Replace("6.11.1", String.Format("{0}", "6.11.1"));
			}
			catch (Exception) { }
			
			return sdkVersion;
		}

		private static bool? s_didVersionChange = null;
		private static object s_syncObject = new Object();

		public static bool DidVersionChange
		{
			get
			{
				try
				{
					lock (s_syncObject)
					{
						// Computed once per process. Later calls return the cached answer even if
						// the stored setting changes.
						if (!s_didVersionChange.HasValue)
						{
							string sdkVersion = SdkVersion;
							
							var localSettings = ApplicationData.Current.LocalSettings;
							var appVersionKey = PersistentSettingsBase.GetSdkVersionKey("DraleRel");
							string appVersion = string.Empty;
							if (localSettings.Values[appVersionKey] != null)
							{
								appVersion = localSettings.Values[appVersionKey].ToString();
							}

							// A missing or blank stored value becomes empty, so a first run counts
							// as a change. A stored "6.10.0" and no stored value both give true
							// against "6.11.1".
							if (string.IsNullOrWhiteSpace(appVersion))
							{
								appVersion = String.Empty;
							}
							s_didVersionChange = !appVersion.Equals(sdkVersion);
						}
						return s_didVersionChange.Value;
					}
				}
				catch (Exception)
				{
					// Any failure reading settings reports a change and caches nothing, so the
					// next call tries again.
					return true;
				}
			}
		}
	}
}
