// Test harness: a fresh level of the game stand-in with the plug-in added as the loader adds it,
// frames stepped at 60 a second, keys pressed and menu fields set as a player would.
using System;
using System.Collections;
using System.IO;
using System.Linq;
using HarmonyLib;
using PluginConfig.API;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using V1Boom;
using Object = UnityEngine.Object;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Each instance rebuilds one level from scratch, so constructing a World undoes the static state
/// left by the previous one: patches, plug-in statics, menu fields, time scale, gravity and random
/// seed.
/// </summary>
sealed class World
{
    /// <summary>
    /// GameAssets and the Jump, Slide and Dodge input actions are set up once per process and kept
    /// across every later World.
    /// </summary>
    static bool registered;
    public readonly ChaosPlugin Plugin;
    public readonly NewMovement Player;
    public readonly string Config;
    readonly StringWriter log = new StringWriter();

    public World(string scene = "Level 1-1", string save = null)
    {
        foreach (ChaosPlugin old in Resources.FindObjectsOfTypeAll<ChaosPlugin>()) old.gameObject.hideFlags = HideFlags.None;
        // Earlier patches and static plug-in fields are cleared here, before the new plug-in is
        // added, so effects switched on in one test do not carry into the next.
        new Harmony("com.yourname.v1boom").UnpatchAll("com.yourname.v1boom");
        foreach (string f in new[] { "sharedPainOn", "punchMachineOn", "lockedSlots" }) Traverse.Create(typeof(ChaosPlugin)).Field(f).SetValue(null);
        PluginConfigurator.All.Clear();
        Time.timeScale = 1f;
        Physics.gravity = new Vector3(0f, -9.81f, 0f);
        // A fixed seed of 7 makes random choices repeat from run to run.
        UnityEngine.Random.InitState(7);
        if (!registered)
        {
            registered = true;
            GameAssets.Register();
            foreach (string a in new[] { "Jump|<Keyboard>/space", "Slide|<Keyboard>/leftCtrl", "Dodge|<Keyboard>/leftShift" })
                new InputAction(a.Split('|')[0], a.Split('|')[1]).Enable();
        }
        SceneManager.LoadScene(scene);
        // Each World gets its own temp folder, so config and the save file never leak between
        // tests.
        Config = Path.Combine(Path.GetTempPath(), "v1chaos-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Config);
        BepInEx.Paths.ConfigPath = Config;
        // The save text is written before the plug-in component is added, so it already exists
        // when the plug-in starts.
        if (save != null) File.WriteAllText(SavePath, save);
        var pl = new GameObject("Player");
        Player = pl.AddComponent<NewMovement>();
        foreach (Type t in new[] { typeof(GunControl), typeof(FistControl), typeof(HookArm), typeof(Revolver), typeof(Shotgun) }) pl.AddComponent(t);
        pl.transform.position = new Vector3(0f, 1f, 0f);
        var game = new GameObject("Game");
        foreach (Type t in new[] { typeof(StatsManager), typeof(PrefsManager), typeof(OptionsManager), typeof(MusicManager), typeof(WeaponCharges), typeof(ColorBlindSettings), typeof(ColorBlindGet) }) game.AddComponent(t);
        // Four Filth are placed at x = -9, -3, 3 and 9, 20 units ahead of the player.
        for (int i = 0; i < 4; i++) Enemy("Filth", new Vector3(-9f + 6f * i, 0f, 20f));
        // Console output is redirected before the plug-in is created, so its start-up messages
        // also land in Log.
        Console.SetOut(log);
        Plugin = new GameObject("BepInEx_Manager").AddComponent<ChaosPlugin>();
        // Half a second is 30 frames, which lets the plug-in start before the test acts.
        Step(0.5f);
    }

    public string Log => log.ToString();
    public string SavePath => Path.Combine(Config, "V1Chaos_rage.txt");
    /// <summary>
    /// GUI.texts is static, so this reads text from any World, joined with '|'.
    /// </summary>
    public static string Hud => string.Join("|", GUI.texts);

    public static EnemyIdentifier Enemy(string name, Vector3 at)
    {
        var e = new GameObject(name).AddComponent<EnemyIdentifier>();
        e.transform.position = at;
        return e;
    }

    public EnemyIdentifier[] Enemies => Object.FindObjectsOfType<EnemyIdentifier>();

    public void Step(float seconds)
    {
        // The 1e-4 margin absorbs float drift from adding 1/60 repeatedly: Step(1f) runs exactly
        // 60 frames and Step(0.5f) 30, never one extra.
        for (float t = 0f; t < seconds - 1e-4f; t += 1f / 60f) Engine.Step();
    }

    public void Press(params string[] keys)
    {
        // All keys are pressed within the same single frame.
        foreach (string k in keys) Keyboard.current.Press(k);
        Engine.Step();
    }

    public void Set(string guid, object value)
    {
        // Invariant culture keeps a decimal point in floats whatever the machine locale, and a
        // bool becomes "True" or "False".
        if (!PluginConfigurator.SetByGuid(guid, Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture)))
            throw new ArgumentException("no field " + guid);
    }

    // Private state of the plug-in, read and written by name.
    public T Get<T>(string member) => Traverse.Create(Plugin).Property(member).PropertyExists()
        ? Traverse.Create(Plugin).Property(member).GetValue<T>() : Traverse.Create(Plugin).Field(member).GetValue<T>();
    public object Get(string member) => Get<object>(member);
    /// <summary>
    /// Unlike Get, Put only writes fields, never properties.
    /// </summary>
    public void Put(string member, object value) => Traverse.Create(Plugin).Field(member).SetValue(value);
    public object Call(string method, params object[] args) => Traverse.Create(Plugin).Method(method, args).GetValue(args);

    // Custom difficulty, RAGE locked on DIE so every tier is unlocked, grace over.
    public World Unlocked()
    {
        Set("difficulty", "Custom");
        Set("rage_max", 4);
        Set("rage_lock", true);
        // 10.5 seconds is 630 frames.
        Step(10.5f);
        return this;
    }

    // Switches every effect off but the named ones, clears the room and presses K, which fires the first.
    public void Fire(params string[] names)
    {
        foreach (object e in (IEnumerable)Get("effects"))
        {
            string n = NameOf(e);
            // Every effect's toggle id is "fx_" plus its slug, and only the named effects end up
            // on.
            Set("fx_" + Slug(n), Array.IndexOf(names, n) >= 0);
        }
        Press("l");
        ((IList)Get("forced")).Add(Effect(names[0]));
        // These writes come after the L frame, so whatever that frame left in them is overwritten
        // before K.
        Put("heat", 0f);
        Put("lastTier", 0);
        Put("last", null);
        Press("k");
        // One more second, 60 frames, lets the fired effect run.
        Step(1f);
    }

    /// <summary>
    /// First throws when no effect has that name.
    /// </summary>
    public object Effect(string name) => ((IEnumerable)Get("effects")).Cast<object>().First(e => NameOf(e) == name);
    public static string NameOf(object effect) => Traverse.Create(effect).Field("Name").GetValue<string>();

    static string Slug(string s)
    {
        var b = new System.Text.StringBuilder();
        // Every char that is not a letter or digit becomes an underscore: "Big Boom 2!" gives
        // "big_boom_2_".
        foreach (char c in s.ToLowerInvariant()) b.Append(char.IsLetterOrDigit(c) ? c : '_');
        return b.ToString();
    }

    public int Actives => ((IList)Get("actives")).Count;
}
