/*
 * Sends game analytics events along up to three paths: calls on an added
 * SingularCustomObjectScript component, GameTracking calls on an Android deep-link helper, and a
 * JSON POST with a bearer token built in CustomEventRecord. The constructor gathers the channel,
 * user serial and event URL through helper callbacks, and takes AppId and version from
 * Application. Each event method builds a GameTrackingData snapshot from that shared state and
 * hands it to the enabled paths. Three switches, on by default, gate the paths independently.
 * SetServiceToken and SetUserSn must run before events that should carry a token or a user.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

using Newtonsoft.Json;

using GALDAVIA.Sdk.Unity.Domain;
using GALDAVIA.Sdk.Unity.Mobile;
using GALDAVIA.Sdk.Unity.Util;
using GALDAVIA.Sdk.Unity.Android;

namespace GALDAVIA.Sdk.Unity.DataAnalyst
{
	public class DataAnalystManager
	{
		private IDeepLinkHelper m_deepLink;
		private MonoBehaviour m_monoBehaviour;

		private string m_version;
		private string m_platform;
		private string m_channel;
		private string m_serviceId;
		private string m_userSn;
		private string m_serviceToken;
		/// <summary>
		/// Base URL for custom event POSTs; while it is null or empty the POST is skipped and the
		/// event is only logged.
		/// </summary>
		private string m_customEventRecordDomainURL;

		private AppsFlyerConfig m_config;
		public AppsFlyerConfig Config { get { return m_config; } }

		private SingularCustomObjectScript m_singularCustomObjectScript;

		/// <summary>
		/// Makes GameStart report at most once per manager instance.
		/// </summary>
		private bool isGameStarted;
		/// <summary>
		/// Each switch gates one path: m_isSingularOn the script calls, m_isMatomoOn the
		/// GameTracking calls, m_isCustomEventRecordOn the HTTP POST.
		/// </summary>
		private bool m_isSingularOn = true;
		private bool m_isMatomoOn = true;
		private bool m_isCustomEventRecordOn = true;

		public DataAnalystManager(string serviceId, GameObject go)
		{
			// The first MonoBehaviour found on go is kept and handed to every APIUtil.Post call.
			m_monoBehaviour = go.GetComponent<MonoBehaviour>();

			m_deepLink = new AndroidDeepLinkHelper();
			// These three values arrive through helper callbacks and stay null until each callback
			// has run, so events sent earlier carry null fields and skip the POST for lack of a
			// URL.
			m_deepLink.GetChannel((string getChannelResultString)=> 
			{
				m_channel = getChannelResultString;
			});

			m_deepLink.GetCustomEventRecordDomainURLFromManifest((string getCustomEventRecordDomainURLResultString)=> 
			{
				m_customEventRecordDomainURL = getCustomEventRecordDomainURLResultString;
			});

			// Fixed to Android, matching the Android-only helper created above.
			m_platform = "Android";

			m_deepLink.GetUserSn((string userSnResultString)=> 
			{
				m_userSn = userSnResultString;
			});

			m_serviceId = serviceId;

			m_config = new AppsFlyerConfig();
			m_config.AppId = Application.identifier;
			m_config.AppVersionName = Application.version;

			// AddComponent attaches a new script each time a manager is built on the same
			// GameObject, and InitAndStart runs on it at once.
			m_singularCustomObjectScript = go.AddComponent<SingularCustomObjectScript>();
			m_singularCustomObjectScript.InitAndStart();
		}

		public void GameInstall()
		{
			// Unlike GameStart there is no guard here, so each call reports an install again, even
			// with a null user serial.
			GameTrackingData gameTrackingData = new GameTrackingData(m_platform, m_serviceId, m_channel, m_userSn);
			if(m_isMatomoOn && m_deepLink != null)
				m_deepLink.GameTracking("gameInstall", JsonConvert.SerializeObject(gameTrackingData));

			CustomEventRecord("gameInstall", null);
		}

		public void GameStart()
		{
			// A call made before any user serial is known sends nothing and leaves the flag clear,
			// so it can be repeated; e.g. with m_userSn empty the first call returns, and after
			// SetUserSn("42") the next call reports and sets the flag.
			if (isGameStarted || string.IsNullOrEmpty(m_userSn))
				return;

			GameTrackingData gameTrackingData = new GameTrackingData(m_platform, m_serviceId, m_channel, m_userSn);
			if (m_isMatomoOn && m_deepLink != null)
				m_deepLink.GameTracking("gameStart", JsonConvert.SerializeObject(gameTrackingData));
			
			CustomEventRecord("gameStart", null);

			// Set only after both sends are issued, so every later call returns at the guard.
			isGameStarted = true;
		}

		public void SetServiceToken(string serviceToken)
		{
			m_serviceToken = serviceToken;
		}

		public void SetUserSn(string userSn)
		{
			// Stored before reporting, so the snapshot built in CustomEventRecord already carries
			// the new serial.
			m_userSn = userSn;

			if(m_isSingularOn)
				m_singularCustomObjectScript.SetCustomerUserId(m_userSn);

			// This path gets the bare serial rather than a serialized GameTrackingData, and the
			// custom record uses the event name "setUserId" with the serial as its value.
			if (m_isMatomoOn && m_deepLink != null)
				m_deepLink.GameTracking("setUserSn", m_userSn);

			CustomEventRecord("setUserId", m_userSn);
		}

		public void Registration()
		{
			if (m_isSingularOn)
				m_singularCustomObjectScript.CompletedRegistrationEvent();

			GameTrackingData gameTrackingData = new GameTrackingData(m_platform, m_serviceId, m_channel, m_userSn);
			if (m_isMatomoOn && m_deepLink != null)
				m_deepLink.GameTracking("gameRegister", JsonConvert.SerializeObject(gameTrackingData));

			CustomEventRecord("gameRegister", null);
		}

		public void Login()
		{
			if (m_isSingularOn)
				m_singularCustomObjectScript.LoginEvent();

			GameTrackingData gameTrackingData = new GameTrackingData(m_platform, m_serviceId, m_channel, m_userSn);
			if (m_isMatomoOn && m_deepLink != null)
				m_deepLink.GameTracking("gameLogin", JsonConvert.SerializeObject(gameTrackingData));

			CustomEventRecord("gameLogin", null);
		}

		public void LevelAchieved(int level, int score)
		{
			// eventValue becomes a JSON string, e.g. level 5 and score 300 give
			// {"level":5,"score":300}.
			Dictionary<string, int> data = new Dictionary<string, int> { { "level", level }, { "score", score } };

			CustomEventRecord("levelAchievedEvent", JsonConvert.SerializeObject(data));
		}

		public void StepCompletion(string stepId, string stepName, bool isSuccess)
		{
			// An object dictionary keeps isSuccess a JSON boolean, e.g. "isSuccess":false rather
			// than a quoted string.
			Dictionary<string, object> data = new Dictionary<string, object> { { "stepId", stepId }, { "stepName", stepName }, { "isSuccess", isSuccess } };

			CustomEventRecord("stepCompletionEvent", JsonConvert.SerializeObject(data));
		}

		public void TutorialCompletion(string tutorialId, string tutorialName)
		{
			Dictionary<string, string> data = new Dictionary<string, string> { { "tutorialId", tutorialId }, { "tutorialName", tutorialName } };

			CustomEventRecord("tutorialCompletionEvent", JsonConvert.SerializeObject(data));
		}

		public void InitiatedCheckout(string itemId, string itemName, double price, string currency, int quantity)
		{
			// price and quantity serialize as JSON numbers, e.g. 0.99, "USD" and 2 give
			// "price":0.99,"currency":"USD","quantity":2.
			Dictionary<string, object> data = new Dictionary<string, object> { { "itemId", itemId }, { "itemName", itemName }, { "price", price }, { "currency", currency }, { "quantity", quantity } };

			CustomEventRecord("initiatedCheckoutEvent", JsonConvert.SerializeObject(data));
		}

		public void ShowAds()
		{
			// Carries no value; only the common snapshot fields describe the event.
			CustomEventRecord("showAdsEvent", null);
		}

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
		/// Builds the body shared by every event. eventData and metaData are themselves JSON
		/// strings, so they appear escaped inside the outer object rather than as nested objects.
		/// The timestamp is UTC milliseconds since the Unix epoch, found by subtracting the epoch
		/// from UtcNow.
		/// </summary>
		private void CustomEventRecord(String eventTypeName, String eventValue)
		{
			GameTrackingData gameTrackingData = new GameTrackingData(m_platform, m_serviceId, m_channel, m_userSn);

			Dictionary<String, object> eventDataDict = new Dictionary<String, object> {
				{"eventName", eventTypeName},
				{"eventValue", eventValue},
				{"eventData", JsonConvert.SerializeObject(gameTrackingData)},
				{"timestamp", (long)((System.DateTime.UtcNow - new System.DateTime(1970, 1, 1)).TotalMilliseconds) },
				{"sdkVersion", m_version },
                {"metaData", JsonConvert.SerializeObject(m_config) }
            };

			// With no token set this formats to "Bearer " followed by nothing.
			var authorization = String.Format("Bearer {0}", m_serviceToken);

			var body = JsonConvert.SerializeObject(eventDataDict);

			// Logged before the switch check, so the body appears in the log even when nothing is
			// sent.
			Debug.Log(eventTypeName + " : " + body);

			// The response callback only logs, whatever the status, and there is no retry.
			if(m_isCustomEventRecordOn && !string.IsNullOrEmpty(m_customEventRecordDomainURL))
				APIUtil.Post(m_customEventRecordDomainURL, "cps/track", null, authorization, body, (RawResponse rawResponse) => 
				{
					Debug.Log("Event sent : " + eventTypeName + " : " + body);
				}, m_monoBehaviour);
		}

		public void SetEventRecordDomainURL(string domainURL)
		{
			Debug.Log("Before SetBackUpEventRecordDomainURL : " + m_customEventRecordDomainURL);
			// Appends a slash, e.g. "host" becomes "host/"; a null argument yields "/", which
			// passes the non-empty check in CustomEventRecord.
			m_customEventRecordDomainURL = String.Format("{0}/", domainURL);
			Debug.Log("After SetBackUpEventRecordDomainURL : " + m_customEventRecordDomainURL);
		}
	}

	/// <summary>
	/// Snapshot of the four identifying values; Newtonsoft serializes its public fields under their
	/// own names, so the user serial appears as "usersn".
	/// </summary>
	public class GameTrackingData
	{

		public String platform;
		public String serviceId;
		public String channel;
		public String usersn;

		public GameTrackingData(string platform, string serviceId, string channel, string userSn)
		{
			this.platform = platform;
			this.serviceId = serviceId;
			this.channel = channel;
			this.usersn = userSn;
		}
	}
}
