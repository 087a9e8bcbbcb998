/*
 * Prepares the race altar as a buildable piece, reads its recipe from config, and handles the
 * altar's choose and switch flow. It also reapplies race visuals on players, with retries, and
 * caches per-player lookups. ChooseRaceFromAltar only changes an already locked race if
 * SwitchRaceFromAltar first added the player's id to PendingAltarSwitch; that mark is used up on
 * the next choice. Visual reapplication runs ApplyRace at once, then repeats it from coroutines. A
 * generation number stored per player instance ID makes every delayed call but the newest give up.
 * Skin refreshes are throttled per visual key, and heads and ZNetViews are cached by Unity
 * instance ID.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using ServerSync;
using System;
using System.Collections.Generic;
using System.Collections;
using System.Reflection;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.SceneManagement;

    [BepInPlugin(ModGUID, ModName, "2.9.6")]
    public partial class ValheimRacesPlugin : BaseUnityPlugin
    {
        private bool _isReloadingConfig = false;
        private const string ModGUID = "valheim.races";
        private const string ModName = "Valheim Races";
        private const string ModVersion = "2.9.1";

        // ---- Bônus de +10% de XP pra Humano ----------------------------------
        const float HumanXpMultiplier = 1.1f;
        static bool _mmoChecked = false;   // já tentou resolver os reflections?
        /// <summary>
        /// Reflection handles for the optional MMO level system, filled once the lookup runs. The
        /// types and methods start null, so anything that reads them must handle the case where the
        /// lookup never ran or found nothing.
        /// </summary>
        static bool _mmoAvailable = false;
        static Type _mmoLevelSystemType = null;
        static Type _mmoParameterType = null;
        static MethodInfo _mmoGetInstance = null;
        static MethodInfo _mmoGetParameter = null;
        static MethodInfo _mmoSetParameter = null;
        static bool _mmoXpPatched = false;
        /// <summary>
        /// Key prefix text used alongside the MMO reflection handles above.
        /// </summary>
        const string MmoKeyPrefix = "EpicMMOSystem_LevelSystem_";

        /// <summary>
        /// Separate resolve-once flag for the MMO health-related lookup, so a failed lookup is not
        /// retried on every call.
        /// </summary>
        static bool _mmoAddHpChecked = false;

        /// <summary>
        /// Hex colour strings in the form Unity rich-text colour tags accept. They are grouped by
        /// meaning: brand, positive, negative, neutral and divider.
        /// </summary>
        const string MmoBrandColor = "#8fd3f4";
        const string MmoPositiveColor = "#7fe08a";
        const string MmoNegativeColor = "#e07a6a";
        const string MmoNeutralColor = "#d8d0c0";
        const string MmoDividerColor = "#6b5a3f";

        /// <summary>
        /// State for the character preview. The two Vector3? fields are nullable so that "nothing
        /// captured yet" differs from any real colour vector.
        /// </summary>
        static Player _cachedPreviewPlayerInstance = null;
        static Vector3? _originalPreviewSkin;
        static Vector3? _originalPreviewHair;
        static string _sessionSelectedPreviewRace = null;
        static bool _previewSkinForced = false;
        static bool _previewHairForced = false;
        static string _lastFullyAppliedRace = null;
        static bool _lastAppliedIsFemale = false;
        static string _typedNamePreview = null;
        public static bool UserJustClickedRacePending = false;
        static bool _previewShareRetryQueued = false;

        private const string MenuSitterPrefix = "ValheimMenu_Sitter_";

        // ---- ZDO keys ----
        const string ZdoRaceKey = "ValheimRace";
        const string ZdoEvoProgressKey = "ValheimEvoProgress";
        const string ZdoRagdollRaceKey = "ValheimRagdollRace";
        const string ZdoRaceVersionKey = "ValheimRaceVer";
        /// <summary>
        /// Version number for the race data. It goes with ZdoRaceVersionKey, so saved entries can
        /// be compared against the layout this code writes.
        /// </summary>
        const int CurrentRaceDataVersion = 1;
        const string ZdoLockedKey = "ValheimRaceLocked";
        const string ZdoEarColorKey = "ValheimRaceEarColor";

        /// <summary>
        /// Internal race identifiers. They are compared with == throughout, for example in
        /// ForceSkinNow, and are stored as race values. A changed string stops matching data that
        /// was saved earlier.
        /// </summary>
        const string RaceElf = "elfodaluz";
        const string RaceDarkElf = "elfodanoite";
        const string RaceDwarf = "anao";
        const string RaceHuman = "humano";
        const string RaceJotun = "jotun";
        const string RaceEfrit = "efrit";
        const string RaceOrc = "orc";
        const string RaceValhallaKnight = "cavaleirovalhalla";
        const string RaceAesir = "aesir";
        const string RaceVanir = "vanir";
        const string ZdoSkinColorKey = "ValheimRaceSkinColor";

        // ---- Devoção ----
        const string ZdoDevotionKey = "ValheimRaceDevotion";

        /// <summary>
        /// Stays null until the config sync object is created, so code that reads it must allow for
        /// null.
        /// </summary>
        static ConfigSync ModConfigSync = null;
        /// <summary>
        /// RPC names must be the same on every peer, or calls registered under one name never reach
        /// a handler on the other side.
        /// </summary>
        const string RpcSetRace = "ValheimRaces_SetRace";
        const string RpcVersionCheck = "ValheimRaces_VersionCheck";
        const string RpcAdminSetRaceRequest = "ValheimRaces_AdminSetRaceRequest";

        /// <summary>
        /// Depth limit for the head search, which GetCachedHead starts at depth 0 from the player's
        /// root transform.
        /// </summary>
        const int FindHeadMaxDepth = 12;
        const float RaceApplyMaxDistance = 60f;

        /// <summary>
        /// The static entry points below (ChooseRaceFromAltar, SwitchRaceFromAltar) return early
        /// while this is null.
        /// </summary>
        public static ValheimRacesPlugin Instance;

        static GameObject ElfEarsMalePrefab;
        static GameObject ElfEarsFemalePrefab;
        static GameObject OrcEarsMalePrefab;
        static GameObject OrcEarsFemalePrefab;
        static GameObject OrcTuskPrefab;
        static GameObject HighElfEyesPrefab;
        static GameObject HornMalePrefab;
        static GameObject HornFemalePrefab;

        static bool _envNightWarningLogged = false;
        const float BonusRegenSeconds = 30f;
        public static ConfigEntry<string> AesirAuraPrefab, VanirAuraPrefab;
        static float _lastChilledPurgeTime = 0f;

        public static ConfigEntry<float> EyeGlowPeak;

        public static ConfigEntry<bool> EmoteOnTransform;
        public static ConfigEntry<bool> VfxOnTransform;
        public static ConfigEntry<bool> FillVitalsOnTransform;
        public static ConfigEntry<bool> RacialAbilitiesEnabled;

        static ConfigFile MainConfigFile;

        // ---- Altar das Raças ----
        static GameObject AltarPrefab;
        public static ConfigEntry<string> AltarRaces;
        public static ConfigEntry<string> AltarRecipe;
        public static ConfigEntry<string> AltarSwitchCostItem;
        public static ConfigEntry<int> AltarSwitchCostAmount;
        public static ConfigEntry<bool> DevotionEnabled;
        public static ConfigEntry<string> DevotionCostItem;
        public static ConfigEntry<int> DevotionCostAmount;
        public static ConfigEntry<float> DevotionScaleBonus;

        /// <summary>
        /// The effect list is cached together with a "searched" flag. This keeps the search from
        /// repeating even when it found nothing and the list is still null.
        /// </summary>
        static EffectList _championEffects;
        static bool _championEffectsSearched;

        /// <summary>
        /// Click sound cache. The resolved flag stops repeated clip lookups.
        /// _nextVanillaClickSearch and _nextUiClickAllowed hold Time values, used to space out
        /// searches and sounds.
        /// </summary>
        static AudioClip _uiClickClip;
        static bool _uiClickClipResolved;
        static AudioSource _uiClickSource;
        static GameObject _vanillaClickPrefab;
        static float _nextVanillaClickSearch;
        static float _nextUiClickAllowed;

        /// <summary>
        /// The placeholder sprite is resolved at most once per resolved flag. It is the fallback
        /// icon when an embedded icon cannot be loaded.
        /// </summary>
        static Sprite _placeholderIcon;
        static bool _placeholderIconResolved;
        const string RaceIconResourceName = "race_icon.rgba";
        const int RaceIconSize = 128;

        /// <summary>
        /// Rich-text hex colours: a general accent, and separate colours for buff and debuff lines
        /// of abilities.
        /// </summary>
        const string ColorAccent = "#E8A33D";
        const string ColorAbilityBuff = "#8CFF8C";
        const string ColorAbilityDebuff = "#FF8C8C";

        // ---- Textos configuráveis ----
        static ConfigFile TextConfigFile;
        /// <summary>
        /// User-editable display strings. Code that copies .Value into a game object, as
        /// RegisterAltarPiece does for the piece name, keeps the old text until that code runs
        /// again.
        /// </summary>
        public static ConfigEntry<string> Text_AltarNome;
        public static ConfigEntry<string> Text_AltarDescricao;
        public static ConfigEntry<string> Text_AltarHoverEscolher;
        public static ConfigEntry<string> Text_AltarHoverTrocar;
        public static ConfigEntry<string> Text_UiEscolhaTitulo;
        public static ConfigEntry<string> Text_UiFechar;
        public static ConfigEntry<string> Text_UiTrocarBotao;
        public static ConfigEntry<string> Text_UiJaEscolheuTitulo;
        public static ConfigEntry<string> Text_UiMoedaInsuficiente;
        public static ConfigEntry<string> Text_UiNenhumaRacaDisponivel;
        public static ConfigEntry<string> Text_UiConfirmar;
        public static ConfigEntry<string> Text_UiCancelar;
        public static ConfigEntry<string> Text_UiVoltar;
        public static ConfigEntry<string> Text_UiConfirmarRaca;
        public static ConfigEntry<string> Text_UiConfirmarDeus;
        public static ConfigEntry<string> Text_ChampionBotao;
        public static ConfigEntry<string> Text_ChampionTitulo;
        public static ConfigEntry<string> Text_ChampionDescricao;
        public static ConfigEntry<string> Text_ChampionEscolherAesir;
        public static ConfigEntry<string> Text_ChampionEscolherVanir;
        public static ConfigEntry<string> Text_ChampionCustoInsuficiente;
        public static ConfigEntry<string> Text_ChampionSucesso;
        public static ConfigEntry<string> Text_ChampionNomeStatus;
        public static ConfigEntry<string> Text_ChampionSecaoStatus;
        public static ConfigEntry<string> Text_SemPermissao;
        public static ConfigEntry<string> Text_UsoRaca;
        public static ConfigEntry<string> Text_RacaDesativadaAdmin;
        public static ConfigEntry<string> Text_PlayerNaoEncontrado;
        public static ConfigEntry<string> Text_PlayerNaoCarregado;
        public static ConfigEntry<string> Text_AgoraERaca;
        public static ConfigEntry<string> Text_RacaRemovida;
        public static ConfigEntry<string> Text_UsoOfflineReset;
        public static ConfigEntry<string> Text_IdInvalido;
        public static ConfigEntry<string> Text_OfflineResetado;
        public static ConfigEntry<string> Text_OfflineNaoEncontrado;
        public static ConfigEntry<string> Text_EssaRacaDesativada;
        public static ConfigEntry<string> Text_AgoraEuSou;
        public static ConfigEntry<string> Text_ConfigRecarregado;
        public static ConfigEntry<string> Text_CodigosSecretosAtivos;
        public static ConfigEntry<string> Text_VersaoDiferente;
        public static ConfigEntry<string> Text_DebugObjectDBNaoCarregou;
        public static ConfigEntry<string> Text_DebugItensComFireStaff;
        public static ConfigEntry<string> Text_DebugTotalItens;
        public static ConfigEntry<string> Text_DebugNenhumEncontrado;
        public static ConfigEntry<string> Text_DebugPlayerNaoCarregadoSimples;
        public static ConfigEntry<string> Text_DebugNenhumaFerramenta;
        public static ConfigEntry<string> Text_DebugFerramenta;
        public static ConfigEntry<string> Text_DebugPieceTableReal;
        public static ConfigEntry<string> Text_DebugTotalPecas;
        public static ConfigEntry<string> Text_DebugEstacaoPerto;
        public static ConfigEntry<string> Text_DebugNenhumaEstacao;
        public static ConfigEntry<string> Text_DebugErro;
        public static ConfigEntry<string> Text_VoceEvoluiu;
        public static ConfigEntry<string> Text_StatNomeRaca;
        public static ConfigEntry<string> Text_StatVidaMaxima;
        public static ConfigEntry<string> Text_StatStaminaMaxima;
        public static ConfigEntry<string> Text_StatEitrMaximo;
        public static ConfigEntry<string> Text_StatCapacidadeCarga;
        public static ConfigEntry<string> Text_StatRegenVida;
        public static ConfigEntry<string> Text_StatRegenStamina;
        public static ConfigEntry<string> Text_StatRegenEitr;
        public static ConfigEntry<string> Text_StatDanoCausado;
        public static ConfigEntry<string> Text_StatDanoComSkill;
        public static ConfigEntry<string> Text_StatDanoTipo;
        public static ConfigEntry<string> Text_StatDanoAtaqueFurtivo;
        public static ConfigEntry<string> Text_StatForcaEmpurrao;
        public static ConfigEntry<string> Text_StatDanoRecebido;
        public static ConfigEntry<string> Text_StatVelocidade;
        public static ConfigEntry<string> Text_StatFurtividade;
        public static ConfigEntry<string> Text_StatRouboVida;
        public static ConfigEntry<string> Text_StatGanhoXP;
        public static ConfigEntry<string> Text_StatRegenVelocidadeNoite;
        public static ConfigEntry<string> Text_StatSoANoite;
        public static ConfigEntry<string> Text_StatVidaNoiteDia;
        public static ConfigEntry<string> Text_StatVidaBioma;
        public static ConfigEntry<string> Text_StatFrioAmbiente;
        public static ConfigEntry<string> Text_StatNaoCongela;
        public static ConfigEntry<string> Text_StatModificadorDano;
        public static ConfigEntry<string> Text_StatSemBonus;
        public static ConfigEntry<string> Text_NivelImune;
        public static ConfigEntry<string> Text_NivelMuitoResistente;
        public static ConfigEntry<string> Text_NivelResistente;
        public static ConfigEntry<string> Text_NivelLevementeResistente;
        public static ConfigEntry<string> Text_NivelLevementeFraco;
        public static ConfigEntry<string> Text_NivelFraco;
        public static ConfigEntry<string> Text_NivelMuitoFraco;
        public static ConfigEntry<string> Text_NivelIgnora;
        public static ConfigEntry<string> Text_DanoBlunt;
        public static ConfigEntry<string> Text_DanoSlash;
        public static ConfigEntry<string> Text_DanoPierce;
        public static ConfigEntry<string> Text_DanoChop;
        public static ConfigEntry<string> Text_DanoPickaxe;
        public static ConfigEntry<string> Text_DanoFire;
        public static ConfigEntry<string> Text_DanoFrost;
        public static ConfigEntry<string> Text_DanoLightning;
        public static ConfigEntry<string> Text_DanoPoison;
        public static ConfigEntry<string> Text_DanoSpirit;
        public static ConfigEntry<string> Text_BiomaMeadows;
        public static ConfigEntry<string> Text_BiomaBlackForest;
        public static ConfigEntry<string> Text_BiomaSwamp;
        public static ConfigEntry<string> Text_BiomaMountain;
        public static ConfigEntry<string> Text_BiomaPlains;
        public static ConfigEntry<string> Text_BiomaMistlands;
        public static ConfigEntry<string> Text_BiomaAshLands;
        public static ConfigEntry<string> Text_BiomaDeepNorth;
        public static ConfigEntry<string> Text_BiomaOcean;
        public static ConfigEntry<string> Text_HabFuriaSangue;
        public static ConfigEntry<string> Text_HabFuriaSangueDesc;
        public static ConfigEntry<string> Text_HabAuraCura;
        public static ConfigEntry<string> Text_HabAuraCuraDesc;
        public static ConfigEntry<string> Text_HabAuraCuraSoDeDia;
        public static ConfigEntry<string> Text_HabPosturaFerro;
        public static ConfigEntry<string> Text_HabPosturaFerroDesc;
        public static ConfigEntry<string> Text_HabGolpeOportunidade;
        public static ConfigEntry<string> Text_HabGolpeOportunidadeDesc;
        public static ConfigEntry<string> Text_HabSegundoFolego;
        public static ConfigEntry<string> Text_HabSegundoFolegoDesc;
        public static ConfigEntry<string> Text_HabSedeSangue;
        public static ConfigEntry<string> Text_HabSedeSangueDesc;
        public static ConfigEntry<string> Text_HabSedeSangueSoDeNoite;
        public static ConfigEntry<string> Text_HabMantoSombras;
        public static ConfigEntry<string> Text_HabMantoSombrasDesc;
        public static ConfigEntry<string> Text_HabMantoSombrasSoDeNoite;
        public static ConfigEntry<string> Text_HabTremor;
        public static ConfigEntry<string> Text_HabTremorDesc;
        public static ConfigEntry<string> Text_HabAuraChamas;
        public static ConfigEntry<string> Text_HabAuraChamasDesc;
        public static ConfigEntry<string> Text_HabSoproGlacial;
        public static ConfigEntry<string> Text_HabSoproGlacialDesc;
        public static ConfigEntry<string> Text_HabToqueFlamejante;
        public static ConfigEntry<string> Text_HabToqueFlamejanteDesc;
        public static ConfigEntry<string> Text_HabToqueGelado;
        public static ConfigEntry<string> Text_HabToqueGeladoDesc;
        public static ConfigEntry<string> Text_HabToqueEspiritual;
        public static ConfigEntry<string> Text_HabToqueEspiritualDesc;

        /// <summary>
        /// Prepara o prefab "altar_racas" como peça construível: garante os componentes
        /// necessários, um Collider e os dados da peça (nome, descrição, ícone, categoria).
        /// </summary>
        void RegisterAltarPiece()
        {
            // Without the prefab nothing can be registered, so this only logs and leaves the piece
            // absent.
            if (AltarPrefab == null)
            {
                Logger.LogWarning("[ValheimRaces] Prefab 'altar_racas' não encontrado — peça do Altar das Raças não registrada.");
                return;
            }

            // ZNetView + WearNTear + RaceAltar (sem isso o prefab não funciona como peça).
            if (AltarPrefab.GetComponent<ZNetView>() == null) AltarPrefab.AddComponent<ZNetView>();
            // Each component is added only when it is missing. Running the method again on the
            // same prefab therefore never creates duplicates.
            if (AltarPrefab.GetComponent<WearNTear>() == null) AltarPrefab.AddComponent<WearNTear>();
            if (AltarPrefab.GetComponent<RaceAltar>() == null) AltarPrefab.AddComponent<RaceAltar>();

            // Fallback de Collider: se o prefab veio sem Collider,
            // cria um BoxCollider em cima da própria malha pra a peça ser colocável/interact.
            if (AltarPrefab.GetComponentInChildren<Collider>() == null)
            {
                // Only the first Renderer found in the hierarchy supplies the bounds. A prefab
                // with several meshes gets a box that fits just that one.
                Renderer rend = AltarPrefab.GetComponentInChildren<Renderer>();
                if (rend != null)
                {
                    BoxCollider box = AltarPrefab.AddComponent<BoxCollider>();
                    // Usa os bounds da malha (em espaço local do prefab).
                    Bounds b = rend.localBounds;
                    box.center = b.center;
                    box.size = b.size;
                    Logger.LogWarning("[ValheimRaces] 'altar_racas' não tinha Collider — criei um BoxCollider automático baseado na malha. Se ficar com hitbox estranha, adiciona um Collider certinho no Unity e ele passa a usar esse em vez do automático.");
                }
                else
                {
                    // Without a Collider or Renderer no box can be sized, so the prefab is left
                    // without a collider.
                    Logger.LogWarning("[ValheimRaces] 'altar_racas' não tem Collider nem Renderer — o altar provavelmente não vai responder a interação.");
                }
            }

            // Reuses a Piece already on the prefab; otherwise it adds one. Either way, the fields
            // below overwrite whatever it held.
            Piece piece = AltarPrefab.GetComponent<Piece>() ?? AltarPrefab.AddComponent<Piece>();
            // The name and description are copied from the text config at this moment.
            piece.m_name = Text_AltarNome.Value;
            piece.m_description = Text_AltarDescricao.Value;
            // Tries the embedded altar icon first, then the shared placeholder sprite.
            piece.m_icon = LoadIconFromEmbedded("altar_icon.rgba") ?? GetPlaceholderIcon();
            piece.m_category = Piece.PieceCategory.Misc;
            piece.m_enabled = true;

            Logger.LogInfo("[ValheimRaces] Peça 'Altar das Raças' preparada — entra na tabela do Martelo quando o mundo carregar.");
        }

        /// <summary>Faz parse do config AltarRecipe ("ItemName:QTD,ItemName:QTD") em
        /// Piece.Requirement[]. Item não encontrado no ObjectDB é pulado
        /// com log.</summary>
        static Piece.Requirement[] ParseAltarRecipe(ObjectDB objectDB, string recipe)
        {
            // Each comma-separated entry must be exactly "name:amount" with a positive integer
            // amount. For example, "Stone:20, Wood:5" gives two requirements. "Stone:0", "Stone"
            // and "A:B:3" are each skipped, and so is a name with no matching ItemDrop.
            var list = new List<Piece.Requirement>();
            if (!string.IsNullOrWhiteSpace(recipe))
            {
                foreach (string raw in recipe.Split(','))
                {
                    string[] kv = raw.Split(':');
                    // Splitting on ':' must give exactly two parts. Entries with no colon or with
                    // extra colons are dropped silently, without a log.
                    if (kv.Length != 2) continue;
                    string itemName = kv[0].Trim();
                    if (string.IsNullOrWhiteSpace(itemName)) continue;
                    // Zero, negative and non-numeric amounts are skipped.
                    if (!int.TryParse(kv[1].Trim(), out int amount) || amount <= 0) continue;

                    // The item must resolve to a prefab that has an ItemDrop. A Requirement points
                    // at the ItemDrop, not at the prefab.
                    GameObject prefab = objectDB.GetItemPrefab(itemName);
                    ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                    if (drop == null)
                    {
                        Instance?.Logger.LogWarning("[ValheimRaces] Item '" + itemName + "' da receita do altar não encontrado — ignorado.");
                        continue;
                    }

                    // Repeated names are not merged: "Wood:5,Wood:5" gives two separate
                    // requirements. Each one is marked recoverable.
                    list.Add(new Piece.Requirement
                    {
                        m_resItem = drop,
                        m_amount = amount,
                        m_recover = true
                    });
                }
            }
            // Fallback: se config vier vazia/inválida, usa Wood 10.
            if (list.Count == 0)
            {
                // If every entry was rejected, the recipe falls back to 10 Wood. If Wood cannot be
                // resolved either, the array comes back empty.
                GameObject woodPrefab = objectDB.GetItemPrefab("Wood");
                ItemDrop woodDrop = woodPrefab != null ? woodPrefab.GetComponent<ItemDrop>() : null;
                if (woodDrop != null) list.Add(new Piece.Requirement { m_resItem = woodDrop, m_amount = 10, m_recover = true });
            }
            return list.ToArray();
        }

        /// <summary>Retorna true se o player já está com a raça bloqueada.</summary>
        public static bool HasChosenRaceViaAltar(Player p) => IsPlayerLocked(p);

        public static bool HasPendingAltarSwitch(Player p)
        {
            // An id of 0 counts as an unknown player, so it never reports a pending switch.
            if (p == null) return false;
            long id = GetPlayerIdLong(p);
            return id != 0L && PendingAltarSwitch.Contains(id);
        }

        /// <summary>Chamado quando o player escolhe uma raça pelo Altar.
        /// Aplica a raça ao player local.</summary>
        public static void ChooseRaceFromAltar(string race)
        {
            // Works only on the local player, and only once the plugin instance exists.
            Player p = Player.m_localPlayer;
            if (p == null || Instance == null) return;

            // Se ainda tem pending switch, remove e prossegue — nova raça é aplicada como troca
            long playerId = GetPlayerIdLong(p);
            // A locked player with no pending switch is ignored. A locked player with a pending
            // switch has the mark removed before transforming, so each mark allows one change. A
            // player who is not locked transforms directly.
            bool wasPendingSwitch = playerId != 0L && PendingAltarSwitch.Contains(playerId);
            if (HasChosenRaceViaAltar(p) && !wasPendingSwitch) return;
            if (wasPendingSwitch) PendingAltarSwitch.Remove(playerId);

            // The pending mark is gone by this point, so a second call for a locked player returns
            // early.
            TransformLocalPlayerToRace(race);
        }

        /// <summary>Marca o player como tendo uma troca de raça pendente pelo Altar. NÃO remove o lock
        /// nem os ZDOs.</summary>
        public static void SwitchRaceFromAltar(Player p)
        {
            // Only adds the pending mark. The current race, the lock and the stored ZDO values
            // stay as they are until ChooseRaceFromAltar runs.
            if (Instance == null || p == null) return;

            // Players whose id resolves to 0 are never marked, so they cannot use the
            // pending-switch path.
            long playerId = GetPlayerIdLong(p);
            if (playerId != 0L)
                PendingAltarSwitch.Add(playerId);
        }

        void ApplyRaceWithDelays(Player p)
        {
            if (p == null) return;
            // The race is applied once immediately. On a headless process this is the only
            // application, because no delayed retries start.
            ApplyRace(p);
            if (!IsHeadless())
            {
                // As chamadas de 0.1/0.5/1/2s são segunda chance controlada;
                // só a geração mais recente é aplicada.
                int id = p.GetInstanceID();
                // Each call raises the player's generation number. Example: a first call stores 1
                // and starts four coroutines. A second call before they finish stores 2, so those
                // four see 2 != 1 and stop; only the four started with 2 apply.
                int generation;
                if (ApplyRaceCoroutineGeneration.TryGetValue(id, out int currentGen))
                    generation = currentGen + 1;
                else
                    generation = 1;
                ApplyRaceCoroutineGeneration[id] = generation;
                // Four coroutines share one generation number and differ only in their wait, so a
                // successful call ends up applying the race up to five times.
                StartCoroutine(ApplyRaceDelayed(p, Wait01, generation));
                StartCoroutine(ApplyRaceDelayed(p, Wait05, generation));
                StartCoroutine(ApplyRaceDelayed(p, Wait1, generation));
                StartCoroutine(ApplyRaceDelayed(p, Wait2, generation));
            }
        }

        IEnumerator ApplyRaceDelayed(Player p, WaitForSeconds wait, int generation)
        {
            yield return wait;
            // Unity's overloaded null check is also true for a destroyed player, so a player
            // removed during the wait is skipped.
            if (p == null) yield break;
            int id = p.GetInstanceID();
            // Se outra recompensa/troca/atualização aconteceu depois, este delay antigo é descartado.
            if (!ApplyRaceCoroutineGeneration.TryGetValue(id, out int current) || current != generation) yield break;
            ApplyRace(p);
        }

        void QueueSkinRefresh(Player p, string race)
        {
            if (IsHeadless() || p == null || string.IsNullOrWhiteSpace(race)) return;

            // Throttle key: the visual key, or the instance ID when no visual key is available.
            string key = GetVisualKey(p);
            if (string.IsNullOrWhiteSpace(key)) key = p.GetInstanceID().ToString();
            float now = Time.time;

            // A request for the same race under the same key within 1.25 s is dropped. Example:
            // orc requested at t=10.0, then again at 10.8, is skipped; at 11.3 it runs (1.3 ≥
            // 1.25). A different race always goes through.
            if (LastSkinRefreshRace.TryGetValue(key, out string lastSkinRace) && lastSkinRace == race &&
                LastSkinRefreshRequest.TryGetValue(key, out float lastAt) && now - lastAt < 1.25f)
                return;

            // The timestamp is updated only when a refresh actually starts. The window is
            // therefore measured from the last refresh that ran, not from the last request.
            LastSkinRefreshRequest[key] = now;
            LastSkinRefreshRace[key] = race;
            StartCoroutine(ForceSkinRefresh(p, race));
        }

        IEnumerator ForceSkinRefresh(Player p, string race)
        {
            // The first application waits one frame. The rest follow after the cached waits, for
            // five applications in total.
            yield return null;
            ForceSkinNow(p, race);
            yield return WaitSkin005;
            ForceSkinNow(p, race);
            yield return WaitSkin020;
            ForceSkinNow(p, race);
            yield return WaitSkin050;
            ForceSkinNow(p, race);
            yield return WaitSkin100;
            ForceSkinNow(p, race);
        }

        void ForceSkinNow(Player p, string race)
        {
            // The race is checked again on every step. If the player's race changed during the
            // sequence, the remaining steps of the old sequence do nothing.
            if (p == null || string.IsNullOrWhiteSpace(race) || GetRace(p) != race) return;

            // The previous IsApplyingRace value is saved and restored in finally. A nested call
            // therefore does not clear a flag set by its caller, and an exception does not leave
            // the flag set.
            bool old = IsApplyingRace;
            IsApplyingRace = true;
            try
            {
                // Skin colour is only forced for races that use a forced skin. The colour comes
                // from the value synchronised for this player and race.
                if (RaceUsesForcedSkin(race))
                {
                    // usa cor sincronizada (network)
                    ApplySkin(p, GetNetworkSkinColor(p, race));
                }

                Color ear = ToColor(GetRaceEarColor(p, race));
                // Jotun and dwarf get the orc ear model; both elf races get the elf ear model.
                // Other races get no ear change here.
                if (race == RaceJotun || race == RaceDwarf) ApplyOrcEars(p, ear);
                else if (race == RaceDarkElf || race == RaceElf) ApplyEars(p, ear);

                // The head is found through the per-player cache. Eye colour is applied only when
                // that head has a child named "HighElfEyes".
                Transform head = GetCachedHead(p, race);
                Transform eyes = head?.Find("HighElfEyes");
                if (eyes != null) ApplyEyeColor(eyes, GetRaceEyeColor(race));
            }
            finally
            {
                IsApplyingRace = old;
            }
        }

        // Reaplica a raça com delays e, para raças com pele/orelhas próprias,
        // agenda também o refresh da pele.
        public void RequestOnlineVisualRefresh(Player p)
        {
            if (IsHeadless() || p == null) return;
            string race = GetRace(p);
            // A player with no race is left unchanged.
            if (string.IsNullOrWhiteSpace(race)) return;

            ApplyRaceWithDelays(p);
            // Besides races with a forced skin, elf, dwarf and Valhalla knight also get the
            // throttled skin refresh on top of the delayed ApplyRace calls.
            if (RaceUsesForcedSkin(race) || race == RaceElf || race == RaceDwarf || race == RaceValhallaKnight)
                QueueSkinRefresh(p, race);
        }

        public void RequestOnlineVisualRefresh(VisEquipment vis)
        {
            if (IsHeadless() || vis == null) return;
            // Looks for the Player on the same object first, then on its parents.
            Player p = vis.GetComponent<Player>() ?? vis.GetComponentInParent<Player>();
            if (p != null) RequestOnlineVisualRefresh(p);
        }

        // Reaplica pele, orelhas e olhos da raça depois que o visual
        // vanilla é reconstruído.
        public void ForceSkinAfterVanilla(Player p, string race)
        {
            if (IsHeadless() || p == null || string.IsNullOrWhiteSpace(race)) return;
            // Unlike the VisEquipment overload below, this overload does not filter by race;
            // QueueSkinRefresh applies its own checks and throttle.
            QueueSkinRefresh(p, race);
        }

        public void ForceSkinAfterVanilla(VisEquipment vis)
        {
            if (IsHeadless() || vis == null) return;
            // Resolves the owning Player the same way as the RequestOnlineVisualRefresh overload.
            Player p = vis.GetComponent<Player>() ?? vis.GetComponentInParent<Player>();
            if (p == null) return;
            string race = GetRace(p);
            // Applies the same race filter as RequestOnlineVisualRefresh. An empty race is then
            // rejected inside QueueSkinRefresh.
            if (RaceUsesForcedSkin(race) || race == RaceElf || race == RaceDwarf || race == RaceValhallaKnight)
                QueueSkinRefresh(p, race);
        }

        // ---- Ears/head cache ----
        Transform GetCachedHead(Player p, string race)
        {
            // A cached head is reused only for the same race and only while it has not been
            // destroyed. Otherwise the hierarchy is searched again and the new result replaces the
            // cache entry.
            if (p == null) return null;
            int id = p.GetInstanceID();
            if (HeadCache.TryGetValue(id, out Transform cached) && HeadCacheRace.TryGetValue(id, out string cachedRace) && cachedRace == race && cached != null) return cached;
            // A failed search is stored as null, and the cached != null check rejects it next
            // time. A missing head is therefore searched for again on every call.
            Transform head = FindHead(p.transform, 0);
            HeadCache[id] = head;
            HeadCacheRace[id] = race;
            return head;
        }

        /// <summary>
        /// Both maps are cleared together, so a stale race entry cannot pair with a new head.
        /// </summary>
        static void InvalidateHeadCache(Player p) { if (p == null) return; int id = p.GetInstanceID(); HeadCache.Remove(id); HeadCacheRace.Remove(id); }

        // ---- ZNetView cache ----
        // Evita GetComponent<ZNetView>() repetido em handlers de RPC e ZDO sync.
        static ZNetView GetCachedZNetView(Player player)
        {
            if (player == null) return null;
            int id = player.GetInstanceID();
            // Destroyed cached views fail the != null check and are fetched again.
            if (ZNetViewCache.TryGetValue(id, out ZNetView cached) && cached != null) return cached;
            ZNetView nv = player.GetComponent<ZNetView>();
            // A missing ZNetView is not cached, so the next call looks it up again.
            if (nv != null) ZNetViewCache[id] = nv;
            return nv;
        }
    }
