/*
 * Describes a shared file cache that sits beside per-ad local caches. A file downloaded for an ad
 * is saved under its source URL, looked up later by that URL, and copied back into a local folder.
 * It also takes size and expiry limits from the publisher and writes its settings into a JSON
 * reply. It can remove single files or purge everything, and callers can await its pending
 * background work.
 */
namespace DraleRel.shared.Controllers
{
    using global::System;
    using global::System.Text;
    using global::System.Threading.Tasks;
    using Models.Storage;
    using Windows.Data.Json;

    internal interface ICleverCacheController
    {
        bool Enabled { get; set; }

        string ClearSharedCacheTimestamp { get; set; }

        /// <summary>
        /// Save the file from local cache to shared cache
        /// </summary>
        /// <param name="file">local copy</param>
        /// <param name="url">the URL where it is being stored use the URL so that the next time we load it we can look it up</param>
        Task SaveFileToCache(ZentezaFileHandle file, string url, DateTimeOffset? lastModifiedHeader);

        /// <summary>
        /// Check if this file is already in the cache or not
        /// </summary>
        /// <param name="url">the file we are searching for</param>
        /// <param name="ad">the ad information for logging</param>
        Task<string> CheckForFileInCache(string url, AdBundle ad, string key);

        /// <summary>
        /// Copy a file from shared cache to local cache
        /// </summary>
        /// <param name="cacheFileName">local file name</param>
        /// <param name="v">the url to look up that file</param>
        /// <param name="localCacheFolderName">for logging purposes</param>
        /// <param name="key">the event id / key identifier</param>
        /// <returns>local copy of the file</returns>
        Task<ZentezaFileHandle> CopyFileFromCache(string cacheFileName, string v, string localCacheFolderName, string key);

        /// <summary>
        /// Callers await this before relying on the cache being settled.
        /// </summary>
        Task WaitForCompletionOfAllTasks();

        /// <summary>
        /// These setters take nullable doubles, so a null passes no publisher value.
        /// </summary>
        void SetPublisherCleverCacheSize(double? zentezaCleverCacheSize);

        void SetPublisherCleverCacheExpirationInDays(double? value);

        Task FullPurge();

        void GetCleverCacheSettings(JsonObject reply);

        Task TryToRemoveBadFileFromCleverCache(string m_videoURL);

        Task TryToRemoveGoodFileFromCleverCache(string url);
    }
}
