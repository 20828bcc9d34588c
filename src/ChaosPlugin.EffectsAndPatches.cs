/*
 * Registers every chaos effect in BuildEffects, with its tier, duration and callbacks, and holds
 * the routines of the world, movement, enemy and player effects that are not in the other files.
 * Each timed effect undoes its change in its stop routine. The two Harmony patches live here too:
 * the damage patch triples damage during SHARED PAIN and makes punches one-shot during ONE PUNCH
 * MACHINE, and the weapon-switch patch refuses a change to a slot outside lockedSlots while a jam
 * or lock runs. The remaining helpers read the weapon slots and call game methods by name.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

namespace V1Boom
{
    public partial class ChaosPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// The GunControl switch method last patched by PatchWeaponSwitch. LockStart calls it by
        /// name to move the player onto an allowed slot, and it stays null when no method matched.
        /// </summary>
        private MethodInfo switchMethod;

        /// <summary>
        /// Each Add hands back its Effect, so Available, Tick, OnExpire or Detail can be hooked on
        /// afterwards, and Every attaches a repeated callback and returns the same effect. An
        /// Available that returns false keeps the effect out of OverloadStart's pool.
        /// </summary>
        private void BuildEffects()
        {
            // Tiers: 0 gentle, 1 spicy, 2 nasty, 3 hellish. Duration 0 is an instant effect.
            Effect e;
            // The stop restores normal speed only when Time.timeScale is above 0.001, so a clock
            // that is stopped stays stopped.
            Add("HYPERSPEED", 15f, () => { timeTarget = 1.5f; timeActive = true; }, () => { timeActive = false; if (Time.timeScale > 0.001f) Time.timeScale = 1f; });
            // Both gravity effects scale baseGravity, not the current value, so MOON and HEAVY
            // never compound, and either stop brings back the base gravity even while the other
            // still runs.
            Add("MOON GRAVITY", 15f, () => Physics.gravity = baseGravity * 0.3f, () => Physics.gravity = baseGravity, 1f, false, 0);
            Add("HEAVY GRAVITY", 15f, () => Physics.gravity = baseGravity * 2.5f, () => Physics.gravity = baseGravity);
            // jumpPower is multiplied from its current value, so for example 90 becomes 225.
            Add("MEGA JUMP", 15f, () => OverrideAll("NewMovement", "jumpPower", v => Convert.ToSingle(v) * 2.5f), () => RestoreAll("NewMovement", "jumpPower"), 1f, false, 0);
            Add("EXPLOSION RING", 0f, ExplosionRing);
            Every(Add("EXPLOSION RAIN", 8f, null), 0.4f, () => Boom(Around(4f, 16f)));
            Every(Add("CARPET BOMB", 4f, CarpetStart, null, 1f, false, 2), 0.2f, CarpetPulse);
            Add("ENEMY FIREWORKS", 0f, () => { foreach (EnemyIdentifier x in LiveEnemies()) Boom(x.transform.position); });
            Add("GIANT ENEMIES", 20f, () => ScaleEnemies(2f), ScaleStop);
            Add("TINY ENEMIES", 20f, () => ScaleEnemies(0.5f), ScaleStop, 1f, false, 0);
            Add("RADIANT WAVE", 0f, () => { foreach (EnemyIdentifier x in HalfTheEnemies()) TryInvoke(x, "BuffAll"); });
            Add("SAND WAVE", 0f, () => { foreach (EnemyIdentifier x in HalfTheEnemies()) Sandify(x); });
            fxSwarm = Add("SWARM", 0f, SpawnSwarm);
            // SWARM and the boss are offered only when prefab keys for them were found.
            fxSwarm.Available = () => swarmKeys.Count > 0;
            fxBoss = Add("A BOSS APPEARS", 0f, SpawnBoss, null, 1f, false, 2);
            fxBoss.Available = () => bossKeys.Count > 0;
            Add("BLACKOUT", 10f, () => blackout = true, () => blackout = false);
            // Takes 3 hp per pulse but never goes below 1, so it cannot kill: at 2 hp it sets 1.
            Every(Add("BLEED", 15f, null, null, 1f, false, 2), 1f, () => SetHp(Mathf.Max(1, (int)ReadHp() - 3)));
            // There is no start or stop routine; the blast comes from OnExpire when the 5 seconds
            // end.
            Add("KAMIKAZE", 5f, null, null, 1f, true, 3).OnExpire = ExplodeNow;
            // Even odds of full health or a single hit point.
            Add("COIN FLIP", 0f, () => SetHp(Random.value < 0.5f ? 100 : 1));
            Add("SECOND WIND", 0f, () => SetHp(100), null, 1f, false, 0);
            Add("WEAPON JAM", 10f, () => JamGuns(true), () => JamGuns(false), 1f, false, 2);
            // Only the slot held at the start is allowed, so SwitchPrefix refuses every other slot
            // until the stop clears the set.
            e = Add("WEAPON SWITCH JAM", 12f, () => lockedSlots = new HashSet<int> { CurrentSlot() }, () => lockedSlots = null, 1f, false, 2);
            e.Available = () => weaponLockReady;
            // The fist and the whiplash are jammed by forcing their components' enabled flag off,
            // and RestoreAll brings back the saved value.
            Add("ARM JAM", 12f, () => OverrideAll("FistControl", "enabled", v => false), () => RestoreAll("FistControl", "enabled"), 1f, false, 2);
            Add("STUMP JAM", 12f, () => OverrideAll("HookArm", "enabled", v => false), () => RestoreAll("HookArm", "enabled"));
            Add("LEGS OFF", 8f, () => { OverrideAll("NewMovement", "walkSpeed", v => 0f); OverrideAll("NewMovement", "jumpPower", v => 0f); },
                () => { RestoreAll("NewMovement", "walkSpeed"); RestoreAll("NewMovement", "jumpPower"); }, 1f, false, 2);
            fxLock = Add("WEAPON LOCK", 20f, LockStart, () => lockedSlots = null, 1f, false, 2);
            // Three owned weapons are required so that LockStart can always leave at least one of
            // them out.
            fxLock.Available = () => weaponLockReady && OwnedSlots().Count >= 3;
            fxTele = Add("TELEPORT", 0f, Teleport);
            // Two crumbs are needed because Teleport's fallback drops the newest one.
            fxTele.Available = () => crumbs.Count >= 2;
            Add("OVERLOAD", 0f, OverloadStart, null, 1f, true, 3);
            e = Add("VIBE CHANGE", 40f, VibeStart, VibeStop, 1f, false, 0);
            e.Available = VibeAvailable;
            e = Add("ONE PUNCH MACHINE", 15f, () => punchMachineOn = true, () => punchMachineOn = false, 1f, false, 0);
            // This flag and SHARED PAIN's flag act only inside DamagePrefix, so both effects
            // depend on the damage patch having taken.
            e.Available = () => dmgPatched;
            e = Add("ZA WARUDO!", 10f, ZaStart, () => { zaActive = false; ZaOwnStop(); }, 1f, false, 0);
            e.Tick = ZaTick;
            e = Every(Add("BACKUP", 30f, BackupStart, BackupStop, 1f, false, 0), 1f, BackupPulse);
            e.Available = () => BackupKey() != null;
            Add("TAKE A BREAK", 20f, null, null, 1f, false, 0).Tick = dt => nextRoll += dt;
            e = Add("FLORP", 0f, GiveFlorp, null, 1f, false, 0);
            e.Available = () => FlorpKey() != null;
            e = Add("SHARED PAIN", 15f, () => sharedPainOn = true, () => sharedPainOn = false, 1f, false, 2);
            e.Available = () => dmgPatched;
            Add("SUDDEN DEATH", 0f, DoSuddenDeath);
            e = Add("DIVINE INTERVENTION", 0f, DoDivine);
            e.Available = () => AngelKeys().Count > 0;
            Add("COLOR BLIND", 20f, ColorStart, ColorStop, 1f, false, 0);
            Add("DOWNSCALE", 20f, PixelStart, PixelStop, 1f, false, 0);
            Every(Add("HYPERCHARGE", 15f, HyperStart, HyperStop, 1f, false, 0), 0.2f, HyperPulse);
            Add("LOST CONTROL", 15f, LostStart, LostStop);
            e = Add("WRONG WARP", 6f, WarpStart, null, 1f, true, 2);
            e.Tick = WarpTick;
            e.Available = () => WarpList().Count > 0;
        }

        // ---------- world ----------
        private Vector3 Around(float min, float max)
        {
            // A random spot on the ground between min and max units from the player.
            float a = Random.Range(0f, 6.2831855f), d = Random.Range(min, max);
            // The angle a covers a full turn in radians, and d is the distance from the player.
            Vector3 p = MonoSingleton<NewMovement>.Instance.transform.position + new Vector3(Mathf.Cos(a) * d, 0f, Mathf.Sin(a) * d);
            // The ray starts 3 units up and reaches 40 down, so a blast lands on the floor under
            // the spot. With no hit, the flat point at the player's height is used.
            return Physics.Raycast(p + Vector3.up * 3f, Vector3.down, out RaycastHit hit, 40f) ? hit.point : p;
        }

        private void ExplosionRing()
        {
            Vector3 c = MonoSingleton<NewMovement>.Instance.transform.position;
            // 0.6283185 is a tenth of a turn, so ten blasts sit 36 degrees apart on a circle of
            // radius 8 around the player.
            for (int i = 0; i < 10; i++) Boom(c + new Vector3(Mathf.Cos(i * 0.6283185f), 0f, Mathf.Sin(i * 0.6283185f)) * 8f);
        }

        private void CarpetStart()
        {
            // Origin and direction are fixed when the effect starts, so the line does not follow
            // the player afterwards.
            carpetOrigin = MonoSingleton<NewMovement>.Instance.transform.position;
            carpetDir = FlatForward();
            carpetDist = 6f;
        }

        private void CarpetPulse()
        {
            // One explosion every 3 units along the line in front of where the effect began.
            Boom(carpetOrigin + carpetDir * carpetDist);
            // Blasts land at 6, 9, 12, … units along the line.
            carpetDist += 3f;
        }

        private void ScaleEnemies(float factor)
        {
            // Only enemies alive at the start are scaled; enemies spawned later keep their size.
            foreach (EnemyIdentifier e in LiveEnemies())
            {
                Transform t = e.transform;
                // Only the first recorded scale is kept, so the stop always gives back the original.
                if (!giants.Exists(g => g.Key == t)) giants.Add(new KeyValuePair<Transform, Vector3>(t, t.localScale));
                // With GIANT then TINY running, an enemy goes from 1 to 2 to 1.
                t.localScale *= factor;
            }
        }

        /// <summary>
        /// Whichever scale effect stops first resets every recorded enemy and empties the list,
        /// even while the other still runs.
        /// </summary>
        private void ScaleStop()
        {
            // Enemies destroyed in the meantime compare equal to null and are skipped.
            foreach (var g in giants) if (g.Key != null) g.Key.localScale = g.Value;
            giants.Clear();
        }

        private List<EnemyIdentifier> HalfTheEnemies()
        {
            List<EnemyIdentifier> all = LiveEnemies();
            List<EnemyIdentifier> half = new List<EnemyIdentifier>();
            // Half rounded up, so a single enemy is still hit.
            for (int n = (all.Count + 1) / 2; n > 0; n--)
            {
                // Picked without replacement: 5 enemies give 3 distinct picks, and none give an
                // empty list.
                EnemyIdentifier pick = all[Random.Range(0, all.Count)];
                all.Remove(pick);
                half.Add(pick);
            }
            return half;
        }

        private void SpawnSwarm()
        {
            string key = RandomKey(swarmKeys, null);
            // The integer Range excludes its maximum, so 5 to 8 enemies.
            int count = Random.Range(5, 9);
            WithPrefab(key, prefab => { for (int i = 0; i < count; i++) SpawnAhead(prefab, Random.Range(10f, 14f), Random.Range(-6f, 6f)); });
            Show("SWARM: " + count + " ENEMIES", 3f, TierColor(1));
        }

        private void SpawnBoss()
        {
            string key = RandomKey(bossKeys, lastBossKey);
            lastBossKey = key;
            WithPrefab(key, prefab => SpawnAhead(prefab, 15f, 0f));
            // The name is the key's file name, e.g. "Assets/Prefabs/Enemies/Bosses/V2.prefab"
            // shows as V2.
            Show("A BOSS APPEARS: " + System.IO.Path.GetFileNameWithoutExtension(key).ToUpperInvariant(), 3f, TierColor(2));
        }

        private void Teleport()
        {
            Transform p = MonoSingleton<NewMovement>.Instance.transform;
            // An earlier spot at least 15 units away, else any but the newest.
            List<Vector3> far = crumbs.FindAll(c => (c - p.position).sqrMagnitude > 225f);
            if (far.Count == 0) far = crumbs.GetRange(0, crumbs.Count - 1);
            // Half a unit up over the recorded spot.
            p.position = far[Random.Range(0, far.Count)] + Vector3.up * 0.5f;
        }

        private void OverloadStart()
        {
            // The pool is built once, and removing each pick keeps the same effect from being
            // queued twice.
            List<Effect> pool = effects.FindAll(x => !x.NoCombo && IsEnabled(x) && WeightOf(x) > 0f && RageLevel >= MinLevelOf(x)
                && (x.Available == null || x.Available()));
            // The difficulty's Overload count of other effects fire over the next seconds.
            for (int i = 0; i < Cfg.Overload && pool.Count > 0; i++)
            {
                Effect e = pool[Random.Range(0, pool.Count)];
                pool.Remove(e);
                // Picks are spaced 0.3 s apart: with an Overload of 3 their Left values are 0.3,
                // 0.6 and 0.9.
                scheduled.Add(new Active { E = e, Left = 0.3f * (i + 1) });
            }
        }

        private void ZaStart()
        {
            zaActive = true;
            // The first rescan comes half a second after the start.
            zaScan = 0.5f;
            // tsLooked makes the assembly scan run only on the first ZA WARUDO of the session;
            // tsType keeps the first matching type.
            if (!tsLooked)
            {
                // The other time-stop mod is only reported; the freeze below runs either way.
                tsLooked = true;
                foreach (Assembly a in AppDomain.CurrentDomain.GetAssemblies())
                    foreach (Type t in a.GetTypes()) if (tsType == null && Has(t.Name, "timestop")) tsType = t;
                Logger.LogInfo("ZA WARUDO: time-stop mod " + (tsType != null ? tsType.FullName : "not loaded, own freeze"));
            }
            ZaOwnStart();
        }

        private void ZaTick(float dt)
        {
            // Enemies and projectiles that appear during the stop are frozen twice a second.
            zaScan -= dt;
            if (zaScan > 0f || !zaOwn) return;
            zaScan = 0.5f;
            ZaFreeze();
        }

        // ---------- player ----------
        private void JamGuns(bool on)
        {
            // Weapon types the game lacks and flags a type does not declare are skipped, so one
            // list of flag names serves every weapon.
            foreach (string tn in HyperTypes)
            {
                Type t = GameType(tn);
                if (t == null) continue;
                foreach (string f in ReadyFlags)
                {
                    if (t.GetField(f, AnyInstance) == null) continue;
                    if (on) OverrideAll(tn, f, v => false); else RestoreAll(tn, f);
                }
            }
        }

        private void LockStart()
        {
            List<int> owned = OwnedSlots();
            lockedSlots = new HashSet<int>();
            // 2-3 of the owned weapons; with three or more owned, never all of them.
            for (int n = Random.Range(2, Mathf.Min(4, owned.Count)); n > 0 && owned.Count > 0; n--)
            {
                int s = owned[Random.Range(0, owned.Count)];
                owned.Remove(s);
                lockedSlots.Add(s);
            }
            // The player is moved onto an allowed weapon when the current one is locked.
            if (!lockedSlots.Contains(CurrentSlot()) && switchMethod != null)
                CallWith(gunObj, switchMethod.Name, new List<int>(lockedSlots)[0]);
            List<string> names = new List<int>(lockedSlots).ConvertAll(SlotName);
            fxLock.Detail = string.Join(", ", names.ToArray());
        }

        private void ExplodeNow()
        {
            NewMovement nm = MonoSingleton<NewMovement>.Instance;
            // No blast when the player is gone or already dead.
            if (nm == null || nm.dead) return;
            Boom(nm.transform.position);
            Show("BOOM", 2f, TierColor(3));
        }

        // ---------- patches ----------
        private Harmony Patcher => harmony ?? (harmony = new Harmony("com.yourname.v1boom"));

        private void PatchWeaponSwitch()
        {
            // DamagePrefix is static and logs through Log, so this assignment must run before any
            // patched damage call reaches it.
            Log = Logger;
            Type gc = GameType("GunControl");
            if (gc == null) { Warn("WEAPON LOCK: GunControl not found."); return; }
            MethodInfo prefix = typeof(ChaosPlugin).GetMethod(nameof(SwitchPrefix), BindingFlags.Static | BindingFlags.NonPublic);
            foreach (MethodInfo m in gc.GetMethods(AnyInstance))
            {
                ParameterInfo[] ps = m.GetParameters();
                // Only methods GunControl declares itself, with switch in the name and an int
                // first parameter, are patched, so every such overload is guarded alike.
                if (m.DeclaringType != gc || !Has(m.Name, "switch") || ps.Length == 0 || ps[0].ParameterType != typeof(int)) continue;
                try { Patcher.Patch(m, new HarmonyMethod(prefix)); switchMethod = m; weaponLockReady = true; }
                catch (Exception e) { Warn("Weapon switch patch failed on " + m.Name + ": " + e.Message); }
            }
            Logger.LogInfo("Weapon switch patch: " + (switchMethod != null ? Sig(switchMethod) : "NOT FOUND"));
        }

        // A change to a slot outside lockedSlots is refused while it is set.
        private static bool SwitchPrefix(object[] __args)
        {
            // A Harmony prefix returning false skips the original. With lockedSlots {2},
            // SwitchWeapon(3) is dropped while SwitchWeapon(2) runs, and calls whose first
            // argument is not an int pass through.
            return lockedSlots == null || !(__args[0] is int slot) || lockedSlots.Contains(slot);
        }

        private void PatchDamage()
        {
            // This guard keeps a second call from patching the same methods twice.
            if (dmgPatched) return;
            dmgPrefix = typeof(ChaosPlugin).GetMethod(nameof(DamagePrefix), BindingFlags.Static | BindingFlags.NonPublic);
            foreach (MethodInfo m in typeof(EnemyIdentifier).GetMethods(AnyInstance)) if (m.Name == "DeliverDamage") dmgMethods.Add(m);
            foreach (MethodInfo m in typeof(NewMovement).GetMethods(AnyInstance)) if (m.Name == "GetHurt") dmgMethods.Add(m);
            foreach (MethodInfo m in dmgMethods)
            {
                // dmgPatched turns true as soon as any one of the collected overloads is patched.
                try { Patcher.Patch(m, new HarmonyMethod(dmgPrefix)); dmgPatched = true; }
                catch (Exception e) { Warn("Damage patch failed on " + m.Name + ": " + e.Message); }
            }
            Logger.LogInfo("Damage patch: " + dmgMethods.Count + " methods, " + (dmgPatched ? "on" : "OFF"));
        }

        private static bool DamagePrefix(object __instance, object[] __args)
        {
            // inExtra is set while the patch deals its own damage, so that damage passes untouched.
            if (inExtra) return true;
            EnemyIdentifier eid = __instance as EnemyIdentifier;
            // For NewMovement.GetHurt eid is null and hitter stays null, so the punch branch is
            // skipped before eid.name is read, and only SHARED PAIN applies.
            string hitter = eid != null ? Traverse.Create(eid).Field("hitter").GetValue() as string : null;
            // HashSet.Add is true only the first time, so each hitter name is logged once.
            if (!string.IsNullOrEmpty(hitter) && hittersSeen.Add(hitter)) Log.LogInfo("HITTER: " + hitter);
            // Feedbacker ("punch") and knuckleblaster ("heavypunch") kill anything but a boss fight.
            if (punchMachineOn && (hitter == "punch" || hitter == "heavypunch") && !IsFight(eid.name))
            {
                inExtra = true;
                // The finally clears inExtra even when InstaKill throws, and returning false drops
                // the original damage.
                try { Traverse.Create(eid).Method("InstaKill").GetValue(); }
                finally { inExtra = false; }
                return false;
            }
            if (!sharedPainOn) return true;
            // The first numeric argument is the damage.
            for (int i = 0; i < __args.Length; i++)
            {
                // Vector3 arguments are neither float nor int, so in DeliverDamage(target, force,
                // hitPoint, 1f, false) the multiplier becomes 3; GetHurt(20, false) becomes 60.
                if (__args[i] is float f) { __args[i] = f * 3f; break; }
                if (__args[i] is int n) { __args[i] = n * 3; break; }
            }
            return true;
        }

        // ---------- game reading ----------
        private UnityEngine.Object Gun()
        {
            Type t = GameType("GunControl");
            // The GunControl is looked up once and kept in gunObj.
            if (gunObj == null && t != null) gunObj = Object.FindObjectOfType(t);
            return gunObj;
        }

        private int CurrentSlot()
        {
            object v = GetMember(Gun(), "currentSlot");
            // 0 when there is no gun or currentSlot is not an int.
            return v is int s ? s : 0;
        }

        private List<int> OwnedSlots()
        {
            List<int> owned = new List<int>();
            // Any enumerable slots member is read and entries that are not int are skipped; the
            // stub's {1, 2, 3} gives three owned slots.
            if (GetMember(Gun(), "slots") is IEnumerable slots) foreach (object s in slots) if (s is int n) owned.Add(n);
            return owned;
        }

        /// <summary>
        /// Slot 0 and slots past the table fall back to the first name.
        /// </summary>
        private static string SlotName(int slot) => slot > 0 && slot < SlotNames.Length ? SlotNames[slot] : SlotNames[0];

        private bool GameIsPaused()
        {
            Type t = GameType("OptionsManager");
            if (optionsObj == null && t != null) optionsObj = Object.FindObjectOfType(t);
            // Not paused when there is no OptionsManager or paused is not a bool.
            return GetMember(optionsObj, "paused") is bool p && p;
        }

        private List<EnemyIdentifier> LiveEnemies()
        {
            List<EnemyIdentifier> list = new List<EnemyIdentifier>();
            foreach (EnemyIdentifier e in Object.FindObjectsOfType<EnemyIdentifier>()) if (e != null && !e.dead) list.Add(e);
            return list;
        }

        private void MulMember(object obj, string member, float factor)
        {
            object v = GetMember(obj, member);
            // Missing or non-numeric members are left unchanged.
            if (v != null && IsNumeric(v.GetType())) SetMember(obj, member, Convert.ToSingle(v) * factor);
        }

        private void Sandify(EnemyIdentifier e)
        {
            if (!sandLogged) { sandLogged = true; LogMembers(typeof(EnemyIdentifier), new[] { "sand" }, "SAND"); }
            // The flag is set directly only when no Sandify method fits or the call fails.
            if (!TryInvoke(e, "Sandify")) SetMember(e, "sandified", true);
        }

        private bool CallWith(object obj, string method, params object[] args) => TryCall(obj, method, out object _, args);

        // Calls the first overload that takes these arguments; parameters past them take their
        // defaults. False when there is none or the call throws.
        private bool TryCall(object obj, string method, out object result, params object[] args)
        {
            result = null;
            if (obj == null) return false;
            foreach (MethodInfo m in obj.GetType().GetMethods(AnyInstance))
            {
                ParameterInfo[] ps = m.GetParameters();
                if (m.Name != method || ps.Length < args.Length) continue;
                object[] all = new object[ps.Length];
                bool fits = true;
                for (int i = 0; i < ps.Length && fits; i++)
                {
                    // null fits only reference parameters, and a value must already be of the
                    // parameter's type, so an int argument never matches a float parameter.
                    if (i < args.Length) { all[i] = args[i]; fits = args[i] == null ? !ps[i].ParameterType.IsValueType : ps[i].ParameterType.IsInstanceOfType(args[i]); }
                    else if (ps[i].HasDefaultValue) all[i] = ps[i].DefaultValue;
                    else fits = false;
                }
                if (!fits) continue;
                // The first fitting overload is invoked; if it throws, the result is false and
                // later overloads are not tried.
                try { result = m.Invoke(obj, all); return true; }
                catch (Exception e) { Warn("Method failed: " + method + " " + e.Message); return false; }
            }
            return false;
        }
    }
}
