// Jobs 10 (the race's look on the player) and 13 (the race status effect).
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

public class LookTests
{
    /// <summary>
    /// Look reports only transforms with these names, so any other child of the body is ignored.
    /// </summary>
    static readonly string[] Parts = { "Ears", "OrcEars", "Horn", "OrcTuskUpper", "OrcTuskLower", "HighElfEyes", "RaceAura" };

    /// <summary>
    /// Turns cheats on so race commands work on the player. Fixing the model index at 0 makes every
    /// test start from the same body model.
    /// </summary>
    static Player Cheat()
    {
        World.Ensure();
        if (!Terminal.m_cheat) World.Run("devcommands");
        World.Bjorn.GetComponent<VisEquipment>().m_modelIndex = 0;
        return World.Bjorn;
    }

    static Transform Head(Component c) => c.GetComponentsInChildren<Transform>(true).First(t => t.name == "Head");
    static Vector3 Skin(Component c) => c.GetComponent<VisEquipment>().m_skinColor;
    /// <summary>
    /// Inactive children count too, and names are sorted before joining, so hierarchy order does
    /// not matter. A duplicate piece would show twice, e.g. "OrcEars,OrcEars".
    /// </summary>
    static string Look(Component c) => string.Join(",", c.GetComponentsInChildren<Transform>(true).Select(t => t.name).Where(Parts.Contains).OrderBy(n => n));
    /// <summary>
    /// Race effects are picked by their name prefix, so the game's own status effects never disturb
    /// the Single checks.
    /// </summary>
    static StatusEffect[] Effects(Player p) => p.GetSEMan().GetStatusEffects().Where(s => s.name.StartsWith("SE_ValheimRace_")).ToArray();
    /// <summary>
    /// Strips rich-text tags such as colour markup before text is compared line by line.
    /// </summary>
    static string Plain(string s) => Regex.Replace(s, "<[^>]+>", "");
    static void Near(Vector3 want, Vector3 got) => Assert.True(Vector3.Distance(want, got) < 0.01f, want + " != " + got);

    static Color Hex(string hex) { ColorUtility.TryParseHtmlString(hex, out Color c); return c; }

    // The race hue at the brightness of `own`, the brightness held within [min, max].
    static Vector3 Tint(Color race, Vector3 own, float min = 0.55f, float max = 1f)
    {
        // Example: own skin (0.2, 0.15, 0.1) has brightness 0.2, which is clamped up to 0.55, so a
        // dark player gets the race hue at 0.55. A white skin (brightness 1) in the range [0.48,
        // 0.58] comes out at 0.58.
        Color.RGBToHSV(race, out float h, out float s, out _);
        Color.RGBToHSV(new Color(own.x, own.y, own.z), out _, out _, out float v);
        Color c = Color.HSVToRGB(h, s, Mathf.Clamp(v, min, max));
        return new Vector3(c.r, c.g, c.b);
    }

    /// <summary>
    /// The prefab is read from a private static field, so it is the plugin's own object. Anything
    /// attached to it stays there for later tests unless it is destroyed.
    /// </summary>
    static GameObject Prefab(string field) => (GameObject)typeof(ValheimRacesPlugin).GetField(field, BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);

    // Gives the (blank) ears prefab a skinned mesh on its own skeleton, bones named as given.
    static GameObject[] SkinnedEars(params string[] bones)
    {
        GameObject ears = Prefab("ElfEarsMalePrefab"), skeleton = new GameObject("Armature"), mesh = new GameObject("EarMesh");
        skeleton.transform.SetParent(ears.transform, false);
        mesh.transform.SetParent(ears.transform, false);
        SkinnedMeshRenderer smr = mesh.AddComponent<SkinnedMeshRenderer>();
        // Each named bone becomes a child of the fake skeleton, and the first is also the root
        // bone. The rebinding checks can then tell a body bone from a prefab bone by identity.
        smr.bones = bones.Select(b => { Transform t = new GameObject(b).transform; t.SetParent(skeleton.transform, false); return t; }).ToArray();
        smr.rootBone = smr.bones[0];
        // Both objects are returned so callers can destroy them in finally. Left on the shared
        // prefab, they would appear in every later ears instance.
        return new[] { skeleton, mesh };
    }

    [Fact]
    public void Job10_the_race_look_is_put_on_changed_and_taken_off()
    {
        Player p = Cheat();
        World.Run("racareset me");
        Vector3 own = Skin(p);
        GameObject[] added = SkinnedEars("Head", "Spine2");
        try
        {
            World.Run("elfodaluz me");
            World.Seconds(1);
            Transform ears = p.transform.Find("Ears");
            SkinnedMeshRenderer smr = ears.GetComponentInChildren<SkinnedMeshRenderer>();
            // Bones are matched by name within the body: Head goes to the player's Head and Spine2
            // to Head's grandparent. With every bone resolved, the prefab's Armature is dropped.
            Assert.Same(Head(p), smr.bones[0]);
            Assert.Same(Head(p).parent.parent, smr.bones[1]);
            Assert.Same(Head(p), smr.rootBone);
            Assert.Null(ears.Find("Armature"));
            // The iris is added under the eyes after they already exist. It is still expected to
            // be recoloured after the 0.7 s wait, so the eye colour is applied again later, not
            // only at the race change.
            MeshRenderer iris = new GameObject("Iris").AddComponent<MeshRenderer>();
            iris.transform.SetParent(Head(p).Find("HighElfEyes"), false);
            iris.sharedMaterial = new Material(Shader.Find("Standard"));
            World.Seconds(0.7f);
            Assert.Equal(Hex("#f0c040"), iris.sharedMaterial.color);
            Near(Tint(Hex("#e8d0b0"), own), Skin(p));

            World.Run("orc me");
            World.Seconds(1);
            Near(new Vector3(1.1f, 1.1f, 1.1f), p.transform.localScale);
            // The light elf's Ears are gone. The orc look has only the upper tusk, placed under
            // Head, and no OrcTuskLower.
            Assert.Equal("HighElfEyes,OrcEars,OrcTuskUpper", Look(p));
            Assert.NotNull(Head(p).Find("OrcTuskUpper"));
            Near(Tint(Hex("#4a7a2e"), own), Skin(p));

            // Reset must restore the skin captured before any race, so the original colour has to
            // survive two race changes.
            World.Run("racareset me");
            Assert.Equal("", Look(p));
            Assert.Equal(Vector3.one, p.transform.localScale);
            Near(own, Skin(p));
        }
        finally { foreach (GameObject go in added) Object.DestroyImmediate(go); }
    }

    [Fact]
    public void Job13_the_race_status_effect_follows_the_race()
    {
        Player p = Cheat();
        World.Run("racareset me");
        World.Run("orc me");
        // Exactly one race effect is present, so switching races replaces the effect rather than
        // stacking a new one.
        StatusEffect se = Assert.Single(Effects(p));
        Assert.Equal("Orcs", se.m_name);
        foreach (string line in new[] { "Vida Máxima: +15", "Concussão: Resistente", "Veneno: Resistente", "Fúria de Sangue: +25% Dano abaixo de 30% Vida" })
            Assert.Contains(line, Plain(se.m_tooltip).Split('\n'));

        World.Run("elfodaluz me");
        Assert.Equal("Elfos da Luz", Assert.Single(Effects(p)).m_name);

        World.Run("aesir me");
        // Becoming champion keeps one effect but renames it. It also raises the scale from the
        // race's 1.2 to 1.26 and appends a champion block to the tooltip after a blank line.
        Assert.True(ValheimRacesPlugin.TryBecomeChampionPublic(p, "aesir"));
        se = Assert.Single(Effects(p));
        Assert.Equal("Æsir Campeão", se.m_name);
        Near(new Vector3(1.26f, 1.26f, 1.26f), p.transform.localScale);
        Assert.Contains("\n\nCampeão de Æsir\nVida Máxima: +30", Plain(se.m_tooltip));

        World.Run("racareset me");
        Assert.Empty(Effects(p));
    }

    [Fact]
    public void Scales_aura_and_helmet_follow_the_race()
    {
        Player p = Cheat();
        VisEquipment vis = p.GetComponent<VisEquipment>();
        // The aura prefab is registered under its hashed name only for this test and removed in
        // finally. Vanir's GP_TheElder is never registered, so that race gets no aura and a log
        // line instead.
        GameObject aura = EngineHost.MarkPrefab(new GameObject("GP_Eikthyr"));
        World.NamedPrefabs["GP_Eikthyr".GetStableHashCode()] = aura;
        try
        {
            World.Run("anao me");
            Near(new Vector3(0.8f, 0.8f, 0.8f), p.transform.localScale);
            World.Run("jotun me");
            Assert.Equal("HighElfEyes,Horn,OrcEars", Look(p));
            World.Run("aesir me");
            Near(new Vector3(1.2f, 1.2f, 1.2f), p.transform.localScale);
            Assert.NotNull(p.transform.Find("RaceAura").GetComponent<ValheimRacesPlugin.RaceAuraTag>());
            World.Run("vanir me");
            Assert.Null(p.transform.Find("RaceAura"));
            Assert.Contains("'GP_TheElder' (raça vanir) não encontrado", File.ReadAllText(Path.Combine(World.Root, "BepInEx", "LogOutput.log")));

            World.Run("orc me");
            // The last child of the helmet slot is the worn item. Its world scale must equal the
            // race scale (1.1 for orc).
            vis.SetHelmetItem("Wood");
            Transform helmet = vis.m_helmet.GetChild(vis.m_helmet.childCount - 1);
            Near(new Vector3(1.1f, 1.1f, 1.1f), helmet.lossyScale);
            // Forcing a wrong local scale checks that the helmet is corrected at a race change.
            // The second forced scale checks it is also corrected with no race change, after the
            // 0.7 s wait.
            helmet.localScale = new Vector3(3f, 3f, 3f);
            World.Run("anao me");
            Near(new Vector3(0.8f, 0.8f, 0.8f), helmet.lossyScale);
            helmet.localScale = new Vector3(3f, 3f, 3f);
            World.Seconds(0.7f);
            Near(new Vector3(0.8f, 0.8f, 0.8f), helmet.lossyScale);
        }
        finally
        {
            World.NamedPrefabs.Remove("GP_Eikthyr".GetStableHashCode());
            Object.DestroyImmediate(aura);
            vis.SetHelmetItem("");
        }
    }

    [Fact]
    public void Skin_colour_is_parsed_and_held_within_the_race_brightness()
    {
        Cheat();
        // A second, non-local player gives a fresh body with a chosen starting colour, and it is
        // addressed by name instead of "me".
        Player a = Host.SpawnPlayer("Asta", 40401L, false);
        ValheimRacesPlugin.RaceConfig orc = ValheimRacesPlugin.Races["orc"];
        string skin = orc.SkinColor;
        try
        {
            Vector3 dark = new Vector3(0.2f, 0.15f, 0.1f), bright = Vector3.one;
            a.GetComponent<VisEquipment>().SetSkinColor(dark);
            World.Run("elfodaluz Asta");
            Near(Tint(Hex("#e8d0b0"), dark), Skin(a));
            World.Run("elfodanoite Asta");
            // The night elf range is [0.38, 0.85], so brightness 0.2 is clamped to 0.38.
            Near(Tint(Hex("#3b4f8c"), dark, 0.38f, 0.85f), Skin(a));

            World.Run("racareset Asta");
            Near(dark, Skin(a));
            a.GetComponent<VisEquipment>().SetSkinColor(bright);
            World.Run("aesir Asta");
            Near(Tint(Hex("#5d7a94"), bright, 0.48f, 0.58f), Skin(a));

            // A colour given as three comma-separated floats: (0.2, 0.4, 0.1) has brightness 0.4
            // and saturation 0.75. Raised to the white skin's brightness 1, it becomes (0.5, 1,
            // 0.25).
            orc.SkinColor = "0.2, 0.4, 0.1";
            World.Run("orc Asta");
            Near(Tint(new Color(0.2f, 0.4f, 0.1f), bright), Skin(a));
            // "-1" means no race colour, so after the wait the skin is back to the player's own
            // white.
            orc.SkinColor = "-1";
            World.Run("orc Asta");
            World.Seconds(1);
            Near(bright, Skin(a));
        }
        finally
        {
            // Race configs are shared by all tests, so the original string is put back.
            orc.SkinColor = skin;
            Object.DestroyImmediate(a.gameObject);
        }
    }

    [Fact]
    public void The_games_own_skin_and_hair_calls_keep_the_race_colours()
    {
        Player p = Cheat();
        VisEquipment vis = p.GetComponent<VisEquipment>();
        ValheimRacesPlugin.RaceConfig orc = ValheimRacesPlugin.Races["orc"];
        World.Run("racareset me");
        Vector3 own = Skin(p), hair = vis.m_hairColor;
        try
        {
            World.Run("orc me");
            // A direct SetSkinColor call on an orc is overridden. The result is the orc tint of
            // the pre-race skin, not of the new grey.
            vis.SetSkinColor(new Vector3(0.3f, 0.3f, 0.3f));
            Near(Tint(Hex("#4a7a2e"), own), Skin(p));

            // No race command is rerun here; only time passes, yet the hair takes the new config
            // value. #102030 gives (16, 32, 48) / 255.
            orc.HairColor = "#102030";
            World.Seconds(0.7f);
            Near(new Vector3(0x10, 0x20, 0x30) / 255f, vis.m_hairColor);
            vis.SetHairColor(Vector3.one);
            Near(new Vector3(0x10, 0x20, 0x30) / 255f, vis.m_hairColor);

            World.Run("racareset me");
            Near(own, Skin(p));
        }
        finally
        {
            orc.HairColor = "-1";
            vis.SetHairColor(hair);
        }
    }

    [Fact]
    public void Ragdoll_menu_sitter_and_other_dolls_wear_the_race()
    {
        Player p = Cheat();
        // A minimal ragdoll prefab with Head and Visual children. It becomes the player's death
        // effect, so the kill below spawns it.
        GameObject ragdoll = EngineHost.MarkPrefab(new GameObject("player_ragdoll", typeof(ZNetView), typeof(Ragdoll), typeof(VisEquipment)));
        new GameObject("Head").transform.SetParent(ragdoll.transform, false);
        new GameObject("Visual").transform.SetParent(ragdoll.transform, false);
        Player a = Host.SpawnPlayer("Brynja", 40402L, false);
        a.m_deathEffects.m_effectPrefabs = new[] { new EffectList.EffectData { m_prefab = ragdoll } };
        GameObject doll = new GameObject("Doll", typeof(VisEquipment));
        new GameObject("Head").transform.SetParent(doll.transform, false);
        // The flag is set only around this copy and cleared straight after, so later spawns are
        // not affected.
        ZNetView.m_forceDisableInit = true;
        GameObject sitter = Object.Instantiate(Host.PlayerPrefab);
        ZNetView.m_forceDisableInit = false;
        var spawned = new List<GameObject> { a.gameObject, doll, sitter, ragdoll };
        try
        {
            World.Run("orc Brynja");
            // 1000 spirit damage kills the player and spawns the ragdoll from the death effects.
            a.Damage(new HitData { m_damage = new HitData.DamageTypes { m_spirit = 1000f } });
            Ragdoll dead = a.GetRagdoll();
            spawned.Add(dead.gameObject);
            // The ragdoll's network record stores the race key. The root takes the orc scale 1.1
            // while Visual stays at 1, so the scale is not applied twice.
            Assert.Equal("orc", dead.GetComponent<ZNetView>().GetZDO().GetString("ValheimRagdollRace"));
            Near(new Vector3(1.1f, 1.1f, 1.1f), dead.transform.localScale);
            Near(Vector3.one, dead.transform.Find("Visual").localScale);
            Assert.Equal("HighElfEyes,OrcEars,OrcTuskUpper", Look(dead));

            // A ragdoll created from a stored record with race jotun gets the jotun look on
            // creation, with no death involved.
            ZDO zdo = ZDOMan.instance.CreateNewZDO("player_ragdoll".GetStableHashCode());
            zdo.Set("ValheimRagdollRace", "jotun");
            ZNetView.m_initZDO = zdo;
            GameObject woken = Object.Instantiate(ragdoll);
            spawned.Add(woken);
            Assert.Equal("HighElfEyes,Horn,OrcEars", Look(woken.transform));

            // The sitter follows the race saved for its profile name (anao, scale 0.8) even though
            // the player switches to jotun. The plain doll, which has only VisEquipment and a
            // Head, takes the jotun look.
            ValheimRacesPlugin.SaveGlobalRaceForCharacterCreation("Sigrun", "anao");
            sitter.name = "ValheimMenu_Sitter_Sigrun";
            new PlayerProfile("Sigrun").LoadPlayerData(sitter.GetComponent<Player>());
            World.Run("jotun me");
            World.Seconds(1);
            Near(new Vector3(0.8f, 0.8f, 0.8f), sitter.transform.localScale);
            Assert.Equal("HighElfEyes,OrcEars", Look(sitter.transform));
            // With a white base, brightness 1 lies inside the default [0.55, 1] range and stays 1.
            Near(Tint(Hex("#4f8f72"), Vector3.one), Skin(sitter.transform));
            Assert.Equal("HighElfEyes,Horn,OrcEars", Look(doll.transform));
        }
        finally { foreach (GameObject go in spawned) Object.DestroyImmediate(go); }
    }

    [Fact]
    public void A_race_change_removes_the_old_look_and_rebinds_bones_by_name()
    {
        Player p = Cheat();
        GameObject aura = EngineHost.MarkPrefab(new GameObject("GP_Eikthyr"));
        World.NamedPrefabs["GP_Eikthyr".GetStableHashCode()] = aura;
        // Here the second bone is Tail, which the body lacks. It must keep pointing at the
        // prefab's own Armature/Tail, so the skeleton stays.
        GameObject[] added = SkinnedEars("Head", "Tail");
        World.Run("racareset me");
        Vector3 own = Skin(p);
        try
        {
            World.Run("jotun me");
            World.Run("aesir me");
            World.Seconds(1);
            // Going from jotun to aesir leaves no Horn or OrcEars behind, and the aura is added.
            Assert.Equal("HighElfEyes,RaceAura", Look(p));
            Near(Tint(Hex("#5d7a94"), own, 0.48f, 0.58f), Skin(p));
            World.Run("orc me");
            World.Seconds(1);
            Assert.Equal("HighElfEyes,OrcEars,OrcTuskUpper", Look(p));
            Near(Tint(Hex("#4a7a2e"), own), Skin(p));

            World.Run("aesir me");
            World.Run("R3T8Y1U6I4O9");
            World.Seconds(1);
            Assert.Equal("Ears,HighElfEyes", Look(p));
            Near(Tint(Hex("#e8d0b0"), own), Skin(p));
            Transform ears = p.transform.Find("Ears");
            SkinnedMeshRenderer smr = ears.GetComponentInChildren<SkinnedMeshRenderer>();
            Assert.Same(Head(p), smr.bones[0]);
            Assert.Same(ears.Find("Armature/Tail"), smr.bones[1]);
            // FindRealBone resolves a name inside the player hierarchy (Neck is Head's parent) and
            // returns null for a name that is absent.
            Assert.Same(Head(p).parent, SkinnedAccessoryAttacher.FindRealBone(p.transform, "Neck"));
            Assert.Null(SkinnedAccessoryAttacher.FindRealBone(p.transform, "Tail"));
        }
        finally
        {
            World.NamedPrefabs.Remove("GP_Eikthyr".GetStableHashCode());
            foreach (GameObject go in added.Append(aura)) Object.DestroyImmediate(go);
        }
    }

    [Fact]
    public void Tooltips_list_what_differs_from_a_human_and_the_abilities()
    {
        Cheat();
        string Tip(string race) => Plain(ValheimRacesPlugin.GetRaceTooltipText(race));
        // A race with no stat differences shows a fixed no-bonus line, followed by its ability
        // line.
        Assert.Equal("Sem bônus de atributos.\nSegundo Fôlego: Recupera Vida/Stamina 1x a cada 300s abaixo de 20% Vida", Tip("humano"));
        Assert.Equal("Eitr Máximo: +30\nRegeneração de Eitr: +30%\nDano Fogo: +15%\nDano Gelo: +15%\nDano Espírito: +15%\nVeneno: Resistente\nEspírito: Resistente\nAura de Cura: +6 Vida a cada 2s parado", Tip("vanir"));
        Assert.Equal("Dano Recebido: -5%\nRoubo de Vida: 8%\nVeneno: Resistente\nToque Espiritual: +6 Dano de Espírito em Todo Golpe de Ataque Acertado", Tip("cavaleirovalhalla"));
        Assert.Contains("Frio Ambiente: Não Congela\nGelo: Muito Resistente\nFogo: Fraco\nSopro Glacial: Ao Bloquear um Golpe, Causa +2 Dano de Gelo", Tip("jotun"));
        Assert.Contains("Fogo: Resistente\nGelo: Fraco\nToque Flamejante: +5 Dano de Fogo", Tip("efrit"));

        // Switching a race's attributes off replaces its stat lines with the no-bonus line but
        // keeps the ability line. It is restored in finally because the config entry is shared.
        var orc = ValheimRacesPlugin.Races["orc"].UseModAttributes;
        orc.Value = false;
        try { Assert.Equal("Sem bônus de atributos.\nFúria de Sangue: +25% Dano abaixo de 30% Vida", Tip("orc")); }
        finally { orc.Value = true; }
    }
}
