// Stand-in for the game's status effects (SEMan, StatusEffect, SE_Stats), written for this project: a character's
// effects are held, timed (m_time against m_ttl) and removed, and SE_Stats changes skill levels and resistances.
using System.Collections.Generic;
using UnityEngine;

public static class StringExtensionMethods
{
    /// <summary>A hash that is the same on every run and machine (string.GetHashCode is not).</summary>
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            // This single running hash is not the game's own stable hash, so a name hashed here
            // gives a different value than in the game.
            int h = 5381;
            foreach (char c in str) h = h * 33 ^ c;
            return h;
        }
    }
}

public class SEMan
{
    public static readonly int s_statusEffectCold = "Cold".GetStableHashCode();
    public static readonly int s_statusEffectFreezing = "Freezing".GetStableHashCode();
    public static readonly int s_statusEffectWet = "Wet".GetStableHashCode();

    private readonly Character m_character;
    private readonly ZNetView m_nview;
    private readonly List<StatusEffect> m_statusEffects = new List<StatusEffect>();

    public SEMan(Character character, ZNetView nview)
    {
        m_character = character;
        m_nview = nview;
    }

    public List<StatusEffect> GetStatusEffects() => m_statusEffects;

    public StatusEffect GetStatusEffect(int nameHash) => m_statusEffects.Find(se => se.NameHash() == nameHash);

    public bool HaveStatusEffect(int nameHash) => GetStatusEffect(nameHash) != null;

    /// <summary>Adds a copy of the effect, or restarts the one already held when resetTime is set.</summary>
    public StatusEffect AddStatusEffect(StatusEffect statusEffect, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f, short variant = -1)
    {
        // The itemLevel, skillLevel and variant arguments are ignored here, unlike the game's
        // SEMan, which passes the levels on to the new effect.
        StatusEffect have = GetStatusEffect(statusEffect.NameHash());
        if (have != null)
        {
            if (resetTime) have.ResetTime();
            return have;
        }
        StatusEffect se = statusEffect.Clone();
        m_statusEffects.Add(se);
        se.Setup(m_character);
        return se;
    }

    public StatusEffect AddStatusEffect(int nameHash, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f, short variant = -1)
    {
        StatusEffect se = ObjectDB.instance != null ? ObjectDB.instance.GetStatusEffect(nameHash) : null;
        return se == null ? null : AddStatusEffect(se, resetTime, itemLevel, skillLevel, variant);
    }

    /// <summary>
    /// The quiet argument is ignored, and removal only drops the effect from the list, without
    /// stopping it as the game does.
    /// </summary>
    public bool RemoveStatusEffect(int nameHash, bool quiet = false)
    {
        StatusEffect se = GetStatusEffect(nameHash);
        return se != null && m_statusEffects.Remove(se);
    }

    public void RemoveAllStatusEffects(bool quiet = false) => m_statusEffects.Clear();

    public void Update(float dt)
    {
        foreach (StatusEffect se in m_statusEffects.ToArray())
        {
            se.UpdateStatusEffect(dt);
            if (se.IsDone()) m_statusEffects.Remove(se);
        }
    }

    public void ModifySkillLevel(Skills.SkillType skill, ref float level)
    {
        foreach (StatusEffect se in m_statusEffects) se.ModifySkillLevel(skill, ref level);
    }

    public void ModifyDamageMods(ref HitData.DamageModifiers modifiers)
    {
        foreach (StatusEffect se in m_statusEffects) se.ModifyDamageMods(ref modifiers);
    }
}

public class StatusEffect : ScriptableObject
{
    public string m_name = "";
    public string m_tooltip = "";
    public Sprite m_icon;
    public float m_ttl;
    public bool m_cooldownIcon;
    public EffectList m_startEffects = new EffectList();
    protected float m_time;
    protected Character m_character;

    public int NameHash() => name.GetStableHashCode();

    public StatusEffect Clone() => (StatusEffect)MemberwiseClone();

    public virtual void Setup(Character character)
    {
        m_character = character;
        m_time = 0f;
        m_startEffects.Create(character.transform.position, Quaternion.identity, character.transform);
    }

    public void ResetTime() => m_time = 0f;
    public float GetRemaningTime() => m_ttl - m_time;
    public virtual bool IsDone() => m_ttl > 0f && m_time > m_ttl;
    public virtual void UpdateStatusEffect(float dt) => m_time += dt;
    public virtual void ModifySkillLevel(Skills.SkillType skill, ref float level) { }
    public virtual void ModifyDamageMods(ref HitData.DamageModifiers modifiers) { }
}

public class SE_Stats : StatusEffect
{
    /// <summary>
    /// Only health over time is acted on in this stub; the regen, speed, armor, carry and other
    /// stat fields are never read, unlike the game's SE_Stats.
    /// </summary>
    public float m_healthOverTime, m_healthOverTimeDuration, m_healthOverTimeInterval = 5f;
    public float m_healthRegenMultiplier = 1f, m_staminaRegenMultiplier = 1f, m_eitrRegenMultiplier = 1f;
    public float m_speedModifier, m_noiseModifier, m_stealthModifier, m_fallDamageModifier;
    public float m_runStaminaDrainModifier, m_homeItemStaminaUseModifier;
    public float m_addArmor, m_addMaxCarryWeight;
    public Vector3 m_jumpModifier;
    public List<HitData.DamageModPair> m_mods = new List<HitData.DamageModPair>();
    public Skills.SkillType m_modifyAttackSkill;
    public float m_damageModifier = 1f;
    public Skills.SkillType m_skillLevel, m_skillLevel2;
    public float m_skillLevelModifier, m_skillLevelModifier2;
    private float m_healthOverTimeTimer;

    /// <summary>Heals m_healthOverTime spread over m_healthOverTimeDuration, one share each interval.</summary>
    public override void UpdateStatusEffect(float dt)
    {
        base.UpdateStatusEffect(dt);
        if (m_healthOverTime <= 0f || m_time > m_healthOverTimeDuration || m_healthOverTimeInterval <= 0f) return;
        m_healthOverTimeTimer += dt;
        if (m_healthOverTimeTimer < m_healthOverTimeInterval) return;
        m_healthOverTimeTimer -= m_healthOverTimeInterval;
        m_character.Heal(m_healthOverTime / Mathf.Max(1f, m_healthOverTimeDuration / m_healthOverTimeInterval));
    }

    public override void ModifySkillLevel(Skills.SkillType skill, ref float level)
    {
        if (m_skillLevel == Skills.SkillType.All || m_skillLevel == skill) level += m_skillLevelModifier;
        if (m_skillLevel2 == Skills.SkillType.All || m_skillLevel2 == skill) level += m_skillLevelModifier2;
    }

    public override void ModifyDamageMods(ref HitData.DamageModifiers modifiers) => modifiers.Apply(m_mods);
}
