/*
 * Runs one frame of the smoke simulation inside a single try block. After checks for readiness,
 * the current body and pause, it reloads changed settings, gathers the craft's jets, and ages
 * blasts, nuclear clouds, thumps and sea spouts on a warp-scaled clock. It then places or moves
 * the site and follower windows around the weighted centre of the active jets, links each window
 * to the coarser one it blends into through the outer map, and steps the due windows within a
 * per-frame budget. Content is then handed from finer and follower windows into others, and quiet
 * or retiring windows are faded and dropped. Due windows are lit coarsest first, and TickMark
 * calls split the frame's time into named stages.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;
using Debug = UnityEngine.Debug;

namespace LanriTo
{
    public sealed partial class SmokeFlight : MonoBehaviour
    {
        /// <summary>
        /// Returns early, with nothing stepped, while flight is not ready, nothing is live, no body
        /// is known or the game is paused. These checks come before the settings reload, so an
        /// edited settings file is only noticed on a frame that gets past them.
        /// </summary>
        void Frame()
        {
            // Any exception anywhere in the frame lands in the catch at the end, which sets broken
            // and logs it.
            try
            {
                // The per-frame timing counters are cleared before any early return, so a frame
                // that stops early reports zero stages and zero steps.
                tickClock.Reset();
                tickClock.Start();
                tickMark = 0;
                tickN = 0;
                tickSteps = 0;
                tickSrcMs = 0;
                if (!FlightGlobals.ready) return;
                Vessel ves = FlightGlobals.ActiveVessel;

                // Runs at most once per component, because spared stays set: it needs the Spare
                // setting, an unpacked active craft, more than 4 s since the level loaded, and an
                // atmosphere whose GetPressure at the craft's altitude is above 1.
                if (S.Spare && !spared && ves != null && !ves.packed
                    && Time.timeSinceLevelLoad > 4f
                    && ves.mainBody.atmosphere && ves.mainBody.GetPressure(ves.altitude) > 1d)
                {
                    spared = true;
                    Window w = new Window(Kernels, ves.mainBody, GroundUnder(ves),
                                           S.Nx, S.Ny, S.Nz, S.Cell);
                    // The window is built and released at once; nothing is kept from it.
                    w.Release();
                }

                SetWind(ves);
                // With no windows, blasts, listed jets, thumps or nuclear clouds there is nothing
                // to simulate. Sea spouts are not part of this test.
                if (Windows.Count == 0 && Blasts.Count == 0 && Said.Count == 0
                    && Thumps.Count == 0 && Nukes.Count == 0) return;
                // Prefers the craft's world, then the first window's, then the first blast's, then
                // the game's current main body.
                CelestialBody body = ves != null ? ves.mainBody
                                    : Windows.Count > 0 ? Windows[0].Body
                                    : Blasts.Count > 0 ? Blasts[0].Body
                                    : FlightGlobals.currentMainBody;
                if (body == null) return;
                // KeepOtherWorlds below 0.5 acts as off. Windows, blasts and nuclear clouds on
                // another world are then removed. The loops run from the end so that removing an
                // entry does not shift the ones still to visit.
                if (Tune.KeepOtherWorlds < 0.5f)
                {
                    for (int kw = Windows.Count - 1; kw >= 0; kw--)
                        if (Windows[kw].Body != body) { Debug.Log("[LanriTo] a " + Windows[kw].Sim.H.ToString("0.#") + " m window on " + (Windows[kw].Body != null ? Windows[kw].Body.bodyName : "no world") + " dropped: the craft is at " + body.bodyName); Drop(Windows[kw]); }
                    for (int kb = Blasts.Count - 1; kb >= 0; kb--)
                        if (Blasts[kb].Body != body) { DropShards(Blasts[kb]); Blasts.RemoveAt(kb); }
                    for (int kn = Nukes.Count - 1; kn >= 0; kn--)
                        if (Nukes[kn].Body != body) Nukes.RemoveAt(kn);
                }
                MakeHook();
                // Counts as air when there is no craft at all. Otherwise the craft's world must
                // have an atmosphere with GetPressure above 1 at its altitude; the && binds
                // tighter than the ||.
                bool air = ves == null || ves.mainBody.atmosphere
                           && ves.mainBody.GetPressure(ves.altitude) > 1.0;
                // MakeHook still runs while paused, but nothing ages or steps.
                if (FlightDriver.Pause || Time.timeScale <= 0f) return;

                // Low (physics) warp above 1.5x lets a frame be as long as 1/15 s. Otherwise the
                // ceiling is FrameStep, kept between 1/60 and 0.1 s. The floor is 1/240 s either
                // way. For example, deltaTime 0.2 with FrameStep 0.05 gives dt 0.05.
                bool warping = TimeWarp.WarpMode == TimeWarp.Modes.LOW
                               && TimeWarp.CurrentRate > 1.5f;
                float dt = Mathf.Clamp(Time.deltaTime, 1f/240f,
                                       warping ? 1f/15f : Mathf.Clamp(Tune.FrameStep, 1f/60f, 0.1f));
                // Only high (on-rails) warp above 1.5x scales the ages of blasts, clouds, thumps
                // and spouts. Window Age and Owed use plain dt. At 10x with dt 1/30, a blast ages
                // 1/3 s per frame.
                float phys = TimeWarp.WarpMode == TimeWarp.Modes.HIGH
                             && TimeWarp.CurrentRate > 1.5f
                             ? TimeWarp.CurrentRate : 1f;
                Frames++;
                // pinFrames counts frames since captureFramerate took its current value. It
                // restarts from 1 whenever that value changes, and pinnedAt returns to 0 when
                // capturing stops.
                if (Time.captureFramerate > 0)
                {
                    if (pinnedAt != Time.captureFramerate) { pinnedAt = Time.captureFramerate; pinFrames = 0; }
                    pinFrames++;
                }
                else pinnedAt = 0;

                happened = "";
                // These per-frame window flags must be cleared before any stepping or moving sets
                // them again.
                foreach (Window w in Windows) { w.SteppedNow = false; w.MovedNow = Vector3Int.zero; w.Age += dt; }
                // The file's write time is checked only on every 30th frame. A missing file gives
                // DateTime.MinValue, so deleting the file also counts as a change.
                if (Frames % 30 == 0)
                {
                    DateTime stamp = File.Exists(SettingsPath) ? File.GetLastWriteTimeUtc(SettingsPath) : DateTime.MinValue;
                    if (stamp != settingsStamp)
                    {
                        settingsStamp = stamp;
                        Settings loaded = Settings.Load(SettingsPath);
                        // only a grid change needs fresh windows; the rest are
                        // read again every frame from S anyway
                        bool grid = loaded.Reset != S.Reset || loaded.Nx != S.Nx
                                    || loaded.Ny != S.Ny || loaded.Nz != S.Nz
                                    || loaded.Cell != S.Cell || loaded.Outer != S.Outer
                                    || loaded.Terrain != S.Terrain
                                    || loaded.SiteLevels != S.SiteLevels
                                    || loaded.ChaseLevels != S.ChaseLevels;
                        S = loaded;
                        if (grid)
                            // a grid change means fresh windows: without this
                            // the dimensions and flags would go on as they were
                            for (int v = Windows.Count - 1; v >= 0; v--) Drop(Windows[v]);
                        Debug.Log("[LanriTo] settings read again" + (grid ? ", windows started afresh" : ""));
                        // Only on the frame of a reload that leaves Enabled off does the frame
                        // stop here; later frames do not check Enabled at this point.
                        if (!S.Enabled) return;
                    }
                }
                TickMark("settings");
                SetWind(ves);

                // Jets is rebuilt every frame from Said. It keeps only jets with a mass flow above
                // 0.001 and a Kind. anyActive looks at every listed jet, including those left out
                // of Jets.
                Jets.Clear();
                bool anyActive = false;
                foreach (Jet j in Said)
                {
                    if (j.Active) anyActive = true;
                    if (j.Mdot > 0.001f && j.Kind != null) Jets.Add(j);
                }
                Sources.HideStockSmoke = S.HideStockSmoke;
                Sources.Scene(Jets.Count > 0);
                TickMark("the game's smoke");
                // The cluster is the mass-flow-weighted mean of the active jets' positions, or the
                // craft's position when none burn. For example, flows of 3 at x=0 and 1 at x=4 put
                // it at x=1.
                Vector3d cluster = ves != null ? ves.GetWorldPos3D() : Vector3d.zero;
                double sum = 0; Vector3d wp = Vector3d.zero;
                foreach (Jet j in Jets) if (j.Active) { wp += j.Pos * j.Mdot; sum += j.Mdot; }
                if (sum > 0) cluster = wp / sum;
                Sources.Cluster(Jets, Mathf.Max(2.5f, 1.2f * S.Cell), 5);
                bool anyFaint = false; int yours = 0;
                // Counts the blasts that no window has taken yet.
                foreach (Blast b in Blasts) if (b.Owner == null) yours++;

                // when more blasts begin in the same frame, offer them in order,
                // the biggest first: otherwise the small one is the nearest
                // vacant side and takes the window that was wanted
                if (yours > 1)
                    Blasts.Sort((x, y) => (x.Owner == null ? x.Mass : -1f)
                        .CompareTo(y.Owner == null ? y.Mass : -1f));
                // The ascending sort keys owned blasts at -1 and unowned ones by Mass. Walking
                // from the end therefore offers the heaviest unowned blast first.
                for (int i = Blasts.Count - 1; i >= 0; i--)
                {
                    Blast b = Blasts[i];
                    if (b.Owner == null)
                    {
                        // An untaken blast waits 0.06 s of frame time before Assign. While Owner
                        // stays null, Assign is tried again on every later frame, and the blast
                        // does not age.
                        b.Hold += dt;
                        if (b.Hold >= 0.06f) Assign(b);
                        continue;
                    }
                    // Checked before the blast ages, so the frame it leaves its burst still counts
                    // as bursting and forces at least three substeps below.
                    if (b.Age <= b.BurstTime) anyFaint = true;
                    b.Age += dt * phys;
                    FlyBrands(b, dt);
                    // Glow is requested every 2nd frame for a blast younger than 15 s and every
                    // 8th after that. Adding i keeps several blasts from asking on the same frame.
                    if (Tune.GlowLight > 0.5f && S.SceneLight > 0f)
                        if ((Frames + i) % (b.Age < 15f ? 2 : 8) == 0) b.Owner.Light.WantGlow = true;
                    // Refine is offered only after BurstTime plus FireAfter times BurnTime, and no
                    // later than 64 s past the burst.
                    if (!b.Fine && b.Age > b.BurstTime + Tune.FireAfter * b.BurnTime
                        && b.Age < b.BurstTime + 64f) Refine(b);
                    // A blast ends at BurstTime plus the larger of 3×BurnTime and 80 s. BurstTime
                    // 2 with BurnTime 10 ends at 82 s; with BurnTime 40 it ends at 122 s.
                    if (b.Age > b.BurstTime + Mathf.Max(3f * b.BurnTime, 80f))
                    {
                        DropShards(b); Blasts.RemoveAt(i); continue;
                    }
                }
                TickMark("blasts");
                // An error in the nuclear clouds clears only the clouds; the rest of the frame
                // goes on.
                if (Nukes.Count > 0)
                    try { TickNukes(dt * phys); }
                    catch (Exception e)
                    {
                        Debug.LogError("[LanriTo] the nuclear clouds stopped after an error: " + e);
                        Nukes.Clear();
                    }
                TickMark("nukes");
                for (int i = Thumps.Count - 1; i >= 0; i--)
                {
                    Thump th = Thumps[i];
                    th.Age += dt * phys;
                    if (!Windows.Contains(th.Owner))
                    {
                        // a thump whose window is gone goes to the finest
                        // feeding ground window that holds its place; with
                        // none it ends below
                        th.Owner = null;
                        // The finest candidate wins because a later window replaces the owner only
                        // when its H is smaller.
                        Vector3d tw = th.World;
                        foreach (Window cand in Windows)
                            if (cand.Feeds && cand.Body == th.Body && cand.Sim.Ground
                                && cand.Distance(tw) <= 0f
                                && (th.Owner == null || cand.Sim.H < th.Owner.Sim.H)) th.Owner = cand;
                    }
                    // A lasting thump rescans the ground every 0.6 s of its age, in fine ground
                    // windows (H up to 8) on its world that stand over it.
                    if (th.Lasting && th.Age >= th.NextScan && S.Terrain)
                    {
                        th.NextScan = th.Age + 0.6f;
                        Vector3d tw = th.World;
                        foreach (Window wg in Windows)
                            if (wg.Body == th.Body && wg.Sim.Ground && wg.HasGround
                                && wg.Sim.H <= 8f && Stands(wg, tw)) wg.ScanGround(false);
                    }
                    // A lasting thump ends 2.5 s after Lasts and any other after 1 s. Either kind
                    // ends at once when no window took it.
                    if (th.Age > (th.Lasting ? th.Lasts + 2.5f : 1f) || th.Owner == null)
                        Thumps.RemoveAt(i);
                }

                // a water drop answers the spray this frame only when it
                // is still standing: reset first, then raised by a drop
                // that is in the air
                foreach (Window w in Windows) { w.SeaRain = false; if (w.Sim != null) w.Sim.SprayOn = false; }
                // Walked from the end because DropSpout removes by index.
                for (int i = Spouts.Count - 1; i >= 0; i--)
                {
                    Spout sp = Spouts[i];
                    // Spouts are tested against the game's current main body, not the body chosen
                    // above.
                    if (sp.Body != FlightGlobals.currentMainBody) { DropSpout(i); continue; }
                    Vector3d sw = sp.World;
                    // A negative Age marks a spout that has not yet been laid into a window.
                    // Laying it sets Age to 0.
                    if (sp.Age < 0f)
                    {
                        // laid from the blast itself. Its splash waits while a
                        // blast is still bursting there or no window is home to
                        // it; after a second and a half of waiting it is dropped.
                        if (Bursting(sp.Body, sw, sp.Reach) || Home(sp.Body, sw) == null)
                        { sp.Waited += dt * phys; if (sp.Waited > 1.5f) { DropSpout(i); Debug.Log("[LanriTo] a blast at sea's splash lost: no window took it in " + sp.Waited.ToString("F1") + " s"); } continue; }
                        // Once neither bursting nor homeless, it is laid. Its drops are made only
                        // if SeaParts is on and it has none yet.
                        sp.Age = 0f;
                        sp.Owner = Home(sp.Body, sw);
                        if (Tune.SeaParts > 0.5f && sp.Parts == null)
                        {
                            sp.Parts = SprayParts.Make(sp, sp.Owner);
                            if (sp.Parts != null) Debug.Log("[LanriTo] a blast at sea's drops: " + sp.Parts.Said);
                        }
                        Debug.Log("[LanriTo] a blast at sea's splash laid" + (sp.Waited > 0 ? " after " + sp.Waited.ToString("F2") + " s" : "") + " in the " + sp.Owner.Sim.H.ToString("0.#")
                                  + " m window #" + sp.Owner.Serial + ": " + sp.Ways.Length + " jets up to "
                                  + sp.High[0].ToString("F0") + " m (its water at the top in " + sp.Top.ToString("F1")
                                  + " s), " + sp.Water.ToString("F0") + " kg of fine water, " + sp.Soot.ToString("F1")
                                  + " kg of the explosive's soot, " + sp.Reach.ToString("F1") + " m reach"
                                  + (sp.Under ? ", under the water" : ", at the surface"));
                    }
                    else sp.Age += dt * phys;
                    // A spout whose window is gone or retiring is given a new home each frame;
                    // this may leave Owner null.
                    if (sp.Owner == null || !Windows.Contains(sp.Owner)
                        || sp.Owner.Retire >= 0f) sp.Owner = Home(sp.Body, sw);
                    // while its drops are still flying the spout stays; else
                    // it ends when it no longer rains, or when it has no
                    // window and has outlasted its time
                    if (sp.Parts != null && !sp.Parts.Done) { }
                    else if (!sp.Rains || (sp.Owner == null && sp.Age > sp.Lasts))
                    { DropSpout(i); continue; }
                    // While drops exist they are stepped with the frame's time, except on the
                    // frame the spout was laid at Age 0, when they are stepped with zero.
                    if (sp.Parts != null)
                    {
                        sp.Parts.Step(sp.Age > 0 ? dt * phys : 0f, Windows);
                        if (sp.Parts.Done)
                        {
                            sp.Parts.Release(); sp.Parts = null;
                            // Lasts 30 puts Age at no less than 90. With Age already past Lasts,
                            // the spout then ends as soon as it loses its window or stops raining.
                            sp.Age = Mathf.Max(sp.Age, sp.Lasts + 60f);         // its holding time starts then
                        }
                    }
                    else if (sp.Age >= Tune.SeaRainFrom * sp.Top)
                        foreach (Window w in Windows)
                            if (w.Body == sp.Body && Stands(w, sw)) w.SeaRain = true;
                }
                TickMark("thumps");
                // Made once on first use and kept across frames.
                if (lights == null) lights = new SceneLights();
                lights.Gain = S.SceneLight;
                // the scene lights take the host's flames in place of the
                // jets when the host draws them
                lights.Update(HostFlames ? noJets : Jets, Blasts, body);
                HideStockBlasts();
                TickMark("scene lights");
                foreach (Window w in Windows)
                {
                    // Owed adds up the frame time each window has not yet spent in steps. It is
                    // cleared only after the window takes a step.
                    w.UpdateFrame();
                    w.Owed += dt;
                    w.Deluge = S.Deluge && HostDeluge;
                    // the dust's tint, drawn toward the nuclear colour in a
                    // window that holds a nuclear cloud
                    w.Light.DustTint = w.NukeOf != null && Tune.NukeTint > 0f
                        ? Vector3.Lerp(HostDustTint, NukeColour, Mathf.Clamp01(Tune.NukeTint)
                           * (Tune.NukeTintShare > 0.5f ? Mathf.Clamp01(w.NukeOf.BrownShare) : 1f))
                        : HostDustTint;
                    if (HostHumidity >= 0f) w.Humidity = HostHumidity;
                    // Level 0 is due every frame. With SlowOuter, a level L window is due once in
                    // max(1, 2^L / CardRoom()) beats, shifted by its Phase. Level 3 with CardRoom
                    // 2 gives every 4th beat; the division is integer.
                    w.Due = w.Level == 0 || !S.SlowOuter
                            || (Beat + w.Phase)
                               % Mathf.Max(1, (1 << w.Level) / CardRoom()) == 0;
                    // A retiring window is never due, so it neither steps nor gets lit.
                    if (w.Retire >= 0f) w.Due = false;
                    // the two-clocks option: a window is not due until it
                    // owes a whole step's worth of time
                    if (Tune.MoveOnStep > 0.5f && S.Step && S.StepRate > 0f
                        && w.Owed < 0.92f / S.StepRate) w.Due = false;
                    // A fine ground window on the current world that has no ground yet scans for
                    // it now.
                    if (S.Terrain && w.Sim.Ground && !w.HasGround
                        && w.Body == body && w.Sim.H <= 8f) w.ScanGround(false);
                }
                TickMark("windows' state");

                // the step budget: of the unfed windows that are due this
                // frame, other than the site and the follower, only so many
                // are stepped, the most owed first; the rest wait for a
                // later frame
                if (S.StepsAFrame > 0 && S.Step)
                {
                    // Windows that stay due here but are cut by the cap keep their Owed. Their
                    // Turn is therefore larger on a later frame.
                    turns.Clear();
                    // With StepRate 30 a step's worth is 0.92/30 ≈ 0.031 s. With no rate, any owed
                    // time above 1e-4 s counts.
                    float now0 = S.StepRate > 0 ? 0.92f/S.StepRate : 1e-4f;
                    foreach (Window w in Windows)
                        // a window whose step is too short this frame keeps
                        // its time and turns again when there is a whole
                        // step's worth
                        if (w.Due && !w.Asleep && w.Owed >= now0
                            && w.Fed == 0 && w != Site && w != Chase) turns.Add(w);
                    // The budget grows with CardRoom(). The site and the follower are outside it
                    // and are never held back by it.
                    int cap = S.StepsAFrame * CardRoom(); StepsNow = cap;
                    if (turns.Count > cap)
                    {
                        // Turn is the owed time divided by 2^Level, halved again for trail
                        // keepers. Owed 0.1 at level 2 gives 0.025, or 0.0125 for a keeper.
                        foreach (Window w in turns) w.Turn = w.Owed / (1 << w.Level) * (keepers.Contains(w) ? 0.5f : 1f);
                        turns.Sort(ByTurn);
                        // Only the entries past the cap in the sorted order lose Due for this
                        // frame.
                        for (int i = cap; i < turns.Count; i++) turns[i].Due = false;
                    }
                }
                TickMark("turns");
                if (air && ves != null && !ves.packed && !S.Hold)
                {
                    // A site on another world is only forgotten, while a follower there is
                    // dropped.
                    if (Site != null && Site.Body != ves.mainBody) Site = null;
                    if (Chase != null && Chase.Body != ves.mainBody) Drop(Chase);
                    if (Site == null && Chase == null)
                    {
                        // not placed inside or near a blast
                        if (anyActive && !InBlast(cluster) && !BlastNear(cluster)) Place(ves, cluster);
                    }
                    else if (Chase == null)
                    {
                        // d is the cluster's height in the site's frame, and dx is the site's
                        // height span.
                        float d = Site.ToFrame(cluster).y; float dx = Site.Size.y;
                        // Beyond four spans from the site, it is forgotten and a new site is
                        // placed only if jets burn and no blast is near.
                        if (Site.Distance(cluster) > 4 * dx) { Site = null; if (anyActive && !BlastNear(cluster)) Place(ves, cluster); }
                        else if (S.Chase && d - Site.Sim.Origin.y > 0.8f * dx)
                        {
                            Vector3 o = Site.Sim.Origin; o.y = Mathf.Max(Site.Sim.FloorY,
                                Mathf.Round((d - 0.75f * dx) / S.Cell) * S.Cell);
                            Chase = new Window(Kernels, Site, o, 1f);
                            Setup(Chase); Chase.TakeFrom(Site);
                            // the follower shares the site's outer levels when
                            // both chains are alike, else it gets its own
                            Window ch;
                            // Reusing the site's outer chain needs ShareOuters and Outer on, equal
                            // positive level counts, a site chain of that length, and an existing
                            // outer link for the site.
                            if (Tune.ShareOuters > 0.5f && S.Outer && S.SiteLevels == S.ChaseLevels
                                && S.ChaseLevels > 0 && ChainLength(Site) == S.ChaseLevels
                                && outer.TryGetValue(Site, out ch)) outer[Chase] = ch;
                            else MakeOuters(Chase, cluster, S.ChaseLevels, 1f, -1f);
                            Debug.Log("[LanriTo] follower window started at " + d.ToString("F0") + " m");
                            happened += "follower window started; ";
                        }
                        else
                        {
                            // MoveOnStep: the site moves only when it is due
                            // for a step
                            if (Tune.MoveOnStep < 0.5f || Site.Due)
                                Site.Follow(cluster, false);
                            // and the due windows around the site follow too
                            foreach (Window w in Windows)
                                if (w.Due && Around(w, Site))
                                    w.Follow(cluster, false);
                        }
                    }
                    // The lead point for parting the outer levels is the cluster moved by the
                    // craft's surface velocity times ShareLead.
                    if (Chase != null)
                    {
                        if (Site != null)
                        {
                            // the outer levels are parted between the site and
                            // the follower, looking ahead by the craft's
                            // surface speed (ShareLead)
                            PartOuters(cluster, cluster + ves.srf_velocity * Tune.ShareLead);
                        }
                        if (Tune.MoveOnStep < 0.5f || Chase.Due)
                            Chase.Follow(cluster, true);
                        foreach (Window w in Windows)
                            // the due windows around the follower follow it,
                            // unless they are shared with the site
                            if (w.Due && Around(w, Chase) && !Shared(w)) w.Follow(cluster, true);
                        if (S.TrailWindows > 0) KeepTrail();
                        // landed counts the seconds the follower is a ground window while the
                        // craft is landed or splashed. It drops to 0 the moment either stops.
                        landed = Chase.Sim.Ground && ves.LandedOrSplashed ? landed + dt : 0f;
                        // settled for five seconds: any other window over
                        // the same span is dropped, and the chase window
                        // becomes the site
                        if (landed > 5f)
                        {
                            for (int i = Windows.Count - 1; i >= 0; i--)
                                if (Windows[i] != Chase && Windows[i].Overlaps(Chase)) Drop(Windows[i]);
                            Site = Chase; Chase = null; landed = 0f;
                            // OnPad depends on the landedAt name containing "LaunchPad". Paved is
                            // checked within a quarter of the grid's height (Ny × Cell) of the
                            // craft.
                            Site.OnPad = ves.landedAt != null
                                         && ves.landedAt.Contains("LaunchPad");
                            Site.Paved = Built(ves.mainBody, ves.GetWorldPos3D(), 0.25f * S.Ny * S.Cell);
                        }
                    }
                }
                else if (Chase != null && !air && !S.Hold) Drop(Chase);
                TickMark("placed");

                // nuclear clouds ride with the pieces they came down on
                // (held while Hold, like everything else)
                if (Nukes.Count > 0 && !S.Hold) FollowNukes();

                // where the Sun is, for the lighting
                Vector3d sun = Planetarium.fetch.Sun.position;

                // Every outer link is cleared here and set again below only when ReadOuter is on.
                // With it off, no window reads an outer field this frame.
                foreach (Window w in Windows) w.Sim.Outer = null;
                TickMark("nukes followed");

                // the per-part profile runs once when asked, timed from the
                // nearest window's queue
                profiling = ProfileOnce && Windows.Count > 0;
                // Atlas.Sync and the clock restart give the profile a clean start point, using the
                // first window's velocity texture.
                if (profiling) { prof = new StringBuilder(); Atlas.Sync(Windows[0].Sim.Vel.Tex); profClock.Reset(); profClock.Start(); }

                // the field's inner frame in every window that has
                // one: each level reads the window it blends into, so
                // the chain runs finest to coarsest through them all
                if (Tune.ReadOuter > 0.5f)
                    foreach (var kv in outer)
                        if (Windows.Contains(kv.Key) && Windows.Contains(kv.Value))
                            kv.Key.Sim.Outer = kv.Value.Sim;

                // read-side trail: the coarsest level of the site, if it
                // reads no outer yet, reads the finest trail keeper that holds
                // the point just above its middle
                if (Tune.ReadOuter > 0.5f && Tune.TrailAbove > 0.5f && Site != null && keepers.Count > 0)
                {
                    // top holds the site's coarsest level.
                    Window top = Coarsest(Site);
                    if (top != null && !top.Asleep && top.Sim.Outer == null)
                    {
                        Vector3 fo = top.Sim.Origin, fs = top.Size;
                        // cc is the point half a cell above the middle of that level's top face.
                        Vector3 cc = new Vector3(fo.x + 0.5f*fs.x, fo.y + fs.y + 0.5f*top.Sim.H, fo.z + 0.5f*fs.z);
                        Window res = null;
                        // Only awake, non-retiring, still-listed keepers in the same frame and at
                        // least as coarse qualify. Among those holding cc, the one with the
                        // smallest H wins.
                        foreach (Window k in keepers)
                            if (k != top && !k.Asleep && k.Retire < 0 && Windows.Contains(k)
                                && k.SameFrame(top) && k.Sim.H >= top.Sim.H - 0.001f)
                        { Vector3 o = k.Sim.Origin, sz = k.Size;
                          if (cc.x >= o.x && cc.y >= o.y && cc.z >= o.z && cc.x < o.x + sz.x && cc.y < o.y + sz.y && cc.z < o.z + sz.z)
                              if (res == null || k.Sim.H < res.Sim.H) res = k; }
                        if (res != null) top.Sim.Outer = res.Sim;
                    }
                }

                // what the nine-card veer keeps for the site's side:
                // the PadMix chain below, not the follower link
                padChain.Clear();
                if (Tune.PadMix > 0.5f && Site != null)
                {
                    // The pad chain is the site plus at most four links down its outer chain.
                    Window pw = Site; padChain.Add(pw);
                    for (int pl = 0; pl < 4 && outer.TryGetValue(pw, out Window pn); pw = pn, pl++) padChain.Add(pn);
                }
                // Runs from the end, the same order as the per-window work below, so the stagger
                // in the densest-cell ask below follows list positions.
                for (int i = Windows.Count - 1; i >= 0; i--)
                {
                    Window w = Windows[i];
                    // a window that the awake follower overlaps has it as
                    // the one over it
                    w.Over = Chase != null && w != Chase && !Chase.Asleep && w.Overlaps(Chase) ? Chase : null;
                    // the nine-card veer: kept for the site's side only
                    w.PadMix = padChain.Contains(w);
                    // srcWatch gathers the source time of all windows this frame. It is only reset
                    // after the loop, at the smoothing below.
                    srcWatch.Start();
                    w.SetSources(Jets, Blasts, dt, Thumps, Nukes, Spouts);
                    if (Tune.FirePush > 0f && Puffs.Count > 0) PushFires(w);
                    srcWatch.Stop();
                    // the walls: the site's and the follower's their own,
                    // the outer levels' and the rest theirs
                    w.Sim.Confine = w == Site || w == Chase ? Tune.ConfineFine : IsOuter(w) ? Tune.Confine : Tune.ConfineOther;
                    w.Sim.ConfCap = Tune.ConfineCap;
                    if (w != Site && w != Chase) w.Sim.SgsGain *= Tune.SgsCoarse;
                    // the lighting's knobs follow the live settings
                    w.Light.FastSun = S.FastSun;
                    w.Light.Sor = S.Sor;
                    w.Light.Grids = S.LightGrids;
                    w.Light.GridSweeps = S.GridSweeps;
                    w.Light.GridShare = Tune.GridShare;
                    w.Light.LastPlain = Tune.LastPlain > 0.5f;
                    w.Light.TakeHeldBounds();
                    // each window's own densest cell, asked for once in 20
                    // frames, the windows staggered
                    if ((Beat + 7 * i) % 20 == 0) w.Light.AskDensest();
                    // the cut look only for an unfed window that is not the
                    // follower nor around it, unless it is shared
                    w.Cut = S.Cut && Tune.PicCut > 0.5f && w.Fed == 0 && w != Chase && (Chase == null || !Around(w, Chase) || Shared(w));
                    if (S.Sleep)
                    {
                        // a window of the follower's size that the awake
                        // follower overlaps does not sleep
                        bool cover = Chase != null && w != Chase && !Chase.Asleep
                                     && w.Sim.H == Chase.Sim.H && w.Overlaps(Chase);
                        // nor does a window that an awake window reads as
                        // its outer
                        foreach (var link in outer)
                            if (link.Value == w && !link.Key.Asleep) cover = true;
                        // a fed window is awake
                        w.Asleep = w.Fed == 0 && w.Quiet > 2f
                                   && w.Light.Densest < 0.00002f && !cover;
                    }
                    else w.Asleep = false;
                    if (S.Step && !w.Asleep)
                    {
                        watch.Reset(); watch.Start();
                        // its own clock: a window whose step has not come due
                        // keeps its time for when it does
                        if (w.Due && w.Owed > 0.0001f
                            && (S.StepRate <= 0f || w.Owed >= 0.92f / S.StepRate))
                        {
                            // a step never takes more than its own ceiling
                            // of time; the rest of what is owed is let go
                            float want = Mathf.Min(w.Owed, w.LongestStep);
                            // a fed window takes up to three substeps, by how
                            // many fed strides fit in its time; the rest one
                            int str = w.Fed > 0 && Tune.FedStep > 0 ? Mathf.Clamp(Mathf.CeilToInt(want / Tune.FedStep - 0.05f), 1, 3) : 1;
                            FeedBrands(w, want);
                            bool part = profiling && Tune.StepParts > 0.5f;
                            if (part) { partNames.Clear(); partMs.Clear(); FluidSim.Part = PartMark; partClock.Reset(); partClock.Start(); }
                            // the spray's drops are handed to the window ahead
                            // of its step, on the same GPU queue
                            foreach (Spout sp in Spouts)
                                if (sp != null && sp.Parts != null && !sp.Parts.Done) sp.Parts.BeforeStep(w, want);
                            // while a blast is still bursting, at least three
                            // substeps
                            w.Step(want, Mathf.Max(anyFaint ? 3 : 1, str) * Mathf.Max(1, S.StepX) * Mathf.Max(1, Mathf.RoundToInt(Tune.StepSplit)));
                            tickSteps++;
                            FluidSim.Part = null;
                            w.Owed = 0f;
                            if (profiling) Mark("step " + w.Sim.H.ToString("0.##") + " m", w.Sim.Vel.Tex);
                            if (part) prof.Append("(its parts, each waited for:" + string.Concat(partNames.Select(pn => " " + pn + " " + partMs[pn].ToString("F2") + ",")) + " the rest in the last push); ");
                        }
                        // Blended 5% toward each awake window's time, so the value follows the
                        // per-window cost rather than a frame total.
                        StepMs = Mathf.Lerp(StepMs, (float)watch.Elapsed.TotalMilliseconds, 0.05f);
                    }
                }
                SourcesMs = Mathf.Lerp(SourcesMs, (float)srcWatch.Elapsed.TotalMilliseconds, 0.05f);
                tickSrcMs = srcWatch.Elapsed.TotalMilliseconds;
                srcWatch.Reset();
                // the emitter splats of the steps taken this frame
                // (the burn's share of the jets frame's time)
                JetMs = Mathf.Lerp(JetMs, (float)((FluidSim.JetTicks - jetTicksMark) * 1000.0 / Stopwatch.Frequency), 0.05f);
                jetTicksMark = FluidSim.JetTicks;
                TickMark("stepped");

                // hand-over: windows take in what the follower, the site's
                // nest, the other keepers and finer windows hold
                if (S.Step)
                {
                    // a window of the follower's size takes in what the
                    // follower holds
                    if (Chase != null)
                        foreach (Window w in Windows)
                            if (w != Chase && !w.Asleep && w.Sim.H == Chase.Sim.H && w.TakeFrom(Chase)) w.Quiet = 0f;
                    // the windows around the follower take in the same-size
                    // windows around the site
                    if (Chase != null && Site != null)
                        foreach (Window w in Windows)
                            if (!w.Asleep && Around(w, Chase))
                                foreach (Window f in Windows)
                                    if (f != w && f.Sim.H == w.Sim.H && Around(f, Site) && w.TakeFrom(f))
                                        w.Quiet = Mathf.Min(w.Quiet, f.Quiet);
                    // the keepers of the site ride with it too (nothing of
                    // a held-back level left above it)
                    if (keepers.Count > 0)
                    {
                        Window cs = Chase != null ? Coarsest(Chase) : null;
                        // A keeper takes only from keepers earlier in the list, so content flows
                        // one way along it.
                        for (int ki = 0; ki < keepers.Count; ki++)
                        {
                            Window k = keepers[ki];
                            if (k.Asleep || k.Retire >= 0) continue;
                            if (Site != null)
                                foreach (Window f in Windows)
                                    if (f.Sim.H == k.Sim.H && Around(f, Site) && k.TakeFrom(f))
                                        k.Quiet = Mathf.Min(k.Quiet, f.Quiet);
                            for (int kj = 0; kj < ki; kj++)
                                if (k.TakeFrom(keepers[kj])) k.Quiet = Mathf.Min(k.Quiet, keepers[kj].Quiet);
                            // each keeper also takes in the follower's coarsest
                            // level where that is of its own size
                            if (cs != null && cs != Chase && cs.Sim.H == k.Sim.H && k.TakeFrom(cs)) k.Quiet = 0f;
                        }
                    }
                    // Every pair is tried, so a window can take from several finer ones in the
                    // same frame.
                    foreach (Window product in Windows)
                        foreach (Window src in Windows)
                            if (src != product && !product.Asleep && product.Retire < 0
                                && src.Sim.H < product.Sim.H && product.TakeFrom(src))
                                product.Quiet = Mathf.Min(product.Quiet, src.Quiet);
                }
                TickMark("hand-overs");
                if (Windows.Count > 0) Mark("hand-overs", Windows[0].Sim.Vel.Tex);

                // held while Hold: the window stays in place, in frame, for the
                // screenshot; the fade and the dropping pick back up on release
                for (int i = Windows.Count - 1; i >= 0 && !S.Hold; i--)
                {
                    Window w = Windows[i];
                    // Under high warp a window's Quiet grows by an extra dt × (phys − 1) per
                    // frame, so idle windows are dropped sooner. At 4x that is 3·dt extra.
                    if (phys > 1f) w.Quiet += dt * (phys - 1f);
                    // while the craft burns and time runs plain, the follower
                    // and the windows around it, or with no follower the site
                    // and the windows around it, are held
                    bool held = phys <= 1f && anyActive
                                && (w == Chase || (w == Site && Chase == null)
                                    || (Chase != null && Around(w, Chase))
                                    || (Site != null && Chase == null && Around(w, Site)));
                    // how long a quiet window that is not held is kept
                    float linger = S.Linger * HostHangs;
                    // Linger scaled by HostHangs is the most Quiet a window may reach before it is
                    // dropped, unless it is held.
                    if (!held && w.Quiet > linger) { Drop(w); continue; }
                    if (w.Retire >= 0)
                    {
                        w.Retire -= dt;
                        if (w.Retire <= 0) { Drop(w); continue; }
                    }
                    bool drain = !held;
                    // The fade runs over the last 20 s of lingering. With linger 60 and Quiet 50
                    // it is 0.5. A retiring window also fades with the share of its retire time
                    // that is left.
                    w.Light.Fade = drain ? Mathf.Clamp01((linger - w.Quiet) / 20f) : 1f;
                    if (w.Retire >= 0 && w.RetireSpan > 0) w.Light.Fade = Mathf.Min(w.Light.Fade, Mathf.Clamp01(w.Retire / w.RetireSpan));
                }
                TickMark("kept or dropped");

                // same clock here (K5): a due, awake window is lit once in
                // so many of its turns, a keeper a quarter as often once it
                // has been lit
                bool hasLit = false;
                int lightEvery = Mathf.Max(1, S.LightEvery);
                foreach (Window w in Windows)
                {
                    // A keeper already lit is lit once in four times LightEvery due turns. With
                    // GentleFirst this waits until it is 1.5 s old. With LightEvery 2, a keeper is
                    // lit on every 8th turn.
                    int period = lightEvery * (w.LitOnce && keepers.Contains(w) && (!w.GentleFirst || !(w.Age < 1.5f)) ? 4 : 1);
                    // Turns advances only on due, awake turns while Relight is on, because &&
                    // stops before it otherwise. A window never lit is lit on its first such turn.
                    w.Lit = S.Relight && w.Due && !w.Asleep && (w.Turns++ % period == 0 || !w.LitOnce);
                    if (w.Lit) w.LitOnce = true;
                    hasLit |= w.Lit;
                }
                if (hasLit)
                {
                watch.Reset(); watch.Start();
                for (int pass = 0; pass < Mathf.Max(1, S.LightX); pass++)
                {
                    // The sea foam on the ground is prepared once, before the first lighting pass
                    // only.
                    if (pass == 0) SeaFoamGround();
                    // LightPasses restarts each pass with the kernel runs of preparing, and
                    // solving adds to it below.
                    foreach (Window w in Windows) if (w.Lit) { int r0 = Kernel.Runs; w.PrepareLight(sun); w.LightPasses = Kernel.Runs - r0; }
                    if (Windows.Count > 0) Mark("lighting prepared", Windows[0].Sim.Vel.Tex);
                    // the guides: each window's light reads that of the
                    // outer window it blends into
                    foreach (Window w in Windows) { w.Light.Beyond = null; w.Light.HandsDown = false; w.Light.Changed = false; w.Light.CarryShare = 0f; }
                    if (Tune.ReadOuter > 0.5f)
                        foreach (var kv in outer)
                            if (Windows.Contains(kv.Key) && Windows.Contains(kv.Value))
                            {
                                kv.Key.Light.Beyond = kv.Value.Light;
                                kv.Key.Light.BeyondLo = kv.Value.Sim.Origin - kv.Key.Sim.Origin;  // read in place
                                    // the light carried down the chain, its
                                    // share ramped on the window's size against the
                                    // chain's coarsest (Tune.LightCarry)
                                    if (Tune.LightCarry > 0)
                                    {
                                        // the chain down to its coarsest
                                        Window root = kv.Value;
                                        // Walks at most six outer links past the parent to find
                                        // the chain's coarsest window.
                                        for (int gd = 0; gd < 6 && outer.TryGetValue(root, out Window gt0) && Windows.Contains(gt0); root = gt0, gd++) { }
                                        float rr = kv.Key.Sim.H / root.Sim.H;
                                        kv.Value.Light.HandsDown = true;
                                        // The carried share falls with the square of the size
                                        // ratio. H 2 under a 32 m root keeps about all of
                                        // LightCarry, and H 16 keeps three quarters of it.
                                        kv.Key.Light.CarryShare = Mathf.Clamp01(Tune.LightCarry * (1f - rr * rr));
                                    }
                            }
                    // each lit child joins its sun with its outer's
                    if (S.JoinSun)
                    {
                        links.Clear();
                        foreach (var kv in outer) links.Add(kv);
                        // the coarser children first
                        links.Sort((x, y) => y.Key.Sim.H.CompareTo(x.Key.Sim.H));
                        foreach (var kv in links)
                            if (kv.Key.Lit)
                                kv.Key.Light.JoinSun(kv.Value.Light, kv.Value.Sim.Origin - kv.Key.Sim.Origin, kv.Value.Size);
                    }
                    // the windows are solved in the order of their coarseness,
                    // so a level reads the settled light of the one it blends into
                    litOrder.Clear(); litOrder.AddRange(Windows);
                    litOrder.Sort(ByCoarseness);
                    foreach (Window w in litOrder)
                        if (w.Lit)
                        {
                            bool first = !w.SolvedOnce && VolumetricExplosions.Lab.Chatty;
                            w.SolvedOnce = true;
                            // GL.Flush before and after makes the logged time cover only this
                            // first solve.
                            if (first) { GL.Flush(); firstClock.Reset(); firstClock.Start(); }  // the sample's cost: the first pass's whole, nothing earlier in
                            int r0 = Kernel.Runs;
                            w.SolveLight(S.Sweeps);
                            w.LightPasses += Kernel.Runs - r0;
                            if (profiling) Mark("lit " + w.Sim.H.ToString("0.##") + " m", w.Sim.Vel.Tex);
                            if (first) { GL.Flush(); Debug.Log("[LanriTo] the first lighting of a " + w.Sim.H.ToString("0.#") + " m window took " + firstClock.Elapsed.TotalMilliseconds.ToString("F0") + " ms on the processor"); }
                        }
                }
                // Blended only on frames where some window was lit.
                LightMs = Mathf.Lerp(LightMs, (float)watch.Elapsed.TotalMilliseconds, 0.05f);
                // the probe's readings, each lit window named by its size,
                // its role and its serial
                if (Tune.Probe > 0.5f)
                    foreach (Window w in Windows)
                        if (w.Lit && !w.Asleep)
                            w.Light.Probe((w.Sim.H).ToString("0.#")
                                          + (w == Site ? "m site" : w == Chase ? "m follower" : IsOuter(w) ? "m outer" : keepers.Contains(w) ? "m trail" : "m own")
                                          + "#" + w.Serial, Frames);
                }
                TickMark("lit");
                // TickEnd runs only on frames that reach the end. Early returns skip it.
                TickEnd();
            }
            catch (Exception e)
            {
                // broken is set and the error logged. Nothing here clears broken.
                broken = true;
                Debug.LogError("[LanriTo] stopped after an error: " + e);
            }
        }
    }
}
