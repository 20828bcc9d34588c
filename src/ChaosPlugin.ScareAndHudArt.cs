/*
 * Implements chaos-event helpers on the plugin. One lowers the game's pixelization preference
 * while an event runs and restores it afterwards. Another finds a firecracker prefab in the
 * Addressables catalog, spawns it and forces it into the current punch. A third stages a jumpscare
 * that draws an eye through a tape-damage overlay, plays a generated stereo stinger and kills
 * nearby enemies. The eye comes from a loaded game texture or sprite when one is found, otherwise
 * from a procedurally drawn texture, and every source fills the shared scareTex and scareUV pair
 * that DrawScare reads. The HUD half builds label styles, nine-slice panel textures and optional
 * skin PNGs, while Begin and End bracket each element by setting and resetting GUI.matrix.
 */
using BepInEx;
using HarmonyLib;
using System;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;
using UnityEngine.ResourceManagement.ResourceLocations;

namespace V1Boom
{
    public partial class ChaosPlugin : BaseUnityPlugin
    {
        // ===== straight downsample via the game's own pixelization setting =====
        // Set to PixelLow while active, back to the original value on stop.
        void PixelStart()
        {
            var prefs = PrefsObj();
            object v = null;
            // Any failure ends the start with startFailed set: no prefs object, a failed call, or
            // a result that is not an int. pixelOrig is left untouched in that case, so a later
            // PixelStop only acts if an earlier start saved a value.
            if (prefs == null || !TryCall(prefs, "GetInt", out v, "pixelization") || !(v is int))
            {
                Warn("DOWNSCALE: could not read the 'pixelization' setting (PrefsManager "
                     + (prefs != null ? "found" : "NOT found") + ", value " + (v ?? "none") + ").");
                LogMembers(GameType("PrefsManager"), new[] { "pixel", "getint", "setint" }, "PREFS");
                startFailed = true;
                return;
            }
            // The old value is kept before it is overwritten so PixelStop can put it back. A
            // player on 0 goes 0 -> 4 while the event runs, then back to 0.
            pixelOrig = (int)v;
            CallWith(prefs, "SetInt", "pixelization", PixelLow);
            Logger.LogInfo("DOWNSCALE: pixelization " + pixelOrig + " -> " + PixelLow);
        }

        void PixelStop()
        {
            // int.MinValue marks "nothing saved". Since the value is cleared below, a second stop
            // returns here without touching the setting.
            if (pixelOrig == int.MinValue) return;
            var prefs = PrefsObj();
            if (prefs != null) CallWith(prefs, "SetInt", "pixelization", pixelOrig);
            // This is cleared even when prefs could not be found, so the restore is attempted at
            // most once per saved value.
            pixelOrig = int.MinValue;
        }

        // ===== florp: signal firecracker by the game's own prefab =====
        // Its address key is read off the game's catalog (Addressables.ResourceLocators)
        // and loaded via Addressables, which hands back an instantiable prefab.
        // The catalog is queried once and cached.
        string FlorpKey()
        {
            if (!florpScanned)
            {
                // The flag is set before scanning, so a miss is cached too: later calls return
                // null without walking the catalog again.
                florpScanned = true;
                foreach (var loc in Addressables.ResourceLocators)
                {
                    foreach (var k in loc.Keys)
                    {
                        string s = k as string;
                        // Only string keys count. The first one ending in ".prefab" (any case)
                        // that also passes Has with "florp" wins, and all later matches are
                        // ignored.
                        if (s != null && s.EndsWith(".prefab", StringComparison.OrdinalIgnoreCase)
                            && Has(s, "florp"))
                        {
                            florpKey = s;
                            // This break leaves only the inner loop; the check after it stops the
                            // walk over the remaining locators.
                            break;
                        }
                    }
                    if (florpKey != null) break;
                }
                Logger.LogInfo("FLORP KEY: " + (florpKey ?? "NOT FOUND (the event stays off)"));
            }
            return florpKey;
        }

        // The Florp is spawned in front of the player and force-held by the
        // current punch.
        void GiveFlorp()
        {
            string key = FlorpKey();
            // With no key found, the event silently does nothing.
            if (key == null) return;
            // Position, item type and punch are all read inside the callback, so they reflect the
            // moment the prefab is handed over, not the moment GiveFlorp was called.
            WithPrefab(key, prefab =>
            {
                NewMovement nm = NewMovement.Instance;
                if (nm == null) return;
                // The spawn point is 1.2 units ahead along FlatForward and 0.5 units up from the
                // player's position.
                Vector3 at = nm.transform.position + FlatForward() * 1.2f + Vector3.up * 0.5f;
                var go = UnityEngine.Object.Instantiate(prefab, at, Quaternion.identity);
                var ident = GameType("ItemIdentifier");
                // ItemIdentifier and FistControl are looked up by name. If the type, component,
                // fist or its currentPunch is missing, the Florp is still spawned but never held.
                var id = ident != null ? go.GetComponent(ident) : null;
                var fistType = GameType("FistControl");
                var fist = fistType != null ? UnityEngine.Object.FindObjectOfType(fistType) : null;
                object punch = GetMember(fist, "currentPunch");
                if (id != null && punch != null) CallWith(punch, "ForceHold", id);
            });
        }

        // ===== scare and loud jumpscare =====

        // The game's own eye: search the loaded textures, then sprites, named "ISeeYou".
        void FindLoadedEye()
        {
            // FindObjectsOfTypeAll also returns loaded assets that are not in any scene. A texture
            // match beats a sprite match, and the first name that passes Has wins.
            var textures = Resources.FindObjectsOfTypeAll(typeof(Texture2D));
            for (int i = 0; i < textures.Length; i++)
            {
                if (!Has(textures[i].name, EyeName)) continue;
                scareTex = (Texture2D)textures[i];
                // A whole texture uses the full unit UV rect; sprites go through SetSprite to get
                // their sub-rect.
                scareUV = new Rect(0f, 0f, 1f, 1f);
                Logger.LogInfo("Found loaded texture: " + textures[i].name);
                return;
            }
            var sprites = Resources.FindObjectsOfTypeAll(typeof(Sprite));
            for (int i = 0; i < sprites.Length; i++)
            {
                if (!Has(sprites[i].name, EyeName)) continue;
                SetSprite((Sprite)sprites[i]);
                Logger.LogInfo("Found loaded sprite: " + sprites[i].name);
                break;
            }
        }

        // Loads the eye by catalog key: as a texture if the catalog lists one
        // under it, otherwise as a sprite.
        void LoadEyeAsset(string key)
        {
            // Locations are first requested under the key with type Texture2D. Only when at least
            // one comes back is the key loaded as a texture; every other outcome, including a
            // failed lookup, falls to the sprite load. A failed load in either branch leaves
            // scareTex as it was.
            Addressables.LoadResourceLocationsAsync(key, typeof(Texture2D)).Completed += lo =>
            {
                if (lo.Status == AsyncOperationStatus.Succeeded && lo.Result != null && lo.Result.Count > 0)
                {
                    Addressables.LoadAssetAsync<Texture2D>(key).Completed += op =>
                    {
                        if (op.Status != AsyncOperationStatus.Succeeded || op.Result == null) return;
                        scareTex = op.Result;
                        scareUV = new Rect(0f, 0f, 1f, 1f);
                    };
                }
                else Addressables.LoadAssetAsync<Sprite>(key).Completed += op =>
                {
                    if (op.Status == AsyncOperationStatus.Succeeded && op.Result != null)
                        SetSprite(op.Result);
                };
            };
        }

        // The fallback eye: a lens-shaped eye in dark red, a brighter iris
        // and a vertical slit pupil, fading out at the lid edges.
        Texture2D MakeEyeTexture()
        {
            // The texture is 2:1 with no mipmaps; clamp wrapping keeps the transparent rim from
            // bleeding across edges when it is sampled.
            var t = new Texture2D(512, 256, TextureFormat.RGBA32, false);
            t.filterMode = FilterMode.Bilinear;
            t.wrapMode = TextureWrapMode.Clamp;
            var px = new Color[512 * 256];
            const float A = 0.9f; // half vertical opening in this space
            for (int y = 0; y < 256; y++)
            {
                for (int x = 0; x < 512; x++)
                {
                    // X spans -2..2 across the width and Y spans -1..1 across the height, so one
                    // unit is the same number of pixels on both axes.
                    float X = ((x + 0.5f) / 512f * 2f - 1f) * 2f; // -2..2
                    float Y = (y + 0.5f) / 256f * 2f - 1f;        // -1..1
                    // edge is the distance inside the lid curve A*(1 - X²/4), which is 0.9 at the
                    // centre and 0 at X = ±2. At X = 0, Y = 0.5 it gives 0.4; at the tips the lens
                    // closes to a point.
                    float edge = A * (1f - X * X / 4f) - Mathf.Abs(Y);
                    if (edge <= 0f) { px[y * 512 + x] = Color.clear; continue; }
                    // r is the distance from the centre. The white of the eye darkens from 0.30
                    // red outwards, and inside r < 0.62 it is replaced by an iris that lerps from
                    // bright orange-red to deep red.
                    float r = Mathf.Sqrt(X * X + Y * Y);
                    Color c = new Color(0.30f - 0.10f * r, 0.02f, 0.02f);
                    if (r < 0.62f) c = Color.Lerp(new Color(1f, 0.2f, 0.05f), new Color(0.45f, 0f, 0f), r / 0.62f);
                    if (Mathf.Abs(X) < 0.07f && Mathf.Abs(Y) < 0.58f) c = Color.black;
                    // With a factor of 25, alpha reaches 1 once a pixel is 0.04 units inside the
                    // lid. A pixel with edge 0.02 is half transparent, which gives the soft rim.
                    c.a = Mathf.Clamp01(edge * 25f);
                    px[y * 512 + x] = c;
                }
            }
            t.SetPixels(px);
            t.Apply();
            return t;
        }

        // The sound: a noise burst, a detuned low drone, a double thump that
        // speeds up, a growl that falls and then climbs again, and per-side
        // chopped noise on top, soft-clipped and faded out at the end.
        AudioClip MakeScreamClip()
        {
            // 44100 * 34 / 10 is exactly 149940 frames, which is 3.4 s at 44.1 kHz. The array
            // holds two interleaved channels per frame.
            int n = 44100 * 34 / 10;
            float[] s = new float[n * 2];
            // A fixed seed makes every build of the clip produce the same samples.
            System.Random rng = new System.Random(666);
            float a = 0f, b = 0f, c = 0f;
            float beat = 0f, growlPh = 0f;
            // Starting the peak just above zero keeps the gain division finite even if every
            // sample came out silent.
            float e = 0.0001f;
            float nzL = 0f, nzR = 0f;
            float tgtR = 0f;
            float reedL = 0f, reedR = 0f, tgtL = 0f;
            for (int i = 0; i < n; i++)
            {
                float t = i / 44100f;
                // ph is progress through the scare. Mathf.Lerp clamps its t, so every ph-driven
                // ramp holds its end value for any sample past ScareTotal.
                float ph = t / ScareTotal;
                // Analog damage: two wows on the one timebase, so every tone
                // drifts against the rest instead of holding still.
                float wow = 1f + 0.012f * Mathf.Sin(2f * Mathf.PI * 0.9f * t)
                              + 0.004f * Mathf.Sin(2f * Mathf.PI * 6.3f * t);
                float white = (float)(rng.NextDouble() * 2.0 - 1.0);
                // The opening hit is white noise decaying at e^-16t plus a 48 Hz sine decaying at
                // e^-4.5t. By 0.25 s the noise part is down to about 2% of its start.
                float burst = (white * Mathf.Exp(-t * 16f) * 0.9f
                    + Mathf.Sin(2f * Mathf.PI * 48f * t) * Mathf.Exp(-t * 4.5f) * 1.1f);
                // The sustained tone: three detuned low bases under a tremolo,
                // swelling over the clip.
                a += 345.575191f * wow / 44100f;
                b += 366.12122f * wow / 44100f;
                c += 488.70615f * wow / 44100f;
                float trem = 0.75f + 0.25f * Mathf.Sin(2f * Mathf.PI * 5.2f * t);
                // The drone swells linearly from 0.35 to full level across the scare.
                float swell = Mathf.Lerp(0.35f, 1f, ph);
                float tone = (Mathf.Sin(a) + 0.5f * Mathf.Sin(2f * a) + Mathf.Sin(b) + 0.5f * Mathf.Sin(2f * b) + 0.7f * Mathf.Sin(c)) * 0.22f * trem * swell;
                // A double thump, like a heartbeat, that speeds up as the clip goes on.
                beat += 1f / 44100f / Mathf.Lerp(1.15f, 0.55f, ph);
                float bp = beat % 1f;
                // Each cycle has a full thump at its start and a 0.6-level second thump at 0.3 of
                // the cycle. Both decay at 26 per cycle and ring a 52 Hz sine.
                float thump = Mathf.Exp(-bp * 26f) + (bp > 0.3f ? 0.6f * Mathf.Exp(-(bp - 0.3f) * 26f) : 0f);
                float pulse = thump * Mathf.Sin(2f * Mathf.PI * 52f * t) * 0.8f;
                // Per-side noise whose level glides toward a new random target
                // every 4800 samples.
                if (i % 4800 == 0) { tgtL = (float)rng.NextDouble(); tgtL *= tgtL; tgtR = (float)rng.NextDouble(); tgtR *= tgtR; }
                // This is a one-pole glide at 0.0015 per sample, so each level covers about 63% of
                // the way to its target in roughly 667 samples, or 15 ms.
                reedL += (tgtL - reedL) * 0.0015f;
                reedR += (tgtR - reedR) * 0.0015f;
                float whL = (float)(rng.NextDouble() * 2.0 - 1.0);
                float whR = (float)(rng.NextDouble() * 2.0 - 1.0);
                // nz is a low-passed copy of the white noise, so white minus nz keeps only the
                // hiss above it.
                nzL += 0.25f * (whL - nzL);
                nzR += 0.25f * (whR - nzR);
                // The chopped noise is muted until 0.3 s and reaches full level at 1.1 s.
                float chop = Mathf.Clamp01((t - 0.3f) / 0.8f);
                float reedVL = (whL - nzL) * reedL * chop * 0.9f;
                float reedVR = (whR - nzR) * reedR * chop * 0.9f;
                // Growl: falls over the first 0.45 s, then climbs again from
                // 1 s on, with a 7 Hz wobble in its pitch.
                float growlFall = Mathf.Lerp(2300f, 650f, Mathf.Clamp01(t / 0.45f));
                // env is nonzero only before 0.45 s, and the phase step below picks the falling
                // pitch while it lasts. Between 0.45 and 1 s the pitch sits at 480 Hz, but revival
                // is still 0, so the growl is silent until it returns.
                float env = t < 0.45f ? Mathf.Exp(-t * 3f) : 0f;
                float growlRise = Mathf.Lerp(480f, 2600f, Mathf.Pow(Mathf.Clamp01((t - 1f) / 2.4f), 1.6f));
                float revival = Mathf.Clamp01((t - 1f) / 1.4f) * 0.55f;
                float rate = 1f + 0.03f * Mathf.Sin(2f * Mathf.PI * 7f * t);
                growlPh += 2f * Mathf.PI * (env > 0f ? growlFall : growlRise) * rate * wow / 44100f;
                // Driving tanh with 2.5 times a sine squares the wave off into a buzz without
                // letting it exceed ±1.
                float gr = (float)System.Math.Tanh(2.5f * Mathf.Sin(growlPh)) * (env * 0.7f + revival * 0.35f);
                // Fade out over the last 0.5 s.
                float fade = Mathf.Clamp01((ScareTotal - t) / 0.5f);
                float core = burst + tone + pulse + gr;
                // The chopped noise enters at 0.9 on top of its own 0.9 factor, and tanh
                // soft-clips each side's mix into ±1 before the fade.
                float yL = (float)System.Math.Tanh((core + reedVL * 0.9f) * 1.1f) * fade;
                float yR = (float)System.Math.Tanh((core + reedVR * 0.9f) * 1.1f) * fade;
                s[2 * i] = yL;
                s[2 * i + 1] = yR;
                // e ends up as the largest absolute sample across both channels.
                e = Mathf.Max(e, Mathf.Max(Mathf.Abs(yL), Mathf.Abs(yR)));
            }
            // Normalize to a 0.92 peak.
            float gain = 0.92f / e;
            // For example, a peak of 0.8 gives a gain of 1.15, so the loudest sample lands at
            // 0.92.
            for (int i = 0; i < s.Length; i++) s[i] *= gain;
            // The clip is created non-streamed, and SetData at offset 0 writes all interleaved
            // frames at once.
            var clip = AudioClip.Create("v1chaos_eye", n, 2, 44100, false);
            clip.SetData(s, 0);
            return clip;
        }

        void TriggerScare()
        {
            // scareLeft counts down elsewhere; DrawScare derives both elapsed time and its fades
            // from it.
            scareLeft = ScareTotal;
            scareTick = 0f;
            // Pick up whatever the game loaded for the eye (checked at
            // runtime) and otherwise draw the code fallback.
            if (scareTex == null && !eyeSearched)
            {
                // The flag makes the FindObjectsOfTypeAll scan run only once, even when it finds
                // nothing. A texture that arrives later through LoadEyeAsset is still used,
                // because DrawScare reads scareTex on every repaint.
                eyeSearched = true;
                FindLoadedEye();
            }
            Logger.LogInfo("Scare picture: " + (scareTex != null
                ? "game texture '" + scareTex.name + "' " + scareTex.width + "x" + scareTex.height
                : "code-drawn eye"));
            // The stinger does not depend on the picture.
            PlayScare();
            // the eye kills every enemy within 120 units
            Vector3 eye = NewMovement.Instance.transform.position;
            // Squared distances are compared to avoid a square root, so 120 units becomes 14400.
            float r = EyeKillRadius * EyeKillRadius;
            int killed = 0;
            foreach (var ei in UnityEngine.Object.FindObjectsOfType<EnemyIdentifier>())
            {
                if (ei == null || ei.dead) continue;
                if ((ei.transform.position - eye).sqrMagnitude > r) continue;
                // An enemy whose InstaKill call is not reported as done gets a Boom at its
                // position instead. It is counted either way.
                if (!TryInvoke(ei, "InstaKill")) Boom(ei.transform.position);
                killed++;
            }
            Logger.LogInfo("The eye killed " + killed + " enemies.");
        }

        // The stinger: our own clip, built once.
        void PlayScare()
        {
            // The clip is generated on the first scare and cached in scream for every later one.
            if (scream == null) scream = MakeScreamClip();
            PlayClip2D(scream, EyeVolume);
        }

        // New static and new strip offsets for the tape look.
        void RerollTape()
        {
            EnsureTapeTextures();
            for (int i = 0; i < noisePix.Length; i++)
            {
                // Random.Range with ints excludes its upper bound, so the grey levels run from 0
                // to 255, all fully opaque.
                byte g = (byte)UnityEngine.Random.Range(0, 256);
                noisePix[i] = new Color32(g, g, g, 255);
            }
            noiseTex.SetPixels32(noisePix);
            // Passing false skips rebuilding mip levels the texture was created without.
            noiseTex.Apply(false);

            // Tracking: most strips hold nearly still and a few take a
            // decisive slip.
            for (int i = 0; i < Strips; i++)
                stripOff[i] = UnityEngine.Random.value < 0.2f
                    ? UnityEngine.Random.Range(-0.06f, 0.06f)
                    : UnityEngine.Random.Range(-0.005f, 0.005f);
        }

        void EnsureTapeTextures()
        {
            // Both textures are created together, so the noise texture alone serves as the flag
            // for the pair.
            if (noiseTex != null) return;
            // The low resolution with point filtering makes each noise pixel a blocky cell once it
            // is stretched to the screen.
            noiseTex = new Texture2D(192, 108, TextureFormat.RGBA32, false);
            noiseTex.filterMode = FilterMode.Point;
            noiseTex.wrapMode = TextureWrapMode.Clamp;
            noisePix = new Color32[192 * 108];
            // scanlines: one dark row in every four
            scanTex = new Texture2D(1, 4, TextureFormat.RGBA32, false);
            scanTex.filterMode = FilterMode.Point;
            scanTex.wrapMode = TextureWrapMode.Repeat;
            // The strip is four texels tall with one half-black texel. Repeat wrapping lets
            // DrawScare tile it down the whole screen.
            scanTex.SetPixels(new[] { new Color(0f, 0f, 0f, 0.5f), Color.clear, Color.clear, Color.clear });
            scanTex.Apply();
        }

        // Source rect trimmed to the screen's aspect, so the art keeps its
        // proportions at any resolution instead of being stretched.
        static Rect CoverUV(Texture2D tex, Rect uv)
        {
            // src is the aspect of the UV region in texels; Max(1, ...) keeps the division finite
            // for an empty region.
            float src = (uv.width * tex.width) / Mathf.Max(1f, uv.height * tex.height);
            float dst = (float)Screen.width / Screen.height;
            Rect r = uv;
            if (src > dst)
            {
                // For a wider source the width is cropped about the centre. The 512x256 fallback
                // eye on a 16:9 screen gives src 2 and dst about 1.778, so w is 0.889 and x is
                // 0.056.
                float w = uv.width * dst / src;
                r.x = uv.x + (uv.width - w) * 0.5f;
                r.width = w;
            }
            else
            {
                float h = uv.height * src / dst;
                r.y = uv.y + (uv.height - h) * 0.5f;
                r.height = h;
            }
            return r;
        }

        static Rect ZoomUV(Rect r, float z)
        {
            // Dividing by z shrinks the region about its centre; z = 1.1 keeps about 91% of each
            // side, which reads as zooming in.
            float w = r.width / z, h = r.height / z;
            return new Rect(r.x + (r.width - w) * 0.5f, r.y + (r.height - h) * 0.5f, w, h);
        }

        // The scare as a bad tape: the eye fades in over 40 ms and out over
        // the last 0.6 s, with colour fringes, sliced strips that slip, a
        // rolling band of static, full-screen static and scanlines on top.
        void DrawScare()
        {
            // IMGUI calls arrive for layout and input events too. Drawing only on Repaint keeps
            // the random static offset to one roll per drawn frame.
            if (Event.current.type != EventType.Repaint) return;
            EnsureTapeTextures();
            float elapsed = ScareTotal - scareLeft;
            // The fade-in and fade-out multiply. Twenty milliseconds in, alpha is 0.5; with 0.3 s
            // left, it is again 0.5.
            float alpha = Mathf.Min(1f, elapsed / 0.04f) * Mathf.Clamp01(scareLeft / 0.6f);
            float W = Screen.width, H = Screen.height;
            Rect full = new Rect(0f, 0f, W, H);

            // Black backdrop under the picture, so transparent parts of the
            // art show black.
            GUI.color = new Color(0f, 0f, 0f, alpha);
            GUI.DrawTexture(full, Texture2D.whiteTexture);
            Texture2D eye = scareTex;
            Rect uv = scareUV;
            if (eye == null)
            {
                if (eyeTex == null) eyeTex = MakeEyeTexture();
                eye = eyeTex;
                uv = new Rect(0f, 0f, 1f, 1f);
            }
            // Slow push-in over the scare.
            Rect view = ZoomUV(CoverUV(eye, uv), 1f + 0.1f * (elapsed / ScareTotal));
            // A red copy shifted left and a blue copy shifted right by 1.2% of the width form the
            // colour fringes, about 23 px at 1920 wide.
            float shift = 0.012f * W;
            GUI.color = new Color(1f, 0.25f, 0.25f, 0.45f * alpha);
            GUI.DrawTextureWithTexCoords(new Rect(-shift, 0f, W, H), eye, view, true);
            GUI.color = new Color(0.25f, 0.4f, 1f, 0.45f * alpha);
            GUI.DrawTextureWithTexCoords(new Rect(shift, 0f, W, H), eye, view, true);

            // Tracking: the picture in strips, each with its own slip, and a
            // band rolling down the screen that shakes the strips it crosses.
            float band = Mathf.Repeat(Time.unscaledTime * 0.32f, 1.3f) - 0.15f;
            GUI.color = new Color(1f, 1f, 1f, alpha);
            for (int i = 0; i < Strips; i++)
            {
                float lo = i / (float)Strips, hi = (i + 1) / (float)Strips;
                float off = stripOff[i];
                // A strip shakes only while its span overlaps the band.
                if (hi > band && lo < band + 0.12f)
                    off += 0.05f * Mathf.Sin(Time.unscaledTime * 31f + i);
                // The extra pixel of height covers seams left by rounding between neighbouring
                // strips.
                Rect dst = new Rect(off * W, lo * H, W, (hi - lo) * H + 1f);
                // strip i is that same slice of the art itself
                Rect src = new Rect(view.x, view.y + view.height * (1f - hi), view.width, view.height * (hi - lo));
                GUI.DrawTextureWithTexCoords(dst, eye, src, true);
            }

            // whole-screen static
            GUI.color = new Color(1f, 1f, 1f, 0.3f * alpha);
            GUI.DrawTexture(full, noiseTex, ScaleMode.StretchToFill, true);
            // a stronger strip of static over the band
            float bandLo = Mathf.Clamp01(band), bandHi = Mathf.Clamp01(band + 0.12f);
            // The band strip is skipped once less than a pixel of it remains on screen.
            if ((bandHi - bandLo) * H > 1f)
            {
                GUI.color = new Color(1f, 1f, 1f, 0.5f * alpha);
                GUI.DrawTextureWithTexCoords(
                    new Rect(0f, bandLo * H, W, (bandHi - bandLo) * H), noiseTex,
                    new Rect(0f, UnityEngine.Random.value * 0.8f, 1f, 0.2f), true);
            }
            GUI.color = new Color(1f, 1f, 1f, alpha);
            // A UV height of H/4 repeats the four-texel strip once per four screen rows.
            GUI.DrawTextureWithTexCoords(full, scanTex, new Rect(0f, 0f, 1f, H / 4f), true);
            // Reset so later IMGUI drawing is not tinted or faded.
            GUI.color = Color.white;
        }

        void SetSprite(Sprite sp)
        {
            Texture2D t = sp.texture;
            Rect r = sp.textureRect;
            scareTex = t;
            // The sprite's pixel rect becomes normalized UV for atlas sprites. A 256x128 rect at
            // (256, 0) in a 512x512 texture gives (0.5, 0, 0.5, 0.25).
            scareUV = new Rect(r.x / t.width, r.y / t.height, r.width / t.width, r.height / t.height);
        }

        // ===== message banners =====
        static Color TierColor(int tier)
        {
            // Out-of-range tiers take the end colours, so TierColors needs at least four entries.
            return TierColors[Mathf.Clamp(tier, 0, 3)];
        }

        void Show(string text, float seconds)
        {
            // Banners without an explicit colour use a warm red.
            Show(text, seconds, new Color(1f, 0.25f, 0.2f));
        }

        void Show(string text, float seconds, Color color)
        {
            // A new banner replaces whatever is showing; only the latest one is kept.
            banner = text;
            bannerLeft = seconds;
            bannerColor = color;
        }

        // ===== HUD art =====
        // Looks for the game's VCR font a few times; force lists every loaded
        // font and searches again.
        void FindFont(bool force)
        {
            // Without force, the search stops once a font is found or after five tries. Force
            // always rescans and logs every loaded font name.
            if (gameFont != null && !force) return;
            if (!force && fontTries >= 5) return;
            fontTries++;
            Font found = null;
            foreach (var f in Resources.FindObjectsOfTypeAll(typeof(Font)))
            {
                if (force) Logger.LogInfo("FONT: " + f.name);
                // The first font whose name passes Has with "vcr" is taken; later matches are only
                // logged.
                if (found == null && Has(f.name, "vcr")) found = (Font)f;
            }
            if (found != null)
            {
                gameFont = found;
                // Styles built before the font appeared are switched over here.
                foreach (var st in allStyles) st.font = gameFont;
                Logger.LogInfo("HUD font: " + found.name);
            }
            else if (force || fontTries >= 5)
            {
                Logger.LogInfo("HUD font: no VCR font found, using the default (press F7 to list all fonts)");
            }
        }

        // Optional HUD art from the V1ChaosSkin folder beside the plugin; a
        // missing file leaves that box drawn in code.
        void LoadSkins()
        {
            skinTime = LoadSkin("time.png");
            skinRage = LoadSkin("rage.png");
            skinEvents = LoadSkin("events.png");
            skinTrial = LoadSkin("trial.png");
        }

        Texture2D LoadSkin(string file)
        {
            try
            {
                // Info.Location is the plugin's own file, so the skin folder sits beside the
                // plugin.
                string folder = Path.GetDirectoryName(Info.Location);
                string path = Path.Combine(Path.Combine(folder, "V1ChaosSkin"), file);
                if (!File.Exists(path)) return null;
                // The 2x2 size is a placeholder; LoadImage replaces it with the image's own size.
                var tex = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                tex.filterMode = FilterMode.Point;
                if (!ImageConversion.LoadImage(tex, File.ReadAllBytes(path))) return null;
                Logger.LogInfo("Loaded custom HUD art: " + file);
                return tex;
            }
            catch (Exception e)
            {
                // Any error only costs that one box its art; the box falls back to the code-drawn
                // panel.
                Warn("Could not load HUD art " + file + ": " + e.Message);
                return null;
            }
        }

        GUIStyle MakeStyle(int size, TextAnchor anchor)
        {
            // Overflow clipping with no wrap lets long text run past its rect instead of being cut
            // off or broken onto new lines.
            var st = new GUIStyle(GUI.skin.label) { fontSize = size, fontStyle = FontStyle.Bold, alignment = anchor, wordWrap = false, clipping = TextClipping.Overflow };
            if (gameFont != null) st.font = gameFont;
            allStyles.Add(st); // FindFont swaps the VCR face in once it shows up
            return st;
        }

        // A 32 px square with its four corners cut. edgeOnly keeps a 2 px
        // border only.
        static Texture2D MakePanelTexture(bool edgeOnly)
        {
            var t = new Texture2D(32, 32, TextureFormat.RGBA32, false);
            t.filterMode = FilterMode.Point;
            t.wrapMode = TextureWrapMode.Clamp;
            var px = new Color[32 * 32];
            for (int y = 0; y < 32; y++) for (int x = 0; x < 32; x++)
            {
                int d1 = x, d2 = 31 - x, d3 = y, d4 = 31 - y;
                // A pixel is cut when its two distances to any one corner sum to less than 10,
                // giving 45-degree corners. (0, 9) is cut; (0, 10) is kept.
                bool notCut = d1 + d3 >= 10 && d2 + d3 >= 10 && d1 + d4 >= 10 && d2 + d4 >= 10;
                if (!notCut) { px[y * 32 + x] = Color.clear; continue; }
                // Border pixels are those within 2 px of a side, or with a corner distance sum of
                // 10 or 11, so the outline follows the cut corners too.
                bool edge = Mathf.Min(Mathf.Min(d1, d2), Mathf.Min(d3, d4)) < 2 || d1 + d3 < 12 || d2 + d3 < 12 || d1 + d4 < 12 || d2 + d4 < 12;
                px[y * 32 + x] = edgeOnly ? (edge ? Color.white : Color.clear) : Color.white;
            }
            t.SetPixels(px);
            t.Apply();
            return t;
        }

        void EnsureHud()
        {
            // stTitle stands in for the whole set. Because GUI.skin is read, this must run inside
            // an OnGUI call.
            if (stTitle != null) return;
            stTitle = MakeStyle(24, TextAnchor.MiddleLeft);
            stBody = MakeStyle(17, TextAnchor.MiddleLeft);
            stSmall = MakeStyle(13, TextAnchor.MiddleLeft);
            stSmallR = MakeStyle(13, TextAnchor.MiddleRight);
            stRight = MakeStyle(17, TextAnchor.MiddleRight);
            stLevel = MakeStyle(34, TextAnchor.MiddleRight);
            stBig = MakeStyle(44, TextAnchor.MiddleCenter);
            panelFill = MakePanelTexture(false);
            panelEdge = MakePanelTexture(true);
        }

        static void Fill(Rect r, Color c, float a)
        {
            // a scales only the colour's alpha, so a caller can fade a box without changing its
            // hue.
            GUI.color = new Color(c.r, c.g, c.b, c.a * a);
            GUI.DrawTexture(r, Texture2D.whiteTexture);
        }

        // Text with a dark drop shadow.
        static void Label(Rect r, string text, GUIStyle st, Color c, float a)
        {
            // The style is changed in place, so it keeps colour c for any later use. The shadow
            // sits 2 px down-right at 80% of the fade.
            st.normal.textColor = new Color(0f, 0f, 0f, 0.8f * a);
            GUI.Label(new Rect(r.x + 2f, r.y + 2f, r.width, r.height), text, st);
            st.normal.textColor = new Color(c.r, c.g, c.b, c.a * a);
            GUI.Label(r, text, st);
        }

        // Nine-slice draw: the corners keep their size, the edges and the
        // middle stretch.
        static void DrawPanel(Rect r, Texture2D tex, float corner)
        {
            // The corner size is capped at half the rect, so corners never overlap. A 100x20 rect
            // with corner 12 uses 10.
            float c = Mathf.Min(corner, r.width * 0.5f, r.height * 0.5f);
            // The corner in texels equals its size in pixels, so a 32-pixel panel texture keeps
            // its cut corners one texel per pixel.
            float cu = c / tex.width, cv = c / tex.height;
            float[] xs = { r.x, r.x + c, r.xMax - c, r.xMax };
            float[] ys = { r.y, r.y + c, r.yMax - c, r.yMax };
            float[] us = { 0f, cu, 1f - cu, 1f };
            // v runs from 1 to 0 because GUI rows go downwards while texture rows go upwards.
            float[] vs = { 1f, 1f - cv, cv, 0f };
            for (int row = 0; row < 3; row++) for (int col = 0; col < 3; col++)
            {
                var dst = new Rect(xs[col], ys[row], xs[col + 1] - xs[col], ys[row + 1] - ys[row]);
                var src = new Rect(us[col], vs[row + 1], us[col + 1] - us[col], vs[row] - vs[row + 1]);
                GUI.DrawTextureWithTexCoords(dst, tex, src, true);
            }
        }

        // A box: the V1ChaosSkin art if present, else a dark fill with an
        // accent edge.
        void DrawBox(Rect r, Texture2D skin, Color accent, float a)
        {
            if (skin != null)
            {
                GUI.color = new Color(1f, 1f, 1f, a);
                DrawPanel(r, skin, 12f);
            }
            else
            {
                // The fill uses Ink, and the border drawn over it uses the accent colour at full
                // strength times a.
                GUI.color = new Color(Ink.r, Ink.g, Ink.b, Ink.a * a);
                DrawPanel(r, panelFill, 12f);
                GUI.color = new Color(accent.r, accent.g, accent.b, a);
                DrawPanel(r, panelEdge, 12f);
            }
        }

        // Where an element's own box starts, in screen pixels, from its anchor
        // and distance from that edge or middle.
        static Vector2 AnchorPos(HudElem h, float w, float hh)
        {
            // X and Y are measured inwards from the anchored edge: subtracted on right and bottom,
            // added for centred axes. For TopRight with a 1920-wide screen, w 200, scale 1.5 and X
            // 20, x is 1600.
            float bw = w * h.Scale, bh = hh * h.Scale;
            float sw = Screen.width, sh = Screen.height, x, y;
            switch (h.Corner)
            {
                case HudCorner.TopLeft: x = h.X; y = h.Y; break;
                case HudCorner.TopCenter: x = (sw - bw) * 0.5f + h.X; y = h.Y; break;
                case HudCorner.TopRight: x = sw - bw - h.X; y = h.Y; break;
                case HudCorner.MiddleLeft: x = h.X; y = (sh - bh) * 0.5f + h.Y; break;
                case HudCorner.MiddleRight: x = sw - bw - h.X; y = (sh - bh) * 0.5f + h.Y; break;
                case HudCorner.BottomLeft: x = h.X; y = sh - bh - h.Y; break;
                case HudCorner.BottomCenter: x = (sw - bw) * 0.5f + h.X; y = sh - bh - h.Y; break;
                // BottomRight, and any other corner value, anchors to the bottom-right.
                default: x = sw - bw - h.X; y = sh - bh - h.Y; break;
            }
            return new Vector2(x, y);
        }

        // An element's contents are laid out in its own small pixel space from
        // 0, 0 while this scales that space up in place.
        static void Begin(HudElem h, float w, float hh)
        {
            Vector2 p = AnchorPos(h, w, hh);
            // Scaling about the box origin makes local (0, 0) to (w, hh) fill exactly the box
            // AnchorPos placed.
            GUI.matrix = Matrix4x4.TRS(new Vector3(p.x, p.y, 0f), Quaternion.identity, new Vector3(h.Scale, h.Scale, 1f));
        }

        static void End()
        {
            // Each Begin needs this End, or every later IMGUI draw stays moved and scaled.
            GUI.matrix = Matrix4x4.identity;
        }
    }
}
