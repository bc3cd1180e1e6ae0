/*
 * Holds five string settings in private fields marked for Unity serialization, each read and
 * written through a matching public property with no checks. DataAnalystManager fills only AppId
 * and AppVersionName and serializes the whole object into each event's metaData.
 */
using System;
using UnityEngine;


namespace GALDAVIA.Sdk.Unity.DataAnalyst
{
	[Serializable]
	public class AppsFlyerConfig
	{
		[SerializeField]
		String appsflyerDevKey;
		[SerializeField]
		String appsflyerId;
		[SerializeField]
		String advertisingId;

		[SerializeField]
		String appId;
		[SerializeField]
		String appVersionName;

		public String DevKey
		{
		    get { return appsflyerDevKey; }
		    set { appsflyerDevKey = value; }
		}
		public String AppsflyerId
		{
		    get { return appsflyerId; }
		    set { appsflyerId = value; }
		}
		public String AdvertisingId
		{
		    get { return advertisingId; }
		    set { advertisingId = value; }
		}

		public String AppId
		{
		    get { return appId; }
		    set { appId = value; }
		}
		public String AppVersionName
		{
		    get { return appVersionName; }
		    set { appVersionName = value; }
		}

	}
	
}
