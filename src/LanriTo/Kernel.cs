/*
 * Wraps one shader's material for a chain of uniform setters followed by a draw into atlases or
 * render textures. Each setter caches the property id, may jitter the value and sets it on the
 * material. It also compares the value with Fixed when that is present, and records it for the
 * watch when Watch is on and the kernel is Watched. The Run methods bind the outputs and draw a
 * three-vertex triangle Repeat times. WatchDrawn compares what was recorded since its last call
 * with what was seen before. JitterMask, GroupOf, Watch, WatchDraw, SetAside and the counters are
 * static and shared by all kernels.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using UnityEngine;
using UnityEngine.Rendering;
using Object = UnityEngine.Object;

namespace LanriTo {
    // A shader wrapped for setting uniforms by name and drawing a full-screen pass into atlases. Names pass through PropertyToID once each and
    // the ids are cached.
    public sealed class Kernel {
        public readonly Material Mat;
        public readonly string Name;

        // Values the uniforms are expected to hold; the first one set otherwise is recorded in SetAside and logged once.
        public Dictionary<int, Vector4> Fixed;
        /// <summary>
        /// Once set, Held returns at once on every kernel, so only the first mismatch is logged
        /// until SetAside is set back to null.
        /// </summary>
        public static string SetAside;

        // Which groups of uniforms are jittered; GroupOf names the group of a uniform.
        public static int JitterMask;
        public static Func<string, int> GroupOf;
        public bool Watched;

        // While Watch is on, every value set on a kernel marked Watched is recorded and its changes are reported.
        public static bool Watch;
        /// <summary>
        /// Only its low three bits enter the record key, so draws 0 to 7 are kept apart and draw 8
        /// shares the records of draw 0.
        /// </summary>
        public static int WatchDraw;        // which draw of the current run a kernel's settings are recorded against
        private Dictionary<long, Seen> seen;
        /// <summary>
        /// watchFrom starts the 20-second reporting window and watchDraws counts the WatchDrawn
        /// calls within it.
        /// </summary>
        private float watchFrom;
        private int watchDraws;

        // The full-screen draws made, and how many times each pass is drawn.
        public static int Runs;
        public static int Repeat = 1;

        /// <summary>
        /// Property ids for one atlas texture name: the texture, its _dim_f shape and _wrap_f edge
        /// mode, and five mip levels named name_m1 to name_m5, each with its own shape.
        /// </summary>
        sealed class TexIds {
            public int Tex, Dim, Wrap;
            public int[] MipTex = new int[5], MipDim = new int[5];
            public string[] MipName = new string[5];
        }

        /// <summary>
        /// V and T are the accepted value and texture, and Now and NowT the latest set. Since is
        /// when V began to hold, Changes counts changes in the current window, and Logged caps the
        /// per-change logs at six.
        /// </summary>
        sealed class Seen {
            public string Name;
            public Vector4 V, Now;
            public Texture T, NowT;
            public bool Pending;
            public float Since;
            public int Changes, Logged;
        }

        // The raw bits behind a float, for what jitters below
        [StructLayout(LayoutKind.Explicit)]
        struct Bits {
            [FieldOffset(0)] public float F;
            [FieldOffset(0)] public int I;
        }
        readonly Dictionary<string, TexIds> texIds = new Dictionary<string, TexIds>();
        readonly Dictionary<string, int> ids = new Dictionary<string, int>();
        readonly Dictionary<string, int> intIds = new Dictionary<string, int>();
        readonly Dictionary<int, int> groups = new Dictionary<int, int>();

        public Kernel(string name, Shader shader) {
            Name = name;
            Mat = new Material(shader);
            Mat.hideFlags = HideFlags.HideAndDontSave;
        }
        int Id(string name) {
            if (!ids.TryGetValue(name, out var id))
                ids[name] = id = Shader.PropertyToID(name);
            return id;
        }
        int IntId(string name) {
            if (!intIds.TryGetValue(name, out var id))
                intIds[name] = id = Shader.PropertyToID(name + "_f");
            return id;
        }
        /// <summary>
        /// Sets the texture, its shape vector (X, Y, Z, Tiles) and its edge mode, then up to five
        /// mip levels; levels past the fifth are not bound. The shapes of the base and its mips are
        /// checked against Fixed.
        /// </summary>
        public Kernel Tex(string name, Atlas a) {
            if (!texIds.TryGetValue(name, out var t)) {
                t = new TexIds {
                    Tex = Shader.PropertyToID(name), Dim = Shader.PropertyToID(name + "_dim_f"), Wrap = Shader.PropertyToID(name + "_wrap_f")
                };
                for (int i = 0; i < t.MipTex.Length; i++) {
                    t.MipName[i] = name + "_m" + (i + 1);
                    t.MipTex[i] = Shader.PropertyToID(t.MipName[i]);
                    t.MipDim[i] = Shader.PropertyToID(t.MipName[i] + "_dim_f");
                }
                texIds[name] = t;
            }
            Mat.SetTexture(t.Tex, a.Tex);
            Mat.SetVector(t.Dim, J(name, t.Dim, a.Dim));
            var wrap = J(name + "_wrap_f", t.Wrap, a.Wrap);
            Mat.SetFloat(t.Wrap, wrap);
            if (Fixed != null) {
                Held(t.Dim, name, " shape", a.Dim);
                Held(t.Wrap, name, " edge mode", new Vector4(wrap, 0, 0, 0));
                if (a.Mip != null)
                    for (int i = 0; i < a.Mip.Length && i < t.MipTex.Length; i++)
                        Held(t.MipDim[i], t.MipName[i], " shape", a.Mip[i].Dim);
            }
            if (a.Mip != null)
                for (int i = 0; i < a.Mip.Length && i < t.MipTex.Length; i++) {
                    Mat.SetTexture(t.MipTex[i], a.Mip[i].Tex);
                    Mat.SetVector(t.MipDim[i], J(t.MipName[i], t.MipDim[i], a.Mip[i].Dim));
                }
            // The base entry records the shape together with the texture, so swapping in another
            // texture of the same shape still counts as a change.
            if (Watch && Watched) {
                Saw(name, t.Tex, a.Dim, a.Tex);
                Saw(name + "_wrap_f", t.Wrap, new Vector4(wrap, 0, 0, 0), null);
                if (a.Mip != null)
                    for (int i = 0; i < a.Mip.Length && i < t.MipTex.Length; i++)
                        Saw(t.MipName[i], t.MipTex[i], a.Mip[i].Dim, a.Mip[i].Tex);
            }
            return this;
        }
        /// <summary>
        /// Binds a plain texture with no shape, jitter or Fixed check; the watch records it with a
        /// zero vector, which WatchDump later skips.
        /// </summary>
        public Kernel Flat(string name, Texture t) {
            int id = Id(name);
            Mat.SetTexture(id, t);
            if (Watch && Watched)
                Saw(name, id, Vector4.zero, t);
            return this;
        }
        /// <summary>
        /// Works only for a name already bound through Tex, whose ids are cached; level 1 is
        /// name_m1. An unknown name or a level outside 1 to 5 leaves the material as it was.
        /// </summary>
        public Kernel LevelAs(string name, int level, Atlas a) {
            if (!texIds.TryGetValue(name, out var t) || level < 1 || level > t.MipTex.Length)
                return this;
            Mat.SetTexture(t.MipTex[level - 1], a.Tex);
            Mat.SetVector(t.MipDim[level - 1], J(t.MipName[level - 1], t.MipDim[level - 1], a.Dim));
            if (Fixed != null)
                Held(t.MipDim[level - 1], t.MipName[level - 1], " shape", a.Dim);
            if (Watch && Watched)
                Saw(t.MipName[level - 1], t.MipTex[level - 1], a.Dim, a.Tex);
            return this;
        }
        public Kernel F(string name, float v) {
            int id = Id(name);
            v = J(name, id, v);
            Mat.SetFloat(id, v);
            if (Fixed != null)
                Held(id, name, null, new Vector4(v, 0, 0, 0));
            if (Watch && Watched)
                Saw(name, id, new Vector4(v, 0, 0, 0), null);
            return this;
        }
        public Kernel V(string name, Vector4 v) {
            int id = Id(name);
            v = J(name, id, v);
            Mat.SetVector(id, v);
            if (Fixed != null)
                Held(id, name, null, v);
            if (Watch && Watched)
                Saw(name, id, v, null);
            return this;
        }
        public Kernel V(string name, Vector3 v) {
            int id = Id(name);
            var w = J(name, id, new Vector4(v.x, v.y, v.z, 0));
            Mat.SetVector(id, w);
            if (Fixed != null)
                Held(id, name, null, w);
            if (Watch && Watched)
                Saw(name, id, w, null);
            return this;
        }
        public Kernel I(string name, int v) {
            int id = IntId(name);
            // The int becomes a float before jitter, so a jittered 3 arrives as about 3.0000002
            // and a jittered 0 as the smallest denormal.
            float w = J(name, id, v);
            Mat.SetFloat(id, w);
            if (Fixed != null)
                Held(id, name, null, new Vector4(w, 0, 0, 0));
            if (Watch && Watched)
                Saw(name, id, new Vector4(w, 0, 0, 0), null);
            return this;
        }
        public Kernel I3(string name, int x, int y, int z) {
            int id = IntId(name);
            var v = J(name, id, new Vector4(x, y, z, 0));
            Mat.SetVector(id, v);
            if (Fixed != null)
                Held(id, name, null, v);
            if (Watch && Watched)
                Saw(name, id, v, null);
            return this;
        }
        /// <summary>
        /// Tolerance is relative: 1e-6 times the larger of 1 and the constant's size. A constant of
        /// 1000 allows 0.001 and one of 0.5 allows 1e-6. The first component outside it records
        /// SetAside and logs once.
        /// </summary>
        void Held(int id, string name, string what, Vector4 v) {
            if (SetAside != null) return;
            if (!Fixed.TryGetValue(id, out var want)) return;
            for (int i = 0; i < 4; i++)
                if (Mathf.Abs(v[i] - want[i]) > 1e-6f * Mathf.Max(1, Mathf.Abs(want[i]))) {
                    SetAside = name + what + " " + v.ToString("G7") + " against its constant " + want.ToString("G7");
                    Debug.Log("[LanriTo] the picture pass's release programs set aside for the game (" + Name + "): " + SetAside);
                    return;
                }
        }

        // Jitter: on odd frames, a value of a kernel marked Watched whose group is in JitterMask has the last bit of its mantissa flipped.
        private float J(string name, int id, float v) {
            if (!Jittered(name, id)) return v;
            return Turn(v);
        }
        /// <summary>
        /// Flips the lowest mantissa bit: 1.0f, bits 0x3F800000, becomes 0x3F800001, about
        /// 1.0000001. NaN and infinities are returned as they are, since flipping that bit of an
        /// infinity would make a NaN.
        /// </summary>
        static float Turn(float f) {
            if (float.IsNaN(f) || float.IsInfinity(f)) return f;
            var b = new Bits {F = f}; b.I ^= 1; return b.F;
        }
        private Vector4 J(string name, int id, Vector4 v) {
            if (!Jittered(name, id)) return v;
            return new Vector4(Turn(v.x), Turn(v.y), Turn(v.z), Turn(v.w));
        }

        /// <summary>
        /// Jitter applies only when the mask is nonzero, the kernel is Watched, the frame count is
        /// odd and GroupOf is set. GroupOf is asked once per property id and the group is kept, so
        /// a later change to GroupOf is not seen for ids already cached.
        /// </summary>
        private bool Jittered(string name, int id) {
            if (JitterMask == 0 || !Watched || (Time.frameCount & 1) == 0) return false;
            if (GroupOf == null) return false;
            if (!groups.TryGetValue(id, out int g)) groups[id] = g = GroupOf(name);
            return (g & JitterMask) != 0;
        }
        private void Saw(string name, int id, Vector4 v, Texture t) {
            // The first record of a key keeps the first value as V and the time it was set. Later
            // calls only overwrite Now and mark the record pending, so WatchDrawn compares the
            // last value set against V.
            if (seen == null) { seen = new Dictionary<long, Seen>(); watchFrom = Time.realtimeSinceStartup; watchDraws = 0; }
            long key = ((long)id << 3) | (WatchDraw & 7);
            if (!seen.TryGetValue(key, out var s))
                seen[key] = s = new Seen { Name = WatchDraw > 0 ? name + " (draw " + (WatchDraw + 1) + ")" : name, V = v, T = t, Since = Time.realtimeSinceStartup };
            s.Now = v; s.NowT = t; s.Pending = true;
        }
        // The watch's report on each draw: a value that changed after holding for three seconds or more is logged, up to six times each.
        public void WatchDrawn() {
            // Only records set since the last call are compared, exactly per component; a NaN
            // differs from itself and so counts as changed each time. The baseline moves on every
            // change, logged or not, so a value changing every draw resets Since each time and is
            // only counted.
            if (seen == null) return;
            float now = Time.realtimeSinceStartup;
            foreach (var rec in seen.Values) {
                if (!rec.Pending) continue;
                rec.Pending = false;
                if (rec.Now.x != rec.V.x || rec.Now.y != rec.V.y || rec.Now.z != rec.V.z || rec.Now.w != rec.V.w || rec.NowT != rec.T) {
                    if (now - rec.Since >= 3f && rec.Logged < 6) {
                        rec.Logged++;
                        Debug.Log("[LanriTo] value watch: " + Name + ": " + rec.Name + " held " + (now - rec.Since).ToString("F1") + " s, now " + Say(rec.Now, rec.NowT) + " (was " + Say(rec.V, rec.T) + ")");
                    }
                    rec.V = rec.Now; rec.T = rec.NowT; rec.Since = now;
                    rec.Changes++;
                }
            }
            watchDraws++;
            // Example: after 20 s with two values changed 3 and 1 times and ten unchanged, the
            // summary names the two with their counts and ends with 10 held still. Each Changes
            // count and the window then start again.
            if (now - watchFrom < 20f) return;
            // Every 20 s: the report names what moved and how many values held still.
            var sb = new System.Text.StringBuilder("[LanriTo] value watch, " + Name + ", the last " + (now - watchFrom).ToString("F0") + " s (" + watchDraws + " draws), changed: ");
            int quiet = 0;
            foreach (var rec in seen.Values)
                if (rec.Changes == 0) quiet++;
                else { sb.Append(rec.Name).Append(' ').Append(rec.Changes).Append("; "); rec.Changes = 0; }
            sb.Append(quiet).Append(" held still");
            Debug.Log(sb.ToString());
            watchFrom = now; watchDraws = 0;
        }
        /// <summary>
        /// Drops every record; the next Saw starts a fresh window with new first values.
        /// </summary>
        public void WatchForget() { seen = null; }

        // Logs every recorded value but those of later draws and the shapes of textures that still read zero.
        public void WatchDump(string why) {
            // Entries of later draws are recognized by " (draw" in their name. For a texture entry
            // V holds its shape, hence the _dim_f name, and entries set by Flat have a zero shape
            // and are skipped. The value printed is V, the last accepted one, and GroupOf is asked
            // by the display name.
            if (seen == null) return;
            int n = 0;
            foreach (var rec in seen.Values) {
                if (rec.Name.IndexOf(" (draw", StringComparison.Ordinal) >= 0) continue;
                bool tex = rec.T != null;
                if (tex && rec.V == Vector4.zero) continue;
                Debug.Log("[LanriTo] value dump, " + Name + ": " + (tex ? rec.Name + "_dim_f" : rec.Name) + " " + (GroupOf != null ? GroupOf(rec.Name) : 0) + " " + Say(rec.V, null));
                n++;
            }
            Debug.Log("[LanriTo] value dump, " + Name + ": " + n + " values in all (" + why + ")");
        }
        private static string Say(Vector4 v, Texture t) {
            var s = "(" + v.x.ToString("R") + ", " + v.y.ToString("R") + ", " + v.z.ToString("R") + ", " + v.w.ToString("R") + ")";
            // The cast to object tells a real null apart from a destroyed texture, which Unity's
            // operators make compare equal to null and test false. The R format prints floats in
            // full, so one flipped bit shows.
            if ((object)t == null) return s;
            return t ? t.GetType().Name + " " + t.GetInstanceID() + " " + t.width + "x" + t.height + " " + s : "a texture since destroyed " + s;
        }

        /// <summary>
        /// Indexed by output count, so 2 to 4 outputs reuse one shared array each and index 0 is
        /// unused; more than four outputs is out of range. The arrays are overwritten on every
        /// draw.
        /// </summary>
        static readonly RenderBuffer[][] buffers = { null, new RenderBuffer[1], new RenderBuffer[2], new RenderBuffer[3], new RenderBuffer[4] };
        static readonly int outDim = Shader.PropertyToID("uOutDim_f");

        // Set the output target and draw a full-screen pass. RenderBuffer[] allocates per call, so cache one per size.
        public void Run(params Atlas[] outs) {
            // uOutDim_f is the first output's shape. With several outputs, all colour buffers
            // share the first output's depth buffer, which atlases create with no depth. Runs
            // counts the call once while the pass is drawn Repeat times.
            Mat.SetVector(outDim, outs[0].Dim);
            if (outs.Length == 1)
                Graphics.SetRenderTarget(outs[0].Tex);
            else {
                var bufs = buffers[outs.Length];
                for (int i = 0; i < outs.Length; i++) bufs[i] = outs[i].Tex.colorBuffer;
                Graphics.SetRenderTarget(bufs, outs[0].Tex.depthBuffer);
            }
            Mat.SetPass(0);
            Runs++;
            for (int r = 0; r < Repeat; r++)
                Graphics.DrawProceduralNow(MeshTopology.Triangles, 3, 1);
        }
        // A full-screen pass into two plain render textures.
        public void RunFlat(RenderTexture first, RenderTexture second) {
            // uOutDim_f is not set here, so it keeps whatever value this material last had.
            var bufs = buffers[2];
            bufs[0] = first.colorBuffer;
            bufs[1] = second.colorBuffer;
            Graphics.SetRenderTarget(bufs, first.depthBuffer);
            Mat.SetPass(0);
            Runs++;
            for (int r = 0; r < Repeat; r++)
                Graphics.DrawProceduralNow(MeshTopology.Triangles, 3, 1);
        }
        // The same into a part of the targets only; the full viewport is set again afterwards.
        public void RunFlat(RenderTexture first, RenderTexture second, Rect part) {
            var bufs = buffers[2];
            bufs[0] = first.colorBuffer;
            bufs[1] = second.colorBuffer;
            Graphics.SetRenderTarget(bufs, first.depthBuffer);
            GL.Viewport(part);
            Mat.SetPass(0);
            Runs++;
            for (int r = 0; r < Repeat; r++)
                Graphics.DrawProceduralNow(MeshTopology.Triangles, 3, 1);
            // GL.Viewport works in pixels; resetting it to the first texture's size keeps later
            // draws to that target from being clipped to part.
            GL.Viewport(new Rect(0, 0, first.width, first.height));
        }
        // Three-texture outputs.
        public void RunFlat(RenderTexture first, RenderTexture second, RenderTexture third) {
            var bufs = buffers[3];
            bufs[0] = first.colorBuffer;
            bufs[1] = second.colorBuffer;
            bufs[2] = third.colorBuffer;
            Graphics.SetRenderTarget(bufs, first.depthBuffer);
            Mat.SetPass(0);
            Runs++;
            for (int r = 0; r < Repeat; r++)
                Graphics.DrawProceduralNow(MeshTopology.Triangles, 3, 1);
        }
        /// <summary>
        /// Uses the same target setup as Run, but draws count points in a single draw call that
        /// Repeat does not multiply.
        /// </summary>
        public void RunPoints(int count, params Atlas[] outs) {
            Mat.SetVector(outDim, outs[0].Dim);
            if (outs.Length == 1)
                Graphics.SetRenderTarget(outs[0].Tex);
            else {
                var bufs = buffers[outs.Length];
                for (int i = 0; i < outs.Length; i++) bufs[i] = outs[i].Tex.colorBuffer;
                Graphics.SetRenderTarget(bufs, outs[0].Tex.depthBuffer);
            }
            Mat.SetPass(0);
            Runs++;
            Graphics.DrawProceduralNow(MeshTopology.Points, count, 1);
        }
        public void RunFlat(RenderTexture target) {
            // A single target; like the other RunFlat forms, it leaves uOutDim_f as last set.
            Graphics.SetRenderTarget(target);
            Mat.SetPass(0);
            Runs++;
            for (int r = 0; r < Repeat; r++)
                Graphics.DrawProceduralNow(MeshTopology.Triangles, 3, 1);
        }
    }
}
