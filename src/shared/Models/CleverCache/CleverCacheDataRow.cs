/*
 * Holds the metadata of one cached download as a data-contract record: source address, hashes,
 * file names, server freshness values, use and creation times, and a deletion flag. GetIndex turns
 * a column name into a one-element array holding that property passed through
 * MiscUtils.ToPrimitiveType. GetPrimaryKey passes Url through the same call. The string
 * constructor rejects a blank address, while the parameterless one leaves every property at its
 * default.
 */
using System;
using System.Runtime.Serialization;
using DraleRel.utils;

namespace DraleRel.shared.Models.CleverCache
{
    /// <summary>
    /// Only properties marked DataMember are written by a data-contract serializer, so a new
    /// property without the attribute is not stored.
    /// </summary>
    [DataContract]
    class CleverCacheDataRow : DBEntity
    {
        /// <summary>
        /// The url that we need to fetch to get that exact file.
        /// </summary>
        [DataMember]
        public string Url { get; set; }

        /// <summary>
        /// An md5 hashed version of Url for quick lookup comparisons in the DB
        /// </summary>
        [DataMember]
        public string HashOfUrl { get; set; }


        /// <summary>
        /// An md5 hashed version of the file on disk to compare to the server so
        /// we don't have to re-fetch and use disk space we don't have to.
        /// </summary>
        [DataMember]
        public string HashOfFile { get; set; }

        /// <summary>
        /// The cache file name this URL is listed under.
        /// </summary>
        [DataMember]
        public string CacheFileName { get; set; }

        /// <summary>
        /// The current file name we think it exists on disk.
        /// </summary>
        [DataMember]
        public string LocalFileName { get; set; }

        /// <summary>
        /// The last time the file that exists on the network was modified according
        /// the web server.
        /// </summary>
        [DataMember]
        public DateTimeOffset? LastModified { get; set; }

        /// <summary>
        /// An HTTP ETag as sent by the web server
        /// </summary>
        [DataMember]
        public string ETag { get; set; }

        /// <summary>
        /// The last time we accessed our cached file
        /// </summary>
        [DataMember]
        public DateTime LastUsed { get; set; }

        /// <summary>
        /// When this record was created in the DB
        /// </summary>
        [DataMember]
        public DateTime DateCreated { get; set; }

        /// <summary>
        /// When this record gets ready to be deleted, cache janitor comes to clean it up
        /// </summary>
        [DataMember]
        public bool ReadyForDeletion { get; set; }

        /// <summary>
        /// Basic GetIndex generator enables auto-query
        /// </summary>
        /// <param name="name">Key to search on</param>
        /// <returns>An object array that can be used in a query.</returns>
        public object[] GetIndex(string name)
        {
            // The name match is exact and case-sensitive, so "url" or "HashOfUrl" fall to the
            // default branch and throw; five columns can be queried this way.
            switch (name)
            {
                // Uses the same conversion as GetPrimaryKey, so a lookup by "Url" and a lookup by
                // key compare the same value.
                case "Url":
                    return new object[] { MiscUtils.ToPrimitiveType(this.Url) };
                case "DateCreated":
                    return new object[] { MiscUtils.ToPrimitiveType(this.DateCreated) };
                case "LastUsed":
                    return new object[] { MiscUtils.ToPrimitiveType(this.LastUsed) };
                case "CacheFileName":
                    return new object[] { MiscUtils.ToPrimitiveType(this.CacheFileName) };
                case "LocalFileName":
                    return new object[] { MiscUtils.ToPrimitiveType(this.LocalFileName) };
                default:
                    // Hashes, ETag, LastModified and ReadyForDeletion have no index here, so
                    // asking for them throws rather than returning an empty array.
                    throw new NotImplementedException("Index is not implemented");
            }
        }

        /// <summary>
        /// Some SQLite tabels need a primary key, so we impement this
        /// interface so we can grab it with GetPrimaryKey()
        /// </summary>
        public object GetPrimaryKey()
        {
            // Url is the key, so two rows for the same address share one key; a row built with the
            // parameterless constructor has a null Url here.
            return MiscUtils.ToPrimitiveType(this.Url);
        }

        /// <summary>
        /// Simple constructor takes in the URL as it's required.
        /// </summary>
        public CleverCacheDataRow(string url)
        {
            // Null, "" and whitespace such as "   " are all rejected before any property is set.
            if (string.IsNullOrWhiteSpace(url))
            {
                throw new Exception("Bad url for clever cache url.");
            }
            Url = url;
        }

        /// <summary>
        /// Default constructor for creating blank ones.
        /// </summary>
        public CleverCacheDataRow() { }
    }
}
