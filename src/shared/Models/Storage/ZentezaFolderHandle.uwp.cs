/*
 * Wraps a Windows Runtime StorageFolder so cache code can create, open and clean up folders and
 * query the files in them. Static factories call LocalStorage helpers and wrap the folder they
 * return, while instance methods act on UwpStorageFolder directly. A handle built from a path sets
 * only DesktopFolderPath, so Name and every instance method need the StorageFolder constructor.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using DraleRel.shared.CrossCuttingConcerns;
using Windows.Storage;
using Windows.Storage.FileProperties;
using Windows.Storage.Search;

namespace DraleRel.shared.Models.Storage
{
    internal class ZentezaFolderHandle
    {
        internal string DesktopFolderPath { get; private set; }
        internal StorageFolder UwpStorageFolder { get; private set; }

        public string Name
        {
            get
            {
                return UwpStorageFolder.Name;
            }
        }

        public ZentezaFolderHandle(String path)
        {
            DesktopFolderPath = path;
        }

        public ZentezaFolderHandle(StorageFolder storageFolder)
        {
            UwpStorageFolder = storageFolder;
        }

        internal static async Task<ZentezaFolderHandle> CreateFolderWithinFolderWithinZenteza(String path, string home)
        {
            return new ZentezaFolderHandle(await LocalStorage.CreateZentezaSubFolder(path));
        }

        /// <summary>
        /// The parent's UwpStorageFolder is passed on, so home must wrap a StorageFolder; the
        /// helper's result is used without awaiting.
        /// </summary>
        internal static ZentezaFolderHandle CreateFolderWithinFolder(String path, ZentezaFolderHandle home)
        {
            return new ZentezaFolderHandle(CrossCuttingConcerns.LocalStorage.CreateOrOpenExistingPath(path, home.UwpStorageFolder)
            );
        }

        internal static async Task DeleteAllItemsInFolder(ZentezaFolderHandle m_cacheFolder)
        {
            await LocalStorage.DeleteAllItemsInFolder2(m_cacheFolder.UwpStorageFolder.Name);
        }

        internal static async Task<ZentezaFolderHandle> CreateTopLevelZentezaFolder(string nameSpace)
        {
            return new ZentezaFolderHandle(await LocalStorage.CreateTopLevelFolder2(nameSpace));
        }

        internal async Task DeleteFilesWithDatesBefore(DateTime expirationDate)
        {
            await LocalStorage.DeleteFilesWithDateBefore(UwpStorageFolder, expirationDate);
        }

        /// <summary>
        /// Any failure, such as a missing file or a hashing error, is swallowed and reported as
        /// string.Empty instead of being thrown.
        /// </summary>
        internal async Task<string> GetFileInFolderMD5Hash(String cacheFileName)
        {
            try
            {
                string hash;
                var file = await UwpStorageFolder.GetFileAsync(cacheFileName);
                hash = await CryptoUtils.GetFileMD5Async(file);
                return hash;
            }
            catch (Exception)
            {
            }

            return string.Empty;
        }

        /// <summary>
        /// Any exception from the lookup counts as absent, so access errors also return false.
        /// </summary>
        internal async Task<bool> DoesFileAlreadyExistInFolder(string cacheFileName)
        {
            try
            {
                await UwpStorageFolder.GetFileAsync(cacheFileName);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Unlike the existence check, a missing file is not caught here, and the exception reaches
        /// the caller.
        /// </summary>
        internal async Task<ZentezaFileHandle> GetFileInFolder(string cacheFileName)
        {
            return new ZentezaFileHandle(await UwpStorageFolder.GetFileAsync(cacheFileName));
        }

        internal async Task DeleteFileInFolder(String cacheFileName)
        {
            var file = await UwpStorageFolder.GetFileAsync(cacheFileName);
            // PermanentDelete removes the file without sending it to the Recycle Bin.
            await file.DeleteAsync(StorageDeleteOption.PermanentDelete);
        }




        internal  async Task<long> CalculateFolderSizeInBytes()
        {
            // OrderByName is a deep query, so files in subfolders are counted too.
            IReadOnlyList<StorageFile> fileList = await UwpStorageFolder.CreateFileQuery(CommonFileQuery.OrderByName).GetFilesAsync();

            // The property lookups run concurrently; an empty folder yields an empty array and a
            // size of 0.
            ulong[] fileSizes = await Task.WhenAll(fileList.Select(async (file) =>
            {
                BasicProperties basicproperties = await file.GetBasicPropertiesAsync();
                return basicproperties.Size;
            }));

            // Each ulong size is cast to long before summing, e.g. files of 100 and 250 bytes give
            // 350.
            long folderSize = fileSizes.Sum((ulong l) => (long)l);

            return folderSize;
        }

    }
}
