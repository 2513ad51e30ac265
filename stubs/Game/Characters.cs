// Stand-in for the game's creatures and players (Character, Humanoid, Player, Skills, HitData, AI), written for
// this project: plain health, damage, equipment, food and custom data, enough for the plug-in's code to run.
using System;
using System.Collections.Generic;
using UnityEngine;

public interface Hoverable
{
    string GetHoverText();
    string GetHoverName();
}

public interface Interactable
{
    bool Interact(Humanoid user, bool hold, bool alt);
    bool UseItem(Humanoid user, ItemDrop.ItemData item);
}

public class Character : MonoBehaviour
{
    public enum Faction { Players, AnimalsVeg, ForestMonsters, Undead, MountainMonsters, Boss, Dverger, PlayerSpawned }

    private static readonly List<Character> s_characters = new List<Character>();

    public string m_name = "";
    public Faction m_faction = Faction.ForestMonsters;
    public bool m_boss;
    public float m_health = 10f;
    public List<HitData.DamageModPair> m_damageModifiers = new List<HitData.DamageModPair>();

    protected ZNetView m_nview;
    protected SEMan m_seman;
    protected float m_currentHealth;
    protected bool m_dead;
    protected bool m_tamed;

    public static List<Character> GetAllCharacters() => s_characters;

    protected virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_seman = new SEMan(this, m_nview);
        m_currentHealth = GetMaxHealth();
        s_characters.Add(this);
    }

    protected virtual void OnDestroy() => s_characters.Remove(this);

    protected virtual void Update() => m_seman.Update(Time.deltaTime);

    public SEMan GetSEMan() => m_seman;
    public virtual bool IsPlayer() => false;
    public bool IsBoss() => m_boss;
    public virtual bool IsDead() => m_dead;
    public bool IsTamed() => m_tamed;

    public void SetTamed(bool tamed)
    {
        m_tamed = tamed;
        if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set("tamed", tamed);
    }

    public float GetHealth() => m_currentHealth;
    public virtual float GetMaxHealth() => m_health;
    public void SetHealth(float health) => m_currentHealth = Mathf.Min(health, GetMaxHealth());

    /// <summary>
    /// In this stub showText is ignored and nothing is displayed. The real Heal shows the healed
    /// amount when it is set.
    /// </summary>
    public void Heal(float hp, bool showText = true)
    {
        if (hp > 0f && !IsDead()) SetHealth(GetHealth() + hp);
    }

    public Vector3 GetCenterPoint() => transform.position + Vector3.up;
    public bool InInterior() => transform.position.y > 3000f;
    public virtual Skills GetSkills() => null;
    public virtual void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null) { }

    /// <summary>A hit lands: resistances of the target and its status effects scale it, then it is applied.</summary>
    public void Damage(HitData hit)
    {
        if (IsDead()) return;
        HitData.DamageModifiers mods = new HitData.DamageModifiers();
        mods.Apply(m_damageModifiers);
        m_seman.ModifyDamageMods(ref mods);
        hit.ApplyResistance(mods);
        ApplyDamage(hit, true, true);
    }

    /// <summary>
    /// Both flags are ignored in this stub, which only subtracts the total. The real ApplyDamage
    /// shows damage text and plays hit effects when they are set.
    /// </summary>
    public void ApplyDamage(HitData hit, bool showDamageText, bool triggerEffects)
    {
        if (IsDead()) return;
        m_currentHealth -= hit.GetTotalDamage();
        CheckDeath();
    }

    public void CheckDeath()
    {
        if (!m_dead && GetHealth() <= 0f) OnDeath();
    }

    protected virtual void OnDeath()
    {
        m_dead = true;
        m_seman.RemoveAllStatusEffects(true);
        if (!IsPlayer()) Destroy(gameObject);
    }
}

public class Humanoid : Character
{
    public Inventory m_inventory = new Inventory("Inventory", null, 8, 4);
    public ItemDrop.ItemData m_unarmedWeapon;
    protected ItemDrop.ItemData m_rightItem, m_leftItem, m_helmetItem, m_chestItem, m_legItem, m_shoulderItem, m_trinketItem;
    protected Attack m_currentAttack;
    protected float m_attackTimer;

    public Inventory GetInventory() => m_inventory;

    protected override void Update()
    {
        base.Update();
        if (m_currentAttack != null && (m_attackTimer -= Time.deltaTime) <= 0f) m_currentAttack = null;
    }

    public ItemDrop.ItemData GetCurrentWeapon() => m_rightItem ?? m_leftItem ?? m_unarmedWeapon;
    public bool InAttack() => m_currentAttack != null;

    /// <summary>Swings the current weapon if the stamina for it is there; the swing lasts its attack's duration.</summary>
    public bool StartAttack(Character target, bool secondaryAttack)
    {
        ItemDrop.ItemData weapon = GetCurrentWeapon();
        if (weapon == null || InAttack()) return false;
        Attack attack = weapon.m_shared.m_attack.Clone();
        if (!attack.Start(this, weapon)) return false;
        m_currentAttack = attack;
        m_attackTimer = attack.m_attackDuration;
        return true;
    }

    public virtual bool HaveStamina(float amount) => true;
    public virtual void UseStamina(float amount) { }

    public bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        switch (item.m_shared.m_itemType)
        {
            case ItemDrop.ItemData.ItemType.Helmet: Swap(ref m_helmetItem, item); break;
            case ItemDrop.ItemData.ItemType.Chest: Swap(ref m_chestItem, item); break;
            case ItemDrop.ItemData.ItemType.Legs: Swap(ref m_legItem, item); break;
            case ItemDrop.ItemData.ItemType.Shoulder: Swap(ref m_shoulderItem, item); break;
            case ItemDrop.ItemData.ItemType.Trinket: Swap(ref m_trinketItem, item); break;
            case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft: Swap(ref m_leftItem, item); break;
            case ItemDrop.ItemData.ItemType.OneHandedWeapon: Swap(ref m_rightItem, item); break;
            default: return false;
        }
        return true;
    }

    private static void Swap(ref ItemDrop.ItemData slot, ItemDrop.ItemData item)
    {
        if (slot != null) slot.m_equipped = false;
        slot = item;
        item.m_equipped = true;
    }

    public void UnequipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null) return;
        if (m_rightItem == item) m_rightItem = null;
        if (m_leftItem == item) m_leftItem = null;
        if (m_helmetItem == item) m_helmetItem = null;
        if (m_chestItem == item) m_chestItem = null;
        if (m_legItem == item) m_legItem = null;
        if (m_shoulderItem == item) m_shoulderItem = null;
        if (m_trinketItem == item) m_trinketItem = null;
        item.m_equipped = false;
    }

    protected IEnumerable<ItemDrop.ItemData> Equipped()
    {
        foreach (ItemDrop.ItemData i in new[] { m_rightItem, m_leftItem, m_helmetItem, m_chestItem, m_legItem, m_shoulderItem, m_trinketItem })
            if (i != null) yield return i;
    }
}

public class Player : Humanoid
{
    public class Food
    {
        public string m_name;
        public ItemDrop.ItemData m_item;
        public float m_time;
        public float m_health, m_stamina, m_eitr;
    }

    public static Player m_localPlayer;
    private static readonly List<Player> s_players = new List<Player>();

    public Dictionary<string, string> m_customData = new Dictionary<string, string>();
    public float m_baseHP = 25f;
    public float m_baseStamina = 50f;
    public int m_maxFoods = 3;
    public float m_upgradeRoll = 0.35f;
    public GameObject m_hovering;
    public bool m_intro, m_teleporting;

    private string m_playerName = "";
    private long m_playerID;
    private float m_stamina;
    private float m_adrenaline;
    private List<Food> m_foods = new List<Food>();
    private Vector3 m_skinColor = Vector3.one;
    private Vector3 m_hairColor = Vector3.one;
    private string m_hairItem = "";
    private string m_beardItem = "";
    private int m_modelIndex;
    private Skills m_skills;

    protected override void Awake()
    {
        m_faction = Faction.Players;
        base.Awake();
        m_skills = GetComponent<Skills>() ?? gameObject.AddComponent<Skills>();
        m_stamina = GetMaxStamina();
        s_players.Add(this);
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();
        s_players.Remove(this);
        if (m_localPlayer == this) m_localPlayer = null;
    }

    public void SetLocalPlayer() => m_localPlayer = this;
    public override bool IsPlayer() => true;
    public override Skills GetSkills() => m_skills;
    public string GetPlayerName() => m_playerName;
    public long GetPlayerID() => m_playerID;
    public void SetPlayerID(long id, string name) { m_playerID = id; m_playerName = name; }
    public bool InIntro() => m_intro;
    public bool IsTeleporting() => m_teleporting;
    public GameObject GetHoverObject() => m_hovering;
    public Heightmap.Biome GetCurrentBiome() => Heightmap.FindBiome(transform.position);

    protected override void Update()
    {
        base.Update();
        for (int i = m_foods.Count - 1; i >= 0; i--)
            if ((m_foods[i].m_time -= Time.deltaTime) <= 0f) m_foods.RemoveAt(i);
        // The use key: E on what the crosshair rests on, with Shift for the alternative use.
        if (this == m_localPlayer && m_hovering != null && Input.GetKeyDown(KeyCode.E) && TakeInput())
        {
            Interactable target = m_hovering.GetComponentInParent<Interactable>();
            if (target != null) target.Interact(this, false, Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift));
        }
    }

    public bool TakeInput() => PlayerController.NoWindowHasKeyboard();

    public override void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null)
    {
        if (this == m_localPlayer && MessageHud.instance != null) MessageHud.instance.ShowMessage(type, msg, amount, icon);
    }

    public static void GetPlayersInRange(Vector3 point, float range, List<Player> players)
    {
        foreach (Player p in s_players)
            if (Vector3.Distance(p.transform.position, point) < range) players.Add(p);
    }

    // ---- food, health and stamina
    public bool EatFood(ItemDrop.ItemData item)
    {
        ItemDrop.ItemData.SharedData s = item.m_shared;
        if (s.m_foodBurnTime <= 0f) return false;
        Food f = m_foods.Find(x => x.m_name == s.m_name);
        if (f == null)
        {
            if (m_foods.Count >= m_maxFoods) return false;
            m_foods.Add(f = new Food { m_name = s.m_name });
        }
        f.m_item = item;
        f.m_time = s.m_foodBurnTime;
        f.m_health = s.m_food;
        f.m_stamina = s.m_foodStamina;
        f.m_eitr = s.m_foodEitr;
        return true;
    }

    public List<Food> GetFoods() => m_foods;

    public void GetTotalFoodValue(out float hp, out float stamina, out float eitr)
    {
        hp = m_baseHP;
        stamina = m_baseStamina;
        eitr = 0f;
        foreach (Food f in m_foods)
        {
            hp += f.m_health;
            stamina += f.m_stamina;
            eitr += f.m_eitr;
        }
    }

    public override float GetMaxHealth()
    {
        GetTotalFoodValue(out float hp, out _, out _);
        return hp;
    }

    public float GetMaxStamina()
    {
        GetTotalFoodValue(out _, out float stamina, out _);
        return stamina;
    }

    public float GetMaxEitr()
    {
        GetTotalFoodValue(out _, out _, out float eitr);
        return eitr;
    }

    public float GetStamina() => m_stamina;
    public override bool HaveStamina(float amount) => m_stamina >= amount;
    public override void UseStamina(float amount) => m_stamina = Mathf.Max(0f, m_stamina - amount);

    /// <summary>
    /// In this stub the player is only marked dead. The real player's death also leaves a
    /// tombstone.
    /// </summary>
    protected override void OnDeath()
    {
        m_dead = true;
        m_seman.RemoveAllStatusEffects(true);
    }

    // ---- adrenaline (filled by the trinket the player wears)
    public void AddAdrenaline(float v)
    {
        m_adrenaline = Mathf.Clamp(m_adrenaline + v, 0f, GetMaxAdrenaline());
    }

    public float GetMaxAdrenaline() => m_trinketItem != null ? m_trinketItem.m_shared.m_maxAdrenaline : 0f;

    // ---- gear
    public float GetEquipmentMovementModifier()
    {
        float sum = 0f;
        foreach (ItemDrop.ItemData i in Equipped()) sum += i.m_shared.m_movementModifier;
        return sum;
    }

    public float GetBodyArmor()
    {
        float sum = 0f;
        foreach (ItemDrop.ItemData i in new[] { m_helmetItem, m_chestItem, m_legItem, m_shoulderItem })
            if (i != null) sum += i.GetArmor();
        return sum;
    }

    /// <summary>The roll an upgrade must beat at the forge; lower is better.</summary>
    public float GetItemUpgradeChance(ItemDrop.ItemData item) => m_upgradeRoll;

    // ---- look
    public void SetSkinColor(Vector3 color) => m_skinColor = color;
    public void SetHairColor(Vector3 color) => m_hairColor = color;
    public void SetHair(string hair) => m_hairItem = hair;
    public string GetHair() => m_hairItem;
    public void SetBeard(string beard) => m_beardItem = beard;
    public string GetBeard() => m_beardItem;
    public void SetPlayerModel(int index) => m_modelIndex = index;
    public int GetPlayerModel() => m_modelIndex;

    // ---- the character file
    public void Save(ZPackage pkg)
    {
        pkg.Write(m_customData.Count);
        foreach (KeyValuePair<string, string> kv in m_customData)
        {
            pkg.Write(kv.Key);
            pkg.Write(kv.Value);
        }
        pkg.Write(m_skinColor);
        pkg.Write(m_hairColor);
        pkg.Write(m_hairItem);
        pkg.Write(m_beardItem);
        pkg.Write(m_modelIndex);
        m_inventory.Save(pkg);
        m_skills.Save(pkg);
    }

    public void Load(ZPackage pkg)
    {
        m_customData.Clear();
        for (int n = pkg.ReadInt(); n > 0; n--) m_customData[pkg.ReadString()] = pkg.ReadString();
        m_skinColor = pkg.ReadVector3();
        m_hairColor = pkg.ReadVector3();
        m_hairItem = pkg.ReadString();
        m_beardItem = pkg.ReadString();
        m_modelIndex = pkg.ReadInt();
        m_inventory.Load(pkg);
        m_skills.Load(pkg);
    }
}

public class Skills : MonoBehaviour
{
    public enum SkillType
    {
        None = 0, Swords, Knives, Clubs, Spears, Blocking, Axes, Bows, ElementalMagic, BloodMagic, Unarmed,
        Pickaxes, Sneak, Swim, Fishing, Cooking, Farming, All = 999,
    }

    private readonly Dictionary<SkillType, float> m_levels = new Dictionary<SkillType, float>();

    public float GetSkillLevel(SkillType type) => m_levels.TryGetValue(type, out float l) ? l : 0f;

    public void CheatRaiseSkill(string name, float value, bool showMessage = true)
    {
        SkillType type = (SkillType)Enum.Parse(typeof(SkillType), name, true);
        m_levels[type] = Mathf.Clamp(GetSkillLevel(type) + value, 0f, 100f);
    }

    public void Save(ZPackage pkg)
    {
        pkg.Write(m_levels.Count);
        foreach (KeyValuePair<SkillType, float> kv in m_levels)
        {
            pkg.Write((int)kv.Key);
            pkg.Write(kv.Value);
        }
    }

    public void Load(ZPackage pkg)
    {
        m_levels.Clear();
        for (int n = pkg.ReadInt(); n > 0; n--) m_levels[(SkillType)pkg.ReadInt()] = pkg.ReadSingle();
    }
}

public class HitData
{
    [Flags]
    public enum DamageType { Blunt = 1, Slash = 2, Pierce = 4, Chop = 8, Pickaxe = 16, Fire = 32, Frost = 64, Lightning = 128, Poison = 256, Spirit = 512 }

    /// <summary>
    /// This stub's enum has only Normal and Resistant, so FactorOf halves any type that is listed
    /// at all. The real enum also has Weak, Immune, Ignore, VeryResistant and other values with
    /// their own factors.
    /// </summary>
    public enum DamageModifier { Normal, Resistant }

    public struct DamageModPair
    {
        public DamageType m_type;
        public DamageModifier m_modifier;
    }

    public struct DamageModifiers
    {
        private Dictionary<DamageType, DamageModifier> m_mods;

        public void Apply(List<DamageModPair> pairs)
        {
            if (pairs == null) return;
            m_mods ??= new Dictionary<DamageType, DamageModifier>();
            foreach (DamageModPair p in pairs)
                if (p.m_modifier != DamageModifier.Normal) m_mods[p.m_type] = p.m_modifier;
        }

        // A resistance halves the damage of its type.
        public float FactorOf(DamageType type) => m_mods != null && m_mods.ContainsKey(type) ? 0.5f : 1f;
    }

    public struct DamageTypes
    {
        public float m_damage, m_blunt, m_slash, m_pierce, m_chop, m_pickaxe, m_fire, m_frost, m_lightning, m_poison, m_spirit;

        public float GetTotalDamage() => m_damage + m_blunt + m_slash + m_pierce + m_chop + m_pickaxe + m_fire + m_frost + m_lightning + m_poison + m_spirit;
    }

    public DamageTypes m_damage;
    public Vector3 m_point;
    public Vector3 m_dir;
    public float m_pushForce;
    private Character m_attacker;

    public void SetAttacker(Character attacker) => m_attacker = attacker;
    public Character GetAttacker() => m_attacker;
    public float GetTotalDamage() => m_damage.GetTotalDamage();

    public void ApplyResistance(DamageModifiers mods)
    {
        m_damage.m_blunt *= mods.FactorOf(DamageType.Blunt);
        m_damage.m_slash *= mods.FactorOf(DamageType.Slash);
        m_damage.m_pierce *= mods.FactorOf(DamageType.Pierce);
        m_damage.m_chop *= mods.FactorOf(DamageType.Chop);
        m_damage.m_pickaxe *= mods.FactorOf(DamageType.Pickaxe);
        m_damage.m_fire *= mods.FactorOf(DamageType.Fire);
        m_damage.m_frost *= mods.FactorOf(DamageType.Frost);
        m_damage.m_lightning *= mods.FactorOf(DamageType.Lightning);
        m_damage.m_poison *= mods.FactorOf(DamageType.Poison);
        m_damage.m_spirit *= mods.FactorOf(DamageType.Spirit);
    }
}

[Serializable]
public class Attack
{
    public float m_attackStamina = 10f;
    public float m_attackDuration = 1f;
    private Humanoid m_character;
    private ItemDrop.ItemData m_weapon;

    public Attack Clone() => (Attack)MemberwiseClone();

    public float GetAttackStamina() => m_attackStamina;

    public bool Start(Humanoid character, ItemDrop.ItemData weapon)
    {
        m_character = character;
        m_weapon = weapon;
        float stamina = GetAttackStamina();
        if (!character.HaveStamina(stamina)) return false;
        character.UseStamina(stamina);
        return true;
    }
}

/// <summary>Sits beside a character's Animator and steps its animation events every frame.</summary>
public class CharacterAnimEvent : MonoBehaviour
{
    private Animator m_animator;
    private Character m_character;

    private void Awake()
    {
        m_animator = GetComponent<Animator>();
        m_character = GetComponentInParent<Character>();
    }

    private void Update() => CustomFixedUpdate(Time.deltaTime);

    public void CustomFixedUpdate(float fixedDeltaTime)
    {
        if (m_character == null || m_animator == null) return;
    }
}

public class Tameable : MonoBehaviour
{
}

public class BaseAI : MonoBehaviour
{
    /// <summary>Creatures of another faction are enemies, but tamed and player-made creatures and the Dverger side with players.</summary>
    public static bool IsEnemy(Character a, Character b)
    {
        if (a == b || a.m_faction == b.m_faction) return false;
        bool aPlayers = a.m_faction == Character.Faction.Players, bPlayers = b.m_faction == Character.Faction.Players;
        if (aPlayers && (b.IsTamed() || b.m_faction == Character.Faction.PlayerSpawned || b.m_faction == Character.Faction.Dverger)) return false;
        if (bPlayers && (a.IsTamed() || a.m_faction == Character.Faction.PlayerSpawned || a.m_faction == Character.Faction.Dverger)) return false;
        return true;
    }
}

public class MonsterAI : BaseAI
{
    private GameObject m_follow;

    public void SetFollowTarget(GameObject go) => m_follow = go;
    public GameObject GetFollowTarget() => m_follow;
}
