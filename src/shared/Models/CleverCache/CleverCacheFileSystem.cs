/*
 * Keeps one shared cache folder that must be set up by Initialize before anything else; every
 * other method checks IsInitialized first and, if it is not set, logs and returns an empty, null,
 * false or zero result or does nothing. Initialize creates the folder once and stores its handle
 * in m_cacheFolder, which all later calls use. Saving copies a file in under its own name and
 * never replaces a file of that name already there. Copying out to a placement folder runs one
 * call at a time and needs the cached file's MD5 to equal the hash given by the caller.
 */
using System;
using System.Threading.Tasks;
using DraleRel.shared.Models.Storage;

namespace DraleRel.shared.Models.CleverCache {
    internal class CleverCacheFileSystem : ModelBase {

        internal const string k_cacheFolderName = "zentezaDiskCache";

        internal DraleRel.shared.Models.Storage.ZentezaFolderHandle m_cacheFolder;
        /// <summary>
        /// It has a count of one, so only one CopyFromCache runs at a time; no other method waits
        /// on it.
        /// </summary>
        private readonly System.Threading.SemaphoreSlim m_exclusiveLock = new System.Threading.SemaphoreSlim(1);

        internal CleverCacheFileSystem(string nameSpace) : base(nameSpace) { }

        protected override void SetupLog() {
            m_log = InstanceManager.Environemnt[m_nameSpace].GetLogger<CleverCacheFileSystem>();
        }

        internal async System.Threading.Tasks.Task Initialize() {
            await EnsureFolderExists();
        }

        private async System.Threading.Tasks.Task EnsureFolderExists() {
            // Repeat Initialize calls skip this block and keep the handle already stored.
            if (!IsInitialized) {
                m_cacheFolder = await DraleRel.shared.Models.Storage.ZentezaFolderHandle.CreateTopLevelZentezaFolder(k_cacheFolderName);
                IsInitialized = true;
            }
        }

        internal async System.Threading.Tasks.Task ClearCleverCache() {
            if (!IsInitialized) {
                m_log.Error( "Error cache not cleared; initialize it first.");
                return;
            }
            await DraleRel.shared.Models.Storage.ZentezaFolderHandle.DeleteAllItemsInFolder(m_cacheFolder);
        }

        internal async System.Threading.Tasks.Task<string> SaveToCache(DraleRel.shared.Models.Storage.ZentezaFileHandle file, string hash) {
            if (!IsInitialized) {
                m_log.Error( "Trying to save to Clever Cache before initialization.");
                return string.Empty;
            }
            var fileName = file.Name;
            // The check goes by name only, so a cached file with the same name but other contents
            // is kept as is. The name is returned in both branches.
            if (!await AlreadyHaveFileInCache(fileName)) {
                await file.CopyFileToNewLocation(m_cacheFolder, fileName);
            } else {
                m_log.Info( $"{fileName} exists in cache, so we won't overwrite it.");
            }
            return fileName;
        }

        /// <summary>
        /// Callers get null when the cache is not initialized and must check for it before using
        /// the handle.
        /// </summary>
        internal DraleRel.shared.Models.Storage.ZentezaFolderHandle GetCachePath() {
            if (!IsInitialized) {
                m_log.Error( "Trying to get Clever Cache Path before initialization.");
                return null;
            }
            return m_cacheFolder;
        }
        internal async Task<bool> AlreadyHaveFileInCache(string cacheFileName) {
            if (!IsInitialized) {
                m_log.Error( "Checking for file in Cache before initialization.");
                return false;
            }
            return await m_cacheFolder.DoesFileAlreadyExistInFolder(cacheFileName);
        }

        internal async System.Threading.Tasks.Task<bool> CopyFromCache(DraleRel.shared.Models.Storage.ZentezaFolderHandle placementFolder, string cacheFileName, string md5HashFromDatabase) {
            try {
                // The early returns below still pass through the finally, which releases the slot
                // for the next caller.
                await m_exclusiveLock.WaitAsync();
                if (!IsInitialized) {
                    m_log.Warn( "Copy Cache 1 Not Initialized");
                    return false;
                }
                try {
                    m_log.Warn( $"Copy Cache - check to see if file {cacheFileName} already exists in placement folder");
                    // A file already in the placement folder makes the call return false without
                    // hashing or copying, so an existing placement copy is never replaced.
                    if (await placementFolder.DoesFileAlreadyExistInFolder(cacheFileName)) {
                        return false;
                    }
                } catch (System.IO.FileNotFoundException) {
                    // file doesn't exist - it's good path
                } catch (System.Exception ex) {
                    m_log.Warn( "Couldn't find cache file (this is good), but got different exception (bad) " + ex.ToString());
                }
                // Any exception from fetching or hashing the cached file reaches the outer catch,
                // which logs it and returns false.
                var cacheFile = await m_cacheFolder.GetFileInFolder(cacheFileName);
                var fileMD5 = await m_cacheFolder.GetFileInFolderMD5Hash(cacheFileName);
                // The hashes must match exactly as strings. On a mismatch nothing is copied and
                // both values are logged.
                if (!fileMD5.Equals(md5HashFromDatabase)) {
                    m_log.Error( $"Clever Cache won't use file {cacheFileName} because hash in db {md5HashFromDatabase} does not match hash of current file {fileMD5}");
                    return false;
                }
                if (await cacheFile.CopyFileToFolder(placementFolder)) {
                    m_log.Info( $"Copied Cache file {cacheFileName}");
                    return true;
                }
                m_log.Error( $"Failed to Copy Cache file {cacheFileName}");
                return false;
            } catch (System.Exception ex) {
                m_log.Error( ex.ToString());
                return false;
            } finally {
                m_exclusiveLock.Release();
            }
        }

    /// <summary>
    /// The result is 0 both before initialization and for an empty folder, so callers can't tell
    /// the two apart from the value.
    /// </summary>
    internal async System.Threading.Tasks.Task<long> GetCacheFolderSizeInBytes() {
        if (!IsInitialized) {
            m_log.Error("Checking for Cache folder size before initialization.");
            return 0;
        }

        return await m_cacheFolder.CalculateFolderSizeInBytes();
    }

        internal async System.Threading.Tasks.Task<bool> DeleteFileFromCache(string cacheFileName) {
            if (!IsInitialized) {
                m_log.Error( "Can't delete cache file before initialization.");
                return false;
            }

            // Any exception from the delete is swallowed without logging and reported as false.
            try {
                await m_cacheFolder.DeleteFileInFolder(cacheFileName);
                return true;
            } catch {
                return false;
            }
        }

        internal async System.Threading.Tasks.Task DeleteOrphanFiles(DateTime expirationDate) {
            if (!IsInitialized) {
                m_log.Error( "Can't delete orphan files before initialization.");
                return;
            }
            await m_cacheFolder.DeleteFilesWithDatesBefore(expirationDate);
        }
    }
}
