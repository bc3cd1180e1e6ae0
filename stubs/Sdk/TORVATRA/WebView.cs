// Stand-in for the TORVATRA.Unity SDK's web view types: the page kinds the native web view opens
// and the event it answers with when the page closes.
namespace TORVATRA.Unity
{
    public enum WebViewPageKind
    {
        Browser = 0,
        Payment = 1
    }

    public enum WebViewEventKind
    {
        Succeeded = 0,
        Failed = 1,
        Cancelled = 2
    }

    public class WebViewEvent
    {
        public WebViewEventKind kind;
        public string value;
        public string message;
    }
}
