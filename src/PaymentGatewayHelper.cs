/*
 * Keeps the chosen payment gateway in static state, so the selection popup can set it and the
 * paykit can read it when posting a purchase. It is WeChat until something sets it.
 */
using System;

public class PaymentGatewayHelper {

    private static Action startPaymentActionCB = null;
	private static PaymentGatewaySelection.paymentGateway paymentGateway = PaymentGatewaySelection.paymentGateway.WeChat;

    public static void SetStartPaymentCallback(Action startPaymentAction){
        startPaymentActionCB = startPaymentAction;
    }

    public static void SetPaymentGateway(PaymentGatewaySelection.paymentGateway gateway){
		paymentGateway = gateway;
	}

	public static PaymentGatewaySelection.paymentGateway GetPaymentGateway(){
		return paymentGateway;
	}

	public static void Pay(string token, string coid){
	}
}
