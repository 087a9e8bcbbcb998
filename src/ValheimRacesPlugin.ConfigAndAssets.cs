/*
 * Defines the race table and the helpers built on it: the race lookups, the embedded-asset
 * loaders, the aura effects and the damage-scaling utilities. CreateRaceConfigs fills the shared
 * Races dictionary, and the lookup helpers at the end of the file read from it. Each race gets one
 * RaceConfig: four settings there are server-synced config entries, and every other value is a
 * fixed field. Prefabs and textures are read from manifest resources in this assembly, and
 * textures are cached in EmbeddedTextureCache. DoBlockAuraHit writes slowdown entries into
 * ChilledStatus, and PurgeExpiredChilledStatus periodically removes the expired ones. When the
 * server pushes config, OnConfigurationSynchronized clears the per-player caches and reapplies
 * races.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using ServerSync;
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UI;

public partial class ValheimRacesPlugin : BaseUnityPlugin
{
    /// <summary>
    /// Tag component attached to constant-aura child objects so we can find/destroy
    /// them when the player changes race.
    /// </summary>
    public class RaceAuraTag : MonoBehaviour
    {
        /// <summary>
        /// Prefab name the aura was spawned from. ApplyConstantAura compares it to decide whether
        /// the existing aura can stay.
        /// </summary>
        public string SourcePrefabName;
    }

    /// <summary>
    /// Only Aesir and Vanir resolve to a configured prefab name. Any other race gets null, so an
    /// existing aura child is destroyed and nothing is spawned. The method can be called
    /// repeatedly: an aura already built from the same prefab is left untouched.
    /// </summary>
    private void ApplyConstantAura(Player p, string race)
    {
        // Skips all visual work when IsHeadless reports true or there is no player.
        if (IsHeadless() || p == null) return;

        string prefabName = race == RaceAesir ? AesirAuraPrefab?.Value
            : race == RaceVanir ? VanirAuraPrefab?.Value
            : null;

        Transform existing = p.transform.Find("RaceAura");
        RaceAuraTag tag = existing != null ? existing.GetComponent<RaceAuraTag>() : null;
        // A tag is only added after the blank-name check below, so a stored name is never blank.
        // Two blank names therefore can't match here and wrongly keep an aura.
        if (tag != null && tag.SourcePrefabName == prefabName) return;

        // DestroyImmediate removes the child now rather than at end of frame. Without it, the
        // stale "RaceAura" child would still be found by name next to the new one.
        if (existing != null) DestroyImmediate(existing.gameObject);
        if (string.IsNullOrWhiteSpace(prefabName)) return;

        GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefabName) : null;
        if (prefab == null)
        {
            // The warning is logged only when Add reports a name not seen before. A misnamed
            // prefab warns once instead of on every call.
            if (AuraPrefabWarned.Add(prefabName))
            {
                Logger.LogWarning("[ValheimRaces] FX constante '" + prefabName + "' (raça " + race +
                    ") não encontrado no jogo — ajuste o nome na config (Geral/" +
                    (race == RaceAesir ? "Aesir" : "Vanir") + "_PrefabAura).");
            }
            return;
        }

        // The copy is parented to the player and its local position and rotation are zeroed, so it
        // sits at the player's origin and follows them. The tag is added last, after
        // StripItemComponents has run on the copy.
        GameObject aura = Instantiate(prefab, p.transform);
        aura.name = "RaceAura";
        aura.transform.localPosition = Vector3.zero;
        aura.transform.localRotation = Quaternion.identity;
        StripItemComponents(aura);
        aura.AddComponent<RaceAuraTag>().SourcePrefabName = prefabName;
    }

    /// <summary>
    /// Unlike ApplyConstantAura, this has no headless check. It removes the child named "RaceAura"
    /// whether or not it carries a RaceAuraTag.
    /// </summary>
    private static void RemoveConstantAura(Player p)
    {
        if (p == null) return;
        Transform existing = p.transform.Find("RaceAura");
        if (existing != null) DestroyImmediate(existing.gameObject);
    }

    /// <summary>
    /// Throttled to one pass per 30 seconds of game time. Entries hold (expiry time, speed factor)
    /// as written by DoBlockAuraHit, and an entry is dropped once Time.time reaches its expiry.
    /// </summary>
    public static void PurgeExpiredChilledStatus()
    {
        float now = Time.time;
        // Example: if the last purge was at 100 s, a call at 120 s returns at once and a call at
        // 130.5 s runs the purge.
        if (now - _lastChilledPurgeTime < 30f) return;
        _lastChilledPurgeTime = now;

        // The list is created only when something has expired, so a pass with nothing to remove
        // allocates nothing. Keys are removed after the loop because changing the collection
        // inside the foreach would invalidate the enumerator.
        List<int> expired = null;
        foreach (KeyValuePair<int, (float, float)> entry in ChilledStatus)
        {
            if (now >= entry.Value.Item1)
            {
                if (expired == null) expired = new List<int>();
                expired.Add(entry.Key);
            }
        }

        if (expired != null)
        {
            foreach (int id in expired) ChilledStatus.Remove(id);
        }
    }

    /// <summary>
    /// Builds a single hit of pure frost or fire worth cfg.BlockAuraDamage and aims it from the
    /// player toward the attacker. The hit is credited to the player's ZDOID. It can then record a
    /// slowdown for the attacker and grants one point of evolution progress. Any exception is
    /// logged as a warning and swallowed, so the caller continues.
    /// </summary>
    private static void DoBlockAuraHit(Player p, Character attacker, RaceConfig cfg)
    {
        try
        {
            if (attacker == null) return;
            float damage = cfg.BlockAuraDamage;
            // Returning here also skips the slowdown and the evolution progress. A race with zero
            // aura damage gains nothing from blocking.
            if (damage <= 0f) return;

            HitData hit = new HitData();
            // Base damage is zeroed, so only the elemental component set below carries damage.
            hit.m_damage.m_damage = 0f;
            if (cfg.BlockAuraIsFrost) hit.m_damage.m_frost = damage;
            else hit.m_damage.m_fire = damage;

            Vector3 dir = attacker.transform.position - p.transform.position;
            // If the two positions coincide, normalizing would give a zero vector. The threshold
            // of 0.0001 on the squared length means any distance under 0.01 falls back to
            // Vector3.forward.
            hit.m_dir = dir.sqrMagnitude > 0.0001f ? dir.normalized : Vector3.forward;
            hit.m_point = attacker.transform.position;
            hit.m_attacker = p.GetZDOID();
            attacker.Damage(hit);

            if (cfg.BlockAuraSlowEnabled)
            {
                // Example: a slow of 0.35 gives a speed factor of 0.65. Slows above 1 clamp to a
                // factor of 0, and negative slows clamp to 1, meaning no slowdown.
                float speedFactor = Mathf.Clamp01(1f - cfg.BlockAuraSlowPercent);
                // Keyed by the attacker's instance ID, so a new hit overwrites the old entry and
                // restarts the timer. Example: at Time.time 50 with a duration of 2, the expiry is
                // 52.
                ChilledStatus[attacker.GetInstanceID()] = (Time.time + cfg.BlockAuraSlowDuration, speedFactor);
            }

            // Reached only when an attacker exists and the damage is positive, whether or not the
            // slowdown is enabled.
            AddEvolutionProgress(p, GetRace(p), 1f);
        }
        catch (Exception ex)
        {
            Instance?.Logger.LogWarning("[ValheimRaces] Falha na Aura de Bloqueio: " + ex.Message);
        }
    }

    /// <summary>
    /// Multiplies every listed component, including base m_damage, by the same factor. The argument
    /// is passed by ref, so the caller's value is updated in place. Example: a multiplier of 0.5
    /// halves every component.
    /// </summary>
    private static void ScaleAllDamageTypes(ref HitData.DamageTypes d, float mult)
    {
        d.m_damage *= mult;
        d.m_blunt *= mult;
        d.m_slash *= mult;
        d.m_pierce *= mult;
        d.m_chop *= mult;
        d.m_pickaxe *= mult;
        d.m_fire *= mult;
        d.m_frost *= mult;
        d.m_lightning *= mult;
        d.m_poison *= mult;
        d.m_spirit *= mult;
    }

    /// <summary>
    /// Scales exactly one component. A type value that matches none of the cases, and base
    /// m_damage, are left unchanged because there is no default branch.
    /// </summary>
    private static void ScaleDamageType(ref HitData.DamageTypes d, HitData.DamageType type, float mult)
    {
        switch (type)
        {
            case HitData.DamageType.Blunt:
                d.m_blunt *= mult;
                break;
            case HitData.DamageType.Slash:
                d.m_slash *= mult;
                break;
            case HitData.DamageType.Pierce:
                d.m_pierce *= mult;
                break;
            case HitData.DamageType.Chop:
                d.m_chop *= mult;
                break;
            case HitData.DamageType.Pickaxe:
                d.m_pickaxe *= mult;
                break;
            case HitData.DamageType.Fire:
                d.m_fire *= mult;
                break;
            case HitData.DamageType.Frost:
                d.m_frost *= mult;
                break;
            case HitData.DamageType.Lightning:
                d.m_lightning *= mult;
                break;
            case HitData.DamageType.Poison:
                d.m_poison *= mult;
                break;
            case HitData.DamageType.Spirit:
                d.m_spirit *= mult;
                break;
        }
    }

    /// <summary>
    /// A lower index in DamageModifierProtectionRank counts as stronger. A modifier missing from
    /// the array ranks after every listed one. On a tie, including when both are missing, the first
    /// argument wins.
    /// </summary>
    private static HitData.DamageModifier StrongerDamageModifier(HitData.DamageModifier a, HitData.DamageModifier b)
    {
        int rankA = Array.IndexOf(DamageModifierProtectionRank, a);
        int rankB = Array.IndexOf(DamageModifierProtectionRank, b);
        if (rankA < 0) rankA = DamageModifierProtectionRank.Length;
        if (rankB < 0) rankB = DamageModifierProtectionRank.Length;
        return rankA <= rankB ? a : b;
    }

    /// <summary>
    /// Clears Races and registers every race again. Arguments are positional in CreateRaceConfig's
    /// parameter order, so adding a parameter anywhere but the end shifts the meaning of every call
    /// below. Example: the fourteenth argument is healthBonus, which is 15 for Orcs and 30 for
    /// Æsir. For Vanir, the thirty in the sixteenth position is eitrBonus.
    /// </summary>
    private void CreateRaceConfigs()
    {
        Races.Clear();
        CreateRaceConfig(RaceElf, "Elfos da Luz", true, "1,1,1", "#e8d0b0", "-1", "#f0c040", "R3T8Y1U6I4O9", "-1", false, true, true, true, 0f, 0f, 0f, 0f, 1f, 1f, 1f, 1f, "", 1f, 1f, 0f, 1f, 1.15f, "Spirit:Resistant,Poison:Weak", false, "", 0f, 1f, 1f, 1f, "", "", false, 0f, "", 0f, false, false, 0f, 1f, true, 5f, 2f, 2f, false, 0f, 0f, 0f, false, 0.6f, 6f, 40f, 0f, 1f, false, 0.2f, 0f, 0f, 300f, 0f, false, true, false, 0f, 4f, false, false, 0f, 2f, false, 0f, false, 0f);
        CreateRaceConfig(RaceDarkElf, "Elfos das Sombras", true, "1,1,1", "#3b4f8c", "#3b4f8c", "#e0201f", "V7N2M8Q5L1K6", "-1", false, true, true, true, 0f, 0f, 0f, 0f, 1f, 1f, 1f, 1f, "", 1f, 1f, 0f, 1f, 1.15f, "Poison:Resistant,Blunt:Weak", false, "", 0f, 1f, 1f, 1f, "", "", false, 0f, "", 0f, true, true, 0f, 1f, false, 5f, 2f, 2f, false, 0f, 0f, 0f, false, 0.6f, 6f, 40f, 0f, 1f, false, 0.2f, 0f, 0f, 300f, 0f, false, false, false, 0f, 4f, false, false, 0f, 2f, false, 0f, false, 0f);
        CreateRaceConfig(RaceDwarf, "Dvergar", true, "0.8,0.8,0.8", "#4f8f72", "-1", "#e08a3c", "Z4P9X2C7B8N1", "-1", false, true, true, true, 0f, 0f, 0f, 0f, 1f, 1f, 1f, 1f, "", 1f, 1f, 0f, 1f, 0.9f, "Blunt:VeryResistant,Slash:Resistant,Pierce:Resistant,Fire:Weak", false, "", 0f, 1f, 1f, 1f, "", "", false, 0f, "", 0f, false, false, 0f, 1f, false, 5f, 2f, 2f, true, 0.3f, 0f, 0f, false, 0.6f, 6f, 40f, 0f, 1f, false, 0.2f, 0f, 0f, 300f, 0f, false, false, false, 0f, 4f, false, false, 0f, 2f, false, 0f, false, 0f);
        CreateRaceConfig(RaceJotun, "Jötnar", true, "1,1,1", "#6cc7e8", "#6cc7e8", "#5fd4ff", "M1N6B9V3C8X5", "-1", false, true, true, true, 0f, 0f, 0f, 0f, 1f, 1f, 1f, 1f, "", 1f, 1f, 0f, 1f, 0.8f, "Frost:VeryResistant,Fire:Weak", false, "", 0f, 1f, 1f, 1f, "", "", false, 0f, "", 100f, false, false, 0f, 1f, false, 5f, 2f, 2f, false, 0f, 0f, 0f, false, 0.6f, 6f, 40f, 0f, 1f, false, 0.2f, 0f, 0f, 300f, 0f, false, false, true, 2f, 4f, true, true, 0.35f, 2f, false, 0f, false, 0f);
        CreateRaceConfig(RaceHuman, "Humanos", true, "1,1,1", "-1", "-1", "#4a90d9", "T2Y7U4I8O1P6", "-1", false, true, true, true, 0f, 0f, 0f, 0f, 1f, 1f, 1f, 1f, "", 1f, 1f, 0f, 1f, 1f, "", false, "", 0f, 1f, 1f, 1f, "", "", false, 0f, "", 0f, false, false, 0f, 1f, false, 5f, 2f, 2f, false, 0f, 0f, 0f, false, 0.6f, 6f, 40f, 0f, 1f, true, 0.2f, 30f, 30f, 300f, 0f, false, false, false, 0f, 4f, false, false, 0f, 2f, false, 0f, false, 0f);
        CreateRaceConfig(RaceEfrit, "Muspell", true, "1,1,1", "#890101", "#890101", "#ff7f1a", "", "-1", false, true, true, true, 0f, 0f, 0f, 0f, 1f, 1f, 1f, 1f, "", 1f, 1f, 0f, 1f, 1f, "Fire:Resistant,Frost:Weak", false, "", 0f, 1f, 1f, 1f, "", "", false, 0f, "", 0f, false, false, 0f, 1f, false, 5f, 2f, 2f, false, 0f, 0f, 0f, false, 0.6f, 6f, 40f, 0f, 1f, false, 0.2f, 0f, 0f, 300f, 0f, false, false, false, 0f, 4f, false, false, 0f, 2f, true, 5f, false, 0f);
        CreateRaceConfig(RaceOrc, "Orcs", true, "1.1,1.1,1.1", "#4a7a2e", "#4a7a2e", "#ff1a1a", "", "-1", false, true, true, true, 15f, 0f, 0f, 0f, 1f, 1f, 1f, 1f, "", 1f, 1f, 0f, 1f, 1.05f, "Blunt:Resistant,Poison:Resistant", false, "", 0f, 1f, 1f, 1f, "", "", false, 0f, "", 0f, false, false, 0.3f, 1.25f, false, 5f, 2f, 2f, false, 0f, 0f, 0f, false, 0.6f, 6f, 40f, 0f, 1f, false, 0.2f, 0f, 0f, 300f, 0f, false, false, false, 0f, 4f, false, false, 0f, 2f, false, 0f, false, 0f);
        CreateRaceConfig(RaceValhallaKnight, "Cavaleiro de Valhalla", true, "1,1,1", "#5d7a94", "-1", "#c8e8ff", "", "-1", false, true, true, true, 0f, 0f, 0f, 0f, 1f, 1f, 1f, 1f, "", 1f, 0.95f, 8f, 1f, 1f, "Poison:Resistant", false, "", 0f, 1f, 1f, 1f, "", "", false, 0f, "", 0f, false, false, 0f, 1f, false, 5f, 2f, 2f, false, 0f, 0f, 0f, false, 0.6f, 6f, 40f, 0f, 1f, false, 0.2f, 0f, 0f, 300f, 0f, false, false, false, 0f, 4f, false, false, 0f, 2f, false, 0f, true, 6f);
        CreateRaceConfig(RaceAesir, "Æsir", true, "1.2,1.2,1.2", "#5d7a94", "-1", "#ffe135", "A8E7S6I5R4G3", "-1", true, true, true, true, 30f, 0f, 0f, 0f, 1f, 1f, 1f, 1.2f, "", 1.15f, 1f, 0f, 1f, 1f, "Lightning:Resistant,Blunt:SlightlyResistant", false, "", 0f, 1f, 1.3f, 1f, "", "", false, 0f, "", 0f, false, false, 0f, 1f, false, 5f, 2f, 2f, false, 0f, 0f, 0f, false, 0.6f, 6f, 40f, 0f, 1f, false, 0.2f, 0f, 0f, 300f, 15f, false, false, false, 0f, 4f, false, false, 0f, 2f, false, 0f, false, 0f);
        CreateRaceConfig(RaceVanir, "Vanir", true, "1.2,1.2,1.2", "#e8d0b0", "-1", "#39d353", "V2A4N6I8R0J2", "-1", true, true, true, true, 0f, 0f, 30f, 0f, 1f, 1f, 1.3f, 1f, "", 1f, 1f, 0f, 1f, 1f, "Poison:Resistant,Spirit:Resistant", false, "", 0f, 1f, 1f, 0.85f, "", "Fire:1.15,Frost:1.15,Spirit:1.15", false, 0f, "", 0f, false, false, 0f, 1f, true, 6f, 2f, 2f, false, 0f, 0f, 0f, false, 0.6f, 6f, 40f, 0f, 1f, false, 0.2f, 0f, 0f, 300f, 0f, false, false, false, 0f, 4f, false, false, 0f, 2f, false, 0f, false, 0f);
    }

    /// <summary>
    /// Only Enabled, UseModAttributes, UseRacialAbility and UseEpicMmoAbilities are bound to the
    /// config file and synced. Every other argument is copied into a plain field, so it can't be
    /// changed through the config. Registering the same raceId twice replaces the earlier
    /// RaceConfig.
    /// </summary>
    private void CreateRaceConfig(string raceId, string displayName, bool enabled, string scale, string skinColor, string earColor, string eyeColor, string secretCode,
        string hairColor = "-1", bool hiddenFromSelector = false, bool useModAttributes = true, bool useRacialAbility = true, bool useEpicMmoAbilities = true,
        float healthBonus = 0f, float staminaBonus = 0f, float eitrBonus = 0f, float carryWeightBonus = 0f,
        float healthRegenMult = 1f, float staminaRegenMult = 1f, float eitrRegenMult = 1f, float damageDoneMult = 1f,
        string skillDamageMultipliers = "", float backstabMult = 1f, float damageTakenMult = 1f, float lifestealPercent = 0f,
        float stealthMult = 1f, float speedMult = 1f, string resistances = "", bool noResourceCost = false,
        string evolvesTo = "", float evolutionThreshold = 0f, float xpGainMult = 1f, float knockbackMult = 1f, float eitrCostMult = 1f,
        string staminaCostModifiers = "", string attackDamageTypeMultipliers = "", bool nightOnlyBonuses = false,
        float dayNightHealthShift = 0f, string biomeHealthShifts = "", float heatResistanceBonus = 0f,
        bool crouchInvisible = false, bool crouchInvisibleNightOnly = false, float lowHealthThreshold = 0f, float lowHealthDamageBonus = 1f,
        bool stillHealAura = false, float stillHealAmount = 5f, float stillHealInterval = 2f, float stillHealRequiredStillTime = 2f,
        bool ironStanceEnabled = false, float ironStanceExtraDamageReduction = 0f,
        float backstabStaminaRefundChance = 0f, float backstabStaminaRefundAmount = 0f,
        bool tremorEnabled = false, float tremorMinAirTime = 0.6f, float tremorRadius = 6f, float tremorKnockback = 40f,
        float tremorFireDamage = 0f, float tremorStaggerMultiplier = 1f,
        bool secondWindEnabled = false, float secondWindThreshold = 0.2f, float secondWindHealAmount = 0f,
        float secondWindStaminaAmount = 0f, float secondWindCooldown = 300f,
        float onKillHealAmount = 0f, bool onKillHealNightOnly = false, bool stillHealDayOnly = false,
        bool blockAuraEnabled = false, float blockAuraDamage = 0f, float blockAuraRadius = 4f, bool blockAuraIsFrost = false,
        bool blockAuraSlowEnabled = false, float blockAuraSlowPercent = 0f, float blockAuraSlowDuration = 2f,
        bool onHitElementalEnabled = false, float onHitElementalDamage = 0f, bool onHitSpiritEnabled = false, float onHitSpiritDamage = 0f)
    {
        // The config section comes from the display name, for example "Raca - Orcs". Renaming a
        // race moves its settings to a new section, and values saved under the old name are no
        // longer read.
        string group = "Raca - " + displayName;
        Races[raceId] = new RaceConfig
        {
            RaceId = raceId,
            DisplayName = displayName,
            Enabled = SyncedConfig(group, "Usar", enabled, "Ativa ou desativa a raça " + displayName + "."),
            UseModAttributes = SyncedConfig(group, "UsarAtributosDoMod", useModAttributes, "Se true, aplica os bônus/penalidades de atributo do PRÓPRIO mod nessa raça (vida, stamina, dano, resistências, velocidade, regeneração, etc — tudo de uma vez)."),
            UseRacialAbility = SyncedConfig(group, "UsarHabilidadeRacial", useRacialAbility, "Se true, essa raça usa a habilidade racial única dela (ver tooltip da raça em jogo pra saber qual é)."),
            UseEpicMmoAbilities = SyncedConfig(group, "UsarHabilidadesEpicMMO", useEpicMmoAbilities, "Se true (e o EpicMMOSystem estiver instalado), essa raça recebe o bônus de atributo dele (Força/Destreza/Inteligência/etc)."),
            Scale = scale,
            SkinColor = skinColor,
            HairColor = hairColor,
            EarColor = earColor,
            EyeColor = eyeColor,
            SecretCode = secretCode,
            HiddenFromSelector = hiddenFromSelector,
            HealthBonus = healthBonus,
            StaminaBonus = staminaBonus,
            EitrBonus = eitrBonus,
            CarryWeightBonus = carryWeightBonus,
            HealthRegenMultiplier = healthRegenMult,
            StaminaRegenMultiplier = staminaRegenMult,
            EitrRegenMultiplier = eitrRegenMult,
            DamageDoneMultiplier = damageDoneMult,
            SkillDamageMultipliers = skillDamageMultipliers,
            BackstabMultiplier = backstabMult,
            DamageTakenMultiplier = damageTakenMult,
            LifestealPercent = lifestealPercent,
            StealthMultiplier = stealthMult,
            SpeedMultiplier = speedMult,
            Resistances = resistances,
            NoResourceCost = noResourceCost,
            XpGainMultiplier = xpGainMult,
            KnockbackMultiplier = knockbackMult,
            EitrCostMultiplier = eitrCostMult,
            StaminaCostModifiers = staminaCostModifiers,
            AttackDamageTypeMultipliers = attackDamageTypeMultipliers,
            NightOnlyBonuses = nightOnlyBonuses,
            DayNightHealthShift = dayNightHealthShift,
            BiomeHealthShifts = biomeHealthShifts,
            HeatResistanceBonus = heatResistanceBonus,
            CrouchInvisible = crouchInvisible,
            CrouchInvisibleNightOnly = crouchInvisibleNightOnly,
            LowHealthThreshold = lowHealthThreshold,
            LowHealthDamageBonus = lowHealthDamageBonus,
            StillHealAura = stillHealAura,
            StillHealAmount = stillHealAmount,
            StillHealInterval = stillHealInterval,
            StillHealRequiredStillTime = stillHealRequiredStillTime,
            IronStanceEnabled = ironStanceEnabled,
            IronStanceExtraDamageReduction = ironStanceExtraDamageReduction,
            BackstabStaminaRefundChance = backstabStaminaRefundChance,
            BackstabStaminaRefundAmount = backstabStaminaRefundAmount,
            TremorEnabled = tremorEnabled,
            TremorMinAirTime = tremorMinAirTime,
            TremorRadius = tremorRadius,
            TremorKnockback = tremorKnockback,
            TremorFireDamage = tremorFireDamage,
            TremorStaggerMultiplier = tremorStaggerMultiplier,
            SecondWindEnabled = secondWindEnabled,
            SecondWindThreshold = secondWindThreshold,
            SecondWindHealAmount = secondWindHealAmount,
            SecondWindStaminaAmount = secondWindStaminaAmount,
            SecondWindCooldown = secondWindCooldown,
            OnKillHealAmount = onKillHealAmount,
            OnKillHealNightOnly = onKillHealNightOnly,
            StillHealDayOnly = stillHealDayOnly,
            BlockAuraEnabled = blockAuraEnabled,
            BlockAuraDamage = blockAuraDamage,
            BlockAuraRadius = blockAuraRadius,
            BlockAuraIsFrost = blockAuraIsFrost,
            BlockAuraSlowEnabled = blockAuraSlowEnabled,
            BlockAuraSlowPercent = blockAuraSlowPercent,
            BlockAuraSlowDuration = blockAuraSlowDuration,
            OnHitElementalEnabled = onHitElementalEnabled,
            OnHitElementalDamage = onHitElementalDamage,
            OnHitSpiritEnabled = onHitSpiritEnabled,
            OnHitSpiritDamage = onHitSpiritDamage,
            EvolvesTo = evolvesTo,
            EvolutionThreshold = evolutionThreshold
        };
    }

    /// <summary>
    /// Binds the entry in MainConfigFile, registers it with ModConfigSync and marks it as
    /// synchronized. The plain BepInEx entry is returned, so callers read .Value as usual.
    /// </summary>
    private ConfigEntry<T> SyncedConfig<T>(string group, string name, T value, string description)
    {
        ConfigEntry<T> entry = MainConfigFile.Bind(group, name, value, description);
        SyncedConfigEntry<T> syncedEntry = ModConfigSync.AddConfigEntry(entry);
        syncedEntry.SynchronizedConfig = true;
        return entry;
    }

    /// <summary>
    /// Without a local player this only logs. Otherwise the network and view caches are cleared,
    /// and each player's last-applied race and head cache are reset. Secret-code commands are then
    /// re-registered and races reapplied. The resets come first, so the reapply starts from cleared
    /// state.
    /// </summary>
    private void OnConfigurationSynchronized(object sender, EventArgs args)
    {
        Logger.LogInfo("Configuração sincronizada com o servidor.");
        if (Player.m_localPlayer == null) return;

        NetworkRaces.Clear();
        ZNetViewCache.Clear();

        foreach (Player player in Player.GetAllPlayers())
        {
            if (player == null) continue;
            string key = GetVisualKey(player);
            // Players whose visual key is blank are not given a LastAppliedRace entry, but their
            // head cache is still invalidated.
            if (!string.IsNullOrWhiteSpace(key)) LastAppliedRace[key] = "";
            InvalidateHeadCache(player);
        }

        ReRegisterSecretCodeCommands();

        foreach (Player player in Player.GetAllPlayers()) ApplyRaceWithDelays(player);
    }

    /// <summary>
    /// Each field is null if its asset fails to load, because LoadPrefabFromEmbedded returns null
    /// on any failure.
    /// </summary>
    private void LoadAssets()
    {
        ElfEarsMalePrefab = LoadPrefabFromEmbedded("ears_elf_m");
        ElfEarsFemalePrefab = LoadPrefabFromEmbedded("ears_elf_f");
        OrcEarsMalePrefab = LoadPrefabFromEmbedded("orc_ears_m");
        OrcEarsFemalePrefab = LoadPrefabFromEmbedded("orc_ears_f");
        OrcTuskPrefab = LoadPrefabFromEmbedded("orc_tusk");
        HighElfEyesPrefab = LoadPrefabFromEmbedded("high_elf_eyes");
        HornMalePrefab = LoadPrefabFromEmbedded("horns_m");
        HornFemalePrefab = LoadPrefabFromEmbedded("horns_f");
    }

    /// <summary>
    /// Finds a manifest resource by name suffix and reads it fully into memory. It loads that as an
    /// AssetBundle and returns the GameObject named assetName, or the bundle's first GameObject if
    /// none has that name. The bundle stays loaded, because Unload is not called here. Any failure
    /// is logged and returns null.
    /// </summary>
    private GameObject LoadPrefabFromEmbedded(string assetName)
    {
        try
        {
            Assembly assembly = Assembly.GetExecutingAssembly();
            // Suffix match: the first resource in manifest order whose name ends with assetName is
            // used. Any longer name ending in the same text can also match.
            string resourceName = assembly.GetManifestResourceNames().FirstOrDefault(x => x.EndsWith(assetName));
            if (resourceName == null)
            {
                Logger.LogWarning("Asset embutido '" + assetName + "' não encontrado na DLL.");
                // On a miss, every embedded resource name is logged at info level.
                foreach (string name in assembly.GetManifestResourceNames()) Logger.LogInfo("RESOURCE: " + name);
                return null;
            }

            using (Stream stream = assembly.GetManifestResourceStream(resourceName))
            {
                if (stream == null)
                {
                    Logger.LogWarning("Stream '" + assetName + "' nulo.");
                    return null;
                }

                byte[] bytes;
                using (MemoryStream memory = new MemoryStream())
                {
                    stream.CopyTo(memory);
                    bytes = memory.ToArray();
                }

                // LoadFromMemory returns null when the bytes are not a loadable bundle.
                AssetBundle bundle = AssetBundle.LoadFromMemory(bytes);
                if (bundle == null)
                {
                    Logger.LogWarning("Falha ao carregar AssetBundle '" + assetName + "'.");
                    return null;
                }

                // If no asset is named exactly assetName, this falls back to the first GameObject
                // in the bundle.
                GameObject prefab = bundle.LoadAsset<GameObject>(assetName) ?? bundle.LoadAllAssets<GameObject>().FirstOrDefault();
                if (prefab == null) Logger.LogWarning("Nenhum prefab em '" + assetName + "'.");
                else Logger.LogInfo("Prefab '" + assetName + "' carregado.");
                return prefab;
            }
        }
        catch (Exception ex)
        {
            Logger.LogError(string.Format("Erro ao carregar asset '{0}': {1}", assetName, ex));
            return null;
        }
    }

    /// <summary>
    /// Results are cached by asset name. A cached entry is reused only if it is still non-null, so
    /// a destroyed texture is loaded again. Failures are never cached, so every call after a
    /// failure tries again.
    /// </summary>
    private static Texture2D LoadTextureFromEmbedded(string assetName)
    {
        if (EmbeddedTextureCache.TryGetValue(assetName, out Texture2D cached) && cached != null)
            return cached;

        try
        {
            Assembly assembly = Assembly.GetExecutingAssembly();
            string resourceName = assembly.GetManifestResourceNames().FirstOrDefault(x => x.EndsWith(assetName));
            if (resourceName == null)
            {
                Instance?.Logger.LogWarning("[ValheimRaces] Textura embutida '" + assetName + "' não encontrada na DLL.");
                return null;
            }

            using (Stream stream = assembly.GetManifestResourceStream(resourceName))
            {
                if (stream == null)
                {
                    Instance?.Logger.LogWarning("[ValheimRaces] Stream da textura '" + assetName + "' nulo.");
                    return null;
                }

                byte[] bytes;
                using (MemoryStream memory = new MemoryStream())
                {
                    stream.CopyTo(memory);
                    bytes = memory.ToArray();
                }

                // Decoding goes through DecodePngToTexture. A null result is returned without
                // caching.
                Texture2D texture = DecodePngToTexture(bytes, assetName);
                if (texture == null) return null;

                // Bilinear filtering and clamped wrapping are set once, before the texture enters
                // the cache.
                texture.filterMode = FilterMode.Bilinear;
                texture.wrapMode = TextureWrapMode.Clamp;
                EmbeddedTextureCache[assetName] = texture;
                return texture;
            }
        }
        catch (Exception ex)
        {
            Instance?.Logger.LogError(string.Format("[ValheimRaces] Erro ao carregar textura '{0}': {1}", assetName, ex));
            return null;
        }
    }

    /// <summary>
    /// Public entry point for the same cached loader.
    /// </summary>
    public static Texture2D LoadTextureFromEmbeddedPublic(string assetName) => LoadTextureFromEmbedded(assetName);

    /// <summary>
    /// Decodes the bytes with System.Drawing.Bitmap, so any format it can read will work. Pixels
    /// are locked as 32-bit ARGB and copied into a Color32 array. Bitmap rows run top-down, so they
    /// are flipped to the bottom-first order that Texture2D.SetPixels32 expects. Any failure logs a
    /// warning and returns null.
    /// </summary>
    private static Texture2D DecodePngToTexture(byte[] pngBytes, string assetName)
    {
        try
        {
            using (MemoryStream memory = new MemoryStream(pngBytes))
            using (System.Drawing.Bitmap bitmap = new System.Drawing.Bitmap(memory))
            {
                int width = bitmap.Width;
                int height = bitmap.Height;
                System.Drawing.Imaging.BitmapData data = bitmap.LockBits(
                    new System.Drawing.Rectangle(0, 0, width, height),
                    System.Drawing.Imaging.ImageLockMode.ReadOnly,
                    System.Drawing.Imaging.PixelFormat.Format32bppArgb);
                try
                {
                    // Row starts are computed from Stride rather than width times 4, so any
                    // padding at the end of a row is skipped.
                    byte[] raw = new byte[data.Stride * height];
                    Marshal.Copy(data.Scan0, raw, 0, raw.Length);

                    Color32[] pixels = new Color32[width * height];
                    for (int row = 0; row < height; row++)
                    {
                        int srcRow = row * data.Stride;
                        // Vertical flip. Example: with height 4, source row 0 (the top of the
                        // image) goes to destination row 3, starting at index 3 × width.
                        int dstRow = (height - 1 - row) * width;
                        for (int col = 0; col < width; col++)
                        {
                            int i = srcRow + col * 4;
                            // In memory, Format32bppArgb stores each pixel as blue, green, red,
                            // alpha. Raw bytes 10, 20, 30, 255 become Color32(30, 20, 10, 255).
                            byte blue = raw[i];
                            byte green = raw[i + 1];
                            byte red = raw[i + 2];
                            byte alpha = raw[i + 3];
                            pixels[dstRow + col] = new Color32(red, green, blue, alpha);
                        }
                    }

                    Texture2D texture = new Texture2D(width, height, TextureFormat.RGBA32, false);
                    texture.SetPixels32(pixels);
                    // Uploads without mipmaps and marks the texture no longer readable. The CPU
                    // copy is released, so the texture can't be read or written from script
                    // afterward.
                    texture.Apply(false, true);
                    return texture;
                }
                finally
                {
                    // Unlocking in finally releases the locked bits even if the copy throws.
                    bitmap.UnlockBits(data);
                }
            }
        }
        catch (Exception ex)
        {
            Instance?.Logger.LogWarning("[ValheimRaces] Falha ao decodificar PNG '" + assetName + "' via System.Drawing: " + ex.Message);
            return null;
        }
    }

    /// <summary>
    /// False for a blank id, an unregistered race, or a race switched off through its synced Usar
    /// setting.
    /// </summary>
    private static bool IsRaceEnabled(string race)
    {
        return !string.IsNullOrWhiteSpace(race) && Races.TryGetValue(race, out RaceConfig cfg) && cfg.Enabled.Value;
    }

    /// <summary>
    /// The skin counts as forced only when the parsed color has all three components at or above
    /// zero. The InvalidColor fallback is used for strings that can't be parsed. The hair check
    /// below works the same way.
    /// </summary>
    private static bool RaceUsesForcedSkin(string race)
    {
        if (string.IsNullOrWhiteSpace(race) || !Races.TryGetValue(race, out RaceConfig cfg)) return false;
        Vector3 color = ParseColorConfig(cfg.SkinColor, InvalidColor);
        return color.x >= 0f && color.y >= 0f && color.z >= 0f;
    }

    private static bool RaceUsesForcedHair(string race)
    {
        if (string.IsNullOrWhiteSpace(race) || !Races.TryGetValue(race, out RaceConfig cfg)) return false;
        Vector3 color = ParseColorConfig(cfg.HairColor, InvalidColor);
        return color.x >= 0f && color.y >= 0f && color.z >= 0f;
    }

    /// <summary>
    /// An unregistered race yields InvalidColor.
    /// </summary>
    private static Vector3 GetRaceHairColor(string race)
    {
        return Races.TryGetValue(race, out RaceConfig cfg) ? ParseColorConfig(cfg.HairColor, InvalidColor) : InvalidColor;
    }

    /// <summary>
    /// An unregistered race gets HumanScale, and the scale string is parsed with HumanScale as its
    /// fallback. Example: Dvergar's "0.8,0.8,0.8".
    /// </summary>
    private static Vector3 GetRaceScale(string race)
    {
        return Races.TryGetValue(race, out RaceConfig cfg) ? ParseVector(cfg.Scale, HumanScale) : HumanScale;
    }

    /// <summary>
    /// Unlike hair, an unregistered race falls back to Vector3.one here, not to InvalidColor.
    /// </summary>
    private static Vector3 GetRaceSkinColor(string race)
    {
        return Races.TryGetValue(race, out RaceConfig cfg) ? ParseColorConfig(cfg.SkinColor, Vector3.one) : Vector3.one;
    }

    /// <summary>
    /// These bounds are fixed in code, not taken from config. Dark elves get 0.38, Valhalla Knights
    /// and Æsir 0.48, and every other race 0.55.
    /// </summary>
    private static float GetRaceMinSkinBrightness(string race)
    {
        if (race == RaceDarkElf) return 0.38f;
        if (race == RaceValhallaKnight || race == RaceAesir) return 0.48f;
        return 0.55f;
    }

    /// <summary>
    /// Matching upper bounds: dark elves 0.85, Valhalla Knights and Æsir 0.58, and every other race
    /// 1.
    /// </summary>
    private static float GetRaceMaxSkinBrightness(string race)
    {
        if (race == RaceDarkElf) return 0.85f;
        if (race == RaceValhallaKnight || race == RaceAesir) return 0.58f;
        return 1f;
    }
}
