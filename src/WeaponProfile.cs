/*
 * Describes the ranged attack of a weapon: what it launches, how fast, how it falls and slows, how
 * wide it spreads and how far it carries. Every figure comes from the attack, the items and the
 * projectile that flies, which is the ammo's when it has one and else the attack's. ForEquipped
 * takes the weapon in the player's hands with the ammo the inventory would give it.
 */
using UnityEngine;

namespace BallisticLock;

internal sealed class WeaponProfile
{
    // the game's fixed physics step, in which projectiles fly
    internal const float Dt = 0.02f;

    internal Attack Attack;
    internal ItemDrop.ItemData Weapon;
    // null when the weapon uses no ammo
    internal ItemDrop.ItemData Ammo;
    internal Projectile Projectile;
    // the projectile's grappling part, or null
    internal GrapplingPoint Grapple;
    internal int Steps;
    internal float Gravity;
    internal float Drag;
    internal bool BowDraw;

    // several projectiles or several bursts per attack
    internal bool Volley => Attack.m_projectiles > 1 || Attack.m_projectileBursts > 1;

    internal float LevelRange => Reach.MaxLevelRange(SpeedAt(1f), Gravity, Drag, Dt, Steps);

    // from the minimum to the full velocity over the draw for a bow-drawn attack
    internal float SpeedAt(float draw)
    {
        return BowDraw ? Mathf.Lerp(Attack.m_projectileVelMin, Attack.m_projectileVel, draw) : Attack.m_projectileVel;
    }

    // the random spread cone in degrees, narrowed to half at full skill
    internal float AccuracyAt(float draw, Player p)
    {
        float cone = BowDraw
            ? Mathf.Lerp(Attack.m_projectileAccuracyMin, Attack.m_projectileAccuracy, draw)
            : Attack.m_projectileAccuracy;
        return cone * Mathf.Lerp(1f, 0.5f, p.GetSkillFactor(Weapon.m_shared.m_skillType));
    }

    // null when the attack launches no projectile
    internal static WeaponProfile Build(Attack attack, ItemDrop.ItemData weapon, ItemDrop.ItemData ammo)
    {
        GameObject prefab = ammo != null && ammo.m_shared.m_attack != null && ammo.m_shared.m_attack.m_attackProjectile != null
            ? ammo.m_shared.m_attack.m_attackProjectile
            : attack.m_attackProjectile;
        Projectile projectile = prefab != null ? prefab.GetComponent<Projectile>() : null;
        if (projectile == null)
        {
            return null;
        }

        return new WeaponProfile
        {
            Attack = attack,
            Weapon = weapon,
            Ammo = ammo,
            Projectile = projectile,
            Grapple = projectile.GetComponent<GrapplingPoint>(),
            Steps = Mathf.CeilToInt(projectile.m_ttl / Dt),
            Gravity = projectile.m_gravity,
            Drag = projectile.m_drag,
            BowDraw = attack.m_bowDraw,
        };
    }

    // null with nothing ranged in hand, or when the ammo the weapon needs is not in the inventory
    internal static WeaponProfile ForEquipped(Player p)
    {
        ItemDrop.ItemData weapon = p.GetCurrentWeapon();
        Attack attack = RangedAttack(weapon);
        if (attack == null)
        {
            return null;
        }

        ItemDrop.ItemData ammo = null;
        if (!string.IsNullOrEmpty(weapon.m_shared.m_ammoType))
        {
            ammo = p.GetInventory().GetAmmoItem(weapon.m_shared.m_ammoType);
            if (ammo == null)
            {
                return null;
            }
        }

        return Build(attack, weapon, ammo);
    }

    // the display name of the ammo that the ranged weapon in hand needs and the inventory lacks
    internal static string MissingAmmo(Player p)
    {
        ItemDrop.ItemData weapon = p.GetCurrentWeapon();
        string type = weapon != null ? weapon.m_shared.m_ammoType : null;
        return RangedAttack(weapon) != null && !string.IsNullOrEmpty(type) && p.GetInventory().GetAmmoItem(type) == null
            ? Localization.instance.Localize(type)
            : null;
    }

    // the primary attack when it launches a projectile, else a throwing secondary attack
    private static Attack RangedAttack(ItemDrop.ItemData weapon)
    {
        if (weapon == null)
        {
            return null;
        }

        Attack primary = weapon.m_shared.m_attack;
        Attack secondary = weapon.m_shared.m_secondaryAttack;
        return primary != null && primary.m_attackProjectile != null ? primary
            : secondary != null && secondary.m_attackProjectile != null ? secondary
            : null;
    }
}
