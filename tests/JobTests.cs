// One test for each job of the plug-in, driven as the host drives it.
using System.IO;
using System.Linq;
using PluginConfig.API;
using PluginConfig.API.Decorators;
using PluginConfig.API.Fields;
using UnityEngine;
using Xunit;

/// <summary>
/// Exercises the plug-in's jobs end to end through World: loading, level detection, the auto timer,
/// the K, J and L keys, the debug keys, mutations, the RAGE meter and its save file, trials, the
/// HUD and the config menu. Each test builds a fresh World, sometimes from a save text or a scene
/// name. Results are read from the log, the HUD text, private members through Get, Set, Put and
/// Call, and the menu at PluginConfigurator.All[0]. Timed behaviour is checked only after Step has
/// advanced past the relevant moment.
/// </summary>
public class JobTests
{
    [Fact]
    public void LoadBuildsEffectsPatchesAndLogsTheLoadedLine()
    {
        var w = new World();
        // Loading must log the loaded line, a damage patch over two methods, the weapon switch
        // patch and the level state. The effects list holds 41 entries, matching the 41 menu
        // toggles checked in the last test.
        Assert.Contains("CHAOS TIME 9.3 loaded.", w.Log);
        Assert.Contains("Damage patch: 2 methods, on", w.Log);
        Assert.Contains("Weapon switch patch: SwitchWeapon", w.Log);
        Assert.Equal(41, w.Get<System.Collections.IList>("effects").Count);
        Assert.Contains("LEVEL (chaos on)", w.Log);
    }

    [Fact]
    public void ChaosIsOffInMenusAndUndoneOnDeath()
    {
        // A World built on Main Menu counts as no level, so K must start nothing.
        var menu = new World("Main Menu");
        menu.Press("k");
        Assert.Contains("NOT a level (chaos off)", menu.Log);
        Assert.Equal(0, menu.Actives);

        var w = new World().Unlocked();
        w.Fire("MOON GRAVITY");
        Assert.NotEqual(-9.81f, Physics.gravity.y);
        // A hit of 500 kills the player. Within 0.1 s gravity must be back to -9.81 and no effect
        // may be active.
        w.Player.GetHurt(500, false);
        w.Step(0.1f);
        Assert.Equal(-9.81f, Physics.gravity.y, 3);
        Assert.Equal(0, w.Actives);
    }

    [Fact]
    public void AutomaticEffectFiresWhenTheTimerRunsOut()
    {
        var w = new World();
        // Without Unlocked, the countdown shows on the HUD, and by 20.5 s an effect has been
        // rolled into last.
        Assert.Contains("NEXT CHAOS", World.Hud);
        w.Step(20.5f);
        Assert.NotNull(w.Get("last"));
    }

    [Fact]
    public void KRollsAndSaysWhenThereIsNoRoom()
    {
        var w = new World().Unlocked();
        // With a budget of 2, only one of the two effects fits, and a K press then reports that
        // there is no room.
        w.Set("budget", 2);
        w.Fire("HYPERSPEED", "BLACKOUT");
        Assert.Equal(1, w.Actives);
        w.Press("k");
        Assert.Contains("NO ROOM FOR MORE CHAOS", World.Hud);
    }

    [Fact]
    public void JTogglesAutoAndTheMenuToggle()
    {
        var w = new World();
        // J turns automatic rolls off and mirrors that into the auto_rolls menu field. 30 s later
        // nothing has been rolled.
        w.Press("j");
        Assert.Contains("CHAOS: AUTO OFF", World.Hud);
        var field = PluginConfigurator.All[0].rootPanel.fields.OfType<BoolField>().First(f => f.guid == "auto_rolls");
        Assert.False(field.value);
        w.Step(30f);
        Assert.Null(w.Get("last"));
    }

    [Fact]
    public void LCancelsEverything()
    {
        var w = new World().Unlocked();
        w.Fire("HEAVY GRAVITY");
        // L clears all active effects and restores gravity at once.
        w.Press("l");
        Assert.Contains("ALL CLEAR", World.Hud);
        Assert.Equal(0, w.Actives);
        Assert.Equal(-9.81f, Physics.gravity.y, 3);
        // L pressed during OVERLOAD must also stop the effects still to come: after 2 s none is
        // active.
        w.Fire("OVERLOAD", "MOON GRAVITY", "MEGA JUMP");
        w.Press("l");
        w.Step(2f);
        Assert.Equal(0, w.Actives);
        // L pressed before KAMIKAZE goes off: at 6 s, past the 5 s blast seen in the effect tests,
        // hp is still 100.
        w.Fire("KAMIKAZE");
        w.Press("l");
        w.Step(6f);
        Assert.Equal(100, w.Player.hp);
    }

    [Fact]
    public void ProbeDiagnosticsAndPoolsWriteToTheLog()
    {
        var w = new World();
        // F7, F8 and F9 each write one log line: owned slots, scene diagnostics and pool sizes.
        w.Press("f7");
        w.Press("f8");
        w.Press("f9");
        Assert.Contains("Owned weapon slots: 1,2,3 | current slot: 1", w.Log);
        Assert.Contains("DIAG active='Level 1-1'", w.Log);
        Assert.Contains("POOLS: boss=2 swarm=4", w.Log);
    }

    [Fact]
    public void EyeScareKillsEnemiesWithin120Units()
    {
        var w = new World();
        var far = World.Enemy("Stray", new Vector3(0f, 0f, 200f));
        // Ctrl+Shift+F10 kills the four enemies within 120 units and spares the stray at z 200.
        // scareLeft starts counting down.
        w.Press("leftCtrl", "leftShift", "f10");
        Assert.Contains("The eye killed 4 enemies.", w.Log);
        Assert.False(far.dead);
        Assert.True(w.Get<float>("scareLeft") > 0f);
    }

    [Fact]
    public void MutationsAndLevelStartBossAndSwarm()
    {
        var w = new World();
        // Custom difficulty with every mutation at 100 percent makes a new enemy radiant and
        // sanded within 1 s. Its death must leave an explosion exactly at its spot.
        w.Set("difficulty", "Custom");
        foreach (string f in new[] { "radiant_pct", "sanded_pct", "volatile_pct" }) w.Set(f, 100);
        w.Set("rage_lock", true);
        w.Set("rage_max", 4);
        var e = World.Enemy("Stray", new Vector3(5f, 0f, 5f));
        w.Step(1f);
        Assert.True(e.radiant && e.sandified);
        e.InstaKill();
        w.Step(0.5f);
        Assert.Contains(Object.FindObjectsOfType<Explosion>(), x => x.transform.position == new Vector3(5f, 0f, 5f));

        var b = new World();
        b.Set("difficulty", "Custom");
        b.Set("boss_load_pct", 100);
        b.Set("swarm_load_pct", 100);
        b.Set("rage_lock", true);
        b.Set("rage_max", 4);
        // At level start, with boss and swarm loads at 100 percent, two effects are queued in
        // forced.
        b.Call("OnLevelStart");
        Assert.Equal(2, b.Get<System.Collections.IList>("forced").Count);
    }

    [Fact]
    public void RageRisesWithKillsFallsOnDeathAndIsSaved()
    {
        // meter=120 gives RAGE level 2.
        var w = new World(save: "meter=120\ndeaths=2\n");
        Assert.Equal(2, w.Get<int>("RageLevel"));
        foreach (var e in w.Enemies.Take(3)) e.InstaKill();
        w.Step(7f);
        // Three kills add 1.5 each, so 120 + 4.5 = 124.5, and Engine.Quit writes that value to the
        // save file.
        Assert.Contains("RAGE +4.5 KILLS x3", w.Log);
        Engine.Quit();
        Assert.Contains("meter=124.5", File.ReadAllText(w.SavePath));
        w.Player.GetHurt(500, false);
        w.Step(0.5f);
        // Death wipes the full 124.5 and drops to level 1. The save then holds meter 0, with
        // deaths raised from 2 to 3.
        Assert.Contains("RAGE -124.5 DEATH -> 0", w.Log);
        Assert.Contains("RAGE 1", World.Hud + w.Get<string>("banner"));
        string save = File.ReadAllText(w.SavePath);
        Assert.Contains("meter=0", save);
        Assert.Contains("deaths=3", save);
    }

    [Fact]
    public void RageRankAndMenuReset()
    {
        var w = new World(save: "meter=60\n");
        // A FinalRank of P wrapped in tags reads as 50 points, and 60 + 50 = 110 reaches level 2.
        new GameObject("FinalRank").AddComponent<FinalRank>().totalRank = "<b>P</b>";
        w.Step(1.1f);
        Assert.Contains("RANK: read P -> 50", w.Log);
        Assert.Equal(110f, w.Get<float>("ragePts"), 2);
        Assert.Contains("RAGE 2: SPICY EFFECTS, TRIALS", w.Get<string>("banner"));
        // Turning rage_reset on clears the meter, and the field switches itself back to false.
        w.Set("rage_reset", true);
        w.Step(0.1f);
        Assert.Equal(0f, w.Get<float>("ragePts"));
        Assert.Equal("false", PluginConfigurator.All[0].rootPanel.fields.First(f => f.guid == "rage_reset").valueText);
    }

    [Fact]
    public void TrialStartsAtRageTwoAndIsWonByKills()
    {
        // meter=150 is level 2, where trials start, and zeroing trialTimer starts one on the next
        // step.
        var w = new World(save: "meter=150\n");
        w.Step(10f);
        w.Put("trialTimer", 0f);
        w.Step(0.1f);
        object trial = w.Get("trial");
        Assert.NotNull(trial);
        Assert.Contains("TRIAL", World.Hud);
        var t = HarmonyLib.Traverse.Create(trial);
        // The trial is forced to the kind with value 0 and a goal of 1, so a single kill must win
        // it.
        t.Field("Kind").SetValue(System.Enum.ToObject(t.Field("Kind").GetValueType(), 0));
        t.Field("Goal").SetValue(1f);
        w.Enemies[0].InstaKill();
        w.Step(0.6f);
        Assert.Contains("Trial WON", w.Log);
        Assert.Contains("TRIAL COMPLETE", w.Get<string>("banner"));
    }

    [Fact]
    public void HudDrawsItsBoxesSkinsAndFont()
    {
        // A small image file named rage.png goes into the V1ChaosSkin folder beside the plug-in.
        // The finally block deletes the folder, so no later test loads it.
        string skins = Path.Combine(Path.GetDirectoryName(typeof(V1Boom.ChaosPlugin).Assembly.Location), "V1ChaosSkin");
        Directory.CreateDirectory(skins);
        var png = new byte[24];
        new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }.CopyTo(png, 0);
        png[19] = 64; png[23] = 32;
        File.WriteAllBytes(Path.Combine(skins, "rage.png"), png);
        try
        {
            // A font asset named VCR OSD Mono must be picked up and logged as the HUD font.
            var font = new Font { name = "VCR OSD Mono" };
            font.MakeAsset();
            var w = new World().Unlocked();
            w.Fire("BLACKOUT");
            Assert.Contains("Loaded custom HUD art: rage.png", w.Log);
            Assert.Contains("HUD font: VCR OSD Mono", w.Log);
            string hud = World.Hud;
            // The HUD must show the countdown, RAGE, the DIE marker, CHAOS, the LOAD 2/5 text and
            // the active BLACKOUT.
            foreach (string s in new[] { "NEXT CHAOS", "RAGE", "DIE", "CHAOS", "LOAD 2/5", "BLACKOUT" }) Assert.Contains(s, hud);
            Assert.True(w.Get<bool>("blackout"));
        }
        finally { Directory.Delete(skins, true); }
    }

    [Fact]
    public void MenuHasPresetsTogglesLayoutAndOneToggleForEachEffect()
    {
        var w = new World();
        var root = PluginConfigurator.All[0].rootPanel;
        // Hard shows its own header and the OVERLOAD note and keeps custom_panel hidden. Custom
        // shows the panel.
        w.Set("difficulty", "Hard");
        var headers = root.fields.OfType<ConfigHeader>().Where(h => !h.hidden).Select(h => h.text).ToList();
        Assert.Contains("HARD", headers);
        Assert.Contains("OVERLOAD fires 4 effects at once.", headers);
        Assert.True(root.fields.First(f => f.guid == "custom_panel").hidden);
        w.Set("difficulty", "Custom");
        Assert.False(root.fields.First(f => f.guid == "custom_panel").hidden);
        // Turning show_bar off must remove NEXT CHAOS from the HUD.
        w.Set("hud_rage_corner", "BottomLeft");
        w.Set("show_bar", false);
        w.Step(0.1f);
        Assert.DoesNotContain("NEXT CHAOS", World.Hud);
        var custom = (ConfigPanel)root.fields.First(f => f.guid == "custom_panel");
        var fx = (ConfigPanel)custom.fields.First(f => f.guid == "effects_panel");
        // The effects panel sits inside custom_panel and holds one BoolField per effect, 41 in
        // all.
        Assert.Equal(41, fx.fields.OfType<BoolField>().Count());
    }
}
