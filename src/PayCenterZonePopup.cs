/*
 * Turns a clicked zone button's GameObject name (CN, TW, HK or Other) into a Zone and passes it to
 * onClickZone when that delegate is set.
 */
using UnityEngine;

public class PayCenterZonePopup : PopupPageContainer {

    public enum Zone
    {
        China,
        Taiwan,
        HongKong,
        Aboard
    }

	private Zone zone;

	public void OnClickZoneBtn(GameObject _obj)
	{
		// An unknown name keeps the previous zone (China at first, the enum default), and the
		// callback still fires.
		switch (_obj.name)
		{
		case "CN":
			zone = Zone.China;
			break;
		case "TW":
			zone = Zone.Taiwan;
			break;
		case "HK":
			zone = Zone.HongKong;
			break;
		case "Other":
			zone = Zone.Aboard;
			break;
		}

		if(onClickZone != null)
		{
			onClickZone(zone);
		}
	}

    public delegate void OnClickZone(Zone zone);
    public OnClickZone onClickZone; 
}
