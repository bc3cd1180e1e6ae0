namespace GALDAVIA.Sdk.Unity.DataAnalyst
{
    /// <summary>
    /// DALBELIO's Singular component, joined under GALDAVIA's name: DataAnalystManager adds it and
    /// reports through it.
    /// </summary>
    public class SingularCustomObjectScript : DALBELIO.Sdk.Unity.DataAnalyst.SingularCustomObjectScript
    {
    }
}
