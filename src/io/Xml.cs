/*
 * Reads and writes text files, each under a named global mutex keyed by its file name, and builds
 * config storage, copy, move, delete and rotation on top of that. Every Write and Read opens the
 * file in the given folder or, when Path is empty, at the path that system.Environment.AppPath
 * gives for the name. Both sides default to Encoding.Unicode, UTF-16, so a read with defaults
 * matches a write with defaults. Write failures are appended to an error log and come back as
 * false, and read failures come back as an empty string. ConfigWrite and ConfigRead keep a
 * serialized object in a file named after its type, while Copy, Move, Delete and Rotate work on
 * the paths exactly as given and take no mutex.
 */
using System;
using System.IO;
using com.galnotia.sw.core.system;
using System.Text;
using System.Threading.Tasks;
using System.Threading;

namespace com.galnotia.sw.core.io
{
    public class Xml : BaseClass
    {
        public Xml()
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
        /// Append defaults to true, so repeated calls add to the file; ConfigWrite passes false to
        /// replace it. WriteLine chooses whether a line terminator follows Content.
        /// </summary>
        public static bool Write(string FileName, string Content, string Path = "", bool Append = true, bool WriteLine = false, Encoding Encoding = null)
        {
            Mutex _Mutex = null;

            try
            {
                // A null or empty name or content goes to the catch, so it is logged and returns
                // false like any other error.
                if (string.IsNullOrEmpty(FileName) || string.IsNullOrEmpty(Content)) throw new Exception("No file name or content was supplied");

                try
                {
                    // The lock key is the file name alone: Path is not part of it, so files of the
                    // same name in different folders share one mutex, and so do names differing
                    // only in case. Backslashes become '/' because a kernel object name may hold a
                    // backslash only in its namespace prefix.
                    _Mutex = Mutex.OpenExisting("Global\\" + FileName.ToLower().Replace('\\', '/') + ".file.mutex");
                }
                catch (Exception)
                {
                    // If no mutex of that name exists it is created unowned; the named constructor
                    // also opens one that another process created in the meantime.
                    _Mutex = new Mutex(false, "Global\\" + FileName.ToLower().Replace('\\', '/') + ".file.mutex");
                }

                if (_Mutex.WaitOne())
                {
                    // Path.Combine returns FileName unchanged when FileName is rooted, so an
                    // absolute name ignores Path.
                    using (StreamWriter _StreamWriter = new StreamWriter(string.IsNullOrEmpty(Path) ? system.Environment.AppPath(FileName) : System.IO.Path.Combine(Path, FileName), Append, (Encoding ?? System.Text.Encoding.Unicode)))
                    {
                        _StreamWriter.AutoFlush = true;

                        if (WriteLine)
                            _StreamWriter.WriteLine(Content);
                        else
                            _StreamWriter.Write(Content);

                        // Flushing and closing inside the block push the text to the file while
                        // the mutex is still held.
                        _StreamWriter.Flush();
                        _StreamWriter.Close();
                    }
                }

                return true;
            }
            catch (Exception ex)
            {
                // The error record is appended through AppPath to a fixed log file, in the
                // writer's default UTF-8 and without taking any mutex; if writing the log throws
                // too, that exception leaves the method after finally has run.
                using (StreamWriter _StreamWriter = new StreamWriter(system.Environment.AppPath("com.galnotia.sw.atomicerror.log"), true))
                {
                    _StreamWriter.WriteLine("- - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - -");
                    _StreamWriter.WriteLine("LOCATION       : com.galnotia.sw.core.io");
                    _StreamWriter.WriteLine("CLASS          : File()");
                    _StreamWriter.WriteLine("METHOD         : Write(String FileName, String Content, String Path = \"\", Boolean Append = true, Boolean WriteLine = false, System.Text.Encoding Encoding = null)");
                    // DateTime.ToString uses the current culture, so the timestamp format follows
                    // the machine settings.
                    _StreamWriter.WriteLine("TIMESTAMP UTC  : " + DateTime.UtcNow.ToString());
                    _StreamWriter.WriteLine("ERROR MSG      : " + ex.Message);
                    _StreamWriter.WriteLine("ERROR STACK    :");
                    _StreamWriter.WriteLine("- - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - -");
                    _StreamWriter.WriteLine("");
                    // ex.ToString() gives the exception type, message and stack trace, placed
                    // under the ERROR STACK heading.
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
                // Release runs on every path, also when the error came before WaitOne, and the
                // mutex is disposed after it.
                if (_Mutex != null) { _Mutex.ReleaseMutex(); _Mutex.Dispose(); }
            }
        }

        /// <summary>
        /// The same steps as Write with its own log header; nothing is awaited, so the whole
        /// method, the blocking WaitOne included, runs on the calling thread and returns a task
        /// that is already completed.
        /// </summary>
        public static async Task<bool> WriteAsync(string FileName, string Content, string Path = "", bool Append = true, bool WriteLine = false, Encoding Encoding = null)
        {
            Mutex _Mutex = null;

            try
            {
                if (string.IsNullOrEmpty(FileName) || string.IsNullOrEmpty(Content)) throw new Exception("No file name or content was supplied");

                try
                {
                    _Mutex = Mutex.OpenExisting("Global\\" + FileName.ToLower().Replace('\\', '/') + ".file.mutex");
                }
                catch (Exception)
                {
                    _Mutex = new Mutex(false, "Global\\" + FileName.ToLower().Replace('\\', '/') + ".file.mutex");
                }

                if (_Mutex.WaitOne())
                {
                    // Nothing is awaited while the lock is held, so it is released on the thread
                    // that took it.
                    using (StreamWriter _StreamWriter = new StreamWriter(string.IsNullOrEmpty(Path) ? system.Environment.AppPath(FileName) : System.IO.Path.Combine(Path, FileName), Append, (Encoding ?? System.Text.Encoding.Unicode)))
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
                using (StreamWriter _StreamWriter = new StreamWriter(system.Environment.AppPath("com.galnotia.sw.atomicerror.log"), true))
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
                if (_Mutex != null) { _Mutex.ReleaseMutex(); _Mutex.Dispose(); }
            }
        }

        /// <summary>
        /// Returns string.Empty when FileName is empty, the file is missing or any step fails, so
        /// the caller cannot tell an empty file from a failure.
        /// </summary>
        public static string Read(string FileName, string Path = "", System.Text.Encoding Encoding = null)
        {
            Mutex _Mutex = null;

            try
            {
                if (string.IsNullOrEmpty(FileName)) throw new Exception("No file name was supplied");

                // The existence check uses the same path that the reader opens below, and it runs
                // before the mutex is taken.
                if (!System.IO.File.Exists(string.IsNullOrEmpty(Path) ? system.Environment.AppPath(FileName) : System.IO.Path.Combine(Path, FileName))) throw new Exception("The file doesn't exist");

                try
                {
                    _Mutex = Mutex.OpenExisting("Global\\" + FileName.ToLower().Replace('\\', '/') + ".file.mutex");
                }
                catch (Exception)
                {
                    _Mutex = new Mutex(false, "Global\\" + FileName.ToLower().Replace('\\', '/') + ".file.mutex");
                }

                if (_Mutex.WaitOne())
                {
                    // The encoding has to match the one used for writing; the default Unicode
                    // matches Write's default, and this StreamReader constructor also follows a
                    // byte order mark at the start of the file.
                    using (StreamReader _StreamReader = new StreamReader(string.IsNullOrEmpty(Path) ? system.Environment.AppPath(FileName) : System.IO.Path.Combine(Path, FileName), (Encoding ?? System.Text.Encoding.Unicode)))
                    {
                        // The whole file is returned as one string, and the mutex stays held until
                        // the reader is disposed and finally runs.
                        return _StreamReader.ReadToEnd();
                    }
                }
                else
                {
                    return string.Empty;
                }
            }
            catch (Exception)
            {
                return string.Empty;
            }
            finally
            {
                if (_Mutex != null) { _Mutex.ReleaseMutex(); _Mutex.Dispose(); }
            }
        }

        /// <summary>
        /// A copy of Read with nothing awaited inside; it runs to the end on the calling thread and
        /// returns a completed task.
        /// </summary>
        public static async Task<string> ReadAsync(string FileName, string Path = "", System.Text.Encoding Encoding = null)
        {
            Mutex _Mutex = null;

            try
            {
                if (string.IsNullOrEmpty(FileName)) throw new Exception("No file name was supplied");

                if (!System.IO.File.Exists(string.IsNullOrEmpty(Path) ? system.Environment.AppPath(FileName) : System.IO.Path.Combine(Path, FileName))) throw new Exception("The file doesn't exist");

                try
                {
                    _Mutex = Mutex.OpenExisting("Global\\" + FileName.ToLower().Replace('\\', '/') + ".file.mutex");
                }
                catch (Exception)
                {
                    _Mutex = new Mutex(false, "Global\\" + FileName.ToLower().Replace('\\', '/') + ".file.mutex");
                }

                if (_Mutex.WaitOne())
                {
                    using (StreamReader _StreamReader = new StreamReader(string.IsNullOrEmpty(Path) ? system.Environment.AppPath(FileName) : System.IO.Path.Combine(Path, FileName), (Encoding ?? System.Text.Encoding.Unicode)))
                    {
                        return _StreamReader.ReadToEnd();
                    }
                }
                else
                {
                    return string.Empty;
                }
            }
            catch (Exception)
            {
                return string.Empty;
            }
            finally
            {
                if (_Mutex != null) { _Mutex.ReleaseMutex(); _Mutex.Dispose(); }
            }

        }

        /// <summary>
        /// Returns false for a null Entity or when serializing or writing fails.
        /// </summary>
        public static bool ConfigWrite<T>(T Entity)
        {
            try
            {
                if (Entity == null) throw new Exception("No object was supplied");

                // Append is false, so each save replaces the whole ".acfg" file named after T, the
                // type that ConfigRead reads back.
                return Write(typeof(T).FullName.ToLower() + ".acfg", Serialize<T>(Entity), "", false);
            }
            catch (Exception)
            {
                return false;
            }
            finally
            {
            }
        }

        /// <summary>
        /// Awaits SerializeAsync and then WriteAsync with Append false, into the same file name
        /// that ConfigWrite uses, so the sync and async pairs can be mixed.
        /// </summary>
        public static async Task<bool> ConfigWriteAsync<T>(T Entity)
        {
            try
            {
                if (Entity == null) throw new Exception("No object was supplied");

                return await WriteAsync(typeof(T).FullName.ToLower() + ".acfg", await SerializeAsync<T>(Entity), "", false);
            }
            catch (Exception)
            {
                return false;
            }
            finally
            {

            }
        }

        /// <summary>
        /// Read uses its defaults, the AppPath location and Unicode, which match ConfigWrite; a
        /// missing file gives string.Empty to Deserialize, and if Deserialize throws, default(T)
        /// comes back.
        /// </summary>
        public static T ConfigRead<T>()
        {
            try
            {
                // The name comes from typeof(T), as in ConfigWrite.
                return Deserialize<T>(Read(typeof(T).FullName.ToLower() + ".acfg"));
            }
            catch (Exception)
            {
                return default(T);
            }
            finally
            {
            }
        }

        public static async Task<T> ConfigReadAsync<T>()
        {
            try
            {
                // ReadAsync gives string.Empty on any failure, which is then passed to
                // DeserializeAsync; an exception from either gives default(T).
                return await DeserializeAsync<T>(await ReadAsync(typeof(T).FullName.ToLower() + ".acfg"));
            }
            catch (Exception)
            {
                return default(T);
            }
            finally
            {

            }
        }

        /// <summary>
        /// FileName is used as a path of its own, not through AppPath and without the mutex; true
        /// means the file existed before and is gone after the delete.
        /// </summary>
        public static bool Delete(string FileName)
        {
            try
            {
                if (string.IsNullOrEmpty(FileName)) throw new Exception("No file name was supplied");

                if (!System.IO.File.Exists(FileName)) throw new Exception("Source file " + FileName + " does not exist. Delete failed.");

                System.IO.File.Delete(FileName);

                return !System.IO.File.Exists(FileName);
            }
            catch (Exception)
            { return false; }
            finally
            {
            }
        }

        /// <summary>
        /// Delete catches its own errors, so the awaited value is simply Delete's result.
        /// </summary>
        public static async Task<bool> DeleteAsync(string FileName)
        {
            try
            {
                return await Task.Run(() => Delete(FileName));
            }
            catch (Exception)
            {
                return false;
            }
            finally
            {

            }
        }

        /// <summary>
        /// The third argument lets File.Copy overwrite an existing destination; true means the
        /// destination exists afterwards.
        /// </summary>
        public static bool Copy(string FileNameSource, string FileNameDestination)
        {
            try
            {
                if (string.IsNullOrEmpty(FileNameSource) || string.IsNullOrEmpty(FileNameDestination)) throw new Exception("Both source and destination file parameters must be supplied");

                if (!System.IO.File.Exists(FileNameSource)) throw new Exception("Source file " + FileNameSource + " does not exist. Copy failed.");

                System.IO.File.Copy(FileNameSource, FileNameDestination, true);

                return System.IO.File.Exists(FileNameDestination);
            }
            catch (Exception)
            { return false; }
            finally
            {
            }
        }

        public static async Task<bool> CopyAsync(string FileNameSource, string FileNameDestination)
        {
            try
            {
                return await Task.Run(() => Copy(FileNameSource, FileNameDestination));
            }
            catch (Exception)
            {
                return false;
            }
            finally
            {

            }
        }

        /// <summary>
        /// File.Move as called here refuses an existing destination, so that file is deleted first
        /// and the source then takes its place.
        /// </summary>
        public static bool Move(string FileNameSource, string FileNameDestination)
        {
            try
            {
                if (string.IsNullOrEmpty(FileNameSource) || string.IsNullOrEmpty(FileNameDestination)) throw new Exception("Both source and destination file parameters must be supplied");

                if (!System.IO.File.Exists(FileNameSource)) throw new Exception("Source file " + FileNameSource + " does not exist. Move failed.");

                if (System.IO.File.Exists(FileNameDestination)) System.IO.File.Delete(FileNameDestination);

                System.IO.File.Move(FileNameSource, FileNameDestination);

                return System.IO.File.Exists(FileNameDestination);
            }
            catch (Exception)
            { return false; }
            finally
            {
            }
        }

        public static async Task<bool> MoveAsync(string FileNameSource, string FileNameDestination)
        {
            try
            {
                return await Task.Run(() => Move(FileNameSource, FileNameDestination));
            }
            catch (Exception)
            {
                return false;
            }
            finally
            {

            }
        }

        /// <summary>
        /// Shifts the numbered copies up by one and makes the file itself copy 1. With ShadowCopies
        /// 3: name.3 is deleted, name.2 becomes name.3, name.1 becomes name.2, and name becomes
        /// name.1, so at most three copies remain and name itself is gone. Returns false for an
        /// empty name, ShadowCopies below 1, a missing file or a failed move.
        /// </summary>
        public static bool Rotate(string FileName, int ShadowCopies)
        {
            try
            {
                if (string.IsNullOrEmpty(FileName)) throw new Exception("No file name was supplied");

                if (ShadowCopies < 1) throw new Exception("Shadow copies must be greater/equal 1");

                if (System.IO.File.Exists(FileName))
                {
                    if (System.IO.File.Exists(FileName + "." + ShadowCopies.ToString())) System.IO.File.Delete(FileName + "." + ShadowCopies.ToString());

                    // Counting down keeps each target free: name.(i+1) was deleted or moved away
                    // in the step before. Missing numbers are skipped, so a gap in the series
                    // stays where it is.
                    for (int i = ShadowCopies - 1; i > 0; i--)
                        if (System.IO.File.Exists(FileName + "." + i.ToString())) System.IO.File.Move(FileName + "." + i.ToString(), FileName + "." + (i + 1).ToString());

                    if (System.IO.File.Exists(FileName))
                    {
                        System.IO.File.Move(FileName, FileName + ".1");
                        System.IO.File.Delete(FileName);
                    }

                    return true;
                }
                else
                {
                    throw new Exception("File name " + FileName + " doesnt exist. Rotation not possible.");
                }
            }
            catch (Exception)
            { return false; }
            finally
            {
            }
        }

        /// <summary>
        /// Runs Rotate on a pool thread and returns its result.
        /// </summary>
        public static async Task<bool> RotateAsync(string FileName, int ShadowCopies)
        {
            try
            {
                return await Task.Run(() => Rotate(FileName, ShadowCopies));
            }
            catch (Exception)
            {
                return false;
            }
            finally
            {

            }
        }
    }
}
