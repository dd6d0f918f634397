/*
 * Runs the smoke windows' per-frame bookkeeping. Trail windows are made over the coarsest window
 * above the follower and listed in keepers. Whenever more than S.TrailWindows of them are live,
 * neighbouring same-grid pairs are folded into coarser ones, or the first live one is retired.
 * Drop unlinks a window from Windows, keepers, the outer and fires maps and the blasts. Tick runs
 * the pellets, hits and vapour before Frame, clears the per-frame lists, steps the missile trails
 * and switches the camera hook. FrameNote and SetWind write the log line and the static
 * Window.Wind.
 */
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace LanriTo
{
    /// <summary>
    /// The experiment's player: a movable window holding the finest sheet, a couple of coarser
    /// sheets around it feeding it boundary values, and at most one outer sheet so big plumes
    /// aren't chopped off.
    /// </summary>
    public sealed partial class SmokeFlight : MonoBehaviour
    {
        /// <summary>
        /// The coarsest window above inner, following the outer links for at most eight hops.
        /// null if inner is null.
        /// </summary>
        private Window Coarsest(Window inner)
        {
            Window o;
            // Stops at the first window with no outer link and returns it. With Chase → A → B and
            // no link from B, the result is B; with no link at all it is inner itself.
            for (int hop = 0; hop < 8 && inner != null && outer.TryGetValue(inner, out o); inner = o, hop++) { }
            return inner;
        }

        /// <summary>
        /// Make another trail window over the coarsest window above the follower, unless a window
        /// of the same grid already covers that spot. When more than S.TrailWindows trail windows
        /// are live, pairs are merged, or else the oldest one is retired.
        /// </summary>
        private void KeepTrail()
        {
            Window c = Coarsest(Chase);
            // c == Chase means the follower has no coarser window above it, so there is nothing to
            // lay a trail over.
            if (c == null || c == Chase || !Windows.Contains(c) || Shared(c)) return;
            // one is enough: a window of the same grid within half a window of this one
            Vector3 csz = c.Size;
            foreach (Window d in Windows)
                if (d != c && d.SameGrid(c) && !Around(d, Chase))
                {
                    Vector3 dd = d.Sim.Origin - c.Sim.Origin;
                    // The test is per axis against half of c's size. With csz.x = 400, a same-grid
                    // window whose origin is 150 m off in x blocks a new one, provided y and z are
                    // also within half.
                    if (Mathf.Abs(dd.x) <= 0.5f * csz.x && Mathf.Abs(dd.y) <= 0.5f * csz.y && Mathf.Abs(dd.z) <= 0.5f * csz.z) return;
                }
            // Counters are snapshot here so the log reports only the kernel and volume cost of
            // making this one window.
            System.Diagnostics.Stopwatch tw = System.Diagnostics.Stopwatch.StartNew();
            double gm0 = Kernels.GetMs, vm0 = Atlas.MakeMs;
            int gn0 = Kernels.GetNew, vn0 = Atlas.MadeNew;
            // over the coarsest one: every finer one's inflow runs over it
            Window w = new Window(Kernels, c, c.Sim.Origin, 1f);
            string tset = "made in " + tw.Elapsed.TotalMilliseconds.ToString("F0") + " ms (its kernels " + (Kernels.GetMs - gm0).ToString("F0") + " ms, " + (Kernels.GetNew - gn0) + " of them new; its volumes " + (Atlas.MakeMs - vm0).ToString("F0") + " ms, " + (Atlas.MadeNew - vn0) + " of them new)";
            w.Feeds = false;
            w.Level = c.Level;
            w.Phase = Windows.Count;
            // The ground scan is done only on grids with ground, with terrain on and with cells of
            // at most 8 m.
            if (w.Sim.Ground && S.Terrain && w.Sim.H <= 8f) w.ScanGround(false);
            Setup(w);
            // and the host's own light, so a freshly made one doesn't start from a blank one
            if (Tune.TrailLightCopy > 0.5f) w.LightFrom(c);
            keepers.Add(w);
            happened += "trail window made; ";
            if (VolumetricExplosions.Lab.Chatty) Debug.Log("[LanriTo] trail window " + keepers.Count
                + " made, cells of " + w.Sim.H.ToString("0.#")
                + " m, its floor at " + w.Sim.Origin.y.ToString("F0") + " m, " + tset);
            int live = 0;
            // Live means not yet retiring (Retire < 0); retiring windows still in keepers don't
            // count toward the cap.
            foreach (Window k in keepers) if (k.Retire < 0f) live++;
            // A merge retires two windows and adds one, and a forced retire removes one, so each
            // round lowers live by one. With a cap of 3 and 5 live, two rounds run, and never more
            // than eight.
            for (int hop = 0; hop < 8 && live > S.TrailWindows; hop++)
            {
                if (MergeOldest()) { live--; continue; }
                // no pair to merge: let the oldest one go
                for (int i = 0; i < keepers.Count; i++) if (keepers[i].Retire < 0f)
                    { keepers[i].Retire = 6f; keepers[i].RetireSpan = 6f; live--; break; }
            }
        }

        /// <summary>
        /// Fold the pair of neighbouring trail windows on the same grid that lies farthest from the
        /// camera for its cell size into one of twice the cell size. False if there is no such pair
        /// whose merged cells stay within 128 m.
        /// </summary>
        private bool MergeOldest()
        {
            Camera cam = FlightCamera.fetch != null ? FlightCamera.fetch.mainCamera : null;
            int pick = -1;
            float best = -1f;
            // Only adjacent list entries are paired, so windows must sit next to each other in
            // keepers to merge.
            for (int i = 0; i + 1 < keepers.Count; i++)
            {
                Window a = keepers[i], b = keepers[i + 1];
                if (a.Retire >= 0f || b.Retire >= 0f) continue;
                // The doubled cell must stay at or under 128 m, so a pair of 64 m windows can
                // merge but a pair of 128 m windows can't.
                if (!a.SameGrid(b) || a.Sim.H * 2f > 128f) continue;
                // The score is the nearer window's camera distance plus one, per metre of cell.
                // For 4 m cells at 399 m it is 400 / 4 = 100, which beats 8 m cells at 600 m
                // (about 75). Without a camera, keepers.Count - i favours earlier pairs.
                float d = cam != null ? Mathf.Min(a.Distance(cam.transform.position), b.Distance(cam.transform.position)) + 1f : keepers.Count - i;
                d /= a.Sim.H;
                if (d > best) { best = d; pick = i; }
            }
            if (pick < 0) return false;
            Window x = keepers[pick], y = keepers[pick + 1];
            float h = x.Sim.H * 2f;
            Vector3 sz = x.Size, at = x.Sim.Origin - new Vector3(0.5f * sz.x, 0f, 0.5f * sz.z);
            // The corner is shifted by half a window in x and z, then snapped down to multiples of
            // the new cell. Origin x 100 with size 64 and h = 8 gives 68 and then 64.
            at = new Vector3(Mathf.Floor(at.x / h) * h, Mathf.Floor(at.y / h) * h, Mathf.Floor(at.z / h) * h);
            Window w = new Window(Kernels, x, at, 2f);
            w.Feeds = false;
            w.Level = x.Level + 1;
            w.Phase = Windows.Count;
            Setup(w);
            // GentleFirst is set after Setup, from the same light-copy setting trail making uses.
            w.GentleFirst = Tune.TrailLightCopy > 0.5f;
            // Both sources are read into w while they are still unretired.
            w.TakeFrom(x);
            w.TakeFrom(y);
            // Inserting at pick keeps w in the pair's place in the order, with x and y moving to
            // pick + 1 and pick + 2.
            keepers.Insert(pick, w);
            x.Retire = 1f; x.RetireSpan = 0f;
            y.Retire = 1f; y.RetireSpan = 0f;
            happened += "two trail windows merged; ";
            if (VolumetricExplosions.Lab.Chatty) Debug.Log("[LanriTo] two trail windows of " + x.Sim.H.ToString("0.#")
                + " m cells merged into one of " + h.ToString("0.#") + " m");
            return true;
        }

        /// <summary>Where every one of the subsystem's volumes is, for the frame log.</summary>
        public string FrameNote()
        {
            StringBuilder sb = new StringBuilder();
            // Positions in the line are logged relative to this origin, or to zero when there is
            // no space centre.
            Vector3 o = SpaceCenter.Instance != null ? SpaceCenter.Instance.transform.position : Vector3.zero;
            // The line is comma-separated: frame, time, frame time in ms, origin, then the windows
            // separated by " | ", then what happened.
            sb.Append(Frames).Append(',').Append(Time.time.ToString("F3")).Append(',')
              .Append((1000f * Time.unscaledDeltaTime).ToString("F1")).Append(',').Append(o.x.ToString("F2"))
              .Append(' ').Append(o.y.ToString("F2")).Append(' ').Append(o.z.ToString("F2")).Append(',');
            foreach (Window w in Windows)
            {
                // Roles are tested in order, so a window that is Site is logged as site even if it
                // is also in keepers.
                sb.Append(w.Sim.H.ToString("0.#")).Append(w == Site ? "m site" : w == Chase ? "m follower"
                    : IsOuter(w) ? "m outer" : keepers.Contains(w) ? "m trail" : "m own");
                if (w.Asleep) sb.Append(" asleep");
                if (w.SteppedNow) sb.Append(" stepped");
                if (w.Lit) sb.Append(" lit");
                if (w.MovedNow != Vector3Int.zero)
                    sb.Append(" moved ").Append(w.MovedNow.x).Append(' ')
                      .Append(w.MovedNow.y).Append(' ').Append(w.MovedNow.z);
                if (w.Light.Fade < 1f) sb.Append(" fading ").Append(w.Light.Fade.ToString("F2"));
                // Pass 1 is logged near, pass 2 far, and anything else undrawn; asleep windows get
                // no pass word.
                if (!w.Asleep) sb.Append(w.Pass == 1 ? " near"
                    : w.Pass == 2 ? " far" : " undrawn");
                sb.Append(" | ");
            }
            // happened is appended here but not reset by this method.
            sb.Append(',').Append(happened);
            return sb.ToString();
        }

        /// <summary>Remove a window from the set, from the outer links and (its sheet) from all of them.</summary>
        private void Drop(Window w)
        {
            happened += "dropped a " + w.Sim.H.ToString("0.#") + " m window; ";
            Windows.Remove(w);
            keepers.Remove(w);
            foreach (Window o in Windows) o.Forget(w);
            Window o2;
            // o2 is read before the link is removed so a fire window's blasts can be handed to it
            // below.
            if (outer.TryGetValue(w, out o2)) outer.Remove(w);
            if (IsFire(w))
            {
                foreach (KeyValuePair<Window, List<Window>> p in fires) p.Value.Remove(w);
                // Blasts move to the outer window only if it is still in the set; otherwise they
                // stay with w and are aged out below.
                if (o2 != null && Windows.Contains(o2))
                    // blasts of a dropped fire window go on from its outer window
                    foreach (Blast b in Blasts) if (b.Owner == w) b.Owner = o2;
            }
            fires.Remove(w);
            List<Window> gone = new List<Window>();
            // Keys are gathered first because the dictionary can't be changed while it is
            // enumerated.
            foreach (KeyValuePair<Window, Window> p in outer) if (p.Value == w) gone.Add(p.Key);
            foreach (Window g in gone) outer.Remove(g);
            if (Site == w) Site = null;
            if (Chase == w) Chase = null;
            // blasts still owned by w are aged out
            foreach (Blast b in Blasts) if (b.Owner == w) b.Age = 1e9f;
            // Release comes last, after no set, map or blast refers to w.
            w.Release();
        }

        public void Tick()
        {
            // Laid is cleared every frame, even when smoke is off.
            Window.Laid.Clear();
            if (broken || S == null || !S.Enabled)
            {
                // With smoke off, the per-frame lists are still emptied so they don't pile up
                // between frames.
                Said.Clear(); Puffs.Clear(); mistPuffs.Clear(); mistOf.Clear();
                return;
            }
            // SlowCard is rounded and held to 1..64; for example 0.3 rounds to 0 and becomes 1.
            Kernel.Repeat = Mathf.Clamp(Mathf.RoundToInt(Tune.SlowCard), 1, 64);
            // This is the number of kernel runs since the previous Tick.
            PassesLastFrame = Kernel.Runs - runsMark;
            runsMark = Kernel.Runs;
            // The puffs still burning, taken before Frame() clears this frame's Puffs.
            puffFires.Clear();
            if (Tune.PuffFlames > 0.5f)
                foreach (Puff pf in Puffs) if (pf.Fire > 0.01f && pf.Heat > 0f) puffFires.Add(pf);
            // The running engines of the loaded vessels join Said too.
            Sources.Gather(engineJets); Said.AddRange(engineJets);
            // Pellets before Frame(): their bursts join Said, which Frame() draws and clears.
            if (pellets.Count > 0) { try { TickPellets(); } catch (Exception e)
            { pellets.Clear(); Debug.LogError("[LanriTo] smoke screen pellets stopped after an error: " + e); } }
            // The puffs of hits, before Frame() the same way.
            if (hits.Count > 0) { try { TickHits(); } catch (Exception e)
            { hits.Clear(); Debug.LogError("[LanriTo] hits' puffs stopped after an error: " + e); } }
            // The blast vapour, also before Frame().
            if (mists.Count > 0) { try { TickMists(); } catch (Exception e)
            { mists.Clear(); Debug.LogError("[LanriTo] blasts' vapour stopped after an error: " + e); } }
            // finally empties the per-frame lists even when Frame throws.
            try { Frame(); } finally { Said.Clear(); Puffs.Clear(); mistPuffs.Clear(); mistOf.Clear(); }
            if (Tubes.Any)
            {
                // The hook is attached only once FlightGlobals is ready.
                try { Tubes.Step(); if (FlightGlobals.ready) MakeHook(); }
                catch (Exception e)
                {
                    Tubes.Failed = true;
                    Tubes.Clear();
                    Debug.LogError("[LanriTo] the missile trails stopped after an error (the old engine's from now on): " + e);
                }
            }
            if (hook != null)
            {
                // off when nothing is to be drawn (no awake window and no trails drawn in one pass)
                bool on = Tubes.Any && S.OnePass;
                if (!on) foreach (Window w in Windows) if (!w.Asleep) { on = true; break; }
                if (hook.enabled != on) hook.enabled = on;
            }
        }

        /// <summary>The ambient wind from the settings; with no set wind and a known host wind,
        /// the host's wind laid flat in the window's frame.</summary>
        private void SetWind(Vessel v)
        {
            // WindFrom is in degrees: 0 puts the wind along +z and 90 along +x, scaled by S.Wind.
            Window.Wind = S.Wind * new Vector3(Mathf.Sin(S.WindFrom * Mathf.Deg2Rad), 0f,
                Mathf.Cos(S.WindFrom * Mathf.Deg2Rad));
            // The host wind applies only when it has been set and the configured wind is zero or
            // less.
            if (!HostWindSet || S.Wind > 0f) return;
            Vector3 hw;
            if (Windows.Count > 0)
                hw = Windows[0].DirToWin(HostWind);
            else if (v != null && v.mainBody != null)
            {
                CelestialBody b = v.mainBody;
                Vector3d up = (v.GetWorldPos3D() - b.position).normalized;
                Vector3d e1 = Vector3d.Cross(b.bodyTransform.up, up);
                // Where the body's up axis is nearly parallel to the radial up, its right axis is
                // used instead, so e1 isn't near zero.
                if (e1.sqrMagnitude < 1e-6) e1 = Vector3d.Cross(b.bodyTransform.right, up);
                e1 = e1.normalized;
                Vector3d e2 = Vector3d.Cross(e1, up).normalized;
                Vector3d w = HostWind;
                // The host wind is projected onto the two tangent directions e1 and e2 and has no
                // vertical part.
                hw = new Vector3((float)Vector3d.Dot(w, e1), 0, (float)Vector3d.Dot(w, e2));
            }
            else return;
            // Any vertical part left by DirToWin is dropped too.
            hw.y = 0;
            Window.Wind = hw;
        }

        private void MakeHook()
        {
            Camera cam = FlightCamera.fetch != null ? FlightCamera.fetch.mainCamera : null;
            // The component is re-attached when the main camera's object changes, and the old
            // component is destroyed first.
            if (cam != null && (hook == null || hook.gameObject != cam.gameObject))
            {
                if (hook != null) Destroy(hook);
                hook = cam.gameObject.AddComponent<SmokeCamera>();
            }
        }
    }
}
