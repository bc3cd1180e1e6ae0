using System;
using System.Collections.Generic;
using System.Linq;

namespace GALDAVIA.Sdk.Unity
{
    /// <summary>
    /// Token 集合
    /// </summary>
    public class TokenCollection
    {
        /// <summary>
        /// dictionary
        /// </summary>
        private Dictionary<string, string> dict;

        /// <summary>
        /// 解析 URL Params 為 TokenCollection
        /// </summary>
        /// <param name="url">url</param>
        /// <returns>TokenCollection</returns>
        public static TokenCollection Parse(string url)
        {
            // Null or empty input gives an empty collection, so GetValue returns the default for
            // any key.
            if (string.IsNullOrEmpty(url))
            {
                return new TokenCollection(new Dictionary<string, string>());
            }

            // new Uri throws UriFormatException for relative or malformed URLs.
            return Parse(new Uri(url));
        }

        /// <summary>
        /// 解析 URL Params 為 TokenCollection
        /// </summary>
        /// <param name="uri">url</param>
        /// <returns>TokenCollection</returns>
        private static TokenCollection Parse(Uri uri)
        {
            // Example: "?a=1&b=x%20y" gives a="1" and b="x y". Parts without exactly one '=', such
            // as "c" or "d=1=2", are dropped. An empty query gives an empty collection. A repeated
            // key makes ToDictionary throw ArgumentException. '+' is not turned into a space.
            return new TokenCollection(
                (uri.Query.Substring(uri.Query.IndexOf('?') + 1))
                    .Split('&')
                    .Select(o => o.Split('='))
                    .Where(items => items.Count() == 2)
                    .ToDictionary(
                        pair => Uri.UnescapeDataString(pair[0]),
                        pair => Uri.UnescapeDataString(pair[1])
                    )
            );
        }

        /// <summary>
        /// 透過 Directory 來建構 TokenCollection
        /// </summary>
        /// <param name="dict">Dictionary</param>
        private TokenCollection(Dictionary<string, string> dict)
        {
            this.dict = dict;
        }

        /// <summary>
        /// 取得值
        /// </summary>
        /// <param name="key">key</param>
        /// <param name="defaultValue">預設值</param>
        /// <returns>Key 為 Param 的 key，若不存在則返回預設值。</returns>
        public string GetValue(string key, string defaultValue = "")
        {
            // Missing keys return defaultValue, which is an empty string unless given. Keys match
            // case-sensitively.
            string output = null;
            if (dict.TryGetValue(key, out output))
            {
                return output;
            }
            return defaultValue;
        }
    }
}
