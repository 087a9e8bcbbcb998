// Stand-in for Valheim's hit/damage data (HitData): plain numbers, no physics.
using System;
using System.Linq;

/// <summary>
/// Holds per-type damage amounts, resistance modifiers and hit metadata as plain numbers; damage
/// code only reads, sums or scales them, and the attacker is found by matching its ZDOID against
/// all characters.
/// </summary>
public class HitData
{
    [Flags] public enum DamageType { Damage = 1, Blunt = 2, Slash = 4, Pierce = 8, Chop = 16, Pickaxe = 32, Fire = 64, Frost = 128, Lightning = 256, Poison = 512, Spirit = 1024 }
    public enum DamageModifier { Normal, SlightlyResistant, Resistant, VeryResistant, Immune, Ignore, SlightlyWeak, Weak, VeryWeak }

    public struct DamageTypes
    {
        public float m_damage, m_blunt, m_slash, m_pierce, m_chop, m_pickaxe, m_fire, m_frost, m_lightning, m_poison, m_spirit;

        public float Get(DamageType type)
        {
            switch (type)
            {
                case DamageType.Blunt: return m_blunt;
                case DamageType.Slash: return m_slash;
                case DamageType.Pierce: return m_pierce;
                case DamageType.Chop: return m_chop;
                case DamageType.Pickaxe: return m_pickaxe;
                case DamageType.Fire: return m_fire;
                case DamageType.Frost: return m_frost;
                case DamageType.Lightning: return m_lightning;
                case DamageType.Poison: return m_poison;
                case DamageType.Spirit: return m_spirit;
                default: return m_damage;
            }
        }
        public float GetTotalDamage() => m_damage + m_blunt + m_slash + m_pierce + m_chop + m_pickaxe + m_fire + m_frost + m_lightning + m_poison + m_spirit;
        public void Modify(float f)
        {
            m_damage *= f; m_blunt *= f; m_slash *= f; m_pierce *= f; m_chop *= f; m_pickaxe *= f;
            m_fire *= f; m_frost *= f; m_lightning *= f; m_poison *= f; m_spirit *= f;
        }
    }

    public struct DamageModifiers
    {
        public DamageModifier m_blunt, m_slash, m_pierce, m_chop, m_pickaxe, m_fire, m_frost, m_lightning, m_poison, m_spirit;

        public DamageModifier GetModifier(DamageType type)
        {
            switch (type)
            {
                case DamageType.Blunt: return m_blunt;
                case DamageType.Slash: return m_slash;
                case DamageType.Pierce: return m_pierce;
                case DamageType.Chop: return m_chop;
                case DamageType.Pickaxe: return m_pickaxe;
                case DamageType.Fire: return m_fire;
                case DamageType.Frost: return m_frost;
                case DamageType.Lightning: return m_lightning;
                case DamageType.Poison: return m_poison;
                case DamageType.Spirit: return m_spirit;
                default: return DamageModifier.Normal;
            }
        }

        // Share of the damage that goes through for a modifier.
        public static float Factor(DamageModifier m)
        {
            switch (m)
            {
                case DamageModifier.SlightlyResistant: return 0.75f;
                case DamageModifier.Resistant: return 0.5f;
                case DamageModifier.VeryResistant: return 0.25f;
                case DamageModifier.Immune: case DamageModifier.Ignore: return 0f;
                case DamageModifier.SlightlyWeak: return 1.25f;
                case DamageModifier.Weak: return 1.5f;
                case DamageModifier.VeryWeak: return 2f;
                default: return 1f;
            }
        }
    }

    public static readonly DamageType[] s_allTypes = (DamageType[])Enum.GetValues(typeof(DamageType));

    public DamageTypes m_damage;
    public float m_pushForce, m_backstabBonus = 1f, m_staggerMultiplier = 1f;
    public UnityEngine.Vector3 m_dir, m_point;
    public ZDOID m_attacker;
    public Skills.SkillType m_skill;

    public float GetTotalDamage() => m_damage.GetTotalDamage();
    public void SetAttacker(Character attacker) => m_attacker = attacker != null ? attacker.GetZDOID() : ZDOID.None;
    public Character GetAttacker() => m_attacker.IsNone() ? null : Character.GetAllCharacters().FirstOrDefault(c => c != null && c.GetZDOID() == m_attacker);
}
