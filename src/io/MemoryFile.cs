/*
 * Keeps string content in named shared memory so that processes on the machine can hand it to one
 * another, with a named global mutex for each name. Write and Read build both the mutex name and
 * the mapping name from the lower-cased file name, so names that differ only in case reach the
 * same memory. Write creates or reopens the mapping, stores the content followed by a NUL, and
 * keeps the mapping open in a static dictionary. Read opens the existing mapping under the same
 * mutex and returns the text before the first NUL. The generic forms use the lower-cased full name
 * of T as the name and pass through Serialize and Deserialize, and each Async form runs its
 * synchronous twin through Task.Run.
 */
using System;
using com.galnotia.sw.core.system;
using System.Threading.Tasks;
using System.Threading;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Collections.Concurrent;

namespace com.galnotia.sw.core.io
{
    public class MemoryFile : BaseClass
    {
        /// <summary>
        /// Suffixes that follow the lower-cased name give the mutex and the mapping names of their
        /// own.
        /// </summary>
        private const string EXT_MUTEX = ".memory.mutex";
        private const string EXT_MMF = ".mmf";

        /// <summary>
        /// The mapping that Write made last for each name, held open so the shared memory lives
        /// on until the next Write of that name replaces it.
        /// </summary>
        private static readonly ConcurrentDictionary<string, MemoryMappedFile> Mappings = new ConcurrentDictionary<string, MemoryMappedFile>();

        public MemoryFile()
        {
            try
            {
            }
            catch (Exception)
            {
            }
            finally
            {
            }
        }

        /// <summary>
        /// Returns false when FileName or Content is null or empty, or when any step throws; the
        /// error itself is not passed on to the caller.
        /// </summary>
        public static bool Write(string FileName, string Content)
        {
            Mutex _Mutex = null;
            MemoryMappedFile _MemoryMappedFile = null;
            StreamWriter _StreamWriter = null;

            try
            {
                if (string.IsNullOrEmpty(FileName) || string.IsNullOrEmpty(Content)) throw new Exception("No file name or content was supplied");

                try
                {
                    // The mutex is opened if another caller already made it and created otherwise,
                    // unowned, so WaitOne below takes it; when two callers race, the named
                    // constructor opens the one that already exists.
                    _Mutex = Mutex.OpenExisting("Global\\" + FileName.ToLower() + EXT_MUTEX);
                }
                catch (Exception)
                {
                    _Mutex = new Mutex(false, "Global\\" + FileName.ToLower() + EXT_MUTEX);
                }

                // WaitOne without a timeout blocks until the mutex is free; a mutex left held by
                // an ended process throws AbandonedMutexException here, which the catch turns into
                // false.
                if (_Mutex.WaitOne())
                {
                    // The capacity is the UTF-8 byte count of Content plus one for the NUL that
                    // ends it, e.g. "abc" gives 4 bytes; the NUL also hides the tail of a longer
                    // earlier content under the same name. The earlier mapping is closed first, so
                    // a longer content gets a new mapping of its own size.
                    if (Mappings.TryRemove(FileName.ToLower(), out MemoryMappedFile _Earlier)) _Earlier.Dispose();
                    _MemoryMappedFile = MemoryMappedFile.CreateOrOpen(FileName.ToLower() + EXT_MMF, System.Text.Encoding.UTF8.GetByteCount(Content) + 1);
                    Mappings[FileName.ToLower()] = _MemoryMappedFile;
                    // CreateViewStream without arguments maps the whole capacity, and StreamWriter
                    // encodes UTF-8 by default, which matches the byte count used for the
                    // capacity.
                    _StreamWriter = new StreamWriter(_MemoryMappedFile.CreateViewStream());

                    _StreamWriter.Write(Content + "\0");
                    // Closing flushes the encoded text into the view before the mutex is released
                    // in finally.
                    _StreamWriter.Close();
                }

                return true;
            }
            catch (Exception)
            {
                return false;
            }
            finally
            {
                // The mapping stays open in Mappings, so the shared memory lives on.
                _MemoryMappedFile = null;

                if (_Mutex != null)
                {
                    _Mutex.ReleaseMutex();
                    _Mutex.Dispose();
                }

                if (_StreamWriter != null)
                {
                    _StreamWriter.Close();
                    _StreamWriter.Dispose();
                }

                _Mutex = null;
            }
        }

        public static async Task<bool> WriteAsync(string FileName, string Content)
        {
            // Task.Run keeps the blocking wait off the caller's thread, and Write takes and
            // releases the mutex on the same pool thread, as a Mutex requires.
            return await Task.Run(() => Write(FileName, Content));
        }

        /// <summary>
        /// The name comes from typeof(T), not from the runtime type of Data, so Read&lt;T&gt; must
        /// use the same T to find it.
        /// </summary>
        public static bool Write<T>(T Data)
        {
            try
            {
                if (Data == null) throw new Exception("No data submited");

                return Write(typeof(T).FullName.ToLower(), Serialize(Data));
            }
            catch (Exception)
            {
                return false;
            }
            finally
            {
            }
        }

        public static async Task<bool> WriteAsync<T>(T Data)
        {
            return await Task.Run(() => Write<T>(Data));
        }

        /// <summary>
        /// Returns null when FileName is null, when no mapping of that name is open in any process,
        /// or when any step throws.
        /// </summary>
        public static string Read(string FileName)
        {
            Mutex _Mutex = null;
            StreamReader _StreamReader = null;

            try
            {
                try
                {
                    _Mutex = Mutex.OpenExisting("Global\\" + FileName.ToLower() + EXT_MUTEX);
                }
                catch (Exception)
                {
                    _Mutex = new Mutex(false, "Global\\" + FileName.ToLower() + EXT_MUTEX);
                }

                if (_Mutex.WaitOne())
                {
                    // Disposing this handle at the end of the block leaves the memory alive,
                    // because the writer's handle in Mappings stays open.
                    using (var _MemoryMappedFile = MemoryMappedFile.OpenExisting(FileName.ToLower() + EXT_MMF))
                    {
                        _StreamReader = new StreamReader(_MemoryMappedFile.CreateViewStream());
                        // Everything up to the NUL that Write puts after the content comes back.
                        return _StreamReader.ReadToEnd().Split('\0')[0];
                    }
                }

                return null;
            }
            catch (Exception)
            {
                return null;
            }
            finally
            {
                if (_Mutex != null)
                {
                    _Mutex.ReleaseMutex();
                    _Mutex.Dispose();
                }

                if (_StreamReader != null)
                {
                    _StreamReader.Close();
                    _StreamReader.Dispose();
                }

                _Mutex = null;
            }
        }

        public static async Task<string> ReadAsync(string FileName)
        {
            return await Task.Run(() => Read(FileName));
        }

        public static T Read<T>()
        {
            try
            {
                // When Read or Deserialize throws, default(T) comes back instead.
                return Deserialize<T>(Read(typeof(T).FullName.ToLower()));
            }
            catch (Exception)
            {
                return default(T);
            }
            finally
            {
            }
        }

        public static async Task<T> ReadAsync<T>()
        {
            return await Task.Run(() => Read<T>());
        }


    }
}
