/*
 * Places and links nested smoke windows around the active vessel, its fires and its blasts. Place
 * builds one window under the vessel, kept as Site when it rests on the ground or Chase when
 * lifted. MakeOuters then stacks coarser windows, each recorded in the outer dictionary under the
 * window it encloses. FireAt and AssignWindows give fires and blasts their own windows;
 * AssignWindows also absorbs finer windows nearby, prunes their leftover outers and limits how
 * many side windows live at once. PartOuters splits outer windows shared by Site and Chase, and
 * HideStockBlasts mutes stock effects near young blasts. Windows and outer are the shared state:
 * every window joins Windows through Setup, and chain walks only see links stored in outer.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace LanriTo
{
    public sealed partial class SmokeFlight : MonoBehaviour
    {
        /// <summary>
        /// Returns a new small window for a fire at p, or null whenever any gate fails; any
        /// exception is logged and also yields null.
        /// </summary>
        internal Window FireAt(CelestialBody body, Vector3d p, float reach = 0f)
        {
            try {
                Vessel vessel = FlightGlobals.ActiveVessel;
                // No fire window while the mod is broken, off or held, in a vacuum, with no
                // unpacked active vessel, or on a body other than the vessel's.
                if (broken || S == null || !S.Enabled || S.Hold || body == null || !body.atmosphere || vessel == null || vessel.packed || vessel.mainBody != body) return null;
                // Small windows use half the full cell counts, so they need SmallBlast on and a
                // full height of at least 48 cells.
                if (Tune.SmallBlast <= 0.5f || S.Ny < 48) return null;
                Camera cam = FlightCamera.fetch != null ? FlightCamera.fetch.mainCamera : null;
                // ArmoryNear above 0 turns on a distance cutoff from the camera; with no camera
                // the cutoff is skipped.
                if (cam != null && Tune.ArmoryNear > 0f && (cam.transform.position - p).magnitude > Tune.ArmoryNear) return null;
                double lat0 = body.GetLatitude(p, false), lon0 = body.GetLongitude(p, false);
                // Height is taken over terrain clamped at 0, so over water it counts from sea
                // level; fires more than ArmoryFireUp + 2 m up get no window.
                if (body.GetAltitude(p) - Math.Max(body.TerrainAltitude(lat0, lon0, true), 0.0) > Tune.ArmoryFireUp + 2.0) return null;
                Window spare = null;
                int small = 0;
                // Counts live small side windows (not Site, Chase, any outer, not full width, not
                // retiring) and keeps the one with the highest Quiet.
                foreach (Window w in Windows)
                {
                    if (w == Site || w == Chase || IsOuter(w) || w.Sim.Nx >= S.Nx || w.Retire >= 0f) continue;
                    small++;
                    if (spare == null || w.Quiet > spare.Quiet) spare = w;
                }
                // With three or more such windows, a new one is made only once the highest Quiet
                // among them has reached ArmoryFireIdle.
                if (small >= 3 && (spare == null || spare.Quiet < Tune.ArmoryFireIdle)) return null;
                float fcell = 0f;
                int fzx = 0;
                if (Tune.ArmoryFireCells > 0f && reach > 0f)
                { // the window just fits what the fire can reach, rounded to a quarter so nearby fires match
                    // Cell size is 2 × reach over ArmoryFireCells, rounded to a quarter metre and
                    // clamped to a quarter through half of S.Cell; with S.Cell 2 and
                    // ArmoryFireCells 40, reach 10 gives 0.5 m and reach 30 gives 1.5, clamped to
                    // 1.0. Without sizing or reach, fcell stays 0.
                    fcell = Mathf.Clamp(Mathf.Round(2f * reach / Tune.ArmoryFireCells * 4f) / 4f, 0.25f * S.Cell, 0.5f * S.Cell);
                    // fzx is set only when the cell falls below the half-cell cap; the 1e-3 margin
                    // absorbs float error at the cap.
                    if (fcell < 0.5f * S.Cell - 1e-3f) fzx = 1;
                }
                Window made = SmallAt(body, p, false, fcell, fzx);
                if (made != null && Tune.ArmoryFireMix > 0.5f)
                {
                    made.Fire = true;
                    Window mark = made;
                    // Flags up to four levels of the new window's outer chain; the walk stops at
                    // the first window with no outer link.
                    for (int lv = 0; lv < 4 && outer.TryGetValue(mark, out Window up); lv++, mark = up) up.FireOuter = true;
                }
                if (made != null) Debug.Log("[LanriTo] fire window made: " + made.Sim.Nx + " cells of " + made.Sim.H.ToString("0.#") + " m, for a fire " + (body.GetAltitude(p) - Math.Max(body.TerrainAltitude(lat0, lon0, true), 0.0)).ToString("F0") + " m over the land or the sea");
                return made;
            } catch (Exception e) { Debug.LogError("[LanriTo] " + e); return null; }
        }

        /// <summary>
        /// Finds the ground point below the vessel by casting from 2 m above its centre of mass
        /// along the local vertical for up to 4000 m on the given layer mask. When the cast misses,
        /// it falls back to the body surface at the vessel's latitude and longitude, with terrain
        /// clamped at sea level.
        /// </summary>
        static Vector3d GroundUnder(Vessel v)
        {
            Vector3d vertical = (v.GetWorldPos3D() - v.mainBody.position).normalized;
            Vector3 from = v.CoM + (Vector3)vertical * 2f;
            if (Physics.Raycast(from, -(Vector3)vertical, out RaycastHit hit, 4000f, 1 << 15)) return hit.point;
            return v.mainBody.GetWorldSurfacePosition(v.latitude, v.longitude, Math.Max(v.terrainAltitude, 0.0));
        }

        // ---- windows: seeding and placement --------------------------------

        void Setup(Window w)
        {
            // Copies the current settings into the window before registering it; a window not
            // added here is never found by the searches over Windows.
            w.Deluge = S.Deluge;
            w.Light.DrawPlumes = S.DrawFlame;
            w.Light.ShadowAmb = S.ShadowAmb;
            Windows.Add(w);
        }

        /// <summary>
        /// Builds the main window at the ground under the vessel, lifts it if the focus rides high,
        /// then stores it as Site or Chase and builds its outers.
        /// </summary>
        void Place(Vessel v, Vector3d focus)
        {
            Window site = new Window(Kernels, v.mainBody, GroundUnder(v), S.Nx, S.Ny, S.Nz, S.Cell);
            site.OnPad = v.LandedOrSplashed && v.landedAt != null && v.landedAt.Contains("LaunchPad");
            site.Paved = Built(v.mainBody, v.GetWorldPos3D(), 0.25f * S.Ny * S.Cell);
            // When the focus sits above 60% of the height, the origin is raised so the focus lands
            // near 75%, snapped to whole cells. With 64 cells of 2 m (128 m) and the focus at 100
            // m, 100 − 96 = 4 lifts the origin 4 m, and that window is no longer a ground window.
            float vf = site.ToFrame(focus).y;
            float top = site.Size.y;
            if (vf > 0.6f * top)
            { // кадр вверх, чтобы ракета не вышла из окна
                site.Sim.Origin.y = Mathf.Max(0f, Mathf.Round((vf - 0.75f * top) / S.Cell) * S.Cell);
                site.Sim.Ground = site.Sim.Origin.y <= 0f;
                site.UpdateFrame();
            }
            // Only a window that still rests on the ground scans terrain, and its frame is
            // refreshed after the scan.
            if (site.Sim.Ground && S.Terrain)
            { site.ScanGround(true); site.UpdateFrame(); }
            Setup(site);
            // A ground window replaces Site and a lifted one replaces Chase, so the other slot
            // keeps its window.
            if (site.Sim.Ground) Site = site; else Chase = site;
            // Only ground windows get the SiteWide widening; TrenchAxis may reset one or both axes
            // back to 1.
            float wide = site.Sim.Ground ? Tune.SiteWide : 1f;
            float wideZ = wide;
            if (site.Sim.Ground && wide > 1f && Tune.SiteWideAxis > 0.5f) TrenchAxis(site, ref wide, ref wideZ);
            MakeOuters(site, focus, site.Sim.Ground ? S.SiteLevels : S.ChaseLevels, wide, wideZ);
            // The spared flag makes this throwaway window happen at most once per instance,
            // however often Place runs.
            if (S.Spare && !spared)
            { spared = true; new Window(Kernels, site, site.Sim.Origin, 1f).Release(); }
            Debug.Log("[LanriTo] window placed: " + S.Nx + " x " + S.Ny + " x " + S.Nz + " cells of " + S.Cell + " m, "
                + (!site.Sim.Ground ? "in the air" : site.OnPad ? "on the launch pad" : "on open ground") + ", air " + site.Sim.RhoAmb.ToString("F3") + " kg/m3 at " + site.Sim.TAmb.ToString("F0") + " K");
        }

        /// <summary>
        /// Marks the blast window and up to four levels of its outers, stopping at the first
        /// missing link.
        /// </summary>
        void MarkBlast(Window own)
        {
            own.ForBlast = true;
            Window mark = own;
            for (int lv = 0; lv < 4 && outer.TryGetValue(mark, out Window up); lv++, mark = up) up.ForBlast = true;
        }

        // each outer window has cells twice as large as the level inside it
        void MakeOuters(Window inner, Vector3d focus, int levels, float wide = 1f, float wideZ = -1f)
        {
            // With outer windows off, the window stands alone and the outer walks find nothing.
            if (!S.Outer) return;
            // The default wideZ of -1 means "same as wide".
            if (wideZ < 0f) wideZ = wide;
            int anx = inner.Sim.Nx, any = inner.Sim.Ny, anz = inner.Sim.Nz;
            // Stops when the next cell would exceed 64 m; from 8 m cells this gives outers of 16,
            // 32 and 64 m, and the next 128 m level is skipped.
            for (int lvl = 0; lvl < levels && inner.Sim.H * 2f <= 64f; lvl++)
            {
                // only the first level is widened along x and z
                float f = (lvl == 0 && wide > 1f) ? wide : 1f, fz = (lvl == 0 && wideZ > 1f) ? wideZ : 1f;
                // Counts always come from the innermost window, so each level keeps the same
                // counts at twice the cell size and spans twice as far. A widened axis is rounded
                // to a multiple of 16 and never shrinks: 64 × 2.5 gives 160, and 64 × 1.3 gives
                // 80.
                int ox = f > 1f ? Mathf.Max(anx, Mathf.RoundToInt(anx * f / 16f) * 16) : anx;
                int oz = fz > 1f ? Mathf.Max(anz, Mathf.RoundToInt(anz * fz / 16f) * 16) : anz;
                // The next level is centred on the one just made, not on the original window.
                inner = MakeOuter(inner, focus, ox, any, oz);
            }
        }

        // widens the first outer window of a pad only across the trench the pad's vents lie along
        void TrenchAxis(Window w, ref float wideX, ref float wideZ)
        {
            // Only a launch pad window keeps any widening.
            if (!w.OnPad) { wideX = wideZ = 1f; return; }
            LanriTo.Sources.FindPadVents();
            // top is the window's centre point, origin plus half its size.
            Vector3 top = w.Sim.Origin + 0.5f * w.Size;
            float sx = 0f, sz = 0f; int nv = 0;
            foreach (Transform v in LanriTo.Sources.PadVents)
            {
                if (v == null) continue;
                Vector3 r = w.ToFrame(v.position) - top;
                // Vents more than 100 m off the centre along x or z are left out of the sums.
                if (Mathf.Abs(r.x) > 100f || Mathf.Abs(r.z) > 100f) continue;
                sx += Mathf.Abs(r.x); sz += Mathf.Abs(r.z); nv++;
            }
            // A window keeps its widening on one axis only when the vents spread at least twice as
            // far along it. Summed offsets of x 10 and z 50 keep it along z alone; a close spread
            // or no vents clears both axes.
            if (sz > 2f * sx && nv > 0) wideX = 1f; else if (sx > 2f * sz && nv > 0) wideZ = 1f; else wideX = wideZ = 1f;
            Debug.Log("[LanriTo] the pad's trench: " + nv + " vents, " + sx.ToString("F0") + " m across x and " + sz.ToString("F0") + " m across z in all; its first outer window widened " + wideX.ToString("0.##") + " times along x, " + wideZ.ToString("0.##") + " along z");
        }


        // the next level out, cells twice as large, centered on the inner window
        Window MakeOuter(Window inner, Vector3d focus, int nx, int ny, int nz)
        {
            // The outer cell is twice the inner one, and the block is first centred on the inner
            // window.
            float H = inner.Sim.H * 2f;
            Vector3 size = new Vector3(nx, ny, nz) * H;
            Vector3 o = inner.Sim.Origin + 0.5f * inner.Size - 0.5f * size;
            // A ground outer shares the inner window's floor. A lifted one puts the focus near 75%
            // of its height, but never drops below the inner floor.
            if (inner.Sim.Ground) o.y = inner.Sim.FloorY;
            else o.y = Mathf.Max(inner.Sim.FloorY, inner.ToFrame(focus).y - 0.75f * size.y);
            // Snapping the origin to whole outer cells keeps the two grids aligned at the 2:1
            // ratio.
            o = new Vector3(Mathf.Round(o.x / H) * H, Mathf.Round(o.y / H) * H, Mathf.Round(o.z / H) * H);
            if (inner.Sim.Ground) o.y = inner.Sim.FloorY; // the rounding must not lift the slab off its own floor: a ground window holds its level always
            return NewOuter(inner, o, nx, ny, nz);
        }

        Window NewOuter(Window inner, Vector3 o, int nx, int ny, int nz)
        {
            // Outer windows are built with Feeds off, so BlastNear, InBlast and the near-window
            // search in AssignWindows skip them.
            Window w = new Window(Kernels, inner, o, 2f, nx, ny, nz);
            w.Feeds = false;
            w.Level = inner.Level + 1;
            // Phase is the window's index before Setup adds it.
            w.Phase = Windows.Count;
            // Only ground outers with cells of 8 m or less scan terrain.
            if (w.Sim.Ground && S.Terrain && w.Sim.H <= 8f) w.ScanGround(false);
            Setup(w);
            // Any earlier outer link from inner is replaced.
            outer[inner] = w;
            return w;
        }

        // whether w is one of inner's outer windows
        bool Around(Window w, Window inner)
        {
            // Walks at most eight links up from inner, which bounds the loop even if the links
            // form a cycle.
            for (int lv = 0; lv < 8 && inner != null && outer.TryGetValue(inner, out Window up); lv++, inner = up)
                if (up == w) return true;
            return false;
        }

        // an outer window of both the standing and the following window
        bool Shared(Window w)
        {
            // True only for an outer window reached from both Site and Chase, never the two main
            // windows themselves.
            return Site != null && Chase != null && w != Site && w != Chase && Around(w, Site) && Around(w, Chase);
        }

        int ChainLength(Window w)
        {
            int n = 0;
            // Counts links up to eight, stopping at the first outer that is no longer in Windows.
            while (n < 8 && outer.TryGetValue(w, out Window up) && Windows.Contains(up)) { n++; w = up; }
            return n;
        }

        // where a shared outer window would have to follow the vessel, the follower gets its own from there on
        void PartOuters(Vector3d focus, Vector3d ahead)
        {
            // Collects Chase's outer chain, then finds the deepest shared window that would have
            // to follow the focus or the point ahead.
            shareChain.Clear();
            Window mark = Chase;
            for (int lv = 0; lv < 8 && outer.TryGetValue(mark, out Window up); lv++, mark = up) shareChain.Add(up);
            int last = -1;
            for (int k = 0; k < shareChain.Count; k++)
                if (Shared(shareChain[k]) && (shareChain[k].WouldFollow(focus) || shareChain[k].WouldFollow(ahead))) last = k;
            // When no shared window would move, Site and Chase keep sharing them all.
            if (last < 0) return;
            Window inner = Chase;
            // Each shared window up to that depth gets a copy for Chase with the inner window's
            // counts at the shared cell size, centred on it across x and z at the same height.
            // Non-shared windows are passed by and become the next inner.
            for (int k = 0; k <= last; k++)
            {
                Window s = shareChain[k];
                if (!Shared(s)) { inner = s; continue; }
                int nx = inner.Sim.Nx, ny = inner.Sim.Ny, nz = inner.Sim.Nz;
                float H = s.Sim.H;
                Vector3 o = s.Sim.Origin + 0.5f * s.Size - 0.5f * new Vector3(nx, ny, nz) * H;
                // NewOuter repoints the inner window's link to the copy, while Site's chain still
                // leads to the original.
                Window w = NewOuter(inner, new Vector3(Mathf.Round(o.x / H) * H, s.Sim.Origin.y, Mathf.Round(o.z / H) * H), nx, ny, nz);
                w.Parted = true;
                // The copy takes its contents from the shared window, so the smoke is not lost at
                // the split.
                w.TakeFrom(s);
                // The copy links on to the next original, which a later pass may replace in turn.
                if (k + 1 < shareChain.Count) outer[w] = shareChain[k + 1];
                inner = w;
                happened += "a shared outer window parted; ";
                Debug.Log("[LanriTo] the follower's " + H.ToString("0.#") + " m outer window parted from the standing window's, the vessel " + Chase.ToFrame(focus).y.ToString("F0") + " m up");
            }
        }

        void HideStockBlasts()
        {
            // The stock effect list is read through reflection from the FXMonger, which is looked
            // up once and cached.
            if (!S.HideStockExplosions || stockBlasts == null) return;
            bool any = false;
            // Nothing is hidden unless some blast is younger than 1.5 s.
            foreach (Blast b in Blasts) if (b.Age < 1.5f) any = true;  // stock objects are hidden only while a blast is young
            if (!any) return;
            if (monger == null) monger = FindObjectOfType<FXMonger>(); if (monger == null) return;
            var list = stockBlasts.GetValue(monger) as List<FXObject>; if (list == null) return;
            foreach (FXObject o in list)
            {
                if (o == null || o.effectObj == null) continue;
                Vector3d ep = o.effectObj.transform.position;
                foreach (Blast b in Blasts)
                {
                    if (b.Age >= 1.5f) continue;
                    // A stock effect counts as near within max(30 m, twice the blast radius).
                    if ((b.World - ep).magnitude > Mathf.Max(30f, 2f * b.Radius)) continue;
                    foreach (ParticleSystem ps in o.systems)
                    {
                        if (ps == null) continue;
                        ParticleSystemRenderer r = ps.GetComponent<ParticleSystemRenderer>();
                        // Renderers are only switched off here, never back on.
                        if (r != null && r.enabled) r.enabled = false;
                    }
                    // One young blast nearby is enough for each effect.
                    break;
                }
            }
        }

        bool BlastNear(Vector3d p)
        {
            // Near means within half a full window's width of a feeding side window, not just
            // inside one.
            float reach = 0.5f * S.Nx * S.Cell;
            foreach (Window w in Windows) if (w != Site && w != Chase && w.Feeds && w.Distance(p) <= reach) return true;
            return false;
        }

        bool InBlast(Vector3d p)
        {
            // Inside only: distance zero or less to a feeding window other than Site or Chase.
            foreach (Window w in Windows) if (w != Site && w != Chase && w.Feeds && w.Distance(p) <= 0f) return true;
            return false;
        }

        bool IsOuter(Window w)
        {
            // A window is an outer if any link points to it; this is a linear scan over outer.
            foreach (var kv in outer) if (kv.Value == w) return true;
            return false;
        }

        void Assign(Blast b)
        {
            // Times creating the blast's windows and Throw, and logs only when they take over 5
            // ms.
            var clock = System.Diagnostics.Stopwatch.StartNew();
            AssignWindows(b);
            Throw(b);
            if (clock.Elapsed.TotalMilliseconds > 5.0)
                Debug.Log("[LanriTo] a blast's windows took " + clock.Elapsed.TotalMilliseconds.ToString("F0") + " ms to make");
        }

        // how far the blast's window is moved ahead along the wreck's horizontal drift
        Vector3d CarryShift(Blast b, Vector3d up, float width, float d)
        {
            // Splits the drift into a vertical part v and a horizontal tangent; airspeed counts
            // the horizontal part and only upward vertical speed.
            double v = Vector3d.Dot(b.Drift, up);
            Vector3d tangent = b.Drift - up * v; float tv = (float)tangent.magnitude;
            float airspeed = Mathf.Sqrt(tv * tv + (float)(Math.Max(v, 0.0) * Math.Max(v, 0.0)));
            // Horizontal drift below 5 m/s moves nothing.
            if (tv < 5f) return Vector3d.zero;
            double p = b.Body.GetPressure(Math.Max(b.Alt, 0.0));
            // Temperature is floored at 60 K and density at 1e-3, so the puff estimate sees
            // neither zero nor negative inputs.
            double temp = Math.Max(b.Body.GetTemperature(Math.Max(b.Alt, 0.0)), 60.0);
            float rho = (float)Math.Max(b.Body.GetDensity(p, temp), 1e-3);
            // The shift is half the puff's travel scaled to its horizontal share, capped so the
            // fireball stays inside. For a 128 m wide window and a 20 m fireball, the cap is 64 −
            // 12 = 52 m.
            float shift = Mathf.Min(0.5f * b.PuffWent(airspeed, rho, 20f, out _) * tv / airspeed, 0.5f * width - 0.6f * d);
            // A cap at or below zero, as in a narrow window with a large fireball, leaves the
            // window in place.
            return shift > 0f ? tangent * ((double)shift / tv) : Vector3d.zero;
        }

        // whether the middle of w's smoke lies inside own
        static bool SmokeIn(Window own, Window w)
        {
            // The bounds are fractions of w's size, so their midpoint is scaled by w.Size and
            // offset from w's corner, both in own's window coordinates.
            Vector3 c = own.ToWin(w.CornerWorld) + Vector3.Scale(0.5f * (w.Light.BoundsLo + w.Light.BoundsHi), w.Size);
            Vector3 sz = own.Size;
            return c.x >= 0 && c.y >= 0 && c.z >= 0 && c.x <= sz.x && c.y <= sz.y && c.z <= sz.z;
        }

        void AssignWindows(Blast b)
        {
            float d = b.FireballDiameter;
            Vector3d own = b.World;
            // near window: the finest feeding window of the body that holds the fireball
            Window near = null;
            // Reuses the finest feeding window on the blast's body that holds the point, or a
            // ground window the point stands on, if each side is at least 2.2 fireball diameters.
            foreach (Window cw in Windows)
                if (cw.Feeds && cw.Body == b.Body && (cw.Distance(own) <= 0f || cw.Sim.Ground && Stands(cw, own)) &&
                    cw.Size.y >= 2.2f * d && cw.Size.x >= 2.2f * d && cw.Size.z >= 2.2f * d &&
                    (near == null || cw.Sim.H < near.Sim.H))
                    near = cw;
            if (near != null)
            {
                // A fire's window is coarsened before a blast takes it over.
                if (fires.ContainsKey(near)) Coarsen(near);

                b.Owner = near;
                return;
            }
            // Cells are sized so 2.6 diameters fit in Ny cells, rounded up to half a metre and
            // never below S.Cell. With d 50 and Ny 64, 2.03 rounds up to 2.5 m.
            float wide = Mathf.Max(S.Cell, Mathf.Ceil(2.6f * d / S.Ny * 2f) / 2f);
            int onx = S.Nx, ony = S.Ny, onz = S.Nz;
            // A small blast fits 2.6 diameters in a quarter of the full height; it gets half the
            // counts at half the cell. With Ny 64 and 2 m cells, that covers fireballs up to about
            // 12.3 m.
            bool small = Tune.SmallBlast > 0.5f && S.Ny >= 48 && 2.6f * d <= 0.25f * S.Ny * S.Cell;
            if (small) { onx /= 2; ony /= 2; onz /= 2; wide = 0.5f * S.Cell; }
            Vector3d up = (own - b.Body.position).normalized;
            Vector3d ownShift = Vector3d.zero;
            Vector3d center = own;
            double lat = b.Lat, lon = b.Lon;
            // With carry on, the centre moves along the drift and the ground lookup uses the moved
            // centre's latitude and longitude.
            if (Tune.BlastCarry > 0.5f)
            {
                ownShift = CarryShift(b, up, onx * wide, d);
                center = own + ownShift;
                lat = b.Body.GetLatitude(center, false); lon = b.Body.GetLongitude(center, false);
            }
            Vector3d gp = Physics.Raycast((Vector3)(center + up * 2.0), -(Vector3)up, out RaycastHit ghit, 4000f, 1 << 15)
                ? (Vector3d)ghit.point : b.Body.GetWorldSurfacePosition(lat, lon, Math.Max(b.Body.TerrainAltitude(lat, lon, true), 0.0));
            gp = OnSea(b.Body, gp, lat, lon);
            Window w = new Window(Kernels, b.Body, gp, onx, ony, onz, wide);
            float vfB = w.ToFrame(own).y;
            float topB = w.Size.y;
            // A blast above half the height gets a lifted window with the blast near 40%, snapped
            // to whole cells; unlike Place, there is no clamp at 0.
            if (vfB > 0.5f * topB)
            { // a blast high above the ground gets a window lifted off it
                w.Sim.Origin.y = Mathf.Round((vfB - 0.4f * topB) / wide) * wide;
                w.Sim.Ground = false;
                w.UpdateFrame();
            }
            if (Tune.BlastSink > 0.5f && w.Sim.Ground && S.Terrain && w.Sim.H <= 8f) { w.ScanGround(true); w.UpdateFrame(); }
            List<Window> absorb = new List<Window>();
            // Absorbs finer windows on the same body whose corner lies within half the new width,
            // excluding windows with a NukeOf; with BlastKeepApart on, their smoke centre must
            // also lie inside.
            foreach (Window m in Windows)
                if (m.Body == b.Body && m.Sim.H < wide && w.Distance(m.CornerWorld) < 0.5f * w.Size.x)
                    if (Tune.BlastKeepApart < 0.5f || SmokeIn(w, m))
                        if (m.NukeOf == null)
                            absorb.Add(m);
            // Coarsest first, so finer content is adopted last.
            absorb.Sort((x, y) => y.Sim.H.CompareTo(x.Sim.H));
            // With NestInherit on, only absorbed windows sharing w's frame are adopted directly.
            if (Tune.NestInherit > 0.5f)
            {
                TakeOthers(w, null);
                foreach (Window m in absorb) if (m.SameFrame(w)) w.Adopt(m, false);
            }
            else foreach (Window m in absorb) w.Adopt(m, false);
            foreach (Window m in absorb) { if (m.OnPad) w.OnPad = true; if (m.Paved) w.Paved = true; }
            List<Window> doomedOuters = new List<Window>();
            // Outers of absorbed plain side windows are doomed; the list grows while the second
            // loop runs, so whole chains above them are collected.
            foreach (Window m in absorb)
            {
                if (m == Site || m == Chase || IsOuter(m) || IsFire(m)) continue;
                if (outer.TryGetValue(m, out Window o) && !absorb.Contains(o) && !doomedOuters.Contains(o)) doomedOuters.Add(o);
            }
            for (int si = 0; si < doomedOuters.Count; si++)
                if (outer.TryGetValue(doomedOuters[si], out Window up2) && !absorb.Contains(up2) && !doomedOuters.Contains(up2)) doomedOuters.Add(up2);
            // the outer windows of the absorbed windows
            List<Window> levelOuters = new List<Window>();
            // Outers of every absorbed window, up to four levels, that survive the drops below are
            // candidates for takeover.
            foreach (Window m in absorb)
            {
                Window o = m;
                for (int lv = 0; lv < 4 && outer.TryGetValue(o, out Window up4); lv++, o = up4)
                    if (!absorb.Contains(up4) && !doomedOuters.Contains(up4) && !levelOuters.Contains(up4)) levelOuters.Add(up4);
            }
            foreach (Window m in absorb) Drop(m);
            foreach (Window m in doomedOuters) if (Windows.Contains(m)) Drop(m);
            Window oldest = null;
            int sides = 0;
            // The test reads (Nx < S.Nx) == small, so only windows of the blast's own size class
            // are counted.
            foreach (Window m in Windows)
                if (m != Site && m != Chase && !IsOuter(m) && m.Sim.Nx < S.Nx == small && m.Retire < 0f && m.NukeOf == null)
                { sides++; if (oldest == null || m.Quiet > oldest.Quiet) oldest = m; }
            // Small blasts allow three such windows and retire the one with the highest Quiet over
            // 2 s; full blasts allow two and drop it at once. w is not yet in Windows, so it is
            // never counted.
            if (sides >= (small ? 3 : 2) && oldest != null)
            {
                if (small) { oldest.Retire = 2f; oldest.RetireSpan = 2f; } else Drop(oldest);
            }
            Setup(w);
            b.Owner = w;
            // the blast's own far field: its outer windows
            MakeOuters(w, own, S.BlastLevels); MarkBlast(w);
            if (Tune.NestInherit > 0.5f)
            {
                // The nest is w plus up to four outers; each outer that takes contents from others
                // fades in over 2.5 s.
                List<Window> nest = new List<Window> { w };
                for (int lv = 0; lv < 4 && outer.TryGetValue(nest[nest.Count - 1], out Window noc); lv++) nest.Add(noc);
                for (int k = 1; k < nest.Count; k++)
                    if (TakeOthers(nest[k], nest) > 0) nest[k].FadeIn = 2.5f;
            }
            else if (small) Inherit(w, own);
            List<Window> orphans = new List<Window>();
            // Other ground windows on the body that meet w or its nest join the candidates as
            // orphans, unless they share w's frame, have a NukeOf, or are outers or fire windows.
            if (Tune.OrphanOuter > 0.5f && Tune.OrphanAny > 0.5f)
                foreach (Window m in Windows)
                    if (m == w || m == Site || m == Chase || levelOuters.Contains(m) || m.Body != w.Body) continue;
                    else if (m.Sim.Ground && !m.SameFrame(w) && m.NukeOf == null && !IsOuter(m) && !IsFire(m) && (Meets(w, m) || MeetsNest(w, m)))
                        { levelOuters.Add(m); orphans.Add(m); }
            if (Tune.OrphanOuter > 0.5f && levelOuters.Count > 0)
            { // outer windows left behind that fit the blast's own outer windows are adopted by them and dropped
                List<Window> stack = new List<Window>();     // the outer windows of the blast's own window
                Window walk = w;
                for (int lv = 0; lv < 4 && outer.TryGetValue(walk, out Window up3); lv++, walk = up3) stack.Add(up3);
                // Candidates go coarsest first.
                levelOuters.Sort((x, y) => y.Sim.H.CompareTo(x.Sim.H));
                foreach (Window o in levelOuters)
                {
                    if (!Windows.Contains(o) || o.Body != w.Body || !o.Sim.Ground) continue;
                    bool over = false;
                    foreach (Window f in stack)
                    {
                        // A nest window fits when its cell is 0.99 to 2.01 times the candidate's;
                        // an orphan needs an equal cell.
                        if (f.Sim.H > 2.01f * o.Sim.H || f.Sim.H < 0.99f * o.Sim.H) continue;
                        if (orphans.Contains(o) && f.Sim.H > 1.01f * o.Sim.H) continue;
                        // The candidate's box, or its smoke bounds with OrphanSmoke on, must lie
                        // inside the nest window grown by one of its cells on every side.
                        Vector3 corner = f.ToWin(o.CornerWorld), lo = corner, hi = lo + o.Size; Vector3 fs = f.Size;
                        if (Tune.OrphanSmoke > 0.5f)
                        { lo = corner + Vector3.Scale(o.Light.BoundsLo, o.Size); hi = corner + Vector3.Scale(o.Light.BoundsHi, o.Size); }
                        float oh = f.Sim.H;
                        if (lo.x >= -oh && lo.y >= -oh && lo.z >= -oh && hi.x <= fs.x + oh && hi.y <= fs.y + oh && hi.z <= fs.z + oh) over = true;
                    }
                    if (!over) continue;
                    Window under = null;
                    // Every nest window whose cell is at least 0.99 times the candidate's adopts
                    // it, coarsest first, so under ends as the finest of them.
                    for (int fi = stack.Count - 1; fi >= 0; fi--)
                        if (stack[fi].Sim.H >= 0.99f * o.Sim.H) { stack[fi].Adopt(o, false); under = stack[fi]; }
                    // Blasts owned by the dropped window move to that finest adopter.
                    if (under != null && Tune.OrphanAny > 0.5f) foreach (Blast s in Blasts) if (s.Owner == o) s.Owner = under;
                    Debug.Log("[LanriTo] the blast's outer windows take over a " + o.Sim.H.ToString("0.#") + " m outer window left by the windows it took (#" + o.Serial + ")");
                    Drop(o);
                }
            }
            happened += "blast window made; ";
            Debug.Log("[LanriTo] blast of " + b.Mass.ToString("F0") + " kg gets its own window, cells of " + wide
                + " m (fireball about " + d.ToString("F0") + " m), the wreck going " + b.Drift.magnitude.ToString("F0") + " m/s"
                + (ownShift.sqrMagnitude > 0 ? ", its window " + ownShift.magnitude.ToString("F0") + " m on along its way" : ""));
        }
    }
}
