/*
 * Applies a player's race look and registers the mod's console commands, including dev-only debug
 * commands. ApplyRace compares the player's current race with the race last recorded under that
 * player's visual key. When they differ, it first strips everything a previous race may have
 * added: scale, helmet scale, forced skin, head attachments and aura. It then applies either human
 * defaults, for an empty or disabled race, or the race's scale, helmet scale, skin, hair and
 * per-race attachments. On headless instances only scale and status-effect work runs, and the
 * IsApplyingRace flag keeps the whole pass from re-entering itself. The debug commands all check
 * HasDevCommands first, then print reflection, prefab, audio or renderer details to the console.
 */
using BepInEx;
using System.Reflection;
using UnityEngine;

public partial class ValheimRacesPlugin : BaseUnityPlugin
{
    /// <summary>
    /// Can run on every refresh: scale and race visuals are reapplied each time, but the revert
    /// block runs only when the race differs from the one stored for this player's visual key.
    /// </summary>
    public void ApplyRace(Player p)
    {
        // A call made while a pass is already running returns at once, because the flag stays set
        // until the finally block clears it.
        if (p == null || IsApplyingRace)
            return;

        // A player whose id resolves to 0 is skipped entirely, so nothing is applied or reverted
        // for it.
        long playerId = GetPlayerIdLong(p);
        if (playerId == 0)
            return;

        bool headless = IsHeadless();
        string race = GetRace(p);
        string visualKey = GetVisualKey(p);
        // Dictionary.TryGetValue sets previousRace to null on a miss, so the first pass for a key
        // counts as a change unless race is also null. With a blank key, previousRace stays "", so
        // raceChanged is true whenever race is not "".
        string previousRace = "";
        if (!string.IsNullOrWhiteSpace(visualKey))
            LastAppliedRace.TryGetValue(visualKey, out previousRace);
        // Ordinal string comparison, so race ids that differ only in case count as different
        // races.
        bool raceChanged = previousRace != race;

        IsApplyingRace = true;
        try
        {
            // Detecta mudança de raça POR PLAYER (chave de visual persistente) e
            // reverte efeitos visuais específicos da raça anterior (corpo,
            // capacete, orelhas, olhos, chifres, presas, aura). Se a raça não
            // mudou, esses efeitos seguem como aplicados — não é resetado nada.
            if (raceChanged)
            {
                // Invalida o cache de head ANTES de qualquer coisa desanexar, pra
                // essa e todas as operações abaixo acharem o novo Head do player.
                InvalidateHeadCache(p);

                // Run before the body scale changes below; with target Vector3.one the helmet ends
                // at world scale 1 under the current parent.
                if (!headless)
                    ResetHelmet(p);

                // Reverte corpo e desanexa apegos de cabeça (orelhas, olhos, tusks)
                // — mesma lógica do bloco "não com raça" — pra não deixar nada da
                // raça anterior copiado no modelo do player.
                ApplyScale(p, HumanScale);
                if (!headless)
                {
                    // Only races that force a skin colour need their skin undone; other races
                    // never touched it.
                    if (RaceUsesForcedSkin(previousRace))
                        ResetSkin(p);
                    // Looked up after InvalidateHeadCache, so this is the head found fresh for the
                    // new race rather than a stale cached transform.
                    Transform oldHead = GetCachedHead(p, race);
                    // Ears and horns are parented under the player root, while eyes and tusks hang
                    // under the head, so each removal targets the same parent its Apply call used.
                    RemoveHeadAttachmentDirect(p.transform, "Ears");
                    RemoveHeadAttachmentDirect(p.transform, "OrcEars");
                    RemoveHeadAttachmentDirect(oldHead, "HighElfEyes");
                    RemoveHeadAttachmentDirect(oldHead, "OrcTuskUpper");
                    RemoveHeadAttachmentDirect(oldHead, "OrcTuskLower");
                    RemoveHeadAttachmentDirect(p.transform, "Horn");
                    RemovePlayerAttachment(p, "JotunFreeze");
                    RemoveConstantAura(p);
                }

                // The race is stored only when a key exists. Players with a blank key therefore
                // hit this revert block on every call.
                if (!string.IsNullOrWhiteSpace(visualKey))
                    LastAppliedRace[visualKey] = race;
                // Status effect de bônus de raça: ver UpdateRaceStatusEffect.
                UpdateRaceStatusEffect(p, race);
            }

            // Empty or disabled races fall back to human scale. Skin and attachments are restored
            // only on a change, so repeated calls don't reapply the skin every time.
            if (string.IsNullOrWhiteSpace(race) || !IsRaceEnabled(race))
            {
                ApplyScale(p, HumanScale);

                if (!headless && raceChanged)
                {
                    // Prefers the skin colour saved for this visual key; without one it uses
                    // Vector3.one as the colour.
                    if (!string.IsNullOrWhiteSpace(visualKey) && OriginalSkinColors.TryGetValue(visualKey, out Vector3 originalSkin))
                        ApplySkin(p, originalSkin);
                    else
                        ApplySkin(p, Vector3.one);

                    ResetHelmet(p);
                    // Uses FindHead directly instead of GetCachedHead, so it doesn't depend on the
                    // race-keyed cache for a race that isn't active.
                    Transform head = FindHead(p.transform);
                    RemoveHeadAttachmentDirect(p.transform, "Ears");
                    RemoveHeadAttachmentDirect(p.transform, "OrcEars");
                    RemoveHeadAttachmentDirect(head, "HighElfEyes");
                    RemoveHeadAttachmentDirect(head, "OrcTuskUpper");
                    RemoveHeadAttachmentDirect(head, "OrcTuskLower");
                    RemoveHeadAttachmentDirect(p.transform, "Horn");
                    RemovePlayerAttachment(p, "JotunFreeze");
                    RemoveConstantAura(p);
                }

                // Returning inside try still runs the finally, so IsApplyingRace is cleared.
                return;
            }

            // Aplica a escala (corpo) e o visual da raça sempre, mesmo sem
            // mudança de raça.
            ApplyScale(p, GetFinalScale(p, race));
            // Ajusta a escala do capacete atual em relação à escala do pai.
            ScaleCurrentHelmetForRace(p, GetFinalScale(p, race));
            // Headless instances stop after scaling, because skin, hair and attachments only
            // matter where something is rendered.
            if (headless)
                return;

            if (RaceUsesForcedSkin(race))
            {
                // Called before ApplySkin so any original-skin capture sees the colour as it was
                // before the race colour overwrites it.
                CacheOriginalSkinIfNeeded(p);
                ApplySkin(p, GetNetworkSkinColor(p, race));
                QueueSkinRefresh(p, race);
            }

            // Cor de cabelo forçada por raça.
            if (RaceUsesForcedHair(race))
            {
                // Hair colour is set on every pass for races that force it; it isn't restored in
                // the revert block above.
                ApplyHair(p, GetRaceHairColor(race));
            }

            // The head is fetched once and shared by the eyes and tusk calls in the switch.
            Transform headToDecorate = GetCachedHead(p, race);
            bool isFemale = IsFemaleModel(p);
            // Every listed race gets ApplyHighElfEyesDirect; race ids with no matching case keep
            // their scale and skin but get no attachments.
            switch (race)
            {
                case RaceDarkElf:
                case RaceElf:
                    // Ear colour comes from GetRaceEarColor as a Vector3 and is converted with
                    // ToColor before attaching.
                    ApplyEarsDirect(p.transform, ToColor(GetRaceEarColor(p, race)), isFemale);
                    QueueSkinRefresh(p, race);
                    ApplyHighElfEyesDirect(p, headToDecorate);
                    break;

                case RaceDwarf:
                    ApplyOrcEarsDirect(p.transform, ToColor(GetRaceEarColor(p, race)), isFemale);
                    QueueSkinRefresh(p, race);
                    ApplyHighElfEyesDirect(p, headToDecorate);
                    break;

                case RaceHuman:
                    ApplyHighElfEyesDirect(p, headToDecorate);
                    break;

                case RaceJotun:
                    ApplyOrcEarsDirect(p.transform, ToColor(GetRaceEarColor(p, race)), isFemale);
                    ApplyHornDirect(p.transform, isFemale);
                    ApplyHighElfEyesDirect(p, headToDecorate);
                    break;

                case RaceEfrit:
                    ApplyEarsDirect(p.transform, ToColor(GetRaceEarColor(p, race)), isFemale);
                    ApplyHornDirect(p.transform, isFemale);
                    ApplyHighElfEyesDirect(p, headToDecorate);
                    QueueSkinRefresh(p, race);
                    break;

                case RaceOrc:
                    ApplyOrcEarsDirect(p.transform, ToColor(GetRaceEarColor(p, race)), isFemale);
                    ApplyOrcTuskDirect(headToDecorate);
                    ApplyHighElfEyesDirect(p, headToDecorate);
                    QueueSkinRefresh(p, race);
                    break;

                case RaceAesir:
                    ApplyHighElfEyesDirect(p, headToDecorate);
                    ApplyConstantAura(p, race);
                    QueueSkinRefresh(p, race);
                    break;

                case RaceVanir:
                    ApplyEarsDirect(p.transform, ToColor(GetRaceEarColor(p, race)), isFemale);
                    // Passes true instead of isFemale, so the horn variant here doesn't follow the
                    // model's sex.
                    ApplyHornDirect(p.transform, true);
                    ApplyHighElfEyesDirect(p, headToDecorate);
                    ApplyConstantAura(p, race);
                    QueueSkinRefresh(p, race);
                    break;

                case RaceValhallaKnight:
                    ApplyHighElfEyesDirect(p, headToDecorate);
                    QueueSkinRefresh(p, race);
                    break;
            }
        }
        finally
        {
            // Cleared in finally so an exception or early return can't leave later ApplyRace calls
            // blocked.
            IsApplyingRace = false;
        }
    }

    public void SpawnEffect(Player p)
    {
        // Controlled by the VfxOnTransform config entry; a missing entry disables the effect.
        if (VfxOnTransform == null || !VfxOnTransform.Value)
            return;

        if (IsHeadless() || p == null || ZNetScene.instance == null) return;

        // Spawned one unit above the player's pivot with the player's facing. A prefab missing
        // from ZNetScene is skipped without error.
        Vector3 pos = p.transform.position + Vector3.up;
        Quaternion rotation = p.transform.rotation;
        GameObject vfx1 = ZNetScene.instance.GetPrefab("vfx_spawn_large");
        GameObject vfx2 = ZNetScene.instance.GetPrefab("fx_Fader_Roar_Projectile_Hit");

        if (vfx1 != null) Object.Instantiate(vfx1, pos, rotation);
        if (vfx2 != null) Object.Instantiate(vfx2, pos, rotation);
    }

    // Escala o capacete atual como targetScale dividido pela escala global do pai
    // (lossy = pai.lossyScale × local → local = target / pai).
    private static void ScaleCurrentHelmetForRace(Player p, Vector3 targetScale)
    {
        // Headless instances have no helmet to scale, so they return before touching VisEquipment.
        if (p == null || IsHeadless())
            return;

        try
        {
            VisEquipment visEquipment = p.GetComponent<VisEquipment>();
            // The helmet instance is read through a reflected field. If the field lookup is null,
            // or there is no helmet, the method returns without changes.
            GameObject helmetInstance = HelmetInstanceField?.GetValue(visEquipment) as GameObject;
            if (helmetInstance == null || helmetInstance.transform.parent == null)
                return;

            Vector3 parentScale = helmetInstance.transform.parent.lossyScale;
            // For each axis, local = target / parent lossy. For example, a target of 1.1 under a
            // parent at 1.2 gives about 0.917, so the world scale lands on 1.1. An axis with
            // parent scale near 0 uses the target unchanged to avoid dividing by zero.
            Vector3 remainingParentScale = new Vector3(
                Mathf.Approximately(parentScale.x, 0f) ? targetScale.x : targetScale.x / parentScale.x,
                Mathf.Approximately(parentScale.y, 0f) ? targetScale.y : targetScale.y / parentScale.y,
                Mathf.Approximately(parentScale.z, 0f) ? targetScale.z : targetScale.z / parentScale.z);

            helmetInstance.transform.localScale = remainingParentScale;
        }
        catch (System.Exception ex)
        {
            // Errors are logged as warnings, including a reflection read with a null VisEquipment,
            // so the caller's race pass can continue.
            Instance?.Logger.LogWarning("[ValheimRaces] Falha ao escalar capacete: " + ex.Message);
        }
    }

    private void ResetHelmet(Player p)
    {
        // Vector3.one undoes the division above, so the helmet ends at world scale 1 whatever the
        // body scale is.
        ScaleCurrentHelmetForRace(p, Vector3.one);
    }

    private static void ApplyScale(Player p, Vector3 scale)
    {
        if (p == null)
            return;

        // Sets the root's localScale, so every child, including helmet and attachments, inherits
        // it. This is why the helmet needs its own correction.
        p.transform.localScale = scale;
    }

    private void RegisterCommands()
    {
        // One command per race id, including each one the ApplyRace switch handles, followed by
        // reset and dev utilities.
        RegisterRaceCommand(RaceElf);
        RegisterRaceCommand(RaceDarkElf);
        RegisterRaceCommand(RaceDwarf);
        RegisterRaceCommand(RaceHuman);
        RegisterRaceCommand(RaceJotun);
        RegisterRaceCommand(RaceEfrit);
        RegisterRaceCommand(RaceOrc);
        RegisterRaceCommand(RaceValhallaKnight);
        RegisterRaceCommand(RaceAesir);
        RegisterRaceCommand(RaceVanir);
        RegisterResetRaceCommand();
        RegisterOfflineResetCommand();
        ReRegisterSecretCodeCommands();
        RegisterReloadCommand();
        RegisterListFireItemsCommand();
        RegisterWhatPieceTableCommand();
        RegisterInspectPrefabCommand();
        RegisterCheckBodyCommand();
        RegisterListPrefabsCommand();
        RegisterListSoundsCommand();
        RegisterTestSoundCommand();
        RegisterInspectHeatCommand();
    }

    private void RegisterInspectHeatCommand()
    {
        // Returns false with the no-permission text when dev commands aren't allowed, like every
        // debug handler here.
        Terminal.ConsoleEventFailable handler = (Terminal.ConsoleEventArgs args) =>
        {
            if (!HasDevCommands()) { args.Context.AddString(Text_SemPermissao.Value); return false; }

            void Out(string line) => args.Context.AddString(line);
            Out("[vr_inspecionar_frio] Membros de Player/Character com 'Heat'/'Cold'/'Freez'/'Comfort'/'Wet' no nome:");

            string[] keywords = { "heat", "cold", "freez", "comfort", "wet" };
            System.Type[] types = { typeof(Player), typeof(Character), typeof(Humanoid) };
            int count = 0;
            foreach (System.Type t in types)
            {
                // DeclaredOnly lists each type's own members, so an inherited member appears once,
                // under the type that declares it, not under each of the three types.
                MemberInfo[] members = t.GetMembers(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static | BindingFlags.DeclaredOnly);
                foreach (MemberInfo m in members)
                {
                    // Nested types, events and constructors are left out; only methods, fields and
                    // properties are tested.
                    if (!(m is MethodInfo || m is FieldInfo || m is PropertyInfo)) continue;
                    string name = m.Name.ToLowerInvariant();
                    bool match = false;
                    // Matching is a case-insensitive substring test. A member whose name contains
                    // any keyword counts, and the first hit ends the test.
                    foreach (string k in keywords) { if (name.Contains(k)) { match = true; break; } }
                    if (!match) continue;
                    // Any method whose name starts with get_ or set_ is dropped, including a
                    // hand-written method with that prefix, not only property accessors.
                    if (name.StartsWith("get_") || name.StartsWith("set_")) continue; // so' o membro principal, sem os accessors auto-gerados
                    // Methods print return type and parameter type names, fields their field type,
                    // and properties their property type, each prefixed by the declaring type.
                    string kind = m is MethodInfo mi ? "[método] " + mi.ReturnType.Name + " " + t.Name + "." + mi.Name + "(" + string.Join(", ", System.Array.ConvertAll(mi.GetParameters(), pi => pi.ParameterType.Name)) + ")" :
                                  m is FieldInfo fi ? "[campo]  " + fi.FieldType.Name + " " + t.Name + "." + fi.Name :
                                                      "[prop]   " + ((PropertyInfo)m).PropertyType.Name + " " + t.Name + "." + m.Name;
                    Out("[vr_inspecionar_frio]   " + kind);
                    count++;
                }
            }
            Out(string.Format("[vr_inspecionar_frio] {0} membro(s) encontrado(s).", count));
            return true;
        };

        new Terminal.ConsoleCommand(
            "vr_inspecionar_frio",
            "vr_inspecionar_frio — lista métodos/campos de Player/Character/Humanoid relacionados a frio/calor (debug)",
            handler);
    }

    private void RegisterListSoundsCommand()
    {
        Terminal.ConsoleEventFailable handler = (Terminal.ConsoleEventArgs args) =>
        {
            if (!HasDevCommands()) { args.Context.AddString(Text_SemPermissao.Value); return false; }

            if (args.Args.Length < 2)
            {
                args.Context.AddString("Uso: vr_listar_sons TrechoDoNome");
                return false;
            }

            // Each line is sent to both the console and the BepInEx log; the second argument is
            // the name fragment to search for.
            ListAudioClipsContaining(line =>
            {
                args.Context.AddString(line);
                Logger.LogInfo(line);
            }, args.Args[1]);
            return true;
        };

        new Terminal.ConsoleCommand(
            "vr_listar_sons",
            "vr_listar_sons TrechoDoNome — lista clipes de áudio carregados com esse nome (debug)",
            handler);
    }

    private void RegisterTestSoundCommand()
    {
        Terminal.ConsoleEventFailable handler = (Terminal.ConsoleEventArgs args) =>
        {
            if (!HasDevCommands()) { args.Context.AddString(Text_SemPermissao.Value); return false; }

            if (args.Args.Length < 2)
            {
                args.Context.AddString("Uso: vr_testarsom TrechoDoNome");
                return false;
            }

            // The command's success is whatever PlayAudioClipContaining returns, so a failed
            // search or playback reports as a failed command.
            return PlayAudioClipContaining(line =>
            {
                args.Context.AddString(line);
                Logger.LogInfo(line);
            }, args.Args[1]);
        };

        new Terminal.ConsoleCommand(
            "vr_testarsom",
            "vr_testarsom TrechoDoNome — toca o primeiro clipe carregado com esse nome (debug)",
            handler);
    }

    private void RegisterListPrefabsCommand()
    {
        Terminal.ConsoleEventFailable handler = (Terminal.ConsoleEventArgs args) =>
        {
            if (!HasDevCommands()) { args.Context.AddString(Text_SemPermissao.Value); return false; }

            if (args.Args.Length < 2)
            {
                args.Context.AddString("Uso: vr_listar_prefabs TrechoDoNome");
                return false;
            }

            if (ZNetScene.instance == null)
            {
                args.Context.AddString("[vr_listar_prefabs] ZNetScene ainda não carregado (entre no mundo primeiro).");
                return false;
            }

            // Lowercased here and compared with lowercased prefab names, which makes the filter
            // case-insensitive.
            string filter = args.Args[1].ToLowerInvariant();
            int found = 0;
            // Lê o dicionário m_namedPrefabs do ZNetScene via reflexão.
            try
            {
                var namedField = typeof(ZNetScene).GetField("m_namedPrefabs", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                // If the field is missing or isn't an IDictionary, a message is printed, yet the
                // summary below still reports 0 and the command returns true.
                if (namedField?.GetValue(ZNetScene.instance) is System.Collections.IDictionary dict)
                {
                    foreach (var value in dict.Values)
                    {
                        // Entries that aren't GameObjects, or are destroyed, are skipped.
                        GameObject go = value as GameObject;
                        if (go == null) continue;
                        if (go.name.ToLowerInvariant().Contains(filter))
                        {
                            args.Context.AddString("[vr_listar_prefabs]   " + go.name);
                            found++;
                        }
                    }
                }
                else
                {
                    args.Context.AddString("[vr_listar_prefabs] Não achei o campo 'm_namedPrefabs' no ZNetScene (versão do jogo mudou?).");
                }
            }
            catch (System.Exception e)
            {
                // On an exception, the summary below shows the matches counted before the failure.
                args.Context.AddString("[vr_listar_prefabs] Erro ao procurar: " + e.Message);
            }

            args.Context.AddString(string.Format("[vr_listar_prefabs] {0} prefab(s) encontrados contendo '{1}'.", found, filter));
            return true;
        };

        new Terminal.ConsoleCommand(
            "vr_listar_prefabs",
            "vr_listar_prefabs TrechoDoNome — lista prefabs do ZNetScene com esse nome (debug)",
            handler);
    }

    private static SkinnedMeshRenderer FindBodyRenderer(Transform root)
    {
        if (root == null) return null;
        // Inactive children are included, and the first renderer named "body", ignoring case, in
        // hierarchy order wins.
        foreach (var smr in root.GetComponentsInChildren<SkinnedMeshRenderer>(true))
        {
            if (smr != null && smr.gameObject.name.ToLowerInvariant() == "body")
                return smr;
        }
        return null;
    }

    private static void DumpMeshInfo(System.Action<string> log, string label, SkinnedMeshRenderer smr)
    {
        Mesh mesh = smr != null ? smr.sharedMesh : null;
        if (mesh == null)
        {
            log("[vr_verificar_corpo] " + label + ": mesh=null");
            return;
        }

        log(string.Format("[vr_verificar_corpo] {0}: mesh='{1}' subMeshCount={2}", label, mesh.name, mesh.subMeshCount));
        var materials = smr.sharedMaterials;
        for (int i = 0; i < mesh.subMeshCount; i++)
        {
            int tris = 0;
            // The index count is divided by 3 to give triangles. A failing read leaves 0 instead
            // of aborting the dump.
            try { tris = mesh.GetTriangles(i).Length / 3; } catch { }
            // Materials are matched to submeshes by index; a submesh past the material array, or
            // with a null slot, prints "(sem material)".
            string matName = i < materials.Length && materials[i] != null ? materials[i].name : "(sem material)";
            log(string.Format("[vr_verificar_corpo] {0}:   submesh[{1}] tris={2} material='{3}'", label, i, tris, matName));
        }
    }

    private void RegisterCheckBodyCommand()
    {
        Terminal.ConsoleEventFailable handler = (Terminal.ConsoleEventArgs args) =>
        {
            if (!HasDevCommands()) { args.Context.AddString(Text_SemPermissao.Value); return false; }

            void Out(string line) => args.Context.AddString(line);
            Player p = Player.m_localPlayer;
            if (p == null)
            {
                Out("[vr_verificar_corpo] Sem player local (entre no mundo primeiro).");
                return false;
            }

            SkinnedMeshRenderer body = FindBodyRenderer(p.transform);
            if (body == null)
            {
                Out("[vr_verificar_corpo] Não achei o renderer 'body' do player.");
                return false;
            }

            Out("[vr_verificar_corpo] Raça atual: '" + GetRace(p) + "'");
            DumpMeshInfo(Out, "body", body);

            Out(string.Format("[vr_verificar_corpo] HasPropertyBlock = {0}", body.HasPropertyBlock()));
            // A property block overrides material values per renderer, so its colours are shown
            // separately from the material colours below.
            if (body.HasPropertyBlock())
            {
                var block = new MaterialPropertyBlock();
                body.GetPropertyBlock(block);
                if (block.isEmpty)
                {
                    Out("[vr_verificar_corpo]   (bloco existe mas está vazio)");
                }
                else
                {
                    string[] propCheck = { "_SkinColor", "_Color", "_BaseColor" };
                    foreach (string propName in propCheck)
                    {
                        // A colour is read from the block only for names the shared material
                        // declares; other names are skipped.
                        if (body.sharedMaterial != null && body.sharedMaterial.HasProperty(propName))
                        {
                            Color c = block.GetColor(propName);
                            Out(string.Format("[vr_verificar_corpo]   bloco '{0}' = ({1:F2}, {2:F2}, {3:F2}, {4:F2})", propName, c.r, c.g, c.b, c.a));
                        }
                    }
                }
            }

            for (int i = 0; i < body.sharedMaterials.Length; i++)
            {
                var mat = body.sharedMaterials[i];
                if (mat == null)
                {
                    Out(string.Format("[vr_verificar_corpo] material[{0}] = null", i));
                    continue;
                }

                string skinInfo = "";
                if (mat.HasProperty("_SkinColor"))
                {
                    Color c = mat.GetColor("_SkinColor");
                    skinInfo = string.Format(" _SkinColor=({0:F2}, {1:F2}, {2:F2}, {3:F2})", c.r, c.g, c.b, c.a);
                }
                Out(string.Format("[vr_verificar_corpo] material[{0}] = '{1}' shader='{2}'{3}", i, mat.name,
                    mat.shader != null ? mat.shader.name : "?", skinInfo));
            }

            Out("[vr_verificar_corpo] Outros SkinnedMeshRenderer do player:");
            // Includes inactive renderers; the body renderer already dumped above is skipped.
            foreach (var other in p.transform.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                if (other == null || other == body) continue;
                Out(string.Format("[vr_verificar_corpo]   GameObject='{0}' enabled={1} HasPropertyBlock={2}",
                    other.gameObject.name, other.enabled, other.HasPropertyBlock()));
                DumpMeshInfo(Out, "   " + other.gameObject.name, other);
                foreach (var mat in other.sharedMaterials)
                {
                    if (mat == null)
                    {
                        Out("[vr_verificar_corpo]      material=null");
                        continue;
                    }
                    string skinInfo = "";
                    if (mat.HasProperty("_SkinColor"))
                    {
                        Color c = mat.GetColor("_SkinColor");
                        skinInfo = string.Format(" _SkinColor=({0:F2}, {1:F2}, {2:F2}, {3:F2})", c.r, c.g, c.b, c.a);
                    }
                    Out(string.Format("[vr_verificar_corpo]      material='{0}' shader='{1}' renderQueue={2}{3}",
                        mat.name, mat.shader != null ? mat.shader.name : "?", mat.renderQueue, skinInfo));
                }
            }

            return true;
        };

        new Terminal.ConsoleCommand(
            "vr_verificar_corpo",
            "vr_verificar_corpo — mostra o material/cor/property block atual do corpo do player (debug)",
            handler);
    }
}
