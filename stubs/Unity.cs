// Stand-in (plain) for the Unity engine, its Input System and Addressables: only the types and
// members that the plug-in uses. It keeps a list of live objects for the Find calls, creates
// components and calls Awake, and Engine.Step runs one frame (Time, Start, Update, LateUpdate,
// OnGUI, due Destroy calls). IMGUI draws nothing; GUI.Label keeps the texts of the last frame.
// Keyboard keys are pressed by the host for one frame. Addressables loads from a catalog that the
// host fills. Physics knows only a flat floor at y = 0.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public enum HideFlags { None = 0, HideAndDontSave = 61 }
    public enum TextureFormat { RGBA32 = 4 }
    public enum FilterMode { Point, Bilinear }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum ScaleMode { StretchToFill, ScaleAndCrop, ScaleToFit }
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }
    public enum TextClipping { Overflow, Clip }
    public enum EventType { Repaint = 7, Layout = 8 }
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }

    public class Object
    {
        internal static readonly List<Object> scene = new List<Object>();
        internal static readonly List<Object> assets = new List<Object>();
        static int nextId = 1;
        int id = nextId++;
        internal bool destroyed;
        string ownName = "";
        public virtual string name { get => ownName; set => ownName = value; }
        public HideFlags hideFlags;

        public int GetInstanceID() => id;
        public override int GetHashCode() => id;
        public override bool Equals(object o) => ReferenceEquals(this, o) || (o == null && destroyed);
        public static bool operator ==(Object a, Object b) =>
            (a is null || a.destroyed) ? (b is null || b.destroyed) : ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => o != null;
        /// <summary>
        /// The text holds only the short type name, as in "Cube (GameObject)", where Unity writes
        /// the full name, as in "Cube (UnityEngine.GameObject)".
        /// </summary>
        public override string ToString() => name + " (" + GetType().Name + ")";

        // Live in-scene objects of type t; assets are left out, as are inactive ones unless asked.
        public static Object[] FindObjectsOfType(Type t, bool includeInactive = false) =>
            scene.Where(o => !o.destroyed && t.IsInstanceOfType(o) && (includeInactive || Active(o))).ToArray();
        public static Object FindObjectOfType(Type t) => FindObjectsOfType(t).FirstOrDefault();
        public static T[] FindObjectsOfType<T>() where T : Object => FindObjectsOfType(typeof(T)).Cast<T>().ToArray();
        public static T FindObjectOfType<T>() where T : Object => (T)FindObjectOfType(typeof(T));
        static bool Active(Object o) =>
            o is GameObject g ? g.activeSelf : !(o is Component c) || c.gameObject == null || c.gameObject.activeSelf;

        // Copies a GameObject with all its components (fields copied shallowly) into the scene.
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            // Only GameObjects and Components can be copied here: any other original leaves src
            // null and the next line throws, while Unity's Instantiate also clones other Object
            // types.
            GameObject src = original as GameObject ?? (original as Component)?.gameObject;
            var go = new GameObject(src.name + "(Clone)", false);
            foreach (Component c in src.components)
            {
                Component copy = c is Transform ? go.transform : (Component)c.MemberwiseClone();
                if (!(c is Transform)) { copy.id = nextId++; copy.destroyed = false; copy.gameObject = go; go.components.Add(copy); scene.Add(copy); }
            }
            go.transform.position = position; go.transform.rotation = rotation;
            go.transform.localScale = src.transform.localScale;
            foreach (Component c in go.components.ToArray()) Engine.Call(c, "Awake");
            return original is GameObject ? (T)(Object)go : (T)(Object)go.GetComponent(original.GetType());
        }

        public static void Destroy(Object o, float t = 0f)
        {
            if (o is null) return;
            Engine.pendingDestroy.Add((o, Time.time + t));
        }

        /// <summary>
        /// Destruction here only sets the flag and unlinks the object from the scene and its
        /// GameObject; no OnDisable or OnDestroy message is sent, which Unity does send to
        /// destroyed behaviours.
        /// </summary>
        internal void Kill()
        {
            if (destroyed) return;
            destroyed = true; scene.Remove(this);
            if (this is GameObject g) foreach (var c in g.components) { c.destroyed = true; scene.Remove(c); }
            else if (this is Component c && c.gameObject != null) c.gameObject.components.Remove(c);
        }

        /// <summary>Host side: marks an object as a loaded asset (found only by Resources).</summary>
        public void MakeAsset()
        {
            var all = this is GameObject g ? g.components.Cast<Object>().Prepend(this) : new[] { this };
            foreach (var o in all) { scene.Remove(o); if (!assets.Contains(o)) assets.Add(o); }
        }
    }

    public static class Resources
    {
        public static Object[] FindObjectsOfTypeAll(Type t) =>
            Object.scene.Concat(Object.assets).Where(o => !o.destroyed && t.IsInstanceOfType(o)).ToArray();
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => FindObjectsOfTypeAll(typeof(T)).Cast<T>().ToArray();
    }

    public class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        public bool activeSelf = true;
        public Transform transform;
        public GameObject gameObject => this;

        public GameObject(string name) : this(name, true) { }
        internal GameObject(string name, bool dummy)
        {
            this.name = name; scene.Add(this);
            transform = new Transform { gameObject = this, name = name };
            components.Add(transform); scene.Add(transform);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type t)
        {
            var c = (Component)Activator.CreateInstance(t, true);
            c.gameObject = this; c.name = name;
            components.Add(c);
            if (!assets.Contains(this)) scene.Add(c); else assets.Add(c);
            // Awake runs at once even when the GameObject is inactive, and OnEnable is never sent;
            // Unity waits for activation to call Awake and sends OnEnable to enabled behaviours.
            Engine.Call(c, "Awake");
            return c;
        }
        public Component GetComponent(Type t) => components.FirstOrDefault(c => !c.destroyed && t.IsInstanceOfType(c));
        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
        public T[] GetComponents<T>() => components.Where(c => !c.destroyed).OfType<T>().ToArray();
        /// <summary>
        /// There is no parent/child hierarchy, so only this object's own components are returned,
        /// and none when it is inactive; Unity also searches the children.
        /// </summary>
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) =>
            includeInactive || activeSelf ? GetComponents<T>() : new T[0];
        /// <summary>
        /// Only the flag changes: no OnEnable, OnDisable or first-activation Awake is sent, as
        /// Unity would send.
        /// </summary>
        public void SetActive(bool on) => activeSelf = on;
    }

    public class Component : Object
    {
        public GameObject gameObject;
        public override string name { get => gameObject?.name ?? base.name; set { if (gameObject != null) gameObject.name = value; else base.name = value; } }
        public Transform transform => gameObject.transform;
        public Component GetComponent(Type t) => gameObject.GetComponent(t);
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T[] GetComponents<T>() => gameObject.GetComponents<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
    }

    public class Behaviour : Component { public bool enabled = true; }
    public class MonoBehaviour : Behaviour { internal bool started; }

    public class Transform : Component
    {
        public Vector3 position, localScale = Vector3.one;
        public Quaternion rotation = Quaternion.identity;
        public Vector3 forward { get => rotation.forward; set => rotation = Quaternion.LookRotation(value); }
    }

    /// <summary>
    /// The velocity is only stored, and no physics step ever moves the object, unlike Unity, which
    /// moves non-kinematic bodies by it.
    /// </summary>
    public class Rigidbody : Component { public bool isKinematic; public Vector3 velocity; }
    /// <summary>
    /// Any active Camera is returned, the first in creation order, with no tag check; Unity returns
    /// the first enabled camera tagged MainCamera.
    /// </summary>
    public class Camera : Behaviour { public static Camera main => Object.FindObjectOfType<Camera>(); }

    /// <summary>Host side: runs frames of the stand-in engine.</summary>
    public static class Engine
    {
        internal static readonly List<(Object obj, float at)> pendingDestroy = new List<(Object, float)>();
        internal static readonly List<Action> nextFrame = new List<Action>();
        static readonly Dictionary<(Type, string), MethodInfo> methods = new Dictionary<(Type, string), MethodInfo>();

        // Calls a Unity message (Awake, Update, ...) declared on the object's type or a base type.
        // An exception is logged and the frame goes on, as the engine does.
        internal static void Call(object o, string message)
        {
            var key = (o.GetType(), message);
            if (!methods.TryGetValue(key, out MethodInfo m))
            {
                for (Type t = o.GetType(); t != null && m == null; t = t.BaseType)
                    m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                methods[key] = m;
            }
            try { m?.Invoke(o, null); }
            catch (TargetInvocationException e) { Console.WriteLine("[Error  : Unity] " + e.InnerException); }
        }

        public static void Step(float dt = 1f / 60f)
        {
            foreach (var a in nextFrame.ToArray()) { nextFrame.Remove(a); a(); }
            Time.unscaledDeltaTime = dt; Time.unscaledTime += dt;
            Time.deltaTime = dt * Time.timeScale; Time.time += Time.deltaTime;
            Time.frameCount++;
            // Start runs just before a behaviour's first Update in the same frame, as in Unity,
            // but FixedUpdate is never called, though Unity calls it on its fixed timestep.
            Each(b => { if (!b.started) { b.started = true; Call(b, "Start"); } });
            Each(b => Call(b, "Update"));
            Each(b => Call(b, "LateUpdate"));
            GUI.texts.Clear();
            // OnGUI is called once per frame with only a Repaint event; Unity calls it at least
            // twice, a Layout pass and then Repaint, plus once per input event.
            Event.current.type = EventType.Repaint;
            Each(b => Call(b, "OnGUI"));
            foreach (var d in pendingDestroy.ToArray())
                if (d.at <= Time.time) { pendingDestroy.Remove(d); d.obj.Kill(); }
            InputSystem.Keyboard.current.Release();
        }

        /// <summary>Host side: the application quits; live behaviours get OnApplicationQuit.</summary>
        public static void Quit() => Each(b => Call(b, "OnApplicationQuit"));

        static void Each(Action<MonoBehaviour> act)
        {
            foreach (var b in Object.FindObjectsOfType<MonoBehaviour>())
                if (!b.destroyed && b.enabled) act(b);
        }
    }

    public static class Time
    {
        public static float time, deltaTime, unscaledTime, unscaledDeltaTime, timeScale = 1f;
        public static int frameCount;
    }

    /// <summary>
    /// Fixed values that change only if the host sets them; Unity reports the real window size.
    /// </summary>
    public static class Screen { public static int width = 1920, height = 1080; }

    public static class Mathf
    {
        public const float PI = (float)Math.PI;
        public static float Clamp(float v, float a, float b) => v < a ? a : v > b ? b : v;
        public static int Clamp(int v, int a, int b) => v < a ? a : v > b ? b : v;
        public static float Clamp01(float v) => Clamp(v, 0f, 1f);
        public static float Min(float a, float b) => a < b ? a : b;
        /// <summary>
        /// LINQ's Min throws on an empty array here, whereas Unity's Mathf.Min returns 0 for no
        /// arguments.
        /// </summary>
        public static float Min(params float[] v) => v.Min();
        public static int Min(int a, int b) => a < b ? a : b;
        public static float Max(float a, float b) => a > b ? a : b;
        public static int Max(int a, int b) => a > b ? a : b;
        public static float Sin(float f) => (float)Math.Sin(f);
        public static float Cos(float f) => (float)Math.Cos(f);
        public static float Abs(float f) => Math.Abs(f);
        public static int Abs(int f) => Math.Abs(f);
        public static float Exp(float f) => (float)Math.Exp(f);
        public static float Sqrt(float f) => (float)Math.Sqrt(f);
        public static float Pow(float f, float p) => (float)Math.Pow(f, p);
        public static float Sign(float f) => f >= 0f ? 1f : -1f;
        public static float Round(float f) => (float)Math.Round(f, MidpointRounding.ToEven);
        public static int RoundToInt(float f) => (int)Math.Round(f, MidpointRounding.ToEven);
        public static int CeilToInt(float f) => (int)Math.Ceiling(f);
        public static int FloorToInt(float f) => (int)Math.Floor(f);
        public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);
        public static float Repeat(float t, float length) => Clamp(t - (float)Math.Floor(t / length) * length, 0f, length);
        public static float MoveTowards(float cur, float target, float maxDelta) =>
            Math.Abs(target - cur) <= maxDelta ? target : cur + Sign(target - cur) * maxDelta;
    }

    public static class Random
    {
        static System.Random rng = new System.Random();
        public static void InitState(int seed) => rng = new System.Random(seed);
        /// <summary>
        /// NextDouble never returns 1, so the value lies in [0, 1), and the float Range never
        /// reaches max; Unity documents both as inclusive of 1 and of max.
        /// </summary>
        public static float value => (float)rng.NextDouble();
        public static float Range(float min, float max) => min + (max - min) * value;
        public static int Range(int min, int max) => max <= min ? min : rng.Next(min, max);
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 operator +(Vector2 a, Vector2 b) => new Vector2(a.x + b.x, a.y + b.y);
        public static Vector2 operator *(Vector2 a, float f) => new Vector2(a.x * f, a.y * f);
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 zero => new Vector3(0, 0, 0);
        public static Vector3 one => new Vector3(1, 1, 1);
        public static Vector3 up => new Vector3(0, 1, 0);
        public static Vector3 down => new Vector3(0, -1, 0);
        public static Vector3 forward => new Vector3(0, 0, 1);
        public float sqrMagnitude => x * x + y * y + z * z;
        public float magnitude => (float)Math.Sqrt(sqrMagnitude);
        public Vector3 normalized => magnitude > 1e-5f ? this / magnitude : zero;
        public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;
        public static Vector3 Cross(Vector3 a, Vector3 b) =>
            new Vector3(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator -(Vector3 a) => new Vector3(-a.x, -a.y, -a.z);
        public static Vector3 operator *(Vector3 a, float f) => new Vector3(a.x * f, a.y * f, a.z * f);
        public static Vector3 operator *(float f, Vector3 a) => a * f;
        public static Vector3 operator /(Vector3 a, float f) => new Vector3(a.x / f, a.y / f, a.z / f);
        public static bool operator ==(Vector3 a, Vector3 b) => (a - b).sqrMagnitude < 1e-10f;
        public static bool operator !=(Vector3 a, Vector3 b) => !(a == b);
        public override bool Equals(object o) => o is Vector3 v && v == this;
        public override int GetHashCode() => (x, y, z).GetHashCode();
        public override string ToString() => "(" + x.ToString("F2") + ", " + y.ToString("F2") + ", " + z.ToString("F2") + ")";
    }

    // Plain: a rotation is kept as the direction it faces.
    public struct Quaternion
    {
        Vector3 fwd;
        internal Vector3 forward => fwd == Vector3.zero ? Vector3.forward : fwd;
        public static Quaternion identity => new Quaternion { fwd = Vector3.forward };
        public static Quaternion LookRotation(Vector3 forward) => new Quaternion { fwd = forward.normalized };
    }

    public struct Matrix4x4
    {
        public Vector3 translation, scale;
        public static Matrix4x4 identity => new Matrix4x4 { scale = Vector3.one };
        /// <summary>
        /// The rotation is dropped, so a GUI.matrix built here keeps only translation and scale,
        /// unlike Unity's full transform matrix.
        /// </summary>
        public static Matrix4x4 TRS(Vector3 pos, Quaternion q, Vector3 s) => new Matrix4x4 { translation = pos, scale = s };
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
        public float xMax => x + width;
        public float yMax => y + height;
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color black => new Color(0, 0, 0);
        public static Color white => new Color(1, 1, 1);
        public static Color clear => new Color(0, 0, 0, 0);
        public static Color red => new Color(1, 0, 0);
        public static Color green => new Color(0, 1, 0);
        public static Color yellow => new Color(1, 0.92f, 0.016f);
        public static Color gray => new Color(0.5f, 0.5f, 0.5f);
        public static Color Lerp(Color x, Color y, float t)
        {
            t = Mathf.Clamp01(t);
            return new Color(x.r + (y.r - x.r) * t, x.g + (y.g - x.g) * t, x.b + (y.b - x.b) * t, x.a + (y.a - x.a) * t);
        }
        public static Color HSVToRGB(float h, float s, float v)
        {
            float i = (float)Math.Floor(h * 6f), f = h * 6f - i, p = v * (1 - s), q = v * (1 - f * s), u = v * (1 - (1 - f) * s);
            switch (((int)i % 6 + 6) % 6)
            {
                case 0: return new Color(v, u, p);
                case 1: return new Color(q, v, p);
                case 2: return new Color(p, v, u);
                case 3: return new Color(p, q, v);
                case 4: return new Color(u, p, v);
                default: return new Color(v, p, q);
            }
        }
        public override string ToString() => "RGBA(" + r.ToString("F3") + ", " + g.ToString("F3") + ", " + b.ToString("F3") + ", " + a.ToString("F3") + ")";
    }

    public struct Color32
    {
        public byte r, g, b, a;
        public Color32(byte r, byte g, byte b, byte a) { this.r = r; this.g = g; this.b = b; this.a = a; }
    }

    public class Texture : Object
    {
        public int width, height;
        public FilterMode filterMode = FilterMode.Bilinear;
        public TextureWrapMode wrapMode;
    }

    public class Texture2D : Texture
    {
        Color[] pixels;
        static Texture2D white;
        /// <summary>
        /// The pixels of this texture stay all zero, that is transparent black, while Unity's
        /// whiteTexture is opaque white; only its name and size match.
        /// </summary>
        public static Texture2D whiteTexture => white ?? (white = new Texture2D(4, 4) { name = "white" });
        public Texture2D(int width, int height) { Resize(width, height); }
        public Texture2D(int width, int height, TextureFormat format, bool mipChain) : this(width, height) { }
        internal void Resize(int w, int h) { width = w; height = h; pixels = new Color[w * h]; }
        public void SetPixel(int x, int y, Color c) => pixels[y * width + x] = c;
        /// <summary>
        /// Coordinates are not clamped or wrapped by wrapMode as Unity does: an x past the width
        /// reads the next row, and anything outside the array throws IndexOutOfRangeException.
        /// </summary>
        public Color GetPixel(int x, int y) => pixels[y * width + x];
        public void SetPixels(Color[] c) => Array.Copy(c, pixels, Math.Min(c.Length, pixels.Length));
        public void SetPixels32(Color32[] c)
        {
            for (int i = 0; i < Math.Min(c.Length, pixels.Length); i++)
                pixels[i] = new Color(c[i].r / 255f, c[i].g / 255f, c[i].b / 255f, c[i].a / 255f);
        }
        public void Apply(bool updateMipmaps = true) { }
    }

    // Plain: accepts PNG data and takes its size from the header; the pixels are not decoded.
    public static class ImageConversion
    {
        public static bool LoadImage(Texture2D tex, byte[] data)
        {
            // Only data that begins like a PNG is accepted, so JPEG data returns false here, while
            // Unity loads JPEG too.
            if (data == null || data.Length < 24 || data[0] != 0x89 || data[1] != (byte)'P') return false;
            int Be(int at) => data[at] << 24 | data[at + 1] << 16 | data[at + 2] << 8 | data[at + 3];
            tex.Resize(Be(16), Be(20));
            return true;
        }
    }

    public class Sprite : Object { public Texture2D texture; public Rect textureRect; }
    public class Font : Object { }

    public class AudioClip : Object
    {
        public int samples, channels, frequency;
        float[] data;
        public float length => frequency > 0 ? (float)samples / frequency : 0f;
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, data = new float[lengthSamples * channels] };
        public bool SetData(float[] d, int offset)
        { Array.Copy(d, 0, data, offset, Math.Min(d.Length, data.Length - offset)); return true; }
    }

    public class AudioSource : Behaviour
    {
        public AudioClip clip;
        public float time, volume = 1f, spatialBlend, pitch = 1f;
        public bool isPlaying, loop;
        /// <summary>
        /// Nothing plays and time never advances, so isPlaying stays true until Stop, even for a
        /// clip without loop, whereas Unity clears it when the clip ends.
        /// </summary>
        public void Play() => isPlaying = clip != null;
        public void Stop() => isPlaying = false;
    }

    public class GUIStyleState { public Color textColor = Color.white; }

    public class GUIStyle
    {
        public int fontSize;
        public FontStyle fontStyle;
        public TextAnchor alignment;
        public bool wordWrap, richText = true;
        public TextClipping clipping;
        public Font font;
        public GUIStyleState normal = new GUIStyleState();
        public GUIStyle() { }
        public GUIStyle(GUIStyle o)
        {
            fontSize = o.fontSize; fontStyle = o.fontStyle; alignment = o.alignment; wordWrap = o.wordWrap;
            richText = o.richText; clipping = o.clipping; font = o.font; normal = new GUIStyleState { textColor = o.normal.textColor };
        }
    }

    public class GUISkin { public GUIStyle label = new GUIStyle(); }

    public class Event
    {
        public static Event current = new Event();
        public EventType type = EventType.Repaint;
    }

    public static class GUI
    {
        /// <summary>Host side: the texts drawn by GUI.Label in the last frame.</summary>
        public static readonly List<string> texts = new List<string>();
        public static Color color = Color.white;
        public static int depth;
        public static Matrix4x4 matrix = Matrix4x4.identity;
        public static GUISkin skin = new GUISkin();
        public static void Label(Rect r, string text) => texts.Add(text);
        public static void Label(Rect r, string text, GUIStyle style) => texts.Add(text);
        public static void DrawTexture(Rect r, Texture t) { }
        public static void DrawTexture(Rect r, Texture t, ScaleMode m, bool alphaBlend) { }
        public static void DrawTextureWithTexCoords(Rect r, Texture t, Rect uv, bool alphaBlend) { }
    }

    public struct RaycastHit { public Vector3 point; public float distance; }

    public static class Physics
    {
        public static Vector3 gravity = new Vector3(0f, -9.81f, 0f);
        // Plain: the only collider is a floor at y = 0.
        public static bool Raycast(Vector3 origin, Vector3 dir, out RaycastHit hit, float maxDistance)
        {
            hit = default;
            if (dir.y >= 0f || origin.y < 0f) return false;
            float d = origin.y / -dir.normalized.y;
            if (d > maxDistance) return false;
            hit.point = origin + dir.normalized * d; hit.distance = d;
            return true;
        }
    }
}

namespace UnityEngine.AI { public class NavMeshAgent : Behaviour { } }
namespace UnityEngine.Audio { internal static class Namespace { } }
namespace UnityEngine.Rendering { internal static class Namespace { } }

namespace UnityEngine.SceneManagement
{
    public struct Scene { public string name; }

    public static class SceneManager
    {
        static readonly List<Scene> loaded = new List<Scene> { new Scene { name = "Main Menu" } };
        public static int sceneCount => loaded.Count;
        public static Scene GetSceneAt(int i) => loaded[i];
        public static Scene GetActiveScene() => loaded[0];
        /// <summary>Host side: the scene becomes the only loaded one; scene objects are destroyed.</summary>
        public static void LoadScene(string name)
        {
            // Scene objects are destroyed at once, inside this call, and get no OnDestroy; Unity's
            // LoadScene finishes on the next frame.
            foreach (var o in Object.scene.ToArray()) if (o is GameObject g && g.hideFlags == HideFlags.None && !keep.Contains(g)) g.Kill();
            loaded.Clear(); loaded.Add(new Scene { name = name });
        }
        /// <summary>Objects that survive LoadScene (the loader's plug-in object).</summary>
        public static readonly List<GameObject> keep = new List<GameObject>();
    }
}

namespace UnityEngine.InputSystem
{
    public class KeyControl
    {
        internal bool down;
        /// <summary>
        /// Both properties read the same flag, which Step clears after one frame, so a key can
        /// never look held over several frames; Unity reports isPressed for as long as the key is
        /// down.
        /// </summary>
        public bool wasPressedThisFrame => down;
        public bool isPressed => down;
    }

    public class Keyboard
    {
        public static Keyboard current = new Keyboard();
        public KeyControl f7Key = new KeyControl(), f8Key = new KeyControl(), f9Key = new KeyControl(), f10Key = new KeyControl(),
            kKey = new KeyControl(), jKey = new KeyControl(), lKey = new KeyControl(),
            leftCtrlKey = new KeyControl(), leftShiftKey = new KeyControl();

        /// <summary>Host side: holds keys such as "k", "f7", "leftCtrl" down for the next frame.
        /// Returns false for a key the keyboard does not have.</summary>
        public bool Press(string key)
        {
            var f = GetType().GetField(key + "Key", BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
            if (f == null) return false;
            ((KeyControl)f.GetValue(this)).down = true;
            return true;
        }
        internal void Release()
        {
            foreach (var f in GetType().GetFields()) if (f.GetValue(this) is KeyControl k) k.down = false;
        }
    }

    public struct InputBinding
    {
        public string path, overridePath;
        public bool isComposite, isPartOfComposite;
        public string effectivePath => string.IsNullOrEmpty(overridePath) ? path : overridePath;
    }

    public class InputAction
    {
        static readonly List<InputAction> enabled = new List<InputAction>();
        public readonly string name;
        readonly List<InputBinding> list = new List<InputBinding>();
        public IReadOnlyList<InputBinding> bindings => list;
        public InputAction(string name, string binding) { this.name = name; list.Add(new InputBinding { path = binding }); }
        public void Enable() { if (!enabled.Contains(this)) enabled.Add(this); }
        internal static IEnumerable<InputAction> Enabled => enabled;
        public void ApplyBindingOverride(int index, string path) { var b = list[index]; b.overridePath = path; list[index] = b; }
        public void RemoveBindingOverride(int index) => ApplyBindingOverride(index, null);
    }

    public static class InputSystem
    {
        public static int ListEnabledActions(List<InputAction> into) { into.AddRange(InputAction.Enabled); return into.Count; }
    }
}

namespace UnityEngine.InputSystem.LowLevel { internal static class Namespace { } }

namespace UnityEngine.ResourceManagement.AsyncOperations
{
    public enum AsyncOperationStatus { None, Succeeded, Failed }

    // A load completes on the next frame; Completed handlers added later run at once.
    public class AsyncOperationHandle<T>
    {
        public AsyncOperationStatus Status;
        public T Result;
        Action<AsyncOperationHandle<T>> handlers;
        internal AsyncOperationHandle(AsyncOperationStatus status, T result)
        {
            Engine.nextFrame.Add(() => { Status = status; Result = result; handlers?.Invoke(this); handlers = null; });
        }
        public event Action<AsyncOperationHandle<T>> Completed
        {
            add { if (Status == AsyncOperationStatus.None) handlers += value; else value(this); }
            remove { handlers -= value; }
        }
    }
}

namespace UnityEngine.ResourceManagement.ResourceLocations
{
    public interface IResourceLocation { string PrimaryKey { get; } Type ResourceType { get; } }
}

namespace UnityEngine.AddressableAssets.ResourceLocators
{
    public interface IResourceLocator { IEnumerable<object> Keys { get; } }
}

namespace UnityEngine.AddressableAssets
{
    using UnityEngine.AddressableAssets.ResourceLocators;
    using UnityEngine.ResourceManagement.AsyncOperations;
    using UnityEngine.ResourceManagement.ResourceLocations;

    public static class Addressables
    {
        class Catalog : IResourceLocator { public IEnumerable<object> Keys => assets.Keys; }
        class Location : IResourceLocation { public string PrimaryKey { get; set; } public Type ResourceType { get; set; } }
        static readonly Dictionary<string, Object> assets = new Dictionary<string, Object>();

        /// <summary>Host side: puts an asset in the catalog under the key.</summary>
        public static void Register(string key, Object asset) { asset.MakeAsset(); assets[key] = asset; }

        public static IEnumerable<IResourceLocator> ResourceLocators => new IResourceLocator[] { new Catalog() };

        public static AsyncOperationHandle<T> LoadAssetAsync<T>(object key) =>
            assets.TryGetValue(key as string ?? "", out Object o) && o is T t
                ? new AsyncOperationHandle<T>(AsyncOperationStatus.Succeeded, t)
                : new AsyncOperationHandle<T>(AsyncOperationStatus.Failed, default);

        // The stand-in's catalog keeps every asset loaded, so a release frees nothing.
        public static void Release<T>(AsyncOperationHandle<T> handle) { }
        public static void Release<T>(T asset) { }

        public static AsyncOperationHandle<IList<IResourceLocation>> LoadResourceLocationsAsync(object key, Type type)
        {
            var found = new List<IResourceLocation>();
            if (assets.TryGetValue(key as string ?? "", out Object o) && type.IsInstanceOfType(o))
                found.Add(new Location { PrimaryKey = (string)key, ResourceType = o.GetType() });
            return new AsyncOperationHandle<IList<IResourceLocation>>(AsyncOperationStatus.Succeeded, found);
        }
    }
}
