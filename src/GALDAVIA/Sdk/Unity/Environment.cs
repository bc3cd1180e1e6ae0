namespace GALDAVIA.Sdk.Unity
{
    /// <summary>
    /// 執行環境: H365Environment parses the config's "production" / "sandbox" into this.
    /// </summary>
    public enum Environment
    {
        PRODUCTION,
        SANDBOX
    }
}
