#if NETFX_CORE
using Windows.Storage.Streams;
#endif
using System;
using System.Threading.Tasks;
using System.IO;
using Windows.Storage;
using DraleRel.shared.CrossCuttingConcerns;

namespace DraleRel.shared.Models.Storage
{
	class ZentezaFileHandle
	{
		internal string DesktopFilePath { get; private set; }
		
		internal StorageFile UwpStorageFile { get; private set; }

        private const string k_notInitialized = "Not Initialized";

		public string Name
		{
			get
			{
				if (UwpStorageFile == null)
				{
					return k_notInitialized;
				}
				else
				{
					return UwpStorageFile.Name;
				}
			}
		}

		public string Path
		{
			get
            {
                return UwpStorageFile.Path;
            }
		}

		public ZentezaFileHandle(string path)
		{
			DesktopFilePath = path;
		}

		public ZentezaFileHandle(StorageFile storageFile)
		{
			UwpStorageFile = storageFile;
		}

		internal static Stream CreateOrOpenFile(ZentezaFileHandle file)
		{
			return file.UwpStorageFile.OpenAsync(FileAccessMode.ReadWrite).AsTask().GetAwaiter().GetResult().AsStream();
		}

		internal async Task<ZentezaStreamHandle> OpenAsync2(FileAccessMode accessMode)
		{
			return new ZentezaStreamHandle(await UwpStorageFile.OpenAsync(accessMode));
		}

		internal static ZentezaFileHandle CreateFileInDirectory(ZentezaFolderHandle m_path, string filename)
		{
			return new ZentezaFileHandle(m_path.UwpStorageFolder.CreateFileAsync(filename, CreationCollisionOption.OpenIfExists).AsTask().GetAwaiter().GetResult());
		}

		internal async Task CopyFileToNewLocation(ZentezaFolderHandle cacheFolder, string newFileName)
		{
			await LocalStorage.CopyFileToNewLocation(UwpStorageFile, cacheFolder.UwpStorageFolder, newFileName);
		}

		internal async Task<bool> CopyFileToFolder(ZentezaFolderHandle placementFolder)
		{
			try
			{
				StorageFile resultFile = await UwpStorageFile.CopyAsync(placementFolder.UwpStorageFolder);

				return resultFile != null ? true : false;
			}
			catch (Exception)
			{
				return false;
			}
		}

		internal async Task<DateTimeOffset> GetDateModified()
		{
			Windows.Storage.FileProperties.BasicProperties basicProps = await UwpStorageFile.GetBasicPropertiesAsync();
			return basicProps.DateModified;
		}

		internal static async Task<ZentezaFileHandle> GetFileFromApplicationUri(Uri uri)
		{
			return new ZentezaFileHandle(await LocalStorage.GetFileFromApplicationUriAsync(uri));
		}

		internal async Task<IInputStream> GetRandomAccessStreamAsync(FileAccessMode fileAccessMode)
		{
			return await UwpStorageFile.OpenAsync(fileAccessMode);
		}

		internal async Task<String> GetMD5Hash()
		{
			return await CryptoUtils.GetFileMD5Async(UwpStorageFile);
		}

		internal async Task<bool> OverwriteFile(string contents)
		{
			try
			{
				await FileIO.WriteTextAsync(UwpStorageFile, contents);
				return true;
			}
			catch (Exception)
			{
				return false;
			}
		}
		
		internal async Task<string> ReadContents()
		{
			return await FileIO.ReadTextAsync(UwpStorageFile);
		}
	}
}
