/*
 * Applies per-race stat and combat changes to players by patching game methods with Harmony
 * prefixes and postfixes. Most patches follow the same order: first they fold in the config
 * returned by TryGetDevotionConfig, with no gate, and then the player's race config, only when its
 * UseModAttributes is on. The regen, resource, speed, resistance and XP patches scale or replace
 * the value the game passes in or returns. The Damage patches change the HitData on the way in and
 * record pre-hit health in __state. After the hit, that health drives on-kill heals and lifesteal.
 * Ability effects (block aura, on-hit elements, low-health bonus, on-kill heal, lifesteal) are
 * gated by UseRacialAbility and the global RacialAbilitiesEnabled instead.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

public partial class ValheimRacesPlugin : BaseUnityPlugin
{
    /// <summary>
    /// Holds one race's settings, and is also the type returned for the devotion config. Numeric
    /// multipliers use 1 as "no change", and several patches skip work when a value equals 1 or 0.
    /// The string fields hold lists that ParseBiomeShifts, ParseSkillMultipliers,
    /// ParseTypeMultipliers and ParseResistances parse on each use.
    /// </summary>
    public class RaceConfig
    {
        public string RaceId;
        public string DisplayName;
        public ConfigEntry<bool> Enabled;
        /// <summary>
        /// Gates the stat and combat numbers of this race in every patch below, but not the
        /// devotion values, which apply regardless.
        /// </summary>
        public ConfigEntry<bool> UseModAttributes;
        /// <summary>
        /// Gates ability effects together with the global RacialAbilitiesEnabled switch; both must
        /// be on.
        /// </summary>
        public ConfigEntry<bool> UseRacialAbility;
        public ConfigEntry<bool> UseEpicMmoAbilities;
        public string Scale;
        public string SkinColor;
        public string HairColor;
        public string EarColor;
        public string EyeColor;
        public string SecretCode;
        public bool HiddenFromSelector;

        public float HealthBonus;
        public float StaminaBonus;
        public float EitrBonus;
        public float CarryWeightBonus;
        public float HealthRegenMultiplier;
        public float StaminaRegenMultiplier;
        public float EitrRegenMultiplier;

        public float DamageDoneMultiplier;
        public string SkillDamageMultipliers;
        public float BackstabMultiplier;
        public float DamageTakenMultiplier;
        /// <summary>
        /// Percent of damage dealt that heals the attacker, so 10 means a tenth.
        /// </summary>
        public float LifestealPercent;
        public float StealthMultiplier;
        public float SpeedMultiplier;
        public string Resistances;

        public bool NoResourceCost;
        public float XpGainMultiplier;
        public float KnockbackMultiplier;
        public float EitrCostMultiplier;
        public string StaminaCostModifiers;
        public string AttackDamageTypeMultipliers;
        public bool NightOnlyBonuses;
        /// <summary>
        /// Added to max health at night and subtracted by day, so a value of 20 on a base of 100
        /// gives 120 at night and 80 by day.
        /// </summary>
        public float DayNightHealthShift;
        /// <summary>
        /// Parsed into a biome-to-amount map; the amount for the player's current biome is added to
        /// max health.
        /// </summary>
        public string BiomeHealthShifts;
        /// <summary>
        /// Only checked against zero; any non-zero value lifts the equipment heat modifier to at
        /// least 1.
        /// </summary>
        public float HeatResistanceBonus;
        public bool CrouchInvisible;
        public bool CrouchInvisibleNightOnly;
        /// <summary>
        /// Fraction of max health (for example 0.3) at or below which LowHealthDamageBonus
        /// multiplies outgoing damage.
        /// </summary>
        public float LowHealthThreshold;
        public float LowHealthDamageBonus;
        public bool StillHealAura;
        public float StillHealAmount;
        public float StillHealInterval;
        public float StillHealRequiredStillTime;
        public bool IronStanceEnabled;
        public float IronStanceExtraDamageReduction;
        public float BackstabStaminaRefundChance;
        public float BackstabStaminaRefundAmount;
        public bool TremorEnabled;
        public float TremorMinAirTime;
        public float TremorRadius;
        public float TremorKnockback;
        public float TremorFireDamage;
        public float TremorStaggerMultiplier;
        public bool SecondWindEnabled;
        public float SecondWindThreshold;
        public float SecondWindHealAmount;
        public float SecondWindStaminaAmount;
        public float SecondWindCooldown;
        public float OnKillHealAmount;
        public string EvolvesTo;
        public float EvolutionThreshold;
        public bool OnKillHealNightOnly;
        public bool StillHealDayOnly;
        public bool BlockAuraEnabled;
        public float BlockAuraDamage;
        public float BlockAuraRadius;
        /// <summary>
        /// Also picks frost over fire for the on-hit elemental damage, not only for the aura.
        /// </summary>
        public bool BlockAuraIsFrost;
        public bool BlockAuraSlowEnabled;
        public float BlockAuraSlowPercent;
        public float BlockAuraSlowDuration;
        public bool OnHitElementalEnabled;
        public float OnHitElementalDamage;
        public bool OnHitSpiritEnabled;
        public float OnHitSpiritDamage;
    }

    [HarmonyPatch(typeof(Player), "SetMaxHealth")]
    private static class RaceMaxHealthPatch
    {
        /// <summary>
        /// Adjusts the requested max health before the game stores it. The devotion bonus is added
        /// first, then the race bonus, the day/night shift and the biome shift. Example: base 100,
        /// HealthBonus 25, a night shift of 10 and a biome shift of -50 give 85.
        /// </summary>
        private static void Prefix(Player __instance, ref float health)
        {
            RaceConfig devotion;
            if (TryGetDevotionConfig(__instance, out devotion))
                health += devotion.HealthBonus;

            RaceConfig cfg;
            if (!TryGetRaceConfig(__instance, out cfg) || !cfg.UseModAttributes.Value)
                return;

            health += cfg.HealthBonus;

            // IsNightSafe decides the sign: at night the shift is added, by day it is subtracted.
            if (cfg.DayNightHealthShift != 0f)
                health += IsNightSafe() ? cfg.DayNightHealthShift : -cfg.DayNightHealthShift;

            if (!string.IsNullOrWhiteSpace(cfg.BiomeHealthShifts))
            {
                // Biome lookup and parsing are wrapped so that a bad BiomeHealthShifts string or a
                // failed lookup only logs a warning. The bonuses already added are kept.
                try
                {
                    Heightmap.Biome biome = __instance.GetCurrentBiome();
                    Dictionary<Heightmap.Biome, float> shifts = ParseBiomeShifts(cfg.BiomeHealthShifts);
                    float shift;
                    if (shifts.TryGetValue(biome, out shift))
                        health += shift;
                }
                catch (Exception ex)
                {
                    if (Instance != null)
                        Instance.Logger.LogWarning("[ValheimRaces] Falha ao ler bioma atual pra oscilação de vida: " + ex.Message);
                }
            }

            // Final floor of 10, so large negative shifts can never set max health to zero or
            // below.
            if (health < 10f)
                health = 10f;
        }
    }

    [HarmonyPatch(typeof(Player), "SetMaxStamina")]
    private static class RaceMaxStaminaPatch
    {
        /// <summary>
        /// Same two-step pattern as max health, with no day/night or biome terms and no floor.
        /// </summary>
        private static void Prefix(Player __instance, ref float stamina)
        {
            RaceConfig devotion;
            if (TryGetDevotionConfig(__instance, out devotion))
                stamina += devotion.StaminaBonus;

            RaceConfig cfg;
            if (!TryGetRaceConfig(__instance, out cfg) || !cfg.UseModAttributes.Value)
                return;

            stamina += cfg.StaminaBonus;
        }
    }

    [HarmonyPatch(typeof(Player), "SetMaxEitr")]
    private static class RaceMaxEitrPatch
    {
        private static void Prefix(Player __instance, ref float eitr)
        {
            RaceConfig devotion;
            if (TryGetDevotionConfig(__instance, out devotion))
                eitr += devotion.EitrBonus;

            RaceConfig cfg;
            if (!TryGetRaceConfig(__instance, out cfg) || !cfg.UseModAttributes.Value)
                return;

            eitr += cfg.EitrBonus;
        }
    }

    [HarmonyPatch(typeof(Player), "GetMaxCarryWeight")]
    private static class RaceMaxCarryWeightPatch
    {
        /// <summary>
        /// Postfix on the computed carry weight, so both bonuses are added to whatever the game and
        /// other patches already returned.
        /// </summary>
        private static void Postfix(Player __instance, ref float __result)
        {
            RaceConfig devotion;
            if (TryGetDevotionConfig(__instance, out devotion))
                __result += devotion.CarryWeightBonus;

            RaceConfig cfg;
            if (!TryGetRaceConfig(__instance, out cfg) || !cfg.UseModAttributes.Value)
                return;

            __result += cfg.CarryWeightBonus;
        }
    }

    [HarmonyPatch(typeof(Character), "Heal")]
    private static class RaceHealthRegenPatch
    {
        /// <summary>
        /// Multiplies incoming heal amounts, for regeneration or any other Heal call on a player.
        /// </summary>
        private static void Prefix(Character __instance, ref float hp)
        {
            // Non-positive amounts pass untouched, so zero or negative calls are never scaled.
            if (hp <= 0f)
                return;

            Player player = __instance as Player;
            if (player == null)
                return;

            RaceConfig devotion;
            if (TryGetDevotionConfig(player, out devotion))
                hp *= devotion.HealthRegenMultiplier;

            RaceConfig cfg;
            if (!TryGetRaceConfig(player, out cfg) || !cfg.UseModAttributes.Value)
                return;

            // NightOnlyBonuses only blocks the race multiplier by day; the devotion multiplier
            // above was already applied.
            if (cfg.NightOnlyBonuses && !IsNightSafe())
                return;

            hp *= cfg.HealthRegenMultiplier;
        }
    }

    [HarmonyPatch(typeof(Character), "AddStamina")]
    private static class RaceStaminaRegenPatch
    {
        /// <summary>
        /// Scales stamina gains the same way as health regen. Example: v = 5, devotion 1.2 and race
        /// 1.5 gives 9 at night when NightOnlyBonuses is set, and 6 by day.
        /// </summary>
        private static void Prefix(Character __instance, ref float v)
        {
            if (v <= 0f)
                return;

            Player player = __instance as Player;
            if (player == null)
                return;

            RaceConfig devotion;
            if (TryGetDevotionConfig(player, out devotion))
                v *= devotion.StaminaRegenMultiplier;

            RaceConfig cfg;
            if (!TryGetRaceConfig(player, out cfg) || !cfg.UseModAttributes.Value)
                return;

            if (cfg.NightOnlyBonuses && !IsNightSafe())
                return;

            v *= cfg.StaminaRegenMultiplier;
        }
    }

    [HarmonyPatch(typeof(Character), "AddEitr")]
    private static class RaceEitrRegenPatch
    {
        /// <summary>
        /// Same scaling as stamina regen, applied to eitr gains.
        /// </summary>
        private static void Prefix(Character __instance, ref float v)
        {
            if (v <= 0f)
                return;

            Player player = __instance as Player;
            if (player == null)
                return;

            RaceConfig devotion;
            if (TryGetDevotionConfig(player, out devotion))
                v *= devotion.EitrRegenMultiplier;

            RaceConfig cfg;
            if (!TryGetRaceConfig(player, out cfg) || !cfg.UseModAttributes.Value)
                return;

            if (cfg.NightOnlyBonuses && !IsNightSafe())
                return;

            v *= cfg.EitrRegenMultiplier;
        }
    }

    [HarmonyPatch(typeof(Player), "UseStamina")]
    private static class RaceNoStaminaCostPatch
    {
        /// <summary>
        /// Zeroes stamina spending entirely for races with NoResourceCost. There is no devotion
        /// step in this patch.
        /// </summary>
        private static void Prefix(Player __instance, ref float v)
        {
            RaceConfig cfg;
            if (!TryGetRaceConfig(__instance, out cfg) ||
                !cfg.UseModAttributes.Value ||
                !cfg.NoResourceCost)
                return;

            v = 0f;
        }
    }

    [HarmonyPatch(typeof(Player), "UseEitr")]
    private static class RaceEitrCostPatch
    {
        /// <summary>
        /// The devotion multiplier is applied first. The race's NoResourceCost then overrides
        /// everything by setting the cost to 0. Otherwise the race multiplier stacks on top, so 10
        /// eitr with 0.8 and 0.5 costs 4.
        /// </summary>
        private static void Prefix(Player __instance, ref float v)
        {
            RaceConfig devotion;
            if (TryGetDevotionConfig(__instance, out devotion) && devotion.EitrCostMultiplier != 1f)
                v *= devotion.EitrCostMultiplier;

            RaceConfig cfg;
            if (!TryGetRaceConfig(__instance, out cfg) || !cfg.UseModAttributes.Value)
                return;

            if (cfg.NoResourceCost)
            {
                v = 0f;
                return;
            }

            if (cfg.EitrCostMultiplier != 1f)
                v *= cfg.EitrCostMultiplier;
        }
    }

    [HarmonyPatch(typeof(Character), "TryUseEitr")]
    private static class RaceNoEitrCostTryPatch
    {
        /// <summary>
        /// Returning false skips the original TryUseEitr. Because __result is forced true, the eitr
        /// check always passes for NoResourceCost races without consuming anything. Every other
        /// case returns true and runs the original.
        /// </summary>
        private static bool Prefix(Character __instance, ref bool __result)
        {
            Player player = __instance as Player;
            RaceConfig cfg;
            if (player == null ||
                !TryGetRaceConfig(player, out cfg) ||
                !cfg.UseModAttributes.Value ||
                !cfg.NoResourceCost)
                return true;

            __result = true;
            return false;
        }
    }

    [HarmonyPatch(typeof(Player), "GetEquipmentHeatResistanceModifier")]
    private static class RaceHeatImmunityPatch
    {
        /// <summary>
        /// Mathf.Max only raises the modifier; a result already above 1 is left as is.
        /// </summary>
        private static void Postfix(Player __instance, ref float __result)
        {
            RaceConfig cfg;
            if (__instance == null ||
                !TryGetRaceConfig(__instance, out cfg) ||
                !cfg.UseModAttributes.Value ||
                cfg.HeatResistanceBonus == 0f)
                return;

            __result = Mathf.Max(__result, 1f);
        }
    }

    [HarmonyPatch(typeof(Humanoid), "BlockAttack", new Type[] { typeof(HitData), typeof(Character) })]
    private static class RaceBlockAuraOnBlockPatch
    {
        // __result is the outcome of the block, so the aura fires only on a successful block. A
        // failed block leaves the attacker unaffected.
        private static void Postfix(Humanoid __instance, HitData hit, Character attacker, bool __result)
        {
            if (!__result)
                return;

            Player player = __instance as Player;
            RaceConfig cfg;
            if (player == null || !RacialAbilitiesEnabled.Value || !TryGetRaceConfig(player, out cfg) || !cfg.UseRacialAbility.Value)
                return;

            if (cfg.BlockAuraEnabled)
                DoBlockAuraHit(player, attacker, cfg);
        }
    }

    [HarmonyPatch(typeof(Character), "GetJogSpeedFactor")]
    private static class ChilledJogSpeedPatch
    {
        /// <summary>
        /// ChilledStatus maps an instance id to a (expiry time, speed factor) pair. The slow
        /// applies only while Time.time is before the expiry; expired entries are simply ignored
        /// here.
        /// </summary>
        private static void Postfix(Character __instance, ref float __result)
        {
            if (__instance == null)
                return;

            (float, float) entry;
            // This postfix and RaceJogSpeedPatch both multiply the same result. Because
            // multiplication commutes, the order in which Harmony runs them does not change the
            // final speed.
            if (ChilledStatus.TryGetValue(__instance.GetInstanceID(), out entry) && Time.time < entry.Item1)
                __result *= entry.Item2;
        }
    }

    [HarmonyPatch(typeof(Character), "GetRunSpeedFactor")]
    private static class ChilledRunSpeedPatch
    {
        private static void Postfix(Character __instance, ref float __result)
        {
            if (__instance == null)
                return;

            (float, float) entry;
            if (ChilledStatus.TryGetValue(__instance.GetInstanceID(), out entry) && Time.time < entry.Item1)
                __result *= entry.Item2;
        }
    }

    [HarmonyPatch(typeof(Character), "GetJogSpeedFactor")]
    private static class RaceJogSpeedPatch
    {
        /// <summary>
        /// Shares ApplyRaceSpeed with the run-speed patch so jog and run get the same multipliers.
        /// </summary>
        private static void Postfix(Character __instance, ref float __result)
        {
            ApplyRaceSpeed(__instance as Player, ref __result);
        }
    }

    [HarmonyPatch(typeof(Character), "GetRunSpeedFactor")]
    private static class RaceRunSpeedPatch
    {
        private static void Postfix(Character __instance, ref float __result)
        {
            ApplyRaceSpeed(__instance as Player, ref __result);
        }
    }

    /// <summary>
    /// Multiplies a speed factor by the devotion SpeedMultiplier and then by the race
    /// SpeedMultiplier. Non-players return early through the null check on the cast.
    /// </summary>
    private static void ApplyRaceSpeed(Player player, ref float speed)
    {
        if (player == null)
            return;

        RaceConfig devotion;
        if (TryGetDevotionConfig(player, out devotion))
            speed *= devotion.SpeedMultiplier;

        RaceConfig cfg;
        if (!TryGetRaceConfig(player, out cfg) || !cfg.UseModAttributes.Value)
            return;

        speed *= cfg.SpeedMultiplier;
    }

    [HarmonyPatch(typeof(Character), "Damage")]
    private static class OnHitElementalDamagePatch
    {
        /// <summary>
        /// Adds flat elemental and spirit damage to any hit dealt by a player whose race has these
        /// abilities. It reads the race through GetRace and Races directly, and does not check
        /// UseModAttributes.
        /// </summary>
        private static void Prefix(HitData hit)
        {
            if (hit == null || RacialAbilitiesEnabled == null || !RacialAbilitiesEnabled.Value)
                return;

            Character attacker = hit.GetAttacker();
            Player attackerPlayer = attacker as Player;
            if (attackerPlayer == null)
                return;

            string race = GetRace(attackerPlayer);
            RaceConfig attackerCfg;
            if (string.IsNullOrWhiteSpace(race) ||
                !Races.TryGetValue(race, out attackerCfg) ||
                !attackerCfg.UseRacialAbility.Value)
                return;

            // Flat damage is added, not multiplied. Whether the race damage multipliers later
            // scale it depends on whether this prefix runs before RaceCombatDamagePatch's prefix
            // on the same method.
            if (attackerCfg.OnHitElementalEnabled && attackerCfg.OnHitElementalDamage > 0f)
            {
                // The element is chosen by BlockAuraIsFrost: frost when it is set, fire otherwise.
                if (attackerCfg.BlockAuraIsFrost)
                    hit.m_damage.m_frost += attackerCfg.OnHitElementalDamage;
                else
                    hit.m_damage.m_fire += attackerCfg.OnHitElementalDamage;
            }

            if (attackerCfg.OnHitSpiritEnabled && attackerCfg.OnHitSpiritDamage > 0f)
                hit.m_damage.m_spirit += attackerCfg.OnHitSpiritDamage;
        }
    }

    [HarmonyPatch(typeof(Character), "Damage")]
    private static class RaceCombatDamagePatch
    {
        /// <summary>
        /// Scales the hit before the game applies it. __state carries the target's health from
        /// before the hit to the Postfix, which needs it for kill detection and lifesteal.
        /// </summary>
        private static void Prefix(Character __instance, HitData hit, out float __state)
        {
            __state = __instance != null ? __instance.GetHealth() : 0f;

            if (__instance == null || hit == null)
                return;

            try
            {
                Player attacker = hit.GetAttacker() as Player;
                // Self-hits are excluded, so a player's own multipliers never boost damage to
                // themselves.
                if (attacker != null && attacker != __instance)
                {
                    RaceConfig attackerDevotion;
                    if (TryGetDevotionConfig(attacker, out attackerDevotion))
                    {
                        // All attacker scalings multiply in turn. Example: 100 damage with
                        // DamageDoneMultiplier 1.2 gives 120, and a backstab multiplier of 1.5
                        // then gives 180.
                        if (attackerDevotion.DamageDoneMultiplier != 1f)
                            ScaleAllDamageTypes(ref hit.m_damage, attackerDevotion.DamageDoneMultiplier);

                        if (!string.IsNullOrWhiteSpace(attackerDevotion.AttackDamageTypeMultipliers))
                        {
                            Dictionary<HitData.DamageType, float> mults = ParseTypeMultipliers(attackerDevotion.AttackDamageTypeMultipliers);
                            foreach (KeyValuePair<HitData.DamageType, float> mult in mults)
                                ScaleDamageType(ref hit.m_damage, mult.Key, mult.Value);
                        }

                        // m_backstabBonus above 1 marks the hit as a backstab; only then does
                        // BackstabMultiplier apply.
                        if (attackerDevotion.BackstabMultiplier != 1f && hit.m_backstabBonus > 1f)
                            ScaleAllDamageTypes(ref hit.m_damage, attackerDevotion.BackstabMultiplier);

                        if (attackerDevotion.KnockbackMultiplier != 1f)
                            hit.m_pushForce *= attackerDevotion.KnockbackMultiplier;
                    }

                    RaceConfig attackerCfg;
                    if (TryGetRaceConfig(attacker, out attackerCfg) && attackerCfg.UseModAttributes.Value)
                    {
                        if (attackerCfg.DamageDoneMultiplier != 1f)
                            ScaleAllDamageTypes(ref hit.m_damage, attackerCfg.DamageDoneMultiplier);

                        if (!string.IsNullOrWhiteSpace(attackerCfg.SkillDamageMultipliers))
                        {
                            // Keys are matched against the skill enum's ToString name, so entries
                            // must use those exact names to match.
                            Dictionary<string, float> mults = ParseSkillMultipliers(attackerCfg.SkillDamageMultipliers);
                            float mult;
                            if (mults.TryGetValue(hit.m_skill.ToString(), out mult))
                                ScaleAllDamageTypes(ref hit.m_damage, mult);
                        }

                        if (!string.IsNullOrWhiteSpace(attackerCfg.AttackDamageTypeMultipliers))
                        {
                            Dictionary<HitData.DamageType, float> mults = ParseTypeMultipliers(attackerCfg.AttackDamageTypeMultipliers);
                            foreach (KeyValuePair<HitData.DamageType, float> mult in mults)
                                ScaleDamageType(ref hit.m_damage, mult.Key, mult.Value);
                        }

                        if (attackerCfg.BackstabMultiplier != 1f && hit.m_backstabBonus > 1f)
                            ScaleAllDamageTypes(ref hit.m_damage, attackerCfg.BackstabMultiplier);

                        if (attackerCfg.KnockbackMultiplier != 1f)
                            hit.m_pushForce *= attackerCfg.KnockbackMultiplier;
                    }

                    RaceConfig attackerLowHealthCfg;
                    // Low-health bonus example: 30 of 120 health is 0.25, which is at or below a
                    // threshold of 0.3, so all damage types get multiplied by
                    // LowHealthDamageBonus.
                    if (attacker != null && attacker != __instance && TryGetRaceConfig(attacker, out attackerLowHealthCfg) && attackerLowHealthCfg.UseRacialAbility.Value && RacialAbilitiesEnabled.Value && attackerLowHealthCfg.LowHealthThreshold > 0f && attackerLowHealthCfg.LowHealthDamageBonus != 1f)
                    {
                        float attackerMaxHealth = attacker.GetMaxHealth();
                        if (attackerMaxHealth > 0f && attacker.GetHealth() / attackerMaxHealth <= attackerLowHealthCfg.LowHealthThreshold)
                            ScaleAllDamageTypes(ref hit.m_damage, attackerLowHealthCfg.LowHealthDamageBonus);
                    }
                }

                // Defender scaling runs after all attacker scaling, so a player hitting a player
                // gets both sets stacked together.
                Player defender = __instance as Player;
                if (defender != null)
                {
                    RaceConfig defenderDevotion;
                    if (TryGetDevotionConfig(defender, out defenderDevotion) && defenderDevotion.DamageTakenMultiplier != 1f)
                        ScaleAllDamageTypes(ref hit.m_damage, defenderDevotion.DamageTakenMultiplier);

                    RaceConfig defenderCfg;
                    if (defender != null && TryGetRaceConfig(defender, out defenderCfg))
                    {
                        if (defenderCfg.UseModAttributes.Value && defenderCfg.DamageTakenMultiplier != 1f)
                            ScaleAllDamageTypes(ref hit.m_damage, defenderCfg.DamageTakenMultiplier);
                    }
                }
            }
            catch (Exception ex)
            {
                // The exception is logged and swallowed, so the hit still goes through. Any
                // scaling already applied to hit before the failure stays on it.
                if (Instance != null)
                    Instance.Logger.LogWarning(string.Format("[ValheimRaces] RaceCombatDamagePatch.Prefix deu exception (ignorando, dano segue sem bônus racial): {0}", ex));
            }
        }

        /// <summary>
        /// Runs after damage is applied, comparing current health with the __state snapshot.
        /// </summary>
        private static void Postfix(Character __instance, HitData hit, float __state)
        {
            if (__instance == null || hit == null)
                return;

            try
            {
                Player attacker = hit.GetAttacker() as Player;
                if (attacker == null || attacker == __instance)
                    return;

                // A kill counts only if the target was alive before the hit (__state > 0) and is
                // at or below 0 now. This stops repeated hits on an already dead target from
                // counting as kills.
                bool killed = __state > 0f && __instance.GetHealth() <= 0f;

                if (killed)
                {
                    RaceConfig attackerDevotionKill;
                    // The devotion on-kill heal only needs the global switch, not
                    // UseRacialAbility. It can fire alongside the race heal below, so both amounts
                    // are healed.
                    if (RacialAbilitiesEnabled.Value && TryGetDevotionConfig(attacker, out attackerDevotionKill) &&
                        attackerDevotionKill.OnKillHealAmount > 0f &&
                        (!attackerDevotionKill.OnKillHealNightOnly || IsNightSafe()))
                        attacker.Heal(attackerDevotionKill.OnKillHealAmount, false);

                    RaceConfig attackerCfg;
                    if (TryGetRaceConfig(attacker, out attackerCfg))
                    {
                        if (attackerCfg.UseRacialAbility.Value && RacialAbilitiesEnabled.Value && attackerCfg.OnKillHealAmount > 0f && (!attackerCfg.OnKillHealNightOnly || IsNightSafe()))
                            attacker.Heal(attackerCfg.OnKillHealAmount, false);
                    }
                }

                // Lifesteal also runs on killing blows, and it runs after any on-kill heal.
                RaceConfig lifestealCfg;
                if (!TryGetRaceConfig(attacker, out lifestealCfg) ||
                    !lifestealCfg.UseRacialAbility.Value || !RacialAbilitiesEnabled.Value ||
                    lifestealCfg.LifestealPercent <= 0f)
                    return;

                // Example: health falls from 200 to 150, so 50 damage was dealt, and
                // LifestealPercent 10 heals the attacker 5. Hits that did not lower health heal
                // nothing.
                float damageDealt = __state - __instance.GetHealth();
                if (damageDealt > 0f)
                    attacker.Heal(damageDealt * lifestealCfg.LifestealPercent / 100f, false);
            }
            catch (Exception ex)
            {
                if (Instance != null)
                    Instance.Logger.LogWarning(string.Format("[ValheimRaces] RaceCombatDamagePatch.Postfix deu exception (ignorando): {0}", ex));
            }
        }
    }

    [HarmonyPatch(typeof(Character), "GetDamageModifier")]
    private static class RaceResistancePatch
    {
        /// <summary>
        /// Adjusts the damage modifier the game reports for one damage type. The devotion
        /// resistances are combined first, then the race ones. Each is merged with
        /// StrongerDamageModifier against the current result, not simply assigned.
        /// </summary>
        private static void Postfix(Character __instance, HitData.DamageType damageType, ref HitData.DamageModifier __result)
        {
            try
            {
                Player player = __instance as Player;
                if (player == null)
                    return;

                RaceConfig devotion;
                if (TryGetDevotionConfig(player, out devotion) && !string.IsNullOrWhiteSpace(devotion.Resistances))
                {
                    Dictionary<HitData.DamageType, HitData.DamageModifier> resistances = ParseResistances(devotion.Resistances);
                    HitData.DamageModifier modifier;
                    if (resistances.TryGetValue(damageType, out modifier))
                        __result = StrongerDamageModifier(__result, modifier);
                }

                RaceConfig cfg;
                if (!TryGetRaceConfig(player, out cfg) || !cfg.UseModAttributes.Value || string.IsNullOrWhiteSpace(cfg.Resistances))
                    return;

                // The resistance string is parsed again on every call, so changes to
                // cfg.Resistances take effect on the next lookup.
                Dictionary<HitData.DamageType, HitData.DamageModifier> raceResistances = ParseResistances(cfg.Resistances);
                HitData.DamageModifier raceModifier;
                if (raceResistances.TryGetValue(damageType, out raceModifier))
                    __result = StrongerDamageModifier(__result, raceModifier);
            }
            catch (Exception ex)
            {
                if (Instance != null)
                    Instance.Logger.LogWarning(string.Format("[ValheimRaces] RaceResistancePatch.Postfix deu exception (ignorando): {0}", ex));
            }
        }
    }

    [HarmonyPatch(typeof(Skills), "RaiseSkill")]
    private static class RaceXpGainPatch
    {
        /// <summary>
        /// factor scales the XP added by RaiseSkill.
        /// </summary>
        private static void Prefix(Skills __instance, ref float factor)
        {
            try
            {
                // SkillsOwnerPlayerField is read by reflection to find the owning player. If it
                // was not found, or factor is not positive, XP is left alone.
                if (SkillsOwnerPlayerField == null || factor <= 0f)
                    return;

                Player player = SkillsOwnerPlayerField.GetValue(__instance) as Player;
                RaceConfig cfg;
                if (player == null || !TryGetRaceConfig(player, out cfg) || !cfg.UseModAttributes.Value)
                    return;

                // Example: factor 1 with XpGainMultiplier 1.5 raises the skill 50% faster.
                if (cfg.XpGainMultiplier != 1f)
                    factor *= cfg.XpGainMultiplier;
            }
            catch (Exception ex)
            {
                if (Instance != null)
                    Instance.Logger.LogWarning(string.Format("[ValheimRaces] RaceXpGainPatch.Prefix deu exception (ignorando): {0}", ex));
            }
        }
    }
}
