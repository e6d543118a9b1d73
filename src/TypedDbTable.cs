/*
 * Keeps one entity type's records in a file and mirrors them in a concurrent in-memory table keyed
 * by primary key. Each table entry is a container holding a record header, its index values and
 * the object. init scans the file once to build that table. Save and DeleteByKey change the table
 * under a write lock and then pass the container to the write action, which appends a record,
 * overwrites it in place or marks its header deleted. Reads take a read lock and return deep
 * copies, and Compact rewrites the file with only live records and then rescans it; file access is
 * serialized by locking on the stream, and each write is bracketed by setting and clearing a flag
 * in the file header.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading;
using System.Threading.Tasks;
using DraleRel.shared.Controllers;
using DraleRel.shared.Models.Storage;
using DraleRel.utils;
using Windows.Security.Cryptography;
using Windows.Security.Cryptography.Core;

namespace DraleRel
{
    /// <summary>
    /// Entities must derive from DBEntity so the table can ask each one for its primary key and for
    /// its value of every named index.
    /// </summary>
    internal class TypedDbTable<T> : DbTable where T : DBEntity
    {
        IDiagnosticLog m_log = InstanceManager.Environemnt[InstanceManager.GetDefaultNameSpace()].GetLogger<TypedDbTable<T>>();
        /// <summary>
        /// The MD5 of a serialized payload is stored in each record header; it is compared on save
        /// to detect changed content and on read to detect damaged bytes.
        /// </summary>
        private HashAlgorithmProvider hashProvider = HashAlgorithmProvider.OpenAlgorithm(HashAlgorithmNames.Md5);
        /// <summary>
        /// These callbacks are handed to every container this table creates, so container saves and
        /// loads run this table's file logic.
        /// </summary>
        private Action<DBObjectContainer> _writeAction;
        private Func<DBObjectContainer, object> _readAction;
        /// <summary>
        /// Holds only records that are not deleted, keyed by primary key: init skips deleted
        /// headers and DeleteByKey removes the key. IndexQuery scans it directly under tableLock.
        /// </summary>
        public ConcurrentDictionary<object, DBObjectContainer> table = new ConcurrentDictionary<object, DBObjectContainer>();
        /// <summary>
        /// Guards the table: init, Save, DeleteByKey and Dispose take write mode, while lookups and
        /// queries take read mode. File I/O is serialized separately with lock(fileStream).
        /// </summary>
        private ReaderWriterLockSlim tableLock = new ReaderWriterLockSlim();
        private bool disposed;
        private DBFileHeader _fileHeader;
        /// <summary>
        /// Index names whose values are computed for every object on load and on save, in this
        /// order.
        /// </summary>
        private string[] indexes;
        private Stream fileStream;
        private ZentezaFileHandle _file;

        /// <summary>
        /// The file is opened and scanned right away through preInitialize and init, so a new table
        /// already holds every live record.
        /// </summary>
        public TypedDbTable(string[] indexNames, ZentezaFileHandle file)
        {
            _file = file;
            preInitialize(indexNames);
        }

        /// <summary>
        /// Both callbacks must exist before init runs, because init passes them to each container
        /// it creates while scanning.
        /// </summary>
        private void preInitialize(string[] indexNames)
        {
            _fileHeader = new DBFileHeader();
            indexes = indexNames;
            _writeAction = (cont) =>
            {
                // A container without an object has nothing to serialize.
                if (cont.Object == null)
                {
                    return;
                }

                //we save something new
                if (cont.Header.FileOffset == -1)
                {
                    // A record deleted before it ever reached the file is simply dropped.
                    if (cont.Header.Deleted)
                    {
                        return;
                    }
                    // DataSize and Hash are filled in before the header is serialized, so the
                    // header written below describes this exact payload.
                    byte[] buffer = Serialize((T)cont.Object);
                    cont.Header.DataSize = buffer.Length;
                    cont.Header.Hash = hashProvider.HashData(buffer.AsBuffer()).ToArray();

                    lock (fileStream)
                    {
                        // The flag is set before the bytes are written and cleared after them;
                        // CheckHeader throws while it is set in _fileHeader.
                        _fileHeader.SetWriteFlag(fileStream);
                        // A new record is always appended: its header goes at the current end of
                        // the file and its payload right after it, so it occupies the header
                        // length plus DataSize bytes.
                        cont.Header.FileOffset = (int)fileStream.Length;
                        fileStream.Seek(cont.Header.FileOffset, SeekOrigin.Begin);
                        fileStream.Write(cont.Header.Serialize(), 0, DBObjectHeader.Length);
                        fileStream.Write(buffer, 0, buffer.Length);
                        fileStream.Flush();
                        _fileHeader.ClearWriteFlag(fileStream);
                    }
                }
                else if (cont.Header.Deleted)
                {
                    //we can ignore length truncate
                    //we just save our flag
                    lock (fileStream)
                    {
                        _fileHeader.SetWriteFlag(fileStream);
                        // Deleting an existing record rewrites only its header at the same offset;
                        // the payload bytes stay in the file until Compact drops them.
                        fileStream.Seek(cont.Header.FileOffset, SeekOrigin.Begin);
                        //we save our header with new flag
                        fileStream.Write(cont.Header.Serialize(), 0, DBObjectHeader.Length);
                        fileStream.Flush();
                        _fileHeader.ClearWriteFlag(fileStream);
                    }
                }
                else
                {

                    //we check our hashsum to compare objects
                    byte[] buffer = Serialize((T)cont.Object);                    
                    // The hash of the new payload decides whether anything changed since the last
                    // write.
                    var h = hashProvider.HashData(buffer.AsBuffer()).ToArray();
                   

                    //we check our object's length to avoid data intercept
                    //and rewrite if our length is shorter ( doesn't rewrite other stuff)
                    if (buffer.Length == cont.Header.DataSize)
                    {
                        // Same size and same hash means the stored bytes already match, so nothing
                        // is written.
                        if (MiscUtils.ByteArraysEquals(cont.Header.Hash, h))
                        {
                            return;
                        }
                        else
                        {
                            cont.Header.Hash = h;
                        }

                        lock (fileStream)
                        {
                            _fileHeader.SetWriteFlag(fileStream);
                            // Same size but new content is overwritten in place; this cannot spill
                            // into the next record because the length is unchanged.
                            fileStream.Seek(cont.Header.FileOffset, SeekOrigin.Begin);
                            //we save our header with new flag
                            fileStream.Write(cont.Header.Serialize(), 0, DBObjectHeader.Length);
                            fileStream.Write(buffer, 0, buffer.Length);
                            fileStream.Flush();
                            _fileHeader.ClearWriteFlag(fileStream);
                        }

                    }
                    else
                    {
                        //we need to write our object in new place
                        //to save it's length
                        //we save deep copy header with delete flag
                        //to truncate and garbage collect db file
                        DBObjectHeader t = new DBObjectHeader(cont.Header);

                        // From here cont.Header describes the new payload, while t still holds the
                        // old offset and size.
                        cont.Header.DataSize = buffer.Length;
                        cont.Header.Hash = h;

                        lock (fileStream)
                        {
                            // A payload of a different size is appended as a fresh record. For
                            // example, a record at offset 200 that grows from 40 to 60 bytes gets
                            // a new header and 60 bytes at the current file length.
                            cont.Header.FileOffset = (int)fileStream.Length;

                            _fileHeader.SetWriteFlag(fileStream);

                            //we save our new object in new place
                            fileStream.Seek(cont.Header.FileOffset, SeekOrigin.Begin);
                            fileStream.Write(cont.Header.Serialize(), 0, DBObjectHeader.Length);
                            fileStream.Write(buffer, 0, buffer.Length);

                            //we save old header with delete flag
                            t.Deleted = true;
                            // The old slot is marked deleted in place so scans skip it and Compact
                            // removes it. Its DataSize is unchanged, so a scan still steps over
                            // the old bytes correctly.
                            fileStream.Seek(t.FileOffset, SeekOrigin.Begin);
                            fileStream.Write(t.Serialize(), 0, DBObjectHeader.Length);
                            fileStream.Flush();
                            _fileHeader.ClearWriteFlag(fileStream);
                        }

                        t = null;
                    }
                }
            };

            _readAction = (cont) =>
            {
                try
                {
                    // A record that was never written has no bytes to read.
                    if (cont.Header.FileOffset == -1)
                    {
                        return null;
                    }

                    // The payload starts immediately after the record header.
                    var offset = ((int)cont.Header.FileOffset) + DBObjectHeader.Length;
                    byte[] buffer = new byte[cont.Header.DataSize];
                    lock (fileStream)
                    {
                        fileStream.Seek(offset, SeekOrigin.Begin);
                        fileStream.Read(buffer, 0, cont.Header.DataSize);
                    }
                    // A payload whose MD5 differs from the stored hash is treated as corrupted;
                    // the exception is caught below and logged, and the caller gets null.
                    if (!MiscUtils.ByteArraysEquals(hashProvider.HashData(buffer.AsBuffer()).ToArray(), cont.Header.Hash))
                    {
                        throw new Exception("Db is corrupted");
                    }
                    return Deserialize(buffer);
                }
                catch (Exception e)
                {
                    m_log.Error(e.ToString());
                    return null;
                }
            };

            init();
        }

        /// <summary>
        /// Holds the write lock so no reader or writer uses the stream or the table while they are
        /// torn down. The return inside try still runs finally, which releases the lock.
        /// </summary>
        public override void Dispose()
        {
            try
            {
                tableLock.EnterWriteLock();
                if (disposed)
                {
                    return;
                }

                if (fileStream != null)
                {
                    fileStream.Dispose();
                    fileStream = null;
                }

                _file = null;
                table.Clear();
                GC.Collect();
            }
            finally
            {
                tableLock.ExitWriteLock();
            }
        }
        /// <summary>
        /// Throws while the write flag is set in the loaded file header, that is, when a set/clear
        /// bracket around a write did not finish.
        /// </summary>
        public override void CheckHeader()
        {
            if ((_fileHeader.Flags & DBFileHeader.WRITE_FLAG) == DBFileHeader.WRITE_FLAG)
            {
                throw new Exception("Incomplete write in DB");
            }
        }

        /// <summary>
        /// Rebuilds the table from the file under the write lock. It reopens the stream, writes a
        /// fresh header if the file is too short to hold one or reads the existing header
        /// otherwise, then walks the records that follow.
        /// </summary>
        void init()
        {
            try
            {
                tableLock.EnterWriteLock();
                table.Clear();

                if (fileStream != null)
                {
                    fileStream.Dispose();
                }

                _fileHeader = new DBFileHeader();
                fileStream = ZentezaFileHandle.CreateOrOpenFile(_file);

                //try to get header
                if (fileStream.Length < DBFileHeader.Length)
                {
                    // A new or truncated file gets its header before anything else is written.
                    _fileHeader.Write(fileStream);
                }
                else
                {
                    _fileHeader.Deserialize(fileStream);
                }

                // Scanning only starts when the file holds more than a file header plus one object
                // header.
                if (fileStream.Length > DBObjectHeader.Length + DBFileHeader.Length)
                {
                    fileStream.Seek(DBFileHeader.Length, SeekOrigin.Begin);
                    DBObjectContainer cont = null;
                    // Each pass steps to offset + header length + DataSize. For example, a record
                    // at offset 100 with 40 data bytes is followed by the next header at 140 plus
                    // the header length; the loop stops when that end equals the file length.
                    do
                    {
                        cont = new DBObjectContainer(_writeAction, _readAction);
                        // The header is read at the current position, which is where the previous
                        // record ended.
                        cont.Header.Deserialize(fileStream, fileStream.Position);
                        //we ignore deleted objects
                        if (!cont.Header.Deleted)
                        {
                            cont.LoadObject();
                            //we build indexes
                            try
                            {
                                if (cont != null && cont.Object != null)
                                {
                                    foreach (var index in indexes)
                                    {
                                        // Index values are captured from the loaded object so
                                        // queries can compare them without reloading it.
                                        cont.Indexes.TryAdd(index, ((T)cont.Object).GetIndex(index));
                                    }
                                    // TryAdd keeps the first record seen for a primary key; a
                                    // later live record with the same key is not added.
                                    table.TryAdd(((T)cont.Object).GetPrimaryKey(), cont);
                                }
                                else
                                {
                                    // Reaching here means the object did not load, for example
                                    // when the read action returned null after a hash mismatch.
                                    m_log.Error("Bad Object in Database!");
                                }
                            }
                            catch (Exception ex)
                            {
                                m_log.Error(ex.ToString());
                            }

                            //we don't need an object because we have flushed it into the database
                            cont.Object = null;
                        }

                        //move next
                        fileStream.Seek(cont.Header.FileOffset + DBObjectHeader.Length + cont.Header.DataSize, SeekOrigin.Begin);
                    } while ((cont.Header.FileOffset + DBObjectHeader.Length + cont.Header.DataSize != fileStream.Length));

                }
            }
            catch (Exception ex)
            {
                // Any failure ends the scan; records read up to that point stay in the table and
                // the error is only logged.
                m_log.Error(ex.ToString());
            }
            finally
            {
                tableLock.ExitWriteLock();
            }
        }

        /// <summary>
        /// Locks the stream so the flush cannot interleave with a write callback.
        /// </summary>
        public override void Flush()
        {
            if (disposed)
            {
                init();
            }
            lock (fileStream)
            {
                fileStream.Flush();
            }
        }

        /// <summary>
        /// Both figures report the current file length, which includes the bytes of deleted
        /// records.
        /// </summary>
        public override TableInfo GetInfo()
        {
            if (disposed)
            {
                init();
            }
            return new TableInfo
            {
                DataSize = fileStream.Length,
                EffectiveDataSize = fileStream.Length
            };
        }

        /// <summary>
        /// Returns deep copies taken under the read lock, so callers can change the results without
        /// touching the cached objects.
        /// </summary>
        public List<T> LoadAll()
        {
            if (disposed)
            {
                init();
            }
            var query = new List<T>();
            tableLock.EnterReadLock();
            try
            {
                foreach (var curr in table)
                {
                    query.Add(DeepCopy((T)curr.Value.Object));
                }
            }
            finally
            {
                tableLock.ExitReadLock();
            }
            return query;
        }

        /// <summary>
        /// Exposes the live stream, which the write and read callbacks lock on.
        /// </summary>
        public override Stream FileStream()
        {
            return fileStream;
        }

        /// <summary>
        /// Rewrites the file keeping only records whose header is not deleted, then rescans it.
        /// </summary>
        public override void Compact()
        {
            try
            {
                if (disposed)
                {
                    init();
                }
                //we can compact only non-empty tables
                if (fileStream.Length > DBObjectHeader.Length)
                {
                    lock (fileStream)
                    {
                        fileStream.Seek(DBFileHeader.Length, SeekOrigin.Begin);
                        // The buffer is sized to the whole file, so the surviving records, which
                        // can never be larger than the file, always fit.
                        byte[] newBuffer = new byte[fileStream.Length];
                        int index = 0;
                        DBObjectHeader cont;
                        do
                        {
                            //we make a copy of header for truncated file
                            cont = new DBObjectHeader();
                            byte[] buffer = new byte[DBObjectHeader.Length];
                            fileStream.Read(buffer, 0, DBObjectHeader.Length);
                            // The raw header bytes are kept in buffer so a live record can be
                            // copied unchanged.
                            cont.Deserialize(buffer, fileStream.Position - DBObjectHeader.Length);
                            //we make deep copy only for non-deleted objects
                            if (!cont.Deleted)
                            {
                                // Live records are packed back to back in newBuffer, so index ends
                                // up as the total number of surviving bytes.
                                Buffer.BlockCopy(buffer, 0, newBuffer, index, buffer.Length);
                                index += buffer.Length;
                                byte[] dataBuffer = new byte[cont.DataSize];
                                fileStream.Read(dataBuffer, 0, cont.DataSize);
                                Buffer.BlockCopy(dataBuffer, 0, newBuffer, index, dataBuffer.Length);
                                index += dataBuffer.Length;
                            }

                            //move next
                            fileStream.Seek(cont.FileOffset + DBObjectHeader.Length + cont.DataSize, SeekOrigin.Begin);
                        } while ((cont.FileOffset + DBObjectHeader.Length + cont.DataSize != fileStream.Length));


                        // The file is truncated, then the packed records are written starting
                        // right after the file header region, with the write flag bracketing the
                        // rewrite.
                        fileStream.SetLength(0);
                        fileStream.Flush();
                        _fileHeader.SetWriteFlag(fileStream);
                        fileStream.Seek(DBFileHeader.Length, SeekOrigin.Begin);
                        fileStream.Write(newBuffer, 0, index);
                        fileStream.Flush();
                        _fileHeader.ClearWriteFlag(fileStream);
                    }
                    //and we need to reinit our db and rebuild indexes
                    //or rebuild indexes in all objects
                    init();
                }
            }
            catch (Exception e)
            {
                // Errors are logged and not rethrown.
                m_log?.Error(e.ToString());

            }
        }

        /// <summary>
        /// Empties the file; init then writes a fresh header and leaves the table empty.
        /// </summary>
        public override void Purge()
        {
            if (disposed)
            {
                init();
            }
            lock (fileStream)
            {
                fileStream.SetLength(0);
                fileStream.Flush();
            }
            init();
        }

        /// <summary>
        /// Counts the live keys in the table, not the records in the file.
        /// </summary>
        public override int Count()
        {
            if (disposed)
            {
                init();
            }
            tableLock.EnterReadLock();
            int cnt = 0;
            try
            {
                cnt = table.Count;
            }
            finally
            {
                tableLock.ExitReadLock();
            }

            return cnt;
        }

        /// <summary>
        /// Runs DeleteByKey on a thread-pool task.
        /// </summary>
        public override Task DeleteByKeyAsync<K>(K key)
        {
            return Task.Run(() =>
            {
                DeleteByKey(key);
            });
        }

        /// <summary>
        /// A missing key does nothing. Otherwise the container leaves the table before its header
        /// is saved with Deleted set, so queries and loads stop seeing it while its bytes remain in
        /// the file until Compact.
        /// </summary>
        public override void DeleteByKey(object key)
        {
            if (disposed)
            {
                init();
            }
            tableLock.EnterWriteLock();
            try
            {
                if (table.ContainsKey(key))
                {
                    DBObjectContainer cont;
                    table.TryRemove(key, out cont);
                    cont.Header.Deleted = true;
                    cont.SaveObject();
                }
            }
            finally
            {
                tableLock.ExitWriteLock();
            }
        }

        /// <summary>
        /// The key is boxed so the lookup goes through the same object-keyed dictionary, which
        /// means the boxed value must equal the stored primary key.
        /// </summary>
        public override void DeleteByKey<K>(K key)
        {
            DeleteByKey((object)key);
        }

        /// <summary>
        /// Starts a query on indexName that is already filtered to entries whose index value equals
        /// val.
        /// </summary>
        public IndexQuery<T, I1> IndexQueryByKey<I1>(string indexName, I1 val)
        {
            if (disposed)
            {
                init();
            }
            var query = new IndexQuery<T, I1>(this, indexName, tableLock);
            return query.Key(val);
        }

        public IndexQuery<T, I1> IndexQuery<I1>(string indexName)
        {
            if (disposed)
            {
                init();
            }
            var query = new IndexQuery<T, I1>(this, indexName, tableLock);
            return query;
        }

        /// <summary>
        /// Starts a query over an index built from two values.
        /// </summary>
        public DualKeyIndexQuery<T, I1, I2> IndexQuery<I1, I2>(string indexName)
        {
            if (disposed)
            {
                init();
            }
            var query = new DualKeyIndexQuery<T, I1, I2>(this, indexName, tableLock);
            return query;
        }

        /// <summary>
        /// Returns a deep copy of the cached object, or default(T) when the key is absent.
        /// </summary>
        public T LoadByKey(object key)
        {
            if (disposed)
            {
                init();
            }
            tableLock.EnterReadLock();
            try
            {
                if (table.ContainsKey(key))
                {
                    return DeepCopy((T)table[key].Object);
                }
                return default(T);
            }
            finally
            {
                tableLock.ExitReadLock();
            }
        }

        public T LoadByKey<K>(K key)
        {
            return LoadByKey((object)key);
        }

        public Task<T> LoadByKeyAsync<K>(K key)
        {
            return Task.Run(() => LoadByKey(key));
        }

        /// <summary>
        /// A failure is logged and yields default(T) instead of throwing.
        /// </summary>
        T Deserialize(byte[] buffer)
        {
            try
            {
                return DataStorageController.Deserialize<T>(buffer);
            }
            catch (Exception e)
            {
                m_log.Error(e.ToString());
                return default(T);
            }
        }

        /// <summary>
        /// On failure the error is logged, the entries of a NetworkRequest's Data are written to
        /// the debug log, and an empty array is returned.
        /// </summary>
        byte[] Serialize(T obj)
        {
            using (MemoryStream ms = new MemoryStream())
            {
                try
                {
                    DataStorageController.Serialize(obj, ms);
                    ms.Flush();
                    return ms.ToArray();
                }
                catch (Exception ex)
                {
                    m_log.Error(ex.ToString());
                    try
                    {
                        if (obj is NetworkRequest)
                        {
                            foreach (var dict in ((NetworkRequest)(object)obj).Data)
                            {
                                m_log.Debug(string.Format("Key = {0}, Value = {1}", dict.Key, dict.Value));
                            }
                        }
                        ms.Flush();
                    }
                    catch (Exception e)
                    {
                        m_log.Debug(e.ToString());
                    }
                }
            }

            return new byte[0];
        }

        /// <summary>
        /// Copies by a serialize/deserialize round trip, so the copy shares no references with
        /// source.
        /// </summary>
        private T DeepCopy(T source)
        {
            return Deserialize(Serialize(source));
        }

        /// <summary>
        /// Runs under the write lock. An existing key is rewritten only when the MD5 of the new
        /// object's serialized form differs from the stored hash, and a new key gets a fresh
        /// container; in both cases the table keeps its own deep copy and recomputes indexes from
        /// it before the container is saved.
        /// </summary>
        public void Save(T obj)
        {
            if (disposed)
            {
                init();
            }
            tableLock.EnterWriteLock();
            try
            {
                var key = obj.GetPrimaryKey();
                if (table.ContainsKey(key))
                {
                    // serialize new obj and old obj and compare buffers before allocate new memory
                    var curr = table[key];
                    var buffer = Serialize(obj);
                    var objhash = hashProvider.HashData(buffer.AsBuffer()).ToArray();
                    // Equal hashes mean the serialized content is unchanged, so nothing is copied
                    // or written.
                    if (!MiscUtils.ByteArraysEquals(objhash, curr.Header.Hash))
                    {
                        curr.Object = DeepCopy(obj);
                        // Old index values are cleared first so an index whose value changed is
                        // not left stale.
                        curr.Indexes.Clear();
                        foreach (var index in indexes)
                        {
                            curr.Indexes.TryAdd(index, ((T)curr.Object).GetIndex(index));
                        }
                        curr.SaveObject();
                    }
                }
                else
                {
                    var cont = new DBObjectContainer(_writeAction, _readAction) { Object = DeepCopy(obj) };
                    foreach (var index in indexes)
                    {
                        cont.Indexes.TryAdd(index, ((T)cont.Object).GetIndex(index));
                    }
                    table.TryAdd(key, cont);
                    cont.SaveObject();
                }
            }
            catch (Exception ex)
            {
                // Errors are logged, and finally still releases the lock.
                m_log?.Error(ex.ToString());
            }
            finally
            {
                tableLock.ExitWriteLock();
            }
        }

        /// <summary>
        /// A null object is rejected on the calling thread with an error log and a short delay task
        /// instead of a save task.
        /// </summary>
        public Task SaveAsync(T obj)
        {
            if (obj == null)
            {
                m_log.Error("Can't save a null object to database!");
                return Task.Delay(1);
            }
            return Task.Run(() => Save(obj));
        }

        public Task<List<T>> LoadAllAsync()
        {
            return Task.Run(() => LoadAll());
        }
    }
}
