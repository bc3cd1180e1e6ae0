namespace DALBELIO.Sdk.Unity.Mobile
{
    /// <summary>
    /// The native SDK's calls (Android.AndroidDeepLinkHelper on Android): the same calls as
    /// GALDAVIA's helper, each answering its Action with one string.
    /// </summary>
    public interface IDeepLinkHelper : GALDAVIA.Sdk.Unity.Mobile.IDeepLinkHelper
    {
    }
}
