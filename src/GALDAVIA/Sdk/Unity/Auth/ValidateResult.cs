namespace GALDAVIA.Sdk.Unity.Auth
{
    /// <summary>
    /// DALBELIO's ValidateResult, joined under GALDAVIA's name: it reads the same user info reply
    /// from GALDAVIA's RawResponse.
    /// </summary>
    public class ValidateResult : DALBELIO.Sdk.Unity.Auth.ValidateResult
    {
        public ValidateResult(RawResponse response)
            : base(new DALBELIO.Sdk.Unity.RawResponse(response.StatusCode, response.Data, response.Exception != null ? response.Exception.Message : null))
        {
        }
    }
}
