/*
 * Draws the mod's on-screen panels on every repaint and builds its settings menu. OnGUI can dim
 * the screen, then draws the timer bar, rage meter, effects box, trial box and banner in that
 * order, with the scare overlay last. Each panel is placed through Begin and End on its own
 * HudElem and faded by that element's opacity. The panels read shared state such as pendingFx,
 * actives, trial, nextRoll and the rage values, and the active rules come from Cfg: the custom
 * Tuning in Custom mode, otherwise the preset for the current mode. BuildMenu ends by calling
 * refreshMenu, which reads presets[mode], so BuildPresets has to fill the table first.
 */
using BepInEx;
using UnityEngine;
using System.Collections.Generic;
using System;
using PluginConfig.API;
using PluginConfig.API.Decorators;

namespace V1Boom
{
    public partial class ChaosPlugin : BaseUnityPlugin {

        /// <summary>
        /// A 560 by 58 panel with three states: an incoming effect, a countdown to the next
        /// automatic roll, or a grey hint when auto mode is off.
        /// </summary>
        void DrawTimeBar()
        {
            HudElem el=hudTime;float op=el.Opacity;Begin(el,560,58);
            // The frame takes the incoming effect's tier colour, so the effect's severity shows
            // before it lands.
            bool pen=pendingFx!=null;Color edge=pen?TierColor(pendingFx.Tier):EdgeRed;
            DrawBox(new Rect(0,0,560,58),skinTime,edge,op);
            string lab="";string right="";float f;Color c;
            // The incoming bar drains over a 0.8 second window; for example, pendingLeft of 0.4
            // fills half the bar.
            if(pen){lab="INCOMING: "+pendingFx.Name;f=Mathf.Clamp01(pendingLeft/0.8f);c=TierColor(pendingFx.Tier);}
            else if(autoMode){lab="NEXT CHAOS";right=Mathf.CeilToInt(nextRoll)+"S";f=Mathf.Clamp01(nextRoll/Mathf.Max(0.01f,gapTotal));
                // The fill is nextRoll over gapTotal, with gapTotal floored at 0.01 to avoid
                // dividing by zero. The colour runs green to yellow to red as the bar empties: at
                // f=0.75 it is halfway between yellow and green, and at f=0.25 halfway between red
                // and yellow.
                c=f>0.5f?Color.Lerp(Color.yellow,Color.green,(f-0.5f)*2):Color.Lerp(Color.red,Color.yellow,f*2);}
            else{lab="AUTO OFF   [K] ROLL   [J] AUTO";f=0;c=Color.gray;}
            Label(new Rect(16,3,460,24),lab,stBody,Cream,op);
            Label(new Rect(464,3,80,24),right,stRight,Cream,op);
            // The dark track covers the whole bar, and the coloured fill is inset 2 pixels on each
            // side so the track shows as a border.
            Rect bar=new Rect(14,31,532,18);Fill(bar,Color.black,0.6f*op);
            Fill(new Rect(bar.x+2,bar.y+2,(bar.width-4)*f,bar.height-4),c,op);
            // Nine 2-pixel ticks at each tenth (t from 1 to 9) split the bar into ten equal steps.
            for(int t=1;t<10;t++)Fill(new Rect(bar.x+bar.width*t/10f-1,bar.y,2,bar.height),Color.black,0.55f*op);
            End();
        }

        /// <summary>
        /// Shows the rage level, a bar with four coloured segments, a cream position marker, a
        /// status line and up to three recent rage changes.
        /// </summary>
        void DrawRage()
        {
            HudElem el=hudRage;float op=el.Opacity;Begin(el,460,134);
            // Levels run from 1 to 4, and TierColor takes lv-1, so level 1 uses the tier 0 colour.
            int lv=RageLevel;Color head=TierColor(lv-1);
            // At level 4 the heading alpha pulses between 0.6 and 1.0.
            if(lv==4)head.a=0.8f+0.2f*Mathf.Sin(Time.unscaledTime*4f);
            DrawBox(new Rect(0,0,460,134),skinRage,head,op);
            Label(new Rect(16,4,140,40),"RAGE",stTitle,Cream,op);
            Label(new Rect(290,2,154,42),lv==4?"DIE":"LV "+lv,stLevel,head,op);
            // big bar
            Rect bar=new Rect(14,46,432,24);Fill(bar,Color.black,0.6f*op);
            // The segment bounds come from LevelStart and ScaleTop in rage units and are mapped
            // onto the inner width of the bar.
            float show=RageShown;int cap=RageCapLevel();float inner=bar.width-4;
            for(int k=0;k<4;k++)
            {
                // The last segment ends at ScaleTop instead of at a next LevelStart entry.
                float a0=LevelStart[k],a1=k<3?LevelStart[k+1]:ScaleTop;
                float x0=bar.x+2+inner*a0/ScaleTop,x1=bar.x+2+inner*a1/ScaleTop;
                Color lc=TierColor(k);
                Rect seg=new Rect(x0,bar.y+2,x1-x0,bar.height-4);
                Fill(seg,lc,0.14f*op);
                // into is how far the shown rage reaches into this segment. Segments below the
                // value fill completely, segments above it stay empty, and the current one fills
                // in proportion; a value halfway between a0 and a1 fills half the segment.
                float into=Mathf.Clamp(show,a0,a1)-a0;
                if(into>0)Fill(new Rect(x0,seg.y,(x1-x0)*into/(a1-a0),seg.height),lc,op);
                // Segments above the level cap from RageCapLevel get a dark overlay, so locked
                // levels look greyed out even when they are partly filled.
                if(k+1>cap)Fill(seg,Color.black,0.55f*op);
                // A 2-pixel dark divider is drawn on the left edge of every segment except the
                // first.
                if(k>0)Fill(new Rect(x0-1,bar.y,2,bar.height),Color.black,0.85f*op);
                Label(new Rect(x0+2,bar.yMax+1,60,16),k==3?"DIE":(k+1).ToString(),stSmall,lc,op*0.9f);
            }
            // cream marker
            float mx=bar.x+2+inner*Mathf.Clamp01(show/ScaleTop);
            // The cream marker sits at show/ScaleTop, clamped to 0..1 so it never leaves the bar.
            Fill(new Rect(mx-1.5f,bar.y-3,3,bar.height+6),Cream,op);
            // status line
            string why=Cfg.RageLock?"LOCKED ON DIE: EVERYTHING IS UNLOCKED":NextUnlockText();
            Label(new Rect(16,90,320,18),why,stSmall,Cream,op*0.85f);
            if(!Cfg.RageLock)Label(new Rect(330,90,114,18),Mathf.FloorToInt(show)+" / "+ScaleTop,stSmallR,Cream,op*0.7f);
            // recent notes (newest first, shown for 9 seconds)
            float nx=16;int drawn=0;
            // The loop walks the list backwards and stops after three drawn notes. Notes older
            // than 9 seconds are skipped without counting, so an old note never uses up a slot.
            for(int i=recent.Count-1;i>=0&&drawn<3;i--)
            {
                RageNote n=recent[i];float age=Time.unscaledTime-n.Born;
                if(age>9)continue;
                // The "0.#" format shows at most one decimal. Gains get a "+" prefix, and negative
                // values carry their own minus sign: 2.5 shows as "+2.5" and -1 as "-1".
                string s=(n.Delta>=0?"+":"")+n.Delta.ToString("0.#")+" "+n.Label;
                // Gains use the tier 0 colour and losses the tier 3 colour. Alpha is (9-age)/2
                // clamped to 0..1, so a note fades over its last 2 seconds; at age 8 it is at half
                // opacity.
                Label(new Rect(nx,112,142,18),s,stSmall,n.Delta>=0?TierColor(0):TierColor(3),op*Mathf.Clamp01((9-age)/2f));
                nx+=142;drawn++;
            }
            End();
        }

        /// <summary>
        /// Lists up to eight active effects, each with its remaining seconds and a thin progress
        /// line. An incoming effect is shown at the top, and the header shows LOAD against the
        /// budget cap.
        /// </summary>
        void DrawEvents()
        {
            HudElem el=hudEvents;float op=el.Opacity;
            int cnt=Mathf.Min(actives.Count,8);
            // The row count includes the incoming effect and the "+N MORE" line, with at least one
            // row for the empty message. For example, 3 actives plus a pending effect give 4 rows
            // and h = 36 + 4*34 + 8 = 180.
            int rows=Mathf.Max(1,cnt+(pendingFx!=null?1:0)+(actives.Count>8?1:0));
            float h=36+rows*34+8;
            Begin(el,390,h);
            DrawBox(new Rect(0,0,390,h),skinEvents,EdgeRed,op);
            // Load is used budget plus heat, capped at BudgetCap, so the readout never goes above
            // its own limit.
            float cap=BudgetCap();float load=Mathf.Min(cap,UsedBudget()+heat);
            Label(new Rect(16,3,150,30),"CHAOS",stTitle,Cream,op);
            Label(new Rect(214,3,160,30),"LOAD "+Mathf.CeilToInt(load)+"/"+(int)cap,stRight,Cream,op*0.8f);
            Fill(new Rect(14,34,362,2),EdgeRed,op);
            float y=38;
            if(pendingFx!=null)
            {
                // The incoming line switches between full and 0.35 opacity as the sine changes
                // sign.
                float blink=Mathf.Sin(Time.unscaledTime*12)>0?1:0.35f;
                Color tc=TierColor(pendingFx.Tier);
                Fill(new Rect(12,y+4,4,24),tc,op);
                Label(new Rect(24,y,350,26),"INCOMING: "+pendingFx.Name,stBody,tc,op*blink);
                y+=34;
            }
            if(actives.Count==0&&pendingFx==null)Label(new Rect(24,y,350,26),"NO ACTIVE EFFECTS",stBody,Cream,op*0.5f);
            for(int i=0;i<cnt;i++)
            {
                Active a=actives[i];Color c=TierColor(a.E.Tier);
                Fill(new Rect(12,y+4,4,24),c,op);
                string nm=a.E.Name+(string.IsNullOrEmpty(a.E.Detail)?"":"  "+a.E.Detail);
                Label(new Rect(24,y,290,26),nm,stBody,Cream,op);
                Label(new Rect(314,y,62,26),Mathf.CeilToInt(a.Left)+"S",stRight,Cream,op);
                // The full length is the effect's base Duration times the current DurationMult,
                // floored at 0.01, so the line shows Left as a share of the scaled length.
                float total=Mathf.Max(0.01f,a.E.Duration*Cfg.DurationMult);
                Fill(new Rect(24,y+34-9,350,3),Color.black,0.5f*op);
                Fill(new Rect(24,y+34-9,350*Mathf.Clamp01(a.Left/total),3),c,op);
                y+=34;
            }
            // Extra effects are only counted here; for example, 11 actives show 8 rows and "+3
            // MORE".
            if(actives.Count>8)Label(new Rect(24,y,350,26),"+"+(actives.Count-8)+" MORE",stSmall,Cream,op*0.7f);
            End();
        }

        /// <summary>
        /// Draws the current trial's text, time left, progress bar and counter. With no trial it
        /// draws a preview only while the game is paused.
        /// </summary>
        void DrawTrial()
        {
            bool paused=Time.timeScale<=0.001f;  // visible while the pause is open
            if(trial==null&&!paused)return;
            HudElem el=hudTrial;float op=el.Opacity;Begin(el,410,104);
            DrawBox(new Rect(0,0,410,104),skinTrial,Cyan,op);
            Label(new Rect(16,3,120,30),"TRIAL",stTitle,Cyan,op);
            // End is called before the early return, so this path still pairs its Begin with an
            // End like every other panel.
            if(trial==null)
            {
                Label(new Rect(16,38,378,30),"NO ACTIVE TRIAL (PREVIEW)",stBody,Cream,op*0.6f);
                End();return;
            }
            // Time left is clamped to 0, so a negative remaining time never shows.
            Label(new Rect(260,3,134,30),Mathf.CeilToInt(Mathf.Max(0,trial.TimeLeft))+"S",stRight,Cream,op);
            Label(new Rect(16,34,378,26),trial.Text,stBody,Cream,op);
            // A goal of zero or less gives an empty bar instead of a division by zero.
            float f=trial.Goal>0?Mathf.Clamp01(trial.Progress/trial.Goal):0;
            Rect bar=new Rect(14,64,382,16);Fill(bar,Color.black,0.6f*op);
            Fill(new Rect(bar.x+2,bar.y+2,(bar.width-4)*f,bar.height-4),Cyan,op);
            string pr;
            // NoDamage and Airtime measure seconds and show one decimal. Every other kind counts
            // whole units.
            if(trial.Kind==TrialKind.NoDamage||trial.Kind==TrialKind.Airtime)pr=trial.Progress.ToString("0.0")+" / "+(int)trial.Goal+" S";
            else pr=(int)trial.Progress+" / "+(int)trial.Goal;
            Label(new Rect(16,80,378,18),pr,stSmall,Cream,op*0.9f);
            // The thin red strip at the bottom drains as TimeLeft falls toward zero against
            // TimeTotal.
            float f2=Mathf.Clamp01(trial.TimeLeft/Mathf.Max(0.01f,trial.TimeTotal));
            Fill(new Rect(14,99,382*f2,3),EdgeRed,op);
            End();
        }

        /// <summary>
        /// The banner is drawn across the full screen width at 12% of the screen height, outside
        /// any HudElem, so the HUD layout settings do not move it.
        /// </summary>
        void DrawToast()
        {
            if(bannerLeft<=0)return;
            // Opacity is bannerLeft clamped to 0..1, so the banner fades during its last second;
            // 0.5 seconds left gives half opacity.
            float op=Mathf.Clamp01(bannerLeft);
            Label(new Rect(0,Screen.height*0.12f,Screen.width,70),banner,stBig,bannerColor,op);
        }

        void OnGUI()
        {
            // Layout and input events return here, so the panels are drawn only once, on the
            // repaint pass of each frame.
            if(Event.current.type!=EventType.Repaint)return;
            if(!hud)return;
            EnsureHud();
            if(blackout)
            {
                // The blackout alpha swings between 0.15 and 0.95.
                float a=0.55f+0.4f*Mathf.Sin(Time.unscaledTime*2.5f);
                GUI.color=new Color(0,0,0,a);
                GUI.DrawTexture(new Rect(0,0,Screen.width,Screen.height),Texture2D.whiteTexture);
            }
            if(showBar)DrawTimeBar();
            DrawRage();
            DrawEvents();
            DrawTrial();
            DrawToast();
            // GUI.color goes back to white after the panels. The scare overlay is drawn after
            // every panel, so it lands on top of them.
            GUI.color=Color.white;
            if(scareLeft>0)DrawScare();
        }

        // =====================================================================
        // MENU: five presets, each with effect odds, enemy mutation chances,
        // level-start bosses and swarms, RAGE speed and trial difficulty.
        // Custom has full adjustable controls and an effect on/off list.
        // =====================================================================
        Tuning Cfg=>mode==ChaosMode.Custom?custom:presets[mode].Tuning;
        /// <summary>
        /// Each preset pairs menu text with a Tuning. Fields a preset does not set keep the Tuning
        /// defaults, and Normal sets only RageStartLevel. Custom's Tuning is the same custom object that
        /// Cfg returns in Custom mode, so menu edits to custom show through both.
        /// </summary>
        void BuildPresets()
        {
            // BASIC: relaxed and silly, no mutations, long gaps, stops at level 2
            presets[ChaosMode.Basic]=new PresetInfo{Title="BASIC",Color=new Color(0.45f,1,0.45f),Lines=new[]{
                "Relaxed and silly. Made for a good time with no headaches.",
                "Only gentle effects happen during the run,","so you won't face too many problems.",
                "One effect every 35 seconds, and they are short.",
                "No bosses, swarms, jams or bleeding.",
                "RAGE climbs slowly and stops at level 2, which unlocks trials."},
                Tuning=new Tuning{StartGap=35,MinGap=20,Escalation=0.97f,DurationMult=0.7f,
                    RadiantPct=2,VolatilePct=3,SandedPct=1,BossLoadPct=0,SwarmLoadPct=0,
                    BossMult=0,SwarmMult=0,TeleMult=0,Overload=2,
                    TierMult=new[]{1f,0f,0f,0f},Budget=3,
                    RageSpeed=0.6f,RageStartLevel=1,RageMax=2,RageLock=false,TrialDiff=0.6f,Punish=0}};

            // TierMult is a four-entry weight list for the gentle, spicy, nasty and DIE tiers.
            // Basic's {1,0,0,0} leaves weight only on gentle.
            presets[ChaosMode.Normal]=new PresetInfo{Title="NORMAL",Color=Color.white,Lines=new[]{
                "The intended experience.","An effect every 20 seconds.",
                "RAGE starts at level 1 and unlocks harder effects as you play well:",
                "level 2 adds spicy effects and trials, level 3 adds nasty effects,",
                "swarms and rare bosses. Normal stops at level 3.",
                "Some enemies turn radiant, sanded or explosive (about 6%)."},
                Tuning=new Tuning{RageStartLevel=1}};

            // Each mutation and level-start chance is its base times 1.4 times 1.75 (2.45x),
            // capped at 100. For example, radiant 6 becomes 14.7, boss 10 becomes 24.5, and swarm
            // 25 becomes 61.25.
            presets[ChaosMode.Hard]=new PresetInfo{Title="HARD",Color=new Color(1,0.6f,0.15f),Lines=new[]{
                "Normal, turned way up.","An effect every 13 seconds.",
                "Effects last 1.5x longer, so they pile up.",
                "Mutated enemies and level-start bosses are 2.45x as common.",
                "OVERLOAD fires 4 effects at once.",
                "RAGE climbs 30% faster and can reach DIE (hellish effects)."},
                Tuning=new Tuning{StartGap=13,MinGap=2.4489796f,Escalation=0.93f,DurationMult=1.5f,
                    RadiantPct=Mathf.Min(100,6*1.4f*1.75f),VolatilePct=Mathf.Min(100,6*1.4f*1.75f),SandedPct=Mathf.Min(100,4*1.4f*1.75f),
                    BossLoadPct=Mathf.Min(100,10*1.4f*1.75f),SwarmLoadPct=Mathf.Min(100,25*1.4f*1.75f),
                    Overload=4,Budget=7,RageSpeed=1.3f,RageStartLevel=1,
                    RageMax=4,RageLock=false,TrialDiff=1.5f,Punish=2}};

            // RageStartLevel 4 together with RageMax 4 and RageLock puts the meter at DIE from the
            // start. DrawRage then shows the locked message and hides the numeric readout.
            presets[ChaosMode.Chaos]=new PresetInfo{Title="CHAOS",Color=new Color(1f,0.1f,0.1f),Lines=new[]{
                "HELL ITSELF. Built for people who think they are good.",
                "An effect every 6 seconds.",
                "Nasty and hellish effects are 2 to 3 times more likely.",
                "Most levels bring a boss, and almost all bring a swarm.",
                "Many enemies are mutated. OVERLOAD fires 5 effects at once.",
                "RAGE is locked on DIE: every effect is unlocked from the start."},
                Tuning=new Tuning{StartGap=6,MinGap=2.5f,Escalation=0.88f,DurationMult=1.6f,
                    RadiantPct=30,VolatilePct=30,SandedPct=25,
                    BossLoadPct=60,SwarmLoadPct=90,BossMult=2,SwarmMult=2,TeleMult=3,
                    Overload=5,TierMult=new[]{0.4f,1,2,3},Budget=10,
                    RageSpeed=1.0f,RageStartLevel=4,RageMax=4,RageLock=true,TrialDiff=2.2f,Punish=3}};

            presets[ChaosMode.Custom]=new PresetInfo{Title="CUSTOM",Color=new Color(0.3f,0.9f,1),Lines=new[]{
                "Your rules. More options appear below this box.",
                "Set the timing, the odds, the mutations and the list of effects."},
              Tuning=custom};
            // This is set after the presets are built and also reaches presets[Custom].Tuning, because
            // both hold the same object.
            custom.RageStartLevel=1;
        }

        // ---- menu building helpers ------
        ConfigHeader MakeNote(ConfigPanel panel,string text)
        {
            // Notes are headers drawn at 14 point in grey.
            ConfigHeader h=MakeHeader(panel,text,14);
            h.textColor=new Color(0.65f,0.65f,0.65f);
            return h;
        }

        /// <summary>
        /// Creates the config menu. Each setting's stored value is copied into a plugin field at
        /// once, and a change handler keeps that field in step afterwards.
        /// </summary>
        void BuildMenu()
        {
            var config=PluginConfigurator.Create("CHAOS TIME","com.yourname.v1boom.config");
            ConfigPanel p=config.rootPanel;
            var customUi=new List<PluginConfig.API.ConfigField>();   // hidden unless difficulty = Custom

            MakeHeader(p,"DIFFICULTY",26);
            // Normal is the default when nothing is stored, and mode takes the stored value
            // straight away.
            var modeF=new PluginConfig.API.Fields.EnumField<ChaosMode>(p,"Difficulty","difficulty",ChaosMode.Normal);
            modeF.SetEnumDisplayName(ChaosMode.Basic,"Basic");
            modeF.SetEnumDisplayName(ChaosMode.Normal,"Normal");
            modeF.SetEnumDisplayName(ChaosMode.Hard,"Hard");
            modeF.SetEnumDisplayName(ChaosMode.Chaos,"CHAOS");
            modeF.SetEnumDisplayName(ChaosMode.Custom,"Custom");
            mode=modeF.value;
            // The title and six text lines start as placeholders that refreshMenu fills. Six is
            // the longest preset description, and refreshMenu hides unused lines.
            var title=MakeHeader(p,"-",30);
            var lines=new ConfigHeader[6];
            for(int i=0;i<lines.Length;i++)lines[i]=MakeHeader(p,"-",18);

            MakeHeader(p,"GENERAL",26);
            var modField=new PluginConfig.API.Fields.BoolField(p,"Mod on","chaos_enabled",true);
            chaosEnabled=modField.value;modField.onValueChange+=e=>chaosEnabled=e.value;
            var autoField=new PluginConfig.API.Fields.BoolField(p,"Automatic effects (J)","auto_rolls",true);
            autoMode=autoField.value;autoField.onValueChange+=e=>autoMode=e.value;
            pushAuto=v=>autoField.value=v;   // keep the toggle in sync when changed in the game
            var barField=new PluginConfig.API.Fields.BoolField(p,"Timer bar","show_bar",true);
            showBar=barField.value;barField.onValueChange+=e=>showBar=e.value;
            var trialsField=new PluginConfig.API.Fields.BoolField(p,"Trials","trials_on",true);
            trialsOn=trialsField.value;trialsField.onValueChange+=e=>trialsOn=e.value;
            // The reset box works as a one-shot: only a change to true raises resetRageRequested.
            // pushResetOff sets the box back to false, which raises nothing.
            var resetField=new PluginConfig.API.Fields.BoolField(p,"Reset RAGE (tick once)","rage_reset",false);
            resetField.onValueChange+=e=>{if(e.value)resetRageRequested=true;};
            pushResetOff=()=>resetField.value=false;
            MakeNote(p,"In game: K = trigger an effect now, L = cancel all effects.");

            MakeHeader(p,"SCREEN",26);
            // Each HUD panel gets its own group of layout fields, with keys prefixed by its id.
            var hp=new ConfigPanel(p,"HUD layout","hud_panel");
            HudMenu(hp,"TIMER BAR","hud_time",hudTime);
            HudMenu(hp,"RAGE METER","hud_rage",hudRage);
            HudMenu(hp,"EFFECTS BOX","hud_events",hudEvents);
            HudMenu(hp,"TRIAL BOX","hud_trial",hudTrial);

            // The CUSTOM header and the Custom rules panel go into customUi, which refreshMenu
            // hides unless the mode is Custom. The sub-panels sit inside cp and are hidden with
            // it.
            customUi.Add(MakeHeader(p,"CUSTOM",26));
            var cp=new ConfigPanel(p,"Custom rules","custom_panel");customUi.Add(cp);
            var timingPanel=new ConfigPanel(cp,"Timing","cp_timing");
            // The arguments are the label, the config key, the default, the minimum, the maximum
            // and a setter that writes into the custom Tuning.
            MakeFloat(timingPanel,"Seconds between effects","start_interval",20,3,120,v=>custom.StartGap=v);
            MakeInt(timingPanel,"Chaos limit",    "budget",5,2,20,   v=>custom.Budget=v);
            MakeInt(timingPanel,"OVERLOAD size",  "ov_count",3,2,8,  v=>custom.Overload=v);
            var ragePanel=new ConfigPanel(cp,"RAGE","cp_rage");
            MakeFloat(ragePanel,"RAGE gain speed (1 = normal)","rage_speed",1,0,3,v=>custom.RageSpeed=v);
            // Changes to the rage cap and to the lock also call SyncRageToMode, so the live rage
            // state follows the new limits.
            MakeInt(ragePanel,"Highest RAGE level (1 to 3, 4 = DIE)","rage_max",3,1,4,v=>{custom.RageMax=v;SyncRageToMode();});
            var lockField=new PluginConfig.API.Fields.BoolField(ragePanel,"Lock RAGE on its highest level (like CHAOS)","rage_lock",false);
            custom.RageLock=lockField.value;lockField.onValueChange+=e=>{custom.RageLock=e.value;SyncRageToMode();};
            var trialsPanel=new ConfigPanel(cp,"Trials","cp_trials");
            MakeFloat(trialsPanel,"Trial difficulty (0 = no trials)","trial_diff",1,0,3,v=>custom.TrialDiff=v);
            MakeInt(trialsPanel,"Punishment strength (0 = mild, 3 = hellish)","punish",1,0,3,v=>custom.Punish=v);
            var mutationsPanel=new ConfigPanel(cp,"Enemy mutations","cp_mutations");
            MakeFloat(mutationsPanel,"Radiant enemy chance (%)","radiant_pct",6,0,100,v=>custom.RadiantPct=v);
            MakeFloat(mutationsPanel,"Exploding enemy chance (%)","volatile_pct",6,0,100,v=>custom.VolatilePct=v);
            MakeFloat(mutationsPanel,"Sanded enemy chance (%)","sanded_pct",4,0,100,v=>custom.SandedPct=v);
            var oddsPanel=new ConfigPanel(cp,"Effect odds","cp_odds");
            // These setters write into custom's TierMult array in tier order, from gentle at index
            // 0 to DIE at index 3.
            MakeFloat(oddsPanel,"Tier 1 (gentle)","t_gentle",1,0,5,v=>{custom.TierMult[0]=v;});
            MakeFloat(oddsPanel,"Tier 2 (spicy)","t_spicy",1,0,5,v=>{custom.TierMult[1]=v;});
            MakeFloat(oddsPanel,"Tier 3 (nasty)","t_nasty",1,0,5,v=>{custom.TierMult[2]=v;});
            MakeFloat(oddsPanel,"DIE (hellish)","t_hell",1,0,5,v=>{custom.TierMult[3]=v;});
            MakeFloat(oddsPanel,"Boss effect","m_boss",1,0,5,v=>custom.BossMult=v);
            MakeFloat(oddsPanel,"Swarm effect","m_swarm",1,0,5,v=>custom.SwarmMult=v);
            MakeFloat(oddsPanel,"Teleport effect","m_tele",1,0,5,v=>custom.TeleMult=v);
            var startPanel=new ConfigPanel(cp,"Level start","cp_start");
            MakeFloat(startPanel,"Boss chance (%)","boss_load_pct",10,0,100,v=>custom.BossLoadPct=v);
            MakeFloat(startPanel,"Swarm chance (%)","swarm_load_pct",25,0,100,v=>custom.SwarmLoadPct=v);
            var ep=new ConfigPanel(cp,"Effects","effects_panel");
            // Each effect gets an on/off toggle with key "fx_" plus its slug, stored in
            // effectEnabled under the effect name. nm is a new local on each pass, so each handler
            // updates its own entry.
            foreach(var e in effects)
            {
                string nm=e.Name;
                var ef=new PluginConfig.API.Fields.BoolField(ep,nm,"fx_"+Slug(nm),true);
                effectEnabled[nm]=ef.value;
                ef.onValueChange+=ev=>effectEnabled[nm]=ev.value;
                // A description note is added only for effects that have an entry in EffectInfo.
                if(EffectInfo.TryGetValue(nm,out string desc))MakeNote(ep,"      "+desc);
            }

            // Fills the title and lines from the current preset, hides empty lines and shows the
            // custom controls only in Custom mode.
            refreshMenu=()=>{
                var info=presets[mode];
                title.text=info.Title;title.textColor=info.Color;
                for(int i=0;i<lines.Length;i++)
                {
                    string v=i<info.Lines.Length?info.Lines[i]:"";
                    lines[i].text=v;lines[i].hidden=v.Length==0;
                }
                bool cust=mode==ChaosMode.Custom;
                foreach(var ui in customUi){ui.hidden=!cust;}
            };
            // mode is assigned first, so every step after it that reads Cfg already sees the new
            // rules. The menu text is refreshed last.
            modeF.onValueChange+=e=>{mode=e.value;StopAll();ResetTimer();SyncRageToMode();refreshMenu();};
            // The first refresh makes the menu match the stored mode before any change happens.
            refreshMenu();
        }

        /// <summary>
        /// Builds the layout fields for one panel and binds them to the given HudElem. The corner,
        /// offsets, size and opacity are copied into the HudElem at load and on every change.
        /// </summary>
        void HudMenu(ConfigPanel panel,string title,string id,HudElem h)
        {
            MakeHeader(panel,title,22);
            var c=new PluginConfig.API.Fields.EnumField<HudCorner>(panel,"Corner",id+"_corner",h.Corner);
            c.SetEnumDisplayName(HudCorner.TopLeft,"Top left");
            c.SetEnumDisplayName(HudCorner.TopCenter,"Top center");
            c.SetEnumDisplayName(HudCorner.TopRight,"Top right");
            c.SetEnumDisplayName(HudCorner.MiddleLeft,"Middle left");
            c.SetEnumDisplayName(HudCorner.MiddleRight,"Middle right");
            c.SetEnumDisplayName(HudCorner.BottomLeft,"Bottom left");
            c.SetEnumDisplayName(HudCorner.BottomCenter,"Bottom center");
            c.SetEnumDisplayName(HudCorner.BottomRight,"Bottom right");
            h.Corner=c.value;c.onValueChange+=e=>h.Corner=e.value;
            MakeFloat(panel,"Sideways distance from the corner",id+"_x",h.X,-1500,1500,v=>h.X=v);
            MakeFloat(panel,"Up/down distance from the corner",id+"_y",h.Y,-1500,1500,v=>h.Y=v);
            MakeFloat(panel,"Size (1 = normal)",id+"_scale",h.Scale,0.5f,2,v=>h.Scale=v);
            // The opacity set here is the el.Opacity every Draw method reads. Its minimum of 0.2
            // keeps a panel faintly visible.
            MakeFloat(panel,"Opacity (1 = solid)",id+"_alpha",h.Opacity,0.2f,1,v=>h.Opacity=v);
        }

        ConfigHeader MakeHeader(ConfigPanel panel,string text,int size)
        {
            // The header is created with 24 and then sized to the size argument.
            ConfigHeader h=new ConfigHeader(panel,text,24);
            h.textSize=size;
            return h;
        }
    }
}
