/*
 * Resolves paths under the process's current working directory, which can differ from the
 * directory that holds the executable.
 */
using System;
using System.Threading.Tasks;
using System.IO;

namespace com.galnotia.sw.core.system
{
    public class Environment : BaseClass
    {
        /// <summary>
        /// A fixed Guid distinct from Guid.Empty. It is public static and not readonly, so an
        /// assignment anywhere changes it for all callers.
        /// </summary>
        public static Guid GuidEmpty = Guid.Parse("{ABBE0099-9999-9999-9990-999999999999}");
        public Environment()
        {
            try
            {
            }
            catch (Exception ex)
            {
            }
            finally
            {
            }
        }

        public static string AppPath()
        {
            // Passing one empty segment makes Path.Combine return the working directory unchanged.
            return AppPath(new string[] { "" });
        }

        public static string AppPath(params string[] DirectoryNames)
        {
            try
            {
                if (DirectoryNames == null) return System.Environment.CurrentDirectory;
                if (DirectoryNames.Length==0) return System.Environment.CurrentDirectory;
                // Segments join in order, so ("data", "out") gives <cwd>/data/out. A rooted
                // segment discards the working directory, and a null segment throws and yields an
                // empty string.
                return Path.Combine(System.Environment.CurrentDirectory,Path.Combine(DirectoryNames));
            }
            catch (Exception ex)
            {
                return string.Empty;
            }
            finally
            {
            }
        }

        public static async Task<string> AppPathAsync()
        {
            return await Task.Run(() => AppPath());
        }

        public static async Task<string> AppPathAsync(params string[] DirectoryNames)
        {
            return await Task.Run(() => AppPath(DirectoryNames));
        }

    }
}
