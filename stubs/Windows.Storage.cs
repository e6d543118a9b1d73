// Stand-in for Windows.Storage (+ Streams, FileProperties, Search) on System.IO, for running the SDK off Windows.
// ApplicationData lives under the folder named by DRALEREL_APPDATA, or <temp>/drale-appdata.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.Foundation.Collections;
using Windows.Storage.FileProperties;
using Windows.Storage.Search;
using Windows.Storage.Streams;

namespace Windows.Storage
{
    public enum FileAccessMode { Read = 0, ReadWrite = 1 }
    public enum CreationCollisionOption { GenerateUniqueName = 0, ReplaceExisting = 1, FailIfExists = 2, OpenIfExists = 3 }
    public enum NameCollisionOption { GenerateUniqueName = 0, ReplaceExisting = 1, FailIfExists = 2 }
    public enum StorageDeleteOption { Default = 0, PermanentDelete = 1 }

    public interface IStorageItem
    {
        string Name { get; }
        string Path { get; }
        DateTimeOffset DateCreated { get; }
        IAsyncAction DeleteAsync();
        IAsyncAction DeleteAsync(StorageDeleteOption option);
    }

    public sealed class ApplicationData
    {
        private static ApplicationData s_current;
        public static ApplicationData Current => s_current ?? (s_current = new ApplicationData());

        public static string RootPath => Environment.GetEnvironmentVariable("DRALEREL_APPDATA") is string p && p.Length > 0 ? p : global::System.IO.Path.Combine(global::System.IO.Path.GetTempPath(), "drale-appdata");

        public StorageFolder LocalFolder { get; }
        public ApplicationDataContainer LocalSettings { get; }

        private ApplicationData()
        {
            string local = global::System.IO.Path.Combine(RootPath, "LocalState");
            Directory.CreateDirectory(local);
            LocalFolder = new StorageFolder(local);
            LocalSettings = new ApplicationDataContainer(global::System.IO.Path.Combine(RootPath, "settings.json"));
        }
    }

    public sealed class ApplicationDataContainer
    {
        public IPropertySet Values { get; }
        internal ApplicationDataContainer(string file) { Values = new PersistedPropertySet(file); }
    }

    internal sealed class PersistedPropertySet : Dictionary<string, object>, IPropertySet, IDictionary<string, object>
    {
        private readonly string m_file;

        internal PersistedPropertySet(string file)
        {
            m_file = file;
            if (!File.Exists(file)) return;
            using (var doc = JsonDocument.Parse(File.ReadAllText(file)))
                foreach (var p in doc.RootElement.EnumerateObject())
                    base[p.Name] = Read(p.Value);
        }

        private static object Read(JsonElement e)
        {
            string type = e.GetProperty("t").GetString();
            var v = e.GetProperty("v");
            switch (type)
            {
                case "String": return v.GetString();
                case "Int32": return v.GetInt32();
                case "Int64": return v.GetInt64();
                case "UInt64": return v.GetUInt64();
                case "Double": return v.GetDouble();
                case "Single": return v.GetSingle();
                case "Boolean": return v.GetBoolean();
                case "DateTimeOffset": return v.GetDateTimeOffset();
                case "Guid": return v.GetGuid();
                default: return v.GetString();
            }
        }

        private void Save()
        {
            Directory.CreateDirectory(global::System.IO.Path.GetDirectoryName(m_file));
            var d = new Dictionary<string, Dictionary<string, object>>();
            foreach (var pair in (Dictionary<string, object>)this)
                if (pair.Value != null) d[pair.Key] = new Dictionary<string, object> { { "t", pair.Value.GetType().Name }, { "v", pair.Value } };
            File.WriteAllText(m_file, JsonSerializer.Serialize(d));
        }

        public new object this[string key]
        {
            get { return TryGetValue(key, out var v) ? v : null; }
            set { lock (this) { base[key] = value; Save(); } }
        }

        public new void Add(string key, object value) { lock (this) { base.Add(key, value); Save(); } }
        public new bool Remove(string key) { lock (this) { bool r = base.Remove(key); Save(); return r; } }
        public new void Clear() { lock (this) { base.Clear(); Save(); } }
        object IDictionary<string, object>.this[string key] { get => this[key]; set => this[key] = value; }
        void IDictionary<string, object>.Add(string key, object value) => Add(key, value);
        bool IDictionary<string, object>.Remove(string key) => Remove(key);
        void ICollection<KeyValuePair<string, object>>.Clear() => Clear();
    }

    public sealed class StorageFolder : IStorageItem
    {
        private readonly DirectoryInfo m_dir;
        internal StorageFolder(string path) { m_dir = new DirectoryInfo(path); }

        public string Name => m_dir.Name;
        public string Path => m_dir.FullName;
        public DateTimeOffset DateCreated => Directory.GetCreationTime(Path);
        public StorageItemContentProperties Properties => new StorageItemContentProperties(Path);

        private static IAsyncOperation<T> Run<T>(Func<T> f) => Task.Run(f).AsAsyncOperation();

        public IAsyncOperation<StorageFolder> CreateFolderAsync(string name) => CreateFolderAsync(name, CreationCollisionOption.FailIfExists);
        public IAsyncOperation<StorageFolder> CreateFolderAsync(string name, CreationCollisionOption option) => Run(() =>
        {
            string p = global::System.IO.Path.Combine(Path, name);
            if (Directory.Exists(p))
            {
                if (option == CreationCollisionOption.FailIfExists) throw new IOException("Cannot create a folder that already exists: " + p);
                if (option == CreationCollisionOption.ReplaceExisting) Directory.Delete(p, true);
                if (option == CreationCollisionOption.GenerateUniqueName) p = Unique(p);
            }
            Directory.CreateDirectory(p);
            return new StorageFolder(p);
        });

        public IAsyncOperation<StorageFolder> GetFolderAsync(string name) => Run(() =>
        {
            string p = global::System.IO.Path.Combine(Path, name);
            if (!Directory.Exists(p)) throw new FileNotFoundException("The folder does not exist.", p);
            return new StorageFolder(p);
        });

        public IAsyncOperation<StorageFile> CreateFileAsync(string name) => CreateFileAsync(name, CreationCollisionOption.FailIfExists);
        public IAsyncOperation<StorageFile> CreateFileAsync(string name, CreationCollisionOption option) => Run(() =>
        {
            string p = global::System.IO.Path.Combine(Path, name);
            if (File.Exists(p))
            {
                if (option == CreationCollisionOption.FailIfExists) throw new IOException("Cannot create a file that already exists: " + p);
                if (option == CreationCollisionOption.GenerateUniqueName) p = Unique(p);
                else if (option == CreationCollisionOption.OpenIfExists) return new StorageFile(p);
            }
            Directory.CreateDirectory(global::System.IO.Path.GetDirectoryName(p));
            File.WriteAllBytes(p, Array.Empty<byte>());
            return new StorageFile(p);
        });

        public IAsyncOperation<StorageFile> GetFileAsync(string name) => Run(() =>
        {
            string p = global::System.IO.Path.Combine(Path, name);
            if (!File.Exists(p)) throw new FileNotFoundException("The file does not exist.", p);
            return new StorageFile(p);
        });

        public IAsyncOperation<IStorageItem> GetItemAsync(string name) => Run<IStorageItem>(() =>
        {
            string p = global::System.IO.Path.Combine(Path, name);
            if (Directory.Exists(p)) return new StorageFolder(p);
            if (File.Exists(p)) return new StorageFile(p);
            throw new FileNotFoundException("The item does not exist.", p);
        });

        public IAsyncOperation<IStorageItem> TryGetItemAsync(string name) => Run<IStorageItem>(() =>
        {
            string p = global::System.IO.Path.Combine(Path, name);
            if (Directory.Exists(p)) return new StorageFolder(p);
            if (File.Exists(p)) return new StorageFile(p);
            return null;
        });

        public IAsyncOperation<IReadOnlyList<StorageFile>> GetFilesAsync() => Run<IReadOnlyList<StorageFile>>(() => Directory.GetFiles(Path).OrderBy(f => f, StringComparer.Ordinal).Select(f => new StorageFile(f)).ToList());
        public IAsyncOperation<IReadOnlyList<StorageFolder>> GetFoldersAsync() => Run<IReadOnlyList<StorageFolder>>(() => Directory.GetDirectories(Path).OrderBy(f => f, StringComparer.Ordinal).Select(f => new StorageFolder(f)).ToList());
        public IAsyncOperation<IReadOnlyList<IStorageItem>> GetItemsAsync() => Run<IReadOnlyList<IStorageItem>>(() =>
            Directory.GetDirectories(Path).Select(d => (IStorageItem)new StorageFolder(d)).Concat(Directory.GetFiles(Path).Select(f => (IStorageItem)new StorageFile(f))).ToList());

        /// <summary>
        /// The query kind is ignored: the result lists only this folder's own files, in ordinal
        /// path order, even for OrderByName, which in Windows also lists the files in subfolders.
        /// </summary>
        public StorageFileQueryResult CreateFileQuery(CommonFileQuery query) => new StorageFileQueryResult(this);

        public IAsyncOperation<BasicProperties> GetBasicPropertiesAsync() => Run(() => new BasicProperties(0, Directory.GetLastWriteTime(Path)));

        public IAsyncAction DeleteAsync() => DeleteAsync(StorageDeleteOption.Default);
        /// <summary>
        /// The option is ignored and the folder is always deleted for good; in Windows the default
        /// option sends it to the Recycle Bin.
        /// </summary>
        public IAsyncAction DeleteAsync(StorageDeleteOption option) => Task.Run(() =>
        {
            if (!Directory.Exists(Path)) throw new FileNotFoundException("The folder does not exist.", Path);
            Directory.Delete(Path, true);
        }).AsAsyncAction();

        internal static string Unique(string p)
        {
            string dir = global::System.IO.Path.GetDirectoryName(p), name = global::System.IO.Path.GetFileNameWithoutExtension(p), ext = global::System.IO.Path.GetExtension(p);
            for (int i = 2; ; i++)
            {
                string c = global::System.IO.Path.Combine(dir, name + " (" + i + ")" + ext);
                if (!File.Exists(c) && !Directory.Exists(c)) return c;
            }
        }
    }

    public sealed class StorageFile : IStorageItem, IInputStreamReference
    {
        private string m_path;
        internal StorageFile(string path) { m_path = global::System.IO.Path.GetFullPath(path); }

        public string Name => global::System.IO.Path.GetFileName(m_path);
        public string Path => m_path;
        public DateTimeOffset DateCreated => File.GetCreationTime(m_path);

        public static IAsyncOperation<StorageFile> GetFileFromApplicationUriAsync(Uri uri) => Task.Run(() =>
        {
            string rel = Uri.UnescapeDataString(uri.AbsolutePath).TrimStart('/').Replace('\\', '/');
            string root;
            if (uri.Scheme == "ms-appx") root = AppContext.BaseDirectory;
            else if (uri.Scheme == "ms-appdata" && rel.StartsWith("local/")) { root = ApplicationData.Current.LocalFolder.Path; rel = rel.Substring(6); }
            else throw new ArgumentException("Unsupported application URI: " + uri);
            string p = global::System.IO.Path.Combine(root, rel.Replace('/', global::System.IO.Path.DirectorySeparatorChar));
            if (!File.Exists(p)) throw new FileNotFoundException("The file does not exist.", p);
            return new StorageFile(p);
        }).AsAsyncOperation();

        public IAsyncOperation<IRandomAccessStream> OpenAsync(FileAccessMode mode) => Task.Run<IRandomAccessStream>(() =>
            new RandomAccessStream(mode == FileAccessMode.Read ? new FileStream(m_path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete) : new FileStream(m_path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite | FileShare.Delete))).AsAsyncOperation();

        public IAsyncOperation<IRandomAccessStreamWithContentType> OpenReadAsync() => Task.Run<IRandomAccessStreamWithContentType>(() => new RandomAccessStream(new FileStream(m_path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))).AsAsyncOperation();

        public IAsyncOperation<StorageFile> CopyAsync(StorageFolder folder) => CopyAsync(folder, Name, NameCollisionOption.FailIfExists);
        public IAsyncOperation<StorageFile> CopyAsync(StorageFolder folder, string name) => CopyAsync(folder, name, NameCollisionOption.FailIfExists);
        public IAsyncOperation<StorageFile> CopyAsync(StorageFolder folder, string name, NameCollisionOption option) => Task.Run(() =>
        {
            string p = global::System.IO.Path.Combine(folder.Path, name);
            if (File.Exists(p) && option == NameCollisionOption.GenerateUniqueName) p = StorageFolder.Unique(p);
            File.Copy(m_path, p, option == NameCollisionOption.ReplaceExisting);
            return new StorageFile(p);
        }).AsAsyncOperation();

        public IAsyncAction RenameAsync(string name) => Task.Run(() =>
        {
            string p = global::System.IO.Path.Combine(global::System.IO.Path.GetDirectoryName(m_path), name);
            File.Move(m_path, p);
            m_path = p;
        }).AsAsyncAction();

        public IAsyncOperation<BasicProperties> GetBasicPropertiesAsync() => Task.Run(() => new BasicProperties((ulong)new FileInfo(m_path).Length, File.GetLastWriteTime(m_path))).AsAsyncOperation();

        public IAsyncAction DeleteAsync() => DeleteAsync(StorageDeleteOption.Default);
        /// <summary>
        /// As with folders, the option is ignored and the file is deleted for good rather than sent
        /// to the Recycle Bin.
        /// </summary>
        public IAsyncAction DeleteAsync(StorageDeleteOption option) => Task.Run(() =>
        {
            if (!File.Exists(m_path)) throw new FileNotFoundException("The file does not exist.", m_path);
            File.Delete(m_path);
        }).AsAsyncAction();
    }

    public interface IInputStreamReference { }

    public static class FileIO
    {
        public static IAsyncOperation<string> ReadTextAsync(StorageFile file) => Task.Run(() => File.ReadAllText(file.Path)).AsAsyncOperation();
        public static IAsyncAction WriteTextAsync(StorageFile file, string contents) => Task.Run(() => File.WriteAllText(file.Path, contents)).AsAsyncAction();
        public static IAsyncOperation<IBuffer> ReadBufferAsync(StorageFile file) => Task.Run(() => File.ReadAllBytes(file.Path).AsBuffer()).AsAsyncOperation();
    }

    public sealed class StorageItemContentProperties
    {
        private readonly string m_path;
        internal StorageItemContentProperties(string path) { m_path = path; }

        public IAsyncOperation<IDictionary<string, object>> RetrievePropertiesAsync(IEnumerable<string> names) => Task.Run<IDictionary<string, object>>(() =>
        {
            var result = new Dictionary<string, object>();
            foreach (var n in names)
                if (n == "System.FreeSpace") result[n] = (ulong)new DriveInfo(global::System.IO.Path.GetPathRoot(global::System.IO.Path.GetFullPath(m_path))).AvailableFreeSpace;
            return result;
        }).AsAsyncOperation();
    }
}

namespace Windows.Storage.FileProperties
{
    public sealed class BasicProperties
    {
        internal BasicProperties(ulong size, DateTimeOffset modified) { Size = size; DateModified = modified; }
        public ulong Size { get; }
        public DateTimeOffset DateModified { get; }
    }
}

namespace Windows.Storage.Search
{
    public enum CommonFileQuery { DefaultQuery = 0, OrderByName = 1 }

    public sealed class StorageFileQueryResult
    {
        private readonly StorageFolder m_folder;
        internal StorageFileQueryResult(StorageFolder folder) { m_folder = folder; }
        public IAsyncOperation<IReadOnlyList<StorageFile>> GetFilesAsync() => m_folder.GetFilesAsync();
    }
}

namespace Windows.Storage.Streams
{
    public interface IBuffer
    {
        uint Capacity { get; }
        uint Length { get; set; }
    }

    public interface IInputStream : IDisposable { }
    public interface IOutputStream : IDisposable { }

    public interface IRandomAccessStream : IInputStream, IOutputStream
    {
        ulong Size { get; set; }
        ulong Position { get; }
        IInputStream GetInputStreamAt(ulong position);
        void Seek(ulong position);
    }

    public interface IRandomAccessStreamWithContentType : IRandomAccessStream
    {
        string ContentType { get; }
    }

    internal sealed class Buffer : IBuffer
    {
        internal readonly byte[] Data;
        internal Buffer(byte[] data) { Data = data; }
        public uint Capacity => (uint)Data.Length;
        /// <summary>
        /// Setting Length is ignored, so it always equals the array's length; in Windows a buffer's
        /// Length can be set to any value up to its Capacity.
        /// </summary>
        public uint Length { get => (uint)Data.Length; set { } }
    }

    // Wraps a global::System.IO stream as a Windows Runtime stream.
    public class RandomAccessStream : IRandomAccessStreamWithContentType
    {
        internal readonly Stream Inner;
        internal RandomAccessStream(Stream inner) { Inner = inner; }
        public ulong Size { get => (ulong)Inner.Length; set => Inner.SetLength((long)value); }
        public ulong Position => (ulong)Inner.Position;
        /// <summary>
        /// The content type is fixed here; Windows reports the file's real content type.
        /// </summary>
        public string ContentType => "application/octet-stream";
        public void Seek(ulong position) => Inner.Position = (long)position;

        /// <summary>
        /// Windows hands back an input stream over the same data. Here the bytes from position to
        /// the end are copied into a new memory stream, so later writes do not reach it, and this
        /// stream's position is restored. From position 10 of a 100-byte stream, the copy holds 90
        /// bytes and reads from 0.
        /// </summary>
        public IInputStream GetInputStreamAt(ulong position)
        {
            long keep = Inner.Position;
            var copy = new MemoryStream();
            Inner.Position = (long)position;
            Inner.CopyTo(copy);
            Inner.Position = keep;
            copy.Position = 0;
            return new RandomAccessStream(copy);
        }

        public void Dispose() => Inner.Dispose();
    }

    public sealed class InMemoryRandomAccessStream : RandomAccessStream
    {
        public InMemoryRandomAccessStream() : base(new MemoryStream()) { }
    }

    public sealed class DataReader : IDisposable
    {
        private readonly BinaryReader m_reader;
        private DataReader(byte[] data) { m_reader = new BinaryReader(new MemoryStream(data)); }
        public static DataReader FromBuffer(IBuffer buffer) => new DataReader(buffer.ToArray());
        public uint UnconsumedBufferLength => (uint)(m_reader.BaseStream.Length - m_reader.BaseStream.Position);
        /// <summary>
        /// When fewer bytes remain than the array holds, the end of the array is left unfilled
        /// without error; the Windows DataReader throws instead.
        /// </summary>
        public void ReadBytes(byte[] value) => m_reader.Read(value, 0, value.Length);
        public void Dispose() => m_reader.Dispose();
    }
}

namespace System.Runtime.InteropServices.WindowsRuntime
{
    public static class WindowsRuntimeBufferExtensions
    {
        public static IBuffer AsBuffer(this byte[] source) => new global::Windows.Storage.Streams.Buffer(source);
        /// <summary>
        /// Only buffers made by AsBuffer here can be read, and any other IBuffer fails the cast,
        /// while the Windows extension reads any buffer. The bytes are copied, so changing the
        /// returned array leaves the buffer as it was.
        /// </summary>
        public static byte[] ToArray(this IBuffer source) => (byte[])((global::Windows.Storage.Streams.Buffer)source).Data.Clone();
    }
}

namespace System.IO
{
    public static class WindowsRuntimeStreamExtensions
    {
        private static Stream Unwrap(object s) => s is global::Windows.Storage.Streams.RandomAccessStream r ? new NonClosing(r.Inner) : throw new ArgumentException("Not a stream stand-in.");
        public static Stream AsStream(this IRandomAccessStream stream) => Unwrap(stream);
        public static Stream AsStreamForRead(this IInputStream stream) => Unwrap(stream);
        public static Stream AsStreamForWrite(this IOutputStream stream) => Unwrap(stream);
        public static IRandomAccessStream AsRandomAccessStream(this Stream stream) => new global::Windows.Storage.Streams.RandomAccessStream(stream);
        public static IInputStream AsInputStream(this Stream stream) => new global::Windows.Storage.Streams.RandomAccessStream(stream);

        // The Windows Runtime stream keeps its data when the .NET view of it is closed.
        private sealed class NonClosing : Stream
        {
            private readonly Stream m_inner;
            internal NonClosing(Stream inner) { m_inner = inner; }
            public override bool CanRead => m_inner.CanRead;
            public override bool CanSeek => m_inner.CanSeek;
            public override bool CanWrite => m_inner.CanWrite;
            public override long Length => m_inner.Length;
            public override long Position { get => m_inner.Position; set => m_inner.Position = value; }
            public override void Flush() => m_inner.Flush();
            public override int Read(byte[] buffer, int offset, int count) => m_inner.Read(buffer, offset, count);
            public override long Seek(long offset, SeekOrigin origin) => m_inner.Seek(offset, origin);
            public override void SetLength(long value) => m_inner.SetLength(value);
            public override void Write(byte[] buffer, int offset, int count) => m_inner.Write(buffer, offset, count);
        }
    }
}
