/*
 * Keeps each player's race, devotion, lock flag, evolution progress and ear and skin colors in the
 * player's ZDO, with NetworkRaces (keyed by player ID) as a cache that GetRace fills from the ZDO
 * on a miss. SetRace, AdminSetRace, ResetRace and AdminResetRace follow one pattern: read the old
 * race, clear devotion on a change, reset helmet and skin, drop the per-player visual caches, then
 * write cache and ZDO, save locally for the local player and broadcast. The color helpers parse
 * config strings and mix a race's hue with the player's own brightness. A font lookup with a
 * per-name cache closes the file.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Linq;
using System.IO;
using UnityEngine;
using HarmonyLib;

public partial class ValheimRacesPlugin : BaseUnityPlugin
{
    /// <summary>
    /// Takes hue and saturation from the race color and only the brightness (HSV value) from the
    /// source, clamped to the range. Example: race (0.2,0.6,0.2) gives H=1/3, S=0.667; source skin
    /// (0.8,0.65,0.55) gives V=0.8, which lies in 0.55..1, so the result is (0.267,0.8,0.267).
    /// </summary>
    private static Vector3 BlendRaceHueWithBrightness(Vector3 raceColorVec, Vector3 brightnessSourceVec, float minBrightness = 0.55f, float maxBrightness = 1.0f)
    {
        // Components are clamped to 0..1 first, so negative or oversized config values cannot
        // reach the HSV conversion.
        Color raceColor = new Color(Mathf.Clamp01(raceColorVec.x), Mathf.Clamp01(raceColorVec.y), Mathf.Clamp01(raceColorVec.z));
        Color brightnessSource = new Color(Mathf.Clamp01(brightnessSourceVec.x), Mathf.Clamp01(brightnessSourceVec.y), Mathf.Clamp01(brightnessSourceVec.z));
        float h, s;
        Color.RGBToHSV(raceColor, out h, out s, out _);
        Color.RGBToHSV(brightnessSource, out _, out _, out var v);
        // A source with V=0.3 is raised to 0.55 by default, so a dark skin never makes the race
        // color near black.
        v = Mathf.Clamp(v, minBrightness, maxBrightness);
        Color result = Color.HSVToRGB(h, s, v);

        return new Vector3(result.r, result.g, result.b);
    }
    /// <summary>
    /// Expects "x, y, z" parsed with the invariant culture, so a dot is the decimal separator
    /// whatever the machine's locale. Example: "1, 0.5, 0" gives (1,0.5,0); "1,0.5" or "1,a,0"
    /// gives the fallback, the second through the catch.
    /// </summary>
    private static Vector3 ParseVector(string value, Vector3 fallback)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(value)) return fallback;
            string[] parts = value.Split(',');

            if (parts.Length != 3) return fallback;

            return new Vector3(
                float.Parse(parts[0].Trim(), System.Globalization.CultureInfo.InvariantCulture),
                float.Parse(parts[1].Trim(), System.Globalization.CultureInfo.InvariantCulture),
                float.Parse(parts[2].Trim(), System.Globalization.CultureInfo.InvariantCulture)
            );
        }
        catch
        {
            return fallback;
        }
    }

    private static Vector3 ParseColorConfig(string value, Vector3 fallback)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(value)) return fallback;
            value = value.Trim();

            // These sentinels return InvalidColor instead of the fallback, so a config can switch
            // a color off explicitly. A blank value means "use the default", not "off". The word
            // forms ignore case; "-1" and "-1,-1,-1" must match exactly after trimming.
            if (value == "-1" || value.Equals("none", StringComparison.OrdinalIgnoreCase) || value.Equals("nao", StringComparison.OrdinalIgnoreCase) || value.Equals("não", StringComparison.OrdinalIgnoreCase) || value == "-1,-1,-1") return InvalidColor;

            // Hex colors go through Unity's ColorUtility; alpha is dropped and an unreadable hex
            // yields the fallback.
            if (value.StartsWith("#"))
            {
                if (ColorUtility.TryParseHtmlString(value, out Color c)) return new Vector3(c.r, c.g, c.b);
                return fallback;
            }

            return ParseVector(value, fallback);
        }
        catch
        {
            return fallback;
        }
    }

    /// <summary>
    /// Returns the key of the first enabled race whose SecretCode equals the text exactly,
    /// case-sensitive. The order is whatever order Races enumerates in. Null means no match or
    /// blank input.
    /// </summary>
    private static string GetRaceFromSecretCode(string text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;

        foreach (var kv in Races)
        {
            RaceConfig cfg = kv.Value;

            if (cfg == null || cfg.SecretCode == null || !cfg.Enabled.Value) continue;

            if (text.Equals(cfg.SecretCode, StringComparison.Ordinal)) return kv.Key;
        }

        return null;
    }

    /// <summary>
    /// The configurable name text wins. Otherwise the race's DisplayName is used, and an unknown
    /// key is returned unchanged.
    /// </summary>
    public string GetRaceName(string race)
    {
        ConfigEntry<string> entry;

        if (RaceNameTexts.TryGetValue(race, out entry) && entry != null)
            return entry.Value;

        RaceConfig cfg;
        return Races.TryGetValue(race, out cfg) ? cfg.DisplayName : race;
    }

    /// <summary>
    /// Progress lives in the player's ZDO. A missing view or ZDO, or any exception, reads as 0.
    /// </summary>
    private static float GetEvolutionProgress(Player p)
    {
        if (p == null) return 0f;
        try
        {
            ZNetView zv = GetCachedZNetView(p);
            if (zv == null || zv.GetZDO() == null) return 0f;
            return zv.GetZDO().GetFloat(ZdoEvoProgressKey, 0f);
        }
        catch { return 0f; }
    }

    private static void SetEvolutionProgress(Player p, float value)
    {
        if (p == null) return;
        try
        {
            ZNetView zv = GetCachedZNetView(p);
            if (zv == null || zv.GetZDO() == null) return;
            zv.GetZDO().Set(ZdoEvoProgressKey, value);
        }
        catch { }
    }

    /// <summary>
    /// Runs only for the local player, with racial abilities on, and for a race that has an
    /// EvolvesTo target and a positive threshold. Negative amounts are allowed and lower the
    /// progress.
    /// </summary>
    private static void AddEvolutionProgress(Player p, string race, float amount)
    {
        if (p == null || p != Player.m_localPlayer) return;
        if (amount == 0f || string.IsNullOrWhiteSpace(race)) return;
        if (!RacialAbilitiesEnabled.Value) return;

        if (!Races.TryGetValue(race, out RaceConfig cfg)) return;
        if (string.IsNullOrWhiteSpace(cfg.EvolvesTo) || cfg.EvolutionThreshold <= 0f) return;

        float progress = GetEvolutionProgress(p) + amount;
        // The sum is stored before the threshold check, so progress keeps building between calls
        // that do not evolve.
        SetEvolutionProgress(p, progress);

        // Example: threshold 100, stored 95, amount 10 gives 105, which evolves the player and
        // resets progress to 0.
        if (progress < cfg.EvolutionThreshold) return;

        string newRace = cfg.EvolvesTo;
        // If the target race is disabled, progress stays above the threshold, and the check
        // repeats on every later gain.
        if (!IsRaceEnabled(newRace)) return;

        SetEvolutionProgress(p, 0f);
        p.Message(MessageHud.MessageType.Center, Text_VoceEvoluiu.Value, 0, null);
        TransformLocalPlayerToRace(newRace);
    }

    /// <summary>
    /// Toggles only renderers named exactly "body" or containing "hair" or "beard". The root
    /// comparison below means root must be the top of its own hierarchy, or nothing matches.
    /// </summary>
    private static void SetVanillaBodyRenderersVisible(Transform root, bool visible)
    {
        if (root == null) return;

        foreach (SkinnedMeshRenderer smr in root.GetComponentsInChildren<SkinnedMeshRenderer>(true))
        {
            if (smr == null || smr.transform.parent == null) { 
                continue;
            }
            if (smr.transform.root != root) { 
                continue;
            }
            // Skips meshes that belong to the mod's attached ears, horns, tusks, eyes or knight
            // body, so hiding the body does not hide them.
            if (IsDescendantOfOwnAccessory(smr.transform, root)) { 
                continue;
            }

            string n = smr.gameObject.name.ToLowerInvariant();
            if (n == "body" || n.Contains("hair") || n.Contains("beard"))
                smr.enabled = visible;
        }
    }

    /// <summary>
    /// Walks from t itself up to, but not including, root. Example: a mesh under "Ears/Mesh"
    /// returns true because its parent is named "ears".
    /// </summary>
    private static bool IsDescendantOfOwnAccessory(Transform t, Transform root)
    {
        for (Transform cur = t; cur != null && cur != root; cur = cur.parent)
        {
            string n = cur.name.ToLowerInvariant();
            if (n == "ears" || n == "orcears" || n == "horn" || n == "orctusk" ||
                n.Contains("higheleyes") ||
                n.Contains("valhallaknightbody")) return true;
        }
        return false;
    }

    private Vector3 GetCurrentHairVector(Player p)
    {
        if (p == null) return Vector3.one;
        VisEquipment ve = p.GetComponent<VisEquipment>();
        if (ve == null) return Vector3.one;

        try
        {
            // Read by reflection with public and non-public flags, so the private field is
            // reachable. White (1,1,1) comes back when the field is missing or not a Vector3.
            FieldInfo f = typeof(VisEquipment).GetField("m_hairColor", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (f != null)
            {
                object v = f.GetValue(ve);
                if (v is Vector3) return (Vector3)v;
            }
        }
        catch { }

        return Vector3.one;
    }

    /// <summary>
    /// Null becomes "", which is how a race is cleared. Every write also stamps the current data
    /// version.
    /// </summary>
    private static void ForceSetZdoRace(Player player, string race)
    {
        if (player == null) return;

        try
        {
            ZNetView zv = GetCachedZNetView(player);
            if (zv == null || zv.GetZDO() == null) return;
            zv.GetZDO().Set(ZdoRaceKey, race ?? "");
            zv.GetZDO().Set(ZdoRaceVersionKey, CurrentRaceDataVersion);
        }
        catch { }
    }

    /// <summary>
    /// The ear color is always written. The skin color is written only for races that force a skin
    /// color; other races leave any older skin entry in place.
    /// </summary>
    private static void ForceSetRaceVisualZdo(Player player, string race)
    {
        if (player == null || string.IsNullOrWhiteSpace(race)) return;
        ForceSetZdoVector(player, ZdoEarColorKey, GetCalculatedRaceEarColor(player, race));
        if (RaceUsesForcedSkin(race)) ForceSetZdoVector(player, ZdoSkinColorKey, GetRaceSkinColor(race));
    }

    /// <summary>
    /// The ZDO holds the vector as three floats under key_x, key_y and key_z; GetZdoVector reads
    /// the same three names.
    /// </summary>
    private static void ForceSetZdoVector(Player player, string key, Vector3 value)
    {
        if (player == null || string.IsNullOrWhiteSpace(key)) return;

        try
        {
            ZNetView zv = GetCachedZNetView(player);
            if (zv == null || zv.GetZDO() == null) return;
            zv.GetZDO().Set(key + "_x", value.x);
            zv.GetZDO().Set(key + "_y", value.y);
            zv.GetZDO().Set(key + "_z", value.z);
        }
        catch { }
    }

    private static string GetZdoRace(Player player)
    {
        if (player == null) return "";

        try
        {
            ZNetView zv = GetCachedZNetView(player);
            if (zv == null || zv.GetZDO() == null) return "";
            ZDO zdo = zv.GetZDO();
            string r = zdo.GetString(ZdoRaceKey, "");
            if (string.IsNullOrWhiteSpace(r)) return "";

            int version = zdo.GetInt(ZdoRaceVersionKey, 0);
            // An older version stamp is only overwritten; the stored race string is returned as it
            // is.
            if (version != CurrentRaceDataVersion)
            {
                zdo.Set(ZdoRaceVersionKey, CurrentRaceDataVersion);
            }

            return r;
        }
        catch { return ""; }
    }

    private static void SetZdoLocked(Player player, bool locked)
    {
        if (player == null) return;

        try
        {
            ZNetView zv = GetCachedZNetView(player);
            if (zv == null || zv.GetZDO() == null) return;
            zv.GetZDO().Set(ZdoLockedKey, locked);
        }
        catch { }
    }

    private static bool GetZdoLocked(Player player)
    {
        if (player == null) return false;

        try
        {
            ZNetView zv = GetCachedZNetView(player);
            if (zv == null || zv.GetZDO() == null) return false;
            return zv.GetZDO().GetBool(ZdoLockedKey, false);
        }
        catch { return false; }
    }

    /// <summary>
    /// Each component falls back on its own. Example: with only key_x stored as 0.4 and fallback
    /// (1,1,1), the result is (0.4,1,1).
    /// </summary>
    private static Vector3 GetZdoVector(Player player, string key, Vector3 fallback)
    {
        if (player == null || string.IsNullOrWhiteSpace(key)) return fallback;

        try
        {
            ZNetView zv = GetCachedZNetView(player);
            if (zv == null || zv.GetZDO() == null) return fallback;
            float x = zv.GetZDO().GetFloat(key + "_x", fallback.x);
            float y = zv.GetZDO().GetFloat(key + "_y", fallback.y);
            float z = zv.GetZDO().GetFloat(key + "_z", fallback.z);
            return new Vector3(x, y, z);
        }
        catch { return fallback; }
    }
    /// <summary>
    /// Only adds or overwrites cache entries from nonblank ZDO races. A player whose ZDO race is
    /// blank keeps any cached race, and players with ID 0 are skipped.
    /// </summary>
    private void ReconcileNetworkRacesWithZdo()
    {
        foreach (Player p in Player.GetAllPlayers())
        {
            if (p == null) continue;

            long id = GetPlayerIdLong(p);
            if (id == 0L) continue;

            string zdoRace = GetZdoRace(p);
            if (string.IsNullOrWhiteSpace(zdoRace)) continue;

            string networkRace;
            if (!NetworkRaces.TryGetValue(id, out networkRace) || networkRace != zdoRace)
                NetworkRaces[id] = zdoRace;
        }
    }

    private static string GetDevotion(Player player)
    {
        if (player == null) return "";
        try
        {
            ZNetView zv = GetCachedZNetView(player);
            if (zv == null || zv.GetZDO() == null) return "";
            return zv.GetZDO().GetString(ZdoDevotionKey, "");
        }
        catch { return ""; }
    }

    private static bool HasDevotion(Player player)
    {
        return !string.IsNullOrWhiteSpace(GetDevotion(player));
    }

    /// <summary>
    /// The local saved copy is cleared for the local player even when the ZDO write failed or there
    /// was no ZDO.
    /// </summary>
    private static void ClearDevotion(Player player)
    {
        if (player == null) return;
        try
        {
            ZNetView zv = GetCachedZNetView(player);
            if (zv != null && zv.GetZDO() != null) zv.GetZDO().Set(ZdoDevotionKey, "");
        }
        catch { }

        if (player == Player.m_localPlayer) ClearLocalSavedDevotion();
    }

    /// <summary>
    /// Fails while a devotion is already set, so a player must go through ClearDevotion before
    /// choosing another god.
    /// </summary>
    private static bool SetDevotion(Player player, string god)
    {
        if (player == null || string.IsNullOrWhiteSpace(god)) return false;
        if (HasDevotion(player)) return false;

        try
        {
            ZNetView zv = GetCachedZNetView(player);
            if (zv == null || zv.GetZDO() == null) return false;
            zv.GetZDO().Set(ZdoDevotionKey, god);
            return true;
        }
        catch { return false; }
    }

    /// <summary>
    /// The devotion value is a race key. For a known but disabled race this returns false while cfg
    /// is still set.
    /// </summary>
    private static bool TryGetDevotionConfig(Player player, out RaceConfig cfg)
    {
        cfg = null;

        string god = GetDevotion(player);
        if (string.IsNullOrWhiteSpace(god)) return false;

        return Races.TryGetValue(god, out cfg) && cfg.Enabled.Value;
    }

    public static bool HasDevotionPublic(Player player)
    {
        return HasDevotion(player);
    }

    /// <summary>
    /// Only the Aesir and Vanir keys qualify. A null DevotionEnabled counts as enabled. Visuals,
    /// status effect and effect follow only after the ZDO write succeeds, and SetDevotion already
    /// refuses a player who is devoted.
    /// </summary>
    public static bool TryBecomeChampionPublic(Player player, string god)
    {
        if (player == null || Instance == null) return false;
        if (DevotionEnabled != null && !DevotionEnabled.Value) return false;
        if (god != RaceAesir && god != RaceVanir) return false;

        RaceConfig cfg;
        if (!Races.TryGetValue(god, out cfg) || !cfg.Enabled.Value) return false;
        if (!SetDevotion(player, god)) return false;

        if (player == Player.m_localPlayer) SaveLocalDevotion(god);

        Instance.ApplyRaceWithDelays(player);
        UpdateRaceStatusEffect(player, GetRace(player));
        PlayChampionEffect(player);
        return true;
    }

    /// <summary>
    /// Looks through inactive children as well, for either Unity's AudioSource or the game's ZSFX.
    /// </summary>
    private static bool HasSound(GameObject prefab)
    {
        return prefab != null &&
               (prefab.GetComponentInChildren<AudioSource>(true) != null ||
                prefab.GetComponentInChildren<ZSFX>(true) != null);
    }

    /// <summary>
    /// The new list holds the same EffectData objects without the sounding ones. Null means nothing
    /// silent remained, which the caller treats as "use the fallback".
    /// </summary>
    private static EffectList SilentCopy(EffectList source)
    {
        List<EffectList.EffectData> effects = new List<EffectList.EffectData>();

        foreach (EffectList.EffectData effect in source.m_effectPrefabs)
            if (effect != null && effect.m_prefab != null && !HasSound(effect.m_prefab))
                effects.Add(effect);

        return effects.Count > 0 ? new EffectList { m_effectPrefabs = effects.ToArray() } : null;
    }

    private static void PlayChampionEffect(Player player)
    {
        if (player == null || IsHeadless()) return;

        try
        {
            // The search flag is set before searching, so once ObjectDB exists the search runs
            // only once, even when it finds nothing.
            if (!_championEffectsSearched && ObjectDB.instance != null)
            {
                _championEffectsSearched = true;
                StatusEffect best = null;

                foreach (StatusEffect s in ObjectDB.instance.m_StatusEffects)
                {
                    if (s == null || s.m_startEffects == null || s.m_startEffects.m_effectPrefabs == null || s.m_startEffects.m_effectPrefabs.Length == 0) continue;

                    string n = s.name.ToLowerInvariant();
                    if (!n.Contains("stamina") || (!n.Contains("potion") && !n.Contains("mead"))) continue;

                    // The first stamina potion or mead is taken, then any later name with "medium"
                    // or "minor" replaces it. Example: "mead_stamina_minor" then
                    // "potion_stamina_medium" leaves the second.
                    if (best == null || n.Contains("medium") || n.Contains("minor")) best = s;
                }

                if (best != null)
                    _championEffects = SilentCopy(best.m_startEffects);
            }

            if (_championEffects != null)
            {
                // Parented to the player's transform so the effect moves with them.
                _championEffects.Create(player.transform.position, player.transform.rotation, player.transform, 1f);
            }
            else if (ZNetScene.instance != null)
            {
                GameObject fxPrefab = ZNetScene.instance.GetPrefab("vfx_spawn_large");
                // The spawn effect is used only if it carries no sound, in line with the silent
                // copy above.
                if (fxPrefab != null && !HasSound(fxPrefab))
                    UnityEngine.Object.Instantiate(fxPrefab, player.transform.position, player.transform.rotation);
            }
        }
        catch (Exception ex)
        {
            Instance?.Logger.LogWarning("Falha no efeito de Campeão: " + ex.Message);
        }
    }

    /// <summary>
    /// Example: race scale (1.1,1.1,1.1) with a devotion bonus of 1.05 gives (1.155,1.155,1.155). A
    /// null bonus entry multiplies by 1.
    /// </summary>
    private static Vector3 GetFinalScale(Player player, string race)
    {
        Vector3 baseScale = GetRaceScale(race);
        if (!HasDevotion(player)) return baseScale;

        float mult = DevotionScaleBonus != null ? DevotionScaleBonus.Value : 1f;
        return baseScale * mult;
    }

    /// <summary>
    /// The cache wins. On a miss the ZDO is read and cached when nonblank, and a player ID of 0
    /// always gives "".
    /// </summary>
    private static string GetRace(Player player)
    {
        if (player == null) return "";

        long id = GetPlayerIdLong(player);
        if (id == 0L) return "";

        string r;
        if (NetworkRaces.TryGetValue(id, out r) && !string.IsNullOrWhiteSpace(r)) return r;

        string zdoRace = GetZdoRace(player);
        if (!string.IsNullOrWhiteSpace(zdoRace)) NetworkRaces[id] = zdoRace;
        return zdoRace;
    }

    private bool SetRace(Player player, string race, bool lockPlayer, bool broadcast)
    {
        if (player == null || !IsRaceEnabled(race)) return false;

        string oldRace = GetRace(player);
        // Devotion is cleared only on a real change away from a nonblank race, so setting the same
        // race again keeps it.
        if (!string.IsNullOrWhiteSpace(oldRace) && oldRace != race) ClearDevotion(player);

        InvalidateHeadCache(player);
        long playerId = GetPlayerIdLong(player);
        string visualKey = GetVisualKey(player);

        if (!IsHeadless())
        {
            // The flag is saved and restored in finally, so an exception or a nested call leaves
            // it as it was.
            bool oldApplying = IsApplyingRace;
            IsApplyingRace = true;
            try { ResetHelmet(player); ResetSkin(player); }
            finally { IsApplyingRace = oldApplying; }
        }

        CleanPlayerVisualCaches(playerId, visualKey);
        SetEvolutionProgress(player, 0f);

        if (playerId != 0L) NetworkRaces[playerId] = race;
        // Runs after CleanPlayerVisualCaches has dropped the old original-skin entry, so the
        // original skin is captured again from the skin that was just reset.
        if (RaceUsesForcedSkin(race)) CacheOriginalSkinIfNeeded(player);

        ForceSetZdoRace(player, race);
        ForceSetRaceVisualZdo(player, race);
        // The local save keeps an existing lock even when this call does not lock. The ZDO lock
        // below is only ever set, never cleared, here.
        if (player == Player.m_localPlayer) SaveLocalRace(race, lockPlayer || IsPlayerLocked(player));
        if (broadcast) BroadcastRace(player, race, oldRace);
        if (lockPlayer) SetZdoLocked(player, true);
        return true;
    }

    /// <summary>
    /// Unlike SetRace, this blanks LastAppliedRace and removes the cache entry before the visual
    /// reset. It keeps the current lock, always broadcasts, and then applies visuals, refills
    /// vitals and plays the effect and emote itself.
    /// </summary>
    private void AdminSetRace(Player target, string race)
    {
        if (target == null || !IsRaceEnabled(race)) return;

        string oldRace = GetRace(target);
        if (!string.IsNullOrWhiteSpace(oldRace) && oldRace != race) ClearDevotion(target);

        long playerId = GetPlayerIdLong(target);
        string visualKey = GetVisualKey(target);

        SetEvolutionProgress(target, 0f);
        InvalidateHeadCache(target);
        if (playerId != 0L) NetworkRaces.Remove(playerId);
        if (!string.IsNullOrWhiteSpace(visualKey)) LastAppliedRace[visualKey] = "";

        if (!IsHeadless())
        {
            bool oldApplying = IsApplyingRace;
            IsApplyingRace = true;
            try { ResetHelmet(target); ResetSkin(target); }
            finally { IsApplyingRace = oldApplying; }
        }

        CleanPlayerVisualCaches(playerId, visualKey);
        if (playerId != 0L) NetworkRaces[playerId] = race;

        ForceSetZdoRace(target, race);
        ForceSetRaceVisualZdo(target, race);
        if (target == Player.m_localPlayer) SaveLocalRace(race, IsPlayerLocked(target));
        BroadcastRace(target, race, oldRace);
        ApplyRaceWithDelays(target);
        TopOffVitals(target);
        if (!IsHeadless()) SpawnEffect(target);
        if (target == Player.m_localPlayer) PlayTransformEmote();
    }

    private void AdminResetRace(Player target)
    {
        if (target == null) return;

        // Every step has its own try, so one failure does not stop the rest of the reset. Unlike
        // ResetRace, it leaves the lock flag and the locally saved race alone and does not
        // broadcast.
        try { ClearDevotion(target); } catch { }

        long playerId = GetPlayerIdLong(target);
        string visualKey = GetVisualKey(target);

        try { SetEvolutionProgress(target, 0f); } catch { }

        if (playerId != 0L) NetworkRaces.Remove(playerId);
        if (!string.IsNullOrWhiteSpace(visualKey)) LastAppliedRace[visualKey] = "";

        try { InvalidateHeadCache(target); } catch { }

        int instId = target.GetInstanceID();
        // The per-instance generation counter is bumped only when an entry already exists.
        if (ApplyRaceCoroutineGeneration.ContainsKey(instId)) ApplyRaceCoroutineGeneration[instId]++;

        try { ForceSetZdoRace(target, ""); } catch { }
        try { ForceSetZdoVector(target, ZdoEarColorKey, InvalidColor); } catch { }
        try { ForceSetZdoVector(target, ZdoSkinColorKey, InvalidColor); } catch { }

        if (target == Player.m_localPlayer) lastBroadcastRace = null;

        if (!IsHeadless())
        {
            try { ResetHelmet(target); } catch { }
            try { ResetSkin(target); } catch { }
        }

        try { CleanPlayerVisualCaches(playerId, visualKey); } catch { }
        try { ApplyScale(target, HumanScale); } catch { }

        if (!IsHeadless())
        {
            try
            {
                // The head is found first; ears and horn are searched from the player root, eyes
                // and tusks from the head.
                Transform head = FindHead(target.transform, 0);
                RemoveHeadAttachmentDirect(target.transform, "Ears");
                RemoveHeadAttachmentDirect(target.transform, "OrcEars");
                RemoveHeadAttachmentDirect(head, "HighElfEyes");
                RemoveHeadAttachmentDirect(head, "OrcTuskUpper");
                RemoveHeadAttachmentDirect(head, "OrcTuskLower");
                RemoveHeadAttachmentDirect(target.transform, "Horn");
            }
            catch { }

            try { RemovePlayerAttachment(target, "JotunFreeze"); } catch { }
        }

        try { ApplyRaceWithDelays(target); } catch { }
        if (!IsHeadless()) {
            try { UpdateRaceStatusEffect(target, ""); } catch { }
        }
    }

    /// <summary>
    /// The full reset: it also unlocks, clears the local save, removes the aura and, when asked,
    /// broadcasts an empty race with an empty old race.
    /// </summary>
    private void ResetRace(Player player, bool broadcast)
    {
        if (player == null) return;

        ClearDevotion(player);
        long playerId = GetPlayerIdLong(player);
        string visualKey = GetVisualKey(player);

        SetEvolutionProgress(player, 0f);
        if (playerId != 0L) NetworkRaces.Remove(playerId);
        if (!string.IsNullOrWhiteSpace(visualKey)) LastAppliedRace[visualKey] = "";

        InvalidateHeadCache(player);

        int instId = player.GetInstanceID();
        if (ApplyRaceCoroutineGeneration.ContainsKey(instId)) ApplyRaceCoroutineGeneration[instId]++;

        ForceSetZdoRace(player, "");
        SetZdoLocked(player, false);
        ForceSetZdoVector(player, ZdoEarColorKey, InvalidColor);
        ForceSetZdoVector(player, ZdoSkinColorKey, InvalidColor);

        if (player == Player.m_localPlayer)
        {
            ClearLocalSavedRace();
            lastBroadcastRace = null;
        }

        if (!IsHeadless())
        {
            ResetHelmet(player);
            ResetSkin(player);
        }
        CleanPlayerVisualCaches(playerId, visualKey);
        ApplyScale(player, HumanScale);

        if (!IsHeadless())
        {
            Transform head = FindHead(player.transform, 0);

            RemoveHeadAttachmentDirect(player.transform, "Ears");
            RemoveHeadAttachmentDirect(player.transform, "OrcEars");
            RemoveHeadAttachmentDirect(head, "HighElfEyes");
            RemoveHeadAttachmentDirect(head, "OrcTuskUpper");
            RemoveHeadAttachmentDirect(head, "OrcTuskLower");
            RemoveHeadAttachmentDirect(player.transform, "Horn");
            RemovePlayerAttachment(player, "JotunFreeze");
            RemoveConstantAura(player);
        }

        ApplyRaceWithDelays(player);
        if (!IsHeadless()) {
            UpdateRaceStatusEffect(player, "");
        }
        if (broadcast) BroadcastRace(player, "", "");
    }

    /// <summary>
    /// Cache entries may be keyed by visual key or by the player ID as text (ID 12345 gives
    /// "12345"), so both forms are removed.
    /// </summary>
    private static void CleanPlayerVisualCaches(long playerId, string visualKey)
    {
        if (!string.IsNullOrWhiteSpace(visualKey))
        {
            OriginalSkinColors.Remove(visualKey);
            LastSkinRefreshRequest.Remove(visualKey);
        }
        if (playerId != 0L)
        {
            string idKey = playerId.ToString();
            OriginalSkinColors.Remove(idKey);
            LastSkinRefreshRequest.Remove(idKey);
        }
    }

    /// <summary>
    /// The locally saved lock counts only for the local player and only when not connected to a
    /// remote server; there, only the ZDO flag decides.
    /// </summary>
    private static bool IsPlayerLocked(Player player)
    {
        if (player == null) return false;
        if (GetZdoLocked(player)) return true;
        if (player == Player.m_localPlayer && !IsClientConnectedToRemoteServer() && HasSavedLocalRaceLocked()) return true;
        return false;
    }

    /// <summary>
    /// Priority: configured ear color, then the ear color stored in the ZDO, then the blended skin
    /// for forced-skin races, then current skin, white without Instance. A negative x marks "no
    /// color" throughout.
    /// </summary>
    private static Vector3 GetRaceEarColor(Player p, string race)
    {
        RaceConfig cfg;
        if (!string.IsNullOrWhiteSpace(race) && Races.TryGetValue(race, out cfg))
        {
            Vector3 configuredColor = ParseColorConfig(cfg.EarColor, InvalidColor);
            if (configuredColor.x >= 0f)
            {
                // An ear color equal to the raw race skin color is replaced with the blended body
                // skin, so ears match the body after blending.
                if (RaceUsesForcedSkin(race) && configuredColor == GetRaceSkinColor(race)) {
                    return GetNetworkSkinColor(p, race);
                }
                return configuredColor;
            }
        }

        Vector3 assigned = GetZdoVector(p, ZdoEarColorKey, InvalidColor);
        if (assigned.x >= 0f) return assigned;

        if (RaceUsesForcedSkin(race)) return GetNetworkSkinColor(p, race);

        return Instance != null ? Instance.GetCurrentSkinVector(p) : Vector3.one;
    }

    /// <summary>
    /// The same order without the ZDO step. This is the value ForceSetRaceVisualZdo stores, so the
    /// stored ear color never feeds back into itself.
    /// </summary>
    private static Vector3 GetCalculatedRaceEarColor(Player p, string race)
    {
        RaceConfig cfg;
        if (!string.IsNullOrWhiteSpace(race) && Races.TryGetValue(race, out cfg))
        {
            Vector3 configuredColor = ParseColorConfig(cfg.EarColor, InvalidColor);
            if (configuredColor.x >= 0f)
            {
                if (RaceUsesForcedSkin(race) && configuredColor == GetRaceSkinColor(race)) {
                    return GetNetworkSkinColor(p, race);
                }
                return configuredColor;
            }
        }

        if (RaceUsesForcedSkin(race)) return GetNetworkSkinColor(p, race);
        return Instance != null ? Instance.GetCurrentSkinVector(p) : Vector3.one;
    }

    /// <summary>
    /// Brightness comes from the cached original skin first, then from the skin vector in the ZDO,
    /// and otherwise the unblended race color is returned. White is returned for races without
    /// forced skin.
    /// </summary>
    private static Vector3 GetNetworkSkinColor(Player p, string race)
    {
        if (!RaceUsesForcedSkin(race)) return Vector3.one;

        Vector3 raceColor = GetRaceSkinColor(race);
        float minB = GetRaceMinSkinBrightness(race);
        float maxB = GetRaceMaxSkinBrightness(race);

        string visualKey = p != null ? GetVisualKey(p) : null;
        Vector3 originalSkin;
        if (!string.IsNullOrWhiteSpace(visualKey) &&
            OriginalSkinColors.TryGetValue(visualKey, out originalSkin))
        {
            return BlendRaceHueWithBrightness(raceColor, originalSkin, minB, maxB);
        }

        Vector3 assigned = GetZdoVector(p, ZdoSkinColorKey, InvalidColor);
        if (assigned.x >= 0f) return BlendRaceHueWithBrightness(raceColor, assigned, minB, maxB);

        return raceColor;
    }

    /// <summary>
    /// Unknown races, a missing entry and an explicit "none" all give red; alpha is always 1.
    /// </summary>
    private static Color GetRaceEyeColor(string race)
    {
        RaceConfig cfg;
        if (!Races.TryGetValue(race, out cfg)) return Color.red;

        Vector3 configured = ParseColorConfig(cfg.EyeColor, new Vector3(1f, 0f, 0f));
        return configured.x < 0f ? Color.red : new Color(configured.x, configured.y, configured.z, 1f);
    }

    // Busca uma fonte nativa do Valheim pelo nome, com Arial como reserva. Cacheia o resultado:
    // a busca completa via FindObjectsOfTypeAll só roda uma vez por nome de fonte.
    public static Font GetValheimFont(string fontName)
    {
        Font cached;
        // A destroyed cached font compares equal to null in Unity, so that name is searched again.
        if (ValheimFontCache.TryGetValue(fontName, out cached) && cached != null) return cached;

        Font result = null;
        List<string> available = new List<string>();
        foreach (Font f in Resources.FindObjectsOfTypeAll<Font>())
        {
            if (f == null) continue;
            available.Add(f.name);
            // If several fonts share the name, the last one found is used.
            if (f.name == fontName) result = f;
        }

        if (result == null)
        {
            Instance?.Logger.LogWarning($"[ValheimRaces] Fonte '{fontName}' não encontrada — usando Arial. Fontes disponíveis nesse build: {string.Join(", ", available.Distinct())}");
            result = Resources.GetBuiltinResource<Font>("Arial.ttf");
        }
        // The Arial fallback is cached too, so the missing-font warning appears once per name.
        ValheimFontCache[fontName] = result;
        return result;
    }
}
