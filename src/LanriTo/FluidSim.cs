/*
 * One box of simulated air on the graphics card: velocity, temperature, fuel, vapour and the
 * smokes in atlases of Nx by Ny by Nz cells of H metres, stepped by the kernels. The processor side
 * keeps the box's place (Origin, the floor), the ambient air, the constants the kernels read, the
 * sources laid this step (Emitters), and the counts and white-smoke books the notes report. Step
 * advances the air by dt: sources, advection, buoyancy and burning, then the pressure solve in
 * vcycles. Follow slides the box by whole cells after a target; Overlay, TakeFiner and Adopt copy
 * from another box of the same frame.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Unity.Collections;
using UnityEngine;

namespace LanriTo
{
    public sealed class FluidSim
    {
        // switches and limits shared by every box, set from Tune each step
        public static bool Budget, RoundSmoke, RoundWind, HoldBack, HoldSigned, HoldOpen, MadeRoom, MacEdge, Mac, TakeWind, LeanNear;
        public static int VCycles = 2, Pieces = 1, SgsBlur = 4;
        public static float SgsCap = 8f, JoinFade, LeanHeat, LeanVap;
        // what made sources have given, and the jet sums' counts since the last note
        public static double GivenGas, GivenWhite;
        public static int JetSums, JetFastSums, JetChecked;
        public static long JetPoints, JetTicks;
        public static double JetWorst;
        /// <summary>
        /// When set, told after each part of a step with the part's name and a texture to wait
        /// on, so the parts can be timed.
        /// </summary>
        public static Action<string, RenderTexture> Part;

        public readonly int Nx, Ny, Nz;
        public readonly float H;
        /// <summary>
        /// The finer cells a coarse cell splits into when a finer box is taken.
        /// </summary>
        public readonly int R;
        public Vector3 Origin;          // the lower corner in the window's frame
        public bool Ground;
        public float FloorY;
        public readonly List<Emitter> Emitters = new List<Emitter>();
        public FluidSim Outer;          // the box this one blends into
        public float Time, Clock;
        public int StepPasses;
        public Vector3 WindAmb;

        // the ambient air
        public float Pres = 101325f, TAmb = 288f, RhoAmb = 1.225f, Grav = 9.81f, QvAmb, Lapse, Strat, InvHs, QvDecay, ZRef, Oxy = 1f;
        // burning and smoke
        public float IgnT, BurnRate, SootYield, Cool, CoolMin, SootOx, SootOxOwn, Evap, SgsGain, Heat = 2600f, Stoich = 3.4f, WaterYield = 1400f;
        public float BallR, BrCap, BrCold, Clump, ConfCap, Confine, CoolNet, DropFall, DropHang, DustFall, DustHang, FuelW, ImposeSoft,
                     LumpStrain, MarginOut, Mix, MixSeen, MixSmoke, MixTau, MixTime, MixWind, Moist, OutFar, OutPres, OwnBurnt, OwnNear,
                     OwnTrue, Rad, Seg, SegAir, Visc, SpraySeed;
        public int MarginUp;
        public bool ByMass, Cheb, Cons, FarFaces, Fresh, Ghost, GhostV, Impose, ImposeSide, ImposeUp, Inlet, JetRamp, Lean, MassMix,
                    PoolLie, SolidFill, SprayOn, TopLid, TopStill, OutTotal;
        // the sea spray's settings for the kernels
        public Vector4 SprayAt, SprayAxis, SprayBillow, SprayCarry, SprayFloor, SprayGrey, SprayJet, SprayLoad, SprayLobe, SpraySpread, SprayUp, Spall;
        // the white smoke's books, in kg
        public float BNow, BSolid, BReact, BCarried, BOwed, BBetween, BGiven, BNowU, BReactU, BCarriedU, BBetweenU,
                     BIntoSolid, BSolidCopies, BHoldMade, BHoldTake, BToldLand, BIntoSide, BCopiesSide;
        public bool BHasFine;

        public Atlas Vel;               // velocity xyz, pressure w
        public Atlas SprayD0, SprayD1;
        Atlas heat, smoke, solid;
        /// <summary>
        /// Soot, white, dust and water, for the light.
        /// </summary>
        internal Atlas Smoke { get { return smoke; } }
        Atlas velNext, heatNext, smokeNext;
        readonly Kernels kernels;
        readonly List<Kernel> used = new List<Kernel>();
        byte[] solidCells;
        Vector3 finerLo, finerHi;
        bool hasFiner;

        public FluidSim(Kernels k, int nx, int ny, int nz, float h, int r)
        {
            kernels = k;
            Nx = nx; Ny = ny; Nz = nz; H = h; R = r;
            Vel = new Atlas(nx, ny, nz, RenderTextureFormat.ARGBHalf);
            velNext = new Atlas(nx, ny, nz, RenderTextureFormat.ARGBHalf);
            heat = new Atlas(nx, ny, nz, RenderTextureFormat.ARGBHalf);
            heatNext = new Atlas(nx, ny, nz, RenderTextureFormat.ARGBHalf);
            smoke = new Atlas(nx, ny, nz, RenderTextureFormat.ARGBHalf);
            smokeNext = new Atlas(nx, ny, nz, RenderTextureFormat.ARGBHalf);
        }

        Kernel Get(string name)
        {
            var k = kernels.Get(name);
            used.Add(k);
            return k;
        }

        void Done(string part)
        {
            kernels.Give(used);
            if (Part != null) Part(part, Vel.Tex);
        }

        /// <summary>
        /// The wind the box's air starts with and is held to at its open faces.
        /// </summary>
        public void SetWind(Vector3 wind)
        {
            WindAmb = wind;
        }

        /// <summary>
        /// The cells under the ground, x + Nx·(y + Ny·z), 1 for solid; null for none.
        /// </summary>
        public void SetSolid(byte[] cells)
        {
            solidCells = cells;
            if (cells == null) { if (solid != null) { solid.Release(); solid = null; } return; }
            if (solid == null) solid = new Atlas(Nx, Ny, Nz, RenderTextureFormat.RHalf, FilterMode.Point);
            var tex = new Texture2D(solid.Width, solid.Height, TextureFormat.RFloat, false, true);
            for (int z = 0; z < Nz; z++)
                for (int y = 0; y < Ny; y++)
                    for (int x = 0; x < Nx; x++)
                        tex.SetPixel((z % solid.Tiles) * Nx + x, (z / solid.Tiles) * Ny + y, new Color(cells[x + Nx * (y + Ny * z)], 0f, 0f, 0f));
            tex.Apply();
            Graphics.Blit(tex, solid.Tex);
            UnityEngine.Object.Destroy(tex);
        }

        /// <summary>
        /// A jet made by the source itself: the volume it sends a second, as gas of the ambient
        /// density; false when it sends nothing.
        /// </summary>
        public bool MakeJet(Emitter e, float flow)
        {
            long began = Stopwatch.GetTimestamp();
            JetSums++;
            JetPoints += Nx * Ny;
            bool made = flow > 0f && !float.IsInfinity(flow);
            e.Made = made ? flow : 0f;
            JetTicks += Stopwatch.GetTimestamp() - began;
            return made;
        }

        /// <summary>
        /// The source makes room only: its gas and what it carries are left to the box it lies in.
        /// </summary>
        public void VolumeOnly(Emitter e)
        {
            e.Fuel = 0f; e.Prod = 0f; e.Vapor = 0f; e.Soot = 0f; e.White = 0f; e.Water = 0f; e.Dust = 0f; e.T = 0f;
        }

        /// <summary>
        /// Advances the air by dt: the sources are laid, the fields carried along the velocity,
        /// heated air lifted and fuel burnt, and the pressure solved in vcycles; the books add what
        /// the made sources gave.
        /// </summary>
        public void Step(float dt, int vcycles)
        {
            StepPasses = 0;
            Vector3 size = new Vector3(Nx, Ny, Nz);
            foreach (Emitter e in Emitters)
            {
                if (!e.On) continue;
                GivenGas += e.Made * RhoAmb * dt;
                GivenWhite += e.Made * e.White * 1e-3f * RhoAmb * dt;
                BGiven += e.Made * e.White * 1e-3f * RhoAmb * dt;
                Get("source").Tex("uVel", Vel).Tex("uHeat", heat).Tex("uSmoke", smoke)
                    .V("uPos", e.Pos / H).V("uDir", e.Dir).F("uRadius", e.Radius / H).F("uLength", e.Length / H)
                    .F("uSpeed", e.Speed).F("uRate", e.Rate * dt).F("uT", e.T).F("uFuel", e.Fuel).F("uVapor", e.Vapor)
                    .V("uSmokes", new Vector4(e.Soot, e.White, e.Dust, e.Water)).F("uMade", e.Made * dt / (H * H * H))
                    .Run(velNext, heatNext, smokeNext);
                Swap();
                StepPasses++;
            }
            Done("sources");
            var advect = Get("advect").Tex("uVel", Vel).Tex("uHeat", heat).Tex("uSmoke", smoke).F("uDt", dt / H)
                .F("uTAmb", TAmb).F("uGrav", Grav).F("uLapse", Lapse * H).F("uStrat", Strat).F("uBurn", BurnRate * dt)
                .F("uIgnT", IgnT).F("uCool", Cool * dt).F("uSootOx", SootOx * dt).F("uVisc", Visc).V("uWind", WindAmb).V("uSize", size);
            if (solid != null) advect.Tex("uSolid", solid);
            advect.Run(velNext, heatNext, smokeNext);
            Swap();
            StepPasses++;
            Done("carried");
            for (int v = 0; v < Mathf.Max(1, vcycles); v++)
            {
                Get("project").Tex("uVel", Vel).F("uSor", 1.7f).I("uGround", Ground ? 1 : 0).Run(velNext);
                Vel.SwapWith(velNext);
                StepPasses++;
            }
            Done("pressure");
            Time += dt;
        }

        void Swap()
        {
            Vel.SwapWith(velNext);
            heat.SwapWith(heatNext);
            smoke.SwapWith(smokeNext);
        }

        /// <summary>
        /// Lays n strokes: from BrA.xyz (radius BrA.w) to BrB.xyz (heat BrB.w), carrying soot,
        /// white, dust and water in BrC, in window metres.
        /// </summary>
        public void Splat(Vector4[] a, Vector4[] b, Vector4[] c, int n)
        {
            if (n <= 0) return;
            var k = Get("splat").Tex("uHeat", heat).Tex("uSmoke", smoke).I("uCount", n).F("uCell", H);
            for (int i = 0; i < n; i++) { k.V("uA" + i, a[i]); k.V("uB" + i, b[i]); k.V("uC" + i, c[i]); }
            k.Run(heatNext, smokeNext);
            heat.SwapWith(heatNext);
            smoke.SwapWith(smokeNext);
            Done("strokes");
        }

        /// <summary>
        /// Slides the box by whole cells so that the point p (in the frame) stays lo from its lower
        /// faces and hi from its upper ones; a ground box never goes below its floor. Returns the
        /// cells moved.
        /// </summary>
        public Vector3Int Follow(Vector3 p, Vector3 lo, Vector3 hi)
        {
            Vector3 at = p - Origin, size = new Vector3(Nx, Ny, Nz) * H;
            Vector3Int moved = new Vector3Int(Shift(at.x, lo.x, size.x - hi.x), Shift(at.y, lo.y, size.y - hi.y), Shift(at.z, lo.z, size.z - hi.z));
            // Never below the floor: a box on its floor goes no lower.
            int down = Mathf.Max(Mathf.RoundToInt((Origin.y - FloorY) / H), 0);
            if (moved.y < -down) moved.y = -down;
            if (moved == Vector3Int.zero) return moved;
            Origin += new Vector3(moved.x, moved.y, moved.z) * H;
            Ground = Origin.y <= FloorY;
            Get("shift").Tex("uVel", Vel).Tex("uHeat", heat).Tex("uSmoke", smoke).I3("uBy", moved.x, moved.y, moved.z).Run(velNext, heatNext, smokeNext);
            Swap();
            Done("moved");
            return moved;
        }

        // The cells to move along one axis: up when the point is past high, down when it is short
        // of low, none between (nor when low passes high).
        int Shift(float at, float low, float high)
        {
            if (low > high) return 0;
            if (at > high) return Mathf.CeilToInt((at - high) / H);
            if (at < low) return -Mathf.CeilToInt((low - at) / H);
            return 0;
        }

        /// <summary>
        /// Marks the part of this box a finer box covers, in this box's cells.
        /// </summary>
        public void NoteFiner(Vector3 lo, Vector3 hi)
        {
            finerLo = lo; finerHi = hi; hasFiner = true; BHasFine = true;
        }

        /// <summary>
        /// Copies a box of the same cell size, offset by cells.
        /// </summary>
        public void Overlay(FluidSim o, Vector3Int cells)
        {
            Get("overlay").Tex("uVel", o.Vel).Tex("uHeat", o.heat).Tex("uSmoke", o.smoke).I3("uAt", cells.x, cells.y, cells.z)
                .Run(velNext, heatNext, smokeNext);
            Swap();
            BSolidCopies += o.BSolid;
            Done("overlay");
        }

        /// <summary>
        /// Takes what a box of half the cell size holds, averaged over the R·R·R fine cells of each
        /// of this box's cells; with rim, the flux through the finer box's faces too.
        /// </summary>
        public void TakeFiner(FluidSim o, Vector3Int cells, bool rim)
        {
            Get("take").Tex("uVel", o.Vel).Tex("uHeat", o.heat).Tex("uSmoke", o.smoke).I3("uAt", cells.x, cells.y, cells.z)
                .I("uR", R).I("uRim", rim ? 1 : 0).Run(velNext, heatNext, smokeNext);
            Swap();
            Done("finer");
        }

        /// <summary>
        /// Starts from what another box holds where this one stands; corner is this box's corner in
        /// the other's window. Exact copies cell for cell, otherwise sampled.
        /// </summary>
        public void Adopt(FluidSim o, Vector3 corner, bool exact)
        {
            Get("adopt").Tex("uVel", o.Vel).Tex("uHeat", o.heat).Tex("uSmoke", o.smoke).V("uCorner", corner / o.H)
                .F("uScale", H / o.H).I("uExact", exact ? 1 : 0).Run(Vel, heat, smoke);
            Time = Mathf.Max(Time, o.Time);
            Done("adopted");
        }

        /// <summary>
        /// The box's column through its middle, per row: smoke in kg a metre of height, and the air
        /// going up and down in m3/s, read back from the card.
        /// </summary>
        public void Column(out float[] bk, out float[] up, out float[] dn)
        {
            bk = new float[Ny]; up = new float[Ny]; dn = new float[Ny];
            float[] v = ReadAtlas(Vel).ToArray(), s = ReadAtlas(smoke).ToArray();
            int w = Vel.Width;
            for (int z = 0; z < Nz; z++)
                for (int y = 0; y < Ny; y++)
                    for (int x = 0; x < Nx; x++)
                    {
                        int i = 4 * (((z / Vel.Tiles) * Ny + y) * w + (z % Vel.Tiles) * Nx + x);
                        if (i + 3 >= v.Length || i + 3 >= s.Length) continue;
                        bk[y] += s[i] * 1e-3f * H * H;
                        float vy = v[i + 1] * H * H;
                        if (vy > 0) up[y] += vy; else dn[y] -= vy;
                    }
        }

        /// <summary>
        /// Writes the box's fields to path: a header line, then the velocity, heat and smoke atlases
        /// as raw floats.
        /// </summary>
        public void Dump(string path, int role, int level, float time)
        {
            using (var f = new BinaryWriter(File.Create(path)))
            {
                f.Write("LanriTo field " + Nx + " " + Ny + " " + Nz + " " + H + " role " + role + " level " + level + " at " + time);
                foreach (var a in new[] { Vel, heat, smoke })
                {
                    float[] d = ReadAtlas(a).ToArray();
                    f.Write(d.Length);
                    foreach (float x in d) f.Write(x);
                }
            }
        }

        public string Note()
        {
            return Nx + "x" + Ny + "x" + Nz + " of " + H.ToString("0.#") + " m, " + Emitters.Count + " sources, " + StepPasses + " passes, t "
                   + Time.ToString("F1") + " s" + (hasFiner ? ", finer at " + finerLo + "-" + finerHi : "") + (solidCells != null ? ", ground" : "");
        }

        /// <summary>
        /// Reads an atlas back from the card: four floats a texel, row by row.
        /// </summary>
        public static NativeArray<float> ReadAtlas(Atlas a)
        {
            var t = new Texture2D(a.Width, a.Height, TextureFormat.RGBAFloat, false, true);
            RenderTexture was = RenderTexture.active;
            RenderTexture.active = a.Tex;
            t.ReadPixels(new Rect(0f, 0f, a.Width, a.Height), 0, 0, false);
            RenderTexture.active = was;
            return t.GetRawTextureData<float>();
        }

        public void Release()
        {
            foreach (var a in new[] { Vel, velNext, heat, heatNext, smoke, smokeNext, solid, SprayD0, SprayD1 })
                if (a != null) a.Release();
            solid = null; SprayD0 = null; SprayD1 = null;
            kernels.Give(used);
        }
    }
}
