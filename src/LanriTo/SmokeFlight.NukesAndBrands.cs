/*
 * Sets nuclear clouds going, keeps a chain of simulation windows on each one, ranks flame glows,
 * and flies burning fragments. Nuke only records a burst and its derived quantities in Nukes.
 * TickNukes builds the burst's windows through AssignNuke on the first tick after that, then ages
 * the burst, gives its windows their roles and floors, and retires them. MeasureNuke writes the
 * cloud's measured middle, top and half-width into the burst, and FollowNukes moves the live
 * windows toward it. PuffGlows fills glows from burning puffs and RankGlows culls and orders them.
 * Throw seeds a blast's fragments once, and FlyBrands moves, lands and places them until Until
 * says they are done.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace LanriTo
{
    public sealed partial class SmokeFlight : MonoBehaviour
    {
        /// <summary>
        /// Returns false, with nothing added, when the lab is off, kt is not positive, the body has
        /// no atmosphere, the air is too thin, a younger cloud exists, or anything throws.
        /// Otherwise it only queues the burst; its windows are built on a later TickNukes.
        /// </summary>
        public bool Nuke(CelestialBody body, Vector3d world, float kt, float rmax, float tlum, float height, float couple, float dirt,
                         bool groundKnown, bool water, Vector3d groundWorld, float topModel, float skirtReach = 0f)
        {
            try
            {
                // Writing the yield test as !(kt > 0f) also turns away a NaN yield.
                if (broken || S == null || !S.Enabled || body == null || !(kt > 0f) || !body.atmosphere) return false;
                double alt = body.GetAltitude(world);
                double kPa = body.GetPressure(alt);
                // GetPressure gives kPa, so times 1000 is Pa, measured against NukeAir standard
                // atmospheres. For example, NukeAir 0.01 needs at least 1013 Pa at the burst.
                if (kPa * 1000.0 < Tune.NukeAir * 101325.0) return false;       // too thin an air for a cloud
                // Bursts that are older than NukeLife but still listed, because their windows are
                // still retiring, do not block a new one.
                foreach (NukeBurst o in Nukes)
                    if (o.Age < Tune.NukeLife) return false;                    // one cloud at a time
                NukeBurst n = new NukeBurst {
                    Body = body, Lat = body.GetLatitude(world, false), Lon = body.GetLongitude(world, false), Alt = alt,
                    Kt = kt, Rmax = rmax, Tlum = tlum, Height = height, Couple = couple, Dirt = dirt,
                    GroundKnown = groundKnown, Water = water, TopModel = topModel, SkirtReach = skirtReach };
                // Without a known ground point, GLat, GLon and GAlt are left unset, and AssignNuke
                // and TickNukes fall back to the terrain or the window origin.
                if (groundKnown)
                {
                    n.GLat = body.GetLatitude(groundWorld, false);
                    n.GLon = body.GetLongitude(groundWorld, false);
                    n.GAlt = body.GetAltitude(groundWorld);
                }
                // The floor of 60 K keeps the temperature ratios below positive and finite. Gamma
                // falls back to 1.4 whenever the body's adiabatic index is not above 1.01.
                double temp = Math.Max(body.GetTemperature(alt), 60.0);
                float gamma = body.atmosphereAdiabaticIndex > 1.01 ? (float)body.atmosphereAdiabaticIndex : 1.4f;
                // Work gets the pressure in Pa and must run first, because the masses below read
                // BallVolume and ShellVolume from the burst.
                n.Work((float)(kPa * 1000.0), (float)temp, gamma, 0.564f * Tune.NukeHeat, Tune.NukeT, Tune.NukeShellT, Tune.NukeOut);
                float rho = (float)Math.Max(body.GetDensity(kPa, temp), 1e-4);
                // At equal pressure, air heated by ΔT has density scaled by T/(T+ΔT). For example,
                // 288 K air heated by 288 K holds half the mass that the same volume of ambient
                // air would.
                float ballMass = n.BallVolume * rho * (float)temp / ((float)temp + Tune.NukeT);
                float shellMass = n.ShellVolume * rho * (float)temp / ((float)temp + Tune.NukeShellT);
                float brown = (Tune.NukeBrown * ballMass + Mathf.Max(Tune.NukeShellBrown, 0f) * shellMass) / 1000f;
                bool land = groundKnown && !water;
                // Over water the dust is zero. Stem and skirt need land, meaning a known ground
                // that is not water.
                float dust = water ? 0f : Tune.NukeDust * couple * dirt * ballMass / 1000f;
                float stem = land && dirt > 0.05f ? 1000f * Tune.NukeStem * kt * dirt : 0f;
                // When the NukeSkirtDirt switch is on, the skirt needs dirt above 0.05 and scales
                // with it. When it is off, any land burst with a reach gets the full skirt.
                float skirt = land && skirtReach > 0f && (Tune.NukeSkirtDirt < 0.5f || dirt > 0.05f)
                    ? 1000f * Tune.NukeSkirt * kt * (Tune.NukeSkirtDirt > 0.5f ? dirt : 1f) : 0f;
                // This is brown's share of everything lifted. For example, brown 2, dust 6 and no
                // stem or skirt gives 0.25. The 0.001 floor keeps an all-zero case from dividing
                // by zero.
                n.BrownShare = brown / Mathf.Max(brown + dust + stem + skirt, 0.001f);
                Nukes.Add(n);
                Debug.Log("[LanriTo] a nuclear explosion of " + kt.ToString("0.###") + " kt, " + height.ToString("F0") + " m over the ground (coupling "
                          + couple.ToString("0.##") + ", dirt " + dirt.ToString("0.##") + "), is this engine's: " + (n.Heat / 1e12f).ToString("F2")
                          + " TJ for its cloud, a fireball " + n.Rf.ToString("F0") + " m round of " + (n.BallVolume / 1e6f).ToString("F2")
                          + " million m3 at +" + Tune.NukeT.ToString("F0") + " K in warm air " + n.Rs.ToString("F0") + " m round ("
                          + (n.ShellVolume / 1e6f).ToString("F1") + " million m3 at +" + Tune.NukeShellT.ToString("F0") + " K), laid over "
                          + n.BurstTime.ToString("F2") + " s; the old engine's rise has its top stop " + topModel.ToString("F0") + " m over it"
                          + (water ? "; over the sea" : "")
                          + (skirtReach > 0f ? "; its front lifts dust out to " + skirtReach.ToString("F0") + " m" : "")
                          + "; its dust " + (100f * n.BrownShare).ToString("F0") + "% its nitrogen oxides' brown");
                return true;
            }
            catch (Exception ex)
            {
                // Any failure is logged and reported as no cloud; the burst was not added, because
                // Add comes after every step that could throw here.
                Debug.LogError("[LanriTo] " + ex);
                return false;
            }
        }

        /// <summary>
        /// Builds the finest window around the burst, takes in the smaller windows it covers,
        /// stacks coarser outer windows on it, and then drops the covered windows. It runs only
        /// from TickNukes, inside a try, and the burst counts as made only if at least one window
        /// reached n.Chain.
        /// </summary>
        private void AssignNuke(NukeBurst n)
        {
            // layerNx scales the cell for vertical resolution: 64 layers give 1, and 32 give 2. Ny
            // is floored at 8.
            float layerNx = 64f / Mathf.Max(S.Ny, 8);
            float topCell = Mathf.Max(Tune.NukeTopCell, S.Cell);
            // Cell = Rf / NukeCells × layerNx, rounded to half metres and clamped between S.Cell
            // and topCell. For example, Rf 400, NukeCells 20 and Ny 64 give 20 m.
            float cell = Mathf.Clamp(Mathf.Round(n.Rf / Mathf.Max(Tune.NukeCells, 1f)
                                                 * layerNx * 2f) / 2f, S.Cell, topCell);
            Vector3d center = n.World;
            // With no known ground, the base sits on the terrain under the burst, with its
            // altitude never taken below 0.
            Vector3d baseWorld = n.GroundKnown ? n.GroundWorld
                : n.Body.GetWorldSurfacePosition(n.Lat, n.Lon, Math.Max(n.Body.TerrainAltitude(n.Lat, n.Lon, true), 0));
            Window w = new Window(Kernels, n.Body, baseWorld, S.Nx, S.Ny, S.Nz, cell);
            w.NukeOf = n;
            Vector3 pos = w.ToFrame(center);
            float frameH = w.Size.y;
            // A burst higher than 45% of the frame lifts the window so the burst sits at 40%,
            // snapped to whole cells, and the window loses its ground. For example, a frame 2000 m
            // high, pos.y 1200 and cell 20 give an origin of 400.
            if (pos.y > 0.45f * frameH)
            {
                w.Sim.Origin.y = Mathf.Round((pos.y - 0.4f * frameH) / cell) * cell;
                w.Sim.Ground = false;
            }
            // The frame is refreshed after the origin may have moved, so the windows found and set
            // up below see its final place.
            w.UpdateFrame();

            List<Window> kids = new List<Window>();
            foreach (Window o in Windows)
            {
                // Only finer, plain windows on the same body are candidates: never Site, Chase,
                // another cloud's window, an outer window or a fire window. They must overlap the
                // new window and hold smoke in it.
                if (o.Body == n.Body && o.Sim.H < cell && o != Site && o != Chase && o.NukeOf == null
                    && !IsOuter(o) && !IsFire(o) && Meets(w, o) && SmokeIn(w, o))
                    kids.Add(o);
            }
            // Either way, each window collected in kids is dropped after the chain is built.
            if (Tune.NestInherit > 0.5f) TakeOthers(w, null);
            else foreach (Window o in kids) w.Adopt(o, false);
            Setup(w);

            // The chain: the finest window first, then coarser ones around it.
            n.Chain.Clear();
            n.Chain.Add(w);
            Window outer = w;
            // Outer levels come only when S.Outer is on, and NukeLevels is clamped to at most 4.
            int levelsWant = S.Outer ? Mathf.Clamp(Mathf.RoundToInt(Tune.NukeLevels), 0, 4) : 0;
            for (int lv = 0; lv < levelsWant; lv++)
            {
                // The loop stops before a level whose doubled cell would pass topCell, so the
                // chain may end shorter than levelsWant.
                if (outer.Sim.H * 2f > topCell + 1e-3f) break;           // already at the coarsest cell
                outer = MakeOuter(outer, center, S.Nx, S.Ny, S.Nz);
                outer.NukeOf = n;
                outer.UpdateFrame();
                n.Chain.Add(outer);
            }
            // MarkBlast is given only the finest window, chain[0].
            MarkBlast(w);                                                //  the finest window

            // The coarser ones take in the other windows they cover, and fade in.
            if (Tune.NestInherit > 0.5f)
                for (int i = 1; i < n.Chain.Count; i++)
                    if (TakeOthers(n.Chain[i], n.Chain) > 0)
                        n.Chain[i].FadeIn = 2.5f;

            // The finer windows it covered have been taken in: they go.
            foreach (Window o in kids) if (Windows.Contains(o)) Drop(o);

            // Until MeasureNuke sees smoke, the cloud is guessed at Rs above the burst in the
            // finest window's frame, with a half-width of Rs. Seen stays false until then.
            n.Owner = w;
            n.Cloud = w.ToFrame(center) + new Vector3(0f, n.Rs, 0f);
            n.Half = n.Rs;
            happened += "nuclear windows made; ";
            string chain = "";
            foreach (Window o in n.Chain) chain += (chain.Length > 0 ? ", " : "") + o.Sim.H.ToString("0.#") + " m (" + o.Size.y.ToString("F0") + " m high)";
            Debug.Log("[LanriTo] the nuclear explosion's windows: " + chain + (kids.Count > 0 ? "; " + kids.Count + " finer windows it covers taken in and gone" : ""));
        }

        /// <summary>
        /// The loop runs backward so that RemoveAt leaves the indices still to visit valid. A
        /// burst's first tick only builds its windows; ageing starts on the tick after.
        /// </summary>
        private void TickNukes(float dt)
        {
            for (int i = Nukes.Count - 1; i >= 0; i--)
            {
                NukeBurst n = Nukes[i];
                if (!n.Made)
                {
                    n.Made = true;
                    System.Diagnostics.Stopwatch sw = System.Diagnostics.Stopwatch.StartNew();
                    try { AssignNuke(n); }
                    catch (Exception ex) { Debug.LogError("[LanriTo] a nuclear cloud's windows could not be made: " + ex); }
                    // An exception in AssignNuke before the first window was added leaves the
                    // chain empty, and the burst is removed here.
                    if (n.Chain.Count == 0) { Nukes.RemoveAt(i); continue; }      // made nothing: dropped
                    Debug.Log("[LanriTo] the nuclear cloud's windows took " + sw.Elapsed.TotalMilliseconds.ToString("F0") + " ms to make");
                    continue;
                }
                n.Age += dt;
                // Windows dropped elsewhere leave the chain, and once none are left the burst
                // goes.
                n.Chain.RemoveAll(w => !Windows.Contains(w));                              // one of them destroyed
                if (n.Chain.Count == 0) { Debug.Log("[LanriTo] the nuclear cloud of " + n.Kt.ToString("0.###") + " kt has gone with its windows, at " + n.Age.ToString("F0") + " s"); Nukes.RemoveAt(i); continue; }
                // Past NukeLife, every window that is not already going gets an 8 s retirement.
                // The burst itself stays listed until those windows are gone.
                bool stop = n.Age > Tune.NukeLife;
                // Owner, StemIn and Level are worked out afresh each tick from the windows that
                // are not retiring, finest first. Retiring windows get no level and keep their old
                // BoundsFloor.
                n.Owner = null;
                n.StemIn = null;
                int level = 0;
                foreach (Window w in n.Chain)
                {
                    if (w.Retire >= 0f) continue;
                    if (stop) { w.Retire = 8f; w.RetireSpan = 8f; }                        // cloud gone: its windows go
                    else
                    {
                        if (n.Owner == null) n.Owner = w;                                  // the finest: its bursts put in
                        if (n.StemIn == null && w.Sim.Ground) n.StemIn = w;                // the one that has the ground in: the stem puts in
                        w.Quiet = 0f; w.Level = level++;
                        // Windows with the ground in, and those above it when the cap floor and a dust skirt
                        // are on, leave out the slabs below a floor over the ground when bounding the cloud.
                        bool side = !w.Sim.Ground && Tune.NukeCapFloor > 0f && n.SkirtReach > 0f && n.GroundKnown;
                        if (Tune.NukeFloor > 0.5f && (w.Sim.Ground || side))
                        {
                            // This is the ground height in window coordinates. Without a known
                            // ground point it is taken as the negative of the origin's height, and
                            // a window holding the ground never puts it below 0.
                            float ground = n.GroundKnown ? w.ToWin(n.GroundWorld).y : -w.Sim.Origin.y;
                            if (w.Sim.Ground) ground = Mathf.Max(ground, 0f);
                            // The floor is at least four cells or the fireball radius above the
                            // ground. Once the cloud is seen and NukeCapFloor is on, it is at
                            // least that fraction of the cloud top.
                            float floor = ground + Mathf.Max(4f * w.Sim.H, n.Rf);
                            if (Tune.NukeCapFloor > 0f && n.Seen) floor = Mathf.Max(floor, ground + Mathf.Clamp01(Tune.NukeCapFloor) * n.Cloud.y);
                            // The floor is turned into a count of slabs, rounded up and clamped to
                            // 0–15. For example, Size.y 2000 with 16 slabs makes 125 m slabs, and
                            // a 300 m floor gives 3.
                            w.Light.BoundsFloor = Mathf.Clamp(Mathf.CeilToInt(floor / (w.Size.y / Mathf.Max(w.Light.SlabsY, 1)) - 1e-3f), 0, 15);
                        }
                        else w.Light.BoundsFloor = 0;
                    }
                }
                // While S.Hold is set, neither measuring nor the retiring of the finest window
                // happens, though the ages and roles above still change.
                if (!stop && !S.Hold)
                {
                    MeasureNuke(n);
                    Window finest = n.Owner;
                    // Once the grown cloud reaches the sides of the finest window, that window goes.
                    if (finest != null && level > 1 && n.Age > Mathf.Max(n.BurstTime + 2f, 8f)
                        && finest.Light.BoundsKnown && finest.Light.Densest > 1e-6f
                        && (finest.Light.AboveFloor == 0 || finest.Light.AboveAny))
                    {
                        Vector3 lo = finest.Light.BoundsLo, hi = finest.Light.BoundsHi;
                        // Above a floor, the x and z extents come from the smoke above the floor,
                        // widened by one slab on each side.
                        if (finest.Light.AboveFloor > 0)
                        {
                            lo.x = finest.Light.AboveLo.x - 1f / finest.Light.SlabsX;
                            hi.x = finest.Light.AboveHi.x + 1f / finest.Light.SlabsX;
                            lo.z = finest.Light.AboveLo.z - 1f / finest.Light.SlabsZ;
                            hi.z = finest.Light.AboveHi.z + 1f / finest.Light.SlabsZ;
                        }
                        // Smoke within 2% of any side retires the finest window in 3 s. On the
                        // next tick the next window in the chain becomes Owner.
                        if (lo.x <= 0.02f || hi.x >= 0.98f || lo.z <= 0.02f || hi.z >= 0.98f)
                        {
                            finest.Retire = 3f; finest.RetireSpan = 3f;
                            Debug.Log("[LanriTo] the nuclear cloud at " + n.Age.ToString("F1") + " s reaches the sides of its " + finest.Sim.H.ToString("0.#") + " m window, which goes: " + NukeNote(n));
                        }
                    }
                    // Logs once each time the age crosses a multiple of 5 s.
                    if (VolumetricExplosions.Lab.Chatty && Mathf.FloorToInt(n.Age / 5f) != Mathf.FloorToInt((n.Age - dt) / 5f))
                        Debug.Log("[LanriTo] " + NukeNote(n));
                }
            }
        }

        /// <summary>
        /// Bounds are fractions 0–1 of each window's size. The first window, finest first, whose
        /// smoke stays clear of its top and sides sets n.Cloud, n.Half and SeenBy. If every window
        /// is retiring or empty, nothing changes.
        /// </summary>
        private void MeasureNuke(NukeBurst n)
        {
            for (int i = 0; i < n.Chain.Count; i++)
            {
                Window w = n.Chain[i];
                SmokeLight L = w.Light;
                if (w.Retire >= 0f || !L.BoundsKnown || L.Densest <= 1e-6f) continue;
                Vector3 lo = L.TightLo, hi = L.TightHi;                                 // the part above the floors
                if (L.AboveFloor > 0)
                {
                    // If no slab above the floor has smoke, a one-slab-wide column at the middle
                    // stands in for the x and z extents. SlabsX is used for z as well.
                    if (L.AboveAny) { lo.x = L.AboveLo.x; hi.x = L.AboveHi.x; lo.z = L.AboveLo.z; hi.z = L.AboveHi.z; }
                    else { lo.x = lo.z = 0.5f - 0.5f / L.SlabsX; hi.x = hi.z = 0.5f + 0.5f / L.SlabsX; }
                }
                // The finest window whose edges the cloud has not reached measures it; the coarsest one
                // always does.
                bool last = i == n.Chain.Count - 1;
                // The cloud counts as too big when it is within 1/32 of the top or of any side;
                // the bottom does not count.
                bool big = hi.y >= 1f - 1f / 32 || lo.x <= 1f / 32 || hi.x >= 1f - 1f / 32
                         || lo.z <= 1f / 32 || hi.z >= 1f - 1f / 32;
                if (!last && big) continue;
                Vector3 size = w.Size;
                Vector3 blo = L.BoundsAt + Vector3.Scale(lo, size), bhi = L.BoundsAt + Vector3.Scale(hi, size);
                // The measured top is capped at 1.5 × max(TopModel, 4·Rs) above the burst. For
                // example, Rs 500 and TopModel 1500 cap it 3000 m above.
                float top = n.Chain[0].ToFrame(n.World).y + 1.5f * Mathf.Max(n.TopModel, 4f * n.Rs);
                n.Cloud = new Vector3(0.5f * (blo.x + bhi.x), Mathf.Min(bhi.y, top), 0.5f * (blo.z + bhi.z));
                n.Half = 0.5f * Mathf.Max(bhi.x - blo.x, bhi.z - blo.z);
                n.Seen = true; n.SeenBy = w.Sim.H;
                return;
            }
        }

        /// <summary>
        /// Only made, seen and unexpired bursts move their windows. With MoveOnStep on, only
        /// windows marked Due move this call, and each gets 32% side margins and top and bottom
        /// margins from NukeTopLo and NukeTopHi.
        /// </summary>
        private void FollowNukes()
        {
            foreach (NukeBurst n in Nukes)
            {
                if (!n.Made || !n.Seen || n.Age > Tune.NukeLife) continue;
                foreach (Window w in n.Chain)
                    if (w.Retire >= 0f || !Windows.Contains(w)) continue;
                    else if (Tune.MoveOnStep <= 0.5f || w.Due)
                    {
                        Vector3 size = w.Size;
                        w.FollowFrame(n.Cloud,
                                      new Vector3(0.32f * size.x, Tune.NukeTopLo * size.y, 0.32f * size.z),
                                      new Vector3(0.32f * size.x, (1f - Tune.NukeTopHi) * size.y, 0.32f * size.z));
                    }
            }
        }

        /// <summary>
        /// Builds the one-line status used by TickNukes' logs: measured top, half-width and middle,
        /// then each window's cell, base height and roles.
        /// </summary>
        private string NukeNote(NukeBurst n)
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            sb.Append("nuclear cloud of ").Append(n.Kt.ToString("0.###")).Append(" kt at ").Append(n.Age.ToString("F1")).Append(" s: ");
            if (n.Seen) sb.Append("top ").Append(n.Cloud.y.ToString("F0")).Append(" m over its ground, ")
                .Append(n.Half.ToString("F0")).Append(" m round, its middle ")
                .Append(n.Cloud.x.ToString("F0")).Append(", ").Append(n.Cloud.z.ToString("F0"))
                .Append(" (seen in the ").Append(n.SeenBy.ToString("0.#")).Append(" m window)");
            else sb.Append("not seen yet");
            sb.Append("; its windows");
            foreach (Window w in n.Chain)
                sb.Append(' ').Append(w.Sim.H.ToString("0.#")).Append(" m from ").Append(w.Sim.Origin.y.ToString("F0")).Append(" m up")
                  .Append(w.Retire >= 0f ? " (going)" : "").Append(w == n.Owner ? " (its burst)" : "")
                  .Append(w == n.StemIn ? " (its stem)" : "").Append(',');
            sb.Append(" the old engine's rise has its top stop ").Append(n.TopModel.ToString("F0")).Append(" m over where it went off");
            return sb.ToString();
        }

        // Each burning puff gets a flame glow: a tail leaning up and against its motion, sized from
        // its heat, longer while it sits still and puffs.
        private void PuffGlows()
        {
            // Pieces of a glow: the tail leans 4:1 toward up against the velocity, so a still puff
            // points straight up and one moving at 4 m/s leans 45° back.
            foreach (Puff p in puffFires)
            {
                Vector3 up = p.Body != null ? (Vector3)(p.World - p.Body.position).normalized : Vector3.up;
                Vector3 vel = p.Vel;
                float speed = vel.magnitude;
                Vector3 tailDir = (4f * up - vel).normalized;
                // Heat is floored at 2e5 before being divided by 1000, so even a faint puff gets a
                // minimum flame.
                float jt = Mathf.Max(p.Heat, 2e5f) / 1000f;
                float tf = Mathf.Pow(jt / 4200f, 0.33333334f);
                float rr = p.R;
                // Tail length is the larger of 0.235·jt^0.4 − 2.04·R and 1.5·tf. For example, Heat
                // 4.2e6 and R 1 give jt 4200 and tf 1, so ym is about 4.56 and, when still, mc is
                // about 0.77.
                float ym = Mathf.Max(0.235f * Mathf.Pow(jt, 0.4f) - 2.04f * rr, 1.5f * tf);
                float vt = 0.2f * speed;
                float k = Mathf.Sqrt(ym * ym + vt * vt), mc = Mathf.Max(Mathf.Sqrt(2.72f * tf * tf * tf / k), 0.6f * rr);
                bool white = p.White > p.Soot;
                // Only puffs slower than 1 m/s puff: their tail is scaled by 1 +
                // 0.25·FirePuffing·PuffPhase.
                float puffing = speed < 1f ? 1f + 0.25f * Mathf.Clamp01(Tune.FirePuffing) * PuffPhase(p) : 1f;
                glows.Add(new Glow {
                    World = p.World + (Vector3d)(tailDir * (0.5f * rr + 0.3f * mc)),
                    R = mc, Tail = tailDir * (k * puffing), Speed = 3f + 0.5f * speed,
                    T = white ? 2700f : 1600f, Opacity = 0.8f * Mathf.Sqrt(Mathf.Clamp01(p.Fire)),
                    Seed = (p.Id & 0xffff) * 0.6180339f % 97f });
            }
        }

        // Only the glows in view are kept, brightest on screen first.
        private void RankGlows(Camera cam, Vector3d eye)
        {
            // Glows out of view are dropped, and the rest are reordered by their apparent size
            // times opacity.
            Transform tr = cam.transform;
            Vector3 fwd = tr.forward, right = tr.right, up = tr.up;
            float tanY = Mathf.Tan(0.5f * cam.fieldOfView * Mathf.Deg2Rad), tanX = tanY * cam.aspect;
            glowRank.Clear();
            for (int i = 0; i < glows.Count; i++)
            {
                Glow g = glows[i];
                Vector3 c = (Vector3)(g.World - eye) + 0.5f * g.Tail;   // the middle of the tail
                // Each glow is bounded by a sphere around its tail's middle, with radius half the
                // tail plus R.
                float rc = 0.5f * g.Tail.magnitude + g.R;
                float z = Vector3.Dot(c, fwd);
                if (z < -rc) continue;                                  // wholly behind the screen
                // This is the size of one pixel at depth z. It is added to the radius so that
                // glows under a pixel are not culled at the edges.
                float pxPerM = 2f * tanY * Mathf.Max(z, 0f) / Mathf.Max(cam.pixelHeight, 1);
                float rp = rc + pxPerM;
                // Side-plane tests: the distance beyond the frustum edge, scaled by sqrt(1 +
                // tan²), is compared with the radius. Glows just behind the eye, within rc, are
                // kept.
                if (Mathf.Abs(Vector3.Dot(c, right)) - tanX * z > rp * Mathf.Sqrt(1f + tanX * tanX)) continue;
                if (Mathf.Abs(Vector3.Dot(c, up)) - tanY * z > rp * Mathf.Sqrt(1f + tanY * tanY)) continue;
                // The key is roughly the angular diameter times opacity. The depth is floored at
                // 0.5 m so near glows do not blow up.
                glowRank.Add(new KeyValuePair<float, int>(2f * rc / Mathf.Max(z + rc, 0.5f) * g.Opacity, i));
            }
            glowRank.Sort((a, b) => b.Key.CompareTo(a.Key));            // brightest first
            glowKeep.Clear();
            foreach (KeyValuePair<float, int> p in glowRank) glowKeep.Add(glows[p.Value]);
            glows.Clear();
            glows.AddRange(glowKeep);
        }

        // A blast throws burning fragments, more and faster the heavier it is: upward off the ground,
        // any way in the air.
        private void Throw(Blast b)
        {
            // Nothing is thrown when fragments are off, the blast already has fragments, or Bang
            // is over 0.5. So at most one throw per blast while its list is non-empty.
            if (Tune.Brands <= 0f || b.Brands.Count > 0 || b.Bang > 0.5f) return;
            float mt = Mathf.Max(b.Mass / 1000f, 0.02f);
            // The count is Brands × (2 + 1.45·sqrt(tonnes)), clamped to 0–16. For example, 4 t
            // with Brands 1 gives 5 fragments at up to about 32 m/s.
            int n = Mathf.Clamp(Mathf.RoundToInt(Tune.Brands * (2f + 1.45f * Mathf.Sqrt(mt))), 0, 16);
            float speed = Tune.BrandSpeed * 22f * Mathf.Pow(mt, 0.27f);
            float r = b.Radius;
            Vector3d ax, ay, az;
            b.Axes(out ax, out ay, out az);
            Vector3 drift = new Vector3((float)Vector3d.Dot(b.Drift, ax), (float)Vector3d.Dot(b.Drift, ay), (float)Vector3d.Dot(b.Drift, az));
            // Drift is expressed along the blast's own axes, so its y part is along ay.
            if (b.Owner != null && b.Owner.Sim.Ground && drift.y < 0f) drift.y = 0f;       // ground blocks sinking
            for (int i = 0; i < n; i++)
            {
                float ph = UnityEngine.Random.value * 2f * Mathf.PI;
                // On the ground, or with no owner, elevation is 15°–80°, with pow(u, 0.8) leaning
                // toward steeper angles. In the air, asin(2u − 1) with a uniform ph spreads
                // directions evenly over the sphere.
                float th = (15f + 65f * Mathf.Pow(UnityEngine.Random.value, 0.8f)) * Mathf.Deg2Rad;
                if (b.Owner != null && !b.Owner.Sim.Ground) th = Mathf.Asin(2f * UnityEngine.Random.value - 1f);    // any way in the air
                Vector3 dir = new Vector3(Mathf.Cos(th) * Mathf.Cos(ph), Mathf.Sin(th), Mathf.Cos(th) * Mathf.Sin(ph));
                float e = UnityEngine.Random.value;
                Brand br = new Brand { Solid = b.Solid };
                br.Pos = dir * 0.8f * r + new Vector3(0f, 0.3f * r, 0f);
                // Each fragment gets 40–100% of speed along its direction, plus the blast's drift.
                br.Vel = drift + dir * speed * (0.4f + 0.6f * UnityEngine.Random.value);
                br.Beta = 80f + 270f * UnityEngine.Random.value;                 // kg/m^2 — cinders to stones
                // Solid fragments burn 8–33 s. Liquid ones burn 4–18 s, with e² skewing them
                // short.
                br.Life = b.Solid ? 8f + 25f * e : 4f + 14f * e * e;
                if (Tune.BrandOxy > 0.5f && !b.Solid && b.Body != null && b.Body.atmosphere && !b.Body.atmosphereContainsOxygen)
                    br.Life = Mathf.Min(br.Life, 1f + 2f * e);    // no oxygen around: only what it carries burns

                br.Fuel = (b.Solid ? 4f : 1f) * 0.25f * Mathf.Pow(mt, 0.33f) * (0.5f + UnityEngine.Random.value); // m/s of steady burn
                // The solid factor cancels inside the root, so Reach tracks the random part of the
                // fuel and tonnage. For example, liquid, 1 t and u 0.5 give fuel 0.25 and a reach
                // of about 0.42, clamped to 0.25–2.5.
                br.Reach = Mathf.Clamp(0.5f * Mathf.Sqrt(br.Fuel / ((b.Solid ? 4f : 1f) * 0.35f)) * (0.8f + 0.4f * UnityEngine.Random.value), 0.25f, 2.5f);
                br.Spin = UnityEngine.Random.onUnitSphere * (2f + 7f * UnityEngine.Random.value);
                br.Turn = UnityEngine.Random.rotation;
                br.Seed = 100f * UnityEngine.Random.value;
                b.Brands.Add(br);
            }
            Debug.Log("[LanriTo] the blast throws " + n + " burning fragments, the fastest at " + speed.ToString("F0") + " m/s, " + b.Shells.Count + " parts' shapes");
        }

        /// <summary>
        /// Moves a blast's fragments for one step in its local axes. It lands them on scenery found
        /// by raycast, removes them in the sea or when done, and places each one's piece, making at
        /// most three pieces a frame across all blasts.
        /// </summary>
        private void FlyBrands(Blast b, float dt)
        {
            if (b.Brands.Count == 0) return;
            Vector3d ax, ay, az;
            b.Axes(out ax, out ay, out az);
            Vector3d o = b.World;
            // Without an owner window, the air and gravity fall back to 9.81 m/s² and 1.2 kg/m³.
            float grav = b.Owner != null ? b.Owner.Sim.Grav : 9.81f;
            float rhoA = b.Owner != null ? b.Owner.Sim.RhoAmb : 1.2f;
            // The parts' shapes: its own, or else those of the nearest blast on the same body that has any
            List<object> shells = b.Shells;
            if (shells.Count == 0 && Tune.ShellsShared > 0.5f)
            {
                // Only blasts on the same body within 1000 m can lend shells. The nearest with any
                // wins, and the log comes once per blast through Borrowed.
                double best = 1000.0;
                foreach (Blast o2 in Blasts)
                    if (o2 != b && o2.Body == b.Body && o2.Shells.Count > 0)
                    {
                        double d = (o2.World - b.World).magnitude;
                        if (d < best) { best = d; shells = o2.Shells; }
                    }
                if (shells.Count > 0 && !b.Borrowed)
                {
                    b.Borrowed = true;
                    Debug.Log("[LanriTo] a blast with no parts' shapes borrows " + shells.Count + " of a blast " + best.ToString("F0") + " m off for its fragments");
                }
            }
            bool shard = Tune.BrandShards > 0.5f && MakeShard != null && shells.Count > 0;
            // per frame: how many pieces were made, and how long that took
            if (shardFrame != Time.frameCount)
            {
                if (shardsMade > 0) Debug.Log("[LanriTo] " + shardsMade + " burning fragments' pieces of the rocket made in " + shardMs.ToString("F1") + " ms");
                // The counters are shared by every blast. The first call in a new frame logs the
                // last frame's total and resets them.
                shardFrame = Time.frameCount; shardsMade = 0; shardMs = 0f;
            }
            // axes turns local z into az and local y into ay, so the fragments' Turn is applied in
            // blast space.
            Quaternion axes = Quaternion.LookRotation((Vector3)az, (Vector3)ay);

            for (int i = b.Brands.Count - 1; i >= 0; i--)
            {
                Brand br = b.Brands[i];
                br.Age += dt;
                // A fragment goes once Until is reached, or once it has fallen 600 m below the
                // blast origin along ay.
                if (br.Age >= Until(br) || br.Pos.y < -600f)                 // out
                {
                    DropShard(br);
                    b.Brands.RemoveAt(i);
                    continue;
                }
                // its piece: made once, at most three a frame, while it still burns
                if (br.Shard == null && shard && !br.NoShard && shardsMade < 3 && br.Age < br.Life)
                {
                    shardsMade++;
                    System.Diagnostics.Stopwatch sw = System.Diagnostics.Stopwatch.StartNew();
                    try { br.Shard = MakeShard(shells[UnityEngine.Random.Range(0, shells.Count)], br.Reach); }
                    catch (Exception ex) { br.Shard = null; Debug.LogWarning("[LanriTo] a fragment's piece could not be made: " + ex.Message); }
                    if (br.Shard == null) br.NoShard = true;
                    shardMs += (float)sw.Elapsed.TotalMilliseconds;
                }
                // Landed fragments skip physics, the raycast and the ocean test.
                if (br.Landed) { PlaceShard(br, o, ax, ay, az, axes); continue; }    // a fragment on the ground keeps its place until it goes
                // gravity, and drag against its ballistic coefficient
                br.Vel += (new Vector3(0f, -grav, 0f) - 0.5f * rhoA * br.Vel.magnitude / br.Beta * br.Vel) * dt;
                Vector3 np = br.Pos + br.Vel * dt;
                // they fly until they hit the ground
                Vector3d a = o + ax * br.Pos.x + ay * br.Pos.y + az * br.Pos.z;
                Vector3d pa = o + ax * np.x + ay * np.y + az * np.z;
                Vector3 sg = (Vector3)(pa - a);
                float dg = sg.magnitude;
                RaycastHit gh;
                if (dg > 0.0001f && Physics.Raycast((Vector3)a, sg / dg, out gh, dg, 32768))    // layer 15: the scenery
                {
                    Vector3d lo = (Vector3d)gh.point - o;
                    // The fragment rests 0.4 m above the hit along ay. PlaceShard takes part of
                    // that back when it draws the piece.
                    br.Pos = new Vector3((float)Vector3d.Dot(lo, ax), (float)Vector3d.Dot(lo, ay) + 0.4f, (float)Vector3d.Dot(lo, az));
                    br.Vel = Vector3.zero; br.Landed = true; br.Down = br.Age; br.Spin = Vector3.zero;   // it lies where it fell
                    // Only liquid-fuel fragments keep burning on the ground, and only when
                    // BrandGround is positive.
                    if (Tune.BrandGround > 0f && !br.Solid) GroundFire(br);   // unburnt liquid fuel burns on on the ground
                }
                else br.Pos = np;
                // On an ocean body, a new position more than 0.5 m below sea level removes the
                // fragment, even one that has just landed.
                if (b.Body.ocean && b.Body.GetAltitude(pa) < -0.5) { DropShard(br); b.Brands.RemoveAt(i); continue; }
                float w = br.Spin.magnitude;                                 // they tumble (they are bits of rocket)
                // Spin is in rad/s, so the angle is turned into degrees for AngleAxis and applied
                // before the old Turn.
                if (w > 1e-3f) br.Turn = Quaternion.AngleAxis(w * dt * Mathf.Rad2Deg, br.Spin / w) * br.Turn;
                PlaceShard(br, o, ax, ay, az, axes);                         // the piece, with its flame, where the fragment is
            }
        }

        // A fragment that lands with fuel left burns on on the ground at a lower rate, for at most
        // five minutes more.
        private static void GroundFire(Brand br)
        {
            // Needs more than 0.2 s of burn left and some fuel. Otherwise Life and Fuel stay as
            // they were.
            if (br.Life <= br.Age + 0.2f || br.Fuel <= 0f) return;
            float f = br.Age / br.Life;
            // The fuel left follows 0.8 − f up to 60% of life, then 1.25(1 − f)², and both give
            // 0.2 at f = 0.6. For example, Fuel 1, Life 10 and Age 3 give 5.
            float left = br.Fuel * br.Life * (f < 0.6f ? 0.8f - f : 1.25f * (1f - f) * (1f - f));
            float gr = Mathf.Min(Tune.BrandGround * 0.055f * Mathf.PI * br.Reach * br.Reach, br.Fuel);
            if (gr <= 0f || left <= 0f) return;
            // The ground burn runs at rate gr. For example, Reach 1 and BrandGround 1 give gr ≈
            // 0.173, so end ≈ (28.9 + 3)/0.8 ≈ 39.9 s, capped at 300 s past now.
            float end = Mathf.Min((left / gr + br.Age) / 0.8f, br.Age + 300f);
            // Life is only replaced when the current age would be under 60% of the new end.
            if (br.Age / end < 0.6f) br.Life = end;
            br.Fuel = gr;
        }

        // How long a fragment lasts: its burn, and with a piece a while longer, shorter once it has landed
        private static float Until(Brand br)
        {
            if (br.Shard == null) return br.Life;
            // A fragment with a piece lasts 60 s past its burn in flight. Once landed, it lasts 20
            // s past the later of burn end and landing.
            return br.Landed ? Mathf.Max(br.Life, br.Down) + 20f : br.Life + 60f;
        }

        private static void PlaceShard(Brand br, Vector3d o, Vector3d e, Vector3d up, Vector3d n, Quaternion axes)
        {
            if (br.Shard == null) return;
            // The glow band is 0.35–1 while burning. After that it decays from 0.35 with an 8 s
            // e-folding.
            float band = br.Age < br.Life ? 0.35f + 0.65f * br.Out : 0.35f * Mathf.Exp(-(br.Age - br.Life) / 8f);
            // The landed piece sits 0.2·Reach above the hit point, because this takes back all but
            // that of the 0.4 m lift. The last argument fades it over its final 2 s.
            Vector3 p = br.Landed ? br.Pos - new Vector3(0f, 0.4f - 0.2f * br.Shard.Reach, 0f) : br.Pos;   // half-buried
            try { br.Shard.Place(o + e * p.x + up * p.y + n * p.z, axes * br.Turn, band, Mathf.Clamp01((Until(br) - br.Age) / 2f)); }
            catch (Exception) { DropShard(br); br.NoShard = true; }
        }

        private static void DropShard(Brand br)
        {
            // Removal errors are swallowed. The reference is cleared, so later calls do nothing.
            if (br.Shard == null) return;
            try { br.Shard.Remove(); } catch (Exception) { }
            br.Shard = null;
        }

        private static void DropShards(Blast b)
        {
            // Only the pieces go here; the fragments stay in b.Brands.
            foreach (Brand br in b.Brands) DropShard(br);
        }

    }
}
