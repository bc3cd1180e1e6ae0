namespace DALBELIO.Sdk.Unity
{
    /// <summary>
    /// The SDK's environment: H365Environment parses the config's "production" / "sandbox" into
    /// this. (An enum cannot derive from GALDAVIA's, and an alias would hide System.Environment.)
    /// </summary>
    public enum Environment
    {
        PRODUCTION,
        SANDBOX
    }
}
