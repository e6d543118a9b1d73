/*
 * Builds the data sent with real-time ad bid requests for one namespace. AsRealtimeAdUrlPost and
 * GetMediatorTokenV2/V3 combine the config extension, the current ordinal view count and precached
 * bid tokens; the static pre-initialization methods start from a saved super token or fixed
 * defaults, then overlay consent, user agent and config values read from local settings. The
 * ordinal count is shared state: window activation can reset it, and the token getters increment
 * it unless told not to. Parsing markup adds event IDs to a capped unblock list that
 * AreAssetsBlockedByEventId reads under the same lock, and version 2 markup hands its inner ad
 * JSON to the AdManager. Tracking and win-notification URLs are queued on the namespace's network
 * manager, and SaveMediationTokenForBeforeInitialize stores a token in local storage for the
 * pre-initialization path to read back.
 */
using System;
using System.Threading.Tasks;
using Windows.Data.Json;
using System.Collections.Generic;
using DraleRel.shared.Models.Compliance;
using DraleRel.shared.Models.SdkTokenApi;
using DraleRel.shared.Models.Storage;
using DraleRel.shared.Models.RealTimeAds;
using DraleRel.shared.Models.Network;
using DraleRel.shared.CrossCuttingConcerns;
using DraleRel.utils;
using Windows.ApplicationModel.Core;
using Windows.UI.Core;
using Windows.UI.Xaml;
using System.Collections.Concurrent;
using DraleRel.shared.Controllers._6._7.x;
using Windows.Storage;

namespace DraleRel.shared.Controllers._6._9.x
{
    /// <summary>
    /// Per-namespace controller: each instance member reaches its environment through
    /// InstanceManager.Environemnt indexed by the namespace given to the base constructor.
    /// </summary>
    class SdkTokenApiController : LoggableBase<SdkTokenApiController>, ISdkTokenApiController
    {
        // descendant set methods should use m_lockEventIdsObject
        private List<string> m_unblockedEventIds = new List<string>();
        /// <summary>
        /// Guards m_unblockedEventIds; the list is only read or changed inside lock blocks on this
        /// object, and UnblockAssetsDownloadByEventId keeps it at ten entries at most, dropping the
        /// oldest first.
        /// </summary>
        private object m_lockEventIdsObject = new object();
        /// <summary>
        /// Storage name of the last saved super token; SaveLastSuperToken writes it under the
        /// instance namespace and GetSavedSuperToken reads it under the fixed "DraleRel" namespace.
        /// </summary>
        private const string k_lastSuperTokenFilename = "lastSdkToken.txt";

        private ZentezaAdController m_sdk;
        /// <summary>
        /// Loaded from persistent settings in the constructor, replaced and persisted again by
        /// ReadConfigResponse, and kept as an empty string rather than null when a reply has none.
        /// </summary>
        private string m_realtimeAdConfigExtension = string.Empty;
        /// <summary>
        /// Passed as the default when a config reply's session object is read for its "timeout"
        /// value.
        /// </summary>
        private const int k_defaultSessionTimeout = 900; // 15 minutes as per spec
        private const int k_waitForAdLoadDelay = 300; // ms
        /// <summary>
        /// Together with k_waitForAdLoadDelay this caps the wait for an in-flight ad request during
        /// precaching at 100 × 300 ms = 30 seconds per token.
        /// </summary>
        private const int k_maxNumberOfWaitsForAdDelay = 100; // * k_waitForAdLoadDelay
        /// <summary>
        /// The only markup versions ParseAdMarkupAndDownloadAdAssets accepts; any other version is
        /// logged and rejected.
        /// </summary>
        private const int k_headerBiddingVersion1 = 1;
        private const int k_realTimeHeaderBiddingVersion2 = 2;

        private TokenApiSessionModel m_sessionModel = null;
        private OrdinalViewCountModel m_ordinalViewCountModel = null;
        private SuperTokenModel m_superTokenModel = null;

        /// <summary>
        /// Shared by all instances; GetV3MediatorTokenBeforeInitialization increments it before
        /// building each token, so its first call sends ordinal_view 1, and its value seeds each
        /// new OrdinalViewCountModel.
        /// </summary>
        private static int s_viewCountBeforeInitialization = 0;

        public SdkTokenApiController(string nameSpace) : base(nameSpace)
        {
            // An exception here is only logged; fields assigned after the failing step stay null.
            try
            {
                m_sessionModel = new TokenApiSessionModel(nameSpace);
                m_ordinalViewCountModel = new OrdinalViewCountModel(nameSpace, s_viewCountBeforeInitialization);
                m_superTokenModel =  new SuperTokenModel(nameSpace);
                m_realtimeAdConfigExtension = InstanceManager.Environemnt[m_nameSpace].PersistentSettings.ConfigExtension;
                // The activation hookup runs on the UI thread because Window.Current belongs to
                // that thread.
                MiscUtils.ExecuteActionInUIThreadAsync(InitializePlatformSpecificTokenStuff, m_log);
            }
            catch(Exception e)
            {
                m_log.Error(new object[]{e.ToString()});
            }
        }

        private const string k_precached_tokens = "precached_tokens";
        private const string k_request = "request";
        private const string k_consent = "consent";

        private void InitializePlatformSpecificTokenStuff()
        {
            // Removing before adding keeps a single subscription if this runs more than once, so
            // one activation change calls this instance's handler once.
            Window.Current.CoreWindow.Activated -= CoreWindow_Activated;
            Window.Current.CoreWindow.Activated += CoreWindow_Activated;
        }

        // Windows specific code goes here.
        private void CoreWindow_Activated(CoreWindow sender, WindowActivatedEventArgs args)
        {
            try
            {
                // Deactivation marks the start of a suspend; every other state is handled as a
                // resume, where a true result from CheckTicksOnResume resets the ordinal view
                // count.
                if(args.WindowActivationState == CoreWindowActivationState.Deactivated)
                {
                    m_sessionModel.ResetTicksOnSuspend();
                }
                else
                {
                    if(m_sessionModel.CheckTicksOnResume())
                    {
                        ResetOrdinalRequestCount();
                    }
                    // The current UTC ticks are stored on each resume, whether or not the count
                    // was reset.
                    InstanceManager.Environemnt[m_nameSpace].PersistentSettings.SdkTokenApiSuspendTimestamp = DateTime.UtcNow.Ticks;
                }
            }
            catch(Exception e)
            {
                if(m_log != null)
                {
                    m_log.Error(new object[]{e.ToString()});
                }
            }
        }

        /// <summary>
        /// A new model is built on every call, so parse results are not cached between calls.
        /// </summary>
        public AdMarkupModel ParseAdMarkup(string markupText)
        {
            AdMarkupModel adMarkupModel = new AdMarkupModel(m_nameSpace);
            return adMarkupModel.ParseAdMarkup(markupText);
        }

        /// <summary>
        /// Builds form fields for a real-time ad request: config extension, current ordinal view,
        /// user agent, then the precached tokens flattened by GetBidTokensArray. On an exception
        /// the partly filled dictionary, or null if it was never created, is returned.
        /// </summary>
        public Dictionary<string, string> AsRealtimeAdUrlPost(string targetPlacement = null)
        {
            Dictionary<string, string> dict = null;
            try
            {
                // Only read here; the count is not consumed by building this post body.
                int ordinalRequestCount = m_ordinalViewCountModel.GetOrdinalRequestCount();
                dict = new Dictionary<string, string>()

                {   // As per API Spec
                    {"request[config_extension]", m_realtimeAdConfigExtension},
                    {"request[ordinal_view]", ordinalRequestCount.ToString()}

                };
                dict.Add("request[sdk_user_agent]", InstanceManager.Environemnt[m_nameSpace].SDKUserAgent);
                GetBidTokensArray(GetAllBidTokensByPlacement(targetPlacement), dict, m_log);
                return dict;
            }
            catch (Exception e)
            {
                m_log.Error(new object[]{e.ToString()});
                return dict;
            }
        }

        /// <summary>
        /// Drains bidTokenDictionary round-robin, one token per placement per pass, into keys
        /// request[precached_tokens][0], [1], and so on. Example, with A enumerated before B:
        /// {A:[a1,a2], B:[b1]} yields 0=a1, 1=b1, 2=a2. The input is consumed: its lists are
        /// emptied and every key is removed.
        /// </summary>
        internal static void GetBidTokensArray(Dictionary<string, List<string>> bidTokenDictionary, Dictionary<string, string> dict, IDiagnosticLog log)
        {
            bool keepCollectingTokens = true;
            int tokenCount = 0;
            // A null source still adds the empty-array marker so the request carries a
            // precached_tokens field.
            if(bidTokenDictionary == null)
            {
                AddEmptyBidTokenArray(dict);
                if(log != null)
                {
                    log.Warn(new object[]{"Can't sort bid tokens from a null Dictionary!"});
                }
                return;
            }
            while(keepCollectingTokens)
            {
                // Reset on each pass and set again by any placement that yields a token, so the
                // loop ends after a pass that finds every list empty.
                keepCollectingTokens = false;
                // Empty placements are removed after the pass, outside the enumeration of Keys, so
                // later passes skip them.
                var emptyPlacements = new List<string>();
                foreach (var key in bidTokenDictionary.Keys)
                {
                    if (bidTokenDictionary[key].Count > 0)
                    {
                        // Tokens are taken from the front of each list, so the order within one
                        // placement is kept.
                        dict.Add(string.Format("request[precached_tokens][{0}]", tokenCount), bidTokenDictionary[key][0]);
                        tokenCount++;
                        bidTokenDictionary[key].RemoveAt(0);
                        keepCollectingTokens = true; // at least one placement has more tokens
                    }
                    else
                    {
                        emptyPlacements.Add(key);
                    }
                }
                foreach(var emptyPlacement in emptyPlacements)
                {
                    if(bidTokenDictionary.ContainsKey(emptyPlacement))
                    {
                        bidTokenDictionary.Remove(emptyPlacement);
                    }
                }
            }
            // Also covers a non-null dictionary whose lists were all empty from the start.
            if(tokenCount == 0)
            {
                AddEmptyBidTokenArray(dict);
                if(log != null)
                {
                    log.Warn(new object[]{"We don't have any bid tokens.  HB endpoint may return 204 if this is a precache (non-Realtime) Ad."});
                }
            }
        }

        /// <summary>
        /// Added only when no numbered token key was written, so the two forms never appear
        /// together in one request.
        /// </summary>
        private static void AddEmptyBidTokenArray(Dictionary<string, string> dict)
        {
            // the network layer expects nested objects like this: [foo][bar][baz]
            // best way to make it send an empty array in our HTTP POST message:
            dict.Add("request[precached_tokens]", "[]");
        }

        /// <summary>
        /// Post body holding only the config extension under an ext key; null is returned only if
        /// building the dictionary throws.
        /// </summary>
        public Dictionary<string, string> AsUrlPost()
        {
            try
            {
                var postDict = new Dictionary<string, string>()
                {  // As per API Spec
                    {"ext[s(config_extension)]", m_realtimeAdConfigExtension}
                };
                return postDict;
            }
            catch(Exception e)
            {
                m_log.Error(new object[]{e.ToString()});
                return null;
            }
        }

        /// <summary>
        /// Delegates to SuperTokenModel with the current ordinal view; the count is incremented
        /// after the token is built, so the token carries the value from before the increment.
        /// Setting dontIncrementOrdinal reads a token without consuming a view.
        /// </summary>
        public string GetMediatorTokenV2(string placement = null, long maxSuperTokenSize = 0, bool dontIncrementOrdinal = false)
        {
            string returnValue = m_superTokenModel.GetMediatorToken(placement, maxSuperTokenSize, m_ordinalViewCountModel.GetOrdinalRequestCount());
            if (!dontIncrementOrdinal)
            {
                m_ordinalViewCountModel.IncrementOrdinalRequestCount();
            }
            return returnValue;
        }

        /// <summary>
        /// Builds the real-time request JSON and encodes it as a super token, dropping the last
        /// precached bid token and rebuilding while the result exceeds maxSuperTokenSize. Example:
        /// three tokens and an oversized result retry with two, then one; if the one-token version
        /// is still too large it returns an empty string without incrementing the ordinal.
        /// </summary>
        public string GetMediatorTokenV3(string placement = null, long maxSuperTokenSize = 0, bool dontIncrementOrdinal = false)
        {
            var jsonString = RealTimeAdsJson.GetRealTimeJsonRequest(m_nameSpace, placement);
            var superToken = RealTimeAdsSuperToken.GetSuperToken(jsonString);
            // A zero or negative limit disables trimming entirely.
            if(maxSuperTokenSize > 0)
            {
                while(superToken.Length > maxSuperTokenSize)
                {
                    // The JSON is reparsed on each pass, but jsonString is replaced by the trimmed
                    // text at the end, so removals accumulate.
                    JsonObject errorData = JsonValue.Parse(jsonString).GetObject();
                    JsonArray bidTokens = errorData[k_request].GetObject()[k_precached_tokens].GetArray();
                    int numberOfTokens = bidTokens.Count;
                    if(numberOfTokens <= 1)
                    {
                        m_log.Error(new object[]{"Mediator Token is too big, and getting rid of bid tokens won't help."});
                        return string.Empty;
                    }
                    // Tokens are dropped from the end, so the earliest ones are kept longest.
                    bidTokens.RemoveAt(numberOfTokens - 1);
                    jsonString = errorData.Stringify();
                    superToken = RealTimeAdsSuperToken.GetSuperToken(jsonString);
                }
            }
            if (!dontIncrementOrdinal)
            {
                m_ordinalViewCountModel.IncrementOrdinalRequestCount();
            }
            return superToken;
        }

        /// <summary>
        /// Fallback request for when no token is saved: fixed default consent values merged with
        /// DeviceInfo data, then an empty config extension, ordinal view 1 and an empty token
        /// array. Returns plain JSON, not an encoded super token; any exception yields an empty
        /// string.
        /// </summary>
        public static string GetMediatorTokenV3BeforeFirstInitialization()
        {
            try
            {
                var consentMap = new Dictionary<string, string>()
                {
                    {"consent[ccpa][status]", "opted_in"},
                    {"consent[gdpr][status]", "unknown"},
                    {"consent[gdpr][source]", "publisher"},
                    {"consent[gdpr][s(message_version)]", string.Empty},
                    {"consent[gdpr][timestamp]", "0"}
                };
                var configDictionary = DeviceInfo.AsRealtimeAdUrlPost2(true);
                // The request fields are set by indexer after the merge, so they hold these values
                // whatever the device data contained.
                MiscUtils.Merge(consentMap, configDictionary);
                consentMap["request[config_extension]"] = string.Empty;
                consentMap["request[ordinal_view]"] = 1.ToString();
                consentMap["request[precached_tokens]"] = "[]";
                return JsonUtils.DictionaryToJson(consentMap, false).Stringify();
            }
            catch(Exception)
            {
            }
            return string.Empty;
        }

        /// <summary>
        /// Starts from the saved super token decoded back to JSON, or from the fallback request
        /// when nothing is saved, sets ordinal_view from the static counter, optionally empties the
        /// bid tokens, overlays current settings and re-encodes. Each Update step swallows its own
        /// errors, so a missing section leaves that part unchanged; any other failure returns an
        /// empty string.
        /// </summary>
        public static async Task<string> GetV3MediatorTokenBeforeInitialization(long maxSuperTokenSize, bool removeOldBidTokens = false)
        {
            try
            {
                // Incremented before anything can fail, so a failed call still consumes a view
                // number.
                ++s_viewCountBeforeInitialization;
                var savedSuperToken = await GetSavedSuperToken();
                string json;
                if (string.IsNullOrWhiteSpace(savedSuperToken))
                {
                    json = GetMediatorTokenV3BeforeFirstInitialization();
                }
                else
                {
                    json = RealTimeAdsSuperToken.DecodeSuperTokenIntoString(savedSuperToken);
                }
                JsonValue parsedToken = null;
                // Saved content that does not decode to valid JSON returns an empty string instead
                // of falling back to the defaults.
                if(!JsonValue.TryParse(json, out parsedToken))
                {
                    return string.Empty;
                }
                var jsonObject = parsedToken.GetObject();
                var request = jsonObject[k_request].GetObject();
                // Overrides the saved or default ordinal, so a count stored in an old token is not
                // reused.
                request.SetNamedValue("ordinal_view", JsonValue.CreateNumberValue(s_viewCountBeforeInitialization));
                if (removeOldBidTokens)
                {
                    var preCachedTokensArray = request[k_precached_tokens].GetArray();
                    preCachedTokensArray.Clear();
                }
                // Applied on top of the saved JSON so settings changed since the token was saved
                // are sent; a setting that is absent leaves the saved value.
                UpdateGDPR(jsonObject);
                UpdateCCPA(jsonObject);
                UpdateCOPPA(jsonObject);
                UpdateUserAgent(jsonObject);
                UpdateConfigExtension(jsonObject);
                UpdateMsaid(jsonObject);
                return RealTimeAdsSuperToken.GetSuperToken(jsonObject.Stringify());
            }
            catch(Exception)
            {
            }
            return string.Empty;
        }

        /// <summary>
        /// Adds an empty msaid only when the key is absent; an existing value is kept, and a
        /// missing device object ends the method silently.
        /// </summary>
        private static void UpdateMsaid(JsonObject data)
        {
            try
            {
                var device = data["device"].GetObject();
                IJsonValue v;
                if(!device.TryGetValue("msaid", out v))
                {
                    device.SetNamedValue("msaid", JsonValue.CreateStringValue(string.Empty));
                }
            }
            catch(Exception)
            {
            }
        }

        /// <summary>
        /// Replaces sdk_user_agent with the value NetworkHeaders builds at call time, so a saved
        /// token never keeps an old agent string.
        /// </summary>
        private static void UpdateUserAgent(JsonObject data)
        {
            try
            {
                var request = data[k_request].GetObject();
                request.SetNamedValue("sdk_user_agent", JsonValue.CreateStringValue(NetworkHeaders.SDKUserAgent(string.Empty)));
            }
            catch(Exception)
            {
            }
        }
        /// <summary>
        /// Copies stored GDPR consent into consent.gdpr. Nothing changes when the setting is
        /// absent, blank or parses to Corrupted; otherwise status is set, and source, timestamp and
        /// message_version follow only when their own settings exist. An unparsable value throws
        /// into the empty catch, so fields already set stay and later ones are skipped.
        /// </summary>
        private static void UpdateGDPR(JsonObject data)
        {
            try
            {
                var consent = data[k_consent].GetObject();
                var gdpr = consent["gdpr"].GetObject();
                var localSettings = ApplicationData.Current.LocalSettings;
                if(localSettings.Values["GdprConsent"] == null)
                {
                    return; // nothing to do
                }
                var gdprConsentOptionsString = localSettings.Values["GdprConsent"].ToString();
                if(string.IsNullOrWhiteSpace(gdprConsentOptionsString))
                {
                    return; // nothing to do
                }
                // Enum.Parse accepts the member name or its numeric text; any other value throws
                // before the gdpr object is touched.
                var gdprConsentOptions = (ZentezaConsentStatusInternal)Enum.Parse(typeof(ZentezaConsentStatusInternal), gdprConsentOptionsString);
                if(gdprConsentOptions != ZentezaConsentStatusInternal.Corrupted)
                {
                    var gdprStateInServerSideFormat = GdprManager.GetGdprConsentStatusInServerFormat(gdprConsentOptions);
                    gdpr.SetNamedValue("status", JsonValue.CreateStringValue(gdprStateInServerSideFormat));
                    if(localSettings.Values["GdprSource"] != null)
                    {
                        gdprConsentOptionsString = localSettings.Values["GdprSource"].ToString();
                        var source = (GdprConsentSourceKind) Enum.Parse(typeof(GdprConsentSourceKind), gdprConsentOptionsString);
                        // Only ZentezaModal maps to zenteza_modal; every other parsed source kind is
                        // sent as publisher.
                        if(source == GdprConsentSourceKind.ZentezaModal)
                        {
                            gdpr.SetNamedValue("source", JsonValue.CreateStringValue("zenteza_modal"));
                        }
                        else
                        {
                            gdpr.SetNamedValue("source", JsonValue.CreateStringValue("publisher"));
                        }
                    }
                    if(localSettings.Values["GdprConsentTimestamp"] != null)
                    {
                        gdprConsentOptionsString = localSettings.Values["GdprConsentTimestamp"].ToString();
                        // Stored as text and sent as a JSON number; non-numeric text makes
                        // long.Parse throw, which also skips message_version.
                        gdpr.SetNamedValue("timestamp", JsonValue.CreateNumberValue(long.Parse(gdprConsentOptionsString)));
                    }
                    if(localSettings.Values["GdprConsentMessageVersion"] != null)
                    {
                        gdprConsentOptionsString = localSettings.Values["GdprConsentMessageVersion"].ToString();
                        gdpr.SetNamedValue("message_version", JsonValue.CreateStringValue(gdprConsentOptionsString));
                    }
                }
            }
            catch(Exception)
            {
            }
        }
        /// <summary>
        /// Sets consent.ccpa.status from stored CCPA consent: OptedOut maps to the server opted-out
        /// value and any other parsed status to opted-in. Missing or blank settings leave the
        /// existing status; a missing ccpa object or unparsable value ends the method in the empty
        /// catch.
        /// </summary>
        private static void UpdateCCPA(JsonObject data)
        {
            try
            {
                var consent = data[k_consent].GetObject();
                var ccpa = consent["ccpa"].GetObject();
                var localSettings = ApplicationData.Current.LocalSettings;
                if(localSettings.Values["CcpaConsent"] == null)
                {
                    return; // nothing to do
                }
                var ccpaConsentOptionsString = localSettings.Values["CcpaConsent"].ToString();
                if(string.IsNullOrWhiteSpace(ccpaConsentOptionsString))
                {
                    return; // nothing to do
                }
                if(((CcpaConsentStatusInternal)Enum.Parse(typeof(CcpaConsentStatusInternal), ccpaConsentOptionsString.ToString())) == CcpaConsentStatusInternal.OptedOut)
                {
                    ccpa.SetNamedValue("status", JsonValue.CreateStringValue(CcpaController.k_serverOptedOut));
                }
                else
                {
                    ccpa.SetNamedValue("status", JsonValue.CreateStringValue(CcpaController.k_serverOptedIn));
                }
            }
            catch(Exception)
            {
            }
        }
        /// <summary>
        /// Unlike the GDPR and CCPA steps, this creates consent.coppa when it is missing, since the
        /// fallback request built before first initialization has no coppa entry.
        /// </summary>
        private static void UpdateCOPPA(JsonObject data)
        {
            try
            {
                var consent = data[k_consent].GetObject();
                var localSettings = ApplicationData.Current.LocalSettings;
                if(localSettings.Values["CoppaConsent"] == null)
                {
                    return; // nothing to do
                }
                var coppaConsentOptionsString = localSettings.Values["CoppaConsent"].ToString();
                if(string.IsNullOrWhiteSpace(coppaConsentOptionsString))
                {
                    return; // nothing to do
                }
                if(!consent.ContainsKey("coppa"))
                {
                    consent.SetNamedValue("coppa", new JsonObject());
                }
                // bool.Parse accepts only true or false in any letter case; other text throws into
                // the empty catch, leaving a newly created coppa object empty.
                consent["coppa"].GetObject().SetNamedValue("is_coppa", JsonValue.CreateBooleanValue(bool.Parse(coppaConsentOptionsString)));
            }
            catch (Exception)
            {

            }
        }

        /// <summary>
        /// Writes the stored configExtension into request.config_extension, turning a blank value
        /// into an empty string; when the setting is absent the JSON keeps its current value, such
        /// as the fallback's empty string.
        /// </summary>
        private static void UpdateConfigExtension(JsonObject data)
        {
            try
            {
                var request = data[k_request].GetObject();
                var localSettings = ApplicationData.Current.LocalSettings;
                if(localSettings.Values["configExtension"] == null)
                {
                    return; // nothing to do
                }
                var configExtension = localSettings.Values["configExtension"].ToString();
                if(string.IsNullOrWhiteSpace(configExtension))
                {
                    configExtension = string.Empty;
                }
                request.SetNamedValue("config_extension", JsonValue.CreateStringValue(configExtension));
            }
            catch(Exception)
            {
            }
        }

        internal int GetOrdinalRequestCount()
        {
            return m_ordinalViewCountModel.GetOrdinalRequestCount();
        }

        /// <summary>
        /// Exceptions from the model are logged here, not passed to the caller.
        /// </summary>
        public void ResetOrdinalRequestCount()
        {
            try
            {
                m_ordinalViewCountModel.ResetOrdinalRequestCount();
            }
            catch(Exception e)
            {
                m_log.Error(new object[]{e.ToString()});
            }
        }

        /// <summary>
        /// Unlike ResetOrdinalRequestCount, exceptions from the model reach the caller.
        /// </summary>
        internal void IncrementOrdinalRequestCount()
        {
            m_ordinalViewCountModel.IncrementOrdinalRequestCount();
        }

        /// <summary>
        /// On an exception an empty dictionary is returned, so GetBidTokensArray gets non-null
        /// input and writes the empty-array marker.
        /// </summary>
        public Dictionary<string, List<string>> GetAllBidTokensByPlacement(string targetPlacement = null)
        {
            var bidTokenDictionary = new Dictionary<string, List<string>>();
            try
            {
                return m_superTokenModel.GetAllBidTokensByPlacement(targetPlacement);
            }
            catch (Exception e)
            {
                m_log.Error(new object[]{e.ToString()});
            }
            return bidTokenDictionary;
        }

        /// <summary>
        /// Keeps the passed controller and applies the config reply through ReadConfigResponse;
        /// errors are logged rather than thrown.
        /// </summary>
        public void UpdateAfterConfigResponse(SharedConfig nc, ZentezaAdController sdk, JsonObject reply, JsonObject endpoints)
        {
            try
            {
                m_sdk = sdk;
                ReadConfigResponse(nc, reply, endpoints);
            }
            catch(Exception e)
            {
                m_log.Error(new object[]{e.ToString()});
            }
        }

        private void ReadConfigResponse(SharedConfig nc, JsonObject reply, JsonObject endpoints)
        {
            try
            {
                // The timeout changes only when the reply has a session object; otherwise the
                // model keeps its current value.
                var session = reply.GetNamedObject("session", null);
                if(session != null)
                {
                    m_sessionModel.SessionTimeoutInSeconds = JsonUtils.GetIntValueOrDefault(session, "timeout", k_defaultSessionTimeout, m_log);
                }

                // Overwritten whenever the reply is read: a missing or blank value becomes an
                // empty string, and that is persisted for the next constructor to load.
                m_realtimeAdConfigExtension = JsonUtils.GetStringValue(reply, "config_extension", m_log);
                if(string.IsNullOrWhiteSpace(m_realtimeAdConfigExtension))
                {
                    m_realtimeAdConfigExtension = string.Empty;
                }
                InstanceManager.Environemnt[m_nameSpace].PersistentSettings.ConfigExtension = m_realtimeAdConfigExtension;
            }
            catch(Exception e)
            {
                m_log.Error(new object[]{e.ToString()});
            }
        }

        /// <summary>
        /// Assets count as blocked until their event ID is in the unblock list, and an exception
        /// reports not blocked. Because the list keeps ten IDs, an ID unblocked earlier reads as
        /// blocked again once ten newer IDs have been added.
        /// </summary>
        public bool AreAssetsBlockedByEventId(string eventId)
        {
            try
            {
                lock(m_lockEventIdsObject)
                {
                    return !m_unblockedEventIds.Contains(eventId);
                }
            }
            catch(Exception e)
            {
                m_log.Error(new object[]{e.ToString()});
                return false;
            }
        }

        /// <summary>
        /// Validates the markup, then unblocks asset downloads by event ID. Version 1 succeeds if
        /// its event ID is now or was already unblocked; version 2 also unblocks the ad's ID, but
        /// its result depends only on building an ad bundle from the embedded ad JSON.
        /// </summary>
        public bool ParseAdMarkupAndDownloadAdAssets(string placement, AdManager adManager, string headerBiddingMarkup)
        {
            try
            {
                AdMarkupModel adMarkupModel = ParseAdMarkup(headerBiddingMarkup);
                if(!adMarkupModel.VerifyMarkupIsGood())
                {
                    m_log.Error(new object[]{string.Format("Couldn't verify markup, so couldn't download assets. {0} {1}", placement, headerBiddingMarkup)});
                    return false;
                }
                if(adMarkupModel.Version == k_headerBiddingVersion1)
                {
                    var result = UnblockAssetsDownloadByEventId(adMarkupModel.EventId);
                    if(!result)
                    {
                        m_log.Error(new object[]{string.Format("Couldn't unblock HB Ad by Event ID {0} {1} {2}", adMarkupModel.EventId, placement, headerBiddingMarkup)});
                    }
                    return result;
                }
                if(adMarkupModel.Version == k_realTimeHeaderBiddingVersion2)
                {
                    // The unblock result is ignored here; a null ID from GetEventIdFromAdMarkup
                    // fails the blank check inside and is not added.
                    UnblockAssetsDownloadByEventId(GetEventIdFromAdMarkup(headerBiddingMarkup));
                    var result = PretendAdMarkupIsAnAdsResponse(placement, adManager, headerBiddingMarkup);
                    if(!result)
                    {
                        m_log.Error(new object[]{string.Format("Realtime Markup was bad! {0} {1}", placement, headerBiddingMarkup)});
                    }
                    return result;
                }
                m_log.Error(new object[]{"Bad Ad Markup Version!"});
                return false;
            }
            catch(Exception e)
            {
                m_log.Error(new object[]{e.ToString()});
                return false;
            }
        }

        /// <summary>
        /// Version 2 markup carries its ID as the "id" field of the ad_markup object in the decoded
        /// real-time payload, and null is returned when that object can't be extracted; other
        /// versions use the parsed EventId.
        /// </summary>
        public string GetEventIdFromAdMarkup(string adMarkup)
        {
            var adMarkupModel = InstanceManager.Environemnt[m_nameSpace].SdkTokenApiController.ParseAdMarkup(adMarkup);
            if(adMarkupModel.Version == k_realTimeHeaderBiddingVersion2)
            {// Realtime format doesn't have eventId in markup_v*.markupResponse.headerBiddingMarkup
                var adJson = GetAdJsonFromAdMarkup(adMarkup);
                if(adJson == null)
                {
                    return null;
                }
                return adJson["id"].GetString();
            }
            else
            {
                return adMarkupModel.EventId;
            }
        }

        /// <summary>
        /// Decodes the real-time markup, then takes ads[0].ad_markup; a failed step such as an
        /// empty ads array or a missing key is logged and returns null.
        /// </summary>
        private JsonObject GetAdJsonFromAdMarkup(string headerBiddingMarkup)
        {
            try
            {
                var admRealtime = AdmForRealTimeAd.GetStringFromAdmRealTime(headerBiddingMarkup);
                JsonValue json = null;
                if(!JsonValue.TryParse(admRealtime, out json))
                {                
                    m_log.Error(new object[]{"Can't convert Realtime Ad Markup into JSON!"});
                    return null;
                }
                return json.GetObject()["ads"].GetArray()[0].GetObject()["ad_markup"].GetObject();
            }
            catch(Exception e)
            {
                m_log.Error(new object[]{e.ToString()});
                return null;
            }
        }

        /// <summary>
        /// Passes the extracted ad_markup object to the AdManager as if it came from an ad
        /// response; returns false when nothing could be extracted.
        /// </summary>
        private bool PretendAdMarkupIsAnAdsResponse(string placement, AdManager adManager, string headerBiddingMarkup)
        {
            var adJson = GetAdJsonFromAdMarkup(headerBiddingMarkup);
            if(adJson == null)
            {
                return false;
            }
            return adManager.CreateRealtimeHeaderBiddingAdBundleFromMarkup(adJson);
        }

        /// <summary>
        /// Adds a non-blank ID not yet present, trims the list to its ten newest entries and
        /// returns true. For a repeated ID it returns true because the list still contains it;
        /// blank IDs give false since they are never added.
        /// </summary>
        private bool UnblockAssetsDownloadByEventId(string eventId)
        {
            try
            {
                lock(m_lockEventIdsObject)
                {
                    if(!string.IsNullOrWhiteSpace(eventId) && !m_unblockedEventIds.Contains(eventId))
                    {
                        m_unblockedEventIds.Add(eventId);
                        // Example: adding an eleventh ID removes index 0, the oldest, leaving ten.
                        while(m_unblockedEventIds.Count > 10)
                        {
                            m_unblockedEventIds.RemoveAt(0);
                        }
                        return true;
                    }
                    return m_unblockedEventIds.Contains(eventId);
                }
            }
            catch(Exception e)
            {
                m_log.Error(new object[]{e.ToString()});
                return false;
            }
        }

        /// <summary>
        /// Queues each URL as its own request in the namespace's tracking group with critical retry
        /// settings, awaiting each enqueue in order. Returns false for a null or empty list, and
        /// also when an exception occurs after some URLs were already queued.
        /// </summary>
        public async Task<bool> FireTrackingUrls(List<string> trackingUrls)
        {
            try
            {
                if(trackingUrls == null)
                {
                    m_log.Error(new object[]{"No Mediator Tracking urls to fire."});
                    return false;
                }
                foreach(var url in trackingUrls)
                {
                    var reqCore = InstanceManager.Environemnt[m_nameSpace];
                    var req = reqCore.SetDefaultUserAgent(reqCore.NetworkRequest);
                    req.Group = string.Concat(m_nameSpace, Constants.SdkTpat);
                    req.RetryCount = InstanceManager.Environemnt[m_nameSpace].RetryAttemptCritical;
                    req.RetryPeriod = InstanceManager.Environemnt[m_nameSpace].DelayForSoftError;
                    req.Url = url;
                    await reqCore.NetworkManager.AddRequestAsync(req, true);
                }
                return trackingUrls.Count > 0;
            }
            catch(Exception e)
            {
                m_log.Error(new object[]{e.ToString()});
                return false;
            }
        }

        /// <summary>
        /// Reads notification URLs from the ad's stored request JSON and queues them on a
        /// background task that is not awaited, so this returns before any request is queued and
        /// errors inside the task are only logged there.
        /// </summary>
        public void FireWinNotification(AdBundle ad)
        {
            try
            {
                var json = JsonValue.Parse(ad.RequestAd).GetObject();
                var urls = new List<string>();
                if(json.ContainsKey("notification"))
                {
                    urls = JsonUtils.ExtractUrlsFromJsonArrayIntoList(json["notification"]);
                    if (urls.Count > 0)
                    {
                        var task = Task.Run(async () =>
                        {
                            try
                            {
                                foreach (var url in urls)
                                {
                                    IEnvironment env = InstanceManager.Environemnt[m_nameSpace];
                                    NetworkRequest request = env.SetDefaultUserAgent(env.NetworkRequest);
                                    request.Url = url;
                                    request.Group = string.Format("{0}{1}", m_nameSpace, Constants.SdkTpat);
                                    request.RetryCount = InstanceManager.Environemnt[m_nameSpace].RetryAttemptCritical;
                                    request.RetryPeriod = InstanceManager.Environemnt[m_nameSpace].DelayForSoftError;
                                    await InstanceManager.Environemnt[m_nameSpace].NetworkManager.AddRequestAsync(request, false);
                                    m_log.Info(new object[]{string.Format("Fired Win Notification {0}", url)});
                                }
                            }
                            catch (Exception e)
                            {
                                m_log.Error(new object[] { e.ToString() });
                            }
                        });
                    }
                }
            }
            catch (Exception e)
            {
                m_log.Exception(e);
            }
        }

        /// <summary>
        /// For each header-bidding placement, triggers up to MaxHbCache ad loads in sequence.
        /// Before each load it waits while the placement's ad request is active, pinging the bundle
        /// every 300 ms for at most 100 tries, and stops that placement early when its AdManager is
        /// missing or sleeping.
        /// </summary>
        public async Task PreCacheHBBidTokensAfterInitialization(
            ZentezaAdController zentezaAd,
            Placement[] placements)
        {
            try
            {
                var adManagers = InstanceManager.Environemnt[m_nameSpace].AdManagers;
                var networkManager = InstanceManager.Environemnt[m_nameSpace].NetworkManager;
                // iterate through all placements
                if(placements != null)
                {
                    int numPlacements = placements.Length;
                    for(int i = 0; i < numPlacements; ++i)
                    {
                        // Placements without header bidding get no precache loads.
                        if(!placements[i].IsHeaderBidding)
                        {
                            continue;
                        }
                        // ask for bid token as many times as the cache size of header bidding ads.
                        for(int tokenIndex = 0; tokenIndex < placements[i].MaxHbCache; ++tokenIndex)
                        {
                            string referenceId = placements[i].referenceId;
                            // A missing AdManager ends only this placement's loop; the outer loop
                            // continues with the next placement.
                            if(!adManagers.ContainsKey(referenceId))
                            {
                                m_log.Error(new object[]{
                                    string.Format("Header bidding can't get bid token because AdManager doesn't exist for {0}",
                                        referenceId)
                                });
                                break;
                            }
                            // wait for the ad to be completely loaded
                            int waitedAttempts = 0;
                            // The loop ends when no request for this placement is active, after
                            // the wait cap, or when the manager goes to sleep.
                            while(networkManager.FindActiveRequestsByCidsAsync(adManagers[referenceId].nsRequestAd, null, null).GetAwaiter().GetResult().Count > 0
                                && waitedAttempts < k_maxNumberOfWaitsForAdDelay // if ad has been fetching for more than 30 seconds, just bail out
                            ) 
                            {
                                if(adManagers[referenceId].IsSleeping())
                                {
                                    break;
                                }
                                await adManagers[referenceId].PingBundleSynchronously();
                                await Task.Delay(k_waitForAdLoadDelay);
                                ++waitedAttempts;
                            }
                            // Checked again because the wait loop can exit on a sleep; break ends
                            // this placement's loads and moves on to the next placement.
                            if(adManagers[referenceId].IsSleeping())
                            {
                                m_log.Warn(new object[]{
                                    string.Format("HB Placement {0} is sleeping;  we can't precache {1} Ads",
                                        referenceId, placements[i].MaxHbCache)
                                });
                                break;
                            }
                            // Only the first pass pings here; later passes already pinged right
                            // after the previous load.
                            if(tokenIndex == 0)
                            {
                                await adManagers[referenceId].PingBundleSynchronously();
                            }
                            zentezaAd.InternalLoadAd(referenceId, null, dontPing: true);
                            await adManagers[referenceId].PingBundleSynchronously();
                            referenceId = null;
                        }
                    }
                }
                adManagers = null;
                networkManager = null;
            }
            catch(Exception e)
            {
                m_log.Error(new object[]{e.ToString()});
            }
        }

        /// <summary>
        /// Replaces any earlier content under the instance namespace; a blank token is logged and
        /// refused with false.
        /// </summary>
        private async Task<bool> SaveLastSuperToken(string superToken)
        {
            try
            {
                if(string.IsNullOrWhiteSpace(superToken))
                {
                    m_log.Error(new object[]{"We don't have a supertoken yet, so we can't save it."});
                    return false;
                }
                var file = await LocalStorage.CreateOrOpenFile(m_nameSpace, k_lastSuperTokenFilename);
                await file.OverwriteFile(superToken);
                return true;
            }
            catch(Exception e)
            {
                m_log.Error(new object[]{e.ToString()});
                return false;
            }
        }

        /// <summary>
        /// No try here: errors propagate to GetV3MediatorTokenBeforeInitialization, whose catch
        /// turns them into an empty string.
        /// </summary>
        private static async Task<string> GetSavedSuperToken()
        {
            var file = await LocalStorage.CreateOrOpenFile("DraleRel", k_lastSuperTokenFilename);
            var content = await file.ReadContents();
            return content;
        }

        /// <summary>
        /// Builds a V3 token with no size limit and without consuming an ordinal view, then saves
        /// it for the pre-initialization path. The save result is not checked, so true comes back
        /// unless an exception escapes.
        /// </summary>
        public async Task<bool> SaveMediationTokenForBeforeInitialize()
        {
            try
            {
                var beforeInitToken = GetMediatorTokenV3(null, 0, true);
                await SaveLastSuperToken(beforeInitToken);
                return true;
            }
            catch(Exception e)
            {
                m_log.Exception(e);
                return false;
            }
        }
    }
}
