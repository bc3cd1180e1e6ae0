using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
namespace DALBELIO.Sdk.Unity {
    public class TokenCollection {
        private Dictionary<string, string> dict;
        public static TokenCollection Parse(string url)
        {
            // A null or empty URL gives an empty collection, so GetValue returns the default. Any
            // other string must be an absolute URI, or the Uri constructor throws.
            if (string.IsNullOrEmpty(url))
            {
                return new TokenCollection(new Dictionary<string, string>());
            }

            return Parse(new Uri(url));
        }

        private static TokenCollection Parse(Uri uri)
        {
            // Uri.Query starts with '?' when it is not empty. IndexOf then skips past it, and for
            // an empty query IndexOf gives -1, so Substring(0) yields "" and the collection stays
            // empty. A key that appears twice makes ToDictionary throw.
            return new TokenCollection(
                  uri.Query.Substring(uri.Query.IndexOf('?') + 1)
                  .Split('&')
                  .Select(o => o.Split('='))
                  .Where(items => items.Count() == 2)
                  .ToDictionary(pair => Uri.UnescapeDataString(pair[0]), // key
                                pair => Uri.UnescapeDataString(pair[1]))); // value
        }

        private TokenCollection(Dictionary<string, string> dict)
        {
            this.dict = dict;
        }

        /// <summary>
        /// A missing key returns defaultValue, which is an empty string unless the caller passes
        /// another value. This means a missing key and a key present with an empty value look the
        /// same.
        /// </summary>
        public string GetValue(string key, string defaultValue = "")
        {
            string result = null;
            if (dict.TryGetValue(key, out result))
            {
                return result;
            }
            return defaultValue;
        }
    }
}
