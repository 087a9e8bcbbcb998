// Jobs 2-9: log filter, config reload, dedicated server, the race console commands, resets, secret codes, debug commands.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Logging;
using UnityEngine;
using Xunit;

/// <summary>
/// Checks the plugin's console side through World.Run, which returns the lines a command printed.
/// This covers the race commands and racareset, offline resets of saved player ZDOs, secret codes
/// typed in the console or chat, config reload, the debug listings, the log filter and the headless
/// server loop. Dev sets the devcommands flag to the wanted state; the command flips it, so it runs
/// only on a mismatch. Race reads the plugin's private GetRace by reflection. Config values and
/// ZDOs created here are undone in finally blocks because the world and the plugin are shared
/// across tests.
/// </summary>
public class ConsoleTests
{
    static void Dev(bool on = true)
    {
        World.Ensure();
        if (Terminal.m_cheat != on) World.Run("devcommands");
    }

    static ZDO Zdo(Player p) => p.GetComponent<ZNetView>().GetZDO();
    /// <summary>
    /// GetRace is static and non-public, so it is invoked by reflection with a null target.
    /// </summary>
    static string Race(Player p) => (string)typeof(ValheimRacesPlugin).GetMethod("GetRace", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).Invoke(null, new object[] { p });
    /// <summary>
    /// Passing true includes inactive transforms, so a hidden attachment still counts as present.
    /// </summary>
    static bool Has(Transform root, string name) => root.GetComponentsInChildren<Transform>(true).Any(t => t.name == name);
    static BepInEx.Configuration.ConfigEntry<bool> Usar(string race) => ValheimRacesPlugin.Races[race].Enabled;

    // Edits "Usar" of a race section in the .cfg on disk, as a user would.
    static void EditUsar(string section, bool on)
    {
        string path = World.ConfigFile(), text = File.ReadAllText(path);
        // Finds the section header first, then the first "Usar = " after it, so the same key in
        // other sections is left alone.
        int at = text.IndexOf("Usar = ", text.IndexOf("[" + section + "]"));
        // Replaces only the value and keeps everything from the line's newline onward.
        File.WriteAllText(path, text.Substring(0, at) + "Usar = " + (on ? "true" : "false") + text.Substring(text.IndexOf('\n', at)));
        // Moves the write time one second ahead, so a watcher comparing write times sees a change
        // even within the same second.
        File.SetLastWriteTime(path, DateTime.Now.AddSeconds(1));
    }

    static ZDO SavedZdo(string prefab, long id, string race)
    {
        // Creates a ZDO of the given prefab hash with a different owner id, carrying the race keys
        // a saved player would have. The skin colour is set to 0.3 so its reset to -1 is visible.
        ZDO z = ZDOMan.instance.CreateNewZDO(prefab.GetStableHashCode(), 4242L);
        z.Set(ZDOVars.s_playerID, id);
        z.Set("ValheimRace", race);
        z.Set("ValheimRaceLocked", true);
        z.Set("ValheimRaceSkinColor_x", 0.3f);
        return z;
    }

    [Fact]
    public void Shader_warning_lines_never_reach_the_console_or_disk_log()
    {
        World.Ensure();
        // The filter is exercised on a log source with this name; only the shader line must be
        // dropped, not every warning.
        var log = new ManualLogSource("Unity Log");
        var console = new StringWriter();
        TextWriter old = System.Console.Out;
        System.Console.SetOut(console);
        try
        {
            log.LogWarning("Failed to find expected binary shader data in 'Custom/Player' (vr-3)");
            log.LogWarning("an ordinary line (vr-3)");
        }
        finally { System.Console.SetOut(old); }
        // Both the captured console output and the disk log must drop the shader line and keep the
        // ordinary one.
        foreach (string text in new[] { console.ToString(), File.ReadAllText(Path.Combine(World.Root, "BepInEx", "LogOutput.log")) })
        {
            Assert.DoesNotContain("'Custom/Player' (vr-3)", text);
            Assert.Contains("an ordinary line (vr-3)", text);
        }
    }

    [Fact]
    public void Reloadracas_and_the_single_player_file_watch_read_the_edited_cfg()
    {
        Dev();
        World.Seconds(2.5f);
        EditUsar("Raca - Orcs", false);
        try
        {
            // reloadracas rereads the edited file right away. With orc disabled, it lists exactly
            // seven secret code lines after the two header lines.
            List<string> said = World.Run("reloadracas");
            Assert.False(Usar("orc").Value);
            Assert.Equal(new[] { "Config e codigos recarregados!", "Codigos secretos ativos:" }, said.Take(2));
            Assert.Contains("  Elfos da Luz → R3T8Y1U6I4O9", said);
            Assert.Contains("  Jötnar → M1N6B9V3C8X5", said);
            Assert.Equal(7, said.Count(l => l.Contains(" → ")));
        }
        finally { Usar("orc").Value = true; }
        // The second edit has no command; after 2.5 seconds the single-player file watch has
        // applied it by itself.
        World.Seconds(2.5f);
        EditUsar("Raca - Orcs", false);
        try
        {
            World.Seconds(2.5f);
            Assert.False(Usar("orc").Value);
        }
        finally { Usar("orc").Value = true; }
    }

    [Fact]
    public void Example_started_with_nographics_loads_without_ui_assets_and_runs_commands()
    {
        // A -nographics run still loads the altar prefab but skips the ears prefab, and the race
        // command works without those assets.
        string output = ExampleProcess.Run("devcommands\norc Bjorn\n", "-nographics");
        Assert.Contains("Valheim Races 2.9.1 carregado!", output);
        Assert.Contains("Prefab 'altar_racas' carregado.", output);
        Assert.DoesNotContain("Prefab 'orc_ears_m' carregado.", output);
        Assert.Contains("> Bjorn agora é Orcs.", output);
    }

    [Fact]
    public void Headless_loop_gives_connected_players_stats_without_visuals_and_leaves_healing_to_their_owner()
    {
        Dev();
        EngineHost.Headless = true;
        Player orc = Host.SpawnPlayer("Ulf", 30301L, false), human = Host.SpawnPlayer("Sigrid", 30302L, false);
        // Set before the spawn so this player's ZNetView takes a ZDO owned by another id, which
        // makes it a remote player.
        ZNetView.m_initZDO = ZDOMan.instance.CreateNewZDO("Player".GetStableHashCode(), 4243L);
        Player remote = Host.SpawnPlayer("Ingrid", 30306L, false);
        try
        {
            Zdo(orc).Set("ValheimRace", "orc");
            Zdo(human).Set("ValheimRace", "humano");
            Zdo(remote).Set("ValheimRace", "humano");
            World.Seconds(0.2f);
            // The local human is healed to its maximum of 25 by the headless loop, while the
            // remote one stays at 4 because its owner heals it.
            human.m_health = remote.m_health = 4f;
            World.Seconds(1f);
            Assert.Equal(40f, orc.GetMaxHealth());
            // Headless mode applies stats and scale but no visual attachments, so no OrcEars
            // appear.
            Assert.Equal(1.1f, orc.transform.localScale.x, 3);
            Assert.False(Has(orc.transform, "OrcEars"));
            Assert.Equal(25f, human.GetHealth());
            Assert.Equal(4f, remote.GetHealth());
        }
        finally
        {
            // Null rather than false puts headless detection back to its default.
            EngineHost.Headless = null;
            UnityEngine.Object.Destroy(orc.gameObject);
            UnityEngine.Object.Destroy(human.gameObject);
            UnityEngine.Object.Destroy(remote.gameObject);
            World.Seconds(0.1f);
        }
    }

    [Fact]
    public void Race_command_turns_the_named_player_into_that_race()
    {
        Dev();
        Player b = World.Bjorn;
        World.Run("humano me");
        // Starting from humano, the command prints one line and sets both the race and the lock.
        // Within 1.2 seconds it also applies scale 1.1, ears, 40 max health, full health and
        // stamina, and the "despair" emote.
        Assert.Equal(new[] { "Bjorn agora é Orcs." }, World.Run("orc me"));
        Assert.Equal("orc", Zdo(b).GetString("ValheimRace"));
        Assert.True(Zdo(b).GetBool("ValheimRaceLocked"));
        Assert.Equal("orc", Race(b));
        World.Seconds(1.2f);
        Assert.Equal(1.1f, b.transform.localScale.x, 3);
        Assert.True(Has(b.transform, "OrcEars"));
        Assert.Equal(40f, b.GetMaxHealth());
        Assert.Equal(40f, b.GetHealth());
        Assert.Equal(b.GetMaxStamina(), b.GetStamina());
        Assert.Equal("despair", b.m_emote);

        // The target can be named instead of "me"; Dvergar sets scale 0.8.
        Assert.Equal(new[] { "Bjorn agora é Dvergar." }, World.Run("anao Bjorn"));
        World.Seconds(0.5f);
        Assert.Equal(0.8f, b.transform.localScale.x, 3);
        Assert.True(Has(b.transform, "OrcEars"));
        Assert.Equal("anao", Zdo(b).GetString("ValheimRace"));
    }

    [Fact]
    public void Racareset_clears_race_lock_colours_scale_and_attachments()
    {
        Dev();
        Player b = World.Bjorn;
        World.Run("orc me");
        World.Seconds(0.5f);
        Assert.True(Has(b.transform, "OrcTuskUpper"));
        Assert.Equal(new[] { "Raça de Bjorn removida!" }, World.Run("racareset me"));
        World.Seconds(0.1f);
        Assert.Equal("", Zdo(b).GetString("ValheimRace"));
        Assert.False(Zdo(b).GetBool("ValheimRaceLocked"));
        // Reset writes -1 to the colour floats, which here stands for "no custom colour".
        Assert.Equal(-1f, Zdo(b).GetFloat("ValheimRaceSkinColor_x"));
        Assert.Equal(-1f, Zdo(b).GetFloat("ValheimRaceEarColor_x"));
        Assert.Equal("", Race(b));
        Assert.Equal(1f, b.transform.localScale.x);
        Assert.False(Has(b.transform, "OrcEars"));
        Assert.False(Has(b.transform, "OrcTuskUpper"));

        // A remote vanir's aura goes with the reset too.
        GameObject aura = EngineHost.MarkPrefab(new GameObject("GP_TheElder"));
        World.NamedPrefabs["GP_TheElder".GetStableHashCode()] = aura;
        Player other = Host.SpawnPlayer("Sigrid", 30304L, false);
        try
        {
            World.Run("vanir Sigrid");
            World.Seconds(0.5f);
            // Making a remote player vanir attaches RaceAura, and resetting that player removes
            // it.
            Assert.True(Has(other.transform, "RaceAura"));
            World.Run("racareset Sigrid");
            World.Seconds(0.5f);
            Assert.False(Has(other.transform, "RaceAura"));
        }
        finally { World.NamedPrefabs.Remove("GP_TheElder".GetStableHashCode()); UnityEngine.Object.DestroyImmediate(aura); UnityEngine.Object.Destroy(other.gameObject); World.Seconds(0.1f); }
    }

    [Fact]
    public void Valheim_reset_offline_clears_the_saved_player_zdo()
    {
        Dev();
        ZDO z = SavedZdo("Player", 777L, "orc");
        try
        {
            // The ID is parsed as a number: a non-numeric ID gives the "invalid ID" line and an
            // unknown one gives "not found".
            Assert.Equal(new[] { "Player offline resetado." }, World.Run("valheim_reset_offline 777"));
            Assert.Equal("", z.GetString("ValheimRace"));
            Assert.False(z.GetBool("ValheimRaceLocked"));
            Assert.Equal(-1f, z.GetFloat("ValheimRaceSkinColor_x"));
            Assert.Equal(new[] { "ID inválido." }, World.Run("valheim_reset_offline abc"));
            Assert.Equal(new[] { "Player não encontrado no mundo." }, World.Run("valheim_reset_offline 999"));
        }
        finally { ZDOMan.instance.m_objectsByID.Remove(z.m_uid); }
    }

    [Fact]
    public void Secret_codes_in_console_and_chat_transform_the_local_player()
    {
        Dev();
        Player b = World.Bjorn;
        int hud = MessageHud.s_messages.Count;
        // Typed in the console, a code turns the local player into its race. s_messages[hud] is
        // the first message posted after the count was taken.
        World.Run("R3T8Y1U6I4O9");
        Assert.Equal("elfodaluz", Race(b));
        Assert.Equal("Agora eu sou: Elfos da Luz!", MessageHud.s_messages[hud]);

        Chat.instance.m_input.text = "M1N6B9V3C8X5";
        // A code sent from chat clears the input and is never written to the chat buffer.
        Chat.instance.InputText();
        Assert.Equal("jotun", Race(b));
        Assert.Equal("", Chat.instance.m_input.text);
        Assert.Equal("Agora eu sou: Jötnar!", MessageHud.s_messages.Last());
        Assert.DoesNotContain(Chat.instance.m_chatBuffer, l => l.Contains("M1N6B9V3C8X5"));
    }

    [Fact]
    public void Debug_commands_print_their_listings_and_usage_lines()
    {
        Dev();
        Player b = World.Bjorn;
        // A clip whose name matches the "vr3_" filter, so the sound listing and play commands have
        // something to find.
        AudioClip clip = AudioClip.Create("sfx_vr3_horn", 4410, 1, 44100, false);
        // The hammer in the right hand gives whatpiecetable a tool to report.
        b.m_rightItem = ObjectDB.instance.GetItemPrefab("Hammer").GetComponent<ItemDrop>().m_itemData;
        try
        {
            Assert.Contains("[vr_inspecionar]   CraftingStation", World.Run("vr_inspecionar piece_workbench"));
            Assert.Equal(new[] { "Itens com 'fire' ou 'staff' no nome:", "  StaffFireball", "  FireArrow", "Total de itens na lista: 8" },
                World.Run("listfireitems"));
            List<string> table = World.Run("whatpiecetable");
            Assert.Contains("Ferramenta: $item_hammer", table);
            Assert.Contains("PieceTable real: _HammerPieceTable", table);
            Assert.Contains(World.Run("vr_verificar_corpo"), l => l.StartsWith("[vr_verificar_corpo] material[0] = 'PlayerMaterial"));
            Assert.Equal(new[] { "[vr_listar_prefabs]   piece_workbench", "[vr_listar_prefabs] 1 prefab(s) encontrados contendo 'work'." },
                World.Run("vr_listar_prefabs work"));
            Assert.Contains("[vr_listar_sons]   sfx_vr3_horn", World.Run("vr_listar_sons vr3_"));
            Assert.Equal(new[] { "[vr_testarsom] Tocando: sfx_vr3_horn" }, World.Run("vr_testarsom vr3_"));
            Assert.Contains("[vr_inspecionar_frio]   [campo]  Single Player.m_equipmentHeatResistance", World.Run("vr_inspecionar_frio"));
            Assert.Contains(World.Run("listdolls"), l => l.StartsWith(" - 'Player(Clone)'") && l.Contains("local=True"));
            // Each of these commands prints a single usage line when given no argument.
            foreach (string cmd in new[] { "vr_inspecionar", "vr_listar_prefabs", "vr_listar_sons", "vr_testarsom" })
                Assert.Equal(new[] { "Uso: " + cmd + " " + (cmd == "vr_inspecionar" ? "NomeDoPrefab" : "TrechoDoNome") }, World.Run(cmd));
        }
        finally { b.m_rightItem = null; UnityEngine.Object.Destroy(clip); }
    }

    // Rules the jobs rest on.

    [Fact]
    public void Admin_commands_need_devcommands_and_change_nothing_without_it()
    {
        Dev();
        // The race is set to humano while cheats are still on, then cheats are switched off.
        World.Run("humano me");
        Dev(false);
        ZDO z = SavedZdo("Player", 778L, "orc");
        try
        {
            // Every listed command answers with the same refusal. Neither the local race nor the
            // saved ZDO changes, and cheats are switched back on afterwards.
            foreach (string cmd in new[] { "orc me", "racareset me", "valheim_reset_offline 778", "reloadracas", "vr_inspecionar piece_workbench",
                "listfireitems", "vr_verificar_corpo", "vr_listar_prefabs work", "vr_listar_sons a", "vr_testarsom a", "vr_inspecionar_frio" })
                Assert.Equal(new[] { "Ops! você não pode fazer isso!" }, World.Run(cmd));
            Assert.Equal("humano", Race(World.Bjorn));
            Assert.Equal("orc", z.GetString("ValheimRace"));
        }
        finally { ZDOMan.instance.m_objectsByID.Remove(z.m_uid); Dev(); }
    }

    [Fact]
    public void Race_command_finds_its_target_by_me_or_name_and_refuses_otherwise()
    {
        Dev();
        Player other = Host.SpawnPlayer("Sigrid Strong", 30303L, false);
        try
        {
            Assert.Equal(new[] { "Uso: orc me  ou  orc NomeDoPlayer" }, World.Run("orc"));
            Assert.Equal(new[] { "Player não encontrado." }, World.Run("orc Nobody"));
            Assert.Equal(new[] { "Uso: racareset me  ou  racareset NomeDoPlayer" }, World.Run("racareset"));
            Assert.Equal(new[] { "Player não encontrado." }, World.Run("racareset Nobody"));
            // Names match regardless of case and may contain spaces; "ME" also works as "me".
            Assert.Equal(new[] { "Sigrid Strong agora é Orcs." }, World.Run("orc sigrid strong"));
            Assert.Equal("orc", Zdo(other).GetString("ValheimRace"));
            Assert.Equal(new[] { "Bjorn agora é Vanir." }, World.Run("vanir ME"));
            Assert.Equal("vanir", Race(World.Bjorn));
            Assert.Equal(new[] { "Raça de Sigrid Strong removida!" }, World.Run("racareset SIGRID STRONG"));
            Assert.Equal("", Zdo(other).GetString("ValheimRace"));
            Assert.Equal("vanir", Race(World.Bjorn));

            // A disabled race is refused by name and the current race is kept.
            Usar("orc").Value = false;
            Assert.Equal(new[] { "A raça Orcs está desativada." }, World.Run("orc me"));
            Assert.Equal("vanir", Race(World.Bjorn));
        }
        finally { Usar("orc").Value = true; UnityEngine.Object.Destroy(other.gameObject); World.Seconds(0.1f); }
    }

    [Fact]
    public void Offline_reset_matches_only_a_player_zdo_with_that_id()
    {
        Dev();
        ZDO match = SavedZdo("Player", 779L, "orc"), otherId = SavedZdo("Player", 780L, "anao"), notPlayer = SavedZdo("Ragdoll", 781L, "jotun");
        try
        {
            Assert.Equal(new[] { "Uso: valheim_reset_offline <playerID/steamID>" }, World.Run("valheim_reset_offline"));
            // Only a ZDO of the Player prefab with that exact ID is reset: the ZDO with another ID
            // keeps its race and lock, and the Ragdoll ZDO with ID 781 is reported as not found.
            Assert.Equal(new[] { "Player offline resetado." }, World.Run("valheim_reset_offline 779"));
            Assert.Equal("", match.GetString("ValheimRace"));
            Assert.Equal("anao", otherId.GetString("ValheimRace"));
            Assert.True(otherId.GetBool("ValheimRaceLocked"));
            Assert.Equal(new[] { "Player não encontrado no mundo." }, World.Run("valheim_reset_offline 781"));
            Assert.Equal("jotun", notPlayer.GetString("ValheimRace"));
        }
        finally { foreach (ZDO z in new[] { match, otherId, notPlayer }) ZDOMan.instance.m_objectsByID.Remove(z.m_uid); }
    }

    [Fact]
    public void Secret_code_lookup_is_exact_and_a_disabled_race_refuses()
    {
        Dev();
        Player b = World.Bjorn;
        World.Run("humano me");
        int hud = MessageHud.s_messages.Count;

        // The lower-case form is not a code, so it is posted to chat as an ordinary line and the
        // race does not change.
        Chat.instance.m_input.text = "r3t8y1u6i4o9";
        Chat.instance.InputText();
        Assert.Equal("Bjorn: r3t8y1u6i4o9", Chat.instance.m_chatBuffer.Last());
        Assert.Equal("humano", Race(b));

        // Surrounding spaces are trimmed, so the padded code is accepted.
        Chat.instance.m_input.text = "  R3T8Y1U6I4O9 ";
        Chat.instance.InputText();
        Assert.Equal("elfodaluz", Race(b));

        Usar("jotun").Value = false;
        try
        {
            // A code for a disabled race is refused with a HUD message.
            World.Run("M1N6B9V3C8X5");
            Assert.Equal("elfodaluz", Race(b));
            Assert.Equal("Essa raça está desativada.", MessageHud.s_messages.Last());
        }
        finally { Usar("jotun").Value = true; }
        // Exactly two HUD messages since the count: the transformation and the refusal. The
        // ordinary chat line adds none.
        Assert.Equal(2, MessageHud.s_messages.Count - hud);
    }
}
