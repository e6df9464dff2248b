// Stand-in for the game: its characters, weapons, projectiles, damage, world, language and network
// lookups, with only the members that the plug-in and the host call. Projectiles fly for real in the
// game's fixed 0.02 s steps, with gravity and quadratic drag, and damage what they hit; a shot has no
// random spread here, and the world is what the host builds.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using UnityEngine;

public class Character : MonoBehaviour
{
    public string m_name;
    public WeakSpot[] m_weakSpots = new WeakSpot[0];
    public HitData.DamageModifiers m_damageModifiers;
    public Transform m_eye;
    public Vector3 m_velocity;
    public bool m_flying;
    public bool m_tamed;
    protected Quaternion m_lookYaw = Quaternion.identity;
    private float m_backstabTime = -1000f;
    private float m_staggerUntil = -1f;
    private float m_health = 100f, m_maxHealth = 100f;
    private ZDO m_zdo;

    protected virtual void Awake()
    {
        m_zdo = ZDOMan.instance?.CreateNewZDO();
    }

    public static List<Character> GetAllCharacters() => Object.FindObjectsOfType<Character>().ToList();

    // the body is the box collider on the character's own object
    public Vector3 GetCenterPoint() => GetComponent<Collider>().bounds.center;
    public Vector3 GetHeadPoint() => GetComponent<Collider>().bounds.max - new Vector3(GetRadius(), 0f, GetRadius());
    public float GetRadius() => GetComponent<Collider>().bounds.extents.x;
    public Vector3 GetVelocity() => m_velocity;
    public bool IsFlying() => m_flying;
    public bool IsTamed() => m_tamed;
    public bool IsDead() => m_health <= 0f;
    public float GetHealth() => m_health;
    public void SetHealth(float health) => m_health = Mathf.Clamp(health, 0f, m_maxHealth);
    public void SetMaxHealth(float health) => m_health = m_maxHealth = health;
    public bool IsStaggering() => Time.time < m_staggerUntil;
    public BaseAI GetBaseAI() => GetComponent<BaseAI>();
    public ZDOID GetZDOID() => m_zdo.m_uid;
    public HitData.DamageModifiers GetDamageModifiers(WeakSpot weakSpot = null) => weakSpot != null ? weakSpot.m_damageModifiers : m_damageModifiers;

    // resistances, then the sneak bonus on an unalerted creature (once per 300 s), then double damage while
    // staggered; a hit taking a quarter of the full health or more staggers for 2 s
    public void Damage(HitData hit, WeakSpot weakSpot)
    {
        hit.ApplyResistance(GetDamageModifiers(weakSpot), out _);
        float damage = hit.GetTotalDamage();
        BaseAI ai = GetBaseAI();
        if (ai != null && !ai.IsAlerted() && hit.m_backstabBonus > 1f && Time.time - m_backstabTime > 300f)
        {
            damage *= hit.m_backstabBonus;
            m_backstabTime = Time.time;
        }
        if (IsStaggering()) damage *= 2f;
        if (damage >= m_maxHealth * 0.25f) m_staggerUntil = Time.time + 2f;
        ai?.SetAlerted(true);
        SetHealth(m_health - damage);
    }

    private void FixedUpdate()
    {
        if (!IsDead()) transform.position += m_velocity * 0.02f;
    }
}

public class Humanoid : Character
{
    public ItemDrop.ItemData m_rightItem;
    public Inventory m_inventory = new Inventory();

    public ItemDrop.ItemData GetCurrentWeapon() => m_rightItem;
    public Inventory GetInventory() => m_inventory;

    // fires the weapon's attack at once; false without the weapon or the ammo it needs
    public bool StartAttack(Character target, bool secondaryAttack)
    {
        ItemDrop.ItemData weapon = GetCurrentWeapon();
        Attack attack = weapon == null ? null : secondaryAttack ? weapon.m_shared.m_secondaryAttack : weapon.m_shared.m_attack;
        ItemDrop.ItemData ammo = string.IsNullOrEmpty(weapon?.m_shared.m_ammoType) ? null : m_inventory.GetAmmoItem(weapon.m_shared.m_ammoType);
        if (attack == null || (ammo == null && !string.IsNullOrEmpty(weapon.m_shared.m_ammoType))) return false;
        // The projectile leaves at once here. In the game this call only starts the attack, which
        // costs stamina, and the projectile is launched later during the attack's animation.
        return attack.Clone().Fire(this, weapon, ammo, this is Player p ? p.GetAttackDrawPercentage() : 1f);
    }
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    public float m_attackDraw;
    public readonly Dictionary<Skills.SkillType, float> m_skillLevels = new Dictionary<Skills.SkillType, float>();
    private float m_lookPitch;

    protected override void Awake()
    {
        base.Awake();
        m_localPlayer = this;
    }

    public bool IsDrawingBow() => m_attackDraw > 0f;
    public float GetAttackDrawPercentage() => m_attackDraw;
    public bool IsRunning() => Input.GetKey(KeyCode.LeftShift);
    public float GetSkillFactor(Skills.SkillType skill) => m_skillLevels.TryGetValue(skill, out float level) ? level / 100f : 0f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetMouseLook(Vector2 mouseLook)
    {
        m_lookYaw = m_lookYaw * Quaternion.Euler(0f, mouseLook.x, 0f);
        m_lookPitch = Mathf.Clamp(m_lookPitch - mouseLook.y, -89f, 89f);
    }

    public void SetLookDir(Vector3 dir)
    {
        m_lookYaw = Quaternion.LookRotation(new Vector3(dir.x, 0f, dir.z));
        m_lookPitch = -Mathf.Asin(dir.normalized.y) * Mathf.Rad2Deg;
    }

    // the eye, and the camera under it, take the look at the end of the frame
    private void LateUpdate()
    {
        m_eye.rotation = m_lookYaw * Quaternion.Euler(m_lookPitch, 0f, 0f);
    }
}

public class PlayerController : MonoBehaviour
{
    // the game reads its controls here; the host hands the mouse to Player.SetMouseLook itself
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void LateUpdate()
    {
    }
}

public class Skills
{
    public enum SkillType { None, Clubs, Spears, Bows, Crossbows, ElementalMagic }
}

public class Inventory
{
    public readonly List<ItemDrop.ItemData> m_items = new List<ItemDrop.ItemData>();

    public ItemDrop.ItemData GetAmmoItem(string ammoName) => m_items.FirstOrDefault(i => i.m_shared.m_ammoType == ammoName);
}

public class ItemDrop : MonoBehaviour
{
    public class ItemData
    {
        public SharedData m_shared = new SharedData();

        public HitData.DamageTypes GetDamage() => m_shared.m_damages;

        public class SharedData
        {
            public string m_name;
            public string m_ammoType;
            public Skills.SkillType m_skillType;
            public float m_backstabBonus = 1f;
            public HitData.DamageTypes m_damages;
            public Attack m_attack;
            public Attack m_secondaryAttack;
        }
    }
}

public class Attack
{
    public GameObject m_attackProjectile;
    public float m_projectileVel = 10f;
    public float m_projectileVelMin = 2f;
    public float m_projectileAccuracy = 10f;
    public float m_projectileAccuracyMin = 20f;
    public float m_launchAngle;
    public int m_projectiles = 1;
    public int m_projectileBursts = 1;
    public bool m_bowDraw;
    public bool m_consumeItem;
    private Humanoid m_character;
    private ItemDrop.ItemData m_weapon;
    private ItemDrop.ItemData m_ammoItem;
    private float m_attackDrawPercentage;

    internal Attack Clone() => (Attack)MemberwiseClone();

    // one projectile, the ammo's where it has one; the launch angle tips the aim down by that many degrees
    internal bool Fire(Humanoid character, ItemDrop.ItemData weapon, ItemDrop.ItemData ammo, float draw)
    {
        m_character = character;
        m_weapon = weapon;
        m_ammoItem = ammo;
        m_attackDrawPercentage = draw;
        // No ammo is taken from the inventory here, while the game uses up ammo with each shot.
        GameObject prefab = ammo?.m_shared.m_attack?.m_attackProjectile ?? m_attackProjectile;
        if (prefab == null) return false;
        GetProjectileSpawnPoint(out Vector3 spawnPoint, out Vector3 aimDir);
        float pitch = Mathf.Asin(Mathf.Clamp(aimDir.normalized.y, -1f, 1f)) * Mathf.Rad2Deg - m_launchAngle;
        Vector3 dir = Quaternion.Euler(-pitch, Mathf.Atan2(aimDir.x, aimDir.z) * Mathf.Rad2Deg, 0f) * Vector3.forward;
        HitData.DamageTypes damage = weapon.GetDamage();
        if (ammo != null) damage.Add(ammo.GetDamage());
        damage.Modify(m_bowDraw ? draw : 1f);
        float speed = m_bowDraw ? Mathf.Lerp(m_projectileVelMin, m_projectileVel, draw) : m_projectileVel;
        Object.Instantiate(prefab.GetComponent<Projectile>()).Setup(character, spawnPoint, dir * speed, damage, weapon.m_shared.m_backstabBonus);
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void GetProjectileSpawnPoint(out Vector3 spawnPoint, out Vector3 aimDir)
    {
        spawnPoint = m_character.m_eye.position;
        aimDir = m_character.m_eye.forward;
    }
}

public class Projectile : MonoBehaviour
{
    public float m_gravity;
    public float m_drag;
    public float m_ttl = 4f;
    public float m_aoe;
    public bool m_spawnOnTerrain = true;
    public bool m_spawnOnWearNTear = true;
    public bool m_groundHitOnly;
    public bool m_staticHitOnly;
    public Vector3 m_vel;
    public Collider m_hit;
    private Character m_owner;
    private HitData.DamageTypes m_damage;
    private float m_backstabBonus;
    private float m_age;

    public void Setup(Character owner, Vector3 position, Vector3 velocity, HitData.DamageTypes damage, float backstabBonus)
    {
        m_owner = owner;
        transform.position = position;
        m_vel = velocity;
        m_damage = damage;
        m_backstabBonus = backstabBonus;
    }

    public static GameObject FindHitObject(Collider collider) =>
        collider.attachedRigidbody != null ? collider.attachedRigidbody.gameObject : collider.gameObject;

    private void FixedUpdate()
    {
        const float dt = 0.02f;
        m_vel.y -= m_gravity * dt;
        float v = m_vel.magnitude;
        if (v > 0f) m_vel -= m_vel / v * (v * v * m_drag * dt);
        Vector3 next = transform.position + m_vel * dt;
        if (Physics.Linecast(transform.position, next, out RaycastHit hit, ~0, QueryTriggerInteraction.Ignore))
        {
            transform.position = hit.point;
            OnHit(hit.collider, hit.point, false);
        }
        else if ((m_age += dt) >= m_ttl) Destroy(gameObject);
        else transform.position = next;
    }

    // a blast damages every character within its radius; a grapple takes hold on anything but a character
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnHit(Collider collider, Vector3 hitPoint, bool water)
    {
        m_hit = collider;
        Character struck = collider.GetComponentInParent<Character>();
        foreach (Character c in Character.GetAllCharacters())
        {
            if (c == struck || (m_aoe > 0f && c != m_owner && Vector3.Distance(c.GetCenterPoint(), hitPoint) <= m_aoe))
                c.Damage(new HitData { m_damage = m_damage, m_backstabBonus = m_backstabBonus }, c == struck ? collider.GetComponent<WeakSpot>() : null);
        }
        GrapplingPoint grapple = GetComponent<GrapplingPoint>();
        if (struck == null && grapple != null && FindHitObject(collider).GetComponent<GrapplingBlocker>() == null) grapple.Activate(m_owner);
        Destroy(gameObject);
    }
}

public class GrapplingPoint : MonoBehaviour
{
    public float m_maxLength = 30f;
    public Character m_holder;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Activate(Character character)
    {
        m_holder = character;
    }
}

public class GrapplingBlocker : MonoBehaviour { }

public interface IDestructible { }

public class WearNTear : MonoBehaviour, IDestructible { }

public class Heightmap : MonoBehaviour
{
    public enum Biome { None, Meadows, BlackForest, Swamp, Mountain, Plains, Mistlands, AshLands, DeepNorth, Ocean }
}

public class WeakSpot : MonoBehaviour
{
    public Collider m_collider;
    public HitData.DamageModifiers m_damageModifiers;
}

public class BaseAI : MonoBehaviour
{
    private bool m_alerted;
    public bool IsAlerted() => m_alerted;
    public void SetAlerted(bool alert) => m_alerted = alert;
}

public class HitData
{
    public DamageTypes m_damage;
    public float m_backstabBonus = 1f;

    public HitData Clone() => (HitData)MemberwiseClone();
    public float GetTotalDamage() => m_damage.GetTotalDamage();

    // scales each damage type by its modifier; the significant one is the modifier of the largest type
    public void ApplyResistance(DamageModifiers mods, out DamageModifier significantModifier)
    {
        float most = 0f;
        significantModifier = DamageModifier.Normal;
        Scale(ref m_damage.m_blunt, mods.m_blunt, ref most, ref significantModifier);
        Scale(ref m_damage.m_slash, mods.m_slash, ref most, ref significantModifier);
        Scale(ref m_damage.m_pierce, mods.m_pierce, ref most, ref significantModifier);
        Scale(ref m_damage.m_fire, mods.m_fire, ref most, ref significantModifier);
        Scale(ref m_damage.m_frost, mods.m_frost, ref most, ref significantModifier);
        Scale(ref m_damage.m_poison, mods.m_poison, ref most, ref significantModifier);
        Scale(ref m_damage.m_spirit, mods.m_spirit, ref most, ref significantModifier);
    }

    private static void Scale(ref float damage, DamageModifier mod, ref float most, ref DamageModifier significant)
    {
        if (damage > most)
        {
            most = damage;
            significant = mod;
        }
        damage *= mod switch
        {
            DamageModifier.Resistant => 0.5f,
            DamageModifier.VeryResistant => 0.25f,
            DamageModifier.Weak => 1.5f,
            DamageModifier.VeryWeak => 2f,
            DamageModifier.Immune => 0f,
            _ => 1f,
        };
    }

    public enum DamageModifier { Normal, Resistant, Weak, Immune, VeryResistant, VeryWeak }

    public struct DamageModifiers
    {
        public DamageModifier m_blunt, m_slash, m_pierce, m_fire, m_frost, m_poison, m_spirit;
    }

    public struct DamageTypes
    {
        public float m_blunt, m_slash, m_pierce, m_fire, m_frost, m_poison, m_spirit;

        public float GetTotalDamage() => m_blunt + m_slash + m_pierce + m_fire + m_frost + m_poison + m_spirit;

        public void Add(DamageTypes o)
        {
            m_blunt += o.m_blunt; m_slash += o.m_slash; m_pierce += o.m_pierce; m_fire += o.m_fire;
            m_frost += o.m_frost; m_poison += o.m_poison; m_spirit += o.m_spirit;
        }

        public void Modify(float f)
        {
            m_blunt *= f; m_slash *= f; m_pierce *= f; m_fire *= f; m_frost *= f; m_poison *= f; m_spirit *= f;
        }
    }
}

public class Localization
{
    public static Localization instance { get; } = new Localization();
    private readonly Dictionary<string, string> m_words = new Dictionary<string, string>();
    private string m_language = "English";

    public string GetSelectedLanguage() => m_language;

    public void SetLanguage(string language)
    {
        m_language = language;
        // Only the words are cleared here, and none of the new language is loaded until AddWord
        // supplies it. The game loads that language's translations when it switches.
        m_words.Clear();
    }

    public void AddWord(string key, string text) => m_words[key] = text;

    // each $key becomes its word in the selected language; an unknown key stays as it is
    public string Localize(string text) =>
        Regex.Replace(text ?? "", @"\$\w+", m => m_words.TryGetValue(m.Value.Substring(1), out string word) ? word : m.Value);
}

public struct ZDOID
{
    public long UserID { get; }
    public uint ID { get; }

    public ZDOID(long userID, uint id)
    {
        UserID = userID;
        ID = id;
    }
}

public class ZDO
{
    public ZDOID m_uid;
}

public class ZDOMan
{
    public static ZDOMan instance;
    private readonly long m_sessionID;
    private uint m_nextUid;
    private readonly Dictionary<ZDOID, ZDO> m_objects = new Dictionary<ZDOID, ZDO>();

    public ZDOMan(long sessionID)
    {
        m_sessionID = sessionID;
        instance = this;
    }

    public ZDO CreateNewZDO()
    {
        var zdo = new ZDO { m_uid = new ZDOID(m_sessionID, ++m_nextUid) };
        m_objects[zdo.m_uid] = zdo;
        return zdo;
    }

    public ZDO GetZDO(ZDOID id) => m_objects.TryGetValue(id, out ZDO zdo) ? zdo : null;
}

public class ZNetScene
{
    public static ZNetScene instance;

    public ZNetScene() => instance = this;

    // the loaded object that carries this ZDO, or null when it is not loaded
    public GameObject FindInstance(ZDO zdo) =>
        Character.GetAllCharacters().FirstOrDefault(c => c.GetZDOID().Equals(zdo.m_uid))?.gameObject;
}

public static class Utils
{
    // the object's name without the "(Clone)" that instancing adds
    public static string GetPrefabName(GameObject go)
    {
        int cut = go.name.IndexOf('(');
        return cut < 0 ? go.name : go.name.Substring(0, cut).TrimEnd();
    }
}

public class GameCamera : MonoBehaviour
{
    public static GameCamera instance;
    private void Awake() => instance = this;
}

public class EnvMan : MonoBehaviour
{
    public static EnvMan instance;
    public bool m_night;
    public bool m_moonlit;
    public Heightmap.Biome m_biome = Heightmap.Biome.Meadows;

    private void Awake() => instance = this;
    public bool IsNight() => m_night;
    public bool IsMoonlit() => m_night && m_moonlit;
    public Heightmap.Biome GetCurrentBiome() => m_biome;
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft, Center }

    public static MessageHud instance;
    private void Awake() => instance = this;

    // the screen is not drawn here: the message goes to standard output
    public void ShowMessage(MessageType type, string text) => System.Console.WriteLine($"[message] {text}");
}
