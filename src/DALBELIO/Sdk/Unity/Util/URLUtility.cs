namespace DALBELIO.Sdk.Unity.Util
{
    /// <summary>
    /// Deep links back into the app, handed on to GALDAVIA's URLUtility.
    /// </summary>
    public static class URLUtility
    {
        public static string GetDeepLinkURL(string packageName, string lastPath = null)
        {
            return GALDAVIA.Sdk.Unity.Util.URLUtility.GetDeepLinkURL(packageName, lastPath);
        }

        /// <summary>
        /// The "token" query value of a deep link, or "" when it has none.
        /// </summary>
        public static string GetAuthorizationToken(string url)
        {
            return GALDAVIA.Sdk.Unity.Util.URLUtility.GetAuthorizationToken(url);
        }
    }
}
