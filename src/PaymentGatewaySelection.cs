/*
 * A popup where the player picks WeChat or AliPay. Each button records the gateway, reports it
 * with the cell to onClickPaymentGateway when set, then closes the popup.
 */
using System.Collections.Generic;
using UnityEngine;

public class PaymentGatewaySelection : PopupPageContainer {

	public enum paymentGateway{
		/// <summary>
		/// These integer values are what BC8XPaykit sends as purchase_type.
		/// </summary>
		WeChat = 10,
		AliPay = 20
    };
	private paymentGateway gateway = paymentGateway.WeChat;
	public delegate void OnClickPaymentGateway(ShopItemCell cell , paymentGateway gateway);
	public OnClickPaymentGateway onClickPaymentGateway;
	public ShopItemCell cell;
	public List<GameObject> btnList = new List<GameObject>();

	protected override void Start(){
		base.Start();	
		// Reset on Start, so each popup begins with WeChat selected.
		gateway = paymentGateway.WeChat;		
	}

	public void OnWeChatH5Clicked(){
		gateway = paymentGateway.WeChat;
		if(onClickPaymentGateway != null){
			onClickPaymentGateway(cell , gateway);
		}
		OnClose();
	}

	public void OnAliPayH5Clicked(){
		gateway = paymentGateway.AliPay;
		if(onClickPaymentGateway != null){
			onClickPaymentGateway(cell , gateway);
		}
		OnClose();
	}
    
}
