/*
 * Keeps lists of entities in JSON files, one file per entity type named after its full type name
 * with an .ajson extension in the directory from the connection string. Queries and changes are
 * served from in-memory lists held in a process-wide MemoryCache entry keyed by the connection
 * string's memorykey, so stores with the same key share lists. GetEntities loads a type's file on
 * first use or whenever its cached list is empty. Add, remove and update change the cached list
 * under one static lock and then rewrite the whole file through Flush; adds and removes undo their
 * in-memory change if the write fails.
 */
using com.galnotia.sw.core.data;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Threading.Tasks;
using System.Runtime.Caching;
using System.IO;
using System.Threading;
using System.Linq.Expressions;
namespace com.galnotia.sw.core.io
{
    /// <summary>File Db provider item</summary>
    public class FileStore
    {
        /// <summary>Sets the connection string</summary>
        /// <param name = "ConnectionString">The ConnectionString property</param>
        public FileStore(string ConnectionString)
        {
            // The path and memorykey values of the connection string pick the folder for the files
            // and the MemoryCache entry that holds this store's lists.
            DirectoryName = ConnectionStringParser.GetValue(ConnectionString, "path");
            CacheName = ConnectionStringParser.GetValue(ConnectionString, "memorykey");
            // The per-key dictionary is made only once, so a second store built with the same
            // memorykey reuses the first one's cached lists instead of replacing them.
            if (!Cache.Contains(CacheName))
                Cache[CacheName] = new Dictionary<string, object>();

            // Directory.CreateDirectory also creates any missing parent folders, so a nested path
            // works on first use.
            if (!System.IO.Directory.Exists(DirectoryName))
            {
                System.IO.Directory.CreateDirectory(DirectoryName);
            }
        }
        /// <summary>
        /// Reads a type's whole file and deserializes it into a new list. An empty file gives an
        /// empty string, which deserializes to null, and GetEntities turns that null into an empty
        /// list. Exceptions from reading or parsing are not caught here and reach the caller.
        /// </summary>
        private List<TEntity> Load<TEntity>()
        {
            Mutex m = null;
            try
            {
                try
                {
                    // The mutex name is built from the entity type's full name, so every Load and
                    // Flush for the same type, in this or another process, waits on the same
                    // mutex. The Global prefix puts the name in the machine-wide namespace.
                    m = Mutex.OpenExisting($"Global\\{typeof(TEntity).FullName}");
                }
                catch (Exception)
                {
                    // OpenExisting throws when no mutex of that name exists yet, and that case is
                    // handled by creating one that is not initially owned.
                    m = new Mutex(false, $"Global\\{typeof(TEntity).FullName}");
                }

                try
                {
                    // With an infinite timeout WaitOne blocks until the mutex is free, so the else
                    // branch below only runs if WaitOne returns false.
                    if (m.WaitOne(Timeout.Infinite))
                    {
                        // Using statement with FileStream.
                        using (FileStream stream = new FileStream(Path.Combine(DirectoryName, $"{typeof(TEntity).FullName}.ajson"), FileMode.OpenOrCreate, FileAccess.Read, FileShare.ReadWrite))
                        {
                            string data = "";
                            // The buffer is sized to the file's current length and filled in one
                            // Read call, and then the bytes are decoded as UTF-8.
                            byte[] bytes = new byte[stream.Length];
                            stream.Read(bytes, 0, (int)stream.Length);
                            data = System.Text.Encoding.UTF8.GetString(bytes);
                            stream.Close();
                            // The stream is opened with OpenOrCreate, so a missing file is created
                            // empty here. Flush opens with Truncate, which needs the file to
                            // exist, so the Load done on first access by GetEntities is what makes
                            // later writes possible.
                            return JsonConvert.DeserializeObject<List<TEntity>>(data);
                        }
                    }
                    else
                    {
                        return default;
                    }
                }
                finally
                {
                    // The mutex is released on every path out of the wait, including a return from
                    // inside the using block.
                    if (m != null)
                        m.ReleaseMutex();
                }
            }
            finally
            {
                if (m != null)
                    m.Dispose();
                m = null;
            }
        }
        /// <summary>
        /// Serializes the full sequence and overwrites the type's file under the same named mutex
        /// as Load. It returns true on success; any exception, for example Truncate on a file that
        /// does not exist, is caught and returned as false, which the callers use to roll back.
        /// </summary>
        private bool Flush<TEntity>(IEnumerable<TEntity> Entitys)
        {
            Mutex m = null;
            try
            {
                try
                {
                    m = Mutex.OpenExisting($"Global\\{typeof(TEntity).FullName}");
                }
                catch (Exception)
                {
                    m = new Mutex(false, $"Global\\{typeof(TEntity).FullName}");
                }

                try
                {
                    if (m.WaitOne(Timeout.Infinite))
                    {
                        // Using statement with FileStream.
                        using (FileStream stream = new FileStream(Path.Combine(DirectoryName, $"{typeof(TEntity).FullName}.ajson"), FileMode.Truncate, FileAccess.ReadWrite, FileShare.ReadWrite))
                        {
                            // Indented JSON of the whole list replaces the old content. Truncate
                            // has already emptied the file, so no stale bytes from a longer
                            // earlier version remain.
                            string data = JsonConvert.SerializeObject(Entitys, Formatting.Indented);
                            byte[] bytes = System.Text.Encoding.UTF8.GetBytes(data);
                            stream.Write(bytes, 0, bytes.Length);
                            stream.Close();
                        }
                        return true;
                    }
                    else
                    {
                        return false;
                    }
                }
                finally
                {
                    if (m != null)
                        m.ReleaseMutex();
                }
            }
            catch (Exception)
            {
                return false;
            }
            finally
            {
                if (m != null)
                    m.Dispose();
                m = null;
            }
        }
        /// <summary>Do DB's ADD (INSERT) operation with an example Entity. Somewhat equal to `ADD TO` operator</summary>
        /// <param name = "Entity">The example entity</param>
        /// <returns>The System.Boolean value</returns>
        public async Task<bool> AddAsync<TEntity>(TEntity Entity) where TEntity : BaseClass, new()
        {
            // The work runs on a thread-pool thread so the blocking lock, mutex and file I/O do
            // not run on the caller's thread.
            return await Task.Run(() =>
            {
                // One lock for all stores in the process, as they share the cached lists, spans
                // the lookup, change and write.
                lock (lockObject)
                {
                    var dataKey = typeof(TEntity).FullName;
                    var Cache = default(Dictionary<string, object>);
                    // The local Cache hides the static MemoryCache field and receives the per-key
                    // dictionary from GetEntities. The returned list is the cached list itself, so
                    // adding to it changes what every reader of this memorykey sees.
                    dynamic entities = GetEntities<TEntity>(dataKey, out Cache);
                    (entities as List<TEntity>).Add(Entity);
                    Cache[dataKey] = entities;

                    // When the write fails, the just-added entity is removed again, so the cached
                    // list matches the file as it was before the call.
                    var result = Flush(entities);
                    if (!result)
                    {
                        (entities as List<TEntity>).Remove(Entity);
                        return false;
                    }
                    return true;
                }
            });
        }
        /// <summary>Do DB's ADD (INSERT) operation with an list of example Entitys. Somewhat equal to `ADD TO` operator with multiple insert.</summary>
        /// <param name = "Entitys">The list of Entitys</param>
        /// <returns>The System.Boolean value</returns>
        public async Task<bool> AddRangeAsync<TEntity>(IEnumerable<TEntity> Entitys) where TEntity : BaseClass, new()
        {
            return await Task.Run(() =>
            {
                lock (lockObject)
                {
                    var dataKey = typeof(TEntity).FullName;
                    var Cache = default(Dictionary<string, object>);
                    var entities = GetEntities<TEntity>(dataKey, out Cache);
                    // All new items are appended before a single Flush, so the file is written
                    // once for the whole range.
                    foreach (var e in Entitys)
                    {
                        (entities as List<TEntity>).Add(e);
                    }

                    Cache[dataKey] = entities;

                    // On failure each added item is removed again by List.Remove, which takes out
                    // the first equal element.
                    var result = Flush(entities);
                    if (!result)
                    {
                        foreach (var e in Entitys)
                        {
                            (entities as List<TEntity>).Remove(e);
                        }
                        return false;
                    }
                    return true;
                }
            });
        }
        /// <summary>Do DB's QUERY (SELECT) operation. Somewhat equal to `FROM TABLENAME` operator</summary>
        /// <returns>The IQueryable&lt;TEntity&gt; result where TEntity: class, new()</returns>
        public async Task<IEnumerable<TEntity>> GetAllAsync<TEntity>() where TEntity : BaseClass, new()
        {
            // Returns the cached list itself rather than a copy.
            return await Task.Run(() =>
            {
                return GetEntities<TEntity>();
            });
        }
        /// <summary>Do DB's QUERY (SELECT) operation with paging. Somewhat equal to `FROM TABLENAME` operator</summary>
        /// <returns>The IQueryable&lt;TEntity&gt; result where TEntity: class, new()</returns>
        public async Task<IEnumerable<TEntity>> GetAsync<TEntity>(string Expression, int Page = 0, int PageSize = 0) where TEntity : BaseClass, new()
        {
            // Runs without the static lock apart from the lookup inside GetEntities. The Where and
            // paging results are deferred queries over the cached list and are evaluated only when
            // the caller enumerates them.
            return await Task.Run(() =>
            {
                var dataKey = typeof(TEntity).FullName;
                var Cache = default(Dictionary<string, object>);
                dynamic entities = GetEntities<TEntity>(dataKey, out Cache);


                // Paging is skipped only when Page and PageSize are both zero or less. With Page 0
                // and PageSize 0 the whole list is returned, or just the filtered sequence when an
                // expression is given.
                if (Page <= 0 && PageSize <= 0)
                {
                    if (string.IsNullOrWhiteSpace(Expression))
                    {
                        return entities;
                    }
                    else
                    {
                        // The string form goes through System.Linq.Dynamic.Core, which parses the
                        // text into a predicate over TEntity's members.
                        return (entities as List<TEntity>).AsQueryable().Where(Expression);
                    }

                }

                if (string.IsNullOrWhiteSpace(Expression))
                {
                    // Page counts from zero. For example, Page 2 and PageSize 10 skip 20 items and
                    // return items 20 to 29. Page 3 with PageSize 0 skips nothing and returns no
                    // items.
                    return (entities as List<TEntity>).AsQueryable().Skip(Page * PageSize).Take(PageSize);
                }
                else
                {
                    return (entities as List<TEntity>).AsQueryable().Where(Expression).Skip(Page * PageSize).Take(PageSize);
                }
            });
        }
        /// <summary>
        /// Same paging rules as the string overload, but the filter is a compiled-in expression
        /// tree instead of text, and a null expression means no filter.
        /// </summary>
        public async Task<IEnumerable<TEntity>> GetAsync<TEntity>(Expression<Func<TEntity, bool>> Expression, int Page = 0, int PageSize = 0) where TEntity : BaseClass, new()
        {
            return await Task.Run(() =>
            {
                var dataKey = typeof(TEntity).FullName;
                var Cache = default(Dictionary<string, object>);
                dynamic entities = GetEntities<TEntity>(dataKey, out Cache);


                if (Page <= 0 && PageSize <= 0)
                {
                    if (Expression == null)
                    {
                        return entities;
                    }
                    else
                    {
                        return (entities as List<TEntity>).AsQueryable().Where(Expression);
                    }

                }

                if (Expression == null)
                {
                    return (entities as List<TEntity>).AsQueryable().Skip(Page * PageSize).Take(PageSize);
                }
                else
                {
                    return (entities as List<TEntity>).AsQueryable().Where(Expression).Skip(Page * PageSize).Take(PageSize);
                }
            });
        }
        public async Task<TEntity> GetOneAsync<TEntity>(Expression<Func<TEntity, bool>> Expression) where TEntity : BaseClass, new()
        {
            return await Task.Run(() =>
            {
                var dataKey = typeof(TEntity).FullName;
                var Cache = default(Dictionary<string, object>);
                dynamic entities = GetEntities<TEntity>(dataKey, out Cache);

                // SingleOrDefault returns the default value, null here, when nothing matches and
                // throws InvalidOperationException when more than one item matches.
                return (entities as List<TEntity>).AsQueryable().SingleOrDefault(Expression);
            });
        }
        public async Task<TEntity> GetOneAsync<TEntity>(string Expression) where TEntity : BaseClass, new()
        {
            return await Task.Run(() =>
            {
                var dataKey = typeof(TEntity).FullName;
                var Cache = default(Dictionary<string, object>);
                dynamic entities = GetEntities<TEntity>(dataKey, out Cache);

                // Mirrors SingleOrDefault by hand for the string filter: null when nothing
                // matches, an exception for two or more matches. The deferred query is evaluated
                // again by each of Any, Count and First.
                var data = (entities as List<TEntity>).AsQueryable().Where(Expression);
                if (data == null || !data.Any())
                    return default(TEntity);

                if (data.Count() > 1)
                    throw new InvalidOperationException("More than one data found.");

                return data.First();
            });
        }
        /// <summary>Do DB's REMOVE (DELETE) operation with an example Expression. Somewhat equal to `DELETE FROM WHERE` operator</summary>
        /// <param name = "Expression">The example linq to object expression</param>
        /// <returns>The System.Boolean value</returns>
        public async Task<bool> RemoveAsync<TEntity>(string Expression) where TEntity : BaseClass, new()
        {

            return await Task.Run(() =>
            {
                lock (lockObject)
                {
                    var dataKey = typeof(TEntity).FullName;
                    var Cache = default(Dictionary<string, object>);
                    dynamic entities = GetEntities<TEntity>(dataKey, out Cache);

                    // The matches are copied with ToList before anything is removed, because
                    // removing from the list while the deferred Where still enumerates it would
                    // throw a collection-modified exception.
                    var RemovedElements = (entities as List<TEntity>).AsQueryable().Where(Expression).ToList<TEntity>();

                    // When nothing matches, the method returns false and the file is not written.
                    if (RemovedElements == null || !RemovedElements.Any())
                        return false;

                    foreach (TEntity item in RemovedElements)
                    {
                        (entities as List<TEntity>).Remove(item);
                    }

                    // On a failed write the removed items are appended back with AddRange, so they
                    // come back at the end of the cached list rather than at their old positions.
                    var result = Flush(entities);
                    if (!result)
                    {
                        (entities as List<TEntity>).AddRange(RemovedElements);
                        return false;
                    }
                    return true;
                }
            });
        }
        public async Task<bool> RemoveAsync<TEntity>(Expression<Func<TEntity, bool>> Expression) where TEntity : BaseClass, new()
        {

            return await Task.Run(() =>
            {
                lock (lockObject)
                {
                    var dataKey = typeof(TEntity).FullName;
                    var Cache = default(Dictionary<string, object>);
                    dynamic entities = GetEntities<TEntity>(dataKey, out Cache);

                    var RemovedElements = (entities as List<TEntity>).AsQueryable().Where(Expression).ToList<TEntity>();

                    if (RemovedElements == null || !RemovedElements.Any())
                        return false;


                    foreach (TEntity item in RemovedElements)
                    {
                        (entities as List<TEntity>).Remove(item);
                    }

                    // Same flow as the string overload, and the removed items are again restored
                    // at the end of the list when the write fails.
                    var result = Flush(entities);
                    if (!result)
                    {
                        (entities as List<TEntity>).AddRange(RemovedElements);
                        return false;
                    }
                    return true;
                }
            });
        }
        /// <summary>Do DB's REMOVE (DELETE) operation with an list of example Entitys.</summary>
        /// <param name = "Entitys">The example Entitys</param>
        /// <returns>The System.Boolean value</returns>
        public async Task<bool> RemoveRangeAsync<TEntity>(IEnumerable<TEntity> Entitys) where TEntity : BaseClass, new()
        {
            return await Task.Run(() =>
            {
                lock (lockObject)
                {
                    var dataKey = typeof(TEntity).FullName;
                    var Cache = default(Dictionary<string, object>);
                    dynamic entities = GetEntities<TEntity>(dataKey, out Cache);
                    // The incoming sequence is copied first so it is read only once while removing.
                    // Items not in the store are skipped, and only those removed are put back on a
                    // failed write.
                    var Removed = new List<TEntity>();
                    foreach (var e in Entitys.ToList())
                    {
                        if ((entities as List<TEntity>).Remove(e)) Removed.Add(e);
                    }

                    // The file is rewritten even when none of the given items were found, and the
                    // result is true if that write succeeds.
                    var result = Flush(entities);
                    if (!result)
                    {
                        (entities as List<TEntity>).AddRange(Removed);
                        return false;
                    }
                    return true;
                }
            });
        }
        /// <summary>Do DB's UPDATE operation with an example Entity. Somewhat equal to `UPDATE SET` operator</summary>
        /// <param name = "Entity">The example entity</param>
        /// <returns>The System.Boolean value</returns>
        public async Task<bool> UpdateAsync<TEntity>(TEntity Entity) where TEntity : BaseClass, new()
        {
            // Replaces the stored entity that has the same Id with the given instance, keeping its
            // position in the list, then rewrites the file.
            return await Task.Run(() =>
            {
                lock (lockObject)
                {
                    var dataKey = typeof(TEntity).FullName;
                    var Cache = default(Dictionary<string, object>);
                    dynamic entities = GetEntities<TEntity>(dataKey, out Cache);

                    // SingleOrDefault runs on a copy of the list and throws if two stored entities
                    // share the Id. IndexOf then finds the position of the matched instance in the
                    // cached list.
                    var result = (entities as List<TEntity>).ToList<TEntity>().SingleOrDefault<TEntity>(x => x.Id == Entity.Id);
                    if (result == null)
                        return false;

                    (entities as List<TEntity>)[(entities as List<TEntity>).IndexOf(result)] = Entity;

                    return Flush(entities);
                }
            });
        }
        /// <summary>Do DB's UPDATE operation with an list of example Entitys. Somewhat equal to `UPDATE SET` operator with multple update.</summary>
        /// <param name = "Entitys">The list of Entitys</param>
        /// <returns>The System.Boolean value</returns>
        public async Task<bool> UpdateRangeAsync<TEntity>(IEnumerable<TEntity> Entitys) where TEntity : BaseClass, new()
        {
            // Each entity replaces the stored one with its Id, and the file is written once at the
            // end.
            return await Task.Run(() =>
            {
                lock (lockObject)
                {
                    var dataKey = typeof(TEntity).FullName;
                    var Cache = default(Dictionary<string, object>);
                    dynamic entities = GetEntities<TEntity>(dataKey, out Cache);

                    // Every Id must be stored before any is replaced, so an unknown Id changes
                    // nothing.
                    if (Entitys.Any(Entity => !(entities as List<TEntity>).Any(x => x.Id == Entity.Id)))
                        return false;

                    // If the input holds two entities with the same Id, both replace the same slot
                    // in turn, so the later one is what gets stored.
                    foreach (var Entity in Entitys)
                    {
                        var result = (entities as List<TEntity>).ToList<TEntity>().SingleOrDefault<TEntity>(x => x.Id == Entity.Id);
                        if (result == null)
                            return false;

                        (entities as List<TEntity>)[(entities as List<TEntity>).IndexOf(result)] = Entity;
                    }

                    return Flush(entities);
                }
            });
        }
        /// <summary>
        /// Shared by every FileStore in the process. Its entry under each CacheName holds a
        /// dictionary from entity type full names to that type's cached list.
        /// </summary>
        private static MemoryCache Cache = MemoryCache.Default;
        /// <summary>
        /// The path of this store, from its connection string.
        /// </summary>
        private string DirectoryName;
        /// <summary>
        /// Key of this store's dictionary in the MemoryCache, taken from the memorykey value of the
        /// connection string.
        /// </summary>
        private String CacheName;
        private const String DefaultCacheName = "FileStore";
        /// <summary>
        /// Returns the cached list for dataKey and passes the per-key dictionary out through cache,
        /// so callers can store the list back under the same key.
        /// </summary>
        private dynamic GetEntities<TEntity>(string dataKey, out Dictionary<string, object> cache)
        {
            // Taken under the writers' lock, so a read never swaps a list that a write is changing.
            lock (lockObject)
            {
                // The cast gives the dictionary made in the constructor for this CacheName.
                cache = Cache[CacheName] as Dictionary<string, object>;

                // A missing key first gets an empty list, and the check below then loads the file
                // because that list is empty.
                if (!cache.ContainsKey(dataKey))
                {
                    cache[dataKey] = new List<TEntity>();
                }
                var entities = cache[dataKey];
                // An empty cached list causes a reload every time. For example, after the last
                // entity is removed the file holds an empty JSON array, so each later call reads
                // it again and gets an empty list.
                if (entities == null || (entities as List<TEntity>).Count <= 0)
                {
                    entities = Load<TEntity>();
                    if (entities == null)
                        entities = new List<TEntity>();
                    cache[dataKey] = entities;
                }

                return entities;
            }
        }
        /// <summary>
        /// One lock object is shared by all instances. Monitor locks are reentrant, so GetEntities
        /// can take it again while a writer already holds it on the same thread without
        /// deadlocking.
        /// </summary>
        private static object lockObject = new Object();
        /// <summary>
        /// Shorthand used by GetAllAsync that looks up the list under the type's full name and
        /// discards the dictionary.
        /// </summary>
        private dynamic GetEntities<TEntity>()
        where TEntity : BaseClass, new()
        {
            var dataKey = typeof(TEntity).FullName;
            var Cache = default(Dictionary<string, object>);
            dynamic entities = GetEntities<TEntity>(dataKey, out Cache);

            return entities;
        }
    }
}
