/*
 * Runs the cash-purchase flows and the shared KitTest checks against H365Paykit and H365ENPaykit.
 * Each kit is wrapped in a test subclass whose Buy starts the kit's own LetsGo coroutine and keeps
 * it in co. Kit installs a fresh kit as its class's static Instance, and the constructor resets
 * the H365UnitySDK device before each test. The cash flows log in, let the portal mark the payment
 * paid when its page opens, and wait for the kit's answer and for the NavBar blocker to be
 * released.
 */
using System;
using System.Linq;
using DALBELIO.Sdk.Unity;
using Device.Dalbelio;
using Servers;
using SimpleJSON;
using UnityEngine;
using Xunit;

/// <summary>H365Paykit and H365ENPaykit paying through H365SDK against its stand-ins.</summary>
public class H365KitTests : KitTest
{
	/// <summary>
	/// Buy is the IBuy entry that KitTest.Buy casts to; it runs LetsGo as a coroutine on the kit
	/// itself.
	/// </summary>
	class H365Kit : H365Paykit, IBuy { public void Buy(Payable item, Action<JSONNode> ok, Action fail) { co = StartCoroutine(LetsGo(item, ok, fail)); } }
	class H365ENKit : H365ENPaykit, IBuy { public void Buy(Payable item, Action<JSONNode> ok, Action fail) { co = StartCoroutine(LetsGo(item, ok, fail)); } }

	static PortalServer Portal { get { return PortalServer.Instance; } }

	public H365KitTests()
	{
		H365UnitySDK.Reset();
	}

	static PayKit Kit(string name)
	{
		// Only "H365" picks H365Paykit, and any other name gets the EN kit. Both objects are named
		// PayKit, which AssertSdkMessageSettles uses as the message target.
		if (name == "H365") return H365Paykit.Instance = new GameObject("PayKit").AddComponent<H365Kit>();
		return H365ENPaykit.Instance = new GameObject("PayKit").AddComponent<H365ENKit>();
	}

	static void Login()
	{
		bool done = false;
		// done turns true only for a successful login, so a failed login keeps RunUntil waiting.
		H365SDK.AuthClient.Login(r => done = r.Exception == null);
		TestHost.RunUntil(() => done);
	}

	/// <summary>
	/// The amount the portal gets differs by kit. From CashGem's price 499 and usd 4.99, H365 sends
	/// 499.0 and H365EN sends 4.99.
	/// </summary>
	[Theory]
	[InlineData("H365", false, 499.0)]
	[InlineData("H365", true, 499.0)]
	[InlineData("H365EN", false, 4.99)]
	[InlineData("H365EN", true, 4.99)]
	public void CashPurchase_AfterLogin_PaymentWithTransactionIdThenClaim(string name, bool paid, double amount)
	{
		Login();
		PayKit kit = Kit(name);
		// In the paid cases the portal marks each payment paid as soon as its page opens.
		if (paid) H365UnitySDK.PaymentPageOpened += id => Portal.SetPaid(id);
		Buy(kit, CashGem());
		// Waits for exactly one success when paid, or any fail otherwise, and in both cases for
		// the blocker to be released.
		TestHost.RunUntil(() => (paid ? successes.Count == 1 : fails > 0) && !navBar.IsBlocked);

		Assert.Equal(paid ? 0 : 1, fails);
		PortalPayment payment = Portal.Payments.Single();
		string tx = payment.OrderId;
		// The keys stay until the transaction is collected.
		Assert.Equal(paid ? ("", 0) : (tx, 1), (PlayerPrefs.GetString("transaction_id"), PlayerPrefs.GetInt("product_setting_id")));
		// Both kits send the same game callback URL and the item's name.
		Assert.Equal((TestHost.GameDomain + "api/iap_dalbelio/dalbelio_purchase", "100 Gems"), (payment.CallbackUrl, payment.ItemName));
		// Compared to 4 decimal places, so 4.99 is matched despite floating-point rounding.
		Assert.Equal(amount, payment.Amount, 4);
		Assert.Equal(paid ? TransactionState.Collected : TransactionState.Created, Tx(tx).State);
		Assert.Equal(paid, Popups(MessagePopup.Kind.RewardList).Any());
		if (paid) Assert.Equal(tx, successes.Single()["transactionIdList"][0].Value);
	}

	[Fact]
	public void PaidCashPurchase_UncollectedListFails_FailsAndReleasesBlocker()
	{
		Login();
		PayKit kit = Kit("H365");
		H365UnitySDK.PaymentPageOpened += id => Portal.SetPaid(id);
		// The game server fails the uncollected-transactions request, so a paid purchase must
		// still end in one fail and release the blocker.
		GameServer.Instance.FailUncollected = true;
		Buy(kit, CashGem());
		TestHost.RunUntil(() => fails == 1 && !navBar.IsBlocked);
	}

	[Fact]
	public void CollectTransaction_RetryAnswer_AsksAgainAndCollects()
	{
		// The first collect answers with a retry, and the kit must ask again and collect.
		GameServer.Instance.RetryCollects = 1;
		AssertCollectTransaction(Kit("H365"), true);
	}

	[Theory]
	[InlineData("H365", "gem", typeof(PayGems))]
	[InlineData("H365", "pack", typeof(PayPack))]
	[InlineData("H365", "subscribe", typeof(PaySubscribe))]
	[InlineData("H365", "period", typeof(PayPeriodPack))]
	[InlineData("H365EN", "subscribe", typeof(PaySubscribe))]
	public void RefusedPayment_KeysSaved_RestoreRebuildsItemAndCollects(string name, string kind, Type itemType)
	{
		PayKit kit = Kit(name);
		Payable item = kind == "gem" ? CashGem()
			: kind == "pack" ? new PayPack { id = 1, name = "Starter", price = 999, isPayCash = true }
			: kind == "subscribe" ? (Payable)new PaySubscribe { id = 1, name = "Month Card", price = 499, isPayCash = true }
			: new PayPeriodPack { id = 1, name = "Weekly", price = 299, isPayCash = true };
		Buy(kit, item);     // nobody signed in: the portal refuses the payment
		// The refused payment shows an alert but never calls fail, and no payment reaches the
		// portal.
		TestHost.RunUntil(() => Popups(MessagePopup.Kind.Alert).Any() && !navBar.IsBlocked);
		Assert.Equal(0, fails);
		Assert.Empty(Portal.Payments);

		// The kit saved the transaction id. Marking that transaction paid on the game server lets
		// Restore rebuild the item's type from the saved keys and collect it.
		string tx = PlayerPrefs.GetString("transaction_id");
		GameServer.Instance.SetPaid(tx);
		AssertRestoreCollects(kit, tx, itemType);
	}

	[Theory]
	[InlineData("H365")]
	[InlineData("H365EN")]
	public void Restore_NoKeys_CallsBackAtOnceAndClearsKeys(string name)
	{
		AssertRestoreWithoutKeysCallsBack(Kit(name));
	}

	[Theory]
	[InlineData("H365")]
	[InlineData("H365EN")]
	public void NonCashItem_EndsAsInPayKit(string name)
	{
		// A non-cash item never creates a portal payment.
		AssertNonCashItemEndsAsInPayKit(Kit(name));
		Assert.Empty(Portal.Payments);
	}

	[Theory]
	[InlineData("H365", true)]
	[InlineData("H365", false)]
	[InlineData("H365EN", true)]
	[InlineData("H365EN", false)]
	public void CollectTransaction_PaidShowsRewards_UnpaidNothing_ReleasesBlocker(string name, bool paid)
	{
		AssertCollectTransaction(Kit(name), paid);
	}

	[Theory]
	[InlineData("H365", "0000")]
	[InlineData("H365", "1001")]
	[InlineData("H365EN", "0000")]
	[InlineData("H365EN", "1001")]
	public void GetSdkMessage_SettlesTheCurrentPurchase(string name, string rcode)
	{
		AssertSdkMessageSettles(Kit(name), rcode);
	}
}
