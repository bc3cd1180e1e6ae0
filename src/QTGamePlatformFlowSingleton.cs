/// <summary>
/// Lazily creates one DrariVoGPF on the first read of Instance, then returns that same object,
/// typed as QTGamePlatformFlowAbstract, on every later read.
/// </summary>
public class QTGamePlatformFlowSingleton
{
    static QTGamePlatformFlowAbstract instance;
    public static QTGamePlatformFlowAbstract Instance
    {
        get
        {
            if (instance == null)
            {
                instance = new DrariVoGPF();
            }
            return instance;
        }
    }
}
