// The game's part, played from commands: a flat world with the local player at the origin looking along
// +z, the game camera at the eye, a 1920x1080 screen, a few creatures and weapons, and the frame loop in
// the game's order. The plug-in is loaded as the mod loader loads it: a GameObject gets its component.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BallisticLock;
using UnityEngine;
using Object = UnityEngine.Object;

/// <summary>
/// Builds a test world in its constructor, then plays the game's side of each command line: Execute
/// splits the line and reports bad input, Run dispatches it, and most commands end by running one
/// or more Frame calls so the plug-in reacts. Every piece of state lives in the instance fields
/// below and is rebuilt by Clear.
/// </summary>
public sealed class Host
{
    /// <summary>
    /// Seconds per frame. For example, wait 1 runs 1 / 0.02 = 50 frames, and wait 0.03 rounds up to
    /// 2 frames.
    /// </summary>
    private const float Step = 0.02f;
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    // prefab, body size, health, words; the large one has a head that pierce hurts twice as much
    private static readonly Dictionary<string, (Vector3 size, float health, string name)> Creatures = new()
    {
        ["Troll"] = (new Vector3(1.6f, 3.2f, 1.6f), 600f, "enemy_troll"),
        ["Neck"] = (new Vector3(0.6f, 0.5f, 0.6f), 10f, "enemy_neck"),
        ["Deer"] = (new Vector3(0.8f, 1.4f, 1.2f), 40f, "enemy_deer"),
    };

    /// <summary>
    /// Each list pairs with Keys by index, so both must keep the same order and length of 14.
    /// SetLanguage falls back to English for a language not listed here.
    /// </summary>
    private static readonly Dictionary<string, string[]> Words = new()
    {
        ["English"] = new[] { "Troll", "Neck", "Deer", "Bow", "Wood arrow", "arrows", "Crossbow", "Bolt", "bolts", "Spear", "Frost staff", "Bomb", "Grappling hook", "Club" },
        ["Spanish"] = new[] { "Trol", "Neck", "Ciervo", "Arco", "Flecha de madera", "flechas", "Ballesta", "Virote", "virotes", "Lanza", "Bastón de escarcha", "Bomba", "Gancho", "Garrote" },
    };

    private static readonly string[] Keys =
        { "enemy_troll", "enemy_neck", "enemy_deer", "item_bow", "item_arrow", "ammo_arrows", "item_crossbow", "item_bolt", "ammo_bolts", "item_spear", "item_staff", "item_bomb", "item_hook", "item_club" };

    private readonly GameObject _pluginObject;
    private readonly Player _player;
    private readonly EnvMan _env;
    /// <summary>
    /// Keyed by the short names that equip takes. MakeItems refills it, so Clear hands out fresh
    /// item objects.
    /// </summary>
    private readonly Dictionary<string, ItemDrop.ItemData> _items = new();
    /// <summary>
    /// The arrow and bolt items that Ammo(true) copies into the player's inventory.
    /// </summary>
    private readonly List<ItemDrop.ItemData> _ammo = new();
    /// <summary>
    /// Commands number creatures from 1 in spawn order. Clear empties this list, so numbering
    /// starts again at 1.
    /// </summary>
    private readonly List<Character> _creatures = new();
    /// <summary>
    /// Every object that Clear destroys: spawned creatures, walls and torches.
    /// </summary>
    private readonly List<GameObject> _scene = new();
    /// <summary>
    /// A pending mouse delta that the next Frame applies once and then zeroes.
    /// </summary>
    private Vector2 _mouse;

    public Host()
    {
        new ZDOMan(4242L);
        new ZNetScene();
        _env = new GameObject("EnvMan").AddComponent<EnvMan>();
        new GameObject("MessageHud").AddComponent<MessageHud>();
        // A 4000 by 4000 slab, 1 m thick, centred half a metre down so its top face lies at y = 0.
        var ground = new GameObject("Ground") { layer = LayerMask.NameToLayer("terrain") };
        ground.AddComponent<BoxCollider>().size = new Vector3(4000f, 1f, 4000f);
        ground.GetComponent<BoxCollider>().center = new Vector3(0f, -0.5f, 0f);
        ground.AddComponent<Heightmap>();

        var playerObject = new GameObject("Player");
        playerObject.AddComponent<PlayerController>();
        _player = playerObject.AddComponent<Player>();
        _player.m_name = "Player";
        _player.m_eye = new GameObject("Eye").transform;
        _player.m_eye.parent = playerObject.transform;
        _player.m_eye.localPosition = new Vector3(0f, 1.7f, 0f);
        var camera = new GameObject("GameCamera");
        // The camera is a child of the eye, so it sits 1.7 m up and turns with the player's look.
        camera.transform.parent = _player.m_eye;
        camera.AddComponent<Camera>();
        camera.AddComponent<GameCamera>();

        // MakeItems must run before Ammo, because Ammo copies from the _ammo list that MakeItems
        // fills.
        MakeItems();
        Ammo(true);
        SetLanguage("English");

        // The plug-in object is added last, after the player, camera, items and words it works
        // with already exist.
        _pluginObject = new GameObject("BepInEx_Manager");
        _pluginObject.AddComponent<Plugin>();
    }

    public void Execute(string line)
    {
        // Splits on any whitespace, which drops empty entries. Blank lines and lines starting with
        // # do nothing.
        string[] a = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
        if (a.Length == 0 || a[0].StartsWith("#")) return;
        // Only three kinds of errors are caught. FormatException comes from F or int.Parse,
        // IndexOutOfRangeException from a missing a[n], and ArgumentException from the lookups
        // below. Any other exception escapes to Main and ends the input loop.
        try
        {
            Run(a);
        }
        catch (FormatException)
        {
            Console.WriteLine($"bad number in: {line}");
        }
        catch (IndexOutOfRangeException)
        {
            Console.WriteLine($"missing argument in: {line}");
        }
        catch (ArgumentException e)
        {
            Console.WriteLine(e.Message);
        }
    }

    private void Run(string[] a)
    {
        switch (a[0])
        {
            // spawn NAME X Z [tame]. Any fifth word other than tame leaves the creature wild.
            case "spawn": Spawn(a[1], F(a[2]), F(a[3]), a.Length > 4 && a[4] == "tame"); break;
            case "move": Creature(a[1]).transform.position = new Vector3(F(a[2]), 0f, F(a[3])); break;
            case "speed": Creature(a[1]).m_velocity = new Vector3(F(a[2]), 0f, F(a[3])); break;
            case "kill": Creature(a[1]).SetHealth(0f); break;
            // wall X Z WIDTH HEIGHT. The centre is raised by half the height so the wall stands on
            // the ground. For example, wall 0 10 4 3 gives a box centred at (0, 1.5, 10), sized 4
            // by 3 by 0.5.
            case "wall": Box("Wall", "static_solid", new Vector3(F(a[1]), F(a[4]) * 0.5f, F(a[2])), new Vector3(F(a[3]), F(a[4]), 0.5f)); break;
            case "equip": _player.m_rightItem = a[1] == "none" ? null : Item(a[1]); break;
            case "ammo": Ammo(a[1] == "on" ? true : a[1] == "off" ? false : throw new ArgumentException($"ammo takes on or off, not {a[1]}")); break;
            // The look direction runs from the eye to the given world point, not from the origin.
            case "look": _player.SetLookDir(new Vector3(F(a[1]), F(a[2]), F(a[3])) - _player.m_eye.position); Frame(); break;
            case "mouse": _mouse = new Vector2(F(a[1]), F(a[2])); Frame(); break;
            case "press": Input.SetKey(Key(a[1]), true); Frame(); break;
            case "release": Input.SetKey(Key(a[1]), false); Frame(); break;
            case "draw": _player.m_attackDraw = Mathf.Clamp01(F(a[1])); Frame(); break;
            case "fire": Fire(); break;
            // The frame count comes from Step, so one wait can run many plug-in updates.
            case "wait": for (int i = Mathf.CeilToInt(F(a[1]) / Step); i > 0; i--) Frame(); break;
            case "state": Console.WriteLine(LockApi.State()); break;
            case "screen": Screen(); break;
            case "api": Api(a); break;
            case "sky": Sky(a[1]); break;
            // A zero size means Box adds no collider, so a torch only lights the area within its
            // range and blocks no shot or line of sight.
            case "torch": Box("Torch", "Default", new Vector3(F(a[1]), 1f, F(a[2])), Vector3.zero).AddComponent<Light>().range = F(a[3]); break;
            // Any positive density turns fog on with that density. A density of 0 or less turns
            // fog off.
            case "fog": RenderSettings.fog = F(a[1]) > 0f; RenderSettings.fogDensity = F(a[1]); break;
            // Parses case-insensitively, and an unknown biome raises ArgumentException, which
            // Execute prints.
            case "biome": _env.m_biome = Enum.Parse<Heightmap.Biome>(a[1], true); break;
            case "lang": SetLanguage(a[1]); break;
            case "clear": Clear(); break;
            default: Console.WriteLine($"unknown command: {a[0]}"); break;
        }
    }

    // one frame in the game's order: time and input, Update, the mouse look, LateUpdate, OnGUI, then the
    // fixed step of every creature and projectile
    private void Frame()
    {
        // Time moves on before the plug-in's Update, so that frame sees a time step of Step.
        Time.Advance(Step);
        _pluginObject.SendMessage("Update");
        _player.SetMouseLook(_mouse);
        // Zeroing the delta makes one mouse command turn the view once, not on every later frame.
        _mouse = Vector2.zero;
        _player.SendMessage("LateUpdate");
        _pluginObject.SendMessage("LateUpdate");
        // The list is emptied before OnGUI, so the screen command shows only what the latest frame
        // drew.
        GUI.Drawn.Clear();
        _pluginObject.SendMessage("OnGUI");
        // Creatures and then projectiles take their fixed step after the plug-in has drawn. A shot
        // fired this frame therefore moves after the plug-in has seen it.
        foreach (Character c in Object.FindObjectsOfType<Character>()) c.SendMessage("FixedUpdate");
        foreach (Projectile p in Object.FindObjectsOfType<Projectile>()) p.SendMessage("FixedUpdate");
        // Input moves on only after every reader in this frame has run.
        Input.Advance();
    }

    private void Spawn(string prefab, float x, float z, bool tame)
    {
        if (!Creatures.TryGetValue(prefab, out var kind)) throw new ArgumentException($"no creature {prefab}");
        var go = new GameObject(prefab + "(Clone)") { layer = LayerMask.NameToLayer("character") };
        go.transform.position = new Vector3(x, 0f, z);
        var body = go.AddComponent<BoxCollider>();
        body.size = kind.size;
        // The collider centre is raised by half the body height so the box rests on y = 0.
        body.center = new Vector3(0f, kind.size.y * 0.5f, 0f);
        go.AddComponent<BaseAI>();
        Character c = go.AddComponent<Character>();
        c.m_name = "$" + kind.name;
        c.m_tamed = tame;
        c.SetMaxHealth(kind.health);
        // Only the troll gets a head weak spot, 0.4 m above its body top. The head takes very weak
        // pierce damage.
        if (prefab == "Troll")
        {
            var head = new GameObject("Head") { layer = go.layer };
            head.transform.parent = go.transform;
            head.transform.localPosition = new Vector3(0f, kind.size.y + 0.4f, 0f);
            WeakSpot spot = head.AddComponent<WeakSpot>();
            spot.m_collider = head.AddComponent<BoxCollider>();
            ((BoxCollider)spot.m_collider).size = new Vector3(0.8f, 0.8f, 0.8f);
            spot.m_damageModifiers.m_pierce = HitData.DamageModifier.VeryWeak;
            c.m_weakSpots = new[] { spot };
        }
        _creatures.Add(c);
        _scene.Add(go);
        ZDOID id = c.GetZDOID();
        // The printed number equals the creature's position in _creatures, which move, speed, kill
        // and api lock take.
        Console.WriteLine($"creature {_creatures.Count}: {prefab} id {id.UserID}:{id.ID}");
    }

    private GameObject Box(string name, string layer, Vector3 at, Vector3 size)
    {
        var go = new GameObject(name) { layer = LayerMask.NameToLayer(layer) };
        go.transform.position = at;
        if (size.sqrMagnitude > 0f) go.AddComponent<BoxCollider>().size = size;
        _scene.Add(go);
        return go;
    }

    private void Fire()
    {
        ItemDrop.ItemData weapon = _player.GetCurrentWeapon();
        // The secondary attack is used when the primary launches nothing but a secondary exists.
        // For example, the spear's primary is an empty Attack, so fire throws the spear.
        bool secondary = weapon != null && weapon.m_shared.m_attack.m_attackProjectile == null && weapon.m_shared.m_secondaryAttack != null;
        // Health is recorded before the shot so that only the creatures whose health changed are
        // reported, including those hit by splash damage.
        var before = _creatures.ToDictionary(c => c, c => c.GetHealth());
        if (!_player.StartAttack(null, secondary))
        {
            Console.WriteLine("nothing fired");
            return;
        }

        _player.m_attackDraw = 0f;
        // The last Projectile that FindObjectsOfType returns is treated as the shot just fired.
        Projectile shot = Object.FindObjectsOfType<Projectile>().Last();
        Vector3 v = shot.m_vel;
        // Elevation is asin(vy / |v|). Bearing is atan2(vx, vz), where 0 points along +z and
        // positive angles turn toward +x. For example, v = (0, 30, 51.96) prints 60.0 m/s,
        // elevation 30.00, bearing 0.00.
        Console.WriteLine(string.Format(Inv, "fired at {0:F1} m/s, elevation {1:F2}, bearing {2:F2}",
            v.magnitude, Mathf.Asin(v.y / v.magnitude) * Mathf.Rad2Deg, Mathf.Atan2(v.x, v.z) * Mathf.Rad2Deg));
        GrapplingPoint grapple = shot.GetComponent<GrapplingPoint>();
        // Runs at most 1000 frames, which is 20 seconds. The loop stops as soon as the destroyed
        // projectile compares equal to null.
        for (int i = 0; i < 1000 && shot != null; i++) Frame();
        Collider hit = shot.m_hit;
        Character struck = hit == null ? null : hit.GetComponentInParent<Character>();
        // A creature hit is reported by its number. When the collider is a weak spot, its object
        // name, such as Head, is added.
        string what = hit == null ? "nothing"
            : struck != null ? $"creature {_creatures.IndexOf(struck) + 1}" + (hit.GetComponent<WeakSpot>() != null ? $" ({hit.gameObject.name})" : "")
            : hit.gameObject.name;
        Console.WriteLine($"hit {what} at {shot.transform.position}");
        foreach (Character c in _creatures.Where(c => c.GetHealth() != before[c]))
        {
            Console.WriteLine(string.Format(Inv, "creature {0} took {1:F1}, health {2:F1}", _creatures.IndexOf(c) + 1, before[c] - c.GetHealth(), c.GetHealth()));
        }
        if (grapple is not null && grapple.m_holder != null) Console.WriteLine("the grapple took hold");
    }

    private void Screen()
    {
        foreach (string drawn in GUI.Drawn) Console.WriteLine(drawn);
        // Lists the enabled lines, which includes the plug-in's path and blast ring, with their
        // end points, colour and whether each closes into a loop.
        foreach (LineRenderer line in Object.FindObjectsOfType<LineRenderer>().Where(l => l.enabled))
        {
            Console.WriteLine($"line {line.gameObject.name}: {line.positionCount} points from {line.GetPosition(0)} to {line.GetPosition(line.positionCount - 1)} {line.startColor}" + (line.loop ? " loop" : ""));
        }
    }

    // another mod's call, by reflection, with no reference to the plug-in
    private void Api(string[] a)
    {
        // Found by its assembly-qualified name through reflection, the way another mod would reach
        // it without a compile-time reference.
        Type api = Type.GetType("BallisticLock.LockApi, BallisticLock");
        if (a[1] == "lock")
        {
            ZDOID id = Creature(a[2]).GetZDOID();
            // Lock takes the two parts of the creature's ZDOID, and its return value is printed as
            // is.
            Console.WriteLine(api.GetMethod("Lock").Invoke(null, new object[] { id.UserID, id.ID }));
        }
        else if (a[1] == "release") api.GetMethod("Release").Invoke(null, null);
        else throw new ArgumentException($"api takes lock N or release, not {a[1]}");
    }

    private void Sky(string sky)
    {
        if (sky != "day" && sky != "night" && sky != "moon") throw new ArgumentException($"sky takes day, night or moon, not {sky}");
        // Night and moon both count as night, and only moon makes the night moonlit.
        _env.m_night = sky != "day";
        _env.m_moonlit = sky == "moon";
    }

    private void SetLanguage(string language)
    {
        Localization.instance.SetLanguage(language);
        // The chosen word list is added under the same keys, replacing the previous language's
        // words.
        string[] words = Words.TryGetValue(language, out string[] w) ? w : Words["English"];
        for (int i = 0; i < Keys.Length; i++) Localization.instance.AddWord(Keys[i], words[i]);
    }

    // back to an empty world in daylight with new items, nothing locked, nothing held, looking along +z
    private void Clear()
    {
        // Clear works in this order: remove the scene, release the keys and the lock, rebuild the
        // items, then reset the view, sky and words. The closing Frame lets the plug-in see the
        // empty state.
        _scene.ForEach(Object.Destroy);
        _scene.Clear();
        _creatures.Clear();
        foreach (Projectile p in Object.FindObjectsOfType<Projectile>()) Object.Destroy(p.gameObject);
        // Releases every key so that no held key carries over into the next test.
        foreach (KeyCode key in Enum.GetValues<KeyCode>()) Input.SetKey(key, false);
        LockApi.Release();
        MakeItems();
        _player.m_rightItem = null;
        _player.m_attackDraw = 0f;
        _player.SetLookDir(Vector3.forward);
        Ammo(true);
        Sky("day");
        RenderSettings.fog = false;
        _env.m_biome = Heightmap.Biome.Meadows;
        SetLanguage("English");
        Frame();
    }

    private void Ammo(bool on)
    {
        // Replaces the whole inventory. With ammo on, it holds exactly the arrow and bolt items.
        _player.GetInventory().m_items.Clear();
        if (on) _player.GetInventory().m_items.AddRange(_ammo);
    }

    private Character Creature(string n)
    {
        // Numbers start at 1. For example, "2" returns _creatures[1], while "0" or a number past
        // the count raises ArgumentException.
        int i = int.Parse(n, Inv);
        return i >= 1 && i <= _creatures.Count ? _creatures[i - 1] : throw new ArgumentException($"no creature {n}");
    }

    private ItemDrop.ItemData Item(string name) =>
        _items.TryGetValue(name, out var item) ? item : throw new ArgumentException($"no item {name}: {string.Join(", ", _items.Keys)}, none");

    private static KeyCode Key(string name) =>
        Enum.TryParse(name, true, out KeyCode key) ? key : throw new ArgumentException($"no key {name}");

    /// <summary>
    /// Uses the invariant culture, so "0.5" parses the same on every machine locale.
    /// </summary>
    private static float F(string s) => float.Parse(s, NumberStyles.Float, Inv);

    // the weapons, their ammo and what they launch; prefabs stay inactive, out of the scene
    private void MakeItems()
    {
        _ammo.Clear();
        // Arguments are gravity, drag and lifetime in seconds. The arrow and bolt prefabs are
        // shared by the weapon's attack and by its ammo item.
        GameObject arrow = Shot("Arrow", 10f, 0.002f, 8f);
        GameObject bolt = Shot("Bolt", 5f, 0.001f, 6f);
        GameObject hook = Shot("Hook", 10f, 0f, 2f);
        hook.AddComponent<GrapplingPoint>().m_maxLength = 30f;
        GameObject bomb = Shot("Bomb", 10f, 0f, 6f);
        // A blast radius greater than zero marks the shot as a bomb, which Trajectory draws with a
        // 4 m ring where it lands.
        bomb.GetComponent<Projectile>().m_aoe = 4f;

        // The bow's attack sets m_bowDraw, so Trajectory draws its path only while the bow is
        // being drawn, at the speed for the current draw.
        _items["bow"] = Weapon("item_bow", "ammo_arrows", Skills.SkillType.Bows, new HitData.DamageTypes { m_pierce = 20f },
            new Attack { m_attackProjectile = arrow, m_projectileVel = 60f, m_projectileVelMin = 10f, m_projectileAccuracy = 1f, m_projectileAccuracyMin = 10f, m_bowDraw = true });
        _items["crossbow"] = Weapon("item_crossbow", "ammo_bolts", Skills.SkillType.Crossbows, new HitData.DamageTypes { m_pierce = 60f },
            new Attack { m_attackProjectile = bolt, m_projectileVel = 100f, m_projectileAccuracy = 0.5f });
        _items["spear"] = Weapon("item_spear", null, Skills.SkillType.Spears, new HitData.DamageTypes { m_pierce = 30f }, new Attack());
        _items["spear"].m_shared.m_secondaryAttack = new Attack { m_attackProjectile = Shot("Spear", 10f, 0.003f, 6f), m_projectileVel = 25f, m_projectileAccuracy = 2f };
        // The staff's frost shot has no gravity or drag. Its attack launches bursts of 6.
        _items["staff"] = Weapon("item_staff", null, Skills.SkillType.ElementalMagic, new HitData.DamageTypes { m_frost = 15f },
            new Attack { m_attackProjectile = Shot("Frost", 0f, 0f, 2f), m_projectileVel = 30f, m_projectileAccuracy = 3f, m_projectileBursts = 6 });
        _items["bomb"] = Weapon("item_bomb", null, Skills.SkillType.None, new HitData.DamageTypes { m_blunt = 20f, m_fire = 40f },
            new Attack { m_attackProjectile = bomb, m_projectileVel = 20f, m_projectileAccuracy = 1f, m_consumeItem = true });
        // The hook deals no damage; its prefab carries the GrapplingPoint that fire reports on.
        _items["hook"] = Weapon("item_hook", null, Skills.SkillType.None, default, new Attack { m_attackProjectile = hook, m_projectileVel = 40f, m_projectileAccuracy = 0.5f });
        _items["club"] = Weapon("item_club", null, Skills.SkillType.Clubs, new HitData.DamageTypes { m_blunt = 20f }, new Attack());
        // The ammo type strings match the bow's and crossbow's, so each weapon can find its ammo
        // in the inventory.
        _ammo.Add(Weapon("item_arrow", "ammo_arrows", Skills.SkillType.Bows, new HitData.DamageTypes { m_pierce = 22f }, new Attack { m_attackProjectile = arrow }));
        _ammo.Add(Weapon("item_bolt", "ammo_bolts", Skills.SkillType.Crossbows, new HitData.DamageTypes { m_pierce = 30f }, new Attack { m_attackProjectile = bolt }));
    }

    private GameObject Shot(string name, float gravity, float drag, float ttl)
    {
        var go = new GameObject(name);
        // The prefab is made inactive so it takes no frames itself and never shows up in
        // FindObjectsOfType.
        go.SetActive(false);
        Projectile p = go.AddComponent<Projectile>();
        p.m_gravity = gravity;
        p.m_drag = drag;
        p.m_ttl = ttl;
        return go;
    }

    /// <summary>
    /// Names are prefixed with "$", which turns them into the localisation tokens that SetLanguage
    /// registers under Keys.
    /// </summary>
    private static ItemDrop.ItemData Weapon(string name, string ammo, Skills.SkillType skill, HitData.DamageTypes damage, Attack attack) => new()
    {
        m_shared = new ItemDrop.ItemData.SharedData
        {
            m_name = "$" + name,
            m_ammoType = ammo == null ? null : "$" + ammo,
            m_skillType = skill,
            m_backstabBonus = 3f,
            m_damages = damage,
            m_attack = attack,
        },
    };
}
