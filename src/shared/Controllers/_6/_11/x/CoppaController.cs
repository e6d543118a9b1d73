/*
 * Tracks two privacy settings for a namespace: a platform flag from the config reply that disables
 * the device advertising identifier, and the app-set COPPA status kept in persistent settings. The
 * identifier flag is cached in memory behind a lock and mirrored to persistent settings.
 * UpdateAfterConfigResponse returns true when that flag has just switched from off to on. The
 * COPPA status is nullable: when it is null, nothing is added to request bodies, and otherwise it
 * is sent as a True or False string. ClearOldDataAfterCoppaChange deletes cached ad bundles and
 * queued network requests.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using DraleRel.shared.CrossCuttingConcerns;

namespace DraleRel.shared.Controllers._6._11.x
{
    // This class receives values from e.g. app and from config, and updates other state in the SDK as a result
    internal class CoppaController : LoggableBase<CoppaController>, ICoppaController
    {
        private bool m_disableMsaid;
        private object m_syncObject = new object();
        private const string k_coppaKey = "user[coppa][is_coppa]";

        public CoppaController(string nameSpace) : base(nameSpace)
        {
            try
            {
                // Starts from the persisted value so the flag holds across restarts before any
                // config reply arrives. If reading fails, it stays false.
                m_disableMsaid = InstanceManager.Environemnt[m_nameSpace].PersistentSettings.PlatformDisabledMsaid;
            }
            catch (Exception e)
            {
                m_log.Error(e.ToString());
            }
        }

        public bool PlatformDisabledMsaid
        {
            get
            {
                lock (m_syncObject)
                {
                    return m_disableMsaid;
                }
            }
        }

        public bool UpdateAfterConfigResponse(Windows.Data.Json.JsonObject reply)
        {
            try
            {
                // Platform responds with "ad_id" to refer to device identifier abstraction.
                bool needToDeleteBundles = false;
                lock (m_syncObject)
                {
                    // A reply without disable_ad_id counts as disabling the identifier.
                    m_disableMsaid = JsonUtils.GetBoolValueOrDefault(reply, "disable_ad_id", true, m_log);
                    var previousValue = InstanceManager.Environemnt[m_nameSpace].PersistentSettings.PlatformDisabledMsaid;
                    InstanceManager.Environemnt[m_nameSpace].PersistentSettings.PlatformDisabledMsaid = m_disableMsaid;
                    // Only an off-to-on change gives true. A previous false with a reply of true
                    // gives true, while a previous true, or a reply of false, gives false.
                    needToDeleteBundles = m_disableMsaid && !previousValue;
                }

                return needToDeleteBundles;
            }
            catch (Exception e)
            {
                m_disableMsaid = false;
                m_log.Error(e.ToString());
                return false;
            }
        }

        internal static void SetCoppaStatus(string nameSpace, bool consent)
        {
            try
            {
                var currentValue = GetCoppaStatus(nameSpace);

                new PersistentSettings(nameSpace).CoppaConsentStatus = consent;
            }
            catch (Exception)
            { }

            return;
        }

        internal static async Task ClearOldDataAfterCoppaChange(string nameSpace)
        {
            // start delete bundle files task based on coppa value, we should do this 
            // only when coppa has changed
            try
            {
                // Errors are swallowed, so a failing deletion skips the remaining managers without
                // being logged.
                foreach (var adManager in InstanceManager.Environemnt[nameSpace].AdManagers.Values)
                {
                    await adManager.DeleteAllBundles();

                    // Erase all network requests too (and forget about logCentric too)
                    await InstanceManager.Environemnt[nameSpace].NetworkManager.Clean(false);
                }
            }
            catch (Exception)
            { }
        } 

        internal static bool? GetCoppaStatus(string nameSpace)
        {
            try
            {
                return new PersistentSettings(nameSpace).CoppaConsentStatus;
            }
            catch (Exception)
            { }

            // A read failure is reported as false rather than null, so request bodies then carry
            // the key with the value False.
            return false;
        }

        public static Dictionary<string, string> AsUrlPost(string ns)
        {
            var status = GetCoppaStatus(ns);

            if (status == null)
            {
                return new Dictionary<string, string>();
            }

            var res = new Dictionary<string, string>();
            // bool.ToString gives "True" or "False", capitalized.
            res.Add(k_coppaKey, GetCoppaStatus(ns).ToString());
            return res;
        }

        public static Dictionary<string, string> AsRealtimeAdUrlPost(string ns)
        {
            var status = GetCoppaStatus(ns);

            if (status == null)
            {
                return new Dictionary<string, string>();
            }

            var res = new Dictionary<string, string>();
            res.Add("consent[coppa][is_coppa]", GetCoppaStatus(ns).ToString());
            return res;
        }

        internal static void UpdateCoppaStatusInCaseItChanged(NetworkRequest req1, string ns, IDiagnosticLog log)
        {
            try
            {
                if (req1.Data == null)
                {
                    return;
                }

                var coppaValue = GetCoppaStatus(ns);
                // Unlike the CCPA update, this adds the key to any non-empty body even if the key
                // was absent. An empty body is left alone.
                if (coppaValue != null && req1.Data != null && req1.Data.Count > 0)
                {
                    req1.Data[k_coppaKey] = coppaValue.ToString();
                }
            }
            catch (System.Exception e)
            {
                log.Error(e.ToString());
            }
        }
    }
}
