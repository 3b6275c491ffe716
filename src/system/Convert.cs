/*
 * Wraps System.Convert so that each conversion returns a default instead of throwing. An empty
 * string, 0 or '\0' stands for both a failed conversion and a genuine zero, so callers cannot tell
 * them apart. Each Async variant only runs the same method on the thread pool.
 */
using System;
using System.Threading.Tasks;

namespace com.galnotia.sw.core.system
{
    public class Convert : BaseClass
    {
        public Convert()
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
        /// System.Convert.ToString(null) already yields an empty string, so null input and a
        /// failure look alike.
        /// </summary>
        public static string ToString(object Value)
        {
            try
            {
                return System.Convert.ToString(Value);
            }
            catch (Exception ex)
            {
                return string.Empty;
            }
            finally
            {
            }
        }

        public static async Task<string> ToStringAsync(object Value)
        {
            return await Task.Run(() => ToString(Value));
        }
        /// <summary>
        /// Strings are parsed with the current culture. Fractional numbers round to even, so 2.5
        /// gives 2 and 3.5 gives 4. Out-of-range values such as 3000000000 overflow and give 0.
        /// </summary>
        public static int ToInt32(object Value)
        {
            try
            {
                return System.Convert.ToInt32(Value);
            }
            catch (Exception ex)
            {
                return 0;
            }
            finally
            {
            }
        }

        public static async Task<int> ToInt32Async(object Value)
        {
            return await Task.Run(() => ToInt32(Value));
        }
        /// <summary>
        /// Same rules as ToInt32, applied over the 64-bit range.
        /// </summary>
        public static Int64 ToInt64(object Value)
        {
            try
            {
                return System.Convert.ToInt64(Value);
            }
            catch (Exception ex)
            {
                return 0;
            }
            finally
            {
            }
        }

        public static async Task<Int64> ToInt64Async(object Value)
        {
            return await Task.Run(() => ToInt64(Value));
        }

        /// <summary>
        /// Null gives 0. Text is parsed with the current culture's separators, and unparsable text
        /// also gives 0.
        /// </summary>
        public static double ToDouble(object Value)
        {
            try
            {
                return System.Convert.ToDouble(Value);
            }
            catch (Exception ex)
            {
                return 0;
            }
            finally
            {
            }
        }

        public static async Task<double> ToDoubleAsync(object Value)
        {
            return await Task.Run(() => ToDouble(Value));
        }

        public static decimal ToDecimal(object Value)
        {
            try
            {
                return System.Convert.ToDecimal(Value);
            }
            catch (Exception ex)
            {
                return 0;
            }
            finally
            {
            }
        }

        public static async Task<decimal> ToDecimalAsync(object Value)
        {
            return await Task.Run(() => ToDecimal(Value));
        }
        /// <summary>
        /// Only 0 to 255 fits: ToByte(300) overflows and returns 0, and so does ToByte(-1).
        /// </summary>
        public static byte ToByte(object Value)
        {
            try
            {
                return System.Convert.ToByte(Value);
            }
            catch (Exception ex)
            {
                return 0;
            }
            finally
            {
            }
        }

        public static async Task<byte> ToByteAsync(object Value)
        {
            return await Task.Run(() => ToByte(Value));
        }

        /// <summary>
        /// A string converts only if it has exactly one character, so "ab" or "" throws inside and
        /// yields '\0'. Numbers map to the char with that code, so 65 gives 'A'.
        /// </summary>
        public static char ToChar(object Value)
        {
            try
            {
                return System.Convert.ToChar(Value);
            }
            catch (Exception ex)
            {
                return '\0';
            }
            finally
            {
            }
        }

        public static async Task<char> ToCharAsync(object Value)
        {
            return await Task.Run(() => ToChar(Value));
        }
    }
}
