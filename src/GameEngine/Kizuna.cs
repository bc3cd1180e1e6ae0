using System.Collections.Generic;

namespace Kizuna
{
    /// <summary>
    /// A bond between pets. While it is active, each of its pets gets its battle effects.
    /// </summary>
    public class KizunaData
    {
        public List<string> pets   = new List<string>();
        public List<Battle> battle = new List<Battle>();
    }

    /// <summary>
    /// One battle effect of a kizuna: which stat it raises and by how many percent.
    /// </summary>
    public class Battle
    {
        public KizunaAffect affect;
        public float        value;
    }

    /// <summary>
    /// The stat a kizuna effect raises. Every kind adds value percent of the stat it is given.
    /// Example: value 10 on 250 gives 25.
    /// </summary>
    public abstract class KizunaAffect
    {
        public static float GetAffect(int _current, float _value)
        {
            return _current * _value / 100f;
        }

        public class AffectATK : KizunaAffect { }
        public class AffectHP : KizunaAffect { }
        public class AffectRHP : KizunaAffect { }
        /// <summary>All three stats (ATK, HP and RHP).</summary>
        public class Affect3Wei : KizunaAffect { }
    }

    public static class KizunaManager
    {
        /// <summary>The player's own active kizunas.</summary>
        public static List<KizunaData> Active = new List<KizunaData>();

        /// <summary>The battle effects of the player's own active kizunas that include the pet.</summary>
        public static List<Battle> GetActive(string _petID)
        {
            return GetActive(_petID, Active);
        }

        /// <summary>The battle effects of the kizunas in the list that include the pet, in list order.</summary>
        public static List<Battle> GetActive(string _petID, List<KizunaData> _kizunas)
        {
            var result = new List<Battle>();
            foreach (var kizuna in _kizunas)
            {
                if (kizuna.pets.Contains(_petID))
                {
                    result.AddRange(kizuna.battle);
                }
            }
            return result;
        }
    }
}
