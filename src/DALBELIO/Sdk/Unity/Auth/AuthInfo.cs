/*
 * Mutable holder pairing a user's id and serial with a token.
 */
namespace DALBELIO.Sdk.Unity.Auth
{

    public class AuthInfo
    {
        public string UserId { get; set; }
        public string UserSn { get; set; }
        public string Token { get; set; }
    }
}
