/*
 * Draws smoke windows and missile trails over a camera's finished image, either with one shared
 * picture pass or with a back-to-front chain of per-window draws, and writes the blend into dst.
 * Draw first decides whether anything needs drawing at all. It then lets an adaptive guard time
 * the picture work on some frames and shrink or grow guardScale, which sets the size of every
 * offscreen buffer. In one-pass mode, awake windows are ranked by adjusted distance and split into
 * a near list and a far list. The far list and the trails go into a side picture that the near
 * pass then reads. Both modes finish in the same composite step, and a profiling flag can log a
 * single frame's GPU cost breakdown through prof. An exception anywhere sets broken and stops all
 * later drawing, while a trail error only turns the trails off.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using UnityEngine;
using UnityEngine.Rendering;

namespace LanriTo {
    // The lab's whole job: a camera image effect that puts a smoke volume in front of the
    // sights. Everything that draws smoke, the point lamps, the trails, the lumps, writes
    // through here, and its gates are shared with the other kinds.
    public sealed partial class SmokeFlight : MonoBehaviour {

        // What happens right after the game has drawn its picture, with the picture in hand.
        // Anything but fine leaves dst set, so the method hands the rest of the work over.
        public bool Draw(Camera cam, RenderTexture src, RenderTexture dst) {
            // Returning false leaves dst unwritten by this method; once the catch at the end has
            // set broken, every later call stops at this check.
            if (broken || !HostOn || S == null || !S.Enabled || !S.Draw) {
                return false;
            }
            // havePuffs is true when any window is awake; in one-pass mode that also means ranked
            // and order each get at least one entry, which order[0] and Windows[0] further down
            // rely on.
            bool havePuffs = false;
            foreach (Window w in Windows) { if (!w.Asleep) { havePuffs = true; break; } }
            // Trails can only draw in one-pass mode, and a single trail failure sets Tubes.Failed,
            // which keeps oneMore false for the rest of the run.
            bool oneMore = S.OnePass && Tubes.Any && !Tubes.Failed;
            if (!havePuffs && !oneMore) {
                return false;
            }
            try {
                // watch measures this call's CPU time from here; both the smoke path and
                // DrawTubesAlone fold it into DrawMs.
                watch.Reset();
                watch.Start();

                // The guard: lower means a smaller picture, asked of the card once a frame.
                // A frame of 250 ms or more is dropped: a freeze someone pressed pause through
                // must not count against the picture.
                bool looking = false;
                // While a fixed capture frame rate is set, the guard is off and the else branch
                // holds the scale at 1.
                if (S.Adaptive && Time.captureFramerate <= 0) {
                    float raw = Time.unscaledDeltaTime * 1000f;
                    float now = Time.unscaledTime;
                    // A probe is due when its wait has run out and the frame is not a stall, and
                    // either the picture is already scaled down (so it may grow again) or the
                    // frame is slower than GuardFast (so it may need to shrink).
                    looking = now >= nextTiming && raw < 250f && (guardScale < 1f || raw > Tune.GuardFast);

                    // With the guard set to come back, a frame time that moved by a quarter
                    // since the last timing is timed again, two seconds apart at the least.
                    if (!looking && Tune.GuardBack > 0.5f && timedFrame > 0f && frameMs > 0f
                        && raw < 250f && now >= lastTiming + 2f && (guardScale < 1f || raw > Tune.GuardFast)) {
                        // Worked example: with timedFrame at 20 ms, a smoothed frameMs of 26 ms is
                        // above the 25 ms bound and 14 ms is below the 15 ms bound, so either one
                        // triggers an early probe; 17 ms does not.
                        if (frameMs > 1.25f * timedFrame || frameMs < 0.75f * timedFrame) {
                            looking = true;

                            // The wait for the next probe starts over at two seconds.
                            guardEvery = 2f;
                        }
                    }

                    // On a probe frame frameMs is not updated, so the probe's own frame never
                    // enters the average; timedFrame keeps the average that this probe was taken
                    // against for the drift test above.
                    if (looking) {
                        // This two-second wait holds unless GuardBack is on, in which case it is
                        // replaced after the reading with lastTiming plus guardEvery.
                        nextTiming = now + 2f;
                        lastTiming = now;
                        timedFrame = frameMs;
                    }
                    else if (raw < 250f) {

                        // The card's part of a timed frame, asked of whatever frames in between.
                        frameMs = frameMs <= 0f ? raw : Mathf.Lerp(frameMs, raw, 0.1f);
                    }
                }
                else {
                    guardScale = 1f;
                }
                // Worked example: 1920x1080 at RenderScale 0.5 and guardScale 0.8 gives 768x432;
                // the floors of 64 and 36 keep very small views from reaching zero.
                int w = Mathf.Max(64, Mathf.RoundToInt(cam.pixelWidth * S.RenderScale * guardScale));
                int h = Mathf.Max(36, Mathf.RoundToInt(cam.pixelHeight * S.RenderScale * guardScale));
                // depth stays null when S.Depth is off, and that null is handed through to every
                // draw and to the composite.
                Texture depth = S.Depth ? Shader.GetGlobalTexture("_CameraDepthTexture") : null;

                // The frame's chase the eye's still position: the windows are followed on a
                // fixed grid, the camera's oscillation stands still while a frame draws it.
                Vector3d eye = (Vector3d)cam.transform.position;

                // HDR when the camera allows it and its buffer is neither 8-bit nor the
                // default format.
                bool linear = cam.allowHDR && src.format != RenderTextureFormat.ARGB32
                    && src.format != RenderTextureFormat.Default;

                // The line-blast's trails, prepared at the buffers' size; an error in them
                // hands them over to the old engine.
                bool canTubes = false;
                // Prepare's result decides whether trails draw this frame; an exception disables
                // the trails for good but lets the smoke frame go on.
                if (oneMore) {
                    try {
                        canTubes = Tubes.Prepare(cam, w, h);
                    }
                    catch (Exception te) {
                        TubesFailed(te);
                    }
                }

                // Nothing called smoke, so the tubes are the whole of this frame's change.
                if (!havePuffs) {
                    // Trails only: false when preparation failed or declined, which leaves dst
                    // untouched; otherwise the trails are composited on their own.
                    return canTubes && DrawTubesAlone(cam, src, dst, w, h, depth, linear);
                }

                // The smoke's picture buffers and its pass: outside in, a pass per window, and
                // each new pass's send carries the coverage the ones before it have already
                // made.
                RenderTexture pic = null, deep = null;
                // Mark is called with src here whether or not profiling is on.
                Mark("the game's own picture", src);

                // The schedule of the smoke: the order it draws in, and what each window
                // draws of itself that frame.
                order.Clear();
                parts.Clear();
                // This block ends with pic and deep holding the smoke and with order cleared, so
                // the back-to-front loop below draws nothing and the shared composite uses these
                // buffers.
                if (S.OnePass) {

                    // The scene pass; made the first time it is drawn, never again.
                    if (viewPass == null) {
                        // The construction time is logged only once, because viewPass is kept for
                        // every later frame.
                        Stopwatch tw = Stopwatch.StartNew();
                        viewPass = new SmokeView(Kernels);
                        UnityEngine.Debug.Log("[LanriTo] the picture pass made in " + tw.ElapsedMilliseconds
                            + " ms (" + SmokeView.LastNoise + ")");
                    }
                    this.farOrder.Clear();

                    // The smoke's live windows, each with its distance from the eye.
                    ranked.Clear();
                    foreach (Window xw in Windows) {
                        // Every window, asleep ones too, starts at Pass 0, which leaves it undrawn
                        // unless the split below gives it 1 or 2.
                        xw.Pass = 0;
                        if (!xw.Asleep) {
                            xw.Near = xw.Distance(eye);
                            ranked.Add(xw);
                        }
                    }

                    // A parent's thin bound starts at its child's distance: its own ray cap
                    // could otherwise meet the sight before the child's body draws the ray.
                    for (int k = 0; k < 4; k++) {
                        // Each entry pairs a key window with a value window, and the value's Near
                        // is pulled down to the key's. Four sweeps carry a lowered distance along
                        // a chain of four pairs, whatever order the dictionary yields.
                        foreach (var kv in outer) {
                            if (!kv.Key.Asleep && !kv.Value.Asleep && kv.Value.Near > kv.Key.Near) {
                                kv.Value.Near = kv.Key.Near;
                            }
                        }
                    }

                    // The missile's stem for the sort's distances while it still draws only as
                    // lamps: from then on it is a berth among the windows, at the sort's place.
                    float ahead = Chase != null && Chase.Age < Tune.FollowerSettle ? -0.5f : -2f;
                    if (Chase != null && !Chase.Asleep) {
                        Chase.Near = ahead;
                        foreach (Window rw in ranked) {
                            if (Around(rw, Chase) && !Shared(rw)) {
                                rw.Near = ahead;
                            }
                        }
                    }

                    // The settling windows keep their window drawing on the ground where they
                    // shape: the rebuilt cloak tail and a body while it still draws only as
                    // lamps, until whatever moved them has worked through its own hold.
                    foreach (Window rw in ranked) {
                        // Settling is true for the chase and its unshared surrounding windows
                        // while the chase is young, and for any parted window younger than
                        // FollowerSettle; && binds tighter than ||, so these are two separate
                        // cases.
                        rw.Settling = Chase != null && Chase.Age < Tune.FollowerSettle
                            && (rw == Chase || Around(rw, Chase) && !Shared(rw))
                            || rw.Parted && rw.Age < Tune.FollowerSettle;
                    }

                    // A window asked to sit under the ground's bare surface settled inside a
                    // separate shared volume, so the over-sight rays' per-window occlusion
                    // leaves it fully. Its main-window fringe swells settling from its parent
                    // (and drawing-side expansion), which can reach as much as 4 * size.
                    if (Site != null && !Site.Asleep
                        && Site.Near < 4f * Site.Size.y) {
                        // The site counts when its Near is under four times its Size.y. Only
                        // windows still above -1 are moved: a settled chase at -2 keeps its rank,
                        // while a young chase at -0.5 around the site drops to -1.
                        Site.Near = -1f;
                        foreach (Window rw in ranked) {
                            if (Around(rw, Site) && rw.Near > -1f) {
                                rw.Near = -1f;
                            }
                        }
                    }

                    // A parent sorts before its own placement: the child a lamp stands above
                    // whatever it is set onto ends the parent before it reaches there.
                    for (int k = 0; k < 4; k++) {
                        foreach (var kv in outer) {
                            // The reverse pull, key to value, so a key whose value was lowered by
                            // the chase or site overrides follows it; again four sweeps for
                            // chains.
                            if (!kv.Key.Asleep && !kv.Value.Asleep && kv.Key.Near > kv.Value.Near) {
                                kv.Key.Near = kv.Value.Near;
                            }
                        }
                    }

                    // The finest picture's ceiling, in draw windows: the windows that rank
                    // nearest the sight go to the near pass, the next seven to the far pass;
                    // the rest are left out.
                    ranked.Sort(ByNearness);
                    // most is clamped to 1..7. Example: PassMost 3 with 12 ranked windows puts 3
                    // into order with Pass 1 and 7 into farOrder with Pass 2; the last two keep
                    // Pass 0 and are not drawn this frame.
                    int most = Mathf.Clamp(Mathf.RoundToInt(Tune.PassMost), 1, 7);
                    for (int i = 0; i < ranked.Count && i < most + 7; i++) {
                        ranked[i].Pass = i < most ? 1 : 2;
                        (i < most ? order : this.farOrder).Add(ranked[i]);
                    }

                    // And the finest, nearest window first: a window the source position is
                    // past still builds the overhang's image in a finer cell than a far window's
                    // ray reaches.
                    order.Sort(ByFineness);
                    this.farOrder.Sort(ByFineness);

                    // The record now: a caller's buffer arrives carrying content of its own,
                    // cleared or not, and this buffer's first draw has to open by overwriting.
                    pic = RenderTexture.GetTemporary(w, h, 0, RenderTextureFormat.ARGBFloat, RenderTextureReadWrite.Linear);
                    pic.filterMode = FilterMode.Bilinear;
                    deep = RenderTexture.GetTemporary(w, h, 0, RenderTextureFormat.ARGBFloat, RenderTextureReadWrite.Linear);
                    deep.filterMode = FilterMode.Point;

                    // Tune values are copied into viewPass every frame, so a tuning change shows
                    // on the next frame. Float switches count as on above 0.5, and GlowMost,
                    // Ragged and RagLen are clamped to 0..48, 0..4 and 0.25..8.
                    viewPass.Detail = S.Detail;
                    viewPass.Bumps = Tune.LumpBumps;
                    viewPass.Veil = Tune.LumpVeil;
                    viewPass.VeilCut = Tune.LumpVeilCut;
                    viewPass.Halo = Tune.LumpHalo;
                    viewPass.Fade = Tune.LumpFade;
                    viewPass.Face = Tune.LumpFace;
                    viewPass.LumpSkip = Tune.LumpSkip;
                    viewPass.SkinK = Tune.LumpSkinK;
                    viewPass.Warp = Tune.LumpWarp;
                    viewPass.Crease = Tune.LumpCrease;
                    viewPass.WarpScale = Tune.LumpWarpScale;
                    viewPass.Frames = Tune.OtherFrames;
                    viewPass.SoftGive = Tune.SoftGive;
                    viewPass.Ragged = Mathf.Clamp(Tune.SeamRagged, 0f, 4f);
                    viewPass.RagLen = Mathf.Clamp(Tune.SeamRagLen, 0.25f, 8f);
                    viewPass.SameDeep = Tune.SameDeep;
                    viewPass.SameBand = Tune.SameBand;
                    viewPass.Blocks = Tune.BlockSkip > 0.5f;
                    viewPass.SunChain = Tune.SunChain > 0.5f;
                    viewPass.ChainTie = Tune.ChainTie;
                    viewPass.TopFade = Tune.TopFade;
                    viewPass.ClearFade = Tune.ClearFade > 0.5f;
                    viewPass.Skip = Tune.EmptySkip;
                    viewPass.Thin = Tune.ThinOut;
                    viewPass.PixK = Tune.PixStep;
                    viewPass.LodK = Tune.FarLod;
                    viewPass.Budget = Tune.RayBudget;
                    viewPass.GlowStep = Tune.GlowStep;
                    viewPass.GlowKeep = Tune.GlowKeep;
                    viewPass.GlowMost = Mathf.Clamp(Mathf.RoundToInt(Tune.GlowMost), 0, 48);
                    viewPass.GlowSub = Tune.GlowSub;
                    viewPass.GlowNear = Tune.GlowNear;
                    viewPass.GlowFine = Tune.GlowFine;
                    viewPass.GlowEdges = Tune.GlowEdges;
                    viewPass.StepK = Tune.StepK;
                    viewPass.Deep = Tune.DeepStep;
                    viewPass.ThinStep = Tune.ThinStep;
                    viewPass.ThinMost = Tune.ThinMost;
                    viewPass.BlockMost = Tune.BlockMost;
                    viewPass.LumpDeep = Tune.LumpDeep;
                    viewPass.StopT = Tune.MarchStop;
                    viewPass.LinK = Tune.ThinLinear;
                    viewPass.Split = Tune.SplitTest;
                    viewPass.Tiny = Tune.TinyStep;
                    viewPass.Jitter = Tune.Jitter > 0.5f;
                    SeaFoamOn(viewPass);

                    // When the guard is looking, the picture pass is timed on the card.
                    if (looking) {
                        // guardClock starts after Atlas.Sync(src) and is read after
                        // Atlas.Sync(pic), so PictureMs spans the shade, the far pass, the trails,
                        // the glow gathering and every near-pass repeat.
                        Atlas.Sync(src);
                        guardClock.Reset();
                        guardClock.Start();
                    }
                    bool farCount = this.farOrder.Count > 0;

                    // The far picture, when a far window or the trails draw into it: twice as
                    // wide when both do.
                    RenderTexture farPic = null, farDeep = null;
                    // Example: with far windows and trails at w 768, farPic is 1536 wide, the far
                    // windows use the left half and the trails the right half at offset w; with
                    // only one of them it is 768 wide and the trails start at 0.
                    int farX = farCount && canTubes ? 2 * w : w;
                    if (farCount || canTubes) {
                        farPic = RenderTexture.GetTemporary(farX, h, 0, RenderTextureFormat.ARGBFloat, RenderTextureReadWrite.Linear);
                        farPic.filterMode = FilterMode.Point;
                        // farDeep exists when FarDepth is on or trails draw; without it, the far
                        // pass below writes its second target into deep instead.
                        if (Tune.FarDepth > 0.5f || canTubes) {
                            farDeep = RenderTexture.GetTemporary(farX, h, 0, RenderTextureFormat.ARGBFloat, RenderTextureReadWrite.Linear);
                            farDeep.filterMode = FilterMode.Point;
                        }
                    }

                    // The smoke's sun-shade buffer, same size as the picture: one march over
                    // all the windows.
                    RenderTexture shade = null;
                    int shm = 0;
                    if (farCount) {
                        if (Tune.OneShade > 0.5f) {
                            // The single-channel shade covers the near and far lists together;
                            // order holds at least one window here, so order[0] exists. The far
                            // pass is told 2 and the near pass 1 when a shade was made.
                            shade = RenderTexture.GetTemporary(w, h, 0, RenderTextureFormat.RFloat, RenderTextureReadWrite.Linear);
                            shade.filterMode = FilterMode.Point;
                            shadeAll.Clear();
                            shadeAll.AddRange(order);
                            shadeAll.AddRange(this.farOrder);
                            viewPass.Shade(shade, cam, shadeAll, depth, order[0]);
                            shm = 2;
                        }

                        // The finer half's send coverage for a coarser pass: where part of a window
                        // sends finer than the rest of it, the coarser window gives the overlap to the
                        // finer half's coverage instead of writing its own.
                        leave.Clear();
                        // Example: a near window with Sim.H 0.5 matched by a far window with Sim.H
                        // 1.0 goes into leave; if another matching far window has Sim.H 0.5 or
                        // less, it counts as shared and stays out.
                        foreach (Window wc in order) {
                            bool fine = false, shared = false;
                            foreach (Window wf in this.farOrder) {
                                if (wf.SameFrame(wc)) {
                                    if (wc.Sim.H < wf.Sim.H - 1e-3f) fine = true;
                                    else shared = true;
                                }
                            }
                            if (fine && !shared) leave.Add(wc);
                        }

                        // The far list is drawn into farPic with leave, the shade mode and the
                        // trail switch; its result is read by the near pass and not composited
                        // directly.
                        viewPass.Draw(farPic, farDeep != null ? farDeep : deep, cam, this.farOrder, depth, false, null, null, leave, false, null, shm, null, farDeep != null, null, -1, false, canTubes);
                        if (profiling) Mark("the smoke's far picture (" + this.farOrder.Count + " windows)", farPic);
                    }

                    // The far half first, then the nearer half keeps what the finer pass has not
                    // written: the picture faster than to-front ordering, whole where a pass took
                    // the overhang from another.
                    int tubeOff = -1;
                    // tubeOff stays -1 when no trail drew, which tells the near pass that farPic
                    // has no trail half.
                    if (canTubes && DrawTubes(farPic, farDeep, farCount ? w : 0, w, h, cam, depth, true)) {
                        tubeOff = farCount ? w : 0;
                        if (profiling) Mark("the missile trails' picture (" + Tubes.Segments + " pieces of " + Tubes.Count + " trails)", farPic);
                    }

                    // The blasts' brands, as glow points for the picture pass.
                    glows.Clear();
                    foreach (Blast b in Blasts) {
                        // With BrandGlow at zero or below, every blast is skipped, so no brand
                        // glows are made.
                        if (b.Brands.Count == 0 || Tune.BrandGlow <= 0f) continue;
                        b.Axes(out Vector3d fx, out Vector3d fy, out Vector3d fz);
                        Vector3d wc = b.World;
                        foreach (Brand f in b.Brands) {

                            // The glow strength as the molten pool's body counts it now.
                            float o = 0.8f * Mathf.Sqrt(f.Out);
                            if (o < 0.01f) continue;
                            var g = new Glow {
                                World = wc + fx * f.Pos.x + fy * f.Pos.y + fz * f.Pos.z,
                                R = f.Radius, T = f.Solid ? 2700f : 1800f, Opacity = o, Seed = f.Seed };
                            if (Tune.BrandFlame > 0.5f) {
                                Tongue(ref g, f, fx, fy, fz);
                            }
                            glows.Add(g);
                        }
                    }

                    // The puffs' flames as glow points too, then ranked when asked.
                    if (Tune.PuffFlames > 0.5f) {
                        // The glows list built here is also what ProbePasses draws with later in
                        // this frame.
                        PuffGlows();
                    }
                    if (Tune.GlowRank > 0.5f && glows.Count > 0) {
                        RankGlows(cam, eye);
                    }

                    // The near pass, as many times as asked, over the far picture and the sun
                    // shade.
                    for (int e = 0; e < Mathf.Max(1, S.DrawX); e++) {
                        viewPass.Draw(pic, deep, cam, order, depth,
                                      S.DrawFlame && !HostFlames, farPic, glows, null,
                                      S.DrawFlame && Tune.SmokyCores > 0.5f,
                                      shade, shade != null ? 1 : 0, farDeep, false,
                                      farCount ? this.farOrder : null,
                                      tubeOff, !farCount, false);
                    }
                    if (shade != null) {
                        // The shade is released as soon as the near pass is done; only farPic and
                        // farDeep are still read after this.
                        RenderTexture.ReleaseTemporary(shade);
                    }

                    // When timed: the picture part of the frame, and the scale the guard makes
                    // of it.
                    if (looking) {
                        Atlas.Sync(pic);
                        PictureMs = (float)guardClock.Elapsed.TotalMilliseconds;
                        // Worked example: guardScale 1, frameMs 20, PictureMs 8 and FrameTarget
                        // 16.7 give a rest of 12 and an allowance of 4.7 (if inside the clamps).
                        // The square root of 4.7/8 gives 0.766, because pixel cost follows the
                        // square of the scale. Moving three quarters of the way gives 0.8245,
                        // which rounds to the 0.02 step 0.82.
                        float budget = frameMs > 0f ? Mathf.Max(frameMs - PictureMs, 0f) : 0f;
                        float pb = Mathf.Clamp(Tune.FrameTarget - budget, Tune.PictureLeast, Tune.PictureBudget);
                        float gs = Mathf.Clamp(guardScale * Mathf.Sqrt(pb / Mathf.Max(PictureMs, 0.5f)), Tune.GuardFloor, 1f);
                        float gs2 = Mathf.Round(Mathf.Lerp(guardScale, gs, 0.75f) * 50f) / 50f;
                        // A new scale is taken only when it is at least 0.04 away, or when it
                        // reaches 1 from below; smaller wobbles leave the buffers at their current
                        // size.
                        if (Mathf.Abs(gs2 - guardScale) >= 0.04f || (gs2 >= 1f && guardScale < 1f)) {
                            guardScale = Mathf.Clamp(gs2, Tune.GuardFloor, 1f);
                            happened += "picture scale " + guardScale.ToString("F2") + " (the pass took "
                                + PictureMs.ToString("F0") + " ms of a frame of " + frameMs.ToString("F0") + "); ";
                            guardEvery = 2f; // a poke: the next probe waits two seconds
                        } else if (Tune.GuardBack > 0.5f) {
                            // A quiet reading doubles the wait, up to the set most.
                            guardEvery = Mathf.Min(2f * guardEvery, Mathf.Max(Tune.GuardBackMost, 2f));
                        }
                        if (Tune.GuardBack > 0.5f) {
                            // Counted from when the line started, so the probe's cost
                            // never stretches the wait after itself.
                            nextTiming = lastTiming + guardEvery;
                        }
                    }

                    // This block runs for a single frame: it clears profiling and ProfileOnce at
                    // its end.
                    if (profiling) {

                        // One frame's cost, drawn on the graphics card: the parts of the frame.
                        if (profiling) Mark("the smoke's picture (" + order.Count + " windows)", pic);

                        // The probes' cost beside the picture's: each made once into its
                        // own kept textures of the same formats and sizes; left out when a
                        // far pass, a shade or the trails drew this frame.
                        if (Tune.ProbePasses > 0.5f) {
                            // The last argument is true only when no far picture, shade or far
                            // depth was allocated this frame.
                            ProbePasses(cam, order, depth, w, h, farPic == null && shade == null && farDeep == null);
                        }

                        // The line of the smoke's parts, one of each for every window this
                        // frame drew.
                        UnityEngine.Debug.Log("[LanriTo] one frame's parts on the graphics card, ms: " + prof);
                        // LastProfile keeps the same text after it has been logged.
                        LastProfile = prof.ToString();
                        profiling = false;
                        ProfileOnce = false;
                    }
                    if (farPic != null) {
                        RenderTexture.ReleaseTemporary(farPic);
                    }
                    if (farDeep != null) {
                        RenderTexture.ReleaseTemporary(farDeep);
                    }
                    // lastCost is a kept 320x180 texture made once; every one-pass frame scales
                    // deep into it and records deep's own size in lastCostW and lastCostH.
                    if (lastCost == null) {
                        lastCost = new RenderTexture(320, 180, 0, RenderTextureFormat.ARGBFloat, RenderTextureReadWrite.Linear);
                        lastCost.filterMode = FilterMode.Point;
                    }
                    Graphics.Blit(deep, lastCost);
                    lastCostW = deep.width;
                    lastCostH = deep.height;
                    // Clearing order here is what turns the back-to-front loop below into a no-op
                    // in one-pass mode.
                    order.Clear();
                } // one-pass

                // Without the one pass: every window drawn back to front, the ones that
                // overlap the chase window split around it.
                var far = new List<Window>();
                // far is filled only without one pass: every window except Chase, and the
                // comparer's swapped arguments sort it farthest first.
                if (!S.OnePass) foreach (Window fw in Windows) { if (fw != Chase) far.Add(fw); }
                far.Sort((a, b) => b.Distance(eye).CompareTo(a.Distance(eye)));
                {
                    // player is the chase's distance, the line between windows drawn before the
                    // chase and those drawn after it.
                    float player = Chase != null ? Chase.Distance(eye) : 0f;

                    if (!S.OnePass) {

                    // Trace: A at 50, B at 30 overlapping the chase, C at 10, with the chase at
                    // 20, gives A(0), B(2), Chase(0), B(1), C(0). Overlapping windows go in far to
                    // near with 2 before the chase and near to far with 1 after it.
                    if (Chase == null) {
                        foreach (Window fw in far) {
                            order.Add(fw);
                            parts.Add(0);
                        }
                    } else {
                        foreach (Window fw in far) {
                            if (fw.Overlaps(Chase) || fw.Distance(eye) < player) {
                                continue;
                            }
                            order.Add(fw);
                            parts.Add(0);
                        }
                        foreach (Window fw in far) {
                            if (!fw.Overlaps(Chase)) {
                                continue;
                            }
                            order.Add(fw);
                            parts.Add(2);
                        }
                        order.Add(Chase);
                        parts.Add(0);
                        for (int i = far.Count - 1; i >= 0; i--) {
                            if (!far[i].Overlaps(Chase)) {
                                continue;
                            }
                            order.Add(far[i]);
                            parts.Add(1);
                        }
                        foreach (Window fw in far) {
                            if (fw.Overlaps(Chase) || fw.Distance(eye) >= player) {
                                continue;
                            }
                            order.Add(fw);
                            parts.Add(0);
                        }
                    }
                    }

                    // Each step draws one window into a fresh temporary, reading the previous
                    // picture, then releases that previous one; the first window reads pic as
                    // null.
                    for (int i = 0; i < order.Count; i++) {
                        RenderTexture next = RenderTexture.GetTemporary(
                            w, h, 0, RenderTextureFormat.ARGBFloat, RenderTextureReadWrite.Linear);
                        next.filterMode = FilterMode.Bilinear;
                        Window win = order[i];

                        // Where a window with no trusted bound still sits inside another one
                        // still to draw after it, its near part is drawn clipped off by the
                        // other's front: the shared part is the far window's, whatever its
                        // own covered column's SDF says about the send's strength.
                        bool partial = parts[i] != 2 && (win != Chase || far.Count == 0 || !AnyOverlap(far));
                        win.Draw(cam, next, depth, pic, Chase, parts[i], partial);
                        if (pic != null) {
                            RenderTexture.ReleaseTemporary(pic);
                        }
                        pic = next;
                    }
                    // lastSmoke is a kept 160x90 texture holding a scaled copy of this frame's
                    // finished smoke picture.
                    if (lastSmoke == null) {
                        lastSmoke = new RenderTexture(
                            160, 90, 0, RenderTextureFormat.ARGBFloat, RenderTextureReadWrite.Linear);
                        lastSmoke.filterMode = FilterMode.Bilinear;
                    }
                    Graphics.Blit(pic, lastSmoke);
                    // target is a copy of src, so the composite reads one temporary and writes
                    // another (comp) before comp reaches dst.
                    RenderTexture target = RenderTexture.GetTemporary(
                        src.width, src.height, 0, src.format);
                    Graphics.Blit(src, target);
                    RenderTexture comp = RenderTexture.GetTemporary(
                        src.width, src.height, 0, src.format);
                    // Windows[0]'s Light runs the composite in both modes; deep is null in
                    // back-to-front mode. The vector carries 1, the near and far clip planes, and
                    // 1 on platforms with a reversed depth buffer.
                    Windows[0].Light.Composite(target, pic, comp, S.Ev100, linear, S.Glare,
                        deep, depth, new Vector4(
                            1f, cam.nearClipPlane, cam.farClipPlane,
                            SystemInfo.usesReversedZBuffer ? 1f : 0f));
                    if (deep != null) {
                        RenderTexture.ReleaseTemporary(deep);
                    }
                    Graphics.Blit(comp, dst);
                    RenderTexture.ReleaseTemporary(comp);
                    RenderTexture.ReleaseTemporary(target);
                    RenderTexture.ReleaseTemporary(pic);
                    // DrawMs moves 5% of the way toward this call's CPU time: an average of 4 ms
                    // and a 10 ms call give 4.3.
                    DrawMs = Mathf.Lerp(DrawMs, (float)watch.Elapsed.TotalMilliseconds, 0.05f);
                    return true;
                }
            }
            catch (Exception e) {
                // Setting broken makes every later frame return at the first check; the frame
                // itself returns false and dst is not written here.
                broken = true;
                UnityEngine.Debug.LogError("[LanriTo] drawing stopped after an error: " + e);
                return false;
            }
        }

        // The line-blast's tubes into one side of the buffers at the given offset, Failed on
        // a method's error so the old engine takes whole frames from then on.
        private bool DrawTubes(RenderTexture pic, RenderTexture aux, int offX, int w, int h,
                             Camera cam, Texture depth, bool stats) {
            try {
                // offX selects the half of a double-width buffer; stats is passed through to
                // Tubes.Draw.
                Tubes.Draw(pic, aux, offX, w, h, cam, depth, stats);
                return true;
            }
            catch (Exception e) {
                TubesFailed(e);
                return false;
            }
        }
        private void TubesFailed(Exception e) {
            // Failed keeps oneMore false from the next frame on, so Prepare and Draw are not
            // called again; Clear empties the trail data.
            Tubes.Failed = true;
            Tubes.Clear();
            UnityEngine.Debug.LogError("[LanriTo] the missile trails stopped after an error (the old engine's from now on): " + e);
        }

        // A frame with the line-blast and no smoke: the scene straight through, the tubes
        // drawn over it, and written safe.
        private bool DrawTubesAlone(Camera cam, RenderTexture src, RenderTexture dst,
                                  int w, int h, Texture depth, bool linear) {
            // pic and aux are released in the finally block on every exit, including a false
            // return or an exception.
            RenderTexture pic = RenderTexture.GetTemporary(w, h, 0, RenderTextureFormat.ARGBFloat, RenderTextureReadWrite.Linear);
            pic.filterMode = FilterMode.Bilinear;
            RenderTexture aux = RenderTexture.GetTemporary(w, h, 0, RenderTextureFormat.ARGBFloat, RenderTextureReadWrite.Linear);
            aux.filterMode = FilterMode.Point;
            try {
                if (!DrawTubes(pic, aux, 0, w, h, cam, depth, false)) {
                    return false;
                }
                if (profiling) Mark("the missile trails' picture, alone (" + Tubes.Segments + " pieces of " + Tubes.Count + " trails)", pic);
                if (lastSmoke == null) {
                    lastSmoke = new RenderTexture(160, 90, 0, RenderTextureFormat.ARGBFloat, RenderTextureReadWrite.Linear);
                    lastSmoke.filterMode = FilterMode.Bilinear;
                }
                Graphics.Blit(pic, lastSmoke);
                RenderTexture target = RenderTexture.GetTemporary(
                    src.width, src.height, 0, src.format);
                Graphics.Blit(src, target);
                RenderTexture comp = RenderTexture.GetTemporary(
                    src.width, src.height, 0, src.format);
                // The trails' own Composite takes the place of the window light's, with aux
                // standing where deep stands in the smoke path.
                Tubes.Composite(target, pic, comp, S.Ev100, linear, S.Glare, aux, depth,
                    new Vector4(1f, cam.nearClipPlane, cam.farClipPlane,
                        SystemInfo.usesReversedZBuffer ? 1f : 0f));
                Graphics.Blit(comp, dst);
                RenderTexture.ReleaseTemporary(comp);
                RenderTexture.ReleaseTemporary(target);
                // watch is the one started in Draw, so this records the whole call, trails
                // included.
                DrawMs = Mathf.Lerp(DrawMs, (float)watch.Elapsed.TotalMilliseconds, 0.05f);
                return true;
            }
            finally {
                RenderTexture.ReleaseTemporary(pic);
                RenderTexture.ReleaseTemporary(aux);
            }
        }

        // Whether any of the leftover windows overlaps the chase window.
        private bool AnyOverlap(List<Window> rest) {
            // An empty list gives false.
            foreach (Window w in rest) {
                if (w.Overlaps(Chase)) {
                    return true;
                }
            }
            return false;
        }

        // The probes' own numbers, timed among themselves on the card: the one picture's
        // draw again into kept textures of its formats and sizes, and the sun's shade pass
        // over the same windows. Drawn on their own, so each keeps the card to itself; the
        // charges land next to the picture's.
        private void ProbePasses(Camera cam, List<Window> wins, Texture depth, int w, int h,
                               bool alike) {
            // The depth texture's id, size, format (or type name) and name go into prof ahead of
            // the probe timings.
            if (depth == null) {
                prof.Append("depth none; ");
            }
            else {
                RenderTexture rt = depth as RenderTexture;
                prof.Append("depth #").Append(depth.GetInstanceID()).Append(' ')
                    .Append(depth.width).Append('x').Append(depth.height)
                    .Append(rt != null ? " " + rt.format : " " + depth.GetType().Name)
                    .Append(' ').Append(depth.name).Append("; ");
            }
            // The probes need the shared pass, at least one window and a frame drawn with the near
            // pass alone.
            if (!alike || viewPass == null || wins.Count == 0) {
                prof.Append("probes left out (a far pass or trails); ");
                return;
            }
            // The kept textures are rebuilt only when the guarded size changes; FreeProbes first
            // frees the old set, and unlike temporaries these stay between profiling frames.
            if (probeAcc == null || probeAcc.width != w || probeAcc.height != h) {
                FreeProbes();
                probeAcc = new RenderTexture(w, h, 0, RenderTextureFormat.ARGBFloat, RenderTextureReadWrite.Linear);
                probeAcc.filterMode = FilterMode.Bilinear;
                probeAcc.Create();
                probeAux = new RenderTexture(w, h, 0, RenderTextureFormat.ARGBFloat, RenderTextureReadWrite.Linear);
                probeAux.filterMode = FilterMode.Point;
                probeAux.Create();
                probeShade = new RenderTexture(w, h, 0, RenderTextureFormat.RFloat, RenderTextureReadWrite.Linear);
                probeShade.filterMode = FilterMode.Point;
                probeShade.Create();
            }
            // The same windows and glows as the near pass, without far picture, shade or far
            // depth, so this measures the near pass alone.
            viewPass.Draw(probeAcc, probeAux, cam, wins, depth, S.DrawFlame && !HostFlames,
                          null, glows, null, S.DrawFlame && Tune.SmokyCores > 0.5f,
                          null, 0, null, false, null, -1, true, false);
            Mark("probe: the picture again into kept textures", probeAcc);
            // wins holds at least one window after the check above, so wins[0] exists.
            viewPass.Shade(probeShade, cam, wins, depth, wins[0]);
            Mark("probe: the sun's shade over the scene", probeShade);
        }

        private void FreeProbes() {
            // Release frees the GPU storage and Destroy removes the object; the null lets the size
            // check rebuild all three next time.
            if (probeAcc != null) { probeAcc.Release(); Destroy(probeAcc); probeAcc = null; }
            if (probeAux != null) { probeAux.Release(); Destroy(probeAux); probeAux = null; }
            if (probeShade != null) { probeShade.Release(); Destroy(probeShade); probeShade = null; }
        }

        // The picture's own scale: asked as a number, so a caller can size its buffers and
        // its settling with the same guess the draw then used.
        public float GuardScale => guardScale;

        // The card's room, in further full passes of this frame after itself: enough to spend
        // the slowest setting on the measured card.
        private int CardRoom() {
            // The negated comparisons also count NaN as missing, so a missing or NaN measurement
            // gives 1.
            if (!(S.SlowestMs > 0f) || !(CardMs > 0f)) {
                return 1;
            }
            // Example: SlowestMs 40, CardMs 5 and SlowCard 2 give 40 / 10 = 4; results are clamped
            // to 1..16, and SlowCard below 1 counts as 1.
            return Mathf.Clamp(
                Mathf.RoundToInt(S.SlowestMs / (CardMs * Mathf.Max(1f, Tune.SlowCard))), 1, 16);
        }

        // How many whole settling draws were let through this frame, for readouts.
        public int StepsNow { get; private set; }
    }
}
