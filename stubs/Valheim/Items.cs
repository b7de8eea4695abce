// Plain stand-in for Valheim's items, attacks, effects, skills, status effects, projectiles, building
// pieces and world helpers: not Valheim's code. Data holders with the plain rules DragonBorn and the
// example rely on (skills rise with raises, status effects run out, projectiles fly and hit).
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// Holds item, attack, effect and footstep data, and gives characters skills that level up as
/// raises add up and status effects that are counted down and removed once their time runs out.
/// Projectiles sphere-cast ahead each fixed step, skip their owner and non-hostile characters, and
/// damage the nearest destructible they reach, such as a building piece losing health. Small world
/// helpers keep the static water level, global keys in lower case, and find item and status effect
/// prefabs by name or name hash.
/// </summary>
public class EffectList
{
    public class EffectData
    {
        public GameObject m_prefab;
        public bool m_enabled = true;
        public bool m_attach;
        public bool m_randomRotation;
        public bool m_scale;
    }

    public EffectData[] m_effectPrefabs = new EffectData[0];
}

public class Attack
{
    public enum AttackType { Horizontal, Vertical, Projectile, None, Area, TriggerProjectile }

    public AttackType m_attackType;
    public string m_attackAnimation = "";
    public int m_attackRandomAnimations;
    public int m_attackChainLevels;
    public GameObject m_attackProjectile;
    public float m_projectileVel = 10f;
    public EffectList m_startEffect = new EffectList();
    public EffectList m_triggerEffect = new EffectList();
    public EffectList m_hitEffect = new EffectList();
}

public class ItemDrop : MonoBehaviour
{
    public class ItemData
    {
        public class SharedData
        {
            public string m_name = "";
            public float m_weight = 1f;
            public bool m_teleportable = true;
            public Sprite[] m_icons = new Sprite[0];
            public Attack m_attack = new Attack();
            public EffectList m_startEffect = new EffectList();
            public EffectList m_triggerEffect = new EffectList();
            public EffectList m_hitEffect = new EffectList();
        }

        public SharedData m_shared = new SharedData();
        public int m_stack = 1;

        public Sprite GetIcon() { return m_shared.m_icons.Length > 0 ? m_shared.m_icons[0] : null; }

        public ItemData Clone() { return (ItemData)MemberwiseClone(); }
    }

    public ItemData m_itemData = new ItemData();
    internal bool m_pickedUp;
}

public class FootStep : MonoBehaviour
{
    [Flags]
    public enum MotionType { Walk = 1, Run = 2, Sneak = 4, Climbing = 8, Swimming = 16, Land = 32, Jog = 64 }

    [Flags]
    public enum GroundMaterial { None = 0, Default = 1, Water = 2, Stone = 4, Wood = 8, Snow = 16, Mud = 32, Grass = 64, GenericGround = 128 }

    public class StepEffect
    {
        public string m_name = "";
        public MotionType m_motionType = MotionType.Walk;
        public GroundMaterial m_material = GroundMaterial.Default;
        public GameObject[] m_effectPrefabs = new GameObject[0];
    }

    public List<StepEffect> m_effects = new List<StepEffect>();
    public Transform[] m_feet = new Transform[0];
    public bool m_footlessFootsteps;
    public float m_footlessTriggerDistance = 1f;
}

public class Skills
{
    public enum SkillType { None = 0, Unarmed = 11, Jump = 100, Run = 102, All = 999 }

    public class SkillDef
    {
        public SkillType m_skill;
        public Sprite m_icon;
        public string m_description = "";
        public float m_increseStep = 1f;
    }

    public class Skill
    {
        public SkillDef m_info;
        public float m_level;
        public float m_accumulator;

        // A level is gained when the raises add up to 1 + level / 2.
        public bool Raise(float factor)
        {
            if (m_level >= 100f) return false;
            m_accumulator += m_info.m_increseStep * factor;
            float need = 1f + m_level * 0.5f;
            if (m_accumulator < need) return false;
            m_accumulator -= need;
            m_level = Mathf.Min(100f, m_level + 1f);
            return true;
        }
    }

    public List<SkillDef> m_skills = new List<SkillDef>();
    private readonly Dictionary<SkillType, Skill> m_skillData = new Dictionary<SkillType, Skill>();
    private readonly Player m_player;

    public Skills(Player player)
    {
        m_player = player;
        foreach (SkillType t in new[] { SkillType.Unarmed, SkillType.Jump, SkillType.Run }) m_skills.Add(new SkillDef { m_skill = t });
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsSkillValid(SkillType type) { return type != SkillType.None && type != SkillType.All && Enum.IsDefined(typeof(SkillType), type); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public SkillDef GetSkillDef(SkillType type) { return m_skills.Find(d => d.m_skill == type); }

    public Skill GetSkill(SkillType type)
    {
        if (m_skillData.TryGetValue(type, out Skill s)) return s;
        if (!IsSkillValid(type)) return null;
        SkillDef def = GetSkillDef(type);
        if (def == null) return null;
        s = new Skill { m_info = def };
        m_skillData[type] = s;
        return s;
    }

    public IEnumerable<Skill> GetSkillList() { return m_skillData.Values; }

    public void RaiseSkill(SkillType type, float factor)
    {
        Skill s = GetSkill(type);
        if (s == null || !s.Raise(factor)) return;
        m_player.Message(MessageHud.MessageType.TopLeft, "Skill improved " + Localization.Name(type) + ": " + s.m_level, 0, s.m_info.m_icon, false);
    }

    public float GetSkillFactor(SkillType type)
    {
        Skill s = GetSkill(type);
        return s != null ? s.m_level / 100f : 0f;
    }
}

public class StatusEffect : ScriptableObject
{
    public string m_name = "";
    public string m_tooltip = "";
    public Sprite m_icon;
    public float m_ttl;
    public float m_time;
    public EffectList m_startEffects = new EffectList();

    public int NameHash() { return name.GetStableHashCode(); }
    public bool IsDone() { return m_ttl > 0f && m_time >= m_ttl; }
    public float GetRemaningTime() { return m_ttl - m_time; }
}

public class SE_Stats : StatusEffect
{
    public List<HitData.DamageModPair> m_mods = new List<HitData.DamageModPair>();
    public float m_addArmor;
    public float m_speedModifier;
    public Vector3 m_jumpModifier;
    public float m_addMaxCarryWeight;
    public float m_healthRegenMultiplier = 1f;
    public float m_staminaRegenMultiplier = 1f;
    public float m_fallDamageModifier;
}

// The status effects on one character, counted down each fixed step.
public class SEMan
{
    public readonly List<StatusEffect> m_statusEffects = new List<StatusEffect>();

    public StatusEffect AddStatusEffect(StatusEffect statusEffect, bool resetTime)
    {
        StatusEffect old = GetStatusEffect(statusEffect.NameHash());
        if (old != null)
        {
            if (resetTime) old.m_time = 0f;
            return old;
        }
        StatusEffect se = UnityEngine.Object.Instantiate(statusEffect);
        se.name = statusEffect.name;
        se.m_time = 0f;
        m_statusEffects.Add(se);
        return se;
    }

    public StatusEffect GetStatusEffect(int nameHash) { return m_statusEffects.Find(s => s.NameHash() == nameHash); }
    public bool HaveStatusEffect(int nameHash) { return GetStatusEffect(nameHash) != null; }
    public bool RemoveStatusEffect(int nameHash) { return m_statusEffects.RemoveAll(s => s.NameHash() == nameHash) > 0; }

    public void Update(float dt)
    {
        foreach (StatusEffect se in m_statusEffects) se.m_time += dt;
        m_statusEffects.RemoveAll(s => s.IsDone());
    }
}

public interface IDestructible
{
    void Damage(HitData hit);
}

public interface IProjectile
{
    void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo);
}

// Flies by its velocity and hurts the first thing it reaches that can be hurt; friends are passed through.
public class Projectile : MonoBehaviour, IProjectile
{
    public float m_ttl = 4f;
    public float m_rayRadius = 0.2f;
    private Character m_owner;
    private Vector3 m_vel;
    private HitData m_hitData;
    private float m_age;

    /// <summary>
    /// In this stub, hitNoise, item and ammo are ignored and only the owner, velocity and hit data
    /// are kept, whereas Valheim's projectile stores the noise, weapon and ammo it is set up with.
    /// </summary>
    public void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo)
    {
        m_owner = owner;
        m_vel = velocity;
        m_hitData = hitData;
    }

    private void FixedUpdate()
    {
        float dt = Time.fixedDeltaTime;
        m_age += dt;
        if (m_age > m_ttl || m_hitData == null)
        {
            Destroy(gameObject);
            return;
        }
        float step = m_vel.magnitude * dt;
        RaycastHit[] hits = Physics.SphereCastAll(transform.position, m_rayRadius, m_vel, step, ~LayerMask.GetMask("item", "effect"), QueryTriggerInteraction.Ignore);
        Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));
        foreach (RaycastHit h in hits)
        {
            GameObject go = FindHitObject(h.collider);
            if (m_owner != null && go.transform.IsChildOf(m_owner.transform)) continue;
            Character c = go.GetComponent<Character>();
            if (c != null && m_owner != null && !BaseAI.IsEnemy(m_owner, c) && !(c.IsPVPEnabled() && m_owner.IsPVPEnabled())) continue;
            IDestructible d = go.GetComponent<IDestructible>();
            if (d != null)
            {
                m_hitData.m_point = h.distance == 0f ? transform.position : h.point;
                m_hitData.m_dir = m_vel.normalized;
                m_hitData.m_hitCollider = h.collider;
                d.Damage(m_hitData);
            }
            Destroy(gameObject);
            return;
        }
        transform.position += m_vel * dt;
    }

    public static GameObject FindHitObject(Collider collider)
    {
        Component d = collider.GetComponentInParent<IDestructible>() as Component;
        return d != null ? d.gameObject : collider.gameObject;
    }
}

public class WearNTear : MonoBehaviour, IDestructible
{
    public float m_health = 100f;

    public void Damage(HitData hit)
    {
        m_health -= hit.GetTotalDamage();
        if (m_health <= 0f) Destroy(gameObject);
    }
}

public class Piece : MonoBehaviour
{
    public string m_name = "";
}

public class Aoe : MonoBehaviour { }

public class SpawnAbility : MonoBehaviour { }

public class Ragdoll : MonoBehaviour { }

public class ZSFX : MonoBehaviour { }

public enum LiquidType { Water, Tar, All = 10 }

public static class Floating
{
    /// The world's water level; -10000 is no water.
    public static float m_waterLevel = -10000f;

    /// <summary>
    /// In this stub, the position, wave factor and liquid type are ignored and the one static water
    /// level is returned; in Valheim the level depends on where it is sampled and on the waves
    /// there.
    /// </summary>
    public static float GetLiquidLevel(Vector3 p, float waveFactor, LiquidType type) { return m_waterLevel; }
}

public enum GlobalKeys { TeleportAll }

public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;
    private readonly HashSet<string> m_globalKeys = new HashSet<string>();

    private void Awake() { instance = this; }

    public void SetGlobalKey(string name) { m_globalKeys.Add(name.ToLowerInvariant()); }
    public bool GetGlobalKey(string name) { return m_globalKeys.Contains(name.ToLowerInvariant()); }
    public bool GetGlobalKey(GlobalKeys key) { return GetGlobalKey(key.ToString()); }
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();
    public List<StatusEffect> m_StatusEffects = new List<StatusEffect>();

    private void Awake() { instance = this; }

    public GameObject GetItemPrefab(string name) { return m_items.Find(i => i != null && i.name == name); }
    public StatusEffect GetStatusEffect(int nameHash) { return m_StatusEffects.Find(s => s != null && s.NameHash() == nameHash); }
}

public static class Utils
{
    public static string GetPrefabName(GameObject gameObject) { return gameObject.name.Replace("(Clone)", ""); }

    // Depth first through the children and their children.
    public static Transform FindChild(Transform aParent, string aName)
    {
        for (int i = 0; i < aParent.childCount; i++)
        {
            Transform c = aParent.GetChild(i);
            if (c.name == aName) return c;
            Transform found = FindChild(c, aName);
            if (found != null) return found;
        }
        return null;
    }
}
