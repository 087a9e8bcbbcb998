// Jobs 18 and 19: the race selector on the new-character screen and the saved race on spawn.
using System;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using Object = UnityEngine.Object;

/// <summary>
/// Exercises the race picker added to the new-character screen, and the race restored when a player
/// spawns. Menu builds a FejdStartup on an inactive object so its panels and preview prefab are set
/// before Awake runs. The tests click the race buttons, type a name, and then check the preview
/// player's scale, attachments and skin hue. They also check the PlayerPrefs keys written per name
/// (global) and per character and world (saved). InWorld wraps every body, snapshotting the local
/// player's race and global key and restoring them even when an assert fails.
/// </summary>
public class CharacterCreationTests
{
    /// <summary>
    /// Key layouts under test: the global key is "ValheimRaces_n" plus name plus "_LastRaceGlobal";
    /// the saved keys are "ValheimRaces_c" plus player id plus "_s" plus world plus "_", followed
    /// by Race, Locked or Devotion.
    /// </summary>
    const string BjornGlobal = "ValheimRaces_nBjorn_LastRaceGlobal", BjornSaved = "ValheimRaces_c12345_sWorld_";

    // The main menu as the game's scene holds it: FejdStartup with its panels, the name field, the preview prefab.
    static FejdStartup Menu()
    {
        var go = new GameObject("_GameMain");
        // The FejdStartup is added while its object is inactive, so Awake runs only after the
        // panels, the name field and the player prefab are assigned.
        go.SetActive(false);
        var fejd = go.AddComponent<FejdStartup>();
        fejd.m_newCharacterPanel = new GameObject("NewCharacterPanel");
        fejd.m_characterSelectScreen = new GameObject("CharacterSelect");
        fejd.m_csNewCharacterName = new GameObject("CharacterName").AddComponent<InputField>();
        fejd.m_playerPrefab = Host.PlayerPrefab;
        go.SetActive(true);
        return fejd;
    }

    /// <summary>
    /// SetupCharacterPreview is private, so it is invoked by reflection, as the game does when a
    /// profile is shown.
    /// </summary>
    static void Preview(FejdStartup fejd, PlayerProfile profile) =>
        typeof(FejdStartup).GetMethod("SetupCharacterPreview", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(fejd, new object[] { profile });

    /// <summary>
    /// Only race buttons named with the Button_ prefix that are active in the hierarchy are
    /// counted, so an empty result means the selector is gone.
    /// </summary>
    static Button[] RaceButtons() => Object.FindObjectsByType<Button>(FindObjectsSortMode.None)
        .Where(b => b.name.StartsWith("Button_") && b.gameObject.activeInHierarchy).ToArray();

    static void Click(string label)
    {
        // The label must match exactly, and First throws if no button has it. Two frames let the
        // preview be dressed.
        RaceButtons().First(b => b.GetComponentInChildren<Text>().text == label).OnPointerClick(null);
        EngineHost.Frames(2, 0.1f);
    }

    static void Type(FejdStartup fejd, string name)
    {
        // Two frames follow so the typed name is seen before the next step.
        fejd.m_csNewCharacterName.text = name;
        EngineHost.Frames(2, 0.1f);
    }

    static void AssertHue(Vector3 skin, float r, float g, float b)
    {
        // Compares channel ratios to green rather than raw values, so an overall brightness scale
        // does not matter. For orc, 0x4a/0x7a is 74/122, about 0.61, and 0x2e/0x7a is 46/122,
        // about 0.38, both checked to two decimals.
        Assert.Equal(r / g, skin.x / skin.y, 2);
        Assert.Equal(b / g, skin.z / skin.y, 2);
    }

    static ZDO Zdo(Player p) => p.GetComponent<ZNetView>().GetZDO();

    // Runs the body in the shared world and puts Bjorn's race and saved global race back afterwards.
    static void InWorld(Action<FejdStartup> body)
    {
        World.Ensure();
        if (!Terminal.m_cheat) World.Run("devcommands");
        // Both values default to an empty string, which later means "nothing to restore".
        string race = Zdo(World.Bjorn).GetString("ValheimRace", ""), global = PlayerPrefs.GetString(BjornGlobal, "");
        FejdStartup fejd = Menu();
        try { body(fejd); }
        finally
        {
            // Cancel drops any race clicked on the screen, so no click leaks into the next test.
            fejd.OnNewCharacterCancel();
            foreach (GameObject go in new[] { fejd.m_playerInstance, fejd.m_newCharacterPanel, fejd.m_characterSelectScreen, fejd.m_csNewCharacterName.gameObject, fejd.gameObject })
                if (go != null) Object.Destroy(go);
            World.Run("racareset me");
            // Puts the earlier race back through its console command, after racareset has cleared
            // everything.
            if (race.Length > 0) World.Run(race + " me");
            PlayerPrefs.SetString(BjornGlobal, global);
            EngineHost.Frames(2, 0.1f);
        }
    }

    [Fact]
    public void Job18_the_selector_dresses_the_preview_and_creating_the_character_saves_its_race()
    {
        InWorld(fejd =>
        {
            fejd.OnCharacterNew();
            EngineHost.Frames(2, 0.1f);
            string[] labels = { "Elfos da Luz", "Elfos das Sombras", "Dvergar", "Jötnar", "Humanos", "Muspell", "Orcs", "Cavaleiro de Valhalla" };
            // Both sides are sorted, so the test checks the set of eight labels and not their
            // order.
            Assert.Equal(labels.OrderBy(l => l), RaceButtons().Select(b => b.GetComponentInChildren<Text>().text).OrderBy(l => l));

            Click("Orcs");
            Player preview = fejd.GetPreviewPlayer();
            VisEquipment vis = preview.GetComponent<VisEquipment>();
            Transform head = preview.transform.Find("Visual/Armature/Hips/Spine/Spine1/Spine2/Neck/Head");
            // Orc dresses the preview: scale 1.1, OrcEars on the root, a tusk on the head bone, a
            // green hue and the orc tooltip on the ability HUD.
            Assert.Equal(1.1f, preview.transform.localScale.x, 3);
            Assert.NotNull(preview.transform.Find("OrcEars"));
            Assert.NotNull(head.Find("OrcTuskUpper"));
            AssertHue(vis.m_skinColor, 0x4a, 0x7a, 0x2e);
            Text hud = GameObject.Find("ValheimRaceAbilityHud").GetComponentInChildren<Text>();
            Assert.Contains(ValheimRacesPlugin.GetRaceTooltipText("orc"), hud.text);
            Assert.True(ValheimRacesPlugin.UserJustClickedRacePending);

            // Picking another race removes the orc parts, returns the scale to 1 and applies the
            // pale hue.
            Click("Elfos da Luz");
            Transform ears = preview.transform.Find("Ears");
            Assert.NotNull(ears);
            Assert.Equal(1f, preview.transform.localScale.x, 3);
            Assert.Null(preview.transform.Find("OrcEars"));
            Assert.Null(head.Find("OrcTuskUpper"));
            AssertHue(vis.m_skinColor, 0xe8, 0xd0, 0xb0);
            Assert.Contains(ValheimRacesPlugin.GetRaceTooltipText("elfodaluz"), hud.text);

            // Changing the model index rebuilds the ears, so a new Ears transform replaces the old
            // one.
            vis.m_modelIndex = 1;
            EngineHost.Frames(2, 0.1f);
            Assert.NotNull(preview.transform.Find("Ears"));
            Assert.NotSame(ears, preview.transform.Find("Ears"));

            Type(fejd, "Bjorn");
            // Creating the character saves the clicked race under the typed name's global key,
            // clears the pending click and removes the buttons.
            fejd.OnNewCharacterDone();
            EngineHost.Frames(2, 0.1f);
            Assert.Equal("elfodaluz", PlayerPrefs.GetString(BjornGlobal, ""));
            Assert.False(ValheimRacesPlugin.UserJustClickedRacePending);
            Assert.Empty(RaceButtons());
        });
    }

    [Fact]
    public void Job19_the_saved_race_comes_back_on_spawn_on_the_menu_sitter_and_after_a_restart()
    {
        InWorld(fejd =>
        {
            World.Run("racareset me");
            // With no race on the ZDO, spawning takes the global key, locks the race and writes
            // the saved Race and Locked keys for this character and world.
            PlayerPrefs.SetString(BjornGlobal, "elfodaluz");
            PlayerPrefs.SetString(BjornSaved + "Devotion", "aesir");
            World.Bjorn.OnSpawned();
            ZDO zdo = Zdo(World.Bjorn);
            Assert.Equal("elfodaluz", zdo.GetString("ValheimRace", ""));
            Assert.True(zdo.GetBool("ValheimRaceLocked", false));
            Assert.Equal("elfodaluz", PlayerPrefs.GetString(BjornSaved + "Race", ""));
            Assert.Equal(1, PlayerPrefs.GetInt(BjornSaved + "Locked", 0));
            // The saved devotion is applied a few seconds after spawn, hence the wait.
            World.Seconds(3.5f);
            Assert.Equal("aesir", zdo.GetString("ValheimRaceDevotion", ""));

            // Init is switched off only while the sitter is instantiated, so its ZNetView gets no
            // ZDO, as with a menu preview body.
            ZNetView.m_forceDisableInit = true;
            GameObject sitter = Object.Instantiate(Host.PlayerPrefab);
            ZNetView.m_forceDisableInit = false;
            sitter.name = "ValheimMenu_Sitter_Bjorn";
            try
            {
                // Loading the Bjorn profile onto a body named with the sitter prefix dresses it
                // with that name's global race after a few frames.
                new PlayerProfile("Bjorn").LoadPlayerData(sitter.GetComponent<Player>());
                EngineHost.Frames(5, 0.1f);
                Assert.NotNull(sitter.transform.Find("Ears"));
                AssertHue(sitter.GetComponent<VisEquipment>().m_skinColor, 0xe8, 0xd0, 0xb0);
            }
            finally { Object.Destroy(sitter); }
        });
        // Two separate runs of the example process: the race set in the first run is reported by
        // the second, which shows it survives a restart.
        ExampleProcess.Run("devcommands\njotun me\n");
        Assert.Contains("Raça atual: 'jotun'", ExampleProcess.Run("devcommands\nvr_verificar_corpo\nhumano me\n"));
    }

    [Fact]
    public void Only_a_profile_named_as_typed_gets_the_clicked_race_and_cancel_forgets_it()
    {
        InWorld(fejd =>
        {
            fejd.OnCharacterNew();
            EngineHost.Frames(2, 0.1f);
            Click("Orcs");
            Type(fejd, "Bjorn");
            // The preview profile's name differs from the typed name, so nothing is saved for it,
            // the pending click is dropped and the preview is not dressed.
            Preview(fejd, new PlayerProfile("Astrid"));
            Assert.Equal("", PlayerPrefs.GetString("ValheimRaces_nAstrid_LastRaceGlobal", ""));
            Assert.False(ValheimRacesPlugin.UserJustClickedRacePending);
            Assert.Null(fejd.GetPreviewPlayer().transform.Find("OrcEars"));

            fejd.OnCharacterNew();
            EngineHost.Frames(2, 0.1f);
            Click("Dvergar");
            // Surrounding spaces and letter case are ignored, so "  bjorn " matches the profile
            // Bjorn and Dvergar is saved.
            Type(fejd, "  bjorn ");
            Preview(fejd, new PlayerProfile("Bjorn"));
            Assert.Equal("anao", PlayerPrefs.GetString(BjornGlobal, ""));

            fejd.OnCharacterNew();
            EngineHost.Frames(2, 0.1f);
            Click("Jötnar");
            // Cancel forgets the Jötnar click: the next screen shows no horn and the global key
            // keeps anao.
            fejd.OnNewCharacterCancel();
            fejd.OnCharacterNew();
            EngineHost.Frames(2, 0.1f);
            Assert.Null(fejd.GetPreviewPlayer().transform.Find("Horn"));
            Type(fejd, "Bjorn");
            Preview(fejd, new PlayerProfile("Bjorn"));
            Assert.Equal("anao", PlayerPrefs.GetString(BjornGlobal, ""));
        });
    }

    [Fact]
    public void Spawn_falls_back_from_saved_to_session_to_global_to_humano_under_sanitised_keys()
    {
        InWorld(fejd =>
        {
            ZDO zdo = Zdo(World.Bjorn);
            // Resets the race, sets the global key to elfodaluz, optionally sets the saved key,
            // spawns, and returns the race written to the ZDO.
            string Spawn(string saved)
            {
                World.Run("racareset me");
                PlayerPrefs.SetString(BjornGlobal, "elfodaluz");
                if (saved != null) PlayerPrefs.SetString(BjornSaved + "Race", saved);
                World.Bjorn.OnSpawned();
                return zdo.GetString("ValheimRace", "");
            }
            fejd.OnCharacterNew();
            EngineHost.Frames(2, 0.1f);
            Click("Dvergar");
            // The saved key wins over the session click and the global key. When the saved race is
            // disabled, the session click (anao) is used instead.
            Assert.Equal("orc", Spawn("orc"));
            ValheimRacesPlugin.Races["orc"].Enabled.Value = false;
            try { Assert.Equal("anao", Spawn("orc")); }
            finally { ValheimRacesPlugin.Races["orc"].Enabled.Value = true; }
            fejd.OnNewCharacterCancel();
            // Spawn(null) sets no saved key, and the cancel has dropped the session click, so the
            // global key decides.
            Assert.Equal("elfodaluz", Spawn(null));

            ZNet.instance.m_worldName = "Meu Mundo!";
            // A player with no keys at all gets humano. Its keys are written with spaces and "!"
            // turned into underscores while the hyphen is kept: "Meu Mundo!" becomes Meu_Mundo_
            // and "Ragnar Lod-brok!" becomes Ragnar_Lod-brok_.
            Player ragnar = Host.SpawnPlayer("Ragnar Lod-brok!", 424242L, true);
            try
            {
                Assert.Equal("humano", Zdo(ragnar).GetString("ValheimRace", ""));
                Assert.Equal("humano", PlayerPrefs.GetString("ValheimRaces_c424242_sMeu_Mundo__Race", ""));
                Assert.Equal("humano", PlayerPrefs.GetString("ValheimRaces_nRagnar_Lod-brok__LastRaceGlobal", ""));
            }
            finally
            {
                // SpawnPlayer was asked for a local player, so the local player and the world name
                // are put back before the object is destroyed.
                Player.m_localPlayer = World.Bjorn;
                ZNet.instance.m_worldName = "World";
                Object.Destroy(ragnar.gameObject);
            }
        });
    }
}
