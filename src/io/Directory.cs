/*
 * Creates and deletes a folder while holding a machine-wide named mutex built from the folder
 * name, so callers in any process working on the same name take turns. The synchronous methods do
 * the work; any exception becomes a block appended to an error log file and a false result. The
 * async methods only run the synchronous ones on the thread pool. The finally blocks release and
 * dispose the mutex whenever one was opened or created.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

using com.galnotia.sw.core.system;

namespace com.galnotia.sw.core.io
{
    public class Directory : BaseClass
    {
        /// <summary>
        /// Create and Delete add this same suffix to their lock names, so they also exclude each
        /// other for one folder name.
        /// </summary>
        private const string EXT_MUTEX = ".directory.mutex";

        public Directory()
        {
        }

        /// <summary>
        /// Returns true when the folder exists afterwards, including when it was already there,
        /// because CreateDirectory does not fail in that case.
        /// </summary>
        public static bool Create(string DirectoryName, string UnderlyingPath = "")
        {
            Mutex _Mutex = null;
            try
            {
                // An empty name throws into the catch below and returns false after logging; a
                // name made only of whitespace passes this check.
                if (String.IsNullOrEmpty(DirectoryName)) throw new Exception("No DirectoryName received");
                // The lock name uses only the lower-cased DirectoryName, with '\' made '/', so the
                // same name under different UnderlyingPath values shares one lock. Opening first
                // and creating on failure lets every process reach the same named mutex.
                try { _Mutex = Mutex.OpenExisting(@"Global\" + DirectoryName.ToLower().Replace('\\', '/') + EXT_MUTEX); } catch (Exception) { _Mutex = new Mutex(false, @"Global\" + DirectoryName.ToLower().Replace('\\', '/') + EXT_MUTEX); }
                // WaitOne with no timeout blocks until this thread owns the mutex. The backslash
                // in the name is replaced because a mutex name may not contain one after the
                // Global\ prefix.
                if (_Mutex.WaitOne())
                {
                    DirectoryInfo DirectoryObj_ = System.IO.Directory.CreateDirectory(String.IsNullOrWhiteSpace(UnderlyingPath) ? DirectoryName : Path.Combine(UnderlyingPath, DirectoryName));
                    return DirectoryObj_.Exists;
                }
                else return true;
            }
            catch (Exception ex)
            {
                // Appends one block per failure to the file path returned by Environment.AppPath.
                // The timestamp uses the current culture's format. If the log itself cannot be
                // written, that exception leaves the method in place of false.
                using (StreamWriter sw = new StreamWriter(com.galnotia.sw.core.system.Environment.AppPath("com.galnotia.sw.atomicerror.log"), append: true))
                {
                    sw.WriteLine(@"- - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - -");
                    sw.WriteLine(@"LOCATION       : com.galnotia.sw.core.io");
                    sw.WriteLine(@"CLASS          : Directory()");
                    sw.WriteLine(@"METHOD         : Create(String DirectoryName, String UnderlyingPath = """")");
                    sw.WriteLine(@"TIMESTAMP UTC  : " + DateTime.UtcNow.ToString());
                    sw.WriteLine(@"ERROR MSG      : " + ex.Message);
                    sw.WriteLine(@"ERROR STACK    :");
                    sw.WriteLine(@"- - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - -");
                    sw.WriteLine(@"");
                    sw.WriteLine(ex.ToString());
                    sw.WriteLine(@"");
                    sw.WriteLine(@"- - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - -");
                    sw.WriteLine(@"END OF ERROR");
                    sw.WriteLine(@"- - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - -");
                    sw.WriteLine(@"");
                    sw.WriteLine(@"");
                    sw.WriteLine(@"");
                    sw.Flush();
                    sw.Close();
                }
                return false;
            }
            finally
            {
                // ReleaseMutex must be called from the thread that took the mutex, and that holds
                // here because Create runs from start to finish on one thread.
                if (_Mutex != null) { _Mutex.ReleaseMutex(); _Mutex.Dispose(); }
                _Mutex = null;
            }
        }

        /// <summary>
        /// Runs the blocking Create, including its wait on the mutex, on a thread-pool thread so
        /// the caller's thread is not held.
        /// </summary>
        public static async Task<bool> CreateAsync(string DirectoryName, string UnderlyingPath = "")
        {
            return await Task.Run(() =>
            {
                return Create(DirectoryName, UnderlyingPath);
            });
        }

        /// <summary>
        /// Returns true when the folder was there and is deleted, as DirectoryInfo keeps the Exists
        /// it read before the delete; false when it was missing or after a logged failure.
        /// </summary>
        public static bool Delete(string DirectoryName, string UnderlyingPath = "", bool Recursive = true)
        {
            Mutex _Mutex = null;
            try
            {
                if (String.IsNullOrEmpty(DirectoryName)) throw new Exception("No DirectoryName received");
                try { _Mutex = Mutex.OpenExisting(@"Global\" + DirectoryName.ToLower().Replace('\\', '/') + EXT_MUTEX); } catch (Exception) { _Mutex = new Mutex(false, @"Global\" + DirectoryName.ToLower().Replace('\\', '/') + EXT_MUTEX); }
                if (_Mutex.WaitOne())
                {
                    // With Recursive false, a folder that still has content makes Delete throw
                    // IOException, which is logged and returns false.
                    DirectoryInfo DirectoryObj_ = new DirectoryInfo(String.IsNullOrWhiteSpace(UnderlyingPath) ? DirectoryName : Path.Combine(UnderlyingPath, DirectoryName));
                    if (DirectoryObj_.Exists) DirectoryObj_.Delete(Recursive);
                    return DirectoryObj_.Exists;
                }
                else return true;
            }
            catch (Exception ex)
            {
                // Writes the same log block as Create, with Delete named as the method.
                using (StreamWriter sw = new StreamWriter(com.galnotia.sw.core.system.Environment.AppPath("com.galnotia.sw.atomicerror.log"), append: true))
                {
                    sw.WriteLine(@"- - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - -");
                    sw.WriteLine(@"LOCATION       : com.galnotia.sw.core.io");
                    sw.WriteLine(@"CLASS          : Directory()");
                    sw.WriteLine(@"METHOD         : Delete(String DirectoryName, String UnderlyingPath = """", Boolean Recursive = true)");
                    sw.WriteLine(@"TIMESTAMP UTC  : " + DateTime.UtcNow.ToString());
                    sw.WriteLine(@"ERROR MSG      : " + ex.Message);
                    sw.WriteLine(@"ERROR STACK    :");
                    sw.WriteLine(@"- - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - -");
                    sw.WriteLine(@"");
                    sw.WriteLine(ex.ToString());
                    sw.WriteLine(@"");
                    sw.WriteLine(@"- - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - -");
                    sw.WriteLine(@"END OF ERROR");
                    sw.WriteLine(@"- - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - -");
                    sw.WriteLine(@"");
                    sw.WriteLine(@"");
                    sw.WriteLine(@"");
                    sw.Flush();
                    sw.Close();
                }
                return false;
            }
            finally
            {
                if (_Mutex != null) { _Mutex.ReleaseMutex(); _Mutex.Dispose(); }
                _Mutex = null;
            }
        }

        /// <summary>
        /// Thread-pool wrapper for Delete, in the same way as CreateAsync.
        /// </summary>
        public static async Task<bool> DeleteAsync(string DirectoryName, string UnderlyingPath = "", bool Recursive = true)
        {
            return await Task.Run(() =>
            {
                return Delete(DirectoryName, UnderlyingPath, Recursive);
            });
        }
    }
}
