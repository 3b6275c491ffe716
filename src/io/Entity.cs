#region com.galnotia namespace imports

using com.galnotia.sw.core.system;
using com.galnotia.sw.core.io;
using System;
using System.Linq;
using System.IO;
using System.Threading.Tasks;

#endregion

namespace com.galnotia.sw.core.io
{
    /// <summary>
    /// Static helpers that turn an object into a file and back, building the file name from the
    /// type or from a caller-supplied base name.
    /// </summary>
    public class Entity : BaseClass
    {
        public Entity() : base()
        {
            try
            {
                
            }
            finally { }
        }

        /// <summary>
        /// Writes a specific entity to filesystem disk
        /// </summary>
        /// <typeparam name="T">Entity type</typeparam>
        /// <param name="Entity">Entity</param>
        /// <param name="FileName">Filename to write Entity to</param>
        /// <param name="Path">Optionally overwrite default applciation path</param>
        /// <param name="FileExtension">Optionally supply a custom file extension</param>
        /// <returns>True is the entity has been written</returns>
        public static bool Write<T>(T Entity, string FileName = "", string Path = "", string FileExtension = "")
        {
            try
            {
                // A null entity is turned into an exception so that the catch below reports it as
                // a false result rather than writing an empty file.
                if (Entity == null)
                    throw new Exception("No Entity was supplied");
                // With no file name, the lower-cased full type name becomes the base name, so
                // every instance of one type shares one file. For example, type My.Settings with
                // no extension gives "my.settings.ajson". A blank extension always falls back to
                // ".ajson", and a supplied one gets a leading dot added.
                if (string.IsNullOrEmpty(FileName))
                    return File.Write(typeof(T).FullName.ToLower() + (string.IsNullOrWhiteSpace(FileExtension) ? ".ajson" : "." + FileExtension), Serialize<T>(Entity), Path, false);
                else
                    return File.Write(FileName + (string.IsNullOrWhiteSpace(FileExtension) ? ".ajson" : "." + FileExtension), Serialize<T>(Entity), Path, false);

            }
            catch (Exception) { return false; }
            finally { }
        }

        /// <summary>
        /// Writes a specific entity to filesystem disk
        /// </summary>
        /// <typeparam name="T">Entity type</typeparam>
        /// <param name="Entity">Entity</param>
        /// <param name="FileName">Filename to write Entity to</param>
        /// <param name="Path">Optionally overwrite default applciation path</param>
        /// <param name="FileExtension">Optionally supply a custom file extension</param>
        /// <returns>True is the entity has been written</returns>
        public static async Task<bool> WriteAsync<T>(T Entity, string FileName = "", string Path = "", string FileExtension = "")
        {
            try
            {
                // Same rules as Write: a null entity ends in false, and the file is replaced
                // rather than appended because the last argument is false.
                if (Entity == null)
                    throw new Exception("No Entity was supplied");
                // The serialized text is awaited before the write begins, so the file lock is only
                // taken once the content is ready.
                if (string.IsNullOrEmpty(FileName))
                    return await File.WriteAsync(typeof(T).FullName.ToLower() + (string.IsNullOrWhiteSpace(FileExtension) ? ".ajson" : "." + FileExtension), await SerializeAsync<T>(Entity), Path, false);
                else
                    return await File.WriteAsync(FileName + (string.IsNullOrWhiteSpace(FileExtension) ? ".ajson" : "." + FileExtension), await SerializeAsync<T>(Entity), Path, false);

            }
            catch (Exception) { return false; }
            finally { }
        }

        /// <summary>
        /// Reads a specific entity from the filesystem disk
        /// </summary>
        /// <typeparam name="T">Entity type</typeparam>
        /// <param name="FileName">Filename to read Entity from</param>
        /// <param name="Path">Optionally overwrite default applciation path</param>
        /// <param name="FileExtension">Optionally supply a custom file extension</param>
        /// <returns>An strongly typed entity</returns>
        public static T Read<T>(string FileName = "", string Path = "", string FileExtension = "")
        {
            try
            {
                // The name must be built exactly as Write builds it, or the read looks at a
                // different file. A missing file, empty content or a failed deserialize all end in
                // default(T), so a null or zero result cannot be told apart from a read failure.
                if (string.IsNullOrEmpty(FileName))
                    return Deserialize<T>(File.Read(typeof(T).FullName.ToLower() + (string.IsNullOrWhiteSpace(FileExtension) ? ".ajson" : "." + FileExtension), Path));
                else
                    return Deserialize<T>(File.Read(FileName + (string.IsNullOrWhiteSpace(FileExtension) ? ".ajson" : "." + FileExtension), Path));
            }
            catch (Exception) { return default(T); }
            finally { }
        }

        /// <summary>
        /// Reads a specific entity from the filesystem disk
        /// </summary>
        /// <typeparam name="T">Entity type</typeparam>
        /// <param name="FileName">Filename to read Entity from</param>
        /// <param name="Path">Optionally overwrite default applciation path</param>
        /// <param name="FileExtension">Optionally supply a custom file extension</param>
        /// <returns>An strongly typed entity</returns>
        public static async Task<T> ReadAsync<T>(string FileName = "", string Path = "", string FileExtension = "")
        {
            try
            {
                // Any failure, whether in locating, reading or deserializing the file, returns
                // default(T) rather than throwing.
                if (string.IsNullOrEmpty(FileName))
                    return await DeserializeAsync<T>(await File.ReadAsync(typeof(T).FullName.ToLower() + (string.IsNullOrWhiteSpace(FileExtension) ? ".ajson" : "." + FileExtension), Path));
                else
                    return await DeserializeAsync<T>(await File.ReadAsync(FileName + (string.IsNullOrWhiteSpace(FileExtension) ? ".ajson" : "." + FileExtension), Path));
            }
            catch (Exception) { return default(T); }
            finally { }
        }
    }
}
