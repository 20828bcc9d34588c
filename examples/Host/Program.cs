// The start: plays the loader's and the game's part. It builds a level with a live player, a
// stats object and a few enemies, adds the plug-in to a GameObject as the loader does, steps
// frames at 60 a second and reads commands from standard input (see README).
using System;
using System.Globalization;
using System.IO;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using PluginConfig.API;

/// <summary>
/// Drives the plug-in without the game. Main points the config path at a local folder, registers
/// the stub assets, enables five named input actions, adds ChaosPlugin to a GameObject listed in
/// SceneManager.keep and loads Level 1-1. Each input line is dispatched on its first word. Commands
/// that end in break are followed by one 1/60 s frame, while quit, wait, hud, state and unknown
/// words skip it. Step advances fixed frames and rebuilds through BuildLevel whenever the active
/// scene name differs from the one last built.
/// </summary>
static class Program
{
    /// <summary>
    /// Name of the scene BuildLevel last handled. It is null at first, so the first frame builds
    /// Level 1-1, and it is set even for scenes that get nothing, so they are not rebuilt every
    /// frame.
    /// </summary>
    static string level;

    static void Main()
    {
        BepInEx.Paths.ConfigPath = Path.GetFullPath("BepInEx/config");
        Directory.CreateDirectory(BepInEx.Paths.ConfigPath);
        GameAssets.Register();
        // Each entry is name|binding: "Jump|<Keyboard>/space" becomes the enabled action Jump
        // bound to <Keyboard>/space.
        foreach (string a in new[] { "Jump|<Keyboard>/space", "Slide|<Keyboard>/leftCtrl", "Dodge|<Keyboard>/leftShift", "Punch|<Mouse>/rightButton", "Look|<Mouse>/delta" })
            new InputAction(a.Split('|')[0], a.Split('|')[1]).Enable();
        var loader = new GameObject("BepInEx_Manager");
        SceneManager.keep.Add(loader);
        loader.AddComponent<V1Boom.ChaosPlugin>();
        SceneManager.LoadScene("Level 1-1");
        // About sixty frames run before the first command is read, so the plug-in and the first
        // level are in place.
        Step(1);
        string line;
        while ((line = Console.ReadLine()) != null)
        {
            // At most three words, the third holding the rest of the line with its spaces, as set
            // needs for a value; doubled spaces give no empty words.
            string[] w = line.Trim().Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
            if (w.Length == 0) continue;
            NewMovement nm = NewMovement.Instance;
            switch (w[0].ToLowerInvariant())
            {
                case "quit": Engine.Quit(); return;
                case "wait": Step(float.Parse(w[1], CultureInfo.InvariantCulture)); continue;
                case "hud": Console.WriteLine("HUD: " + string.Join(" | ", System.Linq.Enumerable.Distinct(GUI.texts.FindAll(s => s.Length > 0)))); continue;
                case "set": Console.WriteLine(w.Length > 2 && PluginConfigurator.SetByGuid(w[1], w[2]) ? "set " + w[1] : "no field " + w[1]); break;
                // Only the first live enemy found dies: the inner break leaves the foreach, the
                // outer one the switch.
                case "kill": foreach (var e in UnityEngine.Object.FindObjectsOfType<EnemyIdentifier>()) if (!e.dead) { e.InstaKill(); break; } break;
                case "hit":
                    foreach (var e in UnityEngine.Object.FindObjectsOfType<EnemyIdentifier>())
                        if (!e.dead) { e.hitter = w.Length > 1 ? w[1] : "revolver"; e.DeliverDamage(e.gameObject, Vector3.zero, e.transform.position, 1f, false); Console.WriteLine(e.name + " health " + e.health); break; }
                    break;
                case "move": nm.transform.position = new Vector3(float.Parse(w[1], CultureInfo.InvariantCulture), 1, float.Parse(w[2], CultureInfo.InvariantCulture)); break;
                case "spawn": Enemy(w.Length > 1 ? w[1] : "Filth", new Vector3(0, 0, 12)); break;
                case "hurt": nm.GetHurt(w.Length > 1 ? int.Parse(w[1]) : 20, false); Console.WriteLine("player hp " + nm.hp); break;
                case "die": nm.GetHurt(nm.hp, false); break;
                case "air": nm.gc.onGround = w[1] != "on"; break;
                case "slide": nm.sliding = w[1] == "on"; break;
                case "style": StatsManager.Instance.stylePoints += int.Parse(w[1]); break;
                // The name is taken from the raw line after "scene ", so a name such as "Level
                // 1-1", with its space, is kept whole.
                case "scene": SceneManager.LoadScene(line.Trim().Substring(6).Trim()); break;
                case "rank": new GameObject("FinalRank").AddComponent<FinalRank>().totalRank = w[1]; break;
                // Printing the slot afterwards shows whether the plug-in's switch patch let the
                // change through.
                case "switch": GunControl.Instance.SwitchWeapon(int.Parse(w[1])); Console.WriteLine("slot " + GunControl.Instance.currentSlot); break;
                case "state":
                    Console.WriteLine(nm == null ? "no player" : "player hp=" + nm.hp + " dead=" + nm.dead + " at " + nm.transform.position + " jump=" + nm.jumpPower
                        + " walk=" + nm.walkSpeed + " gravity=" + Physics.gravity + " timeScale=" + Time.timeScale + " slot=" + GunControl.Instance.currentSlot);
                    foreach (var e in UnityEngine.Object.FindObjectsOfType<EnemyIdentifier>())
                        Console.WriteLine("enemy " + e.name + " dead=" + e.dead + " at " + e.transform.position + " scale=" + e.transform.localScale.x
                            + " radiant=" + e.radiant + " sanded=" + e.sandified);
                    Console.WriteLine("explosions " + UnityEngine.Object.FindObjectsOfType<Explosion>().Length);
                    continue;
                default:
                    // Any other word is pressed as a key for the next frame, and ctrl+shift+F10
                    // presses all three keys; when Press returns false the word is reported and no
                    // frame runs.
                    if (w[0] == "ctrl+shift+F10") { Keyboard.current.Press("leftCtrl"); Keyboard.current.Press("leftShift"); Keyboard.current.Press("f10"); }
                    else if (!Keyboard.current.Press(w[0].ToLowerInvariant())) { Console.WriteLine("unknown command " + w[0]); continue; }
                    break;
            }
            Step(1f / 60f);
        }
        Engine.Quit();
    }

    // Steps frames; a new active scene (WRONG WARP, `scene`) gets its level built first.
    static void Step(float seconds)
    {
        // The 1e-4 slack absorbs float drift: Step(1f / 60f) runs exactly one frame and Step(0.5f)
        // thirty.
        for (float t = 0; t < seconds - 1e-4f; t += 1f / 60f)
        {
            if (level != SceneManager.GetActiveScene().name) BuildLevel();
            Engine.Step();
        }
    }

    static void BuildLevel()
    {
        level = SceneManager.GetActiveScene().name;
        // Scenes not named "Level …" are recorded but get no player or enemies.
        if (!level.StartsWith("Level ")) return;
        var player = new GameObject("Player");
        foreach (var t in new[] { typeof(NewMovement), typeof(GunControl), typeof(FistControl), typeof(HookArm), typeof(Revolver), typeof(Shotgun), typeof(Nailgun), typeof(Railcannon), typeof(RocketLauncher) })
            player.AddComponent(t);
        player.transform.position = new Vector3(0, 1, 0);
        new GameObject("Main Camera").AddComponent<Camera>();
        var game = new GameObject("GameController");
        foreach (var t in new[] { typeof(StatsManager), typeof(PrefsManager), typeof(OptionsManager), typeof(MusicManager), typeof(WeaponCharges), typeof(ColorBlindSettings), typeof(ColorBlindGet) })
            game.AddComponent(t);
        // Four enemies in a row at z = 20 and x = -9, -3, 3, 9, alternating Filth and Stray.
        for (int i = 0; i < 4; i++) Enemy(i % 2 == 0 ? "Filth" : "Stray", new Vector3(-9 + 6 * i, 0, 20));
    }

    /// <summary>
    /// Only a bare object with an EnemyIdentifier, not a registered prefab; spawn without a name
    /// puts a Filth at z = 12.
    /// </summary>
    static void Enemy(string name, Vector3 at) => new GameObject(name).AddComponent<EnemyIdentifier>().transform.position = at;
}
