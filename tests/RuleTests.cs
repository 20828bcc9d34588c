// The rules the jobs rest on: budget and tiers, RAGE levels and caps, the save file, rank
// letters, trials, overrides and the preset tables.
using System;
using System.Collections;
using System.IO;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using Xunit;

/// <summary>
/// Checks the rules beneath the jobs by calling private members of the plug-in through World's
/// reflection helpers: Allowed and RoomLeft for the budget, PickEffect for cycling, AddRage and
/// ScaleCap for RAGE caps, SaveRage and LoadRage for the save file, CleanLetter for rank text,
/// StartTrial for trials, and OverrideAll and RestoreAll for value overrides. Tests write fields
/// such as graceLeft, lastTier, heat and ragePts directly, putting the plug-in into an exact state
/// before each check.
/// </summary>
public class RuleTests
{
    /// <summary>
    /// Asks the plug-in's Allowed whether the named effect may fire with the given room left.
    /// </summary>
    static bool Allowed(World w, string name, float room) => (bool)w.Call("Allowed", w.Effect(name), room);

    [Fact]
    public void TiersWaitForTheirLevelGraceAndAnotherNastyPick()
    {
        // meter=300 with rage_max 4 is level 3. Loading also starts a grace period, during which
        // CARPET BOMB is refused.
        var w = new World(save: "meter=300\n");
        w.Set("difficulty", "Custom");
        w.Set("rage_max", 4);
        Assert.Equal(3, w.Get<int>("RageLevel"));
        Assert.True(w.Get<float>("graceLeft") > 0f);
        Assert.False(Allowed(w, "CARPET BOMB", 9f));
        w.Put("graceLeft", 0f);
        // With grace and lastTier cleared, CARPET BOMB fits in a room of 9 but not in 2.5.
        // KAMIKAZE is refused even at 9.
        w.Put("lastTier", 0);
        Assert.True(Allowed(w, "CARPET BOMB", 9f));
        Assert.False(Allowed(w, "CARPET BOMB", 2.5f));
        Assert.False(Allowed(w, "KAMIKAZE", 9f));
        Assert.True(Allowed(w, "SWARM", 9f));
        // A lastTier of 2 refuses a second nasty pick such as CARPET BOMB, but not HEAVY GRAVITY.
        w.Put("lastTier", 2);
        Assert.False(Allowed(w, "CARPET BOMB", 9f));
        Assert.True(Allowed(w, "HEAVY GRAVITY", 9f));
        // Dropping the meter to 150, which is level 2, makes SWARM refused.
        w.Put("ragePts", 150f);
        Assert.False(Allowed(w, "SWARM", 9f));
    }

    [Fact]
    public void RoomLeftCountsActivesAndHeatAndPickingCyclesThroughATier()
    {
        var w = new World().Unlocked();
        w.Fire("HEAVY GRAVITY", "MOON GRAVITY", "MEGA JUMP");
        w.Put("heat", 1.5f);
        // Room left is the budget of 5, minus 2 for the active effects, minus heat 1.5, giving
        // 1.5.
        Assert.Equal(5f - 2f - 1.5f, (float)w.Call("RoomLeft"), 3);
        w.Press("l");
        w.Put("heat", 0f);
        // Two picks, each marked UsedInCycle and stored as last, must differ. A third pick must
        // come from the three effects fired above.
        var seen = Enumerable.Range(0, 2).Select(_ => { object e = w.Call("PickEffect"); Traverse.Create(e).Field("UsedInCycle").SetValue(true); w.Put("last", e); return World.NameOf(e); }).ToList();
        Assert.Equal(2, seen.Distinct().Count());
        Assert.Contains(World.NameOf(w.Call("PickEffect")), new[] { "MOON GRAVITY", "MEGA JUMP", "HEAVY GRAVITY" });
    }

    [Fact]
    public void NastyPickIsAnnouncedAndFiresAfterTheWarning()
    {
        var w = new World().Unlocked();
        // WEAPON JAM is forced after L. The first K only announces it, and the second K leaves it
        // pending. 0.85 s later it fires and pendingFx is cleared.
        w.Fire("WEAPON JAM");
        w.Press("l");
        ((IList)w.Get("forced")).Add(w.Effect("WEAPON JAM"));
        w.Put("lastTier", 0);
        w.Put("heat", 0f);
        w.Press("k");
        Assert.Contains("INCOMING: WEAPON JAM", World.Hud);
        Assert.Equal(0, w.Actives);
        w.Press("k");
        Assert.Equal("WEAPON JAM", World.NameOf(w.Get("pendingFx")));
        w.Step(0.85f);
        Assert.Equal(1, w.Actives);
        Assert.Null(w.Get("pendingFx"));
    }

    [Fact]
    public void RageIsCappedPerDifficultyScaledOnGainsAndFrozenWhenLocked()
    {
        var w = new World();
        w.Set("difficulty", "Normal");
        // Normal caps the meter at 474.99, which is level 3. Switching to Basic clamps it to
        // 249.99 and level 2, even on a gain of 1.
        w.Call("AddRage", 1000f, "TEST");
        Assert.Equal(474.99f, w.Get<float>("ragePts"), 2);
        Assert.Equal(3, w.Get<int>("RageLevel"));
        w.Set("difficulty", "Basic");
        Assert.Equal(2, w.Get<int>("RageLevel"));
        w.Call("AddRage", 1f, "TEST");
        Assert.Equal(249.99f, w.Get<float>("ragePts"), 2);
        // Hard scales gains by 1.3, so 100 + 13 = 113. Losses are not scaled, so 113 - 10 = 103.
        w.Set("difficulty", "Hard");
        w.Put("ragePts", 100f);
        w.Call("AddRage", 10f, "TEST");
        Assert.Equal(113f, w.Get<float>("ragePts"), 2);
        w.Call("AddRage", -10f, "TEST");
        Assert.Equal(103f, w.Get<float>("ragePts"), 2);
        // Chaos gives level 4 even after a loss of 100, and ScaleCap is 525.
        w.Set("difficulty", "Chaos");
        w.Call("AddRage", -100f, "TEST");
        Assert.Equal(4, w.Get<int>("RageLevel"));
        Assert.Equal(525f, (float)w.Call("ScaleCap"));
    }

    [Fact]
    public void SaveFileSkipsBrokenLinesAndRoundTrips()
    {
        // Broken lines are skipped: meter=abc, a line without '=', and streak=2=3, which leaves
        // trialStreak at 0. The later meter=80.5 is read, and deaths=1.9 becomes 1.
        var w = new World(save: "meter=abc\nnonsense\nstreak=2=3\nmeter=80.5\ndeaths=1.9\n");
        Assert.Equal(80.5f, w.Get<float>("ragePts"));
        Assert.Equal(1, w.Get<int>("lifeDeaths"));
        Assert.Equal(0, w.Get<int>("trialStreak"));
        w.Put("trialStreak", 4);
        // SaveRage followed by LoadRage must bring back both the meter and the streak.
        w.Call("SaveRage");
        w.Put("ragePts", 0f);
        w.Call("LoadRage");
        Assert.Equal(80.5f, w.Get<float>("ragePts"));
        Assert.Equal(4, w.Get<int>("trialStreak"));
    }

    [Fact]
    public void RankLettersDropTagsAndRefuseWords()
    {
        // CleanLetter strips tags, spaces and case, so the tagged s gives S. Text with words, or a
        // letter outside the rank set such as X, gives null.
        Func<string, string> clean = s => (string)Traverse.Create(typeof(V1Boom.ChaosPlugin)).Method("CleanLetter", s).GetValue();
        Assert.Equal("S", clean("<color=#ff0000> s </color>"));
        Assert.Null(clean("ENEMY ASSAULT (D)"));
        Assert.Null(clean("X"));
        Assert.Null(clean(""));
    }

    [Fact]
    public void TrialsFailOnTimeoutOrDamageAndNoDamageWinsByTheClock()
    {
        var w = new World(save: "meter=150\n");
        w.Set("difficulty", "Custom");
        w.Set("punish", 0);
        foreach (string f in new[] { "heavy_gravity", "bleed", "shared_pain" }) w.Set("fx_" + f, false);
        w.Step(10f);
        // With punish at 0 and three effects off, a kind 0 trial with a goal of 99 and 0.05 s left
        // fails. The meter drops by 30 to 120, and the warning leads to the 35 damage blast,
        // leaving hp at 65.
        Traverse t = Start(w, 0);
        t.Field("Goal").SetValue(99f);
        t.Field("TimeLeft").SetValue(0.05f);
        w.Step(0.2f);
        Assert.Contains("Trial FAILED", w.Log);
        Assert.Equal(120f, w.Get<float>("ragePts"), 1);
        Assert.Contains("YOU ARE GOING TO BLOW", World.Hud);
        w.Step(0.5f);
        Assert.Equal(65, w.Player.hp);

        w.Put("punishUntil", 0f);
        // A kind 1 trial ends at the first hit and resets the streak. A second one that runs out
        // its clock without a hit wins and sets the streak to 1.
        t = Start(w, 1);
        w.Player.GetHurt(5, false);
        w.Step(0.1f);
        Assert.Null(w.Get("trial"));
        Assert.Equal(0, w.Get<int>("trialStreak"));
        t = Start(w, 1);
        t.Field("TimeLeft").SetValue(0.05f);
        w.Step(0.2f);
        Assert.Equal(1, w.Get<int>("trialStreak"));
    }

    static Traverse Start(World w, int kind)
    {
        // Clears the timers that could block a new trial, then calls StartTrial up to 50 times
        // until the trial's Kind matches. If none matches, the last trial is returned anyway.
        w.Put("explodeLeft", 0f);
        w.Put("punishUntil", 0f);
        w.Put("trialTimer", 0f);
        for (int i = 0; i < 50 && (w.Get("trial") == null || (int)Traverse.Create(w.Get("trial")).Field("Kind").GetValue() != kind); i++)
        {
            w.Put("trial", null);
            w.Call("StartTrial");
        }
        return Traverse.Create(w.Get("trial"));
    }

    [Fact]
    public void RestoreGivesBackTheValueFromBeforeTheFirstOverride()
    {
        var w = new World();
        Func<object, object> twice = v => Convert.ToSingle(v) * 2f;
        // Two doublings take jumpPower from 90 to 180 to 360. RestoreAll returns 90, the value
        // before the first override, not 180.
        w.Call("OverrideAll", "NewMovement", "jumpPower", twice);
        w.Call("OverrideAll", "NewMovement", "jumpPower", twice);
        Assert.Equal(360f, w.Player.jumpPower);
        w.Call("RestoreAll", "NewMovement", "jumpPower");
        Assert.Equal(90f, w.Player.jumpPower);
    }

    [Fact]
    public void BasicRollsOnlyGentleEffectsAndChaosStartsOnDie()
    {
        var w = new World();
        w.Set("difficulty", "Basic");
        w.Put("graceLeft", 0f);
        // Sixty picks on Basic must all be tier 0 and never a JAM or BLEED. Boss and swarm stay
        // refused even with a room of 99.
        for (int i = 0; i < 60; i++)
        {
            object e = w.Call("PickEffect");
            Assert.Equal(0, Traverse.Create(e).Field("Tier").GetValue<int>());
            Assert.DoesNotContain("JAM", World.NameOf(e));
            Assert.NotEqual("BLEED", World.NameOf(e));
            w.Put("last", e);
        }
        Assert.False(Allowed(w, "A BOSS APPEARS", 99f) || Allowed(w, "SWARM", 99f));
        // Switching to Chaos sets level 4 and shows DIE.
        w.Set("difficulty", "Chaos");
        Assert.Equal(4, w.Get<int>("RageLevel"));
        Assert.Contains("DIE", World.Hud + w.Get<string>("banner"));
    }
}
