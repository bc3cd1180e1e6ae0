/*
 * Bridges Unity to a Java plugin object on Android; Initialize creates it once, and callers reach
 * it through the static instance property. Fire-and-forget calls such as OpenGameStore are
 * scheduled on the main thread and passed straight to the bridge. Calls that expect an answer
 * create a Subject per subscription, register it under a fresh id and pass that id to Java. The
 * matching On...Result method then parses JSON naming the id, completes that Subject and removes
 * it. SetUp reads the login, settings, social and community data once, and OnDestroy tears the
 * bridge down and clears the singleton.
 */
using System;
using System.Collections.Generic;
using UniRx;
using UnityEngine;

namespace TORVATRA.Unity
{
    /// <description>
    /// Android用のNativePlugin実装
    /// 初期化をAndroidNativePlugin.Initialize()で実施
    /// 使い方によってはUIスレッド外からNativePlugin.OpenXxxを呼ぶ可能性がある
    /// 次世代sdkの実際のUIに関する処理はUIスレッドで実施するか確認し、適宜UIスレッドで処理を実行させる
    /// </description>
    internal class AndroidNativePlugin : MonoBehaviour, INativePlugin
    {
        /// <summary>
        /// Set together with _initialized at the end of Initialize, and both are cleared in
        /// OnDestroy; instance throws while _initialized is false.
        /// </summary>
        private static AndroidNativePlugin _instance;
        private static bool _initialized;

        public static AndroidNativePlugin instance
        {
            get
            {
                if (!_initialized)
                {
                    throw new InvalidOperationException("AndroidNativePlugin is not initialized");
                }

                return _instance;
            }
        }

        /// <summary>
        /// The Java object every call goes through. SetUp creates it with this GameObject's name.
        /// </summary>
        private AndroidJavaObject _nativeBridge;

        /// <summary>
        /// This property and the three below are read once from the bridge in SetUp and never
        /// refreshed in this class.
        /// </summary>
        public LoginInfo loginInfo { get; private set; }

        public SdkSettings settings { get; private set; }

        public SocialApiInfo socialApiInfo { get; private set; }

        public CommunityInfo communityInfo { get; private set; }

        /// <summary>
        /// Instances come only from AddComponent in Initialize; outside code cannot create them
        /// with new.
        /// </summary>
        private AndroidNativePlugin()
        {
        }

        /// <summary>
        /// Pending web view requests keyed by subject id. An entry lives from the native call until
        /// its reply arrives or the call throws.
        /// </summary>
        private readonly Dictionary<string, Subject<WebViewEvent>> _webViewSubjects =
            new Dictionary<string, Subject<WebViewEvent>>();

        public UniRx.IObservable<WebViewEvent> OpenWebViewAsObservable(WebViewPageKind kind, string url)
        {
            // Defer runs the factory at each subscription, so each subscriber gets its own Subject
            // and its own native request. Nothing is sent until someone subscribes.
            return Observable.Defer(() =>
            {
                var subject = new Subject<WebViewEvent>();

                var scheduler = Scheduler.MainThread;
                scheduler.Schedule(() =>
                {
                    // Format "N" gives 32 hex digits without hyphens. Each request gets its own
                    // id, so replies to overlapping requests reach the right Subject.
                    var subjectId = Guid.NewGuid().ToString("N");
                    // Registered before the native call, so the id is already known when its reply
                    // is looked up.
                    _webViewSubjects.Add(subjectId, subject);

                    try
                    {
                        // The enum is passed as its int value.
                        _nativeBridge.Call("openWebView", (int) kind, url, subjectId);
                    }
                    catch (Exception ex)
                    {
                        // When the call throws, the subscriber gets the error and the id is
                        // dropped, so a late reply cannot complete it.
                        subject.OnError(ex);
                        _webViewSubjects.Remove(subjectId);
                    }
                });

                return subject.AsObservable();
            });
        }

        /// <summary>
        /// The action runs on the main thread and returns nothing to the caller. An exception from
        /// the bridge is not caught here.
        /// </summary>
        public void OpenGameStore()
        {
            var scheduler = Scheduler.MainThread;
            scheduler.Schedule(() => { _nativeBridge.Call("openGameStore"); });
        }

        public void OpenMyGames()
        {
            var scheduler = Scheduler.MainThread;
            scheduler.Schedule(() => { _nativeBridge.Call("openMyGames"); });
        }

        public void OpenInformation()
        {
            var scheduler = Scheduler.MainThread;
            scheduler.Schedule(() => { _nativeBridge.Call("openInformation"); });
        }

        public void OpenCommunity()
        {
            var scheduler = Scheduler.MainThread;
            scheduler.Schedule(() => { _nativeBridge.Call("openCommunity"); });
        }

        public void OpenTermsOfServiceView()
        {
            var scheduler = Scheduler.MainThread;
            scheduler.Schedule(() => { _nativeBridge.Call("openTermsOfService"); });
        }

        private readonly Dictionary<string, Subject<List<RecommendedGame>>> _getRecommendedGamesSubjects =
            new Dictionary<string, Subject<List<RecommendedGame>>>();

        /// <summary>
        /// Uses the same subscription pattern as the web view, with its own dictionary so ids of
        /// the two request kinds never mix.
        /// </summary>
        public UniRx.IObservable<List<RecommendedGame>> GetRecommendedGamesAsObservable()
        {
            return Observable.Defer(() =>
            {
                var subject = new Subject<List<RecommendedGame>>();

                var scheduler = Scheduler.MainThread;
                scheduler.Schedule(() =>
                {
                    var subjectId = Guid.NewGuid().ToString("N");
                    _getRecommendedGamesSubjects.Add(subjectId, subject);

                    try
                    {
                        _nativeBridge.Call("getRecommendedGames", subjectId);
                    }
                    catch (Exception ex)
                    {
                        subject.OnError(ex);
                        _getRecommendedGamesSubjects.Remove(subjectId);
                    }
                });

                return subject.AsObservable();
            });
        }

        public void OpenRecommendedGame(string appId)
        {
            var scheduler = Scheduler.MainThread;
            scheduler.Schedule(() => { _nativeBridge.Call("openRecommendedGame", appId); });
        }

        public void OpenUpgradeDialogForGuest()
        {
            var scheduler = Scheduler.MainThread;
            scheduler.Schedule(() => { _nativeBridge.Call("openUpgradeDialogForGuest"); });
        }

        /// <summary>
        /// Must run before instance is read. Each call makes a new holder GameObject and points the
        /// singleton at the newest one.
        /// </summary>
        internal static void Initialize()
        {
            var holder = new GameObject("TORVATRA SDK Plugin Android Bridge");
            // Keeps the bridge, and any pending Subjects, alive across scene loads.
            DontDestroyOnLoad(holder);

            var impl = holder.AddComponent<AndroidNativePlugin>();
            impl.SetUp();

            // The singleton is published only after SetUp returns, including when SetUp fell back
            // to reboot.
            _instance = impl;
            _initialized = true;
        }

        private void SetUp()
        {
            // Passes this GameObject's name to the Java constructor. The result handlers below
            // have no C# callers and take JSON from Android.
            _nativeBridge = new AndroidJavaObject("com.torvatra.asdk.unity.NativePlugin", gameObject.name);

            try
            {
                _nativeBridge.Call("setUp");

                // Each getter returns JSON that is mapped onto a C# type. If a step throws, the
                // properties set before it keep their values and the rest stay unset;
                // communityInfo, for example, stays default with available false and title null.
                loginInfo = Json.JsonMapper.ToObject<LoginInfo>(_nativeBridge.Call<string>("getLoginInfoAsJson"));
                settings = Json.JsonMapper.ToObject<SdkSettings>(_nativeBridge.Call<string>("getSdkSettingsAsJson"));
                socialApiInfo =
                    Json.JsonMapper.ToObject<SocialApiInfo>(_nativeBridge.Call<string>("getSocialApiInfoAsJson"));

                communityInfo =
                    Json.JsonMapper.ToObject<CommunityInfo>(_nativeBridge.Call<string>("getCommunityInfoAsJson"));
            }
            catch
            {
                // Any failure in setup or parsing asks the Java side to reboot, and the exception
                // itself is swallowed.
                _nativeBridge.Call("reboot");
            }
        }

        private void OnDestroy()
        {
            // Clears the singleton only when a bridge exists. After that, instance throws again
            // until Initialize runs anew.
            if (_nativeBridge != null)
            {
                _nativeBridge.Call("tearDown");
                _instance = null;
                _initialized = false;
            }
        }

        /// <summary>
        /// Shape of the reply JSON; subjectId routes it back to its pending Subject.
        /// </summary>
        private class WebViewResult
        {
            public string subjectId;

            public WebViewEvent webViewEvent;
        }

        // ReSharper disable once UnusedMember.Local
        private void OnWebViewResult(string jsonFromAndroid)
        {
            var result = Json.JsonMapper.ToObject<WebViewResult>(jsonFromAndroid);
            // An unknown id means the request already finished or failed, so the reply is ignored.
            if (!_webViewSubjects.ContainsKey(result.subjectId))
                return; // SubjectIdが既に存在しない（既に完了済み）場合は、そのまま呼んだ関数から抜ける

            var subject = _webViewSubjects[result.subjectId];

            // A web view request yields exactly one event, then completes.
            subject.OnNext(result.webViewEvent);
            subject.OnCompleted();

            // ここで該当subjectを削除し、再度onNextやonErrorを呼ばれないようにする
            _webViewSubjects.Remove(result.subjectId);
        }

        private class GetRecommendedGamesResult
        {
            public string subjectId;

            public bool isError;
            public List<RecommendedGame> games;
        }

        // ReSharper disable once UnusedMember.Local
        private void OnGetRecommendedGamesResult(string jsonFromAndroid)
        {
            Debug.LogWarning("OnGetRecommendedGamesResult " + jsonFromAndroid);
            var result = Json.JsonMapper.ToObject<GetRecommendedGamesResult>(jsonFromAndroid);
            if (!_getRecommendedGamesSubjects.ContainsKey(result.subjectId))
                return; // SubjectIdが既に存在しない（既に完了済み）場合は、そのまま呼んだ関数から抜ける

            var subject = _getRecommendedGamesSubjects[result.subjectId];

            // An error reply still looks successful to the subscriber: it gets an empty list and
            // completion, never OnError.
            if (result.isError)
            {
                subject.OnNext(new List<RecommendedGame>());
                subject.OnCompleted();
            }
            else
            {
                subject.OnNext(result.games);
                subject.OnCompleted();
            }

            // ここで該当subjectを削除し、再度onNextやonErrorを呼ばれないようにする
            _getRecommendedGamesSubjects.Remove(result.subjectId);
        }

        /// <summary>
        /// TORVATRA_GAMESサイトのオファーウォール（ポイ活ページ）をダイアログ形式で表示する
        /// </summary>
        public void OpenOfferWallAsDialog()
        {
            var scheduler = Scheduler.MainThread;
            scheduler.Schedule(() => { _nativeBridge.Call("openOfferWallAsDialog"); });
        }

        /// <summary>
        /// TORVATRA_GAMESサイトのオファーウォール（ポイ活ページ）をフルスクリーン形式で表示する
        /// </summary>
        public void OpenOfferWallAsFullScreen()
        {
            var scheduler = Scheduler.MainThread;
            scheduler.Schedule(() => { _nativeBridge.Call("openOfferWallAsFullScreen"); });
        }

        /// <summary>
        /// バナーをクリックした時の挙動を設定する
        /// </summary>
        public void OpenBannerItem(string redirectUrl)
        {
            var scheduler = Scheduler.MainThread;
            scheduler.Schedule(() => { _nativeBridge.Call("openBannerItem", redirectUrl); });
        }

        /// <summary>
        /// アプリ内でトーストを表示する
        /// </summary>
        /// <param name="message">トーストに表示させたいメッセージ</param>
        public UniRx.IObservable<Unit> ShowToastAsObservable(string message)
        {
            // Same pattern as the other requests. The observable carries no value and only
            // completes when the toast reply arrives.
            return Observable.Defer(() =>
            {
                var subject = new Subject<Unit>();

                var scheduler = Scheduler.MainThread;
                scheduler.Schedule(() =>
                {
                    var subjectId = Guid.NewGuid().ToString("N");
                    _showToastSubjects.Add(subjectId, subject);

                    try
                    {
                        _nativeBridge.Call("showToast", message, subjectId);
                    }
                    catch (Exception ex)
                    {
                        subject.OnError(ex);
                        _showToastSubjects.Remove(subjectId);
                    }
                });

                return subject.AsObservable();
            });
        }

        /// <summary>
        /// Declared after its first use. Field initializers run before any method, so the
        /// dictionary is ready when ShowToastAsObservable is called.
        /// </summary>
        private readonly Dictionary<string, Subject<Unit>>
            _showToastSubjects = new Dictionary<string, Subject<Unit>>();

        private class ShowToastResult
        {
            public string subjectId;
        }

        // ReSharper disable once UnusedMember.Local
        private void OnShowToastResult(string jsonFromAndroid)
        {
            var result = Json.JsonMapper.ToObject<ShowToastResult>(jsonFromAndroid);
            if (!_showToastSubjects.ContainsKey(result.subjectId))
                return; // SubjectIdが既に存在しない（既に完了済み）場合は、そのまま呼んだ関数から抜ける

            var subject = _showToastSubjects[result.subjectId];

            // Toast replies only complete the Subject; subscribers see no OnNext.
            subject.OnCompleted();

            // ここで該当subjectを削除する
            _showToastSubjects.Remove(result.subjectId);
        }
    }
}
