/*
 * Static entry points for other mods. Lock resolves a ZDO id to a loaded Character and hands it to
 * TargetLock. Release clears any lock. State writes a JSON snapshot by hand with StringBuilder.
 * Lock reports problems as strings rather than exceptions. State calls ShotInfo.Update, so every
 * read also refreshes ShotInfo.
 */
using System.Globalization;
using System.Text;
using UnityEngine;

namespace BallisticLock
{
    // Lets another mod drive the lock, through reflection, with no assembly reference.
    //
    // State() returns the lock as a JSON object: whether it is held and by whom, the
    // target's id, prefab, name, position and distance, and whether a shot is in range,
    // blocked and aimed at a weak spot. Fields that do not apply are null.
    public static class LockApi
    {
        // locks the loaded creature with this ZDO id
        public static string Lock(long userId, uint id)
        {
            Player p = Player.m_localPlayer;
            if (p == null || ZDOMan.instance == null || ZNetScene.instance == null)
            {
                return "not_in_game";
            }

            if (p.IsDead())
            {
                return "player is dead";
            }

            // The id pair forms a ZDOID; only a creature whose instance is found in the scene and
            // carries a Character can be locked.
            ZDO zdo = ZDOMan.instance.GetZDO(new ZDOID(userId, id));
            Character c = zdo == null ? null : ZNetScene.instance.FindInstance(zdo)?.GetComponent<Character>();
            if (c == null)
            {
                return "no creature with that id loaded";
            }

            return TargetLock.SetByApi(p, c);
        }

        // clears whatever lock is held, by hand or through this API
        public static void Release()
        {
            TargetLock.ReleaseAll();
        }

        public static string State()
        {
            Player p = Player.m_localPlayer;
            Character c = TargetLock.Target;

            // locked and byApi are always written, even when there is no player or target.
            StringBuilder sb = new StringBuilder("{\"locked\":")
                .Append(TargetLock.Locked ? "true" : "false")
                .Append(",\"byApi\":")
                .Append(TargetLock.ByApi ? "true" : "false");

            if (p == null || c == null)
            {
                // With no player or target, all four remaining fields are null.
                return sb.Append(",\"target\":null,\"inRange\":null,\"blocked\":null,\"weakSpot\":null}")
                    .ToString();
            }

            ZDOID zdoid = c.GetZDOID();
            Vector3 at = c.transform.position;
            // The id is written as one "userId:id" string, which also keeps the 64-bit user id
            // exact for readers that parse JSON numbers as doubles.
            sb.Append(",\"target\":{\"id\":\"").Append(zdoid.UserID.ToString(CultureInfo.InvariantCulture))
                .Append(':').Append(zdoid.ID.ToString(CultureInfo.InvariantCulture))
                .Append("\",\"prefab\":").Append(Quote(Utils.GetPrefabName(c.gameObject)))
                .Append(",\"name\":").Append(Quote(Localization.instance.Localize(c.m_name)))
                .Append(",\"x\":").Append(Num(at.x))
                .Append(",\"y\":").Append(Num(at.y))
                .Append(",\"z\":").Append(Num(at.z))
                .Append(",\"distance\":").Append(Num(Vector3.Distance(p.transform.position, at)))
                .Append('}');

            ShotInfo.Update(p, c);
            ShotInfo.State state = ShotInfo.Status;
            // inRange and blocked are null when shooting is inactive or out of ammo; a blocked
            // shot reads inRange true and blocked true, and an out-of-range one reads inRange
            // false and blocked false.
            bool shootable = state != ShotInfo.State.None && state != ShotInfo.State.NoAmmo;
            sb.Append(",\"inRange\":").Append(
                    !shootable ? "null" : state == ShotInfo.State.OutOfRange ? "false" : "true")
                .Append(",\"blocked\":").Append(
                    !shootable ? "null" : state == ShotInfo.State.Blocked ? "true" : "false")
                .Append(",\"weakSpot\":").Append(
                    shootable && ShotInfo.Spot != null ? Quote(ShotInfo.Spot) : "null")
                .Append('}');

            return sb.ToString();
        }

        // invariant and rounded: callers fold these straight back into world coordinates
        private static string Num(float v)
        {
            // Example: 12.345 becomes "12.35" and 3 becomes "3", always with "." as the decimal
            // point.
            return v.ToString("0.##", CultureInfo.InvariantCulture);
        }

        // a JSON string with backslash and quote escaped; null becomes empty
        private static string Quote(string s)
        {
            return "\"" + (s ?? "").Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
        }
    }
}
