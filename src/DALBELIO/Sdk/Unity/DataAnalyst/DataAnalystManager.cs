/*
 * Sends game analytics events through up to three channels, each gated by its own flag that is
 * read at call time: the Singular script component, the deep link helper's GameTracking call, and
 * an authenticated HTTP post built by CustomEventRecord. The constructor fills the channel, the
 * record URL and the user serial through helper callbacks, so those values are null until the
 * callbacks run. SetServiceToken and SetUserSn feed later events. Every event method ends in
 * CustomEventRecord unless GameStart returns early, and that method wraps the event with the
 * shared GameTrackingData, a timestamp and the app config.
 */
using DALBELIO.Sdk.Unity.Util;
using DALBELIO.Sdk.Unity.Mobile;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using UnityEngine;
using DALBELIO.Sdk.Unity.Android;

namespace DALBELIO.Sdk.Unity.DataAnalyst
{
    public class DataAnalystManager
    {
        /// <summary>
        /// Created in the constructor. It supplies the channel, record URL and user serial through
        /// callbacks and receives the GameTracking calls.
        /// </summary>
        private IDeepLinkHelper m_deepLink;

        /// <summary>
        /// The first MonoBehaviour found on the GameObject passed in; it is handed to APIUtil.Post
        /// for each HTTP record.
        /// </summary>
        private MonoBehaviour m_monoBehaviour;

        private string m_version;
        private string m_platform;
        private string m_channel;
        private string m_serviceId;
        /// <summary>
        /// Set first by the helper callback and overwritten by SetUserSn. Every GameTrackingData
        /// built afterwards carries the latest value.
        /// </summary>
        private string m_userSn;
        /// <summary>
        /// Sent as the Bearer credential. If SetServiceToken was never called, the header reads
        /// "Bearer " because a null interpolates as an empty string.
        /// </summary>
        private string m_serviceToken;
        /// <summary>
        /// A null or empty value stops posting. It is filled by the manifest callback or by
        /// SetEventRecordDomainURL, whichever runs last.
        /// </summary>
        private string m_customEventRecordDomainURL;
        
        /// <summary>
        /// Built once from the app identifier and version, and serialized into every record as
        /// metaData.
        /// </summary>
        private AppsFlyerConfig m_config;
        public AppsFlyerConfig Config { get { return m_config; } }
        
        /// <summary>
        /// These three switches default to on, one per channel. They are read at each call, so
        /// changing one affects only later events.
        /// </summary>
        private bool m_isSingularOn = true;
        private bool m_isMatomoOn = true;
        private bool m_isCustomEventRecordOn = true;
        
        private SingularCustomObjectScript m_singularCustomObjectScript;
        public DataAnalystManager(string serviceId, GameObject go)
        {
            m_monoBehaviour = go.GetComponent<MonoBehaviour>();
            m_deepLink = new AndroidDeepLinkHelper();
            // Results arrive through callbacks, so m_channel stays null until the helper invokes
            // this one. Events built before that carry a null channel.
            m_deepLink.GetChannel((getChannelResultString) =>
            {
                m_channel = getChannelResultString;
            });
            m_deepLink.GetCustomEventRecordDomainURLFromManifest((getCustomEventRecordDomainURLResultString) =>
            {
                m_customEventRecordDomainURL = getCustomEventRecordDomainURLResultString;
            });
            m_platform = "Android";
            m_deepLink.GetUserSn((userSnResultString) =>
            {
                m_userSn = userSnResultString;
            });
            m_serviceId = serviceId;
            
            m_config = new AppsFlyerConfig();
            m_config.AppId = Application.identifier;
            m_config.AppVersionName = Application.version;
            
            // Added to the same GameObject and initialized here, before any event method can call
            // it.
            m_singularCustomObjectScript = go.AddComponent<SingularCustomObjectScript>();
            m_singularCustomObjectScript.InitAndStart();
        }

        /// <summary>
        /// Has no once-only guard, unlike GameStart, so each call emits gameInstall again on every
        /// enabled channel.
        /// </summary>
        public void GameInstall()
        {
            GameTrackingData gameTrackingData = new GameTrackingData(m_platform, m_serviceId, m_channel, m_userSn);
            if (m_isMatomoOn && m_deepLink != null)
            {
                m_deepLink.GameTracking("gameInstall", JsonConvert.SerializeObject(gameTrackingData));
            }
            CustomEventRecord("gameInstall", null);
        }
        /// <summary>
        /// Latch for GameStart. It is set only after a send, so it stays false while no user serial
        /// is known.
        /// </summary>
        private bool isGameStarted = false;
        public void GameStart()
        {
            // Example: a call made before any serial arrives returns without latching. After
            // SetUserSn("42"), the next call sends gameStart and every later call returns at once.
            if (isGameStarted) return;
            if (String.IsNullOrEmpty(m_userSn)) {
                return;
            }
            GameTrackingData gameTrackingData = new GameTrackingData(m_platform, m_serviceId, m_channel, m_userSn);
            if (m_isMatomoOn && m_deepLink != null)
            {
                m_deepLink.GameTracking("gameStart", JsonConvert.SerializeObject(gameTrackingData));
            }
            CustomEventRecord("gameStart", null);
            isGameStarted = true;
        }

        public void SetServiceToken(string serviceToken)
        {
            m_serviceToken = serviceToken;
        }
        
        public void SetUserSn(string userSn)
        {
            // The serial is stored first so that the Singular id, the tracking call and the record
            // all use the new value. The tracking call gets the raw serial, not JSON.
            m_userSn = userSn;
            if (m_isSingularOn)
            {
                m_singularCustomObjectScript.SetCustomerUserId(m_userSn);
            }
            if (m_isMatomoOn && m_deepLink != null)
            {
                m_deepLink.GameTracking("setUserSn", m_userSn);
            }
            // Here eventValue carries the serial itself rather than a JSON string.
            CustomEventRecord("setUserId", m_userSn);
        }

        /// <summary>
        /// Reports the event to all three channels in turn. Login follows the same pattern with its
        /// own event names.
        /// </summary>
        public void Registration()
        {
            if (m_isSingularOn)
            {
                m_singularCustomObjectScript.CompletedRegistrationEvent();
            }

            GameTrackingData gameTrackingData = new GameTrackingData(m_platform, m_serviceId, m_channel, m_userSn);
            if (m_isMatomoOn && m_deepLink != null)
            {
                m_deepLink.GameTracking("gameRegister", JsonConvert.SerializeObject(gameTrackingData));
            }
            CustomEventRecord("gameRegister", null);
        }

        public void Login()
        {
            if (m_isSingularOn)
            {
                m_singularCustomObjectScript.LoginEvent();
            }
            
            GameTrackingData gameTrackingData = new GameTrackingData(m_platform, m_serviceId, m_channel, m_userSn);
            if (m_isMatomoOn && m_deepLink != null)
            {
                m_deepLink.GameTracking("gameLogin", JsonConvert.SerializeObject(gameTrackingData));
            }
            CustomEventRecord("gameLogin", null);
        }
        /// <summary>
        /// Only the HTTP record is sent. The value is a JSON string nested inside the body, so
        /// level 3 and score 120 arrive as the string {"level":3,"score":120}.
        /// </summary>
        public void LevelAchieved(int level, int score)
        {
            Dictionary<string, int> levelAchievedData = new Dictionary<string, int>
            {
                { "level", level },
                { "score", score }
            };
            CustomEventRecord("levelAchievedEvent", JsonConvert.SerializeObject(levelAchievedData));
        }
        /// <summary>
        /// isSuccess serializes as a JSON boolean inside the nested string, for example
        /// {"stepId":"s1","stepName":"intro","isSuccess":true}.
        /// </summary>
        public void StepCompletion(string stepId, string stepName, bool isSuccess = true)
        {
            Dictionary<string, object> StepData = new Dictionary<string, object>
            {
                { "stepId", stepId },
                { "stepName", stepName },
                { "isSuccess", isSuccess }
            };
            CustomEventRecord("stepCompletionEvent", JsonConvert.SerializeObject(StepData));
        }
        public void TutorialCompletion(string tutorialId, string tutorialName)
        {
            Dictionary<string, string> tutorialData = new Dictionary<string, string>
            {
                { "tutorialId", tutorialId },
                { "tutorialName", tutorialName }
            };
            CustomEventRecord("tutorialCompletionEvent", JsonConvert.SerializeObject(tutorialData));
        }

        /// <summary>
        /// price and quantity keep their numeric types in the nested JSON. Only the HTTP record is
        /// sent.
        /// </summary>
        public void InitiatedCheckout(string itemId, string itemName, double price, string currency, int quantity)
        {
            Dictionary<string, object> initiatedCheckoutData = new Dictionary<string, object>
            {
                { "itemId", itemId },
                { "itemName", itemName },
                { "price", price },
                { "currency", currency },
                { "quantity", quantity }
            };
            CustomEventRecord("initiatedCheckoutEvent", JsonConvert.SerializeObject(initiatedCheckoutData));
        }

        /// <summary>
        /// Sends only the HTTP record, with a null eventValue.
        /// </summary>
        public void ShowAds()
        {
            CustomEventRecord("showAdsEvent", null);
        }

        /// <summary>
        /// Affects only Singular calls made after it; it does not change any SDK state already set.
        /// </summary>
        public void SetSingularOn(bool isOn)
        {
            m_isSingularOn = isOn;
            Debug.Log("setSingularOn : " + m_isSingularOn);
        }

        public void SetMatomoOn(bool isOn)
        {
            m_isMatomoOn = isOn;
            Debug.Log("setMatomoOn : " + m_isMatomoOn);
        }

        public void SetCustomEventRecordOn(bool isOn)
        {
            m_isCustomEventRecordOn = isOn;
            Debug.Log("setCustomEventRecordOn : " + m_isCustomEventRecordOn);
        }
        
        /// <summary>
        /// Builds one record per event. eventData and metaData are themselves JSON strings, so the
        /// posted body nests serialized JSON inside serialized JSON. The body is built and logged
        /// even when posting is off.
        /// </summary>
        private void CustomEventRecord(string eventTypeName, string eventValue)
        {
            GameTrackingData gameTrackingData = new GameTrackingData(m_platform, m_serviceId, m_channel, m_userSn);
            // timestamp is milliseconds since the Unix epoch taken from UtcNow; one second past
            // the epoch gives 1000, and the cast drops the fraction.
            Dictionary<string, object> recordBody = new Dictionary<string, object>
            {
                { "eventName", eventTypeName },
                { "eventValue", eventValue },
                { "eventData", JsonConvert.SerializeObject(gameTrackingData) },
                { "timestamp", (long)DateTime.UtcNow.Subtract(new DateTime(1970, 1, 1)).TotalMilliseconds },
                { "sdkVersion", m_version },
                { "metaData", JsonConvert.SerializeObject(m_config) }
            };
            string authorization = $"Bearer {m_serviceToken}";
            string body = JsonConvert.SerializeObject(recordBody);
            Debug.Log(eventTypeName + " : " + body);
            // Posting needs both the flag and a non-empty URL. Events that fail this test are
            // dropped, not queued.
            if (m_isCustomEventRecordOn && !String.IsNullOrEmpty(m_customEventRecordDomainURL))
            {
                // The response callback only logs; nothing here retries or reports a failed post
                // to the caller.
                APIUtil.Post(
                    m_customEventRecordDomainURL,
                    "cps/track",
                    null,
                    authorization,
                    body,
                    (rawResponse) =>
                    {
                        Debug.Log("Event sent : "+ eventTypeName + " : " + body);
                    },
                    m_monoBehaviour
                );
            }
        }
        
        /// <summary>
        /// Replaces the URL from the manifest and appends a slash: "d" becomes "d/", and "d/"
        /// becomes "d//".
        /// </summary>
        public void SetEventRecordDomainURL(string domainURL)
        {
            Debug.Log("Before SetBackUpEventRecordDomainURL : " + m_customEventRecordDomainURL);
            m_customEventRecordDomainURL = string.Format("{0}/", domainURL);
            Debug.Log("After SetBackUpEventRecordDomainURL : " + m_customEventRecordDomainURL);
        }


    }
    
    /// <summary>
    /// Identity block copied into every tracking call and record. Newtonsoft writes the public
    /// fields under their own names, so the serial goes out as usersn.
    /// </summary>
    public class GameTrackingData
    {
        public string platform;
        public string serviceId;
        public string channel;
        public string usersn;

        public GameTrackingData(string platform, string serviceId, string channel, string userSn)
        {
            this.platform = platform;
            this.serviceId = serviceId;
            this.channel = channel;
            this.usersn = userSn;
        }
    }
}
