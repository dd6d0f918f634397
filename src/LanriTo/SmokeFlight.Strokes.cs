/*
 * Turns explosion debris, puffs, mist and ground dust into strokes written into a window's
 * BrA/BrB/BrC arrays. BrN counts the strokes and Window.Places caps them. Each stroke runs from a
 * start point (BrA.xyz, radius in BrA.w) to an end point (BrB.xyz, heat in BrB.w) and carries
 * soot, white, dust and water in BrC. FeedBrands is the per-step entry: it resets BrN, then feeds
 * mists, blast dust, burning brands and finally puffs. Nearby contributions are merged into lumps,
 * and the heaviest are kept when room runs out. Refine and Coarsen open and close chains of finer
 * fire windows, tracked in fires (outer window to its chain) and outer (child to parent), moving
 * blast ownership and resetting levels. The remaining methods time the work and log slow ticks.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using UnityEngine;
using Debug = UnityEngine.Debug;

namespace LanriTo {
  public sealed partial class SmokeFlight : MonoBehaviour {

    /// <summary>
    /// Returns a priority: the chase window gives 2 while younger than FollowerSettle and 0 after,
    /// the site window gives 1, and other windows give 3 while parted and young, otherwise 2.
    /// </summary>
    static int Rank(Window w) {
      if (Instance != null && w == Instance.Chase) return w.Age < Tune.FollowerSettle ? 2 : 0;
      if (Instance != null && w == Instance.Site) return 1;
      return w.Parted && w.Age < Tune.FollowerSettle ? 3 : 2;
    }

    // язык пламени горящего обломка: наклон по скорости, длина и радиус из кривой пламени
    static void Tongue(ref Glow gl, Brand br, Vector3d e, Vector3d up, Vector3d n) {
      // Landed brands count as still, so their flame stands straight up.
      Vector3 vel = br.Landed ? Vector3.zero : br.Vel;
      float speed = vel.magnitude;
      // Leans against the velocity; with no velocity this is pure up, and the 4 m/s bias keeps
      // slow brands near vertical.
      Vector3 lean = (new Vector3(0f, 4f, 0f) - vel).normalized;
      float reach = br.Shard != null ? br.Shard.Reach : br.Reach;
      float r = gl.R;
      // Power is floored at 200 kW. For 1 MW, kw = 1000, 0.235·1000^0.4 ≈ 3.72 m, and a reach of 1
      // gives 3.72 − 2.04 = 1.68 m, unless 1.5·r is larger.
      float kw = Mathf.Max(br.Power, 200000f) / 1000f;
      float height = Mathf.Max(0.235f * Mathf.Pow(kw, 0.4f) - 2.04f * reach, 1.5f * r);
      float drift = 0.2f * speed;
      // Length combines the upright height with a sideways drift of 0.2 s of travel.
      float len = Mathf.Sqrt(height * height + drift * drift);
      float rad = Mathf.Max(Mathf.Sqrt(2.72f * r * r * r / len), 0.6f * reach);
      // Axis maps the lean from blast-local e/up/n into world space; the glow centre then moves up
      // the tongue past the brand's own reach.
      Vector3 axis = (Vector3)(e * lean.x + up * lean.y + n * lean.z);
      gl.World += (Vector3d)(axis * (0.5f * reach + 0.3f * rad));
      gl.R = rad;
      gl.Tail = axis * len;
      gl.Speed = 3f + 0.5f * speed;
      // Liquid-fuel brands get a fixed 1600 flame temperature; solid ones keep theirs.
      if (!br.Solid) gl.T = 1600f;
    }

    // dust the burst shakes loose from the ground, laid ring by ring as the wave goes out
    void DustRings(Window w, Blast b, float hf) {
      float dia = b.FireballDiameter;
      // Ground dust scales with the fireball footprint, π·0.42·dia²; pads shed none.
      float ground = w.OnPad ? 0f : Tune.BlastDust * Mathf.PI * 0.42f * dia * dia;
      // The first call decides whether any dust applies; if none does, the blast is marked Dusted
      // and never returns here.
      if (b.DustDone == null) {
        if (!w.Sim.Ground || (w.OnPad && b.Bang <= 0.5f) || (Tune.BlastDust <= 0f && b.Dirt <= 0f)) {
          b.Dusted = true;
          return;
        }
        // One progress fraction per ring, from 0 to 1.
        b.DustDone = new float[4];
        float jets = w.JetShare(b);
        Debug.Log("[LanriTo] the burst shakes " + ((ground + 1000f * b.Dirt * (1f - jets)) / 1000f).ToString("F1") +
          " kg of dust loose from the ground, laid as its wave goes out" +
          (jets > 0f ? "; " + (b.Dirt * jets).ToString("F1") + " kg more goes up in jets of earth" : ""));
      }
      CelestialBody body = w.Body;
      // The wave front moves at the ideal-gas sound speed sqrt(γ·8.314·T/M). Without an atmosphere
      // it crosses the fireball diameter within the burst time, which is floored at 0.05 s.
      float sound = body != null && body.atmosphere && body.atmosphereMolarMass > 0d
        ? Mathf.Sqrt((float)(body.atmosphereAdiabaticIndex * 8.314 * w.Sim.TAmb / body.atmosphereMolarMass))
        : dia / Mathf.Max(b.BurstTime, 0.05f);
      int ring = -1;
      float gain = 0f;
      bool done = true;
      for (int p = 0; p < 4; p++) {
        // Ring p sits at (0.15 + 0.15p)·dia, i.e. 0.15, 0.3, 0.45 and 0.6 of the diameter. Once
        // the wave reaches it, its progress ramps from 0 to 1 over 0.8 s.
        float reached = Mathf.Clamp01((b.Age - dia * (0.15f + 0.15f * p) / Mathf.Max(sound, 1f)) / 0.8f);
        if (reached < 1f) done = false;
        float more = reached - b.DustDone[p];
        // Only the ring that advanced most since it was last laid is laid this step.
        if (more > gain) { gain = more; ring = p; }
      }
      // Gains under 0.04 wait and accumulate; the blast is Dusted only once every ring has reached
      // 1.
      if (ring < 0 || gain < 0.04f) {
        if (done) b.Dusted = true;
        return;
      }
      // With more than 8 strokes already queued, nothing is laid and the gain stays pending for a
      // later step.
      if (w.BrN > 8) return;
      float rad = dia * (0.15f + 0.15f * ring);
      float lift = Mathf.Max(1.5f * hf, w.JetShare(b) > 0f ? Tune.EarthRingHalf : 4f);
      float share;
      switch (ring) {
        case 0: share = 0.5f; break;
        case 1: share = 0.3f; break;
        case 2: share = 0.2f; break;
        default: share = 0f; break;
      }
      // Ground weights (0.15 + 0.3 + 0.45 + 0.6)/1.5 sum to 1, and the dirt shares 0.5/0.3/0.2/0
      // also sum to 1, so full progress lays the whole mass. The outermost ring carries ground
      // dust only.
      float mass = gain * (ground * (0.15f + 0.15f * ring) / 1.5f + 1000f * b.Dirt * (1f - w.JetShare(b)) * share);
      b.DustDone[ring] += gain;
      Vector3 c = w.ToWin(b.World);
      // Eight 45° chords form the ring, each rotated 0.39 rad per ring so the rings' seams do not
      // line up. Each chord hugs the ground at a height of lift, uses lift as its radius and takes
      // an eighth of the mass.
      for (int s = 0; s < 8; s++) {
        float a0 = s * Mathf.PI / 4f + 0.39f * ring;
        float a1 = a0 + Mathf.PI / 4f;
        Vector3 p0 = new Vector3(c.x + rad * Mathf.Cos(a0), 0f, c.z + rad * Mathf.Sin(a0));
        Vector3 p1 = new Vector3(c.x + rad * Mathf.Cos(a1), 0f, c.z + rad * Mathf.Sin(a1));
        p0.y = w.GroundAt(p0.x, p0.z) + lift;
        p1.y = w.GroundAt(p1.x, p1.z) + lift;
        w.BrA[w.BrN] = new Vector4(p0.x, p0.y, p0.z, lift);
        w.BrB[w.BrN] = new Vector4(p1.x, p1.y, p1.z, 0f);
        w.BrC[w.BrN] = new Vector4(0f, 0f, mass / 8f, 0f);
        w.BrN++;
      }
    }

    // всё, что окно получает мазками за шаг: мисты, пыль взрыва, горящие обломки, puff-ы
    void FeedBrands(Window w, float step) {
      // Strokes are rebuilt from scratch every step; mists take their share first.
      w.BrN = 0;
      if (mistPuffs.Count > 0) FeedMists(w, step);
      float cell = w.Sim.H / w.Sim.R;
      Vector3 sz = w.Size;
      foreach (Blast b in Blasts) {
        if (Tune.DustRings > 0.5f) {
          if (!b.Dusted && b.Owner == w) DustRings(w, b, cell);
        } else if (!b.Dusted && b.Owner == w && b.Age >= 0.5f * b.BurstTime) {
          b.Dusted = true;
          if (w.Sim.Ground && !(w.OnPad && b.Bang <= 0.5f) && (Tune.BlastDust > 0f || b.Dirt > 0f)) {
            float dia = b.FireballDiameter;
            float lift = Mathf.Max(1.5f * cell, 4f);
            float dust = (w.OnPad ? 0f : Tune.BlastDust * Mathf.PI * 0.42f * dia * dia) + 1000f * b.Dirt;
            Vector3 c = w.ToWin(b.World);
            // Two rings at 0.3 and 0.55 of the diameter take 35% and 65% of the dust, split over 8
            // chords each; placement stops when the window is full.
            for (int ring = 0; ring < 2 && w.BrN < Window.Places; ring++) {
              float rad = (ring == 0 ? 0.3f : 0.55f) * dia;
              float share = (ring == 0 ? 0.35f : 0.65f) / 8f;
              for (int s = 0; s < 8 && w.BrN < Window.Places; s++) {
                float a0 = s * Mathf.PI / 4f;
                float a1 = (s + 1) * Mathf.PI / 4f;
                Vector3 p0 = new Vector3(c.x + rad * Mathf.Cos(a0), 0f, c.z + rad * Mathf.Sin(a0));
                Vector3 p1 = new Vector3(c.x + rad * Mathf.Cos(a1), 0f, c.z + rad * Mathf.Sin(a1));
                p0.y = w.GroundAt(p0.x, p0.z) + lift;
                p1.y = w.GroundAt(p1.x, p1.z) + lift;
                w.BrA[w.BrN] = new Vector4(p0.x, p0.y, p0.z, lift);
                w.BrB[w.BrN] = new Vector4(p1.x, p1.y, p1.z, 0f);
                w.BrC[w.BrN] = new Vector4(0f, 0f, dust * share, 0f);
                w.BrN++;
              }
            }
            Debug.Log("[LanriTo] the burst shakes " + (dust / 1000f).ToString("F1") + " kg of dust loose from the ground");
          }
        }
      }
      foreach (Blast b in Blasts) {
        if (b.Brands.Count == 0 || b.Body != w.Body) continue;
        // When BrandGround is set, brands are merged into brandLumps and placed afterwards,
        // heaviest first.
        bool lump = Tune.BrandGround > 0f;
        Vector3d e, up, n;
        b.Axes(out e, out up, out n);
        Vector3d at = b.World;
        foreach (Brand br in b.Brands) {
          // In direct mode a full window leaves the whole method, so puffs are not fed this step
          // either.
          if (w.BrN >= Window.Places && !lump) return;
          float burn = br.Out;
          if (burn <= 0f) continue;
          Vector3 p1 = w.ToWin(at + e * br.Pos.x + up * br.Pos.y + n * br.Pos.z);
          Vector3 move = w.DirToWin((Vector3)(e * br.Vel.x + up * br.Vel.y + n * br.Vel.z)) * step;
          // The stroke covers the distance the brand moved this step.
          Vector3 p0 = p1 - move;
          // A landed brand becomes a vertical stroke as tall as its flame.
          if (Tune.FlameColumn > 0.5f && br.Landed) {
            p0 = p1;
            p1 = p0 + new Vector3(0f, FlameHeight(br.Power, br.Shard != null ? br.Shard.Reach : br.Reach), 0f);
          }
          float r = Mathf.Max(cell, 1.2f);
          float mm = 3f * r;
          // Strokes whose bounding box lies more than 3 radii outside the window are skipped.
          if (Mathf.Max(p0.x, p1.x) < -mm || Mathf.Max(p0.y, p1.y) < -mm || Mathf.Max(p0.z, p1.z) < -mm ||
              Mathf.Min(p0.x, p1.x) > sz.x + mm || Mathf.Min(p0.y, p1.y) > sz.y + mm || Mathf.Min(p0.z, p1.z) > sz.z + mm) continue;
          float fuel = br.Fuel * burn * step;
          if (lump) {
            float heat = br.Power * step * Tune.BrandHeat;
            // Liquid fuel gives soot at 45 per unit of fuel, scaled by the blast's sootiness;
            // solid fuel gives white smoke at 300 per unit.
            float soot = br.Solid ? 0f : 45f * Tune.BrandSmoke * fuel * b.Sooty;
            float white = br.Solid ? 300f * Tune.BrandSmoke * fuel : 0f;
            float near = 1.5f * cell;
            int hit = -1;
            for (int j = 0; j < brandLumps.Count && hit < 0; j++)
              if ((brandLumps[j].P1 - p1).sqrMagnitude < near * near && (brandLumps[j].P0 - p0).sqrMagnitude < near * near) hit = j;
            if (hit < 0) {
              brandLumps.Add(new Lump() { P0 = p0, P1 = p1, R = r, Heat = heat, Soot = soot, White = white, W = br.Power });
            } else {
              Lump l = brandLumps[hit];
              l.Heat += heat; l.Soot += soot; l.White += white; l.W += br.Power;
              brandLumps[hit] = l;
            }
          } else {
            w.BrA[w.BrN] = new Vector4(p0.x, p0.y, p0.z, r);
            w.BrB[w.BrN] = new Vector4(p1.x, p1.y, p1.z, br.Power * step * Tune.BrandHeat);
            w.BrC[w.BrN] = new Vector4(br.Solid ? 0f : 45f * Tune.BrandSmoke * fuel * b.Sooty,
                                       br.Solid ? 300f * Tune.BrandSmoke * fuel : 0f, 0f, 0f);
            w.BrN++;
            w.Quiet = 0f;
          }
        }
      }
      if (brandLumps.Count > 0) {
        // The lumps are sorted by summed power only when they outnumber the free places.
        if (brandLumps.Count > Window.Places - w.BrN) brandLumps.Sort((x, y) => y.W.CompareTo(x.W));
        for (int j = 0; j < brandLumps.Count && w.BrN < Window.Places; j++) {
          Lump l = brandLumps[j];
          w.BrA[w.BrN] = new Vector4(l.P0.x, l.P0.y, l.P0.z, l.R);
          w.BrB[w.BrN] = new Vector4(l.P1.x, l.P1.y, l.P1.z, l.Heat);
          w.BrC[w.BrN] = new Vector4(l.Soot, l.White, 0f, 0f);
          w.BrN++;
          w.Quiet = 0f;
        }
        brandLumps.Clear();
      }
      FeedPuffs(w, step);
    }

    /// <summary>
    /// Same flame curve as Tongue, but the floor is 1.5 times the cube-root size (kw/4200)^(1/3).
    /// At 200 kW with a reach of 0.5: 1.96 − 1.02 = 0.94 m, which beats the floor of 1.5·0.362 ≈
    /// 0.54.
    /// </summary>
    static float FlameHeight(float watts, float reach) {
      float kw = Mathf.Max(watts, 200000f) / 1000f;
      float dst = Mathf.Pow(kw / 4200f, 1f / 3f);
      return Mathf.Max(0.235f * Mathf.Pow(kw, 0.4f) - 2.04f * reach, 1.5f * dst);
    }

    static float PuffPhase (Puff pf) {
      if (Tune.FirePuffing <= 0f) return 0f;
      // The frequency falls with the square root of the diameter: R = 0.5 gives 1.5 Hz.
      float speed = 1.5f / Mathf.Sqrt(Mathf.Max(2f * pf.R, 0.05f));
      // The fractional golden-ratio step of the low 16 bits of Id spreads the phases across puffs.
      float phase = (pf.Id & 0xFFFF) * 0.6180339f % 1f;
      return Mathf.Sin(Mathf.PI * 2f * (speed * Time.time + phase));
    }
    /// <summary>
    /// The factor swings between 1 − a and 1 + a, with a = FirePuffing clamped to 0..1.
    /// </summary>
    static float Puffing(Puff pf) { return 1f + Mathf.Clamp01(Tune.FirePuffing) * PuffPhase(pf); }

    // подтянуть подходящие puff-ы ближайшим согласующим эмиттерам
    void PushFires(Window w) {
      int n = 0;
      float h = w.Sim.H;
      float cell = w.Sim.H / w.Sim.R;
      Vector3 sz = w.Size;
      // Stops when the Pushes pool is used up or the simulation already holds 8 emitters.
      for (int pi = 0; pi < Puffs.Count && n < w.Pushes.Length && w.Sim.Emitters.Count < 8; pi++) {
        Puff pf = Puffs[pi];
        // Only burning, heated, nearly still puffs (speed under 1 m/s) push.
        if (pf.Body != w.Body || pf.Fire <= 0.01f || pf.Heat <= 0f || pf.Vel.sqrMagnitude >= 1f) continue;
        Vector3 loc = w.ToWin(pf.World);
        if (loc.x < 0f || loc.y < 0f || loc.z < 0f || loc.x > sz.x || loc.y > sz.y || loc.z > sz.z) continue;
        float kw = Mathf.Max(pf.Heat, 200000f) / 1000f;
        float dst = Mathf.Pow(kw / 4200f, 1f / 3f);
        float hh = FlameHeight(pf.Heat, pf.R);           // видимая высота из кривой пламени, метры
        float u = Mathf.Max(Mathf.Sqrt(2.72f * dst * dst * dst / hh), 0.6f * pf.R);
        float rr = Mathf.Max(cell, 0.6f * u);
        float len = 0.5f * pf.R + 0.3f * u + hh + rr;
        float x = 0.083f * Mathf.Pow(kw, 0.4f) - 2.04f * pf.R;
        // Speed falls with the cube root of the distance between flame height and x; that distance
        // is floored at 0.5 m.
        float power = 1.03f * Mathf.Pow(0.7f * kw, 1f / 3f) * Mathf.Pow(Mathf.Max(hh - x, 0.5f), -1f / 3f);
        float cap = Mathf.Max(1.2f * u, 1.5f * h);
        // Narrow flames are slowed by u/cap, and the speed pulses with the puff.
        float spd = Tune.FirePush * power * Mathf.Min(1f, u / cap) * Puffing(pf);
        // Emitters are reused from the window's pool and re-added each step. Every scalar load is
        // zeroed, so they only push the gas upward.
        Emitter em = w.Pushes[n++];
        em.On = true; em.Pos = loc; em.Dir = Vector3.up; em.Radius = cap; em.Length = len;
        em.Speed = spd;
        em.Spread = -1f;
        em.T = 0f; em.Fuel = 0f; em.Prod = 0f; em.Vapor = 0f;
        em.Soot = 0f; em.White = 0f; em.Water = 0f; em.Dust = 0f;
        em.VNoise = 0f; em.SNoise = 0f; em.NFreq = 0.3f; em.NRate = 2f;
        em.Made = 0f; em.Carry = Vector3.zero;
        w.Sim.Emitters.Add(em);
        FirePushes++;
      }
    }
    // ближние слить суммированием: тепло, сажа, вода и пыль копятся вместе со всем весом
    void Lumped(Lump add, float near) {
      // Lumps match on end point alone, so the first lump within near absorbs the new one and
      // keeps its own ends.
      for (int j = 0; j < lumps.Count; j++) {
        if ((lumps[j].P1 - add.P1).sqrMagnitude < near * near) {
          Lump a = lumps[j];
          a.R = Mathf.Max(a.R, add.R);
          a.Heat += add.Heat; a.Soot += add.Soot; a.White += add.White; a.Dust += add.Dust; a.Water += add.Water;
          a.W += add.W;
          lumps[j] = a;
          return;
        }
      }
      // Beyond 64 lumps, unmatched additions are dropped.
      if (lumps.Count < 64) lumps.Add(add);
    }

    /// <summary>
    /// Lays mist puffs that feed this window as heat and water strokes.
    /// </summary>
    void FeedMists(Window w, float step) {
      lumps.Clear();
      float h = w.Sim.H / w.Sim.R;
      float near = 1.5f * h;
      Vector3 sz = w.Size;
      for (int j = 0; j < mistPuffs.Count; j++) {
        Puff pf = mistPuffs[j];
        // mistOf runs parallel to mistPuffs by index.
        if (pf.Body != w.Body || !mistOf[j].Into.Contains(w)) continue;
        Vector3 loc = w.ToWin(pf.World);
        float r = Mathf.Max(h, pf.R);
        float mm = 3f * r;
        if (loc.x < -mm || loc.y < -mm || loc.z < -mm ||
            loc.x > sz.x + mm || loc.y > sz.y + mm || loc.z > sz.z + mm) continue;
        // Weight is mostly water; heat counts at 1e-5 per unit, only to break ties.
        Lumped(new Lump() { P0 = loc - w.DirToWin(pf.Vel) * step, P1 = loc, R = r,
          Heat = pf.Heat, Water = pf.Water, W = pf.Water + Mathf.Abs(pf.Heat) * 1e-5f }, near);
      }
      // over the cap: keep the heaviest and scale their heat and water up to the whole
      int cap = Mathf.Min(Window.Places / 4, Window.Places - w.BrN);
      if (lumps.Count > cap && cap > 0) {
        lumps.Sort((a, b) => b.W.CompareTo(a.W));
        float ah = 0f, aw = 0f, kh = 0f, kw = 0f;
        for (int j = 0; j < lumps.Count; j++) { ah += lumps[j].Heat; aw += lumps[j].Water;
                                                if (j < cap) { kh += lumps[j].Heat; kw += lumps[j].Water; } }
        // If the kept lumps hold 8 of 10 units of heat, the factor is 1.25. Heat may be negative,
        // so only a zero sum is guarded.
        float sh = kh != 0f ? ah / kh : 1f, sw = kw > 0f ? aw / kw : 1f;
        for (int j = 0; j < cap; j++) { Lump l = lumps[j]; l.Heat *= sh; l.Water *= sw; lumps[j] = l; }
      }
      // With a cap of 0, nothing is written.
      for (int j = 0; j < lumps.Count && j < cap; j++) {
        Lump l = lumps[j];
        w.BrA[w.BrN] = new Vector4(l.P0.x, l.P0.y, l.P0.z, l.R);
        w.BrB[w.BrN] = new Vector4(l.P1.x, l.P1.y, l.P1.z, l.Heat * step);
        // Mist carries water in BrC.w only; heat and water are rates multiplied by the step.
        w.BrC[w.BrN] = new Vector4(0, 0, 0, l.Water * step);
        w.BrN++;
        w.Quiet = 0f;
      }
      lumps.Clear();
    }

    // puff-ы в окне мазками; у горящих сажа уходит вверх по языку пламени
    void FeedPuffs(Window w, float step) {
      if (Puffs.Count == 0 || w.BrN >= Window.Places) return;
      lumps.Clear();
      float cell = w.Sim.H / w.Sim.R;
      float near = 1.5f * cell;
      Vector3 sz = w.Size;
      for (int j = 0; j < Puffs.Count; j++) {
        Puff pf = Puffs[j];
        if (pf.Body != w.Body) continue;
        Vector3 loc = w.ToWin(pf.World);
        float r = Mathf.Max(cell, pf.R);
        float mm = 3f * r;
        if (loc.x < -mm || loc.y < -mm || loc.z < -mm ||
            loc.x > sz.x + mm || loc.y > sz.y + mm || loc.z > sz.z + mm) continue;
        Vector3 p0 = loc - w.DirToWin(pf.Vel) * step;
        Vector3 p1 = loc;
        // A still fire stands as a vertical stroke as tall as its flame.
        if (Tune.FlameColumn > 0.5f && pf.Fire > 0.01f && pf.Heat > 0f && pf.Vel.sqrMagnitude < 1f) {
          p0 = loc;
          p1 = p0 + new Vector3(0f, FlameHeight(pf.Heat, pf.R), 0f);
        }
        float soot = pf.Soot;
        float heat = pf.Heat;
        if (Tune.SootUp > 0.5f && pf.Fire > 0.01f && pf.Heat > 0f && pf.Soot > 0f) {
          Vector3 vel = w.DirToWin(pf.Vel);
          float speed = vel.magnitude;
          float fh = FlameHeight(pf.Heat, pf.R);
          // The 0.04·speed² term is the square of the 0.2 s drift used in Tongue.
          float len = Mathf.Sqrt(fh * fh + 0.04f * speed * speed);
          // Flames shorter than 2 cells keep their soot at the puff.
          if (len > 2f * cell) {
            Vector3 axis = (new Vector3(0f, 4f, 0f) - vel).normalized;
            float dst = Mathf.Pow(Mathf.Max(pf.Heat, 200000f) / 1000f / 4200f, 1f / 3f);
            float u = Mathf.Max(Mathf.Sqrt(2.72f * dst * dst * dst / len), 0.6f * pf.R);
            float rad = Mathf.Max(cell, 0.6f * u);
            // SootClear starts the soot one radius past the midpoint, but not beyond the tip.
            float from = Tune.SootClear > 0.5f ? Mathf.Min(0.5f * len + rad, len) : 0.5f * len;
            float to = Tune.SootClear > 0.5f ? Mathf.Max(len, 0.5f * len + rad) : len;
            if (Tune.SootTip > 0.5f) {
              float foot = 0.5f * pf.R + 0.3f * u;
              // Lift grows from 0 at 1 m diameter to 0.5 at 10 m and more, moving the soot's start
              // down from the tip toward the middle.
              float lift = 0.5f * Mathf.Clamp01((2f * pf.R - 1f) / 9f);
              from = foot + (1f - lift) * len + 0.5f * rad;
              to = Mathf.Max(foot + len + rad, from + rad);
            }
            bool still = pf.Vel.sqrMagnitude < 1f;
            // For still puffs, FireHeatUp moves that fraction of the heat up with the soot,
            // pulsed; moving puffs leave all heat at the puff.
            float up = still ? Mathf.Clamp01(Tune.FireHeatUp) : 0f;
            float puff = still ? Puffing(pf) : 1f;
            // The soot lump is weighted by its unpulsed soot so the pulse does not change which
            // lumps survive a sort.
            Lumped(new Lump() { P0 = loc + axis * from, P1 = loc + axis * to, R = rad,
              Soot = pf.Soot * puff, Heat = up * pf.Heat * puff, W = pf.Soot }, near);
            heat = (1f - up) * pf.Heat;
            soot = 0f;
          }
        }
        Lumped(new Lump() { P0 = p0, P1 = p1, R = r, Heat = heat, Soot = soot, White = pf.White, Dust = pf.Dust, Water = pf.Water,
          W = soot + pf.White + pf.Dust + pf.Water + Mathf.Abs(heat) * 1e-5f }, near);
      }
      // Sorted by weight only when the lumps outnumber the free places.
      if (lumps.Count > Window.Places - w.BrN) lumps.Sort((a, b) => b.W.CompareTo(a.W));
      for (int j = 0; j < lumps.Count && w.BrN < Window.Places; j++) {
        Lump l = lumps[j];
        w.BrA[w.BrN] = new Vector4(l.P0.x, l.P0.y, l.P0.z, l.R);
        w.BrB[w.BrN] = new Vector4(l.P1.x, l.P1.y, l.P1.z, l.Heat * step);
        w.BrC[w.BrN] = new Vector4(l.Soot * step, l.White * step, l.Dust * step, l.Water * step);
        w.BrN++;
        w.Quiet = 0f;
      }
    }

    /// <summary>
    /// True when w is an inner window of any fire chain.
    /// </summary>
    bool IsFire (Window w) { foreach (KeyValuePair<Window, List<Window>> kv in fires) if (kv.Value.Contains(w)) return true; return false; }
    void Refine(Blast b) {
      Window own = b.Owner;
      // A blast whose window is gone needs no refining.
      if (own == null || !Windows.Contains(own)) { b.Fine = true; return; }
      Window outerw = own;
      List<Window> list = null;
      foreach (KeyValuePair<Window, List<Window>> kv in fires)
        if (kv.Key == own || kv.Value.Contains(own)) { outerw = kv.Key; list = kv.Value; }
      foreach (Blast o in Blasts)
        if (o.Owner == own) {
          // Waits until every blast in the window has finished its burst plus FireAfter of its
          // burn time.
          if (o.Age <= o.BurstTime + Tune.FireAfter * o.BurnTime) return;
          // among the burning, the one with the most burning left in it stays at the centre
          if (!o.Solid && (b.Solid || o.Mass > b.Mass)) b = o;
        }
      int levels = Mathf.RoundToInt(Tune.FireLevels);
      if (S.Quality == "low") levels = Mathf.Min(levels, 1);
      int have = list != null ? list.Count : 0;
      Window last = have > 0 ? list[have - 1] : outerw;
      // Another level needs room under FireLevels, a half cell no finer than 0.75 of S.Cell,
      // ground, a liquid, sooty (at least 0.3), gentle blast, pool fires enabled and oxygen. An
      // outer window that is itself a fire window cannot start a new chain.
      bool any = have < levels && 0.5f * last.Sim.H >= 0.75f * S.Cell - 1e-3f
                 && outerw.Sim.Ground && !b.Solid && b.Sooty >= 0.3f
                 && b.Bang <= 0.5f && Tune.PoolFire > 0f && outerw.Sim.Oxy > 0.5f
                 && (list != null || !IsFire(outerw));
      if (!any) { foreach (Blast o in Blasts) if (o.Owner == own) o.Fine = true; return; }
      // Levels are added at least 0.4 s apart.
      if (have > 0 && last.Age < 0.4f) return;
      Stopwatch sw = Stopwatch.StartNew();
      float dx = last.Sim.H;
      float half = 0.5f * dx;
      // The child keeps the parent's cell counts at half the spacing, so it spans half the extent.
      Vector3 span = new Vector3(last.Sim.Nx, last.Sim.Ny, last.Sim.Nz) * half;
      Vector3 o0 = last.Sim.Origin, sz = last.Size;
      Vector3 c = last.ToFrame(b.World);
      // The origin snaps to the parent grid, centred on the blast in x and z, at the parent's
      // floor.
      Vector3 org = new Vector3(o0.x + Mathf.Round((c.x - 0.5f * span.x - o0.x) / dx) * dx, o0.y,
                                o0.z + Mathf.Round((c.z - 0.5f * span.z - o0.z) / dx) * dx);
      // Clamping keeps the child inside the parent.
      org.x = Mathf.Clamp(org.x, o0.x, o0.x + sz.x - span.x);
      org.z = Mathf.Clamp(org.z, o0.z, o0.z + sz.z - span.z);
      Window w = new Window(Kernels, last, org, 0.5f);
      w.Sim.Ground = true;
      w.Adopt(last, true);
      w.FadeIn = 2.5f;
      w.Fire = true;
      if (Tune.FireLumps > 0.5f) w.LumpCell = outerw.Sim.H / outerw.Sim.R;
      w.Phase = Windows.Count;
      Setup(w);
      outer[w] = last;
      if (list == null) { list = new List<Window>(); fires[outerw] = list; }
      list.Add(w);
      // Inner levels count down to 0 at the innermost. The outer window and up to 4 ancestors
      // continue upward: with two inner levels, the outer window gets 2 and its parent 3.
      for (int j = 0; j < list.Count; j++) list[j].Level = list.Count - 1 - j;     // внешнее окно — всегда выше, для сортировки
      int level = list.Count;
      Window h = outerw;
      for (int y = 0; y < 4 && h != null; y++) {
        h.Level = level++;
        h = outer.TryGetValue(h, out Window hh) ? hh : null;
      }
      // Only liquid-fuel blasts move into the new window; solid ones stay with own.
      foreach (Blast o in Blasts) if (o.Owner == own && !o.Solid) o.Owner = w;
      happened += "fire window made; ";
      Debug.Log($"[LanriTo] the fire a blast left gets a finer window, cells of {half:0.##} m, " +
        $"{b.Age:F1} s after the blast ({sw.Elapsed.TotalMilliseconds:F0} ms)");
    }

    /// <summary>
    /// Collapses a fire chain back into its outer window.
    /// </summary>
    void Coarsen(Window own) {
      List<Window> chain;
      if (!fires.TryGetValue(own, out chain)) return;
      List<Window> outers = new List<Window>(chain);
      for (int j = outers.Count - 1; j >= 0; j--) {
        // Blasts return to own with Fine cleared, so Refine can build a chain again; levels are
        // dropped innermost first.
        foreach (Blast o in Blasts) if (o.Owner == outers[j]) { o.Owner = own; o.Fine = false; }
        if (Windows.Contains(outers[j])) Drop(outers[j]);
      }
      fires.Remove(own);
      int level = 0;
      // Levels restart at 0 for own and rise through up to 3 ancestors.
      for (Window h = own; h != null && level < 4; level++) {
        h.Level = level;
        h = outer.TryGetValue(h, out Window hh) ? hh : null;
      }
    }

    /// <summary>
    /// Profiling only: syncs rt through Atlas, appends the time since the previous mark, and
    /// restarts the clock.
    /// </summary>
    void Mark(string what, RenderTexture rt) {
      if (!profiling) return;
      Atlas.Sync(rt);
      prof.Append(what).Append(' ').Append(profClock.Elapsed.TotalMilliseconds.ToString("F1")).Append("; ");
      profClock.Reset();
      profClock.Start();
    }

    void TickMark(string what) {
      double now = tickClock.Elapsed.TotalMilliseconds;
      // Marks beyond the array are not recorded, but the next interval still starts here.
      if (tickN < tickNames.Length) {
        tickNames[tickN] = what;
        tickMs[tickN] = now - tickMark;
        tickN++;
      }
      tickMark = now;
    }

    void TickEnd() {
      double ms = tickClock.Elapsed.TotalMilliseconds;
      // Logs only when SlowTick is positive, the tick reached it, at least 2 s have passed since
      // the last log, and the lab is chatty.
      if (Tune.SlowTick <= 0f || ms < Tune.SlowTick || Time.realtimeSinceStartup - slowTickLogged < 2f || !VolumetricExplosions.Lab.Chatty) return;
      slowTickLogged = Time.realtimeSinceStartup;
      StringBuilder sb = new StringBuilder("[LanriTo] a slow tick on the processor, " + ms.ToString("F1") + " ms, " + Windows.Count + " windows: ");
      for (int j = 0; j < tickN; j++)
        if (tickMs[j] >= 0.3) sb.Append(tickNames[j]).Append(' ').Append(tickMs[j].ToString("F1")).Append("; ");
      sb.Append("(").Append(tickSteps).Append(" steps; the sources ").Append(tickSrcMs.ToString("F1")).Append(" ms) ");
      if (happened.Length > 0) sb.Append("(").Append(happened.Trim()).Append(")");
      Debug.Log(sb.ToString());
    }

    void PartMark(string what, RenderTexture rt) {
      Atlas.Sync(rt);
      double ms;
      // Adds to a running total per name; a new name starts from 0 and is appended to partNames,
      // keeping first-seen order.
      if (!partMs.TryGetValue(what, out ms)) partNames.Add(what);
      partMs[what] = ms + partClock.Elapsed.TotalMilliseconds;
      partClock.Reset();
      partClock.Start();
    }

    public string Happened => happened;

  }
}
