/*
 * Declares the chaos-mode, HUD-corner and trial enums, and a full-screen grey tint drawn through
 * IMGUI whose opacity eases toward 0.55 while On is set and back to zero otherwise, using unscaled
 * time so the fade still runs while game time is frozen.
 */
using System; using System.Collections; using System.Collections.Generic; using System.Linq; using System.Reflection; using UnityEngine; using UnityEngine.SceneManagement; using HarmonyLib; using BepInEx; using PluginConfig.API; using PluginConfig.API.Decorators; using PluginConfig.API.Fields;

namespace V1Boom
{
    public enum ChaosMode { Basic, Normal, Hard, Chaos, Custom }
    public enum HudCorner { TopLeft, TopCenter, TopRight, MiddleLeft, MiddleRight, BottomLeft, BottomCenter, BottomRight }

    public partial class ChaosPlugin : BaseUnityPlugin
    {
        enum TrialKind { Kills = 0, NoDamage = 1, Airtime = 2, ClearRoom = 3, AirKills = 4, StyleSprint = 5, SlideKills = 6, WeaponKills = 7 }
    }
    public class ZaOverlay : MonoBehaviour
    {
        public bool On; float a; Texture2D tex;
        void OnGUI()
        {
            // Only Repaint events step the fade, so it advances once per frame; at 1.5 per second,
            // 0 to .55 takes about 0.37 s.
            if (Event.current.type != EventType.Repaint) return; a = Mathf.MoveTowards(a, On ? .55f : 0f, Time.unscaledDeltaTime * 1.5f);
            // The 1x1 texture is built once, on the first visible frame.
            if (a <= .001f) return; if (tex == null) { tex = new Texture2D(1, 1); tex.SetPixel(0, 0, new Color(.2f, .2f, .22f, 1)); tex.Apply(); }
            // The previous GUI.color is restored so later IMGUI drawing isn't tinted.
            GUI.depth = 10; Color o = GUI.color; GUI.color = new Color(1, 1, 1, a); GUI.DrawTexture(new Rect(0, 0, Screen.width, Screen.height), tex); GUI.color = o;
        }
    }
}
