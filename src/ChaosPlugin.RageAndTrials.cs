/*
 * Runs the rage meter, its save file and the timed trials for the plugin, reading the game's state
 * by reflection. Each frame UpdateRage turns style gains, kill combos, low health and the
 * end-of-level rank into AddRage calls. AddRage clamps the meter to the difficulty's cap, records
 * a note and lets CheckLevelChange announce any level change. UpdateTrials starts a trial when
 * CanStartTrial allows, tracks progress against shared counters such as totalKills and playClock,
 * and ends it through TrialWin or TrialFail. The meter, deaths, streak and eye cooldown persist as
 * key=value lines through SaveRage and LoadRage.
 */
using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using System.Globalization;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;
using BepInEx;
using HarmonyLib;

namespace V1Boom
{
    public partial class ChaosPlugin : BaseUnityPlugin
    {
        // ---- config menu helpers ---------------------------------------

        PluginConfig.API.Fields.FloatField MakeFloat(PluginConfig.API.ConfigPanel panel, string label,
            string guid, float def, float min, float max, Action<float> apply)
        {
            // Builds a float config field and pushes its value into the plugin through apply, both
            // now and on every later change.
            var f = new PluginConfig.API.Fields.FloatField(panel, label, guid, def);
            f.minimumValue = min; f.maximumValue = max;
            f.setToNearestValidValueOnUnvalidInput = true;
            // The stored value is applied at once, so settings take effect at startup without
            // waiting for a change; the clamp repeats the field's own limits in case a saved value
            // lies outside them.
            apply(Mathf.Clamp(f.value, min, max));
            f.onValueChange += (PluginConfig.API.Fields.FloatField.FloatValueChangeEvent e) =>
                apply(Mathf.Clamp(e.value, min, max));
            return f;
        }

        PluginConfig.API.Fields.IntField MakeInt(PluginConfig.API.ConfigPanel panel, string label,
            string guid, int def, int min, int max, Action<int> apply)
        {
            // Same pattern as MakeFloat for whole numbers: apply runs once with the clamped stored
            // value and again on each change.
            var f = new PluginConfig.API.Fields.IntField(panel, label, guid, def);
            f.minimumValue = min; f.maximumValue = max;
            f.setToNearestValidValueOnUnvalidInput = true;
            apply(Mathf.Clamp(f.value, min, max));
            f.onValueChange += (PluginConfig.API.Fields.IntField.IntValueChangeEvent e) =>
                apply(Mathf.Clamp(e.value, min, max));
            return f;
        }

        static string Slug(string s)
        {
            var b = new StringBuilder();
            // Lowercases the text and turns every character that is not a letter or digit into an
            // underscore, so "Low HP!" becomes "low_hp_".
            foreach (char c in s.ToLowerInvariant()) b.Append(char.IsLetterOrDigit(c) ? c : '_');
            return b.ToString();
        }

        bool IsEnabled(Effect e)
        {
            if (mode != ChaosMode.Custom) return true;
            // Per-effect toggles are consulted only in Custom mode, and an effect with no entry in
            // effectEnabled counts as enabled.
            return !effectEnabled.TryGetValue(e.Name, out bool on) || on;
        }

        // ============================================================
        // RAGE METER
        // ============================================================

        float RageGap()
        {
            return 1f;
        }

        // the current level, 1..4, everything straight off the meter
        int RageLevel
        {
            get
            {
                // RageLock pins the level at 4 no matter what the meter holds.
                if (Cfg.RageLock) return 4;
                // LevelStart[1..3] are the thresholds for levels 2 to 4; anything below
                // LevelStart[1] is level 1.
                int natural = ragePts >= LevelStart[3] ? 4 : ragePts >= LevelStart[2] ? 3
                            : ragePts >= LevelStart[1] ? 2 : 1;
                // The natural level is then capped by the difficulty, so a meter above the cap
                // still reports at most the cap.
                return Mathf.Min(natural, RageCapLevel());
            }
        }

        // what the level multipliers are scaled by (always full tiers)
        float RageSize => ScaleTop;

        // what the panel bar shows
        float RageShown => Cfg.RageLock ? ScaleTop : ragePts;

        // the RAGE difficulty setting caps the top level (Easy stops at 2)
        int RageCapLevel()
        {
            // RageMax is clamped into 1..4, so an out-of-range setting still yields a valid level.
            return Cfg.RageLock ? 4 : Mathf.Clamp(Cfg.RageMax, 1, 4);
        }

        // the meter can never pass the highest level the setting allows
        float ScaleCap()
        {
            int cap = RageCapLevel();
            // With a cap of 2 the ceiling is LevelStart[2] - 0.01, just under level 3's threshold,
            // so RageLevel can never read above 2.
            return cap >= 4 ? ScaleTop : LevelStart[cap] - 0.01f;
        }

        int MinLevelOf(Effect e)
        {
            // Swarms are a special case that ignore their tier.
            if (e == fxSwarm) return 3; // swarms wait for level 3
            // Tier 0 maps to level 1, tier 1 to level 2 and so on, clamped into 1..4.
            return Mathf.Clamp(e.Tier + 1, 1, 4); // tier 1 from level 2, up to tier 4 at top rage
        }

        // probability scaling by level
        float LevelOdds(Effect e)
        {
            int lvl = RageLevel;
            // Bosses and swarms get their own weights; other effects get a boost only at level 4
            // when their tier is 2 or more, and otherwise stay at 1.
            if (e == fxBoss) return lvl >= 4 ? 1.5f : 0.4f;
            if (e == fxSwarm) return lvl >= 4 ? 1.4f : 1.0f;
            if (lvl >= 4 && e.Tier >= 2) return 1.4f; // hellish effects are just more likely at level 4
            return 1.0f;
        }

        string UnlockText(int lvl)
        {
            var parts = new List<string>();
            var c = Cfg;
            // Each label appears only when the config weight that feeds it is above zero, so a
            // level can unlock nothing and return an empty string.
            switch (lvl)
            {
                case 2:
                    if (c.TierMult[1] > 0f) parts.Add("SPICY EFFECTS");
                    if (trialsOn && c.TrialDiff > 0f) parts.Add("TRIALS");
                    break;
                case 3:
                    if (c.TierMult[2] > 0f) parts.Add("NASTY EFFECTS");
                    if (c.SwarmMult > 0f && c.TierMult[1] > 0f) parts.Add("SWARMS");
                    if (c.BossMult > 0f && c.TierMult[2] > 0f) parts.Add("RARE BOSS");
                    break;
                case 4:
                    if (c.TierMult[3] > 0f) parts.Add("HELLISH EFFECTS");
                    parts.Add("HIGHER ODDS");
                    break;
            }
            return string.Join(", ", parts.ToArray());
        }

        string NextUnlockText()
        {
            int lvl = RageLevel;
            // At the cap there is no next level; "MAX LEVEL FOR THIS DIFFICULTY" covers a cap
            // below 4.
            if (lvl >= RageCapLevel())
                return lvl >= 4 ? "MAX LEVEL" : "MAX LEVEL FOR THIS DIFFICULTY";
            string t = UnlockText(lvl + 1);
            // An empty unlock list still names the next level, with "MORE POINTS ONLY" as its
            // text.
            return "LV " + (lvl + 1) + ": " + (t.Length > 0 ? t : "MORE POINTS ONLY");
        }

        // keep the meter inside the difficulty's own cap, and tell the player when a level lands
        void SyncRageToMode()
        {
            // The first call only fills the meter with the configured start level when LoadRage
            // did not already set it, so a saved meter survives; rageLoaded has to be set before
            // this first call for that to hold.
            if (!rageInit)
            {
                rageInit = true;
                if (!rageLoaded)
                    ragePts = LevelStart[Mathf.Clamp(Cfg.RageStartLevel, 1, 4) - 1];
            }
            // Re-clamping here pulls the meter down whenever the difficulty cap has been lowered.
            ragePts = Mathf.Clamp(ragePts, 0f, ScaleCap());
            // shownLevel is set directly, so syncing never triggers the level-change banner or
            // sound.
            shownLevel = RageLevel;
        }

        void ResetRage()
        {
            // The meter is set straight from the start level before SyncRageToMode clamps it to
            // the current cap.
            ragePts = LevelStart[Mathf.Clamp(Cfg.RageStartLevel, 1, 4) - 1];
            lifeDeaths = 0;
            trialStreak = 0;
            recent.Clear();
            SyncRageToMode();
            ResetTick();
            SaveRage();
            Show("RAGE RESET", 2f);
        }

        // start a fresh STYLE window and kill combo from wherever the game is now
        void ResetTick()
        {
            styleTimer = 0f;
            // Taking the current style as the new base keeps style earned before the reset from
            // counting in the next window.
            styleBase = ReadStyle();
            killWindowLeft = 0f;
            killWindowKills = 0;
            rankAwarded = false;
            rankTimer = 0f;
        }

        void AddKill()
        {
            // totalKills rises even under RageLock, because the trials count kills from it.
            totalKills++;
            if (Cfg.RageLock) return;
            // The first kill opens a 6 second window; later kills add to the count but do not
            // extend the time, and EndKillWindow pays out when it closes.
            if (killWindowLeft <= 0f) { killWindowLeft = KillWindowSecs; killWindowKills = 1; }
            else killWindowKills++;
        }

        void OnDeath()
        {
            // Goes through AddRage, so under RageLock the meter is untouched while the death is
            // still counted and saved.
            AddRage(-DeathHit, "DEATH");
            lifeDeaths++;
            trialStreak = 0;
            diedFlag = true;
            SaveRage();
            PlayTone("down");
        }

        void UpdateRage(float dt)
        {
            if (Cfg.RageLock) return;

            // Subtracting the window length keeps the leftover time, so windows stay evenly
            // spaced; at most one window closes per frame.
            styleTimer += dt;
            if (styleTimer >= StyleWindowSecs)
            {
                styleTimer -= StyleWindowSecs;
                StyleWindow();
            }

            // The kill window counts down only while open, and EndKillWindow runs on the frame it
            // reaches zero.
            if (killWindowLeft > 0f)
            {
                killWindowLeft -= dt;
                if (killWindowLeft <= 0f) EndKillWindow();
            }

            // Health is sampled once per second.
            lowHpTimer += dt;
            if (lowHpTimer >= 1f)
            {
                lowHpTimer = 0f;
                CheckLowHp();
            }

            CheckRank(dt);

            saveTimer += dt;
            // The meter is written to disk periodically as well as on deaths, ranks and resets.
            if (saveTimer >= 30f) { saveTimer = 0f; SaveRage(); }
        }

        // every STYLE window: how much STYLE the player built (the game's own S/SS/SSS rank score)
        void StyleWindow()
        {
            float now = ReadStyle();
            // A failed read also clears styleBase, so the next readable window starts from a fresh
            // base instead of comparing against stale style.
            if (now < 0f) { styleBase = -1f; return; }  // unreadable: RAGE runs on kills only
            // Only growth counts: a drop in the game's style total, or a window with no valid
            // base, gives zero.
            float gained = styleBase >= 0f && now > styleBase ? now - styleBase : 0f;
            styleBase = now;  // spending style never counts against it

            // Gains under 100 give nothing; larger gains step through three increasing bands.
            float d = gained < 100f ? 0f : gained < 1000f ? 25f
                    : gained < 2000f ? 40f : 45f;
            if (d > 0f) AddRage(d, "STYLE");
        }

        void EndKillWindow()
        {
            // The counter is cleared before paying out, so a window pays only once.
            int k = killWindowKills;
            killWindowKills = 0;
            if (k <= 0) return;
            // Each kill is worth 1.5 points before RageSpeed, e.g. 5 kills give 5 / 2 * 3 = 7.5.
            AddRage((k / 2f) * 3f, "KILLS x" + k);
        }

        void CheckLowHp()
        {
            float hp = ReadHp();
            if (hp < 0f) return;
            // lowHpArmed makes the penalty fire once per dip; it re-arms only after health climbs
            // back to the recovery threshold.
            if (hp <= LowHp && lowHpArmed)
            {
                lowHpArmed = false;
                AddRage(-LowHpHit, "LOW HEALTH");
            }
            else if (hp >= 40f)
            {
                lowHpArmed = true;
            }
        }

        // the end-of-level FinalRank: the game's own P/S/A/B/C/D, read straight off the score panel
        void CheckRank(float dt)
        {
            if (rankAwarded) return;
            rankTimer += dt;
            // rankAwarded latches after one award and is cleared only by ResetTick, so each rank
            // screen pays once; the object search runs at most once per second.
            if (rankTimer < 1f) return;   // once a second a level is ending
            rankTimer = 0f;

            // The FinalRank type and instance are looked up by reflection; until the score screen
            // exists, the search finds nothing and the check just returns.
            Type frType = GameType("FinalRank");
            if (frType == null) return;
            Component fr = UnityEngine.Object.FindObjectOfType(frType) as Component;
            if (fr == null) return;

            string letter = ReadRankLetter(fr);
            if (letter == null)
            {
                // When no letter can be read, the type's rank and total members are logged once,
                // to show what the score screen holds.
                if (!rankLogged) { rankLogged = true; LogMembers(frType, new[] { "rank", "total" }, "RANK"); }
                return;
            }

            // From here the rank counts as handled even when its delta is zero, so B and C stop
            // the polling too.
            rankAwarded = true;
            // some builds show a word like "ENEMY ASSAULT (D)", so only a clean letter counts
            float delta = letter == "P" ? 50f : letter == "S" ? 30f : letter == "A" ? 15f
                        : letter == "B" ? 0f : letter == "C" ? 0f : letter == "D" ? -25f : 0f;
            // The delta chain above maps P, S, A, B, C and D to their rewards, with zero for
            // anything else.
            Logger.LogInfo("RANK: read " + letter + " -> " + delta.ToString("0"));
            if (delta != 0f) AddRage(delta, "RANK " + letter);
            SaveRage();
        }

        // the level's own score screen: a line of STAT text reading "total: B", a word, then the letter
        string ReadRankLetter(Component fr)
        {
            // Scans every instance field whose name contains "total"; the first one that reduces
            // to a single rank letter wins.
            foreach (FieldInfo f in fr.GetType()
                .GetFields(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public))
            {
                // Fields without "total" in their name are skipped, whatever their content.
                if (!Has(f.Name, "total")) continue;   // the line whose value is the rank
                string letter = CleanLetter(TextOf(f.GetValue(fr)));
                if (letter != null) return letter;
            }
            return null;
        }

        // plain text fields hold words; rich text hands its words over as a .text property
        string TextOf(object o)
        {
            if (o == null) return null;
            if (o is string s) return s;
            // Non-string objects are read through their "text" field or property, and anything
            // without one yields null.
            return GetMember(o, "text") as string;
        }

        // one letter means the real rank ("P" + icon); anything longer is the value word ("ENEMY ASSAULT")
        static string CleanLetter(string raw)
        {
            if (string.IsNullOrEmpty(raw)) return null;
            var b = new StringBuilder();
            bool rich = false;
            // Characters between '<' and '>' are treated as markup and dropped along with
            // whitespace, so "<b> s </b>" leaves "S".
            foreach (char ch in raw)
            {
                if (ch == '<') { rich = true; continue; }
                if (ch == '>') { rich = false; continue; }
                if (!rich && !char.IsWhiteSpace(ch)) b.Append(ch);
            }
            string s = b.ToString().ToUpperInvariant();
            // Only a single character out of P, S, A, B, C or D survives; "ENEMY ASSAULT (D)" is
            // longer than one letter and gives null.
            return s.Length == 1 && "PSABCD".IndexOf(s[0]) >= 0 ? s : null;
        }

        void AddRage(float delta, string label = "TRIAL")
        {
            if (Cfg.RageLock) return;
            // the RAGE difficulty speed scales every gain, up or down
            if (delta > 0f) delta *= Cfg.RageSpeed;
            // Gains are scaled by RageSpeed above and losses are not, so a faster setting never
            // makes deaths hurt more.
            float before = ragePts;
            // The meter is clamped to 0..ScaleCap, so the applied change can be smaller than
            // asked; at the cap a +10 gain applies 0.
            ragePts = Mathf.Clamp(ragePts + delta, 0f, ScaleCap());
            float actual = ragePts - before;
            // Changes under 0.05 after clamping leave no note and no log line, which hides no-op
            // gains at the cap or at zero.
            if (Mathf.Abs(actual) >= 0.05f)
            {
                recent.Add(new RageNote { Label = label, Delta = actual, Born = Time.unscaledTime });
                // recent keeps only the six newest notes, dropping the oldest first.
                if (recent.Count > 6) recent.RemoveAt(0);
                Logger.LogInfo("RAGE " + (actual >= 0f ? "+" : "") + actual.ToString("0.#")
                    + " " + label + " -> " + ragePts.ToString("0") + " / " + ScaleTop);
            }
            CheckLevelChange();
        }

        // a level is a real landing: the name, what it unlocked, and a sound that says up or down
        void CheckLevelChange()
        {
            int lvl = RageLevel;
            // Compares against the last announced level, so repeated calls at the same level stay
            // silent.
            if (lvl == shownLevel) return;
            bool up = lvl > shownLevel;
            shownLevel = lvl;
            // Level 4 is announced as "DIE" instead of its number; the unlock list appears only
            // when climbing.
            string name = "RAGE " + (lvl == 4 ? "DIE" : lvl.ToString());
            string unlocked = up ? UnlockText(lvl) : "";
            Show(unlocked.Length > 0 ? name + ": " + unlocked : name, 3.5f, TierColor(lvl - 1));
            PlayTone(up ? "up" : "down");
        }

        // ---- game reading ---------------------------------------------

        float ReadStyle()
        {
            if (statsType == null) return -1f;
            // The stats object is found once and cached in statsObj.
            if (statsObj == null) statsObj = UnityEngine.Object.FindObjectOfType(statsType);
            if (statsObj == null) return -1f;
            // The member search runs only once, so if no style member is found then, the style
            // reading stays off for the rest of the session.
            if (!styleSearched)
            {
                styleSearched = true;
                styleMember = FindNumeric(statsType,
                    new[] { "stylePoints", "styleScore", "style" }, "style");
                killsMember = FindNumeric(statsType, new[] { "kills" }, "kill");
            }
            if (styleMember == null) return -1f;
            // Any conversion or reflection failure counts as unreadable and returns -1, which
            // callers treat as no style data.
            try { return Convert.ToSingle(GetMember(statsObj, styleMember)); }
            catch { return -1f; }
        }

        void LogStyleStatus()
        {
            float now = ReadStyle();
            if (now >= 0f)
                Logger.LogInfo("STYLE: reading '" + styleMember + "' = " + now.ToString("0")
                    + " | game kill counter: " + (killsMember ?? "not found"));
            else
                Logger.LogInfo("STYLE: NOT READABLE (StatsManager type " + (statsType != null ? "found" : "missing")
                    + ", instance " + (statsObj != null ? "found" : "missing")
                    + ", member " + (styleMember ?? "none") + "). RAGE will use kills only.");
            Logger.LogInfo("RANK: FinalRank type " + (GameType("FinalRank") != null ? "found" : "MISSING (the end-of-level rank bonus will not work)"));
        }

        float ReadHp()
        {
            // Returns -1 when there is no player or no readable hp member, and callers skip the
            // health logic on negatives.
            NewMovement nm = MonoSingleton<NewMovement>.Instance;
            if (nm == null) return -1f;
            object hp = GetMember(nm, "hp");
            if (hp == null) return -1f;
            try { return Convert.ToSingle(hp); } catch { return -1f; }
        }

        // first numeric member that contains a word, exact names first
        string FindNumeric(Type t, string[] exact, string contains)
        {
            // Exact names are tried first, in order, before the looser name search.
            foreach (string e in exact) if (IsNumericMember(t, e)) return e;
            const BindingFlags all = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
            // Fallback scan: fields before properties, and only int, float, double or long members
            // count.
            foreach (FieldInfo f in t.GetFields(all))
                if (Has(f.Name, contains) && IsNumeric(f.FieldType)) return f.Name;
            foreach (PropertyInfo p in t.GetProperties(all))
                if (Has(p.Name, contains) && p.CanRead && IsNumeric(p.PropertyType)) return p.Name;
            return null;
        }

        static bool IsNumeric(Type t)
        {
            return t == typeof(int) || t == typeof(float) || t == typeof(double) || t == typeof(long);
        }

        bool IsNumericMember(Type t, string name)
        {
            // A field wins over a property of the same name, and a property must be readable.
            FieldInfo f = t.GetField(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (f != null) return IsNumeric(f.FieldType);
            PropertyInfo p = t.GetProperty(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            return p != null && p.CanRead && IsNumeric(p.PropertyType);
        }

        // ---- save -----------------------------------------------------

        static string SavePath => Path.Combine(Paths.ConfigPath, "V1Chaos_rage.txt");

        void LoadRage()
        {
            try
            {
                // A missing save file leaves all defaults in place.
                if (!File.Exists(SavePath)) return;
                foreach (string line in File.ReadAllLines(SavePath))
                {
                    string[] kv = line.Split('=');
                    // Only lines with exactly one '=' and an invariant-culture number are used;
                    // anything else is skipped without error.
                    if (kv.Length != 2 || !float.TryParse(kv[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float val)) continue;
                    switch (kv[0])
                    {
                        // Setting rageLoaded keeps SyncRageToMode from replacing the saved meter
                        // with the start level.
                        case "meter": ragePts = val; rageLoaded = true; break;
                        // Counts are stored as numbers and truncated back to int here.
                        case "deaths": lifeDeaths = (int)val; break;
                        case "streak": trialStreak = (int)val; break;
                        case "eyeCooldown": eyeCooldown = val; break;
                    }
                }
            }
            catch (Exception ex) { Warn("Could not load RAGE save: " + ex.Message); }
        }

        void SaveRage()
        {
            try
            {
                var inv = CultureInfo.InvariantCulture;
                // Invariant culture keeps the decimal point stable, so LoadRage can parse the file
                // whatever the system locale.
                File.WriteAllLines(SavePath, new[]
                {
                    "meter=" + ragePts.ToString("0.###", inv),
                    "deaths=" + lifeDeaths,
                    "streak=" + trialStreak,
                    "eyeCooldown=" + eyeCooldown.ToString("0.#", inv)
                });
            }
            catch (Exception ex) { Warn("Could not save RAGE: " + ex.Message); }
        }

        // ============================================================
        // TRIALS - the mini goals that repaint the world
        // ============================================================

        bool CanStartTrial()
        {
            // A trial needs level 2 or higher and a quiet moment: no grace time, pending effect,
            // scare, explosion countdown, punishment window or living boss.
            return RageLevel >= 2 && graceLeft <= 0f && pendingFx == null && scareLeft <= 0f
                && explodeLeft <= 0f && Time.unscaledTime >= punishUntil && !bossAlive;
        }

        // gc.onGround for the airtime trial; -1 when it cannot be read
        int ReadGrounded()
        {
            NewMovement nm = MonoSingleton<NewMovement>.Instance;
            if (nm == null) return -1;
            // A missing gc object passes null to the second GetMember, which returns null, so any
            // gap ends in -1.
            object g = GetMember(GetMember(nm, "gc"), "onGround");
            // Anything that is not a bool reads as unknown (-1), which keeps the airtime trials
            // out of the pool.
            return g is bool b ? (b ? 1 : 0) : -1;
        }

        // NewMovement.sliding, for the slide-kills trial
        bool ReadSliding()
        {
            NewMovement nm = MonoSingleton<NewMovement>.Instance;
            if (nm == null) return false;
            object s = GetMember(nm, "sliding");
            return s is bool b && b;
        }

        void StartTrial()
        {
            // Difficulty is the configured trial difficulty times the current level's TrialMult
            // entry.
            float diff = Cfg.TrialDiff * TrialMult[RageLevel - 1];
            var pool = new List<TrialKind>();

            int g = ReadGrounded();
            float s0 = ReadStyle();

            // enemies to work with: more supply and a roomier pool go hand in hand
            if (aliveCount >= 2) pool.Add(TrialKind.Kills);
            // Each trial joins the pool only when the enemies and readings it needs are there
            // right now.
            if (aliveCount >= 1 && ReadHp() >= 0f) pool.Add(TrialKind.NoDamage);
            if (g >= 0) pool.Add(TrialKind.Airtime);

            // A room clear is offered only for 3 to 14 enemies, which also bounds its goal.
            if (aliveCount >= 3 && aliveCount <= 14) pool.Add(TrialKind.ClearRoom);
            if (g >= 0 && aliveCount >= 3) pool.Add(TrialKind.AirKills);
            if (s0 >= 0f && aliveCount >= 1) pool.Add(TrialKind.StyleSprint);
            if (aliveCount >= 2) pool.Add(TrialKind.SlideKills);
            // Weapon kills need at least two owned slots, so there is a weapon to switch to.
            List<int> owned = OwnedSlots();
            if (aliveCount >= 2 && owned.Count >= 2) pool.Add(TrialKind.WeaponKills);

            // With nothing possible, the next try comes in 5 seconds.
            if (pool.Count == 0) { trialTimer = 5f; return; }

            // Range with int bounds excludes the upper end, so every pool entry can be picked.
            TrialKind pick = pool[UnityEngine.Random.Range(0, pool.Count)];
            // KillsSeen starts at totalKills so the per-kill trials count only kills made after
            // the start.
            var t = new Trial { Kind = pick, StartKills = totalKills, KillsSeen = totalKills, LastHp = ReadHp() };
            switch (pick)
            {
                case TrialKind.Kills:
                    // Example at diff 1: 3 + 2.2 = 5.2 rounds to 5, then the goal is capped by the
                    // living enemies, so with 4 alive the goal is 4.
                    t.Goal = Mathf.Clamp(Mathf.RoundToInt(3f + 2.2f * diff), 2, Mathf.Min(15, aliveCount));
                    // Tougher trials get less time, clamped between 12 and 40 seconds.
                    t.TimeTotal = Mathf.Clamp(30f - 4f * diff, 12f, 40f);
                    t.Text = "KILL " + (int)t.Goal + " ENEMIES";
                    break;
                case TrialKind.NoDamage:
                    // The goal doubles as the duration: surviving the whole clock is the win.
                    t.Goal = Mathf.Round(Mathf.Clamp(12f + 6f * diff, 10f, 45f));
                    t.TimeTotal = t.Goal;
                    t.Text = "TAKE NO DAMAGE";
                    break;
                case TrialKind.Airtime:
                    // Airtime is capped at 12 seconds.
                    t.Goal = Mathf.Round(Mathf.Clamp(3f + 1.5f * diff, 3f, 12f));
                    t.TimeTotal = 25f;
                    t.Text = "STAY AIRBORNE " + (int)t.Goal + "S";
                    break;
                case TrialKind.ClearRoom:
                    // The enemies alive at the start set both the goal and a time of about 3.2
                    // seconds each.
                    int cn = Mathf.Clamp(aliveCount, 3, 14);
                    t.Goal = cn;
                    // Example with 10 enemies at diff 1: 10 + 32 - 2 = 40 seconds before clamping.
                    t.TimeTotal = Mathf.Clamp(10f + 3.2f * cn - 2f * diff, 15f, 60f);
                    t.Text = "CLEAR THE ROOM: " + cn + " ENEMIES";
                    break;
                case TrialKind.AirKills:
                    // Air and slide kill goals stay within 2 and the smaller of 8 or the enemies
                    // alive.
                    t.Goal = Mathf.Clamp(Mathf.RoundToInt(2f + 1.2f * diff), 2, Mathf.Min(8, aliveCount));
                    t.TimeTotal = Mathf.Clamp(30f - 3f * diff, 15f, 40f);
                    t.Text = "KILL " + (int)t.Goal + " WHILE AIRBORNE";
                    break;
                case TrialKind.SlideKills:
                    t.Goal = Mathf.Clamp(Mathf.RoundToInt(2f + 1.2f * diff), 2, Mathf.Min(8, aliveCount));
                    t.TimeTotal = Mathf.Clamp(32f - 3f * diff, 15f, 40f);   // a slide-kill needs a charge: more time
                    t.Text = "KILL " + (int)t.Goal + " WHILE SLIDING";
                    break;
                case TrialKind.WeaponKills:
                    t.Slot = owned[UnityEngine.Random.Range(0, owned.Count)];
                    t.Goal = Mathf.Clamp(Mathf.RoundToInt(3f + 1.5f * diff), 2, Mathf.Min(10, aliveCount));
                    t.TimeTotal = Mathf.Clamp(34f - 3f * diff, 15f, 42f);  // switching weapons takes time
                    t.Text = "KILL " + (int)t.Goal + " WITH THE " + SlotName(t.Slot);
                    break;
                default:
                    // The style goal rounds to a multiple of 50; at diff 1, 750 / 50 = 15 gives
                    // 750, and at diff 2 the goal is 1100.
                    t.Goal = Mathf.Round((400f + 350f * diff) / 50f) * 50f;
                    t.TimeTotal = Mathf.Clamp(24f - 2f * diff, 14f, 30f);
                    t.StartStyle = s0;
                    t.Text = "EARN " + (int)t.Goal + " STYLE";
                    break;
            }
            // The countdown starts full and the trial becomes active only once every field is set.
            t.TimeLeft = t.TimeTotal;
            trial = t;
            Show("NEW TRIAL: " + t.Text, 3f, Cyan);
            PlayTone("up");
        }

        void UpdateTrials(float dt)
        {
            // The explosion countdown runs here before the trial switch, so it keeps going even
            // when trials are off.
            if (explodeLeft > 0f)
            {
                explodeLeft -= dt;
                if (explodeLeft <= 0f) ExplodeNow();
            }

            var c = Cfg;
            // Turning trials off drops a running trial without calling it won or failed.
            if (!trialsOn || c.TrialDiff <= 0f) { trial = null; return; }

            // With no trial running, trialTimer counts down to the next attempt.
            if (trial == null)
            {
                trialTimer -= dt;
                if (trialTimer > 0f) return;
                // If the moment is busy, another attempt is made 4 seconds later instead of
                // waiting a full cooldown.
                if (CanStartTrial()) StartTrial();
                else trialTimer = 4f;   // busy right now, try again in a moment
                return;
            }

            // a trial is running
            trial.TimeLeft -= dt;

            // the two trials that need to know when the player was airborne / sliding
            if (ReadGrounded() == 0) lastAirClock = playClock;
            // These clocks are refreshed before the switch, so a kill on the same frame as a jump
            // or slide still counts.
            if (ReadSliding()) lastSlideClock = playClock;

            switch (trial.Kind)
            {
                case TrialKind.Kills:
                case TrialKind.ClearRoom:
                    // Kills and room clears both count kills since the start; a room clear needs
                    // as many kills as enemies were alive at the start.
                    trial.Progress = totalKills - trial.StartKills;
                    if (trial.Progress >= trial.Goal) { EndTrial(true); return; }
                    break;

                case TrialKind.NoDamage:
                    // Progress here is only the displayed survival time; winning comes from the
                    // timeout check below.
                    trial.Progress = trial.TimeTotal - trial.TimeLeft;   // seconds of no damage so far
                    float hp = ReadHp();
                    if (hp >= 0f)
                    {
                        // A drop of more than 0.9 HP fails the trial; healing raises LastHp, so
                        // later damage is measured from the higher value.
                        if (hp < trial.LastHp - 0.9f) { EndTrial(false); return; }   // hurt = fail
                        trial.LastHp = hp;
                    }
                    break;

                case TrialKind.Airtime:
                    // Only frames with a grounded reading of 0 add time; unknown readings add
                    // nothing.
                    if (ReadGrounded() == 0) trial.Progress += dt;   // counts actual airborne time
                    if (trial.Progress >= trial.Goal) { EndTrial(true); return; }
                    break;

                case TrialKind.AirKills:
                    // Kills since the last frame count only if the player was airborne within the
                    // last 0.6 seconds, a grace for kills landed just after touching down.
                    int gained = totalKills - trial.KillsSeen;
                    trial.KillsSeen = totalKills;
                    if (gained > 0 && playClock - lastAirClock < 0.6f) trial.Progress += gained;
                    if (trial.Progress >= trial.Goal) { EndTrial(true); return; }
                    break;

                case TrialKind.SlideKills:
                case TrialKind.WeaponKills:
                    int gained2 = totalKills - trial.KillsSeen;
                    trial.KillsSeen = totalKills;
                    // Slide kills allow 0.8 seconds after the last slide; weapon kills need the
                    // chosen slot to be held when the kill is seen.
                    bool ok = trial.Kind == TrialKind.SlideKills
                        ? (playClock - lastSlideClock < 0.8f)
                        : (CurrentSlot() == trial.Slot);
                    if (gained2 > 0 && ok) trial.Progress += gained2;
                    if (trial.Progress >= trial.Goal) { EndTrial(true); return; }
                    break;

                default: // EARN STYLE
                    float s = ReadStyle();
                    if (s >= 0f && trial.StartStyle >= 0f)
                    {
                        // If the game's style total falls, the base moves down with it, so later
                        // gains are measured from the lower point.
                        if (s < trial.StartStyle) trial.StartStyle = s;
                        // Max keeps progress from shrinking when the base moves.
                        trial.Progress = Mathf.Max(trial.Progress, s - trial.StartStyle);
                    }
                    if (trial.Progress >= trial.Goal) { EndTrial(true); return; }
                    break;
            }

            // Any trial other than no-damage still short of its goal when time runs out fails.
            if (trial.TimeLeft <= 0f)
            {
                // no-damage is the only trial that wins by surviving the clock
                EndTrial(trial.Kind == TrialKind.NoDamage);
            }
        }

        void EndTrial(bool won)
        {
            // The trial is cleared before the reward or punishment runs, so nothing inside them
            // sees it as still running.
            Trial t = trial;
            trial = null;
            if (t != null)
                Logger.LogInfo("Trial " + (won ? "WON" : "FAILED") + ": " + t.Text
                    + " (" + t.Progress.ToString("0.#") + " / " + t.Goal.ToString("0") + ")");
            // The next trial waits 90 to 150 seconds whether this one was won or lost.
            trialTimer = UnityEngine.Random.Range(90f, 150f);

            if (won) TrialWin(); else TrialFail();
        }

        void TrialWin()
        {
            trialStreak++;
            AddRage(TrialWinBonus, "TRIAL");
            PlayTone("win");

            // the prize is a real TAKE, never an offer:
            // one side is the dual-wield fork, the other is HP, and the two are rolled independently -
            // so some wins give you BOTH at once. A streak of 2 (or being at the top level) guarantees
            // it, and both together = dual wield + 200 HP.
            bool guaranteed = trialStreak >= 2 || RageLevel == 4;
            // Without a guarantee there is an even chance of HP; dual wield is then given exactly
            // when HP was not.
            bool wantHp = guaranteed || UnityEngine.Random.value < 0.5f;
            // On a guarantee both prizes are given.
            bool wantDw = guaranteed || !wantHp;

            var gotIt = new List<string>();
            if (wantHp) { SetHp(200); gotIt.Add("200 HP"); }
            if (wantDw)
            {
                // If the dual-wield prefab is unavailable and HP was not already given, HP is
                // given instead, so a win always grants something.
                if (GiveDualWield()) gotIt.Add("DUAL WIELD");
                else if (!wantHp) { SetHp(200); gotIt.Add("200 HP"); }
            }

            Show("TRIAL COMPLETE: " + string.Join(" + ", gotIt.ToArray()), 4f, TierColor(0));
        }

        // spawns the dual-wield prefab as a pickup at the player
        bool GiveDualWield()
        {
            // Returns false only when there is no prefab key; otherwise the spawn happens in the
            // WithPrefab callback at the player's position at that moment.
            if (dualKey == null) return false;
            WithPrefab(dualKey, prefab =>
            {
                NewMovement nm = MonoSingleton<NewMovement>.Instance;
                if (nm != null)
                    UnityEngine.Object.Instantiate(prefab, nm.transform.position, Quaternion.identity);
            });
            return true;
        }

        void TrialFail()
        {
            trialStreak = 0;
            AddRage(-TrialFailHit, "TRIAL");
            PlayTone("fail");
            // punishUntil keeps CanStartTrial from starting a new trial for 10 seconds.
            punishUntil = Time.unscaledTime + 10f;

            // every fail hits; the pool is your own Punish setting
            string pick = RandomPunishment();
            // EXPLODE does not go through an effect: it arms the 0.5 second countdown that
            // UpdateTrials finishes with ExplodeNow.
            if (pick == "EXPLODE")
            {
                explodeLeft = 0.5f;
                Show("TRIAL FAILED: YOU ARE GOING TO BLOW", 4f, TierColor(3));
                PlayTone("alarm");
            }
            else
            {
                Show("TRIAL FAILED: " + pick, 4f, TierColor(3));
                // Other punishments are matched by effect name; a name with no effect shows the
                // banner only.
                Effect e = effects.Find(x => x.Name == pick);
                if (e != null) Trigger(e);
            }
        }

        // a random punishment from the player's chosen tier pool, random each time (EXPLODE if nothing qualifies)
        string RandomPunishment()
        {
            // The Punish setting picks one of four pools, clamped to 0..3.
            string[] pool = Punishments[Mathf.Clamp(Cfg.Punish, 0, 3)];
            var ok = new List<string>();
            foreach (string name in pool)
            {
                // EXPLODE always qualifies; named effects must exist, be enabled and report
                // themselves available.
                if (name == "EXPLODE") { ok.Add(name); continue; }
                Effect e = effects.Find(x => x.Name == name);
                if (e != null && IsEnabled(e) && (e.Available == null || e.Available())) ok.Add(name);
            }
            // If no entry qualifies, EXPLODE is the fallback, so a failure always punishes.
            return ok.Count > 0 ? ok[UnityEngine.Random.Range(0, ok.Count)] : "EXPLODE";
        }

        // ---- game reflection ------------------------------------------

        void Warn(string msg)
        {
            // warned remembers each message text, so a repeated failure is logged once.
            if (warned.Add(msg)) Logger.LogWarning(msg);
        }

        Type GameType(string name)
        {
            // Types are looked up by name in the assembly that defines NewMovement; null when
            // absent.
            return typeof(NewMovement).Assembly.GetType(name);
        }

        // read a static string: tries a property first, then a field, at any visibility
        string GetStaticString(string typeName, string member)
        {
            // Any reflection error is swallowed and becomes null, like a missing member.
            try
            {
                Type t = GameType(typeName);
                if (t == null) return null;
                PropertyInfo p = t.GetProperty(member, BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
                // A property wins over a field of the same name, and a value that is not a string
                // comes back as null.
                if (p != null) return p.GetValue(null, null) as string;
                FieldInfo f = t.GetField(member, BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
                if (f != null) return f.GetValue(null) as string;
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Reads an instance field first, then a readable property, at any visibility; null for a
        /// null object or an unknown name, and it does not catch errors the getter throws.
        /// </summary>
        object GetMember(object obj, string name)
        {
            if (obj == null) return null;
            Type t = obj.GetType();
            // Lookup by exact name only; callers such as ReadStyle and ReadHp wrap the value in
            // their own try.
            FieldInfo f = t.GetField(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (f != null) return f.GetValue(obj);
            PropertyInfo p = t.GetProperty(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (p != null && p.CanRead) return p.GetValue(obj, null);
            return null;
        }

        bool SetMember(object obj, string name, object value)
        {
            if (obj == null) return false;
            Type t = obj.GetType();
            try
            {
                FieldInfo f = t.GetField(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                // The value is converted to the field's type first, so passing an int to a float
                // field works; a failed conversion is caught and warned below.
                if (f != null) { f.SetValue(obj, Convert.ChangeType(value, f.FieldType)); return true; }

                PropertyInfo p = t.GetProperty(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                // Read-only properties are skipped, and the method returns false when nothing
                // could be written.
                if (p != null && p.CanWrite)
                {
                    p.SetValue(obj, Convert.ChangeType(value, p.PropertyType), null);
                    return true;
                }
            }
            catch (Exception ex) { Warn("Could not set " + name + ": " + ex.Message); }
            return false;
        }
    }
}
