/*
 * Computes a pet's final attack, max HP and recovery HP for a battle by adding three bonuses to
 * the pet's base stats and then applying PvP or tower multipliers. The bonuses come from kizuna
 * links, companion skill effects and running events, each measured against the base stats cast to
 * int. The pet's side and the battle type held by the BattleObject decide which bonus sources
 * apply. Each helper catches and logs its own exceptions and returns the bonus built so far, so
 * one failing source does not stop the others.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GameEngine_Battle;
using GameEngine_Pet;
using Kizuna;
using UnityEngine;

namespace SyneNia
{
    public class QTCalculatePetFinalStatus : ICalculatePetFinalStatus
    {
        private readonly BattleObject     battleObject;
        /// <summary>
        /// True for the opposing side. Enemies get no kizuna bonus outside PvP, and no companion
        /// bonus outside non-tower PvP.
        /// </summary>
        private readonly bool             isEnemy;

        public QTCalculatePetFinalStatus(BattleObject _bo, bool _isEnemy)
        {
            battleObject = _bo;
            isEnemy      = _isEnemy;
        }


        /// <summary>
        /// Any exception is logged and the freshly constructed PetFinalStatus is returned instead
        /// of throwing.
        /// </summary>
        public PetFinalStatus Calculate(PetSerializedData_v2 petData)
        {
            PetFinalStatus _result = new PetFinalStatus();
            try
            {
                var calKizuna    = CalculateKizuna(petData);
                var calCompanion = CalculateCompanion(petData);
                var calEvent     = CalculateEvent(petData);
                PetFinalStatus _final = new PetFinalStatus();
                // Base stats are truncated to int and the float bonuses added before flooring.
                // Example: Attack 100.7 with bonuses 20, 5.5 and 10 gives 100 + 35.5 = 135.5,
                // floored to 135.
                _final.FinalATK =
                    Mathf.FloorToInt((int) petData.Attack + calKizuna.AddATK + calCompanion.AddATK + calEvent.AddATK);
                _final.FinalMHP =
                    Mathf.FloorToInt((int) petData.CurrentHP + calKizuna.AddMHP + calCompanion.AddMHP + calEvent.AddMHP);
                _final.FinalRHP =
                    Mathf.FloorToInt((int) petData.RecoveryHP + calKizuna.AddRHP + calCompanion.AddRHP + calEvent.AddRHP);
                _result =  CalculatePVPorTower(_final);
            }
            catch (Exception e)
            {
                // Only the stack trace is logged, not the exception message.
                Debug.LogError(e.StackTrace);
            }

            return _result;
        }

        private AddStatus CalculateKizuna(string _petID, int _currentATK, int _currentHP, int _currentRHP)
        {
            var temp = new AddStatus();
            try
            {
                // In PvP the active kizuna list comes from the battle's player or enemy kizuna
                // list, depending on side; the player lookup runs first and is replaced for
                // enemies.
                var kizunas = KizunaManager.GetActive(_petID, battleObject.Meta.pvpKizunaPlayer);
                if (isEnemy)
                {
                    kizunas = KizunaManager.GetActive(_petID, battleObject.Meta.pvpKizunaEnemy);
                }
            
                // Outside PvP the player's own active list is used, and an enemy gets an empty
                // list and so no kizuna bonus.
                if (!battleObject.IsPVPBattle)
                {
                    kizunas = KizunaManager.GetActive(_petID);
                    if (isEnemy)
                    {
                        kizunas = new List<Battle>();
                    }
                }
            
                var addATK = 0f;
                var addMHP = 0f;
                var addRHP = 0f;

                foreach (var kizuna in kizunas)
                {
                    // Each affect's result is truncated to int before being summed, so fractional
                    // gains are dropped per link.
                    if (kizuna.affect is KizunaAffect.AffectATK)
                    {
                        addATK += (int) KizunaAffect.AffectATK.GetAffect(_currentATK, kizuna.value);
                    }
                    else if (kizuna.affect is KizunaAffect.AffectHP)
                    {
                        addMHP += (int) KizunaAffect.AffectHP.GetAffect(_currentHP, kizuna.value);
                    }
                    else if (kizuna.affect is KizunaAffect.AffectRHP)
                    {
                        addRHP += (int) KizunaAffect.AffectRHP.GetAffect(_currentRHP, kizuna.value);
                    }
                    else if (kizuna.affect is KizunaAffect.Affect3Wei)
                    {
                        // This affect type raises all three stats, each computed against its own
                        // base value.
                        addMHP += (int) KizunaAffect.Affect3Wei.GetAffect(_currentHP, kizuna.value);
                        addATK += (int) KizunaAffect.Affect3Wei.GetAffect(_currentATK, kizuna.value);
                        addRHP += (int) KizunaAffect.Affect3Wei.GetAffect(_currentRHP, kizuna.value);
                    }
                }

                temp.AddATK = addATK;
                temp.AddMHP = addMHP;
                temp.AddRHP = addRHP;
            }
            catch (Exception e)
            {
                Debug.LogError(e.Message);
            }
            return temp;
        }

        private AddStatus CalculateKizuna(PetSerializedData_v2 _petData)
        {
            // Base stats are cast to int here, so fractional parts never reach the affect
            // calculations.
            return CalculateKizuna(_petData.pet_id, (int) _petData.Attack, (int) _petData.CurrentHP, (int) _petData.RecoveryHP);
        }

        private AddStatus CalculateCompanion(PetSerializedData_v2 _petData)
        {
            var temp = new AddStatus();
            try
            {
                // The player's companion effects are looked up first. An enemy swaps to the
                // opponent's skills only in PvP outside the tower; otherwise it returns a zero
                // bonus before any bonus lookup.
                var companionEffects = CompanionManager.Instance.GetAllSkillEffect(battleObject.Meta.PlayerCompanionSkills);
                if (isEnemy)
                {
                    if (battleObject.IsPVPBattle && !battleObject.IsPVPTower)
                    {
                        companionEffects = CompanionManager.Instance.GetAllSkillEffect(battleObject.Meta.OpponentCompanionSkills);
                    }
                    else
                    {
                        return temp;                        
                    }
                }

                // The bonus is built from the pet's own data together with the chosen effects, and
                // its atk, hpMax and rhp fields map straight onto the three added stats.
                var companionBonus = CompanionManager.Instance.GetCompanionBonus(_petData, companionEffects);

                temp.AddATK = companionBonus.atk;
                temp.AddMHP = companionBonus.hpMax;
                temp.AddRHP = companionBonus.rhp;
            }
            catch (Exception e)
            {
                Debug.LogError(e.Message);
            }
            
            return temp;
        }
        
        /// <summary>
        /// Each matching event overwrites the bonus instead of adding to it, so the last one that
        /// parses wins. Example: a value of 10 with ATK 200 gives 20. boosterLevel is used 1-based,
        /// so a level of 0 indexes -1 and throws; like the other helpers, this one logs the error and
        /// keeps the bonus found so far.
        /// </summary>
        private AddStatus CalcualteEvent(int _currentATK, int _currentHP, int _currentRHP)
        {
            var temp = new AddStatus();
            try
            {
                foreach (var item in EventManager.Instance.EventSettings)
                {
                    // Events without an entry in UserEventData are skipped.
                    if (EventManager.Instance.UserEventData.ContainsKey(item.Value.id))
                    {
                        var userEventData = EventManager.Instance.UserEventData[item.Value.id];
                        var text          = Extensions.First<string>(item.Value.intimacyLevelSetting[userEventData.boosterLevel - 1].finishConversation, null);
                    
                        float percent = 0;

                        // Text that does not parse as a float leaves the bonus from earlier events
                        // unchanged.
                        if (float.TryParse(text, out percent))
                        {
                            temp.AddATK = _currentATK * percent / 100;
                            temp.AddMHP = _currentHP * percent / 100;
                            temp.AddRHP = _currentRHP * percent / 100;
                        }
                    }
                }                
            }
            catch (Exception e)
            {
                Debug.LogError(e.Message);
            }
            

            return temp;
        }
        private AddStatus CalculateEvent(PetSerializedData_v2 _petData)
        {
            // Passes the base stats truncated to int, the same values the kizuna helper uses.
            return CalcualteEvent((int) _petData.Attack, (int) _petData.CurrentHP, (int) _petData.RecoveryHP);
        }

        /// <summary>
        /// Tower battles scale only max HP. Other PvP battles scale all three stats by their own
        /// multipliers, and non-PvP stats pass through. Example: FinalMHP 1000 with a tower HP
        /// multiple of 1.5 becomes 1500.
        /// </summary>
        private PetFinalStatus CalculatePVPorTower(PetFinalStatus _finalStatus)
        {
            var temp = _finalStatus;

            try
            {
                if (battleObject.IsPVPTower)
                {
                    temp.FinalMHP = Mathf.FloorToInt(_finalStatus.FinalMHP * Config.towerHpMultiple);
                }
                else if (battleObject.IsPVPBattle)
                {
                    temp.FinalATK = Mathf.FloorToInt(_finalStatus.FinalATK * Config.pvpAtkMultiple);
                    temp.FinalMHP = Mathf.FloorToInt(_finalStatus.FinalMHP * Config.pvpHpMultiple);
                    temp.FinalRHP = Mathf.FloorToInt(_finalStatus.FinalRHP * Config.pvpRhpMultiple);
                }
            }
            catch (Exception e)
            {
                Debug.LogError(e.Message);
            }


            return temp;
        }

        /// <summary>
        /// Holds the float bonuses from one source. A new instance is all zero, which is what a
        /// skipped or failed source contributes.
        /// </summary>
        private struct AddStatus
        {
            public float AddATK;
            public float AddMHP;
            public float AddRHP;
        }
    }
}
