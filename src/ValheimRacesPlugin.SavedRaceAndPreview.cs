/*
 * Keeps a character's race and devotion choice in PlayerPrefs, restores it onto the local player's
 * ZDO, and copies race visuals onto dolls that have no ZNetView and onto the character-select
 * preview. Save keys combine the character ID with a server key (remote host and port, or the
 * world name), cached in static fields, and a separate name-only key remembers the last race
 * across worlds. Restoring falls back from the saved value to the session's preview pick, then the
 * name-only key, then Human. In the preview, ApplyPreviewRace picks the target race,
 * ApplyPreviewRaceDirect clears and rebuilds attachments when the race or gender changes, and
 * PollPreviewGenderChange re-runs it when needed. The preview functions share the cached preview
 * instance, the last applied race and gender, and the skin and hair captured before any race
 * forced them.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

public partial class ValheimRacesPlugin : BaseUnityPlugin
{
    // ══════════════ SINCRONIZAÇÃO DE DOLLS EXTERNOS ══════════════
    public static void SyncExternalDolls()
    {
        // Does nothing on a headless instance, before the plugin or local player exist, or when
        // the local race is empty or disabled.
        if (IsHeadless() || Instance == null || Player.m_localPlayer == null) return;
        string race = GetRace(Player.m_localPlayer);
        if (string.IsNullOrWhiteSpace(race) || !IsRaceEnabled(race)) return;

        // Inactive objects are included, so dolls under hidden panels are found too; every call
        // scans the whole scene.
        VisEquipment[] allVis = UnityEngine.Object.FindObjectsByType<VisEquipment>(FindObjectsInactive.Include, FindObjectsSortMode.None);
        foreach (VisEquipment vis in allVis)
        {
            if (vis == null) continue;
            // Only dolls that are neither the local player nor networked (no ZNetView) are changed
            // here.
            if (vis.gameObject == Player.m_localPlayer.gameObject) continue;
            if (vis.GetComponent<ZNetView>() != null) continue;

            // LastDollAppliedRace is keyed by Unity instance ID. A doll seen for the first time
            // leaves lastRace null, which never equals a non-empty race, so it always gets one
            // application; after that it is skipped until the local race changes.
            int id = vis.GetInstanceID();
            LastDollAppliedRace.TryGetValue(id, out string lastRace);
            if (lastRace == race) continue;

            // Aplica apenas anexos de raça (orelhas/corno/olhos) e a escala da raça.
            ApplyRaceAttachmentsOnly(vis, race, lastRace);
            // Recorded after applying, so the next call skips this doll while the race stays the
            // same.
            LastDollAppliedRace[id] = race;
            Instance.Logger.LogInfo($"[ValheimRaces/Diag] Anexos de raça aplicados num boneco externo: '{vis.gameObject.name}'.");
        }
    }

    public static void RegisterListDollsCommand()
    {
        // Registers the "listdolls" console command. It prints every VisEquipment, inactive ones
        // included, with its active state, whether it has a ZNetView, whether it is the local
        // player, and its hierarchy path, and also writes each line to the log when the plugin
        // instance exists.
        new Terminal.ConsoleCommand("listdolls", "Lista todo VisEquipment na cena (debug AzuEPI/preview).", (args) => {
            var all = UnityEngine.Object.FindObjectsByType<VisEquipment>(FindObjectsInactive.Include, FindObjectsSortMode.None);
            args.Context.AddString($"[ValheimRaces] {all.Length} VisEquipment encontrado(s):");
            foreach (var vis in all)
            {
                if (vis == null) continue;
                bool isLocal = Player.m_localPlayer != null && vis.gameObject == Player.m_localPlayer.gameObject;
                bool hasZnet = vis.GetComponent<ZNetView>() != null;
                bool isActive = vis.gameObject.activeInHierarchy;
                string path = GetHierarchyPath(vis.transform);
                string line = $" - '{vis.gameObject.name}' | ativo={isActive} | ZNetView={hasZnet} | local={isLocal} | caminho={path}";
                args.Context.AddString(line);
                Instance?.Logger.LogInfo($"[ValheimRaces/Diag] listdolls: {line}");
            }
        });
    }

    private static string GetHierarchyPath(Transform t)
    {
        // A null transform gives an empty path.
        if (t == null) return "";
        string path = t.name;
        Transform p = t.parent;
        // The guard stops after 20 ancestors, so a transform nested 25 levels deep shows only its
        // nearest 20 parents plus its own name.
        int guard = 0;
        while (p != null && guard++ < 20)
        {
            path = p.name + "/" + path;
            p = p.parent;
        }
        return path;
    }

    // Anexa os anexos da raça no boneco (orelhas, corno, presas, olhos) e aplica a escala da raça.
    private static void ApplyRaceAttachmentsOnly(VisEquipment vis, string race, string lastRace)
    {
        // Returns on a missing plugin instance, doll or race, leaving the doll unchanged.
        if (Instance == null || vis == null || string.IsNullOrWhiteSpace(race)) return;
        Transform root = vis.transform;
        // The head may be null; then tusks and eyes are skipped below, while ears, horns and scale
        // are still handled.
        Transform head = Instance.FindHead(root, 0);
        bool isFemale = IsFemaleModel(vis);

        // Remove orelhas/corno que não são da raça atual (troca de raça entre visitas).
        Instance.RemoveHeadAttachmentDirect(root, "Ears");
        // Every race attachment is removed before any are added, so a doll that switches race
        // keeps no pieces from the old one. Ears and horns are looked up under the root; eyes and
        // tusks are looked up under the head.
        Instance.RemoveHeadAttachmentDirect(root, "OrcEars");
        Instance.RemoveHeadAttachmentDirect(head, "HighElfEyes");
        Instance.RemoveHeadAttachmentDirect(head, "OrcTuskUpper");
        Instance.RemoveHeadAttachmentDirect(head, "OrcTuskLower");
        Instance.RemoveHeadAttachmentDirect(root, "Horn");

        // Reaplica a escala.
        Player owner = vis.GetComponent<Player>() ?? vis.GetComponentInParent<Player>();
        root.localScale = GetFinalScale(owner, race);

        // The ear color defaults to white, or to the race skin color when the race forces skin. A
        // configured EarColor overrides both unless it parses to a color with a negative x, which
        // is treated as unset.
        Vector3 earColor = RaceUsesForcedSkin(race) ? GetRaceSkinColor(race) : Vector3.one;
        if (Races.TryGetValue(race, out RaceConfig cfg))
        {
            Vector3 customEar = ParseColorConfig(cfg.EarColor, InvalidColor);
            if (customEar.x >= 0f) earColor = customEar;
        }
        Color earCol = ToColor(earColor);

        // Jotun, Dwarf and Orc get the orc ears; Elf, DarkElf, Efrit and Vanir get the pointed
        // ears. Jotun, Efrit and Vanir also get a horn, and Vanir always passes true for the
        // female flag whatever the model. A race with no case here, Human included, ends with no
        // attachments after the removal above.
        switch (race)
        {
            case RaceJotun:
                Instance.ApplyOrcEarsDirect(root, earCol, isFemale);
                Instance.ApplyHornDirect(root, isFemale);
                break;
            case RaceDwarf:
                Instance.ApplyOrcEarsDirect(root, earCol, isFemale);
                break;
            case RaceOrc:
                Instance.ApplyOrcEarsDirect(root, earCol, isFemale);
                if (head != null) Instance.ApplyOrcTuskDirect(head);
                break;
            case RaceDarkElf:
            case RaceElf:
                Instance.ApplyEarsDirect(root, earCol, isFemale);
                break;
            case RaceEfrit:
                Instance.ApplyEarsDirect(root, earCol, isFemale);
                Instance.ApplyHornDirect(root, isFemale);
                break;
            case RaceVanir:
                Instance.ApplyEarsDirect(root, earCol, isFemale);
                Instance.ApplyHornDirect(root, true);
                break;
        }

        // The eye object is created for every race whenever a head is found; only its color
        // depends on the race.
        if (head != null) Instance.ApplyHighElfEyesPreview(head, race);

        // Propaga a layer do boneco externo aos filhos.
        SetLayerRecursively(root, root.gameObject.layer);
    }

    /// <summary>
    /// Walks every descendant depth-first and sets each to the same layer.
    /// </summary>
    private static void SetLayerRecursively(Transform t, int layer)
    {
        if (t == null) return;
        t.gameObject.layer = layer;
        for (int i = 0; i < t.childCount; i++) SetLayerRecursively(t.GetChild(i), layer);
    }

    // Chave visual por personagem (ID do jogador).
    private static string GetVisualKey(Player player)
    {
        // Null players and player ID 0 both give an empty key.
        if (player == null) return "";
        long pid = GetPlayerIdLong(player);
        return pid != 0 ? pid.ToString() : "";
    }

    /// <summary>
    /// Any exception from GetPlayerID is swallowed and reported as 0, which callers treat as an
    /// unknown ID.
    /// </summary>
    private static long GetPlayerIdLong(Player player)
    {
        if (player == null) return 0;
        try
        {
            return player.GetPlayerID();
        }
        catch {  }
        return 0L;
    }
    // ══════════════ RESTAURAÇÃO LOCAL PROTEGIDA ══════════════
    private void RestoreLocalSavedRaceIfNeeded()
    {
        // isRestoringLocalRace makes a nested call during a restore in progress return at once.
        if (isRestoringLocalRace) return;
        Player player = Player.m_localPlayer;
        if (player == null) return;

        string saved = GetSavedLocalRace();
        string current = GetRace(player);

        // Fallback para restauração: se o prefs está vazio e o ZDO não tem raça,
        // usa a raça lembrada na seleção, depois a última raça global do personagem, e por fim humano.
        if ((string.IsNullOrWhiteSpace(saved) || !IsRaceEnabled(saved)) && string.IsNullOrWhiteSpace(current))
        {
            if (!string.IsNullOrWhiteSpace(_sessionSelectedPreviewRace) && IsRaceEnabled(_sessionSelectedPreviewRace))
            {
                saved = _sessionSelectedPreviewRace;
            }
            else
            {
                string localPlayerName = player.GetPlayerName();
                string lastGlobal = !string.IsNullOrWhiteSpace(localPlayerName) ? GetLastRaceGlobal(localPlayerName) : "";
                saved = !string.IsNullOrWhiteSpace(lastGlobal) && IsRaceEnabled(lastGlobal) ? lastGlobal : RaceHuman;
            }
        }

        if (string.IsNullOrWhiteSpace(saved) || !IsRaceEnabled(saved)) return;

        // Prefs are written to the ZDO only when it has no race. An existing race is never
        // overwritten here; it is only locked.
        if (string.IsNullOrWhiteSpace(current))
        {
            ZNetView zLocal = GetCachedZNetView(player);
            // Without a ZDO this returns before setting the flag, so a later call can try again.
            if (zLocal == null || zLocal.GetZDO() == null) return;

            // The flag is reset in finally, so an exception during the restore cannot leave later
            // restores blocked.
            isRestoringLocalRace = true;
            try
            {
                long playerId = GetPlayerIdLong(player);
                // The network map is keyed by player ID and is skipped while the ID is still 0.
                if (playerId != 0L) NetworkRaces[playerId] = saved;

                ForceSetZdoRace(player, saved);
                ForceSetRaceVisualZdo(player, saved);
                SetZdoLocked(player, true);

                // current is empty on this path, so the broadcast reports no previous race.
                BroadcastRace(player, saved, current);
                ApplyRaceWithDelays(player);
            }
            finally
            {
                isRestoringLocalRace = false;
            }
        }
        else
        {
            SetZdoLocked(player, true);
        }
    }

    private void RestoreLocalSavedDevotionIfNeeded()
    {
        Player player = Player.m_localPlayer;
        if (player == null) return;

        // A devotion already on the player always wins; the saved value only fills an empty one.
        if (HasDevotion(player)) return;

        string saved = GetSavedLocalDevotion();
        if (string.IsNullOrWhiteSpace(saved)) return;
        // The saved devotion must be a key of Races whose Enabled value is true, so devotions and
        // races share that dictionary.
        if (!Races.TryGetValue(saved, out RaceConfig cfg) || !cfg.Enabled.Value) return;

        ZNetView znet = GetCachedZNetView(player);
        if (znet == null || znet.GetZDO() == null) return;

        // The value is written straight into the ZDO, then the status effect is rebuilt for the
        // player's current race.
        znet.GetZDO().Set(ZdoDevotionKey, saved);
        UpdateRaceStatusEffect(player, GetRace(player));
    }

    private static string GetSavedLocalDevotion()
    {
        // Reads the key scoped by character and server; any exception gives an empty string.
        try { return PlayerPrefs.GetString(GetLocalSavePrefix() + "Devotion", ""); }
        catch { return ""; }
    }

    private static void SaveLocalDevotion(string god)
    {
        // Empty values are ignored. The scoped key and the name-only key are both written, then
        // flushed with Save.
        if (string.IsNullOrWhiteSpace(god)) return;
        try
        {
            PlayerPrefs.SetString(GetLocalSavePrefix() + "Devotion", god);
            string name = Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerName() : null;
            if (!string.IsNullOrWhiteSpace(name))
                PlayerPrefs.SetString(GetGlobalDevotionKeyByName(name), god);
            PlayerPrefs.Save();
        }
        catch {  }
    }

    /// <summary>
    /// This key has no character ID or server part, so characters with the same name share it
    /// across worlds; for example, "Bjorn Iron" gives
    /// "ValheimRaces_nBjorn_Iron_LastDevotionGlobal".
    /// </summary>
    private static string GetGlobalDevotionKeyByName(string characterName) =>
        "ValheimRaces_n" + SanitizeKey(characterName) + "_LastDevotionGlobal";

    private static string GetLastDevotionGlobal(string characterName)
    {
        // An empty name gives an empty string without reading prefs.
        if (string.IsNullOrWhiteSpace(characterName)) return "";
        try { return PlayerPrefs.GetString(GetGlobalDevotionKeyByName(characterName), ""); }
        catch { return ""; }
    }

    private static void ClearLocalSavedDevotion()
    {
        try
        {
            // Deletes both the scoped and the name-only devotion keys; the name-only key is
            // skipped when no local player name is available.
            PlayerPrefs.DeleteKey(GetLocalSavePrefix() + "Devotion");
            string name = Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerName() : null;
            if (!string.IsNullOrWhiteSpace(name))
                PlayerPrefs.DeleteKey(GetGlobalDevotionKeyByName(name));
            PlayerPrefs.Save();
        }
        catch {  }
    }
    /// <summary>
    /// Builds the "ValheimRaces_c{id}_s{server}_" prefix shared by every scoped key, and reuses the
    /// cached value while the ZNet instance and the player ID stay the same.
    /// </summary>
    private static string GetLocalSavePrefix()
    {
        // O playerId só é válido após o personagem estar carregado no mundo; antes disso a chave usa "unknown".
        long playerId = 0;
        try
        {
            if (Player.m_localPlayer != null)
                playerId = Player.m_localPlayer.GetPlayerID();
        }
        catch {  }

        // Before the character loads the ID is 0, so the prefix uses "unknown" and differs from
        // the one built once the ID is known.
        string localCid = playerId != 0L ? playerId.ToString() : "unknown";

        // Comparing the raw ID means the prefix is rebuilt as soon as the character loads, and
        // again whenever ZNet.instance is replaced.
        if (_cachedSavePrefix != null && _cachedZNetInstance == ZNet.instance && _cachedCharacterId == playerId)
            return _cachedSavePrefix;

        string serverKey = "local";
        try
        {
            if (ZNet.instance != null)
            {
                // A remote client is keyed by the server address; a server or host is keyed by the
                // world name.
                if (!ZNet.instance.IsServer())
                {
                    // Cliente conectado a servidor remoto: usa host_porta como ServerKey.
                    string host = "";
                    int port = 0;

                    // Both fields are read through reflection; a missing field or an unparsable
                    // port leaves an empty host or port 0.
                    FieldInfo hostField = AccessTools.Field(typeof(ZNet), "m_serverHost");
                    FieldInfo portField = AccessTools.Field(typeof(ZNet), "m_serverPort");

                    if (hostField != null) host = hostField.GetValue(ZNet.instance)?.ToString() ?? "";
                    if (portField != null) int.TryParse(portField.GetValue(ZNet.instance)?.ToString() ?? "", out port);

                    // The port is added only when it is positive, so a host "srv" with port 2456
                    // gives "srv_2456", and with port 0 just "srv".
                    if (!string.IsNullOrWhiteSpace(host))
                        serverKey = host + (port > 0 ? "_" + port : "");
                }
                else
                {
                    // Modo SinglePlayer ou Servidor Host Local: usa o nome do mundo
                    MethodInfo worldNameMethod = AccessTools.Method(typeof(ZNet), "GetWorldName");
                    // A null world name falls back to "local".
                    if (worldNameMethod != null)
                        serverKey = worldNameMethod.Invoke(ZNet.instance, null)?.ToString() ?? "local";
                }
            }
        }
        catch {  }

        // For example, ID 12345 on world "My World" gives "ValheimRaces_c12345_sMy_World_".
        _cachedSavePrefix = "ValheimRaces_c" + localCid + "_s" + SanitizeKey(serverKey) + "_";
        _cachedZNetInstance = ZNet.instance;
        _cachedCharacterId = playerId;
        _cachedServerKey = serverKey;
        return _cachedSavePrefix;
    }

    /// <summary>
    /// Replaces every character that is not a letter, digit or hyphen with an underscore, keeping
    /// the length; char.IsLetterOrDigit accepts non-ASCII letters, so they are kept. A null or
    /// blank value becomes "unknown".
    /// </summary>
    private static string SanitizeKey(string value)
    {
        if (string.IsNullOrWhiteSpace(value)) return "unknown";
        char[] chars = value.ToCharArray();
        for (int i = 0; i < chars.Length; i++)
            if (!char.IsLetterOrDigit(chars[i]) && chars[i] != '-') chars[i] = '_';
        return new string(chars);
    }

    private static string GetSavedLocalRace()
    {
        try { return PlayerPrefs.GetString(GetLocalSavePrefix() + "Race", ""); }
        catch { return ""; }
    }

    private static bool HasSavedLocalRaceLocked()
    {
        // The lock is stored as the integer 1; a missing key or any exception reads as unlocked.
        try { return PlayerPrefs.GetInt(GetLocalSavePrefix() + "Locked", 0) == 1; }
        catch { return false; }
    }

    /// <summary>
    /// Passing false for locked leaves an existing lock in place; ClearLocalSavedRace is what
    /// deletes it. Unlike SaveGlobalRaceForCharacterCreation, this does not check whether the race
    /// is enabled.
    /// </summary>
    private static void SaveLocalRace(string race, bool locked)
    {
        if (string.IsNullOrWhiteSpace(race)) return;

        try
        {
            PlayerPrefs.SetString(GetLocalSavePrefix() + "Race", race);
            if (locked) PlayerPrefs.SetInt(GetLocalSavePrefix() + "Locked", 1);
            PlayerPrefs.Save();
        }
        catch {  }

        // The name-only key is written in its own try block, so a failure on the scoped key does
        // not stop it.
        string localPlayerName = null;
        try { localPlayerName = Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerName() : null; }
        catch {  }

        if (!string.IsNullOrWhiteSpace(localPlayerName))
        {
            try
            {
                PlayerPrefs.SetString(GetGlobalRaceKeyByName(localPlayerName), race);
                PlayerPrefs.Save();
            }
            catch {  }
        }
    }

    private static string GetGlobalRaceKeyByName(string characterName) =>
        "ValheimRaces_n" + SanitizeKey(characterName) + "_LastRaceGlobal";

    private static string GetLastRaceGlobal(string characterName)
    {
        if (string.IsNullOrWhiteSpace(characterName)) return "";
        try { return PlayerPrefs.GetString(GetGlobalRaceKeyByName(characterName), ""); }
        catch { return ""; }
    }

    // Salva última raça escolhida globalmente (entre mundos), usada no preview/pré-visualização do char select.
    public static void SaveGlobalRaceForCharacterCreation(string characterName, string race)
    {
        if (string.IsNullOrWhiteSpace(characterName) || string.IsNullOrWhiteSpace(race)) return;
        // Disabled races are not stored, so the preview memory only holds races that were enabled
        // when saved.
        if (!IsRaceEnabled(race)) return;
        try
        {
            PlayerPrefs.SetString(GetGlobalRaceKeyByName(characterName), race);
            PlayerPrefs.Save();
        }
        catch {  }
    }

    private static void ClearLocalSavedRace()
    {
        try
        {
            // Removes the scoped race and its lock but keeps the name-only race, so the restore
            // fallback can still find it.
            PlayerPrefs.DeleteKey(GetLocalSavePrefix() + "Race");
            PlayerPrefs.DeleteKey(GetLocalSavePrefix() + "Locked");
            PlayerPrefs.Save();
        }
        catch {  }
    }

    private static bool IsClientConnectedToRemoteServer()
    {
        try
        {
            // A client is remote when ZNet exists and is not the server; exceptions count as not
            // remote.
            return ZNet.instance != null && !ZNet.instance.IsServer();
        }
        catch
        {
            return false;
        }
    }

    private static bool IsSinglePlayer()
    {
        try
        {
            if (ZNet.instance == null) return false;
            // A server with at most one player counts as single player, so a host with no one else
            // connected also counts.
            return ZNet.instance.IsServer() && ZNet.instance.GetNrOfPlayers() <= 1;
        }
        catch
        {
            return false;
        }
    }

    public static string GetRaceTooltipText(string race)
    {
        // Races missing from the config give an empty tooltip.
        if (!Races.TryGetValue(race, out RaceConfig cfg))
            return "";
        return BuildTooltip(cfg);
    }

    // ══════════════ PREVIEW (HOOK NO DISPLAY UPDATE ORIGINAL PARA APLICAÇÃO DA RAÇA CORRETA) ══════════════
    private static void ApplyPreviewRace(FejdStartup fejd, PlayerProfile profile)
    {
        if (fejd == null || profile == null || Instance == null) return;

        // Clearing the cached instance forces the call below to reset the originals and the last
        // applied state whenever a preview exists, so each profile update runs a full pass.
        _cachedPreviewPlayerInstance = null; // Garante invalidação limpa da memória a cada atualização
        InvalidateVisualSessionCacheIfNewPreview(fejd);

        // A raça selecionada na sessão só vale se houve um clique explícito pendente numa raça.
        string name = null;
        try { name = profile.GetName(); } catch { }

        // The session's race is used only while an explicit click is still pending.
        string race = UserJustClickedRacePending ? _sessionSelectedPreviewRace : null;

        // Validação: a raça explícita só vale se o nome digitado (campo de texto) corresponde ao perfil atual.
        if (!string.IsNullOrWhiteSpace(name) && !string.IsNullOrWhiteSpace(race))
        {
            // Names are compared trimmed and case-insensitively, so a typed " ragnar " matches the
            // profile "Ragnar".
            bool nameMatches = !string.IsNullOrWhiteSpace(_typedNamePreview) &&
                               string.Equals(_typedNamePreview.Trim(), name.Trim(), StringComparison.OrdinalIgnoreCase);

            // On a mismatch the click and its flag are dropped, so a pick made for one name is not
            // applied to another profile.
            if (!nameMatches)
            {
                // Reset: o perfil não corresponde ao nome digitado, invalida a raça selecionada na sessão/flag.
                race = null;
                _sessionSelectedPreviewRace = null;
                UserJustClickedRacePending = false;
            }
        }

        // Salva o global (para ser carregado como lembrança ao recriar o mesmo personagem)
        if (!string.IsNullOrWhiteSpace(name) && !string.IsNullOrWhiteSpace(race) && IsRaceEnabled(race))
        {
            // After saving, the pending click is consumed, but race keeps its value for this pass;
            // later refreshes read the choice back from the name-only key.
            SaveGlobalRaceForCharacterCreation(name, race);

            // Consumimos a escolha pendente somente depois de tê-la aplicado à criação.
            _sessionSelectedPreviewRace = null;
            UserJustClickedRacePending = false;
            _typedNamePreview = null;
        }

        // The target is the explicit click if it is enabled, then the name-only race, then Human.
        string targetRace = !string.IsNullOrWhiteSpace(race) && IsRaceEnabled(race) ? race : null;

        if (string.IsNullOrWhiteSpace(targetRace) && !string.IsNullOrWhiteSpace(name))
        {
            targetRace = GetLastRaceGlobal(name);
        }

        if (string.IsNullOrWhiteSpace(targetRace) || !IsRaceEnabled(targetRace))
            targetRace = RaceHuman;

        ApplyPreviewRaceDirect(fejd, targetRace);
    }

    // Lê o texto digitado atual no campo de nome do personagem (null se não disponível).
    // Lê o valor do campo privado do FejdStartup via Reflection.
    private static string ReadTypedCharacterName(FejdStartup fejd)
    {
        try
        {
            // NewCharacterNameField is read through reflection and its "text" property is looked
            // up at run time; any failure or a non-string value gives null.
            object field = NewCharacterNameField?.GetValue(fejd);
            if (field == null) return null;
            var textProperty = field.GetType().GetProperty("text");
            return textProperty?.GetValue(field) as string;
        }
        catch { return null; }
    }

    private static void InvalidateVisualSessionCacheIfNewPreview(FejdStartup fejd)
    {
        // A different preview instance resets the captured skin and hair, the forced flags and the
        // last applied race and gender, so the new model is read again from scratch.
        Player current = fejd != null ? fejd.GetPreviewPlayer() : null;
        if (current == _cachedPreviewPlayerInstance) return;

        _cachedPreviewPlayerInstance = current;
        _originalPreviewSkin = null;
        _originalPreviewHair = null;
        _previewSkinForced = false;
        _previewHairForced = false;
        _lastFullyAppliedRace = null;
        _lastAppliedIsFemale = false;
    }

    public static void PollPreviewGenderChange(FejdStartup fejd)
    {
        if (fejd == null) return;

        // Tenta ler o campo de nome o quanto antes, antes da validação do PlayerProfile
        string typed = ReadTypedCharacterName(fejd);
        // A null read keeps the last typed name that was captured.
        if (typed != null) _typedNamePreview = typed;

        Player currentPreview = fejd.GetPreviewPlayer();
        if (currentPreview == null) return;

        InvalidateVisualSessionCacheIfNewPreview(fejd);

        // When nothing has been applied to this preview yet, the session race is applied, or the
        // name-only race, or Human, and the poll ends there.
        if (string.IsNullOrWhiteSpace(_lastFullyAppliedRace))
        {
            string race = _sessionSelectedPreviewRace;
            if (string.IsNullOrWhiteSpace(race) || !IsRaceEnabled(race))
            {
                string localPlayerName = null;
                try { localPlayerName = currentPreview.GetPlayerName(); }
                catch {  }

                string lastGlobal = !string.IsNullOrWhiteSpace(localPlayerName) ? GetLastRaceGlobal(localPlayerName) : null;
                race = !string.IsNullOrWhiteSpace(lastGlobal) && IsRaceEnabled(lastGlobal) ? lastGlobal : RaceHuman;
            }

            ApplyPreviewRaceDirect(fejd, race);
            return;
        }

        // After the first application, polling only reacts while a session race is set and the
        // preview is the cached one.
        if (currentPreview != _cachedPreviewPlayerInstance || string.IsNullOrWhiteSpace(_sessionSelectedPreviewRace))
            return;

        // A gender toggle changes the model without changing the race, so the race is applied
        // again to rebuild gender-specific ears and horns.
        bool isFemalePolled = IsFemaleModel(currentPreview);
        if (isFemalePolled != _lastAppliedIsFemale)
        {
            ApplyPreviewRaceDirect(fejd, _sessionSelectedPreviewRace);
        }
    }

    /// <summary>
    /// Applies a race to the character-select preview, doing a full clear and rebuild only when the
    /// race or gender differs from the last full pass; otherwise it refreshes attachments and
    /// colors.
    /// </summary>
    public static void ApplyPreviewRaceDirect(FejdStartup fejd, string race, bool isRetryPass = false)
    {
        if (fejd == null || Instance == null || string.IsNullOrWhiteSpace(race) || !IsRaceEnabled(race)) return;

        Player preview = fejd.GetPreviewPlayer();
        if (preview == null) return;

        InvalidateVisualSessionCacheIfNewPreview(fejd);
        // Storing the race here is what PollPreviewGenderChange and the retry coroutine compare
        // against.
        _sessionSelectedPreviewRace = race;

        // The original skin and hair are captured only while no race forces them. For example,
        // going from Human to Orc captures the human colors; going on from Orc to Elf keeps them,
        // so the clear restores the human skin and not the orc skin.
        if (!_previewSkinForced)
            _originalPreviewSkin = Instance.GetCurrentSkinVector(preview);
        if (!_previewHairForced)
            _originalPreviewHair = Instance.GetCurrentHairVector(preview);

        bool isFemaleNow = IsFemaleModel(preview);
        bool forcePass = (race != _lastFullyAppliedRace || isFemaleNow != _lastAppliedIsFemale);

        // The previous flags are kept so the clear restores only what the previous race forced.
        bool wasSkinForced = _previewSkinForced;
        bool wasHairForced = _previewHairForced;

        _previewSkinForced = RaceUsesForcedSkin(race);
        _previewHairForced = RaceUsesForcedHair(race);

        if (forcePass)
        {
            ClearPreviewVisuals(preview, wasSkinForced, wasHairForced);
            ApplyScale(preview, GetRaceScale(race));
        }

        Transform head = Instance.FindHead(preview.transform, 0);
        // Without a head this stops after the clear and the scale change and leaves
        // _lastFullyAppliedRace unchanged, so the next poll tries the full application again.
        if (head == null) return;

        if (_previewSkinForced && forcePass)
        {
            // The forced skin takes its hue from the race and its brightness, clamped to the race
            // limits, from the current skin, which the clear has just restored to the player's own
            // color.
            Instance.ApplySkin(preview, BlendRaceHueWithBrightness(GetRaceSkinColor(race), Instance.GetCurrentSkinVector(preview), GetRaceMinSkinBrightness(race), GetRaceMaxSkinBrightness(race)));
        }

        // Pós-aplicação de formato e cor
        Color earColor = ToColor(GetRaceEarColorForPreview(preview, race));
        switch (race)
        {
            case RaceJotun:
                Instance.ApplyOrcEarsDirect(preview.transform, earColor, isFemaleNow);
                Instance.ApplyHornDirect(preview.transform, isFemaleNow);
                break;
            case RaceDwarf:
                Instance.ApplyOrcEarsDirect(preview.transform, earColor, isFemaleNow);
                break;
            case RaceOrc:
                Instance.ApplyOrcEarsDirect(preview.transform, earColor, isFemaleNow);
                Instance.ApplyOrcTuskDirect(head);
                break;
            case RaceDarkElf:
            case RaceElf:
                Instance.ApplyEarsDirect(preview.transform, earColor, isFemaleNow);
                break;
            case RaceEfrit:
                Instance.ApplyEarsDirect(preview.transform, earColor, isFemaleNow);
                Instance.ApplyHornDirect(preview.transform, isFemaleNow);
                break;
            case RaceVanir:
                Instance.ApplyEarsDirect(preview.transform, earColor, isFemaleNow);
                Instance.ApplyHornDirect(preview.transform, true);
                break;
        }

        Instance.ApplyHighElfEyesPreview(head, race);

        // Propaga visualmente a cor da orelha para o filho base se já foi instanciado
        Transform existingEars = preview.transform.Find("Ears");
        if (existingEars != null)
        {
            Instance.FixAccessoryMaterials(existingEars, false); // Atualiza o estado da orelha e material
            Instance.ApplyColor(existingEars, earColor);     // Força a propagação instantânea para todas as malhas filhas
        }
        Transform existingOrcEars = preview.transform.Find("OrcEars");
        if (existingOrcEars != null)
        {
            Instance.FixAccessoryMaterials(existingOrcEars, false);
            Instance.ApplyColor(existingOrcEars, earColor);
        }

        Transform highEye = head.Find("HighElfEyes");
        if (highEye != null) Instance.ApplyEyeColor(highEye, GetRaceEyeColor(race));

        // Forced hair is reapplied on every pass, not only on full ones.
        if (_previewHairForced)
        {
            Instance.ApplyHair(preview, GetRaceHairColor(race));
        }

        _lastFullyAppliedRace = race;
        FejdRaceSelectorUI.UpdateAbilityHud(race, preview);
        // The gender is recorded after the HUD update; together with the race it decides whether
        // the next call needs a full pass.
        _lastAppliedIsFemale = isFemaleNow;

        // Segundo passe de compartilhamento (protegido de retentativas em loop)
        if (!isRetryPass && !_previewShareRetryQueued)
        {
            _previewShareRetryQueued = true;
            Instance.StartCoroutine(RetryPreviewEarShare(fejd, preview, race));
        }
    }

    private static IEnumerator RetryPreviewEarShare(FejdStartup fejd, Player targetPreview, string race)
    {
        yield return new WaitForSeconds(0.2f);
        // The flag is cleared before the checks, so a retry that is dropped does not block later
        // ones.
        _previewShareRetryQueued = false;

        if (fejd == null || Instance == null || targetPreview == null) yield break;

        // The retry is dropped if the preview was replaced or another race was chosen during the
        // wait.
        if (targetPreview != _cachedPreviewPlayerInstance || race != _sessionSelectedPreviewRace)
        {
            yield break;
        }

        ApplyPreviewRaceDirect(fejd, race, isRetryPass: true);
    }

    private static void ClearPreviewVisuals(Player preview, bool wasSkinForced, bool wasHairForced)
    {
        if (preview == null) return;

        // Removes every race attachment, including the FadaCorpo and wings pieces, shows the
        // vanilla body again and resets the scale to human. Skin and hair are restored only when
        // the previous race forced them and an original was captured.
        Transform head = Instance.FindHead(preview.transform, 0);

        Instance.RemoveHeadAttachmentDirect(preview.transform, "Ears");
        Instance.RemoveHeadAttachmentDirect(preview.transform, "OrcEars");
        Instance.RemoveHeadAttachmentDirect(preview.transform, "Horn");

        if (head != null)
        {
            Instance.RemoveHeadAttachmentDirect(head, "OrcTuskUpper");
            Instance.RemoveHeadAttachmentDirect(head, "OrcTuskLower");
            Instance.RemoveHeadAttachmentDirect(head, "HighElfEyes");
        }

        Instance.RemoveHeadAttachmentDirect(preview.transform, "FadaCorpo");
        Transform spine2 = SkinnedAccessoryAttacher.FindRealBone(preview.transform, "Spine2");
        if (spine2 != null) Instance.RemoveHeadAttachmentDirect(spine2, "wings");

        // Restaura o corpo vanilla eventualmente ocultado
        SetVanillaBodyRenderersVisible(preview.transform, true);

        ApplyScale(preview, HumanScale);

        if (wasSkinForced && _originalPreviewSkin.HasValue) Instance.ApplySkin(preview, _originalPreviewSkin.Value);
        if (wasHairForced && _originalPreviewHair.HasValue) Instance.ApplyHair(preview, _originalPreviewHair.Value);
    }

    private static Vector3 GetRaceEarColorForPreview(Player preview, string race)
    {
        // A configured ear color that equals the race skin color of a skin-forcing race is blended
        // like the skin, so ears match the face. Any other valid config color is used as it is,
        // and with no valid config the ears take the current skin color, or white without the
        // plugin instance.
        if (Races.TryGetValue(race, out RaceConfig cfg))
        {
            Vector3 custom = ParseColorConfig(cfg.EarColor, InvalidColor);
            if (custom.x >= 0f)
            {
                if (RaceUsesForcedSkin(race) && custom == GetRaceSkinColor(race))
                {
                    return Instance != null ? BlendRaceHueWithBrightness(GetRaceSkinColor(race), Instance.GetCurrentSkinVector(preview), GetRaceMinSkinBrightness(race), GetRaceMaxSkinBrightness(race)) : custom;
                }
                return custom;
            }
        }
        return Instance != null ? Instance.GetCurrentSkinVector(preview) : Vector3.one;
    }

    private void ApplyHighElfEyesPreview(Transform head, string race)
    {
        // Does nothing without a head or a loaded eye prefab.
        if (head == null || HighElfEyesPrefab == null) return;

        // The child is reused when it exists; a new one is given the name that the lookup and
        // removal calls search for, and its item components are stripped.
        Transform eyes = head.Find("HighElfEyes");
        if (eyes == null)
        {
            GameObject go = UnityEngine.Object.Instantiate(HighElfEyesPrefab, head);
            go.name = "HighElfEyes";
            StripItemComponents(go);
            eyes = go.transform;
        }

        // Position, rotation and scale are reset on every call, so a reused object is placed the
        // same way as a new one.
        eyes.localPosition = HighElfEyesPosition;
        eyes.localRotation = Quaternion.Euler(HighElfEyesRotation);
        eyes.localScale = HighElfEyesScale;

        ApplyEyeColor(eyes, GetRaceEyeColor(race));
    }

    // Aplica a raça ao boneco do personagem exibido no menu principal.
    private static IEnumerator ApplyRaceToMenuSitterRoutine(Player sitter, string race, string devotion)
    {
        // Aplica já no próximo frame (após o Awake do Player).
        yield return null;
        ApplyRaceToMenuSitter(sitter, race, devotion);

        // Uma segunda aplicação para cobrir componentes que terminam de carregar depois.
        yield return new WaitForSeconds(0.3f);
        // ApplyRaceToMenuSitter runs twice with the same arguments, so it has to handle being
        // applied again to a sitter that already has the race.
        ApplyRaceToMenuSitter(sitter, race, devotion);
    }
}
