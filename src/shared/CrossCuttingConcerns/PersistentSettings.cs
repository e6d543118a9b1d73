/*
 * Implements the typed read and write primitives of PersistentSettingsBase on the app's local
 * settings container. Values are written as strings, except the video position, which is stored as
 * a double, and are read back by parsing their string form. A missing key reads as null, false or
 * 0, and a read that throws is logged and returns the same default. The typed primitives and the
 * settings report take the shared s_syncLock inherited from the base.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Windows.Foundation.Collections;
using Windows.Storage;

// ReSharper disable once CheckNamespace
namespace DraleRel.shared.CrossCuttingConcerns
{
    internal class PersistentSettings : PersistentSettingsBase, IPersistentSettings
    {
        /// <summary>
        /// Captured once when the type is first used and shared by every instance, so all instances
        /// read and write the same container whatever namespace they were built with.
        /// </summary>
        private static ApplicationDataContainer s_localSettings = ApplicationData.Current.LocalSettings;
        public PersistentSettings(string nameSpace) : base(nameSpace)
        {
        }
        
        /// <summary>
        /// Get the saved value and then remove it.
        /// </summary>
        internal static double GetAndDeleteMediaPosition()
        {
            double result;
            ApplicationDataContainer local = ApplicationData.Current.LocalSettings;
            // Expects SetVideoPosition to have stored a value. The boxed double is turned into
            // text and parsed back under the same culture, and removing the key afterwards lets
            // each saved position be read only once.
            result = double.Parse(local.Values[k_videoPosition].ToString());
            local.Values.Remove(k_videoPosition);
            return result;
        }
        /// <summary>
        /// Stores the raw double rather than a string, unlike the typed setters, which is why the
        /// reader goes through ToString before parsing.
        /// </summary>
        internal static void SetVideoPosition(double totalSeconds)
        {
            s_localSettings.Values[k_videoPosition] = totalSeconds;
        }

        #region IPersistentSettings Members

        public override string GetSettingsReport()
        {
            StringBuilder builder = new StringBuilder();
            builder.AppendLine("Settings:");
            builder.AppendLine();

            // Holding the lock keeps the listing from interleaving with writes made through the
            // locked setters. Each entry prints as key : value on its own line, for example
            // CoppaConsent : True.
            lock (s_syncLock)
            {
                foreach (var pair in s_localSettings.Values)
                {
                    builder.AppendFormat("{0} : {1}", pair.Key, pair.Value);
                    builder.AppendLine();
                }
            }

            return builder.ToString();
        }
        #endregion

        protected override void RemoveSetting(string keyName)
        {
            s_localSettings.Values.Remove(keyName);
        }

        protected override bool HasSetting(string propertyName)
        {
            try
            {
                lock (s_syncLock)
                {
                    // A null entry counts as absent, and any exception from the lookup is logged
                    // and also reported as absent.
                    if (s_localSettings.Values[propertyName] == null)
                    {
                        return false;
                    }

                    return true;
                }
            }
            catch (Exception e)
            {
                SafelyLogError(e);
                return false;
            }
        }

        protected override string GetString(string propertyName)
        {
            try
            {
                lock (s_syncLock)
                {
                    if (s_localSettings.Values[propertyName] == null)
                    {
                        return null;
                    }

                    return s_localSettings.Values[propertyName].ToString();
                }
            }
            catch (Exception e)
            {
                SafelyLogError(e);
                return null;
            }
        }

        protected override void SetString(string propertyName, string value)
        {
            lock (s_syncLock)
            {
                s_localSettings.Values[propertyName] = value;
            }
        }

        protected override bool GetBool(string propertyName)
        {
            try
            {
                lock (s_syncLock)
                {
                    // SetBool stores "True" or "False". bool.TryParse accepts either regardless of
                    // case, and any other text leaves parsed false.
                    object value = s_localSettings.Values[propertyName];

                    if (value == null)
                    {
                        return false;
                    }

                    bool parsed = false;
                    bool.TryParse(value.ToString(), out parsed);
                    return parsed;
                }
            }
            catch (Exception e)
            {
                SafelyLogError(e);
                return false;
            }
        }

        protected override void SetBool(string propertyName, bool value)
        {
            lock (s_syncLock)
            {
                try
                {
                    // Storing the text form keeps the container holding strings, which GetBool
                    // parses back.
                    s_localSettings.Values[propertyName] = value.ToString();
                }
                catch (Exception e)
                {
                    SafelyLogError(e);
                }
            }
        }

        protected override long GetLong(string propertyName)
        {
            try
            {
                lock (s_syncLock)
                {
                    if (s_localSettings.Values[propertyName] == null)
                    {
                        return 0;
                    }

                    // Text that isn't a valid long, or that overflows, makes Parse throw. The
                    // catch logs it and returns 0, the same as a missing key.
                    return long.Parse(s_localSettings.Values[propertyName].ToString());
                }
            }
            catch (Exception e)
            {
                SafelyLogError(e);
                return 0;
            }
        }

        protected override void SetLong(string propertyName, long value)
        {
            lock (s_syncLock)
            {
                try
                {
                    s_localSettings.Values[propertyName] = value.ToString();
                }
                catch (Exception e)
                {
                    SafelyLogError(e);
                }
            }
        }

        protected override int GetInt(string propertyName)
        {
            try
            {
                lock (s_syncLock)
                {
                    if (s_localSettings.Values[propertyName] == null)
                    {
                        return 0;
                    }

                    // Same rule as GetLong: missing, non-numeric or out-of-range text yields 0,
                    // and a parse failure is logged.
                    return int.Parse(s_localSettings.Values[propertyName].ToString());
                }
            }
            catch (Exception e)
            {
                SafelyLogError(e);
                return 0;
            }
        }

        protected override void SetInt(string propertyName, int value)
        {
            lock (s_syncLock)
            {
                try
                {
                    s_localSettings.Values[propertyName] = value.ToString();
                }
                catch (Exception e)
                {
                    SafelyLogError(e);
                }
            }
        }
    }
}
