using System.Collections.Generic;

namespace GameEngine_Pet
{
    public enum CompanionEffectType
    {
        ATK,
        HP,
        RHP
    }

    /// <summary>
    /// One effect of a companion skill: value percent of the pet's base stat of that type.
    /// </summary>
    public class CompanionSkillEffect
    {
        public CompanionEffectType type;
        public float               value;
    }

    public class CompanionBonus
    {
        public float atk;
        public float hpMax;
        public float rhp;
    }

    /// <summary>
    /// Holds the companion skill table (skill id to its effects) and works out the bonus they give.
    /// </summary>
    public class CompanionManager
    {
        private static CompanionManager instance;
        public static CompanionManager Instance
        {
            get { return instance ?? (instance = new CompanionManager()); }
        }

        public Dictionary<int, List<CompanionSkillEffect>> SkillEffects = new Dictionary<int, List<CompanionSkillEffect>>();

        /// <summary>All effects of the given skills; skill ids not in the table give none.</summary>
        public List<CompanionSkillEffect> GetAllSkillEffect(List<int> _skills)
        {
            var result = new List<CompanionSkillEffect>();
            foreach (var skill in _skills)
            {
                List<CompanionSkillEffect> effects;
                if (SkillEffects.TryGetValue(skill, out effects))
                {
                    result.AddRange(effects);
                }
            }
            return result;
        }

        /// <summary>Sums the effects as percents of the pet's base stats, kept as floats.
        /// Example: ATK effects 5 and 2.5 on Attack 100 give atk 7.5.</summary>
        public CompanionBonus GetCompanionBonus(PetSerializedData_v2 _petData, List<CompanionSkillEffect> _effects)
        {
            var bonus = new CompanionBonus();
            foreach (var effect in _effects)
            {
                switch (effect.type)
                {
                    case CompanionEffectType.ATK:
                        bonus.atk += _petData.Attack * effect.value / 100f;
                        break;
                    case CompanionEffectType.HP:
                        bonus.hpMax += _petData.CurrentHP * effect.value / 100f;
                        break;
                    case CompanionEffectType.RHP:
                        bonus.rhp += _petData.RecoveryHP * effect.value / 100f;
                        break;
                }
            }
            return bonus;
        }
    }
}
