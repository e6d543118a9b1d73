/*
 * Gathers the fixed strings and numbers shared across the ad code: version labels, tracking event
 * names, keys for ad response fields, command and parameter names, device property keys, network
 * labels, disk-space limits and storage names. Except for five static fields, every member is a
 * compile-time const. A const's value is copied into each place that reads it, so a change only
 * takes effect once that code is rebuilt. The static fields are read at run time instead. No
 * member depends on another, and nothing has to be called in any order.
 */
namespace DraleRel
{
    internal class Constants
    {
        /// <summary>
        /// All members are const or static, so an instance created here carries no state of its
        /// own.
        /// </summary>
        public Constants(){}

        internal const string DRALEREL_LONG_VERSION = "6.11.1.0";
        internal const string DRALEREL_SHORT_VERSION = "6.11.1";
        internal const string ZENTEZA_PLATFORM_VERSION = "5.10.0";

        /// <summary>
        /// Tracking event names as exact lowercase strings; TPAT_MUTE is "mute" while
        /// USER_ACTION_MUTE below is "muted", so the two are not interchangeable.
        /// </summary>
        internal const string TPAT_POSTROLL_CLICK = "postroll_click";
        internal const string TPAT_POSTROLL_VIEW = "postroll_view";
        internal const string TPAT_MUTE = "mute";
        internal const string TPAT_UNMUTE = "unmute";
        internal const string TPAT_VIDEO_CLOSE = "video_close";
        internal const string TPAT_PLAY_PERCENTAGE = "play_percentage";
        /// <summary>
        /// A composite format string: string.Format(TPAT_PLAY_FORMAT, 25) yields
        /// "play_percentage_25".
        /// </summary>
        internal const string TPAT_PLAY_FORMAT = "play_percentage_{0}";
        
        internal const string ZENTEZA_PRIVACY = "https://www.zenteza.com/privacy/";
        /// <summary>
        /// Marker texts for empty and null JSON values; unlike the consts they are static fields,
        /// read at run time and open to reassignment.
        /// </summary>
        internal static string k_emptyJsonValue = "---EMPTY---_JSON--VALUE--";
        internal static  string k_nullJsonValue = "---NULL---_JSON--VALUE--";
        /// <summary>
        /// Public and mutable: a default wait of 15 whole seconds for a web request before it is
        /// cancelled.
        /// </summary>
        public static int DefaultWebRequestCancellationInSeconds = 15;

        /// <summary>
        /// Ad type labels; the member names mix AD_ and Ad_ prefixes, so search for both spellings
        /// when looking for uses.
        /// </summary>
        internal const string AD_TYPE_LEGACY = "zenteza_local";
        internal const string Ad_TYPE_ZENTEZA_MRAID = "zenteza_mraid";
        internal const string Ad_TYPE_THIRD_PARTY_MRAID = "third_party_mraid";
        internal const string Ad_TYPE_STREAMING = "zenteza_streaming";

        internal const string TEMPLATE_TYPE_FLEXVIEW = "flexview";
        internal const string TEMPLATE_TYPE_FLEXFEED = "flexfeed";
        internal const string TEMPLATE_TYPE_MREC = "mrec";
        internal const string TEMPLATE_TYPE_BANNER = "banner";

        /// <summary>
        /// Keys for fields of an ad response; string key lookups are case-sensitive, so texts such
        /// as "templateURL" and "mraidContent" must keep their exact capitals.
        /// </summary>
        internal const string RESPONSE_ADTYPE = "adType";
        internal const string RESPONSE_TEMPLATE_TYPE = "template_type";
        internal const string RESPONSE_ID = "id";
        internal const string RESPONSE_APP_ID = "app_id";
        internal const string RESPONSE_URL = "url";
        internal const string RESPONSE_URLS = "urls";
        /// <summary>
        /// RESPONSE_POSTBUNDLE and ADPART_POSTBUNDLE share the text "postBundle", just as the
        /// TEMPLATEURL pair shares "templateURL"; they are separate constants, so editing one
        /// leaves the other unchanged.
        /// </summary>
        internal const string RESPONSE_POSTBUNDLE = "postBundle";
        internal const string RESPONSE_CAMPAIGN = "campaign";
        internal const string RESPONSE_EXPIRY = "expiry";
        internal const string RESPONSE_DATA_SCIENCE_CACHE = "data_science_cache";
        internal const string RESPONSE_MRAIDCONTENT = "mraidContent";
        internal const string RESPONSE_TEMPLATEURL = "templateURL";
        internal const string RESPONSE_TEMPLATESETTINGS = "templateSettings";
        internal const string RESPONSE_NORMALREPLACEMENTS = "normal_replacements";
        internal const string RESPONSE_CACHEABLEREPLACEMENTS = "cacheable_replacements";
        internal const string RESPONSE_EXTENSION = "extension";
        internal const string RESPONSE_CHECKPOINT = "checkpoint";
        internal const string RESPONSE_TPAT = "tpat";
        internal const string RESPONSE_SLEEP = "sleep";
        internal const string RESPONSE_SLEEPCODE = "sleepCode";
        internal const string RESPONSE_SLEEPCODE_PUBNOTFOUND = "pubNotFound";
        internal const string RESPONSE_SHOWCLOSE = "showClose";
        internal const string RESPONSE_SHOWCLOSEINCENTIVIZED = "showCloseIncentivized";
        internal const string RESPONSE_CTAOVERLAY = "cta_overlay";
        internal const string RESPONSE_CTA_ENABLED = "enabled";
        internal const string RESPONSE_CTA_CLICKAREA = "click_area";
        internal const string RESPONSE_CALLTOACTIONURL = "callToActionUrl";
        internal const string RESPONSE_CALLTOACTIONDEST = "callToActionDest";
        internal const string RESPONSE_WIN_NOTIFICATION = "notification";

        internal const string ADPART_VIDEO = "video";
        internal const string ADPART_POSTBUNDLE = "postBundle";
        internal const string ADPART_TEMPLATEURL = "templateURL";

        /// <summary>
        /// Upper-case replacement keys, unlike the camelCase response keys above.
        /// </summary>
        internal const string DESIGN_FRAMEWORK_INDEX = "DESIGN_FRAMEWORK_INDEX";
        internal const string INCENTIVIZED_TITLE = "INCENTIVIZED_TITLE_TEXT";
        internal const string INCENTIVIZED_BODY = "INCENTIVIZED_BODY_TEXT";
        internal const string INCENTIVIZED_CLOSE = "INCENTIVIZED_CLOSE_TEXT";
        internal const string INCENTIVIZED_CONTINUE = "INCENTIVIZED_CONTINUE_TEXT";

        internal const string OPTED_IN = "opted_in";
        internal const string OPTED_OUT = "opted_out";

        /// <summary>
        /// Command names, all lowercase with no separators, e.g. "setorientationproperties"; the
        /// download, close and replay entries repeat the texts of USER_ACTION_ constants below.
        /// </summary>
        internal const string API_DOWNLOAD = "download";
        internal const string API_REPLAY = "replay";
        internal const string API_PRIVACY = "privacy";
        internal const string API_CLOSE = "close";
        internal const string API_OPENPRIVACY = "openprivacy";
        internal const string API_TPAT = "tpat";
        internal const string API_OPEN = "open";
        internal const string API_SETORIENTATION = "setorientationproperties";
        internal const string API_ERROR = "error";
        internal const string API_USECUSTOMCLOSE = "usecustomclose";
        internal const string API_USECUSTOMPRIVACY = "usecustomprivacy";
        internal const string API_USERINTERFACTION = "action";
        internal const string API_ACTIONWITHVALUE = "actionwithvalue";
        internal const string API_SUCCESSFULVIEW = "successfulview";
        internal const string API_CONSENTACTION = "consentaction";

        internal const string USER_ACTION_CTA = "cta";
        internal const string USER_ACTION_DOWNLOAD = "download";
        internal const string USER_ACTION_CLOSE = "close";
        internal const string USER_ACTION_REPLAY = "replay";
        internal const string USER_ACTION_BACK = "back";
        internal const string USER_ACTION_MUTE = "muted";
        internal const string USER_ACTION_UNMUTE = "unmuted";

        internal const string MRAID_OPEN = "mraidOpen";
        internal const string MRAID_CLOSE = "mraidClose";
        internal const string MRAID_API_CLOSE = "mraidCloseByApi";

        /// <summary>
        /// Parameter values held as text; APIPARAM_TRUE and APIPARAM_FALSE are the strings "true"
        /// and "false", not booleans, so they only compare against strings.
        /// </summary>
        internal const string APIPARAM_INVISIBLE = "invisible";
        internal const string APIPARAM_VISIBLE = "visible";
        internal const string APIPARAM_GONE = "gone";
        internal const string APIPARAM_PORTARIT = "portrait";
        internal const string APIPARAM_LANDSCAPE = "landscape";
        internal const string APIPARAM_NONE = "none";
        internal const string APIPARAM_UNDEFINED = "undefined";
        internal const string APIPARAM_TRUE = "true";
        internal const string APIPARAM_FALSE = "false";

        internal const string PROPERTYKEY_OS = "os";
        internal const string PROPERTYKEY_OSVERSION = "osVersion";
        internal const string PROPERTYKEY_OSVERSION_WIN10 = "Win10";
        internal const string PROPERTYKEY_OSVERSION_WINPHONE81 = "WinPhone81";
        internal const string PROPERTYKEY_OSVERSION_WIN81 = "Win81";

        internal const string PROPERTYKEY_SCREENSIZE = "screenSize";
        internal const string PROPERTYKEY_DEFAULTPOSITION = "defaultPosition";
        internal const string PROPERTYKEY_SUPPORTS = "supports";
        internal const string PROPERTYKEY_CURRENTPOSITION = "currentPosition";
        internal const string PROPERTYKEY_VERSION = "version";
        internal const string PROPERTYKEY_MAXSIZE = "maxSize";
        internal const string PROPERTYKEY_ENABLEBACKIMMEDIATELY = "enableBackImmediately";
        internal const string PROPERTYKEY_INCENTIVIZED = "incentivized";
        internal const string PROPERTYKEY_ISVIEWABLE = "isViewable";
        internal const string PROPERTYKEY_ORIENTATIONPROPERTIES = "orientationProperties";
        internal const string PROPERTYKEY_STATE = "state";
        internal const string PROPERTYKEY_EXPANDPROPERTIES = "expandProperties";
        internal const string PROPERTYKEY_RESIZEPROPERTIES = "resizeProperties";
        internal const string PROPERTYKEY_PLACEMENTTYPE = "placementType";
        internal const string PROPERTYKEY_GDPR_CONSENT_REQUIRED = "consentRequired";
        internal const string PROPERTYKEY_GDPR_CONSENT_TITLE_TEXT = "consentTitleText";
        internal const string PROPERTYKEY_GDPR_CONSENT_BODY_TEXT = "consentBodyText";
        internal const string PROPERTYKEY_GDPR_CONSENT_ACCEPT_BUTTON_TEXT = "consentAcceptButtonText";
        internal const string PROPERTYKEY_GDPR_CONSENT_DENY_BUTTON_TEXT = "consentDenyButtonText";

        internal const string SUPPORTSKEY_INLINEVIDEO = "inlineVideo";
        internal const string SUPPORTSKEY_SMS = "sms";
        internal const string SUPPORTSKEY_STOREPICTURE = "storePicture";
        internal const string SUPPORTSKEY_CALENDAR = "calendar";
        internal const string SUPPORTSKEY_TEL = "tel";

        internal const string SIZE_X = "x";
        internal const string SIZE_Y = "y";
        internal const string SIZE_HEIGHT = "height";
        internal const string SIZE_WIDTH = "width";

        /// <summary>
        /// Header name and value for gzip; HTTP header names are case-insensitive, and "gzip" is
        /// the standard content-coding token.
        /// </summary>
        internal const string HEADER_KEY_ENCODING = "Content-Encoding";
        internal const string HEADER_ENCODING_GZIP = "gzip";

        internal const string LOCALDATA_RELATIVE_HEADER = "/relativePath/";

        /// <summary>
        /// 52428800 bytes is 50 × 1024 × 1024, i.e. 50 MiB; the two limits are equal but are
        /// separate constants, so either can change alone.
        /// </summary>
        internal const ulong MINIMUM_BYTES_FOR_INIT = 52428800;
        internal const ulong MINIMUM_BYTES_FOR_AD = 52428800;
        internal const string REQUEST_DISK_FREE_SPACE = "bytesAvailable";
        internal const string BATTERY_LEVEL = "batteryLevel";
        internal const string BATTERY_OPTIMIZATION = "isBatterySaverEnabled";
        internal const string BATTERY_STATE = "batteryState";

        /// <summary>
        /// ConnectionInfo.Type takes one of these three lowercase labels; ConnectionInfo.Detail
        /// takes UNKNOWN, WIFI or one of the cellular labels below.
        /// </summary>
        internal const string CONNECTION_TYPE_MOBILE = "mobile";
        internal const string CONNECTION_TYPE_WIFI = "wifi";
        internal const string CONNECTION_TYPE_UNKNOWN = "unknown";
        internal const string CONNECTION_UNKNOWN = "UNKNOWN";
        internal const string CONNECTION_WIFI = "WIFI";
        internal const string CONNECTION_EDGE = "EDGE";
        internal const string CONNECTION_GPRS = "GPRS";
        internal const string CONNECTION_CDMA = "CDMA";
        internal const string CONNECTION_1XRTT = "1xRTT";
        internal const string CONNECTION_3XRTT = "3xRTT";
        internal const string CONNECTION_UMB = "UMB";
        internal const string CONNECTION_EVDV = "1xEVDV";
        internal const string CONNECTION_IDEN = "IDEN";
        internal const string CONNECTION_UMTS = "UMTS";
        /// <summary>
        /// The text is "EVDO_0" even though the member name has no revision suffix.
        /// </summary>
        internal const string CONNECTION_EVDO = "EVDO_0";
        internal const string CONNECTION_EVDOA = "EVDO_A";
        internal const string CONNECTION_EVDOB = "EVDO_B";
        internal const string CONNECTION_HSDPA = "HSDPA";
        internal const string CONNECTION_HSUPA = "HSUPA";
        internal const string CONNECTION_HSPA = "HSPA";
        internal const string CONNECTION_EHRPD = "EHRPD";
        internal const string CONNECTION_HSPAP = "HSPAP";
        internal const string CONNECTION_LTE = "LTE";

        /// <summary>
        /// Result codes as plain ints: none is 0, continue 1 and close 2; they must stay distinct.
        /// </summary>
        internal const int RESULT_NONE = 0;
        internal const int RESULT_CONTINUE = 1;
        internal const int RESULT_CLOSE = 2;
        /// <summary>
        /// Same text as k_tpatNamespacePostFix, but a static field rather than a const, so it is
        /// read at run time.
        /// </summary>
        internal static string SdkTpat = "_sdk_tpat";

        internal const string TEMPLATESETTINGS_NORMAL_REPLACEMENTS_START_MUTED = "START_MUTED";

        internal const string k_jsonEmptyArray = "[]";

        internal const string k_SdkVisionDataRow = "SdkVisionDataRow";

        internal const string k_CleverCacheDataRow = "CleverCacheDataRow";

        internal const string k_NetworkRequest = "NetworkRequest";

        internal const string k_AdSession = "AdSession";

        internal const string k_AdBundle = "AdBundle";

        /// <summary>
        /// The stored text is "SessionDataRow2", which differs from the member name; anything keyed
        /// on the text must use the value, not the name.
        /// </summary>
        internal const string k_SessionDataRow = "SessionDataRow2";
        internal const string k_appDataUriPrefix = "ms-appdata:///local/";
        internal const string k_infinity = "infinity";

        /// <summary>
        /// Suffixes that all start with "_sdk_"; appended to a namespace such as "abc",
        /// k_newNamespacePostFix gives "abc_sdk_new".
        /// </summary>
        internal const string k_newNamespacePostFix = "_sdk_new";
        
        internal const string k_configNamespacePostFix = "_sdk_config";
        
        internal const string k_tpatNamespacePostFix = "_sdk_tpat";
        
        internal const string k_requestStreamingNamespacePostFix = "_sdk_request_streaming_ad";
        
        internal const string k_reportAdNamespacePostFix = "_sdk_report_ad";
        
        internal const string k_sessionStartPostFix = "_sdk_session_start";
        
        internal const string k_sessionEndPostFix = "_sdk_session_end";
        
        /// <summary>
        /// These two values also begin with "_sdk_", although their names lack PostFix.
        /// </summary>
        internal const string k_reportCacheBust = "_sdk_report_cache_bust";

        internal const string k_reportSessionData = "_sdk_report_session_data";

        /// <summary>
        /// Ends with a slash, so a relative path such as "config" can be appended to form the full
        /// address.
        /// </summary>
        internal const string k_defaultEndpoint = "https://config.ads.zenteza.com/";

        internal static  string k_badHbEventId = "4444";
    }
}
