/*
 * Holds one ad bundle as a data-contract entity: identity, ad type, part URLs and readiness maps,
 * template settings, inline MRAID markup, status and timing. The loaders fill it from a server
 * response, and the query methods then classify it by reading PartsReady, AdType and MraidContent.
 * LocalCacheFolderName builds a folder name from UniqueBundleIdentifier or AdToken. ToJsonObject
 * exports a snapshot, and GetIndex and GetPrimaryKey expose Id, Status and BestBefore as key and
 * index values.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using DraleRel.shared.CrossCuttingConcerns;
using Windows.Data.Json;
using DraleRel.utils;

namespace DraleRel
{
    [DataContract]
    internal class AdBundle : DBEntity
    {
        [DataMember]
        public String Id { get; set; }

        [DataMember]
        public String AdType { get; set; } = String.Empty;

        [DataMember]
        public String AdToken { get; set; }

        [DataMember]
        public String Campaign { get; set; }

        [DataMember]
        public Dictionary<String, String> PartsUrls { get; set; } = new Dictionary<string, string>();

        [DataMember]
        public Dictionary<String, String> PartsReady { get; set; } = new Dictionary<string, string>();

        [DataMember]
        public Dictionary<String, String> PartsMD5 { get; set; } = new Dictionary<string, string>();

        [DataMember]
        public Dictionary<String, String> TemplateSettingMap { get; set; } = new Dictionary<string, string>();

        [DataMember]
        public string MraidContent { get; set; } = String.Empty;

        /// <summary>
        /// This has no DataMember, so data-contract serialization leaves it out; each loader sets
        /// it to a fresh GUID string.
        /// </summary>
        public string UniqueBundleIdentifier { get; set; }
        public string LocalCacheFolderName
        {
            get
            {
                // A blank identifier falls back to AdToken, so bundles sharing a token and lacking
                // an identifier map to one folder.
                return String.IsNullOrWhiteSpace(UniqueBundleIdentifier) ? MiscUtils.ConvertToValidFolderName(AdToken) : MiscUtils.ConvertToValidFolderName(UniqueBundleIdentifier);
            }
        }

        [DataMember]
        public Dictionary<String, DateTimeOffset> PartsDate { get; set; } = new Dictionary<string, DateTimeOffset>();

        [DataMember]
        public AdBundleState Status { get; set; } = AdBundleState.NEW;

        /// <summary>
        /// Defaults to construction time; every loader replaces it with the response's expiry.
        /// </summary>
        [DataMember]
        public DateTime BestBefore { get; set; } = DateTime.Now;

        [DataMember]
        public DateTime ReceivedAt { get; set; } = DateTime.Now;

        [DataMember]
        public TimeSpan ReadyIn { get; set; } = TimeSpan.FromMilliseconds(0);

        [DataMember]
        public String RequestAd { get; set; }

        [DataMember]
        public string BannerSize { get; internal set; }

        [DataMember]
        public string BidToken { get; internal set; }

        [DataMember]
        public long TimeStampDelivered { get; internal set; }

        public Boolean IsVideoPartExist()
        {
            return PartsReady.ContainsKey("video");
        }

        public Boolean IsMraidAd()
        {
            return AdType == "zenteza_mraid" || AdType == "third_party_mraid";
        }

        public Boolean IsWebPartExist()
        {
            // Only PartsReady is checked, not PartsUrls, so local and template-MRAID bundles count
            // as having a web part only once postBundle or templateURL is in PartsReady;
            // third-party MRAID bundles qualify through non-empty MraidContent.
            return PartsReady.ContainsKey("postBundle") || PartsReady.ContainsKey("templateURL") || MraidContent != string.Empty;
        }

        public Boolean IsVideoPartStreaming()
        {
            // The streaming loader stores its remote URL here, giving an http or https scheme; a
            // local file path parses with the file scheme and yields false.
            if (IsVideoPartExist())
            {
                Uri uri = new Uri(PartsReady["video"]);
                return uri.Scheme == "http" || uri.Scheme == "https";
            }

            return false;
        }

        public JsonObject ToJsonObject()
        {
            var jsonObject = new JsonObject();
            jsonObject.Add("Id", JsonValue.CreateStringValue(Id));
            jsonObject.Add("AdType", JsonValue.CreateStringValue(AdType));
            jsonObject.Add("Campaign", JsonValue.CreateStringValue(Campaign));
            jsonObject.Add("LocalCacheFolderName", JsonValue.CreateStringValue(LocalCacheFolderName));
            jsonObject.Add("MraidContent", JsonValue.CreateStringValue(MraidContent));


            // RequestAd is parsed and embedded as a nested object, not as a string, so it must
            // hold the text of a JSON object.
            jsonObject.Add("RequestAd", JsonValue.Parse(RequestAd).GetObject());
            jsonObject.Add("Status", JsonValue.CreateStringValue(Status.ToString()));
            // DateTime.ToString() follows the current culture, so the exported date text differs
            // between machines.
            jsonObject.Add("BestBefore", JsonValue.CreateStringValue(BestBefore.ToString()));
            jsonObject.Add("ReceivedAt", JsonValue.CreateStringValue(ReceivedAt.ToString()));
            jsonObject.Add("ReadyIn", JsonValue.CreateStringValue(ReadyIn.ToString()));

            jsonObject.Add("PartsUrls", JsonUtils.DictionaryToJson(PartsUrls));
            jsonObject.Add("PartsReady", JsonUtils.DictionaryToJson(PartsReady));
            jsonObject.Add("PartsMD5", JsonUtils.DictionaryToJson(PartsMD5));
            jsonObject.Add("TemplateSettingMap", JsonUtils.DictionaryToJson(TemplateSettingMap));
            return jsonObject;
        }
        public object[] GetIndex(string name)
        {
            // Only State and BestBefore are indexed; any other name throws
            // NotImplementedException.
            switch (name)
            {
                case "State":
                    return new object[] { Status.ToPrimitiveType() };
                case "BestBefore":
                    return new object[] { BestBefore.ToPrimitiveType() };
                default:
                    throw new NotImplementedException("Index is not implemented");
            }
        }
        public object GetPrimaryKey()
        {
            return Id.ToPrimitiveType(); // here is primary key
        }

        internal static string GenerateUniqueIdentifier()
        {
            // Returns a new random GUID on each call, which gives each loaded bundle its own cache
            // folder even when ad tokens repeat.
            return Guid.NewGuid().ToString();
        }
    }
}
