// Stand-in for Valheim's creatures and players (Character, Humanoid, Player, skills, status effects, AI senses): plain fields, no physics/animation.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using static System.Runtime.CompilerServices.MethodImplOptions;

public interface Interactable { bool Interact(Humanoid user, bool hold, bool alt); bool UseItem(Humanoid user, ItemDrop.ItemData item); }
public interface Hoverable { string GetHoverText(); string GetHoverName(); }

public class Heightmap : MonoBehaviour
{
    [System.Flags] public enum Biome { None = 0, Meadows = 1, BlackForest = 2, Swamp = 4, Mountain = 8, Plains = 16, Mistlands = 32, AshLands = 64, DeepNorth = 128, Ocean = 256 }
}

public class EnvMan : MonoBehaviour
{
    public static bool s_isNight;
    public static bool IsNight() => s_isNight;
}

public class Character : MonoBehaviour
{
    static readonly List<Character> s_characters = new List<Character>();
    public static List<Character> GetAllCharacters() => s_characters;

    public float m_health = 100f, m_maxHealth = 100f, m_stamina = 100f, m_maxStamina = 100f, m_eitr, m_maxEitr;
    public float m_speedFactor = 1f, m_airTime;
    public bool m_crouching, m_onGround = true, m_dead;
    public HitData.DamageModifiers m_damageModifiers;
    protected ZNetView m_nview;
    protected SEMan m_seman;
    Collider m_collider;

    protected virtual void Awake()
    {
        s_characters.Add(this);
        m_nview = GetComponent<ZNetView>();
        m_collider = GetComponent<Collider>();
        m_seman = new SEMan(this, m_nview);
    }
    protected virtual void OnDestroy() => s_characters.Remove(this);
    protected virtual void Update()
    {
        UpdateGroundContact(Time.deltaTime);
        UpdateLayer();
    }

    public bool IsPlayer() => this is Player;
    public bool IsDead() => m_dead;
    public SEMan GetSEMan() => m_seman;
    public bool IsOwner() => m_nview != null && m_nview.IsOwner();
    public ZDOID GetZDOID() => m_nview != null && m_nview.GetZDO() != null ? m_nview.GetZDO().m_uid : ZDOID.None;
    public bool IsCrouching() => m_crouching;
    public bool IsOnGround() => m_onGround;

    public float GetHealth() => m_health;
    public void SetHealth(float health) => m_health = Mathf.Clamp(health, 0f, GetMaxHealth());
    public float GetMaxHealth() => m_maxHealth;
    public float GetStamina() => m_stamina;
    public float GetMaxStamina() => m_maxStamina;
    public float GetEitr() => m_eitr;
    public float GetMaxEitr() => m_maxEitr;

    /// <summary>
    /// showText is ignored; Valheim shows a floating heal number when it is true.
    /// </summary>
    [MethodImpl(NoInlining)] public void Heal(float hp, bool showText = true) { if (!m_dead && hp > 0f) m_health = Mathf.Min(m_health + hp, GetMaxHealth()); }
    [MethodImpl(NoInlining)] public void AddStamina(float v) => m_stamina = Mathf.Clamp(m_stamina + v, 0f, GetMaxStamina());
    [MethodImpl(NoInlining)] public void AddEitr(float v) => m_eitr = Mathf.Clamp(m_eitr + v, 0f, GetMaxEitr());
    public virtual void UseStamina(float v) => m_stamina = Mathf.Max(0f, m_stamina - v);
    public virtual void UseEitr(float v) => m_eitr = Mathf.Max(0f, m_eitr - v);
    [MethodImpl(NoInlining)] public bool TryUseEitr(float eitrUse = 0f)
    {
        if (m_eitr < eitrUse) return false;
        UseEitr(eitrUse);
        return true;
    }

    [MethodImpl(NoInlining)] public float GetJogSpeedFactor() => m_speedFactor;
    [MethodImpl(NoInlining)] public float GetRunSpeedFactor() => m_speedFactor;

    [MethodImpl(NoInlining)] public void SetVisible(bool visible) { foreach (Renderer r in GetComponentsInChildren<Renderer>(true)) r.enabled = visible; }

    [MethodImpl(NoInlining)] protected void UpdateGroundContact(float dt) => m_airTime = m_onGround ? 0f : m_airTime + dt;
    [MethodImpl(NoInlining)] void UpdateLayer() { if (m_collider != null) m_collider.gameObject.layer = gameObject.layer; }

    [MethodImpl(NoInlining)] public HitData.DamageModifier GetDamageModifier(HitData.DamageType damageType) => m_damageModifiers.GetModifier(damageType);

    protected virtual bool BlockAttack(HitData hit, Character attacker) => false;

    // Block, then each damage type scaled by this character's modifier for it, then taken from health.
    [MethodImpl(NoInlining)] public void Damage(HitData hit)
    {
        // Damage is applied here at once, whereas Valheim's Damage sends the hit by RPC to the
        // owner of the character.
        if (hit == null || m_dead) return;
        BlockAttack(hit, hit.GetAttacker());
        float total = 0f;
        foreach (HitData.DamageType t in HitData.s_allTypes)
        {
            float v = hit.m_damage.Get(t);
            if (v != 0f) total += v * HitData.DamageModifiers.Factor(GetDamageModifier(t));
        }
        if (total <= 0f) return;
        m_health -= total;
        if (m_health > 0f) return;
        m_health = 0f;
        m_dead = true;
        OnDeath();
    }

    protected virtual void OnDeath() { }
}

public class Humanoid : Character
{
    public Inventory m_inventory;
    public ItemDrop.ItemData m_rightItem, m_leftItem;
    public bool m_blocking;
    public float m_blockPower = 10f;

    protected override void Awake()
    {
        base.Awake();
        m_inventory = new Inventory();
        m_inventory.m_onChanged = OnInventoryChanged;
    }

    public Inventory GetInventory() => m_inventory;
    /// <summary>
    /// Every item goes to the right hand here; Valheim picks the slot from the item type, so
    /// shields go to the left hand and armour to its own slots.
    /// </summary>
    public void EquipItem(ItemDrop.ItemData item) => m_rightItem = item;

    // Equipped items that left the inventory are unequipped.
    protected virtual void OnInventoryChanged()
    {
        if (m_rightItem != null && !m_inventory.ContainsItem(m_rightItem)) m_rightItem = null;
        if (m_leftItem != null && !m_inventory.ContainsItem(m_leftItem)) m_leftItem = null;
    }

    // A raised block absorbs up to m_blockPower of the hit and costs that much stamina.
    [MethodImpl(NoInlining)] protected override bool BlockAttack(HitData hit, Character attacker)
    {
        // m_blockPower is a plain field in this stub; in Valheim block power comes from the held
        // shield or weapon, together with the blocking skill.
        if (!m_blocking || GetStamina() <= 0f) return false;
        float total = hit.GetTotalDamage();
        hit.m_damage.Modify(total > m_blockPower ? (total - m_blockPower) / total : 0f);
        UseStamina(m_blockPower);
        return true;
    }
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    static readonly List<Player> s_players = new List<Player>();
    public static List<Player> GetAllPlayers() => s_players;

    public long m_playerID;
    public string m_playerName = "";
    public float m_baseHP = 25f, m_baseStamina = 50f, m_baseEitr, m_maxCarryWeight = 300f, m_equipmentHeatResistance;
    public Heightmap.Biome m_currentBiome = Heightmap.Biome.Meadows;
    public CraftingStation m_currentStation;
    public EffectList m_deathEffects = new EffectList();
    public string m_emote = "";
    public bool m_spawned;
    Skills m_skills;
    Ragdoll m_ragdoll;
    Dictionary<string, string> m_knownTexts = new Dictionary<string, string>();

    protected override void Awake()
    {
        base.Awake();
        s_players.Add(this);
        m_skills = GetComponent<Skills>();
        UpdateMaxVitals();
        m_health = m_maxHealth; m_stamina = m_maxStamina; m_eitr = m_maxEitr;
    }
    protected override void OnDestroy()
    {
        base.OnDestroy();
        s_players.Remove(this);
        if (m_localPlayer == this) m_localPlayer = null;
    }
    // Max vitals come from the base values every frame (like food in the game).
    protected override void Update() { base.Update(); UpdateMaxVitals(); }
    void UpdateMaxVitals() { SetMaxHealth(m_baseHP); SetMaxStamina(m_baseStamina); SetMaxEitr(m_baseEitr); }

    public void SetPlayerID(long playerID, string name)
    {
        m_playerID = playerID;
        m_playerName = name;
        ZDO zdo = m_nview != null ? m_nview.GetZDO() : null;
        if (zdo == null) return;
        zdo.Set(ZDOVars.s_playerID, playerID);
        zdo.Set(ZDOVars.s_playerName, name);
    }
    public long GetPlayerID() => m_playerID;
    public string GetPlayerName() => m_playerName;
    public Heightmap.Biome GetCurrentBiome() => m_currentBiome;
    public CraftingStation GetCurrentCraftingStation() => m_currentStation;
    public Ragdoll GetRagdoll() => m_ragdoll;
    public void AddKnownText(string label, string text) => m_knownTexts[label] = text;
    public void StartEmote(string emote, bool oneshot = true) => m_emote = emote;

    public void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null)
    {
        MessageHud.s_messages.Add(msg);
        if (MessageHud.instance != null) MessageHud.instance.ShowMessage(type, msg, amount, icon);
    }

    /// <summary>
    /// flashBar is ignored; in Valheim it makes the HUD flash the health bar.
    /// </summary>
    [MethodImpl(NoInlining)] public void SetMaxHealth(float health, bool flashBar = false) { m_maxHealth = health; m_health = Mathf.Min(m_health, health); }
    [MethodImpl(NoInlining)] public void SetMaxStamina(float stamina, bool flashBar = false) { m_maxStamina = stamina; m_stamina = Mathf.Min(m_stamina, stamina); }
    [MethodImpl(NoInlining)] public void SetMaxEitr(float eitr, bool flashBar = false) { m_maxEitr = eitr; m_eitr = Mathf.Min(m_eitr, eitr); }
    [MethodImpl(NoInlining)] public override void UseStamina(float v) => base.UseStamina(v);
    [MethodImpl(NoInlining)] public override void UseEitr(float v) => base.UseEitr(v);
    [MethodImpl(NoInlining)] public float GetMaxCarryWeight() => m_maxCarryWeight;
    [MethodImpl(NoInlining)] public float GetEquipmentHeatResistanceModifier() => m_equipmentHeatResistance;
    [MethodImpl(NoInlining)] public void OnSpawned(bool spawnValkyrie = false) => m_spawned = true;
    [MethodImpl(NoInlining)] protected override void OnInventoryChanged() => base.OnInventoryChanged();

    [MethodImpl(NoInlining)] protected override void OnDeath() => CreateDeathEffects();

    // Death effects are spawned where the player stands; a Ragdoll among them is kept for GetRagdoll().
    [MethodImpl(NoInlining)] void CreateDeathEffects()
    {
        foreach (GameObject go in m_deathEffects.Create(transform.position, transform.rotation))
            if (go.GetComponent<Ragdoll>() != null) m_ragdoll = go.GetComponent<Ragdoll>();
    }
}

public class Skills : MonoBehaviour
{
    public enum SkillType { None, Swords, Knives, Clubs, Polearms, Spears, Blocking, Axes, Bows, ElementalMagic, BloodMagic, Unarmed, Pickaxes, WoodCutting, Crossbows, Jump, Sneak, Run, Swim, Fishing, Ride }

    Player m_player;
    readonly Dictionary<SkillType, float> m_levels = new Dictionary<SkillType, float>();

    void Awake() => m_player = GetComponent<Player>();
    public float GetSkillLevel(SkillType skillType) => m_levels.TryGetValue(skillType, out float l) ? l : 0f;
    /// <summary>
    /// Each call adds factor straight to the level in this stub; Valheim raises a skill through an
    /// accumulator scaled by the skill's increase step.
    /// </summary>
    [MethodImpl(NoInlining)] public void RaiseSkill(SkillType skillType, float factor = 1f) => m_levels[skillType] = GetSkillLevel(skillType) + factor;
}

public class StatusEffect : ScriptableObject
{
    public string m_name = "", m_tooltip = "";
    public Sprite m_icon;
    public EffectList m_startEffects = new EffectList();
    public Character m_character;

    public int NameHash() => name.GetStableHashCode();
    public StatusEffect Clone() { StatusEffect c = Instantiate(this); c.name = name; return c; }
}

// Holds copies of the status effects active on one character.
public class SEMan
{
    readonly Character m_character;
    readonly List<StatusEffect> m_statusEffects = new List<StatusEffect>();

    public SEMan(Character character, ZNetView nview) { m_character = character; }
    public List<StatusEffect> GetStatusEffects() => m_statusEffects;
    public StatusEffect GetStatusEffect(int nameHash) => m_statusEffects.Find(s => s.NameHash() == nameHash);
    public bool HaveStatusEffect(int nameHash) => GetStatusEffect(nameHash) != null;

    public StatusEffect AddStatusEffect(StatusEffect statusEffect, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f)
    {
        if (statusEffect == null) return null;
        StatusEffect have = GetStatusEffect(statusEffect.NameHash());
        // resetTime is ignored, so an effect already present is returned unchanged; Valheim
        // restarts that effect's timer when resetTime is set.
        if (have != null) return have;
        StatusEffect se = statusEffect.Clone();
        se.m_character = m_character;
        m_statusEffects.Add(se);
        return se;
    }

    public bool RemoveStatusEffect(int nameHash, bool quiet = false) => m_statusEffects.Remove(GetStatusEffect(nameHash));
}

public class BaseAI : MonoBehaviour
{
    public float m_viewRange = 50f, m_hearRange = 20f;

    float Distance(Character target) => Vector3.Distance(transform.position, target.transform.position);
    /// <summary>
    /// Only distance is checked here; Valheim's CanSeeTarget also requires the target to be within
    /// the view angle and not blocked from sight.
    /// </summary>
    [MethodImpl(NoInlining)] public bool CanSeeTarget(Character target) => target != null && Distance(target) <= m_viewRange;
    // Crouching halves the distance at which a target is heard.
    [MethodImpl(NoInlining)] public bool CanHearTarget(Character target) => target != null && Distance(target) <= (target.IsCrouching() ? m_hearRange * 0.5f : m_hearRange);
    [MethodImpl(NoInlining)] public bool CanSenseTarget(Character target) => CanHearTarget(target) || CanSeeTarget(target);
}

public class Ragdoll : MonoBehaviour
{
    ZNetView m_nview;
    [MethodImpl(NoInlining)] void Awake() => m_nview = GetComponent<ZNetView>();
}

public class VisEquipment : MonoBehaviour
{
    public int m_modelIndex;
    public Vector3 m_skinColor = Vector3.one, m_hairColor = Vector3.one;
    public Transform m_helmet;
    public SkinnedMeshRenderer m_bodyModel;
    public string m_helmetItem = "";
    GameObject m_helmetItemInstance;

    [MethodImpl(NoInlining)] public void SetSkinColor(Vector3 color) => m_skinColor = color;
    [MethodImpl(NoInlining)] public void SetHairColor(Vector3 color) => m_hairColor = color;

    // Attaches a copy of the item prefab (from ObjectDB) under the helmet point.
    [MethodImpl(NoInlining)] public void SetHelmetItem(string name)
    {
        if (m_helmetItemInstance != null) Destroy(m_helmetItemInstance);
        m_helmetItemInstance = null;
        m_helmetItem = name ?? "";
        GameObject prefab = m_helmetItem.Length > 0 && ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(m_helmetItem) : null;
        if (prefab == null) return;
        ZNetView.m_forceDisableInit = true;
        m_helmetItemInstance = Instantiate(prefab, m_helmet != null ? m_helmet : transform);
        ZNetView.m_forceDisableInit = false;
    }

    void Update() => UpdateVisuals();
    [MethodImpl(NoInlining)] void UpdateVisuals()
    {
        if (m_bodyModel != null && m_bodyModel.sharedMaterial != null)
            m_bodyModel.sharedMaterial.SetColor("_SkinColor", new Color(m_skinColor.x, m_skinColor.y, m_skinColor.z));
    }
}

public class PlayerController : MonoBehaviour
{
    [MethodImpl(NoInlining)] public bool TakeInput() { Player p = GetComponent<Player>(); return p != null && !p.IsDead(); }
}

public class GameCamera : MonoBehaviour
{
    public static GameCamera instance;
    void Awake() => instance = this;
    void LateUpdate() => UpdateMouseCapture();
    // In game the cursor is captured by the camera.
    [MethodImpl(NoInlining)] void UpdateMouseCapture()
    {
        if (Player.m_localPlayer == null) return;
        Cursor.lockState = CursorLockMode.Locked;
        Cursor.visible = false;
    }
}

public enum Emotes { Wave, Sit, Cheer, Point, Bow, Despair, Laugh, Dance, Kneel, Flex }
public static class Emote
{
    public static void DoEmote(Emotes emote) { if (Player.m_localPlayer != null) Player.m_localPlayer.StartEmote(emote.ToString().ToLower()); }
}

public class Talker : MonoBehaviour { }
public class FootStep : MonoBehaviour { }
