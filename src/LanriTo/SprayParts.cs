/*
 * Simulates the water thrown by one underwater blast as GPU particles held in two copies of three
 * float textures (position, velocity, state), with `cur` marking the copy that holds the live
 * state. `Make` runs `Throw`, which turns charge mass, depth and the body's gravity and air into
 * bubble, vent and spall figures and packs them into the flight kernel's vectors. On each frame,
 * `Step` picks the air windows in the blast's frame and body, finest first, and frees the atlases
 * of windows that have dropped out. A window's own step goes through `BeforeStep`, which lays the
 * spray into that window and flies the parcels on the finest window's step; if no window flies
 * them for long enough, `Step` lays and flies them itself. `Check` and `Dump` read the live copy
 * back for logs or a file, and `Release` frees every texture, atlas and kernel the spray holds.
 */
namespace LanriTo
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Text;
    using UnityEngine;

    /// <summary>One blast's water spray at sea: the spall the shock throws off the surface and
    /// the vent's jets, as particles in ping-pong float textures (position, velocity, state),
    /// flown by the flight kernel and splatted into the air windows that cover them.</summary>
    public sealed class SprayParts
    {
        /// <summary>
        /// Width of each particle texture; the parcel count is PerRow * Rows, and parcel i owns the
        /// four floats at 4*i in each read-back texture.
        /// </summary>
        public const int PerRow = 512;
        private const float RhoW = 1025f;     // kg/m^3, sea water
        private const float SoundW = 1500f;   // m/s, sound in water
        private const float Mu = 1.8e-05f;    // Pa s, air viscosity
        private const float Sigma = 0.072f;   // N/m, water surface tension

        public readonly Spout Spout;
        public readonly int Rows;
        private readonly Window frame;
        /// <summary>
        /// Which copy of P, V and S holds the current state; `FlyStep` reads it, writes the other
        /// copy, then flips it.
        /// </summary>
        private int cur;
        private Kernel fly;
        private Kernel splat;
        private Kernel smooth;
        /// <summary>
        /// A 1x1x1 placeholder atlas bound in place of absent windows, so every window slot in the
        /// flight kernel has a texture.
        /// </summary>
        private Atlas none;
        public float Age;
        /// <summary>
        /// Time flown in the last `Fly`, reset at its start and summed over its substeps; `Lay`
        /// runs before `Fly` and passes 1/shedOver to the splat, so a lay is scaled by the previous
        /// flight's length, or by 0 before the first flight.
        /// </summary>
        private float shedOver;
        /// <summary>
        /// Time since the last `Fly`; `Step` flies the parcels itself once this passes the wait.
        /// </summary>
        private float sinceFly;
        /// <summary>
        /// The window with the smallest cell size H; only its `BeforeStep` flies the parcels, so
        /// they fly once per finest step.
        /// </summary>
        private Window finest;
        /// <summary>
        /// Once set, by age or by `Release`, `Step` and `BeforeStep` return at once.
        /// </summary>
        public bool Done;
        public string Said;
        /// <summary>
        /// The blast point in the home frame's coordinates.
        /// </summary>
        private Vector3 from;
        /// <summary>
        /// Unit up direction in window coordinates, taken from the spout's p axis.
        /// </summary>
        private Vector3 up;
        /// <summary>
        /// The blast point's component along up; `Check` measures heights from it.
        /// </summary>
        private float seaH;
        private float g;
        private float rhoA;
        private float seed;
        /// <summary>
        /// Counts blasts thrown across all sprays, so blasts at the same place and time still get
        /// different seeds.
        /// </summary>
        private static int thrown;
        /// <summary>
        /// Packed kernel inputs, built once in `Throw` and bound each flight step as the matching
        /// uPart* vector.
        /// </summary>
        private Vector4 spall;
        private Vector4 vent;
        private Vector4 plume;
        private Vector4 jets;
        private Vector4 drop;
        private Vector4 brk;
        private Vector4 splash;
        private Vector4 mass;
        private Vector4 bubble;
        private Vector4 shield;
        public float W;
        public float Depth;
        public float DepthThrow;
        public float Bubble;
        public float Period;
        public float VentSpeed;
        public float VentWide;
        public float VentAt;
        public float VentFor;
        public float SpallReach;
        public float SpallTop;
        public float VentWater;
        public float SpallWater;
        public float VentShare;
        public float Sheet;
        /// <summary>
        /// Index into `CheckAt` of the next age at which `Check` logs.
        /// </summary>
        private int checkNext;
        /// <summary>
        /// Staging texture shared by all sprays for read-backs, rebuilt only when the size asked
        /// for changes.
        /// </summary>
        private static Texture2D readTex;
        private readonly RenderTexture[] P = new RenderTexture[2];
        private readonly RenderTexture[] V = new RenderTexture[2];
        private readonly RenderTexture[] S = new RenderTexture[2];
        private readonly List<Kernel> mine = new List<Kernel>();
        /// <summary>
        /// Per window, the point-filtered pair splatted into when smoothing is on; the smooth
        /// kernel turns it into the window's own SprayD0/SprayD1.
        /// </summary>
        private readonly Dictionary<Window, Atlas[]> raw = new Dictionary<Window, Atlas[]>();
        private readonly List<Window> wins = new List<Window>();
        private readonly List<Window> gone = new List<Window>();
        /// <summary>
        /// Windows whose SprayD0/SprayD1 this spray has filled; `Release` frees those atlases and
        /// turns SprayOn off.
        /// </summary>
        private readonly HashSet<Window> laid = new HashSet<Window>();
        /// <summary>
        /// True until the first substep of each `Fly` has run, which the kernel sees as uPartDim.z.
        /// </summary>
        private bool fresh = true;
        /// <summary>
        /// The dt of each window's last lay, which `Check` uses to turn laid amounts into rates.
        /// </summary>
        private readonly Dictionary<Window, float> laidFor = new Dictionary<Window, float>();

        private SprayParts(Spout s, Window home, int rows)
        {
            Spout = s;
            frame = home;
            // Rows must be set before the loop, since `Flat` sizes the textures by it.
            Rows = rows;
            for (int half = 0; half < 2; half++)
            {
                P[half] = Flat();
                V[half] = Flat();
                S[half] = Flat();
            }
            Kernels kernels = SmokeFlight.Kernels;
            fly = kernels.Get("sprayparts");
            // Each kernel taken is recorded in `mine` so `Release` can give all of them back.
            mine.Add(fly);
            splat = kernels.Get("spraysplat");
            mine.Add(splat);
            smooth = kernels.Get("spraysmooth");
            mine.Add(smooth);
            none = new Atlas(1, 1, 1, RenderTextureFormat.ARGBFloat, FilterMode.Bilinear, 0, 0);
        }

        /// <summary>A cleared PerRow x Rows float texture for one half of the particle record.</summary>
        private RenderTexture Flat()
        {
            var tex = new RenderTexture(PerRow, Rows, 0, RenderTextureFormat.ARGBFloat, RenderTextureReadWrite.Linear);
            tex.filterMode = FilterMode.Point;
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.useMipMap = false;
            tex.autoGenerateMips = false;
            tex.Create();
            // Saves and restores the active target so that clearing the new texture leaves other
            // rendering's target unchanged.
            RenderTexture was = RenderTexture.active;
            RenderTexture.active = tex;
            GL.Clear(false, true, Color.clear);
            RenderTexture.active = was;
            return tex;
        }

        /// <summary>The spray of a blast at sea, or null when there is nothing to throw.</summary>
        public static SprayParts Make(Spout s, Window home)
        {
            // Spray needs a body with an atmosphere, a live home window and loaded kernels;
            // otherwise nothing is built.
            if (s == null || home == null || home.Sim == null || s.Body == null || !s.Body.atmosphere || SmokeFlight.Kernels == null)
                return null;
            SprayParts parts = null;
            try
            {
                // Rows is clamped to 1..1024, so there are 512 to 524288 parcels.
                parts = new SprayParts(s, home, Mathf.Clamp(Mathf.RoundToInt(Tune.SeaPartsRows), 1, 1024));
                // If `Throw` finds nothing to throw, the textures and kernels already taken are
                // released before null is returned.
                if (parts.Throw())
                    return parts;
                parts.Release();
                Debug.Log("[LanriTo] a blast at sea's drops: nothing thrown (" + s.Tnt.ToString("F0") + " kg TNT " + s.Depth.ToString("F1") + " m down)");
            }
            catch (Exception e)
            {
                Debug.LogError("[LanriTo] a blast at sea's drops: " + e);
                // If the constructor itself threw, parts is still null and there is nothing to
                // release.
                if (parts != null)
                    parts.Release();
            }
            return null;
        }

        /// <summary>Works out the bubble, the vent and the spall, and fills the kernel's inputs.</summary>
        private bool Throw()
        {
            CelestialBody body = Spout.Body;
            // Surface gravity in m/s², floored at 0.5.
            g = Mathf.Max((float)(body.GeeASL * 9.81), 0.5f);
            double alt = Math.Max(Spout.Alt, 0d);
            double pressure = body.GetPressure(alt);
            double temperature = Math.Max(body.GetTemperature(alt), 60d);
            // `GetPressure` gives kPa; this converts it to Pa, floored at 1.
            float airP = (float)Math.Max(pressure * 1000d, 1d);
            rhoA = (float)Math.Max(body.GetDensity(pressure, temperature), 0.001);
            W = Mathf.Max(Spout.Tnt, 0.01f);
            float w3 = Mathf.Pow(W, 0.33333334f);
            Depth = Mathf.Max(Spout.Depth, 0f);
            // Absolute pressure at the charge in Pa: air pressure plus the water column. Example:
            // 10 m down under 101325 Pa air with g 9.81 gives 101325 + 1025*9.81*10 = 201877.5.
            float pDepth = airP + RhoW * g * Depth;
            float head = pDepth / 10055.25f;
            // Continuing the example: head = 201877.5 / 10055.25 ≈ 20.08; with W = 1000 kg (w3 =
            // 10), Bubble = 3.38 * (1000/20.08)^(1/3) ≈ 12.4 m and Period = 2.11*10 / 20.08^(5/6)
            // ≈ 1.73 s.
            Bubble = 3.38f * Mathf.Pow(W / head, 0.33333334f);
            Period = 2.11f * w3 / Mathf.Pow(head, 0.8333333f);
            // The throw depth is floored at a quarter of the bubble or 0.1*w3. That floor keeps dT
            // above zero, so the slant in spallSpeed never reaches zero even for a charge at the
            // surface.
            DepthThrow = Mathf.Max(Depth, Mathf.Max(0.25f * Bubble, 0.1f * w3));

            // the surface speed the shock gives the water at a distance h from above the charge
            float least = Mathf.Max(Tune.SeaPartsSpallLeast, 0.1f);
            float dT = DepthThrow;
            // The peak shock pressure (capped at 2e8 Pa) doubled over the water's impedance, times
            // the cosine of the slant angle. Example: w3 = 10, dT = 10, h = 0 gives 2*5.24e7 /
            // (1025*1500) ≈ 68.2 m/s.
            Func<float, float> spallSpeed = h =>
            {
                float slant = Mathf.Sqrt(h * h + dT * dT);
                float peak = Mathf.Min(5.24e+07f * Mathf.Pow(w3 / slant, 1.13f), 2e+08f);
                return 2f * peak / (RhoW * SoundW) * dT / slant;
            };

            SpallReach = 0f;
            // The speed falls as h grows, so the reach is found by bisection. hi doubles until the
            // speed drops to the floor, or until hi reaches 100000. Then 40 halvings leave lo as
            // the largest tested distance that is still above the floor.
            if (spallSpeed(0f) > least)
            {
                float lo = 0f;
                float hi = 1f;
                while (spallSpeed(hi) > least && hi < 100000f)
                    hi *= 2f;
                for (int i = 0; i < 40; i++)
                {
                    float mid = 0.5f * (lo + hi);
                    if (spallSpeed(mid) > least) lo = mid;
                    else hi = mid;
                }
                SpallReach = lo;
            }

            float spallShare = Mathf.Clamp01(Tune.SeaPartsSpallShare);
            float spallScale = Mathf.Max(Tune.SeaPartsSpallSpeed, 0f);
            SpallWater = 0f;
            // Integrates the spall's water over 64 rings at midpoint radii. Each ring's area
            // 2πr·dr is multiplied by water density, by the spall share, and by a layer depth of
            // SoundW*decay*cos capped at half the throw depth.
            for (int i = 0; i < 64; i++)
            {
                float r = (i + 0.5f) / 64f * SpallReach;
                float slant = Mathf.Sqrt(r * r + dT * dT);
                float cos = dT / slant;
                float decay = 9.25e-05f * w3 * Mathf.Pow(w3 / slant, -0.22f);
                SpallWater += spallShare * RhoW * Mathf.Min(SoundW * decay * cos, 0.5f * dT) * 2f * Mathf.PI * r * SpallReach / 64f;
            }
            float spallTopSpeed = spallScale * spallSpeed(0f);
            // The no-air ballistic height v²/2g of the fastest spall, at the point above the
            // charge.
            SpallTop = spallTopSpeed * spallTopSpeed / (2f * g);

            // Only a charge deep enough inside its own bubble's reach vents. In the example, 10 <
            // 0.95*12.4, so it vents.
            bool vents = DepthThrow < 0.95f * Bubble;
            VentWide = VentSpeed = VentAt = VentFor = VentWater = VentShare = 0f;
            if (vents)
            {
                // The bubble's chord at the throw depth. Example: sqrt(12.4² - 10²) ≈ 7.33 m
                // before the tuning factor.
                VentWide = Mathf.Sqrt(Bubble * Bubble - DepthThrow * DepthThrow) * Mathf.Max(Tune.SeaPartsVentWide, 0f);
                // Example: sqrt(2/3 * 201877.5/1025 * (1.24³ - 1)) ≈ 10.9 m/s. The vent speed is
                // then twice this, capped by SeaPartsVentMost.
                float wallSpeed = Mathf.Sqrt(0.6666667f * pDepth / RhoW * (Mathf.Pow(Bubble / DepthThrow, 3f) - 1f));
                VentSpeed = Mathf.Min(2f * wallSpeed, Mathf.Max(Tune.SeaPartsVentMost, 1f)) * Mathf.Max(Tune.SeaPartsVentSpeed, 0f);
                // Example: VentAt = 0.5*1.73*(10/12.4)^2.5 ≈ 0.50 s, and VentFor = 0.865 - 0.50 ≈
                // 0.36 s, never under 0.05 s.
                VentAt = 0.5f * Period * Mathf.Pow(DepthThrow / Bubble, 2.5f);
                VentFor = Mathf.Max(0.5f * Period - VentAt, 0.05f);
                VentWater = 3220.1326f * VentWide * VentWide * DepthThrow * Mathf.Max(Tune.SeaPartsMass, 0f);
                // Without spall, every parcel goes to the vent.
                VentShare = SpallReach > 0f ? Mathf.Clamp01(Tune.SeaPartsShare) : 1f;
                // The negated tests also catch NaN. A vent with no water or too little speed gets
                // no parcels and no speed.
                if (!(VentWater > 0f) || !(VentSpeed > 0.5f))
                {
                    VentShare = 0f;
                    VentSpeed = 0f;
                }
            }
            // Nothing is thrown when there is neither a vent speed nor spall with both reach and
            // water; `Make` then releases the spray.
            if (!(VentSpeed > 0f) && (!(SpallReach > 0f) || !(SpallWater > 0f)))
                return false;

            int parcels = PerRow * Rows;
            int ventParcels = Mathf.FloorToInt(parcels * VentShare);
            from = frame.ToFrame(Spout.World);
            Vector3d r0, p, q;
            // Of the spout's three axes, only p is used, as up.
            Spout.Axes(out r0, out p, out q);
            up = frame.DirToWin((Vector3)p).normalized;
            seaH = Vector3.Dot(from, up);
            float testSeed = VolumetricExplosions.Settings.TestSeed;
            thrown++;
            // A positive TestSeed gives a repeatable seed. Otherwise position, universal time and
            // the throw count are mixed, and either way the seed falls in [0, 613).
            seed = testSeed > 0f
                ? testSeed * 7919f % 613f
                : (float)(Math.Abs(Spout.Lat * 7919d + Spout.Lon * 104729d + Planetarium.GetUniversalTime() * 7.31 + thrown * 97d) % 613d);

            spall = new Vector4(w3, SpallReach, spallScale, least);
            vent = new Vector4(VentSpeed, VentWide, VentAt, VentFor);
            bubble = new Vector4(Bubble, 0.6666667f * pDepth / RhoW, Mathf.Max(Tune.SeaPartsVentSpeed, 0f), Mathf.Max(Tune.SeaPartsLean, 0f));
            plume = new Vector4(Mathf.Max(Tune.SeaPartsCos, 0f), Mathf.Max(Tune.SeaPartsScatter, 0f), Mathf.Clamp01(Tune.SeaPartsLate), Mathf.Clamp01(Tune.SeaPartsGaps));
            jets = new Vector4(Mathf.Max(Tune.SeaPartsJetFreq, 0.5f), Mathf.Clamp01(Tune.SeaPartsJetLeast), Mathf.Clamp(Tune.SeaPartsJetWide, 0.2f, 1.5f), VentShare);
            // A positive SeaPartsSheet makes the vent's sheet thickness scale with the throw
            // depth; otherwise it is SeaPartsVentDrop. Either way it is floored at 1e-5.
            Sheet = Mathf.Max(Tune.SeaPartsSheet > 0f ? Tune.SeaPartsSheet * DepthThrow : Tune.SeaPartsVentDrop, 1e-05f);
            drop = new Vector4(Mathf.Max(Tune.SeaPartsSpallDrop, 1e-05f), Sheet, Mathf.Max(Tune.SeaPartsDropSpread, 0f), Mathf.Max(Tune.SeaPartsDropMost, 0.0001f));
            shield = new Vector4(Tune.SeaPartsShield > 0.5f ? 1f : 0f, Mathf.Clamp(Mathf.Round(Tune.SeaPartsShieldSteps), 1f, 16f), Tune.SeaPartsBirth > 0.5f ? 1f : 0f, 0f);
            brk = new Vector4(Mathf.Max(Tune.SeaPartsWeber, 1f), Mathf.Max(Tune.SeaPartsBreakTime, 0.1f), Mathf.Clamp01(Tune.SeaPartsShed), Mathf.Max(Tune.SeaPartsMist, 1e-07f));
            splash = new Vector4(Mathf.Clamp01(Tune.SeaPartsSplash), Mathf.Max(Tune.SeaPartsSplashFrom, 0f), Mu, Sigma);
            // mass.y is each vent parcel's share of the vent water, and 0 when there are no vent
            // parcels, so there is no division by zero.
            mass = new Vector4(spallShare, ventParcels > 0 ? VentWater / ventParcels : 0f, SoundW, RhoW);

            string ventSaid = VentSpeed > 0f
                ? "it vents " + VentWide.ToString("F1") + " m round at " + VentAt.ToString("F2") + " s for " + VentFor.ToString("F2")
                  + " s, its water thrown up to " + VentSpeed.ToString("F0") + " m/s (" + (VentSpeed * VentSpeed / (2f * g)).ToString("F0")
                  + " m without the air), " + (VentWater / 1000f).ToString("F0") + " t in sheets " + (Sheet * 1000f).ToString("F0") + " mm thick"
                : "it does not vent";
            Said = W.ToString("F0") + " kg TNT " + Depth.ToString("F1") + " m down (thrown as from " + DepthThrow.ToString("F1")
                + " m): its bubble " + Bubble.ToString("F1") + " m round at most, " + Period.ToString("F2") + " s; " + ventSaid
                + "; its spall out to " + SpallReach.ToString("F0") + " m, up to " + spallTopSpeed.ToString("F0") + " m/s ("
                + SpallTop.ToString("F0") + " m), " + (SpallWater / 1000f).ToString("F1") + " t of spray; " + parcels
                + " parcels, " + ventParcels + " the vent's, its jets' chance from " + seed.ToString("F1")
                + (testSeed > 0f ? " (TestSeed)" : "")
                + (Tune.SeaPartsShield > 0.5f ? ", its spray shielding its own drops" : "")
                + (Tune.SeaPartsBirth > 0.5f ? ", each thrown as the bubble's wall reaches it" : "");
            return true;
        }

        /// <summary>Picks the windows the spray lays into (finest first), drops the atlases of
        /// windows gone, and flies the parcels when no window step has done it for a while.</summary>
        public void Step(float dt, List<Window> all)
        {
            if (Done)
                return;
            wins.Clear();
            foreach (Window w in all)
            {
                // A window is used only if it has a sim, is not retiring, and shares the spray's
                // body and frame.
                if (w != null && w.Sim != null && w.Retire < 0f && w.Body == Spout.Body && w.SameFrame(frame))
                    wins.Add(w);
            }
            // Ascending cell size puts the finest window first; `FlyStep` samples only the first
            // three.
            wins.Sort((a, b) => a.Sim.H.CompareTo(b.Sim.H));

            // Gone windows are collected first because removing from `raw` while enumerating it
            // would throw.
            gone.Clear();
            foreach (KeyValuePair<Window, Atlas[]> entry in raw)
            {
                if (!wins.Contains(entry.Key))
                    gone.Add(entry.Key);
            }
            foreach (Window w in gone)
            {
                foreach (Atlas atlas in raw[w])
                    atlas.Release();
                raw.Remove(w);
                laidFor.Remove(w);
            }

            finest = wins.Count > 0 ? wins[0] : null;
            foreach (Window w in wins)
            {
                // Every window laid into whose atlases still exist is kept flagged as holding
                // spray.
                if (laid.Contains(w) && w.Sim.SprayD0 != null)
                    w.Sim.SprayOn = true;
            }

            sinceFly += dt;
            // Fallback when no finest-window step has flown the parcels for SeaPartsWait (at least
            // 0.05 s). It lays into every window and flies once, with the step capped at 0.1 s.
            if (sinceFly > Mathf.Max(Tune.SeaPartsWait, 0.05f))
            {
                float step = Mathf.Min(sinceFly, 0.1f);
                foreach (Window w in wins)
                    Lay(w, step);
                Fly(step);
            }

            // The while loop skips every threshold already passed, so a long frame logs once. The
            // huge last entry in `CheckAt` ends the scan.
            if (Tune.SeaPartsCheck > 0.5f && Age >= CheckAt[checkNext])
            {
                while (Age >= CheckAt[checkNext])
                    checkNext++;
                Check();
            }
            if (Age > Mathf.Max(Tune.SeaPartsLife, 1f))
                Done = true;
        }

        /// <summary>Before a window steps: lays the spray into it, and flies the parcels on the
        /// finest window's step.</summary>
        public void BeforeStep(Window w, float took)
        {
            // Only windows picked in the last `Step` are served, and only for a positive, non-NaN
            // step.
            if (Done || w == null || !(took > 0f) || !wins.Contains(w))
                return;
            Lay(w, took);
            if (w == finest)
                Fly(took);
        }

        private void Fly(float dt)
        {
            // These are reset so that shedOver ends up equal to this call's dt for the next `Lay`,
            // and so that only the first substep is flagged fresh.
            shedOver = 0f;
            fresh = true;
            // Number of substeps: ceil(dt/step), clamped to 1..8. The -0.001 stops an exact
            // multiple rounding up to an extra step. Example: dt 0.1 with step 0.02 gives 5
            // substeps of 0.02.
            int steps = Mathf.Clamp(Mathf.CeilToInt(dt / Mathf.Max(Tune.SeaPartsStep, 0.002f) - 0.001f), 1, 8);
            float h = dt / steps;
            for (int i = 0; i < steps; i++)
                FlyStep(h, dt);
            sinceFly = 0f;
        }

        /// <summary>Splats the parcels into a window's spray atlases, smoothing them if asked.</summary>
        private void Lay(Window w, float dt)
        {
            FluidSim sim = w.Sim;
            // The window's spray atlases are made on first use, sized to its grid and
            // bilinear-filtered.
            if (sim.SprayD0 == null || sim.SprayD0.Tex == null)
            {
                sim.SprayD0 = new Atlas(sim.Nx, sim.Ny, sim.Nz, RenderTextureFormat.ARGBFloat, FilterMode.Bilinear, 0, 0);
                sim.SprayD1 = new Atlas(sim.Nx, sim.Ny, sim.Nz, RenderTextureFormat.ARGBFloat, FilterMode.Bilinear, 0, 0);
            }
            bool smoothed = Tune.SeaPartsSmooth > 0.5f;
            Atlas d0 = sim.SprayD0;
            Atlas d1 = sim.SprayD1;
            // When smoothing, the splat goes into this spray's own point-filtered pair, and the
            // smooth kernel then writes the window's atlases from it.
            if (smoothed)
            {
                Atlas[] rawPair;
                if (!raw.TryGetValue(w, out rawPair) || rawPair[0].Tex == null)
                {
                    rawPair = new[]
                    {
                        new Atlas(sim.Nx, sim.Ny, sim.Nz, RenderTextureFormat.ARGBFloat, FilterMode.Point, 0, 0),
                        new Atlas(sim.Nx, sim.Ny, sim.Nz, RenderTextureFormat.ARGBFloat, FilterMode.Point, 0, 0)
                    };
                    raw[w] = rawPair;
                }
                d0 = rawPair[0];
                d1 = rawPair[1];
            }
            // Both targets are cleared each time, so an atlas holds only this lay's deposit.
            d0.Clear(Color.clear);
            d1.Clear(Color.clear);
            laid.Add(w);
            laidFor[w] = dt;

            // Splats from the live copy into the window's grid as 4096*Rows points, eight times
            // the parcel count. The gravity impulse over dt rides in uSplatG.
            splat.Flat("uP", P[cur]).Flat("uV", V[cur]).Flat("uS", S[cur])
                .V("uPartDim", new Vector4(PerRow, Rows, 0f, 0f))
                .V("uSplatAt", new Vector4(sim.Origin.x, sim.Origin.y, sim.Origin.z, sim.H))
                .V("uSplatN", new Vector4(sim.Nx, sim.Ny, sim.Nz, d0.Tiles))
                .V("uSplatOut", new Vector4(d0.Width, d0.Height, 0f, 0f))
                .V("uSplatK", new Vector4(shedOver > 1e-06f ? 1f / shedOver : 0f, RhoW, 2f * Mathf.Max(Tune.SeaPartsOptic, 0f), Tune.SeaPartsCouple > 0.5f ? 1f : 0f))
                .V("uSplatG", new Vector4(-g * dt * up.x, -g * dt * up.y, -g * dt * up.z, dt))
                .RunPoints(4096 * Rows, new[] { d0, d1 });
            if (smoothed)
            {
                smooth.Tex("uD0", d0).Tex("uD1", d1).I3("uSN", sim.Nx, sim.Ny, sim.Nz)
                    .V("uSmooth", new Vector4(Tune.SeaPartsSmoothPull > 0.5f ? 1f : 0f, 0f, 0f, 0f))
                    .Run(new[] { sim.SprayD0, sim.SprayD1 });
            }
            sim.SprayOn = true;
        }

        /// <summary>One flight step of the parcels through up to three windows' air.</summary>
        private void FlyStep(float h, float dt)
        {
            // Age advances per substep, so it is the total time flown.
            Age += h;
            Kernel kernel = fly.Flat("uP", P[cur]).Flat("uV", V[cur]).Flat("uS", S[cur]);
            // Binds up to three finest windows' air velocity and spray atlases. An empty slot gets
            // the placeholder atlas, a zero origin and a unit size vector.
            for (int i = 0; i < 3; i++)
            {
                if (i < wins.Count && wins[i].Sim.SprayD0 != null)
                {
                    FluidSim sim = wins[i].Sim;
                    // NN's w is RhoAmb * H³, the ambient air mass of one cell.
                    kernel.Tex(WN[i], sim.Vel).Tex(KN[i], sim.SprayD0).Tex(MN[i], sim.SprayD1)
                        .V(AtN[i], new Vector4(sim.Origin.x, sim.Origin.y, sim.Origin.z, sim.H))
                        .V(NN[i], new Vector4(sim.Nx, sim.Ny, sim.Nz, sim.RhoAmb * sim.H * sim.H * sim.H));
                }
                else
                {
                    kernel.Tex(WN[i], none).Tex(KN[i], none).Tex(MN[i], none).V(AtN[i], Vector4.zero).V(NN[i], Vector4.one);
                }
            }
            // The ambient wind comes from the last, coarsest window picked, not just from the
            // three bound.
            Vector3 wind = wins.Count > 0 ? wins[wins.Count - 1].Sim.WindAmb : Vector3.zero;
            kernel.V("uPartDim", new Vector4(PerRow, Rows, fresh ? 1f : 0f, seed))
                .V("uPartT", new Vector4(Age, h, seaH, g))
                .V("uPartUp", new Vector4(up.x, up.y, up.z, rhoA))
                .V("uPartFrom", new Vector4(from.x, from.y, from.z, DepthThrow))
                .V("uPartSpall", spall)
                .V("uPartVent", vent)
                .V("uPartPlume", plume)
                .V("uPartJets", jets)
                .V("uPartBubble", bubble)
                .V("uPartShield", shield)
                .V("uPartDrop", drop)
                .V("uPartBreak", brk)
                .V("uPartSplash", splash)
                .V("uPartMass", mass)
                .V("uPartWind", new Vector4(wind.x, wind.y, wind.z, Tune.SeaPartsFeel > 0.5f && Tune.SeaPartsCouple > 0.5f ? dt : 0f));
            // Ping-pong: the kernel reads the cur copy and writes all three textures of the other
            // copy, which then becomes current.
            int next = 1 - cur;
            kernel.RunFlat(P[next], V[next], S[next]);
            cur = next;
            fresh = false;
            shedOver += h;
        }

        /// <summary>Reads a float texture back to the CPU.</summary>
        private static float[] Read(RenderTexture rt)
        {
            // The staging texture is reused while the size matches; a new size destroys it and
            // makes another.
            if (readTex == null || readTex.width != rt.width || readTex.height != rt.height)
            {
                if (readTex != null)
                    UnityEngine.Object.Destroy(readTex);
                readTex = new Texture2D(rt.width, rt.height, TextureFormat.RGBAFloat, false, true);
            }
            RenderTexture was = RenderTexture.active;
            RenderTexture.active = rt;
            readTex.ReadPixels(new Rect(0f, 0f, rt.width, rt.height), 0, 0, false);
            RenderTexture.active = was;
            // Returns a copy of four floats per texel, so callers index a parcel at 4*i.
            return readTex.GetRawTextureData<float>().ToArray();
        }

        /// <summary>Logs the spray's state and, per window, what it laid against what flies in it.</summary>
        private void Check()
        {
            float[] pos = Read(P[cur]);
            float[] vel = Read(V[cur]);
            float[] state = Read(S[cur]);
            int parcels = PerRow * Rows;
            int flying = 0;
            int lost = 0;
            double water = 0d;
            double highest = 0d;
            double heightSum = 0d;
            double sizeSum = 0d;
            double upMost = 0d;
            double downMost = 0d;
            var heights = new List<float>(parcels);
            float widest = 0f;
            for (int i = 0; i < parcels; i++)
            {
                // pos.w is the drop size: negative counts as lost, zero as neither lost nor
                // flying, and positive as flying. vel.w is the parcel's mass in kg.
                float size = pos[4 * i + 3];
                if (size < 0f)
                {
                    lost++;
                }
                else if (size != 0f)
                {
                    flying++;
                    var at = new Vector3(pos[4 * i], pos[4 * i + 1], pos[4 * i + 2]);
                    float kg = vel[4 * i + 3];
                    float height = Vector3.Dot(at, up) - seaH;
                    float upSpeed = Vector3.Dot(new Vector3(vel[4 * i], vel[4 * i + 1], vel[4 * i + 2]), up);
                    water += kg;
                    heightSum += kg * height;
                    sizeSum += kg * size;
                    if (height > highest) highest = height;
                    if (upSpeed > upMost) upMost = upSpeed;
                    if (upSpeed < downMost) downMost = upSpeed;
                    // The horizontal distance from the blast, with the part along up removed.
                    Vector3 across = at - from;
                    across -= Vector3.Dot(across, up) * up;
                    if (across.magnitude > widest) widest = across.magnitude;
                    heights.Add(height);
                }
            }
            heights.Sort();
            // Both are taken from the sorted list. Example: 11 heights give the median at index 5
            // and the 90th percentile at floor(0.9*10) = 9.
            float median = heights.Count > 0 ? heights[heights.Count / 2] : 0f;
            float p90 = heights.Count > 0 ? heights[(int)(0.9f * (heights.Count - 1))] : 0f;

            var sb = new StringBuilder();
            sb.Append("[LanriTo] a blast at sea's drops at " + Age.ToString("F2") + " s: " + flying + " flying, " + lost + " gone of " + parcels
                + "; " + (water / 1000d).ToString("F1") + " t aloft, its middle " + (water > 0d ? heightSum / water : 0d).ToString("F1")
                + " m up, half under " + median.ToString("F1") + " m, 90% under " + p90.ToString("F1") + " m, the highest " + highest.ToString("F1")
                + " m, the widest " + widest.ToString("F0") + " m out; its drops " + (water > 0d ? 1000d * sizeSum / water : 0d).ToString("F2")
                + " mm by their water; up at " + upMost.ToString("F1") + " m/s at most, down at " + (-downMost).ToString("F1"));

            foreach (Window win in wins)
            {
                FluidSim sim = win.Sim;
                if (sim.SprayD0 == null || sim.SprayD1 == null)
                    continue;
                float laidTime;
                if (!laidFor.TryGetValue(win, out laidTime))
                    laidTime = 0f;
                float[] d0 = FluidSim.ReadAtlas(sim.SprayD0).ToArray();
                float[] d1 = FluidSim.ReadAtlas(sim.SprayD1).ToArray();
                float[] air = FluidSim.ReadAtlas(sim.Vel).ToArray();
                int tiles = sim.SprayD0.Tiles;
                int width = sim.SprayD0.Width;
                int velTiles = sim.Vel.Tiles;
                int velWidth = sim.Vel.Width;
                // Atlas cells tile z slices across the texture: column z % tiles, row z / tiles.
                // Example: Nx = Ny = 64, 8 tiles, width 512, z = 10 lands in tile row 1, column 2.
                Func<int, int, int, int> cell = (x, y, z) => 4 * ((z / tiles * sim.Ny + y) * width + z % tiles * sim.Nx + x);
                Func<int, int, int, int> velCell = (x, y, z) => 4 * ((z / velTiles * sim.Ny + y) * velWidth + z % velTiles * sim.Nx + x);

                double held = 0d;
                double mist = 0d;
                double pull = 0d;
                double airUp = 0d;
                Vector3d heldAt = Vector3d.zero;
                Vector3d push = Vector3d.zero;
                for (int z = 0; z < sim.Nz; z++)
                {
                    for (int y = 0; y < sim.Ny; y++)
                    {
                        for (int x = 0; x < sim.Nx; x++)
                        {
                            int c = cell(x, y, z);
                            // From the splat, d0.w is the mass, d0.z the pull and d0.y the mist,
                            // and d1.xyz holds the push.
                            float kg = d0[c + 3];
                            float drag = d0[c + 2];
                            if (kg > 0f)
                            {
                                held += kg;
                                mist += d0[c + 1];
                                heldAt += (Vector3d)(kg * (sim.Origin + new Vector3(x + 0.5f, y + 0.5f, z + 0.5f) * sim.H));
                            }
                            if (drag > 0f)
                            {
                                pull += drag;
                                push += new Vector3d(d1[c], d1[c + 1], d1[c + 2]);
                                int v0 = velCell(x, y, z);
                                int vx = velCell(Mathf.Min(x + 1, sim.Nx - 1), y, z);
                                int vy = velCell(x, Mathf.Min(y + 1, sim.Ny - 1), z);
                                int vz = velCell(x, y, Mathf.Min(z + 1, sim.Nz - 1));
                                // Each air velocity component is averaged with the next cell along
                                // its own axis, with the last cell reused at the far edge.
                                var wind = new Vector3(0.5f * (air[v0] + air[vx]), 0.5f * (air[v0 + 1] + air[vy + 1]), 0.5f * (air[v0 + 2] + air[vz + 2]));
                                airUp += drag * Vector3.Dot(wind, up);
                            }
                        }
                    }
                }

                double inside = 0d;
                double theirPull = 0d;
                Vector3d insideAt = Vector3d.zero;
                Vector3d theirPush = Vector3d.zero;
                Vector3 lo = sim.Origin;
                Vector3 hi = sim.Origin + new Vector3(sim.Nx, sim.Ny, sim.Nz) * sim.H;
                Vector3 fall = -g * laidTime * up;
                // Recomputes from the parcels themselves what a window should have received: the
                // mass inside its box, and a pull rate of kg/(state.z, floored at 1e-4, plus
                // laidTime). Each parcel's push is that rate times its velocity plus the fall over
                // laidTime.
                for (int i = 0; i < parcels; i++)
                {
                    if (!(pos[4 * i + 3] > 0f))
                        continue;
                    var at = new Vector3(pos[4 * i], pos[4 * i + 1], pos[4 * i + 2]);
                    if (at.x < lo.x || at.y < lo.y || at.z < lo.z || at.x > hi.x || at.y > hi.y || at.z > hi.z)
                        continue;
                    float kg = vel[4 * i + 3];
                    inside += kg;
                    insideAt += (Vector3d)(kg * at);
                    double rate = kg / (Mathf.Max(state[4 * i + 2], 0.0001f) + laidTime);
                    theirPull += rate;
                    theirPush += rate * (Vector3d)(new Vector3(vel[4 * i], vel[4 * i + 1], vel[4 * i + 2]) + fall);
                }

                Vector3 heldMiddle = held > 0d ? (Vector3)(heldAt / held) : Vector3.zero;
                Vector3 insideMiddle = inside > 0d ? (Vector3)(insideAt / inside) : Vector3.zero;
                double pushUp = Vector3d.Dot(push, (Vector3d)up);
                double theirPushUp = Vector3d.Dot(theirPush, (Vector3d)up);
                sb.Append("; the " + sim.H.ToString("0.#") + " m window #" + win.Serial + " holds " + (held / 1000d).ToString("F1")
                    + " t of the " + (inside / 1000d).ToString("F1") + " t inside it, its middle " + (heldMiddle - insideMiddle).magnitude.ToString("F1")
                    + " m off theirs (up " + Vector3.Dot(heldMiddle - insideMiddle, up).ToString("F1") + "), mist " + mist.ToString("F1")
                    + " kg/s; pull laid " + (pull / 1000d).ToString("F1") + " t/s of their " + (theirPull / 1000d).ToString("F1")
                    + ", push up " + (pushUp / 1000d).ToString("F0") + " kN of their " + (theirPushUp / 1000d).ToString("F0")
                    + "; by their pull, the drops go up at " + (pull > 0d ? pushUp / pull : 0d).ToString("F1") + " m/s and their air at "
                    + (pull > 0d ? airUp / pull : 0d).ToString("F1") + " (laid for " + (1000f * laidTime).ToString("F0") + " ms)");
            }
            Debug.Log(sb.ToString());
        }

        /// <summary>Writes the parcels' positions and velocities to a binary file.</summary>
        public void Dump(string path)
        {
            float[] pos = Read(P[cur]);
            float[] vel = Read(V[cur]);
            int parcels = PerRow * Rows;
            using (var writer = new BinaryWriter(File.Create(path)))
            {
                // Header: four magic bytes, then format 1, the parcel count and ten floats. Every
                // parcel then takes eight floats (position then velocity). Example: Rows 1 gives
                // 52 + 512*32 = 16436 bytes.
                writer.Write(new byte[] { (byte)'S', (byte)'P', (byte)'T', (byte)'S' });
                writer.Write(1);
                writer.Write(parcels);
                writer.Write(Age);
                writer.Write(seaH);
                writer.Write(up.x);
                writer.Write(up.y);
                writer.Write(up.z);
                writer.Write(from.x);
                writer.Write(from.y);
                writer.Write(from.z);
                writer.Write(W);
                writer.Write(Depth);
                for (int i = 0; i < parcels; i++)
                {
                    for (int k = 0; k < 4; k++)
                        writer.Write(pos[4 * i + k]);
                    for (int k = 0; k < 4; k++)
                        writer.Write(vel[4 * i + k]);
                }
            }
        }

        /// <summary>Frees the particle record, the atlases laid into and the kernels.</summary>
        public void Release()
        {
            // Done is set first, so `Step` and `BeforeStep` stop using the freed textures.
            Done = true;
            for (int half = 0; half < 2; half++)
            {
                foreach (RenderTexture tex in new[] { P[half], V[half], S[half] })
                {
                    if (tex != null)
                    {
                        tex.Release();
                        UnityEngine.Object.Destroy(tex);
                    }
                }
            }
            foreach (KeyValuePair<Window, Atlas[]> entry in raw)
            {
                foreach (Atlas atlas in entry.Value)
                    atlas.Release();
            }
            raw.Clear();
            // The atlases of every window laid into are freed and nulled, so a later `Lay` would
            // build new ones.
            foreach (Window w in laid)
            {
                if (w != null && w.Sim != null)
                {
                    w.Sim.SprayOn = false;
                    if (w.Sim.SprayD0 != null)
                    {
                        w.Sim.SprayD0.Release();
                        w.Sim.SprayD0 = null;
                    }
                    if (w.Sim.SprayD1 != null)
                    {
                        w.Sim.SprayD1.Release();
                        w.Sim.SprayD1 = null;
                    }
                }
            }
            if (none != null)
            {
                none.Release();
                none = null;
            }
            if (SmokeFlight.Kernels != null)
                SmokeFlight.Kernels.Give(mine);
        }

        /// <summary>
        /// Ages in seconds at which `Check` logs; the last entry is far beyond them so the scan in
        /// `Step` stops there.
        /// </summary>
        private static readonly float[] CheckAt = { 0.25f, 0.5f, 1f, 2f, 3f, 4f, 6f, 8f, 12f, 16f, 24f, 32f, 1e+09f };
        /// <summary>
        /// Uniform names for the three window slots in the flight kernel, indexed by slot.
        /// </summary>
        private static readonly string[] WN = { "uW0", "uW1", "uW2" };
        private static readonly string[] KN = { "uK0", "uK1", "uK2" };
        private static readonly string[] MN = { "uM0", "uM1", "uM2" };
        private static readonly string[] AtN = { "uW0At", "uW1At", "uW2At" };
        private static readonly string[] NN = { "uW0N", "uW1N", "uW2N" };
    }
}
