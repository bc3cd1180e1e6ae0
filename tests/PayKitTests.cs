/*
 * Tests the base PayKit purchase flow and DrariVoPaykit restore and collect against GameServer,
 * plus several small UI parts: the gateway and zone popups, the currency icon loader and the
 * splash timer. PayForIt blocks the nav bar, shows the loading indicator and creates a
 * transaction, then ends in the success or fail callback. Cash items pay through the SDK that
 * SignInPaying signs in. Restore reads transaction_id, product_type and product_setting_id from
 * PlayerPrefs, rebuilds the item and collects it, and clears the keys only after a collect
 * succeeds.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Device.Dalbelio;
using GALDAVIA.Sdk.Unity;
using Servers;
using SimpleJSON;
using UnityEngine;
using Xunit;
using RewardType = DragonNewGlobal.Miscs.RewardType;

public class PayKitTests : HostTest
{
	/// <summary>
	/// A NavBar in the scene lets tests check that the purchase flow blocks it while running and
	/// releases it at the end.
	/// </summary>
	static NavBar AddNavBar()
	{
		return new GameObject("NavBar").AddComponent<NavBar>();
	}

	/// <summary>
	/// Open popups of one kind, in the order Utility keeps them, as a fresh list on each call.
	/// </summary>
	static List<MessagePopup> Popups(MessagePopup.Kind kind)
	{
		return Utility.OpenPopups.Where(p => p.kind == kind).ToList();
	}

	/// <summary>
	/// Item 1 at price 499, marked to be paid in cash so it goes through the SDK payment.
	/// </summary>
	static PayGems CashGem()
	{
		return new PayGems { id = 1, name = "100 Gems", price = 499, isPayCash = true };
	}

	/// <summary>Signs in to the SDK the DrariVo kit pays through; every payment page it opens is paid.</summary>
	static void SignInPaying()
	{
		// Reset drops earlier subscribers, so the PaymentPageOpened handler added next is the only
		// one for this test.
		TORVORIOUnitySDK.Reset();
		TORVORIOUnitySDK.PaymentPageOpened += id => PortalServer.Instance.SetPaid(id);
		bool done = false;
		// done turns true only for a login without an exception, so RunUntil waits for a
		// successful sign-in.
		GALDAVIASDK.AuthClient.Login(r => done = r.Exception == null);
		TestHost.RunUntil(() => done);
	}

	/// <summary>
	/// Writes the three keys Restore reads, always for a gem purchase: product type 1 and setting
	/// id 1.
	/// </summary>
	static void SaveKeys(string tx)
	{
		PlayerPrefs.SetString("transaction_id", tx);
		PlayerPrefs.SetInt("product_type", 1);
		PlayerPrefs.SetInt("product_setting_id", 1);
	}

	[Fact]
	public void PayForIt_NonCashItem_CreatesTransactionAndShowsSuccess()
	{
		NavBar navBar = AddNavBar();
		JSONNode reply = null;
		bool failed = false;

		// The blocker and the loading indicator turn on synchronously inside PayForIt, before any
		// request returns.
		PayKit.PayForIt(new PayGems { id = 1, isPayCash = false }, r => reply = r, () => failed = true);
		Assert.True(navBar.IsBlocked);
		Assert.True(Utility.IsLoadingIndicatorShown);
		// The reply carries the transaction_id used to look up the server's record.
		TestHost.RunUntil(() => reply != null && !navBar.IsBlocked);

		Assert.False(failed);
		Transaction tx = GameServer.Instance.Transactions[reply["transaction_id"].Value];
		Assert.Equal("gem", tx.Kind);
		Assert.Equal(1, tx.ItemId);
		Assert.Contains(Popups(MessagePopup.Kind.Alert), p => p.message == Localization.Get("purchaseSuccess"));
		Assert.False(Utility.IsLoadingIndicatorShown);
	}

	[Fact]
	public void PayForIt_WhileOneRuns_IsRefused()
	{
		int succeeded = 0, failed = 0;
		// The second call fails synchronously because the first is still running, and only one
		// transaction reaches the server.
		PayKit.PayForIt(new PayPack { id = 1 }, r => succeeded++, () => failed++);
		PayKit.PayForIt(new PayPack { id = 1 }, r => succeeded++, () => failed++);
		Assert.Equal(1, failed);

		TestHost.RunUntil(() => succeeded == 1);
		Assert.Single(GameServer.Instance.Transactions);
	}

	[Fact]
	public void PayForIt_UnknownItem_Fails()
	{
		NavBar navBar = AddNavBar();
		bool failed = false, succeeded = false;
		// Id 999 yields no transaction. The flow must still fail and undo the blocker and the
		// loading indicator.
		PayKit.PayForIt(new PayGems { id = 999 }, r => succeeded = true, () => failed = true);
		TestHost.RunUntil(() => failed);

		Assert.False(succeeded);
		Assert.False(navBar.IsBlocked);
		Assert.False(Utility.IsLoadingIndicatorShown);
		Assert.Empty(GameServer.Instance.Transactions);
	}

	[Theory]
	[InlineData(1, APIPath.PurchaseGem, typeof(PayGems))]
	[InlineData(2, APIPath.PurchasePackage, typeof(PayPack))]
	[InlineData(5, APIPath.PurchaseSubscribe, typeof(PaySubscribe))]
	[InlineData(6, APIPath.PurchasePeriodPackage, typeof(PayPeriodPack))]
	public void Restore_SavedKeys_RebuildsItemAndCollects(int productType, string path, System.Type itemType)
	{
		// Each product_type rebuilds its own item class: 1 gives PayGems, 2 PayPack, 5
		// PaySubscribe and 6 PayPeriodPack, each marked as cash.
		string tx = TestHost.CreatePaidTransaction(path, 1);
		PlayerPrefs.SetString("transaction_id", tx);
		PlayerPrefs.SetInt("product_type", productType);
		PlayerPrefs.SetInt("product_setting_id", 1);
		bool finished = false, called = false;

		// restoreItem is built synchronously, but the keys stay until the collect finishes. The
		// first callback only runs when there is nothing to restore, so here it stays uncalled.
		DrariVoPaykit.Instance.Restore(() => called = true, () => finished = true);
		Assert.IsType(itemType, DrariVoPaykit.Instance.restoreItem);
		Assert.True(DrariVoPaykit.Instance.restoreItem.isPayCash);
		Assert.True(PlayerPrefs.HasKey("transaction_id"));
		TestHost.RunUntil(() => finished);

		Assert.False(PlayerPrefs.HasKey("transaction_id"));
		Assert.False(called);
		Assert.Equal(TransactionState.Collected, GameServer.Instance.Transactions[tx].State);
		Assert.Single(Popups(MessagePopup.Kind.RewardList));
	}

	[Fact]
	public void Restore_CollectFails_KeepsKeysForALaterRestore()
	{
		NavBar navBar = AddNavBar();
		// There is no purchase, so the blocker is turned on by hand. A failed collect must release
		// it but keep the keys, so that the second Restore after SetPaid can still collect.
		string tx = TestHost.CreateTransaction(APIPath.PurchaseGem, 1);     // not paid yet: the collect fails
		SaveKeys(tx);
		navBar.EnableBlocker();
		DrariVoPaykit.Instance.Restore(() => { }, () => { });
		TestHost.RunUntil(() => !navBar.IsBlocked);
		Assert.True(PlayerPrefs.HasKey("transaction_id"));

		GameServer.Instance.SetPaid(tx);
		bool finished = false;
		DrariVoPaykit.Instance.Restore(() => { }, () => finished = true);
		TestHost.RunUntil(() => finished);
		Assert.Equal(TransactionState.Collected, GameServer.Instance.Transactions[tx].State);
	}

	[Fact]
	public void SdkSuccess_CollectFails_KeepsKeys()
	{
		int succeeded = 0;
		// A non-cash purchase runs first. The later SDK message calls its success callback a
		// second time.
		PayKit.PayForIt(new PayGems { id = 2, isPayCash = false }, r => succeeded++);
		TestHost.RunUntil(() => succeeded == 1);
		string tx = TestHost.CreateTransaction(APIPath.PurchaseGem, 1);     // not paid: the collect fails
		SaveKeys(tx);

		// The message is sent to the GameObject named PayKit. With COID pointing at an unpaid
		// transaction the callback still runs, but the keys stay.
		AndroidDevice.UnitySendMessage("PayKit", "getSdkMessage", "{\"RCODE\":\"0000\",\"COID\":\"" + tx + "\"}");
		TestHost.RunUntil(() => succeeded == 2);
		Assert.True(PlayerPrefs.HasKey("transaction_id"));
	}

	[Fact]
	public void PayForIt_PaidCashWithAnOlderUncollected_SucceedsOnceWithoutFail()
	{
		SignInPaying();
		// An older paid transaction of item 2 is also on the server. Both must end collected, with
		// success reported exactly once and fail never.
		TestHost.CreatePaidTransaction(APIPath.PurchaseGem, 2);
		int succeeded = 0, failed = 0;
		PayKit.PayForIt(CashGem(), r => succeeded++, () => failed++);
		TestHost.RunUntil(() => succeeded > 0 && GameServer.Instance.Transactions.Values.All(t => t.State == TransactionState.Collected));
		EngineHost.RunFrames(5);

		Assert.Equal((1, 0), (succeeded, failed));
	}

	[Fact]
	public void PayForIt_PaidCashButUncollectedListFails_FailsAndReleasesBlocker()
	{
		NavBar navBar = AddNavBar();
		SignInPaying();
		// The payment succeeds but listing uncollected transactions fails, so the purchase must
		// end in fail and release the blocker.
		GameServer.Instance.FailUncollected = true;
		bool failed = false;
		PayKit.PayForIt(CashGem(), r => { }, () => failed = true);
		TestHost.RunUntil(() => failed && !navBar.IsBlocked);
	}

	[Fact]
	public void CollectTransaction_RetryAnswer_AsksAgainAndCollects()
	{
		// The first collect answer asks for a retry, and CollectTransaction must send the request
		// again rather than finish on it.
		GameServer.Instance.RetryCollects = 1;
		string tx = TestHost.CreatePaidTransaction(APIPath.PurchaseGem, 2);
		bool finished = false;
		DrariVoPaykit.Instance.StartCoroutine(DrariVoPaykit.Instance.CollectTransaction(tx, () => finished = true));
		TestHost.RunUntil(() => finished);
		Assert.Equal(TransactionState.Collected, GameServer.Instance.Transactions[tx].State);
	}

	[Fact]
	public void Restore_NoSavedTransaction_CallsBackAtOnceAndClearsKeys()
	{
		// Only product_type is set. Without transaction_id there is nothing to restore, so the
		// first callback runs at once, no item is built and the leftover key is removed.
		PlayerPrefs.SetInt("product_type", 1);
		bool called = false;
		DrariVoPaykit.Instance.Restore(() => called = true, () => { });

		Assert.True(called);
		Assert.Null(DrariVoPaykit.Instance.restoreItem);
		Assert.False(PlayerPrefs.HasKey("product_type"));
	}

	[Fact]
	public void CollectTransaction_RewardsArray_ShowsRewardList()
	{
		// Item 2 yields a rewards array holding one gem reward of 220.
		string tx = TestHost.CreatePaidTransaction(APIPath.PurchaseGem, 2);
		bool finished = false;
		DrariVoPaykit.Instance.StartCoroutine(DrariVoPaykit.Instance.CollectTransaction(tx, () => finished = true));
		TestHost.RunUntil(() => finished);

		RewardData reward = Assert.Single(Assert.Single(Popups(MessagePopup.Kind.RewardList)).rewards);
		Assert.Equal(RewardType.Gem, reward.RewardType);
		Assert.Equal(220, reward.Value);
	}

	[Theory]
	[InlineData("{\"rewards\":{\"type\":1,\"value\":7}}", MessagePopup.Kind.RewardList)]
	[InlineData("{\"transaction_id\":\"TX1\"}", MessagePopup.Kind.Alert)]
	public void CollectTransaction_SingleOrNoReward(string reply, MessagePopup.Kind shown)
	{
		// The canned reply takes the game server's place through API_MAIN_DOMAIN. Rewards sent as
		// a single object instead of an array still show a reward list, and a reply without
		// rewards shows the purchaseSuccess alert.
		CannedServer.Start().ReplyJson = reply;
		APIPath.API_MAIN_DOMAIN = "http://127.0.0.1:" + CannedServer.Port + "/";
		bool finished = false;
		DrariVoPaykit.Instance.StartCoroutine(DrariVoPaykit.Instance.CollectTransaction("TX1", () => finished = true));
		TestHost.RunUntil(() => finished);

		MessagePopup popup = Assert.Single(Utility.OpenPopups);
		Assert.Equal(shown, popup.kind);
		if (shown == MessagePopup.Kind.RewardList)
			Assert.Equal(7, Assert.Single(popup.rewards).Value);
		else
			Assert.Equal(Localization.Get("purchaseSuccess"), popup.message);
	}

	[Theory]
	[InlineData(true, PaymentGatewaySelection.paymentGateway.WeChat)]
	[InlineData(false, PaymentGatewaySelection.paymentGateway.AliPay)]
	public void PaymentGatewaySelection_Click_ReportsGatewayAndCloses(bool weChat, PaymentGatewaySelection.paymentGateway expected)
	{
		// The page loads from Resources and is shown like any popup, and one frame lets it set up
		// before the click.
		GameObject page = CommonMethod.ShowPopUpPage(Resources.Load("PaymentGatewaySelection") as GameObject, false);
		PaymentGatewaySelection selection = page.GetComponent<PaymentGatewaySelection>();
		PaymentGatewaySelection.paymentGateway? reported = null;
		bool closed = false;
		selection.onClickPaymentGateway = (cell, gateway) => { reported = gateway; PaymentGatewayHelper.SetPaymentGateway(gateway); };
		selection.onCloseDelegate = () => closed = true;
		EngineHost.Frame();

		// The click reports the gateway at once, but the page closes on the next frame, when
		// onCloseDelegate runs and the page is destroyed. Unity's overloaded == makes the
		// destroyed page compare equal to null.
		if (weChat) selection.OnWeChatH5Clicked(); else selection.OnAliPayH5Clicked();
		Assert.Equal(expected, reported);
		Assert.False(closed);
		EngineHost.Frame();

		Assert.True(closed);
		Assert.True(page == null);
		// The gateway stored through PaymentGatewayHelper by the handler casts to 10 for the first
		// button and 20 for the second.
		Assert.Equal(weChat ? 10 : 20, (int)PaymentGatewayHelper.GetPaymentGateway());
	}

	[Theory]
	[InlineData("CN", PayCenterZonePopup.Zone.China)]
	[InlineData("TW", PayCenterZonePopup.Zone.Taiwan)]
	[InlineData("HK", PayCenterZonePopup.Zone.HongKong)]
	[InlineData("Other", PayCenterZonePopup.Zone.Aboard)]
	public void PayCenterZonePopup_ButtonName_GivesZone(string button, PayCenterZonePopup.Zone expected)
	{
		// The zone comes from the clicked button's name. An unknown name reports the last zone
		// again, which is why each expected zone appears twice.
		PayCenterZonePopup popup = new GameObject("ZonePopup").AddComponent<PayCenterZonePopup>();
		var zones = new List<PayCenterZonePopup.Zone>();
		popup.onClickZone = zone => zones.Add(zone);

		popup.OnClickZoneBtn(new GameObject(button));
		popup.OnClickZoneBtn(new GameObject("Unknown"));
		Assert.Equal(new[] { expected, expected }, zones);
	}

	[Fact]
	public void CurrencyIconLoader_LoadsPlatformIcon()
	{
		// The icon file is written under the downloader's local path. After one frame the loader's
		// ImageFromFile must hold exactly these bytes, read from the path the platform singleton
		// names.
		string file = Path.Combine(AssetsDownloader.localPath, "currency", "drarivo_coin.png");
		Directory.CreateDirectory(Path.GetDirectoryName(file));
		File.WriteAllBytes(file, new byte[] { 1, 2, 3 });

		CurrencyIconLoader loader = new GameObject("Icon").AddComponent<CurrencyIconLoader>();
		EngineHost.Frame();

		ImageFromFile image = loader.GetComponent<ImageFromFile>();
		Assert.Equal("/currency/" + QTGamePlatformFlowSingleton.Instance.GetCurrencyIconFileName(), image.filePath);
		Assert.Equal(new byte[] { 1, 2, 3 }, image.imageData);
	}

	[Fact]
	public void DelayToNextScene_ShowsBothLogosThenLoadsLogin()
	{
		GameObject first = new GameObject("symenia"), second = new GameObject("sylator");
		// With delay 1 the first logo shows at start and the second after about one second.
		// Game_Login loads about one second after that, and the ranges allow for frame steps.
		DelayToNextScene splash = new GameObject("Splash").AddComponent<DelayToNextScene>();
		splash.delay = 1;
		splash.symenia = first;
		splash.sylator = second;
		EngineHost.Frame();
		Assert.True(first.activeSelf);
		Assert.False(second.activeSelf);

		TestHost.RunUntil(() => second.activeSelf);
		Assert.False(first.activeSelf);
		Assert.InRange(Time.time, 0.9f, 1.2f);
		Assert.Equal(string.Empty, Application.loadedLevelName);

		TestHost.RunUntil(() => Application.loadedLevelName == "Game_Login");
		Assert.InRange(Time.time, 1.9f, 2.2f);
	}
}
