using System;

namespace ZENRIVAN.Common.Extensions
{
    public static class UriExtensions
    {
        /// <summary>
        /// The unescaped value of the query parameter, or null where the URL has none.
        /// </summary>
        public static string GetUrlParam(this Uri uri, string name)
        {
            foreach (var param in uri.Query.TrimStart('?').Split('&'))
            {
                var parts = param.Split(new[] {'='}, 2);
                if (Uri.UnescapeDataString(parts[0]) == name)
                    return parts.Length > 1 ? Uri.UnescapeDataString(parts[1]) : string.Empty;
            }

            return null;
        }
    }
}
