/*
 * Keeps a per-namespace cache of downloaded files that ad placements share, tying together a purge
 * model (space and age limits), a cache folder and a database that maps each URL to its cached
 * file. The constructor starts an asynchronous initialization that completes m_ready, so callers
 * await WaitForCompletionOfAllTasks before relying on the cache. Server settings passed to
 * GetCleverCacheSettings switch the cache on or off and can order a full wipe. Lookups, saves and
 * copies check both initialization and Enabled, while clears and purges check only initialization.
 * DatabaseChanged is raised after each step that adds, removes or reads records.
 */
using Windows.Data.Json;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using DraleRel.shared.CrossCuttingConcerns;
using DraleRel.shared.Models.CleverCache;
using DraleRel.shared.Models.Storage;

namespace DraleRel.shared.Controllers
{

    class CleverCacheController : LoggableBase<CleverCacheController>, ICleverCacheController
    {
        /// <summary>
        /// Stored in the namespace's persistent settings so it survives restarts;
        /// GetCleverCacheSettings compares the stored value with the server's new one to decide
        /// whether to wipe the cache.
        /// </summary>
        public string ClearSharedCacheTimestamp
            {
                get { return InstanceManager.Environemnt[m_nameSpace].PersistentSettings.ClearSharedCacheTimestamp; }
                set { InstanceManager.Environemnt[m_nameSpace].PersistentSettings.ClearSharedCacheTimestamp = value; }
            }

        /// <summary>
        /// Starts true and is overwritten only from the server's clever_cache settings; while
        /// false, lookups, saves and copies do nothing, but clears and purges still run.
        /// </summary>
        public bool Enabled { get; set;} = true;

        private CleverCachePurgeModel m_purgeSystem;
        private CleverCacheFileSystem m_filesystem;
        private CleverCacheDatabase m_database;

        /// <summary>
        /// Completed with true when initialization succeeds and false when it fails, and never
        /// faulted, so awaiting it cannot throw.
        /// </summary>
        private TaskCompletionSource<bool> m_ready = new TaskCompletionSource<bool>();

        /// <summary>
        /// Held for the whole of SaveFileToCache so two saves cannot both find a URL missing and
        /// write duplicate files and records.
        /// </summary>
        private SemaphoreSlim m_dbLock = new SemaphoreSlim(1);

        internal event EventHandler DatabaseChanged;

        /// <summary>
        /// Set only after both the folder and the database have initialized; every public operation
        /// checks it first.
        /// </summary>
        private bool m_initialized = false;

        public CleverCacheController(string nameSpace) : base(nameSpace)
        {

            try
            {
                m_purgeSystem = new CleverCachePurgeModel(nameSpace);
                m_filesystem = new CleverCacheFileSystem(nameSpace);
                m_database = new CleverCacheDatabase(nameSpace);
                // Initialize is async void, so the constructor returns at its first await, before
                // the folder and database are ready.
                Initialize();
            }
            catch (Exception e)
            {
                m_log.Error(e.ToString());
            }
        }

        async void Initialize()
        {
            try
            {
                // Guards against a second run, which would call SetResult on the already completed
                // m_ready and throw.
                if (m_initialized)
                {
                   return;
                } 

                // The folder is set up before the database; if either throws, m_initialized stays
                // false and m_ready completes with false.
                await m_filesystem.Initialize();
                await m_database.Initialize();

                m_initialized = true;

                DatabaseChanged?.Invoke(this,EventArgs.Empty);

                m_ready.SetResult(true);
            }
            catch (Exception e)
            {
                m_ready.SetResult(false);

                m_log.Error(e.ToString());
            }
        }

        /// <summary>
        /// Checks both conditions, not stopping at the first, so both messages can be logged;
        /// returns true only when initialized and enabled.
        /// </summary>
        private bool InitializedAndEnabled(string notInitializedErrorMessage, string notEnabledErrorMessage)
        {
            bool result = true;

            if (!m_initialized) 
            {
                m_log.Error(notInitializedErrorMessage);
                result = false;
            }

            if (!Enabled) 
            {
                m_log.Info (notEnabledErrorMessage);
                result = false;
            }

            return result;
        }

        /// <summary>
        /// async void, so callers cannot await the clear this may start; failures are only logged.
        /// </summary>
        public async void GetCleverCacheSettings(JsonObject reply)
        {
            string originalClearCacheTimestamp = String.Empty;

            try
            {
                // Captured before the new server value overwrites it so the two can be compared
                // below.
                originalClearCacheTimestamp = ClearSharedCacheTimestamp;
                
                JsonObject cleverCacheJsonObject = reply.GetNamedObject("clever_cache", null);
                // When the reply has no clever_cache object, Enabled and the stored timestamp stay
                // as they were, so the comparison below sees equal values and no clear happens.
                if (cleverCacheJsonObject != null)
                {
                    Enabled = JsonUtils.GetNamedValue<bool> (cleverCacheJsonObject, "enabled");
                    
                        long clearCacheTimestamp;
                        // The value is stored as the decimal string of the long, for example 1700
                        // becomes "1700", and that string is what later replies are compared
                        // against.
                        if (JsonUtils.TryGetNamedValue<long> (cleverCacheJsonObject, "clear_shared_cache_timestamp", out clearCacheTimestamp, 0L)) {
                            string stringClearCacheTimestamp = clearCacheTimestamp.ToString();

                            if (!String.IsNullOrWhiteSpace (stringClearCacheTimestamp)) {
                                ClearSharedCacheTimestamp = stringClearCacheTimestamp;
                            } else {
                                m_log.Info ("Got an empty clear_shared_cache_timestamp value from server, ignoring.");
                            }
                        } else {
                            m_log.Info ("Got a null/missing/not long clear_shared_cache_timestamp value from server, ignoring.");
                        }
                    }
                }
            catch (Exception e)
            {
                m_log.Error(e.ToString());
            }
            
            try
            {
                // Runs in its own try so a failure while reading the settings still lets a
                // disabled cache be cleared; disabling always wipes the files and database.
                if (!Enabled || ServerAskedUsToClearCache(originalClearCacheTimestamp, ClearSharedCacheTimestamp, m_log)) 
                {
                   await ClearFilesAndDatabase ();
                }
            }
            catch (Exception e)
            {
                m_log.Error(e.ToString());
            }
        }

        /// <summary>
        /// Returns true only when a previous value exists, the new one is non-blank and the two
        /// differ. Example: stored "100", server sends 200, giving "200", so the cache is cleared;
        /// on a first run the stored value is blank, so nothing is cleared and "200" simply becomes
        /// the baseline.
        /// </summary>
        private static bool ServerAskedUsToClearCache(string originalClearCacheTimestamp, string clearSharedCacheTimestamp, IDiagnosticLog log)
        {
            try
            {
                if (String.IsNullOrWhiteSpace(originalClearCacheTimestamp))
                {
                    log.Info ("we don't have a previously stored clear_shared_cache_timestamp; we're not going to clear clever cache.");
                    return false;
                }
                
                if (String.IsNullOrWhiteSpace(clearSharedCacheTimestamp))
                {
                    log.Info ("We received a blank or missing clear_shared_cache_timestamp; we're not going to clear clever cache.");
                    return false;
                }

                // Ordinal string comparison, so the same number written differently would count as
                // a change; both sides come from long.ToString here.
                if (clearSharedCacheTimestamp.Equals (originalClearCacheTimestamp))
                {
                    log.Info ("clear_shared_cache_timestamp hasn't changed; don't clear cache");
                    return false;
                }
                
                log.Info (String.Format ("clear_shared_cache_timestamp changed from {0} to {1}; time to clear cache", originalClearCacheTimestamp, clearSharedCacheTimestamp));
                return true;

            }
            catch (Exception e)
            {
                log.Error (e.ToString());
                return false;
            }
        }

        /// <summary>
        /// Currently waits only on initialization; because m_ready is never faulted this returns
        /// once Initialize has finished, whether it succeeded or not.
        /// </summary>
        public async Task WaitForCompletionOfAllTasks()
        {
            try
            {
                List<Task> readyTasks = new List<Task>();

                readyTasks.Add(m_ready.Task);

                await Task.WhenAll(readyTasks);
            }
            catch (Exception e)
            {
                m_log.Error(e.ToString());
            }
        }

        /// <summary>
        /// Returns the cached file name for a URL only when both the database record and the file
        /// exist; disabled, uninitialized, missing or failed lookups give null.
        /// </summary>
        public async Task<string> CheckForFileInCache(string url, AdBundle ad, string key)
        {
            try
            {
                if (!InitializedAndEnabled("Can't get file from Clever Cache Path if it's not Initialized.", "Clever Cache is disabled.  Can't return any cached files.")) 
                {
                   return null;
                }

                string cacheFileName = null;

                cacheFileName = await m_database.GetCacheFilenameFromUrl(url);

                if (!String.IsNullOrWhiteSpace(cacheFileName))
                {
                    // Raised on every database hit, before the file check, so listeners see
                    // lookups as well as changes.
                    DatabaseChanged?.Invoke(this,EventArgs.Empty);

                    if (await m_filesystem.AlreadyHaveFileInCache(cacheFileName)) 
                    {
                        return cacheFileName;
                    }
                    
                    // A record whose file is gone is removed so the next lookup misses cleanly and
                    // the URL can be saved again.
                    m_log.Error(String.Format("Have file in cache db, but not on filesystem! {0}", cacheFileName));
                    await m_database.RemoveRecordFromDatabase(url);
                    DatabaseChanged?.Invoke(this,EventArgs.Empty);
                }
            }
            catch (Exception e)
            {
                m_log.Error(e.ToString());
            }

            return null;
        }

        public async Task SaveFileToCache(ZentezaFileHandle file, string url, DateTimeOffset? lastModifiedHeader)
        {
            try
            {
                // Taken before the checks so every early return still releases it in the finally
                // block.
                await m_dbLock.WaitAsync();

                if (!InitializedAndEnabled ("Can't save file to Clever Cache Path if it's not Initialized.", "Clever Cache is disabled.  Won't save file to cache.")) {
                    return;
                }

                // Files without a Last-Modified value are skipped because
                // CheckIfAssetUrlHasChangedContent compares against this stored date to detect new
                // versions.
                if (!lastModifiedHeader.HasValue)
                {
                    m_log.Error(String.Format("Not caching {0} because it doesn't have LastModified date; we don't know if this is by design or bad server config, so doing nothing", url));
                    return;
                }

                if (!String.IsNullOrWhiteSpace(await m_database.GetCacheFilenameFromUrl(url)))
                {
                    m_log.Info(String.Format("Already have {0} in cache; don't need to save.", url));
                    return;
                }

                var folderSize = await m_filesystem.GetCacheFolderSizeInBytes();

                // Converts bytes to mebibytes (1048576 = 1024 × 1024) for the purge model; for
                // example 52428800 bytes becomes 50.0. A full cache blocks the save rather than
                // purging here.
                if (!m_purgeSystem.HaveEnoughSpace((folderSize / 1048576.0)))
                {
                    m_log.Info(String.Format("Too many files already cached, unable to add more. (Current size in bytes: {0}).", folderSize));
                    return;
                }

                // Hashing the URL gives each URL a fixed file name, so the same asset saved from
                // different placements lands on one name.
                string shortFileName = CryptoUtils.GetStringSHA256(url);
                string cacheFileName = await m_filesystem.SaveToCache(file, shortFileName);
                // This file hash is stored so CopyFileFromCache can verify the cached copy when it
                // copies it out.
                string fileHash = await m_filesystem.m_cacheFolder.GetFileInFolderMD5Hash(cacheFileName);

                m_log.Info(String.Format("Save File {0} with url {1}", file.Name, url));

                var cacheRecord = new CleverCacheDataRow(url)
                {
                    CacheFileName = cacheFileName,
                    LocalFileName = file.Name,
                    HashOfUrl = shortFileName,
                    HashOfFile = fileHash,
                    DateCreated = DateTime.UtcNow,
                    LastUsed = DateTime.UtcNow,
                    LastModified = lastModifiedHeader
                    
                };

                // The file is written before its record, so a failure here leaves a file with no
                // record, which PurgeByExpiration later removes as an orphan.
                await m_database.SaveRecord(cacheRecord);

                DatabaseChanged?.Invoke(this,EventArgs.Empty);
            }
            catch (Exception e)
            {
                m_log.Error(e.ToString());
            }
            finally
            {
                try
                {
                    // Wrapped in its own try so a release failure is logged instead of replacing
                    // whatever the method already returned or threw.
                    m_dbLock.Release();
                }
                catch(Exception e)
                {
                    m_log?.Error(e.ToString());
                }
            }

        }

        /// <summary>
        /// Copies a cached file into the named placement folder, creating the folder if needed, and
        /// returns the copy, or null on failure.
        /// </summary>
        public async Task<ZentezaFileHandle> CopyFileFromCache(string cacheFileName, string url, string placementFolderName, string key)
        {
            try
            {
                if (!InitializedAndEnabled("Can't copy file from Clever Cache Path if it's not Initialized.", "Clever Cache is disabled.  Can't copy files from cache.")) 
                {
                    return null;
                }

                ZentezaFolderHandle placementFolder = await ZentezaFolderHandle.CreateFolderWithinFolderWithinZenteza(placementFolderName, m_nameSpace);

                // The record is needed for the stored file hash that CopyFromCache checks the copy
                // against.
                CleverCacheDataRow row = await m_database.GetCacheRecordFromUrl(url);

                if(row == null)
                {
                    m_log.Error("Can't copy file because we don't have a record for it.");
                    return null;
                }

                if (await m_filesystem.CopyFromCache(placementFolder, cacheFileName, row.HashOfFile))
                {
                    // The copy keeps the cache file name, so it is looked up in the placement
                    // folder under that name.
                    return await placementFolder.GetFileInFolder(cacheFileName);
                }

                return null;
            }
            catch (Exception e)
            {
                m_log.Error(e.ToString());

                return null;
            }
            finally
            {
                try
                {
                    // Runs on every exit, including early returns and errors, so each use of a
                    // cached URL triggers a background check for a newer remote version.
                    CheckIfAssetUrlHasChangedContent (url, cacheFileName);
                }
                catch (Exception all)
                {
                    m_log.Error (all.ToString());
                }
            }
        }

        /// <summary>
        /// Schedules the check on the thread pool and returns at once; the caller does not wait and
        /// exceptions are only logged inside the task.
        /// </summary>
        void CheckIfAssetUrlHasChangedContent(string url, string cacheFileName)
        {
            if (!InitializedAndEnabled("Can't check if Asset has changed if Clever Cache is not Initialized.", "Clever Cache is disabled.  Can't check for changed urls.")) 
            {
                return;
            }

           Task.Run(async ()=>
           {
                try
                {
                    var existingLastModified = await m_database.GetLastModifiedFromUrl(url);

                    // When the remote content is newer than the stored Last-Modified, the record
                    // and file are dropped so the next request downloads again; copies already
                    // placed in placement folders are left as they are.
                    if (await m_purgeSystem.CheckToSeeIfAssetUrlHasModifiedContent(url, existingLastModified))
                    {   
                        await m_database.RemoveRecordFromDatabase(url);
                        await m_filesystem.DeleteFileFromCache(cacheFileName);
                        DatabaseChanged?.Invoke(this,EventArgs.Empty);

                        m_log.Info(String.Format("Removed file {0} with url {1} from cache since there is a new version on the CDN.", cacheFileName, url));
                    }
                }
                catch (Exception e)
                {
                    m_log.Error(e.ToString());
                }
           });
        }

        /// <summary>
        /// Checks initialization only, not Enabled, because GetCleverCacheSettings calls it
        /// precisely when the cache has been disabled.
        /// </summary>
        async internal Task ClearFiles()
        {
               if (!m_initialized)
                {
                    m_log.Error("Can't Purge Clever Cache if its not Initialized.");
                    return;
                }

               await Task.Run(async ()=>
               {
                        try
                        {
                            await m_filesystem.ClearCleverCache();
                        }
                        catch (Exception e)
                        {
                            m_log.Error(e.ToString());
                        }
                    });
        }

        internal ZentezaFolderHandle GetCachePath()
        {
            try
            {
                if (!m_initialized) 
                {
                    m_log.Error("Can't get Clever Cache Path if its not Initialized.");
                    return null;
                }

                return m_filesystem.GetCachePath();
            }
            catch (Exception e)
            {
                m_log.Error(e.ToString());
            }

            return null;
        }

        /// <summary>
        /// Returns null when not initialized but an empty list when reading fails, so callers must
        /// handle both.
        /// </summary>
        internal async Task<List<CleverCacheDataRow>> GetCurrentDatabaseData()
        {
            try
            {
                if (!m_initialized) 
                {
                    m_log.Error("Can't read Database if Clever Cache is not Initialized.");
                    return null;
                }

                return await m_database.GetAllRecords();
            }
            catch (Exception e)
            {
                m_log.Error(e.ToString());
            }

            return new List<CleverCacheDataRow>();
        }

        internal void ClearDatabase()
        {

            try
            {
                if (!m_initialized) 
                {
                    m_log.Error("Can't purge Database if Clever Cache is not Initialized.");
                    return;
                }

                // Records are removed before the event is raised; whether DeleteAllRecords
                // finishes before listeners read depends on that method, since it is not awaited
                // here.
                m_database.DeleteAllRecords ();
                DatabaseChanged?.Invoke(this,EventArgs.Empty);
            }
            catch (Exception e)
            {
                m_log.Error(e.ToString());
            }
        }

        internal async Task ClearFilesAndDatabase()
        {
            try
            {
                if (!m_initialized) 
                {
                    m_log.Error("Can't purge Database and Files if Clever Cache is not Initialized.");
                    return;
                }

                // Records go first so no record points to a file that is being deleted.
                ClearDatabase();
                await ClearFiles();
                DatabaseChanged?.Invoke(this,EventArgs.Empty);
            }
            catch (Exception e)
            {
                m_log.Error(e.ToString());
            }
        }

        /// <summary>
        /// Expiration runs first so the size check measures the folder after expired files are
        /// gone; each step has its own try so a failed expiration still lets the size purge run.
        /// </summary>
        public async Task FullPurge()
        {
            try
            {
                await PurgeByExpiration();
            }
            catch (Exception e)
            {
                m_log.Error(e.ToString());
            }

            try
            {
                await PurgeBySize();
            }
            catch (Exception e)
            {
                m_log.Error(e.ToString());
            }
        }

        internal async Task PurgeByExpiration()
        {
            try
            {
                var purgeOffset = m_purgeSystem.GetExpirationDate();

                // The database removes the expired records and returns their cache file names,
                // which are then deleted from the folder one by one.
                var itemsToRemoveFromDB = await m_database.RemoveExpiredItems(purgeOffset);

                foreach (var item in itemsToRemoveFromDB)
                {
                    await m_filesystem.DeleteFileFromCache(item);
                }

                //Give 15 minuutes of wiggle room just to make sure we don't delete something
                //that is in the middle of downloading just because it isn't in the DB yet.
                purgeOffset = purgeOffset.AddMinutes(-15);

                // Deletes files with no database record that are older than the shifted cutoff,
                // such as files left by a save that failed after writing.
                await m_filesystem.DeleteOrphanFiles(purgeOffset);

                DatabaseChanged?.Invoke(this,EventArgs.Empty);
            }
            catch (Exception e)
            {
                m_log.Error(e.ToString());
            }
        }

        /// <summary>
        /// Deletes oldest records first until the folder fits the size limit or no records remain.
        /// Example: limit 50 MB, folder 60 MB; removing an 8 MB file leaves 52 MB, so the loop runs
        /// again and removes the next oldest.
        /// </summary>
        internal async Task PurgeBySize()
        {
            try
            {
                double folderSize = await m_filesystem.GetCacheFolderSizeInBytes();

                // The size is read again after each deletion, so the loop stops as soon as the
                // folder fits.
                while (!m_purgeSystem.HaveEnoughSpace((folderSize / 1048576.0)) && await m_database.HaveRecords())
                {
                    string fileToDelete = await m_database.RemoveOldestRecord();

                    if (!String.IsNullOrWhiteSpace(fileToDelete))
                    {
                        await m_filesystem.DeleteFileFromCache(fileToDelete);
                        folderSize = await m_filesystem.GetCacheFolderSizeInBytes();
                    }
                    else
                    {
                        // A blank name means no file could be removed, so stopping here keeps the
                        // loop from spinning with an unchanged folder size.
                        break;
                    }
                }

                DatabaseChanged?.Invoke(this,EventArgs.Empty);
            }
            catch (Exception e)
            {
                m_log.Error(e.ToString());
            }
        }

        /// <summary>
        /// Passes the value, including null, straight to the purge model that supplies the space
        /// limit for saves and PurgeBySize.
        /// </summary>
        public void SetPublisherCleverCacheSize(double? zentezaCleverCacheSize)
        {
            try
            {
                m_purgeSystem.OverrideCleverCacheSize(zentezaCleverCacheSize);
            }
            catch (Exception e)
            {
                m_log.Error(e.ToString());
            }
        }

        /// <summary>
        /// Passes the value, including null, straight to the purge model that supplies the
        /// expiration date for PurgeByExpiration.
        /// </summary>
        public void SetPublisherCleverCacheExpirationInDays(double? expirationInDays)
        {
            try
            {
                m_purgeSystem.OverrideCleverCacheExpirationInDays (expirationInDays);
            }
            catch(Exception e)
            {
                m_log.Error(e.ToString());
            }
        }

        public async Task TryToRemoveBadFileFromCleverCache(string m_fileOnMachine)
        {
            try
            {
                Uri fileLocation = new Uri(m_fileOnMachine);
                var cachedFileShortName = System.IO.Path.GetFileName(fileLocation.LocalPath);

                // get cleverCacheRecordInfo
                var cleverCacheRecordInfo = await m_database.GetCacheRecordFromShortFileName(cachedFileShortName);

                // remove record from the clever cache db
                if (cleverCacheRecordInfo == null) 
                {
                    m_log.Error (String.Format ("Can't remove bad file from cache {0} because its not in DB", cachedFileShortName));
                    return;
                }
                // The record is removed by its URL key before the file is deleted, so lookups stop
                // returning the name before the file disappears.
                await m_database.RemoveRecordFromDatabase (cleverCacheRecordInfo.Url);

                // remove file from clever cache folder
                await m_filesystem.DeleteFileFromCache (cleverCacheRecordInfo.CacheFileName);

                DatabaseChanged?.Invoke(this,EventArgs.Empty);
            }
            catch (Exception e)
            {
                m_log.Error(e.ToString());
            }
        }

        /// <summary>
        /// Maps the URL to its cache file name, then to the full record, and removes both the
        /// record and the file.
        /// </summary>
        public async Task TryToRemoveGoodFileFromCleverCache(string url)
        {
            try
            {
                // get cleverCacheRecordInfo
                var shortColumnName = await m_database.GetCacheFilenameFromUrl(url);

                // Only null is handled here; an empty name goes on to the record lookup, which
                // then fails and logs.
                if (shortColumnName == null) {
                   m_log.Error(String.Format("Can't remove good file from cache because its url, {0}, is not in the DB.", url));
                   return;
                }

                var cleverCacheRecordInfo = await m_database.GetCacheRecordFromShortFileName(shortColumnName);

                // remove record from the clever cache db
                if (cleverCacheRecordInfo == null) 
                {
                    m_log.Error(String.Format("Can't remove good file from cache {0} because its not in DB", shortColumnName));
                    return;
                }
                await m_database.RemoveRecordFromDatabase (cleverCacheRecordInfo.Url);

                // remove file from clever cache folder
                await m_filesystem.DeleteFileFromCache (cleverCacheRecordInfo.CacheFileName);

                DatabaseChanged?.Invoke(this,EventArgs.Empty);

                m_log.Info("Deleted clever cache file {0} with url {1}", shortColumnName, url);

            }
            catch (Exception e)
            {
                m_log.Error(e.ToString());
            }
        }
    }
}
