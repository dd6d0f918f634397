/*
 * Decides whether the GPU smoke simulation runs, and passes the game's effects to it. Begin checks
 * the graphics device, the kernel bundle, the card's timing, the graphics quality and the memory,
 * picks a level and adds a SmokeFlight component to the host. From then on On gates every other
 * entry point, and End drops the reference. Step runs once per simulated step: it hands over wind
 * and humidity, runs the simulation's Tick and times it. The blast, engine, weapon, leak and fire
 * methods turn each request into queued jets and puffs, tube feeds or direct calls, and tell the
 * caller whether it was taken.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using UnityEngine;
using LanriTo;

namespace VolumetricExplosions
{
    // The simulated air: part flames, blast columns and clouds run in 3D on the
    // graphics card instead of the scatterings. It is turned off when the card is
    // too slow for it or cannot run its programs.
    public static class Lab
    {
        /// <summary>
        /// The running component. It is set only after the component starts without being broken,
        /// and is null before Begin, after End and after any failed start; null makes On false.
        /// </summary>
        static SmokeFlight flight;
        public static bool On
        {
            // All three must hold. Settings.Fluid is read on every call, so turning the setting
            // off stops every entry point at once without removing the component.
            get { return flight != null && !flight.Broken && Settings.Fluid; }
        }
        /// <summary>
        /// Empty while the simulation runs. Each failed path in Begin writes its reason here before
        /// logging it.
        /// </summary>
        public static string Why = "";           // why it is not running, for the log
        /// <summary>
        /// Wall time of the last Step in milliseconds, weather and Tick together. It keeps its old
        /// value when Step returns early.
        /// </summary>
        public static float LastMs;

        /// <summary>
        /// Index 0 is "off". Level returns one of these, and only indices above 0 count as a level
        /// named in the settings.
        /// </summary>
        static readonly string[] Levels = { "off", "lowest", "low", "medium", "high" };
        /// <summary>
        /// These line up with Levels: the slowest test-step time each level allows. Index 0 is
        /// never compared, because the search in Level stops at 0.
        /// </summary>
        static readonly float[] SlowestFor = { float.MaxValue, 85f, 30f, 14f, 5.2f };    // ms the card may take over its test step
        const float LeastFire = 2f;
        /// <summary>
        /// Stays set across flights. Once a start fails, later Begin calls return at once and keep
        /// the Why of that failure.
        /// </summary>
        static bool failed = false;
        /// <summary>
        /// Counts the flights on which the card was timed, so a card that never yields a time is
        /// tried at most three times.
        /// </summary>
        static int flightsTimed = 0;
        /// <summary>
        /// The next game times for the weather refresh and the jet tint refresh. Starting at -10
        /// lets the first call of each run at once.
        /// </summary>
        static float windAt = -10f, tintAt = -10f;
        /// <summary>
        /// A per-fuel cache of exhaust kinds, paired with kindMuch, which holds the smoke amount
        /// each kind was built for. It has slots 0 to 7, the fuel range Kind accepts.
        /// </summary>
        static readonly LanriTo.Exhaust[] kinds = new LanriTo.Exhaust[8];
        static readonly float[] kindMuch = new float[8];
        /// <summary>
        /// Set once the first exception is logged. Nothing in this class clears it, so later
        /// exceptions go unlogged.
        /// </summary>
        static bool complained = false;
        /// <summary>
        /// Null until Harness is first read; after that it holds the cached answer.
        /// </summary>
        static bool? harness;

        // Logging is on when the settings ask for it or when the test harness is loaded.
        public static bool Chatty { get { return Settings.Log || Harness; } }

        static bool Harness
        {
            get
            {
                // The loaded assemblies are scanned only on the first read, so an assembly loaded
                // after that is not seen.
                if (harness == null)
                {
                    harness = false;
                    foreach (var loaded in AssemblyLoader.loadedAssemblies)
                    {
                        if (loaded != null && loaded.name == "LanriToTest") harness = true;
                    }
                }
                return harness.Value;
            }
        }

        // Which level of the simulated air the card can keep to. "high" / "medium" /
        // "low" / "lowest" in the settings asks for it by name; otherwise the level is
        // chosen from the time the card took over the test step, then capped by the
        // quality set in the graphics settings and by the graphics memory.
        internal static string Level(out string how)
        {
            // A null setting reads as empty, and case and surrounding spaces are ignored. A named
            // level skips the timing, graphics and memory caps, so "lowest" runs even where the
            // automatic choice would give "off". "off" sits at index 0 and is not taken as named.
            var asked = (Settings.FluidQuality ?? "").Trim().ToLowerInvariant();
            if (Array.IndexOf(Levels, asked) > 0)
            {
                how = "named in the settings";
                return asked;
            }
            // A CardMs of 0 or less means the card was not timed. take then starts and stays at
            // "high" until the caps below.
            var card = SmokeFlight.CardMs;
            int take = Levels.Length - 1;
            // The search steps down while the card is slower than the level allows. At 20 ms, 20 >
            // 5.2 gives medium, 20 > 14 gives low, and 20 ≤ 30 stops, leaving "low". Above 85 ms
            // it reaches "off".
            if (card > 0) { while (take > 0 && card > SlowestFor[take]) take--; how = "auto: the graphics card takes " + card.ToString("F1") + " ms over the test step"; }
            else how = "auto: the graphics card could not be timed";
            // A graphics quality below 0.55 caps the level at "low", and below 0.9 at "medium".
            // These caps and the memory caps only lower take, never raise it.
            if (Settings.Quality < 0.55f) take = Mathf.Min(take, 2);
            else if (Settings.Quality < 0.9f) take = Mathf.Min(take, 3);
            // Memory is in MB, and 0 or less counts as unknown and caps nothing. Under 5000 caps
            // the level at "low" and under 9000 at "medium"; the figure is added to how only when
            // it lowered the level.
            int memory = SystemInfo.graphicsMemorySize;
            if (memory > 0 && memory < 5000 && take > 2) { take = 2; how += ", and has " + memory + " MB"; }
            else if (memory > 0 && memory < 9000 && take > 3) { take = 3; how += ", and has " + memory + " MB"; }
            return Levels[take];
        }

        internal static void Begin(GameObject host)
        {
            // Cleared first, so On reads false through every early return and failure below.
            flight = null;
            // This check comes before the failed check, so with the setting off Why always names
            // the setting, even after an earlier failure.
            if (!Settings.Fluid) { Why = "switched off in the settings file (simulated_air)"; return; }
            if (failed) return;
            try
            {
                // A device other than Direct3D 11, or a missing kernel bundle below, marks failed,
                // so later flights do not check again.
                if (SystemInfo.graphicsDeviceType != UnityEngine.Rendering.GraphicsDeviceType.Direct3D11)
                {
                    failed = true;
                    Why = "the simulated air's programs are made for Direct3D 11 so far, and this game draws with " + SystemInfo.graphicsDeviceType;
                    Addon.Log(Why + ": fire and smoke are made as before");
                    return;
                }
                if (!File.Exists(Path.Combine(SmokeFlight.Dir, "kernels-windows.bundle")))
                {
                    failed = true;
                    Why = "kernels-windows.bundle is missing from the mod's PluginData folder";
                    Addon.Log(Why + ": fire and smoke are made as before");
                    return;
                }
                // The card is timed as a flight starts when it has not been timed yet,
                // at most three times, unless a level is named in the settings.
                if (SmokeFlight.CardMs <= 0 && flightsTimed < 3)
                {
                    // The count rises before the named-level check, so flights with a named level
                    // use up timing attempts too.
                    flightsTimed++;
                    var asked = (Settings.FluidQuality ?? "").Trim().ToLowerInvariant();
                    if (Array.IndexOf(Levels, asked) <= 0)
                        SmokeFlight.TimeCard("as a flight starts");
                }
                string how;
                // Level runs after the timing above, so it sees any new CardMs.
                var level = Level(out how);
                // "off" only comes from the automatic choice. This path does not set failed, so
                // the next flight tries again, with timing while attempts remain.
                if (level == "off")
                {
                    Why = "this graphics card is too slow for the simulated air (" + how + "; \"simulated_air_quality = lowest\" in the settings runs it all the same)";
                    Addon.Log(Why + ": fire and smoke are made as before");
                    return;
                }
                // Set before AddComponent. Unity runs a new component's Awake inside AddComponent,
                // and Broken is read straight after it.
                SmokeFlight.HostQuality = level;
                var run = host.AddComponent<SmokeFlight>();
                // A broken component is destroyed and failed is set, so flight stays null.
                if (run.Broken)
                {
                    failed = true;
                    Why = "the simulated air could not start on this graphics card (see the log)";
                    UnityEngine.Object.Destroy(run);
                    Addon.Log(Why + ": fire and smoke are made as before");
                    return;
                }
                // Stored only now, so On can turn true only for a component that started unbroken.
                flight = run;
                // MakeShard is pointed at BrandPiece.Make, passing blast and size through
                // unchanged.
                SmokeFlight.MakeShard = (blast, size) => BrandPiece.Make(blast, size);
                Why = "";
                Addon.Log("the simulated air is running (" + SmokeFlight.S.Quality + ", " + how + ": windows of " + SmokeFlight.S.Nx + " cells of " + SmokeFlight.S.Cell + " m; the graphics card has " + SystemInfo.graphicsMemorySize + " MB)");
            }
            catch (Exception ex) { failed = true; flight = null; Why = "the simulated air could not start: " + ex.Message; UnityEngine.Debug.LogError("[VolumetricExplosions] " + Why + "\n" + ex); }
        }

        internal static void End()
        {
            // Only the reference is dropped, which makes On false. The component stays on its
            // host, and failed, flightsTimed and the caches carry over to the next Begin.
            flight = null;
        }

        static void Complain(Exception ex)
        {
            // Only the first exception is logged, with its stack trace, and the caller goes on
            // with its own fallback result either way.
            if (!complained) UnityEngine.Debug.LogError("[VolumetricExplosions] the simulated air: " + ex);
            complained = true;
        }

        // The wind along the local horizon where the active vessel is, and the
        // humidity there, handed to the simulated air once a second.
        static void Weather()
        {
            // Runs at most once per game second. Between refreshes, the last wind and humidity
            // stay in SmokeFlight.
            if (Time.time < windAt) return;
            windAt = Time.time + 1f;
            var body = FlightGlobals.currentMainBody;
            var vessel = FlightGlobals.ActiveVessel;
            Vector3 wind = Vector3.zero;
            // The wind stays zero, but is still handed over, when there is no body or vessel, when
            // Settings.Wind is 0 or below, or when Settings.Breeze is 0.
            if (body != null && vessel != null && Settings.Wind > 0 && Settings.Breeze != 0)
            {
                Vector3d at = vessel.CoMD;
                // Builds a local frame at the vessel's centre of mass. Up comes from the game,
                // north is the body's transform up flattened onto the horizon plane, and east is
                // the cross product of up and north.
                Vector3 up = (Vector3)FlightGlobals.getUpAxis(body, at);
                Vector3 north = Vector3.ProjectOnPlane(body.transform.up, up).normalized;
                Vector3 east = Vector3.Cross(up, north);
                // The weather mod's wind 10 m above the ground where one is installed.
                bool got = false;
                // The weather source is used only when present and no test wind is set (TestWind
                // below 0). It is sampled 10 m above the terrain under the vessel, with the
                // terrain altitude floored at 0, at the current universal time, and scaled by
                // Settings.Wind.
                if (Sources.Wind != null && Settings.TestWind < 0)
                {
                    try
                    {
                        double lat = body.GetLatitude(at), lon = body.GetLongitude(at);
                        Vector3d surface = body.GetWorldSurfacePosition(lat, lon, Math.Max(body.TerrainAltitude(lat, lon, true), 0d));
                        wind = (Vector3)Sources.Wind(surface + (Vector3d)up * 10d, Planetarium.GetUniversalTime()).wind * Settings.Wind;
                        got = true;
                    }
                    catch (Exception) { }
                }
                // When the weather source is absent or throws, the wind comes from MadeUpWind.
                if (!got)
                {
                    double coming; float speed;
                    Site.MadeUpWind(body, at, out coming, out speed);
                    // The angle turns from east toward north: 0 gives an eastward wind and π/2 a
                    // northward one, at the given speed.
                    wind = (east * (float)Math.Cos(coming) + north * (float)Math.Sin(coming)) * speed;
                }
            }
            // HostWindSet is raised on every refresh, including for a zero wind.
            SmokeFlight.HostWind = wind;
            SmokeFlight.HostWindSet = true;
            // The humidity where a weather mod gives it, -1 otherwise.
            float humidity = -1;
            // Humidity is clamped to 0.05–0.99. It stays -1 when there is no source, body or
            // vessel, or when the source throws.
            if (Sources.Damp != null && body != null && vessel != null)
            {
                try { humidity = Mathf.Clamp(Sources.Damp(vessel.CoMD, Planetarium.GetUniversalTime()), 0.05f, 0.99f); }
                catch (Exception) { humidity = -1; }
            }
            SmokeFlight.HostHumidity = humidity;
        }

        // Every simulated step: the weather, then the simulated air's own step, timed.
        internal static void Step()
        {
            // Nothing runs before Begin succeeds or after End.
            if (flight == null) return;
            // HostOn is set before the check, so the simulation also learns that the setting was
            // turned off.
            SmokeFlight.HostOn = Settings.Fluid;
            if (!Settings.Fluid)
            {
                // With the setting off, the jets and puffs queued since the last step are dropped
                // here.
                flight.Said.Clear();
                flight.Puffs.Clear();
                return;
            }
            long began = Stopwatch.GetTimestamp();
            // Weather and Tick each have their own guard, so a weather failure does not skip the
            // tick.
            try { Weather(); }
            catch (Exception ex) { Complain(ex); }
            try { flight.Tick(); }
            catch (Exception ex) { Complain(ex); }
            // Converts Stopwatch ticks to ms: 30000 ticks at a frequency of 10 000 000 give 3 ms.
            LastMs = (float)((Stopwatch.GetTimestamp() - began) * 1000.0 / Stopwatch.Frequency);
        }

        // A planned blast, handed to the simulated air. Whether it was taken is told back.
        internal static bool Blast(Plan plan)
        {
            // False tells the caller the blast was not taken.
            if (!On || plan == null) return false;
            try
            {
                if (plan.body == null) return false;
                // A collapse always ends in this branch: it returns true once it passes the air
                // checks, whether or not any dust was laid.
                if (plan.cause == Cause.Collapse)
                {
                    // A collapsing building: no blast, but its dust and the air
                    // driven out from under it as it falls.
                    if (plan.warm || plan.underwater || plan.vacuum) return false;
                    // The game's GetPressure gives kPa, so anything below 1 kPa counts as no air.
                    // The same test gates most entry points below.
                    if (!plan.body.atmosphere || plan.body.GetPressure(plan.body.GetAltitude(plan.world)) < 1d) return false;
                    if (plan.dirt > 0 && plan.surfaceBelow)
                    {
                        // Worked example, for reach 20 m and tall 30 m with no razing data:
                        // acrossF is 20, toF is 40, mass is 0.5·40²·30 = 24000, and the free-fall
                        // time is sqrt(60/9.81) ≈ 2.47 s.
                        float reach0 = Mathf.Max(plan.reach, 3f);
                        float tall = Mathf.Clamp(plan.tall, 1f, 150f);
                        float brightest = Mathf.Max(plan.dust.r, Mathf.Max(plan.dust.g, plan.dust.b));
                        float fallTime = Mathf.Sqrt(2 * tall / 9.81f);
                        float acrossF = Mathf.Min(reach0, 6f * tall);
                        float toF = 2f * acrossF;
                        float mass = 0.5f * toF * toF * tall;
                        // With razing data, mass is scaled by the razed area over half the square
                        // footprint, kept within 0.02–1. An area of 400 m² with toF 40 gives
                        // 800/1600 = 0.5.
                        if (Tune.CollapseShare > 0.5f && Razing.Area > 0f)
                            mass *= Mathf.Clamp(2f * Razing.Area / (toF * toF), 0.02f, 1f);
                        float kg = Tune.CollapseKg * mass * (Razing.Steel ? Tune.SteelDust : 1f);
                        // The time to fall: the game's own sinking time where it has
                        // one, the free fall from the building's height otherwise.
                        float sinks = Mathf.Clamp(Razing.Sinks > 0.5f ? Razing.Sinks : fallTime + 1.5f, 2f, 20f);
                        // The air driven out from under it, from its weight over its
                        // footprint and the time it falls in.
                        float across = Mathf.Max(acrossF, 0.6f * tall);
                        // Continuing the example: sinks is 2.47 + 1.5 ≈ 3.97 s, across is max(20,
                        // 18) = 20, and roll is 24000/(1.85·3.97·400) ≈ 8.2 m/s, inside the 2–25
                        // clamp.
                        float roll = Mathf.Clamp(mass / (1.85f * sinks * across * across), 2f, 25f);
                        // The dust is laid 0.2 m above the surface point along up.
                        bool collapsed = flight.Thud(plan.body, plan.surfacePoint + plan.up * 0.2, across,
                            kg, roll, true, sinks, mass, toF, tall);
                        if (collapsed) Addon.Log("something " + (Razing.Steel ? "of steel " : "") + reach0.ToString("F0") + " m long and " + tall.ToString("F0") + " m high came down: " +
                            kg.ToString("F0") +
                            " kg of dust for the simulated air, as from " + acrossF.ToString("F0") + " m across, over " + sinks.ToString("F1") + " s (the game sinks it for " + Razing.Sinks.ToString("F1") + "), its air driven out at " + roll.ToString("F1") + " m/s");
                        // The tint changes only when something came down and the rubble is not
                        // black. It is the rubble colour moved 40% toward a grey as bright as its
                        // brightest channel.
                        if (collapsed && brightest > 0.01f) SmokeFlight.HostDustTint = DustOf(Color.Lerp(plan.dust, new Color(brightest, brightest, brightest, 1f), 0.4f));
                    }
                    return true;
                }
                // Water with air over it: the blast's spout plumes. A blast under
                // the water is left to those alone.
                var sea = Tune.SeaAir > 0.5f && plan.water && !plan.warm && !plan.vacuum && !plan.small && plan.tint != 3;
                // An underwater blast goes only to Sea, with no burst, and is taken exactly when
                // Sea lays a spout.
                if (sea && plan.underwater)
                {
                    try { plan.seaAir = Sea(plan, false); }
                    catch (Exception ex) { Complain(ex); plan.seaAir = false; }
                    return plan.seaAir;
                }
                // Every later path needs a blast in air that is not warm, small, underwater or in
                // vacuum.
                if (plan.warm || plan.underwater || plan.vacuum || plan.small) return false;
                if (plan.tint == 3) return false;
                if (!plan.body.atmosphere || plan.body.GetPressure(plan.body.GetAltitude(plan.world)) < 1d) return false;
                // The ground colour under the blast becomes the dust tint before the burst.
                Tint(plan.body, plan.world, plan.paved);
                var burning = Mathf.Clamp01(plan.detonated);
                // The whole thing scales with the volume of the settings' size.
                var much = Mathf.Pow(Mathf.Clamp(Settings.Size, 0.1f, 3f), 3);
                var energy = (plan.fire + plan.explosive) * much;
                // The plan's soot over 0.8, held to 0.03–1.25, is moved toward 1.5 as detonation
                // nears full. Soot 0.4 at detonated 0.5 gives 0.5, then 1.0.
                float soot = Mathf.Lerp(Mathf.Clamp(plan.soot / 0.8f, 0.03f, 1.25f), 1.5f, burning);
                // The same case, tint 1 with detonated at most 0.5, is passed to Burst as its
                // fourth argument.
                if (plan.tint == 1 && burning <= 0.5f) soot *= Tune.SolidSoot;
                // Thrown dirt grows with the cube of reach: reach 10, dirt 1 and detonated 0 give
                // 0.001·1000 = 1. There is none over water or away from the ground.
                float dirt = plan.dirt > 0 && plan.ground && !plan.water
                    ? Mathf.Lerp(0.001f, 0.03f, burning) * plan.reach * plan.reach * plan.reach * Mathf.Min(plan.dirt, 2f) : 0f;
                // The wreckage's shells thrown by the blast, at most 16 of them.
                List<object> pieces = null;
                // Each wreck entry gives its shells, or its looks where shells is null, and
                // non-null items are kept up to 16. The list is made on the first item seen, so it
                // can be empty but not null.
                if (plan.wreck != null && Tune.BrandShards > 0.5f)
                    foreach (var d in plan.wreck)
                        if (d != null && (d.shells ?? d.looks) != null)
                            foreach (var s in d.shells ?? d.looks)
                            {
                                if (pieces == null) pieces = new List<object>();
                                if (s != null && pieces.Count < 16) pieces.Add(s);
                            }
                // A burst needs energy of at least 2. Below that, Burst is not called and now
                // stays false.
                bool now = energy >= LeastFire && flight.Burst(plan.body, plan.world, energy, plan.tint == 1 && burning <= 0.5f, plan.velocity,
                    false, soot, burning, dirt, pieces);
                // A ground blast by the water: its spout plumes as well.
                if (sea && plan.ground)
                {
                    // The ground blast's spout is told whether the burst took.
                    try { plan.seaAir = Sea(plan, now); }
                    catch (Exception ex) { Complain(ex); plan.seaAir = false; }
                }
                // A ground blast the burst above did not take: its thrown dirt alone,
                // sized from the crater it opens.
                bool thudded = false;
                // Runs only when no burst took, for a ground blast away from water with a surface
                // below: the thrown dirt alone.
                if (!now && plan.dirt > 0 && plan.ground && !plan.water && plan.surfaceBelow)
                {
                    float ofR = Mathf.Min(plan.impact, 150f);
                    // Worked example, for reach 8, Size 1 and impact 50: the depth term is
                    // ((8−1−1.5)/1.1)³ = 125, lump is 0.5·125·1000·2500·1e-6 ≈ 156, and mass for
                    // dirt 1 is 0.008·512 + 78 ≈ 82. roll is 0.15·50 = 7.5.
                    float ofDepth = Mathf.Pow(Mathf.Max((plan.reach / Mathf.Max(Settings.Size, 0.1f) - 1f - 0.03f * ofR) / 1.1f, 0f), 3);
                    float lump = 0.5f * ofDepth * 1000f * ofR * ofR * 1e-6f;
                    float mass = Mathf.Min(plan.dirt, 2f) * (0.008f * plan.reach * plan.reach * plan.reach + 0.5f * lump);
                    thudded = flight.Thud(plan.body, plan.surfacePoint + plan.up * 0.2, plan.reach, mass, Mathf.Clamp(0.15f * plan.impact, 2f, 10f), true,
                        0.25f, 0f, 0f, 0f);
                }
                // The blast's vapour cloud, where the settings ask for it.
                if (Tune.BlastVapour > 0.5f && Tune.BlastVapour < 1.5f && plan.vapour > 0.5f)
                {
                    // Runs only when BlastVapour lies between 0.5 and 1.5. Vapour learns whether a
                    // burst or a thud took, and gets the burst's energy only when the burst took.
                    try { plan.vapourAir = Vapour(plan, now || thudded, now ? energy : 0f); }
                    catch (Exception ex) { Complain(ex); plan.vapourAir = false; }
                }
                // Returns true once the blast reaches here, even if neither the burst nor the thud
                // laid anything.
                return true;
            }
            catch (Exception ex) { Complain(ex); return false; }
        }

        // The blast's column over water: the plumes are slanted shafts in a circle
        // around a middle one, rolled from the place so that the same place gives the
        // same plumes each time.
        static bool Sea(Plan plan, bool burning)
        {
            if (!plan.surfaceBelow || plan.body == null || !plan.body.atmosphere) return false;
            // A blast too high above the water throws none up.
            float height = Mathf.Max(0, (float)Vector3d.Dot(plan.surfacePoint - plan.world, plan.up));
            // height is how far the surface point lies above the blast along up, and 0 when the
            // blast is above it. Past 30 there is no spout, and below that across shrinks
            // linearly, reaching zero at 40.
            if (height > 30f) return false;
            float much = Settings.Size;
            // The size comes from the charge or the explosive, whichever is larger: explosive 8
            // with Size 1 gives 3.2·2 = 6.4. It is then capped at 45 below.
            float lump = plan.charge > 0.5f ? much * 1.75f * Mathf.Pow(plan.charge, 0.29f) : 0f;
            if (plan.explosive > 0.001f) lump = Mathf.Max(lump, much * 3.2f * Mathf.Pow(plan.explosive, 1f / 3f));
            // Example: reach 5, radius 3 and lump 6.4 at height 10 give across = 6.4·0.75 = 4.8.
            float across = Mathf.Max(Mathf.Max(plan.reach, plan.radius), Mathf.Min(lump, 45f)) * (1f - height / 40f);
            // The check is written as a negation so that a NaN across is turned away too.
            if (!(across > 0.5f)) return false;
            bool under = plan.underwater || plan.drowned > 0.3f;
            // The grey share for explosives under water is 10·explosive/(10·explosive + charge),
            // which is 1 when there is no charge.
            float grey = under && plan.explosive > 0.001f ? 10f * plan.explosive / (10f * plan.explosive + plan.charge) : 0f;
            // 7 plumes plus one per 3.33 across, at most 16: across 4.8 gives 8, and across 30
            // gives 16.
            int plumes = Mathf.Clamp(7 + (int)(0.3f * across), 7, 16);
            double lat = plan.body.GetLatitude(plan.surfacePoint), lon = plan.body.GetLongitude(plan.surfacePoint);
            // Seeded from latitude and longitude to seven decimal places, so a blast at the same
            // place rolls the same plumes. A positive TestSeed fixes the seed instead.
            System.Random luck = new System.Random(Settings.TestSeed > 0
                ? (int)Settings.TestSeed * 7919
                : (int)(lat * 1e7) * 31 + (int)(lon * 1e7));
            Func<float, float, float> roll = (lo, hi) => lo + (hi - lo) * (float)luck.NextDouble();
            plan.seaTurn = new float[plumes]; plan.seaTilt = new float[plumes];
            plan.seaHigh = new float[plumes]; plan.seaGrey = new float[plumes];
            for (int i = 0; i < plumes; i++)
            {
                // The first 1 + plumes/4 plumes are wide, steep shafts (tilt 1.3–1.55 rad)
                // reaching 3 to 4.5 times across, or up to 5.5 under water. The rest lean more and
                // reach 1.2–2.8. With 8 plumes, the first 3 are wide.
                bool wide = i < 1 + plumes / 4;
                plan.seaTurn[i] = roll(0f, 2f * Mathf.PI);
                plan.seaTilt[i] = wide ? roll(1.3f, 1.55f) : roll(0.75f, 1.25f);
                plan.seaHigh[i] = wide ? roll(3f, under ? 5.5f : 4.5f) : roll(1.2f, 2.8f);
                // Grey is rolled per plume only when the blast has a grey share.
                plan.seaGrey[i] = grey > 0 ? 0.455f * roll(0f, 1f) : 0f;
            }
            // The rolls are stored on the plan before the spout is built, so they stay there even
            // when Sea returns false below.
            plan.seaJets = plumes; plan.seaReach = across; plan.seaUnder = under;
            var order = new int[plumes];
            for (int i = 0; i < plumes; i++) order[i] = i;
            // Sorted tallest first, so spout index 0 is the tallest plume and Top is its fall
            // time.
            Array.Sort(order, (a, b) => plan.seaHigh[b].CompareTo(plan.seaHigh[a]));
            // Gravity is floored at 0.5, keeping Top and the speeds finite.
            float g = Mathf.Max(plan.gravity, 0.5f);
            var spout = new Spout
            {
                Body = plan.body, Lat = lat, Lon = lon, Alt = plan.body.GetAltitude(plan.surfacePoint),
                Reach = across, Under = under,
                Ways = new Vector3[plumes], Long = new float[plumes], High = new float[plumes], Grey = new float[plumes],
                Speed = new float[plumes]
            };
            for (int k = 0; k < plumes; k++)
            {
                int i = order[k];
                float tilt = plan.seaTilt[i], turn = plan.seaTurn[i];
                float high = across * plan.seaHigh[i];
                // The shaft's angle is flattened by halving its tangent, so tilt 1.3 gives about
                // 1.06 rad. Long is the length along the shaft that climbs to high.
                float a = Mathf.Atan(0.5f * Mathf.Tan(tilt));
                spout.Ways[k] = new Vector3(Mathf.Cos(turn) * Mathf.Cos(a), Mathf.Sin(a),
                    Mathf.Sin(turn) * Mathf.Cos(a));
                spout.Long[k] = high / Mathf.Sin(a);
                spout.High[k] = high;
                spout.Grey[k] = plan.seaGrey[i];
                // The launch speed whose upward part reaches high: high 14.4, g 9.81 and tilt 1.3
                // give sqrt(282.5)/0.964 ≈ 17.4 m/s.
                spout.Speed[k] = Mathf.Sqrt(2 * g * high) / Mathf.Sin(tilt);
            }
            spout.Top = Mathf.Sqrt(2 * spout.High[0] / g);
            // matter is the explosive plus a tenth of the larger of charge and fire. Water, soot
            // and Tnt all follow from it.
            float matter = plan.explosive + 0.1f * Mathf.Max(plan.charge, plan.fire);
            spout.Water = Mathf.Max(Tune.SeaWater, 0f) * matter;
            spout.Soot = grey > 0 ? Mathf.Max(Tune.SeaSoot, 0f) * plan.explosive : 0f;
            spout.Tnt = matter;
            spout.Depth = height;
            // No spout is laid without water, so a SeaWater of 0 turns spouts off.
            if (spout.Water <= 0) return false;
            return flight.Spout(spout, burning);
        }

        // The blast's vapour turned into a cloud: the cold gas from spilt oxidiser
        // and escaped gas, and the fine drops of spilt liquid. What lies inside the
        // blast's own fireball is left to the fireball.
        static bool Vapour(Plan plan, bool coming, float fireKg)
        {
            // Cold comes from spilt oxidiser and escaped gas, each factor floored at 0, and is
            // logged below as megajoules. Mist is logged in kg after dividing by 1000.
            float coldJ = Mathf.Max(Tune.VapourOxCold, 0f) * Mathf.Max(plan.spilt, 0f) + Mathf.Max(Tune.VapourGasCold, 0f) * Mathf.Max(plan.gasOut, 0f);
            float mist = 1000f * Mathf.Clamp01(Tune.VapourMist) * Mathf.Max(plan.wet, 0f);
            if (coldJ <= 0 && mist <= 0) return false;
            // A vapour that is more than half light is not taken.
            if (plan.light > 0.5f * plan.vapour) return false;
            // The cloud radius grows as vapour to the power 0.3: 1000 kg with Size 1 gives
            // 1.3·7.94 ≈ 10.3 m, capped at 30.
            float reach = Mathf.Min(30f, Settings.Size * 1.3f * Mathf.Pow(plan.vapour, 0.3f));
            bool ground = plan.surfaceBelow && plan.height < reach;
            float ofBall = reach * (ground ? 1.26f : 1f);
            // round is half of FireballOf, logged as the fireball's radius. It is 0 when no burst
            // took, so the whole cloud is laid.
            float round = fireKg > 0 ? 0.5f * LanriTo.Blast.FireballOf(fireKg) : 0f;
            string made = "a blast's vapour (" + plan.vapour.ToString("F0") + " kg: oxidiser spilt " + plan.spilt.ToString("F0") + ", gas " + plan.gasOut.ToString("F0") + ", liquid " + plan.wet.ToString("F0") + ")";
            // A fireball at least as large as the cloud takes all of it: this returns true with
            // only a log line.
            if (round >= ofBall) { Addon.Log(made + " taken by its fire: a fireball " + (2 * round).ToString("F0") + " m across, its ball " + (2 * ofBall).ToString("F0") + " m"); return true; }
            // The share of the cloud outside the fireball.
            float outside = 1f - round * round * round / (ofBall * ofBall * ofBall);
            coldJ *= outside; mist *= outside;
            Vector3d up = plan.up;
            // The cloud drifts with 80% of the blast's velocity, flattened onto the ground plane
            // when on the ground.
            Vector3 wind = 0.8f * (Vector3)plan.velocity;
            if (ground) wind = Vector3.ProjectOnPlane(wind, (Vector3)up);
            // On the ground the cloud is laid 0.2 m above the surface point; otherwise it is laid
            // at the blast.
            bool took = flight.Vapour(plan.body, ground ? plan.surfacePoint + up * 0.2 : plan.world, wind,
                reach, coldJ, mist, ground, coming, round);
            if (took) Addon.Log(made + " for the simulated air: " + (coldJ / 1e6f).ToString("F1") + " MJ taken from the air, " + (mist / 1000f).ToString("F1") + " kg of fine drops, " + reach.ToString("F1") + " m round" + (ground ? ", on the ground" : "") + (coming ? ", in the blast's window" : "") + (round > 0 ? "; outside its fireball, " + (2 * round).ToString("F0") + " m across, which takes " + (100 * (1 - outside)).ToString("F0") + "% of it" : ""));
            return took;
        }

        // The dust the puffs take a shade of: the ground's own colour.
        static void Tint(CelestialBody body, Vector3d world, bool paved) { SmokeFlight.HostDustTint = DustOf(Plan.Ground(body, world, paved)); }

        // The ground's colour, brightened to at most 97%; a warm near-white where
        // the ground is black.
        static Vector3 DustOf(Color ground)
        {
            // Each channel is divided by the brightest one, so only the hue counts, not how dark
            // the ground is.
            float top = Mathf.Max(ground.r, Mathf.Max(ground.g, ground.b));
            if (top <= 0.01f) return new Vector3(0.97f, 0.92f, 0.84f);
            // Example: ground (0.4, 0.3, 0.2) gives shares 1, 0.75 and 0.5, which become 0.97,
            // 0.897 and 0.825.
            return new Vector3(Brightened(ground.r / top), Brightened(ground.g / top), Brightened(ground.b / top));
        }
        /// <summary>
        /// A share from 0 to 1 maps to 0.679–0.97, so a missing channel keeps 70% of the brightest.
        /// </summary>
        static float Brightened(float share) { return 0.97f * (1f - 0.3f * (1f - Mathf.Clamp01(share))); }

        // The exhaust kind of a fuel, scaled by how much smoke it gives (rounded to
        // steps of 0.05), kept per fuel so it is not made again every step.
        static LanriTo.Exhaust Kind(int fuel, float much)
        {
            // Fuels outside 0–7 use slot 0. Fuels 0, 3 and 7 fall to Kerolox.
            if (fuel < 0 || fuel >= kinds.Length) fuel = 0;
            // The amount is held to 0–4 and rounded to 0.05, so 1.337 becomes 1.35, and small
            // changes still hit the cache.
            much = Mathf.Round(Mathf.Clamp(much, 0f, 4f) * 20f) / 20f;
            // Each slot caches one kind. A different amount for the same fuel builds a new kind
            // and replaces the old one.
            if (kinds[fuel] != null && kindMuch[fuel] == much) return kinds[fuel];
            LanriTo.Exhaust kind;
            switch (fuel)
            {
                case 1: kind = LanriTo.Exhaust.Solid; break;
                case 2:
                case 4: kind = LanriTo.Exhaust.Clean; break;
                case 5: kind = LanriTo.Exhaust.Methalox; break;
                case 6: kind = LanriTo.Exhaust.Storable; break;
                default: kind = LanriTo.Exhaust.Kerolox; break;
            }
            // At an amount of exactly 1, the base kind is kept without Times.
            kinds[fuel] = much == 1f ? kind : kind.Times(much);
            kindMuch[fuel] = much;
            return kinds[fuel];
        }

        // A live jet behind a nozzle, handed to the simulated air for this step.
        internal static bool Flowing(in Nozzle n)
        {
            if (!On) return false;
            try
            {
                var body = FlightGlobals.currentMainBody;
                // A place with no air, below 1 kPa, is not taken.
                if (body == null || !body.atmosphere || body.GetPressure(body.GetAltitude(n.rim)) < 1d) return false;
                Vector3 dir = (Vector3)n.along;
                // A zero direction cannot be normalized, so the jet is not taken.
                if (dir.sqrMagnitude < 1e-6f) return false;
                // Jets that have flown refresh the dust tint from the ground under the nozzle at
                // most every 2 s.
                if (n.flown && Time.time - tintAt > 2f) { tintAt = Time.time; Tint(body, n.rim, false); }
                // The jet is queued in flight.Said, with flow floored at 0 and exhaust speed at
                // 300. Step clears the queue while the setting is off.
                flight.Said.Add(new Jet
                {
                    Pos = n.rim, Dir = dir.normalized,
                    Mdot = Mathf.Max(0f, n.flow), Ve = Mathf.Max(n.speed, 300f),
                    Kind = Kind(n.fuel, n.smoke <= 0f && n.flow > 0f ? 0f : n.smoke),
                    Vel = (Vector3)n.going, Active = n.flown
                });
                return true;
            }
            catch (Exception ex) { Complain(ex); return false; }
        }

        // A missile's exhaust: laid where the simulated air's window holds the
        // nozzle; a launch may place the window at the pad first; otherwise, where
        // the settings ask for it, only its tail within 60 m of the window.
        internal static bool Missile(in Nozzle n, int id, bool launching)
        {
            // Turned away when ArmoryAir is off, the id is 0, or there is no flow.
            if (!On || Tune.ArmoryAir < 0.5f || id == 0 || n.flow <= 0) return false;
            try
            {
                var body = FlightGlobals.currentMainBody;
                if (body == null || !body.atmosphere || body.GetPressure(body.GetAltitude(n.rim)) < 1d) return false;
                Vector3 dir = (Vector3)n.along;
                if (dir.sqrMagnitude < 1e-6f) return false;
                bool tail = false, held = false;
                // There are three ways in. The window may already hold the nozzle. A launch may
                // move the window to the pad so that it now holds it (held). Or, with ArmoryTail
                // on and the nozzle within 60 m, only the tail is laid.
                if (!flight.Lays(n.rim, 0))
                {
                    if (!launching || flight.LaunchAt(body, n.rim) == null || !flight.Lays(n.rim, 0))
                    {
                        if (Tune.ArmoryTail < 0.5f || !flight.Lays(n.rim, 60f)) return false;
                        tail = true;
                    }
                    else held = true;  // a launch placed the window at the pad
                }
                flight.Said.Add(new Jet
                {
                    Pos = n.rim, Dir = dir.normalized,
                    Mdot = n.flow, Ve = Mathf.Max(n.speed, 300f),
                    Kind = Kind(n.fuel, n.smoke),
                    Vel = (Vector3)n.going, Active = false,
                    Id = id, Tail = tail
                });
                // True only for a full jet that the launch holds or that the window's Laid set
                // already lists. A tail is queued but reported as not taken.
                return !tail && (held || LanriTo.Window.Laid.Contains(id));
            }
            catch (Exception ex) { Complain(ex); return false; }
        }

        // A missile's exhaust trail fed to the tubes: its white smoke only.
        internal static bool Tube(in Nozzle n, int id, float nozzle)
        {
            if (!On || Tune.ArmoryTubes < 0.5f || id == 0 || n.flow <= 0) return false;
            var s = SmokeFlight.S;
            // The tubes need the simulation enabled, drawing, in one pass, and HostOn. These are
            // read outside the try.
            if (s == null || !s.Enabled || !s.Draw || !s.OnePass || !SmokeFlight.HostOn) return false;
            try
            {
                var body = FlightGlobals.currentMainBody;
                if (body == null || !body.atmosphere || body.GetPressure(body.GetAltitude(n.rim)) < 1d) return false;
                // Only the kind's white share is fed: flow 2 with White 0.5 feeds 1.
                var kind = Kind(n.fuel, n.smoke);
                // A kind with no white smoke feeds nothing.
                if (kind.White <= 0) return false;
                return flight.Tubes.Feed(id, body, n.rim, n.going, n.flow * kind.White, nozzle);
            }
            catch (Exception ex) { Complain(ex); return false; }
        }

        // A flare's white smoke fed to the tubes, where the settings let them.
        internal static bool FlareTube(Vector3d at, Vector3d going, int id, float white, float r0)
        {
            // Needs both the tube and flare settings on, a non-zero id and some white smoke.
            if (!On || Tune.ArmoryTubes < 0.5f || Tune.ArmoryFlares < 0.5f || id == 0 || white <= 0) return false;
            var s = SmokeFlight.S;
            if (s == null || !s.Enabled || !s.Draw || !s.OnePass || !SmokeFlight.HostOn) return false;
            try
            {
                var body = FlightGlobals.currentMainBody;
                if (body == null || !body.atmosphere || body.GetPressure(body.GetAltitude(at)) < 1d) return false;
                return flight.Tubes.FeedFlare(id, body, at, going, white, r0);
            }
            catch (Exception ex) { Complain(ex); return false; }
        }

        // A nuclear blast: its fireball and cloud, and a ground skirt where the
        // blast is low enough for one. Told whether it was taken up.
        internal static bool Nuke(Plan plan, Site.Nuclear n)
        {
            if (!On || plan == null || n == null || Tune.ArmoryNukes < 0.5f) return false;
            var s = SmokeFlight.S;
            // Nukes need the simulation drawing, but not in one pass as the tubes do.
            if (s == null || !s.Enabled || !s.Draw || !SmokeFlight.HostOn) return false;
            // Vacuum, space, underwater and airless cases are turned away before anything is
            // built.
            if (n.vacuum || n.space || plan.underwater || plan.body == null || !plan.body.atmosphere) return false;
            try
            {
                // The skirt's reach: 12 fireball radii, no further than the ground
                // reach and 2 km.
                float skirtR = n.skirt ? Mathf.Min(Mathf.Min(n.groundReach, 12f * n.Rmax), 2000f) : 0f;
                // Skirt example: Rmax 100 with groundReach 1500 gives min(1500, 1200, 2000) =
                // 1200, and no skirt gives 0. The two stop values are passed as their sum.
                return flight.Nuke(plan.body, plan.world, n.kt, n.Rmax, n.tlum, n.height, n.couple, n.dirt,
                    n.groundKnown, n.water, n.groundWorld, n.zStop + n.bStop, skirtR);
            }
            catch (Exception ex) { Complain(ex); return false; }
        }

        // A gas leaking from a tank, fed to the tubes at the tank's temperature (the
        // air's where none is given): told whether it was taken.
        internal static bool Leak(Vector3d at, Vector3d going, int id, float kgs, float r0, float tempK)
        {
            if (!On || Tune.ArmoryTubes < 0.5f || Tune.ArmoryLeaks < 0.5f || id == 0 || kgs <= 0) return false;
            var s = SmokeFlight.S;
            if (s == null || !s.Enabled || !s.Draw || !s.OnePass || !SmokeFlight.HostOn) return false;
            try
            {
                var body = FlightGlobals.currentMainBody;
                if (body == null || !body.atmosphere) return false;
                double alt = body.GetAltitude(at);
                double atm = body.GetPressure(alt);
                if (atm < 1d) return false;                       // not in air
                float gasT = tempK > 1 ? tempK : (float)body.GetTemperature(alt); // the tank's temperature: the gas's own heat
                // The pressure is passed in kPa, as read.
                return flight.Tubes.FeedLeak(id, body, at, going, kgs, r0, (float)atm, gasT);
            }
            catch (Exception ex) { Complain(ex); return false; }
        }

        // The smoke of a smoke screen: told whether it was taken.
        internal static bool Screen(Vector3d at, Vector3d going, int id, float since)
        {
            // Screens need only the screen setting and a non-zero id, not the tube conditions.
            if (!On || Tune.ArmoryScreens < 0.5f || id == 0) return false;
            try
            {
                var body = FlightGlobals.currentMainBody;
                if (body == null || !body.atmosphere || body.GetPressure(body.GetAltitude(at)) < 1d) return false;
                return flight.Screen(body, at, (Vector3)going, id, since);
            }
            catch (Exception ex) { Complain(ex); return false; }
        }

        // A burning fire: told back 0 where the simulated air does not take it, 1
        // where it burns in the window, 2 where its smoke is fed to the tubes.
        internal static int ArmoryFire(Vector3d at, Vector3d going, int id, float size, float grow)
        {
            // Returns 0 for a zero id, with HostFires off, or with the simulation off.
            if (!On || id == 0 || Tune.HostFires < 0.5f) return 0;
            try
            {
                var body = FlightGlobals.currentMainBody;
                if (body == null || !body.atmosphere || body.GetPressure(body.GetAltitude(at)) < 1d) return 0;
                // A fire the window already holds burns there, so this returns 1.
                if (flight.Lays(at, 0)) return 1;
                // The length of going, compared with ArmoryFireStill, decides whether the fire
                // counts as still or moving.
                float speed = (float)going.magnitude;
                var armoryS = SmokeFlight.S;
                // tubes needs the soot and tube settings on, and the simulation enabled, drawing
                // in one pass, with HostOn.
                bool tubes = Tune.ArmorySoot > 0.5f && Tune.ArmoryTubes > 0.5f && armoryS != null && armoryS.Enabled && armoryS.Draw
                    && armoryS.OnePass && SmokeFlight.HostOn;
                if (Tune.ArmoryFires > 0.5f && speed < Tune.ArmoryFireStill)
                {
                    // A fire standing still: its smoke column fed to the tubes where
                    // the settings ask for it, otherwise a fire in the window.
                    if (Tune.ArmoryFireColumn > 0.5f && tubes && !NoOxygen())
                    {
                        float column = Mathf.Max(size, 0.25f);
                        float k = Mathf.Clamp01(grow);
                        // With ArmoryFireRun above 0, growth reaches full at 0.35 and is then
                        // scaled by FireRun: grow 0.175 with FireRun 2 gives 1.
                        if (Tune.ArmoryFireRun > 0) k = Mathf.Clamp01(grow / 0.35f) * Tune.ArmoryFireRun;
                        // 0.1727876 is 0.055·π, the still end of the moving rate below, for a
                        // circle of this radius. Column 2 with k 1 gives 0.691, fed as soot 31.1
                        // and heat about 19350.
                        float columnMdot = 0.1727876f * column * column * k;
                        if (columnMdot > 1e-4f && flight.Tubes.FeedColumn(id, body, at, 45f * columnMdot, column, 28000f * columnMdot)) return 2;
                    }
                    // Otherwise the fire is placed in the window. This returns 1 only when FireAt
                    // gives one back and the window then holds the spot.
                    return flight.FireAt(body, at, size) != null && flight.Lays(at, 0) ? 1 : 0;
                }
                // A moving fire: its soot fed to the tubes.
                if (!tubes || NoOxygen()) return 0;
                float radius = Mathf.Max(size, 0.3f);
                float area = Mathf.PI * radius * radius;
                float g = Mathf.Clamp01(grow);
                // The rate rises from 0.055 to 0.35 per m² as speed reaches 30. Radius 1, speed 15
                // and grow 1 give 0.2025·π ≈ 0.64, fed as about 28.6 of soot.
                float mdot = Mathf.Lerp(0.055f, 0.35f, Mathf.Clamp01(speed / 30f)) * area * g;
                if (mdot <= 1e-4f) return 0;
                // The radius passed to the tubes is held to 0.3–3.
                return flight.Tubes.FeedSoot(id, body, at, going, 45f * mdot, Mathf.Clamp(radius, 0.3f, 3f)) ? 2 : 0;
            }
            catch (Exception ex) { Complain(ex); return 0; }
        }

        // A shell's hit: its puff, and whether it struck the ground right there.
        internal static bool Hit(Vector3d at, Vector3d normal, float caliber, bool dark)
        {
            if (!On || Tune.ArmoryHits < 0.5f || caliber <= 0) return false;
            var s = SmokeFlight.S;
            if (s == null || !s.Enabled || !SmokeFlight.HostOn) return false;
            try
            {
                var body = FlightGlobals.currentMainBody;
                if (body == null || !body.atmosphere || body.GetPressure(body.GetAltitude(at)) < 1d) return false;
                bool grounded = false;
                if (Tune.HitGround > 0.5f)
                {
                    // The direction is the hit normal, or outward from the body's centre when no
                    // normal is given. The 0.6 m ray runs from 0.3 m out to 0.3 m in, so only
                    // ground right at the hit counts.
                    var down = normal.sqrMagnitude > 1e-6 ? ((Vector3)normal).normalized : (Vector3)(at - body.position).normalized;
                    grounded = Physics.Raycast((Vector3)at + 0.3f * down, -down, 0.6f, 32768, QueryTriggerInteraction.Ignore);
                }
                // The tubes are allowed only when the simulation draws in one pass with the tube
                // setting on.
                return flight.Hit(body, at, (Vector3)normal, caliber, dark, grounded,
                    s.Draw && s.OnePass && Tune.ArmoryTubes > 0.5f);
            }
            catch (Exception ex) { Complain(ex); return false; }
        }

        // A gun's firing: its muzzle smoke and bursts, at the air's pressure there.
        internal static bool Gun(Vector3d muzzle, Vector3d dir, Vector3d going, float rpm, float shots,
            float charge, int id)
        {
            if (!On || Tune.ArmoryGuns < 0.5f || shots <= 0 || charge <= 0) return false;
            var s = SmokeFlight.S;
            if (s == null || !s.Enabled || !SmokeFlight.HostOn) return false;
            try
            {
                var body = FlightGlobals.currentMainBody;
                if (body == null || !body.atmosphere) return false;
                double atm = body.GetPressure(body.GetAltitude(muzzle));
                // Pressure is read in kPa, and below 1 is turned away. It is passed on multiplied
                // by 1000, in Pa.
                if (atm < 1d) return false;
                return flight.Gun(body, muzzle, (Vector3)dir, (Vector3)going, rpm, shots, charge,
                    (float)(atm * 1000d), id, s.Draw && s.OnePass && Tune.ArmoryTubes > 0.5f);
            }
            catch (Exception ex) { Complain(ex); return false; }
        }

        // Whether an extinguisher is spraying, so that flames put out give off steam.
        internal static bool Deluge { set { SmokeFlight.HostDeluge = value; } }

        // The thickness of a putting out's steam, 0 to 3.
        internal static float Steam
        {
            set { SmokeFlight.HostSteam = Mathf.Clamp(value, 0f, 3f); }
        }

        // How long the smoke hangs, 0.3 to 3.
        internal static float Hangs
        {
            set { SmokeFlight.HostHangs = Mathf.Clamp(value, 0.3f, 3f); }
        }

        // A flame was just lit outside the simulated air.
        internal static void Flamed() { SmokeFlight.HostFlamesAt = Time.time; }

        static void Puff(Vector3d world, Vector3 going, float radius, float soot, float white, float dust, float heat, float fire = 0f, int id = 0)
        {
            var body = FlightGlobals.currentMainBody;
            // Without a body no puff is queued. At most 400 are queued, and further ones are
            // dropped without notice.
            if (body == null || flight.Puffs.Count >= 400) return;
            flight.Puffs.Add(new LanriTo.Puff { Body = body, World = world, Vel = going,
                R = radius, Soot = soot, White = white, Dust = dust, Heat = heat, Fire = fire, Id = id });
        }

        // One piece of trail this step, as the scattering gave it. Returns whether it
        // was taken up.
        internal static bool Trail(in Trail t)
        {
            if (!On) return false;
            try
            {
                // A trail outside what the simulation holds is not taken.
                if (!flight.Holds(t.at)) return false;
                // area uses the raw size while radius is floored at 0.3, so a small trail gives a
                // small rate but a 0.3 m puff.
                float area = Mathf.PI * t.size * t.size;
                float radius = Mathf.Max(t.size, 0.3f);
                // The branch order is: burning with no oxygen, unless tint 1, gives soot; burning
                // gives white or soot with its fire; otherwise, by shade, dark gives soot, light
                // and cool gives white, and anything else gives dust.
                if (t.fire > 0.01f && t.tint != 1 && NoOxygen())
                {
                    // Burning with no oxygen to burn in: soot, no fire.
                    Puff(t.at, (Vector3)t.going, radius, 6f * Mathf.Max(t.smoke, 0.5f) * area, 0f, 0f,
                        50000f * Mathf.Max(t.smoke, 0.5f) * area);
                }
                else if (t.fire > 0.01f)
                {
                    // Example: size 1, fire 1 and smoke 0.2 give 0.35·π·0.5 ≈ 0.55; a sooting burn
                    // then gives soot 24.7 and heat 1.54e7.
                    float mdot = 0.35f * area * t.fire * Mathf.Max(t.smoke, 0.5f);
                    if (t.tint == 1)
                    {
                        // A clean burn: white smoke and its fire.
                        Puff(t.at, (Vector3)t.going, radius, 0f, 300f * mdot, 0f, 3.8e6f * mdot, t.fire, t.id);
                    }
                    else
                    {
                        // A sooting burn: soot and its fire.
                        Puff(t.at, (Vector3)t.going, radius, 45f * mdot, 0f, 0f, 2.8e7f * mdot, t.fire, t.id);
                    }
                }
                else if (t.shade < 0.2f)
                {
                    // Dark smoke: soot.
                    Puff(t.at, (Vector3)t.going, radius, 6f * t.smoke * area, 0f, 0f, 50000f * t.smoke * area);
                }
                else if (t.shade >= 0.6f && t.warm < 0.15f)
                {
                    // Light, cool smoke: white.
                    Puff(t.at, (Vector3)t.going, radius, 0f, 60f * t.smoke * area, 0f, 0f);
                }
                else
                {
                    // Anything else: dust.
                    Puff(t.at, (Vector3)t.going, radius, 0f, 0f, 120f * t.smoke * area, 0f);
                }
                // True for every branch, even when Puff dropped the puff at the 400 cap.
                return true;
            }
            catch (Exception ex) { Complain(ex); return false; }
        }

        // A live engine's exhaust for this step. Returns whether it was taken up -
        // where it was not, the scattering keeps the engine.
        internal static bool HostFire(in Exhaust e)
        {
            if (!On || Tune.HostFires < 0.5f) return false;
            // Only kinds 2, 3 and 4 are taken, and only kind 2 can be lit.
            if (e.kind != 2 && e.kind != 3 && e.kind != 4) return false;
            try
            {
                if (e.amount <= 0.001f && e.fire <= 0.01f) return false;
                if (!flight.Holds(e.rim)) return false;
                float radius = Mathf.Max(e.nozzle, 0.3f);
                float area = Mathf.PI * radius * radius;
                // The running share is clamped to 0–1. Being lit needs it above 0.02 and fire
                // above 0.01.
                float running = Mathf.Clamp01(e.running);
                float mdot = Mathf.Max(e.amount, 0f);
                Vector3 dir = (Vector3)e.going;
                bool lit = e.kind == 2 && e.fire > 0.01f && running > 0.02f;
                if (lit && e.tint != 1 && NoOxygen())
                {
                    // No oxygen to burn in: soot, no fire.
                    Puff(e.rim, dir, radius, 6f * Mathf.Max(mdot, 0.5f) * area, 0f, 0f,
                        50000f * Mathf.Max(mdot, 0.5f) * area, 0f, e.id);
                    // An exhaust turned to soot is reported as unlit.
                    lit = false;
                }
                else if (lit)
                {
                    // The lit rate comes from the length of going (full at 30) and the running
                    // share, not from amount: going 15 long, radius 1 and running 1 give about
                    // 0.64.
                    float litMdot = Mathf.Lerp(0.055f, 0.35f, Mathf.Clamp01(dir.magnitude / 30f)) * area * running;
                    if (e.tint == 1)
                    {
                        // A clean burn: white smoke and its fire.
                        Puff(e.rim, dir, radius, 0f, 300f * litMdot, 0f, 3.8e6f * litMdot, Mathf.Clamp01(e.fire),
                            e.id);
                    }
                    else
                    {
                        Puff(e.rim, dir, radius, 45f * litMdot, 0f, 0f, 2.8e7f * litMdot,
                            Mathf.Clamp01(e.fire), e.id);
                    }
                }
                else if (e.kind == 4 || (e.shade >= 0.6f && e.warm < 0.15f))
                {
                    // Light, cool exhaust: white.
                    Puff(e.rim, dir, radius, 0f, 60f * mdot * area, 0f, 0f);
                }
                else if (e.kind == 2 || e.shade < 0.2f)
                {
                    // Soot
                    Puff(e.rim, dir, radius, 6f * mdot * area, 0f, 0f, 50000f * mdot * area);
                }
                else
                {
                    // Anything else: dust.
                    Puff(e.rim, dir, radius, 0f, 0f, 120f * mdot * area, 0f);
                }
                // Tells the source the exhaust was taken, and whether it burns.
                Sources.Taken(e.id, true, lit);
                return true;
            }
            catch (Exception ex) { Complain(ex); return false; }
        }

        // Whether fuel cannot burn on this body: its atmosphere holds no oxygen.
        static bool NoOxygen()
        {
            var body = FlightGlobals.currentMainBody;
            // Counts only with BrandOxy on, and only for a body whose atmosphere lacks oxygen. A
            // body without an atmosphere returns false here.
            return Tune.BrandOxy > 0.5f && body != null && body.atmosphere && !body.atmosphereContainsOxygen;
        }

        // A burning piece's fire for this step, scaled by its thickness and strength:
        // white with a clean burn, soot otherwise, and soot alone where there is no
        // oxygen to burn in.
        internal static void Burning(Vector3d world, Vector3 going, float thick, bool white, float strength, int id = 0)
        {
            if (!On) return;
            try
            {
                // The rate goes with the square of thickness: thick 0.35 and strength 1 give 0.12,
                // and thick 0.7 gives 0.48.
                float f = 0.12f * (thick / 0.35f) * (thick / 0.35f) * strength;
                if (!white && NoOxygen())
                {
                    // Only a sooting burn checks for oxygen, so white burns are never turned to
                    // soot. With no oxygen the puff carries soot and heat but no fire.
                    Puff(world, going, Mathf.Max(thick, 0.3f), 5f * f, 0f, 0f, 2e6f * f, 0f, id);
                }
                else if (white)
                {
                    // The fire passed with the puff is the strength itself.
                    Puff(world, going, Mathf.Max(thick, 0.3f), 0f, 300f * f, 0f, 3.8e6f * f, strength, id);
                }
                else
                {
                    Puff(world, going, Mathf.Max(thick, 0.3f), 45f * f, 0f, 0f, 2.8e7f * f, strength, id);
                }
            }
            catch (Exception ex) { Complain(ex); }
        }
    }
}
