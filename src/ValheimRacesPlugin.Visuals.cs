using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Object = UnityEngine.Object;

// ==================================================================================
// PLUGIN PRINCIPAL: GERENCIADOR DE RAÇAS
// ==================================================================================
public partial class ValheimRacesPlugin : BaseUnityPlugin
{
    private readonly Harmony harmony = new Harmony("valheim.races");

    private float timer = 0f;
    private float syncTimer = 0f;
    private float localSaveTimer = 0f;
    private float adminCacheTimer = 0f;
    private float raceReconcileTimer = 0f;
    private float configWatchTimer = 0f;
    private DateTime _lastConfigWrite = DateTime.MinValue;
    private bool isRestoringLocalRace = false;
    private string lastBroadcastRace = null;

    // namedPrefabs is private; cache the FieldInfo once so the dictionary fallback
    // isn't paying for AccessTools lookups.
    private static readonly FieldInfo ZNetSceneNamedPrefabsField = AccessTools.Field(typeof(ZNetScene), "m_namedPrefabs");
    private static readonly HashSet<long> PendingAltarSwitch = new HashSet<long>();

    // VisEquipment stores the helmet as a runtime GameObject (m_helmetItemInstance),
    // not as an equipped Inventory slot. Cache the field once.
    private static readonly FieldInfo HelmetInstanceField = AccessTools.Field(typeof(VisEquipment), "m_helmetItemInstance");

    private static readonly HashSet<string> RegisteredSecretCodes = new HashSet<string>(StringComparer.Ordinal);

    // MMO attribute bonus per race, indexed Strength/Agility/Intellect/Body/Vigour/Special.
    // Humano's stat is a flat 2.
    private static readonly string[] MmoParamNames = new[] { "Strength", "Agility", "Intellect", "Body", "Vigour", "Special" };
    /// <summary>
    /// Each array must keep the same length and order as MmoParamNames and MmoParamNamesPt.
    /// </summary>
    private static readonly Dictionary<string, int[]> RaceMmoAttributeBonus = new Dictionary<string, int[]>
    {
        { RaceHuman, new[] { 2, 2, 2, 2, 2, 2 } },
        { RaceElf, new[] { 0, 5, 5, 0, 1, 3 } },
        { RaceDarkElf, new[] { 0, 6, 2, 0, 1, 4 } },
        { RaceDwarf, new[] { 5, 0, 0, 6, 3, 1 } },
        { RaceJotun, new[] { 5, 0, 0, 7, 3, 1 } },
        { RaceEfrit, new[] { 3, 0, 7, 0, 1, 3 } },
        { RaceOrc, new[] { 6, 0, 0, 7, 2, 1 } },
        { RaceAesir, new[] { 7, 3, 2, 7, 3, 3 } },
        { RaceVanir, new[] { 2, 4, 4, 3, 7, 5 } },
        { RaceValhallaKnight, new[] { 6, 4, 3, 6, 2, 3 } }
    };

    private static readonly FieldInfo KnownTextsField = AccessTools.Field(typeof(Player), "m_knownTexts");

    // Cached config value of MMO's AddHp config — kept in a static so the char-select
    // fixup can pick it up without constructing a plugin instance.
    private static float _mmoAddHpConfigValue = 1f;

    // Portuguese display names, in the same order as MmoParamNames.
    private static readonly string[] MmoParamNamesPt = new[] { "Força", "Destreza", "Inteligência", "Resistência", "Vigor", "Especialização" };

    // Per-profile record of the last race applied to the character-select doll.
    private static readonly Dictionary<int, string> LastDollAppliedRace = new Dictionary<int, string>();

    // FejdStartup's new-character name field, resolved once via cached FieldInfo.
    private static readonly FieldInfo NewCharacterNameField = AccessTools.Field(typeof(FejdStartup), "m_csNewCharacterName");

    // YieldInstructions are stateless so one shared instance per delay is safe to yield repeatedly.
    private static readonly WaitForSeconds Wait01 = new WaitForSeconds(0.1f);
    private static readonly WaitForSeconds Wait05 = new WaitForSeconds(0.5f);
    private static readonly WaitForSeconds Wait1 = new WaitForSeconds(1f);
    private static readonly WaitForSeconds Wait2 = new WaitForSeconds(2f);

    // Shared skin refresh waits.
    private static readonly WaitForSeconds WaitSkin005 = new WaitForSeconds(0.05f);
    private static readonly WaitForSeconds WaitSkin020 = new WaitForSeconds(0.2f);
    private static readonly WaitForSeconds WaitSkin050 = new WaitForSeconds(0.5f);
    private static readonly WaitForSeconds WaitSkin100 = new WaitForSeconds(1f);

    // Guard against ApplyRaceDownload being called again while a previous run is still
    // yielding (e.g. an RPC echo arriving during the delayed post-apply step).
    // Without this, the second invocation would double-add effects and double-broadcast.
    private static bool IsApplyingRace = false;

    private static bool RpcRegistered = false;
    private static ZRoutedRpc RegisteredRpcInstance = null;
    private static readonly Dictionary<long, string> NetworkRaces = new Dictionary<long, string>();
    private static readonly Dictionary<string, string> LastAppliedRace = new Dictionary<string, string>();
    private static readonly Dictionary<string, Vector3> OriginalSkinColors = new Dictionary<string, Vector3>();
    // Per female-model player, last skin-refresh request (time + desired race). A
    // burst of requests (login pass + race-change restore + nakedness change on
    // load) collapses into one; a *different* race right after one needs the full
    // reset-then-reapply pass so the displayed body can't keep the previous race's
    // skin colour alive while the Skin value already holds the new one.
    private static readonly Dictionary<string, float> LastSkinRefreshRequest = new Dictionary<string, float>();
    private static readonly Dictionary<string, string> LastSkinRefreshRace = new Dictionary<string, string>();
    private static readonly HashSet<long> KnownAdmins = new HashSet<long>();
    // Hot-path caches: FindHead is a recursive name-comparing walk, so the head bone
    // is cached per Player.
    private static readonly Dictionary<int, Transform> HeadCache = new Dictionary<int, Transform>();
    private static readonly Dictionary<int, string> HeadCacheRace = new Dictionary<int, string>();
    // A newer ApplyRaceDownload for the same player invalidates any in-flight coroutine
    // still yielding, so it can't apply stale effects after the race already changed.
    private static readonly Dictionary<int, int> ApplyRaceCoroutineGeneration = new Dictionary<int, int>();
    private static readonly Dictionary<int, ZNetView> ZNetViewCache = new Dictionary<int, ZNetView>();

    // The character id and save prefix are stable for the whole session after world load,
    // the ZNet instance only resets on world change, and the server key only changes when
    // the remote server connects/disconnects, so these are cached between save ticks.
    private static string _cachedSavePrefix = null;
    private static long _cachedCharacterId = 0;
    private static string _cachedServerKey = null;
    private static ZNet _cachedZNetInstance = null;

    private static readonly Vector3 HumanScale = Vector3.one;
    /// <summary>
    /// All channels are negative, outside the usual 0..1 colour range.
    /// </summary>
    private static readonly Vector3 InvalidColor = new Vector3(-1f, -1f, -1f);
    private static readonly Vector3 HighElfEyesPosition = new Vector3(-0.006300f, -0.019400f, -0.000170f);
    private static readonly Vector3 HighElfEyesRotation = new Vector3(-18.776f, -89.449f, -0.691f);
    private static readonly Vector3 HighElfEyesScale = new Vector3(0.009930f, 0.011539f, 0.012720f);
    private static readonly Vector3 OrcTuskUpperPosition = new Vector3(-0.001370f, 0.001140f, -0.000140f);
    private static readonly Vector3 OrcTuskUpperRotation = new Vector3(-16.932f, -110.817f, 8.571f);
    private static readonly Vector3 OrcTuskUpperScale = new Vector3(0.004940f, 0.005076f, 0.005590f);
    private static readonly Vector3 OrcTuskLowerPosition = new Vector3(-0.001370f, -0.006000f, -0.000140f);
    private static readonly Vector3 OrcTuskLowerRotation = new Vector3(16.932f, -110.817f, 8.571f);
    private static readonly Vector3 OrcTuskLowerScale = new Vector3(0.004940f, 0.005076f, 0.005590f);

    private static bool IsFemaleModel(VisEquipment vis)
    {
        if (vis == null || ModelIndexField == null) return false;
        try
        {
            // Model index 1 is treated as female. Any other value, a missing field or a failed
            // read falls through to the male model.
            if (ModelIndexField.GetValue(vis) is int modelIndex && modelIndex == 1)
                return true;
        }
        catch { }
        return false;
    }

    private static bool IsFemaleModel(Player p)
    {
        if (p == null) return false;
        return IsFemaleModel(p.GetComponent<VisEquipment>());
    }

    // Log messages about missing shader data that are filtered out.
    private static readonly string[] SuppressedLogSubstrings = new string[]
    {
        "Failed to find expected binary shader data in 'Custom/Player'",
        "Failed to find expected binary shader data in 'Custom/Creature'",
        "Failed to find expected binary shader data in 'Custom/Piece'",
        "Failed to find expected binary shader data in 'Lux Lit Particles/",
        "Failed to find expected binary shader data in 'Particles/Standard"
    };

    private static readonly Dictionary<string, Vector3> StillLastPos = new Dictionary<string, Vector3>();
    private static readonly Dictionary<string, float> StillTimer = new Dictionary<string, float>();
    private static readonly Dictionary<string, float> StillHealTimer = new Dictionary<string, float>();
    private static readonly Dictionary<string, Vector3> DevotionStillLastPos = new Dictionary<string, Vector3>();
    private static readonly Dictionary<string, float> DevotionStillTimer = new Dictionary<string, float>();
    private static readonly Dictionary<string, float> DevotionStillHealTimer = new Dictionary<string, float>();
    private static readonly Dictionary<string, float> SecondWindCooldownTimer = new Dictionary<string, float>();
    private static readonly Dictionary<string, float> TremorAirTime = new Dictionary<string, float>();
    private static readonly Dictionary<string, bool> TremorWasOnGround = new Dictionary<string, bool>();
    private static readonly HashSet<string> AuraPrefabWarned = new HashSet<string>();
    private static readonly Dictionary<int, (float, float)> ChilledStatus = new Dictionary<int, (float, float)>();

    // Damage modifiers ordered from most to least protective.
    private static readonly HitData.DamageModifier[] DamageModifierProtectionRank = new HitData.DamageModifier[]
    {
        HitData.DamageModifier.Ignore,
        HitData.DamageModifier.Immune,
        HitData.DamageModifier.VeryResistant,
        HitData.DamageModifier.Resistant,
        HitData.DamageModifier.SlightlyResistant,
        HitData.DamageModifier.Normal,
        HitData.DamageModifier.SlightlyWeak,
        HitData.DamageModifier.Weak,
        HitData.DamageModifier.VeryWeak
    };

    private static readonly FieldInfo SkillsOwnerPlayerField = AccessTools.Field(typeof(Skills), "m_player");
    public static readonly Dictionary<string, RaceConfig> Races = new Dictionary<string, RaceConfig>();
    private static readonly Dictionary<string, Texture2D> EmbeddedTextureCache = new Dictionary<string, Texture2D>();
    private static readonly Dictionary<string, Font> ValheimFontCache = new Dictionary<string, Font>();
    private static readonly string[] UiClickClipCandidates = new string[] { "ui_click_01", "sfx_gui_click", "ui_click", "gui_click", "button_click", "gui_button" };
    private static readonly string[] ExcludedClipSubstrings = new string[] { "vibrat" };
    private static readonly Dictionary<string, StatusEffect> RaceStatusEffects = new Dictionary<string, StatusEffect>();
    private static readonly Dictionary<string, Sprite> RaceSpecificIcons = new Dictionary<string, Sprite>();
    public static readonly Dictionary<string, ConfigEntry<string>> RaceNameTexts = new Dictionary<string, ConfigEntry<string>>();
    private static readonly FieldInfo ModelIndexField = AccessTools.Field(typeof(VisEquipment), "m_modelIndex");
    private static readonly MethodInfo SetSkinColorMethod = AccessTools.Method(typeof(VisEquipment), "SetSkinColor");
    private static readonly MethodInfo SetHairColorMethod = AccessTools.Method(typeof(VisEquipment), "SetHairColor");
    private static readonly FieldInfo SkinColorField = AccessTools.Field(typeof(VisEquipment), "m_skinColor");

    private void ApplySkin(Player p, Vector3 color)
    {
        VisEquipment vis = p.GetComponent<VisEquipment>();
        if (vis == null || SetSkinColorMethod == null) return;
        // Does nothing when the method could not be resolved. The Vector3 is boxed into the
        // argument array for reflection.
        SetSkinColorMethod.Invoke(vis, new object[] { color });
    }

    private void ApplyHair(Player p, Vector3 color)
    {
        VisEquipment vis = p.GetComponent<VisEquipment>();
        if (vis == null || SetHairColorMethod == null) return;
        SetHairColorMethod.Invoke(vis, new object[] { color });
    }

    private void CacheOriginalSkinIfNeeded(Player p)
    {
        if (p == null) return;

        string key = GetVisualKey(p);
        if (string.IsNullOrWhiteSpace(key)) return;
        // The first captured value wins, so later race tints never overwrite the stored original
        // skin.
        if (OriginalSkinColors.ContainsKey(key)) return;

        OriginalSkinColors[key] = GetCurrentSkinVector(p);
    }

    private static void CacheOriginalSkinValue(Player p, Vector3 skin)
    {
        if (p == null) return;

        string key = GetVisualKey(p);
        if (string.IsNullOrWhiteSpace(key)) return;
        // Same first-wins rule as CacheOriginalSkinIfNeeded. The two share the OriginalSkinColors
        // key space.
        if (OriginalSkinColors.ContainsKey(key)) return;

        OriginalSkinColors[key] = skin;
    }

    private void ResetSkin(Player p)
    {
        if (p == null) return;

        string key = GetVisualKey(p);
        // With nothing cached for this player the skin is left as it is.
        if (!string.IsNullOrWhiteSpace(key) && OriginalSkinColors.TryGetValue(key, out Vector3 original))
            ApplySkin(p, original);
    }

    private Vector3 GetCurrentSkinVector(Player p)
    {
        // Vector3.one is returned whenever the colour can't be read. If that happens before the
        // first cache, Vector3.one becomes the stored original.
        if (p == null) return Vector3.one;
        VisEquipment vis = p.GetComponent<VisEquipment>();
        if (vis == null || SkinColorField == null) return Vector3.one;
        try
        {
            if (SkinColorField.GetValue(vis) is Vector3 value) return value;
        }
        catch { }
        return Vector3.one;
    }

    private void ApplyEarsDirect(Transform root, Color color, bool isFemale)
    {
        // The prefab is picked before the null checks. Only a missing prefab is logged; a null
        // root returns silently.
        GameObject prefab = isFemale ? ElfEarsFemalePrefab : ElfEarsMalePrefab;
        if (root == null || prefab == null)
        {
            if (prefab == null)
                Logger.LogWarning($"Prefab {(isFemale ? "ears_elf_f" : "ears_elf_m")} não encontrado.");
            return;
        }

        // Reuse the plugin's own attached ears on subsequent passes instead
        // of instantiating a new GameObject per refresh tick.
        Transform ears = root.Find("Ears");
        // Find only looks at direct children by exact name. The name must match the rename applied
        // just below, or every pass would attach another pair.
        if (ears == null)
        {
            GameObject attached = SkinnedAccessoryAttacher.Attach(prefab, root, true);
            if (attached == null) return;

            // Override the instantiated name so anything else in the game can't
            // accidentally match on the prefab's own GameObject name.
            attached.name = "Ears";

            StripItemComponents(attached);
            ears = attached.transform;
        }

        // Re-establish skin colour on every apply pass and clear any leftover emission,
        // keeping the current shader. If body skin sharing fails, repaint once more.
        FixAccessoryMaterials(ears, forceStandardShader: false);
        ApplyColor(ears, color);
        bool trustSharedMaterial = ShareBodySkinMaterial(ears.gameObject, root, color);
        if (!trustSharedMaterial)
        {
            FixAccessoryMaterials(ears, forceStandardShader: false);
            ApplyColor(ears, color);
        }
    }

    private void ApplyOrcEarsDirect(Transform root, Color color, bool isFemale)
    {
        // Same selection rule as the elf ears: a missing prefab is logged, a null root is not.
        GameObject prefab = isFemale ? OrcEarsFemalePrefab : OrcEarsMalePrefab;
        if (root == null || prefab == null)
        {
            if (prefab == null)
                Logger.LogWarning($"Prefab {(isFemale ? "orc_ears_f" : "orc_ears_m")} não encontrado.");
            return;
        }

        // Reuse the plugin's own attached ears on subsequent passes.
        Transform ears = root.Find("OrcEars");
        if (ears == null)
        {
            GameObject attached = SkinnedAccessoryAttacher.Attach(prefab, root, true);
            if (attached == null) return;

            // Override the instantiated name.
            attached.name = "OrcEars";

            StripItemComponents(attached);
            ears = attached.transform;
        }

        // When sharing succeeds the orc ears take their look entirely from the body material. Only
        // the fallback clears emission and paints the colour directly.
        bool trustSharedMaterial = ShareBodySkinMaterial(ears.gameObject, root, color);
        if (!trustSharedMaterial)
        {
            FixAccessoryMaterials(ears, forceStandardShader: false);
            ApplyColor(ears, color);
        }
    }

    // Points the accessory's renderer materials at the body's own PlayerMaterial
    // instance (the one the vanilla skin/hair path sets its current colour and
    // texture on) so the accessory re-tints along with the rest of the body on every
    // skin/hair update. Returns false when no body material could be found.
    private bool ShareBodySkinMaterial(GameObject accessory, Transform root, Color color)
    {
        if (accessory == null || root == null) return false;

        SkinnedMeshRenderer bodyRenderer = null;
        foreach (SkinnedMeshRenderer smr in root.GetComponentsInChildren<SkinnedMeshRenderer>(true))
        {
            // Only a renderer named exactly "body" counts, inactive ones included. The first match
            // wins.
            if (smr != null && smr.name == "body") { bodyRenderer = smr; break; }
        }
        if (bodyRenderer == null) return false;

        Material bodyMaterial = null;
        foreach (Material mat in bodyRenderer.materials)
        {
            // Reading renderer.materials hands back per-renderer instances named "PlayerMaterial
            // (Instance)", so the name is matched by prefix. The instance found here is the one
            // the body actually renders with.
            if (mat != null && mat.name.StartsWith("PlayerMaterial")) { bodyMaterial = mat; break; }
        }
        if (bodyMaterial == null) return false;

        foreach (SkinnedMeshRenderer smr in accessory.GetComponentsInChildren<SkinnedMeshRenderer>(true))
        {
            // Every slot on the accessory points at the one body material instance, so any later
            // tint on the body shows on the accessory too.
            Material[] mats = new Material[smr.materials.Length];
            for (int i = 0; i < mats.Length; i++) mats[i] = bodyMaterial;
            smr.materials = mats;

            // The per-renderer property block carries _SkinColor without writing into the shared
            // body material. Reading the current block first keeps any values already set on it.
            MaterialPropertyBlock block = new MaterialPropertyBlock();
            smr.GetPropertyBlock(block);
            block.SetColor("_SkinColor", color);
            smr.SetPropertyBlock(block);
        }
        return true;
    }

    private void ApplyOrcTuskDirect(Transform head)
    {
        if (head == null || OrcTuskPrefab == null)
        {
            if (OrcTuskPrefab == null) Logger.LogWarning("Prefab orc_tusk não encontrado.");
            return;
        }

        // Idempotent placement on the head bone: reuse the existing child each pass so
        // repeated refreshes don't spawn fresh tusks. Only the upper tusk is placed;
        // any leftover lower tusk is removed.
        PlaceOrcTusk(head, "OrcTuskUpper", OrcTuskUpperPosition, OrcTuskUpperRotation, OrcTuskUpperScale);
        RemoveHeadAttachmentDirect(head, "OrcTuskLower");
    }

    private void PlaceOrcTusk(Transform head, string childName, Vector3 position, Vector3 rotation, Vector3 scale)
    {
        Transform tusk = head.Find(childName);
        if (tusk == null)
        {
            GameObject instance = Object.Instantiate(OrcTuskPrefab, head);
            instance.name = childName;
            StripItemComponents(instance);
            FixAccessoryMaterials(instance.transform, forceStandardShader: true);
            tusk = instance.transform;
        }
        // Placement is rewritten even for an existing tusk, which keeps repeated refreshes from
        // drifting.
        tusk.localPosition = position;
        tusk.localRotation = Quaternion.Euler(rotation);
        tusk.localScale = scale;
        // Runs on reused tusks as well, so the Standard shader and cleared emission are reasserted
        // every pass.
        FixAccessoryMaterials(tusk, forceStandardShader: true);
    }

    private void ApplyHornDirect(Transform root, bool isFemale)
    {
        GameObject prefab = isFemale ? HornFemalePrefab : HornMalePrefab;
        if (root == null || prefab == null)
        {
            if (prefab == null)
                Logger.LogWarning($"Prefab {(isFemale ? "horns_f" : "horns_m")} não encontrado.");
            return;
        }

        // Reuse the plugin's own attached horn on subsequent passes.
        Transform horn = root.Find("Horn");
        // Same contract: the lookup name and the assigned name must stay identical.
        if (horn == null)
        {
            GameObject attached = SkinnedAccessoryAttacher.Attach(prefab, root, true);
            if (attached == null) return;

            // Override the instantiated name.
            attached.name = "Horn";

            StripItemComponents(attached);
            horn = attached.transform;
        }

        FixAccessoryMaterials(horn, forceStandardShader: false);
    }

    private void ApplyHighElfEyesDirect(Player p, Transform head)
    {
        if (head == null || HighElfEyesPrefab == null) return;
        // Eyes hang off the head bone, not the player root. The name must match the one assigned
        // on creation.
        Transform eyes = head.Find("HighElfEyes");
        if (eyes == null)
        {
            GameObject instance = Object.Instantiate(HighElfEyesPrefab, head);
            instance.name = "HighElfEyes";
            StripItemComponents(instance);
            eyes = instance.transform;
        }

        // Transform and colour are reasserted on every pass, including reused eyes, so a race
        // change recolours them in place.
        eyes.localPosition = HighElfEyesPosition;
        eyes.localRotation = Quaternion.Euler(HighElfEyesRotation);
        eyes.localScale = HighElfEyesScale;
        ApplyEyeColor(eyes, GetRaceEyeColor(GetRace(p)));
    }

    private void ApplyEyeColor(Transform t, Color color)
    {
        if (t == null) return;

        float peak = (EyeGlowPeak != null) ? EyeGlowPeak.Value : 1.5f;
        float mainChannel = Mathf.Max(color.r, color.g, color.b);
        // Scales the tint so its brightest channel equals the glow peak. For example, colour (0.2,
        // 0.5, 0.1) with peak 1.5 gives a factor of 3 and emission (0.6, 1.5, 0.3). Near-black
        // colours are left unscaled so the division cannot blow up.
        Color emissionColor = (mainChannel > 0.001f) ? color * (peak / mainChannel) : color;

        foreach (var renderer in t.GetComponentsInChildren<Renderer>(true))
        {
            if (renderer == null) continue;
            foreach (var mat in renderer.materials)
            {
                if (mat == null) continue;

                if (mat.HasProperty("_EmissionColor"))
                {
                    mat.EnableKeyword("_EMISSION");
                    mat.SetColor("_EmissionColor", emissionColor);
                }

                if (mat.HasProperty("_Color"))
                    mat.SetColor("_Color", color);
                // _BaseColor and _TintColor cover shaders that name their main tint differently
                // from _Color.
                if (mat.HasProperty("_BaseColor"))
                    mat.SetColor("_BaseColor", color);
                if (mat.HasProperty("_TintColor"))
                    mat.SetColor("_TintColor", color);
            }
        }
    }

    private void ApplyEars(Player p, Color color)
    {
        if (p == null) return;
        ApplyEarsDirect(p.transform, color, IsFemaleModel(p));
    }

    private void ApplyOrcEars(Player p, Color color)
    {
        if (p == null) return;
        ApplyOrcEarsDirect(p.transform, color, IsFemaleModel(p));
    }

    private void RemoveHeadAttachmentDirect(Transform head, string objectName)
    {
        if (head == null) return;
        Transform attachment = head.Find(objectName);
        // DestroyImmediate rather than Destroy, so a Find by the same name later in the same frame
        // no longer returns the removed object.
        if (attachment != null)
            Object.DestroyImmediate(attachment.gameObject);
    }

    private void RemoveHeadAttachment(Player p, string objectName)
    {
        if (p == null) return;
        // The head comes from the per-player cache, keyed together with the current race.
        RemoveHeadAttachmentDirect(GetCachedHead(p, GetRace(p)), objectName);
    }

    // Removes a child directly under player.transform WITHOUT touching the
    // bone-parented attachments under Head.
    private static void RemovePlayerAttachment(Player p, string objectName)
    {
        if (p == null) return;
        Transform attachment = p.transform.Find(objectName);
        // Immediate destruction for the same reason: a re-attach in the same pass must not find
        // the old child.
        if (attachment != null)
            Object.DestroyImmediate(attachment.gameObject);
    }

    private void FixAccessoryMaterials(Transform t, bool forceStandardShader = true)
    {
        if (t == null) return;

        // Emission is always cleared; the shader is only swapped to Standard when forced.
        Shader standard = forceStandardShader ? Shader.Find("Standard") : null;

        foreach (var renderer in t.GetComponentsInChildren<Renderer>(true))
        {
            if (renderer == null) continue;

            foreach (var mat in renderer.materials)
            {
                if (mat == null) continue;

                if (mat.IsKeywordEnabled("_EMISSION"))
                    mat.DisableKeyword("_EMISSION");

                if (mat.HasProperty("_EmissionColor"))
                    mat.SetColor("_EmissionColor", Color.black);

                if (forceStandardShader && standard != null)
                    mat.shader = standard;
            }
        }
    }

    private void ApplyColor(Transform t, Color c)
    {
        if (t == null) return;

        foreach (var r in t.GetComponentsInChildren<Renderer>(true))
        {
            if (r == null) continue;

            foreach (var m in r.materials)
            {
                if (m == null) continue;

                m.color = c;

                if (m.HasProperty("_Color"))
                    m.SetColor("_Color", c);
                if (m.HasProperty("_BaseColor"))
                    m.SetColor("_BaseColor", c);
                if (m.HasProperty("_TintColor"))
                    m.SetColor("_TintColor", c);
            }

            // _SkinColor goes through a property block per renderer, keeping existing block values
            // intact.
            MaterialPropertyBlock block = new MaterialPropertyBlock();
            r.GetPropertyBlock(block);
            block.SetColor("_SkinColor", c);
            r.SetPropertyBlock(block);
        }
    }

    private static Color ToColor(Vector3 v)
    {
        return new Color(v.x, v.y, v.z, 1f);
    }

    private Transform FindHead(Transform t, int depth = 0)
    {
        if (t == null || depth > FindHeadMaxDepth) return null;

        string name = t.name.ToLowerInvariant();
        // This is a substring match on the lowercased name, walked depth-first, so the first
        // transform whose name contains "head" or one of the attach names wins. FindHeadMaxDepth
        // bounds the recursion.
        if (name == "head" || name.Contains("head") || name.Contains("bip001 head") || name.Contains("helmet_attach") || name.Contains("head_attach"))
            return t;

        foreach (Transform child in t)
        {
            Transform result = FindHead(child, depth + 1);
            if (result != null) return result;
        }

        return null;
    }

    // Removes the components that would make the spawned prefab behave like an
    // independent game entity: physics, item, network, player and animation sync
    // components. Renderers, mesh filters and animators stay so the accessory
    // remains visible.
    private void StripItemComponents(GameObject obj)
    {
        if (obj == null) return;

        // Collider and Rigidbody must also be removed: if they remain, the accessory sits
        // inside the player's collider as its own physics body and can be knocked away
        // from the player by attack impulses.
        foreach (Collider col in obj.GetComponentsInChildren<Collider>(true)) Object.DestroyImmediate(col);
        foreach (Rigidbody rb in obj.GetComponentsInChildren<Rigidbody>(true)) Object.DestroyImmediate(rb);

        foreach (ItemDrop item in obj.GetComponentsInChildren<ItemDrop>(true)) Object.DestroyImmediate(item);
        foreach (ZNetView zn in obj.GetComponentsInChildren<ZNetView>(true)) Object.DestroyImmediate(zn);
        foreach (PlayerController pc in obj.GetComponentsInChildren<PlayerController>(true)) Object.DestroyImmediate(pc);
        // This runs only on the spawned copy. Removing Player and the sync components keeps the
        // copy from acting as a second character or networked object.
        foreach (Player player in obj.GetComponentsInChildren<Player>(true)) Object.DestroyImmediate(player);
        foreach (ZSyncTransform sync in obj.GetComponentsInChildren<ZSyncTransform>(true)) Object.DestroyImmediate(sync);
        foreach (ZSyncAnimation sa in obj.GetComponentsInChildren<ZSyncAnimation>(true)) Object.DestroyImmediate(sa);
        foreach (Talker talker in obj.GetComponentsInChildren<Talker>(true)) Object.DestroyImmediate(talker);
        foreach (VisEquipment ve in obj.GetComponentsInChildren<VisEquipment>(true)) Object.DestroyImmediate(ve);
        foreach (Skills sk in obj.GetComponentsInChildren<Skills>(true)) Object.DestroyImmediate(sk);
        foreach (FootStep fs in obj.GetComponentsInChildren<FootStep>(true)) Object.DestroyImmediate(fs);
    }

    /// <summary>
    /// Builds the path from root to the transform for debug.
    /// </summary>
    private string GetTransformPath(Transform t)
    {
        if (t == null) return "";
        List<string> parts = new List<string>();
        // Walks up to the scene root. After the reverse the path reads root first, for example
        // "Player/Visual/Armature/Head".
        while (t != null)
        {
            parts.Add(t.name);
            t = t.parent;
        }
        parts.Reverse();
        return string.Join("/", parts);
    }
}
