namespace TORVATRA.Unity
{
    /// <summary>
    /// The SDK's entry point: Initialize starts the native plugin (the plugin GameObject and
    /// AndroidNativePlugin), and the payment page opens through its web view.
    /// </summary>
    public static class SdkPlugin
    {
        private static AndroidNativePlugin _plugin;

        /// <summary>
        /// The started native plugin. Throws until Initialize has run, and again once the plugin
        /// object is destroyed.
        /// </summary>
        public static INativePlugin nativePlugin
        {
            get
            {
                if (_plugin == null)
                {
                    throw new InitializationException("SdkPlugin is not initialized");
                }

                return _plugin;
            }
        }

        /// <summary>
        /// Starts the native plugin once; a second call while it lives does nothing.
        /// </summary>
        public static void Initialize()
        {
            if (_plugin != null)
            {
                return;
            }

            AndroidNativePlugin.Initialize();
            _plugin = AndroidNativePlugin.instance;
        }

        /// <summary>
        /// Opens the payment's transaction page in the web view. The event tells how the page
        /// closed: Succeeded when paid, Cancelled when closed unpaid, Failed when it could not load.
        /// </summary>
        public static UniRx.IObservable<WebViewEvent> OpenPaymentViewAsObservable(Payment payment)
        {
            return nativePlugin.OpenWebViewAsObservable(WebViewPageKind.Payment, payment.transactionUrl);
        }
    }
}
