#region com.galnotia namespace imports

using com.galnotia.sw.core.system;
using com.galnotia.sw.core.io;
using System;
using System.Linq;
using System.Text;
using System.IO;

using System.Threading.Tasks;
using System.Threading;

#endregion

namespace com.galnotia.sw.core.io
{
    /// <summary>
    /// File class for all filesytem operations
    /// </summary>
    public class File : BaseClass
    {
        /// <summary>
        /// Suffix for the machine-wide mutex name. The lock key is built only from the lower-cased
        /// file name, never from the folder. So files with the same name in different folders share
        /// one lock, and names that differ only in case do too. For example, "Settings.acfg" gives
        /// "Global\settings.acfg.file.mutex". Backslashes in a qualified name become '/', since
        /// a mutex name can hold none after "Global\".
        /// </summary>
        private const string EXT_MUTEX = ".file.mutex";

        /// <summary>
        /// Constructor
        /// </summary>
        public File()
            : base()
        {
            try
            {
                
            }
            finally
            {
            }
        }

        /// <summary>
        /// Writes a string to a file.
        /// </summary>
        /// <param name="FileName">Filename to be written to (FQ or simple)</param>
        /// <param name="Content">String to be written</param>
        /// <param name="Path">Optionally the file path if fully qualified name is not provided. Only simple filenames in conjuction with this param are valid.</param>
        /// <param name="Append">Wether to append to existing or overwrite it</param>
        /// <param name="WriteLine">Wether an end of line character is to be appended to the string to be written</param>
        /// <param name="Encoding">The encoding for the filesystem</param>
        /// <returns>True if the write process was successful</returns>
        public static bool Write(string FileName, string Content, string Path = "", bool Append = true, bool WriteLine = false, Encoding Encoding = null)
        {
            Mutex _Mutex = null;
            try
            {
                // An empty content string counts as an error. It is logged below and gives false,
                // so this method can never create or truncate a file to zero length.
                if (string.IsNullOrEmpty(FileName) || string.IsNullOrEmpty(Content))
                    throw new Exception("No file name or content was supplied");

                // Opens the lock if another process already created it and otherwise creates it
                // unowned. The "Global\" prefix makes the name visible across sessions, not just
                // within the current one. Readers and writers must build this name identically, or
                // they will not exclude each other.
                try { _Mutex = Mutex.OpenExisting(@"Global\" + FileName.ToLower().Replace('\\', '/') + EXT_MUTEX); }
                catch (Exception) { _Mutex = new Mutex(false, @"Global\" + FileName.ToLower().Replace('\\', '/') + EXT_MUTEX); }

                // WaitOne without a timeout blocks until the lock is free, so a holder that never
                // releases it stalls this call indefinitely.
                if (_Mutex.WaitOne())
                {
                    // An empty Path resolves the name inside the application folder. Otherwise the
                    // name is combined with Path, and if FileName is already absolute, Combine
                    // returns it unchanged. The encoding defaults to UTF-8.
                    using (StreamWriter _StreamWriter = new StreamWriter((string.IsNullOrEmpty(Path)) ? com.galnotia.sw.core.system.Environment.AppPath(new string[] { FileName }) : System.IO.Path.Combine(Path, FileName), Append, Encoding ?? System.Text.Encoding.UTF8))
                    {
                        // AutoFlush pushes every write straight to the file, so the content is on
                        // disk before the lock is released in finally.
                        _StreamWriter.AutoFlush = true;
                        if (WriteLine)
                            _StreamWriter.WriteLine(Content);
                        else
                            _StreamWriter.Write(Content);
                        _StreamWriter.Flush();
                        _StreamWriter.Close();
                    }
                }

                return true;
            }
            catch (Exception ex)
            {
                // Every failure, including empty arguments, is appended to a fixed error log in
                // the application folder. If that log itself cannot be opened, the exception
                // leaves this method instead of returning false.
                using (StreamWriter _StreamWriter = new StreamWriter(com.galnotia.sw.core.system.Environment.AppPath(new string[] { "com.galnotia.sw.atomicerror.log" }), true))
                {
                    _StreamWriter.WriteLine("- - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - -");
                    _StreamWriter.WriteLine("LOCATION       : com.galnotia.sw.core.io");
                    _StreamWriter.WriteLine("CLASS          : File()");
                    _StreamWriter.WriteLine("METHOD         : Write(String FileName, String Content, String Path = \"\", Boolean Append = true, Boolean WriteLine = false, System.Text.Encoding Encoding = null)");
                    _StreamWriter.WriteLine("TIMESTAMP UTC  : " + DateTime.UtcNow.ToString());
                    _StreamWriter.WriteLine("ERROR MSG      : " + ex.Message);
                    _StreamWriter.WriteLine("ERROR STACK    :");
                    _StreamWriter.WriteLine("- - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - -");
                    _StreamWriter.WriteLine("");
                    _StreamWriter.WriteLine(ex.ToString());
                    _StreamWriter.WriteLine("");
                    _StreamWriter.WriteLine("- - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - -");
                    _StreamWriter.WriteLine("END OF ERROR");
                    _StreamWriter.WriteLine("- - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - -");
                    _StreamWriter.WriteLine("");
                    _StreamWriter.WriteLine("");
                    _StreamWriter.WriteLine("");
                    _StreamWriter.Flush();
                    _StreamWriter.Close();
                }

                // A false result always means an entry was written to the error log above.
                return false;
            }
            finally
            {
                // The lock is released and disposed on every path, so another process can take it
                // as soon as this call ends.
                if (_Mutex != null)
                {
                    _Mutex.ReleaseMutex();
                    _Mutex.Dispose();
                }
                _Mutex = null;
            }
        }

        /// <summary>
        /// Writes a string to a file.
        /// </summary>
        /// <param name="FileName">Filename to be written to (FQ or simple)</param>
        /// <param name="Content">String to be written</param>
        /// <param name="Path">Optionally the file path if fully qualified name is not provided. Only simple filenames in conjuction with this param are valid.</param>
        /// <param name="Append">Wether to append to existing or overwrite it</param>
        /// <param name="WriteLine">Wether an end of line character is to be appended to the string to be written</param>
        /// <param name="Encoding">The encoding for the filesystem</param>
        /// <returns>True if the write process was successful</returns>
        public static async Task<bool> WriteAsync(string FileName, string Content, string Path = "", bool Append = true, bool WriteLine = false, Encoding Encoding = null)
        {
            Mutex Mutex = null;
            try
            {
                if (string.IsNullOrEmpty(FileName) || string.IsNullOrEmpty(Content))
                    throw new Exception("No file name or content was supplied");

                // Uses the same lock name as Write and Read, so synchronous and asynchronous
                // callers in any process exclude each other on the same file name.
                try { Mutex = Mutex.OpenExisting(@"Global\" + FileName.ToLower().Replace('\\', '/') + EXT_MUTEX); }
                catch (Exception) { Mutex = new Mutex(false, @"Global\" + FileName.ToLower().Replace('\\', '/') + EXT_MUTEX); }

                if (Mutex.WaitOne())
                {
                    // Path and encoding are resolved exactly as in Write, so both variants address
                    // the same file.
                    using (StreamWriter _StreamWriter = new StreamWriter((string.IsNullOrEmpty(Path)) ? com.galnotia.sw.core.system.Environment.AppPath(new string[] { FileName }) : System.IO.Path.Combine(Path, FileName), Append, Encoding ?? System.Text.Encoding.UTF8))
                    {
                        _StreamWriter.AutoFlush = true;
                        if (WriteLine)
                            _StreamWriter.WriteLine(Content);
                        else
                            _StreamWriter.Write(Content);
                        _StreamWriter.Flush();
                        _StreamWriter.Close();
                    }
                }

                return true;
            }
            catch (Exception ex)
            {
                // Logs failures to the same error log as Write, with the method line naming this
                // variant.
                using (StreamWriter _StreamWriter = new StreamWriter(com.galnotia.sw.core.system.Environment.AppPath(new string[] { "com.galnotia.sw.atomicerror.log" }), true))
                {
                    _StreamWriter.WriteLine("- - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - -");
                    _StreamWriter.WriteLine("LOCATION       : com.galnotia.sw.core.io");
                    _StreamWriter.WriteLine("CLASS          : File()");
                    _StreamWriter.WriteLine("METHOD         : WriteAsync(String FileName, String Content, String Path = \"\", Boolean Append = true, Boolean WriteLine = false, System.Text.Encoding Encoding = null)");
                    _StreamWriter.WriteLine("TIMESTAMP UTC  : " + DateTime.UtcNow.ToString());
                    _StreamWriter.WriteLine("ERROR MSG      : " + ex.Message);
                    _StreamWriter.WriteLine("ERROR STACK    :");
                    _StreamWriter.WriteLine("- - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - -");
                    _StreamWriter.WriteLine("");
                    _StreamWriter.WriteLine(ex.ToString());
                    _StreamWriter.WriteLine("");
                    _StreamWriter.WriteLine("- - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - -");
                    _StreamWriter.WriteLine("END OF ERROR");
                    _StreamWriter.WriteLine("- - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - -");
                    _StreamWriter.WriteLine("");
                    _StreamWriter.WriteLine("");
                    _StreamWriter.WriteLine("");
                    _StreamWriter.Flush();
                    _StreamWriter.Close();
                }

                return false;
            }
            finally
            {
                if (Mutex != null)
                {
                    Mutex.ReleaseMutex();
                    Mutex.Dispose();
                }
            }
        }

        /// <summary>
        /// Reads a string from the filesystem
        /// </summary>
        /// <param name="FileName">Filename to be read from (FQ or simple)</param>
        /// <param name="Path">Optionally the file path if fully qualified name is not provided. Only simple filenames in conjuction with this param are valid.</param>
        /// <param name="Encoding">The encoding for the filesystem</param>
        /// <returns>A string contining the content of the requested file</returns>
        public static string Read(string FileName, string Path = "", Encoding Encoding = null)
        {
            Mutex _Mutex = null;
            try
            {
                if (string.IsNullOrEmpty(FileName))
                    throw new Exception("No file name was supplied");

                // A missing file is turned into an exception before any lock is taken, so it gives
                // an empty string without creating a mutex.
                if (!System.IO.File.Exists((string.IsNullOrEmpty(Path)) ? com.galnotia.sw.core.system.Environment.AppPath(new string[] { FileName }) : System.IO.Path.Combine(Path, FileName)))
                    throw new Exception("The file doesn't exist");

                // Waits on the same lock as the writers, so a read never sees a file that is only
                // partly written by a caller of this class.
                try { _Mutex = Mutex.OpenExisting(@"Global\" + FileName.ToLower().Replace('\\', '/') + EXT_MUTEX); }
                catch (Exception) { _Mutex = new Mutex(false, @"Global\" + FileName.ToLower().Replace('\\', '/') + EXT_MUTEX); }

                if (_Mutex.WaitOne())
                {
                    using (StreamReader _StreamReader = new StreamReader((string.IsNullOrEmpty(Path)) ? com.galnotia.sw.core.system.Environment.AppPath(new string[] { FileName }) : System.IO.Path.Combine(Path, FileName), Encoding ?? System.Text.Encoding.UTF8))
                    {
                        // An empty string is returned both for an empty file and for any failure.
                        // Callers such as ConfigRead then pass that empty string on to
                        // Deserialize.
                        return _StreamReader.ReadToEnd();
                    }
                }
                else
                    return string.Empty;
            }
            catch (Exception ex) { return string.Empty; }
            finally
            {
                // Runs after the return value has been read, so the lock is held for the whole
                // read.
                if (_Mutex != null)
                {
                    _Mutex.ReleaseMutex();
                    _Mutex.Dispose();
                }
                _Mutex = null;
            }
        }

        /// <summary>
        /// Reads a string from the filesystem
        /// </summary>
        /// <param name="FileName">Filename to be read from (FQ or simple)</param>
        /// <param name="Path">Optionally the file path if fully qualified name is not provided. Only simple filenames in conjuction with this param are valid.</param>
        /// <param name="Encoding">The encoding for the filesystem</param>
        /// <returns>A string contining the content of the requested file</returns>
        public static async Task<string> ReadAsync(string FileName, string Path = "", Encoding Encoding = null)
        {
            Mutex Mutex = null;
            try
            {
                if (string.IsNullOrEmpty(FileName))
                    throw new Exception("No file name was supplied");

                // Same existence check as Read: a missing file gives an empty string.
                if (!System.IO.File.Exists((string.IsNullOrEmpty(Path)) ? com.galnotia.sw.core.system.Environment.AppPath(new string[] { FileName }) : System.IO.Path.Combine(Path, FileName)))
                    throw new Exception("The file doesn't exist");

                // Shares its lock name with every other read and write of the same file name.
                try { Mutex = Mutex.OpenExisting(@"Global\" + FileName.ToLower().Replace('\\', '/') + EXT_MUTEX); }
                catch (Exception) { Mutex = new Mutex(false, @"Global\" + FileName.ToLower().Replace('\\', '/') + EXT_MUTEX); }

                if (Mutex.WaitOne())
                {
                    using (StreamReader _StreamReader = new StreamReader((string.IsNullOrEmpty(Path)) ? com.galnotia.sw.core.system.Environment.AppPath(new string[] { FileName }) : System.IO.Path.Combine(Path, FileName), Encoding ?? System.Text.Encoding.UTF8))
                    {
                        return _StreamReader.ReadToEnd();
                    }
                }
                else
                    return string.Empty;
            }
            catch (Exception ex) { return string.Empty; }
            finally
            {
                // The read is not awaited, so the lock is released on the thread that took it.
                if (Mutex != null)
                {
                    Mutex.ReleaseMutex();
                    Mutex.Dispose();
                }
            }
        }

        /// <summary>
        /// Deletes a file from filesystem
        /// </summary>
        /// <param name="FileName">Filename to be deleted (FQ or simple)</param>
        /// <returns>True if the file was delted</returns>
        public static bool Delete(string FileName)
        {
            try
            {
                if (string.IsNullOrEmpty(FileName))
                    throw new Exception("No file name was supplied");

                // Unlike Read and Write, FileName is used as given, with no application-folder
                // lookup, so a simple name is resolved against the current working directory.
                // Deleting a file that does not exist gives false.
                if (!System.IO.File.Exists(FileName))
                    throw new Exception("Source file " + FileName + " does not exist. Delete failed.");

                System.IO.File.Delete(FileName);

                // Success is confirmed by checking that the file is gone rather than by trusting
                // that Delete returned.
                return !System.IO.File.Exists(FileName);
            }
            catch (Exception) { return false; }
            finally { }
        }

        /// <summary>
        /// Deletes a file from filesystem
        /// </summary>
        /// <param name="FileName">Filename to be deleted (FQ or simple)</param>
        /// <returns>True if the file was delted</returns>
        public static async Task<bool> DeleteAsync(string FileName)
        {
            // Moves the blocking call onto a pool thread. Errors still come back as false, because
            // Delete catches them itself.
            return await Task.Run(() => Delete(FileName));
        }

        /// <summary>
        /// Copies a file to provided location
        /// </summary>
        /// <param name="FileNameSource">Filename to be copied (FQ or simple)</param>
        /// <param name="FileNameDestination">Filename destination (FQ or simple)</param>
        /// <returns>True if the file was copied</returns>
        public static bool Copy(string FileNameSource, string FileNameDestination)
        {
            try
            {
                if (string.IsNullOrEmpty(FileNameSource) || string.IsNullOrEmpty(FileNameDestination))
                    throw new Exception("Both source and destination file parameters must be supplied");

                // As with Delete, the paths are used as given and take no file lock.
                if (!System.IO.File.Exists(FileNameSource))
                    throw new Exception("Source file " + FileNameSource + " does not exist. Copy failed.");

                // The final true overwrites an existing destination.
                System.IO.File.Copy(FileNameSource, FileNameDestination, true);

                // The result is taken from the destination existing after the copy.
                return System.IO.File.Exists(FileNameDestination);
            }
            catch (Exception) { return false; }
            finally { }
        }

        /// <summary>
        /// Copies a file to provided location
        /// </summary>
        /// <param name="FileNameSource">Filename to be copied (FQ or simple)</param>
        /// <param name="FileNameDestination">Filename destination (FQ or simple)</param>
        /// <returns>True if the file was copied</returns>
        public static async Task<bool> CopyAsync(string FileNameSource, string FileNameDestination)
        {
            return await Task.Run(() => Copy(FileNameSource, FileNameDestination));
        }

        /// <summary>
        /// Saves a strongly typed object to the well knowned location 
        /// </summary>
        /// <typeparam name="T">Any strongly typed data object</typeparam>
        /// <param name="Entity">The strongly typed data or configuration object</param>
        /// <returns>True if the configuration object has been saved</returns>
        public static bool ConfigWrite<T>(T Entity)
        {
            try
            {
                if (Entity == null)
                    throw new Exception("No object was supplied");

                // Configuration goes to the application folder as "<lower-cased T full
                // name>.acfg" and replaces any previous file. The name comes from typeof(T), as in
                // ConfigRead, so a derived object saved through a base-typed T is read back by T.
                return File.Write(typeof(T).FullName.ToLower() + ".acfg", Serialize<T>(Entity), "", false);
            }
            catch (Exception) { return false; }
            finally { }
        }

        /// <summary>
        /// Saves a strongly typed object to the well knowned location 
        /// </summary>
        /// <typeparam name="T">Any strongly typed data object</typeparam>
        /// <param name="Entity">The strongly typed data or configuration object</param>
        /// <returns>True if the configuration object has been saved</returns>
        public static async Task<bool> ConfigWriteAsync<T>(T Entity)
        {
            try
            {
                if (Entity == null)
                    throw new Exception("No object was supplied");

                // Uses the same naming and replace-not-append rule as ConfigWrite.
                return await File.WriteAsync(typeof(T).FullName.ToLower() + ".acfg", await SerializeAsync<T>(Entity), "", false);
            }
            catch (Exception) { return false; }
            finally { }
        }

        /// <summary>
        /// Reads a strongly typed object from the well knowned location 
        /// </summary>
        /// <typeparam name="T">Any strongly typed data object</typeparam>
        /// <returns>The strongly typed data or configuration object</returns>
        public static T ConfigRead<T>()
        {
            try
            {
                // Reads "<lower-cased T full name>.acfg" from the application folder. A missing or
                // unreadable file ends in default(T).
                return Deserialize<T>(File.Read(typeof(T).FullName.ToLower() + ".acfg"));
            }
            catch (Exception) { return default(T); }
            finally { }
        }

        /// <summary>
        /// Reads a strongly typed object from the well knowned location 
        /// </summary>
        /// <typeparam name="T">Any strongly typed data object</typeparam>
        /// <returns>The strongly typed data or configuration object</returns>
        public static async Task<T> ConfigReadAsync<T>()
        {
            try
            {
                // Same file naming as ConfigRead; any failure gives default(T).
                return await DeserializeAsync<T>(await File.ReadAsync(typeof(T).FullName.ToLower() + ".acfg"));
            }
            catch (Exception) { return default(T); }
            finally { }
        }

        /// <summary>
        /// Moves a file to provided location
        /// </summary>
        /// <param name="FileNameSource">Filename to be moved (FQ or simple)</param>
        /// <param name="FileNameDestination">Filename destination (FQ or simple)</param>
        /// <returns>True if the file was moved</returns>
        public static bool Move(string FileNameSource, string FileNameDestination)
        {
            try
            {
                if (string.IsNullOrEmpty(FileNameSource) || string.IsNullOrEmpty(FileNameDestination))
                    throw new Exception("Both source and destination file parameters must be supplied");

                if (!System.IO.File.Exists(FileNameSource))
                    throw new Exception("Source file " + FileNameSource + " does not exist. Move failed.");

                // File.Move refuses an existing destination on this framework, so the destination
                // is deleted first. This means an existing destination is lost even if the move
                // then fails.
                if (System.IO.File.Exists(FileNameDestination))
                    System.IO.File.Delete(FileNameDestination);

                // Neither path takes the file lock, so a concurrent Write to either name is not
                // excluded.
                System.IO.File.Move(FileNameSource, FileNameDestination);

                return System.IO.File.Exists(FileNameDestination);
            }
            catch (Exception) { return false; }
            finally { }
        }

        /// <summary>
        /// Moves a file to provided location
        /// </summary>
        /// <param name="FileNameSource">Filename to be moved (FQ or simple)</param>
        /// <param name="FileNameDestination">Filename destination (FQ or simple)</param>
        /// <returns>True if the file was moved</returns>
        public static async Task<bool> MoveAsync(string FileNameSource, string FileNameDestination)
        {
            try
            {
                // Exceptions are already turned into false by Move, so this catch only covers
                // failures in scheduling the task.
                return await Task.Run(() => Move(FileNameSource, FileNameDestination));
            }
            catch (Exception) { return false; }
            finally { }
        }

        /// <summary>
        /// Rotates a filename by provided shadow copy number
        /// </summary>
        /// <param name="FileName">Filename to be rotated (FQ or simple)</param>
        /// <param name="ShadowCopies">Number of shadow copys</param>
        /// <returns>True if the operation was successfull</returns>
        public static bool Rotate(string FileName, int ShadowCopies)
        {
            try
            {
                if (string.IsNullOrEmpty(FileName))
                    throw new Exception("No file name was supplied");
                // At least one numbered copy is required. A value of 0 or less gives false.
                if (ShadowCopies < 1)
                    throw new Exception("Shadow copies must be greater/equal 1");

                if (System.IO.File.Exists(FileName))
                {
                    // The oldest copy is removed first to make room. For example, with
                    // ShadowCopies 3, "log.txt.3" is deleted.
                    if (System.IO.File.Exists(FileName + "." + ShadowCopies.ToString()))
                        System.IO.File.Delete(FileName + "." + ShadowCopies.ToString());

                    // Shifts the copies from the highest number down to the lowest, so no move
                    // targets a name that still exists. With 3 copies, .2 goes to .3 and then .1
                    // goes to .2. Gaps in the numbering are skipped.
                    for (int z = ShadowCopies - 1; z > 0; z--)
                    {
                        if (System.IO.File.Exists(FileName + "." + z.ToString()))
                            System.IO.File.Move(FileName + "." + z.ToString(), FileName + "." + (z + 1).ToString());
                    }


                    // Finally the live file becomes ".1", leaving the original name free for the
                    // next write.
                    if (System.IO.File.Exists(FileName))
                    {
                        System.IO.File.Move(FileName, FileName + ".1");
                        System.IO.File.Delete(FileName);
                    }

                    return true;
                }
                else
                    throw new Exception("File name " + FileName + " doesnt exist. Rotation not possible.");
            }
            catch (Exception ex) { return false; }
            finally { }
        }

        /// <summary>
        /// Rotates a filename by provided shadow copy number
        /// </summary>
        /// <param name="FileName">Filename to be rotated (FQ or simple)</param>
        /// <param name="ShadowCopies">Number of shadow copies</param>
        /// <returns>True if the operation was successfull</returns>
        public static async Task<bool> RotateAsync(string FileName, int ShadowCopies)
        {
            try
            {
                // Runs Rotate on a pool thread. Errors come back as false, because Rotate catches
                // them itself.
                return await Task.Run(() => Rotate(FileName, ShadowCopies));
            }
            catch (Exception ex) { return false; }
            finally { }
        }
    }
}
