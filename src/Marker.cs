/*
 * Draws the lock on screen, once a frame from Plugin.OnGUI. The point above the locked creature,
 * or the anchor point, is projected through the game camera. On screen it gets the sight from
 * Reticle, coloured by ShotInfo's status with a ranged weapon and in MarkerColor without one, and
 * the shot info beside it; off screen, or behind the camera, an arrow at the edge from EdgeArrow
 * points to it with the distance.
 */
using UnityEngine;

namespace BallisticLock;

internal static class Marker
{
    // the sight floats this far above the creature's head
    private const float Above = 0.5f;
    private const float EdgeMargin = 40f;
    // MarkerSize is in pixels on a screen this many lines high
    private const float ReferenceLines = 1080f;

    private static Texture2D _sight;

    internal static void Draw()
    {
        Player p = Player.m_localPlayer;
        GameCamera camera = GameCamera.instance;
        if (p == null || camera == null || !TargetLock.Locked)
        {
            return;
        }

        Character target = TargetLock.Target;
        Vector3 world = target != null ? target.GetHeadPoint() + Vector3.up * Above : Anchor.Point;
        Vector3 screen = camera.GetComponent<Camera>().WorldToScreenPoint(world);
        // GUI rows run downward from the top of the screen
        EdgePlacement at = EdgeArrow.Place(screen.x, Screen.height - screen.y, screen.z, Screen.width, Screen.height, EdgeMargin);
        float scale = Screen.height / ReferenceLines * PlayerPrefs.GetFloat("GuiScale", 1f);
        Color before = GUI.color;
        if (!at.OnScreen)
        {
            if (Plugin.ShowEdgeArrow.Value)
            {
                Arrow(at, Vector3.Distance(p.transform.position, world), scale);
                GUI.color = before;
            }

            return;
        }

        if (!Plugin.ShowMarker.Value)
        {
            return;
        }

        Color colour = Plugin.MarkerColor.Value;
        bool ranged = WeaponProfile.ForEquipped(p) != null || WeaponProfile.MissingAmmo(p) != null;
        if (ranged)
        {
            ShotInfo.Update(p, target);
            ShotInfo.State state = ShotInfo.Status;
            colour = state == ShotInfo.State.Reaches ? Color.green
                : state == ShotInfo.State.NeedsMoreDraw ? Color.yellow
                : state == ShotInfo.State.OutOfRange || state == ShotInfo.State.Blocked ? Color.red
                : colour;
        }

        int size = Mathf.RoundToInt(Plugin.MarkerSize.Value * scale);
        if (_sight == null || _sight.width != size)
        {
            _sight = new Texture2D(size, size, TextureFormat.RGBA32, false);
            _sight.LoadRawTextureData(Reticle.Draw(size));
            _sight.Apply();
        }

        GUI.color = colour;
        GUI.DrawTexture(new Rect(at.X - size * 0.5f, at.Y - size * 0.5f, size, size), _sight);
        GUI.color = before;
        if (ranged && Plugin.ShowShotInfo.Value && ShotInfo.Text.Length > 0)
        {
            GUI.Label(new Rect(at.X + size * 0.5f + 6f * scale, at.Y - size * 0.5f, 400f * scale, 200f * scale), ShotInfo.Text);
        }
    }

    // an arrow turned toward the target, with the distance beside it
    private static void Arrow(EdgePlacement at, float distance, float scale)
    {
        float size = 32f * scale;
        Vector2 pivot = new Vector2(at.X, at.Y);
        GUI.color = Plugin.MarkerColor.Value;
        GUIUtility.RotateAroundPivot(at.AngleDegrees, pivot);
        GUI.Label(new Rect(at.X - size * 0.5f, at.Y - size * 0.5f, size, size), "➤");
        GUIUtility.RotateAroundPivot(-at.AngleDegrees, pivot);
        GUI.Label(new Rect(at.X - size, at.Y + size * 0.5f, size * 2f, size), $"{distance:0} m");
    }
}
