/*
 * Registers the add-on with BepInEx, binds every player setting to the config file, applies the
 * Harmony patches and drives the per-frame work. The settings are static entries, so other classes
 * read their Value directly, and a reload refreshes them in place without rebinding.
 * ReloadIfEdited compares the file's last write time with the one remembered in Awake and rereads
 * the file only when it differs. Each frame, Update ticks TargetLock and then HitTracker, and
 * LateUpdate ticks Trajectory after the rest of the frame has moved, all with the local player.
 * Awake must run first, since it fills every entry and the instance that ReloadIfEdited reads.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace BallisticLock
{
    [BepInPlugin(Guid, Name, Version)]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// The same id also names the Harmony instance in Awake, so changing it changes both the
        /// plugin identity and the owner of the patches.
        /// </summary>
        public const string Guid = "zenmeria.ballisticlock";
        public const string Name = "BallisticLock";
        public const string Version = "1.0.0";

        /// <summary>
        /// Filled from the plugin's own logger in Awake; it is null before then, so static code
        /// must not log earlier.
        /// </summary>
        internal static ManualLogSource Log;

        /// <summary>
        /// Every entry below is bound exactly once in Awake, and callers go through .Value, so an
        /// edited file takes effect after a reload without new bindings.
        /// </summary>
        internal static ConfigEntry<KeyCode> ToggleKey;
        internal static ConfigEntry<LockMode> Mode;
        internal static ConfigEntry<KeyCode> NextTargetKey;
        internal static ConfigEntry<KeyCode> PrevTargetKey;
        internal static ConfigEntry<string> Targets;
        internal static ConfigEntry<float> MaxRange;
        internal static ConfigEntry<float> MeleeRange;
        internal static ConfigEntry<float> MaxSpreadMeters;
        internal static ConfigEntry<bool> WeatherLimits;
        internal static ConfigEntry<float> DarkRangeFactor;
        internal static ConfigEntry<float> MistRange;
        internal static ConfigEntry<float> LockAngle;
        internal static ConfigEntry<float> SwitchAngle;
        internal static ConfigEntry<float> SwitchRadius;
        internal static ConfigEntry<float> LostSightSeconds;
        internal static ConfigEntry<bool> CameraFollow;
        internal static ConfigEntry<float> CameraSpeed;
        internal static ConfigEntry<float> ResumeDelay;
        internal static ConfigEntry<bool> ShowMarker;
        internal static ConfigEntry<Color> MarkerColor;
        internal static ConfigEntry<float> MarkerSize;
        internal static ConfigEntry<bool> ShowShotInfo;
        internal static ConfigEntry<bool> ShowEdgeArrow;
        internal static ConfigEntry<bool> ShowTrajectory;
        internal static ConfigEntry<bool> LeadMovingTargets;
        internal static ConfigEntry<bool> AimWeakSpots;
        internal static ConfigEntry<bool> DebugLog;

        /// <summary>
        /// Set in Awake; ReloadIfEdited dereferences it, so calling that method before Awake
        /// throws.
        /// </summary>
        private static Plugin _instance;
        /// <summary>
        /// UTC last write time of the config file at the last load, or default when the file did
        /// not exist then.
        /// </summary>
        private static System.DateTime _configWrite;

        private void Awake()
        {
            // Copied to a static so any class can log without holding a plugin reference.
            Log = Logger;

            ToggleKey = Config.Bind("Input", "ToggleKey", KeyCode.Z,
                "Locks onto the listed creature closest to the screen centre, or releases the lock.");
            Mode = Config.Bind("Input", "LockMode", LockMode.Hold,
                "Hold: the lock lasts while you hold ToggleKey and lets go when you release it. Toggle: one press locks, the next releases.");
            NextTargetKey = Config.Bind("Input", "NextTargetKey", KeyCode.B,
                "While locked, moves the lock to the creature next to the current one on its right (see SwitchRadius).");
            PrevTargetKey = Config.Bind("Input", "PrevTargetKey", KeyCode.None,
                "While locked, moves the lock to the creature next to the current one on its left. None = unbound.");
            Targets = Config.Bind("Lock", "Targets", "*",
                "Comma separated prefab names that can be locked, or * for any wild creature. Anything else is ignored. Pressing ToggleKey on an unlisted creature shows its prefab name.");
            // The AcceptableValueRange makes BepInEx clamp an edited value into 5..300, so readers
            // never see a cap outside that range.
            MaxRange = Config.Bind("Lock", "MaxRange", 150f,
                new ConfigDescription("Hard cap on the lock distance in metres. " +
                    "Below it, the distance follows the weapon in your hands (see MaxSpreadMeters, MeleeRange) and what you can see (fog, darkness, mist).",
                    new AcceptableValueRange<float>(5f, 300f)));
            MeleeRange = Config.Bind("Lock", "MeleeRange", 40f,
                new ConfigDescription("Lock distance with melee weapons, tools or empty hands.",
                    new AcceptableValueRange<float>(5f, 150f)));
            MaxSpreadMeters = Config.Bind("Lock", "MaxSpreadMeters", 1f,
                new ConfigDescription("With a ranged weapon, the lock distance stops where its full-draw shot lands, or " +
                    "where the weapon's random spread reaches this many metres, whichever is closer. Weapons that fire a volley or " +
                    "a stream (Dundr, Staff of Frost) skip the spread limit.",
                    new AcceptableValueRange<float>(0.2f, 10f)));
            WeatherLimits = Config.Bind("Lock", "WeatherLimits", true,
                "Fog and Mistlands mist hide creatures: they cannot be locked, and a locked one stays hidden until LostSightSeconds release the lock.");
            DarkRangeFactor = Config.Bind("Lock", "DarkRangeFactor", 0.4f,
                new ConfigDescription("A creature in full darkness can be locked only within this share of the lock distance. " +
                    "Light on it (daylight, moon, fires, torches) brings it back. 1 turns it off.",
                    new AcceptableValueRange<float>(0.1f, 1f)));
            MistRange = Config.Bind("Lock", "MistRange", 30f,
                new ConfigDescription("In the Mistlands, creatures farther than this behind mist count as hidden.",
                    new AcceptableValueRange<float>(5f, 100f)));
            LockAngle = Config.Bind("Lock", "LockAngle", 30f,
                new ConfigDescription("How far from the screen centre, in degrees, a creature can be when locking.",
                    new AcceptableValueRange<float>(5f, 90f)));
            SwitchAngle = Config.Bind("Lock", "SwitchAngle", 60f,
                new ConfigDescription("How far from the screen centre, in degrees, a creature can be when switching targets.",
                    new AcceptableValueRange<float>(10f, 180f)));
            SwitchRadius = Config.Bind("Lock", "SwitchRadius", 15f,
                new ConfigDescription("Switching only moves to creatures within this many metres of the current target, picking the closest one on that side.",
                    new AcceptableValueRange<float>(2f, 60f)));
            LostSightSeconds = Config.Bind("Lock", "LostSightSeconds", 3f,
                new ConfigDescription("The lock is released after the target stays behind cover this long.",
                    new AcceptableValueRange<float>(0.5f, 30f)));
            CameraFollow = Config.Bind("Camera", "CameraFollow", true,
                "The camera turns toward the target while locked. Moving the mouse takes the camera back.");
            CameraSpeed = Config.Bind("Camera", "CameraSpeed", 10f,
                new ConfigDescription("How fast the camera turns toward the target.",
                    new AcceptableValueRange<float>(1f, 50f)));
            ShowMarker = Config.Bind("Marker", "ShowMarker", true,
                "Shows a marker above the locked creature.");
            // RGBA with alpha 0.95, so the default marker is slightly see-through.
            MarkerColor = Config.Bind("Marker", "MarkerColor", new Color(1f, 0.45f, 0.1f, 0.95f),
                "Colour of the marker without a ranged weapon. With one it turns green (the shot reaches), yellow (draw further) or red (out of range).");
            ShowShotInfo = Config.Bind("Marker", "ShowShotInfo", true,
                "With a ranged weapon, shows distance, flight time, spread, draw needed and the weapon beside the marker.");
            ShowEdgeArrow = Config.Bind("Marker", "ShowEdgeArrow", true,
                "When the locked target is off screen, shows an arrow at the screen edge pointing to it, with the distance.");
            MarkerSize = Config.Bind("Marker", "MarkerSize", 28f,
                new ConfigDescription("Size of the marker in pixels at 1080p; follows the game's GUI scale.",
                    new AcceptableValueRange<float>(8f, 80f)));
            ResumeDelay = Config.Bind("Camera", "ResumeDelay", 1.5f,
                new ConfigDescription("Seconds without mouse movement before the camera and the ballistic aim go back to the target. While you steer by hand, shots go where you aim.",
                    new AcceptableValueRange<float>(0.2f, 10f)));
            ShowTrajectory = Config.Bind("Marker", "ShowTrajectory", true,
                "While aiming, draws the flight path: " +
                "always without a lock; with a lock only when something blocks it (red up to the hit) or for bombs (with a ring as wide as the blast).");
            LeadMovingTargets = Config.Bind("Aim", "LeadMovingTargets", true,
                "Aim where a moving target will be when the shot arrives.");
            AimWeakSpots = Config.Bind("Aim", "AimWeakSpots", true,
                "Aim at the creature's weak spot that takes the most damage from the weapon and ammo in hand (for example a troll's head), when it is in view and the flight path is clear. " +
                "Else the centre.");
            DebugLog = Config.Bind("Debug", "DebugLog", false,
                "Logs every aimed shot: speed, gravity, drag, draw, elevation and flight time.");

            _instance = this;
            // Recording the time now stops the first ReloadIfEdited call from rereading a file
            // that Awake has just loaded.
            _configWrite = System.IO.File.Exists(Config.ConfigFilePath)
                ? System.IO.File.GetLastWriteTimeUtc(Config.ConfigFilePath) : default;
            // PatchAll applies every Harmony patch class in this assembly; it comes after the
            // bindings, so patched code already finds every entry set.
            new Harmony(Guid).PatchAll();
        }

        /// <summary>
        /// Polls the config file on each call. Any difference in write time, earlier or later,
        /// triggers a reload. A file deleted after start reads as default, which gives one reload
        /// and then no more.
        /// </summary>
        internal static void ReloadIfEdited()
        {
            string path = _instance.Config.ConfigFilePath;
            var written = System.IO.File.Exists(path) ? System.IO.File.GetLastWriteTimeUtc(path) : default(System.DateTime);
            if (written == _configWrite) return;
            // The new time is stored before Reload, so a reload that throws is not tried again on
            // every later call.
            _configWrite = written;
            _instance.Config.Reload();
            Log.LogInfo("Config reloaded");
        }

        // run after everything else in the frame has moved
        private void LateUpdate() => Trajectory.Tick(Player.m_localPlayer);

        private void OnGUI() => Marker.Draw();

        /// <summary>
        /// TargetLock runs before HitTracker in the same frame, and both get the same local player
        /// reference.
        /// </summary>
        private void Update()
        {
            TargetLock.Tick(Player.m_localPlayer);
            HitTracker.Tick(Player.m_localPlayer);
        }
    }
}
