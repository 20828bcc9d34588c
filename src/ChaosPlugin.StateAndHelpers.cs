/*
 * Holds the shared state, tables and low-level helpers of a chaos game plugin: effect definitions
 * with start, stop, tick and pulse callbacks, lists of running and scheduled effects, difficulty
 * tuning presets, rage and trial bookkeeping, HUD anchors, and caches for prefabs and generated
 * sounds. The reflection helpers change game members by name and store each original value under a
 * per-object key, so RestoreAll or RestoreEverything can put it back later. The spawning helpers
 * place prefabs on the ground ahead of the player and load Addressables prefabs on demand, caching
 * each result. ScanKeysOnce sorts the Addressables catalog into boss and swarm pools a single
 * time. Tone builds short frequency-sweep clips that PlayClip2D plays through temporary 2D audio
 * sources.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.AddressableAssets;
using UnityEngine.AddressableAssets.ResourceLocators;
using UnityEngine.InputSystem;
using UnityEngine.ResourceManagement.AsyncOperations;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

namespace V1Boom
{
    public partial class ChaosPlugin : BaseUnityPlugin
    {
        bool chaosEnabled = true, autoMode = true, showBar = true, trialsOn = true;

        /// <summary>
        /// Definition of one chaos effect, with behaviour supplied as delegates. Tier defaults to
        /// 1, and the per-tier tables (TierCost, Tuning.TierMult, TierColors) each have four
        /// entries.
        /// </summary>
        class Effect
        {
            /// <summary>
            /// Detail starts as an empty string rather than null, so it can be concatenated without
            /// a null check.
            /// </summary>
            public string Name, Detail = "";
            public float Duration, Weight = 1f;
            public bool NoCombo;
            public int Tier = 1;
            public float Period;
            public Func<bool> Available;
            public Action Start, Stop, OnExpire, Pulse;
            public Action<float> Tick;
            public bool UsedInCycle;
        }
        /// <summary>
        /// Pairs an Effect with two float countdowns, Left and PulseLeft; instances of it are held
        /// in the actives and scheduled lists.
        /// </summary>
        class Active { public Effect E; public float Left, PulseLeft; }
        /// <summary>
        /// One remembered original value, written by OverrideAll and read back by RestoreAll and
        /// RestoreEverything.
        /// </summary>
        class Saved { public object Obj; public string Member; public object Orig; }
        class FrozenBody { public Rigidbody R; public bool Kin; public Vector3 Vel; }
        class MusicSaved { public AudioSource Src; public AudioClip Clip; public float Time; public bool Playing; }
        class BindSaved { public InputAction A; public int I; public string Prev; }
        class ColorSaved { public object Obj; public System.Reflection.FieldInfo F; public object Orig; }
        /// <summary>
        /// A movable HUD block. Scale and Opacity default to 1, and the constructor sets only the
        /// anchor and offsets.
        /// </summary>
        class HudElem
        {
            public HudCorner Corner;
            public float X, Y, Scale = 1f, Opacity = 1f;
            public HudElem(HudCorner corner, float x, float y) { Corner = corner; X = x; Y = y; }
        }
        /// <summary>
        /// A set of difficulty knobs. The default StartGap of 20 matches the starting values of
        /// interval, nextRoll and gapTotal below, and TierMult has one entry per tier, like
        /// TierCost.
        /// </summary>
        class Tuning
        {
            public float StartGap = 20f, MinGap = 6f, Escalation = 0.93f, DurationMult = 1f;
            public float RadiantPct = 6f, VolatilePct = 6f, SandedPct = 4f, BossLoadPct = 10f, SwarmLoadPct = 25f;
            public float BossMult = 1f, SwarmMult = 1f, TeleMult = 1f;
            public int Overload = 3;
            public float[] TierMult = { 1f, 1f, 1f, 1f };
            public int Budget = 5;
            public float RageSpeed = 1f;
            public int RageStartLevel = 2, RageMax = 3;
            public bool RageLock = false;
            public float TrialDiff = 1f;
            public int Punish = 1;
        }
        class PresetInfo { public string Title; public Color Color; public string[] Lines; public Tuning Tuning; }

        readonly List<Effect> effects = new List<Effect>();
        readonly List<Active> actives = new List<Active>(), scheduled = new List<Active>();
        /// <summary>
        /// Keys take the form "Type.member#instanceId", so each object and member has at most one
        /// entry. Because only the first override stores a value, Orig always holds the value from
        /// before any override.
        /// </summary>
        readonly Dictionary<string, Saved> saved = new Dictionary<string, Saved>();
        readonly HashSet<string> warned = new HashSet<string>();
        float interval = 20f, nextRoll = 20f, gapTotal = 20f;
        string lastSceneKey = "";
        HashSet<int> prevAlive = new HashSet<int>();
        readonly HashSet<int> seen = new HashSet<int>();
        readonly Dictionary<EnemyIdentifier, Vector3> volatileEnemies = new Dictionary<EnemyIdentifier, Vector3>();
        readonly List<Vector3> crumbs = new List<Vector3>();
        float timeTarget = 1f;
        readonly List<KeyValuePair<Transform, Vector3>> giants = new List<KeyValuePair<Transform, Vector3>>();
        readonly List<Effect> forced = new List<Effect>();
        static readonly string[] NonLevelScenes = { "bootstrap", "intro" };
        static readonly float[] TierCost = { 1f, 2f, 3f, 5f };
        /// <summary>
        /// Entry 0 is a "?" placeholder, so a slot number from 1 to 5 can be used directly as the
        /// index of its name.
        /// </summary>
        static readonly string[] SlotNames = { "?", "REVOLVER", "SHOTGUN", "NAILGUN", "RAILCANNON", "ROCKET LAUNCHER" };
        /// <summary>
        /// This field is static, so its contents are shared by every plugin instance and persist as
        /// long as the type is loaded.
        /// </summary>
        static readonly HashSet<string> hittersSeen = new HashSet<string>();
        static readonly string[] WarpLevels =
            { "Level 0-1", "Level 0-2", "Level 0-3", "Level 0-4", "Level 0-5", "Level 1-1", "Level 1-2", "Level 1-3", "Level 1-4",
              "Level 2-1", "Level 2-2", "Level 2-3", "Level 2-4", "Level 3-1", "Level 3-2", "Level 4-1", "Level 4-2", "Level 4-3",
              "Level 4-4", "Level 5-1", "Level 5-2", "Level 5-3", "Level 5-4", "Level 6-1", "Level 6-2", "Level 7-1", "Level 7-2",
              "Level 7-3" };
        static readonly string[] HyperTypes = { "Revolver", "Shotgun", "Nailgun", "Railcannon", "RocketLauncher" };
        static readonly string[] ReadyFlags = { "gunReady", "shootReady", "canShoot", "readyToFire" };
        static readonly string[] ControlWords = { "jump", "dodge", "dash", "slide", "punch", "hook", "slot", "variation", "lastused", "fist" };
        static readonly string[] ControlSkip = { "look", "move", "fire", "pause", "interact" };

        // ---------------- settings menu state ----------------
        ChaosMode mode = ChaosMode.Normal;
        /// <summary>
        /// Maps each difficulty mode to its title, colour, description lines and Tuning values.
        /// </summary>
        readonly Dictionary<ChaosMode, PresetInfo> presets = new Dictionary<ChaosMode, PresetInfo>();
        readonly Tuning custom = new Tuning();
        readonly Dictionary<string, bool> effectEnabled = new Dictionary<string, bool>();
        int shownLevel = 1;

        // ---------------- rage system ----------------
        float styleBase = -1f;
        bool lowHpArmed = true;
        readonly List<RageNote> recent = new List<RageNote>();
        class RageNote { public string Label; public float Delta, Born; }

        // ---------------- trials ----------------
        class Trial
        {
            public TrialKind Kind;
            public string Text;
            public float Goal, Progress, TimeLeft, TimeTotal, LastHp, StartStyle;
            public int StartKills, KillsSeen, Slot;
        }
        float trialTimer = 40f;
        float lastAirClock = -10f, lastSlideClock = -10f;

        // ---------------- reflection caches ----------------
        readonly List<MethodInfo> dmgMethods = new List<MethodInfo>();

        // ---------------- freeze / warp / music / backup / weapon control ----------------
        float spLastHp = -1f;
        readonly HashSet<int> frozenIds = new HashSet<int>();
        readonly List<KeyValuePair<Behaviour, bool>> frozenBeh = new List<KeyValuePair<Behaviour, bool>>();
        readonly List<KeyValuePair<Component, float>> frozenAnim = new List<KeyValuePair<Component, float>>();
        readonly List<FrozenBody> frozenBody = new List<FrozenBody>();
        bool warpDone = true;
        readonly List<MusicSaved> musicSaved = new List<MusicSaved>();
        readonly List<string> musicKeys = new List<string>();
        readonly HashSet<int> allyIds = new HashSet<int>();
        readonly List<Object> hyperObjs = new List<Object>();
        readonly List<BindSaved> bindSaved = new List<BindSaved>();
        readonly List<ColorSaved> colorSaved = new List<ColorSaved>();
        int pixelOrig = int.MinValue;
        Rect scareUV = new Rect(0f, 0f, 1f, 1f);
        readonly float[] stripOff = new float[Strips];

        // ---------------- hud ----------------
        readonly HudElem hudTime = new HudElem(HudCorner.TopCenter, 0f, 14f);
        readonly HudElem hudRage = new HudElem(HudCorner.TopCenter, 0f, 86f);
        readonly HudElem hudEvents = new HudElem(HudCorner.MiddleLeft, 18f, 0f);
        readonly HudElem hudTrial = new HudElem(HudCorner.BottomCenter, 0f, 150f);
        string banner = "";
        Color bannerColor = new Color(1f, 0.25f, 0.2f);

        static readonly Color Ink = new Color(0.04f, 0.04f, 0.05f, 0.6f);
        static readonly Color EdgeRed = new Color(0.85f, 0.16f, 0.1f, 1f);
        static readonly Color Cream = new Color(0.96f, 0.93f, 0.84f, 1f);
        static readonly Color Cyan = new Color(0.3f, 0.9f, 1f, 1f);
        static readonly Color[] TierColors =
            { new Color(0.35f, 0.9f, 0.5f), new Color(1f, 0.85f, 0.2f), new Color(1f, 0.5f, 0.1f), new Color(1f, 0.15f, 0.15f) };
        readonly List<GUIStyle> allStyles = new List<GUIStyle>();

        // ---------------- assets ----------------
        readonly Dictionary<string, GameObject> prefabCache = new Dictionary<string, GameObject>();
        readonly Dictionary<string, AudioClip> tones = new Dictionary<string, AudioClip>();
        readonly List<string> bossKeys = new List<string>();
        readonly List<string> swarmKeys = new List<string>();

        // ---------------- effect tooltips ----------------
        static readonly Dictionary<string, string> EffectInfo = new Dictionary<string, string>
        {
            { "HYPERSPEED", "time speeds up" }, { "MOON GRAVITY", "you float" }, { "HEAVY GRAVITY", "you fall fast" },
            { "MEGA JUMP", "you jump much higher" }, { "EXPLOSION RING", "a ring of explosions around you" },
            { "EXPLOSION RAIN", "explosions fall around you" }, { "CARPET BOMB", "a line of explosions in front of you" },
            { "ENEMY FIREWORKS", "every enemy explodes" }, { "GIANT ENEMIES", "enemies grow huge" }, { "TINY ENEMIES", "enemies shrink" },
            { "RADIANT WAVE", "half the enemies turn radiant" }, { "SAND WAVE", "half the enemies turn sanded" },
            { "SWARM", "a pack of enemies appears" }, { "A BOSS APPEARS", "a boss spawns near you" },
            { "BLACKOUT", "the screen fades to near black and back" }, { "BLEED", "you slowly lose health" },
            { "KAMIKAZE", "a 5 second timer, then you explode" }, { "COIN FLIP", "full heal or 1 HP" },
            { "SECOND WIND", "full heal" }, { "WEAPON JAM", "your guns can't fire" },
            { "WEAPON SWITCH JAM", "you can't switch weapons" }, { "ARM JAM", "no punching or parrying" },
            { "STUMP JAM", "the whiplash stops working" }, { "LEGS OFF", "you can't walk or jump" },
            { "WEAPON LOCK", "you can only use 2-3 random weapons" }, { "TELEPORT", "you are moved somewhere else in the level" },
            { "OVERLOAD", "several effects at once" }, { "VIBE CHANGE", "the music changes to another track" },
            { "ONE PUNCH MACHINE", "knuckleblaster and feedbacker one-shot most enemies" },
            { "ZA WARUDO!", "time stops for everything but you (needs The Timestopper mod)" },
            { "BACKUP", "a V2 appears and fights the enemies for you" }, { "TAKE A BREAK", "the timer to the next effect pauses" },
            { "FLORP", "a florp appears in your hand" }, { "SHARED PAIN", "you and enemies take triple damage" },
            { "SUDDEN DEATH", "all enemies die except one super strong one" }, { "DIVINE INTERVENTION", "every enemy is replaced by an angel" },
            { "COLOR BLIND", "the game colours turn random" }, { "DOWNSCALE", "the picture drops to a very low resolution" },
            { "HYPERCHARGE", "your weapons have no cooldown" }, { "LOST CONTROL", "your keys swap places and the mouse speed changes" },
            { "WRONG WARP", "you get sent to a random level (with a warning)" }
        };

        // ---------------- settings values ----------------
        static readonly float[] LevelStart = { 0f, 100f, 250f, 475f };
        /// <summary>
        /// Each of these tables has four entries, one per level, matching LevelStart. Every
        /// BudgetMult entry is 1, so multiplying by any of them leaves the value unchanged.
        /// </summary>
        static readonly float[] MutMult = { 0.7f, 1f, 1.5f, 2.5f };
        static readonly float[] TrialMult = { 0.8f, 1f, 1.2f, 1.5f };
        static readonly float[] BudgetMult = { 1f, 1f, 1f, 1f };

        /// <summary>
        /// Four groups of effect names. The later groups add heavier entries such as bosses,
        /// OVERLOAD and KAMIKAZE.
        /// </summary>
        static readonly string[][] Punishments = {
            new[] { "HEAVY GRAVITY", "BLEED", "SHARED PAIN" },
            new[] { "WEAPON JAM", "LEGS OFF", "BLACKOUT", "EXPLOSION RAIN", "SWARM" },
            new[] { "A BOSS APPEARS", "SWARM", "ARM JAM", "LEGS OFF", "LOST CONTROL", "EXPLODE" },
            new[] { "A BOSS APPEARS", "EXPLODE", "OVERLOAD", "KAMIKAZE", "SWARM" }
        };

        // keywords for sorting enemy and boss prefab keys in the asset catalogs
        static readonly string[] EnemyJunk =
            { "corpse", "ragdoll", "gib", "spawner", "statue", "effect", "blood", "limb", "icon", "hud", "healthbar", "bossbar" };
        /// <summary>
        /// IsBossName treats a prefab file name as a boss when it starts with "v2" or contains any
        /// of these words, compared case-insensitively.
        /// </summary>
        static readonly string[] BossWords =
            { "minos", "minotaur", "gabriel", "sisyphus", "insurrection", "rodent", "cancer", "mindflayer", "hideous",
              "leviathan", "ferryman", "gutterman", "guttertank", "cerberus", "swordsmachine", "mandalore", "mirror",
              "reaper", "prime", "flesh", "panopticon", "earthmover", "brain", "wicked", "geryon" };
        /// <summary>
        /// A smaller word list used by IsFight. Like IsBossName, it also accepts any name that
        /// starts with "v2".
        /// </summary>
        static readonly string[] FightWords =
            { "minos", "gabriel", "sisyphus", "insurrection", "leviathan", "mirror", "reaper", "earthmover", "panopticon",
              "wicked", "geryon", "brain", "flesh", "prime" };

        // ---------------- reflection helpers ----------------
        bool TryInvoke(object obj, string method)
        {
            // Returns false instead of throwing, so an effect that calls a game method that has
            // been renamed or is missing only logs a warning.
            if (obj == null) return false;
            MethodInfo best = null;
            // When a method name has several overloads, the one with the fewest parameters wins,
            // because it is the easiest to call with made-up arguments.
            foreach (var m in obj.GetType().GetMethods(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public))
                if (m.Name == method && (best == null || m.GetParameters().Length < best.GetParameters().Length)) best = m;
            if (best == null) { Warn("Method not found: " + obj.GetType().Name + "." + method); return false; }
            try
            {
                var ps = best.GetParameters();
                var args = new object[ps.Length];
                // Each argument uses its declared default if it has one, otherwise zero or false
                // for value types and null for references. For example, Foo(int a, bool b = true)
                // is called as Foo(0, true).
                for (int i = 0; i < ps.Length; i++)
                    args[i] = ps[i].HasDefaultValue ? ps[i].DefaultValue
                        : ps[i].ParameterType.IsValueType ? Activator.CreateInstance(ps[i].ParameterType) : null;
                best.Invoke(obj, args);
                return true;
            }
            catch (Exception e)
            {
                Warn("Method failed: " + method + " " + e.Message);
                return false;
            }
        }

        void OverrideAll(string typeName, string member, Func<object, object> make)
        {
            Type t = GameType(typeName);
            if (t == null) { Warn("Game type not found: " + typeName); return; }
            // The true argument makes the search include inactive objects, so disabled instances
            // are changed too.
            Object[] all = Object.FindObjectsOfType(t, true);
            if (all.Length == 0) { Warn("No instances found of: " + typeName); return; }
            foreach (Object o in all)
            {
                object cur = GetMember(o, member);
                // A null current value counts the same as a missing member, and that instance is
                // skipped without being saved or changed.
                if (cur == null) { Warn("Member not found: " + typeName + "." + member); continue; }
                string key = typeName + "." + member + "#" + o.GetInstanceID();
                // The original is saved only on the first override. If make doubles the value, two
                // calls take 10 to 20 and then to 40, but a restore still sets 10.
                if (!saved.ContainsKey(key)) saved[key] = new Saved { Obj = o, Member = member, Orig = cur };
                // make receives the current value, which may already be overridden, so repeated
                // calls stack on each other.
                SetMember(o, member, make(cur));
            }
        }

        void RestoreAll(string typeName, string member)
        {
            string prefix = typeName + "." + member + "#";
            var keys = new List<string>();
            // The matching keys are copied into a list first, because the dictionary cannot be
            // changed while it is being enumerated.
            foreach (string k in saved.Keys) if (k.StartsWith(prefix)) keys.Add(k);
            foreach (string k in keys)
            {
                Saved s = saved[k];
                saved.Remove(k);
                // The cast to UnityEngine.Object uses Unity's overloaded null check, so destroyed
                // objects are skipped. Their entries are still removed.
                if (s.Obj as Object != null) SetMember(s.Obj, s.Member, s.Orig);
            }
        }

        void RestoreEverything()
        {
            foreach (Saved s in saved.Values)
                if (s.Obj as Object != null) SetMember(s.Obj, s.Member, s.Orig);
            saved.Clear();
        }

        void SetHp(int hp)
        {
            NewMovement nm = MonoSingleton<NewMovement>.Instance;
            // Does nothing when there is no player or the player is dead.
            if (nm == null || nm.dead) return;
            if (!SetMember(nm, "hp", hp)) Warn("Could not set player hp (field 'hp' not found).");
        }

        // ---------------- string helpers ----------------
        static bool Has(string s, string sub) => s != null && s.IndexOf(sub, StringComparison.OrdinalIgnoreCase) >= 0;

        /// <summary>
        /// Returns true at the first word found as a case-insensitive substring, and false for an
        /// empty word list.
        /// </summary>
        static bool HasAny(string s, string[] words)
        {
            foreach (string w in words) if (Has(s, w)) return true;
            return false;
        }

        static bool IsPicture(string s) =>
            s.EndsWith(".png", StringComparison.OrdinalIgnoreCase) || s.EndsWith(".jpg", StringComparison.OrdinalIgnoreCase) ||
            s.EndsWith(".jpeg", StringComparison.OrdinalIgnoreCase) || s.EndsWith(".tga", StringComparison.OrdinalIgnoreCase);

        static bool IsBossName(string name) =>
            name.StartsWith("v2", StringComparison.OrdinalIgnoreCase) || HasAny(name, BossWords);

        static bool IsFight(string name) =>
            name != null && (name.StartsWith("v2", StringComparison.OrdinalIgnoreCase) || HasAny(name, FightWords));

        // ---------------- spawning ----------------
        Vector3 FlatForward()
        {
            // Assumes a player instance exists. There is no null check on the movement singleton.
            Transform p = MonoSingleton<NewMovement>.Instance.transform;
            Camera cam = Camera.main;
            Vector3 f = cam != null ? cam.transform.forward : p.forward;
            // The vertical part is removed so spawns stay level. If the camera looks almost
            // straight up or down, for example 85° down, the horizontal length is cos 85° ≈ 0.087,
            // its square ≈ 0.0076 is below 0.01, and the code falls back to the player's forward.
            f.y = 0f;
            if (f.sqrMagnitude < 0.01f) f = p.forward;
            return f.normalized;
        }

        void SpawnAhead(GameObject prefab, float dist, float sideways)
        {
            Transform p = MonoSingleton<NewMovement>.Instance.transform;
            Vector3 fwd = FlatForward();
            // With Unity's left-handed axes, Cross(up, forward) points to the player's right.
            // Forward (0,0,1) gives (1,0,0), so a positive sideways value moves the spawn to the
            // right.
            Vector3 right = Vector3.Cross(Vector3.up, fwd);
            Vector3 pos = p.position + fwd * dist + right * sideways;
            // The ray starts 3 units above the player's height and reaches 40 units down. It
            // places the spawn 1 unit above the first hit; if nothing is hit, the spawn stays at
            // the flat target point.
            Vector3 from = new Vector3(pos.x, p.position.y + 3f, pos.z);
            if (Physics.Raycast(from, Vector3.down, out RaycastHit hit, 40f)) pos = hit.point + Vector3.up * 1f;
            // Spawns facing back toward the player.
            Object.Instantiate(prefab, pos, Quaternion.LookRotation(-fwd));
        }

        void Boom(Vector3 pos)
        {
            // Does nothing when no explosion prefab has been set.
            if (explosionPrefab != null) Object.Instantiate(explosionPrefab, pos, Quaternion.identity);
        }

        void WithPrefab(string key, Action<GameObject> use)
        {
            // On a cache hit, use runs right away on the calling frame. On a miss, it runs later
            // from the async completion callback.
            if (prefabCache.TryGetValue(key, out GameObject cached))
            {
                use?.Invoke(cached);
                return;
            }
            Addressables.LoadAssetAsync<GameObject>(key).Completed += op =>
            {
                if (op.Status != AsyncOperationStatus.Succeeded || op.Result == null) { Warn("Could not load " + key); return; }
                // The prefab is cached even if use is then skipped. use is skipped when the player
                // has died or is gone by the time loading finishes.
                prefabCache[key] = op.Result;
                NewMovement nm = MonoSingleton<NewMovement>.Instance;
                if (use != null && nm != null && !nm.dead) use(op.Result);
            };
        }

        /// <summary>
        /// Returns null for an empty pool. It rerolls at most five times to avoid repeating avoid,
        /// so with few keys it may still return avoid.
        /// </summary>
        static string RandomKey(List<string> keys, string avoid)
        {
            if (keys.Count == 0) return null;
            string k = keys[Random.Range(0, keys.Count)];
            for (int i = 0; i < 5 && k == avoid && keys.Count > 1; i++) k = keys[Random.Range(0, keys.Count)];
            return k;
        }

        void ScanKeysOnce()
        {
            // The flag makes the catalog walk happen only once. Later calls return at once, even
            // if the pools came out empty.
            if (scanned) return;
            scanned = true;
            // Hash sets drop keys that appear in more than one resource locator before the pools
            // are filled.
            var bosses = new HashSet<string>();
            var swarm = new HashSet<string>();
            var eyes = new List<string>();
            foreach (IResourceLocator loc in Addressables.ResourceLocators)
            {
                foreach (object o in loc.Keys)
                {
                    string key = o as string;
                    if (key == null) continue;
                    // The eye-name check runs before the prefab filter, so any key that matches it
                    // goes to the eye list whatever its extension.
                    if (Has(key, EyeName)) { eyes.Add(key); continue; }
                    if (!key.EndsWith(".prefab", StringComparison.OrdinalIgnoreCase)) continue;
                    string file = Path.GetFileNameWithoutExtension(key);
                    if (Has(file, "dualwield") || Has(file, "dual wield") || Has(file, "dual_wield"))
                    {
                        // Only the first dual-wield prefab found is kept.
                        if (dualKey == null) dualKey = key;
                    }
                    else if (Has(key, "Enemies") || Has(key, "Bosses"))
                    {
                        // A key must have "Enemies" or "Bosses" somewhere in its path. Files whose
                        // names contain a junk word such as corpse or gib are dropped, and the
                        // rest are split into bosses and swarm enemies by name.
                        if (HasAny(file, EnemyJunk)) continue;
                        if (IsBossName(file)) bosses.Add(key); else swarm.Add(key);
                    }
                }
            }
            bossKeys.AddRange(bosses);
            swarmKeys.AddRange(swarm);
            string eye = null;
            // Prefers the first key with a picture extension and otherwise takes the first eye
            // match of any kind.
            foreach (string e in eyes) if (IsPicture(e)) { eye = e; break; }
            if (eye == null && eyes.Count > 0) eye = eyes[0];
            if (eye != null) LoadEyeAsset(eye);
            LogPools();
        }

        void LogPools()
        {
            Logger.LogInfo("POOLS: boss=" + bossKeys.Count + " swarm=" + swarmKeys.Count +
                " dualWield=" + (dualKey ?? "NOT FOUND") + " eyeTexture=" + (scareTex != null));
        }

        // ---------------- probe ----------------
        static string Sig(MethodInfo m)
        {
            // Formats a method as Name(Type name, ...) for the probe log.
            var ps = new List<string>();
            foreach (ParameterInfo p in m.GetParameters()) ps.Add(p.ParameterType.Name + " " + p.Name);
            return m.Name + "(" + string.Join(", ", ps.ToArray()) + ")";
        }

        void LogMembers(Type t, string[] parts, string tag)
        {
            if (t == null) { Logger.LogInfo(tag + ": type not found"); return; }
            const BindingFlags all = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public;
            foreach (FieldInfo f in t.GetFields(all))
                if (HasAny(f.Name, parts)) Logger.LogInfo(tag + " field: " + f.FieldType.Name + " " + f.Name);
            foreach (PropertyInfo p in t.GetProperties(all))
                if (HasAny(p.Name, parts)) Logger.LogInfo(tag + " property: " + p.PropertyType.Name + " " + p.Name);
            // Only methods declared on t itself are listed, so inherited methods are left out.
            // Fields and properties have no such filter.
            foreach (MethodInfo m in t.GetMethods(all))
                if (m.DeclaringType == t && HasAny(m.Name, parts)) Logger.LogInfo(tag + " method: " + Sig(m));
        }

        void DumpProbe()
        {
            FindFont(true);
            LogMembers(GameType("GunControl"), new[] { "slot", "current", "activated", "switch" }, "GUN");
            LogMembers(statsType, new[] { "style", "kill", "time" }, "STATS");
            LogMembers(typeof(EnemyIdentifier), new[] { "health", "sand", "buff", "dead" }, "ENEMY");
            LogMembers(typeof(NewMovement), new[] { "hp", "gc", "jump", "walk", "health" }, "PLAYER");
            LogMembers(GameType("GroundCheck"), new[] { "ground" }, "GROUND");
            Logger.LogInfo("Owned weapon slots: " + string.Join(",", OwnedSlots().ConvertAll(s => s.ToString()).ToArray()) +
                " | current slot: " + CurrentSlot());
            int count = 0;
            foreach (IResourceLocator loc in Addressables.ResourceLocators)
            {
                foreach (object o in loc.Keys)
                {
                    string key = o as string;
                    // The cap stops logging after 60 pickup keys, but the loop still walks every
                    // key.
                    if (key == null || count >= 60) continue;
                    if (Has(key, "dual") || Has(key, "soulorb") || Has(key, "soul orb") || Has(key, "powerup") || Has(key, "power up"))
                    {
                        Logger.LogInfo("PICKUP KEY: " + key);
                        count++;
                    }
                }
            }
            Show("PROBE WRITTEN TO LOG", 2f);
        }

        // ---------------- sounds ----------------
        AudioClip Tone(string key, float f0, float f1, float len, float amp, bool square)
        {
            // Clips are cached by key alone, so a later call with the same key returns the first
            // clip whatever its other arguments.
            if (tones.TryGetValue(key, out AudioClip clip)) return clip;
            // The clip is mono at 44100 samples per second, so 0.35 s gives 15435 samples.
            int n = (int)(44100f * len);
            float[] data = new float[n];
            float phase = 0f;
            for (int i = 0; i < n; i++)
            {
                float t = (float)i / n;
                // The phase is accumulated rather than computed from t, so the pitch can glide
                // smoothly from f0 to f1 without jumps. 6.2831855 is 2π.
                phase += 6.2831855f * Mathf.Lerp(f0, f1, t) / 44100f;
                // The square wave is scaled to 0.6 so it sounds about as loud as the sine wave.
                float wave = square ? Mathf.Sign(Mathf.Sin(phase)) * 0.6f : Mathf.Sin(phase);
                // The volume ramps up over the first 5% of the clip and fades over the last 30%.
                // For 0.35 s, that is about 17.5 ms of attack and 105 ms of fade.
                float env = Mathf.Clamp01(t / 0.05f) * Mathf.Clamp01((1f - t) / 0.3f);
                data[i] = wave * env * amp;
            }
            clip = AudioClip.Create("v1chaos_" + key, n, 1, 44100, false);
            clip.SetData(data, 0);
            tones[key] = clip;
            return clip;
        }

        void PlayTone(string kind)
        {
            AudioClip clip = null;
            // An unknown kind leaves clip as null, and nothing plays. "up" and "down" glide one
            // octave up or down from 330 Hz, and "fail" and "alarm" use the harsher square wave.
            switch (kind)
            {
                case "up": clip = Tone("up", 330f, 660f, 0.35f, 0.5f, false); break;
                case "down": clip = Tone("down", 330f, 165f, 0.35f, 0.5f, false); break;
                case "win": clip = Tone("win", 523f, 1046f, 0.5f, 0.5f, false); break;
                case "fail": clip = Tone("fail", 180f, 90f, 0.6f, 0.5f, true); break;
                case "alarm": clip = Tone("alarm", 880f, 880f, 0.5f, 0.5f, true); break;
            }
            if (clip != null) PlayClip2D(clip, 0.7f);
        }

        void PlayClip2D(AudioClip clip, float volume)
        {
            var go = new GameObject("v1chaos_sound");
            var src = go.AddComponent<AudioSource>();
            src.clip = clip;
            // A spatialBlend of 0 makes the sound fully 2D, so it plays at the same volume
            // wherever the listener is.
            src.spatialBlend = 0f;
            src.volume = volume;
            src.Play();
            // Each sound gets its own temporary object, which is destroyed 0.3 s after the clip
            // ends, so overlapping cues do not cut each other off.
            Object.Destroy(go, clip.length + 0.3f);
        }
    }
}
