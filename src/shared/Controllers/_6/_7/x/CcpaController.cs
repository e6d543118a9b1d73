/*
 * Stores the app's CCPA choice per namespace in persistent settings and writes it as the server's
 * opted_in or opted_out string into outgoing request bodies. Any state other than an explicit
 * opt-out, including unknown, is reported as opted in.
 */
using System;
using System.Collections.Generic;
using DraleRel.shared.CrossCuttingConcerns;

namespace DraleRel.shared.Controllers._6._7.x
{
    // This class receives values from e.g. app and from config, and updates other state in the SDK as a result
    internal class CcpaController
    {
        internal static string k_serverOptedIn = "opted_in";
        internal static string k_serverOptedOut = "opted_out";
        /// <summary>
        /// This key is used in regular request bodies, and it is the only key that
        /// UpdateCcpaStatusInCaseItChanged rewrites. The realtime ad body uses a different key.
        /// </summary>
        private const string k_ccpaKey = "user[ccpa][status]";

        public static void SetCcpaConsentStatus(string ns, ConsentOption consent)
        {
            // Any ConsentOption other than OptedOut is stored as OptedIn.
            var v = CcpaConsentStatusInternal.OptedIn;
            if(consent == ConsentOption.OptedOut)
            {
                v = CcpaConsentStatusInternal.OptedOut;
            }

            new PersistentSettings(ns).CcpaInternalConsentStatus = v;
        }

        internal static ConsentOption GetConsentStatus(string ns)
        {
            switch (new PersistentSettings(ns).CcpaInternalConsentStatus)
            {
                case CcpaConsentStatusInternal.OptedIn:
                    return ConsentOption.OptedIn;
                case CcpaConsentStatusInternal.OptedOut:
                    return ConsentOption.OptedOut;
                // An app that never set a choice is treated as opted in.
                case CcpaConsentStatusInternal.Unknown:
                    return ConsentOption.OptedIn;
            }
            return ConsentOption.OptedIn;
        }

        public static Dictionary<string, string> AsUrlPost(string ns)
        {
            var res = new Dictionary<string, string>();
            res.Add(k_ccpaKey, CcpaConsentStatusInServerFormat(ns));
            return res;
        }

        public static Dictionary<string, string> AsRealtimeAdUrlPost(string ns)
        {
            var res = new Dictionary<string, string>();
            res.Add("consent[ccpa][status]", CcpaConsentStatusInServerFormat(ns));
            return res;
        }

        private static string CcpaConsentStatusInServerFormat(string ns)
        {
            switch (GetConsentStatus(ns))
            {
                case ConsentOption.OptedIn:
                    return k_serverOptedIn;
                case ConsentOption.OptedOut:
                    return k_serverOptedOut;
            }
            return k_serverOptedIn;
        }

        internal static void UpdateCcpaStatusInCaseItChanged(NetworkRequest req1, string ns, IDiagnosticLog log)
        {
            try
            {
                if (req1.Data == null)
                {
                    return;
                }

                // Rewrites only requests that already carry the key, so a queued request built
                // before a consent change is sent with the current value. Requests without CCPA
                // data stay untouched.
                if (req1.Data.ContainsKey(k_ccpaKey))
                {
                    req1.Data[k_ccpaKey] = CcpaConsentStatusInServerFormat(ns);
                }
            }
            catch (System.Exception e)
            {
                log.Error(e.ToString());
            }
        }
    }
}
