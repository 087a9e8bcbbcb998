/*
 * Registers the mod's console commands and connects to EpicMMOSystem through reflection when that
 * mod is present. The commands cover prefab inspection, item and piece-table lookups, config
 * reload, per-race and secret-code transforms, and online and offline race resets. Most commands
 * check HasDevCommands first, write their results to args.Context, and return false on bad input.
 * Secret-code commands are tracked in RegisteredSecretCodes so that reloadracas registers only new
 * codes. EpicMMO support resolves its reflection handles once and patches AddExp. A per-character
 * PlayerPrefs record lets TickEpicMmoIntegration undo the old race's attribute bonus before it
 * applies the new one. The preview helpers read level and Vigour from a player's known texts to
 * build the selector caption.
 */
using BepInEx;
using HarmonyLib;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.UI;
using System;
using System.Text;
using System.Collections.Generic;
using System.Reflection;
using System.Linq;
using System.Security.Cryptography;
using Object = UnityEngine.Object;

public partial class ValheimRacesPlugin : BaseUnityPlugin
{
    /// <summary>
    /// Registers vr_inspecionar, which takes the first argument as an exact prefab name and ignores
    /// any further arguments. It returns false when the user lacks permission, gives no name, or
    /// names an unknown prefab. Otherwise it dumps every renderer, material, shader and non-basic
    /// component of the prefab.
    /// </summary>
    private void RegisterInspectPrefabCommand()
    {
        new Terminal.ConsoleCommand("vr_inspecionar",
            "vr_inspecionar NomeDoPrefab — lista renderers/materiais/shaders (debug)",
            new Terminal.ConsoleEventFailable(args =>
            {
                if (!HasDevCommands())
                {
                    args.Context.AddString(Text_SemPermissao.Value);
                    return false;
                }

                if (args.Args.Length < 2)
                {
                    args.Context.AddString("Uso: vr_inspecionar NomeDoPrefab");
                    return false;
                }

                var prefabName = args.Args[1];
                // ZNetScene.instance is null outside a loaded world, so the lookup short-circuits
                // to null and the command reports the prefab as not found.
                var prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefabName) : null;
                if (prefab == null)
                {
                    var miss = "[vr_inspecionar] Prefab '" + prefabName + "' não encontrado no ZNetScene.";
                    args.Context.AddString(miss);
                    Logger.LogInfo(miss);
                    return false;
                }

                // This local helper writes each report line to both the console and the plugin
                // log, so a long dump can still be read from the log after the console scrolls.
                void Out(string s) { args.Context.AddString(s); Logger.LogInfo(s); }

                Out("[vr_inspecionar] Prefab '" + prefabName + "' encontrado. Renderers:");

                int matCount = 0;
                var uniqueShaders = new HashSet<Shader>();

                // The true argument includes inactive children, so disabled renderers are listed
                // as well.
                foreach (var rend in prefab.GetComponentsInChildren<Renderer>(true))
                {
                    if (rend == null) continue;
                    // SkinnedMeshRenderer is shortened to "Skinned"; any other renderer is shown
                    // by its class name, such as "MeshRenderer".
                    var typeName = rend is SkinnedMeshRenderer ? "Skinned" : rend.GetType().Name;
                    Out("[vr_inspecionar]   [" + typeName + "] GameObject='" + rend.gameObject.name + "'");

                    // sharedMaterials reads the asset materials as they are; Unity's materials
                    // property would create per-renderer instances instead.
                    foreach (var mat in rend.sharedMaterials)
                    {
                        if (mat == null) { Out("[vr_inspecionar]      material=null"); continue; }

                        var shaderName = mat.shader != null ? mat.shader.name : "(sem shader)";
                        // Prints "-" when the material has no _MainTex property or the slot holds
                        // no texture.
                        var mainTexName = mat.HasProperty("_MainTex") && mat.GetTexture("_MainTex") != null
                            ? mat.GetTexture("_MainTex").name : "-";

                        Out("[vr_inspecionar]      material='" + mat.name + "' shader='" + shaderName +
                            "' renderQueue=" + mat.renderQueue + " _MainTex='" + mainTexName + "' " +
                            "_Color=" + mat.HasProperty("_Color") +
                            " _BaseColor=" + mat.HasProperty("_BaseColor") +
                            " _SkinColor=" + mat.HasProperty("_SkinColor"));

                        matCount++;
                        // HashSet.Add returns false for a shader already seen. The transparency
                        // and extra-color scans therefore run once per distinct shader, using the
                        // first material found with it, while later materials that share the
                        // shader get only the basic line.
                        if (mat.shader != null && uniqueShaders.Add(mat.shader))
                        {
                            var transparencyProps = new[] { "_Alpha", "_Transparency", "_Opacity", "_Cutoff", "_AlphaCutoff", "_ZWrite", "_SrcBlend", "_DstBlend", "_Mode", "_Surface", "_Blend" };
                            List<string> present = new List<string>();
                            foreach (var p in transparencyProps) if (mat.HasProperty(p)) present.Add(p);
                            Out("[vr_inspecionar]      -- shader '" + mat.shader.name + "': propriedades de transparência achadas: " +
                                (present.Count > 0 ? string.Join(", ", present) : "NENHUMA") + " --");

                            var extraColorProps = new[] { "_TintColor", "_Tint", "_OverlayColor", "_RimColor", "_RimTint",
                                "_FresnelColor", "_EmissionColor", "_EmissiveColor", "_GlowColor",
                                "_HighlightColor", "_ShadowColor", "_AmbientColor", "_SpecColor",
                                "_SpecularColor", "_ReflectionColor", "_OutlineColor", "_GhostColor",
                                "_FadeColor", "_DissolveColor", "_CapeColor", "_ClothColor",
                                "_AccentColor", "_SecondaryColor", "_ColorTint", "_AlbedoTint",
                                "_BodyColor", "_ArmorColor", "_MainColor", "_Color1", "_Color2",
                                "_TeamColor", "_MaskColor", "_HueShift", "_SkinTint",
                                "_DiffuseColor", "_Albedo" };
                            foreach (var cp in extraColorProps)
                            {
                                if (!mat.HasProperty(cp)) continue;
                                // GetColor can throw on a property that is not a color. The catch
                                // reports the name as a non-color property, and the loop goes on
                                // to the next name.
                                try
                                {
                                    var c = mat.GetColor(cp);
                                    Out("[vr_inspecionar]      -- achou propriedade de cor extra '" + cp + "' = (" + c.r.ToString("F2") + ", " + c.g.ToString("F2") + ", " + c.b.ToString("F2") + ", " + c.a.ToString("F2") + ") --");
                                }
                                catch
                                {
                                    Out("[vr_inspecionar]      -- achou propriedade '" + cp + "' mas não é uma Color (provavelmente float/vetor de outro tipo) --");
                                }
                            }
                        }

                        // This is printed per material, not per shader, because materials that
                        // share a shader can hold different skin colors.
                        if (mat.HasProperty("_SkinColor"))
                        {
                            var sc = mat.GetColor("_SkinColor");
                            Out("[vr_inspecionar]      _SkinColor = (" + sc.r.ToString("F2") + ", " + sc.g.ToString("F2") + ", " + sc.b.ToString("F2") + ", " + sc.a.ToString("F2") + ")");
                        }
                    }

                    // Bones are compared by name only. A bone counts as a match when any transform
                    // under the local player, inactive ones included, has the same name; null
                    // bones count as mismatches. For example, 50 bones with 3 unknown names and 1
                    // null print "46/50".
                    if (rend is SkinnedMeshRenderer smr && smr.bones != null && smr.bones.Length > 0)
                    {
                        var localPlayer = Player.m_localPlayer;
                        if (localPlayer != null)
                        {
                            // Duplicate transform names collapse into one set entry, which is
                            // enough for a name-only lookup.
                            var liveBoneNames = new HashSet<string>();
                            foreach (var t in localPlayer.transform.GetComponentsInChildren<Transform>(true))
                                liveBoneNames.Add(t.name);

                            int mismatches = 0;
                            foreach (var b in smr.bones)
                                if (b == null || !liveBoneNames.Contains(b.name)) mismatches++;
                            int matches = smr.bones.Length - mismatches;
                            Out("[vr_inspecionar]      bones: " + matches + "/" + smr.bones.Length +
                                " batem por nome com o esqueleto do player local (rootBone='" + (smr.rootBone != null ? smr.rootBone.name : "null") + "')");
                        }
                        else
                        {
                            Out("[vr_inspecionar]      bones: sem player local pra comparar (entre no mundo antes de rodar o comando).");
                        }
                    }
                }

                Out("[vr_inspecionar] Total de materiais listados: " + matCount);

                Out("[vr_inspecionar] Componentes (fora Transform/Renderer/MeshFilter/Collider):");
                // Types in this set are skipped by simple class name. Any other renderer or
                // collider type not named here is listed like any other component.
                var basicComponentTypes = new HashSet<string> { "Transform", "MeshFilter", "SkinnedMeshRenderer", "MeshRenderer", "BoxCollider", "CapsuleCollider", "SphereCollider", "MeshCollider", "Rigidbody" };
                // Collects type names, so a component type repeated on many children is printed
                // once.
                var seenTypes = new HashSet<string>();
                foreach (var comp in prefab.GetComponentsInChildren<Component>(true))
                {
                    if (comp == null) continue;
                    var typeName = comp.GetType().Name;
                    if (basicComponentTypes.Contains(typeName)) continue;
                    seenTypes.Add(typeName);
                }
                if (seenTypes.Count == 0) Out("[vr_inspecionar]   (nenhum além dos básicos)");
                else foreach (var t in seenTypes) Out("[vr_inspecionar]   " + t);

                return true;
            }), isCheat: false);
    }

    /// <summary>
    /// Registers listfireitems. It reads ObjectDB's m_items list by reflection at any visibility
    /// and prints the item names that contain "fire" or "staff".
    /// </summary>
    private void RegisterListFireItemsCommand()
    {
        new Terminal.ConsoleCommand("listfireitems",
            "Lista itens com fire/staff no nome (debug)",
            new Terminal.ConsoleEventFailable(args =>
            {
                if (!HasDevCommands())
                {
                    args.Context.AddString(Text_SemPermissao.Value);
                    return false;
                }

                if (ObjectDB.instance == null)
                {
                    args.Context.AddString(Text_DebugObjectDBNaoCarregou.Value);
                    return false;
                }

                args.Context.AddString(Text_DebugItensComFireStaff.Value);

                int found = 0;
                int total = 0;

                try
                {
                    var fieldInfo = typeof(ObjectDB).GetField("m_items",
                        BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);

                    // If the field is absent or is not a List<GameObject>, items stays null. The
                    // command then reports a total of 0 with no matches and still returns true.
                    var items = fieldInfo?.GetValue(ObjectDB.instance) as List<GameObject>;

                    if (items != null)
                    {
                        // total counts every entry in m_items, null entries included, while the
                        // loop below skips the nulls.
                        total = items.Count;

                        foreach (var item in items)
                        {
                            if (item == null) continue;

                            string name = item.name;

                            // ToLowerInvariant makes the match case-insensitive and
                            // culture-independent. A name such as "StaffFireball" matches both
                            // words but is printed and counted once.
                            if (name.ToLowerInvariant().Contains("fire") ||
                                name.ToLowerInvariant().Contains("staff"))
                            {
                                args.Context.AddString("  " + name);
                                found++;
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    // After an exception the total and "none found" lines are still printed; total
                    // keeps whatever value it had before the failure.
                    args.Context.AddString(Fmt(Text_DebugErro.Value, e.Message));
                }

                args.Context.AddString(Fmt(Text_DebugTotalItens.Value, total));

                if (found == 0)
                    args.Context.AddString(Text_DebugNenhumEncontrado.Value);

                return true;
            }),
            isCheat: false);
    }

    /// <summary>
    /// Registers whatpiecetable, which has no permission check and needs only a local player. It
    /// reads Humanoid's m_rightItem and m_leftItem fields through AccessTools.
    /// </summary>
    private void RegisterWhatPieceTableCommand()
    {
        new Terminal.ConsoleCommand("whatpiecetable",
            "Mostra o nome real da PieceTable do item equipado (debug)",
            new Terminal.ConsoleEventFailable(args =>
            {
                var player = Player.m_localPlayer;
                if (player == null)
                {
                    args.Context.AddString(Text_DebugPlayerNaoCarregadoSimples.Value);
                    return false;
                }

                try
                {
                    var rightField = AccessTools.Field(typeof(Humanoid), "m_rightItem");
                    var leftField = AccessTools.Field(typeof(Humanoid), "m_leftItem");

                    var right = rightField?.GetValue(player) as ItemDrop.ItemData;
                    var left = leftField?.GetValue(player) as ItemDrop.ItemData;

                    // The right-hand item wins, and the left hand is used only when the right is
                    // empty. For example, a tool in the right hand and a shield in the left
                    // reports the tool.
                    var item = right ?? left;

                    if (item?.m_shared == null)
                    {
                        args.Context.AddString(Text_DebugNenhumaFerramenta.Value);
                        return false;
                    }

                    // Items without build pieces show "(nulo)" and skip the piece-count line
                    // below.
                    string pieceTableName = item.m_shared.m_buildPieces != null
                        ? item.m_shared.m_buildPieces.name
                        : "(nulo)";

                    args.Context.AddString(Fmt(Text_DebugFerramenta.Value, item.m_shared.m_name));
                    args.Context.AddString(Fmt(Text_DebugPieceTableReal.Value, pieceTableName));

                    if (item.m_shared.m_buildPieces != null)
                    {
                        var pieces = item.m_shared.m_buildPieces.m_pieces;
                        args.Context.AddString(Fmt(Text_DebugTotalPecas.Value, pieces.Count));
                    }

                    var station = player.GetCurrentCraftingStation();
                    args.Context.AddString(station != null
                        ? Fmt(Text_DebugEstacaoPerto.Value, station.name)
                        : Text_DebugNenhumaEstacao.Value);
                }
                catch (Exception e)
                {
                    args.Context.AddString(Fmt(Text_DebugErro.Value, e.Message));
                }

                return true;
            }),
            isCheat: false);
    }

    /// <summary>
    /// Registers reloadracas. It re-reads the config file, drops the race caches, re-applies the
    /// race to every loaded player, registers any new secret codes, and lists the active codes.
    /// </summary>
    private void RegisterReloadCommand()
    {
        new Terminal.ConsoleCommand("reloadracas", "Recarrega os codigos secretos do config",
            new Terminal.ConsoleEventFailable(args =>
            {
                if (!HasDevCommands())
                {
                    args.Context.AddString(Text_SemPermissao.Value);
                    return false;
                }

                // Reload runs first so that the re-application, the code registration and the
                // listing below all see the new values.
                MainConfigFile.Reload();

                // Clear caches so all players re-sync from ZDO
                NetworkRaces.Clear();
                ZNetViewCache.Clear();

                // Force reapply to all known players
                foreach (var p in Player.GetAllPlayers())
                {
                    if (p == null) continue;

                    // Players without a visual key are skipped. For the others, the last-applied
                    // race is blanked before ApplyRaceWithDelays runs, so the stored value no
                    // longer matches the player's race.
                    string visualKey = GetVisualKey(p);
                    if (!string.IsNullOrWhiteSpace(visualKey))
                        LastAppliedRace[visualKey] = "";

                    // The head cache is invalidated before the re-application so the apply does
                    // not reuse head data from before the reload.
                    InvalidateHeadCache(p);
                    Instance.ApplyRaceWithDelays(p);
                }

                // Only codes missing from RegisteredSecretCodes are added here; commands created
                // earlier for other codes are not removed.
                ReRegisterSecretCodeCommands();

                args.Context.AddString(Text_ConfigRecarregado.Value);
                args.Context.AddString(Text_CodigosSecretosAtivos.Value);
                // Races with a blank code are left out; each listed code is shown next to its
                // race's display name.
                foreach (var kv in Races)
                {
                    var code = kv.Value.SecretCode;
                    if (!string.IsNullOrWhiteSpace(code))
                        args.Context.AddString("  " + GetRaceName(kv.Value.RaceId) + " → " + code);
                }

                return true;
            }), isCheat: false);
    }

    /// <summary>
    /// Walks Races and registers one console command per non-blank secret code, bound to the
    /// dictionary key as the race id. If two races share a code, only the one met first in
    /// enumeration order gets the command, because the code is then already in the set.
    /// </summary>
    private void ReRegisterSecretCodeCommands()
    {
        foreach (var kv in Races)
        {
            string code = kv.Value.SecretCode;
            string race = kv.Key;

            if (string.IsNullOrWhiteSpace(code)) continue;

            if (RegisteredSecretCodes.Contains(code)) continue;

            RegisterSecretCodeCommand(code, race);
            // Recording the code after registration means later calls, such as the one from
            // reloadracas, never create a second command for it.
            RegisteredSecretCodes.Add(code);
        }
    }

    /// <summary>
    /// Creates a command named after the secret code, with an empty description. It does no
    /// HasDevCommands check and ignores its arguments; TransformLocalPlayerToRace applies the
    /// race-enabled check. The lambda returns true even when the transform exits early.
    /// </summary>
    private void RegisterSecretCodeCommand(string code, string race)
    {
        new Terminal.ConsoleCommand(code, "",
            new Terminal.ConsoleEventFailable(_ =>
            {
                TransformLocalPlayerToRace(race);
                return true;
            }), isCheat: false);
    }

    /// <summary>
    /// Registers an admin command named after the race id. It checks permission, then whether the
    /// race is enabled, then that an argument was given, then resolves the target, and only then
    /// calls AdminSetRace.
    /// </summary>
    private void RegisterRaceCommand(string race)
    {
        new Terminal.ConsoleCommand(race,
            race + " me  ou  " + race + " NomeDoPlayer",
            new Terminal.ConsoleEventFailable(args =>
            {
                if (!HasDevCommands())
                {
                    args.Context.AddString(Text_SemPermissao.Value);
                    return false;
                }

                if (!IsRaceEnabled(race))
                {
                    args.Context.AddString(Fmt(Text_RacaDesativadaAdmin.Value, GetRaceName(race)));
                    return false;
                }

                if (args.Args.Length < 2)
                {
                    args.Context.AddString(Fmt(Text_UsoRaca.Value, race));
                    return false;
                }

                // The target may be "me" or a player name; multi-word names are joined by
                // GetTargetPlayer.
                var target = GetTargetPlayer(args);
                if (target == null)
                {
                    args.Context.AddString(Text_PlayerNaoEncontrado.Value);
                    return false;
                }

                AdminSetRace(target, race);

                args.Context.AddString(Fmt(Text_AgoraERaca.Value, target.GetPlayerName(), GetRaceName(race)));
                return true;
            }), isCheat: false);
    }

    private void RegisterResetRaceCommand()
    {
        // The handler is built first and then passed to the racareset command. Its checks mirror
        // the per-race command, with an extra player-id check before ResetRace.
        var resetRace = new Terminal.ConsoleEventFailable(args =>
        {
            if (!HasDevCommands())
            {
                args.Context.AddString(Text_SemPermissao.Value);
                return false;
            }

            if (args.Args.Length < 2)
            {
                // args.Args[0] is the command as typed, so the usage text echoes it back.
                args.Context.AddString(Fmt(Text_UsoRaca.Value, args.Args[0]));
                return false;
            }

            var target = GetTargetPlayer(args);
            if (target == null)
            {
                args.Context.AddString(Text_PlayerNaoEncontrado.Value);
                return false;
            }

            // An id of 0 is reported as "not loaded yet", and the reset is refused.
            long targetID = GetPlayerIdLong(target);
            if (targetID == 0)
            {
                args.Context.AddString(Fmt(Text_PlayerNaoCarregado.Value, target.GetPlayerName()));
                return false;
            }

            ResetRace(target, true);
            args.Context.AddString(Fmt(Text_RacaRemovida.Value, target.GetPlayerName()));
            return true;
        });

        new Terminal.ConsoleCommand("racareset",
            "racareset me  ou  racareset NomeDoPlayer",
            resetRace, isCheat: false);
    }

    /// <summary>
    /// Joins every argument after the command with single spaces, so a two-token name such as
    /// "Bjorn Iron" can match. "me", in any case, returns the local player, which may be null.
    /// Otherwise it returns the first player whose name matches ignoring case, or null when none
    /// does.
    /// </summary>
    private Player GetTargetPlayer(Terminal.ConsoleEventArgs args)
    {
        string typedName = string.Join(" ", args.Args.Skip(1)).Trim();

        if (typedName.Equals("me", StringComparison.OrdinalIgnoreCase))
            return Player.m_localPlayer;

        return Player.GetAllPlayers()
            .FirstOrDefault(p => p != null &&
                                 p.GetPlayerName().Equals(typedName, StringComparison.OrdinalIgnoreCase));
    }

    private void RegisterOfflineResetCommand()
    {
        // The argument must parse as a long. The command returns the reset's result, so an id that
        // is not found yields false.
        new Terminal.ConsoleCommand("valheim_reset_offline",
            "valheim_reset_offline <playerID/steamID>",
            new Terminal.ConsoleEventFailable(args =>
            {
                if (!HasDevCommands())
                {
                    args.Context.AddString(Text_SemPermissao.Value);
                    return false;
                }

                if (args.Args.Length < 2)
                {
                    args.Context.AddString(Text_UsoOfflineReset.Value);
                    return false;
                }

                if (!long.TryParse(args.Args[1], out long playerID))
                {
                    args.Context.AddString(Text_IdInvalido.Value);
                    return false;
                }

                bool ok = ResetOfflinePlayer(playerID);
                args.Context.AddString(ok ? Text_OfflineResetado.Value : Text_OfflineNaoEncontrado.Value);

                return ok;
            }), isCheat: false);
    }

    /// <summary>
    /// Collects every ZDO of the "Player" prefab and clears the stored race data on the first one
    /// whose player id matches. It returns false when ZDOMan is missing or no ZDO matches.
    /// </summary>
    private static bool ResetOfflinePlayer(long playerID)
    {
        if (ZDOMan.instance == null) return false;

        var list = new List<ZDO>();
        int itemIndex = 0;
        // The iterative call carries its position in itemIndex and returns true once every
        // matching ZDO has been appended to list, which is when this loop stops.
        while (!ZDOMan.instance.GetAllZDOsWithPrefabIterative("Player", list, ref itemIndex))
        {
            // Keep iterating until fully consumed by the enumerator.
        }

        foreach (var z in list)
        {
            if (z == null) continue;

            // A ZDO with no stored player id reads as 0.
            long candidateID = z.GetLong(ZDOVars.s_playerID, 0);
            if (candidateID != playerID) continue;

            // Race is blanked and the lock cleared. Each ear and skin color is stored as three
            // float keys with _x, _y and _z suffixes, and all six are set to -1 here.
            z.Set(ZdoRaceKey, "");
            z.Set(ZdoLockedKey, false);
            z.Set(ZdoEarColorKey + "_x", -1f);
            z.Set(ZdoEarColorKey + "_y", -1f);
            z.Set(ZdoEarColorKey + "_z", -1f);
            z.Set(ZdoSkinColorKey + "_x", -1f);
            z.Set(ZdoSkinColorKey + "_y", -1f);
            z.Set(ZdoSkinColorKey + "_z", -1f);

            // Remove the stale NetworkRaces entry so later reads cannot
            // return old race data.
            NetworkRaces.Remove(playerID);

            // Only the first matching ZDO is reset.
            return true;
        }

        return false;
    }

    /// <summary>
    /// Acts only on the local player and does nothing when there is no local player or no plugin
    /// instance. A disabled race shows a centre message and stops.
    /// </summary>
    private static void TransformLocalPlayerToRace(string race)
    {
        var p = Player.m_localPlayer;
        if (p == null || Instance == null)
            return;
        if (!IsRaceEnabled(race))
        {
            p.Message(MessageHud.MessageType.Center, Text_EssaRacaDesativada.Value);
            return;
        }

        // Guarda a skin humanoide original antes de aplicar uma raça que força
        // skin, pra poder voltar a ela depois.
        if (RaceUsesForcedSkin(race)) Instance.CacheOriginalSkinIfNeeded(p);

        // The race is set before ApplyRaceWithDelays so that the delayed applications read the new
        // race.
        Instance.SetRace(p, race, true, true);
        Instance.ApplyRaceWithDelays(p);
        // TopOffVitals runs right after the race is applied, before the effect, emote and message.
        TopOffVitals(p);

        // Headless builds skip the visual effect; the emote call below still runs.
        if (!IsHeadless()) Instance.SpawnEffect(p);
        PlayTransformEmote();

        p.Message(MessageHud.MessageType.Center,
            Fmt(Text_AgoraEuSou.Value, Instance.GetRaceName(race)));
    }

    private static void PlayTransformEmote()
    {
        // The emote is gated by config. Any exception is only logged as a warning, so the
        // transformation itself is never interrupted.
        if (!EmoteOnTransform.Value)
            return;
        try
        {
            Emote.DoEmote(Emotes.Despair);
        }
        catch (Exception e)
        {
            Instance?.Logger.LogWarning("Falha ao tocar emote de transformação: " + e.Message);
        }
    }

    // ================================================================
    // INTEGRAÇÃO OPCIONAL COM EpicMMOSystem
    //
    // Lê/escreve os atributos do jogador via reflection sobre os tipos do
    // EpicMMOSystem (LevelSystem.getParameter/setParameter), sem depender da
    // DLL dele em tempo de compilação. Se o EpicMMOSystem não estiver
    // instalado, _mmoAvailable fica false e nada disso roda.
    // ================================================================
    private static bool EnsureEpicMMOReflection()
    {
        // _mmoChecked is set before resolution, so the lookup is never retried. Later calls return
        // the cached _mmoAvailable, even after a failure.
        if (_mmoChecked) return _mmoAvailable;
        _mmoChecked = true;

        try
        {
            _mmoLevelSystemType = AccessTools.TypeByName("EpicMMOSystem.LevelSystem");
            _mmoParameterType = AccessTools.TypeByName("EpicMMOSystem.Parameter");
            if (_mmoLevelSystemType == null || _mmoParameterType == null) return false;

            // get_Instance is the getter of a static Instance property; GetMmoInstance invokes it
            // with a null target.
            _mmoGetInstance = AccessTools.Method(_mmoLevelSystemType, "get_Instance");
            _mmoGetParameter = AccessTools.Method(_mmoLevelSystemType, "getParameter", new[] { _mmoParameterType });
            _mmoSetParameter = AccessTools.Method(_mmoLevelSystemType, "setParameter", new[] { _mmoParameterType, typeof(int) });

            // All three methods must resolve; a single missing one disables the whole integration.
            _mmoAvailable = _mmoGetInstance != null && _mmoGetParameter != null && _mmoSetParameter != null;

            if (_mmoAvailable)
            {
                Instance?.Logger.LogInfo("[ValheimRaces] EpicMMOSystem detectado — bônus raciais de atributo/XP ativados.");
                // The XP patch is attempted only once the integration is available. A failure in
                // it leaves _mmoAvailable true.
                PatchEpicMmoXpMultiplier();
            }
        }
        catch (Exception e)
        {
            Instance?.Logger.LogWarning("[ValheimRaces] EpicMMOSystem detectado mas falhou ao conectar via reflection: " + e.Message);
            _mmoAvailable = false;
        }

        return _mmoAvailable;
    }

    // Hook no ganho de XP de level do EpicMMOSystem (AddExp(int,bool)) pra
    // aplicar o multiplicador de XP do Humano.
    private static void PatchEpicMmoXpMultiplier()
    {
        // _mmoXpPatched keeps AddExp from being prefixed twice.
        if (_mmoXpPatched || Instance == null) return;

        try
        {
            var addExp = AccessTools.Method(_mmoLevelSystemType, "AddExp", new[] { typeof(int), typeof(bool) });
            if (addExp == null)
            {
                Instance.Logger.LogWarning("[ValheimRaces] Não achei EpicMMOSystem.LevelSystem.AddExp(int,bool) — bônus de XP do Humano não vai funcionar (o resto da integração continua normal).");
                return;
            }

            // The prefix is private static, so the lookup needs the NonPublic and Static flags.
            var prefix = typeof(ValheimRacesPlugin).GetMethod(nameof(AddExpMultiplierPrefix),
                BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
            Instance.harmony.Patch(addExp, prefix: new HarmonyMethod(prefix));
            _mmoXpPatched = true;
        }
        catch (Exception e)
        {
            Instance.Logger.LogWarning("[ValheimRaces] Falha ao aplicar o patch de XP do EpicMMOSystem: " + e.Message);
        }
    }

    // So ajusta o XP de level pelo multiplicador quando o player local e Humano.
    private static void AddExpMultiplierPrefix(ref int exp)
    {
        if (Player.m_localPlayer == null) return;
        // Only the local player's race is consulted, whichever LevelSystem call triggered the
        // prefix.
        if (GetRace(Player.m_localPlayer) != RaceHuman) return;

        // Harmony binds the ref parameter by name, so the rounded value replaces the amount AddExp
        // receives. With a multiplier of 1.25, 100 becomes 125, while 10 gives 12.5, which
        // Mathf.RoundToInt rounds to the even 12.
        exp = Mathf.RoundToInt(exp * HumanXpMultiplier);
    }

    private static object GetMmoInstance()
    {
        // Exceptions from the getter are swallowed and null is returned; the caller treats null as
        // "not ready yet".
        try { return _mmoGetInstance.Invoke(null, null); }
        catch { return null; }
    }

    private static int GetMmoParameter(object mmoInstance, string paramName)
    {
        // Enum.Parse needs paramName to match a Parameter member exactly. The exception it throws
        // otherwise is not caught here and reaches the caller.
        object key = Enum.Parse(_mmoParameterType, paramName);
        return (int)_mmoGetParameter.Invoke(mmoInstance, new object[] { key });
    }

    private static void SetMmoParameter(object mmoInstance, string paramName, int value)
    {
        object key = Enum.Parse(_mmoParameterType, paramName);
        _mmoSetParameter.Invoke(mmoInstance, new object[] { key, value });
    }

    // So faz trabalho real quando a raca do player local muda (deteccao via
    // PlayerPrefs).
    public static void TickEpicMmoIntegration(Player p, float dt)
    {
        // This runs per tick, but after the reflection check the cheap PlayerPrefs comparison
        // below returns early unless the race has changed.
        if (p == null || p != Player.m_localPlayer || Instance == null) return;
        if (!EnsureEpicMMOReflection()) return;

        string race = GetRace(p);
        if (string.IsNullOrWhiteSpace(race)) return;

        string playerName = p.GetPlayerName();
        if (string.IsNullOrWhiteSpace(playerName)) return;

        // The record is keyed by character name, so differently named characters keep separate
        // records, while two characters with the same name share one.
        string appliedKey = "ValheimRaces_n" + playerName + "_MmoBonusGranted";
        string previouslyApplied = PlayerPrefs.GetString(appliedKey, "");
        // Raça sem bônus concedido fica guardada com esse sufixo: não é chave de
        // RaceMmoAttributeBonus, então a próxima troca não desfaz nada.
        string notGrantedMark = race + ":sem-bonus";
        // For example, a record of "A" or "A:sem-bonus" with race A does nothing. A record of "A"
        // with the race now B undoes A's bonus, then decides on B's.
        if (previouslyApplied == race || previouslyApplied == notGrantedMark) return;

        object mmo = GetMmoInstance();
        // With no LevelSystem instance nothing is written, so the same change is tried again on a
        // later tick.
        if (mmo == null) return;

        // 1) Desfaz o bonus da raca anterior (aritmetica simples sobre os
        //    atributos atuais).
        if (!string.IsNullOrEmpty(previouslyApplied) && RaceMmoAttributeBonus.TryGetValue(previouslyApplied, out int[] prevBonus))
        {
            // Each MmoParamNames[i] pairs with bonus[i], so the bonus arrays must be at least as
            // long as MmoParamNames. For example, a current value of 12 with a previous bonus of
            // +2 becomes 10.
            for (int i = 0; i < MmoParamNames.Length; i++)
            {
                int cur = GetMmoParameter(mmo, MmoParamNames[i]);
                SetMmoParameter(mmo, MmoParamNames[i], cur - prevBonus[i]);
            }
        }

        // 2) Aplica o bonus da raca nova — SO se o jogador escolheu usar
        //    habilidades EpicMMO pra essa raca (config por raca). O passo 1
        //    SEMPRE roda, independente disso.
        bool wantsMmoBonus = RaceMmoAttributeBonus.TryGetValue(race, out int[] bonus)
                             && Races.TryGetValue(race, out var raceConfig)
                             && raceConfig.UseEpicMmoAbilities.Value;

        if (wantsMmoBonus)
        {
            // Adds the new race's bonus on top of the values left after the undo, so a +3 entry
            // turns 10 into 13.
            for (int i = 0; i < MmoParamNames.Length; i++)
            {
                int cur = GetMmoParameter(mmo, MmoParamNames[i]);
                SetMmoParameter(mmo, MmoParamNames[i], cur + bonus[i]);
            }
        }

        // The record is written only after the attributes change, and Save flushes PlayerPrefs to
        // disk.
        PlayerPrefs.SetString(appliedKey, wantsMmoBonus ? race : notGrantedMark);
        PlayerPrefs.Save();

        Instance.Logger.LogInfo("[ValheimRaces] Bônus de atributo do EpicMMOSystem " +
            (wantsMmoBonus ? "aplicado" : "não aplicado (UsarHabilidadesEpicMMO desligado)") +
            " pra raça '" + race + "' (personagem '" + playerName + "').");
    }

    // ================================================================
    // PREVIEW DOS ATRIBUTOS DO PLAYER (nível + bônus da raça hoverada) NO
    // SELETOR DE RAÇA E NO ALTAR.
    //
    // Lê o nível e o Vigor atuais do dicionário KnownTexts do Player em
    // preview. Só roda na criação/atualização do preview, nunca por frame.
    // ================================================================
    private static float GetMmoAddHpConfigValue()
    {
        // Cached after the first call. This reads the static addHp field of EpicMMOSystem's plugin
        // class, then its Value property, and keeps the result only when it is a float.
        if (_mmoAddHpChecked) return _mmoAddHpConfigValue;
        _mmoAddHpChecked = true;

        try
        {
            var epicMmoPluginType = AccessTools.TypeByName("EpicMMOSystem.EpicMMOSystem");
            var addHpField = epicMmoPluginType != null ? AccessTools.Field(epicMmoPluginType, "addHp") : null;
            var addHpConfig = addHpField != null ? addHpField.GetValue(null) : null;
            var valueProp = addHpConfig?.GetType().GetProperty("Value");
            if (valueProp?.GetValue(addHpConfig) is float f) _mmoAddHpConfigValue = f;
        }
        catch { }

        return _mmoAddHpConfigValue;
    }

    public static bool TryGetEpicMmoPreviewStats(Player player, out int level, out float hpBonus)
    {
        // These defaults are also what callers see whenever the method returns false.
        level = 1;
        hpBonus = 0f;

        if (player == null || !EnsureEpicMMOReflection()) return false;
        // Without the KnownTexts field handle there is nothing to read, so the preview reports no
        // stats.
        if (KnownTextsField == null) return false;

        if (!(KnownTextsField.GetValue(player) is Dictionary<string, string> texts)) return false;

        // A missing or unparsable level keeps the default of 1, and a missing Vigour counts as 0.
        if (texts.TryGetValue(MmoKeyPrefix + "Level", out string levelStr) && int.TryParse(levelStr, out int lvl))
            level = lvl;

        int vigor = 0;
        if (texts.TryGetValue(MmoKeyPrefix + "Vigour", out string vigorStr) && int.TryParse(vigorStr, out int vg))
            vigor = vg;

        // Bonus de Vigor × configuração "addHp" do EpicMMO.
        hpBonus = vigor * GetMmoAddHpConfigValue();
        return true;
    }

    // Monta o texto do bônus de atributo de uma raça, numa cor por atributo:
    // positivo, negativo ou neutro, separados por "·".
    private static string GetRaceMmoAttributeBonusText(string race)
    {
        // Blank or unknown races produce an empty string, which callers treat as "no bonus line".
        if (string.IsNullOrWhiteSpace(race)) return "";
        if (!RaceMmoAttributeBonus.TryGetValue(race, out int[] bonuses)) return "";

        var parts = new List<string>();
        for (int i = 0; i < bonuses.Length; i++)
        {
            // Positive values get the positive color with a "+", negative values get the negative
            // color with their own "-", and zero uses the divider color. For example, {2, -1, 0}
            // renders "+2 …· -1 …· 0 …" with the names from MmoParamNamesPt at the same index.
            string color = bonuses[i] > 0 ? MmoPositiveColor
                         : bonuses[i] < 0 ? MmoNegativeColor
                         : MmoDividerColor;
            string sign = bonuses[i] > 0 ? "+" : "";
            parts.Add($"<color={color}>{sign}{bonuses[i]}</color> {MmoParamNamesPt[i]}");
        }

        // The "·" separator itself is wrapped in the divider color.
        return string.Join($" <color={MmoDividerColor}>·</color> ", parts);
    }

    // Linha com o bônus de atributo da raça hoverada, pra ser concatenada na
    // legenda do botão "Escolher".
    public static string GetEpicMmoPreviewInfoText(Player previewPlayer, string race)
    {
        // Returns an empty string when stats cannot be read, when the race is not configured or
        // has EpicMMO abilities off, or when it has no bonus entry. Otherwise it returns a leading
        // newline and size-11 text to append to the button caption.
        if (!TryGetEpicMmoPreviewStats(previewPlayer, out int level, out float hpBonus)) return "";
        if (!(Races.TryGetValue(race, out var cfg) && cfg.UseEpicMmoAbilities.Value)) return "";

        string attrText = GetRaceMmoAttributeBonusText(race);
        if (string.IsNullOrEmpty(attrText)) return "";

        return $"\n<size=11>{attrText}</size>";
    }
}
