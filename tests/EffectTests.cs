// The effects, grouped by family: each fired through K with the others switched off.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

/// <summary>
/// Drives each chaos effect through the World harness: a test unlocks the world, fires named
/// effects, advances time with Step, and checks time scale, player stats, enemy flags, explosion
/// positions and prefs. Most timed effects are also checked again after stepping past their run, to
/// see their change undone. Effects fired in one test share the scene, so explosions, enemies and
/// global values such as Time.timeScale carry over from one Fire to the next. Booms lists every
/// Explosion in the scene. Flat measures distance on the ground plane, so height never affects a
/// placement check.
/// </summary>
public class EffectTests
{
    /// <summary>
    /// Queried fresh on each use, so it also includes explosions left over from earlier effects in
    /// the same test.
    /// </summary>
    static Explosion[] Booms => Object.FindObjectsOfType<Explosion>();
    /// <summary>
    /// Horizontal distance that ignores y: for a = (3, 7, 4) and b = (0, 0, 0) it gives 5.
    /// </summary>
    static float Flat(Vector3 a, Vector3 b) => Mathf.Sqrt((a.x - b.x) * (a.x - b.x) + (a.z - b.z) * (a.z - b.z));

    [Fact]
    public void SpeedAndJumpChangeAndComeBackWhenTheyEnd()
    {
        var w = new World().Unlocked();
        w.Fire("HYPERSPEED");
        // HYPERSPEED sets the global Time.timeScale to 1.5, and after 16 s of stepping it must be
        // back to 1.
        Assert.Equal(1.5f, Time.timeScale);
        w.Step(16f);
        Assert.Equal(1f, Time.timeScale);
        w.Fire("MEGA JUMP");
        // MEGA JUMP raises jumpPower from 90 to 225, which is 2.5 times. The 16 s step must
        // restore 90.
        Assert.Equal(225f, w.Player.jumpPower);
        w.Step(16f);
        Assert.Equal(90f, w.Player.jumpPower);
    }

    [Fact]
    public void ExplosionsLandWhereTheTextSays()
    {
        var w = new World().Unlocked();
        Vector3 me = w.Player.transform.position;
        w.Fire("EXPLOSION RING");
        // EXPLOSION RING must place exactly 10 explosions at a flat distance of 8 from the player,
        // to within 0.01.
        Assert.Equal(10, Booms.Count(b => Mathf.Abs(Flat(b.transform.position, me) - 8f) < 0.01f));
        w.Step(2f);
        w.Fire("CARPET BOMB");
        w.Step(0.5f);
        // Keeps only explosions on the player's x line and takes their z offsets. After 0.5 s,
        // CARPET BOMB must have put booms 6 and 9 units ahead.
        var line = Booms.Select(b => b.transform.position).Where(p => Mathf.Abs(p.x - me.x) < 0.01f).Select(p => p.z - me.z).ToList();
        Assert.Contains(6f, line);
        Assert.Contains(9f, line);
        w.Step(5f);
        w.Fire("EXPLOSION RAIN");
        Assert.NotEmpty(Booms);
        // Every explosion in the scene must lie between 4 and 16.01 flat units from the player,
        // whatever effect made it.
        Assert.All(Booms, b => Assert.InRange(Flat(b.transform.position, w.Player.transform.position), 4f, 16.01f));
        w.Step(9f);
        w.Fire("ENEMY FIREWORKS");
        // Each living enemy needs an explosion at exactly its position. Dead enemies are left out
        // of the check.
        Assert.All(w.Enemies.Where(e => !e.dead), e => Assert.Contains(Booms, b => b.transform.position == e.transform.position));
    }

    [Fact]
    public void EnemiesAreScaledMarkedAndSpawnedAhead()
    {
        var w = new World().Unlocked();
        w.Fire("GIANT ENEMIES");
        // GIANT ENEMIES doubles every enemy's x scale, and after 21 s it is back to 1.
        Assert.All(w.Enemies, e => Assert.Equal(2f, e.transform.localScale.x));
        w.Step(21f);
        Assert.All(w.Enemies, e => Assert.Equal(1f, e.transform.localScale.x));
        w.Fire("RADIANT WAVE");
        // RADIANT WAVE and SAND WAVE must each mark exactly two enemies.
        Assert.Equal(2, w.Enemies.Count(e => e.radiant));
        w.Fire("SAND WAVE");
        Assert.Equal(2, w.Enemies.Count(e => e.sandified));
        w.Fire("SWARM");
        // SWARM spawns ahead of the player: 5 to 8 enemies must stand between z 9 and z 15.
        Assert.InRange(w.Enemies.Count(e => e.transform.position.z > 9f && e.transform.position.z < 15f), 5, 8);
        int before = w.Enemies.Length;
        w.Fire("A BOSS APPEARS");
        // Single throws unless exactly one enemy is named V2 or Swordsmachine, so the boss must be
        // unique.
        var boss = w.Enemies.Single(e => e.name.StartsWith("V2") || e.name.StartsWith("Swordsmachine"));
        // The boss must stand 15 units ahead of the player on z, to one decimal, and the enemy
        // count must grow by exactly one.
        Assert.Equal(15f, boss.transform.position.z - w.Player.transform.position.z, 1);
        Assert.Equal(before + 1, w.Enemies.Length);
    }

    [Fact]
    public void HealthEffectsBleedHealFlipAndBlowUp()
    {
        var w = new World().Unlocked();
        w.Fire("BLEED");
        // BLEED must cost health without killing, leaving hp between 1 and 99.
        Assert.InRange(w.Player.hp, 1, 99);
        w.Step(16f);
        w.Fire("SECOND WIND");
        // SECOND WIND refills hp to 100.
        Assert.Equal(100, w.Player.hp);
        w.Player.hp = 50;
        w.Fire("COIN FLIP");
        // From 50 hp, COIN FLIP must land on one of the two extremes, 1 or 100.
        Assert.Contains(w.Player.hp, new[] { 1, 100 });
        w.Player.hp = 100;
        // KAMIKAZE waits. At 3 s hp is untouched and the HUD still names the effect. By 5 s the
        // blast has taken 35, leaving 65.
        w.Fire("KAMIKAZE");
        w.Step(3f);
        Assert.Equal(100, w.Player.hp);
        Assert.Contains("KAMIKAZE", World.Hud);
        w.Step(2f);
        Assert.Equal(65, w.Player.hp);
    }

    [Fact]
    public void SharedPainTriplesDamageAndOnePunchKills()
    {
        var w = new World().Unlocked();
        w.Fire("SHARED PAIN");
        w.Player.GetHurt(10, false);
        // A hit of 10 from 100 hp leaves 70, so under SHARED PAIN the hit costs 30.
        Assert.Equal(70, w.Player.hp);
        var e = w.Enemies[0];
        // A single damage call of 1 on the first enemy must kill it while SHARED PAIN runs.
        e.DeliverDamage(e.gameObject, Vector3.zero, Vector3.zero, 1f, false);
        Assert.True(e.dead);
        w.Step(16f);
        w.Player.GetHurt(10, false);
        // After 16 s the effect is over, and the same hit of 10 takes hp from 70 to 60.
        Assert.Equal(60, w.Player.hp);
        w.Fire("ONE PUNCH MACHINE");
        var f = w.Enemies.First(x => !x.dead);
        // ONE PUNCH MACHINE reads the hitter string: a heavypunch of only 0.1 damage must kill.
        f.hitter = "heavypunch";
        f.DeliverDamage(f.gameObject, Vector3.zero, Vector3.zero, 0.1f, false);
        Assert.True(f.dead);
    }

    [Fact]
    public void JamsBlockWhatTheyNameAndAreUndone()
    {
        var w = new World().Unlocked();
        var gun = w.Player.GetComponent<GunControl>();
        w.Fire("WEAPON JAM");
        // WEAPON JAM clears the revolver's gunReady flag.
        Assert.False(w.Player.GetComponent<Revolver>().gunReady);
        w.Fire("ARM JAM");
        // Firing ARM JAM next must bring the revolver back and disable FistControl instead.
        Assert.True(w.Player.GetComponent<Revolver>().gunReady);
        Assert.False(w.Player.GetComponent<FistControl>().enabled);
        w.Fire("STUMP JAM");
        Assert.False(w.Player.GetComponent<HookArm>().enabled);
        w.Fire("LEGS OFF");
        // LEGS OFF sets walkSpeed to 0.
        Assert.Equal(0f, w.Player.walkSpeed);
        // WEAPON SWITCH JAM must re-enable fist and hook and restore walkSpeed 750.
        // SwitchWeapon(2) then stays on slot 1 until 13 s have passed.
        w.Fire("WEAPON SWITCH JAM");
        Assert.True(w.Player.GetComponent<FistControl>().enabled && w.Player.GetComponent<HookArm>().enabled);
        Assert.Equal(750f, w.Player.walkSpeed);
        gun.SwitchWeapon(2);
        Assert.Equal(1, gun.currentSlot);
        w.Step(13f);
        gun.SwitchWeapon(2);
        Assert.Equal(2, gun.currentSlot);
        // Five rolls of WEAPON LOCK. Each one reads the plug-in's private static lockedSlots set
        // through reflection, and the current slot must be in it. Switching to the first slot
        // among 1 to 3 that is outside the set must leave the slot unchanged. First throws if all
        // three slots are locked, so each roll must leave at least one slot free.
        for (int i = 0; i < 5; i++)
        {
            w.Fire("WEAPON LOCK");
            var locked = (HashSet<int>)HarmonyLib.Traverse.Create(typeof(V1Boom.ChaosPlugin)).Field("lockedSlots").GetValue();
            Assert.Contains(gun.currentSlot, locked);
            int outside = new[] { 1, 2, 3 }.First(s => !locked.Contains(s)), was = gun.currentSlot;
            gun.SwitchWeapon(outside);
            Assert.Equal(was, gun.currentSlot);
        }
        Assert.Contains("WEAPON LOCK", World.Hud);
    }

    [Fact]
    public void TimeStopFreezesEnemiesAndNewcomersThenLetsGo()
    {
        var w = new World().Unlocked();
        var brain = w.Enemies[0].gameObject.AddComponent<Shotgun>();
        var body = w.Enemies[0].gameObject.AddComponent<Rigidbody>();
        body.velocity = Vector3.one;
        // ZA WARUDO! must disable the enemy's Shotgun component and make its body kinematic.
        w.Fire("ZA WARUDO!");
        Assert.False(brain.enabled);
        Assert.True(body.isKinematic);
        // An enemy created after the stop must also be frozen within 0.6 s.
        var late = World.Enemy("Late", Vector3.zero).gameObject.AddComponent<Shotgun>();
        w.Step(0.6f);
        Assert.False(late.enabled);
        // After 10 more seconds, both components run again and the body regains the velocity it
        // had before, Vector3.one.
        w.Step(10f);
        Assert.True(brain.enabled && late.enabled);
        Assert.False(body.isKinematic);
        Assert.Equal(Vector3.one, body.velocity);
    }

    [Fact]
    public void SettingsEffectsChangeTheGameAndGiveItBack()
    {
        var w = new World().Unlocked();
        var prefs = Object.FindObjectOfType<PrefsManager>();
        prefs.SetInt("pixelization", 1);
        w.Fire("DOWNSCALE");
        // DOWNSCALE raises pixelization from 1 to 4. Firing COLOR BLIND next must have put it back
        // to 1.
        Assert.Equal(4, prefs.GetInt("pixelization"));
        w.Fire("COLOR BLIND");
        Assert.Equal(1, prefs.GetInt("pixelization"));
        var cb = Object.FindObjectOfType<ColorBlindSettings>();
        Assert.NotEqual(Color.red, cb.enemyColor);
        // COLOR BLIND moves enemyColor away from red and must trigger exactly one ColorBlindGet
        // update.
        Assert.Equal(1, Object.FindObjectOfType<ColorBlindGet>().updates);
        w.Fire("LOST CONTROL");
        Assert.Equal(Color.red, cb.enemyColor);
        // LOST CONTROL brings red back, moves mouse sensitivity away from 50 and logs three
        // swapped keys.
        Assert.NotEqual(50f, Object.FindObjectOfType<OptionsManager>().mouseSensitivity);
        Assert.Contains("LOST CONTROL: swapped 3 keys", w.Log);
        var theme = Object.FindObjectOfType<MusicManager>().battleTheme;
        w.Fire("VIBE CHANGE");
        Assert.Equal(50f, Object.FindObjectOfType<OptionsManager>().mouseSensitivity);
        // VIBE CHANGE restores sensitivity 50 and swaps the battle theme clip. Pressing L must put
        // Battle Theme back.
        Assert.NotEqual("Battle Theme", theme.clip.name);
        w.Press("l");
        Assert.Equal("Battle Theme", theme.clip.name);
    }

    [Fact]
    public void SpawningRoutinesBringAlliesAngelsFlorpAndASurvivor()
    {
        var w = new World().Unlocked();
        w.Fire("BACKUP");
        var v2 = w.Enemies.Single(e => e.name == "Backup");
        // BACKUP spawns an ally named Backup that ignores the player, attacks enemies and already
        // holds an enemy target. L removes it within 0.1 s.
        Assert.True(v2.ignorePlayer && v2.attackEnemies);
        Assert.NotNull(v2.target.enemyIdentifier);
        w.Press("l");
        w.Step(0.1f);
        Assert.DoesNotContain(w.Enemies, e => e.name == "Backup");
        w.Fire("DIVINE INTERVENTION");
        // DIVINE INTERVENTION adds four Virtue clones.
        Assert.Equal(4, w.Enemies.Count(e => e.name == "Virtue(Clone)"));
        w.Fire("SUDDEN DEATH");
        var alive = w.Enemies.Where(e => !e.dead).ToList();
        // SUDDEN DEATH leaves exactly one living enemy, with a total health modifier of 6.
        Assert.Single(alive);
        Assert.Equal(6f, alive[0].totalHealthModifier);
        w.Fire("FLORP");
        // FLORP puts an item into the current punch's held slot.
        Assert.NotNull(w.Player.GetComponent<FistControl>().currentPunch.heldItem);
    }

    [Fact]
    public void HyperchargeKeepsWeaponsReady()
    {
        var w = new World().Unlocked();
        w.Player.GetComponent<Revolver>().gunReady = false;
        w.Fire("HYPERCHARGE");
        Assert.True(w.Player.GetComponent<Revolver>().gunReady);
        // HYPERCHARGE readies the revolver and sets rev1charge to 400.
        Assert.Equal(400f, Object.FindObjectOfType<WeaponCharges>().rev1charge);
    }

    [Fact]
    public void TeleportWarpBreakAndOverload()
    {
        var w = new World().Unlocked();
        // The player is moved to x 40 and time is stepped past 1 s before TELEPORT. The jump must
        // then cover more than 15 flat units.
        w.Player.transform.position = new Vector3(40f, 1f, 0f);
        w.Step(1.1f);
        w.Fire("TELEPORT");
        Assert.True(Flat(w.Player.transform.position, new Vector3(40f, 1f, 0f)) > 15f);
        w.Fire("TAKE A BREAK");
        // TAKE A BREAK must hold nextRoll steady, to one decimal, through 5 s.
        float next = w.Get<float>("nextRoll");
        w.Step(5f);
        Assert.Equal(next, w.Get<float>("nextRoll"), 1);
        // OVERLOAD with four named effects must leave three active after 1 s.
        w.Fire("OVERLOAD", "HYPERSPEED", "MEGA JUMP", "BLACKOUT", "HEAVY GRAVITY");
        w.Step(1f);
        Assert.Equal(3, w.Actives);
        // WRONG WARP must log its target and have left Level 1-1 after 4 s.
        w.Fire("WRONG WARP");
        w.Step(4f);
        Assert.Contains("WRONG WARP -> ", w.Log);
        Assert.NotEqual("Level 1-1", SceneManager.GetActiveScene().name);
    }
}
