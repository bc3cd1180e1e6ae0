// Stand-in for the TORVATRA.Unity SDK's info types, read by AndroidNativePlugin from the native
// plugin's JSON: login info, SDK settings, social API info and the recommended games.
namespace TORVATRA.Unity
{
    public class LoginInfo
    {
        public string userId;
        public string nickname;
        public string language;
    }

    public class SdkSettings
    {
        public string titleId;
        public string environment;
    }

    /// <summary>Where the SDK's REST API (payments) is, and the token it is called with.</summary>
    public class SocialApiInfo
    {
        public string endpoint;
        public string accessToken;
    }

    public class RecommendedGame
    {
        public string appId;
        public string title;
        public string iconUrl;
    }
}
