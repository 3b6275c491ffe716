using System;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using System.IO;
using System.IO.Compression;
namespace com.galnotia.sw.core
{
    public class BaseClass : IDisposable
    {
        private Guid _Id = Guid.Empty;
        private bool _Disposed = false;

        public Guid Id { get => _Id; set => _Id = value; }

        public BaseClass()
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

        /// <summary>
        /// The finalizer passes true, the same flag as an explicit Dispose call, so subclasses
        /// cannot tell the two paths apart from this argument.
        /// </summary>
        ~BaseClass()
        {
            Dispose(true);
        }

        public static async Task<Int64> PingAsync()
        {
             return await Task.Run(() => DateTime.UtcNow.Ticks);
        }

        protected virtual void Dispose(bool Disposing)
        {
            if (!_Disposed)
            {
                if (Disposing)
                { }

                _Disposed = true;
            }

            // Runs on every call, even when already disposed, so the finalizer is skipped once
            // Dispose has been called.
            GC.SuppressFinalize(this);
        }

        public void Dispose()
        {
            Dispose(true);
        }
                
        /// <summary>
        /// Returns indented JSON, or an empty string when Entity is null or serialization throws.
        /// </summary>
        public static string Serialize<T>(T Entity)
        {
            try
            {
                if (Entity == null) throw new Exception("No object was supplied");
                return Newtonsoft.Json.JsonConvert.SerializeObject(Entity, Newtonsoft.Json.Formatting.Indented);
            }
            catch (Exception ex)
            {
                return string.Empty;
            }
            finally
            { }
        }

        public static async Task<string> SerializeAsync<T>(T Entity)
        {
            return await Task.Run(() => Serialize<T>(Entity));
        }

        public static string Serialize(object Entity)
        {
            try
            {
                if (Entity == null) throw new Exception("No object was supplied");
                return Newtonsoft.Json.JsonConvert.SerializeObject(Entity, Newtonsoft.Json.Formatting.Indented);
            }
            catch (Exception ex)
            {
                return string.Empty;
            }
            finally
            { }
        }

        public static async Task<string> SerializeAsync(object Entity)
        {
            return await Task.Run(() => Serialize(Entity));
        }

        /// <summary>
        /// Returns default(T) (null or zero) for a null or empty string or invalid JSON, so a
        /// failure cannot be told apart from a JSON "null".
        /// </summary>
        public static T Deserialize<T>(string Json)
        {
            try
            {
                if (string.IsNullOrEmpty(Json)) throw new Exception("No JSON string was supplied");
                return Newtonsoft.Json.JsonConvert.DeserializeObject<T>(Json);
            }
            catch (Exception ex)
            {
                return default(T);
            }
            finally
            { }
        }

        public static async Task<T> DeserializeAsync<T>(string Json)
        {
            return await Task.Run(() => Deserialize<T>(Json));
        }

        /// <summary>
        /// Without a target type the result is the library's untyped token graph (objects and
        /// arrays as JToken), which is used through dynamic.
        /// </summary>
        public static dynamic Deserialize(string Json)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(Json)) throw new Exception("Wrong parameter supplied");
                return Newtonsoft.Json.JsonConvert.DeserializeObject(Json);
            }
            catch (Exception ex)
            {
                return null;
            }
            finally
            {
            }
        }

        public static async Task<dynamic> DeserializeAsync(string Json)
        {
            return await Task.Run(() => Deserialize(Json));
        }

        public static dynamic Deserialize(string Json,Type Type)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(Json)) throw new Exception("Wrong parameter supplied");
                return Newtonsoft.Json.JsonConvert.DeserializeObject(Json,Type);
            }
            catch (Exception ex)
            {
                return null;
            }
            finally
            {
            }
        }

        public static async Task<dynamic> DeserializeAsync(string Json,Type Type)
        {
            return await Task.Run(() => Deserialize(Json,Type));
        }

        /// <summary>
        /// When the type name cannot be resolved, GetType returns null and the call falls back to
        /// the untyped result instead of failing.
        /// </summary>
        public static dynamic Deserialize(string Json, string TypeAsString)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(Json) || string.IsNullOrWhiteSpace(TypeAsString)) throw new Exception("Wrong parameter supplied");
                return Newtonsoft.Json.JsonConvert.DeserializeObject(Json,GetType(TypeAsString));
            }
            catch (Exception ex)
            {
                return null;
            }
            finally
            {
            }
        }

        public static async Task<dynamic> DeserializeAsync(string Json,string TypeAsString)
        {
            return await Task.Run(() => Deserialize(Json,TypeAsString));
        }

        /// <summary>
        /// Tries Type.GetType first, which needs an assembly-qualified name unless the type lives
        /// in the calling assembly or mscorlib. Then it scans the loaded assemblies with the bare
        /// full name and returns the first match, so a name defined twice resolves to whichever
        /// assembly is listed first. Assemblies not yet loaded are never searched.
        /// </summary>
        private static Type GetType(string TypeAsString)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(TypeAsString)) throw new Exception("Wrong parameter supplied");
                Type RetVal = Type.GetType(TypeAsString);
                if (RetVal != null) return RetVal;

                foreach(Assembly a in System.AppDomain.CurrentDomain.GetAssemblies())
                {
                    RetVal = a.GetType(TypeAsString);
                    if (RetVal != null) return RetVal;
                }

                return null;
            }
            catch (Exception ex)
            {
                return null;
            }
            finally
            { }
        }

        private static async Task<Type> GetTypeAsync(string TypeAsString)
        {
            return await Task.Run(() => GetType(TypeAsString));
        }

        /// <summary>
        /// Output layout: 4-byte source length in little-endian order on this platform, followed by
        /// the GZip stream. For example a 10-byte UTF-8 input yields bytes 0-3 = 0A 00 00 00.
        /// Returns null for null or whitespace-only input or on failure.
        /// </summary>
        public static byte[] Compress(string Data)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(Data)) throw new Exception("No Data string received");

                //Source byte representativfe of Data
                byte[] Source = Encoding.UTF8.GetBytes(Data);

                using (MemoryStream DestinationStream = new MemoryStream())
                {
                    // leaveOpen is true, and the inner using must close before the length is read,
                    // because GZipStream only writes its final block and footer when it is
                    // disposed.
                    using (GZipStream CompressionDestinationStream = new GZipStream(DestinationStream, System.IO.Compression.CompressionMode.Compress, true))
                    {
                        CompressionDestinationStream.Write(Source, 0, Source.Length);
                    }

                    //Reset position to 0 to read from beginning.
                    DestinationStream.Position = 0;

                    //Create a byte array large enough to store compressed data in
                    byte[] b = new byte[DestinationStream.Length];

                    //Read compressed data into our compression buffer
                    DestinationStream.Read(b,0,b.Length);

                    //Create a return buffer with the length of incoming data bytes + 4 which will be the additionals 
                    //space which we append to the front of the destination bytes stream to store the length of the incoming byte stream.
                    byte[] RetVal = new byte[(b.Length + 4)];

                    //Copy the compressed data into the return buffer (that buffer with the length of incoming bytes + 4).
                    System.Buffer.BlockCopy(b, 0, RetVal, 4, b.Length);

                    //Copy the bytes representing the Source size before its compressed into the first 4 bytes in RetVal
                    System.Buffer.BlockCopy(BitConverter.GetBytes(Source.Length), 0, RetVal, 0, 4);

                    return RetVal;
                }
            }
            catch (Exception ex)
            {
                return null;
            }
            finally
            {
            };
        }

        public static async Task<byte[]> CompressAsync(string Data)
        {
            return await Task.Run(() => Compress(Data));
        }

        /// <summary>
        /// Expects the layout written by Compress. The stored length sizes the output buffer, so a
        /// truncated stream leaves trailing zero bytes in it. A null or too-short array ends in the
        /// catch and returns an empty string.
        /// </summary>
        public static string Decompress(byte[] Data)
        {
            try
            {
                using (MemoryStream ms = new MemoryStream())
                {
                    int SourceSize = 0;
                    
                    //get the 4 bytes that represent the Source size (that we had saved in the first 4 bytes of the buffer)
                    //previously we used System.Buffer.BlockCopy(BitConverter.GetBytes(Source.Length), 0, RetVal, 0, 4) in Compress() 
                    //to save the source size bytes in the first 4 bytes of the Data buffer
                    //Note this must be done before using GZipStream
                    SourceSize = BitConverter.ToInt32(Data, 0);

                    //Write previously compreesed data bytes to memory buffer
                    ms.Write(Data, 4, (Data.Length - 4));

                    //create a buffer which we know is the exact Source date size in all size of the previously compressed data bytes
                    byte[] Source = new byte[SourceSize];

                    ms.Position = 0;
                    //read and uncompress data back into the correct sized buffer named Source
                    using (GZipStream DecompressionStream = new GZipStream(ms, System.IO.Compression.CompressionMode.Decompress))
                    {
                        int Offset = 0;
                        int BytesRead;
                        // A single Read may return fewer bytes than asked for, so reading loops
                        // until the buffer is full or the stream ends.
                        while (Offset < Source.Length && (BytesRead = DecompressionStream.Read(Source, Offset, Source.Length - Offset)) > 0)
                        {
                            Offset += BytesRead;
                        }
                    }

                    //Return the uncompressed buffer in string format
                    return Encoding.UTF8.GetString(Source, 0, Source.Length);
                }
            }
            catch (Exception ex)
            {
                return string.Empty;
            }
            finally
            {
            }
        }

        public static async Task<string> DecompressAsync(byte[] Data)
        {
            return await Task.Run(() => Decompress(Data));
        }
    }
}
