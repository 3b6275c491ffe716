using System.Linq;
using System;

namespace com.galnotia.sw.core.data
{
    public static class ConnectionStringParser
    {
        /// <summary>
        /// Get key value from Connectionstring.
        /// </summary>
        /// <param name="connectionString">Given connection string.</param>
        /// <param name="key">Searched key.</param>
        /// <returns>System.String.</returns>
        /// <exception cref="System.ArgumentException">Connection string or key are empty.
        /// or
        /// Connection string doesn't contain a  property.</exception>
        public static string GetValue(string connectionString, string key)
        {
            if (string.IsNullOrWhiteSpace(connectionString) || string.IsNullOrWhiteSpace(key))
                throw new ArgumentException("Connection string or key are empty.");

            var parameters = connectionString.Split(';');
            // StartsWith is a prefix match that ignores case only if the text already matches, so
            // key "Data" also matches "Data Source=..." and a leading space before the key is not
            // skipped.
            var query = parameters.Where(x => x.StartsWith(key));

            if (query == null || !query.Any())
                throw new ArgumentException(string.Format("Connection string doesn't contain a {0} property.", key));

            // SingleOrDefault throws when several parts match the prefix; only the text between
            // the first and second '=' is returned, so a value containing '=' is cut there.
            var val = parameters.SingleOrDefault(x => x.StartsWith(key)).Split('=')[1];
            return val;
        } //GetValue
    } //ConnectionStringParser
}
