/*
 * Checks QTCalculatePetFinalStatus on one pet with base ATK 100, HP 1000 and RHP 50. It also
 * checks the mosaic block size following camera zoom and the dragging of a UI object. The
 * constructor sets the player's own kizuna, the companion skill effects, empty event data and the
 * PvP and tower multipliers. NewBattle then adds each side's PvP kizunas and companion skill ids.
 * The expected numbers fit each kizuna, 3Wei, companion and event value being a percentage of the
 * base stat, with each bonus truncated to int.
 */
using System.Collections.Generic;
using GameEngine_Battle;
using GameEngine_Pet;
using Kizuna;
using SyneNia;
using SyneNia.RENVIBEX;
using UnityEngine;
using UnityEngine.EventSystems;
using Xunit;

public class SyneNiaTests : HostTest
{
	public SyneNiaTests()
	{
		// Kizunas: the player's own list (non-PVP) and each side's PVP list from the battle meta.
		KizunaManager.Active = new List<KizunaData> { Bond("p1", Effect<KizunaAffect.AffectATK>(100)) };
		// Companion skill 1: ATK +7.5 %, skill 2: HP +10 %.
		var companions = CompanionManager.Instance.SkillEffects;
		companions.Clear();
		companions[1] = new List<CompanionSkillEffect> { new CompanionSkillEffect { type = CompanionEffectType.ATK, value = 7.5f } };
		companions[2] = new List<CompanionSkillEffect> { new CompanionSkillEffect { type = CompanionEffectType.HP, value = 10 } };
		EventManager.Instance.EventSettings.Clear();
		EventManager.Instance.UserEventData.Clear();
		Config.pvpAtkMultiple = 2f;
		Config.pvpHpMultiple = 1.5f;
		Config.pvpRhpMultiple = 0.5f;
		Config.towerHpMultiple = 2f;
	}

	/// <summary>
	/// Wraps one kizuna effect of type T with its value.
	/// </summary>
	static Battle Effect<T>(float value) where T : KizunaAffect, new()
	{
		return new Battle { affect = new T(), value = value };
	}

	static KizunaData Bond(string pet, params Battle[] battle)
	{
		return new KizunaData { pets = new List<string> { pet }, battle = new List<Battle>(battle) };
	}

	/// <summary>
	/// In the player's PvP list p1 gets ATK 10 and 3Wei 5, and p9 gets only HP; only p1 counts
	/// because Calc uses pet p1. In the enemy list p1 gets HP 20 and RHP 10.
	/// </summary>
	static BattleObject NewBattle(bool pvp, bool tower)
	{
		var bo = new BattleObject { IsPVPBattle = pvp, IsPVPTower = tower };
		bo.Meta.pvpKizunaPlayer = new List<KizunaData>
		{
			Bond("p1", Effect<KizunaAffect.AffectATK>(10), Effect<KizunaAffect.Affect3Wei>(5)),
			Bond("p9", Effect<KizunaAffect.AffectHP>(50)),
		};
		bo.Meta.pvpKizunaEnemy = new List<KizunaData> { Bond("p1", Effect<KizunaAffect.AffectHP>(20), Effect<KizunaAffect.AffectRHP>(10)) };
		bo.Meta.PlayerCompanionSkills = new List<int> { 1 };
		bo.Meta.OpponentCompanionSkills = new List<int> { 2 };
		return bo;
	}

	/// <summary>
	/// Calculates for pet p1, and enemy picks which side's kizunas and companion skills apply.
	/// </summary>
	static int[] Calc(BattleObject bo, bool enemy)
	{
		var pet = new PetSerializedData_v2 { pet_id = "p1", Attack = 100, CurrentHP = 1000, RecoveryHP = 50 };
		PetFinalStatus s = new QTCalculatePetFinalStatus(bo, enemy).Calculate(pet);
		return new[] { s.FinalATK, s.FinalMHP, s.FinalRHP };
	}

	[Fact]
	public void PvpAddsEachSidesKizunaAndCompanionThenMultiplies()
	{
		var bo = NewBattle(pvp: true, tower: false);
		// Player: ATK 100+10+5+7.5, HP 1000+50, RHP 50+2 (2.5 truncated); then ×2, ×1.5, ×0.5.
		Assert.Equal(new[] { 244, 1575, 26 }, Calc(bo, enemy: false));
		// Enemy: its own kizunas (HP +200, RHP +5) and companion (HP +100).
		Assert.Equal(new[] { 200, 1950, 27 }, Calc(bo, enemy: true));
	}

	[Fact]
	public void OutsidePvpPlayerUsesOwnKizunasAndEnemyGetsNoBonus()
	{
		var bo = NewBattle(pvp: false, tower: false);
		// Outside PvP the player uses its own list: ATK 100 + 100 (100 %) + 7 from the companion =
		// 207. The enemy gets no bonus at all.
		Assert.Equal(new[] { 207, 1000, 50 }, Calc(bo, enemy: false));
		Assert.Equal(new[] { 100, 1000, 50 }, Calc(bo, enemy: true));
	}

	[Fact]
	public void TowerScalesOnlyHpAndEnemyGetsNoCompanion()
	{
		var bo = NewBattle(pvp: true, tower: true);
		// Tower multiplies only HP, by 2. Player HP 1050 becomes 2100 while ATK 122 and RHP 52
		// stay unscaled. The enemy drops its companion, so HP 1200 becomes 2400 and RHP is 55.
		Assert.Equal(new[] { 122, 2100, 52 }, Calc(bo, enemy: false));
		Assert.Equal(new[] { 100, 2400, 55 }, Calc(bo, enemy: true));
	}

	[Fact]
	public void EventBonusIsAddedAndBadEventDataKeepsTheOtherBonuses()
	{
		var bo = NewBattle(pvp: false, tower: false);
		var level = new IntimacyLevelSetting { finishConversation = new List<string> { "10" } };
		// Booster level 1 reads level index 0, whose finishConversation value 10 is the
		// percentage.
		EventManager.Instance.EventSettings[7] = new EventSetting { id = 7, intimacyLevelSetting = new List<IntimacyLevelSetting> { level } };
		EventManager.Instance.UserEventData[7] = new UserEventData { boosterLevel = 1 };
		// 10 % of the base stats on top of the kizuna bonus.
		Assert.Equal(new[] { 217, 1100, 55 }, Calc(bo, enemy: false));

		EventManager.Instance.UserEventData[7].boosterLevel = 0; // indexes level -1: no event bonus
		Assert.Equal(new[] { 207, 1000, 50 }, Calc(bo, enemy: false));
	}

	[Fact]
	public void MosaicBlockSizeFollowsCameraZoom()
	{
		// At width 2160 and orthographic size 5 the block size is 310. It is only written when the
		// computed size changes, which the next step checks by overwriting it.
		Screen.width = 2160;
		var go = new GameObject("mosaic");
		var mosaic = go.AddComponent<MosaicScaleWithUtageCamZoom>();
		mosaic.UtageCamera = go.AddComponent<Camera>();
		mosaic.MosaicMat = new Material("mosaic");
		mosaic.UtageCamera.orthographicSize = 5f;
		EngineHost.Frame();
		Assert.Equal(310f, mosaic.MosaicMat.GetFloat("_BlockSize"), 3);

		mosaic.MosaicMat.SetFloat("_BlockSize", 1f);
		EngineHost.Frame(); // same size: left alone
		Assert.Equal(1f, mosaic.MosaicMat.GetFloat("_BlockSize"));

		mosaic.UtageCamera.orthographicSize = 10f; // 305 - 300 clamps to 40
		EngineHost.Frame();
		Assert.Equal(80f, mosaic.MosaicMat.GetFloat("_BlockSize"), 3);
		Screen.width = 1080;
	}

	[Fact]
	public void DragMovesToMouseOnlyInsideScreen()
	{
		// The object follows the mouse position. A position on the right edge or below the bottom
		// is ignored, so it stays at the last accepted point (500, 700).
		Screen.width = 1080;
		Screen.height = 1920;
		var drag = new GameObject("drag").AddComponent<DragGameObjectUGUI>();
		drag.transform.position = new Vector3(10, 10, 0);
		var data = new PointerEventData(null);
		drag.OnBeginDrag(data);
		Input.mousePosition = new Vector3(500, 700, 0);
		drag.OnDrag(data);
		Assert.Equal(new Vector3(500, 700, 0), drag.transform.position);

		Input.mousePosition = new Vector3(1080, 800, 0); // on the right edge
		drag.OnDrag(data);
		Input.mousePosition = new Vector3(600, -5, 0); // past the bottom
		drag.OnDrag(data);
		drag.OnEndDrag(data);
		Assert.Equal(new Vector3(500, 700, 0), drag.transform.position);
	}
}
