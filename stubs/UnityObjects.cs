// Stand-in for the Unity engine's scene (UnityEngine): objects, components and transforms, the frame's
// time and input, physics queries over the live box colliders, and a camera, GUI and line drawing that
// keep what the last frame drew so the host can print it instead of rendering it.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        private bool _destroyed;

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = a is null || a._destroyed, bNull = b is null || b._destroyed;
            return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object o) => o is Object other && this == other;
        public override int GetHashCode() => base.GetHashCode();

        /// <summary>
        /// Unity only marks the object here and removes it after the frame's update loop, so ==
        /// null stays false until then; this stub destroys the object, its components and its
        /// children at once.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (obj is GameObject go)
            {
                GameObject.Live.Remove(go);
                foreach (Component c in go.Components) c._destroyed = true;
                foreach (GameObject child in GameObject.Live.Where(g => g.transform.parent == go.transform).ToList()) Destroy(child);
            }
            obj._destroyed = true;
        }

        // live components of type T, in creation order
        public static T[] FindObjectsOfType<T>() where T : Object =>
            GameObject.Live.Where(g => g.activeInHierarchy).SelectMany(g => g.Components).OfType<T>().Where(c => c != null).ToArray();

        // clones the component's whole object, as the engine instantiates a prefab; the host keeps its
        // prefabs inactive, out of the scene, and the clone is active
        public static T Instantiate<T>(T original) where T : Component
        {
            // Unity also copies the rotation and the child objects and sends Awake to the clone;
            // here only the position and the object's own components are copied, each field by
            // field, and no Awake is sent.
            var go = new GameObject(original.gameObject.name + "(Clone)");
            go.transform.position = original.transform.position;
            foreach (Component c in original.gameObject.Components)
            {
                var copy = (Component)c.MemberwiseClone();
                copy.gameObject = go;
                go.Components.Add(copy);
            }
            return go.GetComponent<T>();
        }
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> Live = new List<GameObject>();
        internal readonly List<Component> Components = new List<Component>();
        public string name;
        public int layer;
        public Transform transform { get; }

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform { gameObject = this };
            Live.Add(this);
        }

        public bool activeSelf { get; private set; } = true;
        public bool activeInHierarchy => this != null && activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        public void SetActive(bool value) => activeSelf = value;

        public T AddComponent<T>() where T : Component, new()
        {
            var c = new T { gameObject = this };
            Components.Add(c);
            c.SendMessage("Awake");
            return c;
        }

        /// <summary>
        /// The Transform is kept outside Components, so GetComponent&lt;Transform&gt;() gives null
        /// here, where Unity returns the object's transform.
        /// </summary>
        public T GetComponent<T>() => Components.OfType<T>().FirstOrDefault();

        // calls the named method on every component of this object that has one, as the engine's
        // frame loop does for Update, LateUpdate, OnGUI and FixedUpdate
        public void SendMessage(string method)
        {
            foreach (Component c in Components.ToList())
            {
                // When no component has the method nothing happens here, whereas Unity's
                // SendMessage by default logs an error.
                MethodInfo m = c.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
                if (m != null && c != null) m.Invoke(c, null);
            }
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public void SendMessage(string method) => gameObject.SendMessage(method);

        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                T found = t.gameObject.GetComponent<T>();
                if (found != null) return found;
            }
            return default;
        }
    }

    public sealed class Transform : Component
    {
        public Transform parent;
        public Vector3 localPosition;
        public Quaternion localRotation = Quaternion.identity;

        public Vector3 position
        {
            get => parent == null ? localPosition : parent.TransformPoint(localPosition);
            set => localPosition = parent == null ? value : parent.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => parent == null ? localRotation : parent.rotation * localRotation;
            set => localRotation = parent == null ? value : Quaternion.Inverse(parent.rotation) * value;
        }

        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 TransformPoint(Vector3 p) => position + rotation * p;
        public Vector3 InverseTransformPoint(Vector3 p) => Quaternion.Inverse(rotation) * (p - position);
    }

    public class Behaviour : Component
    {
        public bool enabled = true;
    }

    public class MonoBehaviour : Behaviour { }

    public class Rigidbody : Component { }

    public class Collider : Component
    {
        public bool enabled = true;
        public bool isTrigger;
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();
        public virtual Bounds bounds => new Bounds(transform.position, Vector3.zero);
    }

    // axis-aligned: the object's rotation is not applied to the box
    public class BoxCollider : Collider
    {
        public Vector3 center;
        public Vector3 size = new Vector3(1f, 1f, 1f);
        public override Bounds bounds => new Bounds(transform.position + center, size);
    }

    public struct RaycastHit
    {
        public Vector3 point;
        public float distance;
        public Collider collider;
    }

    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public static class LayerMask
    {
        private static readonly string[] Names =
        {
            "Default", "static_solid", "Default_small", "piece", "piece_nonsolid", "terrain", "vehicle", "character",
        };

        public static int NameToLayer(string name) => Array.IndexOf(Names, name);

        public static int GetMask(params string[] names) =>
            names.Select(NameToLayer).Where(l => l >= 0).Aggregate(0, (mask, l) => mask | 1 << l);
    }

    public static class Physics
    {
        public static bool Linecast(Vector3 start, Vector3 end, int layerMask, QueryTriggerInteraction q) =>
            Linecast(start, end, out _, layerMask, q);

        public static bool Linecast(Vector3 start, Vector3 end, out RaycastHit hit, int layerMask, QueryTriggerInteraction q) =>
            Raycast(start, end - start, out hit, (end - start).magnitude, layerMask, q);

        // the nearest live collider that the ray enters within maxDistance; none from inside one
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hit, float maxDistance, int layerMask, QueryTriggerInteraction q)
        {
            hit = default;
            Vector3 d = direction.normalized;
            float best = maxDistance;
            foreach (Collider c in Object.FindObjectsOfType<Collider>())
            {
                if (!c.enabled || (layerMask & 1 << c.gameObject.layer) == 0 || (c.isTrigger && q == QueryTriggerInteraction.Ignore)) continue;
                Bounds b = c.bounds;
                float enter = float.NegativeInfinity, exit = float.PositiveInfinity;
                for (int axis = 0; axis < 3; axis++)
                {
                    float o = axis == 0 ? origin.x : axis == 1 ? origin.y : origin.z;
                    float v = axis == 0 ? d.x : axis == 1 ? d.y : d.z;
                    float lo = axis == 0 ? b.min.x : axis == 1 ? b.min.y : b.min.z;
                    float hi = axis == 0 ? b.max.x : axis == 1 ? b.max.y : b.max.z;
                    if (Math.Abs(v) < 1e-9f)
                    {
                        if (o < lo || o > hi) enter = float.PositiveInfinity;
                        continue;
                    }
                    float t1 = (lo - o) / v, t2 = (hi - o) / v;
                    enter = Math.Max(enter, Math.Min(t1, t2));
                    exit = Math.Min(exit, Math.Max(t1, t2));
                }
                if (enter >= 0f && enter <= exit && enter <= best)
                {
                    best = enter;
                    hit = new RaycastHit { point = origin + d * enter, distance = enter, collider = c };
                }
            }
            return hit.collider != null;
        }
    }

    public static class Time
    {
        public static float time { get; private set; }
        public static float deltaTime { get; private set; }

        // the host starts a frame
        public static void Advance(float dt)
        {
            deltaTime = dt;
            time += dt;
        }
    }

    /// <summary>
    /// The numeric values differ from Unity's, where A is 97, so only the names match.
    /// </summary>
    public enum KeyCode
    {
        None, A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z, LeftShift,
    }

    public static class Input
    {
        private static readonly HashSet<KeyCode> Held = new HashSet<KeyCode>(), Before = new HashSet<KeyCode>();

        public static bool GetKey(KeyCode key) => Held.Contains(key);
        public static bool GetKeyDown(KeyCode key) => Held.Contains(key) && !Before.Contains(key);
        public static bool GetKeyUp(KeyCode key) => !Held.Contains(key) && Before.Contains(key);

        // the host presses or lets go of a key for the coming frame
        public static void SetKey(KeyCode key, bool down)
        {
            if (key == KeyCode.None) return;
            if (down) Held.Add(key); else Held.Remove(key);
        }

        // the host ends a frame: what is held now is what was held before the next one
        public static void Advance()
        {
            Before.Clear();
            Before.UnionWith(Held);
        }
    }

    public static class Screen
    {
        /// <summary>
        /// Fixed at 1920 by 1080, where Unity reports the game window's actual size.
        /// </summary>
        public static int width { get; } = 1920;
        public static int height { get; } = 1080;
    }

    public sealed class Camera : Behaviour
    {
        public float fieldOfView = 60f;

        // pixels from the bottom left; z is the depth in front of the camera, negative behind it
        public Vector3 WorldToScreenPoint(Vector3 p)
        {
            Vector3 local = transform.InverseTransformPoint(p);
            float f = Screen.height * 0.5f / (float)Math.Tan(fieldOfView * Mathf.Deg2Rad * 0.5f);
            return new Vector3(Screen.width * 0.5f + local.x * f / local.z, Screen.height * 0.5f + local.y * f / local.z, local.z);
        }
    }

    public sealed class Light : Behaviour
    {
        public float range = 10f;
    }

    public static class RenderSettings
    {
        public static bool fog { get; set; }
        public static float fogDensity { get; set; }
    }

    public static class PlayerPrefs
    {
        private static readonly Dictionary<string, float> Floats = new Dictionary<string, float>();
        /// <summary>
        /// Nothing can be stored in this stub, so the default always comes back, unlike Unity's
        /// PlayerPrefs, which returns saved values.
        /// </summary>
        public static float GetFloat(string key, float defaultValue) => Floats.TryGetValue(key, out float v) ? v : defaultValue;
    }

    public enum TextureFormat { RGBA32 }

    public class Texture2D : Object
    {
        public readonly int width, height;
        private byte[] _data;
        public Texture2D(int width, int height, TextureFormat format, bool mipChain) { this.width = width; this.height = height; }
        /// <summary>
        /// The bytes are kept without Unity's check that their length fits the width, height and
        /// format, and Apply uploads nothing.
        /// </summary>
        public void LoadRawTextureData(byte[] data) => _data = data;
        public void Apply() { }
    }

    public sealed class Shader : Object
    {
        public string name;
        /// <summary>
        /// Any name gives a new shader here; Unity returns null for a shader it cannot find.
        /// </summary>
        public static Shader Find(string name) => new Shader { name = name };
    }

    public sealed class Material : Object
    {
        public Material(Shader shader) { }
    }

    // keeps its points: the host prints what it would draw
    public sealed class LineRenderer : Behaviour
    {
        private Vector3[] _points = new Vector3[0];
        public Material material;
        public float widthMultiplier = 1f;
        public bool loop;
        public Color startColor = Color.white, endColor = Color.white;

        public int positionCount
        {
            get => _points.Length;
            set => Array.Resize(ref _points, value);
        }

        public void SetPosition(int index, Vector3 p) => _points[index] = p;
        public Vector3 GetPosition(int index) => _points[index];
    }

    // immediate-mode drawing: each call is kept as a line of text until the host clears it for the next frame
    public static class GUI
    {
        public static readonly List<string> Drawn = new List<string>();
        public static Color color { get; set; } = Color.white;

        public static void DrawTexture(Rect r, Texture2D t) =>
            Drawn.Add(Format("texture", r, color) + $" {t.width}x{t.height}");

        public static void Label(Rect r, string text) =>
            Drawn.Add(Format("label", r, color) + " \"" + text.Replace("\n", " | ") + "\"");

        private static string Format(string kind, Rect r, Color c) =>
            string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0} at ({1:F0}, {2:F0}) size {3:F0}x{4:F0} {5}{6}",
                kind, r.x, r.y, r.width, r.height, c, GUIUtility.Angle != 0f ? $" turned {GUIUtility.Angle:F0}" : "");
    }

    public static class GUIUtility
    {
        internal static float Angle;

        // only the angle is kept: rotations in this stand-in are all about the same pivot
        public static void RotateAroundPivot(float angle, Vector2 pivotPoint) => Angle = (Angle + angle) % 360f;
    }
}
