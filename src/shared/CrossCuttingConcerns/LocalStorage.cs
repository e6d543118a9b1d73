/*
 * Wraps Windows.Storage calls on the app's local data folder. It creates and opens folders and
 * files by name, wraps some results in ZentezaFileHandle or ZentezaFolderHandle, lists, reads,
 * renames, copies and deletes items, and reads free space and file sizes. Nearly all members are
 * static and resolve names against ApplicationData.Current.LocalFolder, and the few instance
 * methods forward to static ones. Missing items are handled in three ways: some methods catch
 * FileNotFoundException and return an empty result, some create the folder with OpenIfExists so it
 * becomes an empty one, and the rest let the exception reach the caller.
 */
using System;
using System.Collections.Generic;
using DraleRel.shared.Models.Storage;
using Windows.Storage;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading.Tasks;

namespace DraleRel.shared.CrossCuttingConcerns
{
    /// <summary>
    /// The constructor only hands its namespace to the base class; the storage methods take their
    /// folder names as arguments.
    /// </summary>
    class LocalStorage : LoggableBase<PersistentSettings>, ILocalStorage
    {
        public LocalStorage(string nameSpace) : base(nameSpace)
        {

        }

        internal static async Task<StorageFile> GetFileFromApplicationUriAsync(Uri path)
        {
            var file = await StorageFile.GetFileFromApplicationUriAsync(path);
        
            return file;

        }

        /// <summary>
        /// Both folder and file use OpenIfExists, so repeated calls give a handle to the same file
        /// with its content kept. The folder sits one level under LocalFolder.
        /// </summary>
        async public static Task<ZentezaFileHandle> CreateOrOpenFile(string directoryName, string fileName)
        {
            
            var folder =
                await ApplicationData.Current.LocalFolder.CreateFolderAsync(directoryName, CreationCollisionOption.OpenIfExists);
            var file = await folder.CreateFileAsync(fileName, CreationCollisionOption.OpenIfExists);
            return new ZentezaFileHandle(file);
        }
        /// <summary>
        /// The folder is opened as in CreateOrOpenFile, but ReplaceExisting swaps any existing file
        /// for a new empty one.
        /// </summary>
        async public static Task<ZentezaFileHandle> CreateFileOverwriteExisting(string directoryName, string fileName)
        {
            
            var folder =
                await ApplicationData.Current.LocalFolder.CreateFolderAsync(directoryName, CreationCollisionOption.OpenIfExists);
            var file = await folder.CreateFileAsync(fileName, CreationCollisionOption.ReplaceExisting);
            return new ZentezaFileHandle(file);
        }

        /// <summary>
        /// The child name comes first. The parent is fetched, not created, so a missing parent
        /// throws to the caller; only the child is created on demand.
        /// </summary>
        async public static Task<ZentezaFolderHandle> CreateOrOpenFolderInFolder(string childFolderName, string parentFolderName)
        {
            
            var parentFolder = await ApplicationData.Current.LocalFolder.GetFolderAsync(parentFolderName);
            var childFolder = await parentFolder.CreateFolderAsync(childFolderName, CreationCollisionOption.OpenIfExists);
            return new ZentezaFolderHandle(childFolder);
        }


        /// <summary>
        /// Names are deleted in list order. A name not found throws FileNotFoundException, which is
        /// caught, so the names after it are still deleted; a missing folder also ends quietly.
        /// </summary>
        async public static Task DeleteAllFilesInFolder(string folderName, List<string> files)
        {
            try
            {
                var folder =
                    await ApplicationData.Current.LocalFolder.GetFolderAsync(folderName);
                foreach (var file in files)
                {
                    try
                    {
                        var fileHandle = await folder.GetFileAsync(file);
                        await fileHandle.DeleteAsync();
                    }
                    catch (System.IO.FileNotFoundException)
                    {

                    }
                }
            }
            // currently no way to check if a folder doesn't exist so catch the exception
            catch (System.IO.FileNotFoundException)
            {

            }
        }


        async public Task DeleteAllItemsInFolder(string folderName)
        {
            await DeleteAllItemsInFolder2(folderName);
        }

        /// <summary>
        /// The folder is created if missing, so a missing folder gives no error. Errors in the
        /// first loop reach the caller.
        /// </summary>
        async internal static Task DeleteAllItemsInFolder2(string folderName)
        {

            var folder =
                await ApplicationData.Current.LocalFolder.CreateFolderAsync(folderName, CreationCollisionOption.OpenIfExists);
            var folders = await folder.GetItemsAsync();
            foreach (var item in folders)
            {
                await item.DeleteAsync();

            }
            // The folders are listed again so any still present after the first pass are deleted
            // permanently, and failures here are ignored.
            var subfolders = await folder.GetFoldersAsync();
            foreach (var item in subfolders)
            {
                try
                {
                    await item.DeleteAsync(StorageDeleteOption.PermanentDelete);// delete recursively
                }
                catch (Exception)
                {
                }
            }

        }
        /// <summary>
        /// The creation time is converted to UTC before comparing, and equal times count as
        /// expired. A DateTime argument is implicitly converted to DateTimeOffset, which uses the
        /// local offset unless its Kind is Utc. Example: a file created at 10:00 UTC with
        /// expirationDate 10:00 UTC is deleted.
        /// </summary>
        async internal static Task DeleteFilesWithDateBefore(StorageFolder cacheFolder, DateTime expirationDate)
        {
            var files = await cacheFolder.GetFilesAsync();
            foreach (var file in files)
            {
                if (file.DateCreated.ToUniversalTime() <= expirationDate)
                {
                    
                    await file.DeleteAsync();
                }
            }

        }

        /// <summary>
        /// Any exception from the copy returns false instead of propagating, so callers only learn
        /// whether a copy now exists.
        /// </summary>
        async internal static Task<bool> CopyFileToNewLocation(StorageFile file, StorageFolder cacheFolder, string newFileName)
        {
            try
            {
                var savedFile = await file.CopyAsync(cacheFolder, newFileName);
                return savedFile != null;
            }
            catch (Exception)
            {
                return false;
            }
        }
        /// <summary>
        /// Runs synchronously: the calling thread blocks until the folder is created or opened. A
        /// null home means LocalFolder.
        /// </summary>
        internal static StorageFolder CreateOrOpenExistingPath(string path, StorageFolder home)
        {
            var folderTask = (home ?? ApplicationData.Current.LocalFolder)
                .CreateFolderAsync(path, CreationCollisionOption.OpenIfExists).AsTask();
            return folderTask.GetAwaiter().GetResult();
        }

        /// <summary>
        /// Expects the layout nameSpace/Lex.db/nameSpace, with Lex.db being a folder because of the
        /// cast. Only FileNotFoundException is swallowed.
        /// </summary>
        async public Task DeleteDb(string nameSpace)
        {
            try
            {
                var folder =
                   await ApplicationData.Current.LocalFolder.CreateFolderAsync(nameSpace, CreationCollisionOption.OpenIfExists);
                var file = await folder.GetItemAsync("Lex.db");
                var folder2 = await ((StorageFolder)file).GetItemAsync(nameSpace);

                await folder2.DeleteAsync();
            }
            catch (System.IO.FileNotFoundException)
            {

            }
        }
    

        /// <summary>
        /// Any exception is logged when log is non-null and never rethrown, so callers cannot tell
        /// whether the delete happened.
        /// </summary>
        internal static async Task DeleteFolderInRelativeFolder(string parentFolderName, string childFolderName, IDiagnosticLog log)
        {
            try
            {
                var parentFolder =
                   await ApplicationData.Current.LocalFolder.GetFolderAsync(parentFolderName);
                var childFolder = await parentFolder.GetFolderAsync(childFolderName);
                await childFolder.DeleteAsync();
                
            }
            catch (Exception ex)
            {
                log?.Error(ex.ToString());
                
            }

        }

        /// <summary>
        /// Returns how many subfolders failed to delete. A missing nameSpace folder throws from
        /// GetFolderAsync.
        /// </summary>
        async internal static Task<int> ClearZentezaData(string nameSpace)
        {
            int errors = 0;
            var folder =
                await ApplicationData.Current.LocalFolder.GetFolderAsync(nameSpace);
            if (folder != null)
            {
                // A nested folder with the same name is deleted first and unguarded, so a failure
                // here reaches the caller.
                var innerFolder = await folder.TryGetItemAsync(nameSpace) as StorageFolder;
                if (innerFolder != null)
                {
                    await innerFolder.DeleteAsync();
                }

                var folders = await folder.GetFoldersAsync();
                // clear folders
                foreach (var item in folders)
                {
                    try
                    {
                        await item.DeleteAsync();// delete recursively
                    }
                    catch (Exception)
                    {
                        errors++;
                    }
                }

                // Failed file deletes are ignored and not counted. Example: three subfolders with
                // one failing, plus two failing files, returns 1.
                var files = await folder.GetFilesAsync();
                // clear files
                foreach (var item in files)
                {
                    try
                    {
                        await item.DeleteAsync();
                    }
                    catch
                    {
 
                    }
                }
            }
            return errors;
        }

        async internal static Task DeleteFileByUri(string fname)
        {
            var sampleFile =
                await GetFileFromApplicationUriAsync(new Uri(fname));
            await sampleFile.DeleteAsync();
        }


        async public Task<StorageFolder> CreateTopLevelFolder(string folderName)
        {
            var folder = await CreateTopLevelFolder2(folderName);
            return folder;
        }
        /// <summary>
        /// OpenIfExists makes repeated calls return the same top-level folder instead of failing.
        /// </summary>
        async public static Task<StorageFolder> CreateTopLevelFolder2(string folderName)
        {
            var folder = await ApplicationData.Current.LocalFolder.CreateFolderAsync(folderName, CreationCollisionOption.OpenIfExists);
            return folder;
        }

        /// <summary>
        /// Creates two levels: a fixed "DraleRel" folder under LocalFolder, then folderName inside
        /// it.
        /// </summary>
        async public static Task<StorageFolder> CreateZentezaSubFolder(string folderName)
        {
            var folder = await ApplicationData.Current.LocalFolder.CreateFolderAsync("DraleRel", CreationCollisionOption.OpenIfExists);
            var folder2 = await folder.CreateFolderAsync(folderName, CreationCollisionOption.OpenIfExists);

            return folder2;
        }

        async internal static Task RenameFile(ZentezaFileHandle logFile, string name)
        {
            // Renames the wrapped UWP file in place within its current folder.
            await logFile.UwpStorageFile.RenameAsync(name);

        }

        /// <summary>
        /// Returns bare file names, not paths, and leaves out subfolders. A missing folder gives an
        /// empty list.
        /// </summary>
        async internal static Task<List<string>> GetListOfFiles(string folderName)
        {
            
            var retVal = new List<string>();
            StorageFolder folder;
            try
            {
                folder =
                await ApplicationData.Current.LocalFolder.GetFolderAsync(folderName);
            }
            catch (System.IO.FileNotFoundException)
            {
                return retVal;
            }
            if(folder != null)
            {
                var items = await folder.GetFilesAsync();
                foreach (var item in items)
                {
                    retVal.Add(item.Name);
                }
            }
            return retVal;
        }
        /// <summary>
        /// A missing folder gives an empty string, but a missing file throws FileNotFoundException
        /// to the caller. The whole file is read as text.
        /// </summary>
        async internal static Task<string> ReadFileContent(string folderName, string fileName)
        {

            StorageFolder folder;
            try
            {
                folder =
                    await ApplicationData.Current.LocalFolder.GetFolderAsync(folderName);
            }
            catch (System.IO.FileNotFoundException)
            {
                return string.Empty;
            }
            var pf = await folder.GetFileAsync(fileName);
            return await Windows.Storage.FileIO.ReadTextAsync(pf);
        }

        async internal static Task DeleteNetworkFolder(string localCacheFileFolderName, string nameSpace, IDiagnosticLog log)
        {
            // The nameSpace folder is created if missing, so only the inner folder lookup can fail
            // on absence.
            var folder =
                await ApplicationData.Current.LocalFolder.CreateFolderAsync(nameSpace, CreationCollisionOption.OpenIfExists);
           

            // An empty name skips the delete. Otherwise a missing subfolder throws to the caller.
            if (localCacheFileFolderName != String.Empty)
            {
                var folderName = localCacheFileFolderName;
                var networkFolder = await folder.GetFolderAsync(folderName);
                await networkFolder.DeleteAsync();
            }
        }
      
        public async static Task<ulong> GetFreeSpace()
        {
            // Asks the shell property system for the volume's free space in bytes; the cast
            // unboxes the returned object as UInt64.
            var p = await ApplicationData.Current.LocalFolder.Properties.RetrievePropertiesAsync(new[] { "System.FreeSpace" });
            var prop = p["System.FreeSpace"];
            return (UInt64)prop;
        }

        async internal static Task<UInt64> GetFileSize(ZentezaFolderHandle parentFolder, string fileName)
        {
            try
            {
                // OpenIfExists means asking for the size of a missing file creates it empty and
                // reports 0. Any error also yields 0, so 0 does not distinguish an empty file from
                // a failure.
                var geoFile = await parentFolder.UwpStorageFolder.CreateFileAsync(fileName, CreationCollisionOption.OpenIfExists);
                var geoProp = await geoFile.GetBasicPropertiesAsync();
                return geoProp.Size;
            }
            catch
            {
              return 0;
            }
        }
    }
}
