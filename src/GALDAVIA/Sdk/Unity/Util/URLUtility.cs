using System;

namespace GALDAVIA.Sdk.Unity.Util
{
    /// <summary>
    /// Deep links back into the app: the web pages return to "packageName://lastPath?..." with the
    /// result in the query.
    /// </summary>
    public static class URLUtility
    {
        /// <summary>
        /// Example: ("com.example.game", "Login") gives "com.example.game://Login".
        /// </summary>
        public static string GetDeepLinkURL(string packageName, string lastPath = null)
        {
            return string.Format("{0}://{1}", packageName, lastPath ?? "");
        }

        /// <summary>
        /// The "token" query value of a deep link, or "" when it has none or is not a URL.
        /// </summary>
        public static string GetAuthorizationToken(string url)
        {
            try
            {
                return TokenCollection.Parse(url).GetValue("token");
            }
            catch (UriFormatException)
            {
                return "";
            }
        }
    }
}
