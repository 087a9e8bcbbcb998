// Jobs 20-22: race sync between peers, config sync and the EpicMMO integration.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using ServerSync;
using UnityEngine;
using Xunit;

namespace System.Runtime.CompilerServices { [AttributeUsage(AttributeTargets.Method)] sealed class ModuleInitializerAttribute : Attribute { } }

public class SyncTests
{
    // EpicMMOSystem "installed": BepInEx loads every mod before the game's first frame, so the
    // stand-in assembly is loaded when this test assembly loads. The example process stays without it.
    [System.Runtime.CompilerServices.ModuleInitializer]
    internal static void LoadEpicMmo() =>
        Assembly.LoadFrom(Path.Combine(ExampleProcess.Dir.Replace(Path.Combine("tests", "bin"), Path.Combine("stubs", "EpicMMOSystem", "bin")), "EpicMMOSystem.dll"));

    /// <summary>
    /// Collects every BepInEx log message while it is alive; Dispose unregisters it, so each use
    /// sits in a using block and counts only what that block triggered.
    /// </summary>
    class Log : ILogListener, IDisposable
    {
        public readonly List<string> Lines = new List<string>();
        public Log() => BepInEx.Logging.Logger.Listeners.Add(this);
        public void LogEvent(object sender, LogEventArgs e) => Lines.Add(e.Data?.ToString());
        public void Dispose() => BepInEx.Logging.Logger.Listeners.Remove(this);
        /// <summary>
        /// Matches by substring, so Count("RPC ") takes in all three registration lines and
        /// Count("versão do mod diferente") any mismatch line whatever its versions.
        /// </summary>
        public int Count(string text) => Lines.Count(l => l.Contains(text));
    }

    const string SetRace = "ValheimRaces_SetRace", Version = "ValheimRaces_VersionCheck", AdminRequest = "ValheimRaces_AdminSetRaceRequest";
    // The plug-in's caches: race table, applied look per visual key, known admins.
    static object Cache(string name) => typeof(ValheimRacesPlugin).GetField(name, BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
    /// <summary>
    /// Each access reads the static field again by reflection and returns the plug-in's own live
    /// collection, so asserts see its current contents.
    /// </summary>
    static Dictionary<long, string> Table => (Dictionary<long, string>)Cache("NetworkRaces");
    static Dictionary<string, string> Looks => (Dictionary<string, string>)Cache("LastAppliedRace");
    static HashSet<long> Admins => (HashSet<long>)Cache("KnownAdmins");

    /// <summary>
    /// Builds the world if needed and turns dev commands on; the m_cheat guard keeps a later call
    /// from running "devcommands" a second time.
    /// </summary>
    static void Admin()
    {
        World.Ensure();
        if (!Terminal.m_cheat) World.Run("devcommands");
    }

    /// <summary>
    /// Finds the valheim.races ConfigSync and the single synced entry whose definition is
    /// section/key; Single throws if either is missing or duplicated.
    /// </summary>
    static SyncedConfigEntry<bool> Synced(string section, string key) => (SyncedConfigEntry<bool>)ConfigSync.All
        .Single(c => c.Name == "valheim.races").Entries.Single(e => e.BaseConfig.Definition.Equals(new ConfigDefinition(section, key)));

    /// <summary>
    /// Reads the race stored on the player's ZDO; the tests expect "" once a race has been cleared.
    /// </summary>
    static string ZdoRace(Player p) => p.GetComponent<ZNetView>().GetZDO().GetString("ValheimRace");

    // Astrid (player ID 222) joins from peer 222, her player ZDO owned by that peer.
    static Player Astrid(out ZNetPeer peer)
    {
        // Set before spawning so the new player's view uses this ZDO, created with owner 222,
        // which ties the player to peer 222.
        ZNetView.m_initZDO = ZDOMan.instance.CreateNewZDO("Player".GetStableHashCode(), 222L);
        Player a = Host.SpawnPlayer("Astrid", 222L, false);
        // Registers 222 as a connected peer whose character is Astrid's ZDO, the peer the
        // Disconnect calls drop.
        ZNet.instance.m_peers.Add(peer = new ZNetPeer(222L, "Astrid") { m_characterID = a.GetZDOID() });
        return a;
    }

    static void Leave(Player a, ZNetPeer peer)
    {
        // Job20 has already disconnected this peer, so it is disconnected here only if still
        // listed.
        if (ZNet.instance.m_peers.Contains(peer)) ZNet.instance.Disconnect(peer);
        // Removes her ZDO and destroys her object, then runs 0.2 s of frames so the plug-in's
        // timers see her gone before the next test.
        ZDOMan.instance.m_objectsByID.Remove(a.GetZDOID());
        UnityEngine.Object.Destroy(a.gameObject);
        World.Seconds(0.2f);
    }

    [Fact]
    public void Job20_race_changes_are_broadcast_applied_from_peers_and_dropped_on_disconnect()
    {
        Admin();
        Player astrid = Astrid(out ZNetPeer peer);
        ZNet.instance.m_adminList.Add("222");
        try
        {
            // A fresh ZRoutedRpc makes the plug-in register its three RPCs again on it; half a
            // second of frames lets that happen before the log is read.
            ZRoutedRpc rpc = new ZRoutedRpc();
            using (var log = new Log())
            {
                World.Seconds(0.5f);
                foreach (string name in new[] { "SetRace", "VersionCheck", "AdminSetRaceRequest" })
                    Assert.Equal(1, log.Count("RPC " + name + " registrado."));
            }
            string before = ZdoRace(World.Bjorn);
            World.Run("orc me");
            // Target 0 is a broadcast to everyone; the args are player ID, new race and previous
            // race, here 12345, "orc" and whatever Bjorn was left with by earlier tests.
            var sent = rpc.m_sent.Last(s => s.method == SetRace);
            Assert.Equal(0L, sent.target);
            Assert.Equal(new object[] { 12345L, "orc", before }, sent.args);
            Assert.Equal(("orc", "orc"), (Table[12345L], ZdoRace(World.Bjorn)));

            // Peer 222 sends its own race change, which is applied to Astrid's ZDO, recorded under
            // the visual key "222" and scales her to 0.8 height.
            rpc.Deliver(222L, SetRace, 222L, "anao", "");
            World.Seconds(1f);
            Assert.Equal(("anao", "anao"), (ZdoRace(astrid), Looks["222"]));
            Assert.Equal(0.8f, astrid.transform.localScale.y, 3);
            // 222 counts as a known admin because "222" was put on the admin list.
            Assert.Contains(222L, Admins);
            // One disconnect drops her entry from all three caches at once.
            ZNet.instance.Disconnect(peer);
            Assert.False(Table.ContainsKey(222L) || Looks.ContainsKey("222") || Admins.Contains(222L));
        }
        finally { ZNet.instance.m_adminList.Remove("222"); Leave(astrid, peer); }
    }

    [Fact]
    public void SetRace_is_taken_only_from_the_player_or_the_server_on_server_and_client()
    {
        Admin();
        Player astrid = Astrid(out ZNetPeer peer);
        ZNetPeer server = new ZNetPeer(777L, "server", true);
        ZRoutedRpc rpc = ZRoutedRpc.instance;
        try
        {
            using (var log = new Log())
            {
                // Sender 999 is neither the player 222 nor the server, so the change is logged as
                // rejected and nothing is stored.
                rpc.Deliver(999L, SetRace, 222L, "anao", "");
                Assert.Equal(1, log.Count("RPC_SetRace rejeitado"));
                Assert.Equal("", ZdoRace(astrid));
                Assert.False(Table.ContainsKey(222L));
            }
            rpc.Deliver(222L, SetRace, 222L, "anao", "");
            // A clear sent by 999 is refused the same way, so Astrid stays "anao".
            rpc.Deliver(999L, SetRace, 222L, "", "anao");
            Assert.Equal("anao", ZdoRace(astrid));
            World.Seconds(1f);
            // Sent from this process's own session ID, which acts as the server here, an empty new
            // race clears the ZDO race, drops the table entry and resets her scale to 1.
            rpc.Deliver(ZDOMan.GetSessionID(), SetRace, 222L, "", "anao");
            World.Seconds(1f);
            Assert.Equal("", ZdoRace(astrid));
            Assert.Equal(1f, astrid.transform.localScale.y, 3);
            Assert.False(Table.ContainsKey(222L));

            // As a client only the server peer 777 or the player itself may set her race; 999 and
            // the client's own session ID are both refused.
            ZNet.instance.m_isServer = false;
            ZNet.instance.m_peers.Add(server);
            rpc.Deliver(999L, SetRace, 222L, "jotun", "");
            rpc.Deliver(ZDOMan.GetSessionID(), SetRace, 222L, "jotun", "");
            Assert.Equal("", ZdoRace(astrid));
            rpc.Deliver(777L, SetRace, 222L, "jotun", "");
            Assert.Equal("jotun", ZdoRace(astrid));
            rpc.Deliver(222L, SetRace, 222L, "efrit", "jotun");
            Assert.Equal("efrit", Table[222L]);
        }
        finally
        {
            ZNet.instance.m_isServer = true;
            ZNet.instance.m_peers.Remove(server);
            Leave(astrid, peer);
        }
    }

    [Fact]
    public void Admin_requests_are_taken_on_the_server_from_admins_by_signed_or_unsigned_id_or_the_player_itself()
    {
        Admin();
        Player astrid = Astrid(out ZNetPeer peer);
        ZNetPeer server = new ZNetPeer(777L, "server", true);
        ZRoutedRpc rpc = ZRoutedRpc.instance;
        try
        {
            rpc.Deliver(222L, SetRace, 222L, "anao", "");
            using (var log = new Log())
            {
                // 999 is not on the admin list, so the request is logged as rejected and Astrid
                // keeps "anao".
                rpc.Deliver(999L, AdminRequest, 222L, "efrit");
                Assert.Equal(1, log.Count("AdminSetRaceRequest rejeitado"));
                Assert.Equal("anao", ZdoRace(astrid));
            }
            ZNet.instance.m_adminList.Add("999");
            // Once 999 is an admin, the server applies the race and broadcasts SetRace to target 0
            // with (222, "efrit", previous "anao").
            rpc.Deliver(999L, AdminRequest, 222L, "efrit");
            var sent = rpc.m_sent.Last(s => s.method == SetRace);
            Assert.Equal(new object[] { 222L, "efrit", "anao" }, sent.args);
            Assert.Equal(0L, sent.target);
            Assert.Equal("efrit", ZdoRace(astrid));

            // -5 read as unsigned is 2^64 - 5 = 18446744073709551611, so sender -5 passes through
            // this entry while -6 (…610) is refused.
            ZNet.instance.m_adminList.Add("18446744073709551611");
            rpc.Deliver(-5L, AdminRequest, 222L, "jotun");
            Assert.Equal("jotun", ZdoRace(astrid));
            rpc.Deliver(-6L, AdminRequest, 222L, "orc");
            Assert.Equal("jotun", ZdoRace(astrid));
            // The player may always request a change of its own race, admin or not.
            rpc.Deliver(222L, AdminRequest, 222L, "orc");
            Assert.Equal("orc", ZdoRace(astrid));

            // A client ignores admin requests even from an admin. Typed "jotun Astrid" is instead
            // forwarded to server 777 as (222, "jotun").
            ZNet.instance.m_isServer = false;
            rpc.Deliver(999L, AdminRequest, 222L, "anao");
            Assert.Equal("orc", ZdoRace(astrid));
            ZNet.instance.m_peers.Add(server);
            World.Run("jotun Astrid");
            Assert.Equal((777L, AdminRequest), (rpc.m_sent.Last().target, rpc.m_sent.Last().method));
            Assert.Equal(new object[] { 222L, "jotun" }, rpc.m_sent.Last().args);
        }
        finally
        {
            ZNet.instance.m_isServer = true;
            ZNet.instance.m_peers.Remove(server);
            ZNet.instance.m_adminList.Remove("999");
            ZNet.instance.m_adminList.Remove("18446744073709551611");
            Leave(astrid, peer);
        }
    }

    [Fact]
    public void Version_check_is_answered_by_the_server_and_a_different_server_version_warns_the_client()
    {
        World.Ensure();
        ZRoutedRpc rpc = ZRoutedRpc.instance;
        ZNetPeer server = new ZNetPeer(777L, "server", true);
        using (var log = new Log())
        try
        {
            // The server replies to the sender with its own version 2.9.1 and logs one mismatch
            // line for 2.9.0.
            rpc.Deliver(222L, Version, "2.9.0");
            Assert.Equal((222L, Version), (rpc.m_sent.Last().target, rpc.m_sent.Last().method));
            Assert.Equal(new object[] { "2.9.1" }, rpc.m_sent.Last().args);
            Assert.Equal(1, log.Count("versão do mod diferente: 2.9.0 (servidor: 2.9.1)"));
            int sent = rpc.m_sent.Count;
            // A matching version still gets a reply (one more sent) but no further warning.
            rpc.Deliver(222L, Version, "2.9.1");
            Assert.Equal(sent + 1, rpc.m_sent.Count);
            Assert.Equal(1, log.Count("versão do mod diferente"));

            ZNet.instance.m_isServer = false;
            ZNet.instance.m_peers.Add(server);
            int hud = MessageHud.s_messages.Count;
            // On a client the server's reply shows a HUD warning if versions differ. A matching
            // reply shows nothing and the client sends no answer.
            rpc.Deliver(777L, Version, "2.9.0");
            Assert.StartsWith("Aviso: sua versão do ValheimRaces (2.9.1) é diferente da do servidor (2.9.0). ", MessageHud.s_messages.Last());
            rpc.Deliver(777L, Version, "2.9.1");
            Assert.Equal(hud + 1, MessageHud.s_messages.Count);
            Assert.Equal(sent + 1, rpc.m_sent.Count);
        }
        finally
        {
            ZNet.instance.m_isServer = true;
            ZNet.instance.m_peers.Remove(server);
        }
    }

    [Fact]
    public void Zdo_races_are_reconciled_and_shutdown_clears_every_cache_and_lets_the_rpcs_register_again()
    {
        Admin();
        Player astrid = Astrid(out ZNetPeer peer);
        try
        {
            ZRoutedRpc.instance.Deliver(222L, SetRace, 222L, "anao", "");
            World.Seconds(1f);
            // Writing the ZDO directly bypasses the RPC; within 5 s the plug-in reconciles it into
            // the table and applies the orc scale of 1.1.
            astrid.GetComponent<ZNetView>().GetZDO().Set("ValheimRace", "orc");
            World.Seconds(5f);
            Assert.Equal("orc", Table[222L]);
            Assert.Equal(1.1f, astrid.transform.localScale.y, 3);

            // Shutdown empties all three caches and the peer list. A new ZRoutedRpc then gets all
            // three RPCs registered again, three "RPC " lines.
            ZNet.instance.Shutdown();
            Assert.Empty(Table);
            Assert.Empty(Looks);
            Assert.Empty(Admins);
            Assert.Empty(ZNet.instance.m_peers);
            using (var log = new Log())
            {
                new ZRoutedRpc();
                World.Seconds(0.3f);
                Assert.Equal(3, log.Count("RPC "));
            }
        }
        finally { Leave(astrid, peer); }
    }

    [Fact]
    public void Config_sync_registers_every_entry_and_a_synchronised_change_reapplies_every_race()
    {
        Admin();
        ConfigSync sync = ConfigSync.All.Single(c => c.Name == "valheim.races");
        // Geral/TravarConfiguracoes is the lock entry. Every entry of every config file behind a
        // synced entry must itself be synced.
        Assert.Equal(new ConfigDefinition("Geral", "TravarConfiguracoes"), sync.LockingEntry.BaseConfig.Definition);
        var synced = sync.Entries.Select(e => e.BaseConfig).ToList();
        foreach (ConfigFile file in synced.Select(e => e.ConfigFile).Distinct())
            Assert.All(file.Entries.Values, e => Assert.Contains(e, synced));
        var usar = Synced("Raca - Orcs", "Usar");
        // Gives Bjorn's height plus his child parts named Orc…, e.g. "1.1OrcTuskUpper,OrcEars" as
        // an orc and "1.0" once orcs are turned off.
        Func<string> look = () => World.Bjorn.transform.localScale.y.ToString("0.0") + string.Join(",", World.Bjorn.GetComponentsInChildren<Transform>().Select(t => t.name).Where(n => n.StartsWith("Orc")));

        World.Run("orc me");
        World.Seconds(1f);
        Assert.Equal("1.1OrcTuskUpper,OrcEars", look());
        try
        {
            // Turning the orc race off through config sync reapplies races, taking off Bjorn's orc
            // look within a second; turning it back restores it.
            usar.Value = false;
            World.Seconds(1f);
            Assert.Equal("1.0", look());
        }
        finally { usar.Value = true; World.Seconds(1f); }
        Assert.Equal("1.1OrcTuskUpper,OrcEars", look());
    }

    static Assembly Epic => AppDomain.CurrentDomain.GetAssemblies().Single(a => a.GetName().Name == "EpicMMOSystem");
    static object Mmo => Epic.GetType("EpicMMOSystem.LevelSystem").GetProperty("Instance").GetValue(null);
    static object MmoCall(string method, params object[] args) => Mmo.GetType().GetMethod(method).Invoke(Mmo, args);
    static int[] Attributes() => Enum.GetValues(Epic.GetType("EpicMMOSystem.Parameter")).Cast<object>()
        .Select(p => (int)MmoCall("getParameter", p)).ToArray();

    [Fact]
    public void Job22_with_EpicMMO_the_race_bonus_is_applied_once_and_taken_back_human_xp_rises_and_the_altar_shows_it()
    {
        Admin();
        ((Dictionary<string, string>)Mmo.GetType().GetField("store").GetValue(Mmo)).Clear();
        PlayerPrefs.DeleteKey("ValheimRaces_nBjorn_MmoBonusGranted");
        World.Run("orc me");
        World.Seconds(1f);
        Assert.Equal(new[] { 6, 0, 0, 7, 2, 1 }, Attributes());
        World.Seconds(3f);
        // Three more seconds leave the values unchanged, so the bonus is not added again. Changing
        // to dwarf takes the orc bonus back before adding the dwarf one.
        Assert.Equal(new[] { 6, 0, 0, 7, 2, 1 }, Attributes());
        World.Run("anao me");
        World.Seconds(1f);
        Assert.Equal(new[] { 5, 0, 0, 6, 3, 1 }, Attributes());

        var use = Synced("Raca - Dvergar", "UsarHabilidadesEpicMMO");
        try
        {
            // With dwarf bonuses off, orc then dwarf leaves all six at zero: the orc bonus is
            // removed and no dwarf bonus is added.
            use.Value = false;
            World.Run("orc me");
            World.Seconds(1f);
            World.Run("anao me");
            World.Seconds(1f);
            Assert.Equal(new[] { 0, 0, 0, 0, 0, 0 }, Attributes());
            World.Run("orc me");
            World.Seconds(1f);
            Assert.Equal(new[] { 6, 0, 0, 7, 2, 1 }, Attributes());
        }
        finally { use.Value = true; }

        MmoCall("AddExp", 100, true);
        // Total XP is Exp plus 100 per level above 1. As an orc 100 XP counts as 100, while as a
        // human another 100 adds 110, so the total is 210.
        Assert.Equal(100, (int)MmoCall("get_Exp") + 100 * ((int)MmoCall("get_Level") - 1));
        World.Run("humano me");
        MmoCall("AddExp", 100, true);
        Assert.Equal(210, (int)MmoCall("get_Exp") + 100 * ((int)MmoCall("get_Level") - 1));

        World.Run("racareset me");
        GameObject altar = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("altar_racas"));
        try
        {
            // After a reset, the altar's orc button shows the EpicMMO bonus, +6 Força and 0
            // Destreza.
            Assert.True(altar.GetComponent<RaceAltar>().Interact(World.Bjorn, false, false));
            string orc = GameObject.Find("Button_orc").GetComponentsInChildren<UnityEngine.UI.Text>().Single(t => t.text.Contains("Orcs")).text;
            Assert.Contains("<color=#7fe08a>+6</color> Força <color=#6b5a3f>·</color> <color=#6b5a3f>0</color> Destreza", orc);
        }
        finally
        {
            RaceAltarUI.Close();
            ZDOMan.instance.m_objectsByID.Remove(altar.GetComponent<ZNetView>().GetZDO().m_uid);
            UnityEngine.Object.Destroy(altar);
            // Frees the altar's ZDO and waits 3.5 s so its effects end before the next test.
            World.Seconds(3.5f);
        }
    }

    [Fact]
    public void Job22_without_EpicMMO_races_change_and_nothing_of_it_runs()
    {
        // The separate process runs without the EpicMMOSystem assembly, so the race change must
        // finish with no EpicMMO output and no exception.
        string output = ExampleProcess.Run("devcommands\norc me\nhumano me\n");
        Assert.Contains("Bjorn agora é Humanos.", output);
        Assert.DoesNotContain("EpicMMO", output);
        Assert.DoesNotContain("Exception", output);
    }
}
