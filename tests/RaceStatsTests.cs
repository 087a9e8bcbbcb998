// Jobs 11 (race stats) and 12 (racial abilities): the race set by console command, then the game's own methods.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;
using Cfg = ValheimRacesPlugin.RaceConfig;

public class RaceStatsTests
{
    /// <summary>
    /// The shared player, reused by every test here.
    /// </summary>
    static Player Bjorn => World.Bjorn;
    /// <summary>
    /// Every mob made by Mob is recorded so that Sturdy can destroy them all at the end of each
    /// test.
    /// </summary>
    static readonly List<Character> Mobs = new List<Character>();

    static void Become(string race)
    {
        World.Ensure();
        if (!Terminal.m_cheat) World.Run("devcommands");
        Bjorn.SetMaxHealth(Bjorn.m_baseHP);
        Bjorn.SetHealth(Bjorn.GetMaxHealth());
        // Max health is reset to base and health filled before the command, so each race starts
        // from known vitals. The assertion makes a refused command fail at once.
        Assert.Contains("Bjorn agora é ", string.Join("|", World.Run(race + " me")));
        World.Seconds(1.1f);  // the vitals are filled once the new maxima apply
    }

    static Cfg Race(string race) { World.Ensure(); return ValheimRacesPlugin.Races[race]; }

    // A creature of the world (not a player) standing at the player's side.
    static Character Mob(float health = 1000f)
    {
        // A bare creature with AI and 1000 health by default, placed 2 units along x so it is
        // within reach of short-range abilities.
        Character c = new GameObject("Greyling", typeof(ZNetView), typeof(Character), typeof(BaseAI)).GetComponent<Character>();
        c.transform.position = Bjorn.transform.position + new Vector3(2f, 0f, 0f);
        c.m_health = c.m_maxHealth = health;
        Mobs.Add(c);
        return c;
    }

    static HitData Hit(Character from, float slash = 0f, float fire = 0f, float plain = 0f)
    {
        // Push force starts at 10 so that race changes to it show: 13 for an Aesir backstab, 0
        // against a dwarf.
        HitData hit = new HitData { m_pushForce = 10f };
        hit.m_damage.m_slash = slash; hit.m_damage.m_fire = fire; hit.m_damage.m_damage = plain;
        hit.SetAttacker(from);
        return hit;
    }

    // Damage a hit does to the target, as its health shows.
    static float Taken(Character target, HitData hit)
    {
        float before = target.GetHealth();
        target.Damage(hit);
        return before - target.GetHealth();
    }

    // Runs the body with Bjorn strong enough to take hits, then puts him back as a full human.
    static void Sturdy(Action body, Action restore = null)
    {
        World.Ensure();
        float baseHP = Bjorn.m_baseHP;
        Vector3 pos = Bjorn.transform.position;
        Bjorn.m_blocking = Bjorn.m_crouching = EnvMan.s_isNight = false; Bjorn.m_onGround = true;
        // 500 health means 100-point hits never kill, and 100 health is exactly 20 %.
        Bjorn.m_baseHP = 500f;
        Bjorn.SetMaxHealth(500f);
        Bjorn.SetHealth(500f);
        try { body(); }
        finally
        {
            // The restore callback runs first, so config it resets is back before
            // Become("humano"). That final Become leaves a full-health human for the next test.
            restore?.Invoke();
            Bjorn.m_baseHP = baseHP;
            Bjorn.m_blocking = Bjorn.m_crouching = EnvMan.s_isNight = false; Bjorn.m_onGround = true;
            Bjorn.transform.position = pos;
            Become("humano");
            Bjorn.SetHealth(Bjorn.GetMaxHealth());
            foreach (Character c in Mobs) UnityEngine.Object.Destroy(c.gameObject);
            Mobs.Clear();
            World.Seconds(0.1f);
        }
    }

    [Fact]
    public void Job11_race_stats_change_the_games_numbers()
    {
        Sturdy(() =>
        {
            Become("orc");
            Bjorn.SetMaxHealth(25f);
            // For an orc, a base of 25 plus the race's +15 gives 40. For Aesir it gives 55 (+30),
            // and a 100 slash hit deals 120 (+20 %).
            Assert.Equal(40f, Bjorn.GetMaxHealth());
            Assert.Equal(HitData.DamageModifier.Resistant, Bjorn.GetDamageModifier(HitData.DamageType.Blunt));
            Become("aesir");
            Bjorn.SetMaxHealth(25f);
            Assert.Equal(55f, Bjorn.GetMaxHealth());
            Assert.Equal(120f, Taken(Mob(), Hit(Bjorn, slash: 100f)), 3);
            Become("humano");
            Bjorn.SetMaxHealth(25f);
            Assert.Equal(25f, Bjorn.GetMaxHealth());
            Become("vanir");
            // Even when set to 0, max eitr reports 30 for Vanir.
            Bjorn.SetMaxEitr(0f);
            Assert.Equal(30f, Bjorn.GetMaxEitr());
            Bjorn.AddEitr(30f);
            Bjorn.UseEitr(10f);
            // The expected 21.5 differs from the 30 − 10 = 20 that a plain spend would leave.
            Assert.Equal(21.5f, Bjorn.GetEitr(), 3);

            Become("elfodaluz");
            Assert.Equal(1.15f, Bjorn.GetJogSpeedFactor(), 3);
            Assert.Equal(1.15f, Bjorn.GetRunSpeedFactor(), 3);
            Become("jotun");
            Assert.Equal(0.8f, Bjorn.GetJogSpeedFactor(), 3);
            // Turning the jotun attributes off takes effect at once: run speed is back to 1
            // without a new race command.
            Race("jotun").UseModAttributes.Value = false;
            Assert.Equal(1f, Bjorn.GetRunSpeedFactor(), 3);
        }, () => Race("jotun").UseModAttributes.Value = true);
    }

    [Fact]
    public void Damage_done_and_taken_follow_attacker_defender_and_champion()
    {
        Sturdy(() =>
        {
            Become("cavaleirovalhalla");
            Character mob = Mob();
            Bjorn.SetHealth(100f);
            // The Valhalla knight takes 95 of 100 (−5 %). It deals 100 slash plus 6 spirit (106)
            // and heals 8 % of that, ending at 100 + 8.48 = 108.48.
            Assert.Equal(95f, Taken(Bjorn, Hit(mob, slash: 100f)), 3);
            Bjorn.SetHealth(100f);
            Assert.Equal(106f, Taken(mob, Hit(Bjorn, slash: 100f)), 3); // +6 spirit
            Assert.Equal(100f + 106f * 0.08f, Bjorn.GetHealth(), 3);     // lifesteal 8 %

            Become("efrit");
            HitData efritHit = Hit(Bjorn, slash: 100f);
            Assert.Equal(105f, Taken(mob, efritHit), 3);
            // The extra fire is written into the caller's HitData, which shows 5 fire afterwards.
            Assert.Equal(5f, efritHit.m_damage.m_fire, 3);

            Become("orc");
            Bjorn.SetHealth(Bjorn.GetMaxHealth() * 0.31f);
            // At 31 % of max health the hit deals 100, and at exactly 30 % it deals 125, so the
            // blood-rage threshold includes 30 %.
            Assert.Equal(100f, Taken(mob, Hit(Bjorn, slash: 100f)), 3);
            Bjorn.SetHealth(Bjorn.GetMaxHealth() * 0.3f);
            Assert.Equal(125f, Taken(mob, Hit(Bjorn, slash: 100f)), 3);

            Become("vanir");
            // For Vanir, the fire part gets +15 % (115) while the slash stays 100.
            Assert.Equal(100f + 115f, Taken(mob, Hit(Bjorn, slash: 100f, fire: 100f)), 3);

            Become("aesir");
            HitData back = Hit(Bjorn, slash: 100f);
            back.m_backstabBonus = 3f;
            // The backstab deals 120 × 1.15 = 138, and push 10 becomes 13.
            Assert.Equal(120f * 1.15f, Taken(mob, back), 3);
            Assert.Equal(13f, back.m_pushForce, 3);
            Character weak = Mob(50f);
            Bjorn.SetHealth(100f);
            Taken(weak, Hit(Bjorn, slash: 100f));
            Assert.True(weak.IsDead());
            // A kill heals 15, from 100 to 115. Hitting the dead mob again kills nothing and heals
            // nothing.
            Assert.Equal(115f, Bjorn.GetHealth(), 3);
            Taken(weak, Hit(Bjorn, slash: 100f));
            Assert.Equal(115f, Bjorn.GetHealth(), 3); // no kill, no heal

            // an orc champion of the Aesir: the god's bonuses on top of the race
            Become("orc");
            Assert.True(ValheimRacesPlugin.TryBecomeChampionPublic(Bjorn, "aesir"));
            Bjorn.SetMaxHealth(25f);
            // Orc plus Aesir champion gives 25 + 15 + 30 = 70 max health. The champion also brings
            // Aesir's +20 % damage and lightning resistance.
            Assert.Equal(70f, Bjorn.GetMaxHealth());
            Assert.Equal(120f, Taken(mob, Hit(Bjorn, slash: 100f)), 3);
            Assert.Equal(HitData.DamageModifier.Resistant, Bjorn.GetDamageModifier(HitData.DamageType.Lightning));
        });
    }

    [Fact]
    public void Resistances_costs_heat_skills_regen_and_the_attribute_switch()
    {
        Sturdy(() =>
        {
            Become("anao");
            Assert.Equal(HitData.DamageModifier.VeryResistant, Bjorn.GetDamageModifier(HitData.DamageType.Blunt));
            Become("elfodaluz");
            Assert.Equal(HitData.DamageModifier.Normal, Bjorn.GetDamageModifier(HitData.DamageType.Poison));
            Become("jotun");
            Assert.True(Bjorn.GetEquipmentHeatResistanceModifier() >= 1f);
            // The game's modifier and the race's are combined, and the stronger one wins. The
            // game's Immune frost beats the race's, and the race's Weak fire beats VeryWeak. Both
            // are cleared in finally.
            Bjorn.m_damageModifiers.m_frost = HitData.DamageModifier.Immune;  // the game's own is stronger
            Bjorn.m_damageModifiers.m_fire = HitData.DamageModifier.VeryWeak; // the race's Weak is stronger
            try
            {
                Assert.Equal(HitData.DamageModifier.Immune, Bjorn.GetDamageModifier(HitData.DamageType.Frost));
                Assert.Equal(HitData.DamageModifier.Weak, Bjorn.GetDamageModifier(HitData.DamageType.Fire));
            }
            finally { Bjorn.m_damageModifiers = default(HitData.DamageModifiers); }

            Become("vanir");
            Bjorn.m_eitr = 0f;
            Bjorn.AddEitr(10f);
            // With +30 % eitr regeneration, adding 10 gives 13.
            Assert.Equal(13f, Bjorn.GetEitr(), 3);

            Become("orc");
            float full = Bjorn.GetMaxHealth();
            Bjorn.SetHealth(full - 10f);
            World.Seconds(0.7f);
            // The orc's +15 is refilled over time only when no more than that is missing. With 20
            // missing, health stays where it is.
            Assert.Equal(full - 10f + 0.3f, Bjorn.GetHealth(), 3); // the +15 refills in 30 s
            Bjorn.SetHealth(full - 20f);
            World.Seconds(0.7f);
            Assert.Equal(full - 20f, Bjorn.GetHealth());           // more than the bonus is missing
            Bjorn.SetHealth(full);
            Race("orc").UseModAttributes.Value = false;
            try
            {
                Bjorn.SetMaxHealth(25f);
                Assert.Equal(25f, Bjorn.GetMaxHealth());
                Assert.Equal(HitData.DamageModifier.Normal, Bjorn.GetDamageModifier(HitData.DamageType.Blunt));
            }
            finally { Race("orc").UseModAttributes.Value = true; }

            Cfg human = Race("humano");
            Become("humano");
            // XP multiplier 1.5: raising Swords by 1 adds 1.5 levels. With no resource cost, eitr
            // use succeeds at 0 eitr and stamina is not spent.
            human.XpGainMultiplier = 1.5f; human.NoResourceCost = true;
            try
            {
                Skills skills = Bjorn.GetComponent<Skills>();
                float level = skills.GetSkillLevel(Skills.SkillType.Swords);
                skills.RaiseSkill(Skills.SkillType.Swords, 1f);
                Assert.Equal(level + 1.5f, skills.GetSkillLevel(Skills.SkillType.Swords), 3);
                Bjorn.m_eitr = 0f;
                Assert.True(Bjorn.TryUseEitr(10f));
                float stamina = Bjorn.GetStamina();
                Bjorn.UseStamina(10f);
                Assert.Equal(stamina, Bjorn.GetStamina());
            }
            finally { human.XpGainMultiplier = 1f; human.NoResourceCost = false; }
        });
    }

    [Fact]
    public void Config_strings_skip_bad_pieces()
    {
        Cfg orc = Race("orc");
        // The originals are kept because these strings are set on the shared config and restored
        // in finally.
        string res = orc.Resistances, types = orc.AttackDamageTypeMultipliers, skills = orc.SkillDamageMultipliers, biomes = orc.BiomeHealthShifts;
        Sturdy(() =>
        {
            Become("orc");
            // Only "Frost : Immune" is valid, with its spaces trimmed, and every other piece is
            // skipped. Blunt also drops to Normal, so the string replaces the orc's default
            // resistances instead of adding to them.
            orc.Resistances = " Frost : Immune ,bad,:Weak,Fire:,5:Immune,Spirit:Sturdy,Lightning:Resistant:x,Pierce:2";
            orc.AttackDamageTypeMultipliers = "Fire:1.5,Frost:abc,Nope:2,Spirit";
            orc.SkillDamageMultipliers = "Swords:2,Bows:x";
            orc.BiomeHealthShifts = "Mountain:-10,Meadows:5.5,Swamp:bad,Nowhere:3";
            try
            {
                Assert.Equal(HitData.DamageModifier.Immune, Bjorn.GetDamageModifier(HitData.DamageType.Frost));
                foreach (var t in new[] { HitData.DamageType.Fire, HitData.DamageType.Spirit, HitData.DamageType.Lightning, HitData.DamageType.Pierce, HitData.DamageType.Blunt })
                    Assert.Equal(HitData.DamageModifier.Normal, Bjorn.GetDamageModifier(t));
                Character mob = Mob();
                HitData hit = Hit(Bjorn, fire: 10f);
                hit.m_damage.m_frost = 10f; hit.m_damage.m_spirit = 10f;
                // Fire ×1.5 gives 15, plus 10 frost and 10 spirit, for 35.
                Assert.Equal(35f, Taken(mob, hit), 3);
                hit = Hit(Bjorn, slash: 10f);
                hit.m_skill = Skills.SkillType.Swords;
                // Swords ×2 doubles the 10 slash to 20. Bows:x is skipped, so a bow hit stays at
                // 10.
                Assert.Equal(20f, Taken(mob, hit), 3);
                hit = Hit(Bjorn, slash: 10f);
                hit.m_skill = Skills.SkillType.Bows;
                Assert.Equal(10f, Taken(mob, hit), 3);
                // Orc max health is 25 + 15 = 40. Meadows +5.5 gives 45.5, Mountain −10 gives 30,
                // and Swamp is skipped, leaving 40.
                var shifts = new[] { (Heightmap.Biome.Meadows, 45.5f), (Heightmap.Biome.Mountain, 30f), (Heightmap.Biome.Swamp, 40f) };
                foreach (var (biome, max) in shifts)
                {
                    Bjorn.m_currentBiome = biome;
                    Bjorn.SetMaxHealth(25f);
                    Assert.Equal(max, Bjorn.GetMaxHealth(), 3);
                }
            }
            finally
            {
                orc.Resistances = res; orc.AttackDamageTypeMultipliers = types; orc.SkillDamageMultipliers = skills; orc.BiomeHealthShifts = biomes;
                Bjorn.m_currentBiome = Heightmap.Biome.Meadows;
            }
        });
    }

    [Fact]
    public void Job12_racial_abilities()
    {
        Sturdy(() =>
        {
            Become("humano");
            // 100 of 500 is exactly 20 %, which triggers second wind: +30 health and 30 stamina.
            Bjorn.SetHealth(100f);  // 20 %
            Bjorn.m_stamina = 0f;
            World.Seconds(0.7f);
            Assert.Equal(130f, Bjorn.GetHealth(), 3);
            Assert.Equal(30f, Bjorn.GetStamina(), 3);

            Become("elfodaluz");
            // One move before the race change. After that the player stands still, and 5.4 s is
            // expected to heal 5.
            Bjorn.transform.position += new Vector3(1f, 0f, 0f);  // standing still from now on
            Bjorn.SetHealth(100f);
            World.Seconds(5.4f);
            Assert.Equal(105f, Bjorn.GetHealth(), 3);

            Become("elfodanoite");
            BaseAI ai = Mob().GetComponent<BaseAI>();
            EnvMan.s_isNight = true;
            Bjorn.m_crouching = true;
            // Crouching at night hides the night elf from all three senses of the AI.
            Assert.False(ai.CanSenseTarget(Bjorn) || ai.CanSeeTarget(Bjorn) || ai.CanHearTarget(Bjorn));

            Become("jotun");
            Character mob = Mob();
            Bjorn.m_blocking = true;
            Bjorn.Damage(Hit(mob, slash: 50f));
            // Blocking as jotun deals 2 frost to the attacker (1000 to 998) and slows it to 0.65.
            Assert.Equal(998f, mob.GetHealth(), 3);
            Assert.Equal(0.65f, mob.GetJogSpeedFactor(), 3);
            Assert.Equal(0.65f, mob.GetRunSpeedFactor(), 3);
            Player elf = Host.SpawnPlayer("Sigrid", 30305L, false);
            World.Run("elfodaluz Sigrid");
            Bjorn.Damage(Hit(elf, slash: 50f));
            // The light elf's run speed is its race factor 1.15 times the chill 0.65.
            Assert.Equal(1.15f * 0.65f, elf.GetRunSpeedFactor(), 3); // the chill on top of the race speed
            UnityEngine.Object.Destroy(elf.gameObject);

            Become("anao");
            HitData hit = Hit(mob, plain: 100f);
            Bjorn.Damage(hit);
            // Against 100 plain damage, the block takes 10 and iron stance takes 30 % of the
            // remaining 90, leaving 63. Push is cleared.
            Assert.Equal(90f * 0.7f, hit.GetTotalDamage(), 3); // the block takes 10, iron stance 30 % of the rest
            Assert.Equal(0f, hit.m_pushForce);
        });
    }

    [Fact]
    public void Ability_gates_cooldowns_tremor_evolution_and_the_master_switch()
    {
        Cfg jotun = Race("jotun"), human = Race("humano");
        Sturdy(() =>
        {
            // second wind once, then not again for 300 s
            Become("humano");
            Bjorn.SetHealth(100f);
            World.Seconds(0.7f);
            Bjorn.SetHealth(100f);
            // 480 frames of 0.6 s make 288 s, still inside the 300 s cooldown. 25 more frames
            // reach 303 s, and second wind fires again.
            EngineHost.Frames(480, 0.6f);
            Assert.Equal(100f, Bjorn.GetHealth());
            EngineHost.Frames(25, 0.6f);
            Assert.Equal(130f, Bjorn.GetHealth(), 3);

            // still-heal: the light elf only by day (and only standing still), the Vanir also by night
            Become("elfodaluz");
            EnvMan.s_isNight = true;
            Bjorn.SetHealth(100f);
            World.Seconds(6f);
            Assert.Equal(100f, Bjorn.GetHealth());
            EnvMan.s_isNight = false;
            // Ten steps of 0.5 over 6 s in daylight: moving blocks the light elf's still-heal.
            for (int i = 0; i < 10; i++) { Bjorn.transform.position += new Vector3(0.5f, 0f, 0f); World.Seconds(0.6f); }
            Assert.Equal(100f, Bjorn.GetHealth());
            Become("vanir");
            EnvMan.s_isNight = true;
            Bjorn.SetHealth(100f);
            World.Seconds(4.2f);
            Assert.Equal(106f, Bjorn.GetHealth(), 3);

            // crouch stealth only at night and only crouching
            Become("elfodanoite");
            BaseAI ai = Mob().GetComponent<BaseAI>();
            Bjorn.m_crouching = false;
            Assert.True(ai.CanSenseTarget(Bjorn) && ai.CanSeeTarget(Bjorn));
            Bjorn.m_crouching = true;
            EnvMan.s_isNight = false;
            // Crouching in daylight still lets the AI sense, see and hear.
            Assert.True(ai.CanSenseTarget(Bjorn) && ai.CanSeeTarget(Bjorn) && ai.CanHearTarget(Bjorn));

            // the jotun's chill wears off after 2 s; a tremor when the config enables it
            Become("jotun");
            Character near = Mob(), far = Mob();
            far.transform.position += new Vector3(10f, 0f, 0f);
            Bjorn.m_blocking = true;
            Bjorn.Damage(Hit(near, slash: 50f));
            World.Seconds(2.1f);
            // The chill has worn off after 2.1 s.
            Assert.Equal(1f, near.GetRunSpeedFactor(), 3);
            Bjorn.m_blocking = false;
            jotun.TremorEnabled = true; jotun.TremorFireDamage = 10f;
            Bjorn.m_onGround = false; World.Seconds(0.3f); Bjorn.m_onGround = true; World.Seconds(0.2f);
            // 0.3 s in the air is too short for a tremor. A 1 s jump then deals the configured 10
            // fire to the near mob (998 to 988) but not to the mob 12 units away.
            Assert.Equal(998f, near.GetHealth(), 3); // too short in the air
            Bjorn.m_onGround = false; World.Seconds(1f); Bjorn.m_onGround = true; World.Seconds(0.2f);
            Assert.Equal(988f, near.GetHealth(), 3);
            Assert.Equal(1000f, far.GetHealth());

            // master switch off: abilities stop, stats stay
            ValheimRacesPlugin.RacialAbilitiesEnabled.Value = false;
            // With the master switch off there is no tremor, no block frost, no chill and no efrit
            // fire, but the orc's +15 still applies.
            Bjorn.m_onGround = false; World.Seconds(1f); Bjorn.m_onGround = true; World.Seconds(0.2f);
            Assert.Equal(988f, near.GetHealth(), 3);
            Bjorn.m_blocking = true;
            Bjorn.Damage(Hit(near, slash: 50f));
            Assert.Equal(988f, near.GetHealth(), 3);
            Assert.Equal(1f, near.GetRunSpeedFactor(), 3);
            Become("efrit");
            Assert.Equal(100f, Taken(near, Hit(Bjorn, slash: 100f)), 3);
            Become("orc");
            Bjorn.SetMaxHealth(25f);
            Assert.Equal(40f, Bjorn.GetMaxHealth());
            ValheimRacesPlugin.RacialAbilitiesEnabled.Value = true;

            // evolution when the config gives a next race and a threshold
            human.EvolvesTo = "orc"; human.EvolutionThreshold = 1f;
            // The message count is taken first so that only messages shown after the race change
            // are searched.
            int shown = MessageHud.s_messages.Count;
            Become("humano");
            World.Seconds(1.3f);
            Assert.Contains("Você evoluiu! Sentindo um poder ancestral tomar conta de você...", MessageHud.s_messages.Skip(shown));
            Bjorn.SetMaxHealth(25f);
            // After evolving into an orc, max health is 40.
            Assert.Equal(40f, Bjorn.GetMaxHealth());
        }, () =>
        {
            // Everything changed above is put back here, even when an assertion failed.
            ValheimRacesPlugin.RacialAbilitiesEnabled.Value = true;
            jotun.TremorEnabled = false; jotun.TremorFireDamage = 0f;
            human.EvolvesTo = ""; human.EvolutionThreshold = 0f;
        });
    }
}
