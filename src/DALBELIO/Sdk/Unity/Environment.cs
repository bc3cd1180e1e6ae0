namespace DALBELIO.Sdk.Unity
{
    /// <summary>
    /// The SDK's environment: H365Environment parses the config's "production" / "sandbox" into
    /// this. GALDAVIA's enum is the same, but an enum cannot be joined by deriving from it.
    /// </summary>
    public enum Environment
    {
        PRODUCTION,
        SANDBOX
    }
}
