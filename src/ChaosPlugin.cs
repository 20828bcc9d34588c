/*
 * Drives the chaos loop. Awake starts the async load of the explosion prefab and runs the preset,
 * effect, rage and patch setup. Update then checks the scenes every 0.25 s, lets chaos run only
 * while the player is alive in a level, and advances the enemy scans, rage, trials, the scare,
 * scheduled and pending effects, the ticks, pulses and expiry of active effects, and the auto
 * roll. A roll picks a weighted effect whose tier cost fits the room left in a rage-scaled budget.
 * Active timed effects and the decaying heat of instant ones both use up that room. Tier 2 and
 * higher picks are announced and fire 0.8 s later.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Audio;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using Random = UnityEngine.Random;

namespace V1Boom
{
    [BepInPlugin("com.yourname.v1boom", "CHAOS TIME", "9.3.1")]
    public partial class ChaosPlugin : BaseUnityPlugin
    {
        private const string ExplosionPath = "Assets/Prefabs/Attacks and Projectiles/Explosions/Explosion.prefab";
        private const bool RequireStatsManager = true;
        /// <summary>
        /// The eye scare is checked every 45 s with a 3% chance, so it takes about 45 / 0.03 = 1500
        /// s of eligible play on average. It stays off for the first 60 s of a level and for 480 s
        /// after each scare.
        /// </summary>
        private const float EyeCheckEvery = 45f;
        private const float EyeChance = 0.03f;
        private const float EyeCooldownSecs = 480f;
        private const float EyeQuietFirst = 60f;

        private float eyeTimer;
        private float eyeCooldown;
        private Effect fxBoss;
        private Effect fxSwarm;
        private Effect fxTele;
        private Effect fxLock;
        /// <summary>
        /// Cleared by Trigger just before an effect's Start runs; when the flag is set afterwards,
        /// the effect is not added to the active list.
        /// </summary>
        private bool startFailed;
        private Effect last;
        /// <summary>
        /// Tier of the last rolled pick. While it is 2 or more, Allowed refuses further tier 2+
        /// effects, so two heavy effects never come back to back.
        /// </summary>
        private int lastTier;
        /// <summary>
        /// Seconds in which tier 2+ effects are blocked. It is set to 10 at level start, or 8 when
        /// the level start follows a death.
        /// </summary>
        private float graceLeft;
        /// <summary>
        /// Budget taken by recent instant effects (Duration &lt;= 0). It decays by 0.6 per second
        /// in Update, so an instant effect costing 3 holds its room for 5 s.
        /// </summary>
        private float heat;
        /// <summary>
        /// Unscaled-time deadline: until it passes, tier 2+ effects and the scare are refused.
        /// </summary>
        private float punishUntil;
        /// <summary>
        /// A tier 2+ pick waiting out its 0.8 s warning. While it is set, Roll returns at once and
        /// the auto countdown holds.
        /// </summary>
        private Effect pendingFx;
        private float pendingLeft;
        private bool hud;
        private bool wasInLevel;
        /// <summary>
        /// Dead state from the last frame, so that OnDeath runs only on the alive-to-dead edge.
        /// </summary>
        private bool prevDead;
        private bool diedFlag;
        /// <summary>
        /// Stays null until the async Addressables load in Awake completes.
        /// </summary>
        private GameObject explosionPrefab;
        private float playClock;
        private float levelSeconds;
        private Type statsType;
        private bool levelLive;
        private float levelCheckTimer;
        private float scanTimer;
        private float volTimer;
        private bool sandLogged;
        private int aliveCount;
        private int totalKills;
        private bool bossAlive;
        private float crumbTimer;
        private bool timeActive;
        private bool blackout;
        private float carpetDist;
        private Vector3 carpetOrigin;
        private Vector3 carpetDir;
        private Vector3 baseGravity;
        private static HashSet<int> lockedSlots;
        private bool weaponLockReady;
        private UnityEngine.Object gunObj;
        private UnityEngine.Object optionsObj;
        private static bool sharedPainOn;
        private static bool punchMachineOn;
        private static ManualLogSource Log;
        private Harmony harmony;
        private MethodInfo dmgPrefix;
        private bool dmgPatched;
        private static bool inExtra;
        private bool zaActive;
        private Type tsType;
        private bool tsLooked;
        private bool zaOwn;
        private float zaScan;
        private ZaOverlay zaOverlay;
        private string warpTarget;
        private float warpLeft;
        private bool musicScanned;
        private bool musicActive;
        private AudioClip musicLoaded;
        private List<string> angelKeys;
        private GameObject backupV2;
        private bool backupActive;
        private ConstructorInfo targetCtor;
        private int targetCtorKind;
        private bool targetCtorLooked;
        private UnityEngine.Object hyperCharges;
        private bool hyperLogged;
        private const int PixelLow = 4;
        private string florpKey;
        private bool florpScanned;
        private const string EyeName = "ISeeYou";
        private const float EyeVolume = 1f;
        private const float EyeKillRadius = 120f;
        private const float ScareTotal = 3.4f;
        private const int Strips = 28;
        private float scareLeft;
        private float scareTick;
        private Texture2D scareTex;
        private Texture2D eyeTex;
        private Texture2D noiseTex;
        private Texture2D scanTex;
        private Color32[] noisePix;
        private bool eyeSearched;
        private AudioClip scream;
        private float bannerLeft;
        private GUIStyle stTitle;
        private GUIStyle stBody;
        private GUIStyle stSmall;
        private GUIStyle stSmallR;
        private GUIStyle stRight;
        private GUIStyle stLevel;
        private GUIStyle stBig;
        private Texture2D panelFill;
        private Texture2D panelEdge;
        private Texture2D skinTime;
        private Texture2D skinRage;
        private Texture2D skinEvents;
        private Texture2D skinTrial;
        private Font gameFont;
        private int fontTries;
        private Action<bool> pushAuto;
        private Action refreshMenu;
        private const float ScaleTop = 525f;
        private const float StyleWindowSecs = 12f;
        private const float KillWindowSecs = 6f;
        private const float DeathHit = 125f;
        private const float LowHp = 15f;
        private const float LowHpHit = 25f;
        private const float TrialWinBonus = 40f;
        private const float TrialFailHit = 30f;
        private float ragePts;
        private int lifeDeaths;
        private float styleTimer;
        private float lowHpTimer;
        private float saveTimer;
        private float rankTimer;
        private float killWindowLeft;
        private int killWindowKills;
        private bool rageLoaded;
        private bool rageInit;
        private bool resetRageRequested;
        private bool styleSearched;
        private bool rankAwarded;
        private bool rankLogged;
        private string styleMember;
        private string killsMember;
        private UnityEngine.Object statsObj;
        private Action pushResetOff;
        private Trial trial;
        private int trialStreak;
        private float explodeLeft;
        /// <summary>
        /// Binding flags for reflection that reach both public and non-public instance members.
        /// </summary>
        private const BindingFlags AnyInstance = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public;
        private string dualKey;
        private string lastBossKey;
        private bool scanned;

        private void Awake()
        {
            // Hide the plugin object in the hierarchy
            gameObject.hideFlags = HideFlags.HideAndDontSave;

            // Capture the original gravity
            baseGravity = Physics.gravity;
            // When this lookup returns null, EvaluateLevel skips the StatsManager check and
            // decides on scene names alone.
            statsType = GameType("StatsManager");

            // The callback runs later, when the load finishes; a failed load only logs, and
            // explosionPrefab stays null.
            Addressables.LoadAssetAsync<GameObject>(ExplosionPath).Completed += op =>
            {
                if (op.Status == UnityEngine.ResourceManagement.AsyncOperations.AsyncOperationStatus.Succeeded)
                    explosionPrefab = op.Result;
                else
                    Logger.LogError("Could not load explosion prefab, check the path!");
            };

            BuildPresets();
            BuildEffects();
            LoadRage();
            PatchWeaponSwitch();
            PatchDamage();

            Logger.LogInfo("CHAOS TIME 9.3 loaded. K roll | J auto | L cancel all | F7 probe | F8 diagnostics | F9 pools");
        }

        private void Start()
        {
            LoadSkins();
            // A menu that throws does not stop the plugin: the values already built in Awake stay
            // in use.
            try { BuildMenu(); } catch (Exception e) { Logger.LogWarning("Settings menu not available, using defaults: " + e.Message); }
            SyncRageToMode();
        }

        private void OnApplicationQuit()
        {
            // Rage is saved before StopAll undoes the running effects.
            SaveRage();
            StopAll();
        }

        private static bool ContainsMenu(string name)
        {
            return !string.IsNullOrEmpty(name) && name.ToLowerInvariant().Contains("menu");
        }

        // True for any scene that is definitely NOT a campaign level: an empty
        // name, anything with "menu" in it, and the listed non-level scenes.
        private static bool IsNonLevel(string name)
        {
            if (string.IsNullOrEmpty(name)) return true;
            string n = name.ToLowerInvariant();
            if (n.Contains("menu")) return true;
            foreach (string s in NonLevelScenes) if (n == s) return true;
            return false;
        }

        // Names of every scene in play, plus the game's own CurrentScene guess,
        // for the F8 diagnostics and the change-only log.
        private string DescribeScenes()
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("active='").Append(SceneManager.GetActiveScene().name).Append("'");
            string cur = GetStaticString("SceneHelper", "CurrentScene");
            if (cur != null) sb.Append(" helper='").Append(cur).Append("'");
            sb.Append(" loaded=[");
            for (int i = 0; i < SceneManager.sceneCount; i++)
            {
                if (i > 0) sb.Append(", ");
                sb.Append(SceneManager.GetSceneAt(i).name);
            }
            sb.Append("]");
            return sb.ToString();
        }

        // "Am I in a campaign level?" Neither the active scene nor the game's
        // CurrentScene may be a non-level, and no loaded scene may look like a
        // menu. EvaluateLevel additionally requires a StatsManager.
        private bool SceneLooksLikeLevel()
        {
            if (IsNonLevel(SceneManager.GetActiveScene().name)) return false; // main menu / dev room / menu helper
            string cur = GetStaticString("SceneHelper", "CurrentScene");
            if (!string.IsNullOrEmpty(cur) && IsNonLevel(cur)) return false;
            for (int i = 0; i < SceneManager.sceneCount; i++)
                if (ContainsMenu(SceneManager.GetSceneAt(i).name)) return false;
            return true;
        }

        private void ResetTimer()
        {
            // nextRoll counts down to the next auto roll; gapTotal keeps the full gap it started
            // from.
            nextRoll = Cfg.StartGap;
            gapTotal = nextRoll;
        }

        private void ClearRun()
        {
            // Resets per-run state. Crumbs and totalKills are left as they are, so they survive
            // deaths within the same set of scenes; only EvaluateLevel clears the crumbs.
            seen.Clear(); prevAlive.Clear(); volatileEnemies.Clear(); scheduled.Clear();
            aliveCount = 0; bossAlive = false;
            heat = 0f; pendingFx = null;
            scareLeft = 0f; trial = null; explodeLeft = 0f;
        }

        private void EvaluateLevel()
        {
            string scenes = DescribeScenes();
            // True when the type lookup failed, so a missing type never blocks chaos on its own.
            bool hasStats = statsType == null || FindObjectOfType(statsType) != null;
            bool level = SceneLooksLikeLevel() && hasStats;
            // The scene string acts as a change key. Any change in the active, helper or loaded
            // scene names, or in the level verdict, resets all chaos state, the trail, the timer
            // and the last pick, and saves rage once.
            if (scenes != lastSceneKey || level != levelLive)
            {
                lastSceneKey = scenes;
                levelLive = level;
                StopAll();
                ClearRun();
                crumbs.Clear();
                last = null;
                ResetTimer();
                SaveRage();
                Logger.LogInfo("Scenes: " + scenes + " | statsManager=" + (statsType == null ? "n/a" : hasStats.ToString())
                    + " -> " + (level ? "LEVEL (chaos on)" : "NOT a level (chaos off)"));
            }
        }

        private void LogDiagnostics()
        {
            Logger.LogInfo("DIAG " + DescribeScenes()
                + " | live=" + levelLive + " | mode=" + mode
                + " | rage level " + RageLevel + " pts " + ragePts.ToString("0.0") + "/" + ((int)RageSize)
                + " | alive=" + aliveCount + " kills=" + totalKills + " eyeCooldown=" + eyeCooldown.ToString("0")
                + " | boss=" + bossKeys.Count + " swarm=" + swarmKeys.Count + " dual=" + (dualKey ?? "none")
                + " | font=" + (gameFont != null ? gameFont.name : "default") + " | lockReady=" + weaponLockReady);
            LogStyleStatus();
            // The same report is logged for F8 whether or not a level is live, because the key
            // check in Update runs before the level gate.
            Show("DIAG LOGGED", 2f);
        }

        private void OnLevelStart()
        {
            ResetTimer();
            ScanKeysOnce();
            FindFont(false);
            SyncRageToMode();
            shownLevel = RageLevel;
            ResetTick();
            LogStyleStatus();
            levelSeconds = 0f;
            eyeTimer = 0f;
            // Tier 2+ effects are blocked for 8 s after a death respawn and 10 s otherwise;
            // diedFlag is cleared so the shorter grace applies only once.
            graceLeft = diedFlag ? 8f : 10f;
            diedFlag = false;
            // The first trial attempt comes between 25 and 60 seconds into the level.
            trialTimer = Random.Range(25f, 60f); // staggered first trial attempt
            if (scream == null) scream = MakeScreamClip();
            if (eyeTex == null) eyeTex = MakeEyeTexture();
            scheduled.Clear();
            forced.Clear();
            // The chance is the load percentage times the level odds. For example, SwarmLoadPct 20
            // with LevelOdds 0.5 gives a 10% chance to queue a swarm for the first roll that has
            // room.
            if (RageLevel >= MinLevelOf(fxSwarm) && Random.value < (Cfg.SwarmLoadPct / 100f) * LevelOdds(fxSwarm)) forced.Add(fxSwarm);
            if (RageLevel >= MinLevelOf(fxBoss) && Random.value < (Cfg.BossLoadPct / 100f) * LevelOdds(fxBoss)) forced.Add(fxBoss);
        }

        private void Trigger(Effect e)
        {
            // Stops and drops any running copy of the same effect first. A retrigger therefore
            // restarts its clock and does not stack a second copy.
            for (int i = actives.Count - 1; i >= 0; i--)
            {
                if (actives[i].E == e)
                {
                    actives[i].E.Stop?.Invoke();
                    actives.RemoveAt(i);
                }
            }
            startFailed = false;
            e.Start?.Invoke();
            // A start that threw is not active: no clock, no Stop to revert it later.
            if (e.Duration > 0f && !startFailed)
                actives.Add(new Active { E = e, Left = e.Duration * Cfg.DurationMult });
        }

        private void StopAll()
        {
            // Every effect's Stop runs first, then RestoreEverything covers the state as a whole.
            foreach (Active a in actives) a.E.Stop?.Invoke();
            actives.Clear();
            RestoreEverything();
        }

        // -------------------- rolling --------------------

        private float CostOf(Effect e) { return TierCost[Mathf.Clamp(e.Tier, 0, 3)]; }

        private float UsedBudget()
        {
            // Only timed effects on the active list count here; instant effects are charged
            // through heat.
            float used = 0f;
            foreach (Active a in actives) used += CostOf(a.E);
            return used;
        }

        // The budget cap scales with the rage level, so higher rage allows more
        // chaos at once.
        private float BudgetCap() { return Mathf.Round(Cfg.Budget * BudgetMult[RageLevel - 1]); }

        /// <summary>
        /// Can go negative when heat or active costs pass the cap; then nothing is allowed until
        /// the room frees up.
        /// </summary>
        private float RoomLeft() { return BudgetCap() - UsedBudget() - heat; }

        private float WeightOf(Effect e)
        {
            Tuning t = Cfg;
            // The weight is a product, so a zero in any factor (the base weight, the tier
            // multiplier or the level odds) removes the effect from the pool.
            float w = e.Weight * t.TierMult[e.Tier] * LevelOdds(e);
            if (e == fxBoss) w *= t.BossMult; else if (e == fxSwarm) w *= t.SwarmMult; else if (e == fxTele) w *= t.TeleMult;
            return w;
        }

        private bool Allowed(Effect e, float room)
        {
            if (!IsEnabled(e) || WeightOf(e) <= 0f) return false;
            if (RageLevel < MinLevelOf(e)) return false; // locked tier
            if (e.Available != null && !e.Available()) return false;
            // Tier 2+ effects wait while grace is running, directly after another tier 2+ pick,
            // and until punishUntil has passed.
            if (e.Tier >= 2 && ((graceLeft > 0f || lastTier >= 2) || Time.unscaledTime < punishUntil)) return false;
            // The 0.001 tolerance lets a cost that exactly equals the room pass despite float
            // rounding.
            return CostOf(e) <= room + 0.001f;
        }

        private Effect PickEffect()
        {
            float room = RoomLeft();
            List<Effect> pool = new List<Effect>();
            for (int tier = 0; tier <= 3; tier++)
            {
                List<Effect> candidates = new List<Effect>();
                foreach (Effect e in effects)
                    if (e.Tier == tier && e != last && Allowed(e, room)) candidates.Add(e);
                if (candidates.Count == 0) continue;
                // Still-fresh effects of this tier go first; the used ones wait in a
                // second layer that only fills in when every option here is used.
                List<Effect> fresh = candidates.FindAll(x => !x.UsedInCycle);
                // When every allowed effect of this tier is used, the tier's cycle flags are reset
                // and all of them come back into the pool.
                if (fresh.Count == 0) { foreach (Effect e in candidates) e.UsedInCycle = false; fresh = candidates; }
                pool.AddRange(fresh);
            }
            float total = 0f;
            foreach (Effect e in pool) total += WeightOf(e);
            if (total <= 0f) return null;
            // Roulette selection: r falls into one effect's share of the summed weights. With
            // weights 1, 3 and 1, the middle effect is chosen 60% of the time.
            float r = Random.value * total;
            Effect fallback = null;
            foreach (Effect e in pool)
            {
                fallback = e;
                r -= WeightOf(e);
                if (r <= 0f) return e;
            }
            // Returned only when float rounding leaves r just above zero after the last
            // subtraction.
            return fallback;
        }

        private void Roll(bool manual = false)
        {
            // Refuses while a warned effect is still waiting, so the warning and its effect always
            // match.
            if (pendingFx != null) return;
            // The auto gap restarts on every roll attempt, including attempts that find no room.
            nextRoll = Cfg.StartGap;
            gapTotal = nextRoll;
            float room = RoomLeft();
            Effect pick = null;
            for (int i = 0; i < forced.Count; i++)
            {
                // A forced effect that is not allowed yet stays in the list and is tried again on
                // later rolls.
                if (!Allowed(forced[i], room)) continue;
                pick = forced[i]; // held until the budget has room
                forced.RemoveAt(i);
                break;
            }
            if (pick == null) pick = PickEffect();
            if (pick == null)
            {
                if (manual) Show("NO ROOM FOR MORE CHAOS", 2f);
            }
            else
            {
                // The pick is recorded here, before any delay, so the next roll already excludes
                // it and applies the tier 2+ rule.
                last = pick;
                lastTier = pick.Tier;
                if (pick.Tier >= 2)
                {
                    pendingFx = pick;
                    pendingLeft = 0.8f;
                    // Tier 2+ picks are only announced here; Update fires them once pendingLeft
                    // reaches zero.
                    Show("INCOMING: " + pick.Name, 0.8f, TierColor(pick.Tier));
                }
                else
                {
                    Fire(pick);
                }
            }
        }

        private void Fire(Effect e)
        {
            Show(e.Name, 3f, TierColor(e.Tier));
            // Marking the effect used here keeps it out of its tier's fresh layer until that
            // tier's cycle resets in PickEffect.
            e.UsedInCycle = true;
            // Instant effects never enter the active list, so their cost is charged as heat and
            // drains over time.
            if (e.Duration <= 0f) heat += CostOf(e);
            Trigger(e);
        }

        private bool CanScare()
        {
            // The scare waits for a quiet moment: at least 60 s into the level, no boss fight, no
            // trial, no pending effect, no explode countdown and no punish window.
            return levelSeconds >= EyeQuietFirst && eyeCooldown <= 0f && scareLeft <= 0f && !bossAlive
                && trial == null && pendingFx == null && explodeLeft <= 0f && Time.unscaledTime >= punishUntil;
        }

        // Every EyeCheckEvery seconds there is a small chance of the scare, once
        // CanScare allows it; each scare starts an 8-minute cooldown.
        private void UpdateEye(float dt)
        {
            if (eyeCooldown > 0f) eyeCooldown -= dt;
            eyeTimer += dt;
            if (eyeTimer < EyeCheckEvery) return;
            eyeTimer = 0f;
            // Each 45 s check uses one random draw. A check that CanScare refuses is lost, and the
            // next one comes a full period later.
            if (!CanScare() || Random.value >= EyeChance) return;
            eyeCooldown = EyeCooldownSecs;
            // Rage is saved before the scare starts.
            SaveRage();
            TriggerScare();
        }

        private void ScanEnemies()
        {
            // Caps the memory of seen enemy IDs at 5000 entries.
            if (seen.Count > 5000) seen.Clear();
            Tuning t = Cfg;
            // Mutation chances scale with rage level. For example, RadiantPct 5 with a multiplier
            // of 2 gives each new enemy a 10% chance.
            float mutMult = MutMult[RageLevel - 1];
            HashSet<int> aliveNow = new HashSet<int>();
            HashSet<int> deadNow = new HashSet<int>();
            bool fight = false;
            EnemyIdentifier[] all = FindObjectsOfType<EnemyIdentifier>();
            foreach (EnemyIdentifier eid in all)
            {
                if (eid == null) continue;
                int id = eid.GetInstanceID();
                if (allyIds.Contains(id)) continue; // our own summons never show as kills
                if (eid.dead)
                {
                    // A dead enemy scores only if the previous scan saw it alive. deadNow.Add
                    // returns false for a repeat, so a kill counts once.
                    if (prevAlive.Contains(id) && deadNow.Add(id)) AddKill();
                    continue;
                }
                aliveNow.Add(id);
                if (IsFight(eid.name)) fight = true;
                // Mutations roll only on an enemy's first sighting; later scans skip them.
                if (!seen.Add(id)) continue;
                if (Random.value < t.RadiantPct * mutMult / 100f) TryInvoke(eid, "BuffAll");
                if (Random.value < t.SandedPct * mutMult / 100f) Sandify(eid);
                // The position is stored so that an enemy which is later destroyed can still
                // explode where it was last seen.
                if (Random.value < t.VolatilePct * mutMult / 100f) volatileEnemies[eid] = eid.transform.position;
            }
            // Enemies that were alive last scan and have now vanished without a
            // death report count as kills; deadNow keeps a kill from scoring twice.
            foreach (int id in prevAlive)
            {
                if (aliveNow.Contains(id) || deadNow.Contains(id)) continue;
                AddKill();
            }
            // Swapping in this scan's set makes the next scan compare against it.
            prevAlive = aliveNow;
            aliveCount = aliveNow.Count;
            bossAlive = fight;
        }

        private void CheckVolatile()
        {
            if (volatileEnemies.Count == 0) return;
            // The keys are copied first, because entries are removed and overwritten during the
            // loop.
            List<EnemyIdentifier> gone = new List<EnemyIdentifier>(volatileEnemies.Keys);
            foreach (EnemyIdentifier k in gone)
            {
                // A destroyed enemy compares equal to null in Unity; it explodes at the position
                // last stored for it.
                if (k == null)
                {
                    Boom(volatileEnemies[k]);
                    volatileEnemies.Remove(k);
                }
                else if (k.dead)
                {
                    Boom(k.transform.position);
                    volatileEnemies.Remove(k);
                }
                else
                {
                    // The last-known position is refreshed every 0.2 s for living enemies.
                    volatileEnemies[k] = k.transform.position;
                }
            }
        }

        // -------------------- main loop --------------------

        private void Update()
        {
            // Time.unscaledDeltaTime: chaos keeps its own clock even while effects
            // change the game's timescale.
            float dt = Time.unscaledDeltaTime;
            Keyboard kb = Keyboard.current;
            if (kb != null)
            {
                // The probe and diagnostic keys are read before the level gate, so they work in
                // menus too.
                if (kb.f7Key.wasPressedThisFrame) DumpProbe();
                if (kb.f8Key.wasPressedThisFrame) LogDiagnostics();
            }
            // Rage reset requested from the mod-settings page.
            if (resetRageRequested)
            {
                resetRageRequested = false;
                ResetRage();
                // Switches the settings toggle back off after the reset has run.
                pushResetOff?.Invoke();
            }
            // Scene watcher: chaos may only live inside a campaign level (see
            // SceneLooksLikeLevel).
            levelCheckTimer -= dt;
            if (levelCheckTimer <= 0f)
            {
                levelCheckTimer = 0.25f;
                EvaluateLevel();
            }
            bool inLevel = false;
            if (chaosEnabled && levelLive)
            {
                // Death detection: OnDeath fires once when the player dies; chaos
                // only runs while the player is alive.
                NewMovement nm = MonoSingleton<NewMovement>.Instance;
                bool isDead = nm != null && nm.dead;
                if (isDead && !prevDead) OnDeath();
                prevDead = isDead;
                // The player must exist and be alive; otherwise the code below treats the frame as
                // out of level.
                inLevel = nm != null && !isDead;
            }
            else prevDead = false;
            hud = inLevel;
            if (inLevel != wasInLevel)
            {
                wasInLevel = inLevel;
                // Level-start setup runs on each transition into play, including a respawn after
                // death.
                if (inLevel) OnLevelStart();
            }
            if (!inLevel)
            {
                // This runs on every frame out of play, so effects can never linger in menus or
                // while the player is dead.
                StopAll();
                ClearRun();
                ResetTimer();
                return;
            }
            // Visual scare: while it lasts, the tape is rerolled fourteen times
            // a second.
            if (scareLeft > 0f)
            {
                scareLeft -= Time.unscaledDeltaTime;
                scareTick -= Time.unscaledDeltaTime;
                if (scareTick <= 0f)
                {
                    // Fourteen rerolls a second.
                    scareTick = 1f / 14f;
                    RerollTape();
                }
            }
            if (kb != null)
            {
                if (kb.jKey.wasPressedThisFrame)
                {
                    autoMode = !autoMode;
                    pushAuto?.Invoke(autoMode);
                    Show(autoMode ? "CHAOS: AUTO ON" : "CHAOS: AUTO OFF", 2f);
                }
                if (kb.lKey.wasPressedThisFrame)
                {
                    StopAll();
                    pendingFx = null;
                    scheduled.Clear();
                    Show("ALL CLEAR", 2f);
                }
                if (kb.f9Key.wasPressedThisFrame)
                {
                    LogPools();
                    Show("POOLS LOGGED", 2f);
                }
                // Dev: ctrl+shift+F10 forces the scare for timing checks.
                if (kb.f10Key.wasPressedThisFrame && kb.leftCtrlKey.isPressed && kb.leftShiftKey.isPressed && scareLeft <= 0f)
                    TriggerScare();
                if (kb.kKey.wasPressedThisFrame)
                {
                    Roll(true);
                    // A manual roll ends the frame early, so the timers and effects below skip
                    // this frame.
                    return;
                }
            }
            // While time is frozen chaos pauses too, unless ZA WARUDO froze it
            // and the game is not paused.
            if (Time.timeScale <= 0.001f && (!zaActive || GameIsPaused())) return;
            playClock += dt; levelSeconds += dt;
            if (bannerLeft > 0f) bannerLeft -= dt;
            heat = Mathf.Max(0f, heat - 0.6f * dt);
            if (graceLeft > 0f) graceLeft -= dt;
            scanTimer -= dt;
            if (scanTimer <= 0f) { scanTimer = 0.5f; ScanEnemies(); }
            volTimer -= dt;
            if (volTimer <= 0f) { volTimer = 0.2f; CheckVolatile(); }
            crumbTimer -= dt;
            if (crumbTimer <= 0f)
            {
                crumbTimer = 0.5f;
                Vector3 pp = MonoSingleton<NewMovement>.Instance.transform.position;
                // A crumb is added only after the player moves more than 6 units (36 is 6 squared)
                // from the last one.
                if (crumbs.Count == 0 || (pp - crumbs[crumbs.Count - 1]).sqrMagnitude > 36f)
                {
                    crumbs.Add(pp);
                    // Random.Range with int bounds excludes the upper bound, so the newest crumb
                    // is never the one evicted at the 300 cap.
                    if (crumbs.Count > 300) crumbs.RemoveAt(Random.Range(0, crumbs.Count - 1));
                }
            }
            UpdateRage(dt);
            UpdateTrials(dt);
            UpdateEye(dt);
            // The loop runs backwards, so RemoveAt does not shift entries it has yet to visit.
            for (int i = scheduled.Count - 1; i >= 0; i--)
            {
                scheduled[i].Left -= dt;
                if (scheduled[i].Left > 0f) continue;
                Effect e = scheduled[i].E;
                scheduled.RemoveAt(i);
                // A scheduled effect that was disabled in the meantime is dropped and does not
                // fire.
                if (IsEnabled(e)) Fire(e);
            }
            if (pendingFx != null)
            {
                pendingLeft -= dt;
                if (pendingLeft <= 0f)
                {
                    Effect e = pendingFx;
                    pendingFx = null;
                    Fire(e);
                }
            }
            for (int i = actives.Count - 1; i >= 0; i--)
            {
                Active a = actives[i];
                if (a.E.Tick != null) a.E.Tick(dt);
                if (a.E.Pulse != null)
                {
                    a.PulseLeft -= dt;
                    if (a.PulseLeft <= 0f)
                    {
                        // After firing, the pulse rearms to the effect's Period, so it repeats at
                        // that interval while the effect lasts.
                        a.PulseLeft = a.E.Period;
                        a.E.Pulse();
                    }
                }
                a.Left -= dt;
                if (a.Left <= 0f)
                {
                    // The entry is removed before Stop and OnExpire run, and Stop always comes
                    // before OnExpire.
                    actives.RemoveAt(i);
                    a.E.Stop?.Invoke();
                    a.E.OnExpire?.Invoke();
                }
            }
            if (autoMode && pendingFx == null)
            {
                // The auto countdown holds while a warned effect is pending, so the next gap
                // starts only after Roll has reset it.
                nextRoll -= dt;
                if (nextRoll <= 0f) Roll();
            }
        }

        private void LateUpdate()
        {
            // While a time effect is active, re-pin the timescale every frame,
            // unless time is frozen.
            if (timeActive && Time.timeScale > 0.001f) Time.timeScale = timeTarget;
        }

        // -------------------- effect helpers --------------------

        private Effect Add(string name, float duration, Action start, Action stop = null, float weight = 1f,
            bool noCombo = false, int tier = 1)
        {
            // Registers the effect in the roll list and returns it, so callers can keep a handle
            // (fxBoss and the like) or chain it through Every. Weight defaults to 1 and tier to 1.
            Effect e = new Effect { Name = name, Duration = duration, Start = start, Stop = stop, Weight = weight, NoCombo = noCombo, Tier = tier };
            effects.Add(e);
            return e;
        }

        /// <summary>
        /// Returns the same effect, so it can wrap an Add call. The pulse then runs every period
        /// seconds while the effect is active.
        /// </summary>
        private static Effect Every(Effect e, float period, Action pulse) { e.Period = period; e.Pulse = pulse; return e; }
    }
}
