/*
 * Sets up the plugin and runs it while the game plays. It also puts race visuals on the menu
 * sitter and on death ragdolls, and filters unwanted lines out of the BepInEx logs. Awake builds
 * the synced config, loads assets on clients, registers the altar piece and commands, and applies
 * Harmony patches. Update then drives several independent timers: admin cache every 10 s, network
 * race reconciliation every 5 s, local race sync every 2 s, saved race restore every 3 s, config
 * file watching in single player, and a 0.6 s tick. That tick reapplies race visuals and runs the
 * regeneration, heal aura and second wind abilities. Per-player ability state lives in static
 * dictionaries keyed by GetVisualKey, so each tick continues where the previous one stopped.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using ServerSync;
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

public partial class ValheimRacesPlugin : BaseUnityPlugin
{
    /// <summary>
    /// Dresses the menu sitter in the chosen race. The order is scale, forced skin, per-race ears
    /// and horns, eyes, a recolour of the ear roots, eye colour, then forced hair. The scale
    /// includes the devotion bonus only when a devotion string is given. Races without a case in
    /// the switch, Vanir among them, get no ears, horns or tusks on this path.
    /// </summary>
    private static void ApplyRaceToMenuSitter(Player sitter, string race, string devotion)
    {
        // Every visual helper below is an instance method on the plugin, so nothing can run before
        // Awake has set Instance.
        if (sitter == null || Instance == null) return;
        try
        {
            var head = Instance.FindHead(sitter.transform);
            // Without a head nothing is applied at all, not even scale, because the head is needed
            // for tusks and eyes further down.
            if (head == null) return;

            bool isFemale = IsFemaleModel(sitter);
            Vector3 raceScale = GetRaceScale(race);
            if (!string.IsNullOrWhiteSpace(devotion))
                raceScale *= DevotionScaleBonus != null ? DevotionScaleBonus.Value : 1f;
            ApplyScale(sitter, raceScale);
            ScaleCurrentHelmetForRace(sitter, raceScale);

            if (RaceUsesForcedSkin(race))
                Instance.ApplySkin(sitter, BlendRaceHueWithBrightness(GetRaceSkinColor(race), Instance.GetCurrentSkinVector(sitter), GetRaceMinSkinBrightness(race), GetRaceMaxSkinBrightness(race)));

            Color earColor = ToColor(GetRaceEarColorForPreview(sitter, race));

            // Jotun, Dwarf and Orc share the orc-style ears, Elf, Dark Elf and Efrit share the
            // pointed ears, and horns or tusks are added on top for some of them.
            switch (race)
            {
                case RaceJotun:
                    Instance.ApplyOrcEarsDirect(sitter.transform, earColor, isFemale);
                    Instance.ApplyHornDirect(sitter.transform, isFemale);
                    break;
                case RaceDwarf:
                    Instance.ApplyOrcEarsDirect(sitter.transform, earColor, isFemale);
                    break;
                case RaceOrc:
                    Instance.ApplyOrcEarsDirect(sitter.transform, earColor, isFemale);
                    Instance.ApplyOrcTuskDirect(head);
                    break;
                case RaceDarkElf:
                case RaceElf:
                    Instance.ApplyEarsDirect(sitter.transform, earColor, isFemale);
                    break;
                case RaceEfrit:
                    Instance.ApplyEarsDirect(sitter.transform, earColor, isFemale);
                    Instance.ApplyHornDirect(sitter.transform, isFemale);
                    break;
            }

            // Olhos próprios da raça.
            Instance.ApplyHighElfEyesPreview(head, race);
            // Runs after the switch so that accessories just attached under "Ears" or "OrcEars"
            // get their materials fixed and the preview ear colour applied. A missing root is
            // skipped.
            var earsRoot = sitter.transform.Find("Ears");
            if (earsRoot != null)
            {
                Instance.FixAccessoryMaterials(earsRoot, false);
                Instance.ApplyColor(earsRoot, earColor);
            }
            var orcEarsRoot = sitter.transform.Find("OrcEars");
            if (orcEarsRoot != null) { Instance.FixAccessoryMaterials(orcEarsRoot, false); Instance.ApplyColor(orcEarsRoot, earColor); }

            var eyes = head.Find("HighElfEyes");
            // Eye colour is set only when a HighElfEyes child exists under the head.
            if (eyes != null)
                Instance.ApplyEyeColor(eyes, GetRaceEyeColor(race));

            // Aplica o cabelo forçado da raça, se ela tiver uma cor de cabelo definida.
            if (RaceUsesForcedHair(race))
                Instance.ApplyHair(sitter, GetRaceHairColor(race));
        }
        catch (Exception e)
        {
            // Any exception only logs a warning, so the sitter may keep whatever visuals were
            // applied before the failure.
            Instance?.Logger.LogWarning($"Falha ao aplicar raça '{race}' no boneco da fogueira: {e.Message}");
        }
    }


    // Aplica a raça no ragdoll (boneco que fica no lugar do corpo depois que o player morre).
    private static void ApplyRaceVisualToRagdoll(Ragdoll ragdoll, string race)
    {
        // An empty race leaves the ragdoll untouched, so it keeps the default look.
        if (ragdoll == null || string.IsNullOrWhiteSpace(race)) return;

        try
        {
            var ragRoot = ragdoll.transform;
            Vector3 raceScale = GetRaceScale(race);
            // Unlike the menu sitter, the root takes the plain race scale with no devotion bonus.
            ragRoot.localScale = raceScale;

            // The visual child is looked up under three spellings. The first one found is reset to
            // scale 1 below.
            var visual = ragRoot.Find("Visual") ?? ragRoot.Find("_Visual") ?? ragRoot.Find("visual");
            // A escala da raça já vem do ragRoot; o Visual fica em 1 pra não aplicar a escala duas vezes.
            if (visual != null) visual.localScale = Vector3.one;

            var head = Instance.FindHead(ragRoot);
            if (head == null) return;

            // Gender is read from the ragdoll's VisEquipment, which is searched in its children.
            bool isFemale = IsFemaleModel(ragdoll.GetComponentInChildren<VisEquipment>());
            Color ragEarColor = ToColor(GetRagdollEarColor(race));

            switch (race)
            {
                case RaceJotun:
                    Instance.ApplyOrcEarsDirect(ragRoot, ragEarColor, isFemale);
                    Instance.ApplyHornDirect(ragRoot, isFemale);
                    break;
                case RaceDwarf:
                    Instance.ApplyOrcEarsDirect(ragRoot, ragEarColor, isFemale);
                    break;
                case RaceOrc:
                    Instance.ApplyOrcEarsDirect(ragRoot, ragEarColor, isFemale);
                    Instance.ApplyOrcTuskDirect(head);
                    break;
                case RaceDarkElf:
                case RaceElf:
                    Instance.ApplyEarsDirect(ragRoot, ragEarColor, isFemale);
                    break;
                case RaceEfrit:
                    Instance.ApplyEarsDirect(ragRoot, ragEarColor, isFemale);
                    Instance.ApplyHornDirect(ragRoot, isFemale);
                    break;
                // Vanir horns are always requested with the female flag set to true, whatever the
                // model's gender.
                case RaceVanir:
                    Instance.ApplyEarsDirect(ragRoot, ragEarColor, isFemale);
                    Instance.ApplyHornDirect(ragRoot, true);
                    break;
            }

            // Olhos da raça.
            Instance.ApplyHighElfEyesPreview(head, race);

            // Skin goes through VisEquipment.SetSkinColor, found by reflection over public and
            // non-public instance methods. It receives the raw race skin colour, without the
            // brightness blend used for the sitter. If the method is not found, the Invoke is
            // skipped through the null-conditional call.
            if (RaceUsesForcedSkin(race))
            {
                var ragVisEquipment = ragdoll.GetComponentInChildren<VisEquipment>();
                if (ragVisEquipment != null)
                {
                    var setSkinColor = typeof(VisEquipment).GetMethod("SetSkinColor",
                        BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                    setSkinColor?.Invoke(ragVisEquipment, new object[] { GetRaceSkinColor(race) });
                }
            }
        }
        catch (Exception e)
        {
            // The full exception, stack included, is logged, not just its message.
            Instance?.Logger.LogWarning($"[ValheimRaces] Falha ao aplicar raça no ragdoll: {e}");
        }
    }

    /// <summary>
    /// Picks the ragdoll ear colour in this order: the race's own EarColor config, then the forced
    /// skin colour, then white (1, 1, 1). A parsed colour with a negative x is treated as invalid
    /// and falls through to the next option.
    /// </summary>
    private static Vector3 GetRagdollEarColor(string race)
    {
        if (!string.IsNullOrWhiteSpace(race) && Races.TryGetValue(race, out var cfg))
        {
            Vector3 c = ParseColorConfig(cfg.EarColor, InvalidColor);
            if (c.x >= 0f) return c;
        }
        if (RaceUsesForcedSkin(race))
            return GetRaceSkinColor(race);
        return Vector3.one;
    }

    // Detecta dedicated server sem mexer nas flags de launch (ex.: -batchmode): GraphicsDeviceType.Null
    // só existe lá, diferente de Direct3D/Vulkan/etc no client normal.
    private static bool IsHeadless() =>
        SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null;

    /// <summary>
    /// The order matters. Instance is set first because static helpers read it. The lock entry is
    /// added to ConfigSync before any synced entry exists. Assets load only on clients, and
    /// PrewarmUiAssets needs them. Harmony patches go on last, after the altar and commands are
    /// registered.
    /// </summary>
    private void Awake()
    {
        Instance = this;
        SuppressUnityShaderWarningLogs();
        ModConfigSync = new ConfigSync(ModGUID)
        {
            DisplayName = ModName,
            CurrentVersion = ModVersion
        };
        string folder = Path.Combine(Paths.ConfigPath, "ValheimRaces");
        // CreateDirectory does nothing if the folder already exists, so it is safe to call on
        // every start.
        Directory.CreateDirectory(folder);

        MainConfigFile = new ConfigFile(Path.Combine(folder, "valheim.races.cfg"), true);

        // Defaults to locked. Once registered with AddLockingConfigEntry, this entry decides
        // whether synced values can be changed locally.
        var lockConfig = MainConfigFile.Bind("Geral", "TravarConfiguracoes", true,
            "Trava as configs sincronizadas pra só admin do servidor poder mudar. Desligar isso não é recomendado.");
        ModConfigSync.AddLockingConfigEntry(lockConfig);

        CreateTextConfigs();
        CreateRaceConfigs();
        // Subscribed after the text and race configs are created but before the synced entries
        // below are bound.
        MainConfigFile.SettingChanged += OnConfigurationSynchronized;

        EyeGlowPeak = SyncedConfig("Geral","BrilhoOlho", 1f,
            "Intensidade do brilho do olho (emissão), igual pra todas as raças. " +
            "IMPORTANTE: valores acima de 1.0 estouram em branco em cores com mais de " +
            "um canal forte (ex: lilás, roxo-avermelhado) quando o Bloom está desligado — " +
            "só cores 100% puras num canal só (vermelho/verde/azul puro) escapam disso. " +
            "1.0 é o teto seguro que nunca estoura, com ou sem Bloom.");

        EmoteOnTransform = SyncedConfig("Geral","EmoteAoTransformar", true,
            "Toca o emote 'Despair' automaticamente sempre que o player troca de raça.");

        VfxOnTransform = SyncedConfig("Geral","EfeitoVisualAoTransformar", true,
            "Spawna um efeito visual (tipo uma pequena explosão) sempre que o player troca de raça.");

        FillVitalsOnTransform = SyncedConfig("Geral","EncherAoTransformar", true,
            "Enche vida/stamina/eitr até o novo limite (com bônus da raça) assim que o player troca de raça.");

        RacialAbilitiesEnabled = SyncedConfig("Geral","HabilidadesRaciaisAtivas", true,
            "Interruptor geral: desliga TODAS as habilidades raciais especiais de uma vez (Fúria de Sangue, Aura de Cura, Postura de Ferro, Golpe de Oportunidade, Tremor, Segundo Fôlego, Sede de Sangue, Invisível ao Agachar), sem precisar mexer raça por raça. Os atributos normais (vida, dano, resistência, etc) continuam funcionando normal.");

        // A comma-separated list of race IDs. Any registered race may be listed here.
        AltarRaces = SyncedConfig("Altar","RacasDisponiveis",
            "elfodaluz,elfodanoite,anao,humano,efrit,jotun,cavaleirovalhalla,orc",
            "Quais raças aparecem no Altar das Raças, separadas por vírgula (use o ID da raça, ex: 'elfodaluz,anao'). Pode ser qualquer raça cadastrada — Æsir/Vanir ficam de fora de propósito (só por código secreto).");

        AesirAuraPrefab = SyncedConfig("Geral","Aesir_PrefabAura", "GP_Eikthyr",
            "Nome do prefab de efeito visual usado como aura CONSTANTE do Æsir (fica ligado o tempo todo, anexado no player). Reaproveita um VFX que já existe no jogo — por padrão um dos 'Poderes' de chefe (que normalmente só fica ligado enquanto o buff dura). Se não aparecer nada em jogo, olhe o log por um aviso 'não encontrado' e troque o nome aqui, sem precisar recompilar o mod.");

        VanirAuraPrefab = SyncedConfig("Geral","Vanir_PrefabAura", "GP_TheElder",
            "Mesma ideia do Aesir_PrefabAura acima, só que pro Vanir.");

        AltarRecipe = SyncedConfig("Altar","ReceitaDaPeca", "SwordCheat:1",
            "Custo pra construir o Altar das Raças, formato 'Item:Quantidade,Item:Quantidade'.");

        AltarSwitchCostItem = SyncedConfig("Altar","CustoTrocaItem", "Coins",
            "Item cobrado pra trocar de raça depois de já ter escolhido uma vez (nome do prefab do item, ex: 'Coins').");
        AltarSwitchCostAmount = SyncedConfig("Altar","CustoTrocaQuantidade", 50,
            "Quantidade do item acima cobrada pra trocar de raça depois da primeira escolha.");

        DevotionEnabled = SyncedConfig("Altar","Campeao_Ativo", true,
            "Liga/desliga o sistema de Campeão (Æsir/Vanir). Em false, nenhuma raça pode se tornar Campeão e o botão some do Altar.");
        DevotionCostItem = SyncedConfig("Altar","Campeao_CustoItem", "TrophySeekerQueen",
            "Item cobrado pra se tornar Campeão de Æsir ou Vanir (nome do prefab do item, ex: 'TrophySeekerQueen').");
        DevotionCostAmount = SyncedConfig("Altar","Campeao_CustoQuantidade", 3,
            "Quantidade do item acima cobrada pra se tornar Campeão.");
        DevotionScaleBonus = SyncedConfig("Altar","Campeao_BonusEscala", 1.05f,
            "Multiplicador extra de tamanho pro jogador que virou Campeão (em cima da escala normal da raça dele). 1.05 = 5% maior.");

        // Pula assets de UI/fonte/ícone em dedicated server (headless): nada disso é desenhado lá.
        if (!IsHeadless())
        {
            LoadAssets();
            // Antecipa o trabalho de UI do seletor de raça, só depois de LoadAssets ter
            // carregado as referências necessárias.
            FejdRaceSelectorUI.PrewarmUiAssets();
        }

        // Loaded and registered on headless servers too, unlike the UI assets above.
        AltarPrefab = LoadPrefabFromEmbedded("altar_racas");
        RegisterAltarPiece();
        RegisterCommands();
        RegisterListDollsCommand();
        harmony.PatchAll();


        Logger.LogInfo("Valheim Races 2.9.1 carregado!");

        try
        {
            // Logs the write time of the running DLL. A failure here only produces a warning and
            // never stops loading.
            string dllPath = Assembly.GetExecutingAssembly().Location;
            Logger.LogInfo($"[ValheimRaces] DLL compilada em: {File.GetLastWriteTime(dllPath):dd/MM/yyyy HH:mm:ss}");
        }
        catch (Exception e) { Logger.LogWarning($"[ValheimRaces] Não consegui checar data da DLL: {e.Message}"); }
    }

    /// <summary>
    /// Harmony-prefixes LogEvent on BepInEx's console and disk log listeners so that messages
    /// containing SuppressedLogSubstrings are dropped. The types are found by name, so a missing
    /// type is simply skipped. If neither listener could be patched, or anything throws, a warning
    /// is logged and logging carries on unfiltered.
    /// </summary>
    private void SuppressUnityShaderWarningLogs()
    {
        try
        {
            var consoleListenerType = AccessTools.TypeByName("BepInEx.Logging.ConsoleLogListener");
            var diskListenerType = AccessTools.TypeByName("BepInEx.Logging.DiskLogListener");
            var logListenerInterfaceType = AccessTools.TypeByName("BepInEx.Logging.ILogListener");
            MethodInfo logListenerLogEventMethod = logListenerInterfaceType != null
                ? AccessTools.Method(logListenerInterfaceType, "LogEvent") : null;
            // Must find SuppressShaderWarningPrefix as a private static method, or the
            // HarmonyMethod below has no target.
            MethodInfo prefixMethod = typeof(ValheimRacesPlugin).GetMethod("SuppressShaderWarningPrefix", BindingFlags.Static | BindingFlags.NonPublic);

            int patchedCount = 0;
            foreach (var listenerType in new[] { consoleListenerType, diskListenerType })
            {
                if (listenerType == null) continue;
                // Se a classe implementar ILogListener.LogEvent como implementação explícita de interface,
                // AccessTools.Method não acha pelo nome; nesse caso procura pelo InterfaceMap.
                MethodInfo logEventMethod = AccessTools.Method(listenerType, "LogEvent");
                // With an explicit interface implementation, the LogEvent method has a mangled
                // name. The interface map pairs each interface method with the class method that
                // implements it.
                if (logEventMethod == null && logListenerInterfaceType != null && logListenerLogEventMethod != null)
                {
                    try
                    {
                        var interfaceMap = listenerType.GetInterfaceMap(logListenerInterfaceType);
                        for (int i = 0; i < interfaceMap.InterfaceMethods.Length; i++)
                        {
                            if (interfaceMap.InterfaceMethods[i] == logListenerLogEventMethod)
                            {
                                logEventMethod = interfaceMap.TargetMethods[i];
                                break;
                            }
                        }
                    }
                    catch { }
                }
                if (logEventMethod == null) continue;

                harmony.Patch(logEventMethod, prefix: new HarmonyMethod(prefixMethod));
                patchedCount++;
            }

            if (patchedCount == 0)
                Logger.LogWarning("[ValheimRaces] Não achei os listeners de log do BepInEx pra filtrar avisos de shader — não é crítico, segue normal.");
        }
        catch (Exception e)
        {
            Logger.LogWarning($"[ValheimRaces] Falha ao tentar filtrar avisos de shader (não crítico, log segue normal): {e.Message}");
        }
    }

    // Prefix do LogEvent dos listeners: descarta a mensagem se ela tiver algum dos trechos filtrados.
    private static bool SuppressShaderWarningPrefix(object __1)
    {
        try
        {
            if (__1 == null) return true;
            string message = ExtractLogMessage(__1);
            if (message != null)
            {
                foreach (string substring in SuppressedLogSubstrings)
                    if (message.Contains(substring)) return false;
            }
        }
        catch { }
        return true;
    }

    /// <summary>
    /// Reads the Data member first, then Message, trying a property before a field for each name.
    /// If neither gives a value, it falls back to the args' own ToString.
    /// </summary>
    private static string ExtractLogMessage(object eventArgs)
    {
        var t = eventArgs.GetType();
        foreach (string memberName in new[] { "Data", "Message" })
        {
            var memberValue = (t.GetProperty(memberName)?.GetValue(eventArgs))
                ?? (t.GetField(memberName)?.GetValue(eventArgs));
            if (memberValue != null) return memberValue.ToString();
        }
        return eventArgs.ToString();
    }

    /// <summary>
    /// A public entry point so that code outside this class can write to the plugin's logger. It
    /// does nothing before Awake.
    /// </summary>
    public static void LogInfoPublic(string message)
    {
        Instance?.Logger.LogInfo(message);
    }

    private void OnDestroy()
    {
        // Removes only patches made with this Harmony id, including the log-listener prefixes,
        // since those were applied through the same instance.
        harmony.UnpatchAll(harmony.Id);
    }

    private void Update()
    {
        // Called every frame, so RegisterRpcIfNeeded must be cheap once registration has happened.
        RegisterRpcIfNeeded();

        // ZNet exists on both a server and a connected client, so these timers run on both.
        if (ZNet.instance != null)
        {
            adminCacheTimer += Time.deltaTime;
            if (adminCacheTimer >= 10f)
            {
                adminCacheTimer = 0f;
                // RefreshAdminCache, the accessory purge and the chilled-status purge all share
                // the 10 s cadence.
                RefreshAdminCache();
                SkinnedAccessoryAttacher.PurgeDestroyedEntries();
                PurgeExpiredChilledStatus();
            }

            raceReconcileTimer += Time.deltaTime;
            if (raceReconcileTimer >= 5f)
            {
                raceReconcileTimer = 0f;
                ReconcileNetworkRacesWithZdo();
            }
        }

        // Local race sync and restore only matter where there is a local player with a screen, so
        // headless servers skip them.
        if (!IsHeadless())
        {
            syncTimer += Time.deltaTime;
            if (syncTimer >= 2f)
            {
                syncTimer = 0f;
                SyncLocalRace();
            }

            localSaveTimer += Time.deltaTime;
            if (localSaveTimer >= 3f)
            {
                localSaveTimer = 0f;
                RestoreLocalSavedRaceIfNeeded();
                RestoreLocalSavedDevotionIfNeeded();
            }
        }

        // The config file is polled only in single player with a spawned player. In multiplayer
        // the values come through ServerSync.
        if (IsSinglePlayer() && Player.m_localPlayer != null)
        {
            configWatchTimer += Time.deltaTime;
            if (configWatchTimer >= 2f)
            {
                configWatchTimer = 0f;
                CheckConfigFileChanged();
            }
        }

        // The 0.6 s tick. Callees receive the fixed 0.6 as their time step, and the timer is reset
        // to zero rather than reduced by 0.6.
        timer += Time.deltaTime;
        if (timer < 0.6f) return;
        timer = 0f;

        // A headless server applies visuals to every player. The healing ticks run only for
        // players this process owns.
        if (IsHeadless())
        {
            foreach (var player in Player.GetAllPlayers())
            {
                if (player == null) continue;
                ApplyRace(player);
                // Vida, curas e segundo fôlego ficam com o dono do player (o client dele), senão curam em dobro.
                if (!player.IsOwner()) continue;
                RegenerateBonusVitals(player, 0.6f);
                TickStillHealAura(player, 0.6f);
                TickDevotionStillHealAura(player, 0.6f);
                TickSecondWind(player, 0.6f);
            }
            return;
        }

        if (Player.m_localPlayer == null) return;

        var currentPos = Player.m_localPlayer.transform.position;
        // Compares squared distances to avoid a square root. The local player is always refreshed,
        // however far other players are.
        var sqrRadius = RaceApplyMaxDistance * RaceApplyMaxDistance;

        foreach (var player in Player.GetAllPlayers())
        {
            if (player == null) continue;
            if (player != Player.m_localPlayer && Vector3.SqrMagnitude(player.transform.position - currentPos) > sqrRadius)
                continue;
            ApplyRace(player);
        }

        RegenerateBonusVitals(Player.m_localPlayer, 0.6f);
        TickStillHealAura(Player.m_localPlayer, 0.6f);
        TickDevotionStillHealAura(Player.m_localPlayer, 0.6f);
        TickSecondWind(Player.m_localPlayer, 0.6f);
        SyncExternalDolls();
        TickEpicMmoIntegration(Player.m_localPlayer, 0.6f);

        // A human gains 0.6 evolution progress each tick, which is about 1 per second.
        if (GetRace(Player.m_localPlayer) == RaceHuman)
            AddEvolutionProgress(Player.m_localPlayer, RaceHuman, 0.6f);
    }

    /// <summary>
    /// Reloads the config when the file's last write time moves forward. It then clears the network
    /// and ZNetView caches, blanks each player's recorded last race, drops cached heads and
    /// reapplies races with delays. The finally block always stores the current write time and
    /// clears the reentry flag, even on an early return or an error. A file that fails to reload is
    /// therefore not retried until it is written again.
    /// </summary>
    private void CheckConfigFileChanged()
    {
        if (_isReloadingConfig) return;
        try
        {
            try
            {
                string path = MainConfigFile.ConfigFilePath;
                if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return;
                DateTime write = File.GetLastWriteTime(path);
                if (write <= _lastConfigWrite) return;
                _isReloadingConfig = true;
                MainConfigFile.Reload();

                NetworkRaces.Clear();
                ZNetViewCache.Clear();

                // Returning here still runs the finally block, but it skips the per-player
                // reapply, ReRegisterSecretCodeCommands and the reload log.
                if (Player.m_localPlayer == null) return;

                foreach (var player in Player.GetAllPlayers())
                {
                    if (player == null) continue;
                    var key = GetVisualKey(player);
                    // Blanks the remembered race rather than removing the key, so the entry still
                    // exists but no longer holds the race name.
                    if (!string.IsNullOrWhiteSpace(key)) LastAppliedRace[key] = "";
                    InvalidateHeadCache(player);
                    ApplyRaceWithDelays(player);
                }

                ReRegisterSecretCodeCommands();
                Logger.LogInfo("Config recarregado automaticamente.");
            }
            catch (Exception e)
            {
                Logger.LogWarning($"Erro ao monitorar config: {e.Message}");
            }
        }
        finally
        {
            try
            {
                string path = MainConfigFile.ConfigFilePath;
                if (!string.IsNullOrWhiteSpace(path) && File.Exists(path))
                    _lastConfigWrite = File.GetLastWriteTime(path);
            }
            catch { }
            _isReloadingConfig = false;
        }
    }

    /// <summary>
    /// The cache is cleared before the rebuild, so a failure partway through leaves it partly
    /// filled or empty until the next 10 s refresh.
    /// </summary>
    private static void RefreshAdminCache()
    {
        if (ZNet.instance == null) return;
        KnownAdmins.Clear();
        try
        {
            var list = ZNet.instance.GetPlayerList();
            foreach (var info in list)
            {
                var id = info.m_characterID.UserID;
                if (IsAdminById(id))
                    KnownAdmins.Add(id);
            }
        }
        catch { }
    }

    /// <summary>
    /// Checks the admin list with both the signed and the unsigned text form of the ID. Example: -1
    /// is tried as "-1" and then as "18446744073709551615". Any exception counts as not an admin.
    /// </summary>
    private static bool IsAdminById(long userId)
    {
        if (ZNet.instance == null) return false;
        try
        {
            if (ZNet.instance.IsAdmin(userId.ToString())) return true;
            ulong userIdAsUnsigned = unchecked((ulong)userId);
            return ZNet.instance.IsAdmin(userIdAsUnsigned.ToString());
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// True when the local player's non-zero ID is in the admin cache or passes a live admin check.
    /// Otherwise it falls back to the cheat or dev-command static flags on Terminal or Console,
    /// read by reflection.
    /// </summary>
    public static bool HasDevCommands()
    {
        if (Player.m_localPlayer != null && ZNet.instance != null)
        {
            try
            {
                var localPlayerId = Player.m_localPlayer.GetPlayerID();
                if (localPlayerId != 0L && (KnownAdmins.Contains(localPlayerId) || IsAdminById(localPlayerId)))
                    return true;
            }
            catch { }
        }

        return GetStaticBool("Terminal", "m_cheat") || GetStaticBool("Console", "m_cheat")
            || GetStaticBool("Terminal", "m_devcommands") || GetStaticBool("Console", "m_devcommands");
    }

    /// <summary>
    /// Reads a static field by reflection, passing a null instance. A missing type or field, a
    /// non-bool value or any exception all give false.
    /// </summary>
    private static bool GetStaticBool(string typeName, string fieldName)
    {
        try
        {
            var type = AccessTools.TypeByName(typeName);
            if (type == null) return false;
            var field = AccessTools.Field(type, fieldName);
            if (field == null) return false;
            var value = field.GetValue(null);
            return value is bool && (bool)value;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Stealth needs every one of these to hold: the target is a crouching Player, abilities are on
    /// globally and for the race, the race has CrouchInvisible, and it is night whenever the race
    /// is night-only.
    /// </summary>
    private static bool IsCrouchStealthed(Character target)
    {
        var player = target as Player;
        if (player == null || !player.IsCrouching()) return false;

        if (!RacialAbilitiesEnabled.Value) return false;
        if (!TryGetRaceConfig(player, out var cfg) || !cfg.UseRacialAbility.Value) return false;
        if (!cfg.CrouchInvisible) return false;
        if (cfg.CrouchInvisibleNightOnly && !IsNightSafe()) return false;
        return true;
    }

    /// <summary>
    /// Heals a player who stays within 0.2 m of a stored position. A larger move stores the new
    /// spot and zeroes both timers. Small moves do not update the stored spot, so drift that adds
    /// up past 0.2 m also resets. Example with a required still time of 2, an interval of 1 and a
    /// dt of 0.6: the still timer reaches 2.4 on the fourth tick, when the heal timer holds 0.6. On
    /// the fifth tick the heal timer reaches 1.2, which heals and resets it, 3 s after seeding.
    /// </summary>
    public static void TickStillHealAura(Player p, float dt)
    {
        if (p == null || !RacialAbilitiesEnabled.Value || !TryGetRaceConfig(p, out var cfg) || !cfg.UseRacialAbility.Value) return;
        if (!cfg.StillHealAura) return;
        if (cfg.StillHealDayOnly && IsNightSafe()) return;
        var key = GetVisualKey(p);
        if (string.IsNullOrWhiteSpace(key)) return;

        Vector3 pos = p.transform.position;
        if (!StillLastPos.TryGetValue(key, out var last) || Vector3.Distance(pos, last) > 0.2f)
        {
            StillLastPos[key] = pos;
            StillTimer[key] = 0f;
            StillHealTimer[key] = 0f;
            return;
        }

        StillTimer.TryGetValue(key, out var t);
        t += dt;
        StillTimer[key] = t;

        if (t < cfg.StillHealRequiredStillTime) return;

        StillHealTimer.TryGetValue(key, out var hTimer);
        hTimer += dt;
        if (hTimer < cfg.StillHealInterval)
        {
            StillHealTimer[key] = hTimer;
            return;
        }
        StillHealTimer[key] = 0f;

        if (cfg.StillHealAmount > 0f)
        {
            p.Heal(cfg.StillHealAmount, false);
            // Evolution progress grows by the configured heal amount whether or not any health was
            // actually missing.
            AddEvolutionProgress(p, GetRace(p), cfg.StillHealAmount);
        }
    }

    /// <summary>
    /// The same still-heal logic for the devotion config. It keeps its own dictionaries, so it can
    /// run alongside the racial aura without sharing timers. It has no per-race ability switch and
    /// adds no evolution progress.
    /// </summary>
    public static void TickDevotionStillHealAura(Player p, float dt)
    {
        if (p == null || !RacialAbilitiesEnabled.Value || !TryGetDevotionConfig(p, out var cfg)) return;
        if (!cfg.StillHealAura) return;
        if (cfg.StillHealDayOnly && IsNightSafe()) return;
        var key = GetVisualKey(p);
        if (string.IsNullOrWhiteSpace(key)) return;

        Vector3 pos = p.transform.position;
        if (!DevotionStillLastPos.TryGetValue(key, out var last) || Vector3.Distance(pos, last) > 0.2f)
        {
            DevotionStillLastPos[key] = pos;
            DevotionStillTimer[key] = 0f;
            DevotionStillHealTimer[key] = 0f;
            return;
        }

        DevotionStillTimer.TryGetValue(key, out var t);
        t += dt;
        DevotionStillTimer[key] = t;

        if (t < cfg.StillHealRequiredStillTime) return;

        DevotionStillHealTimer.TryGetValue(key, out var hTimer);
        hTimer += dt;
        if (hTimer < cfg.StillHealInterval)
        {
            DevotionStillHealTimer[key] = hTimer;
            return;
        }
        DevotionStillHealTimer[key] = 0f;

        if (cfg.StillHealAmount > 0f)
            p.Heal(cfg.StillHealAmount, false);
    }

    /// <summary>
    /// While the cooldown is above zero, each call only counts it down. The health check resumes on
    /// the call after it reaches zero. Example with a threshold of 0.3: 60 health out of 200 gives
    /// 0.3, which is not above the threshold, so it heals, adds stamina and restarts the cooldown.
    /// </summary>
    public static void TickSecondWind(Player p, float dt)
    {
        if (p == null || !RacialAbilitiesEnabled.Value || !TryGetRaceConfig(p, out var cfg) || !cfg.UseRacialAbility.Value) return;
        if (!cfg.SecondWindEnabled) return;

        var key = GetVisualKey(p);
        if (string.IsNullOrWhiteSpace(key)) return;

        SecondWindCooldownTimer.TryGetValue(key, out var cdLeft);
        if (cdLeft > 0f)
        {
            SecondWindCooldownTimer[key] = Mathf.Max(0f, cdLeft - dt);
            return;
        }

        // A maximum health of zero or less returns early, which also prevents dividing by zero.
        if (p.GetMaxHealth() <= 0f || p.GetHealth() / p.GetMaxHealth() > cfg.SecondWindThreshold) return;

        if (cfg.SecondWindHealAmount > 0f)
            p.Heal(cfg.SecondWindHealAmount, false);
        if (cfg.SecondWindStaminaAmount > 0f)
            p.AddStamina(cfg.SecondWindStaminaAmount);

        SecondWindCooldownTimer[key] = cfg.SecondWindCooldown;
    }

    /// <summary>
    /// Hits every non-player character within TremorRadius with fire damage only, knockback and
    /// stagger. The attacker is the caster. One evolution point is added per tremor, however many
    /// targets are hit.
    /// </summary>
    private static void DoTremor(Player p, RaceConfig cfg)
    {
        try
        {
            AddEvolutionProgress(p, GetRace(p), 1f);
            var origin = p.transform.position;
            var radiusSqr = cfg.TremorRadius * cfg.TremorRadius;

            foreach (var c in Character.GetAllCharacters())
            {
                if (c == null || c == p || c.IsPlayer()) continue;
                if (Vector3.SqrMagnitude(c.transform.position - origin) > radiusSqr) continue;

                Vector3 dir = c.transform.position - origin;
                // Forcing y to 0.5 before normalizing gives the push an upward lift. Example: a
                // target offset by (3, 0, 4) gets the direction (3, 0.5, 4)/5.025, about (0.60,
                // 0.10, 0.80). A target standing on the origin is pushed straight up.
                dir.y = 0.5f;
                dir.Normalize();

                var hit = new HitData();
                hit.m_damage.m_damage = 0f;
                hit.m_damage.m_fire = cfg.TremorFireDamage;
                hit.m_pushForce = cfg.TremorKnockback;
                hit.m_staggerMultiplier = cfg.TremorStaggerMultiplier;
                hit.m_dir = dir;
                hit.m_point = c.transform.position;
                hit.m_attacker = p.GetZDOID();

                c.Damage(hit);
            }
        }
        catch (Exception e)
        {
            Instance?.Logger.LogWarning($"[ValheimRaces] Falha no Tremor do Jotun: {e.Message}");
        }
    }

    /// <summary>
    /// Any exception from EnvMan.IsNight counts as daytime. The warning is logged only once,
    /// guarded by the static flag.
    /// </summary>
    private static bool IsNightSafe()
    {
        try
        {
            return EnvMan.IsNight();
        }
        catch (Exception e)
        {
            if (!_envNightWarningLogged) { _envNightWarningLogged = true; Instance?.Logger.LogWarning($"[ValheimRaces] EnvMan.IsNight() falhou (só avisando uma vez): {e.Message}"); }
            return false;
        }
    }

    private static bool TryGetRaceConfig(Player p, out RaceConfig cfg)
    {
        cfg = null;
        if (p == null) return false;
        var race = GetRace(p);
        if (string.IsNullOrWhiteSpace(race)) return false;
        // An unknown or empty race gives false with a null cfg. Callers rely on the false return
        // before reading cfg.
        return Races.TryGetValue(race, out cfg);
    }

    /// <summary>Regenera aos poucos a parte de vida/stamina/eitr que vem do bônus da raça,
    /// só quando UseModAttributes está ligado.</summary>
    public static void RegenerateBonusVitals(Player p, float dt)
    {
        if (p == null || !TryGetRaceConfig(p, out var cfg) || !cfg.UseModAttributes.Value) return;
        // Each vital is handled separately against its own race bonus, and the heal, stamina or
        // eitr call is passed in as the apply step.
        TickBonusRegen(p.GetHealth(),  p.GetMaxHealth(),  cfg.HealthBonus,  dt, amount => p.Heal(amount, false));
        TickBonusRegen(p.GetStamina(), p.GetMaxStamina(), cfg.StaminaBonus, dt, amount => p.AddStamina(amount));
        TickBonusRegen(p.GetEitr(),    p.GetMaxEitr(),    cfg.EitrBonus,    dt, amount => p.AddEitr(amount));
    }

    /// <summary>
    /// Tops up only when the missing amount is positive and no more than the bonus plus 0.1. Each
    /// step restores at most bonus/BonusRegenSeconds×dt. Example: with max 130, current 110 and
    /// bonus 30, the 20 missing qualifies, and were BonusRegenSeconds 10, 1.8 would be restored per
    /// 0.6 s tick.
    /// </summary>
    private static void TickBonusRegen(float current, float max, float bonus, float dt, Action<float> apply)
    {
        if (bonus <= 0f) return;
        float missing = max - current;
        // Só regenera quando o que falta cabe no bônus; acima disso a regeneração normal do jogo cuida.
        if (missing <= 0f || missing > bonus + 0.1f) return;

        float restore = Mathf.Min(missing, bonus / BonusRegenSeconds * dt);
        if (restore > 0f) apply(restore);
    }

    /// <summary>Enche vida/stamina/eitr até o novo máximo (com o bônus da raça) assim que o
    /// player troca de raça.</summary>
    public static void TopOffVitals(Player p)
    {
        // Does nothing if the FillVitalsOnTransform entry is missing or off. The fill itself runs
        // later as a coroutine on the plugin instance.
        if (p == null || FillVitalsOnTransform == null || !FillVitalsOnTransform.Value) return;
        // Os novos máximos só chegam no próximo SetMaxHealth/Stamina/Eitr do jogo (update da comida, no máximo 1 s depois).
        Instance?.StartCoroutine(TopOffVitalsAfterMaxUpdate(p));
    }

    /// <summary>
    /// Waits on Wait1, then sets health straight to its maximum and adds only the missing stamina
    /// and eitr. The null check after the wait also catches a player destroyed in the meantime,
    /// through Unity's overloaded equality.
    /// </summary>
    private static System.Collections.IEnumerator TopOffVitalsAfterMaxUpdate(Player p)
    {
        yield return Wait1;
        if (p == null) yield break;
        try
        {
            p.SetHealth(p.GetMaxHealth());

            float staminaMissing = p.GetMaxStamina() - p.GetStamina();
            if (staminaMissing > 0f) p.AddStamina(staminaMissing);

            float eitrMissing = p.GetMaxEitr() - p.GetEitr();
            if (eitrMissing > 0f) p.AddEitr(eitrMissing);
        }
        catch (Exception e)
        {
            Instance?.Logger.LogWarning($"Falha ao encher vida/stamina/eitr após transformação: {e.Message}");
        }
    }
}
