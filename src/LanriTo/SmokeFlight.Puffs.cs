/*
 * Puts smoke from canisters, shell hits, gun shots and blast vapour into the simulated air. Each
 * entry point first asks Lays whether a window holds the point. If one does, it records the source
 * as a pellet, HitPuff or Mist, and the matching Tick method turns that record into Puff entries
 * each frame. If none does, the call either builds a window (ScreenAt, LaunchAt, SmallAt, BigAt)
 * or hands the smoke to Tubes. The Puffs, mistPuffs and source lists are shared, capped buffers,
 * so a full buffer silently drops the new puff or source.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Random = UnityEngine.Random;

namespace LanriTo
{
    public sealed partial class SmokeFlight : MonoBehaviour
    {
        // A smoke screen canister pouring at `at`, `since` seconds into its pour. The first
        // call for a canister makes sure a window holds it; every call lays that frame's puffs.
        internal bool Screen(CelestialBody body, Vector3d at, Vector3 going, int id, float since)
        {
            // Once since passes ArmoryScreenPour, every call returns false, even for a canister
            // that was already taken.
            if (broken || S == null || !S.Enabled || body == null || since > Tune.ArmoryScreenPour)
                return false;

            float takenAt;
            // A canister is treated as new when its id is unknown or was first taken more than
            // pour + 1 s ago. With a 20 s pour, an id taken 22 s ago starts afresh.
            if (!screensTaken.TryGetValue(id, out takenAt) || Time.time - takenAt > Tune.ArmoryScreenPour + 1f) {
                // A window is only built for a canister caught in the first 0.3 s of its pour.
                // Later canisters outside every window are refused.
                if (!Lays(at, 0f)) {
                    if (since > 0.3f)
                        return false;
                    // ArmoryScreenFit above 0.5 picks a window fitted to the forecast cloud,
                    // otherwise LaunchAt. Lays is checked again because a new window may still not
                    // cover the canister.
                    if ((Tune.ArmoryScreenFit > 0.5f ? ScreenAt(body, at, going, since) : LaunchAt(body, at)) == null || !Lays(at, 0f))
                        return false;
                }
                // Past 64 entries the canisters whose pour is over are dropped to bound the map's
                // size; those still pouring keep theirs.
                if (screensTaken.Count > 64)
                    foreach (int old in new List<int>(screensTaken.Keys))
                        if (Time.time - screensTaken[old] > Tune.ArmoryScreenPour + 1f)
                            screensTaken.Remove(old);
                screensTaken[id] = Time.time;
                // The take position is kept only for the log written when the pour ends.
                screenFrom[id] = at;
                if (pelletsOut.Count > 64)
                    foreach (int old in new List<int>(pelletsOut.Keys))
                        if (!screensTaken.ContainsKey(old))
                            pelletsOut.Remove(old);
                // Pellets are armed only when pellet looks are on and GroundUnder is above -25.
                // That means the canister is less than 25 m over the ground, or below it.
                pelletsOut.Remove(id);
                if (Tune.ArmoryScreenLook > 0.5f && Tune.ArmoryScreenPellets >= 0.5f && Tune.ArmoryPelletShare > 0f && GroundUnder(body, at) > -25d)
                    pelletsOut[id] = 0;
                Debug.Log("[LanriTo] smoke screen " + id + " taken by the simulated air " + since.ToString("0.00") +
                          " s into its pour, " + body.GetAltitude(at).ToString("F1") + " m up, its canister going " +
                          going.magnitude.ToString("F1") + " m/s");
            }

            // ground is negative when the canister is above the ground, as GroundUnder returns it.
            // Puff heights below are measured from that ground.
            Vector3d up = (at - body.position).normalized;
            double ground = GroundUnder(body, at);
            float ball = ScreenBall(since);
            float pour = Mathf.Max(Tune.ArmoryScreenPour, 0.1f);
            int puffs = Mathf.Clamp(Mathf.RoundToInt(Tune.ArmoryScreenPuffs), 1, 8);
            bool look = Tune.ArmoryScreenLook > 0.5f;
            int thrown;
            bool throwing = pelletsOut.TryGetValue(id, out thrown);
            bool wall = look && Tune.ArmoryScreenWall > 0.5f;
            // Pellet mode sets pelletCount (1 to 32) and share, the part of ArmoryScreenWhite
            // given to pellets instead of puffs.
            int pelletCount = throwing ? Mathf.Clamp(Mathf.RoundToInt(wall ? Tune.ArmoryWallPellets : Tune.ArmoryScreenPellets), 1, 32) : 0;
            float share = throwing ? Mathf.Clamp01(wall ? Tune.ArmoryWallShare : Tune.ArmoryPelletShare) : 0f;
            // A per-second rate for each puff. For example, white 100, pour 10 s, 4 puffs and
            // share 0.25 give 0.75 × 100 / 10 / 4 = 1.875.
            float white = (1f - share) * Tune.ArmoryScreenWhite / pour / puffs;

            // Pour in step with the ball's volume rather than evenly over the pour.
            if (Tune.ArmoryScreenSwell > 0.5f) {
                // meanCube is the average of ball³ over 32 midpoint samples of the pour. Scaling
                // by ball³ / meanCube keeps the total over the pour about the same while shifting
                // it late. At the start ball is 0.25 R, so ball³ is under 2% of R³.
                float meanCube = 0f;
                for (int s = 0; s < 32; s++) {
                    float sample = ScreenBall((s + 0.5f) / 32f * pour);
                    meanCube += sample * sample * sample / 32f;
                }
                white *= ball * ball * ball / Mathf.Max(meanCube, 0.001f);
            }

            // Stops at 400 entries in Puffs, shared with pellets and hits.
            for (int p = 0; p < puffs && Puffs.Count < 400; p++) {
                Vector3 dir = Random.onUnitSphere;
                float lump = Random.value;
                // In lumpy mode, lump² favours small puffs: radii run from 0.33 to 1 × ball ×
                // ArmoryScreenLump. Otherwise each radius is 18–32% of ball.
                float r = look && !wall
                    ? ball * Mathf.Clamp(Tune.ArmoryScreenLump, 0.02f, 0.4f) * Mathf.Lerp(0.33f, 1f, lump * lump)
                    : ball * Random.Range(0.18f, 0.32f);
                // The cube root of a uniform value spreads puff centres evenly through the ball's
                // volume instead of crowding the middle.
                Vector3d where = at + (Vector3d)(dir * (ball * Mathf.Pow(Random.value, 1f / 3f)));
                // height is the puff centre's height over the ground. A centre lower than half its
                // radius is pushed up to exactly 0.5 r.
                double height = Vector3d.Dot(where - at, up) - ground;
                if (height < 0.5 * r)
                    where += up * (0.5 * r - height);
                Puffs.Add(new Puff { Body = body, World = where, Vel = going, R = r, White = white, Heat = white * Tune.ArmoryScreenHeat, Id = id });
            }

            // Burning pellets thrown out round the canister, spread over the pour.
            if (throwing && thrown < pelletCount) {
                // due is how many pellets should be out by the end of this frame. With 8 pellets,
                // a 10 s pour, since 2.4 and dt 0.1, it is ceil(8 × 0.25) = 2.
                int due = Mathf.Min(pelletCount, Mathf.CeilToInt(pelletCount * Mathf.Clamp01((since + Time.deltaTime) / pour)));
                // side and across span the plane square to up. World up is the helper axis unless
                // up is nearly parallel to it, where the cross product would vanish.
                Vector3d side = Vector3d.Cross(up, Math.Abs(up.y) < 0.9 ? Vector3d.up : Vector3d.right).normalized;
                Vector3d across = Vector3d.Cross(up, side);
                Vector3d floor = at + up * ground;
                double now = Planetarium.GetUniversalTime();
                // q starts at the count already thrown, so each pellet is released once. Pellets
                // are capped at 256.
                for (int q = thrown; q < due && pellets.Count < 256; q++) {
                    float angle = Random.value * 2f * Mathf.PI;
                    float speed = Random.Range(0.15f, 1f) * (wall ? Tune.ArmoryWallThrow : Tune.ArmoryPelletThrow);
                    float life = Mathf.Max((wall ? Tune.ArmoryWallBurn : Tune.ArmoryPelletBurn) * Random.Range(0.6f, 1f), 0.5f);
                    // fall is the part of a wall pellet's smoke spent in its opening flare; plain
                    // pellets have none.
                    float fall = wall ? Mathf.Clamp01(Tune.ArmoryWallFall) : 0f;
                    float flareFor = Mathf.Max(Tune.ArmoryWallFlare, 0.1f);
                    float each = share * Tune.ArmoryScreenWhite / pelletCount;
                    // Rate divides by 0.875 × life because TickPellets holds it full for three
                    // quarters of the life and then ramps it linearly to zero. The total is
                    // therefore (1 − fall) × each, and the flare adds fall × each over FlareFor.
                    pellets.Add(new Pellet {
                        Body = body, Id = id, Born = now, Life = life,
                        Rel = at - body.position, Up = up, Ground = floor - body.position,
                        V = (Vector3d)going * 0.3 + (side * (double)Mathf.Cos(angle) + across * (double)Mathf.Sin(angle)) * (double)speed
                            + up * (double)Random.Range(-5f, 3f),
                        Rate = (1f - fall) * each / (0.875f * life),
                        R = wall ? Tune.ArmoryWallR : Tune.ArmoryPelletR,
                        Flare = fall * each / flareFor,
                        FlareFor = flareFor
                    });
                }
                // Remembered so the next frame throws only the pellets still due.
                pelletsOut[id] = due;
            }

            Vector3d from;
            // Fires on the pour's last frame only; removing the entry stops it repeating.
            if (since + Time.deltaTime > Tune.ArmoryScreenPour && screenFrom.TryGetValue(id, out from)) {
                screenFrom.Remove(id);
                Debug.Log("[LanriTo] smoke screen " + id + " poured: its canister " + (at - from).magnitude.ToString("F1") +
                          " m from where it was taken, " + Vector3d.Dot(at - from, up).ToString("F1") + " m of it up, going " +
                          going.magnitude.ToString("F1") + " m/s");
            }
            return true;
        }

        // The ground's height along the local up, relative to `at`: negative when `at` is above it.
        static double GroundUnder(CelestialBody body, Vector3d at)
        {
            // Casts a ray from 2 m above the point down 200 m against layer 15. On a hit it
            // returns that point's height along up, relative to `at`.
            Vector3d up = (at - body.position).normalized;
            RaycastHit hit;
            if (Physics.Raycast((Vector3)(at + up * 2d), -(Vector3)up, out hit, 200f, 1 << 15))
                return Vector3d.Dot((Vector3d)hit.point - at, up);
            // Without a hit it uses terrain altitude, clamped at sea level, minus the point's
            // altitude. At 120 m over 30 m terrain that gives -90.
            double lat = body.GetLatitude(at, false);
            double lon = body.GetLongitude(at, false);
            return Math.Max(body.TerrainAltitude(lat, lon, true), 0d) - body.GetAltitude(at);
        }

        /// <summary>
        /// Ages pellets each frame, flies airborne ones, and emits one puff per pellet while its
        /// rate is above zero.
        /// </summary>
        void TickPellets()
        {
            float dt = Time.deltaTime;
            double now = Planetarium.GetUniversalTime();
            CelestialBody main = FlightGlobals.currentMainBody;
            for (int i = pellets.Count - 1; i >= 0; i--) {
                Pellet p = pellets[i];
                p.Age += dt;
                // A pellet is dropped when the main body changes, when its life is over, or when
                // universal time is more than 1 s before its birth.
                if (p.Body != main || p.Age > p.Life || now < p.Born - 1d) {
                    pellets.RemoveAt(i);
                    continue;
                }
                if (!p.Down && dt > 0f) {
                    Vector3d world = p.Body.position + p.Rel;
                    double alt = Math.Max(p.Body.GetAltitude(world), 0d);
                    // Air density at the pellet's altitude, with temperature floored at 60. The
                    // same quadratic drag as ScreenAt's forecast is then stepped with gravity by
                    // explicit Euler.
                    double rho = p.Body.GetDensity(p.Body.GetPressure(alt), Math.Max(p.Body.GetTemperature(alt), 60d));
                    double speed = p.V.magnitude;
                    p.V += (-Tune.ArmoryScreenDrag * rho * speed * p.V + FlightGlobals.getGeeForceAtPosition(world)) * (double)dt;
                    p.Rel += p.V * (double)dt;
                    // Height over the flat ground plane recorded at the throw. At 0.2 m or below,
                    // the pellet is set on the plane, stopped, and never flown again.
                    double height = Vector3d.Dot(p.Rel - p.Ground, p.Up);
                    if (height <= 0.2) {
                        p.Rel += p.Up * (0.2 - height);
                        p.V = Vector3d.zero;
                        p.Down = true;
                    }
                }
                bool flaring = p.Flare > 0f && p.Age < p.FlareFor;
                // The rate stays full until the last quarter of life. With life 8 at age 7 it is
                // half: (8 − 7) / 2.
                float rate = p.Rate * Mathf.Clamp01((p.Life - p.Age) / (0.25f * p.Life)) + (flaring ? p.Flare : 0f);
                if (rate > 0f && Puffs.Count < 400) {
                    // While flaring, the larger of the pellet and flare radius is used, never
                    // below 0.1. A landed pellet's puff is lifted by its radius so it sits on the
                    // ground.
                    float r = Mathf.Max(flaring ? Mathf.Max(p.R, Tune.ArmoryWallFlareR) : p.R, 0.1f);
                    Puffs.Add(new Puff {
                        Body = p.Body, World = p.Body.position + p.Rel + p.Up * (double)(p.Down ? r : 0f),
                        Vel = (Vector3)p.V, R = r, White = rate, Heat = rate * Tune.ArmoryScreenHeat, Id = p.Id
                    });
                }
            }
        }

        // A shell's hit: laid into a window if one holds it, else handed to the tubes.
        internal bool Hit(CelestialBody body, Vector3d at, Vector3 normal, float caliber, bool dark, bool ground, bool tubes)
        {
            // scale is caliber / 20 with caliber clamped to 5–400. For 40 it is 2, giving size 0.8
            // and smoke 8 × HitSmoke, since smoke grows with scale³.
            float scale = Mathf.Clamp(caliber, 5f, 400f) / 20f;
            float size = Mathf.Clamp(0.4f * scale, 0.3f, 2.5f);
            float smoke = Mathf.Max(Tune.HitSmoke, 0f) * scale * scale * scale;
            if (smoke <= 0f)
                return false;
            // One of four darkness tunes is chosen by ground versus air and dark versus pale.
            // darkness splits the smoke between Soot and Dust.
            float darkness = Mathf.Clamp01(ground ? (dark ? Tune.HitGroundDark : Tune.HitGroundPale) : (dark ? Tune.HitDark : Tune.HitPale));
            float burst = Mathf.Max(Tune.HitBurst, 0f) * size;
            // Without a usable normal, the hit blows along the local up.
            Vector3 outward = normal.sqrMagnitude > 1e-06f ? normal.normalized : (Vector3)(at - body.position).normalized;
            if (Lays(at, 0f)) {
                // A full list of 64 refuses the hit rather than handing it to the tubes.
                if (hits.Count >= 64)
                    return false;
                hits.Add(new HitPuff {
                    Body = body, Rel = at - body.position, Out = outward,
                    Lay = Mathf.Max(Tune.HitLay, 0.02f), Size = size, Burst = burst,
                    Dust = (1f - darkness) * smoke * 4.571429f,
                    Soot = darkness * smoke * 0.16842106f,
                    Heat = Mathf.Max(Tune.HitHeat, 0f) * smoke,
                    Id = 0x48000000 + (hitIds++ & 0xFFFFFF)
                });
                HitsLaid++;
                return true;
            }
            if (!tubes)
                return false;
            // A tube puff lives HitLife × √scale seconds, clamped to 2–20.
            float life = Mathf.Clamp(Tune.HitLife * Mathf.Sqrt(scale), 2f, 20f);
            return Tubes.FeedPuff(body, at, (Vector3d)outward, smoke, 0.5f * size, burst, life, darkness,
                                  ground ? Tune.HitDustFall : 0f, Tune.HitDustKeep, false, -1f);
        }

        /// <summary>
        /// Grows each hit or gun puff over Lay seconds and emits its amounts as rates, so Lay
        /// seconds of puffs carry the stored totals.
        /// </summary>
        void TickHits()
        {
            float dt = Time.deltaTime;
            CelestialBody main = FlightGlobals.currentMainBody;
            for (int i = hits.Count - 1; i >= 0; i--) {
                HitPuff h = hits[i];
                if (h.Body != main || h.Age > h.Lay) {
                    hits.RemoveAt(i);
                    continue;
                }
                float reach = Tune.HitWindowBurst > 0.5f ? Mathf.Max(h.Burst, h.Size) : 1.5f * h.Size;
                // r grows linearly from half the size to reach over the lay. It is taken before
                // Age advances, so the first frame starts at 0.5 × Size.
                float r = Mathf.Lerp(0.5f * h.Size, reach, Mathf.Clamp01(h.Age / h.Lay));
                h.Age += dt;
                if (Puffs.Count < 400) {
                    float perSecond = 1f / h.Lay;
                    // The puff sits r out along Out and moves outward at 2 × reach / Lay.
                    Puffs.Add(new Puff {
                        Body = h.Body, World = h.Body.position + h.Rel + (Vector3d)(h.Out * r),
                        Vel = h.Out * (2f * reach / h.Lay), R = r,
                        Soot = h.Soot * perSecond, Dust = h.Dust * perSecond, White = h.White * perSecond, Heat = h.Heat * perSecond,
                        Id = h.Id
                    });
                }
            }
        }

        // Whether a blast is still in its burst within `reach` of `at`.
        bool Bursting(CelestialBody body, Vector3d at, float reach)
        {
            foreach (Blast b in Blasts) {
                // A blast with no owner always counts; an owned one counts only during its
                // BurstTime. Spheres are tested for overlap: distance below radius plus reach.
                if (b.Body == body && (b.Owner == null || b.Age <= b.BurstTime) && (b.World - at).magnitude < b.Radius + reach)
                    return true;
            }
            return false;
        }

        // A blast's vapour: heat taken from the air and fine drops, laid once a window holds it.
        internal bool Vapour(CelestialBody body, Vector3d at, Vector3 drift, float reach, float coldJ, float dropsG, bool onGround, bool coming, float hollow = 0f)
        {
            try {
                // !(x > 0) also rejects NaN, so a call with neither cold nor drops does nothing.
                if (broken || S == null || !S.Enabled || body == null || (!(coldJ > 0f) && !(dropsG > 0f)))
                    return false;
                if (!body.atmosphere || body.GetPressure(body.GetAltitude(at)) < 1d)
                    return false;
                // Without a window, a blast of reach up to 12 gets SmallAt, a larger one BigAt. A
                // coming vapour skips this and is queued to wait for a window.
                bool held = Lays(at, 0f);
                if (!held && !coming)
                    held = (reach <= 12f ? SmallAt(body, at, true, 0f, 0) : BigAt(body, at, reach)) != null && Lays(at, 0f);
                if (!held && !coming)
                    return false;
                // Past 16 mists, the oldest is dropped to make room.
                if (mists.Count >= 16)
                    mists.RemoveAt(0);
                Vector3d up = (at - body.position).normalized;
                mists.Add(new Mist {
                    Body = body, Rel = at - body.position, Up = up, Vel = drift,
                    Reach = Mathf.Max(reach, 0.5f), Cold = Mathf.Max(coldJ, 0f), Water = Mathf.Max(dropsG, 0f),
                    OnGround = onGround, Ground = GroundUnder(body, at),
                    Id = 0x4D000000 + (mistIds++ & 0xFFFFFF),
                    Hollow = Mathf.Max(hollow, 0f)
                });
                return true;
            }
            catch (Exception e) {
                Debug.LogError("[LanriTo] " + e);
                return false;
            }
        }

        /// <summary>
        /// Lays queued vapour once a window holds it. It then pours cold and water puffs into
        /// mistPuffs for VapourPour seconds as a swelling shell.
        /// </summary>
        void TickMists()
        {
            float dt = Time.deltaTime;
            CelestialBody main = FlightGlobals.currentMainBody;
            float pour = Mathf.Max(Tune.VapourPour, 0.05f);
            int puffs = Mathf.Clamp(Mathf.RoundToInt(Tune.VapourPuffs), 1, 8);
            for (int i = mists.Count - 1; i >= 0; i--) {
                Mist mist = mists[i];
                if (mist.Body != main) {
                    mists.RemoveAt(i);
                    continue;
                }
                Vector3d at = mist.Body.position + mist.Rel;

                // Not laid yet: wait for a window, and for any burst round it to pass.
                if (mist.Age < 0f) {
                    if (!Lays(at, 0f)) {
                        mist.Waited += dt;
                        // Only a missing window expires a mist, after 1.5 s. Waiting out a burst
                        // inside a window adds to Waited but never drops it.
                        if (mist.Waited > 1.5f) {
                            mists.RemoveAt(i);
                            MistsLost++;
                            Debug.Log("[LanriTo] a blast's vapour lost: no window took it in " + mist.Waited.ToString("F1") + " s");
                        }
                        continue;
                    }
                    if (Bursting(mist.Body, at, 1.3f * mist.Reach)) {
                        mist.Waited += dt;
                        continue;
                    }
                    mist.Age = 0f;
                    MistsLaid++;
                    Debug.Log("[LanriTo] a blast's vapour laid" +
                              (mist.Waited > 0f ? " after " + mist.Waited.ToString("F2") + " s" : "") + ": " +
                              (mist.Cold / 1e+06f).ToString("F1") + " MJ taken from the air, " +
                              (mist.Water / 1000f).ToString("F1") + " kg of fine drops, " +
                              mist.Reach.ToString("F1") + " m round" + (mist.OnGround ? " on the ground" : "") + ", " +
                              mist.Body.GetAltitude(at).ToString("F1") + " m up, " +
                              (mist.Ground <= 0d ? (-mist.Ground).ToString("F1") + " m over the ground under it"
                                                 : "under the ground by " + mist.Ground.ToString("F1") + " m"));
                }

                // Age is now the time since laying; after the pour the mist ends.
                if (mist.Age > pour) {
                    mists.RemoveAt(i);
                    continue;
                }

                // The finest window holding it, and the ones above that one.
                Window into = null;
                foreach (Window w in Windows) {
                    // Picks the containing window with the smallest Sim.H that feeds and is not
                    // retiring.
                    if (w.Feeds && w.Retire < 0f && w.Body == mist.Body && w.Distance(at) <= 0f && (into == null || w.Sim.H < into.Sim.H))
                        into = w;
                }
                if (into != null) {
                    mist.Into.Clear();
                    mist.Into.Add(into);
                    Window inner = into;
                    Window above;
                    // Then up to 4 enclosing windows through the outer map. If no window is found
                    // this frame, the last list is kept.
                    for (int t = 0; t < 4 && outer.TryGetValue(inner, out above); inner = above, t++)
                        mist.Into.Add(above);
                }

                // On the ground, reach grows by 1.26 and directions are mirrored into the upper
                // half.
                float reach = mist.Reach * (mist.OnGround ? 1.26f : 1f);
                float hollow = Mathf.Min(mist.Hollow, 0.95f * reach);
                float hollowCube = hollow * hollow * hollow;
                // edge is the shell's outer radius. It runs from hollow + 0.35 of the span to the
                // full reach with a smoothstep over the pour. With hollow 0 and reach 10, it
                // starts at 3.5.
                float edge = hollow + (reach - hollow) * Mathf.Lerp(0.35f, 1f, Mathf.SmoothStep(0f, 1f, mist.Age / pour));
                mist.Age += dt;
                mist.Rel += (Vector3d)(mist.Vel * dt);
                Vector3 up = (Vector3)mist.Up;
                for (int p = 0; p < puffs && mistPuffs.Count < 64; p++) {
                    Vector3 dir = Random.onUnitSphere;
                    if (mist.OnGround) {
                        float down = Vector3.Dot(dir, up);
                        if (down < 0f)
                            dir -= 2f * down * up;
                    }
                    float r = (edge - hollow) * Random.Range(0.25f, 0.4f);
                    // Cube-rooting a uniform value between hollow³ and edge³ spreads puffs evenly
                    // through the shell's volume.
                    Vector3d where = at + (Vector3d)(dir * Mathf.Pow(hollowCube + Random.value * (edge * edge * edge - hollowCube), 1f / 3f));
                    double height = Vector3d.Dot(where - at, mist.Up) - mist.Ground;
                    if (height < 0.5 * r)
                        where += mist.Up * (0.5 * r - height);
                    // Heat is negative because the vapour takes heat from the air. Both amounts
                    // are per-second, per-puff rates.
                    mistPuffs.Add(new Puff {
                        Body = mist.Body, World = where, Vel = mist.Vel, R = r,
                        Heat = -mist.Cold / pour / puffs, Water = mist.Water / pour / puffs, Id = mist.Id
                    });
                    // mistOf runs in step with mistPuffs, recording each puff's mist by index.
                    mistOf.Add(mist);
                }
            }
        }

        // A gun's shots this frame: into a window if one holds the muzzle, else a stream or a
        // puff in the tubes.
        internal bool Gun(CelestialBody body, Vector3d muzzle, Vector3 dir, Vector3 going, float rpm, float shots, float charge, float pressure, int id, bool tubes)
        {
            if (body == null || shots <= 0f || charge <= 0f)
                return false;
            // Smoke is linear in charge and shots, and heat is per shot before Heat × shots below.
            float smoke = Mathf.Max(Tune.GunSmoke, 0f) * charge * shots;
            if (smoke <= 0f)
                return false;
            float soot = Mathf.Clamp01(Tune.GunSoot);
            float heat = Mathf.Max(Tune.GunHeat, 0f) * charge;
            // scale is the cube root of heat over pressure, floored at 1 and 100. Heat 8000 at
            // pressure 1000 gives 2, which scales both burst size and how far ahead the source
            // sits.
            float scale = Mathf.Pow(Mathf.Max(heat, 1f) / Mathf.Max(pressure, 100f), 1f / 3f);
            float size = Mathf.Max(Tune.GunBurst, 0.05f) * scale;
            Vector3 ahead = dir.sqrMagnitude > 1e-06f ? dir.normalized : (Vector3)(muzzle - body.position).normalized;
            Vector3d source = muzzle + (Vector3d)(ahead * (Mathf.Max(Tune.GunReach, 0f) * scale));
            if (Lays(muzzle, 0f)) {
                // As with hits, a full list refuses the shot instead of falling back to the tubes.
                if (hits.Count >= 64)
                    return false;
                hits.Add(new HitPuff {
                    Body = body, Rel = muzzle - body.position, Out = ahead,
                    Lay = Mathf.Max(Tune.GunLay, 0.02f), Size = size,
                    Burst = Mathf.Max(Tune.GunReach, 0f) * scale + size,
                    White = (1f - soot) * smoke, Soot = soot * smoke * 0.16842106f,
                    Heat = heat * shots,
                    Id = 0x46000000 + (hitIds++ & 0xFFFFFF)
                });
                GunsLaid++;
                GunWindows++;
                return true;
            }
            if (!tubes)
                return false;

            // The gun's speed through the wind, in the local frame the wind is given in.
            Vector3d up = (muzzle - body.position).normalized;
            // east falls back to the body's right axis near the poles, where the spin axis is
            // nearly parallel to up.
            Vector3d east = Vector3d.Cross((Vector3d)body.bodyTransform.up, up);
            if (east.sqrMagnitude < 1e-06)
                east = Vector3d.Cross((Vector3d)body.bodyTransform.right, up);
            east = east.normalized;
            Vector3d north = Vector3d.Cross(east, up).normalized;
            Vector3d vel = (Vector3d)going;
            // The velocity is put in east, up, north order to subtract Window.Wind. The result is
            // the muzzle's speed through the air.
            float airspeed = (new Vector3((float)Vector3d.Dot(vel, east), (float)Vector3d.Dot(vel, up), (float)Vector3d.Dot(vel, north)) - Window.Wind).magnitude;
            // Fast guns in fast flight with a nonzero id feed a stream keyed by id XOR 0x47000000.
            // Dividing by the frame time turns this frame's smoke into a rate.
            if (rpm / 60f >= Tune.GunStream && airspeed >= Tune.GunStreamSpeed && id != 0) {
                float frame = Mathf.Max(Time.deltaTime, 0.001f);
                if (!Tubes.FeedGun(0x47000000 ^ id, body, source, (Vector3d)going, smoke / frame, size))
                    return false;
                GunsLaid++;
                GunStreams++;
                return true;
            }
            // Otherwise a single tube puff lives GunLife × √scale seconds, clamped to 2–30.
            float life = Mathf.Clamp(Tune.GunLife * Mathf.Sqrt(scale), 2f, 30f);
            if (!Tubes.FeedPuff(body, source, (Vector3d)ahead, smoke, 0.5f * size, size, life, soot, 0f, 1f, true, 0f))
                return false;
            GunsLaid++;
            GunPuffs++;
            return true;
        }

        // The screen's radius `since` seconds into its pour.
        static float ScreenBall(float since)
        {
            // A smoothstep from 0.25 to 1 of ArmoryScreenR. Halfway through the pour it is 0.625
            // R.
            return Tune.ArmoryScreenR * Mathf.Lerp(0.25f, 1f, Mathf.SmoothStep(0f, 1f, since / Mathf.Max(Tune.ArmoryScreenPour, 0.1f)));
        }

        // A window fitted to the cloud a screen canister will pour from here to the end of its
        // pour, found by flying the canister on ahead.
        internal Window ScreenAt(CelestialBody body, Vector3d at, Vector3 going, float since)
        {
            try {
                Vessel active = FlightGlobals.ActiveVessel;
                // No window is made while S holds, while the active vessel is packed or away from
                // the body, or when S.Ny is under 48.
                if (broken || S == null || !S.Enabled || S.Hold || body == null || !body.atmosphere ||
                    active == null || active.packed || active.mainBody != body)
                    return null;
                if (Tune.SmallBlast <= 0.5f || S.Ny < 48)
                    return null;
                Camera cam = FlightCamera.fetch != null ? FlightCamera.fetch.mainCamera : null;
                // A canister farther than ArmoryNear from the camera is refused.
                if (cam != null && Tune.ArmoryNear > 0f && ((Vector3d)cam.transform.position - at).magnitude > Tune.ArmoryNear)
                    return null;

                Vector3d up = (at - body.position).normalized;
                double alt = body.GetAltitude(at);
                double rho = body.GetDensity(body.GetPressure(Math.Max(alt, 0d)), Math.Max(body.GetTemperature(Math.Max(alt, 0d)), 60d));
                double drag = Tune.ArmoryScreenDrag * rho;
                Vector3d gee = FlightGlobals.getGeeForceAtPosition(at);
                Vector3d flown = Vector3d.zero;
                Vector3d vel = (Vector3d)going;
                Vector3d side = Vector3d.Cross(up, Math.Abs(up.y) < 0.9 ? Vector3d.up : Vector3d.right).normalized;
                Vector3d across = Vector3d.Cross(up, side);
                double lowest = double.MaxValue, highest = double.MinValue;
                double sideMin = double.MaxValue, sideMax = double.MinValue;
                double acrossMin = double.MaxValue, acrossMax = double.MinValue;
                List<Vector4> balls = new List<Vector4>();
                float pour = Mathf.Max(Tune.ArmoryScreenPour, 0.1f);
                float reach = Tune.ArmoryScreenLook > 0.5f ? Mathf.Clamp(Tune.ArmoryScreenReach, 0.8f, 1.5f) : 1.2f;
                // Flies the canister in Euler steps of 0.02 s, or longer for a pour past 8 s, to the
                // pour's end, holding the starting density and gravity. Each step records a ball in
                // side, up, across coordinates; at most 400 are kept.
                float dt = Mathf.Max(0.02f, (pour - since) / 399f);
                for (float t = since; t <= pour + 0.001f && balls.Count < 400; t += dt) {
                    float r = reach * ScreenBall(t);
                    double height = Vector3d.Dot(flown, up);
                    double sideways = Vector3d.Dot(flown, side);
                    double acrossways = Vector3d.Dot(flown, across);
                    balls.Add(new Vector4((float)sideways, (float)height, (float)acrossways, r));
                    lowest = Math.Min(lowest, height - r);
                    highest = Math.Max(highest, height + r);
                    sideMin = Math.Min(sideMin, sideways - r);
                    sideMax = Math.Max(sideMax, sideways + r);
                    acrossMin = Math.Min(acrossMin, acrossways - r);
                    acrossMax = Math.Max(acrossMax, acrossways + r);
                    double speed = vel.magnitude;
                    vel += (-drag * speed * vel + gee) * dt;
                    flown += vel * dt;
                }
                double midSide = 0.5 * (sideMin + sideMax);
                double midAcross = 0.5 * (acrossMin + acrossMax);
                double radius = 0d;
                // radius is the horizontal circle round the box's middle that holds every ball.
                foreach (Vector4 b in balls)
                    radius = Math.Max(radius, Math.Sqrt((b.x - midSide) * (b.x - midSide) + (b.z - midAcross) * (b.z - midAcross)) + b.w);

                Vector3d middle = at + side * midSide + across * midAcross;
                double lat = body.GetLatitude(middle, false);
                double lon = body.GetLongitude(middle, false);
                RaycastHit hit;
                // The ray starts 2 m over the cloud's top and reaches 4000 m past its bottom. A
                // miss falls back to the terrain surface, clamped at sea level.
                Vector3d floor = Physics.Raycast((Vector3)(middle + up * (highest + 2d)), -(Vector3)up, out hit, (float)(highest - lowest) + 4000f, 1 << 15)
                    ? (Vector3d)hit.point
                    : body.GetWorldSurfacePosition(lat, lon, Math.Max(body.TerrainAltitude(lat, lon, true), 0d));
                double floorUp = Vector3d.Dot(floor - at, up);
                double bottom = Math.Max(lowest - floorUp, 0d);
                double top = Math.Max(highest - floorUp, 1d);
                // floorUp is the floor's height relative to the canister. bottom, top and mid are
                // cloud heights over the floor, and tall is the cloud's height above the floor.
                double tall = highest - Math.Max(lowest, floorUp);
                double mid = 0.5 * (lowest + highest) - floorUp;

                // The finest cell that holds the cloud; raised off the ground if it stays well up.
                float cell = 0f;
                bool raised = false;
                // half is the new window's height, since it gets S.Ny / 2 cells. The first cell
                // size whose 16 cells hold radius plus one cell, and whose height clears the cloud
                // with two cells spare, wins. If none fits, 2 × S.Cell stays.
                foreach (float step in new float[] { 0.5f, 0.75f, 1f, 1.5f, 2f }) {
                    cell = step * S.Cell;
                    float half = 0.5f * S.Ny * cell;
                    // The window is raised only if the cloud's bottom clears a quarter of that
                    // height and a window centred on mid stays over 2 cells up.
                    raised = bottom > 0.25 * half && mid - 0.5 * half > 2d * cell;
                    if (16f * cell >= radius + cell && half >= (raised ? tall : top) + 2f * cell)
                        break;
                }

                // Past two small windows of our own, the quietest is let go.
                Window quietest = null;
                int small = 0;
                foreach (Window w in Windows) {
                    // Site, Chase, outer windows, full-width windows and retiring ones are not
                    // counted.
                    if (w != Site && w != Chase && !IsOuter(w) && w.Sim.Nx < S.Nx && w.Retire < 0f) {
                        small++;
                        if (quietest == null || w.Quiet > quietest.Quiet)
                            quietest = w;
                    }
                }
                if (small >= 3 && quietest != null) {
                    // The quietest is retired over 2 s, while the new window is still made.
                    quietest.Retire = 2f;
                    quietest.RetireSpan = 2f;
                }

                Window made = new Window(Kernels, body, floor, S.Nx / 2, S.Ny / 2, S.Nz / 2, cell);
                if (raised) {
                    // The origin is snapped to whole cells, at least 2 cells up, so the window is
                    // centred on the cloud. UpdateFrame follows because the origin changed.
                    made.Sim.Origin.y = Mathf.Max(Mathf.Round((float)(mid - 0.5 * made.Size.y) / cell), 2f) * cell;
                    made.Sim.Ground = false;
                    made.UpdateFrame();
                } else {
                    // A ground window records Built near the floor and may scan the ground when
                    // BlastSink and terrain are on.
                    made.Paved = Built(body, floor + up * 1d, 0.25f * S.Ny * S.Cell);
                    if (Tune.BlastSink > 0.5f && S.Terrain) {
                        made.ScanGround(true);
                        made.UpdateFrame();
                    }
                }
                Setup(made);
                Vector3d heart = middle + up * (0.5 * (lowest + highest));
                // Outer windows and inherited state are centred on the forecast cloud's middle,
                // not on the canister.
                MakeOuters(made, heart, S.BlastLevels, 1f, -1f);
                Inherit(made, heart);
                happened += "screen window made; ";
                Debug.Log("[LanriTo] smoke screen window made: " + made.Sim.Nx + " cells of " + cell.ToString("0.##") + " m, " +
                          (raised ? "raised " + made.Sim.Origin.y.ToString("F0") + " m off the ground" : "on the ground") +
                          "; the cloud foretold " + (2d * radius).ToString("F0") + " m across, from " + bottom.ToString("F0") +
                          " to " + top.ToString("F0") + " m over the ground, the canister's flight " + flown.magnitude.ToString("F1") +
                          " m (" + Vector3d.Dot(flown, up).ToString("F1") + " m up) to the pour's end, going " +
                          vel.magnitude.ToString("F1") + " m/s then");
                return made;
            }
            catch (Exception e) {
                Debug.LogError("[LanriTo] " + e);
                return null;
            }
        }
    }
}
