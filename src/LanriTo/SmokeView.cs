/*
 * The shared picture pass: one march through every window in a list at once, near to far, into
 * the picture and its depth, with the far picture, the sun's shade, the glows and the sea foam. The
 * fields are the march's knobs, copied from Tune each frame. NoiseAhead makes the detail noise on
 * the processor once, before the first picture needs it.
 */
using System.Collections.Generic;
using System.Diagnostics;
using UnityEngine;

namespace LanriTo
{
    public sealed class SmokeView
    {
        const int NoiseSize = 64;
        static Texture2D noise;
        /// <summary>
        /// How the noise was last made, for the log.
        /// </summary>
        public static string LastNoise = "no noise yet";

        readonly Kernels kernels;
        readonly List<Kernel> used = new List<Kernel>();

        // the march's knobs
        public float Detail = 1f, Bumps, Veil, VeilCut, Halo, Fade, Face, LumpSkip, SkinK, Warp, Crease, WarpScale, Frames, SoftGive,
                     Ragged, RagLen = 1f, SameDeep, SameBand, ChainTie, TopFade, Skip, Thin, PixK, LodK, Budget, GlowStep, GlowKeep,
                     GlowSub, GlowNear, GlowFine, GlowEdges, StepK = 1f, Deep, ThinStep, ThinMost, BlockMost, LumpDeep, StopT, LinK,
                     Split, Tiny;
        public int GlowMost;
        public bool Blocks, SunChain, ClearFade, Jitter;
        // the sea foam under the smoke
        public bool FoamOn;
        public Vector3d FoamWorld;
        public Vector3 FoamUp;
        public float FoamWide, FoamCover, FoamWhite, FoamGaps, FoamPatch, FoamSeed;

        public SmokeView(Kernels k)
        {
            kernels = k;
            NoiseAhead();
        }

        /// <summary>
        /// Makes the tiling detail noise once: a value noise of four octaves on a 64 by 64 lattice
        /// that wraps at its edges.
        /// </summary>
        public static void NoiseAhead()
        {
            if (noise != null) return;
            var sw = Stopwatch.StartNew();
            noise = new Texture2D(NoiseSize, NoiseSize, TextureFormat.RGBAFloat, false, true);
            noise.wrapMode = TextureWrapMode.Repeat;
            for (int y = 0; y < NoiseSize; y++)
                for (int x = 0; x < NoiseSize; x++)
                {
                    float v = 0f, amp = 0.5f;
                    for (int o = 0, cells = 4; o < 4; o++, cells *= 2, amp *= 0.5f)
                        v += amp * Value(x * cells / (float)NoiseSize, y * cells / (float)NoiseSize, cells, o);
                    noise.SetPixel(x, y, new Color(v, v, v, 1f));
                }
            noise.Apply();
            LastNoise = "noise of " + NoiseSize + "x" + NoiseSize + " made in " + sw.Elapsed.TotalMilliseconds.ToString("F1") + " ms";
        }

        // Smoothly blended lattice values, wrapping every cells.
        static float Value(float x, float y, int cells, int seed)
        {
            int x0 = Mathf.FloorToInt(x), y0 = Mathf.FloorToInt(y);
            float fx = x - x0, fy = y - y0;
            fx = fx * fx * (3f - 2f * fx); fy = fy * fy * (3f - 2f * fy);
            float a = Hash(x0 % cells, y0 % cells, seed), b = Hash((x0 + 1) % cells, y0 % cells, seed);
            float c = Hash(x0 % cells, (y0 + 1) % cells, seed), d = Hash((x0 + 1) % cells, (y0 + 1) % cells, seed);
            return Mathf.Lerp(Mathf.Lerp(a, b, fx), Mathf.Lerp(c, d, fx), fy);
        }

        static float Hash(int x, int y, int seed)
        {
            uint h = (uint)(x * 374761393 + y * 668265263 + seed * 982451653);
            h = (h ^ (h >> 13)) * 1274126177u;
            return ((h ^ (h >> 16)) & 0xffffff) / 16777215f;
        }

        Kernel Get(string name)
        {
            var k = kernels.Get(name);
            used.Add(k);
            return k;
        }

        // The windows' boxes and lights, nearest first, bound for one pass.
        void Bind(Kernel k, Camera cam, List<Window> wins, Texture depth)
        {
            Transform view = cam.transform;
            k.Flat("uDepth", depth).Flat("uNoise", noise).I("uNumWin", Mathf.Min(wins.Count, 7))
             .V("uZ", new Vector4(1f, cam.nearClipPlane, cam.farClipPlane, SystemInfo.usesReversedZBuffer ? 1f : 0f))
             .F("uTan", Mathf.Tan(0.5f * cam.fieldOfView * Mathf.Deg2Rad));
            for (int i = 0; i < wins.Count && i < 7; i++)
            {
                Window w = wins[i];
                k.Tex("uSmoke" + i, w.Sim.Smoke)
                 .V("uEye" + i, w.ToWin((Vector3d)view.position) / w.Sim.H)
                 .V("uRight" + i, w.DirToWin(view.right)).V("uUp" + i, w.DirToWin(view.up)).V("uFwd" + i, w.DirToWin(view.forward))
                 .F("uFade" + i, w.Light.Fade * w.Presence);
            }
        }

        /// <summary>
        /// How much sun reaches each pixel's smoke, one march over all the windows, into shade.
        /// </summary>
        public void Shade(RenderTexture shade, Camera cam, List<Window> wins, Texture depth, Window sun)
        {
            var k = Get("shade");
            Bind(k, cam, wins, depth);
            k.V("uSun", sun.Light.SunDir).RunFlat(shade);
            kernels.Give(used);
        }

        /// <summary>
        /// The march over wins into pic and deep: with flames, the far picture and its depth under
        /// it, the glows, the windows to leave to finer ones, the sun's shade (shadeMode 1 near, 2
        /// far), the trails' half of far at tubeOff.
        /// </summary>
        public void Draw(RenderTexture pic, RenderTexture deep, Camera cam, List<Window> wins, Texture depth, bool flames,
                         RenderTexture far, List<Glow> glows, List<Window> leave, bool cores, RenderTexture shade, int shadeMode,
                         RenderTexture farDeep, bool twoOut, List<Window> farWins, int tubeOff, bool alone, bool tubes)
        {
            if (wins == null || wins.Count == 0) return;
            string name = far != null ? "view_nof_release" : "view_nwin" + Mathf.Min(wins.Count, 7) + (alone ? "_alone" : "") + "_release";
            var k = Get(kernels.Has(name) ? name : "view");
            Bind(k, cam, wins, depth);
            k.I("uFlames", flames ? 1 : 0).I("uCores", cores ? 1 : 0).I("uShadeMode", shadeMode).I("uTubeOff", tubeOff)
             .I("uTubes", tubes ? 1 : 0).F("uDetail", Detail).F("uStepK", StepK).F("uStopT", StopT).F("uPixK", PixK).F("uLodK", LodK)
             .F("uBudget", Budget).I("uJitter", Jitter ? 1 : 0).I("uBlocks", Blocks ? 1 : 0).F("uThin", Thin);
            if (far != null) k.Flat("uFar", far);
            if (farDeep != null) k.Flat("uFarDeep", farDeep);
            if (shade != null) k.Flat("uShade", shade);
            int left = 0;
            if (leave != null) foreach (Window w in leave) if (wins.Contains(w)) left |= 1 << wins.IndexOf(w);
            k.I("uLeave", left);
            int g = glows == null ? 0 : Mathf.Min(glows.Count, GlowMost > 0 ? GlowMost : 48);
            k.I("uGlows", g);
            for (int i = 0; i < g; i++)
            {
                Glow gl = glows[i];
                Vector3 at = (Vector3)(gl.World - (Vector3d)cam.transform.position);
                k.V("uGlowA" + i, new Vector4(at.x, at.y, at.z, gl.R)).V("uGlowB" + i, new Vector4(gl.Tail.x, gl.Tail.y, gl.Tail.z, gl.T))
                 .V("uGlowC" + i, new Vector4(gl.Opacity, gl.Seed, gl.Speed, 0f));
            }
            if (FoamOn)
            {
                Vector3 at = (Vector3)(FoamWorld - (Vector3d)cam.transform.position);
                k.V("uFoamAt", new Vector4(at.x, at.y, at.z, FoamWide)).V("uFoamUp", FoamUp)
                 .V("uFoam", new Vector4(FoamCover, FoamWhite, FoamGaps, FoamPatch)).F("uFoamSeed", FoamSeed);
            }
            if (twoOut) k.RunFlat(pic, deep);
            else k.RunFlat(pic);
            kernels.Give(used);
        }

        public void Release()
        {
            kernels.Give(used);
        }
    }
}
