/*
 * Starts smoke events and finds or builds the simulation windows that carry them. Burst, Thud and
 * Spout first fold a new event into a nearby one in the Blasts, Thumps or Spouts lists. Failing
 * that, they look for a standing window through Home or Stands, or build one with SmallAt or
 * BigAt. A new window gets its outer windows from MakeOuters and takes over what overlapping
 * windows already hold through Inherit. The static Kernels and S are shared across scenes and
 * loaded lazily, and Awake must run before events are accepted. OnDestroy frees windows, spouts,
 * textures and lights. The card-timing helpers loop a CardTiming to completion and keep the best
 * result.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using UnityEngine;
using VolumetricExplosions;
using VolumetricArmory;
using Debug = UnityEngine.Debug;

namespace LanriTo
{
// What flight holds: its windows, the Site window the craft is in, a chase window for a live craft, and the bursts,
// thuds and spouts the windows carry.
public sealed partial class SmokeFlight : MonoBehaviour
{
    /// <summary>
    /// Set in Awake; OnDestroy clears it only while it still points at this object.
    /// </summary>
    public static SmokeFlight Instance;
    /// <summary>
    /// Built from the bundle in Dir by whichever of Early, StartTiming or Awake runs first, and
    /// then kept for later scenes.
    /// </summary>
    public static Kernels Kernels;
    /// <summary>
    /// Counts only the measurements Record accepted, so failed or zero timings are left out.
    /// </summary>
    public static int CardTimed;

    /// <summary>
    /// Reloaded by Awake when the file's write time changes or the host quality changes under
    /// settings loaded here.
    /// </summary>
    public static Settings S;
    public Window Site;
    public Window Chase;
    public float StepMs, LightMs, DrawMs, SourcesMs, JetMs; long jetTicksMark; public int Frames;
    int pinFrames, pinnedAt;
    SmokeCamera hook; bool broken;
    float landed;                 // how long the Site window has given nothing
    SmokeView viewPass; SceneLights lights;
    /// <summary>
    /// own is the Settings object Awake loaded itself and ownFor the HostQuality it was loaded for;
    /// together they let Awake tell its own settings apart from ones set from elsewhere.
    /// </summary>
    static DateTime settingsStamp; static Settings own; static string ownFor; FXMonger monger;
    public static Vector3 HostWind; public static bool HostWindSet; // the game's plume wind, so launch smoke leans with the plume
    public int HitsLaid;          // puffs written by the craft's collider against the smoke
    int hitIds;
    int mistIds;
    public int MistsLaid;         // muzzle-gas puffs flown, for the note
    public int MistsLost;
    public int GunsLaid;
    public int GunPuffs;          // the puffs cannon conversions wrote, for the note
    public int GunStreams;        // stream puffs flown behind the tracers, for the note
    public int GunWindows;        // cannon windows made, for the note
    bool spared;

    // What an exploded fragment becomes, when something has provided a factory for it.
    public static Func<object, float, IShard> MakeShard;
    static int shardsMade; static float shardMs;
    public int FirePushes;          // fire agents converted into moving mass, for the note
    public bool ProfileOnce; // logs the next step's cost
    bool profiling; StringBuilder prof; int tickN; double tickMark, tickSrcMs; int tickSteps;
    public int PassesLastFrame;              // advances this frame (last rendered one)
    int runsMark;
    // The finished pictures last rendered.
    RenderTexture lastSmoke, lastCost; int lastCostW, lastCostH;
    RenderTexture probeAcc, probeAux, probeShade;
    float nextTiming, lastTiming, timedFrame;
    float frameMs; // the last step's own estimate
    public float PictureMs; // the picture passes' ceiling (0 is no ceiling)
    static Texture2D lastCostCopy, lastSmokeCopy;

    /// <summary>
    /// Compile the kernels during the main menu, so that the first burst in flight doesn't wait for the driver to build them.
    /// </summary>
    public static void Early()
    {
        SmokeView.NoiseAhead();
        // Lazy creation, as in StartTiming and Awake, so the shared Kernels are built only once.
        if (Kernels == null) Kernels = new Kernels(Path.Combine(Dir, "kernels-windows.bundle"));
        // The stopwatch only feeds the log line; Warm's result is not checked.
        var w = Stopwatch.StartNew();
        Kernels.Warm();
        Debug.Log("[LanriTo] kernels made ready at the main menu in " + w.ElapsedMilliseconds + " ms");
    }

    /// <summary>
    /// One whole measurement of the graphics card's test step, recorded with when it was taken.
    /// </summary>
    public static void TimeCard(string when)
    {
        // Any failure is logged and swallowed, so a failed measurement never stops the caller.
        try {
            var sw = Stopwatch.StartNew();
            var c = StartTiming();
            // Run gets an unlimited budget and is called until it reports done; the finally
            // releases the timing's resources even when Run throws.
            try { while (!c.Run(float.MaxValue)) { } } finally { c.Release(); }
            // took is the wall time of the whole measurement, StartTiming included, not the card's
            // own best step.
            Record(c, when, sw.ElapsedMilliseconds + " ms");
        } catch (Exception e) {
            Debug.Log("[LanriTo] the graphics card's speed could not be measured " + when + ": " + e.Message);
        }
    }

    public static CardTiming StartTiming()
    {
        if (Kernels == null) Kernels = new Kernels(Path.Combine(Dir, "kernels-windows.bundle"));
        // Tune is read from the file only while S is still null, so a timing taken before Awake
        // uses the saved SlowCard.
        if (S == null && File.Exists(SettingsPath)) Tune.Load(ConfigNode.Load(SettingsPath));
        // SlowCard is rounded and kept within 1 to 64, for example 0.3 becomes 1 and 100 becomes
        // 64.
        return new CardTiming(Kernels, Mathf.Clamp(Mathf.RoundToInt(Tune.SlowCard), 1, 64));
    }

    public static void Record(CardTiming t, string when, string took)
    {
        // The negated test also rejects NaN, not just zero and negatives.
        if (!(t.Best > 0)) return;
        CardLastMs = t.Best; MeasureNote = t.Note;
        CardTimed++;
        // CardMs keeps the lowest time seen, while CardLastMs is always the latest; for timings of
        // 12.3, 10.1 and then 11.0, CardMs ends at 10.1 and CardLastMs at 11.0.
        if (CardMs <= 0 || CardLastMs < CardMs) CardMs = CardLastMs;
        Debug.Log("[LanriTo] this graphics card (" + SystemInfo.graphicsDeviceName + ") took " + CardLastMs.ToString("F1") +
                  " ms over the test step " + when + " (the best so far " + CardMs.ToString("F1") + "; measured in " + took +
                  "; its steps went " + MeasureNote + ")");
    }

    /// <summary>
    /// Runs the same loop as TimeCard but only returns the best time; CardMs, CardLastMs and
    /// CardTimed are untouched, though MeasureNote is overwritten.
    /// </summary>
    public static float Measure(Kernels k, int slow = 1)
    {
        var c = new CardTiming(k, slow);
        try { while (!c.Run(float.MaxValue)) { } } finally { c.Release(); }
        MeasureNote = c.Note;
        return c.Best;
    }

    /// <summary>
    /// While Unity's capture frame rate is set, pinFrames is counted instead of Frames.
    /// </summary>
    int Beat { get { return Time.captureFramerate > 0 ? pinFrames : Frames; } }

    static string SettingsPath { get { return Path.Combine(Dir, "smoke.cfg"); } }
    public static string Dir { get { return Path.Combine(VolumetricExplosions.Settings.Folder, "PluginData"); } }
    public bool Broken { get { return broken; } }
    /// <summary>
    /// True while the game has said what it runs its engine flames at within the last second.
    /// </summary>
    static bool HostFlames { get { return Time.time - HostFlamesAt < 1f; } }

    void Awake()
    {
        Instance = this;
        try {
            // A missing file gives DateTime.MinValue, so a file that appears later still counts as
            // a change.
            var stamp = File.Exists(SettingsPath) ? File.GetLastWriteTimeUtc(SettingsPath) : DateTime.MinValue;
            // Reloads on the first wake, on a changed file, or when S is still the object loaded
            // here, the host quality has changed since, and the settings don't state a quality of
            // their own.
            if (S == null || stamp != settingsStamp || (ReferenceEquals(S, own) && ownFor != HostQuality && !S.QualitySaid)) {
                S = own = Settings.Load(SettingsPath);
                ownFor = HostQuality;
            }
            // The stamp is always stored, even when no reload happened.
            settingsStamp = stamp;
            SmokeView.NoiseAhead();
            if (Kernels == null) Kernels = new Kernels(Path.Combine(Dir, "kernels-windows.bundle"));
            var sw = Stopwatch.StartNew();
            Kernels.Warm();
            if (sw.ElapsedMilliseconds > 5) Debug.Log("[LanriTo] kernels made ready in " + sw.ElapsedMilliseconds + " ms");
        } catch (Exception e) {
            // Once broken, Burst, Thud, Spout and LaunchAt refuse all work, and the missile-trail
            // table below is skipped.
            broken = true;
            Debug.LogError("[LanriTo] cannot start: " + e);
        }
        // The missile trails' light table, when the armory mod is there and the option is on.
        try {
            if (!broken && Tune.ArmoryTubes > 0.5f && S != null && S.OnePass && Bda.Look(false))
                Tubes.Load();
        } catch (Exception e) { Debug.LogError("[LanriTo] the missile trails' light table: " + e); }
    }

    void OnDestroy()
    {
        // Walks backwards so that RemoveAt in DropSpout leaves the remaining indices valid.
        for (int k = Spouts.Count - 1; k >= 0; k--) DropSpout(k);
        foreach (var w in Windows) w.Release();
        foreach (var b in Blasts) DropShards(b);
        // keepers and the Site and Chase references are cleared with the windows, after each
        // window has been released.
        Windows.Clear(); keepers.Clear(); Site = Chase = null;
        Sources.Clear();
        if (viewPass != null) viewPass.Release();
        if (lastSmoke != null) { lastSmoke.Release(); Destroy(lastSmoke); lastSmoke = null; }
        if (lastCost != null) { lastCost.Release(); Destroy(lastCost); lastCost = null; }
        FreeProbes();
        Atlas.FreeSpare();
        if (lights != null) lights.Release();
        Tubes.Release();
        if (hook != null) Destroy(hook);
        // A newer SmokeFlight that has already woken keeps its Instance.
        if (Instance == this) Instance = null;
    }

    /// <summary>
    /// Start a burst. kg is the mass that blew up; onlyWithRoom asks for a window already feeding the spot with room
    /// for the fireball, and starts nothing where there is none.
    /// </summary>
    public bool Burst(CelestialBody body, Vector3d w, float kg, bool solid, Vector3d drift, bool onlyWithRoom, float sooty = 1f, float bang = 0f, float dirt = 0f, List<object> shells = null)
    {
        try {
            // The negated test on kg turns away NaN as well as zero and negative masses.
            if (broken || body == null || !(kg > 0)) return false;
            // Nothing is started where the body's pressure at that altitude is below 1.0.
            if (!body.atmosphere || body.GetPressure(body.GetAltitude(w)) < 1.0) return false;
            // A burst within metres of an unowned one on the same body joins it.
            for (int k = 0; k < Blasts.Count; k++)
                if (ReferenceEquals(Blasts[k].Body, body) && Blasts[k].Owner == null &&
                    (Blasts[k].World - w).magnitude < 12) {
                    // Soot and bang are averaged by mass; for example, 10 kg at sooty 1 joined by
                    // 30 kg at sooty 0 gives 0.25. Dirt adds up, and Solid stays true only if both
                    // bursts were solid.
                    Blasts[k].Sooty = (Blasts[k].Sooty * Blasts[k].Mass + sooty * kg) / (Blasts[k].Mass + kg);
                    Blasts[k].Bang = (Blasts[k].Bang * Blasts[k].Mass + bang * kg) / (Blasts[k].Mass + kg);
                    Blasts[k].Mass += kg; Blasts[k].Solid &= solid; Blasts[k].Dirt += dirt;
                    Blasts[k].AddShells(shells); return true;
                }
            // A burst first tries to feed an owned blast that is still within its burst plus burn
            // time and within the larger of 12 m and three quarters of its fireball diameter, so a
            // 40 m fireball takes bursts up to 30 m away.
            if (onlyWithRoom) {
                foreach (var b in Blasts) // a cloud still rising: more mass into it rather than a second one
                    if (ReferenceEquals(b.Body, body) && b.Owner != null && b.Age < b.BurstTime + b.BurnTime &&
                        (b.World - w).magnitude < Mathf.Max(12f, 0.75f * b.FireballDiameter)) {
                        b.Mass += kg; b.AddShells(shells); return true;
                    }
                // Only where a window feeding the spot is big enough for the fireball.
                var need = 3.86f * Mathf.Pow(kg, 0.32f);
                bool room = false;
                foreach (var f in Windows)
                    if (f.Feeds && ReferenceEquals(f.Body, body) && f.Distance(w) <= 0 &&
                        f.Size.y >= 2.2f * need && f.Size.x >= 2.2f * need && f.Size.z >= 2.2f * need) { room = true; break; }
                if (!room) return false;
            }
            // The spot is kept as latitude, longitude and altitude on the body. Owner is left
            // unset, so bursts within 12 m can still join this blast.
            Blasts.Add(new Blast { Body = body, Lat = body.GetLatitude(w), Lon = body.GetLongitude(w),
                                   Alt = body.GetAltitude(w), Mass = kg, Solid = solid, Drift = drift,
                                   Sooty = sooty, Bang = bang, Dirt = dirt });
            Blasts[Blasts.Count - 1].AddShells(shells);
            return true;
        } catch (Exception e) { Debug.LogError("[LanriTo] " + e); return false; }
    }
    /// <summary>
    /// Start a thud: a ground disturbance reaching reach metres from w. A thud close to a fresh one on the same body
    /// joins it; past eight, a new one joins the nearest live one within 80 m, else the oldest goes.
    /// </summary>
    public bool Thud(CelestialBody body, Vector3d w, float reach, float kg, float speed, bool ownWindow = true, float lasts = 0.25f, float air = 0f, float foot = 0f, float tall = 0f)
    {
        try {
            if (broken || body == null || !(kg > 0)) return false;
            if (!body.atmosphere || body.GetPressure(body.GetAltitude(w)) < 1.0) return false; // vacuum: nothing raises
            // A thump younger than 0.1 s takes the new one within the larger of 0.6 of its reach
            // and 6 m, for example 12 m for a 20 m reach. Dust and air add up, while reach, speed,
            // duration, foot and height take the maximum.
            for (int k = 0; k < Thumps.Count; k++)
                if (ReferenceEquals(Thumps[k].Body, body) && Thumps[k].Age < 0.1f &&
                    (Thumps[k].World - w).magnitude < Mathf.Max(0.6f * Thumps[k].Reach, 6f)) {
                    Thumps[k].Dust += kg; Thumps[k].Reach = Mathf.Max(Thumps[k].Reach, reach);
                    Thumps[k].Speed = Mathf.Max(Thumps[k].Speed, speed);
                    Thumps[k].Lasts = Mathf.Max(Thumps[k].Lasts, lasts);
                    Thumps[k].Air += air; Thumps[k].Foot = Mathf.Max(Thumps[k].Foot, foot);
                    Thumps[k].Tall = Mathf.Max(Thumps[k].Tall, tall);
                    return true;
                }
            // With eight thumps stored, the new one joins the nearest thump on the same body that
            // has not outlived Lasts and is within 80 m, adding only dust, air and reach. When
            // there is no such thump, the first in the list is dropped.
            if (Thumps.Count >= 8) {
                Thump swap = null; double best = 80;
                foreach (var t in Thumps)
                    if (ReferenceEquals(t.Body, body) && !(t.Age >= t.Lasts) && (t.World - w).magnitude < best) {
                        best = (t.World - w).magnitude; swap = t;
                    }
                if (swap != null) { swap.Dust += kg; swap.Air += air; swap.Reach = Mathf.Max(swap.Reach, reach); return true; }
                Thumps.RemoveAt(0);
            }
            // Among the grounded, feeding windows the spot stands in, the one with the smallest
            // cells wins; unlike Home, retiring windows are not excluded.
            Window home = null;
            foreach (var x in Windows) // already in the air around the disturbance: no second window on the one dust
                if (x.Feeds && ReferenceEquals(x.Body, body) && x.Sim.Ground && Stands(x, w))
                    if (home == null || x.Sim.H < home.Sim.H) home = x;
            // When no window is found, a reach of 12 m or less gets a small window and a larger
            // reach a full dust window. Either builder can return null, and then the thud is not
            // recorded at all.
            if (home == null && ownWindow) // none standing there: a small window for a short reach, else a dust window
                home = reach <= 12 ? SmallAt(body, w) : BigAt(body, w, reach);
            if (home == null) return false;
            Thumps.Add(new Thump { Body = body, Lat = body.GetLatitude(w), Lon = body.GetLongitude(w),
                Alt = body.GetAltitude(w), Reach = reach, Dust = kg, Speed = speed, Lasts = Mathf.Clamp(lasts, 0.25f, 20f), Air = air, Foot = foot, Tall = tall, Owner = home });
            return true;
        } catch (Exception e) { Debug.LogError("[LanriTo] " + e); return false; }
    }
    /// <summary>
    /// Where the ground stands for a spot below the sea's surface: the surface, not the sea bed.
    /// </summary>
    static Vector3d OnSea(CelestialBody body, Vector3d ground, double lat, double lon)
    {
        // Applies only with SeaAir on, on a body with an ocean, and with the ground below altitude
        // 0; the spot is then moved to the surface at altitude 0.
        if (Tune.SeaAir > 0.5f && body != null && body.ocean && body.GetAltitude(ground) < 0)
            return body.GetWorldSurfacePosition(lat, lon, 0.0);
        return ground;
    }

    /// <summary>
    /// A smoke column standing at its spot: it takes the window standing there, else a new one of its own, unless it
    /// is still coming.
    /// </summary>
    internal bool Spout(Spout s, bool coming)
    {
        try {
            if (broken || S == null || !S.Enabled || s == null || s.Body == null) return false;
            var p = s.World;
            if (!s.Body.atmosphere || s.Body.GetPressure(s.Body.GetAltitude(p)) < 1.0) return false;
            // The column's height is the first High entry, or the reach when High is empty.
            float high = s.High != null && s.High.Length > 0 ? s.High[0] : s.Reach;
            var body = Home(s.Body, p);
            // A spout with a reach of 12 m or less and a height within a fifth of the full
            // window's height gets a small window; with Ny 96 and a 1 m cell that limit is 19.2 m.
            // Otherwise, for a 200 m column with SeaWindowTall at 0.2 and a 30 m reach, the dust
            // window's reach is max(40, 15) = 40 m.
            if (body == null && !coming) // a big spout gets a dust window of its own
                body = s.Reach <= 12 && high <= 0.2f * S.Ny * S.Cell
                    ? SmallAt(s.Body, p)
                    : BigAt(s.Body, p, Mathf.Max(Mathf.Clamp(Tune.SeaWindowTall, 0.1f, 0.3f) * high, 0.5f * s.Reach));
            // A coming spout is kept even with no window, since no window is built for it yet.
            if (body == null && !coming) return false;
            // At eight spouts the first in the list is dropped, and its particles are released
            // before the new one is added.
            if (Spouts.Count >= 8) DropSpout(0);
            Spouts.Add(s);
            return true;
        } catch (Exception e) { Debug.LogError("[LanriTo] " + e); return false; }
    }
    void DropSpout(int i)
    {
        var s = Spouts[i];
        if (s.Parts != null) { s.Parts.Release(); s.Parts = null; }
        Spouts.RemoveAt(i);
    }

    /// <summary>
    /// The sea foam the view draws: under the newest raining spout on the current body, growing and fading with its age.
    /// Nothing visible when no spout qualifies or the setting is off.
    /// </summary>
    void SeaFoamOn(SmokeView v)
    {
        v.FoamOn = false;
        if (Tune.SeaFoamLit < 0.5f || Tune.SeaAir < 0.5f) return;
        Spout s = null;
        // The loop keeps the last match, which is the one Spout appended most recently.
        foreach (var q in Spouts)
            if (q.Age >= 0 && ReferenceEquals(q.Body, FlightGlobals.currentMainBody) && q.Rains) s = q;
        if (s == null) return;
        // life runs 60 s past the spout's Lasts. The foam widens from 0.7 to full width over the
        // first 0.5 s and reaches full cover within 0.1 s. It fades between 0.6 and 1.0 of life:
        // with Lasts at 40 s it is whole until 60 s and gone at 100 s.
        float age = s.Age, life = s.Lasts + 60f;
        float reach = Mathf.Max(Tune.SeaFoamWide, 0f) * s.Reach * Mathf.Lerp(0.7f, 1f, Mathf.Clamp01(age / 0.5f)),
              cover = Mathf.SmoothStep(0f, 1f, age / 0.1f) * (1f - Mathf.SmoothStep(0f, 1f, (age - 0.6f * life) / (0.4f * life))),
              mix = Mathf.Exp(-age / Mathf.Max(Tune.SeaFoamAging, 0.1f));
        // Only the spout's up axis is used, to orient the foam.
        s.Axes(out _, out var up, out _);
        v.FoamOn = true; v.FoamWorld = s.World; v.FoamUp = (Vector3)up;
        v.FoamWide = reach; v.FoamCover = cover;
        v.FoamWhite = Mathf.Lerp(Tune.SeaFoamAged, Tune.SeaFoamWhite, mix);
        v.FoamGaps = Mathf.Lerp(Tune.SeaFoamGapsAged, Tune.SeaFoamGaps, mix);
        v.FoamPatch = Mathf.Max(Tune.SeaFoamPatch, 1f);
        // The seed depends only on the spout's latitude and longitude and falls in [0, 61), so the
        // same spout keeps the same pattern from frame to frame.
        v.FoamSeed = (float)(Math.Abs(s.Lat * 7919 + s.Lon * 104729) % 61);
    }

    /// <summary>
    /// The foam's share on the ground of each window at sea (Tune.SeaFoamGround), from the same spout the view draws.
    /// </summary>
    void SeaFoamGround()
    {
        // Picks the spout the same way SeaFoamOn does, with the added need for SeaFoamGround above
        // zero.
        Spout src = null;
        if (Tune.SeaFoamGround > 0 && Tune.SeaFoamLit > 0.5f && Tune.SeaAir > 0.5f)
            foreach (var q in Spouts)
                if (q.Age >= 0 && ReferenceEquals(q.Body, FlightGlobals.currentMainBody) && q.Rains) src = q;
        foreach (var w in Windows) {
            // Each window's share is reset first, so windows off the sea, or with no spout, carry
            // no foam.
            w.FoamShare = 0;
            if (src == null || !w.AtSea) continue;
            float age = src.Age, life = src.Lasts + 60f,
                  mix = Mathf.Exp(-age / Mathf.Max(Tune.SeaFoamAging, 0.1f)),
                  reach = Mathf.Max(Tune.SeaFoamWide, 0f) * src.Reach * Mathf.Lerp(0.7f, 1f, Mathf.Clamp01(age / 0.5f)),
                  cover = Mathf.SmoothStep(0f, 1f, age / 0.1f) * (1f - Mathf.SmoothStep(0f, 1f, (age - 0.6f * life) / (0.4f * life))),
                  gaps = Mathf.Lerp(Tune.SeaFoamGapsAged, Tune.SeaFoamGaps, mix);
            w.FoamWhite = Mathf.Lerp(Tune.SeaFoamAged, Tune.SeaFoamWhite, mix);
            // The share is SeaFoamGround (clamped to 0 to 1) times cover times gaps pulled halfway
            // toward 1, so gaps of 0.4 count as 0.7. It is then scaled by what FloorUnder returns
            // for the spout's spot and foam reach.
            w.FoamShare = Mathf.Clamp01(Tune.SeaFoamGround) * cover
                          * Mathf.Lerp(gaps, 1f, 0.5f) * w.FloorUnder(src.World, reach);
        }
    }

    /// <summary>
    /// The finest grounded, feeding window that isn't retiring and stands over w.
    /// </summary>
    Window Home(CelestialBody body, Vector3d w)
    {
        // A negative Retire marks a window that is not retiring, since SmallAt starts retirement
        // by setting Retire to 2; the smallest cell size H wins.
        Window best = null;
        foreach (var x in Windows)
            if (x.Feeds && x.Retire < 0 && ReferenceEquals(x.Body, body) && x.Sim.Ground && Stands(x, w))
                if (best == null || x.Sim.H < best.Sim.H) best = x;
        return best;
    }

    // Whether w is inside the window's footprint, from two cells below its floor up to its top.
    static bool Stands(Window x, Vector3d w)
    {
        // The window frame runs from 0 to Size on each axis. The floor allowance is two cells, so
        // a window with 2 m cells takes spots down to 4 m below its floor.
        Vector3 at = x.ToWin(w), size = x.Size;
        return at.x >= 0 && at.z >= 0 && at.x <= size.x && at.z <= size.z && at.y >= -2f * x.Sim.H && at.y <= size.y;
    }

    /// <summary>
    /// A small window standing on the ground under p, at half the full size; the quietest of three or more small
    /// windows already standing is retired to make way.
    /// </summary>
    private Window SmallAt(CelestialBody body, Vector3d p, bool blast = true, float cell = 0, int more = 0)
    {
        // Also refuses when the full window is under 48 cells tall.
        if (Tune.SmallBlast <= 0.5f || S.Ny < 48) return null; // too low a ceiling to hold one
        Vector3d n = (p - body.position).normalized;
        double lat = body.GetLatitude(p), lon = body.GetLongitude(p);
        // Casts from 2 m above p straight down for up to 4000 m on layer mask 32768. Without a
        // hit, it falls back to the terrain height, clamped at sea level.
        Vector3d tin = p + n * 2, tout = -n;
        bool all = Physics.Raycast((Vector3)tin, (Vector3)tout, out RaycastHit rh, 4000, 32768);
        Vector3d pos = all ? (Vector3d)rh.point : body.GetWorldSurfacePosition(lat, lon, Math.Max(body.TerrainAltitude(lat, lon, true), 0));
        pos = OnSea(body, pos, lat, lon);
        // With Ny 96 and a 1 m cell, a spot more than 19.2 m from the ground below it gets no
        // small window.
        if ((p - pos).magnitude > 0.2f * S.Ny * S.Cell) return null; // the spot stands too high above the ground to hold
        // Counts standing small windows, leaving out Site, Chase, outer windows, full-size ones
        // and retiring ones; the one with the highest Quiet is the one retired.
        Window launch = null; int standing = 0;
        foreach (var x in Windows) // the small windows that aren't the craft's own nor outer ones, and aren't retiring
            if (!ReferenceEquals(x, Site) && !ReferenceEquals(x, Chase) && !IsOuter(x) && x.Sim.Nx < S.Nx && x.Retire < 0)
                { standing++; if (launch == null || x.Quiet > launch.Quiet) launch = x; }
        // Retirement starts here, before the new window exists, and lasts 2 s.
        if (standing >= 3 && launch != null) { launch.Retire = 2f; launch.RetireSpan = 2f; }
        // Half the cells on each axis at half the cell size: a 128-cell, 1 m full window gives a
        // small one of 64 cells of 0.5 m, a quarter of the extent.
        var w = new Window(Kernels, body, pos, S.Nx / 2, S.Ny / 2, S.Nz / 2, cell > 0 ? cell : 0.5f * S.Cell);
        w.Paved = Built(body, p, 0.25f * S.Ny * S.Cell); // something built under the spot rather than bare terrain
        if (Tune.BlastSink > 0.5f && S.Terrain) { w.ScanGround(true); w.UpdateFrame(); }
        // A negative more adds no outer levels.
        Setup(w); MakeOuters(w, p, S.BlastLevels + Mathf.Max(more, 0), 1f, -1f);
        if (blast) MarkBlast(w);
        // blast false is how LaunchAt gets an unmarked window and the launch wording in happened.
        Inherit(w, p); happened += blast ? "small window made; " : "launch window made; ";
        return w;
    }

    /// <summary>
    /// A full-size dust window on the ground under p, its cells sized to the reach; none while two such windows stand.
    /// </summary>
    private Window BigAt(CelestialBody body, Vector3d p, float reach)
    {
        // Counts full-size windows, leaving out Site, Chase, outer windows, retiring windows and
        // those with NukeOf set.
        int big = 0;
        foreach (var x in Windows)
            if (!ReferenceEquals(x, Site) && !ReferenceEquals(x, Chase) && !IsOuter(x) && x.Sim.Nx >= S.Nx && x.Retire < 0 && x.NukeOf == null)
                big++;
        if (big >= 2) return null;
        // The cell is rounded up to half a metre so the height covers about 5.2 times the reach.
        // For a 100 m reach with Ny 96: 5.2 × 100 / 96 × 2 = 10.83, rounded up to 11, halved to
        // 5.5 m, giving 528 m of height. The cell stays between S.Cell and 8 m.
        float cell = Mathf.Clamp(Mathf.Ceil(5.2f * reach / S.Ny * 2f) / 2f, S.Cell, 8f);
        double lat = body.GetLatitude(p), lon = body.GetLongitude(p);
        // Placed at the terrain height clamped at sea level, without the raycast SmallAt uses.
        Vector3d pos = body.GetWorldSurfacePosition(lat, lon, Math.Max(body.TerrainAltitude(lat, lon, true), 0));
        var w = new Window(Kernels, body, pos, S.Nx, S.Ny, S.Nz, cell);
        Setup(w); MakeOuters(w, p, S.BlastLevels, 1f, -1f);
        Inherit(w, p); happened += "dust window made; ";
        return w;
    }

    // A new window and its outer ones take over what the windows already standing there hold.
    private void Inherit(Window own, Vector3d p)
    {
        var nest = new List<Window> { own };
        Window o;
        // Follows the outer chain from the new window for up to four more levels.
        for (int k = 0; k < 4 && outer.TryGetValue(nest[nest.Count - 1], out o); k++) nest.Add(o);
        // With NestInherit on, each window in the nest adopts every overlapping window of another
        // frame outside the nest, and only windows that took something fade in.
        if (Tune.NestInherit > 0.5f) {
            foreach (var x in nest)
                if (TakeOthers(x, nest) > 0) x.FadeIn = 2.5f;
            return;
        }
        // Otherwise the finest window outside the nest that contains p is the single source for
        // every window in the nest.
        Window from = null;
        foreach (var x in Windows)
            if (!nest.Contains(x) && ReferenceEquals(x.Body, own.Body) && x.Distance(p) <= 0)
                if (from == null || x.Sim.H < from.Sim.H) from = x;
        if (from == null) return;
        foreach (var x in nest) { x.Adopt(from, false); x.FadeIn = 2.5f; }
    }

    // Adopts what every overlapping window of another frame holds, coarsest cells first; returns how many.
    private int TakeOthers(Window m, List<Window> skip)
    {
        var met = new List<Window>();
        foreach (var x in Windows)
            if (!ReferenceEquals(x, m) && ReferenceEquals(x.Body, m.Body) && !x.SameFrame(m) &&
                (skip == null || !skip.Contains(x)) && Meets(m, x))
                met.Add(x);
        // Sorted by descending cell size, so coarser windows are adopted before finer ones.
        met.Sort((x, y) => y.Sim.H.CompareTo(x.Sim.H));
        foreach (var x in met) m.Adopt(x, false);
        if (met.Count > 0) {
            var list = new StringBuilder();
            foreach (var x in met) list.Append(list.Length > 0 ? ", " : "").Append(x.Sim.H.ToString("0.#")).Append(" m #").Append(x.Serial);
            // The list of adopted windows is logged only when Lab.Chatty is set.
            if (VolumetricExplosions.Lab.Chatty)
                Debug.Log("[LanriTo] a " + m.Sim.H.ToString("0.#") + " m window just made (#" + m.Serial +
                          ") takes over what windows of other frames hold where it is: " + list);
        }
        return met.Count;
    }

    // Whether any of a's outer windows overlaps b.
    private bool MeetsNest(Window a, Window b)
    {
        var x = a;
        Window o;
        // Starts at a's first outer window, not at a itself, and goes at most four levels out.
        for (int k = 0; k < 4 && outer.TryGetValue(x, out o); x = o, k++)
            if (Meets(o, b)) return true;
        return false;
    }

    // Whether the two windows' boxes overlap, in a's frame.
    private static bool Meets(Window a, Window b)
    {
        // b's corner is placed in a's frame and extended by b's size. The tests are strict, so
        // boxes that only touch faces do not meet.
        Vector3 lo = a.ToWin(b.CornerWorld), hi = lo + b.Size, size = a.Size;
        return lo.x < size.x && lo.y < size.y && lo.z < size.z && hi.x > 0 && hi.y > 0 && hi.z > 0;
    }

    public bool Holds(Vector3d w)
    {
        // Counts any window, including retiring and non-feeding ones.
        foreach (var x in Windows)
            if (x.Distance(w) <= 0) return true;
        return false;
    }

    public bool Lays(Vector3d w, float margin = 0f)
    {
        // Unlike Holds, only feeding windows that are not retiring count, and margin widens each
        // window's reach.
        foreach (var x in Windows)
            if (x.Feeds && x.Retire < 0 && x.Distance(w) <= margin) return true;
        return false;
    }

    // Whether something other than terrain stands under p within reach metres.
    internal static bool Built(CelestialBody body, Vector3d p, float reach)
    {
        if (body == null) return false;
        Vector3d n = (p - body.position).normalized;
        // Casts down from 2 m above p for reach metres on layer mask 32768, and counts a hit only
        // when no PQ component sits in the collider's parents.
        return Physics.Raycast((Vector3)(p + n * 2), -(Vector3)n, out RaycastHit hit, reach, 32768) &&
               hit.collider != null && hit.collider.GetComponentInParent<PQ>() == null;
    }

    /// <summary>
    /// A new small window for a launch at p, when the active vessel is on this body, the spot is near the ground and
    /// near enough to the camera.
    /// </summary>
    internal Window LaunchAt(CelestialBody body, Vector3d p)
    {
        try {
            var vessel = FlightGlobals.ActiveVessel;
            // Refuses while paused by S.Hold, while the active vessel is packed, or when the
            // vessel is on another body.
            if (broken || S == null || !S.Enabled || S.Hold || body == null || !body.atmosphere ||
                vessel == null || vessel.packed || !ReferenceEquals(vessel.mainBody, body)) return null;
            double dlat = body.GetLatitude(p), dlon = body.GetLongitude(p);
            // The allowed height above the terrain (or sea level) is a fifth of the window's
            // height plus 50 m, for example 19.2 + 50 = 69.2 m with Ny 96 and a 1 m cell.
            if (body.GetAltitude(p) - Math.Max(body.TerrainAltitude(dlat, dlon, true), 0) > 0.2 * S.Ny * S.Cell + 50) return null;
            var cam = FlightCamera.fetch != null ? FlightCamera.fetch.mainCamera : null;
            // An ArmoryNear of zero or less turns off the camera distance limit, as does a missing
            // camera.
            if (cam != null && Tune.ArmoryNear > 0 && ((Vector3d)cam.transform.position - p).magnitude > Tune.ArmoryNear) return null;
            // The window is built unmarked as a blast, and SmallAt's own checks can still return
            // null.
            var w = SmallAt(body, p, false);
            if (w != null) Debug.Log("[LanriTo] launch window made: " + w.Sim.Nx + " cells of " + w.Sim.H.ToString("0.#") +
                                     " m, for a motor " + body.GetAltitude(p).ToString("F0") + " m up");
            return w;
        } catch (Exception e) { Debug.LogError("[LanriTo] " + e); return null; }
    }
}
}
