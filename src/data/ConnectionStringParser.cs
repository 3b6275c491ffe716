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
            // The key is the text before the first '=', matched whole, with surrounding spaces
            // ignored and in any case, so key "Data" does not match "Data Source=...".
            var query = parameters.Where(x => x.Split('=')[0].Trim().Equals(key, StringComparison.OrdinalIgnoreCase));

            if (query == null || !query.Any())
                throw new ArgumentException(string.Format("Connection string doesn't contain a {0} property.", key));

            // SingleOrDefault throws when the key is given twice; the value is everything after
            // the first '=', so a value containing '=' stays whole.
            return query.SingleOrDefault().Split(new[] { '=' }, 2)[1];
        } //GetValue
    } //ConnectionStringParser
}
