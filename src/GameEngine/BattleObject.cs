using System.Collections.Generic;
using Kizuna;

namespace GameEngine_Battle
{
    /// <summary>
    /// The battle being fought: whether it is PVP and whether it is the PVP tower.
    /// </summary>
    public class BattleObject
    {
        public bool       IsPVPBattle { get; set; }
        public bool       IsPVPTower  { get; set; }
        public BattleMeta Meta        { get; set; } = new BattleMeta();
    }

    /// <summary>
    /// What the server sends with a battle: each side's kizunas (PVP) and companion skill ids.
    /// </summary>
    public class BattleMeta
    {
        public List<KizunaData> pvpKizunaPlayer         = new List<KizunaData>();
        public List<KizunaData> pvpKizunaEnemy          = new List<KizunaData>();
        public List<int>        PlayerCompanionSkills   = new List<int>();
        public List<int>        OpponentCompanionSkills = new List<int>();
    }
}
