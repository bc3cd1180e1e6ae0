using System;

namespace DALBELIO.Sdk.Unity.DataAnalyst
{
    /// <summary>
    /// GALDAVIA's AppsFlyerConfig (dev key, ids, app id and version), under DALBELIO's name.
    /// </summary>
    [Serializable]
    public class AppsFlyerConfig : GALDAVIA.Sdk.Unity.DataAnalyst.AppsFlyerConfig
    {
    }
}
