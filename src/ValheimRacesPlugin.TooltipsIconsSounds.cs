/*
 * Turns comma-separated "Key:Value" config strings into typed dictionaries, and uses them with a
 * RaceConfig to build the multi-line tooltip shown on the one race status effect a player carries.
 * UpdateRaceStatusEffect removes the effects of other races, then creates or reuses a cached
 * StatusEffect template per race. It fills in the template's title, tooltip (with a devotion
 * section when TryGetDevotionConfig succeeds) and icon, then either adds the template or patches
 * the copy already active. Icons are decoded from embedded raw RGBA resources, and the placeholder
 * is attempted once and cached. Click sounds reuse a clip the game already loaded, found by name
 * with a retry delay and a minimum gap between plays, and played through one persistent
 * AudioSource that the sound-listing and sound-test helpers also use.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;

public partial class ValheimRacesPlugin : BaseUnityPlugin
{
    // ---- Escopos usados pelos helpers de log de comando e de tooltip ----
    private struct CommandScope { public Terminal.ConsoleEventArgs args; }
    /// <summary>
    /// BuildTooltip passes one of these by ref to every line-adding helper and joins its parts list
    /// at the end.
    /// </summary>
    private struct DescriptionScope { public List<string> parts; }

    /// <summary>
    /// The object name of each race's template is this prefix plus the race id, so templates of
    /// different races stay distinct.
    /// </summary>
    private const string RaceStatusEffectPrefix = "SE_ValheimRace_";
    /// <summary>
    /// Seconds between two click sounds; a click requested within 0.08 s of the last one played is
    /// dropped.
    /// </summary>
    private const float UiClickMinInterval = 0.08f;
    /// <summary>
    /// Seconds to wait before scanning loaded clips again after a scan that found no click clip.
    /// </summary>
    private const float UiClickSearchRetry = 5f;

    // ══════════════ PARSE DOS CONFIGS "Chave:Valor,Chave:Valor" ══════════════
    // Pedaço mal formado (sem ':', chave ou valor inválido) é ignorado.
    private static IEnumerable<KeyValuePair<string, string>> SplitPairs(string text)
    {
        // Null, empty or blank text yields no pairs, so every parser below returns an empty
        // dictionary.
        if (string.IsNullOrWhiteSpace(text)) yield break;
        foreach (string piece in text.Split(','))
        {
            // Requiring exactly two parts drops pieces with no colon and pieces with several, such
            // as "Fire:Weak:x".
            string[] kv = piece.Split(':');
            if (kv.Length != 2) continue;
            string key = kv[0].Trim(), value = kv[1].Trim();
            // Both sides are trimmed, so " Fire : Weak " gives ("Fire", "Weak"); a side that is
            // empty after trimming skips the piece.
            if (key.Length > 0 && value.Length > 0) yield return new KeyValuePair<string, string>(key, value);
        }
    }

    // Só nomes (ex: "Blunt"); número solto ("5") conta como pedaço inválido.
    private static bool TryParseEnum<T>(string text, out T value) where T : struct
    {
        // text[0] is read with no length check, which relies on SplitPairs passing only non-empty
        // trimmed strings. Enum.TryParse alone would accept a numeric string such as "5" even when
        // no member has that value, so the leading-letter test rejects it and IsDefined rejects
        // any value that matches no single member. Names are matched case-insensitively, so
        // "blunt" works.
        value = default(T);
        return char.IsLetter(text[0]) && Enum.TryParse(text, true, out value) && Enum.IsDefined(typeof(T), value);
    }

    private static bool TryParseFloat(string text, out float value)
    {
        // Invariant culture makes "1.5" mean one and a half whatever the game's locale; a decimal
        // comma can't occur because commas already separate pairs.
        return float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value);
    }

    private static Dictionary<HitData.DamageType, HitData.DamageModifier> ParseResistances(string text)
    {
        // A repeated key overwrites the earlier one: "Fire:Weak,Fire:Resistant" ends with Fire
        // mapped to Resistant.
        var result = new Dictionary<HitData.DamageType, HitData.DamageModifier>();
        foreach (var kv in SplitPairs(text))
            if (TryParseEnum(kv.Key, out HitData.DamageType type) && TryParseEnum(kv.Value, out HitData.DamageModifier mod))
                result[type] = mod;
        return result;
    }

    // "Nome:Número" com o nome de um enum (tipo de dano, bioma...).
    private static Dictionary<T, float> ParseEnumFloats<T>(string text) where T : struct
    {
        var result = new Dictionary<T, float>();
        // A pair is kept only when the key is an enum member name and the value parses as a float;
        // for example, "Swamp:-10" gives Swamp → -10, while "Swamp:abc" is dropped.
        foreach (var kv in SplitPairs(text))
            if (TryParseEnum(kv.Key, out T key) && TryParseFloat(kv.Value, out float value))
                result[key] = value;
        return result;
    }

    private static Dictionary<HitData.DamageType, float> ParseTypeMultipliers(string text) => ParseEnumFloats<HitData.DamageType>(text);

    // Chave = nome do Skills.SkillType (comparado com hit.m_skill.ToString()).
    private static Dictionary<string, float> ParseSkillMultipliers(string text)
    {
        // Skill keys are not checked against any enum; any non-empty name with a numeric value is
        // stored with its casing as written.
        var result = new Dictionary<string, float>();
        foreach (var kv in SplitPairs(text))
            if (TryParseFloat(kv.Value, out float mult))
                result[kv.Key] = mult;
        return result;
    }

    private static Dictionary<Heightmap.Biome, float> ParseBiomeShifts(string text) => ParseEnumFloats<Heightmap.Biome>(text);

    // ══════════════ TOOLTIP DA RAÇA ══════════════
    private static string Num(float v) => v.ToString("0.#", CultureInfo.InvariantCulture);

    private static string DamageTypeName(HitData.DamageType type)
    {
        // Each listed damage type shows its configurable text; any other value prints its enum
        // name.
        switch (type)
        {
            case HitData.DamageType.Blunt: return Text_DanoBlunt.Value;
            case HitData.DamageType.Slash: return Text_DanoSlash.Value;
            case HitData.DamageType.Pierce: return Text_DanoPierce.Value;
            case HitData.DamageType.Chop: return Text_DanoChop.Value;
            case HitData.DamageType.Pickaxe: return Text_DanoPickaxe.Value;
            case HitData.DamageType.Fire: return Text_DanoFire.Value;
            case HitData.DamageType.Frost: return Text_DanoFrost.Value;
            case HitData.DamageType.Lightning: return Text_DanoLightning.Value;
            case HitData.DamageType.Poison: return Text_DanoPoison.Value;
            case HitData.DamageType.Spirit: return Text_DanoSpirit.Value;
            default: return type.ToString();
        }
    }

    private static string DamageModifierName(HitData.DamageModifier mod)
    {
        // Normal has no case and would print "Normal", but BuildTooltip never passes it because
        // Normal resistances are skipped.
        switch (mod)
        {
            case HitData.DamageModifier.Immune: return Text_NivelImune.Value;
            case HitData.DamageModifier.VeryResistant: return Text_NivelMuitoResistente.Value;
            case HitData.DamageModifier.Resistant: return Text_NivelResistente.Value;
            case HitData.DamageModifier.SlightlyResistant: return Text_NivelLevementeResistente.Value;
            case HitData.DamageModifier.SlightlyWeak: return Text_NivelLevementeFraco.Value;
            case HitData.DamageModifier.Weak: return Text_NivelFraco.Value;
            case HitData.DamageModifier.VeryWeak: return Text_NivelMuitoFraco.Value;
            case HitData.DamageModifier.Ignore: return Text_NivelIgnora.Value;
            default: return mod.ToString();
        }
    }

    private static string BiomeName(Heightmap.Biome biome)
    {
        switch (biome)
        {
            case Heightmap.Biome.Meadows: return Text_BiomaMeadows.Value;
            case Heightmap.Biome.BlackForest: return Text_BiomaBlackForest.Value;
            case Heightmap.Biome.Swamp: return Text_BiomaSwamp.Value;
            case Heightmap.Biome.Mountain: return Text_BiomaMountain.Value;
            case Heightmap.Biome.Plains: return Text_BiomaPlains.Value;
            case Heightmap.Biome.Mistlands: return Text_BiomaMistlands.Value;
            case Heightmap.Biome.AshLands: return Text_BiomaAshLands.Value;
            case Heightmap.Biome.DeepNorth: return Text_BiomaDeepNorth.Value;
            case Heightmap.Biome.Ocean: return Text_BiomaOcean.Value;
            default: return biome.ToString();
        }
    }

    /// <summary>Linhas de atributo (o que difere de um humano) e de habilidade da raça, uma por linha.</summary>
    private static string BuildTooltip(RaceConfig cfg)
    {
        // A null config gives an empty string, not the "no bonus" line.
        if (cfg == null) return "";
        var tooltip = new DescriptionScope { parts = new List<string>() };

        // With mod attributes off, no stat line is added, so the tooltip starts with the "no
        // bonus" text and then any ability lines.
        if (cfg.UseModAttributes.Value)
        {
            AddFlatStat(cfg.HealthBonus, Text_StatVidaMaxima.Value, ref tooltip);
            AddFlatStat(cfg.StaminaBonus, Text_StatStaminaMaxima.Value, ref tooltip);
            AddFlatStat(cfg.EitrBonus, Text_StatEitrMaximo.Value, ref tooltip);
            AddFlatStat(cfg.CarryWeightBonus, Text_StatCapacidadeCarga.Value, ref tooltip);
            // The night-only suffix is appended only to the three regeneration lines.
            string night = cfg.NightOnlyBonuses ? " (" + Text_StatSoANoite.Value + ")" : "";
            AddPercentStat(cfg.HealthRegenMultiplier, Text_StatRegenVida.Value + night, ref tooltip);
            AddPercentStat(cfg.StaminaRegenMultiplier, Text_StatRegenStamina.Value + night, ref tooltip);
            AddPercentStat(cfg.EitrRegenMultiplier, Text_StatRegenEitr.Value + night, ref tooltip);
            AddPercentStat(cfg.DamageDoneMultiplier, Text_StatDanoCausado.Value, ref tooltip);
            // One line per parsed pair; pairs that fail to parse are silently absent from the
            // tooltip.
            foreach (var kv in ParseSkillMultipliers(cfg.SkillDamageMultipliers))
                AddPercentStat(kv.Value, Fmt(Text_StatDanoComSkill.Value, kv.Key), ref tooltip);
            foreach (var kv in ParseTypeMultipliers(cfg.AttackDamageTypeMultipliers))
                AddPercentStat(kv.Value, Fmt(Text_StatDanoTipo.Value, DamageTypeName(kv.Key)), ref tooltip);
            AddPercentStat(cfg.BackstabMultiplier, Text_StatDanoAtaqueFurtivo.Value, ref tooltip);
            AddPercentStat(cfg.KnockbackMultiplier, Text_StatForcaEmpurrao.Value, ref tooltip);
            AddPercentStat(cfg.DamageTakenMultiplier, Text_StatDanoRecebido.Value, ref tooltip);
            AddPercentStat(cfg.SpeedMultiplier, Text_StatVelocidade.Value, ref tooltip);
            AddPercentStat(cfg.StealthMultiplier, Text_StatFurtividade.Value, ref tooltip);
            AddPercentStat(cfg.XpGainMultiplier, Text_StatGanhoXP.Value, ref tooltip);
            // Num prints at most one decimal with a dot, so 12.34 shows as "12.3%" and 3 as "3%".
            if (cfg.LifestealPercent > 0f) AddStatLine(Text_StatRouboVida.Value, Num(cfg.LifestealPercent) + "%", ref tooltip);
            // The second half is the negated shift. A shift of 10 gives "+10 / -10", and a shift
            // of -10 gives "-10 / +10". The explicit "+" is added only to the positive half, and
            // Num supplies the "-".
            if (cfg.DayNightHealthShift != 0f)
                AddStatLine(Text_StatVidaNoiteDia.Value, string.Format("{0}{1} / {2}{3}", cfg.DayNightHealthShift > 0f ? "+" : "", Num(cfg.DayNightHealthShift), cfg.DayNightHealthShift < 0f ? "+" : "", Num(-cfg.DayNightHealthShift)), ref tooltip);
            foreach (var kv in ParseBiomeShifts(cfg.BiomeHealthShifts))
                AddFlatStat(kv.Value, Fmt(Text_StatVidaBioma.Value, BiomeName(kv.Key)), ref tooltip);
            // Only whether HeatResistanceBonus is non-zero matters here; its amount is not shown.
            if (cfg.HeatResistanceBonus != 0f) AddStatLine(Text_StatFrioAmbiente.Value, Text_StatNaoCongela.Value, ref tooltip);
            // Entries set to Normal mean no change and produce no line.
            foreach (var kv in ParseResistances(cfg.Resistances))
                if (kv.Value != HitData.DamageModifier.Normal) AddStatLine(DamageTypeName(kv.Key), DamageModifierName(kv.Value), ref tooltip);
        }
        // The fallback is checked before any ability line is added, so it appears only when no
        // attribute line was produced.
        if (tooltip.parts.Count == 0) tooltip.parts.Add(Text_StatSemBonus.Value);

        if (cfg.UseRacialAbility.Value)
        {
            // Example: a threshold of 0.3 and a bonus of 1.25 pass "25" as the extra damage
            // percent and "30" as the health percent.
            if (cfg.LowHealthThreshold > 0f && cfg.LowHealthDamageBonus != 1f)
                AddAbilityLine(Text_HabFuriaSangue.Value, Fmt(Text_HabFuriaSangueDesc.Value, Num((cfg.LowHealthDamageBonus - 1f) * 100f), Num(cfg.LowHealthThreshold * 100f)), false, ref tooltip);
            if (cfg.StillHealAura)
                AddAbilityLine(Text_HabAuraCura.Value, Fmt(Text_HabAuraCuraDesc.Value, Num(cfg.StillHealAmount), Num(cfg.StillHealInterval)) + (cfg.StillHealDayOnly ? Text_HabAuraCuraSoDeDia.Value : ""), false, ref tooltip);
            if (cfg.IronStanceEnabled)
                AddAbilityLine(Text_HabPosturaFerro.Value, Fmt(Text_HabPosturaFerroDesc.Value, Num(cfg.IronStanceExtraDamageReduction * 100f)), false, ref tooltip);
            if (cfg.BackstabStaminaRefundChance > 0f)
                AddAbilityLine(Text_HabGolpeOportunidade.Value, Fmt(Text_HabGolpeOportunidadeDesc.Value, Num(cfg.BackstabStaminaRefundChance * 100f)), false, ref tooltip);
            if (cfg.SecondWindEnabled)
                AddAbilityLine(Text_HabSegundoFolego.Value, Fmt(Text_HabSegundoFolegoDesc.Value, Num(cfg.SecondWindCooldown), Num(cfg.SecondWindThreshold * 100f)), false, ref tooltip);
            if (cfg.OnKillHealAmount > 0f)
                AddAbilityLine(Text_HabSedeSangue.Value, Fmt(Text_HabSedeSangueDesc.Value, Num(cfg.OnKillHealAmount)) + (cfg.OnKillHealNightOnly ? Text_HabSedeSangueSoDeNoite.Value : ""), false, ref tooltip);
            if (cfg.CrouchInvisible)
                AddAbilityLine(Text_HabMantoSombras.Value, Text_HabMantoSombrasDesc.Value + (cfg.CrouchInvisibleNightOnly ? Text_HabMantoSombrasSoDeNoite.Value : ""), false, ref tooltip);
            if (cfg.TremorEnabled)
                AddAbilityLine(Text_HabTremor.Value, Fmt(Text_HabTremorDesc.Value, cfg.TremorFireDamage > 0f ? " (+" + Num(cfg.TremorFireDamage) + " " + Text_DanoFire.Value + ")" : ""), false, ref tooltip);
            if (cfg.BlockAuraEnabled)
                AddAbilityLine(cfg.BlockAuraIsFrost ? Text_HabSoproGlacial.Value : Text_HabAuraChamas.Value,
                    Fmt(cfg.BlockAuraIsFrost ? Text_HabSoproGlacialDesc.Value : Text_HabAuraChamasDesc.Value, Num(cfg.BlockAuraDamage)), false, ref tooltip);
            // The on-hit element follows BlockAuraIsFrost, the same flag that picks frost or fire
            // for the block aura above.
            if (cfg.OnHitElementalEnabled && cfg.OnHitElementalDamage > 0f)
                AddAbilityLine(cfg.BlockAuraIsFrost ? Text_HabToqueGelado.Value : Text_HabToqueFlamejante.Value,
                    Fmt(cfg.BlockAuraIsFrost ? Text_HabToqueGeladoDesc.Value : Text_HabToqueFlamejanteDesc.Value, Num(cfg.OnHitElementalDamage)), false, ref tooltip);
            if (cfg.OnHitSpiritEnabled && cfg.OnHitSpiritDamage > 0f)
                AddAbilityLine(Text_HabToqueEspiritual.Value, Fmt(Text_HabToqueEspiritualDesc.Value, Num(cfg.OnHitSpiritDamage)), false, ref tooltip);
        }

        // Lines are joined with "\n" and there is no trailing newline.
        return string.Join("\n", tooltip.parts);
    }

    // ══════════════ STATUS EFFECT DA RAÇA ══════════════
    /// <summary>Mantém UM status effect da raça no player (nome, tooltip e ícone); "" ou raça desativada remove.</summary>
    private static void UpdateRaceStatusEffect(Player player, string race)
    {
        // Without a player or its SEMan, nothing is added or removed.
        if (player == null) return;
        SEMan seman = player.GetSEMan();
        if (seman == null) return;

        RaceConfig cfg = null;
        // A blank race, an unknown race and a disabled race all become "", so the loop below
        // removes every race effect and the method then returns.
        if (string.IsNullOrWhiteSpace(race) || !Races.TryGetValue(race, out cfg) || !cfg.Enabled.Value) race = "";

        // Tira o efeito de qualquer outra raça (troca de raça / reset).
        foreach (var kv in RaceStatusEffects)
            if (kv.Key != race && kv.Value != null && seman.GetStatusEffect(kv.Value.NameHash()) != null)
                seman.RemoveStatusEffect(kv.Value.NameHash(), true);
        // Removal runs before this return, so clearing a race strips any race effect still active.
        if (race == "") return;

        // A template is created only on the first update for a race, and the cached object is
        // reused and refilled on every later call.
        if (!RaceStatusEffects.TryGetValue(race, out StatusEffect template) || template == null)
        {
            template = ScriptableObject.CreateInstance<StatusEffect>();
            template.name = RaceStatusEffectPrefix + race;
            RaceStatusEffects[race] = template;
        }

        // If Instance is null, the config's DisplayName is used instead of GetRaceName.
        string raceName = Instance != null ? Instance.GetRaceName(race) : cfg.DisplayName;
        string title = Fmt(Text_StatNomeRaca.Value, raceName);
        string tooltip = BuildTooltip(cfg);
        // With a devotion config, the title is wrapped in the champion format. The god's own
        // BuildTooltip lines follow after a blank line and a heading coloured with ColorAccent.
        if (TryGetDevotionConfig(player, out RaceConfig god))
        {
            string godName = Instance != null ? Instance.GetRaceName(god.RaceId) : god.DisplayName;
            title = Fmt(Text_ChampionNomeStatus.Value, title);
            tooltip += "\n\n<color=" + ColorAccent + ">" + Fmt(Text_ChampionSecaoStatus.Value, godName) + "</color>\n" + BuildTooltip(god);
        }

        template.m_name = title;
        template.m_tooltip = tooltip;
        // A missing or null race sprite falls back to the placeholder, which itself is null if its
        // resource failed to load.
        template.m_icon = RaceSpecificIcons.TryGetValue(race, out Sprite icon) && icon != null ? icon : GetPlaceholderIcon();

        // O SEMan guarda uma cópia: se já está ativo, atualiza a cópia; senão adiciona.
        StatusEffect active = seman.GetStatusEffect(template.NameHash());
        if (active == null)
        {
            seman.AddStatusEffect(template, true);
            return;
        }
        // Only the three display fields are copied onto the active effect; it is not removed and
        // re-added.
        active.m_name = template.m_name;
        active.m_tooltip = template.m_tooltip;
        active.m_icon = template.m_icon;
    }

    // ══════════════ ÍCONES (RGBA cru, RaceIconSize x RaceIconSize) ══════════════
    private static Sprite LoadIconFromEmbedded(string assetName)
    {
        // Any exception while reading or decoding is logged as a warning and returns null, the
        // same result as a missing resource.
        try
        {
            Assembly assembly = Assembly.GetExecutingAssembly();
            // The first manifest resource whose name ends with assetName is used, so if several
            // names share that ending, their order in GetManifestResourceNames decides.
            string resourceName = assembly.GetManifestResourceNames().FirstOrDefault(x => x.EndsWith(assetName));
            if (resourceName == null) return null;

            byte[] bytes;
            using (Stream stream = assembly.GetManifestResourceStream(resourceName))
            using (MemoryStream memory = new MemoryStream())
            {
                if (stream == null) return null;
                stream.CopyTo(memory);
                bytes = memory.ToArray();
            }

            // No image header is read, so the data must be exactly width × height × 4 bytes; with
            // a size of 64, that is 16384 bytes, and any other length is rejected.
            if (bytes.Length != RaceIconSize * RaceIconSize * 4)
            {
                Instance?.Logger.LogWarning(string.Format("[ValheimRaces] Ícone '{0}' com tamanho inválido ({1} bytes, esperado {2}).", assetName, bytes.Length, RaceIconSize * RaceIconSize * 4));
                return null;
            }

            Color32[] pixels = new Color32[RaceIconSize * RaceIconSize];
            // Pixel i takes bytes 4i to 4i+3 as R, G, B, A. SetPixels32 fills rows from the
            // bottom, so the first row of the data becomes the bottom row of the texture.
            for (int i = 0; i < pixels.Length; i++)
                pixels[i] = new Color32(bytes[i * 4], bytes[i * 4 + 1], bytes[i * 4 + 2], bytes[i * 4 + 3]);

            Texture2D texture = new Texture2D(RaceIconSize, RaceIconSize, TextureFormat.RGBA32, false);
            texture.SetPixels32(pixels);
            texture.Apply();
            // The pivot is centred, at 100 pixels per unit, and the texture has no mipmaps.
            return Sprite.Create(texture, new Rect(0f, 0f, RaceIconSize, RaceIconSize), new Vector2(0.5f, 0.5f), 100f);
        }
        catch (Exception ex)
        {
            Instance?.Logger.LogWarning("[ValheimRaces] Falha ao carregar ícone '" + assetName + "': " + ex.Message);
            return null;
        }
    }

    private static Sprite GetPlaceholderIcon()
    {
        // The flag is set before loading, so a failed load is not retried and later calls keep
        // returning null.
        if (!_placeholderIconResolved)
        {
            _placeholderIconResolved = true;
            _placeholderIcon = LoadIconFromEmbedded(RaceIconResourceName);
        }
        return _placeholderIcon;
    }

    // ══════════════ SOM DE CLIQUE DA UI ══════════════
    private static bool IsExcludedClip(AudioClip clip)
    {
        // The clip name is lowercased before the substring test, so only lowercase exclusion
        // entries can match.
        string n = clip.name.ToLowerInvariant();
        return ExcludedClipSubstrings.Any(x => n.Contains(x));
    }

    /// <summary>Acha (e cacheia) um clipe de clique já carregado pelo jogo; nova busca no máximo a cada 5s.</summary>
    public static AudioClip GetUiClickClip()
    {
        // A found clip is reused until Unity reports it destroyed through the null check, after
        // which a new search runs.
        if (_uiClickClipResolved && _uiClickClip != null) return _uiClickClip;
        // The retry time is set before scanning, so a scan that finds nothing blocks further scans
        // for 5 s; unscaledTime keeps this working while timeScale is 0.
        if (Time.unscaledTime < _nextVanillaClickSearch) return null;
        _nextVanillaClickSearch = Time.unscaledTime + UiClickSearchRetry;

        AudioClip[] clips = Resources.FindObjectsOfTypeAll<AudioClip>();
        // Candidates are tried in list order, each one scanning every loaded clip, so an earlier
        // candidate with any match wins regardless of clip order.
        foreach (string candidate in UiClickClipCandidates)
            foreach (AudioClip clip in clips)
            {
                if (clip == null || IsExcludedClip(clip) || !clip.name.ToLowerInvariant().Contains(candidate)) continue;
                _uiClickClip = clip;
                _uiClickClipResolved = true;
                return clip;
            }
        return null;
    }

    private static AudioSource GetUiClickSource()
    {
        // One GameObject kept across scene loads, created on first use and recreated if it has
        // been destroyed.
        if (_uiClickSource != null) return _uiClickSource;
        GameObject go = new GameObject("ValheimRaces_UiClick");
        UnityEngine.Object.DontDestroyOnLoad(go);
        _uiClickSource = go.AddComponent<AudioSource>();
        return _uiClickSource;
    }

    public static void PlayUiClickSound()
    {
        try
        {
            // No sound in headless mode or inside the minimum gap after the last played click.
            if (IsHeadless() || Time.unscaledTime < _nextUiClickAllowed) return;
            AudioClip clip = GetUiClickClip();
            if (clip == null) return;
            // The gap starts only when a clip is actually played, so failed lookups don't delay
            // the next click.
            _nextUiClickAllowed = Time.unscaledTime + UiClickMinInterval;
            // PlayOneShot lets overlapping clicks mix on the single source instead of cutting each
            // other off.
            GetUiClickSource().PlayOneShot(clip);
        }
        catch (Exception ex)
        {
            // Failures are logged and never propagate to the UI code that asked for the click.
            Instance?.Logger.LogWarning("[ValheimRaces] Falha ao tocar som de clique: " + ex.Message);
        }
    }

    private static List<AudioClip> FindAudioClipsContaining(string text)
    {
        // Null text becomes "", and an empty needle matches every loaded clip because Contains("")
        // is true.
        string needle = (text ?? "").Trim().ToLowerInvariant();
        return Resources.FindObjectsOfTypeAll<AudioClip>()
            .Where(c => c != null && c.name.ToLowerInvariant().Contains(needle))
            .OrderBy(c => c.name, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    private static void ListAudioClipsContaining(Action<string> output, string text)
    {
        List<AudioClip> clips = FindAudioClipsContaining(text);
        output(string.Format("[vr_listar_sons] Clipes carregados com '{0}' no nome:", text));
        // Duplicate names are printed once, but the count covers every clip; for example, two
        // clips named the same print one line and a count of 2.
        foreach (string name in clips.Select(c => c.name).Distinct())
            output("[vr_listar_sons]   " + name);
        output(string.Format("[vr_listar_sons] {0} clipe(s) encontrado(s).", clips.Count));
    }

    private static bool PlayAudioClipContaining(Action<string> output, string text)
    {
        // Plays the alphabetically first match through the UI click source, with no headless check
        // and no rate limit.
        AudioClip clip = FindAudioClipsContaining(text).FirstOrDefault();
        if (clip == null)
        {
            output(string.Format("[vr_testarsom] Nenhum clipe carregado com '{0}' no nome.", text));
            return false;
        }
        GetUiClickSource().PlayOneShot(clip);
        output("[vr_testarsom] Tocando: " + clip.name);
        return true;
    }
}
