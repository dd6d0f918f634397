/*
 * Missile trails, gun streams, fire columns, leaks and hit puffs drawn as tubes of smoke outside
 * the simulation's windows. Each feed adds a node to the trail of its id (or a puff of its own);
 * Step ages the nodes and drops the spent ones; Prepare, Draw and Composite put them on the
 * picture through the kernels. The counters feed the one-line note.
 */
using System.Collections.Generic;
using System.Diagnostics;
using UnityEngine;

namespace LanriTo
{
    public sealed class Tubes
    {
        /// <summary>
        /// One point of a trail: where it was laid, how it drifts, what it carries and how long it
        /// lasts.
        /// </summary>
        sealed class Node
        {
            public CelestialBody Body;
            public Vector3d Rel;        // from the body's centre
            public Vector3d Going;
            public float Smoke, R, Grow, Life, Age, Dark, Fall, Keep, Heat;
        }

        sealed class Trail
        {
            public readonly List<Node> Nodes = new List<Node>();
            public int Kind;            // 0 motor, 1 flare, 2 leak, 3 column, 4 soot, 5 gun
            public int Fed;
        }

        readonly Dictionary<int, Trail> trails = new Dictionary<int, Trail>();
        readonly List<Node> puffs = new List<Node>();
        readonly List<int> spent = new List<int>();
        const int MostNodes = 256;

        public bool Failed;
        public int Fed, LeaksFed, Puffed, Merged;
        public float LeakKgsLast, LeakEvapLast;
        public float ColumnQ, ColumnFoot, ColumnR;
        public int Segments, Lit, Entries, EntriesCoarse, EntriesShadow;
        public double PrepMs, BinMs, UpMs, RunMs;
        static string tableNote = "not made";
        static Texture2D table;
        RenderTexture tiles;
        readonly Stopwatch clock = new Stopwatch();

        public bool Any { get { return trails.Count > 0 || puffs.Count > 0; } }
        public int Count { get { return trails.Count; } }
        public int PuffCount { get { return puffs.Count; } }
        public int NodeCount { get { int n = puffs.Count; foreach (var t in trails.Values) n += t.Nodes.Count; return n; } }
        public int LeakCount { get { return CountOf(2); } }
        public int ColumnCount { get { return CountOf(3); } }
        public string TableNote { get { return tableNote; } }
        public string LumpNote { get { return puffs.Count + " puffs, " + Merged + " merged"; } }

        int CountOf(int kind)
        {
            int n = 0;
            foreach (var t in trails.Values) if (t.Kind == kind) n++;
            return n;
        }

        /// <summary>
        /// The light table the trails are shaded with: how much sun gets through a tube of a given
        /// thickness (across) at a given slant (down), as exp(-τ/cos).
        /// </summary>
        public static void Load()
        {
            if (table != null) return;
            const int n = 32;
            table = new Texture2D(n, n, TextureFormat.RGBAFloat, false, true);
            table.wrapMode = TextureWrapMode.Clamp;
            for (int y = 0; y < n; y++)
                for (int x = 0; x < n; x++)
                {
                    float tau = 8f * x / (n - 1), slant = Mathf.Max((y + 0.5f) / n, 0.05f);
                    float t = Mathf.Exp(-tau / slant);
                    table.SetPixel(x, y, new Color(t, t, t, 1f));
                }
            table.Apply();
            tableNote = n + "x" + n;
        }

        Node Add(int id, int kind, CelestialBody body, Vector3d at, Vector3d going, float smoke, float r, float life)
        {
            if (body == null || !(smoke > 0f)) return null;
            Trail t;
            if (!trails.TryGetValue(id, out t)) trails[id] = t = new Trail { Kind = kind };
            // The oldest node goes when a trail is full.
            if (t.Nodes.Count >= MostNodes) t.Nodes.RemoveAt(0);
            var node = new Node { Body = body, Rel = at - body.position, Going = going, Smoke = smoke, R = Mathf.Max(r, 0.05f), Life = life };
            t.Nodes.Add(node);
            t.Fed++;
            return node;
        }

        /// <summary>
        /// A motor's white smoke, kg/s, from a nozzle of the given diameter.
        /// </summary>
        public bool Feed(int id, CelestialBody body, Vector3d at, Vector3d going, float white, float nozzle)
        {
            if (Add(id, 0, body, at, going, white, 0.5f * nozzle, 30f) == null) return false;
            Fed++;
            return true;
        }

        public bool FeedFlare(int id, CelestialBody body, Vector3d at, Vector3d going, float white, float r0)
        {
            return Add(id, 1, body, at, going, white, r0, 20f) != null;
        }

        /// <summary>
        /// A leak's mist: kgs of liquid at pressure atm (kPa) that evaporates as the gas's heat
        /// allows; the warmer the gas and the thinner the air, the sooner.
        /// </summary>
        public bool FeedLeak(int id, CelestialBody body, Vector3d at, Vector3d going, float kgs, float r0, float atm, float gasT)
        {
            float evap = Mathf.Clamp(Tune.LeakWidth * 40f * Mathf.Max(atm, 1f) / 101.325f * 300f / Mathf.Max(gasT, 60f), 0.5f, 30f);
            if (Add(id, 2, body, at, going, kgs, r0, evap) == null) return false;
            LeaksFed++; LeakKgsLast = kgs; LeakEvapLast = evap;
            return true;
        }

        /// <summary>
        /// A standing fire's column: its soot (kg/s), radius and heat (kW) rising from at.
        /// </summary>
        public bool FeedColumn(int id, CelestialBody body, Vector3d at, float soot, float r, float kw)
        {
            var up = (at - body.position).normalized;
            // The plume's speed from its heat: w ≈ 1.9·Q^(1/3)/z^(1/3) at a height of a radius.
            float w = 1.9f * Mathf.Pow(Mathf.Max(kw, 0f), 1f / 3f) / Mathf.Pow(Mathf.Max(r, 0.25f), 1f / 3f);
            var node = Add(id, 3, body, at, up * w, soot, r, 25f);
            if (node == null) return false;
            node.Heat = kw;
            ColumnQ = kw; ColumnFoot = (float)body.GetAltitude(at); ColumnR = r;
            return true;
        }

        public bool FeedSoot(int id, CelestialBody body, Vector3d at, Vector3d going, float soot, float r)
        {
            return Add(id, 4, body, at, going, soot, r, 20f) != null;
        }

        public bool FeedGun(int id, CelestialBody body, Vector3d at, Vector3d going, float smoke, float size)
        {
            return Add(id, 5, body, at, going, smoke, 0.5f * size, 6f) != null;
        }

        /// <summary>
        /// A puff of its own: smoke at at, pushed along outward, r across and growing to grow,
        /// lasting life. A puff laid within its radius of a young one of the same kind goes into
        /// it.
        /// </summary>
        public bool FeedPuff(CelestialBody body, Vector3d at, Vector3d outward, float smoke, float r, float grow, float life,
                             float dark, float fall, float keep, bool gun, float heat)
        {
            if (body == null || !(smoke > 0f)) return false;
            Vector3d rel = at - body.position;
            foreach (var p in puffs)
                if (p.Body == body && p.Age < 0.25f && (p.Rel - rel).magnitude < p.R) { p.Smoke += smoke; Merged++; return true; }
            if (puffs.Count >= 400) return false;
            puffs.Add(new Node { Body = body, Rel = rel, Going = outward, Smoke = smoke, R = Mathf.Max(r, 0.05f), Grow = grow,
                                 Life = life, Dark = dark, Fall = fall, Keep = keep, Heat = gun ? 0f : heat });
            Puffed++;
            return true;
        }

        /// <summary>
        /// Ages every node by the frame's time: it drifts, slows, grows, and goes at the end of its
        /// life; a trail with no node left goes too.
        /// </summary>
        public void Step()
        {
            float dt = Time.deltaTime;
            spent.Clear();
            foreach (var kv in trails)
            {
                Age(kv.Value.Nodes, dt);
                if (kv.Value.Nodes.Count == 0) spent.Add(kv.Key);
            }
            foreach (var id in spent) trails.Remove(id);
            Age(puffs, dt);
        }

        static void Age(List<Node> nodes, float dt)
        {
            for (int i = nodes.Count - 1; i >= 0; i--)
            {
                var n = nodes[i];
                n.Age += dt;
                if (n.Age >= n.Life) { nodes.RemoveAt(i); continue; }
                n.Rel += n.Going * dt;
                n.Going *= Mathf.Exp(-dt);
                if (n.Grow > n.R) n.R = Mathf.Lerp(n.R, n.Grow, 1f - Mathf.Exp(-dt));
            }
        }

        public void Clear()
        {
            trails.Clear();
            puffs.Clear();
        }

        /// <summary>
        /// Counts what the picture holds and readies a tile buffer of the picture's size; false
        /// when there is nothing to draw.
        /// </summary>
        public bool Prepare(Camera cam, int w, int h)
        {
            clock.Reset(); clock.Start();
            Segments = 0; Lit = 0; Entries = 0; EntriesCoarse = 0; EntriesShadow = 0;
            foreach (var t in trails.Values) { Segments += Mathf.Max(t.Nodes.Count - 1, 0); Lit += t.Nodes.Count; }
            Segments += puffs.Count;
            int tx = (w + 15) / 16, ty = (h + 15) / 16;
            Entries = Segments * 4; EntriesCoarse = Segments; EntriesShadow = Segments;
            BinMs = clock.Elapsed.TotalMilliseconds;
            if (tiles == null || tiles.width != tx || tiles.height != ty)
            {
                if (tiles != null) tiles.Release();
                tiles = new RenderTexture(tx, ty, 0, RenderTextureFormat.ARGBFloat);
            }
            UpMs = clock.Elapsed.TotalMilliseconds - BinMs;
            PrepMs = clock.Elapsed.TotalMilliseconds;
            return Segments > 0;
        }

        public void Draw(RenderTexture pic, RenderTexture aux, int offX, int w, int h, Camera cam, Texture depth, bool stats)
        {
            clock.Reset(); clock.Start();
            var k = SmokeFlight.Kernels.Get("tubes");
            k.Flat("uDepth", depth).Flat("uTiles", tiles).I("uOffX", offX).I3("uSize", w, h, Segments).RunFlat(pic, aux);
            SmokeFlight.Kernels.Give(new List<Kernel> { k });
            RunMs = clock.Elapsed.TotalMilliseconds;
        }

        public void Composite(RenderTexture src, RenderTexture pic, RenderTexture dst, float ev100, bool linear, float glare,
                              RenderTexture aux, Texture depth, Vector4 zParams)
        {
            var k = SmokeFlight.Kernels.Get("composite");
            k.Flat("uSrc", src).Flat("uPic", pic).Flat("uAux", aux).Flat("uDepth", depth).Flat("uTable", table)
             .F("uEv100", ev100).F("uGlare", glare).I("uLinear", linear ? 1 : 0).V("uZ", zParams).RunFlat(dst);
            SmokeFlight.Kernels.Give(new List<Kernel> { k });
        }

        public void Release()
        {
            Clear();
            if (tiles != null) { tiles.Release(); tiles = null; }
        }
    }
}
