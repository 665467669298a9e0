// Stand-in for the game's own types, which can't be had here: only the members that the plug-in
// and the host call, with the plain native behaviour the XP jobs rest on. Each method the plug-in
// patches keeps the game's parameter names and is NoInlining, so a caller compiled before the patch
// still runs it. The HUD and floating text print a line; what the host sets (weapon, weight,
// station, tamed and alerted flags) is what the getters return.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Skills : MonoBehaviour
{
    public enum SkillType
    {
        None = 0,
        Knives, Blocking, ElementalMagic, BloodMagic, Unarmed, Pickaxes, WoodCutting, Crossbows,
        Jump, Sneak, Run, Swim, Fishing, Cooking, Farming, Crafting, Dodge, Ride
    }

    public class Skill
    {
        public float m_level;
        public float m_accumulator;

        public float GetNextLevelRequirement() => Mathf.Pow(m_level + 1f, 1.5f) / 2f + 0.5f;
    }

    internal Player m_player;
    private readonly Dictionary<SkillType, Skill> m_skillData = new Dictionary<SkillType, Skill>();

    public Skill GetSkill(SkillType skillType)
    {
        if (!m_skillData.TryGetValue(skillType, out Skill skill))
            m_skillData[skillType] = skill = new Skill();
        return skill;
    }

    /// <summary>Adds the factor; reaching the requirement raises one level and empties the accumulator.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RaiseSkill(SkillType skillType, float factor = 1f)
    {
        Skill skill = GetSkill(skillType);
        if (skill.m_level >= 100f) return;
        skill.m_accumulator += factor;
        if (skill.m_accumulator < skill.GetNextLevelRequirement()) return;
        skill.m_level += 1f;
        skill.m_accumulator = 0f;
    }
}

public readonly record struct ZDOID(long UserID, uint ID)
{
    public static ZDOID None => default;
}

public class ZDO
{
    private readonly Dictionary<string, long> m_longs = new Dictionary<string, long>();

    public ZDO(ZDOID uid)
    {
        m_uid = uid;
    }

    public readonly ZDOID m_uid;

    public long GetLong(string name, long defaultValue = 0) => m_longs.TryGetValue(name, out long value) ? value : defaultValue;

    public void Set(string name, long value) => m_longs[name] = value;
}

public class ZNetView : MonoBehaviour
{
    private static uint s_nextId;
    private ZDO m_zdo;

    private void Awake()
    {
        m_zdo = new ZDO(new ZDOID(1, ++s_nextId));
        ZNetScene.instance.m_instances[m_zdo.m_uid] = this;
    }

    public bool IsValid() => m_zdo != null;

    public ZDO GetZDO() => m_zdo;
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    internal readonly Dictionary<ZDOID, ZNetView> m_instances = new Dictionary<ZDOID, ZNetView>();

    private void Awake()
    {
        instance = this;
    }

    public GameObject FindInstance(ZDOID id) => m_instances.TryGetValue(id, out ZNetView view) ? view.gameObject : null;
}

public class HitData
{
    public struct DamageTypes
    {
        public float m_damage;
        public float m_fire;

        public float GetTotalDamage() => m_damage + m_fire;
    }

    public DamageTypes m_damage;
    public float m_backstabBonus = 1f;
    public Character m_attacker;

    public Character GetAttacker() => m_attacker;
}

public class StatusEffect
{
    public string m_name;
}

public class SEMan
{
    private readonly List<StatusEffect> m_statusEffects = new List<StatusEffect>();

    public void AddStatusEffect(StatusEffect statusEffect)
    {
        if (!m_statusEffects.Exists(effect => effect.m_name == statusEffect.m_name)) m_statusEffects.Add(statusEffect);
    }
}

public class BaseAI : MonoBehaviour
{
    public bool m_alerted;

    public bool IsAlerted() => m_alerted;
}

public class Character : MonoBehaviour
{
    public float m_health = 100f;
    public float m_maxHealth = 100f;
    public float m_eitr = 100f;
    public int m_level = 1;
    public bool m_tamed;
    private bool m_dead;
    private ZNetView m_nview;
    private readonly SEMan m_seman = new SEMan();

    protected virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }

    public virtual bool IsPlayer() => false;

    // One machine: this peer owns every object it made.
    public bool IsOwner() => true;

    public bool IsDead() => m_dead;
    public bool IsTamed() => m_tamed;
    public float GetHealth() => m_health;
    public float GetMaxHealth() => m_maxHealth;
    public float GetEitr() => m_eitr;
    public int GetLevel() => m_level;
    public BaseAI GetBaseAI() => GetComponent<BaseAI>();
    public SEMan GetSEMan() => m_seman;
    public ZDOID GetZDOID() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().m_uid : ZDOID.None;

    /// <summary>Alerts the victim, sets it burning on fire damage, and at 0 health it dies.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit)
    {
        if (m_dead) return;
        BaseAI ai = GetBaseAI();
        if (ai != null) ai.m_alerted = true;
        if (hit.m_damage.m_fire > 0f) m_seman.AddStatusEffect(new StatusEffect { m_name = "$se_burning_name" });
        m_health -= hit.m_damage.GetTotalDamage();
        if (m_health > 0f) return;
        m_health = 0f;
        OnDeath();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnDeath()
    {
        m_dead = true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UseEitr(float eitr)
    {
        m_eitr = Mathf.Max(0f, m_eitr - eitr);
    }
}

public class Inventory
{
    public float m_totalWeight;

    public float GetTotalWeight() => m_totalWeight;
}

public class Humanoid : Character
{
    public ItemDrop.ItemData m_rightItem;
    public bool m_weaponLoaded;
    private readonly Inventory m_inventory = new Inventory();

    public ItemDrop.ItemData GetCurrentWeapon() => m_rightItem;
    public bool IsWeaponLoaded() => m_weaponLoaded;
    public Inventory GetInventory() => m_inventory;
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    private static readonly List<Player> s_players = new List<Player>();
    private static long s_nextPlayerId;

    public CraftingStation m_currentStation;
    private Skills m_skills;
    private long m_playerID;

    protected override void Awake()
    {
        base.Awake();
        m_skills = gameObject.AddComponent<Skills>();
        m_skills.m_player = this;
        m_playerID = ++s_nextPlayerId;
        s_players.Add(this);
    }

    private void OnDestroy()
    {
        s_players.Remove(this);
        if (m_localPlayer == this) m_localPlayer = null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
    }

    public static List<Player> GetAllPlayers() => s_players;

    public override bool IsPlayer() => true;
    public long GetPlayerID() => m_playerID;
    public Skills GetSkills() => m_skills;
    public CraftingStation GetCurrentCraftingStation() => m_currentStation;

    public void RaiseSkill(Skills.SkillType skill, float value = 1f) => m_skills.RaiseSkill(skill, value);

    public void Message(MessageHud.MessageType type, string msg) => Console.WriteLine($"[HUD {type}] {msg}");
}

public class MessageHud
{
    public enum MessageType
    {
        TopLeft = 1
    }
}

public class DamageText : MonoBehaviour
{
    public enum TextType
    {
        Bonus
    }

    public static DamageText instance;

    private void Awake()
    {
        instance = this;
    }

    public void ShowText(TextType type, Vector3 pos, string text, bool player = false) =>
        Console.WriteLine($"[DamageText {type}] {text}");
}

public class Projectile : MonoBehaviour
{
    public Character m_owner;
    public HitData.DamageTypes m_damage;

    /// <summary>Hits the character that owns the collider with the projectile's damage, owner as attacker.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnHit(Collider collider, Vector3 hitPoint, bool water)
    {
        Character victim = collider != null ? collider.GetComponentInParent<Character>() : null;
        if (victim == null || water) return;
        victim.Damage(new HitData { m_damage = m_damage, m_attacker = m_owner });
    }
}

// Trees, logs and rocks: their health and drops are not modelled; the plug-in only hooks the strike.
public class TreeBase : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit) { }
}

public class TreeLog : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit) { }
}

public class MineRock5 : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit) { }
}

public class MineRock : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit) { }
}

public class Destructible : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit) { }
}

public class ItemDrop : MonoBehaviour
{
    public class ItemData
    {
        public enum ItemType
        {
            None = 0,
            Consumable = 2
        }

        public class SharedData
        {
            public string m_name = "";
            public Skills.SkillType m_skillType;
            public int m_toolTier;
            public ItemType m_itemType;
            public float m_food;
            public float m_foodStamina;
            public float m_foodEitr;
        }

        public SharedData m_shared = new SharedData();
        public GameObject m_dropPrefab;
    }

    public ItemData m_itemData = new ItemData();

    // The inventory is not modelled: the host sets its weight.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Pickup(Humanoid character) { }
}

public class CraftingStation : MonoBehaviour
{
    public string m_name;
}

public class Recipe
{
    public ItemDrop m_item;
    public CraftingStation m_craftingStation;
}

public class InventoryGui : MonoBehaviour
{
    public Recipe m_craftRecipe;

    // The crafted item is not modelled; the plug-in only hooks the craft.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DoCrafting(Player player) { }
}

public static class Utils
{
    public static string GetPrefabName(GameObject gameObject)
    {
        int clone = gameObject.name.IndexOf("(Clone)", StringComparison.Ordinal);
        return clone >= 0 ? gameObject.name.Substring(0, clone) : gameObject.name;
    }
}
