/*
 * Reads single entries out of a local zip file on demand. The constructor only checks the handle
 * and its extension. Load opens the file for reading, checks that it is a zip and builds a
 * read-only archive over that stream. getFileAsync calls Load on first use, and Dispose releases
 * the stream wrapper, the Windows stream and the archive once.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Threading.Tasks;
using DraleRel.shared.Models.Storage;
using Windows.Storage.Streams;

namespace DraleRel.utils {
    class InMemoryZipHelper : IDisposable {
        private ZentezaFileHandle _zipFile;
        private ZipArchive m_zipArchive;
        private bool Disposed = false;
        IRandomAccessStream m_randomAccessStream = null;
        Stream m_zipMemoryStream = null;

        public InMemoryZipHelper(ZentezaFileHandle zipFile) {
            // Rejects a null handle, or any name whose extension is not .zip compared
            // case-insensitively, so "ad.ZIP" is accepted.
            if (zipFile == null || !Path.GetExtension(zipFile.Name).Equals(".zip", StringComparison.OrdinalIgnoreCase)) {
                throw new ArgumentException("Invalid argument...");
            }

            _zipFile = zipFile;
        }

        public async Task Load() {
            var randomAccessStream = await _zipFile.UwpStorageFile.OpenAsync(Windows.Storage.FileAccessMode.Read);
            m_randomAccessStream = randomAccessStream;
            m_zipMemoryStream = m_randomAccessStream.AsStream();

            if (!MiscUtils.isZipArchive(m_zipMemoryStream)) {
                throw new ArgumentException("File is not a zip archive");
            }

            m_zipArchive = new ZipArchive(m_zipMemoryStream, ZipArchiveMode.Read);
        }
        public async Task<IInputStream> getFileAsync(string path)
        {
            // The archive is loaded only on the first request, and later calls reuse it.
            if (null == m_zipArchive)
            {
                await Load();
            }

            // Only one leading slash is stripped, so "/img/a.png" is looked up as "img/a.png".
            if (path.StartsWith("/"))
            {
                path = path.Substring(1);
            }

            var entries = m_zipArchive.Entries;
            // GetEntry matches the full entry name exactly, including folders.
            ZipArchiveEntry entry = m_zipArchive.GetEntry(path);
            if (null == entry)
            {
                // A missing entry yields an empty stream rather than null or an exception.
                return new MemoryStream(Encoding.UTF8.GetBytes(string.Empty)).AsRandomAccessStream();
            }

            using (var sourceStream = entry.Open())
            {
                // The entry is copied into memory because its source stream is closed when the
                // using block ends. The returned input stream reads that copy from position 0.
                var outStream = new InMemoryRandomAccessStream();
                var destinationStream = outStream.AsStreamForWrite();
                sourceStream.CopyTo(destinationStream);
                destinationStream.Flush();
                return outStream.GetInputStreamAt(0);
            }
        }
        public void Dispose()
        {
            try
            {
                // Repeated calls return early once the flag is set.
                if (Disposed)
                {
                    return;
                }

                if (null != m_zipMemoryStream)
                {
                    m_zipMemoryStream.Dispose();
                    m_zipMemoryStream = null;
                }

                if (null != m_randomAccessStream)
                {
                    m_randomAccessStream.Dispose();
                    m_randomAccessStream = null;
                }

                if (null != m_zipArchive)
                {
                    m_zipArchive.Dispose();
                    m_zipArchive = null;
                }

                // The flag is set only after all three releases complete, so an exception leaves
                // it unset.
                Disposed = true;
            }
            catch (Exception)
            {
            }
        }
    }
}
