/*
 * Runs a file-backed object store. DbInstance owns a folder, a cache of tables keyed by entity
 * type name (plus an optional tag) and a cache of per-type index maps, and it guards bulk reads,
 * bulk writes, flushes and disposal with a reader-writer lock plus a monitor. Map<T> must register
 * a type before Table<T> opens that type's table, because the table is built from the map's
 * indexes and given its own file inside the folder. Table files start with a six-byte DBFileHeader
 * whose write flag can be set and cleared in place, and each stored object has a 21-byte
 * DBObjectHeader. DBObjectContainer pairs such a header with a lazily loaded object and its index
 * values, which IndexComparer and the container's Compare methods use for ordering.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using DraleRel.shared;
using DraleRel.shared.Controllers;
using DraleRel.shared.Models.Storage;
using DraleRel.utils;
using System.Text;
using System.Threading;
using System.Threading.Tasks;


namespace DraleRel
{
    internal class DbInstance
    {
        /// <summary>
        /// Open tables keyed by type name, or name_tag when a tag is given; Table&lt;T&gt; fills it
        /// on demand and Dispose empties it.
        /// </summary>
        private ConcurrentDictionary<string, DbTable> tables = new ConcurrentDictionary<string, DbTable>();
        /// <summary>
        /// One map per entity type. Table&lt;T&gt; reads its index list from here, so the entry
        /// must exist before the type's first table is opened.
        /// </summary>
        private ConcurrentDictionary<Type, TypeMap> maps = new ConcurrentDictionary<Type, TypeMap>();
        private ZentezaFolderHandle m_path;
        /// <summary>
        /// Bulk reads share this lock, while bulk writes, Flush and Dispose hold it exclusively. It
        /// is built with default settings, so a thread that already holds it cannot enter it again.
        /// </summary>
        private ReaderWriterLockSlim dbLock = new ReaderWriterLockSlim();
        /// <summary>
        /// Taken inside dbLock on every path, so even concurrent readers run their callbacks one at
        /// a time.
        /// </summary>
        private Object m_lock = new Object();

        /// <summary>
        /// Resolves the folder once; every table file is later created inside it.
        /// </summary>
        public DbInstance(string path, ZentezaFolderHandle home = null)
        {
            m_path = ZentezaFolderHandle.CreateFolderWithinFolder(path, home);
        }

        public void Initialize()
        {
        }

        /// <summary>
        /// Returns the stored map for T, or creates and stores a TypedTypeMap&lt;T&gt;; two callers
        /// racing get the same stored map. Indexes added to it are what Table&lt;T&gt; later uses.
        /// </summary>
        public TypedTypeMap<T> Map<T>()
        {
            return maps.GetOrAdd(typeof(T), _ => new TypedTypeMap<T>()) as TypedTypeMap<T>;
        }
        
        /// <summary>
        /// Names the table from T's simple name and the tag: a type named Event with tag "old"
        /// gives "Event_old", and an empty tag gives "Event". Each name is opened once and cached,
        /// so different tags give separate files for the same type. The tag must not be null, since
        /// its Length is read.
        /// </summary>
        public TypedDbTable<T> Table<T>(string tag = "") where T : DBEntity
        {
            var name = typeof(T).Name;
            if(tag.Length > 0)
            {
                name = name + "_" + tag;
            }

            DbTable table;
            lock (tables)
            if (!tables.TryGetValue(name, out table))
            {
                // Map<T>() must have run first; otherwise typeMap is null and reading its Indexes
                // throws. The indexes are copied into an array here, so indexes added to the map
                // later do not reach this table.
                maps.TryGetValue(typeof(T), out var typeMap);
                // DataStorageController derives the file name from the table name, and the file is
                // placed in this instance's folder.
                var tableFilename = DataStorageController.GetTableFileName(name);
                var path = ZentezaFileHandle.CreateFileInDirectory(m_path, tableFilename);
                table = new TypedDbTable<T>(typeMap.Indexes.ToArray(), path);
                tables.TryAdd(name, table);
            }
            
            return table as TypedDbTable<T>;
        }
        
        /// <summary>
        /// Runs BulkRead on the thread pool and discards any exception, so the returned task
        /// completes normally even when reads fail.
        /// </summary>
        public Task BulkReadAsync(Action reads)
        {
            return Task.Run(() =>
            {
                try
                {
                    BulkRead(reads);
                }
                catch (Exception)
                {
                }
            });
        }
        
        /// <summary>
        /// Runs reads under the shared lock and m_lock. Like BulkWrite, it lets an exception from
        /// reads propagate once both locks are released. reads must not call a bulk method, Flush
        /// or Dispose on this instance, because dbLock rejects re-entry from the same thread.
        /// </summary>
        public void BulkRead(Action reads)
        {
            dbLock.EnterReadLock();
            try
            {
                lock (m_lock)
                {
                    reads();
                }
            }
            finally
            {
                dbLock.ExitReadLock();
            }
        }

        /// <summary>
        /// Queues BulkWrite on the thread pool. The outer catch also covers errors from taking the
        /// lock, so the task never ends faulted.
        /// </summary>
        public Task BulkWriteAsync(Action writes)
        {
            return Task.Run(() =>
            {
                try
                {
                    BulkWrite(writes);
                }
                catch (Exception)
                {
                }
            });
        }

        /// <summary>
        /// Runs writes while no reader or other writer is inside. Any exception from writes
        /// propagates once both locks are released.
        /// </summary>
        public void BulkWrite(Action writes)
        {
            dbLock.EnterWriteLock();
            try
            {
                lock (m_lock)
                {
                    writes();
                }
            }
            finally
            {
                dbLock.ExitWriteLock();
            }
        }

        /// <summary>
        /// Flushes each open table under the exclusive lock. Every table is flushed even when one
        /// throws; the failures are then rethrown together as an AggregateException.
        /// </summary>
        public void Flush()
        {
            dbLock.EnterWriteLock();
            try
            {
                lock (m_lock)
                {
                    List<Exception> errors = null;
                    foreach (var table in tables)
                    {
                        try
                        {
                            table.Value.Flush();
                        }
                        catch (Exception e)
                        {
                            (errors ??= new List<Exception>()).Add(e);
                        }
                    }

                    if (errors != null)
                    {
                        throw new AggregateException(errors);
                    }
                }
            }
            finally
            {
                dbLock.ExitWriteLock();
            }
        }

        /// <summary>
        /// Disposes and forgets every open table under the exclusive lock, after which
        /// Table&lt;T&gt; opens fresh ones. There is no catch, so a failing table Dispose
        /// propagates and the dictionary is not cleared.
        /// </summary>
        public void Dispose()
        {
            dbLock.EnterWriteLock();
            try
            {
                lock (m_lock)
                {
                    foreach (var table in tables)
                    {
                        table.Value.Dispose();
                    }

                    tables.Clear();
                }
            }
            finally
            {
                dbLock.ExitWriteLock();
            }
                
        }
    }
    
    /// <summary>
    /// Base type that lets DbInstance keep tables of different entity types in one dictionary and
    /// flush or dispose them without knowing T.
    /// </summary>
    internal abstract class DbTable
    {
        public abstract TableInfo GetInfo();
            
        public abstract void Compact();
        public abstract void Purge();
            
        public abstract int Count();
            
        public abstract Task DeleteByKeyAsync<K>(K key);
        public abstract void DeleteByKey(object key);
        public abstract void DeleteByKey<K>(K key);
        public abstract void Flush();

        public abstract System.IO.Stream FileStream();

        public abstract void CheckHeader();
        public abstract void Dispose();
    }
    
    /// <summary>
    /// Six-byte header at the start of a table file: a two-byte version followed by four bytes of
    /// flags, both in the machine byte order that BitConverter uses.
    /// </summary>
    internal class DBFileHeader
    {
        public static readonly UInt16 CURRENT_VERSION = 1;
        /// <summary>
        /// Bit 0 of Flags. SetWriteFlag and ClearWriteFlag change only this bit and leave the other
        /// bits as they were.
        /// </summary>
        public static readonly UInt32 WRITE_FLAG = 1;
        /// <summary>
        /// A new header starts at CURRENT_VERSION; only Deserialize replaces it with the value read
        /// from a file.
        /// </summary>
        public UInt16 Version { get; private set; } = CURRENT_VERSION;

        public UInt32 Flags { get; set; }

        /// <summary>
        /// Matches Serialize: 2 bytes for the UInt16 Version plus 4 bytes for the UInt32 Flags.
        /// </summary>
        public static int Length
        {
            get { return 2 + 4;  }
        }

        public byte[] Serialize()
        {
            var buffer = MiscUtils.CombineByteArrays(BitConverter.GetBytes(Version),
                BitConverter.GetBytes(Flags));

            return buffer;
        }

        /// <summary>
        /// Reads Version from bytes 0-1 and Flags from bytes 2-5, the inverse of Serialize.
        /// </summary>
        void Deserialize(byte[] buffer)
        {
            Version = BitConverter.ToUInt16(buffer, 0);
            Flags = BitConverter.ToUInt32(buffer, 2);
        }

        /// <summary>
        /// Always reads from offset 0, whatever the stream's current position. Bytes the stream
        /// does not supply stay zero, so an empty file decodes as Version 0 with no flags.
        /// </summary>
        public void Deserialize(System.IO.Stream stream)
        {
            stream.Seek(0, System.IO.SeekOrigin.Begin);

            
            var buffer = new byte[Length];
            stream.Read(buffer, 0, Length);
            Deserialize(buffer);
        }

        /// <summary>
        /// Sets the flag and writes the header straight away: Flags 0 becomes 1 on disk, and
        /// ClearWriteFlag turns 1 back into 0.
        /// </summary>
        public void SetWriteFlag(System.IO.Stream stream)
        {
            Flags |= WRITE_FLAG;
            Write(stream);
        }

        /// <summary>
        /// Overwrites the first six bytes with the current header and flushes, so the new flags
        /// reach the stream before any later write. The position is left just after the header, at
        /// 6.
        /// </summary>
        public void Write(System.IO.Stream stream)
        {
            stream.Seek(0, System.IO.SeekOrigin.Begin);
            stream.Write(Serialize(), 0, Length);
            stream.Flush();
        }
        public void ClearWriteFlag(System.IO.Stream stream)
        {
            Flags &= ~WRITE_FLAG;
            Write(stream);
        }
    }

    /// <summary>
    /// 21-byte record at FileOffset: bytes 0-3 hold DataSize, byte 4 the Deleted mark and bytes
    /// 5-20 the Hash. FileOffset itself is never written; the reader supplies it when
    /// deserializing.
    /// </summary>
    internal class DBObjectHeader
    {
        public byte[] Hash { get; set; } = new byte[16];
        /// <summary>
        /// Stays -1 until a Deserialize or the copy constructor sets it.
        /// </summary>
        public long FileOffset { get; set; } = -1;
        public DBObjectHeader()
        {
            
        }
        /// <summary>
        /// Copies by serializing and deserializing the original, so the copy gets its own Hash
        /// array instead of sharing one, and it takes over the original's FileOffset.
        /// </summary>
        public DBObjectHeader(DBObjectHeader original)
        {
            Deserialize(original.Serialize(), original.FileOffset);
        }

        public int DataSize { get; set; }
        
        /// <summary>
        /// 4 bytes for the Int32 DataSize, 16 for Hash and 1 for the bool, since
        /// BitConverter.GetBytes(bool) yields a single byte.
        /// </summary>
        public static int Length => 4 + 16 + 1;
        
        public bool Deleted { get; set; }

        /// <summary>
        /// Writes Hash as it stands, so the output matches Length only while Hash is 16 bytes long.
        /// </summary>
        public byte[] Serialize()
        {
            return MiscUtils.CombineByteArrays(BitConverter.GetBytes(DataSize), BitConverter.GetBytes(Deleted), Hash);
        }

        /// <summary>
        /// Copies the hash into the existing Hash array rather than replacing it. Any nonzero byte
        /// at position 4 reads as Deleted.
        /// </summary>
        public void Deserialize(byte[] buffer, long offset)
        {
            FileOffset = offset;
            DataSize = BitConverter.ToInt32(buffer, 0);
            Deleted = BitConverter.ToBoolean(buffer, 4);

            Buffer.BlockCopy(buffer, 5, Hash, 0, 16);
        }
        
        /// <summary>
        /// Seeks to offset and decodes one header there, in the same way as the buffer overload;
        /// bytes the stream does not supply stay zero.
        /// </summary>
        public void Deserialize(System.IO.Stream stream, long offset)
        {
            FileOffset = offset;
            stream.Seek(offset, System.IO.SeekOrigin.Begin);
            
            var buffer = new byte[Length];
            stream.Read(buffer, 0, Length);
            DataSize = BitConverter.ToInt32(buffer, 0);
            Deleted = BitConverter.ToBoolean(buffer, 4);

            Buffer.BlockCopy(buffer, 5, Hash, 0, 16);
        }
    }
    
    /// <summary>
    /// Orders (key, container) pairs by one named index. Ties when all components are equal; x is
    /// greater when no component is smaller and less when no component is larger; a mixed result
    /// falls back to the first nonzero component. Example: x [2,5] against y [1,5] gives [1,0], so 1; x
    /// [2,3] against y [1,7] gives [1,-1], which is mixed, so the first nonzero, 1.
    /// </summary>
    internal class IndexComparer : IComparer<KeyValuePair<object, DBObjectContainer>> {
        string index;
 
        public IndexComparer(string indexName)
        {
            index = indexName;
        }

        public int Compare(KeyValuePair<object, DBObjectContainer> x, KeyValuePair<object, DBObjectContainer> y)
        {
            // == on object compares references, so only the same key instance short-circuits;
            // equal keys boxed separately go on to the index comparison.
            if (x.Key == y.Key)
            {
                return 0;
            }
            
            // Positive entries mean x's component is larger. Both containers must hold an entry
            // for this index, or the dictionary lookup throws.
            var compare = x.Value.Compare(index, y.Value.Indexes[index]);

            var equal = compare.Where(v => v == 0).Count();
            if (equal == compare.Count())
            {
                return 0;
            }

            var greater = compare.Where(v => v > 0).Count();
            if (equal + greater == compare.Count())
            {
                return 1;
            }

            var less = compare.Where(v => v < 0).Count();
            if (equal + less == compare.Count())
            {
                return -1;
            }
            
            return compare.First(v => v != 0);
        }
    }

    
    /// <summary>
    /// One stored object: its on-disk header, its index values per index name, and the object
    /// itself, loaded and saved through callbacks supplied by the creator.
    /// </summary>
    internal class DBObjectContainer
    {
        private readonly Action<DBObjectContainer> _writeAction;
        private readonly Func<DBObjectContainer, object> _readAction;
        
        private object obj;
        
        public DBObjectHeader Header { get; set; } = new DBObjectHeader();
        public ConcurrentDictionary<string, object[]> Indexes { get; } = new ConcurrentDictionary<string, object[]>();

        public DBObjectContainer(Action<DBObjectContainer> writeAction, Func<DBObjectContainer, object> readAction)
        {
            _writeAction = writeAction;
            _readAction = readAction;
        }

        /// <summary>
        /// The getter loads through the read callback whenever the cached value is null, so an
        /// object that reads back as null is read again on each access. The setter only changes the
        /// cache; SaveObject must run to persist it.
        /// </summary>
        public object Object
        {
            get
            {
                if (obj == null)
                {
                    LoadObject();
                }

                return obj;
            }
            set
            {
                obj = value;
            }
        }

        public void LoadObject()
        {
            obj = _readAction(this);
        }

        public void SaveObject()
        {
            _writeAction(this);
        }

        /// <summary>
        /// Comparers keyed by exact runtime type. Types not listed, such as DateTime or byte,
        /// compare as equal in Compare. The string entry is culture-sensitive, as
        /// Comparer&lt;string&gt;.Default is.
        /// </summary>
        static Dictionary<Type, Func<object, object, int>> comparers = new Dictionary<Type, Func<object, object, int>>()
        {
            { typeof(bool), (object o1, object o2) => Comparer<bool>.Default.Compare((bool)o1, (bool)o2) },
            { typeof(char), (object o1, object o2) => Comparer<char>.Default.Compare((char)o1, (char)o2) },
            { typeof(uint), (object o1, object o2) => Comparer<uint>.Default.Compare((uint)o1, (uint)o2) },
            { typeof(double), (object o1, object o2) => Comparer<double>.Default.Compare((double)o1, (double)o2) },
            { typeof(float), (object o1, object o2) => Comparer<float>.Default.Compare((float)o1, (float)o2) },
            { typeof(int), (object o1, object o2) => Comparer<int>.Default.Compare((int)o1, (int)o2) },
            { typeof(long), (object o1, object o2) => Comparer<long>.Default.Compare((long)o1, (long)o2) },
            { typeof(short), (object o1, object o2) => Comparer<short>.Default.Compare((short)o1, (short)o2) },
            { typeof(ulong), (object o1, object o2) => Comparer<ulong>.Default.Compare((ulong)o1, (ulong)o2) },
            { typeof(string), (object o1, object o2) => Comparer<string>.Default.Compare((string)o1, (string)o2) }
        };


        
        /// <summary>
        /// Compares this container's values for indexName against obj1Index one component at a
        /// time; element i is positive when this container's value is larger. The comparer is
        /// chosen by obj1Index[i]'s type, so the stored value must box the same type (an int
        /// against a long fails the unboxing cast), and a null element throws when its type is
        /// read. obj1Index must not be longer than the stored array.
        /// </summary>
        public int[] Compare(string indexName, object[] obj1Index)
        {
            var compare = new int[obj1Index.Length];
            for (int i = 0; i < obj1Index.Length; ++i){
                int c = 0;
                var t = obj1Index[i].GetType();
                if(comparers.ContainsKey(t)){
                    c = comparers[t](Indexes[indexName][i], obj1Index[i]);
                }

                compare[i] = c;
            }
            
            return compare;
        }

        /// <summary>
        /// Lexicographic test: the first nonzero component decides whether op's Greater or Less bit
        /// is accepted, and only an all-equal result checks Equal. Example: [0,-1,1] stops at -1,
        /// so the result is whether op includes Less. op is tested bit by bit, so combined flags
        /// accept any of their outcomes.
        /// </summary>
        public bool Compare(string indexName, object[] obj1Index, ComparisonResult op)
        {
            var compare = Compare(indexName, obj1Index);
            
            foreach (var c in compare)
            {
                if (c > 0)
                {
                    return (op & ComparisonResult.Greater) > 0;
                }

                if (c < 0)
                {
                    return (op & ComparisonResult.Less) > 0;
                }
            }

            return (op & ComparisonResult.Equal) > 0;
        }
    }
}
