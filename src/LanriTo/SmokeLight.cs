/*
 * The light in one box of smoke: how much of the sun and sky reaches each cell, on a grid of
 * slabs beside the FluidSim's, solved by sweeps on the card, and the march that draws the box
 * through it. The processor side keeps the sun and sky, the ground's colour, the flame shapes to
 * draw (Plumes), the ties to the outer box's light, and the smoke's bounds in fractions of the box
 * that the nuclear cloud's measures read.
 */
using System.Collections.Generic;
using UnityEngine;

namespace LanriTo
{
    public sealed class SmokeLight
    {
        readonly Kernels kernels;
        readonly FluidSim sim;
        readonly List<Kernel> used = new List<Kernel>();
        Atlas light, lightNext;

        public readonly List<Plume> Plumes = new List<Plume>();
        public readonly int SlabsX = 16, SlabsY = 16, SlabsZ = 16;
        public Vector3 SunDir = Vector3.up, SunE, SkyZen, SkyHor;
        public Vector3 Ground = new Vector3(0.13f, 0.15f, 0.09f);
        public Vector3 DustTint = new Vector3(0.97f, 0.92f, 0.84f);
        /// <summary>
        /// The single-scattering albedo of soot, white smoke, dust and water.
        /// </summary>
        public readonly float[] Albedo = { 0.25f, 0.99f, 0.9f, 0.999f };
        public float GroundY, Time, Fade = 1f, ShadowAmb = 0.35f, Sor = 1.7f, GridShare = 0.8f, HazeCut, CarryShare;
        public int Grids, GridSweeps = 2, BoundsFloor;
        public bool DrawPlumes = true, FastSun = true, LastPlain, HandsDown, Changed;
        /// <summary>
        /// Set when a fire in the box should light the scene on the next solve.
        /// </summary>
        public bool WantGlow;
        /// <summary>
        /// The outer box's light this one reads at its faces, and this box's corner in it.
        /// </summary>
        public SmokeLight Beyond;
        public Vector3 BeyondLo;
        // the smoke's bounds, fractions of the box; Tight* above BoundsFloor, Above* per slab
        public bool BoundsKnown, AboveAny;
        public int AboveFloor;
        public float Densest;
        public Vector3 BoundsLo, BoundsHi, TightLo, TightHi, AboveLo, AboveHi, BoundsAt;
        bool asked;
        Vector3 joinedSun;

        public SmokeLight(Kernels k, FluidSim sim)
        {
            kernels = k;
            this.sim = sim;
            light = new Atlas(SlabsX, SlabsY, SlabsZ, RenderTextureFormat.ARGBHalf);
            lightNext = new Atlas(SlabsX, SlabsY, SlabsZ, RenderTextureFormat.ARGBHalf);
        }

        Kernel Get(string name)
        {
            var k = kernels.Get(name);
            used.Add(k);
            return k;
        }

        /// <summary>
        /// The optical depths of the smokes for the sun's way through the box.
        /// </summary>
        public void UpdateOptics()
        {
            Get("optics").Tex("uSmoke", sim.Smoke).V("uAlbedo", new Vector4(Albedo[0], Albedo[1], Albedo[2], Albedo[3]))
                .V("uSun", SunDir).V("uDust", DustTint).F("uHaze", HazeCut).Run(lightNext);
            light.SwapWith(lightNext);
            kernels.Give(used);
        }

        /// <summary>
        /// Sweeps the light through the slabs; a first solve starts from the sun alone and gathers
        /// the sky gathers times.
        /// </summary>
        public void Solve(int sweeps, bool first, int gathers)
        {
            var k = Get("light").Tex("uLight", light).Tex("uSmoke", sim.Smoke).V("uSunE", SunE).V("uSkyZen", SkyZen).V("uSkyHor", SkyHor)
                .V("uGround", Ground).F("uGroundY", GroundY / (sim.Ny * sim.H)).F("uSor", Sor).F("uShadowAmb", ShadowAmb)
                .I("uFirst", first ? 1 : 0).I("uGlow", WantGlow ? 1 : 0).F("uCarry", CarryShare).V("uJoined", joinedSun);
            WantGlow = false;
            if (Beyond != null) k.Tex("uBeyond", Beyond.light).V("uBeyondLo", BeyondLo / sim.H);
            for (int g = 0; g < Mathf.Max(1, gathers); g++)
                for (int s = 0; s < Mathf.Max(1, sweeps); s++)
                {
                    k.Run(lightNext);
                    light.SwapWith(lightNext);
                    k.Tex("uLight", light);
                }
            Changed = true;
            kernels.Give(used);
        }

        /// <summary>
        /// Starts from another box's solved light; false when the boxes' slabs differ.
        /// </summary>
        public bool WarmFrom(SmokeLight other)
        {
            if (other == null || other.light == null || other.SlabsX != SlabsX || other.SlabsY != SlabsY || other.SlabsZ != SlabsZ) return false;
            Graphics.Blit(other.light.Tex, light.Tex);
            return true;
        }

        /// <summary>
        /// Takes the outer box's sun where the two meet: at is the outer box's corner in this box,
        /// size its size.
        /// </summary>
        public void JoinSun(SmokeLight outer, Vector3 at, Vector3 size)
        {
            if (outer == null) return;
            joinedSun = new Vector3(-at.x / Mathf.Max(size.x, 1e-3f), -at.y / Mathf.Max(size.y, 1e-3f), -at.z / Mathf.Max(size.z, 1e-3f));
            Get("joinsun").Tex("uLight", light).Tex("uOuter", outer.light).V("uAt", joinedSun).Run(lightNext);
            light.SwapWith(lightNext);
            kernels.Give(used);
        }

        /// <summary>
        /// Moves the stored light by the cells the box moved, so it stays with the smoke.
        /// </summary>
        public void Shift(Vector3Int moved)
        {
            if (moved == Vector3Int.zero) return;
            Get("shift").Tex("uVel", light).I3("uBy", moved.x, moved.y, moved.z).Run(lightNext);
            light.SwapWith(lightNext);
            kernels.Give(used);
            // The bounds move against the box.
            Vector3 by = new Vector3(moved.x / (float)sim.Nx, moved.y / (float)sim.Ny, moved.z / (float)sim.Nz);
            BoundsLo -= by; BoundsHi -= by; TightLo -= by; TightHi -= by; AboveLo -= by; AboveHi -= by;
        }

        /// <summary>
        /// Asks for the smoke's bounds; TakeHeldBounds takes them on a later frame.
        /// </summary>
        public void AskDensest()
        {
            asked = true;
        }

        /// <summary>
        /// Reads the smoke's bounds when asked: the box's fraction holding any smoke, the part of it
        /// above BoundsFloor slabs, and the densest cell.
        /// </summary>
        public void TakeHeldBounds()
        {
            if (!asked) return;
            asked = false;
            float[] d = FluidSim.ReadAtlas(sim.Smoke).ToArray();
            Atlas a = sim.Smoke;
            Vector3 lo = Vector3.one, hi = Vector3.zero, alo = Vector3.one, ahi = Vector3.zero;
            float most = 0f; bool above = false;
            float floor = BoundsFloor / (float)SlabsY;
            for (int z = 0; z < sim.Nz; z++)
                for (int y = 0; y < sim.Ny; y++)
                    for (int x = 0; x < sim.Nx; x++)
                    {
                        int i = 4 * (((z / a.Tiles) * sim.Ny + y) * a.Width + (z % a.Tiles) * sim.Nx + x);
                        if (i + 3 >= d.Length) continue;
                        float s = d[i] + d[i + 1] + d[i + 2] + d[i + 3];
                        if (s <= 1e-6f) continue;
                        most = Mathf.Max(most, s);
                        Vector3 p0 = new Vector3(x / (float)sim.Nx, y / (float)sim.Ny, z / (float)sim.Nz);
                        Vector3 p1 = p0 + new Vector3(1f / sim.Nx, 1f / sim.Ny, 1f / sim.Nz);
                        lo = Vector3.Min(lo, p0); hi = Vector3.Max(hi, p1);
                        if (p0.y >= floor) { above = true; alo = Vector3.Min(alo, p0); ahi = Vector3.Max(ahi, p1); }
                    }
            Densest = most;
            BoundsKnown = true;
            BoundsAt = sim.Origin;
            BoundsLo = lo; BoundsHi = hi;
            AboveFloor = BoundsFloor;
            AboveAny = above;
            AboveLo = alo; AboveHi = ahi;
            TightLo = above ? alo : lo; TightHi = above ? ahi : hi;
        }

        /// <summary>
        /// The smoke's extinction: the most a metre, and the volume over 0.05 and over 0.5 a metre.
        /// </summary>
        public void Stats(out float max, out float to005, out float to05)
        {
            float[] d = FluidSim.ReadAtlas(sim.Smoke).ToArray();
            float cell = sim.H * sim.H * sim.H;
            max = 0f; to005 = 0f; to05 = 0f;
            for (int i = 0; i + 3 < d.Length; i += 4)
            {
                // Extinction per metre from grams a cubic metre of each smoke.
                float k = 8e-3f * d[i] + 3e-3f * d[i + 1] + 1e-3f * d[i + 2] + 1.5e-3f * d[i + 3];
                max = Mathf.Max(max, k);
                if (k > 0.05f) to005 += cell;
                if (k > 0.5f) to05 += cell;
            }
        }

        /// <summary>
        /// Logs what the light holds, named by what, on frame.
        /// </summary>
        public void Probe(string what, int frame)
        {
            Debug.Log("[LanriTo] light of " + what + " at frame " + frame + ": sun " + SunE.ToString("F0") + " from " + SunDir.ToString("F2")
                      + ", sky " + SkyZen.ToString("F0") + ", bounds " + (BoundsKnown ? BoundsLo + "-" + BoundsHi : "unknown") + ", fade " + Fade.ToString("F2"));
        }

        /// <summary>
        /// Marches the box into hdr from the eye at pos looking along fwd (right and up span the
        /// picture, tan its half height), stopping at the scene's depth; a hole (part 1) is left to
        /// the finer box between holeLo and holeHi.
        /// </summary>
        public void Render(RenderTexture hdr, Vector3 pos, Vector3 right, Vector3 up, Vector3 fwd, float tan, bool blend, Texture depth,
                           Vector4 zParams, Texture behind, int part, Vector3 holeLo, Vector3 holeHi, bool shade)
        {
            var k = Get("march").Tex("uLight", light).Tex("uSmoke", sim.Smoke).Flat("uDepth", depth).V("uZ", zParams)
                .V("uEye", pos / sim.H).V("uRight", right).V("uUp", up).V("uFwd", fwd).F("uTan", tan).F("uFade", Fade)
                .I("uPart", part).V("uHoleLo", holeLo / sim.H).V("uHoleHi", holeHi / sim.H).I("uShade", shade ? 1 : 0).I("uBlend", blend ? 1 : 0)
                .I("uPlumes", DrawPlumes ? Plumes.Count : 0);
            if (behind != null) k.Flat("uBehind", behind);
            for (int i = 0; DrawPlumes && i < Plumes.Count && i < 8; i++)
            {
                Plume p = Plumes[i];
                k.V("uPlumeA" + i, new Vector4(p.Pos.x / sim.H, p.Pos.y / sim.H, p.Pos.z / sim.H, p.R0 / sim.H));
                k.V("uPlumeB" + i, new Vector4(p.Dir.x, p.Dir.y, p.Dir.z, p.Length / sim.H));
                k.V("uPlumeC" + i, new Vector4(p.T0, p.T1, p.Kappa, p.Spread));
            }
            k.RunFlat(hdr);
            kernels.Give(used);
        }

        /// <summary>
        /// Puts the smoke picture over the scene: exposure ev100, glare, and the depth of what was
        /// drawn (deep) against the scene's.
        /// </summary>
        public void Composite(RenderTexture src, RenderTexture pic, RenderTexture dst, float ev100, bool linear, float glare,
                              RenderTexture deep, Texture depth, Vector4 zParams)
        {
            var k = Get("composite").Flat("uSrc", src).Flat("uPic", pic).Flat("uDepth", depth).V("uZ", zParams)
                .F("uEv100", ev100).F("uGlare", glare).I("uLinear", linear ? 1 : 0);
            if (deep != null) k.Flat("uDeep", deep);
            k.RunFlat(dst);
            kernels.Give(used);
        }

        public void Release()
        {
            if (light != null) light.Release();
            if (lightNext != null) lightNext.Release();
            light = lightNext = null;
            kernels.Give(used);
        }
    }
}
