/*
 * Runs the start, per-tick and stop steps of the plugin's chaos effects, most of them reaching
 * game types and members by name through reflection. Each start routine records the state it is
 * about to change in plugin fields (frozen objects, music sources, key bindings, colours, the ally
 * V2) and sets startFailed when it finds nothing usable. The matching stop routine writes those
 * records back and clears them, so it only makes sense after its start. Warp, backup and
 * hypercharge also have tick or pulse routines that repeat while the effect runs, and sudden death
 * and divine intervention act once with nothing to undo.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.AddressableAssets;
using UnityEngine.SceneManagement;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace V1Boom
{
    public partial class ChaosPlugin : BaseUnityPlugin
    {
        // ---------- time stop: freeze enemies and projectiles ----------
        private void ZaOwnStart()
        {
            zaOwn = true;
            // Cleared first so objects recorded in an earlier freeze can be frozen and recorded
            // again.
            frozenIds.Clear();
            ZaFreeze();
            // The overlay component is added once and reused by later time stops.
            if (zaOverlay == null) zaOverlay = gameObject.AddComponent<ZaOverlay>();
            zaOverlay.On = true;
            PlayTone("alarm");
        }

        private void ZaFreeze()
        {
            // Every live enemy and every Projectile goes through FreezeRoot, which records each
            // object only once.
            foreach (EnemyIdentifier e in LiveEnemies()) FreezeRoot(e.gameObject);
            // Projectiles carry no EnemyIdentifier, so they are looked up by their own type.
            Type proj = GameType("Projectile");
            // When the Projectile type cannot be found, only enemies are frozen.
            if (proj != null)
            {
                foreach (UnityEngine.Object o in UnityEngine.Object.FindObjectsOfType(proj))
                {
                    // FindObjectsOfType returns plain Objects, and only Components have a
                    // gameObject to freeze.
                    Component c = o as Component;
                    if (c != null) FreezeRoot(c.gameObject);
                }
            }
        }

        private void FreezeRoot(GameObject go)
        {
            // HashSet.Add returns false for an id already seen. Without this, freezing an object
            // twice would store enabled=false in the second record, and the stop loop would
            // restore true and then false again, leaving it disabled.
            if (go == null || !frozenIds.Add(go.GetInstanceID())) return;
            // Script-driven motion: movement brains and NavMesh agents. Leave the identifier alone.
            foreach (Behaviour b in go.GetComponentsInChildren<Behaviour>())
            {
                // Animators are matched by type name and handled in the next loop by zeroing their
                // speed. The EnemyIdentifier stays enabled.
                if (b == null || b is EnemyIdentifier || b.GetType().Name == "Animator") continue;
                // Only scripts and NavMesh agents are switched off, so other built-in Behaviour
                // types such as lights keep running.
                if (!(b is MonoBehaviour) && !(b is NavMeshAgent)) continue;
                // The prior enabled state is stored, so a script that was already disabled stays
                // disabled after the stop.
                frozenBeh.Add(new KeyValuePair<Behaviour, bool>(b, b.enabled));
                b.enabled = false;
            }
            // Animators: remember their speed and set it to zero.
            foreach (Behaviour b in go.GetComponentsInChildren<Behaviour>())
            {
                if (b == null || b.GetType().Name != "Animator") continue;
                object sp = GetMember(b, "speed");
                // An animator whose speed cannot be read as a float is neither recorded nor
                // changed.
                if (!(sp is float)) continue;
                frozenAnim.Add(new KeyValuePair<Component, float>(b, (float)sp));
                SetMember(b, "speed", 0f);
            }
            // Rigidbodies: remember their state, stop them and pin them kinematic.
            foreach (Rigidbody rb in go.GetComponentsInChildren<Rigidbody>())
            {
                // Velocity is saved only for dynamic bodies. A body that was already kinematic
                // records zero and gets no velocity written back.
                frozenBody.Add(new FrozenBody { R = rb, Kin = rb.isKinematic, Vel = rb.isKinematic ? Vector3.zero : rb.velocity });
                if (!rb.isKinematic) rb.velocity = Vector3.zero;
                rb.isKinematic = true;
            }
        }

        private void ZaOwnStop()
        {
            zaOwn = false;
            // Unity objects destroyed while frozen compare equal to null and are skipped.
            foreach (var kv in frozenBeh) if (kv.Key != null) kv.Key.enabled = kv.Value;
            foreach (var kv in frozenAnim) if (kv.Key != null) SetMember(kv.Key, "speed", kv.Value);
            foreach (FrozenBody fb in frozenBody)
            {
                if (fb.R == null) continue;
                fb.R.isKinematic = fb.Kin;
                // Only bodies that were dynamic get their velocity back, so a falling body resumes
                // its fall at its old speed.
                if (!fb.Kin) fb.R.velocity = fb.Vel;
            }
            // All four records are emptied, including the id set, so the next time stop starts
            // fresh.
            frozenBeh.Clear(); frozenAnim.Clear(); frozenBody.Clear(); frozenIds.Clear();
            if (zaOverlay != null) zaOverlay.On = false;
        }

        private List<string> WarpList()
        {
            // Warping is offered only from scenes named "Level ..." and otherwise returns an empty
            // list. For example, from "Level 1-2" every WarpLevels entry except "Level 1-2" is a
            // candidate.
            string cur = GetStaticString("SceneHelper", "CurrentScene");
            if (cur == null || !cur.StartsWith("Level ")) return new List<string>();
            return new List<string>(WarpLevels).FindAll(delegate (string n) { return n != cur; });
        }

        private void WarpStart()
        {
            List<string> candidates = WarpList();
            // An empty list marks the start as failed and leaves warpTarget unchanged.
            if (candidates.Count == 0) { startFailed = true; return; }
            warpTarget = candidates[UnityEngine.Random.Range(0, candidates.Count)];
            // Four-second countdown, decreased by WarpTick.
            warpLeft = 4f;
            warpDone = false;
            PlayTone("alarm");
        }

        private void WarpTick(float dt)
        {
            if (warpDone) return;
            warpLeft -= dt;
            if (warpLeft > 0f)
            {
                // CeilToInt rounds the remaining time up, so 3.98 s shows 4 and 0.1 s shows 1.
                // Zero is never shown because the warp happens as soon as warpLeft reaches 0.
                Show("WRONG WARP: " + warpTarget.ToUpperInvariant() + " IN " + Mathf.CeilToInt(warpLeft).ToString(), 0.5f, TierColor(2));
                return;
            }
            // Set before loading so later ticks return at once and the load is requested only
            // once, even if DoWarp finds no usable method.
            warpDone = true;
            SaveRage();
            DoWarp(warpTarget);
        }

        private void DoWarp(string scene)
        {
            Logger.LogInfo("WRONG WARP -> " + scene + " (from " + GetStaticString("SceneHelper", "CurrentScene") + ")");
            Type sh = GameType("SceneHelper");
            if (sh == null)
            {
                Warn("WRONG WARP: SceneHelper not found, staying here.");
                return;
            }
            // Any static LoadScene overload whose first parameter is the scene name; the rest get defaults.
            foreach (MethodInfo m in sh.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static))
            {
                if (m.Name != "LoadScene") continue;
                ParameterInfo[] ps = m.GetParameters();
                if (ps.Length == 0 || ps[0].ParameterType != typeof(string)) continue;
                object[] args = new object[ps.Length];
                args[0] = scene;
                // Remaining parameters get their declared default, else the zero value of a value
                // type (false for bool, 0 for int), else null.
                for (int i = 1; i < ps.Length; i++) args[i] = ps[i].HasDefaultValue ? ps[i].DefaultValue : ps[i].ParameterType.IsValueType ? Activator.CreateInstance(ps[i].ParameterType) : null;
                try { m.Invoke(null, args); Logger.LogInfo("WRONG WARP: LoadScene(" + ps.Length + " params) called"); }
                catch (Exception e) { Warn("SceneHelper.LoadScene failed: " + e.Message); continue; }
                return;
            }
            // Reached only when no overload could be invoked.
            Warn("WRONG WARP: no usable SceneHelper.LoadScene found, staying here.");
        }

        // ---------- vibe change: swap the clips on the MusicManager's audio sources ----------
        private void ScanMusic()
        {
            if (musicScanned) return;
            // Set before the scan, so the catalog is read once per plugin lifetime even if it
            // yields no keys.
            musicScanned = true;
            foreach (var loc in Addressables.ResourceLocators)
            {
                foreach (var k in loc.Keys)
                {
                    string s = k as string;
                    if (s == null || !Has(s, "music")) continue;
                    // Only string keys that contain "music" and end in .wav, .ogg or .mp3 (any
                    // case) are kept.
                    if (s.EndsWith(".wav", StringComparison.OrdinalIgnoreCase) ||
                        s.EndsWith(".ogg", StringComparison.OrdinalIgnoreCase) ||
                        s.EndsWith(".mp3", StringComparison.OrdinalIgnoreCase)) musicKeys.Add(s);
                }
            }
            Logger.LogInfo("VIBE CHANGE: " + musicKeys.Count + " music files in the catalog");
        }

        private List<AudioSource> MusicSources()
        {
            var list = new List<AudioSource>();
            // Collects the distinct AudioSource values held in instance fields of the first
            // MusicManager found. The list is empty when the type or an instance is missing.
            Type t = GameType("MusicManager");
            if (t == null) return list;
            UnityEngine.Object mm = UnityEngine.Object.FindObjectOfType(t);
            if (mm == null) return list;
            foreach (FieldInfo f in t.GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance))
            {
                if (f.FieldType != typeof(AudioSource)) continue;
                AudioSource a = f.GetValue(mm) as AudioSource;
                // Two fields pointing at the same source give one entry, so each source is saved
                // and swapped once.
                if (a != null && !list.Contains(a)) list.Add(a);
            }
            return list;
        }

        private bool VibeAvailable()
        {
            ScanMusic();
            // True when a music source exists, even if neither resident clips nor catalog keys are
            // available yet.
            return MusicSources().Count > 0;
        }

        private void VibeStart()
        {
            List<AudioSource> srcs = MusicSources();
            if (srcs.Count == 0) { Warn("VIBE CHANGE: MusicManager not found."); startFailed = true; return; }
            ScanMusic();
            // Random song library: game music clips already resident, or fetched from Addressables.
            HashSet<AudioClip> current = new HashSet<AudioClip>();
            musicSaved.Clear();
            foreach (AudioSource s in srcs)
            {
                if (s.clip != null) current.Add(s.clip);
                // Clip, playback position and playing state are saved before any source is
                // touched, for VibeStop.
                musicSaved.Add(new MusicSaved { Src = s, Clip = s.clip, Time = s.time, Playing = s.isPlaying });
            }
            List<AudioClip> loaded = new List<AudioClip>();
            foreach (AudioClip ac in Resources.FindObjectsOfTypeAll<AudioClip>())
                if (ac != null && ac.length >= 40f && !current.Contains(ac)) loaded.Add(ac);
            // Set before the asynchronous load so the completion callback can tell whether the
            // effect has stopped meanwhile.
            musicActive = true;
            // With resident clips and no catalog keys a resident clip is always used. With both,
            // each source has a 50% chance.
            if (loaded.Count > 0 && (musicKeys.Count == 0 || UnityEngine.Random.value < 0.5f))
            {
                ApplyMusic(loaded[UnityEngine.Random.Range(0, loaded.Count)]);
                return;
            }
            if (musicKeys.Count > 0)
            {
                string key = musicKeys[UnityEngine.Random.Range(0, musicKeys.Count)];
                Addressables.LoadAssetAsync<AudioClip>(key).Completed += delegate (AsyncOperationHandle<AudioClip> op)
                {
                    // The callback may run after VibeStop. musicActive is then false and the
                    // loaded clip is released at once; else VibeStop releases it.
                    if (musicActive && op.Status == AsyncOperationStatus.Succeeded && op.Result != null)
                    { musicLoaded = op.Result; ApplyMusic(op.Result); }
                    else Addressables.Release(op);
                };
            }
            else { musicActive = false; startFailed = true; Warn("VIBE CHANGE: no other music found."); }
        }

        private void ApplyMusic(AudioClip clip)
        {
            foreach (MusicSaved s in musicSaved)
            {
                if (s.Src == null) continue;
                s.Src.clip = clip;
                // Every source gets the same clip at a random point in its first half. For a 180 s
                // clip that is between 0 and 90 s.
                s.Src.time = UnityEngine.Random.Range(0f, clip.length * 0.5f);
                s.Src.Play();
            }
            Show("VIBE CHANGE: " + clip.name.ToUpperInvariant(), 3f, TierColor(0));
        }

        private void VibeStop()
        {
            musicActive = false;
            foreach (MusicSaved s in musicSaved)
            {
                if (s.Src == null) continue;
                s.Src.clip = s.Clip;
                if (s.Clip != null)
                {
                    // The saved time is clamped to 0.2 s before the clip's end. Max keeps the
                    // upper bound at zero for clips shorter than 0.2 s.
                    s.Src.time = Mathf.Clamp(s.Time, 0f, Mathf.Max(0f, s.Clip.length - 0.2f));
                    if (s.Playing) s.Src.Play();
                }
            }
            // Emptied so a late ApplyMusic call finds no sources to change.
            musicSaved.Clear();
            if (musicLoaded != null) { Addressables.Release(musicLoaded); musicLoaded = null; }
        }

        // ---------- sudden death: one enemy survives, much stronger ----------
        private void DoSuddenDeath()
        {
            List<EnemyIdentifier> all = LiveEnemies();
            // With fewer than two enemies the effect only shows a message. startFailed is not set.
            if (all.Count < 2) { Show("SUDDEN DEATH: NOT ENOUGH ENEMIES", 2f); return; }
            EnemyIdentifier survivor = all[UnityEngine.Random.Range(0, all.Count)];
            foreach (EnemyIdentifier e in all)
            {
                if (e == survivor) continue;
                // When InstaKill cannot be invoked, an explosion at the enemy's position is the
                // fallback.
                if (!TryInvoke(e, "InstaKill")) Boom(e.transform.position);
            }
            TryInvoke(survivor, "BuffAll");
            // The survivor's damage, speed and health modifiers are scaled by 3, 1.4 and 6, and
            // nothing here reverts them.
            MulMember(survivor, "totalDamageModifier", 3f);
            MulMember(survivor, "totalSpeedModifier", 1.4f);
            MulMember(survivor, "totalHealthModifier", 6f);
            foreach (MonoBehaviour mb in survivor.GetComponents<MonoBehaviour>())
            {
                FieldInfo hp = mb.GetType().GetField("health", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                // Any float field named "health" on the survivor's scripts is also multiplied, so
                // 10 becomes 60.
                if (hp != null && hp.FieldType == typeof(float)) hp.SetValue(mb, (float)hp.GetValue(mb) * 6f);
            }
            survivor.transform.localScale *= 1.25f;
            Show("SUDDEN DEATH: ONE SURVIVOR", 3f, TierColor(1));
        }

        // ---------- divine intervention: the game's own angel enemies ----------
        // Angel prefabs are picked by name from the swarm keys; up to 12 of them replace the killed enemies.
        private List<string> AngelKeys()
        {
            // A non-empty result is cached. An empty one is rebuilt on the next call, so prefabs
            // that appear later are still found.
            if (angelKeys != null && angelKeys.Count > 0) return angelKeys;
            angelKeys = new List<string>();
            foreach (string k in swarmKeys)
            {
                string s = Path.GetFileNameWithoutExtension(k);
                // Matching is on the file name without extension, and part or effect names are
                // excluded first. So "Virtue" is kept while a name containing "VirtueInsignia" is
                // dropped.
                if (HasAny(s, new[] { "insignia", "beam", "projectile", "spear", "tail", "corpse" })) continue;
                if (Has(s, "virtue") || Has(s, "providence") || Has(s, "power")) angelKeys.Add(k);
            }
            if (angelKeys.Count > 0) Logger.LogInfo("DIVINE INTERVENTION: angel prefabs = " + string.Join(", ", angelKeys.ToArray()));
            return angelKeys;
        }

        private void DoDivine()
        {
            List<string> angels = AngelKeys();
            if (angels.Count == 0)
            {
                Warn("DIVINE INTERVENTION: no angel prefabs found. Press F9 and check the log.");
                return;
            }
            List<Vector3> spots = new List<Vector3>();
            foreach (EnemyIdentifier e in LiveEnemies())
            {
                // Fight enemies and existing angels are neither replaced nor counted as spots.
                if (IsFight(e.name) || HasAny(e.name, new[] { "virtue", "providence", "power" })) continue;
                spots.Add(e.transform.position);
                // If InstaKill cannot be invoked, the enemy's object is destroyed outright.
                if (!TryInvoke(e, "InstaKill")) UnityEngine.Object.Destroy(e.gameObject);
            }
            while (spots.Count > 12) spots.RemoveAt(UnityEngine.Random.Range(0, spots.Count));
            foreach (Vector3 at in spots)
            {
                // pos is declared inside the loop, so each spawn callback keeps its own spot even
                // if the prefab arrives later.
                Vector3 pos = at + Vector3.up * 1.5f;
                WithPrefab(angels[UnityEngine.Random.Range(0, angels.Count)], delegate (GameObject prefab)
                {
                    UnityEngine.Object.Instantiate(prefab, pos, Quaternion.identity);
                });
            }
            // The count is of spawns requested, not confirmed.
            Show("DIVINE INTERVENTION: " + spots.Count + " ANGELS", 3f, TierColor(1));
        }

        private string BackupKey()
        {
            // The first boss key whose file name is exactly "V2" (any case) is used, and null is
            // returned when there is none.
            foreach (string k in bossKeys)
                if (string.Equals(Path.GetFileNameWithoutExtension(k), "V2", StringComparison.OrdinalIgnoreCase)) return k;
            return null;
        }

        private object MakeEnemyTarget(EnemyIdentifier other)
        {
            // Find the one-argument constructor once, preferring the EnemyIdentifier overload
            // (kind 1), then Transform (kind 2), then GameObject (kind 3).
            if (!targetCtorLooked)
            {
                // Marked before searching, so a failed lookup is not repeated and later calls just
                // return null.
                targetCtorLooked = true;
                Type t = GameType("EnemyTarget");
                if (t != null)
                    foreach (ConstructorInfo c in t.GetConstructors(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance))
                    {
                        ParameterInfo[] ps = c.GetParameters();
                        if (ps.Length != 1) continue;
                        if (ps[0].ParameterType == typeof(EnemyIdentifier)) { targetCtor = c; targetCtorKind = 1; break; }
                        // Once a constructor is chosen, later Transform or GameObject overloads
                        // are ignored. An EnemyIdentifier overload still replaces them because it
                        // is checked first.
                        if (targetCtor != null) continue;
                        if (ps[0].ParameterType == typeof(Transform)) { targetCtor = c; targetCtorKind = 2; }
                        else if (ps[0].ParameterType == typeof(GameObject)) { targetCtor = c; targetCtorKind = 3; }
                    }
                Logger.LogInfo("BACKUP: EnemyTarget constructor = " + (targetCtor != null ? targetCtor.ToString() : "NOT FOUND"));
            }
            if (targetCtor == null) return null;
            // The argument matches the chosen overload: the identifier itself, its transform or
            // its game object.
            object arg = targetCtorKind == 1 ? (object)other : targetCtorKind == 2 ? (object)other.transform : other.gameObject;
            // A constructor that throws yields null, and BackupPulse then leaves the target
            // unchanged.
            try { return targetCtor.Invoke(new object[] { arg }); }
            catch { return null; }
        }

        private void BackupStart()
        {
            string key = BackupKey();
            if (key == null) { Warn("BACKUP: no V2 prefab found."); startFailed = true; return; }
            // Set before the asynchronous prefab load. If BackupStop runs first, the callback sees
            // false and spawns nothing.
            backupActive = true;
            WithPrefab(key, delegate (GameObject prefab)
            {
                NewMovement nm = MonoSingleton<NewMovement>.Instance;
                if (nm == null || !backupActive) return;
                // Stand him three metres to the player's side and one ahead, facing the same way.
                Vector3 fwd = FlatForward();
                // Cross(up, forward) gives the flat right-hand direction. With forward (0,0,1) it
                // is (1,0,0).
                Vector3 right = Vector3.Cross(Vector3.up, fwd);
                Vector3 at = nm.transform.position + right * 3f + fwd * 1f;
                RaycastHit hit;
                // Casts straight down from 3 m above the player's height for up to 40 m. A hit
                // puts the V2 1 m above the ground, and a miss keeps the flat spot.
                if (Physics.Raycast(new Vector3(at.x, nm.transform.position.y + 3f, at.z), Vector3.down, out hit, 40f))
                    at = hit.point + Vector3.up * 1f;
                GameObject v2 = UnityEngine.Object.Instantiate(prefab, at, Quaternion.LookRotation(fwd));
                v2.name = "Backup";
                backupV2 = v2;
                // Inactive identifiers are included too, so no part of the V2 is ever chosen as a
                // foe.
                foreach (EnemyIdentifier bid in v2.GetComponentsInChildren<EnemyIdentifier>(true)) allyIds.Add(bid.GetInstanceID());
                // Pulsed once at once so the V2 has a target before the next regular pulse.
                BackupPulse();
                Show("BACKUP: V2 FIGHTS FOR YOU", 3f, TierColor(0));
            });
        }

        private void BackupPulse()
        {
            if (backupV2 == null) return;
            // Aim at the nearest enemy that is NOT one of us.
            List<EnemyIdentifier> foes = new List<EnemyIdentifier>();
            foreach (EnemyIdentifier e in LiveEnemies()) if (!allyIds.Contains(e.GetInstanceID())) foes.Add(e);
            FieldInfo tgtField = typeof(EnemyIdentifier).GetField("target", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            foreach (EnemyIdentifier id in backupV2.GetComponentsInChildren<EnemyIdentifier>())
            {
                // These flags are written again on every pulse.
                SetMember(id, "ignorePlayer", true);
                SetMember(id, "attackEnemies", true);
                SetMember(id, "ignoredByEnemies", false);
                // Only foes within 80 m are considered, compared as squared distances against
                // 6400. A foe at 50 m (2500) beats one at 70 m (4900), and with none in range the
                // target is left as it was.
                EnemyIdentifier best = null; float bestD = 80f * 80f;
                foreach (EnemyIdentifier e in foes)
                {
                    float d = (e.transform.position - id.transform.position).sqrMagnitude;
                    if (d < bestD) { bestD = d; best = e; }
                }
                if (best != null && tgtField != null)
                {
                    object tgt = MakeEnemyTarget(best);
                    if (tgt != null) tgtField.SetValue(id, tgt);
                }
            }
        }

        private void BackupStop()
        {
            backupActive = false;
            // Destroying the V2 and clearing allyIds means a later backup starts with no allies
            // recorded.
            if (backupV2 != null) UnityEngine.Object.Destroy(backupV2);
            backupV2 = null;
            allyIds.Clear();
        }

        // ---------- hypercharge: weapon charge state pinned on every pulse ----------
        private void HyperStart()
        {
            hyperObjs.Clear();
            // Instances of every listed weapon type are collected, inactive ones included.
            foreach (string tn in HyperTypes)
            {
                Type t = GameType(tn);
                if (t == null) continue;
                foreach (UnityEngine.Object o in UnityEngine.Object.FindObjectsOfType(t, true)) hyperObjs.Add(o);
            }
            Type wc = GameType("WeaponCharges");
            hyperCharges = wc != null ? UnityEngine.Object.FindObjectOfType(wc) : null;
            // Fails only when both the weapon components and WeaponCharges are missing.
            if (hyperObjs.Count == 0 && hyperCharges == null) { Warn("HYPERCHARGE: no weapon components found."); startFailed = true; }
        }

        private void HyperPulse()
        {
            if (hyperCharges != null)
            {
                // Heat fields (except heat sinks) are pinned at zero; charge fields are kept at 400 or more.
                foreach (FieldInfo f in hyperCharges.GetType().GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance))
                {
                    if (f.FieldType != typeof(float)) continue;
                    float cur = (float)f.GetValue(hyperCharges);
                    // Heat is tested first, so a field with both "heat" and "charge" in its name
                    // is zeroed. A charge of 120 is raised to 400, while 650 stays 650.
                    if (Has(f.Name, "heat") && !Has(f.Name, "sink")) f.SetValue(hyperCharges, 0f);
                    else if (Has(f.Name, "charge")) f.SetValue(hyperCharges, Mathf.Max(cur, 400f));
                }
            }
            foreach (UnityEngine.Object o in hyperObjs)
            {
                if (o == null) continue;
                foreach (string f in ReadyFlags)
                {
                    FieldInfo fi = o.GetType().GetField(f, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                    // Every listed bool flag found on a weapon component is forced to true on each
                    // pulse.
                    if (fi != null && fi.FieldType == typeof(bool)) fi.SetValue(o, true);
                }
            }
            // hyperLogged is never reset here, so this logs only on the first pulse of the
            // plugin's lifetime.
            if (!hyperLogged) { hyperLogged = true; Logger.LogInfo("HYPERCHARGE: " + hyperObjs.Count + " weapon components, charges object = " + (hyperCharges != null)); }
        }

        private void HyperStop()
        {
            // Only the references are dropped. Values pinned by the pulses are not restored.
            hyperObjs.Clear();
            hyperCharges = null;
        }

        // ---------- lost control: keys of the matching input actions are shuffled ----------
        // Binding overrides on the enabled InputActions are rotated, and mouse sensitivity is scaled.
        private List<InputAction> EnabledActions()
        {
            List<InputAction> list = new List<InputAction>();
            try
            {
                // Looks up the ListEnabledActions(List<InputAction>) overload by reflection. A
                // missing method or any exception leaves the list empty.
                MethodInfo m = typeof(InputSystem).GetMethod("ListEnabledActions", new[] { typeof(List<InputAction>) });
                if (m != null) m.Invoke(null, new object[] { list });
            }
            catch { }
            return list;
        }

        private void LostStart()
        {
            bindSaved.Clear();
            List<InputAction> heldA = new List<InputAction>();
            List<int> heldI = new List<int>();
            List<string> paths = new List<string>();
            List<string> seenActions = new List<string>();
            foreach (InputAction a in EnabledActions())
            {
                if (a == null) continue;
                seenActions.Add(a.name);
                // Actions whose names match ControlWords and none of ControlSkip take part.
                if (!HasAny(a.name, ControlWords) || HasAny(a.name, ControlSkip)) continue;
                var bs = a.bindings;
                for (int i = 0; i < bs.Count; i++)
                {
                    InputBinding b = bs[i];
                    // Composite bindings are skipped. The first plain keyboard or mouse binding is
                    // taken, and break keeps it to one binding per action.
                    if (b.isComposite || b.isPartOfComposite) continue;
                    string p = b.effectivePath;
                    if (string.IsNullOrEmpty(p)) continue;
                    if (p.StartsWith("<Keyboard>") || p.StartsWith("<Mouse>/"))
                    { heldA.Add(a); heldI.Add(i); paths.Add(p); break; }
                }
            }
            // Fewer than three actions fails the start with nothing rebound. The seen action names
            // are logged for checking.
            if (heldA.Count < 3)
            {
                Warn("LOST CONTROL skipped: only " + heldA.Count + " rebindable actions found. Actions seen: " + string.Join(", ", seenActions.ToArray()));
                startFailed = true; return;
            }
            // Shuffle the pool, then give each action the next key down the line.
            List<int> order = new List<int>();
            for (int i = 0; i < heldA.Count; i++) order.Add(i);
            // Fisher–Yates shuffle of the action indices.
            for (int i = order.Count - 1; i > 0; i--)
            { int j = UnityEngine.Random.Range(0, i + 1); int tmp = order[i]; order[i] = order[j]; order[j] = tmp; }
            for (int i = 0; i < order.Count; i++)
            {
                int ai = order[i];
                // Each action takes the key of the next one in the shuffled cycle, and the last
                // wraps to the first. With order [2,0,1], action 2 gets key 0, action 0 gets key 1
                // and action 1 gets key 2.
                int into = order[(i + 1) % order.Count];
                try
                {
                    // The prior override is read before replacing it. Null or empty means there
                    // was none, and LostStop removes the override instead.
                    string prev = heldA[ai].bindings[heldI[ai]].overridePath;
                    heldA[ai].ApplyBindingOverride(heldI[ai], paths[into]);
                    // Recorded only when the override succeeded, so LostStop undoes only real
                    // changes.
                    bindSaved.Add(new BindSaved { A = heldA[ai], I = heldI[ai], Prev = prev });
                }
                catch (Exception e) { Warn("LOST CONTROL rebind failed: " + e.Message); }
            }
            OverrideAll("OptionsManager", "mouseSensitivity", delegate (object v)
            {
                // Mouse sensitivity is scaled by a random factor between 0.35 and 2.2.
                return Convert.ToSingle(v) * UnityEngine.Random.Range(0.35f, 2.2f);
            });
            Logger.LogInfo("LOST CONTROL: swapped " + bindSaved.Count + " keys");
        }

        private void LostStop()
        {
            foreach (BindSaved b in bindSaved)
            {
                try
                {
                    // Each restore is independent, and a failing one does not stop the rest.
                    if (string.IsNullOrEmpty(b.Prev)) b.A.RemoveBindingOverride(b.I);
                    else b.A.ApplyBindingOverride(b.I, b.Prev);
                }
                catch { }
            }
            bindSaved.Clear();
            RestoreAll("OptionsManager", "mouseSensitivity");
        }

        // ---------- wrongly coloured vision: fresh palette straight into the settings object ----------
        // Color/Color[] fields of ColorBlindSettings get random bright colours, then its update
        // methods and every ColorBlindGet are called so the change shows at once.
        private static UnityEngine.Color RandomBright()
        {
            // Random hue, saturation between 0.7 and 1 and full brightness, so no colour is dark
            // or grey.
            return UnityEngine.Color.HSVToRGB(UnityEngine.Random.value, UnityEngine.Random.Range(0.7f, 1f), 1f);
        }

        private void RefreshColors(object settings)
        {
            // Each update method name is tried on the settings object.
            foreach (string m in new[] { "UpdateColors", "UpdateWeaponColors", "UpdateEnemyColors", "UpdateAll", "Refresh" })
                CallWith(settings, m);
            // Belt and braces: also poke every ColorBlindGet directly.
            Type cbg = GameType("ColorBlindGet");
            int n = 0;
            if (cbg != null)
                foreach (UnityEngine.Object o in UnityEngine.Object.FindObjectsOfType(cbg, true))
                    if (CallWith(o, "UpdateColor")) n++;
            Logger.LogInfo("COLOR BLIND: refreshed " + n + " colour users");
        }

        private void ColorStart()
        {
            colorSaved.Clear();
            Type csType = GameType("ColorBlindSettings");
            // The first ColorBlindSettings found is the only one changed.
            UnityEngine.Object cs = csType != null ? UnityEngine.Object.FindObjectOfType(csType) : null;
            if (cs == null) { Warn("COLOR BLIND: ColorBlindSettings not found."); startFailed = true; return; }
            foreach (FieldInfo f in csType.GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance))
            {
                if (f.FieldType == typeof(UnityEngine.Color))
                {
                    // The original Color is saved with its object and field for ColorStop.
                    colorSaved.Add(new ColorSaved { Obj = cs, F = f, Orig = f.GetValue(cs) });
                    f.SetValue(cs, RandomBright());
                }
                else if (f.FieldType == typeof(UnityEngine.Color[]))
                {
                    UnityEngine.Color[] cur = f.GetValue(cs) as UnityEngine.Color[];
                    if (cur == null) continue;
                    // A copy of the original array is saved, and a new array of the same length is
                    // assigned rather than writing into the old one.
                    colorSaved.Add(new ColorSaved { Obj = cs, F = f, Orig = (UnityEngine.Color[])cur.Clone() });
                    UnityEngine.Color[] fresh = new UnityEngine.Color[cur.Length];
                    for (int i = 0; i < fresh.Length; i++) fresh[i] = RandomBright();
                    f.SetValue(cs, fresh);
                }
            }
            // Reached when the object has no Color or non-null Color[] fields, in which case
            // nothing was changed.
            if (colorSaved.Count == 0) { Warn("COLOR BLIND: no colour fields found."); startFailed = true; return; }
            RefreshColors(cs);
        }

        private void ColorStop()
        {
            object cs = null;
            foreach (ColorSaved s in colorSaved)
            {
                // Every saved entry refers to the settings object from ColorStart, so cs ends up
                // as that object. A field that fails to restore is skipped.
                try { s.F.SetValue(s.Obj, s.Orig); cs = s.Obj; } catch { }
            }
            colorSaved.Clear();
            // A refresh runs only when at least one field was restored.
            if (cs != null) RefreshColors(cs);
        }

        private object PrefsObj()
        {
            Type t = GameType("PrefsManager");
            if (t == null) return null;
            try
            {
                // FlattenHierarchy lets a static Instance property declared on a base type be
                // found.
                PropertyInfo p = t.GetProperty("Instance", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.FlattenHierarchy);
                object o = p != null ? p.GetValue(null, null) : null;
                if (o != null) return o;
            }
            catch { }
            // Falls back to the first PrefsManager object found, inactive ones included, or null
            // if none exists.
            UnityEngine.Object[] found = UnityEngine.Object.FindObjectsOfType(t, true);
            return found.Length > 0 ? found[0] : null;
        }
    }
}
