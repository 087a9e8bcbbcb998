/*
 * Keeps every peer's race in agreement over Valheim's routed RPCs, and builds the translatable,
 * server-synced text entries the interface reads. A change starts in BroadcastRace, which first
 * writes the race into the shared NetworkRaces cache and the player's ZDO. It then either
 * broadcasts SetRace to everyone or, when a client targets someone else, sends AdminSetRaceRequest
 * to the server, which checks admin rights and rebroadcasts SetRace itself. RPC_SetRace checks the
 * sender with IsRpcSenderAuthorized, updates NetworkRaces and reapplies the race to whichever copy
 * of the player is loaded here. RegisterRpcIfNeeded must run against the current ZRoutedRpc before
 * any of this works, and the Text_ fields stay unset until CreateTextConfigs binds them.
 * OnPeerDisconnected clears the per-player caches that the rest of the class fills.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using ServerSync;
using UnityEngine;
using UnityEngine.UI;

public partial class ValheimRacesPlugin : BaseUnityPlugin
{
    // Registra os RPCs do mod assim que o ZRoutedRpc ficar disponível, uma vez por instância
    // real do ZRoutedRpc (assim sobrevive a múltiplas cenas/conexões de servidor, ao contrário
    // de uma flag estática pura).
    private void RegisterRpcIfNeeded()
    {
        // Without a ZRoutedRpc there is nothing to register on; returning here leaves both flags
        // untouched, so a later call can still register.
        if (ZRoutedRpc.instance == null) return;
        // Registration is tied to the object, not to the flag alone. When the game replaces
        // ZRoutedRpc, the reference comparison fails and all three handlers are registered again
        // on the new instance.
        if (RpcRegistered && RegisteredRpcInstance == ZRoutedRpc.instance) return;

        // The flags are set before the attempts, so a registration that throws is not retried on
        // this same instance. Each Register below has its own try, so one failure does not stop
        // the other two.
        RpcRegistered = true;
        RegisteredRpcInstance = ZRoutedRpc.instance;

        try
        {
            // The three generic types must match the argument order every InvokeRoutedRPC of
            // RpcSetRace uses (playerId, race, previousRace); otherwise the receiving peer reads
            // the package with the wrong types.
            ZRoutedRpc.instance.Register<long, string, string>(RpcSetRace, RPC_SetRace);
            Logger.LogInfo("RPC SetRace registrado.");
        }
        catch (ArgumentException) { /* já registrado (mesmo nome) — seguro ignorar */ }
        catch (Exception e) { Logger.LogError($"Erro RPC SetRace: {e}"); }

        try
        {
            // One name serves both directions: clients send their version to the server and the
            // server answers with its own. RPC_VersionCheck tells the two cases apart only by
            // IsServer.
            ZRoutedRpc.instance.Register<string>(RpcVersionCheck, RPC_VersionCheck);
            Logger.LogInfo("RPC VersionCheck registrado.");
        }
        catch (ArgumentException) { /* já registrado (mesmo nome) — seguro ignorar */ }
        catch (Exception e) { Logger.LogError($"Erro RPC VersionCheck: {e}"); }

        try
        {
            // Registered on every peer, but RPC_AdminSetRaceRequest returns at once anywhere
            // except on the server.
            ZRoutedRpc.instance.Register<long, string>(RpcAdminSetRaceRequest, RPC_AdminSetRaceRequest);
            Logger.LogInfo("RPC AdminSetRaceRequest registrado.");
        }
        catch (ArgumentException) { /* já registrado (mesmo nome) — seguro ignorar */ }
        catch (Exception e) { Logger.LogError($"Erro RPC AdminSetRaceRequest: {e}"); }

        // Sincroniza o cache de admins com o estado atual (relevante pra um cliente que
        // conectou depois do servidor já estar rodando há um tempo).
        RefreshAdminCache();
    }

    // ---------- RPC VersionCheck ----------
    // O cliente manda a própria versão; o servidor responde com a dele e avisa no log se
    // forem diferentes. No cliente, a resposta do servidor gera um aviso na tela.
    private static void RPC_VersionCheck(long sender, string remoteVersion)
    {
        // The role is read on each call because the same handler runs on server and client; with
        // no ZNet at all, the call takes the client branch.
        bool isServer = ZNet.instance != null && ZNet.instance.IsServer();
        // Plain string equality, so any difference counts as a mismatch, including an empty remote
        // string or a trailing space.
        bool mismatch = remoteVersion != ModVersion;

        if (isServer)
        {
            // Devolve a versão do servidor pro cliente poder comparar também.
            try
            {
                // The reply goes only to the sender peer. On that client this same handler then
                // runs with the server's version as remoteVersion and takes the client branch. The
                // reply is sent even when the versions match.
                ZRoutedRpc.instance?.InvokeRoutedRPC(sender, RpcVersionCheck, ModVersion);
            }
            catch (Exception e)
            {
                // A failed reply is only logged; the mismatch log below still runs.
                Instance?.Logger.LogWarning("[ValheimRaces] Falha ao responder VersionCheck: " + e.Message);
            }

            // On the server a mismatch is only logged; nothing here refuses or drops the
            // connection.
            if (mismatch)
            {
                Instance?.Logger.LogWarning($"[ValheimRaces] Peer {sender} conectou com versão do mod diferente: {remoteVersion} (servidor: {ModVersion}).");
            }
        }
        else if (mismatch)
        {
            // Arguments are the local version first and the server's second, so in the Translation
            // file {0} is the player's own version and {1} the server's. With no local player yet,
            // the on-screen message is skipped, but the log line below is still written.
            Player.m_localPlayer?.Message(MessageHud.MessageType.Center,
                Fmt(Text_VersaoDiferente.Value, ModVersion, remoteVersion));
            Instance?.Logger.LogWarning($"[ValheimRaces] Versão do mod diferente do servidor! Local={ModVersion}, Servidor={remoteVersion}.");
        }
    }

    // ---------- RPC AdminSetRaceRequest ----------
    // Cliente comandando a mudança de outra pessoa: vira um request pro servidor, que valida
    // se o sender é admin e aí repassa pro SetRace real.
    private static void RPC_AdminSetRaceRequest(long sender, long playerId, string race)
    {
        // Only the server acts on this request. On a client it returns here, so the admin check
        // below runs solely on the server.
        if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
        // Id 0 is the routed-RPC broadcast target and is what the id helpers yield when no id is
        // known, so it is never accepted as a player to change.
        if (playerId == 0) return;

        // A peer may always change itself; changing anyone else needs IsAdminById(sender).
        // Example: sender 5 asking for playerId 5 passes without an admin check, while sender 5
        // asking for playerId 9 passes only if 5 is an admin.
        if (sender != playerId && !IsAdminById(sender))
        {
            // A rejected request is logged and nothing is broadcast, so no peer's cache or ZDO
            // changes.
            Instance?.Logger.LogWarning($"[ValheimRaces] AdminSetRaceRequest rejeitado: sender={sender} não é admin, tentando mudar playerId={playerId}.");
            return;
        }

        // Raça atual do alvo, mandada como previousRace no broadcast pra todo mundo saber
        // que é uma mudança.
        Player target = FindPlayerById(playerId);
        // previousRace comes from the live player when it is loaded here, else from the
        // NetworkRaces cache, else empty. Receivers treat an empty previousRace as a first
        // assignment and skip the transformation emote.
        string previousRace = target != null
            ? GetRace(target)
            : (NetworkRaces.TryGetValue(playerId, out string cached) ? cached : "");

        try
        {
            // This rebroadcast to target 0 is sent by the server, so each receiver's
            // IsRpcSenderAuthorized accepts it as a server-originated change. A null race is sent
            // as empty, which receivers handle as a reset.
            ZRoutedRpc.instance?.InvokeRoutedRPC(0, RpcSetRace, playerId, race ?? "", previousRace ?? "");
        }
        catch (Exception e)
        {
            // A failed rebroadcast is only logged; the requesting client gets no reply either way.
            Instance?.Logger.LogWarning($"[ValheimRaces] Falha ao repassar AdminSetRaceRequest: {e.Message}");
        }
    }

    // ---------- RPC SetRace ----------
    private static void RPC_SetRace(long sender, long playerId, string race, string previousRace)
    {
        // Same id-0 guard as the request path, since 0 never names a real player.
        if (playerId == 0) return;

        // Valida o sender: se não for o dono do playerId, aceita apenas o servidor
        if (!IsRpcSenderAuthorized(sender, playerId))
        {
            // A call from a peer that is neither the owner nor the server is dropped before any
            // state is touched, including NetworkRaces.
            Instance?.Logger.LogWarning($"RPC_SetRace rejeitado: sender={sender} → playerId={playerId}");
            return;
        }

        // The lookup can return null when the player's object is not loaded on this peer. The
        // cache updates below still happen in that case.
        Player player = FindPlayerById(playerId);

        // An empty or whitespace race means reset: the cache entry is dropped and, if the player
        // is loaded, AdminResetRace undoes the race on this peer.
        if (string.IsNullOrWhiteSpace(race))
        {
            // Removing a key that is not present does nothing, so repeated resets are harmless.
            NetworkRaces.Remove(playerId);

            if (player != null && Instance != null)
                Instance.AdminResetRace(player);
        }
        else
        {
            // player pode chegar null aqui se o RPC chega antes do player ser
            // instanciado no client. NetworkRaces fica setado pra quem usar depois.

            // Mudanca de raca (nao e o primeiro registro - tinha uma raca antes e ela mudou):
            // toca a animacao de transformacao.
            bool isRaceChange = !string.IsNullOrWhiteSpace(previousRace)
                             && previousRace != race;

            // isRaceChange examples: previousRace empty with race 'X' gives false (first
            // assignment, no emote); 'X' to 'Y' gives true; 'X' to 'X' gives false. The cache is
            // written before the player check so a player that loads later can still be matched to
            // its race.
            NetworkRaces[playerId] = race;

            if (player != null && Instance != null)
            {
                // These ZDO writes repeat what BroadcastRace did on the originating peer, so the
                // race also sits on the player's networked object as seen from here.
                ForceSetZdoRace(player, race);
                ForceSetRaceVisualZdo(player, race);

                // Local client: persiste a raca localmente
                if (player == Player.m_localPlayer)
                {
                    // Only the local player's own race is saved locally; remote players' races
                    // live in NetworkRaces and their ZDO only.
                    SaveLocalRace(race, true);

                    // The emote plays only for the local player and only on a real change, so a
                    // first assignment or a resend of the same race is silent.
                    if (isRaceChange)
                        PlayTransformEmote();
                }

                // Runs for every loaded player, local or remote, and only after the ZDO writes
                // above.
                Instance.ApplyRaceWithDelays(player);
            }
        }
    }

    // Valida se o sender de um RPC
    // de mudanca de raca tem direito de fazê-lo
    private static bool IsRpcSenderAuthorized(long sender, long playerId)
    {
        // With no ZRoutedRpc there is no peer identity to compare against, so every sender is
        // accepted.
        if (ZRoutedRpc.instance == null) return true;

        // No servidor: aceita o proprio player ou o proprio servidor (mudancas de admin
        // chegam via AdminSetRaceRequest, que valida e repassa com o id do servidor)
        try
        {
            // On the server only two senders pass: the player changing itself, or the server's own
            // session id, which is how RPC_AdminSetRaceRequest rebroadcasts admin changes. If this
            // block throws, the client rules below decide instead. The comparisons treat a sender
            // peer id and a playerId as values of the same kind.
            if (ZNet.instance != null && ZNet.instance.IsServer())
                return sender == playerId || sender == ZDOMan.GetSessionID();
        }
        catch { }

        // O proprio player, libero
        if (sender == playerId) return true;

        // O peer do servidor
        if (sender == GetServerPeerId()) return true;

        // On a client only the player itself and the peer returned by GetServerPeerId are
        // accepted; any other peer trying to change someone else is refused.
        return false;
    }

    // Cliente manda a propria versao pro servidor, que responde com a dele.
    private static void SendVersionCheckToServer()
    {
        try
        {
            // No routed RPC system means nothing to send through, so the check is skipped quietly.
            if (ZRoutedRpc.instance == null) return;
            // The server never starts this exchange; only a client sends, and the server's answer
            // arrives through RPC_VersionCheck.
            if (ZNet.instance != null && ZNet.instance.IsServer()) return;

            // Addressed to the id GetServerPeerId finds. Any exception from the lookup or the send
            // is caught and logged below instead of reaching the caller.
            long serverPeerId = GetServerPeerId();
            ZRoutedRpc.instance.InvokeRoutedRPC(serverPeerId, RpcVersionCheck, ModVersion);
        }
        catch (Exception e)
        {
            Instance?.Logger.LogWarning("[ValheimRaces] Falha ao enviar VersionCheck: " + e.Message);
        }
    }

    // ---------- Broadcast de raça para todos os peers ----------
    // papel:
    //   - Server ou player local: InvokeRoutedRPC(0, ...) — 0 = broadcast a todos
    //   - Admin remoto comandando outra pessoa: InvokeRoutedRPC(server, AdminSetRaceRequest)
    //     — o servidor valida e repassa pra todos.
    private static void BroadcastRace(Player player, string race, string previousRace)
    {
        // A missing player or RPC system stops the call before anything changes, including the
        // local cache.
        if (player == null || ZRoutedRpc.instance == null) return;

        long playerId = GetPlayerIdLong(player);
        // An id of 0 gives no cache key and no RPC target, so the call stops before touching any
        // state.
        if (playerId == 0) return;

        // The reset path clears the ZDO race, unlocks it and writes InvalidColor into both color
        // keys, so the stored ear and skin colors no longer hold a race value.
        if (string.IsNullOrWhiteSpace(race))
        {
            NetworkRaces.Remove(playerId);

            // Reset: limpa raca, trava e cores no ZDO do player
            ForceSetZdoRace(player, "");
            SetZdoLocked(player, false);
            ForceSetZdoVector(player, ZdoEarColorKey, InvalidColor);
            ForceSetZdoVector(player, ZdoSkinColorKey, InvalidColor);
        }
        else
        {
            // The cache and ZDO are written before any RPC goes out, so this peer's state is
            // already updated even if the send below throws. The sends are not wrapped in a try.
            NetworkRaces[playerId] = race;

            // Setta a raca no ZDO do player
            ForceSetZdoRace(player, race);
            ForceSetRaceVisualZdo(player, race);
        }

        // Route choice: the local player and the server may announce a change directly. A client
        // changing someone else must go through the server, because receivers accept SetRace only
        // from the owner or from the server.
        bool isLocalOrServer =
            player == Player.m_localPlayer ||
            (ZNet.instance != null && ZNet.instance.IsServer());

        if (isLocalOrServer)
        {
            // Target 0 reaches every peer. Each peer runs RPC_SetRace, whose checks accept this
            // sender because it is either the player itself or the server.
            ZRoutedRpc.instance.InvokeRoutedRPC(0, RpcSetRace, playerId, race ?? "", previousRace ?? "");
        }
        else
        {
            // Admin remoto comandando outra pessoa: so o servidor repassa.
            long serverPeerId = GetServerPeerId();
            // previousRace is not sent on this path. The server works it out itself in
            // RPC_AdminSetRaceRequest from its own view of the target.
            ZRoutedRpc.instance.InvokeRoutedRPC(
                serverPeerId,
                RpcAdminSetRaceRequest,
                playerId,
                race ?? ""
            );
        }
    }

    // Chamado pra refresh periodico — so broadcasta se raca realmente mudou.
    private void SyncLocalRace()
    {
        Player player = Player.m_localPlayer;
        if (player == null) return;

        // GetRace is read on every call; only the comparison below decides whether anything is
        // sent.
        string race = GetRace(player);

        // An empty race is never synced from here and does not reset lastBroadcastRace, so resets
        // have to go through BroadcastRace directly.
        if (string.IsNullOrWhiteSpace(race)) return;
        // Example: with lastBroadcastRace null and race 'X', 'X' is sent with no previous race,
        // which receivers treat as a first assignment. A second call with 'X' returns here. A
        // later 'Y' is sent with previous 'X', which receivers treat as a change.
        if (race == lastBroadcastRace) return;

        string previousRace = lastBroadcastRace;
        // The field is updated before sending, so if BroadcastRace throws, the same race is not
        // retried on the next call.
        lastBroadcastRace = race;
        BroadcastRace(player, race, previousRace);
    }

    // ---------- Helpers de rede ----------

    // Procura, entre os players carregados, o que tem esse playerId.
    private static Player FindPlayerById(long playerId)
    {
        // 0 never matches. Otherwise this is a linear scan over the loaded players, returning the
        // first match, or null when the player is not loaded on this peer.
        if (playerId == 0) return null;

        // Null entries in the player list are skipped before their id is read.
        return Player.GetAllPlayers().FirstOrDefault(
            p => p != null && GetPlayerIdLong(p) == playerId
        );
    }

    // GetServerPeerID via reflection, com fallback pro campo privado.
    private static long GetServerPeerId()
    {
        if (ZRoutedRpc.instance == null) return 0;

        try
        {
            // The method is looked up by name on every call, with both public and non-public
            // instance members allowed.
            MethodInfo method = typeof(ZRoutedRpc).GetMethod(
                "GetServerPeerID",
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic
            );
            // A found method's result is returned as is, even 0. The field fallback runs only if
            // the method is missing or throws.
            if (method != null) return (long)method.Invoke(ZRoutedRpc.instance, null);
        }
        catch { /* fallback abaixo */ }

        try
        {
            // Campo privado m_serverPeerID.
            FieldInfo field = typeof(ZRoutedRpc).GetField(
                "m_serverPeerID",
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic
            );
            if (field != null)
            {
                long v = (long)field.GetValue(ZRoutedRpc.instance);
                // A zero field value counts as unknown and falls through to the final 0, the same
                // value returned when no routed RPC exists.
                if (v != 0L) return v;
            }
        }
        catch { }

        return 0;
    }

    // Limpa caches de um peer que disconectou.
    private static void OnPeerDisconnected(long peerId)
    {
        // 0 is not a real peer, so nothing is cleared.
        if (peerId == 0) return;

        // Resolve o Player a partir do peerId; se nao achar pelo playerId, procura pelo
        // dono do ZDO. Fallback: assume peerId como playerID.
        Player removedPlayer = FindPlayerById(peerId);
        // The second pass matches the owner user id in each player's ZDO uid, for when the peer id
        // is not the player's own id. An exception while checking one player counts as no match
        // for that player.
        if (removedPlayer == null)
        {
            removedPlayer = Player.GetAllPlayers().FirstOrDefault(p =>
            {
                if (p == null) return false;
                try
                {
                    ZNetView z = GetCachedZNetView(p);
                    return z != null && z.GetZDO() != null && z.GetZDO().m_uid.UserID == peerId;
                }
                catch { return false; }
            });
        }
        // If no loaded player matches, the peer id itself is used as the cache key and, as text,
        // as the visual key, so entries stored under it are still cleared.
        long playerId = removedPlayer != null ? GetPlayerIdLong(removedPlayer) : peerId;
        string visualKey = removedPlayer != null ? GetVisualKey(removedPlayer) : peerId.ToString();

        // Both ids are removed when they differ, since an entry may have been stored under either
        // one.
        NetworkRaces.Remove(playerId);
        // Fallback defensivo: também remove por peerId caso seja diferente
        if (playerId != peerId) NetworkRaces.Remove(peerId);

        // Limpa os caches visuais pra garantir que peer novo recebe refresh.
        if (!string.IsNullOrWhiteSpace(visualKey))
        {
            // These three caches share the visual key rather than the numeric id, so all are
            // cleared together.
            LastAppliedRace.Remove(visualKey);
            OriginalSkinColors.Remove(visualKey);
            LastSkinRefreshRequest.Remove(visualKey);
        }

        // The admin cache is keyed by peer id, not by the resolved playerId.
        KnownAdmins.Remove(peerId);

        // Invalida cache de cabeça adaptativa + stamp de aplicação retardada + cache de ZNetView
        // pro player que desconectou, pra memória não crescer indefinidamente conforme os players entram e saem.
        if (removedPlayer != null)
        {
            // Caches keyed by Unity instance id can be cleared only when the player object was
            // found; with nothing but an id, those entries stay.
            int removedInstanceId = removedPlayer.GetInstanceID();
            InvalidateHeadCache(removedPlayer);
            ApplyRaceCoroutineGeneration.Remove(removedInstanceId);
            ZNetViewCache.Remove(removedInstanceId);
        }

        // The log shows both ids, so a fallback (playerID equal to the peer id) can be told apart
        // from a real match.
        Instance?.Logger.LogInfo($"Caches limpos para peer {peerId} (playerID={playerId}) ao desconectar.");
    }

    // ---------- Config texts ----------
    //
    // Tudo que o jogador VÊ na interface (nomes, descrições, linhas de tooltip, mensagens de
    // erro/sucesso) passa por ConfigEntry, pra cada servidor poder renomear ou traduzir sem
    // recompilar. Vive num arquivo separado (valheim.races.Translation.cfg, na pasta
    // ValheimRaces do config) e é sincronizado via ServerSync.
    //
    // Formato "{0}/{1}/..." aqui = templates, preenchidos em runtime via Fmt(...).
    private void CreateTextConfigs()
    {
        // --- cria a pasta e o arquivo de config dos textos ---
        string textConfigFolder = Path.Combine(Paths.ConfigPath, "ValheimRaces");
        // CreateDirectory does nothing if the folder already exists, so this runs the same way on
        // every start.
        Directory.CreateDirectory(textConfigFolder); 
        string textConfigPath    = Path.Combine(textConfigFolder, "valheim.races.Translation.cfg");
        // The second argument makes BepInEx write the file as soon as it is created. The field
        // must be assigned before any TextConfig call below, since each one binds through it.
        TextConfigFile = new ConfigFile(textConfigPath, true);

        // Each call returns the saved value when the key already exists in the file, otherwise the
        // default given here. The first argument becomes the section header in the .cfg.
        Text_AltarNome        = TextConfig("Translation - Altar", "AltarNome",        "Altar das Raças");
        Text_AltarDescricao   = TextConfig("Translation - Altar", "AltarDescricao",   "Escolha sua raça. Só pode ser usado uma vez por personagem.");
        Text_AltarHoverEscolher = TextConfig("Translation - Altar", "AltarHoverEscolher", "[E] Escolher raça");
        Text_AltarHoverTrocar   = TextConfig("Translation - Altar", "AltarHoverTrocar",   "[E] Trocar de raça");
        Text_UiEscolhaTitulo    = TextConfig("Translation - Altar", "UiEscolhaTitulo",    "Escolha sua raça");
        Text_UiFechar           = TextConfig("Translation - Altar", "UiFechar",           "Fechar");
        Text_UiTrocarBotao       = TextConfig("Translation - Altar", "UiTrocarBotao",       "Trocar ({0} {1})");
        Text_UiJaEscolheuTitulo  = TextConfig("Translation - Altar", "UiJaEscolheuTitulo",  "Você já escolheu sua raça");
        Text_UiMoedaInsuficiente = TextConfig("Translation - Altar", "UiMoedaInsuficiente", "Você precisa de {0}x {1} pra trocar de raça.");
        Text_UiNenhumaRacaDisponivel = TextConfig("Translation - Altar", "UiNenhumaRacaDisponivel", "Nenhuma raça disponível.\nConfira 'RacasDisponiveis' no config.");
        Text_UiConfirmar = TextConfig("Translation - Altar", "UiConfirmar", "Confirmar");
        Text_UiCancelar  = TextConfig("Translation - Altar", "UiCancelar",  "Cancelar");
        Text_UiVoltar    = TextConfig("Translation - Altar", "UiVoltar",    "Voltar");
        // Confirmações antes de aplicar a escolha ({0}=nome).
        Text_UiConfirmarRaca = TextConfig("Translation - Altar", "UiConfirmarRaca", "Tem certeza que deseja se tornar {0}?");
        Text_UiConfirmarDeus = TextConfig("Translation - Altar", "UiConfirmarDeus", "Tem certeza que deseja seguir {0}?");
        Text_ChampionBotao = TextConfig("Translation - Altar", "ChampionBotao", "Seja um Campeão");
        Text_ChampionTitulo = TextConfig("Translation - Altar", "ChampionTitulo", "Seja um Campeão");
        Text_ChampionDescricao = TextConfig("Translation - Altar", "ChampionDescricao", "Jure lealdade a um deus e ganhe um pouco do poder dele — sem perder quem você é. Sua forma continua a mesma, só um pouco maior. Essa escolha é para sempre.");
        Text_ChampionEscolherAesir = TextConfig("Translation - Altar", "ChampionEscolherAesir", "Seguir Æsir");
        Text_ChampionEscolherVanir = TextConfig("Translation - Altar", "ChampionEscolherVanir", "Seguir Vanir");
        Text_ChampionCustoInsuficiente = TextConfig("Translation - Altar", "ChampionCustoInsuficiente", "Você precisa de {0}x {1} pra se tornar um Campeão.");
        Text_ChampionSucesso = TextConfig("Translation - Altar", "ChampionSucesso", "Você agora é um Campeão de {0}!");
        // "{0} Campeão" na linha do nome e o cabeçalho da seção separada na tooltip de status.
        Text_ChampionNomeStatus = TextConfig("Translation - Altar", "ChampionNomeStatus", "{0} Campeão");
        Text_ChampionSecaoStatus = TextConfig("Translation - Altar", "ChampionSecaoStatus", "Campeão de {0}");

        // Race display names go into the same file, in the same synced way, through
        // RegisterRaceName.
        CreateRaceNameTexts();

        Text_SemPermissao           = TextConfig("Translation - Comandos", "SemPermissao",           "Ops! você não pode fazer isso!");
        // {0} appears twice; string.Format fills both with the same first argument.
        Text_UsoRaca                = TextConfig("Translation - Comandos", "UsoRaca",                "Uso: {0} me  ou  {0} NomeDoPlayer");
        Text_RacaDesativadaAdmin    = TextConfig("Translation - Comandos", "RacaDesativadaAdmin",    "A raça {0} está desativada.");
        Text_PlayerNaoEncontrado    = TextConfig("Translation - Comandos", "PlayerNaoEncontrado",    "Player não encontrado.");
        Text_PlayerNaoCarregado     = TextConfig("Translation - Comandos", "PlayerNaoCarregado",     "Erro: {0} ainda não carregou no mundo. Aguarde e tente novamente.");
        Text_AgoraERaca             = TextConfig("Translation - Comandos", "AgoraERaca",             "{0} agora é {1}.");
        Text_RacaRemovida           = TextConfig("Translation - Comandos", "RacaRemovida",           "Raça de {0} removida!");
        Text_UsoOfflineReset        = TextConfig("Translation - Comandos", "UsoOfflineReset",        "Uso: valheim_reset_offline <playerID/steamID>");
        Text_IdInvalido             = TextConfig("Translation - Comandos", "IdInvalido",             "ID inválido.");
        Text_OfflineResetado        = TextConfig("Translation - Comandos", "OfflineResetado",        "Player offline resetado.");
        Text_OfflineNaoEncontrado   = TextConfig("Translation - Comandos", "OfflineNaoEncontrado",   "Player não encontrado no mundo.");
        Text_EssaRacaDesativada     = TextConfig("Translation - Comandos", "EssaRacaDesativada",     "Essa raça está desativada.");
        Text_AgoraEuSou             = TextConfig("Translation - Comandos", "AgoraEuSou",             "Agora eu sou: {0}!");
        Text_ConfigRecarregado      = TextConfig("Translation - Comandos", "ConfigRecarregado",      "Config e codigos recarregados!");
        Text_CodigosSecretosAtivos  = TextConfig("Translation - Comandos", "CodigosSecretosAtivos",  "Codigos secretos ativos:");
        // {0} is the local version and {1} the server's, matching the argument order in
        // RPC_VersionCheck.
        Text_VersaoDiferente        = TextConfig("Translation - Comandos", "VersaoDiferente",        "Aviso: sua versão do ValheimRaces ({0}) é diferente da do servidor ({1}). Pode causar bugs — atualize o mod.");

        Text_DebugObjectDBNaoCarregou     = TextConfig("Translation - Debug", "DebugObjectDBNaoCarregou",     "ObjectDB ainda não carregou.");
        Text_DebugItensComFireStaff       = TextConfig("Translation - Debug", "DebugItensComFireStaff",       "Itens com 'fire' ou 'staff' no nome:");
        Text_DebugTotalItens              = TextConfig("Translation - Debug", "DebugTotalItens",              "Total de itens na lista: {0}");
        Text_DebugNenhumEncontrado         = TextConfig("Translation - Debug", "DebugNenhumEncontrado",         "  (nenhum encontrado)");
        Text_DebugPlayerNaoCarregadoSimples = TextConfig("Translation - Debug", "DebugPlayerNaoCarregadoSimples", "Player não carregado.");
        Text_DebugNenhumaFerramenta        = TextConfig("Translation - Debug", "DebugNenhumaFerramenta",        "Nenhuma ferramenta equipada na mão (segura o Martelo primeiro).");
        Text_DebugFerramenta               = TextConfig("Translation - Debug", "DebugFerramenta",               "Ferramenta: {0}");
        Text_DebugPieceTableReal           = TextConfig("Translation - Debug", "DebugPieceTableReal",           "PieceTable real: {0}");
        Text_DebugTotalPecas               = TextConfig("Translation - Debug", "DebugTotalPecas",               "Total de peças na tabela: {0}");
        Text_DebugEstacaoPerto             = TextConfig("Translation - Debug", "DebugEstacaoPerto",             "Estação perto: {0}");
        Text_DebugNenhumaEstacao           = TextConfig("Translation - Debug", "DebugNenhumaEstacao",           "Nenhuma estação de trabalho por perto.");
        Text_DebugErro                     = TextConfig("Translation - Debug", "DebugErro",                     "Erro: {0}");

        Text_VoceEvoluiu = TextConfig("Translation - Evolucao", "VoceEvoluiu", "Você evoluiu! Sentindo um poder ancestral tomar conta de você...");

        // --- Tooltips com as info das raças ---
        Text_StatNomeRaca              = TextConfig("Translation - Tooltip Geral", "StatNomeRaca",              "{0}");
        // If the stored value is exactly 'Raça: {0}', it is replaced with '{0}'; any other edited
        // value is kept as it is.
        if (Text_StatNomeRaca.Value == "Raça: {0}") Text_StatNomeRaca.Value = "{0}";
        Text_StatVidaMaxima            = TextConfig("Translation - Tooltip Geral", "StatVidaMaxima",            "Vida Máxima");
        Text_StatStaminaMaxima         = TextConfig("Translation - Tooltip Geral", "StatStaminaMaxima",         "Stamina Máxima");
        Text_StatEitrMaximo            = TextConfig("Translation - Tooltip Geral", "StatEitrMaximo",            "Eitr Máximo");
        Text_StatCapacidadeCarga       = TextConfig("Translation - Tooltip Geral", "StatCapacidadeCarga",       "Capacidade de Carga");
        Text_StatRegenVida             = TextConfig("Translation - Tooltip Geral", "StatRegenVida",             "Regeneração de Vida");
        Text_StatRegenStamina          = TextConfig("Translation - Tooltip Geral", "StatRegenStamina",          "Regeneração de Stamina");
        Text_StatRegenEitr             = TextConfig("Translation - Tooltip Geral", "StatRegenEitr",             "Regeneração de Eitr");
        Text_StatDanoCausado           = TextConfig("Translation - Tooltip Geral", "StatDanoCausado",           "Dano Causado");
        Text_StatDanoComSkill          = TextConfig("Translation - Tooltip Geral", "StatDanoComSkill",          "Dano com {0}");
        Text_StatDanoTipo              = TextConfig("Translation - Tooltip Geral", "StatDanoTipo",              "Dano {0}");
        Text_StatDanoAtaqueFurtivo     = TextConfig("Translation - Tooltip Geral", "StatDanoAtaqueFurtivo",     "Dano de Ataque Furtivo");
        Text_StatForcaEmpurrao         = TextConfig("Translation - Tooltip Geral", "StatForcaEmpurrao",         "Força de Empurrão");
        Text_StatDanoRecebido          = TextConfig("Translation - Tooltip Geral", "StatDanoRecebido",          "Dano Recebido");
        Text_StatVelocidade            = TextConfig("Translation - Tooltip Geral", "StatVelocidade",            "Velocidade de Movimento");
        Text_StatFurtividade           = TextConfig("Translation - Tooltip Geral", "StatFurtividade",           "Furtividade");
        Text_StatRouboVida             = TextConfig("Translation - Tooltip Geral", "StatRouboVida",             "Roubo de Vida");
        Text_StatGanhoXP               = TextConfig("Translation - Tooltip Geral", "StatGanhoXP",               "Ganho de XP em Skills");
        Text_StatRegenVelocidadeNoite  = TextConfig("Translation - Tooltip Geral", "StatRegenVelocidadeNoite",  "Regen. e Velocidade");
        Text_StatSoANoite              = TextConfig("Translation - Tooltip Geral", "StatSoANoite",              "só à noite");
        Text_StatVidaNoiteDia          = TextConfig("Translation - Tooltip Geral", "StatVidaNoiteDia",          "Vida (noite / dia)");
        Text_StatVidaBioma             = TextConfig("Translation - Tooltip Geral", "StatVidaBioma",             "Vida em {0}");
        Text_StatFrioAmbiente          = TextConfig("Translation - Tooltip Geral", "StatFrioAmbiente",          "Frio Ambiente");
        Text_StatNaoCongela            = TextConfig("Translation - Tooltip Geral", "StatNaoCongela",            "Não Congela");
        Text_StatModificadorDano       = TextConfig("Translation - Tooltip Geral", "StatModificadorDano",       "Modificador de Dano");
        Text_StatSemBonus              = TextConfig("Translation - Tooltip Geral", "StatSemBonus",              "Sem bônus de atributos.");

        Text_NivelImune            = TextConfig("Translation - Tooltip Niveis", "NivelImune",            "Imune");
        Text_NivelMuitoResistente  = TextConfig("Translation - Tooltip Niveis", "NivelMuitoResistente",  "Muito Resistente");
        Text_NivelResistente        = TextConfig("Translation - Tooltip Niveis", "NivelResistente",        "Resistente");
        Text_NivelLevementeResistente = TextConfig("Translation - Tooltip Niveis", "NivelLevementeResistente", "Levemente Resistente");
        Text_NivelLevementeFraco    = TextConfig("Translation - Tooltip Niveis", "NivelLevementeFraco",    "Levemente Fraco");
        Text_NivelFraco              = TextConfig("Translation - Tooltip Niveis", "NivelFraco",              "Fraco");
        Text_NivelMuitoFraco        = TextConfig("Translation - Tooltip Niveis", "NivelMuitoFraco",        "Muito Fraco");
        Text_NivelIgnora            = TextConfig("Translation - Tooltip Niveis", "NivelIgnora",            "Ignora");

        Text_DanoBlunt       = TextConfig("Translation - Tooltip Tipos de Dano", "DanoBlunt",       "Concussão");
        Text_DanoSlash        = TextConfig("Translation - Tooltip Tipos de Dano", "DanoSlash",        "Corte");
        Text_DanoPierce       = TextConfig("Translation - Tooltip Tipos de Dano", "DanoPierce",       "Perfuração");
        Text_DanoChop         = TextConfig("Translation - Tooltip Tipos de Dano", "DanoChop",         "Corte de Machado");
        Text_DanoPickaxe      = TextConfig("Translation - Tooltip Tipos de Dano", "DanoPickaxe",      "Picareta");
        Text_DanoFire         = TextConfig("Translation - Tooltip Tipos de Dano", "DanoFire",         "Fogo");
        Text_DanoFrost        = TextConfig("Translation - Tooltip Tipos de Dano", "DanoFrost",        "Gelo");
        Text_DanoLightning    = TextConfig("Translation - Tooltip Tipos de Dano", "DanoLightning",    "Raio");
        Text_DanoPoison       = TextConfig("Translation - Tooltip Tipos de Dano", "DanoPoison",       "Veneno");
        Text_DanoSpirit       = TextConfig("Translation - Tooltip Tipos de Dano", "DanoSpirit",       "Espírito");

        Text_BiomaMeadows     = TextConfig("Translation - Tooltip Biomas", "BiomaMeadows",     "Prado");
        Text_BiomaBlackForest = TextConfig("Translation - Tooltip Biomas", "BiomaBlackForest", "Floresta Negra");
        Text_BiomaSwamp       = TextConfig("Translation - Tooltip Biomas", "BiomaSwamp",       "Pântano");
        Text_BiomaMountain    = TextConfig("Translation - Tooltip Biomas", "BiomaMountain",    "Montanha");
        Text_BiomaPlains      = TextConfig("Translation - Tooltip Biomas", "BiomaPlains",      "Planície");
        Text_BiomaMistlands   = TextConfig("Translation - Tooltip Biomas", "BiomaMistlands",   "Terras Nubladas");
        Text_BiomaAshLands    = TextConfig("Translation - Tooltip Biomas", "BiomaAshLands",    "Terras Cinzentas");
        Text_BiomaDeepNorth   = TextConfig("Translation - Tooltip Biomas", "BiomaDeepNorth",   "Norte Profundo");
        Text_BiomaOcean       = TextConfig("Translation - Tooltip Biomas", "BiomaOcean",       "Oceano");

        // Descriptions carry {n} slots whose values come from callers. When slots and arguments do
        // not match, Fmt falls back to the raw text.
        Text_HabFuriaSangue      = TextConfig("Translation - Tooltip Habilidades", "HabFuriaSangue",      "Fúria de Sangue");
        Text_HabFuriaSangueDesc  = TextConfig("Translation - Tooltip Habilidades", "HabFuriaSangueDesc",  "+{0}% Dano abaixo de {1}% Vida");
        Text_HabAuraCura         = TextConfig("Translation - Tooltip Habilidades", "HabAuraCura",         "Aura de Cura");
        Text_HabAuraCuraDesc     = TextConfig("Translation - Tooltip Habilidades", "HabAuraCuraDesc",     "+{0} Vida a cada {1}s parado");
        // The suffix texts begin with a space, so each one reads correctly when placed right after
        // a description.
        Text_HabAuraCuraSoDeDia  = TextConfig("Translation - Tooltip Habilidades", "HabAuraCuraSoDeDia",  " (só de dia)");
        Text_HabPosturaFerro     = TextConfig("Translation - Tooltip Habilidades", "HabPosturaFerro",     "Postura de Ferro");
        Text_HabPosturaFerroDesc = TextConfig("Translation - Tooltip Habilidades", "HabPosturaFerroDesc", "-{0}% Dano e Sem Empurrão ao Bloquear");
        Text_HabGolpeOportunidade       = TextConfig("Translation - Tooltip Habilidades", "HabGolpeOportunidade",       "Golpe de Oportunidade");
        Text_HabGolpeOportunidadeDesc   = TextConfig("Translation - Tooltip Habilidades", "HabGolpeOportunidadeDesc",   "{0}% Chance de Reembolsar Stamina no Backstab");
        Text_HabSegundoFolego           = TextConfig("Translation - Tooltip Habilidades", "HabSegundoFolego",           "Segundo Fôlego");
        Text_HabSegundoFolegoDesc       = TextConfig("Translation - Tooltip Habilidades", "HabSegundoFolegoDesc",       "Recupera Vida/Stamina 1x a cada {0}s abaixo de {1}% Vida");
        Text_HabSedeSangue              = TextConfig("Translation - Tooltip Habilidades", "HabSedeSangue",              "Sede de Sangue");
        Text_HabSedeSangueDesc          = TextConfig("Translation - Tooltip Habilidades", "HabSedeSangueDesc",          "+{0} Vida ao Matar");
        Text_HabSedeSangueSoDeNoite     = TextConfig("Translation - Tooltip Habilidades", "HabSedeSangueSoDeNoite",     " (só à noite)");
        Text_HabMantoSombras            = TextConfig("Translation - Tooltip Habilidades", "HabMantoSombras",            "Manto das Sombras");
        Text_HabMantoSombrasDesc        = TextConfig("Translation - Tooltip Habilidades", "HabMantoSombrasDesc",        "Monstros Não Detectam ao Agachar");
        Text_HabMantoSombrasSoDeNoite   = TextConfig("Translation - Tooltip Habilidades", "HabMantoSombrasSoDeNoite",   " (só à noite)");
        Text_HabTremor                  = TextConfig("Translation - Tooltip Habilidades", "HabTremor",                  "Tremor");
        // Here {0} sits at the very end with no space before it, so whatever the caller passes is
        // joined directly to the text.
        Text_HabTremorDesc              = TextConfig("Translation - Tooltip Habilidades", "HabTremorDesc",              "Empurra Inimigos ao Aterrissar{0}");
        Text_HabAuraChamas              = TextConfig("Translation - Tooltip Habilidades", "HabAuraChamas",              "Aura de Chamas");
        Text_HabAuraChamasDesc          = TextConfig("Translation - Tooltip Habilidades", "HabAuraChamasDesc",          "Ao Bloquear um Golpe, Causa +{0} Dano de Fogo no Inimigo Bloqueado");
        Text_HabSoproGlacial            = TextConfig("Translation - Tooltip Habilidades", "HabSoproGlacial",            "Sopro Glacial");
        Text_HabSoproGlacialDesc        = TextConfig("Translation - Tooltip Habilidades", "HabSoproGlacialDesc",        "Ao Bloquear um Golpe, Causa +{0} Dano de Gelo e Lentidão no Inimigo Bloqueado");
        Text_HabToqueFlamejante         = TextConfig("Translation - Tooltip Habilidades", "HabToqueFlamejante",         "Toque Flamejante");
        Text_HabToqueFlamejanteDesc     = TextConfig("Translation - Tooltip Habilidades", "HabToqueFlamejanteDesc",     "+{0} Dano de Fogo em Todo Golpe de Ataque Acertado");
        Text_HabToqueGelado             = TextConfig("Translation - Tooltip Habilidades", "HabToqueGelado",             "Toque Gelado");
        Text_HabToqueGeladoDesc         = TextConfig("Translation - Tooltip Habilidades", "HabToqueGeladoDesc",         "+{0} Dano de Gelo em Todo Golpe de Ataque Acertado");
        Text_HabToqueEspiritual         = TextConfig("Translation - Tooltip Habilidades", "HabToqueEspiritual",         "Toque Espiritual");
        Text_HabToqueEspiritualDesc     = TextConfig("Translation - Tooltip Habilidades", "HabToqueEspiritualDesc",     "+{0} Dano de Espírito em Todo Golpe de Ataque Acertado");
    }

    /// Nomes das raças no display, um por linha — facilita adicionar/editar uma raça sem
    /// mexer na lógica. Separados das constantes internas (IDs da raça).
    private void CreateRaceNameTexts()
    {
        // Ten races, each pairing an internal id constant with a default display name. Editing the
        // name in the .cfg leaves the id untouched.
        RegisterRaceName(RaceElf,      "Elfos da Luz");
        RegisterRaceName(RaceDarkElf,  "Elfos das Sombras");
        RegisterRaceName(RaceDwarf,    "Dvergar");
        RegisterRaceName(RaceHuman,    "Humanos");
        RegisterRaceName(RaceJotun,    "Jötnar");
        RegisterRaceName(RaceEfrit,    "Muspell");
        RegisterRaceName(RaceOrc,      "Orcs");
        RegisterRaceName(RaceValhallaKnight,  "Cavaleiro de Valhalla");
        RegisterRaceName(RaceAesir,    "Æsir");
        RegisterRaceName(RaceVanir,    "Vanir");
    }

    // Retorna o ConfigEntry ligado ao arquivo de texto, e já registra no ServerSync como
    // configuração sincronizada.
    private ConfigEntry<string> TextConfig(string group, string name, string defaultValue)
    {
        // Bind keeps an existing value from the file and uses defaultValue only when the key is
        // new. The same description is attached to every text entry.
        ConfigEntry<string> entry = TextConfigFile.Bind(group, name, defaultValue, "Texto exibido pro jogador. Pode traduzir/editar livremente — vale pra todo mundo no servidor.");
        // Marked as synchronized, so when ServerSync is active the server's value is the one
        // clients use. A server owner's translation therefore reaches everyone.
        ModConfigSync.AddConfigEntry(entry).SynchronizedConfig = true;
        return entry;
    }

    // Preenche um template string do config com valores, devolvendo o template cru se estiver
    // vazio ou se a formatação falhar (em vez de crashar por causa de um typo do usuário no .cfg).
    public static string Fmt(string template, params object[] args)
    {
        // Null becomes empty and empty is returned as is, so callers never get null back.
        if (string.IsNullOrEmpty(template)) return template ?? "";

        try
        {
            // Example: Fmt('Vida em {0}', 'Prado') gives 'Vida em Prado'. Extra arguments are
            // ignored, so Fmt('Fechar', 1) gives 'Fechar'.
            return string.Format(template, args);
        }
        catch
        {
            // A bad slot or stray brace throws a FormatException that lands here: Fmt('Dano {1}',
            // 'Fogo') returns 'Dano {1}' unchanged instead of throwing.
            return template;
        }
    }
}
