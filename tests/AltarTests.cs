// Jobs 14-17: the race altar built from the Awake patches, then hovered, interacted with and its panels clicked.
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

/// <summary>
/// Drives the race altar in the shared world. Each test places a fresh altar with Fresh, then uses
/// hover text, Interact and clicks on the altar canvas, and Done tears it down. Results are read
/// from the local player's ZDO race keys, inventory counts and the last HUD message. The helpers
/// share static state with every test: the one local player, its ZDO, MessageHud's message list and
/// the single canvas found by name. For that reason each test closes the UI and resets the race
/// both before and after its body. RecipeAfterAwake runs the ObjectDB Awake path again to rebuild
/// the altar's build requirements from a recipe string.
/// </summary>
public class AltarTests
{
    static Player Bjorn => World.Bjorn;
    static ZDO Zdo => Bjorn.GetComponent<ZNetView>().GetZDO();
    /// <summary>
    /// Reads the race key straight from the networked ZDO, so it shows what was stored rather than
    /// what is drawn on the model.
    /// </summary>
    static string Race => Zdo.GetString("ValheimRace");
    /// <summary>
    /// LINQ Last throws on an empty list, so a test may use this only after something has posted a
    /// HUD message.
    /// </summary>
    static string LastHud => MessageHud.s_messages.Last();

    // The placed altar, as the game instantiates the ZNetScene prefab; Bjorn with no race, empty bags.
    static RaceAltar Fresh()
    {
        World.Ensure();
        // devcommands flips the cheat flag, so it runs only while cheats are off; racareset below
        // is refused without cheats.
        if (!Terminal.m_cheat) World.Run("devcommands");
        // Closes a panel that an earlier failed test may have left open, so Find and Texts see
        // only this test's canvas.
        RaceAltarUI.Close();
        Clear();
        World.Run("racareset me");
        // Instantiating the registered scene prefab runs the altar's Awake as a placed piece
        // would, rather than using the prefab asset itself.
        return Object.Instantiate(ZNetScene.instance.GetPrefab("altar_racas")).GetComponent<RaceAltar>();
    }

    static void Done(RaceAltar altar)
    {
        // Mirrors Fresh in reverse: close the UI, empty the bag and drop the race, then destroy
        // the altar, which Unity removes at the end of the frame.
        RaceAltarUI.Close();
        Clear();
        World.Run("racareset me");
        Object.Destroy(altar.gameObject);
    }

    static void Clear()
    {
        Inventory inv = Bjorn.GetInventory();
        // ToList takes a snapshot, so removing stacks does not change the sequence being
        // enumerated; each stack is removed with its full m_stack.
        foreach (var item in inv.GetAllItems().ToList()) inv.RemoveItem(item, item.m_stack);
    }

    static void Give(string item, int amount) => Bjorn.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab(item), amount);
    /// <summary>
    /// Sums m_stack over every stack whose drop prefab has this name, so coins split over several
    /// stacks still count, for example 20 plus 40 gives 60.
    /// </summary>
    static int Count(string item) => Bjorn.GetInventory().GetAllItems().Where(i => i.m_dropPrefab.name == item).Sum(i => i.m_stack);
    static GameObject Canvas => GameObject.Find("ValheimRaceAltarCanvas");
    /// <summary>
    /// GetComponentsInChildren skips inactive objects by default, so hidden panels add no text
    /// here.
    /// </summary>
    static string[] Texts() => Canvas.GetComponentsInChildren<Text>().Select(t => t.text).ToArray();
    /// <summary>
    /// Matches by substring, so a label such as "&lt;b&gt;Orcs&lt;/b&gt;" finds the race button
    /// even though its text also holds the tooltip. LastOrDefault prefers the most recently built
    /// button when an older panel still holds the same label, and it returns null when nothing
    /// matches.
    /// </summary>
    static Button Find(string label) => Canvas.GetComponentsInChildren<Button>().LastOrDefault(b => b.GetComponentInChildren<Text>().text.Contains(label));

    static void Click(string label)
    {
        Button b = Find(label);
        Assert.True(b != null, "no button " + label);
        // Calls the button's click handling directly, with no pointer event.
        b.OnPointerClick(null);
    }

    static Piece.Requirement[] RecipeAfterAwake(string recipe)
    {
        // The recipe string is read from this config entry when ObjectDB's Awake runs below.
        ValheimRacesPlugin.AltarRecipe.Value = recipe;
        GameObject go = new GameObject("_ObjectDB2");
        // The object stays inactive while the component is added, so Awake waits until m_items has
        // been filled with the current item list.
        go.SetActive(false);
        go.AddComponent<ObjectDB>().m_items.AddRange(ObjectDB.instance.m_items);
        ObjectDB old = ObjectDB.instance;
        // Activating runs ObjectDB.Awake with the plugin's patches, which rebuild the altar
        // piece's requirements from the recipe just set.
        go.SetActive(true);
        // The activation made the copy the current ObjectDB, so the original is put back before
        // the copy is destroyed.
        ObjectDB.instance = old;
        Object.Destroy(go);
        return ZNetScene.instance.GetPrefab("altar_racas").GetComponent<Piece>().m_resources;
    }

    /// <summary>
    /// Flattens requirements to "name:amount" joined by commas, for example Stone:5,Wood:2, so a
    /// whole recipe compares as one string.
    /// </summary>
    static string Res(Piece.Requirement[] r) => string.Join(",", r.Select(x => x.m_resItem.name + ":" + x.m_amount));

    [Fact]
    public void Build_piece_joins_the_scene_and_the_hammer_with_its_recipe()
    {
        World.Ensure();
        // Looks the prefab up by its stable hash, which checks that ZNetScene registered it under
        // that hash and not only under its name.
        GameObject altar = ZNetScene.instance.GetPrefab("altar_racas".GetStableHashCode());
        Assert.NotNull(altar);
        Assert.Contains(altar, ZNetScene.instance.m_prefabs);
        Assert.Contains(altar, ObjectDB.instance.GetItemPrefab("Hammer").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces.m_pieces);
        Assert.NotNull(altar.GetComponent<RaceAltar>());
        Assert.NotNull(altar.GetComponent<ZNetView>());
        Piece piece = altar.GetComponent<Piece>();
        Assert.Equal("Altar das Raças", piece.m_name);
        Assert.NotNull(piece.m_icon);
        Assert.Equal(Piece.PieceCategory.Misc, piece.m_category);
        // Assert.Same requires the workbench's own CraftingStation instance, not just a station
        // with the same name.
        Assert.Same(ZNetScene.instance.GetPrefab("piece_workbench").GetComponent<CraftingStation>(), piece.m_craftingStation);
        Assert.Equal("SwordCheat:1", Res(piece.m_resources));
    }

    [Fact]
    public void Recipe_keeps_valid_items_and_falls_back_to_wood()
    {
        World.Ensure();
        string log = Path.Combine(World.Root, "BepInEx", "LogOutput.log");
        try
        {
            // Wood:10 is kept. Nope:3 is dropped and logged because no such item exists, and
            // Stone:x is dropped because its amount is not a number.
            Assert.Equal("Wood:10", Res(RecipeAfterAwake("Wood:10,Nope:3,Stone:x")));
            Assert.Contains("Item 'Nope' da receita do altar não encontrado", File.ReadAllText(log));
            // Spaces around the name and the amount are trimmed and input order is kept. Wood:0,
            // ":4" (no name) and "Coins" (no amount) are all dropped, which leaves Stone:5,Wood:2.
            Assert.Equal("Stone:5,Wood:2", Res(RecipeAfterAwake(" Stone : 5 ,Wood:2,Wood:0,:4,Coins")));
            // An empty string, or one where every entry fails as in the next line (unknown item,
            // negative amount), falls back to Wood:10.
            Assert.Equal("Wood:10", Res(RecipeAfterAwake("")));
            Assert.Equal("Wood:10", Res(RecipeAfterAwake("Nope:1,Stone:-2")));
        }
        finally { RecipeAfterAwake((string)ValheimRacesPlugin.AltarRecipe.DefaultValue); }
        // Rebuilding with the default value, done in the finally block, must give back the recipe
        // the build test expects.
        Assert.Equal("SwordCheat:1", Res(ZNetScene.instance.GetPrefab("altar_racas").GetComponent<Piece>().m_resources));
    }

    [Fact]
    public void Choose_opens_the_race_list_and_confirming_applies_and_locks()
    {
        RaceAltar altar = Fresh();
        GameObject cam = new GameObject("_GameCamera", typeof(GameCamera));
        PlayerController input = Bjorn.GetComponent<PlayerController>();
        try
        {
            // A player with no race chosen at the altar is offered "choose"; after confirming, the
            // hover text switches to the "change race" wording.
            Assert.Equal("Altar das Raças\n[E] Escolher raça", altar.GetHoverText());
            Assert.True(altar.Interact(Bjorn, false, false));
            Assert.NotNull(GameObject.Find("ValheimRaceAltarPanel"));
            string[] texts = Texts();
            Assert.Contains("Escolha sua raça", texts);
            string[] races = ValheimRacesPlugin.AltarRaces.Value.Split(',');
            // The default altar list holds eight race keys, and each one must get a row showing
            // its bold display name and its tooltip.
            Assert.Equal(8, races.Length);
            foreach (string race in races)
                Assert.Contains(texts, t => t.Contains("<b>" + ValheimRacesPlugin.Instance.GetRaceName(race) + "</b>") && t.Contains(ValheimRacesPlugin.GetRaceTooltipText(race)));
            // Input blocking and cursor release are applied on a frame update, so one frame runs
            // before they are checked.
            EngineHost.Frame(0.1f);
            Assert.False(input.TakeInput());
            Assert.Equal(CursorLockMode.None, Cursor.lockState);
            Assert.True(Cursor.visible);

            // Clicking a race only opens a confirmation. Cancel removes that prompt but leaves the
            // race list open.
            Click("<b>Orcs</b>");
            Assert.Contains("Tem certeza que deseja se tornar Orcs?", Texts());
            Click("Cancelar");
            Assert.DoesNotContain("Tem certeza que deseja se tornar Orcs?", Texts());
            Assert.True(RaceAltarUI.IsOpen);

            Click("<b>Orcs</b>");
            // Confirm stores the race key and the lock flag on the ZDO, posts the HUD line and
            // closes the UI. After one more frame, input is taken again and the cursor is locked
            // again.
            Click("Confirmar");
            Assert.Equal("orc", Race);
            Assert.True(Zdo.GetBool("ValheimRaceLocked"));
            Assert.True(ValheimRacesPlugin.HasChosenRaceViaAltar(Bjorn));
            Assert.Equal("Agora eu sou: Orcs!", LastHud);
            Assert.False(RaceAltarUI.IsOpen);
            EngineHost.Frame(0.1f);
            Assert.True(input.TakeInput());
            Assert.Equal(CursorLockMode.Locked, Cursor.lockState);
            Assert.Equal("Altar das Raças\n[E] Trocar de raça", altar.GetHoverText());
        }
        finally { Object.Destroy(cam); Done(altar); }
    }

    [Fact]
    public void Escape_closes_and_an_empty_list_says_no_race_is_available()
    {
        RaceAltar altar = Fresh();
        try
        {
            altar.Interact(Bjorn, false, false);
            // Escape is read on the next frame, which closes the panel and gives input back to the
            // player.
            Input.PressKey(KeyCode.Escape);
            EngineHost.Frame(0.1f);
            Assert.False(RaceAltarUI.IsOpen);
            Assert.True(Bjorn.GetComponent<PlayerController>().TakeInput());

            // With orc disabled, seven rows remain; race rows are counted by their "<size=17>"
            // prefix.
            ValheimRacesPlugin.Races["orc"].Enabled.Value = false;
            altar.Interact(Bjorn, false, false);
            Assert.Equal(7, Texts().Count(t => t.StartsWith("<size=17>")));
            Assert.DoesNotContain(Texts(), t => t.Contains("<b>Orcs</b>"));
            RaceAltarUI.Close();

            // Orc is disabled, and the other entries (an unknown key and an empty one after the
            // trailing comma) yield no row, so the panel shows the "no race available" text and
            // only a close button.
            ValheimRacesPlugin.AltarRaces.Value = "orc, aesirr ,";
            altar.Interact(Bjorn, false, false);
            Assert.Contains(Texts(), t => t.StartsWith("Nenhuma raça disponível."));
            Assert.DoesNotContain(Texts(), t => t.StartsWith("<size=17>"));
            Click("Fechar");
            Assert.False(RaceAltarUI.IsOpen);
        }
        finally
        {
            // Config entries are shared with the other tests, so both are restored even when an
            // assert fails.
            ValheimRacesPlugin.Races["orc"].Enabled.Value = true;
            ValheimRacesPlugin.AltarRaces.Value = (string)ValheimRacesPlugin.AltarRaces.DefaultValue;
            Done(altar);
        }
    }

    [Fact]
    public void Switch_costs_fifty_coins_taken_across_stacks()
    {
        RaceAltar altar = Fresh();
        try
        {
            // Sets the race directly, as a finished altar choice, so Interact opens the switch
            // panel instead of the race list.
            ValheimRacesPlugin.ChooseRaceFromAltar("orc");
            Give("Coins", 20);
            Assert.True(altar.Interact(Bjorn, false, false));
            Assert.Contains("Você já escolheu sua raça", Texts());
            // With 20 coins the switch is refused with a HUD message and the switch panel stays
            // open.
            Click("Trocar (50 Coins)");
            Assert.Equal("Você precisa de 50x Coins pra trocar de raça.", LastHud);
            Assert.NotNull(GameObject.Find("ValheimRaceAltarSwitchPanel"));

            // Coins now total 60. The wood checks that only the named cost item is taken.
            Give("Coins", 40);
            Give("Wood", 5);
            Click("Trocar (50 Coins)");
            Assert.NotNull(GameObject.Find("ValheimRaceAltarPanel"));
            Assert.NotNull(Find("Voltar"));
            Click("<b>Dvergar</b>");
            Click("Confirmar");
            // Confirming takes 50 of the 60 coins, leaving 10, and clears the pending-switch flag.
            Assert.Equal(10, Count("Coins"));
            Assert.Equal(5, Count("Wood"));
            Assert.Equal("anao", Race);
            Assert.Equal("Agora eu sou: Dvergar!", LastHud);
            Assert.False(ValheimRacesPlugin.HasPendingAltarSwitch(Bjorn));
        }
        finally { Done(altar); }
    }

    [Fact]
    public void Champion_takes_three_trophies_and_a_race_change_clears_it()
    {
        RaceAltar altar = Fresh();
        try
        {
            ValheimRacesPlugin.ChooseRaceFromAltar("anao");
            // One trophy is too few. The champion panel still opens, but the confirm below is
            // refused and no devotion is stored.
            Give("TrophySeekerQueen", 1);
            altar.Interact(Bjorn, false, false);
            Click("Seja um Campeão");
            Assert.NotNull(GameObject.Find("ValheimRaceAltarChampionPanel"));
            Assert.Contains("ÆSIR", Texts());
            Assert.Contains("VANIR", Texts());
            Assert.NotNull(Find("SEGUIR VANIR"));
            Click("SEGUIR ÆSIR");
            Click("Confirmar");
            Assert.Equal("Você precisa de 3x TrophySeekerQueen pra se tornar um Campeão.", LastHud);
            Assert.Equal("", Zdo.GetString("ValheimRaceDevotion"));

            // Three trophies in total. Confirm stores "aesir" as the devotion, takes all three,
            // posts the HUD line and closes the UI.
            Give("TrophySeekerQueen", 2);
            Click("SEGUIR ÆSIR");
            Assert.Contains("Tem certeza que deseja seguir Æsir?", Texts());
            Click("Confirmar");
            Assert.Equal("aesir", Zdo.GetString("ValheimRaceDevotion"));
            Assert.Equal(0, Count("TrophySeekerQueen"));
            Assert.Equal("Você agora é um Campeão de Æsir!", LastHud);
            Assert.False(RaceAltarUI.IsOpen);
            EngineHost.Frame(0.1f);
            // After a frame, a Dvergar devoted to Æsir ends at scale 0.84 and at base HP plus 30.
            Assert.Equal(0.84f, Bjorn.transform.localScale.x, 3);
            Assert.Equal(Bjorn.m_baseHP + 30f, Bjorn.GetMaxHealth(), 3);

            altar.Interact(Bjorn, false, false);
            Assert.Contains("Você já escolheu sua raça", Texts());
            // Once devoted, the champion button is no longer offered.
            Assert.Null(Find("Seja um Campeão"));
            RaceAltarUI.Close();

            // Starting a switch and choosing orc clears the devotion. The 3.5 seconds let the
            // change settle before the ZDO is read.
            ValheimRacesPlugin.SwitchRaceFromAltar(Bjorn);
            ValheimRacesPlugin.ChooseRaceFromAltar("orc");
            World.Seconds(3.5f);
            Assert.Equal("orc", Race);
            Assert.Equal("", Zdo.GetString("ValheimRaceDevotion"));

            // With devotion turned off in config, the champion button stays hidden even though the
            // devotion is now empty, while the switch button remains.
            ValheimRacesPlugin.DevotionEnabled.Value = false;
            altar.Interact(Bjorn, false, false);
            Assert.NotNull(Find("Trocar (50 Coins)"));
            Assert.Null(Find("Seja um Campeão"));
        }
        finally { ValheimRacesPlugin.DevotionEnabled.Value = true; Done(altar); }
    }

    [Fact]
    public void Lock_and_pending_switch_rules()
    {
        RaceAltar altar = Fresh();
        try
        {
            Assert.False(ValheimRacesPlugin.HasChosenRaceViaAltar(Bjorn));
            Assert.False(ValheimRacesPlugin.HasPendingAltarSwitch(Bjorn));
            ValheimRacesPlugin.ChooseRaceFromAltar("orc");
            Assert.True(ValheimRacesPlugin.HasChosenRaceViaAltar(Bjorn));
            // Without a pending switch, a second choice is ignored and the race stays orc.
            ValheimRacesPlugin.ChooseRaceFromAltar("elfodaluz");
            Assert.Equal("orc", Race);

            // A pending switch: the hover and Interact offer the list again, the next choice is taken once.
            ValheimRacesPlugin.SwitchRaceFromAltar(Bjorn);
            Assert.True(ValheimRacesPlugin.HasPendingAltarSwitch(Bjorn));
            Assert.EndsWith("[E] Escolher raça", altar.GetHoverText());
            altar.Interact(Bjorn, false, false);
            Assert.NotNull(GameObject.Find("ValheimRaceAltarPanel"));
            RaceAltarUI.Close();
            // A pending switch allows exactly one choice: jotun is taken and clears the flag, and
            // the following orc is ignored.
            ValheimRacesPlugin.ChooseRaceFromAltar("jotun");
            Assert.Equal("jotun", Race);
            Assert.False(ValheimRacesPlugin.HasPendingAltarSwitch(Bjorn));
            ValheimRacesPlugin.ChooseRaceFromAltar("orc");
            Assert.Equal("jotun", Race);

            // Coins gone between opening the switch list and confirming: nothing is taken or changed.
            Give("Coins", 50);
            altar.Interact(Bjorn, false, false);
            // The switch list opens while 50 coins are present; the bag is then cut to 49 before
            // confirming, so the cost is checked again on confirm.
            Click("Trocar (50 Coins)");
            Clear();
            Give("Coins", 49);
            Click("<b>Orcs</b>");
            Click("Confirmar");
            Assert.Equal("Você precisa de 50x Coins pra trocar de raça.", LastHud);
            // The refused confirm takes no coins, keeps the race and leaves no pending switch.
            // Back then returns to the switch panel.
            Assert.Equal(49, Count("Coins"));
            Assert.Equal("jotun", Race);
            Assert.False(ValheimRacesPlugin.HasPendingAltarSwitch(Bjorn));
            Click("Voltar");
            Assert.NotNull(GameObject.Find("ValheimRaceAltarSwitchPanel"));

            // Only the local player, and not on hold.
            RaceAltarUI.Close();
            // The second argument is the hold flag; a held interaction returns false and opens
            // nothing.
            Assert.False(altar.Interact(Bjorn, true, false));
            Assert.False(RaceAltarUI.IsOpen);
        }
        finally { Done(altar); }
    }
}
