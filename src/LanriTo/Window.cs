/*
 * Keeps one box of fluid cells (a FluidSim and its SmokeLight) pinned to a fixed latitude,
 * longitude and altitude on a CelestialBody. It converts between world space and the box through a
 * local frame whose y axis points away from the body's centre. UpdateFrame refreshes that frame
 * and the ambient air from the body. ScanGround raycasts the terrain into per-column heights and a
 * solid mask, and Follow or FollowFrame slide the box after a target, then rescan or drop that
 * ground. Each step SetSources empties the sim's emitter list and refills it from rocket jets,
 * blasts, nuclear bursts, ground thumps and water spouts, drawing on a pool of eight reusable
 * Emitter objects; Step then advances the sim, PrepareLight and SolveLight light it, Draw renders
 * it, and TakeFrom and Adopt copy state between windows that share a frame.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Unity.Collections;
using Unity.Jobs;

namespace LanriTo {
// One grid that can follow its owner.
public sealed class Window {
 /// <summary>
 /// The fluid grid this window owns. Its Origin places the box's lower corner in the local frame,
 /// so ToWin, Size and the ground lookups all depend on it, and moving the box means changing
 /// Sim.Origin.
 /// </summary>
 public readonly FluidSim Sim;
 public readonly SmokeLight Light;
 public readonly CelestialBody Body;             // whose surface this window is fixed on

 /// <summary>
 /// Set from outside. Together with Deluge it lets jets that hit the ground be quenched with pad
 /// water. It also keeps ground dust off and picks the lighter ground colour in PrepareLight.
 /// </summary>
 public bool OnPad;
 /// <summary>
 /// When set and Tune.Paved is on, jets that hit the ground away from the pad raise no dust.
 /// </summary>
 public bool Paved;
 /// <summary>
 /// Written by ScanGround: true when more than half of the columns were raised to sea level.
 /// </summary>
 public bool AtSea;
 /// <summary>
 /// Blend weight, clamped to 0..1, that PrepareLight uses at sea to pull the ground colour toward
 /// the grey level FoamWhite.
 /// </summary>
 public float FoamShare;
 public float FoamWhite;

 public bool Cut;

 /// <summary>
 /// Seconds in a row in which SetSources laid no emitter. It is reset to zero whenever at least one
 /// emitter was laid.
 /// </summary>
 public float Quiet;
 /// <summary>
 /// Read with FadeIn by Presence, and by SetSources to limit the vent log to the window's first ten
 /// seconds.
 /// </summary>
 public float Age;

 public bool Settling;

 public bool Parted;

 public float LumpCell;

 /// <summary>
 /// Makes SetSources prefer FireMixTime over MixTime. When MixWhere is near 1, it also turns on the
 /// subgrid mix.
 /// </summary>
 public bool Fire;
 /// <summary>
 /// Lets blasts owned by other windows count toward the fireball radius when their centre lies
 /// inside this box.
 /// </summary>
 public bool ForBlast;
 public bool FireOuter;
 public bool PadMix;

 /// <summary>
 /// The nuclear burst this window is tied to. When set, it switches cooling to NukeCool, can enable
 /// stratification and the top lid, and makes the window eligible to lay that burst's dust skirt.
 /// </summary>
 public NukeBurst NukeOf;

 public float FadeIn;

 // How many emitters were fed this step.
 public int Fed;
 /// <summary>
 /// LongestStep reads this as a power of two.
 /// </summary>
 public int Level;
 public int Phase;

 public bool Lit;

 /// <summary>
 /// Fixed anchor of the frame. The child constructors copy it from their parent, and SameFrame
 /// compares these doubles exactly, so a child and its parent match bit for bit.
 /// </summary>
 private readonly double lat, lon, alt;

 /// <summary>
 /// World position of the anchor and the frame's unit axes, cached by UpdateFrame. ToFrame,
 /// DirToWin and CornerWorld read these cached values, so they describe the body as it was at the
 /// last UpdateFrame.
 /// </summary>
 private Vector3d originW;
 private Vector3d ex, ey, ez;
 public bool LitOnce;
 public int LightPasses;
 public bool SolvedOnce;
 public bool SteppedNow;
 /// <summary>
 /// Running sum of the cell shifts made by Follow and FollowFrame.
 /// </summary>
 public Vector3Int MovedNow;
 public bool Asleep;
 /// <summary>
 /// Turns on drop fall and soot washing in SetSources.
 /// </summary>
 public bool SeaRain;
 /// <summary>
 /// Static counters: each new window takes the next value of turnSeed into Turns and of serials
 /// into Serial.
 /// </summary>
 private static int turnSeed;
 private static int serials;

 /// <summary>
 /// Ground top per column in frame metres (not relative to the window), nx*nz entries indexed x +
 /// nx*z, with -10000 where no ray hit. It is null until ScanGround runs, and again after a move
 /// leaves the box 40 m or more above the floor.
 /// </summary>
 private float[] ground;
 /// <summary>
 /// Occupancy mask of nx*ny*nz bytes, indexed x + nx*(y + ny*z); a 1 marks a cell below the scanned
 /// ground.
 /// </summary>
 private byte[] solid;
 public float Owed;
 public float Turn;
 public float Near;
 public int Pass;
 /// <summary>
 /// Set once this light has been solved or warmed from another window. SolveLight then takes its
 /// short incremental path instead of the long first solve.
 /// </summary>
 private bool lit;
 /// <summary>
 /// Chooses the softer first solve in SolveLight: twice the sweeps with a single gather.
 /// </summary>
 public bool GentleFirst;
 /// <summary>
 /// The constructor hands this to each new sim when it is nonzero.
 /// </summary>
 public static Vector3 Wind = Vector3.zero;

 // The height over which the ambient humidity falls off.
 public const double HumidFall = 2500.0;

 /// <summary>
 /// Bumped by Step and by each TakeFrom that copies. Other windows pack it into their TakeFrom
 /// stamp to tell whether this one changed.
 /// </summary>
 public int Version;
 /// <summary>
 /// Counts Step calls. It forms the low half of the per-source stamp in TakeFrom, so with LazyTakes
 /// a source is copied at most once per step of this window unless its Version moves.
 /// </summary>
 public int Steps;
 /// <summary>
 /// An enclosing window. Emitters whose midpoint falls inside it while it is awake and feeding are
 /// made volume-only through Under.
 /// </summary>
 public Window Over;
 private static int groundChecks;
 /// <summary>
 /// Count of queued entries in BrA, BrB and BrC. Step splats up to 32 of them and then resets it to
 /// zero.
 /// </summary>
 public int BrN;

 /// <summary>
 /// Raycast layer mask that selects layer 15 alone, so the ground scan hits only colliders on that
 /// layer.
 /// </summary>
 private const int TerrainMask = 1 << 15;

 /// <summary>
 /// Combined with OnPad, lets jets quench in pad water; the child constructors copy it.
 /// </summary>
 public bool Deluge = true;
 public bool Feeds = true;
 /// <summary>
 /// A negative value lets this window lay a nuke's dust skirt; any value of zero or more blocks it.
 /// </summary>
 public float Retire = -1f;
 public float RetireSpan = 6f;
 /// <summary>
 /// Relative-humidity share that UpdateFrame multiplies into the ambient vapour.
 /// </summary>
 public float Humidity = 0.65f;
 /// <summary>
 /// Age at the last vent log line, so that line repeats at most every 0.25 s.
 /// </summary>
 private float ventSaid = -1f;
 public bool Due = true;
 public int Turns = turnSeed++;
 public readonly int Serial = serials++;
 /// <summary>
 /// Pool of eight Emitter objects, taken by index each step. Values from the previous step stay in
 /// each object, so every path that takes one sets each field it relies on; Fan, Grad and Carry are
 /// reset for all of them at the start of SetSources.
 /// </summary>
 private readonly List<Emitter> emitters = new List<Emitter>();
 public readonly Emitter[] Pushes = new Emitter[] { new Emitter(), new Emitter(), new Emitter(), new Emitter() };
 /// <summary>
 /// Pool of eight Plume objects reused for the flame shapes handed to the light.
 /// </summary>
 private readonly List<Plume> plumes = new List<Plume>();
 /// <summary>
 /// Last stamp copied from each source window; Forget removes an entry so the next TakeFrom copies
 /// in full.
 /// </summary>
 private readonly Dictionary<Window, long> took = new Dictionary<Window, long>();
 /// <summary>
 /// Scratch list of the pad vents near the current jet's impact, cleared before each use.
 /// </summary>
 private readonly List<Transform> vents = new List<Transform>();
 /// <summary>
 /// Queue of up to 32 entries filled from outside. Step hands them to Sim.Splat in batches of 16.
 /// </summary>
 public readonly Vector4[] BrA = new Vector4[32];
 public readonly Vector4[] BrB = new Vector4[32];
 public readonly Vector4[] BrC = new Vector4[32];
 /// <summary>
 /// Scratch arrays for the second batch of 16, because Splat reads its arrays from index zero.
 /// </summary>
 private readonly Vector4[] brA2 = new Vector4[16];
 private readonly Vector4[] brB2 = new Vector4[16];
 private readonly Vector4[] brC2 = new Vector4[16];

 /// <summary>
 /// Static set, shared by all windows, of jet ids that got an emitter, plus every id merged into
 /// them.
 /// </summary>
 public static readonly HashSet<int> Laid = new HashSet<int>();
 /// <summary>
 /// Per-channel base values that SunAndSky scales. SunE0 is dimmed by AirExt times the air mass,
 /// and the two sky vectors are scaled by elevation and pressure.
 /// </summary>
 private static readonly Vector3 SunE0 = new Vector3(124800f, 128500f, 141900f);
 private static readonly Vector3 AirExt = new Vector3(0.11f, 0.16f, 0.27f);
 private static readonly Vector3 SkyZen0 = new Vector3(1680f, 3020f, 6700f);
 private static readonly Vector3 SkyHor0 = new Vector3(7140f, 8090f, 9520f);

 /// <summary>
 /// Adds the jet's id and every key that Sources.Merged maps onto that id, so each id folded into
 /// one combined exhaust is marked too. An id of 0 is skipped and marks nothing.
 /// </summary>
 private static void LaidJet(in Jet jet) {
  if (jet.Id == 0) return;
  Laid.Add(jet.Id);
  foreach (KeyValuePair<int, int> merged in Sources.Merged)
   if (merged.Value == jet.Id) Laid.Add(merged.Key);
 }

 /// <summary>
 /// Ramps from 0 to 1 as Age reaches FadeIn; a FadeIn of zero or less means full at once. With
 /// FadeIn 2 and Age 0.5 it gives 0.25.
 /// </summary>
 public float Presence { get { return FadeIn > 0f ? Mathf.Clamp01(Age / FadeIn) : 1f; } }

 /// <summary>
 /// The larger of 2^Level/15 and H/30. With Level 2 and H = 3 m that is max(0.267, 0.1) = 0.267.
 /// </summary>
 public float LongestStep { get { return Mathf.Max((1 << Level) / 15f, Sim.H / 30f); } }

 /// <summary>
 /// Warms this light from an already lit window. It fails without side effects when the other is
 /// null or unlit, or when WarmFrom refuses; on success this window counts as lit.
 /// </summary>
 public bool LightFrom(Window other) {
  if (other == null || !other.lit || !Light.WarmFrom(other.Light)) return false;
  lit = true;
  return true;
 }

 public Vector3 Size { get { return new Vector3(Sim.Nx, Sim.Ny, Sim.Nz) * Sim.H; } }

 /// <summary>
 /// Altitude of the box's mid-height. It is the anchor altitude, plus the box's bottom in the
 /// frame, plus half its height. With alt 100, Origin.y -6, Ny 32 and H 2 it gives 100 - 6 + 32 =
 /// 126.
 /// </summary>
 public double Altitude { get { return alt + Sim.Origin.y + 0.5 * Sim.Ny * Sim.H; } }

 /// <summary>
 /// Anchors the frame at the surface point under groundPoint and centres the box on it
 /// horizontally, with its bottom at the anchor. For nx = 64 and h = 2 the origin x is -64.
 /// </summary>
 public Window(Kernels k, CelestialBody body, Vector3d groundPoint, int nx, int ny, int nz, float h)
  : this(k, body, body.GetLatitude(groundPoint, false), body.GetLongitude(groundPoint, false), body.GetAltitude(groundPoint),
         new Vector3(-0.5f * nx * h, 0f, -0.5f * nz * h), nx, ny, nz, h) {
 }

 /// <summary>
 /// A child window on the parent's exact anchor with the same cell counts and a cell size scaled by
 /// scale. It copies the parent's pad, deluge, humidity and floor.
 /// </summary>
 public Window(Kernels k, Window grid, Vector3 origin, float scale = 1f)
  : this(k, grid.Body, grid.lat, grid.lon, grid.alt, origin, grid.Sim.Nx, grid.Sim.Ny, grid.Sim.Nz, grid.Sim.H * scale) {
  OnPad = grid.OnPad; Paved = grid.Paved; Deluge = grid.Deluge; Humidity = grid.Humidity;
  Sim.FloorY = grid.Sim.FloorY;
  // The base constructor tests against y 0. Here the copied floor is used instead, so a child
  // whose bottom sits at or below the parent's floor also counts as a ground window.
  Sim.Ground = origin.y <= Sim.FloorY;
 }

 /// <summary>
 /// Same as the child constructor above, but with its own cell counts.
 /// </summary>
 public Window(Kernels k, Window grid, Vector3 origin, float scale, int nx, int ny, int nz)
  : this(k, grid.Body, grid.lat, grid.lon, grid.alt, origin, nx, ny, nz, grid.Sim.H * scale) {
  OnPad = grid.OnPad; Paved = grid.Paved; Deluge = grid.Deluge; Humidity = grid.Humidity;
  Sim.FloorY = grid.Sim.FloorY;
  Sim.Ground = origin.y <= Sim.FloorY;
 }

 /// <summary>
 /// Builds the sim and light for a given anchor. UpdateFrame must come last, because it writes into
 /// both Sim and Light.
 /// </summary>
 private Window(Kernels k, CelestialBody body, double lat, double lon, double alt, Vector3 origin, int nx, int ny, int nz, float h) {
  Body = body;
  this.lat = lat; this.lon = lon; this.alt = alt;
  Sim = new FluidSim(k, nx, ny, nz, h, 2);
  Sim.Origin = origin;
  Sim.Ground = origin.y <= 0f;
  // Starting fire and soot constants. SetSources overwrites SootOx, Cool, SootYield and SgsGain
  // from Tune on each call.
  Sim.IgnT = 650f; Sim.BurnRate = 60f; Sim.SootYield = 80f; Sim.Cool = 55f; Sim.CoolMin = 0.06f;
  Sim.SootOx = 0.6f; Sim.Evap = 0f; Sim.SgsGain = 1.2f;
  if (Wind.sqrMagnitude > 0f) Sim.SetWind(Wind);
  Light = new SmokeLight(k, Sim);
  // Fills both pools with eight objects. SetSources indexes up to emitters[7] and plumes[7], and
  // the ne and np caps keep it within that.
  for (int i = 0; i < 8; i++) { emitters.Add(new Emitter()); plumes.Add(new Plume()); }
  UpdateFrame();
 }

 /// <summary>
 /// Rebuilds the frame from the anchor, then refreshes ambient pressure, temperature, density,
 /// gravity and vapour for the box's mid-height, and finally the stratification terms. Call it
 /// again when the body has turned, since the frame is cached.
 /// </summary>
 public void UpdateFrame() {
  originW = Body.GetWorldSurfacePosition(lat, lon, alt);
  ey = (originW - Body.position).normalized;
  // ex is horizontal and perpendicular to the body's up axis. At the poles ey is parallel to that
  // axis and the cross product vanishes, so the body's right axis is used instead.
  ex = Vector3d.Cross((Vector3d)Body.bodyTransform.up, ey);
  if (ex.sqrMagnitude < 1e-6) ex = Vector3d.Cross((Vector3d)Body.bodyTransform.right, ey);
  ex = ex.normalized;
  ez = Vector3d.Cross(ex, ey).normalized;
  double height = Altitude;
  double pres = Body.GetPressure(height);
  double temp = Math.Max(Body.GetTemperature(height), 60.0);
  // GetPressure gives kilopascals; the sim gets pascals, floored at 50 Pa. Temperature is floored
  // at 60 K and density at 1e-4, so airless bodies still give finite sim inputs.
  Sim.Pres = (float)Math.Max(pres * 1000.0, 50.0);
  Sim.TAmb = (float)temp;
  Sim.RhoAmb = (float)Math.Max(Body.GetDensity(pres, temp), 1e-4);
  Sim.Grav = (float)FlightGlobals.getGeeForceAtPosition(originW, Body).magnitude;
  double celsius = temp - 273.15;
  // Saturation vapour pressure over water in pascals, by the Magnus form in degrees Celsius.
  double satPres = 610.94 * Math.Exp(17.625 * celsius / (celsius + 243.04));
  // Specific humidity at saturation in grams per kilogram. The denominator is floored at 1 Pa so
  // near-vacuum pressures cannot divide by zero.
  double satMix = 622.0 * satPres / Math.Max(Sim.Pres - 0.378 * satPres, 1.0);
  // Ambient vapour is Humidity times saturation (capped at 60 g/kg), fading by e every HumidFall
  // metres of the box centre's height above the anchor. For example, 0.65 × 10 g/kg = 6.5 at the
  // anchor and about 2.39 at 2500 m.
  Sim.QvAmb = (float)(Humidity * Math.Exp(-Math.Max(Sim.Origin.y + 0.5 * Sim.Ny * Sim.H, 0.0) / HumidFall) * Math.Min(satMix, 60.0));
  Light.GroundY = Sim.FloorY - Sim.Origin.y;
  // Stratification terms are computed for a nuke window with NukeStrat on, or whenever OneAir
  // exceeds 0.5. Otherwise they are all zeroed.
  bool strat = NukeOf != null && Tune.NukeStrat > 0f;
  if (strat || Tune.OneAir > 0.5f) {
   // Samples the body 250 m above and below the mid-height, with the lower sample kept at or above
   // altitude 0. That gives a local lapse rate and pressure scale.
   double above = height + 250.0;
   double below = Math.Max(height - 250.0, 0.0);
   double span = Math.Max(above - below, 1.0);
   double tAbove = Body.GetTemperature(above);
   double tBelow = Body.GetTemperature(below);
   double pAbove = Math.Max(Body.GetPressure(above), 1e-9);
   double pBelow = Math.Max(Body.GetPressure(below), 1e-9);
   double gamma = Body.atmosphereAdiabaticIndex > 1.01 ? Body.atmosphereAdiabaticIndex : 1.4;
   double molar = Body.atmosphereMolarMass > 1e-4 ? Body.atmosphereMolarMass : 0.0289644;
   // Specific heat at constant pressure from the adiabatic index and molar mass, with 1.4 and
   // dry-air molar mass as fallbacks. For 1.4 this is 3.5 × 8.31446 / 0.0289644 ≈ 1005, so g/cp ≈
   // 0.0098 K/m at 9.81.
   double cp = gamma / (gamma - 1.0) * 8.31446 / molar;
   Sim.Lapse = (float)((tBelow - tAbove) / span);
   float scale = Sim.TAmb / Mathf.Max(Sim.Grav, 0.05f);
   // NukeStrat weights a nuke window. Otherwise OneAir above 1.5 gives weight 1, and between 0.5
   // and 1.5 it gives 0, so the lapse and scale height are still set but Strat stays zero.
   float weight = strat ? Tune.NukeStrat : Tune.OneAir > 1.5f ? 1f : 0f;
   // -Lapse + g/cp is the potential-temperature gradient. It is clamped so that g/TAmb times it
   // lies between 3.6e-5 and 6.25e-4 before weighting.
   Sim.Strat = weight * Mathf.Clamp(-Sim.Lapse + (float)(Sim.Grav / cp), 3.6e-5f * scale, 6.25e-4f * scale);
   // Inverse pressure scale height, from the log of the pressure ratio across the sampled span.
   Sim.InvHs = (float)(Math.Log(pBelow / pAbove) / span);
   Sim.QvDecay = 4e-4f;
   Sim.ZRef = 0.5f * Sim.Ny * Sim.H;
   return;
  }
  Sim.Strat = 0f; Sim.Lapse = 0f; Sim.InvHs = 0f; Sim.QvDecay = 0f; Sim.ZRef = 0f;
 }

 /// <summary>
 /// Projects a world point onto the cached frame axes, relative to the cached anchor.
 /// </summary>
 public Vector3 ToFrame(Vector3d world) {
  Vector3d d = world - originW;
  return new Vector3((float)Vector3d.Dot(d, ex), (float)Vector3d.Dot(d, ey), (float)Vector3d.Dot(d, ez));
 }

 /// <summary>
 /// Window coordinates, with the origin at the box's lower corner.
 /// </summary>
 public Vector3 ToWin(Vector3d world) { return ToFrame(world) - Sim.Origin; }

 /// <summary>
 /// Unlike ToFrame, this recomputes the anchor's world position from latitude, longitude and
 /// altitude on each call, so the result follows the body's current pose even between UpdateFrame
 /// calls.
 /// </summary>
 public Vector3d WinToWorld(Vector3 p) {
  Vector3 f = p + Sim.Origin;
  return Body.GetWorldSurfacePosition(lat, lon, alt) + ex * f.x + ey * f.y + ez * f.z;
 }

 /// <summary>
 /// The box's lower corner in world space, built from the cached anchor and axes.
 /// </summary>
 public Vector3d CornerWorld {
  get { Vector3 o = Sim.Origin; return originW + ex * o.x + ey * o.y + ez * o.z; }
 }

 private Vector3d FrameToWorld(Vector3 f) { return originW + ex * f.x + ey * f.y + ez * f.z; }

 /// <summary>
 /// Rotates a world direction into the window's axes without any translation.
 /// </summary>
 public Vector3 DirToWin(Vector3 v) {
  Vector3d d = (Vector3d)v;
  return new Vector3((float)Vector3d.Dot(d, ex), (float)Vector3d.Dot(d, ey), (float)Vector3d.Dot(d, ez));
 }

 /// <summary>
 /// Moves a blast centre along its drift, expressed in window axes. It returns the new centre and,
 /// in carry, the drift direction scaled to the carried speed from PuffWent. Under 1 m/s of drift,
 /// nothing moves and carry stays zero.
 /// </summary>
 private Vector3 Carried(Blast b, Vector3 centre, float radius, out Vector3 carry) {
  carry = Vector3.zero;
  Vector3 drift = DirToWin((Vector3)b.Drift);
  // A ground window never lets the drift push a blast down into the floor.
  if (Sim.Ground && drift.y < 0f) drift.y = 0f;
  float speed = drift.magnitude;
  if (speed < 1f) return centre;
  float carried;
  float went = b.PuffWent(speed, Sim.RhoAmb, b.Age, out carried);
  carry = drift * (carried / speed);
  Vector3 to = centre + drift * (went / speed);
  Vector3 size = Size;
  // Keeps the centre at least min(radius, a quarter of the box's smallest side) from each face.
  // For a 128 × 64 × 128 m box and radius 40 that margin is 16 m.
  float margin = Mathf.Min(radius, 0.25f * Mathf.Min(size.x, Mathf.Min(size.y, size.z)));
  // In a ground window the height is clamped only from above, so a blast near the floor keeps its
  // low position.
  return new Vector3(Mathf.Clamp(to.x, margin, size.x - margin),
                     Sim.Ground ? Mathf.Min(to.y, size.y - margin) : Mathf.Clamp(to.y, margin, size.y - margin),
                     Mathf.Clamp(to.z, margin, size.z - margin));
 }

 /// <summary>
 /// Lays the emitters for one water spout, returning the advanced pool index. In order: an early
 /// dome bulge, then the central column (or fountain) and up to SeaSideJets side jets, with
 /// optional soot riding the column, then a falling curtain, sheet and ring late on. Each step is
 /// skipped once six pool slots are used.
 /// </summary>
 private int LaySpout(Spout s, int ne) {
  float cell = Sim.H;
  float age = s.Age;
  float rho = Sim.RhoAmb;
  if (s.Ways == null || s.Ways.Length == 0) return ne;
  Vector3 at = ToWin(s.World);
  // The root is the spout point raised to at least the ground and lifted half a cell. If it falls
  // outside the box, nothing is laid.
  Vector3 root = new Vector3(at.x, Mathf.Max(at.y, GroundAt(at.x, at.z)) + 0.5f * cell, at.z);
  if (!Inside(root, 0f)) return ne;
  Vector3d axisX, axisY, axisZ;
  s.Axes(out axisX, out axisY, out axisZ);
  Vector3 upWin = DirToWin((Vector3)axisY).normalized;
  float grav = Mathf.Max((float)(s.Body.GeeASL * 9.81), 0.5f);
  float top = Mathf.Max(s.Top, 0.3f);
  // 2.2 cells per sixtieth of a second, which is 264 m/s for 2 m cells. Every speed laid here is
  // capped at it.
  float speedCap = 2.2f * cell * 60f;
  float dome = Mathf.Clamp01(Tune.SeaDome);
  // The water splits into a dome share, a fall share clamped so the two never pass 1, and the rest
  // for the jets. Dome 0.2 and fall 0.3 leave 0.5 for the jets.
  float fall = Mathf.Clamp(Tune.SeaFall, 0f, 1f - dome);
  float jetWater = s.Water * (1f - dome - fall);
  // With cells coarser than SeaWaterCell, water is thinned by their ratio: SeaWaterCell 1 and 4 m
  // cells give 0.25.
  float thin = Mathf.Min(1f, Mathf.Max(Tune.SeaWaterCell, 0.1f) / cell);
  bool spray = Tune.SeaSpray > 0.5f;
  float domeTime = Mathf.Clamp(0.25f * top, 0.2f, 1.2f);
  // The bulge lasts a quarter of the rise time, kept between 0.2 and 1.2 s.
  if (age < domeTime && ne < 6 && dome > 0f) {
   float t = age / domeTime;
   // Ease-out growth: at half the dome time the bulge already has 0.75 of its reach.
   float grown = 1f - (1f - t) * (1f - t);
   float radius = Mathf.Min(Mathf.Max(0.9f * s.Reach, 2.5f * cell), 0.3f * Mathf.Min(Size.x, Size.z));
   float length = Within(root, upWin, Mathf.Max(radius * (0.4f + 1.2f * grown), 2f * cell));
   float speed = Mathf.Min(Mathf.Sqrt(2f * grav * s.High[0]) / 3f, speedCap) * (1f - t);
   float volume = 1.7278761f * radius * radius * length;
   Emitter bulge = emitters[ne++];
   bulge.Pos = root; bulge.Dir = upWin; bulge.Radius = radius; bulge.Length = length; bulge.Spread = -1f; bulge.Speed = speed;
   bulge.Rate = 30f; bulge.Volume = 0f; bulge.T = 0f; bulge.Fuel = 0f; bulge.Prod = 0f; bulge.Vapor = Mathf.Max(Tune.SeaWet, 0f);
   bulge.Soot = 0f; bulge.White = 0f; bulge.Dust = 0f;
   // The factor 2(1-t)/domeTime falls linearly to zero and integrates to 1 over domeTime. The
   // bulge therefore delivers the whole dome share, divided by rho*volume to make it a per-volume
   // rate.
   bulge.Water = spray ? 0f : 1000f * s.Water * thin * dome * 2f * (1f - t) / domeTime / (rho * volume);
   bulge.VNoise = 0.3f * speed + 1f; bulge.SNoise = 0.6f; bulge.NFreq = 1f / radius; bulge.NRate = Mathf.Max(speed / (2f * radius), 2f);
   Sim.Emitters.Add(bulge);
  }
  Vector3 lift = Vector3.zero;
  float liftHigh = 0f;
  // The column axis is the height-weighted mean of the near-vertical ways (y above 0.85). Without
  // any, it is straight up at the first way's height. It is then kept upright within SeaLeanMost.
  for (int w = 0; w < s.Ways.Length; w++)
   if (s.Ways[w].y > 0.85f) { lift += s.High[w] * s.Ways[w]; liftHigh += s.High[w]; }
  if (!(liftHigh > 0f)) { lift = Vector3.up; liftHigh = s.High[0]; }
  lift = lift.normalized;
  if (lift.y < 0.5f) lift = Vector3.up;
  lift = Upright(lift);
  // Side jets are the first non-vertical ways, up to SeaSideJets (0 to 4). allHigh adds their
  // heights so water can be shared in proportion to height.
  int sideMax = Mathf.Clamp(Mathf.RoundToInt(Tune.SeaSideJets), 0, 4);
  int[] sides = new int[sideMax];
  int sideCount = 0;
  float allHigh = liftHigh;
  for (int w = 0; w < s.Ways.Length && sideCount < sideMax; w++)
   if (!(s.Ways[w].y > 0.85f)) { sides[sideCount++] = w; allHigh += s.High[w]; }
  bool fountain = Tune.SeaFountain > 0.5f;
  float curtain = Mathf.Clamp01(Tune.SeaCurtain);
  // j = -1 stands for the column, whose water share uses the summed vertical height; each later j
  // is one side jet.
  for (int j = -1; j < sideCount && ne < 6; j++) {
   bool column = j < 0;
   int way = column ? 0 : sides[j];
   Vector3 dir = column ? lift : s.Ways[way];
   float high = s.High[way];
   // Ballistic rise time to the way's height: 20 m at 9.81 m/s² takes about 2.02 s.
   float riseTime = Mathf.Sqrt(2f * high / grav);
   float jetTime = Mathf.Max(Tune.SeaJetTime * riseTime, 0.2f);
   if (column && fountain) {
    // A fountain column takes the jet share for the vertical ways plus the curtain part of the
    // fall share. With spray on, the water goes to SetSpray instead, so the emitter carries none.
    ne = LayFountain(s, ne, root, dir, high, riseTime, grav, speedCap, thin, spray ? 0f : jetWater * (liftHigh / allHigh) + s.Water * fall * curtain);
   } else if (age < jetTime) {
    float rise = Mathf.Min(age / riseTime, 1f);
    float grown = 1f - (1f - rise) * (1f - rise);
    float left = 1f - age / jetTime;
    Vector3 jetDir = DirToWin((Vector3)(axisX * dir.x + axisY * dir.y + axisZ * dir.z)).normalized;
    float rootR = Mathf.Max((column ? Tune.SeaColumnWidth : Tune.SeaJetWidth) * s.Reach, 0.8f * cell);
    float flare = Mathf.Clamp(Tune.SeaJetFlare, 0f, 0.45f);
    // The length grows with the eased rise, but stays clipped inside the box and never below two
    // root radii.
    float length = Mathf.Max(Within(root, jetDir, column ? high / dir.y : s.Long[way]) * grown, 2f * rootR);
    float tipR = rootR + flare * length;
    float volume = 1.7278761f * length * (rootR * rootR + rootR * tipR + tipR * tipR) / 3f;
    // The column launches fast enough to reach its height along its tilt: 20 m gives sqrt(2 × 9.81
    // × 20) ≈ 19.8 m/s vertically, or 22 m/s along a way with y = 0.9.
    float launch = column ? Mathf.Sqrt(2f * grav * high) / dir.y : s.Speed[way];
    // The column speed is scaled up by the tip-to-root area ratio of the flared cone and fades as
    // the rise completes, capped at 1.2 times launch. Side jets fade linearly over their jet time.
    float speed = column ? Mathf.Min(Tune.SeaJetSpeed * launch * (1f - rise) * (tipR * tipR) / (rootR * rootR), 1.2f * launch)
                         : Tune.SeaJetSpeed * launch * left;
    speed = Mathf.Min(speed, speedCap);
    // 2(1 - age/jetTime)/jetTime integrates to 1 over jetTime, so each jet delivers its whole
    // water share.
    float rate = 2f * left / jetTime;
    Emitter jet = emitters[ne++];
    jet.Pos = root; jet.Dir = jetDir; jet.Radius = rootR; jet.Length = length; jet.Spread = -1f - flare; jet.Speed = speed;
    jet.Rate = 30f; jet.Volume = 0f; jet.Fuel = 0f; jet.Prod = 0f; jet.Vapor = Mathf.Max(Tune.SeaWet, 0f);
    jet.White = 0f; jet.Dust = 0f; jet.Soot = 0f;
    // Only a column from an underwater spout carries heat.
    jet.T = column && s.Under ? Tune.SeaGasHeat * rate : 0f;
    jet.Water = 1000f * jetWater * thin * ((column ? liftHigh : high) / allHigh) * rate / (rho * volume);
    jet.VNoise = 0.45f * speed + 1f; jet.SNoise = 0.5f; jet.NFreq = 1f / rootR; jet.NRate = Mathf.Max(speed / (2f * rootR), 2f);
    Sim.Emitters.Add(jet);
    // Soot rides the column on a separate emitter with its own linearly fading rate, which
    // integrates to s.Soot over sootTime.
    if (column && s.Soot > 0f && ne < 6) {
     float sootTime = Mathf.Max(Tune.SeaSootTime * jetTime, 0.2f);
     if (age < sootTime) {
      float sootRate = 2f * (1f - age / sootTime) / sootTime;
      Emitter soot = emitters[ne++];
      soot.Pos = root; soot.Dir = jetDir; soot.Radius = rootR; soot.Length = length; soot.Spread = -1f - flare; soot.Speed = speed;
      soot.Rate = 0f; soot.Volume = 0f; soot.T = 0f; soot.Fuel = 0f; soot.Prod = 0f; soot.Vapor = 0f;
      soot.White = 0f; soot.Dust = 0f; soot.Water = 0f;
      soot.Soot = 1000f * s.Soot * sootRate / (rho * volume);
      soot.VNoise = 0f; soot.SNoise = Mathf.Max(Tune.SeaSootPatch, 0f); soot.NFreq = 1.4f / rootR; soot.NRate = Mathf.Max(speed / (2f * rootR), 2f);
      Sim.Emitters.Add(soot);
     }
    }
   }
  }
  // By default the curtain falls between SeaFallFrom times the top time and 2.2 times it. With
  // drag, SprayGoes supplies the true apex time and the curtain runs until just after landing.
  float fallFrom = Mathf.Clamp(Tune.SeaFallFrom, 0.3f, 2f) * top;
  float fallTill = 2.2f * top;
  float v0, topTime, backTime;
  if (SprayGoes(Mathf.Max(s.High[0], 1f), grav, out v0, out topTime, out backTime) > 0f) {
   fallFrom = Mathf.Clamp(Tune.SeaFallFrom, 0.3f, 2f) * topTime;
   fallTill = 1.1f * backTime;
  }
  // swell = sin(π·phase) rises and falls across the window. fallRate = swell·π/(2·span) integrates
  // to 1 over that span, so the curtain and ring deliver their full shares.
  if (age > fallFrom && age < fallTill && Tune.SeaSurge > 0f) {
   float phase = (age - fallFrom) / (fallTill - fallFrom);
   float swell = Mathf.Sin(Mathf.PI * phase);
   float fallR = Mathf.Min(Mathf.Max(Tune.SeaColumnWidth * s.Reach + 0.25f * Mathf.Clamp(Tune.SeaJetFlare, 0f, 0.45f) * s.High[0], 2f * cell), 0.25f * Mathf.Min(Size.x, Size.z));
   float surge = Mathf.Min(Tune.SeaSurge * Mathf.Sqrt(2f * grav * s.High[0]) / 3f, speedCap) * swell;
   float fallRate = swell * Mathf.PI / (2f * (fallTill - fallFrom));
   float surgeHigh = Mathf.Min(Mathf.Max(2f * cell, Tune.SeaSurgeHigh * s.High[0]), 0.4f * Size.y);
   bool wide = Tune.SeaSurgeWide > 0f;
   if (ne < 6 && !fountain) {
    float fallHigh = Mathf.Max(Tune.SeaFallHigh, 0.1f) * s.High[0];
    // With SeaFallDrop, the curtain's height after the top time shrinks as the water falls
    // ballistically from its peak.
    if (Tune.SeaFallDrop > 0f && age > top) fallHigh = Mathf.Min(fallHigh, s.High[0] - 0.5f * grav * (age - top) * (age - top));
    float fallLength = Within(root, upWin, Mathf.Max(fallHigh, surgeHigh));
    float fallTip = fallR + 0.05f * fallLength;
    Emitter falling = emitters[ne++];
    // A negative speed drives the curtain downward along its axis.
    falling.Pos = root; falling.Dir = upWin; falling.Radius = fallR; falling.Length = fallLength; falling.Spread = -1.05f; falling.Speed = -surge;
    falling.Rate = 20f; falling.Volume = 0f; falling.T = 0f; falling.Fuel = 0f; falling.Prod = 0f; falling.Vapor = Mathf.Max(Tune.SeaWet, 0f);
    falling.Soot = 0f; falling.White = 0f; falling.Dust = 0f;
    falling.Water = 1000f * s.Water * thin * fall * curtain * fallRate / (rho * 0.55f * Mathf.PI * fallLength * (fallR * fallR + fallR * fallTip + fallTip * fallTip) / 3f);
    falling.VNoise = 0.3f * surge + 1f; falling.SNoise = 0.5f; falling.NFreq = 0.5f / fallR; falling.NRate = Mathf.Max(surge / (2f * fallR), 1f);
    Sim.Emitters.Add(falling);
   }
   // The wide sheet takes the part of the fall share that is not in the curtain. The ring below
   // then carries no water, so that share is counted once.
   if (wide && ne < 6 && fall > 0f && curtain < 1f) {
    Emitter sheet = emitters[ne++];
    sheet.Pos = new Vector3(root.x, root.y - 0.5f * cell, root.z); sheet.Dir = upWin; sheet.Radius = fallR; sheet.Length = surgeHigh; sheet.Spread = -1f; sheet.Speed = 0f;
    sheet.Rate = 0f; sheet.Volume = 0f; sheet.T = 0f; sheet.Fuel = 0f; sheet.Prod = 0f; sheet.Vapor = Mathf.Max(Tune.SeaWet, 0f);
    sheet.Soot = 0f; sheet.White = 0f; sheet.Dust = 0f;
    sheet.Water = 1000f * s.Water * thin * fall * (1f - curtain) * fallRate / (rho * 0.55f * Mathf.PI * fallR * fallR * surgeHigh);
    sheet.VNoise = 0f; sheet.SNoise = 0.8f; sheet.NFreq = 1.5f / surgeHigh; sheet.NRate = 4f;
    Sim.Emitters.Add(sheet);
   }
   // The ring gets a negative length along the up axis and spreads outward at 0.8 of the surge
   // speed.
   if (ne < 6 && (wide || fall > 0f)) {
    float ringR = Mathf.Min(Mathf.Max((wide ? Tune.SeaSurgeWide : 1.2f) * s.Reach, 3f * cell), 0.3f * Mathf.Min(Size.x, Size.z));
    Emitter ring = emitters[ne++];
    ring.Pos = new Vector3(root.x, root.y - 0.5f * cell, root.z); ring.Dir = upWin; ring.Radius = ringR; ring.Length = -surgeHigh; ring.Spread = -1f;
    ring.Speed = Mathf.Min(0.8f * surge, speedCap);
    ring.Rate = 20f; ring.Volume = 0f; ring.T = 0f; ring.Fuel = 0f; ring.Prod = 0f; ring.Vapor = Mathf.Max(Tune.SeaWet, 0f);
    ring.Soot = 0f; ring.White = 0f; ring.Dust = 0f;
    ring.Water = wide ? 0f : 1000f * s.Water * thin * fall * (1f - curtain) * fallRate / (rho * 0.6f * Mathf.PI * ringR * ringR * surgeHigh);
    ring.VNoise = 0.35f * surge + 1f; ring.SNoise = 0.6f; ring.NFreq = 1f / surgeHigh; ring.NRate = 4f;
    Sim.Emitters.Add(ring);
   }
  }
  return ne;
 }

 /// <summary>
 /// For spouts from parts, lays one soot emitter between VentAt and VentAt + VentFor. Nothing is
 /// laid outside that time, without soot, without vent speed, or once six slots are used.
 /// </summary>
 private int LayPartsGas(Spout s, int ne) {
  SprayParts parts = s.Parts;
  if (parts == null || !(s.Soot > 0f) || !(parts.VentSpeed > 0f) || ne >= 6) return ne;
  float cell = Sim.H;
  float age = s.Age;
  float from = parts.VentAt;
  float till = parts.VentAt + parts.VentFor;
  if (age < from || age > till) return ne;
  Vector3 at = ToWin(s.World);
  Vector3 root = new Vector3(at.x, Mathf.Max(at.y, GroundAt(at.x, at.z)) + 0.5f * cell, at.z);
  if (!Inside(root, 0f)) return ne;
  Vector3d axisX, axisY, axisZ;
  s.Axes(out axisX, out axisY, out axisZ);
  Vector3 up = DirToWin((Vector3)axisY).normalized;
  float radius = Mathf.Max(0.6f * parts.VentWide, cell);
  // The soot column grows at half VentSpeed from the start of venting, stops growing at half
  // VentSpeed times VentFor, is at least two radii long, and is clipped to the box.
  float length = Within(root, up, Mathf.Max(Mathf.Min(0.5f * parts.VentSpeed * (age - from), 0.5f * parts.VentSpeed * parts.VentFor), 2f * radius));
  float volume = 1.7278761f * radius * radius * length;
  // An even rate over the venting time, so s.Soot is spread uniformly across it. VentFor is
  // floored at 0.05 s.
  float rate = 1f / Mathf.Max(parts.VentFor, 0.05f);
  Emitter gas = emitters[ne++];
  gas.Pos = root; gas.Dir = up; gas.Radius = radius; gas.Length = length; gas.Spread = -1f; gas.Speed = 0f;
  gas.Rate = 0f; gas.Volume = 0f; gas.T = 0f; gas.Fuel = 0f; gas.Prod = 0f; gas.Vapor = 0f;
  gas.White = 0f; gas.Dust = 0f; gas.Water = 0f;
  gas.Soot = 1000f * s.Soot * rate / (Sim.RhoAmb * volume);
  gas.VNoise = 0f; gas.SNoise = Mathf.Max(Tune.SeaSootPatch, 0f); gas.NFreq = 1.4f / radius; gas.NRate = 2f;
  Sim.Emitters.Add(gas);
  return ne;
 }

 /// <summary>
 /// Hands one spout's spray to the sim as analytic parameters (the Spray fields) instead of
 /// emitters. It returns false, leaving those fields as they were, when spray is off, the spout is
 /// on another body, has no ways or has not started, has already landed, or cannot reach the box.
 /// </summary>
 private bool SetSpray(Spout s) {
  float cell = Sim.H;
  float age = s.Age;
  if (Tune.SeaSpray < 0.5f || s.Body != Body || s.Ways == null || s.Ways.Length == 0 || !(age > 0f)) return false;
  float grav = Mathf.Max((float)(s.Body.GeeASL * 9.81), 0.5f);
  Vector3 lift = Vector3.zero;
  float liftHigh = 0f;
  for (int w = 0; w < s.Ways.Length; w++)
   if (s.Ways[w].y > 0.85f) { lift += s.High[w] * s.Ways[w]; liftHigh += s.High[w]; }
  if (!(liftHigh > 0f)) { lift = Vector3.up; liftHigh = s.High[0]; }
  lift = lift.normalized;
  if (lift.y < 0.5f) lift = Vector3.up;
  lift = Upright(lift);
  float allHigh = liftHigh;
  int sideMax = Mathf.Clamp(Mathf.RoundToInt(Tune.SeaSideJets), 0, 4);
  int sideCount = 0;
  for (int w = 0; w < s.Ways.Length && sideCount < sideMax; w++)
   if (!(s.Ways[w].y > 0.85f)) { allHigh += s.High[w]; sideCount++; }
  float high = Mathf.Max(s.High[0], 1f);
  float v0, topTime, backTime;
  float drag = SprayGoes(high, grav, out v0, out topTime, out backTime);
  float launch = v0 / Mathf.Max(lift.y, 0.5f);
  // Spray ends at 1.05 times the landing time from SprayGoes.
  if (age >= 1.05f * backTime) return false;
  // flown is the drag-adjusted flight time that multiplies launch speed into distance, and fallen
  // is the drop. Without drag they are age and ½·g·age².
  float flown = age;
  float fallen = 0.5f * grav * age * age;
  if (drag > 0f) {
   flown = drag * (1f - Mathf.Exp(-age / drag));
   fallen = grav * drag * (age - flown);
  }
  Vector3 at = ToWin(s.World);
  float spallTill = Mathf.Max(Tune.SeaSpallTill, 0f) * topTime;
  float spallWide = Mathf.Max(Tune.SeaSpallWide, 0f) * s.Reach;
  bool spall = Tune.SeaSpall > 0f && spallWide > cell && age < spallTill;
  // Compares the horizontal reach (flight distance, or spall width if larger) with the box. A
  // spout whose spray cannot touch the box is rejected.
  float reach = Mathf.Max(launch * flown, spall ? spallWide : 0f);
  if (at.x + reach < 0f || at.z + reach < 0f || at.x - reach > Size.x || at.z - reach > Size.z) return false;
  Vector3d axisX, axisY, axisZ;
  s.Axes(out axisX, out axisY, out axisZ);
  Vector3 upWin = DirToWin((Vector3)axisY).normalized;
  Vector3 liftWin = DirToWin((Vector3)(axisX * lift.x + axisY * lift.y + axisZ * lift.z)).normalized;
  float lobe = Mathf.Max(Tune.SeaSprayLobe, 0.5f);
  float domeShare = Mathf.Clamp01(Tune.SeaSprayDome);
  float jets = Mathf.Clamp(Tune.SeaSprayJets, 0f, 0.9f);
  // The lobe spread grows from zero to SeaSpread degrees as age nears the apex time, with
  // SeaSpreadPow shaping the curve.
  float spread = Mathf.Clamp(Tune.SeaSpread, 0f, 60f) * Mathf.Deg2Rad
               * Mathf.Pow(Mathf.Clamp01(age / Mathf.Max(topTime, 0.1f)), Mathf.Clamp(Tune.SeaSpreadPow, 0.25f, 4f));
  float tip = Mathf.Clamp(Tune.SeaSpreadTip, 0f, 4f);
  float freq = Mathf.Max(Tune.SeaSprayJetFreq, 0.5f) / Mathf.Clamp(Tune.SeaJetWide, 0.2f, 1.5f) * Mathf.Clamp(Tune.SeaSpreadFill, 0f, 2f);
  // More spread leaves fewer distinct jets: jetsLeft = jets / (1 + spread·freq/(1 + tip)).
  float jetsLeft = jets / (1f + spread * freq / (1f + tip));
  float spreadSum = 0f;
  float plainSum = 0f;
  // Midpoint sums over 64 elevation steps from 0 to π/2 of the lobe shape times sin θ, once with
  // the spread applied and once without.
  for (int i = 0; i < 64; i++) {
   float theta = (i + 0.5f) * 0.5f * Mathf.PI / 64f;
   float cos = Mathf.Cos(theta);
   spreadSum += Mathf.Max(Mathf.Pow(Mathf.Cos(Mathf.Max(theta - spread, 0f)), lobe), domeShare * Mathf.Sqrt(cos)) * Mathf.Sin(theta);
   plainSum += Mathf.Max(Mathf.Pow(cos, lobe), domeShare * Mathf.Sqrt(cos)) * Mathf.Sin(theta);
  }
  // The same constant scales both sums. It cancels in the ratio passed to SpraySpread, but not in
  // SprayLoad's divisor.
  spreadSum *= 0.15421258f;
  plainSum *= 0.15421258f;
  float dome = Mathf.Clamp01(Tune.SeaDome);
  float fall = Mathf.Clamp(Tune.SeaFall, 0f, 1f - dome);
  float curtain = Mathf.Clamp01(Tune.SeaCurtain);
  // Spray water is the dome share plus the vertical jets' share plus the curtain part of the fall,
  // times SeaSprayMore.
  float water = s.Water * Mathf.Max(Tune.SeaSprayMore, 0f) * (dome + (1f - dome - fall) * (liftHigh / allHigh) + fall * curtain);
  float thin = Mathf.Min(1f, Mathf.Max(Tune.SeaWaterCell, 0.1f) / cell);
  // With SeaThinOwn, thinning uses the owner window's cell size rather than this one's, so the
  // same spout loads equally in each window.
  float ownCell = Tune.SeaThinOwn > 0.5f && s.Owner != null && s.Owner.Sim != null ? Mathf.Max(s.Owner.Sim.H, 0.1f) : cell;
  float ownThin = Mathf.Min(1f, Mathf.Max(Tune.SeaWaterCell, 0.1f) / ownCell);
  bool oneJets = Tune.SeaJetsOne > 0.5f;
  float jetWide = Mathf.Clamp(Tune.SeaJetWide, 0.2f, 1.5f);
  // Cubed gap factor: more jets, or a wider jet setting in one-jet mode, leaves less open area and
  // raises the load per unit area.
  float gaps = Mathf.Pow(1f - (oneJets ? Mathf.Clamp(0.82f - 0.7f * (jetWide - 0.6f), 0.4f, 0.95f) : 0.75f) * jetsLeft, 3f);
  Sim.SprayAt = new Vector4(at.x, at.y, at.z, flown);
  // The w component is 2·fallen/flown². Without drag this is 2·(½·g·t²)/t² = g.
  Sim.SprayUp = new Vector4(upWin.x, upWin.y, upWin.z, 2f * fallen / Mathf.Max(flown * flown, 1e-6f));
  Sim.SprayAxis = new Vector4(liftWin.x, liftWin.y, liftWin.z, launch);
  Sim.SprayLobe = new Vector4(lobe, domeShare, jets, Mathf.Max(Tune.SeaSprayJetFreq, 0.5f));
  Sim.SpraySpread = new Vector4(spread, tip, spread > 0f ? plainSum / Mathf.Max(spreadSum, 1e-6f) : 1f, freq);
  Sim.SprayLoad = new Vector4(1000f * water * ownThin / (launch * spreadSum * Sim.RhoAmb * gaps), Mathf.Max(ownCell, 0.1f * s.Reach),
                              Mathf.Max(Tune.SeaSprayMost, 0f) * thin, Mathf.Max(Tune.SeaSprayMist, 0f) * ownThin);
  // slow is the remaining speed fraction under drag, and sinkSpeed the fall speed reached. Without
  // drag they are 1 and g·age.
  float slow = drag > 0f ? Mathf.Exp(-age / drag) : 1f;
  float sinkSpeed = drag > 0f ? grav * drag * (1f - slow) : grav * age;
  Sim.SprayCarry = new Vector4(Mathf.Max(Tune.SeaCarry, 0f), slow, sinkSpeed, Mathf.Max(Tune.SeaSprayMost, 0f) * ownThin);
  float surgeHigh = Mathf.Min(Mathf.Max(2f * cell, Tune.SeaSurgeHigh * high), 0.4f * Size.y);
  // Before the fall time, the floor height term is -4 cells. After it, the term is the surge
  // height.
  Sim.SprayFloor = new Vector4(Vector3.Dot(at, upWin), age > Mathf.Clamp(Tune.SeaFallFrom, 0.3f, 2f) * topTime ? surgeHigh : -4f * cell,
                               2f * cell, Mathf.Clamp(Tune.SeaSprayFast, 0f, 4f));
  // Seed from the spout's latitude and longitude, so one spout keeps the same pattern every step.
  Sim.SpraySeed = (float)(Math.Abs(s.Lat * 7919.0 + s.Lon * 104729.0) % 613.0);
  Sim.SprayJet = new Vector4(jetWide, Mathf.Clamp01(Tune.SeaJetLeast), Mathf.Clamp01(Tune.SeaJetMiddle), oneJets ? 1f : 0f);
  // Keeps the y component that SetSources set from SeaRain, and replaces the others.
  Sim.SprayGrey = new Vector4(Mathf.Max(Tune.SeaSprayGrey, 0f), Sim.SprayGrey.y, Mathf.Clamp(Tune.SeaSprayTip, 0f, 0.6f), Mathf.Clamp(Tune.SeaSprayTipTop, 0f, 0.99f));
  Sim.SprayBillow = new Vector4(Mathf.Clamp(Tune.SeaSprayBillow, 0f, 0.5f), Mathf.Clamp(Tune.SeaBillowOut, 0f, 3f),
                                Mathf.Clamp(Tune.SeaBillowLeast, 1f, 16f), Mathf.Clamp(Tune.SeaSprayRim, 0f, 0.5f));
  // Spall width grows from 0.7 to full over 0.5 s. Its strength eases in over 0.15 s and eases out
  // across the last 40% of spallTill; outside spall the vector is zero.
  Sim.Spall = spall
   ? new Vector4(spallWide * Mathf.Lerp(0.7f, 1f, Mathf.Clamp01(age / 0.5f)), cell,
                 Tune.SeaSpall * thin * Mathf.SmoothStep(0f, 1f, age / 0.15f)
                 * (1f - Mathf.SmoothStep(0f, 1f, (age - 0.6f * spallTill) / Mathf.Max(0.4f * spallTill, 0.001f))), 1f)
   : Vector4.zero;
  return true;
 }

 /// <summary>
 /// Limits a way's lean from vertical to SeaLeanMost degrees (at most 60) by slerping from up
 /// toward it. A 40° lean with a 20° limit slerps halfway, to 20°. Leans within the limit, or tiny
 /// ones, come back unchanged.
 /// </summary>
 private static Vector3 Upright(Vector3 way) {
  float most = Mathf.Clamp(Tune.SeaLeanMost, 0f, 60f) * Mathf.Deg2Rad;
  float lean = Mathf.Acos(Mathf.Clamp(way.y, -1f, 1f));
  if (!(lean > most) || !(lean > 1e-4f)) return way;
  return Vector3.Slerp(Vector3.up, way, most / lean).normalized;
 }

 /// <summary>
 /// Ballistic timing for a shot that must reach height high under gravity g. It returns the launch
 /// speed, apex time and landing time, and gives tau as its result, or 0 when drag is off.
 /// </summary>
 private static float SprayGoes(float high, float g, out float v0, out float top, out float back) {
  float rise = Mathf.Sqrt(2f * high / g);
  float drag = Tune.SeaSprayDrag;
  if (!(drag > 0.01f) || Tune.SeaSpray < 0.5f) {
   v0 = g * rise; top = rise; back = 2f * rise;
   return 0f;
  }
  float tau = drag * rise;
  // With linear drag of time constant tau, the apex height satisfies high/(g·tau²) = x - ln(1 +
  // x), where x = v0/(g·tau).
  float lift = high / (g * tau * tau);
  float x = lift + Mathf.Sqrt(2f * lift) + 1f;
  // Newton's method on f(x) = x - ln(1+x) - lift, with f' = x/(1+x), starting from a series guess.
  // The floor of 0.001 keeps x positive.
  for (int i = 0; i < 16; i++) x = Mathf.Max(x - (x - Mathf.Log(1f + x) - lift) * (1f + x) / x, 0.001f);
  v0 = g * tau * x;
  // Apex time under drag is tau·ln(1 + x).
  top = tau * Mathf.Log(1f + x);
  float y = x + 1f;
  // Landing time is the fixed point of y = (x+1)(1 - e^-y), iterated 24 times from y = x + 1.
  for (int i = 0; i < 24; i++) y = (x + 1f) * (1f - Mathf.Exp(-y));
  back = tau * y;
  return tau;
 }

 /// <summary>
 /// Lays the fountain column as one emitter whose speed varies along its length, from rootSpeed at
 /// the root to tipSpeed at the tip (through Grad). It adds an optional soot emitter, and lays
 /// nothing once the water has landed or the pool has six entries.
 /// </summary>
 private int LayFountain(Spout s, int ne, Vector3 root, Vector3 way, float high, float Tm, float g, float uCap, float thin, float water) {
  float age = s.Age;
  float cell = Sim.H;
  float rho = Sim.RhoAmb;
  float v0, top, back;
  float tau = SprayGoes(high, g, out v0, out top, out back);
  if (ne >= 6 || !(Tm > 0f) || age >= back) return ne;
  Vector3d axisX, axisY, axisZ;
  s.Axes(out axisX, out axisY, out axisZ);
  Vector3 dir = DirToWin((Vector3)(axisX * way.x + axisY * way.y + axisZ * way.z)).normalized;
  // Age is floored at 0.05 s so that flown below can never be zero.
  float time = Mathf.Max(age, 0.05f);
  float phase = Mathf.Min(time / Tm, 2f);
  float rise = Mathf.Max(way.y, 0.5f);
  float rootR = Mathf.Max(Tune.SeaColumnWidth * s.Reach, 0.8f * cell);
  float flare = Mathf.Clamp(Tune.SeaJetFlare, 0f, 0.45f);
  // Without drag the top follows high·(2p - p²), with p = t/Tm. p = 0.5 gives 0.75·high, the peak
  // is at p = 1, and at p = 2 the top is back down.
  float height = high * Mathf.Max(2f * phase - phase * phase, 0f);
  float rootSpeed = -0.5f * g * time;
  float tipSpeed = g * Tm * (1f - phase);
  // With drag, height, root speed and tip speed come from the same exponential solution as
  // SprayGoes.
  if (tau > 0f) {
   float decay = Mathf.Exp(-time / tau);
   float flown = tau * (1f - decay);
   float sunk = g * tau * (time - flown);
   float lost = g * tau * (1f - decay);
   height = Mathf.Max(v0 * flown - sunk, 0f);
   rootSpeed = sunk * decay / flown - lost;
   tipSpeed = v0 * decay - lost;
  }
  float length = Mathf.Max(Within(root, dir, height / rise), 2f * cell);
  float tipR = rootR + flare * length;
  float volume = 1.7278761f * length * (rootR * rootR + rootR * tipR + tipR * tipR) / 3f;
  float gain = Mathf.Max(Tune.SeaJetSpeed, 0f);
  float rootU = Mathf.Clamp(gain * rootSpeed / rise, -uCap, uCap);
  float tipU = Mathf.Clamp(gain * tipSpeed / rise, -uCap, uCap);
  // (2 - p)/(2·Tm) falls linearly to zero at p = 2 and integrates to 1 over 2·Tm, delivering the
  // whole water share.
  float rate = (2f - phase) / (2f * Tm);
  Emitter jet = emitters[ne++];
  jet.Pos = root; jet.Dir = dir; jet.Radius = rootR; jet.Length = length; jet.Spread = -1f - flare; jet.Speed = rootU;
  // Speed gradient per metre, so the emitter's speed runs from rootU at the root to tipU at the
  // tip.
  jet.Grad = (tipU - rootU) / length;
  jet.Rate = 20f; jet.Volume = 0f; jet.Fuel = 0f; jet.Prod = 0f; jet.Vapor = Mathf.Max(Tune.SeaWet, 0f);
  jet.White = 0f; jet.Dust = 0f; jet.Soot = 0f;
  jet.T = s.Under ? Tune.SeaGasHeat * rate : 0f;
  jet.Water = 1000f * water * thin * rate / (rho * volume);
  float fastest = Mathf.Max(Mathf.Abs(rootU), Mathf.Abs(tipU));
  jet.VNoise = 0.45f * fastest + 1f; jet.SNoise = 0.6f; jet.NFreq = 1.2f / rootR; jet.NRate = Mathf.Max(fastest / (2f * rootR), 2f);
  Sim.Emitters.Add(jet);
  float sootTime = Mathf.Max(Tune.SeaSootTime * Tm, 0.2f);
  if (s.Soot > 0f && age < sootTime && ne < 6) {
   float sootRate = 2f * (1f - age / sootTime) / sootTime;
   Emitter soot = emitters[ne++];
   soot.Pos = root; soot.Dir = dir; soot.Radius = rootR; soot.Length = length; soot.Spread = -1f - flare; soot.Speed = rootU;
   soot.Grad = 0f;
   soot.Rate = 0f; soot.Volume = 0f; soot.T = 0f; soot.Fuel = 0f; soot.Prod = 0f; soot.Vapor = 0f;
   soot.White = 0f; soot.Dust = 0f; soot.Water = 0f;
   soot.Soot = 1000f * s.Soot * sootRate / (rho * volume);
   soot.VNoise = 0f; soot.SNoise = Mathf.Max(Tune.SeaSootPatch, 0f); soot.NFreq = 1.4f / rootR; soot.NRate = Mathf.Max(fastest / (2f * rootR), 2f);
   Sim.Emitters.Add(soot);
  }
  return ne;
 }

 /// <summary>
 /// Shortens L so the segment from root along d stays at least one cell inside every face. Example:
 /// size.x 128 m, cells 2 m, root.x 100, d.x 0.5 gives (128 - 2 - 100)/0.5 = 52. The result is
 /// never under two cells, even when root already sits near a face.
 /// </summary>
 private float Within(Vector3 root, Vector3 d, float L) {
  Vector3 size = Size;
  for (int a = 0; a < 3; a++)
   if (d[a] > 1e-3f) L = Mathf.Min(L, (size[a] - Sim.H - root[a]) / d[a]);
   else if (d[a] < -1e-3f) L = Mathf.Min(L, (Sim.H - root[a]) / d[a]);
  return Mathf.Max(L, 2f * Sim.H);
 }

 /// <summary>
 /// Share of a blast's dirt thrown as earth jets. It is stored in b.JetShare, so a non-negative
 /// value there is returned unchanged and the share is fixed at the first call.
 /// </summary>
 public float JetShare(Blast b) {
  if (b.JetShare >= 0f) return b.JetShare;
  float share = 0f;
  if (Tune.EarthJets > 0.5f && b.Bang > 0.5f && b.Dirt > 0f && Sim.Ground) {
   Vector3 at = ToWin(b.World);
   float size = Mathf.Pow(Mathf.Max(b.Mass * b.Bang, 0.001f), 1f / 3f);
   float above = Mathf.Max(at.y - GroundAt(at.x, at.z) - Sim.H, 0f);
   // The share falls linearly with height above ground against 1.2 times the cube root of mass ×
   // bang. For 1000 with bang 1 (size 10), a blast 6 m above after the one-cell allowance gets
   // half of EarthJetShare.
   share = Mathf.Clamp01(Tune.EarthJetShare) * Mathf.Clamp01(1f - above / (1.2f * size));
  }
  b.JetShare = share;
  return share;
 }

 public float JetRoot(float size) {
  return Mathf.Max(Tune.EarthJetWidth * size, 0.8f * Sim.H);
 }

 /// <summary>
 /// Picks the blast's earth jets once and stores their ways and lengths in the blast, so later
 /// steps reuse them. Ways are drawn in the blast's own axes; lengths are clipped to this window's
 /// box.
 /// </summary>
 private void MakeJets(Blast b, float size, Vector3 root, float share) {
  // 3 plus 1.5 jets per unit size, clamped to 3..6: size 1 gives 4, and size 2 gives 6.
  int n = Mathf.Clamp((int)(3f + 1.5f * size), 3, 6);
  b.JetWay = new Vector3[n]; b.JetLong = new float[n];
  // A fixed seed from EarthJetSeed, or else from the blast's position, so the same blast draws the
  // same jets.
  System.Random luck = new System.Random(Tune.EarthJetSeed > 0.5f ? (int)Tune.EarthJetSeed * 7919 + (int)(10f * b.Mass)
                                                                  : (int)(b.Lat * 1e7) * 31 + (int)(b.Lon * 1e7));
  Func<float, float, float> Draw = (float lo, float hi) => lo + (hi - lo) * (float)luck.NextDouble();
  Vector3d fw, fl, fh;
  b.Axes(out fw, out fl, out fh);
  Vector3 sz = Size;
  float azimuth = Draw(0f, 2f * Mathf.PI), longest = 0f, shortest = float.MaxValue;
  for (int k = 0; k < n; k++) {
   // Azimuths are evenly spaced from a random start, each jittered by up to 0.3 of its slot.
   float az = azimuth + (k + Draw(-0.3f, 0.3f)) * 2f * Mathf.PI / n;
   float el = Draw(0.78f, 1.35f);    // 45 to 77 degrees above level
   Vector3 u = new Vector3(Mathf.Cos(az) * Mathf.Cos(el), Mathf.Sin(el), Mathf.Sin(az) * Mathf.Cos(el));
   // Length is 3 to 8 times size, shortened to 0.6 for the lowest elevations. Size 2 with a draw
   // of 5 gives 10 m when steep and 6 m when shallow.
   float cap = size * Draw(3f, 8f) * Mathf.Lerp(0.6f, 1f, (el - 0.78f) / 0.57f);
   Vector3 w = DirToWin((Vector3)(fw * u.x + fl * u.y + fh * u.z)).normalized;
   // The same face clipping as Within, done inline on the window direction.
   for (int a = 0; a < 3; a++)
    if (w[a] > 1e-3f) cap = Mathf.Min(cap, (sz[a] - Sim.H - root[a]) / w[a]);
    else if (w[a] < -1e-3f) cap = Mathf.Min(cap, (Sim.H - root[a]) / w[a]);
   b.JetWay[k] = u; b.JetLong[k] = Mathf.Max(cap, 2f * Sim.H);
   longest = Mathf.Max(longest, b.JetLong[k]); shortest = Mathf.Min(shortest, b.JetLong[k]);
  }
  Debug.Log("[LanriTo] the explosive digs: " + n + " jets of earth " + shortest.ToString("F0") + " to "
   + longest.ToString("F0") + " m long, " + (2f * JetRoot(size)).ToString("F1") + " m wide at the root and widening "
   + (2f * Tune.EarthJetFlare).ToString("F2") + " m a metre, in cells of "
   + Sim.H.ToString("F1") + " m, " + (b.Dirt * share).ToString("F1") + " kg of its "
   + b.Dirt.ToString("F1") + " kg of dust in them");
 }

 /// <summary>
 /// Zero inside the box; otherwise the straight-line distance from the point to the box.
 /// </summary>
 public float Distance(Vector3d world) {
  Vector3 at = ToWin(world);
  Vector3 size = Size;
  Vector3 outside = new Vector3(Mathf.Max(Mathf.Max(-at.x, at.x - size.x), 0f),
                                Mathf.Max(Mathf.Max(-at.y, at.y - size.y), 0f),
                                Mathf.Max(Mathf.Max(-at.z, at.z - size.z), 0f));
  return outside.magnitude;
 }

 /// <summary>
 /// Exact comparison of body and anchor. Windows built from one another match; independently
 /// anchored ones match only if their doubles agree exactly.
 /// </summary>
 public bool SameFrame(Window o) {
  return o.Body == Body && o.lat == lat && o.lon == lon && o.alt == alt;
 }

 public bool SameGrid(Window o) {
  return SameFrame(o) && o.Sim.H == Sim.H;
 }

 /// <summary>
 /// Strict overlap test in frame coordinates; boxes that only touch at a face do not meet.
 /// </summary>
 private bool BoxesMeet(Window o) {
  Vector3 p = Sim.Origin, q = o.Sim.Origin, sa = Size, sb = o.Size;
  return p.x < q.x + sb.x && q.x < p.x + sa.x && p.y < q.y + sb.y && q.y < p.y + sa.y && p.z < q.z + sb.z && q.z < p.z + sa.z;
 }

 public bool Overlaps(Window o) {
  return SameGrid(o) && BoxesMeet(o);
 }

 /// <summary>
 /// Copies fluid from an overlapping window on the same frame. It returns false when the frames
 /// differ, the boxes miss, or the cell sizes are neither equal nor in a 2:1 ratio (this one
 /// coarser).
 /// </summary>
 public bool TakeFrom(Window o) {
  if (!SameFrame(o) || !BoxesMeet(o)) return false;
  bool same = o.Sim.H == Sim.H;
  // Other cell ratios are refused: this window's cells must be exactly twice the other's, within 1
  // mm.
  if (!same && Mathf.Abs(Sim.H - 2f * o.Sim.H) >= 0.001f) return false;
  if (!same) {
   Vector3 lo = (o.Sim.Origin - Sim.Origin) / Sim.H;
   // Marks the finer window's extent in this window's cells. A 64-cell fine window spans 32 coarse
   // cells from its offset.
   Sim.NoteFiner(lo, lo + new Vector3(o.Sim.Nx, o.Sim.Ny, o.Sim.Nz) * (o.Sim.H / Sim.H));
  }
  // The source's Version goes in the high 32 bits and this window's Steps in the low bits. With
  // LazyTakes, an unchanged stamp means the same data was already copied this step.
  long stamp = (long)o.Version << 32 | (uint)Steps;
  long last;
  if (Tune.LazyTakes > 0.5f && took.TryGetValue(o, out last) && last == stamp) return true;
  // This window's origin expressed in the source's cells, rounded to whole cells.
  Vector3 offset = (Sim.Origin - o.Sim.Origin) / o.Sim.H;
  Vector3Int cells = new Vector3Int(Mathf.RoundToInt(offset.x), Mathf.RoundToInt(offset.y), Mathf.RoundToInt(offset.z));
  if (same) Sim.Overlay(o.Sim, cells);
  else Sim.TakeFiner(o.Sim, cells, Tune.RimFlux > 0.5f);
  took[o] = stamp;
  // Bumped after copying, so any window taking from this one sees new data.
  Version++;
  return true;
 }

 /// <summary>
 /// Drops the stored stamp, so the next TakeFrom from that window copies regardless.
 /// </summary>
 public void Forget(Window o) {
  took.Remove(o);
 }

 /// <summary>
 /// Passes this window's corner expressed in the other window's coordinates.
 /// </summary>
 public void Adopt(Window o, bool exact = false) {
  Sim.Adopt(o.Sim, o.ToWin(CornerWorld), exact);
 }

 /// <summary>
 /// True when the enclosing window is awake and feeding and the emitter's midpoint lies inside it.
 /// For a positive length that is half the length along its direction; otherwise it is its
 /// position.
 /// </summary>
 private bool Under(Emitter e) {
  if (Over == null || Over.Asleep || !Over.Feeds) return false;
  Vector3 middle = e.Pos + (e.Length > 0f ? e.Dir.normalized * (0.5f * e.Length) : Vector3.zero);
  return Over.Inside(middle + Sim.Origin - Over.Sim.Origin, 0f);
 }

 /// <summary>
 /// Height uses &gt;=, so a point exactly on the floor counts as inside; the sides are strict.
 /// </summary>
 private bool Inside(Vector3 p, float margin) {
  Vector3 size = Size;
  return p.x > -margin && p.y >= -margin && p.z > -margin && p.x < size.x + margin && p.y < size.y + margin && p.z < size.z + margin;
 }

 /// <summary>
 /// Raycasts the terrain under each column, raises sea columns to sea level, optionally sinks the
 /// floor, then rebuilds the solid mask. An all-empty mask is passed to the sim as null.
 /// </summary>
 public void ScanGround(bool sink) {
  int nx = Sim.Nx, nz = Sim.Nz, ny = Sim.Ny;
  float h = Sim.H;
  // Allocated once per window; the cell counts never change, so the arrays are reused by later
  // rescans.
  if (ground == null) {
   ground = new float[nx * nz];
   solid = new byte[nx * ny * nz];
  }
  if (Tune.GroundBatch > 0.5f) GroundBatched(nx, nz, h, 300f);
  else GroundOneByOne(nx, nz, h, 300f, ground);
  if (Tune.SeaAir > 0.5f && Body.ocean) {
   // Sea level sits at frame height -alt.
   float sea = (float)(-alt);
   // Offshore means the anchor is at most 1 m up and the terrain at the anchor is below sea level.
   // Only then are columns that found no ground also treated as sea.
   bool offshore = alt < 1.0 && Body.TerrainAltitude(lat, lon, true) < 0.0;
   int wet = 0;
   for (int i = 0; i < nx * nz; i++)
    if (ground[i] < sea && (ground[i] > -1000f || offshore)) { ground[i] = sea; wet++; }
   // AtSea when more than half the columns are wet: over 2048 of 4096 on a 64 × 64 grid.
   AtSea = 2 * wet > nx * nz;
  } else {
   AtSea = false;
  }
  // The lowest ground starts at 0, so sinking can only lower the floor.
  float lowest = 0f;
  for (int i = 0; i < nx * nz; i++)
   if (ground[i] > -1000f) lowest = Mathf.Min(lowest, ground[i]);
  if (sink && Sim.Ground) {
   // The floor drops to the lowest ground, rounded down to a multiple of two cells and no deeper
   // than -24 m. Lowest -5 with 2 m cells gives floor(-1.25) × 4 = -8.
   float floor = Mathf.Max(Mathf.Floor(lowest / (2f * h)) * 2f * h, -24f);
   Sim.FloorY = floor;
   Sim.Origin.y = floor;
   Light.GroundY = 0f;
  }
  bool any = false;
  for (int z = 0; z < nz; z++)
   for (int x = 0; x < nx; x++) {
    float top = ground[x + nx * z];
    // Ground is raised by GroundFloat, but at most half a cell, before being cut into rows.
    float lift = Mathf.Min(Tune.GroundFloat, 0.5f * h);
    // Rows below the ground, with 0.001 absorbing rounding. Ground 5.9 m above the origin with a
    // 0.5 lift and 2 m cells gives floor(3.2) = 3 rows; a missing column gets none.
    int rows = top < -1000f ? 0 : Mathf.Clamp(Mathf.FloorToInt((top - Sim.Origin.y + lift) / h + 0.001f), 0, ny);
    for (int y = 0; y < ny; y++) solid[x + nx * (y + ny * z)] = (byte)(y < rows ? 1 : 0);
    any |= rows > 0;
   }
  Sim.SetSolid(any ? solid : null);
 }

 /// <summary>
 /// Ray start above a column at frame height above. q &lt; 0 puts one ray at the centre; q 0..3 put
 /// rays at the quarter points of a 2 × 2 grid, with bit 0 choosing x and bit 1 choosing z.
 /// </summary>
 private Vector3 GroundRayFrom(int x, int z, int q, float h, float above) {
  Vector3 from = q < 0
   ? new Vector3(Sim.Origin.x + (x + 0.5f) * h, above, Sim.Origin.z + (z + 0.5f) * h)
   : new Vector3(Sim.Origin.x + (x + 0.25f + 0.5f * (q & 1)) * h, above, Sim.Origin.z + (z + 0.25f + 0.5f * (q >> 1)) * h);
  return (Vector3)FrameToWorld(from);
 }

 /// <summary>
 /// One ray per column for cells under 4 m. Coarser cells cast four rays and keep the second-lowest
 /// hit, so one hit standing apart from the other three does not set the column alone.
 /// </summary>
 private void GroundOneByOne(int nx, int nz, float h, float above, float[] into) {
  Vector3 down = -(Vector3)ey;
  RaycastHit hit;
  for (int z = 0; z < nz; z++)
   for (int x = 0; x < nx; x++) {
    float value;
    if (h < 4f) {
     value = Physics.Raycast(GroundRayFrom(x, z, -1, h, above), down, out hit, above + 200f, TerrainMask) ? above - hit.distance : -10000f;
    } else {
     float low = 1e9f, second = 1e9f;
     int hits = 0;
     for (int q = 0; q < 4; q++)
      if (Physics.Raycast(GroundRayFrom(x, z, q, h, above), down, out hit, above + 200f, TerrainMask)) {
       float top = above - hit.distance;
       hits++;
       if (top < low) { second = low; low = top; }
       else if (top < second) second = top;
      }
     // Hits at 3, 5, 4 and 6 m give 4. A single hit is used as is, and no hits give -10000.
     value = hits == 0 ? -10000f : hits == 1 ? low : second;
    }
    into[x + nx * z] = value;
   }
 }

 /// <summary>
 /// The same scan as GroundOneByOne, but cast as one batch of raycast jobs.
 /// </summary>
 private void GroundBatched(int nx, int nz, float h, float above) {
  int per = h < 4f ? 1 : 4;
  int count = nx * nz * per;
  Vector3 down = -(Vector3)ey;
  // Syncs the transforms first, so the jobs see colliders where they are now.
  if (Physics.autoSyncTransforms) Physics.SyncTransforms();
  System.Diagnostics.Stopwatch watch = VolumetricExplosions.Lab.Chatty && groundChecks < 12 ? System.Diagnostics.Stopwatch.StartNew() : null;
  NativeArray<RaycastCommand> commands = new NativeArray<RaycastCommand>(count, Allocator.TempJob, NativeArrayOptions.UninitializedMemory);
  // Cleared memory makes a missed ray read as a zero normal, which is how misses are told apart
  // below.
  NativeArray<RaycastHit> hits = new NativeArray<RaycastHit>(count, Allocator.TempJob, NativeArrayOptions.ClearMemory);
  try {
   int n = 0;
   for (int z = 0; z < nz; z++)
    for (int x = 0; x < nx; x++)
     for (int q = 0; q < per; q++)
      commands[n++] = new RaycastCommand(GroundRayFrom(x, z, per == 1 ? -1 : q, h, above), down, above + 200f, TerrainMask, 1);
   JobHandle job = RaycastCommand.ScheduleBatch(commands, hits, 32, default(JobHandle));
   job.Complete();
   for (int col = 0, at = 0; col < nx * nz; col++, at += per) {
    if (per == 1) {
     RaycastHit hit = hits[at];
     ground[col] = hit.normal != Vector3.zero ? above - hit.distance : -10000f;
    } else {
     float low = 1e9f, second = 1e9f;
     int found = 0;
     for (int q = 0; q < 4; q++) {
      RaycastHit hit = hits[at + q];
      if (hit.normal == Vector3.zero) continue;
      float top = above - hit.distance;
      found++;
      if (top < low) { second = low; low = top; }
      else if (top < second) second = top;
     }
     ground[col] = found == 0 ? -10000f : found == 1 ? low : second;
    }
   }
  } finally {
   // Both native arrays are released here whether or not scheduling or reading threw.
   commands.Dispose();
   hits.Dispose();
  }
  // In chatty mode, for the first 12 scans of all windows, the same scan is repeated one ray at a
  // time. The log compares times and columns that differ by more than 1 cm.
  if (watch == null) return;
  double batched = watch.Elapsed.TotalMilliseconds;
  float[] check = new float[nx * nz];
  watch.Reset();
  watch.Start();
  GroundOneByOne(nx, nz, h, above, check);
  double single = watch.Elapsed.TotalMilliseconds;
  int differ = 0;
  float most = 0f;
  for (int i = 0; i < check.Length; i++) {
   float gap = Mathf.Abs(check[i] - ground[i]);
   if (gap > 0.01f) { differ++; most = Mathf.Max(most, gap); }
  }
  groundChecks++;
  Debug.Log("[LanriTo] ground scan of a " + h.ToString("0.##") + " m window: " + count + " rays in " + batched.ToString("F1")
   + " ms as one batch, " + single.ToString("F1") + " ms one by one; columns that differ " + differ
   + (differ > 0 ? " (by up to " + most.ToString("F2") + " m)" : ""));
 }

 public bool HasGround { get { return ground != null; } }

 /// <summary>
 /// Diagnostic text on the scanned ground's range and solid cell count. Column heights are listed
 /// only when between 1 and 40 cells are solid.
 /// </summary>
 public string GroundNote() {
  if (ground == null) return "ground not scanned";
  float low = float.MaxValue, high = float.MinValue;
  int missing = 0, cells = 0;
  foreach (float top in ground)
   if (top < -1000f) missing++;
   else { low = Mathf.Min(low, top - Sim.Origin.y); high = Mathf.Max(high, top - Sim.Origin.y); }
  if (solid != null)
   foreach (byte cell in solid)
    if (cell != 0) cells++;
  int middle = Sim.Nx / 2 + Sim.Nx * (Sim.Nz / 2);
  string columns = "";
  if (solid != null && cells > 0 && cells <= 40)
   for (int z = 0; z < Sim.Nz; z++)
    for (int x = 0; x < Sim.Nx; x++) {
     int rows = 0;
     for (int y = 0; y < Sim.Ny; y++)
      if (solid[x + Sim.Nx * (y + Sim.Ny * z)] != 0) rows = y + 1;
     if (rows > 0)
      columns = columns + " [" + ((x + 0.5f) * Sim.H).ToString("F0") + ", " + ((z + 0.5f) * Sim.H).ToString("F0") + ": " + (rows * Sim.H).ToString("F0") + " m]";
    }
  return "ground " + low.ToString("F1") + " to " + high.ToString("F1") + " m above the window's floor ("
   + (ground[middle] - Sim.Origin.y).ToString("F1") + " at its middle), " + cells + " solid cells of " + (Sim.Nx * Sim.Ny * Sim.Nz)
   + (columns.Length > 0 ? " in columns" + columns : "")
   + (missing > 0 ? ", " + missing + " columns found no ground" : "");
 }

 /// <summary>
 /// Ground height at window coordinates wx, wz, relative to the box's bottom. Points outside read
 /// the nearest edge column, and the result is never below the floor; unscanned or missing ground
 /// reads as the floor.
 /// </summary>
 public float GroundAt(float wx, float wz) {
  float floor = Sim.FloorY - Sim.Origin.y;
  if (ground == null) return floor;
  int x = Mathf.Clamp((int)(wx / Sim.H), 0, Sim.Nx - 1);
  int z = Mathf.Clamp((int)(wz / Sim.H), 0, Sim.Nz - 1);
  float top = ground[x + Sim.Nx * z];
  return top < -1000f ? floor : Mathf.Max(top - Sim.Origin.y, floor);
 }

 /// <summary>
 /// Lowest scanned ground among the columns within radius of a point. It returns the floor when no
 /// column there found ground, and never goes below it.
 /// </summary>
 private float GroundLow(float wx, float wz, float radius) {
  float floor = Sim.FloorY - Sim.Origin.y;
  if (ground == null) return floor;
  float h = Sim.H;
  float low = 1e9f;
  int r = Mathf.CeilToInt(radius / h);
  int cx = (int)(wx / h), cz = (int)(wz / h);
  for (int dz = -r; dz <= r; dz++)
   for (int dx = -r; dx <= r; dx++) {
    if (dx * dx + dz * dz > r * r) continue;
    float top = ground[Mathf.Clamp(cx + dx, 0, Sim.Nx - 1) + Sim.Nx * Mathf.Clamp(cz + dz, 0, Sim.Nz - 1)];
    if (top > -1000f) low = Mathf.Min(low, top - Sim.Origin.y);
   }
  return low > 1e8f ? floor : Mathf.Max(low, floor);
 }

 /// <summary>
 /// Places a pad vent's emitter mouth. A vent pointing nearly straight up just sits 0.9 of its
 /// radius above the highest ground around it. Otherwise the mouth moves along the vent's heading
 /// to the low ground ahead, and is then raised to clear everything in a strip 3r long and 2r wide.
 /// </summary>
 private Vector3 VentMouth(Vector3 p, Vector3 d, float r) {
  float cell = Sim.H;
  float stride = 0.5f * cell;
  Vector3 along = new Vector3(d.x, 0f, d.z);
  if (along.sqrMagnitude < 1e-6f) {
   p.y = GroundTop(p.x, p.z, r) + 0.9f * r;
   return p;
  }
  along.Normalize();
  Vector3 side = new Vector3(-along.z, 0f, along.x);
  float reach = 3f * r + 2f * cell;
  float lowest = 1e9f;
  // Samples every half cell out to 3r + 2 cells: 13 m for r = 3 and 2 m cells.
  for (float s = 0f; s <= reach; s += stride)
   lowest = Mathf.Min(lowest, GroundTop(p.x + along.x * s, p.z + along.z * s, 0f));
  float shift = 0f;
  // The shift is to the first sample within half a cell of that lowest ground, not to the lowest
  // sample itself.
  for (float s = 0f; s <= reach; s += stride)
   if (GroundTop(p.x + along.x * s, p.z + along.z * s, 0f) <= lowest + 0.5f * cell) { shift = s; break; }
  p.x += along.x * shift;
  p.z += along.z * shift;
  float top = lowest;
  // The height clears the highest ground over the mouth's own length and width, so the emitter
  // does not start inside a rise.
  for (float s = 0f; s <= 3f * r; s += stride)
   for (float w = -r; w <= r + 0.001f; w += stride)
    top = Mathf.Max(top, GroundTop(p.x + along.x * s + side.x * w, p.z + along.z * s + side.z * w, 0f));
  p.y = top + 0.9f * r;
  return p;
 }

 /// <summary>
 /// Highest ground within radius, relative to the box's bottom. It starts from the floor, so the
 /// result is never below it.
 /// </summary>
 private float GroundTop(float wx, float wz, float radius) {
  float floor = Sim.FloorY - Sim.Origin.y;
  if (ground == null) return floor;
  float h = Sim.H;
  float high = floor;
  int r = Mathf.CeilToInt(radius / h);
  int cx = (int)(wx / h), cz = (int)(wz / h);
  for (int dz = -r; dz <= r; dz++)
   for (int dx = -r; dx <= r; dx++) {
    if (dx * dx + dz * dz > r * r) continue;
    float top = ground[Mathf.Clamp(cx + dx, 0, Sim.Nx - 1) + Sim.Nx * Mathf.Clamp(cz + dz, 0, Sim.Nz - 1)];
    if (top > -1000f) high = Mathf.Max(high, top - Sim.Origin.y);
   }
  return high;
 }

 public void Follow(Vector3d world, bool vertical = true) {
  Vector3 size = Size;
  float low = vertical ? 0.55f * size.y : -1e9f;
  float high = vertical ? 0.18f * size.y : -1e9f;
  // Keeps the target at least 32% of the width from each side horizontally. The vertical fractions
  // 0.55 and 0.18 match WouldFollow; when vertical is false, -1e9 margins are passed instead.
  Vector3Int moved = Sim.Follow(ToFrame(world), new Vector3(0.32f * size.x, low, 0.32f * size.z), new Vector3(0.32f * size.x, high, 0.32f * size.z));
  MovedNow += moved;
  // The light grid shifts by the same cells, so its stored lighting stays aligned with the fluid.
  Light.Shift(moved);
  Light.GroundY = Sim.FloorY - Sim.Origin.y;
  if (ground != null && moved != Vector3Int.zero) {
   // Within 40 m of the floor, the ground is rescanned for the new columns. Higher up, the scan
   // and solid mask are dropped, and the ground lookups fall back to the floor.
   if (Sim.Origin.y - Sim.FloorY < 40f) {
    ScanGround(false);
    return;
   }
   ground = null;
   solid = null;
   Sim.SetSolid(null);
  }
 }

 public bool FollowFrame(Vector3 framePoint, Vector3 lo, Vector3 hi) {
  Vector3Int moved = Sim.Follow(framePoint, lo, hi);
  if (moved == Vector3Int.zero) return false;
  MovedNow += moved;
  Light.Shift(moved);
  Light.GroundY = Sim.FloorY - Sim.Origin.y;
  if (ground != null) {
   if (Sim.Origin.y - Sim.FloorY < 40f) {
    ScanGround(false);
   } else {
    ground = null;
    solid = null;
    Sim.SetSolid(null);
   }
  }
  return true;
 }

 /// <summary>
 /// Predicts whether Follow would move the box. It tests the same 32% horizontal band, the top 18%,
 /// and the lower 55%; the lower band counts only when the box sits at least half a cell above its
 /// floor.
 /// </summary>
 public bool WouldFollow(Vector3d world) {
  Vector3 size = Size;
  Vector3 at = ToFrame(world) - Sim.Origin;
  if (at.x < 0.32f * size.x || at.x > size.x - 0.32f * size.x || at.z < 0.32f * size.z || at.z > size.z - 0.32f * size.z) return true;
  if (at.y > size.y - 0.18f * size.y) return true;
  return at.y < 0.55f * size.y && Mathf.RoundToInt((Sim.Origin.y - Sim.FloorY) / Sim.H) > 0;
 }

 /// <summary>
 /// Finds by bisection how much water boils when a jet hits the deluge: the most that the mixed gas
 /// can still hold as vapour at the temperature left after boiling it. The rise in temperature
 /// comes back; the boiled amount comes back in gone.
 /// </summary>
 private float Quench(float heat, float vapour, float water, float dilution, out float gone) {
  float waterHeat = 4.17f * Tune.PadWaterHeat;
  float lo = 0f, hi = water;
  for (int i = 0; i < 24; i++) {
   float mid = 0.5f * (lo + hi);
   // Each unit boiled takes 2488 heat units out of the jet's heat, spread over the dilution plus
   // the water's own heat capacity.
   float celsius = Sim.TAmb + (heat - 2488f * mid) / (dilution + waterHeat) - 273.15f;
   float satPres = 610.94f * Mathf.Exp(17.625f * celsius / (celsius + 243.04f));
   // Near boiling (saturation at 95% of ambient pressure or more) the gas holds any amount, so the
   // search ends with all the water boiled.
   float holds = satPres < 0.95f * Sim.Pres ? dilution * 0.622f * satPres / (Sim.Pres - satPres) : float.PositiveInfinity;
   if (vapour + mid > holds) hi = mid;
   else lo = mid;
  }
  // After 24 halvings, the interval is water/2^24 wide, and the lower end is kept so the boiled
  // amount never overshoots what the gas holds.
  gone = lo;
  return Mathf.Clamp((heat - 2488f * gone) / (dilution + waterHeat), 0f, 1900f);
 }

 /// <summary>
 /// Distance along a jet at which it has mixed D times. In still air it is D/spread: D 10, a 2 m
 /// exit and equal densities give spread 0.16 and 62.5 m.
 /// </summary>
 private static float JetReach(float D, float flyV, float exV, float dE, float rhoAmb, float rhoExit) {
  double spread = 0.32 * Math.Sqrt(rhoAmb / rhoExit) / dE;
  double total = flyV + exV;
  // A flight speed under 0.1% of the total falls back to the still-air form, keeping flyV out of
  // the denominator.
  if (flyV < 0.001 * total) return (float)(D / spread);
  return (float)(2.0 * Math.Sqrt(total) * (Math.Pow((double)flyV * D + exV, 1.5) - Math.Pow(total, 1.5)) / (3.0 * flyV * spread * exV) + 1.0 / spread);
 }

 /// <summary>
 /// Lays a nuclear burst's emitters: a shell and core fireball during the burst, a dusty stem
 /// rising from the ground afterwards, and a spreading skirt of surface dust. At most four are
 /// added, given the index caps.
 /// </summary>
 private int LayNuke(NukeBurst nuke, int ne, bool burst, bool stem, bool skirt) {
  float cell = Sim.H;
  float burstTime = nuke.BurstTime;
  Vector3 at = ToWin(nuke.World);
  // For a window off the ground, -1e9 stands in for the floor, so only a known ground point limits
  // height.
  float floor = Sim.Ground ? Sim.FloorY - Sim.Origin.y : -1e9f;
  float groundY = nuke.GroundKnown ? Mathf.Max(ToWin(nuke.GroundWorld).y, floor) : floor;
  if (burst && nuke.Age <= burstTime && ne <= 6) {
   float coreR = Mathf.Max(0.45f * nuke.Rf, 1.5f * cell);
   float shellR = Mathf.Max(Tune.NukeShellIn * nuke.Rs, 2f * cell);
   // Share of the shell's sphere taken by the core, (coreR/shellR)³. The core's volume is the
   // ball's minus that share of the shell's, and at least 30% of the ball's.
   float inside = Mathf.Pow(Mathf.Clamp01(coreR / shellR), 3f);
   float coreVolume = Mathf.Max(nuke.BallVolume - inside * nuke.ShellVolume, 0.3f * nuke.BallVolume);
   Vector3 shellAt = new Vector3(at.x, Mathf.Max(at.y, groundY + shellR), at.z);
   Vector3 coreAt = new Vector3(at.x, Mathf.Max(at.y, groundY + coreR), at.z);
   if (Inside(shellAt, 0f) && nuke.ShellVolume > 0f) {
    Emitter shell = emitters[ne++];
    shell.Pos = shellAt; shell.Dir = Vector3.up; shell.Radius = shellR; shell.Length = 0f; shell.Speed = 0f; shell.Spread = 0f;
    // Spreads ShellVolume evenly over the burst time, scaled by the inverse cube of the shell
    // radius.
    shell.Rate = 90f; shell.Volume = nuke.ShellVolume / burstTime / (4.1887903f * shellR * shellR * shellR * 0.75f);
    shell.T = Tune.NukeShellT; shell.Fuel = 0f; shell.Prod = 0f; shell.Vapor = 0f; shell.Soot = 0f; shell.White = 0f; shell.Water = 0f;
    shell.Dust = Mathf.Max(Tune.NukeShellBrown, 0f);
    shell.VNoise = 0f; shell.SNoise = 0.3f; shell.NFreq = 2.25f / shellR; shell.NRate = 8f * Mathf.Sqrt(9f / shellR);
    Sim.Emitters.Add(shell);
   }
   if (Inside(coreAt, 0f)) {
    Emitter core = emitters[ne++];
    core.Pos = coreAt; core.Dir = Vector3.up; core.Radius = coreR; core.Length = 0f; core.Speed = 0f; core.Spread = 0f;
    core.Rate = 90f; core.Volume = coreVolume / burstTime / (4.1887903f * coreR * coreR * coreR * 0.75f);
    core.T = Tune.NukeT; core.Fuel = 0f; core.Prod = 1f; core.Vapor = 0f; core.Soot = 0f; core.White = Tune.NukeWhite; core.Water = 0f;
    core.Dust = Tune.NukeBrown + Tune.NukeDust * nuke.Couple * nuke.Dirt * (nuke.Water ? 0f : 1f);
    // Velocity noise is zero until the radius passes 3.375 cells and reaches full strength at 9
    // cells. For 2 m cells that is 6.75 m and 18 m.
    core.VNoise = 40f * Mathf.Sqrt(coreR / 9f) * Mathf.Clamp01((coreR / (2.25f * cell) - 1.5f) / 2.5f);
    core.SNoise = 0.5f; core.NFreq = 2.25f / coreR; core.NRate = 8f * Mathf.Sqrt(9f / coreR);
    Sim.Emitters.Add(core);
   }
  }
  // The stem lays dust from half the burst time until four times NukeStemTime (at least 1 s), and
  // only for a dry ground burst with dirt in a ground window.
  float stemTill = 4f * Mathf.Max(Tune.NukeStemTime, 1f);
  if (stem && nuke.Dirt > 0.05f && !nuke.Water && nuke.GroundKnown && Sim.Ground && nuke.Age > 0.5f * burstTime && nuke.Age < stemTill && Tune.NukeStem > 0f && ne <= 7) {
   Vector3 foot = ToWin(nuke.GroundWorld);
   float radius = Mathf.Clamp(Tune.NukeStemWide * nuke.Rf, 3f * cell, 0.3f * Mathf.Min(Size.x, Size.z));
   float depth = 2f * cell;
   // Snaps the foot up to the next cell boundary. With 2 m cells, 3.9 becomes 4, and 4.0 stays 4
   // because of the 0.01 allowance.
   foot.y = Mathf.Ceil(Mathf.Max(groundY, floor) / cell - 0.01f) * cell;
   if (Inside(new Vector3(foot.x, foot.y + cell, foot.z), 0f)) {
    Emitter stemE = emitters[ne++];
    float time = Mathf.Max(Tune.NukeStemTime, 1f);
    // The rate falls by a factor of e every NukeStemTime seconds and scales with yield and dirt.
    float kgRate = 1000f * Tune.NukeStem * nuke.Kt * nuke.Dirt / time * Mathf.Exp(-nuke.Age / time);
    float volume = 1.8849558f * radius * radius * depth;
    stemE.Pos = foot; stemE.Dir = Vector3.up; stemE.Radius = radius; stemE.Length = -depth; stemE.Speed = -1e6f; stemE.Spread = -1f;
    stemE.Rate = 0f; stemE.Volume = 0f; stemE.T = 0f; stemE.Fuel = 0f; stemE.Prod = 0f; stemE.Vapor = 0f; stemE.Soot = 0f; stemE.White = 0f; stemE.Water = 0f;
    stemE.Dust = 1000f * kgRate / (Sim.RhoAmb * volume);
    stemE.VNoise = 0f; stemE.SNoise = 0.8f; stemE.NFreq = 1f / depth; stemE.NRate = 1f;
    Sim.Emitters.Add(stemE);
   }
  }
  // The skirt ring widens at NukeSkirtSpeed from the fireball radius up to SkirtReach, and is
  // never narrower than three cells.
  if (skirt && ne <= 7 && nuke.GroundKnown && !nuke.Water) {
   Vector3 foot = ToWin(nuke.GroundWorld);
   float radius = Mathf.Max(Mathf.Min(nuke.Rf + Tune.NukeSkirtSpeed * nuke.Age, nuke.SkirtReach), 3f * cell);
   float depth = Mathf.Max(Tune.NukeSkirtCells, 1f) * cell;
   foot.y = Mathf.Ceil(Mathf.Max(groundY, floor) / cell - 0.01f) * cell;
   Emitter skirtE = emitters[ne++];
   float kgRate = 1000f * Tune.NukeSkirt * nuke.Kt * (Tune.NukeSkirtDirt > 0.5f ? nuke.Dirt : 1f) / Mathf.Max(Tune.NukeSkirtTime, 0.1f);
   float volume = 1.8849558f * radius * radius * depth;
   skirtE.Pos = foot; skirtE.Dir = Vector3.up; skirtE.Radius = radius; skirtE.Length = -depth; skirtE.Speed = -1e6f; skirtE.Spread = -1f;
   skirtE.Rate = 0f; skirtE.Volume = 0f; skirtE.T = 0f; skirtE.Fuel = 0f; skirtE.Prod = 0f; skirtE.Vapor = 0f; skirtE.Soot = 0f; skirtE.White = 0f; skirtE.Water = 0f;
   skirtE.Dust = 1000f * kgRate / (Sim.RhoAmb * volume);
   skirtE.VNoise = 0f; skirtE.SNoise = 0.8f; skirtE.NFreq = 1f / Mathf.Max(depth, 0.25f * radius / 8f); skirtE.NRate = 1f;
   Sim.Emitters.Add(skirtE);
  }
  return ne;
 }

 /// <summary>
 /// Rebuilds the sim's emitters and the light's plumes for one step. Tune values are copied in
 /// first; then sources are laid in order: blasts, nukes, thumps, earth jets, spouts and spray, and
 /// rocket jets last. Each source is skipped once its cap on the shared pool index is reached, so
 /// earlier kinds take precedence.
 /// </summary>
 public void SetSources(List<Jet> jets, List<Blast> blasts, float dt, List<Thump> thumps = null, List<NukeBurst> nukes = null, List<Spout> spouts = null) {
  // Both lists start empty each call, so a source that is not laid this step leaves nothing
  // behind.
  Sim.Emitters.Clear();
  Light.Plumes.Clear();
  // Fan and Grad are set by only a few paths, so they are cleared here, keeping values from the
  // last step out of other emitters.
  for (int i = 0; i < emitters.Count; i++) { emitters[i].Fan = 0f; emitters[i].Grad = 0f; }
  // Tune is copied in every step, so changes apply to running windows at once.
  Sim.SgsGain = Tune.SgsGain;
  Sim.Moist = Tune.Moist;
  FluidSim.Budget = Tune.Budget > 0.5f;
  FluidSim.RoundSmoke = Tune.SmokeRound > 0.5f;
  FluidSim.RoundWind = Tune.WindRound > 0.5f;
  FluidSim.HoldBack = Tune.HoldBack > 0.5f;
  FluidSim.HoldSigned = Tune.HoldSigned > 0.5f;
  FluidSim.HoldOpen = Tune.HoldOpen > 0.5f;
  FluidSim.MadeRoom = Tune.MadeRoom > 0.5f;
  FluidSim.MacEdge = Tune.MacEdge > 0.5f;
  FluidSim.VCycles = Mathf.Max(1, Mathf.RoundToInt(Tune.VCycles));
  FluidSim.Pieces = Math.Max(1, (int)Math.Round(Tune.TracePieces));
  FluidSim.Mac = Tune.Mac > 0.5f;
  FluidSim.SgsBlur = Math.Max(0, (int)Math.Round(Tune.SgsBlur));
  FluidSim.SgsCap = Tune.SgsCap;
  FluidSim.JoinFade = Tune.SgsJoinFade;
  Sim.Seg = Tune.OwnGas;
  Sim.Cons = Tune.Conserve > 0.5f;
  Sim.SootOx = Tune.SootOx;
  Sim.Cool = Tune.Cool;
  Sim.CoolNet = Tune.CoolNet;
  Sim.SegAir = Tune.FlameAir;
  Sim.Rad = Tune.FlameRad;
  Sim.SootOxOwn = Tune.SootOxFlame;
  Sim.Clump = Tune.SootSheets;
  Light.HazeCut = Tune.HazeCut;
  Sim.OutFar = Tune.OutFar;
  Sim.Impose = Tune.Impose > 0.5f;
  Sim.TopLid = Tune.TopLid > 0.5f || NukeOf != null && Tune.NukeLid > 0.5f;
  Sim.Ghost = Tune.Ghost > 0.5f;
  Sim.Visc = Tune.Visc;
  Sim.GhostV = Tune.GhostV > 0.5f;
  Sim.FarFaces = Tune.FarFaces > 0.5f;
  Sim.MarginUp = Mathf.Max(0, Mathf.RoundToInt(Tune.TakeMarginUp));
  Sim.MarginOut = Tune.TakeMarginOut;
  FluidSim.TakeWind = Tune.TakeWind > 0.5f;
  Sim.Inlet = Tune.InletLoss > 0.5f;
  Sim.Fresh = Tune.FreshAir > 0.5f;
  Sim.ByMass = Tune.WindByMass > 0.5f;
  Sim.MassMix = Tune.WindMixByMass > 0.5f;
  Sim.ImposeSide = Tune.ImposeSide > 0.5f;
  Sim.ImposeUp = Tune.ImposeUp > 0.5f && (NukeOf == null || !(Tune.NukeImposeUp < 0.5f));
  Sim.TopStill = NukeOf != null && Tune.NukeTopStill > 0.5f;
  Sim.ImposeSoft = Tune.ImposeSoft;
  Sim.OutPres = Tune.OuterPressure;
  Sim.OutTotal = Tune.FaceTotal > 0.5f;
  Sim.JetRamp = Tune.JetRamp > 0.5f;
  Sim.MixTime = Fire && Tune.FireMixTime > 0f ? Tune.FireMixTime : Tune.MixTime;
  Sim.SolidFill = Tune.SolidFill > 0.5f;
  Sim.PoolLie = Tune.PoolLie > 0.5f;
  Sim.DustFall = Tune.DustFall;
  Sim.DustHang = Tune.DustHang;
  Sim.DropFall = SeaRain ? Mathf.Max(Tune.SeaDropFall, 0f) : 0f;
  Sim.DropHang = Mathf.Max(Tune.SeaDropHang, 0f);
  Sim.SprayGrey = new Vector4(0f, SeaRain ? Mathf.Clamp01(Tune.SeaSootWash) : 0f, 0f, 0f);
  Sim.SprayBillow = new Vector4(0f, 0f, 1f, 0.08f);
  Sim.SpraySpread = new Vector4(0f, 0f, 1f, 0f);
  Sim.Cheb = Tune.ChebSweeps > 0.5f;
  Sim.FuelW = Tune.FuelWeight;
  // Mixing outside fire windows needs MixElse on, MixWhere near 1, and a window that is not a fire
  // window. When MixElseBlast is on, the window must also be a blast, outer-fire or pad-mix
  // window.
  bool mixElse = Tune.MixElse > 0f && Tune.MixWhere > 0.5f && Tune.MixWhere < 1.5f && !Fire
                 && (Tune.MixElseBlast < 0.5f || ForBlast || FireOuter || PadMix);
  // MixWhere above 1.5 mixes everywhere. Near 1, it mixes in fire windows and in the windows
  // allowed above; below 0.5, the mix is off.
  Sim.Mix = (Tune.MixWhere > 1.5f || Tune.MixWhere > 0.5f && Fire || mixElse) ? Tune.Mix : 0f;
  Sim.MixSmoke = Tune.MixSmoke;
  Sim.LumpStrain = Tune.LumpStrain;
  Sim.MixWind = Tune.MixWind;
  Sim.MixTau = Tune.MixTau;
  Sim.MixSeen = mixElse ? Tune.MixElse : Tune.MixSeen;
  Sim.Lean = Tune.LeanCarry > 0.5f;
  FluidSim.LeanHeat = Tune.LeanHeat;
  FluidSim.LeanVap = Tune.LeanVapour;
  FluidSim.LeanNear = Tune.LeanNear > 0.5f;
  Sim.BrCap = Tune.SmallFireCap > 0f ? Tune.SmallFireCap : 1500f;
  Sim.BrCold = Mathf.Max(Tune.VapourColdest, 0f);
  Sim.OwnNear = Tune.OwnNearSim;
  Sim.OwnTrue = Tune.OwnTrueSim;
  // Bodies with an atmosphere that lacks oxygen get 0; every other case, including no body or no
  // atmosphere, gets 1.
  Sim.Oxy = Body != null && Body.atmosphere && !Body.atmosphereContainsOxygen ? 0f : 1f;
  Light.Albedo[1] = Tune.WhiteAlbedo;
  int ne = 0;
  int np = 0;
  // Only blast fireball emitters set Carry, so it is zeroed for the whole pool first.
  foreach (Emitter e in emitters) e.Carry = Vector3.zero;
  float cell = Sim.H;
  float sootMass = 0f, mass = 0f;
  foreach (Blast blast in blasts)
   if (blast.Owner == this) { sootMass += blast.Sooty * blast.Mass; mass += blast.Mass; }
  // Mass-weighted sootiness of owned blasts times 60, or 60 without any. Blasts of 100 kg at 0.5
  // and 300 kg at 1.0 give 0.875 × 60 = 52.5.
  Sim.SootYield = 60f * (mass > 0f ? sootMass / mass : 1f);
  // Fireball radius from the largest loud blast within 30 s after its burst, whether owned here or
  // centred inside a ForBlast window. A nuke under 60 s old adds its fireball radius.
  float ball = 0f;
  foreach (Blast blast in blasts)
   if (blast.Bang > 0.5f && blast.Age < blast.BurstTime + 30f && (blast.Owner == this || ForBlast && Inside(ToWin(blast.World), 0f)))
    ball = Mathf.Max(ball, 0.5f * blast.FireballDiameter);
  if (NukeOf != null) {
   Sim.Cool = Tune.NukeCool;
   if (NukeOf.Age < 60f) ball = Mathf.Max(ball, NukeOf.Rf);
  }
  Sim.OwnBurnt = ball > 0f ? Mathf.Clamp01(Tune.OwnBurnt) : 0f;
  // BallR is the fireball radius divided by FireballStir; it stays zero when either is zero.
  Sim.BallR = ball > 0f && Tune.FireballStir > 0f ? ball / Tune.FireballStir : 0f;

  // Blast sources use at most the first three pool slots.
  foreach (Blast blast in blasts) {
   if (blast.Owner != this || ne >= 3) continue;
   if (blast.Age > blast.BurstTime) {
    // A finished blast may leave a pool fire. It fades linearly over 80 s, and only a non-solid,
    // sooty (0.3 or more), non-bang blast in a ground window can leave one.
    float left = 1f - (blast.Age - blast.BurstTime) / 80f;
    if (Tune.PoolFire <= 0f || blast.Solid || blast.Sooty < 0.3f || blast.Bang > 0.5f || !Sim.Ground || left <= 0f) continue;
    Vector3 at = ToWin(blast.World);
    float radius = Mathf.Max(Tune.PoolFire * blast.PoolRadius, 1.5f * cell);
    float depth = Mathf.Max(cell, 3f);
    at.y = Tune.BlastSink > 0.5f ? GroundTop(at.x, at.z, Mathf.Clamp(0.6f * radius, 2f * cell, 10f)) : GroundAt(at.x, at.z);
    if (!Inside(at, 0f)) continue;
    Emitter pool = emitters[ne++];
    // Strength stays full until the last third of the fade: 60 s after the burst, left is 0.25 and
    // the rate is 0.75 of full.
    float rate = 0.05f / (0.6f * depth) * Mathf.Clamp01(3f * left);
    pool.Pos = at; pool.Dir = Vector3.up; pool.Radius = radius; pool.Length = -depth;
    pool.Speed = Tune.PoolByMass > 0.5f ? -1.2e6f : -1e6f;
    pool.Spread = 0f; pool.Rate = rate; pool.Volume = rate; pool.T = Tune.PoolVaporT;
    pool.Fuel = 1f; pool.Prod = 0f; pool.Vapor = 0f; pool.Soot = 0f; pool.White = 0f; pool.Water = 0f; pool.Dust = 0f;
    // PoolBurnt pre-burns part of the vapour. The fuel and product shares are rescaled by 1 +
    // burnt·Stoich, so together they still sum to 1, and the rate and volume grow by the same
    // factor.
    if (Tune.PoolBurnt > 0f) {
     float burnt = Mathf.Clamp(Tune.PoolBurnt, 0f, 0.9f);
     float grow = 1f + burnt * Sim.Stoich;
     pool.Fuel = (1f - burnt) / grow;
     pool.Prod = burnt * (1f + Sim.Stoich) / grow;
     pool.T = (burnt * Sim.Heat + (1f - burnt) * Tune.PoolVaporT) / grow;
     pool.Soot = Sim.SootYield * burnt / grow;
     pool.Rate = rate * grow;
     pool.Volume = rate * grow;
    }
    pool.VNoise = 0f; pool.SNoise = 0.3f; pool.NFreq = 1f / radius; pool.NRate = 1f;
    Sim.Emitters.Add(pool);
   } else {
    Vector3 at = ToWin(blast.World);
    float radius = Mathf.Max(blast.Radius, 1.5f * cell);
    Vector3 carry = Vector3.zero;
    // With BlastCarry, the centre drifts and the emitter carries the drift velocity.
    if (Tune.BlastCarry > 0.5f) at = Carried(blast, at, radius, out carry);
    // In a ground window the sphere centre is raised to at least two thirds of its radius above
    // the ground.
    if (Sim.Ground) at.y = Mathf.Max(at.y, GroundAt(at.x, at.z) + 0.66f * radius);
    if (!Inside(at, 0f)) continue;
    Emitter fire = emitters[ne++];
    fire.Pos = at; fire.Dir = Vector3.up; fire.Radius = radius; fire.Length = 0f; fire.Speed = 0f; fire.Spread = 0f;
    fire.Rate = 90f; fire.Carry = carry;
    fire.Volume = blast.GasVolume / blast.BurstTime / (4.1887903f * radius * radius * radius * 0.75f);
    fire.T = Tune.BlastT;
    fire.Fuel = (blast.Solid ? 0.6f * Tune.BlastFuel : Tune.BlastFuel) * (1f - 0.5f * blast.Bang);
    fire.Prod = 1f - fire.Fuel;
    fire.Vapor = 120f;
    fire.Soot = (blast.Solid ? 1f : 4f) * blast.Sooty;
    fire.White = blast.Solid ? 150f : 0f;
    fire.Water = 0f; fire.Dust = 0f;
    // Only bangs above 0.5 pre-burn, with the share rising from 0 at 0.5 to BangBurnt at 1. The
    // same renormalisation keeps fuel and product summing to 1.
    float burnt = Mathf.Clamp01(Tune.BangBurnt) * Mathf.Clamp01(2f * blast.Bang - 1f);
    if (burnt > 0f) {
     float fuel = fire.Fuel;
     float grow = 1f + burnt * fuel * Sim.Stoich;
     fire.Fuel = (1f - burnt) * fuel / grow;
     fire.Prod = 1f - fire.Fuel;
     fire.T = (fire.T + burnt * fuel * Sim.Heat) / grow;
     fire.Soot = (fire.Soot + burnt * fuel * Sim.SootYield) / grow;
     fire.Vapor = (fire.Vapor + burnt * fuel * Sim.WaterYield) / grow;
     fire.Volume *= grow;
    }
    fire.VNoise = 40f * Mathf.Sqrt(radius / 9f) * Mathf.Clamp01((radius / (2.25f * cell) - 1.5f) / 2.5f);
    fire.SNoise = 0.5f; fire.NFreq = 2.25f / radius; fire.NRate = 8f * Mathf.Sqrt(9f / radius);
    Sim.Emitters.Add(fire);
   }
  }

  if (nukes != null)
   foreach (NukeBurst nuke in nukes) {
    // A skirt is laid only by the window tied to this nuke, on the ground, while not retiring,
    // within NukeSkirtTime, and when dirt is present if NukeSkirtDirt requires it.
    bool skirt = NukeOf == nuke && Sim.Ground && Retire < 0f && nuke.SkirtReach > 0f && nuke.Age < Tune.NukeSkirtTime && Tune.NukeSkirt > 0f
                 && (Tune.NukeSkirtDirt < 0.5f || nuke.Dirt > 0.05f);
    // Waiting for four free slots leaves room for the at most four emitters LayNuke adds.
    if ((nuke.Owner == this || nuke.StemIn == this || skirt) && ne <= 4)
     ne = LayNuke(nuke, ne, nuke.Owner == this, nuke.StemIn == this, skirt);
   }

  if (thumps != null)
   foreach (Thump thump in thumps) {
    // Short thumps stop at three pool entries and lasting ones at six; both need a ground window.
    if (thump.Owner != this || ne >= (thump.Lasting ? 6 : 3) || thump.Age > thump.Lasts || !Sim.Ground) continue;
    Vector3 at = ToWin(thump.World);
    float reach = (thump.Lasting ? 0.6f : 0.45f) * thump.Reach;
    float radius = Mathf.Max(reach, 3f * cell);
    radius = Mathf.Min(radius, 0.3f * Mathf.Min(Size.x, Size.z));
    // The floor snaps up to a cell boundary from the ground under the thump. Lasting thumps use
    // the lowest ground over the disc, so the emitter does not sit on a local bump.
    float floor = Mathf.Ceil(Mathf.Max(thump.Lasting ? GroundLow(at.x, at.z, radius + cell) : GroundAt(at.x, at.z), 0f) / cell - 0.01f) * cell;
    at.y = floor + 0.25f * radius;
    if (!Inside(at, 0f)) continue;
    Emitter dust = emitters[ne++];
    // A lasting collapse with air to push out becomes a shallow disc blowing upward.
    if (thump.Lasting && thump.Air > 0f && Tune.CollapseJet > 0.5f) {
     float depth = 2f * cell;
     if (thump.Foot > 0f) radius = Mathf.Min(Mathf.Max(0.71f * thump.Foot + 2f * cell, 3f * cell), 0.3f * Mathf.Min(Size.x, Size.z));
     float volume = 1.8849558f * radius * radius * depth;
     float open = Mathf.Max(volume - thump.Foot * thump.Foot * depth, 0.25f * volume);
     // The air is spread over the thump's time through a ring area of 2·open/radius, then clamped
     // to 4..60 m/s. Radius 10, depth 4, no footprint, 3000 m³ over 2 s gives about 9.9 m/s.
     float speed = Mathf.Clamp(thump.Air / (thump.Lasts * 2f * open / radius), 4f, 60f);
     float bottom = Mathf.Max(Mathf.Floor(Mathf.Max(ToWin(thump.World).y, 0f) / cell) * cell, Sim.FloorY - Sim.Origin.y);
     dust.Pos = new Vector3(at.x, Mathf.Min(floor, bottom), at.z);
     dust.Dir = Vector3.up; dust.Radius = radius; dust.Length = -depth; dust.Speed = speed; dust.Spread = 0f;
     dust.Rate = 40f; dust.Volume = 2f * speed / radius;
     dust.T = 0f; dust.Fuel = 0f; dust.Prod = 0f; dust.Vapor = 0f; dust.Soot = 0f; dust.White = 0f; dust.Water = 0f;
     dust.Dust = 1000f * thump.Dust / (Sim.RhoAmb * thump.Air);
     if (Tune.CollapseByMass > 0.5f) {
      dust.Spread = -1f;
      dust.Dust = 1000f * thump.Dust / (Sim.RhoAmb * volume * Mathf.Max(thump.Lasts, 0.1f));
     }
     dust.VNoise = 0.35f * speed; dust.SNoise = 0.8f; dust.NFreq = 1f / depth; dust.NRate = 6f;
     Sim.Emitters.Add(dust);
     // A collapse with a footprint and height over two cells adds a tall dusty shroud, while a
     // slot remains.
     if (Tune.CollapseShroud > 0f && thump.Foot > 0f && thump.Tall > 2f * cell && ne < 8) {
      Emitter shroud = emitters[ne++];
      float shroudR = Mathf.Min(0.8f * thump.Foot, 0.4f * Mathf.Min(Size.x, Size.z));
      shroud.Pos = dust.Pos; shroud.Dir = Vector3.up; shroud.Radius = shroudR;
      shroud.Length = Mathf.Min(thump.Tall, Size.y - dust.Pos.y - 2f * cell);
      shroud.Speed = -2e6f; shroud.Spread = 0f; shroud.Rate = 1.5f; shroud.Volume = 0f;
      shroud.T = 0f; shroud.Fuel = 0f; shroud.Prod = 0f; shroud.Vapor = 0f; shroud.Soot = 0f; shroud.White = 0f; shroud.Water = 0f;
      shroud.Dust = Tune.CollapseShroud;
      shroud.VNoise = 6f; shroud.SNoise = 0.9f; shroud.NFreq = 4f / Mathf.Max(thump.Foot, 4f * cell); shroud.NRate = 3f;
      Sim.Emitters.Add(shroud);
     }
    } else {
     // fill is the share of the disc the thump really covers, (reach/radius)² capped at 1; a
     // radius widened to three cells thins it.
     float fill = Mathf.Min(1f, reach * reach / (radius * radius));
     float swell = 3f * thump.Speed * fill / radius;
     float volume = 1.716f * radius * radius * radius;
     dust.Pos = at; dust.Dir = Vector3.up; dust.Radius = radius; dust.Length = 0f;
     dust.Speed = Tune.ThumpHolds > 0.5f || thump.Lasting ? 0f : -2e6f;
     dust.Spread = 0f; dust.Rate = 40f; dust.Volume = swell;
     dust.T = 0f; dust.Fuel = 0f; dust.Prod = 0f; dust.Vapor = 0f; dust.Soot = 0f; dust.White = 0f; dust.Water = 0f;
     // Dust per volume is diluted by the swelling over the thump's life, so a stronger swell
     // spreads the same mass thinner.
     dust.Dust = 1000f * thump.Dust / (Sim.RhoAmb * volume * (1f + swell * thump.Lasts));
     bool lasting = thump.Lasting;
     dust.VNoise = (lasting ? Mathf.Max(thump.Speed, 10f) : 0.5f * thump.Speed) * fill;
     dust.SNoise = lasting ? 0.8f : 0.5f; dust.NFreq = 2.25f / radius; dust.NRate = 6f;
     Sim.Emitters.Add(dust);
    }
   }

  // Earth jets run only during the first half second after the burst, while fewer than six
  // emitters are laid.
  if (Tune.EarthJets > 0.5f)
   foreach (Blast blast in blasts) {
    if (blast.Owner != this || blast.Age <= blast.BurstTime || blast.Age > blast.BurstTime + 0.5f || ne >= 6) continue;
    float share = JetShare(blast);
    if (share <= 0f) continue;
    Vector3 at = ToWin(blast.World);
    if (!Inside(at, 0f)) continue;
    float size = Mathf.Pow(Mathf.Max(blast.Mass * blast.Bang, 0.001f), 1f / 3f);
    float since = blast.Age - blast.BurstTime;
    Vector3 root = new Vector3(at.x, GroundAt(at.x, at.z) + 0.5f * cell, at.z);
    if (blast.JetWay == null) MakeJets(blast, size, root, share);
    Vector3d fw, fl, fh;
    blast.Axes(out fw, out fl, out fh);
    float rootR = JetRoot(size);
    float flare = Mathf.Clamp(Tune.EarthJetFlare, 0f, 0.45f);
    // Exponential fade with a 0.25 s time constant; the jets lengthen as the fade goes.
    float fade = Mathf.Exp(-since / 0.25f);
    float total = 0f;
    foreach (float len in blast.JetLong) total += len;
    // The rate fade/0.25 integrates to 1 - e^-2 over the half second. Dividing by that makes the
    // jets deliver the full dirt × share in total.
    float dirt = 1000f * blast.Dirt * share / (1f - Mathf.Exp(-2f));
    for (int k = 0; k < blast.JetWay.Length && ne < 6; k++) {
     Vector3 u = blast.JetWay[k];
     Vector3 dir = DirToWin((Vector3)(fw * u.x + fl * u.y + fh * u.z)).normalized;
     float full = blast.JetLong[k];
     float length = Mathf.Max(full * (1f - fade), 2f * rootR);
     float tipR = rootR + flare * length;
     float volume = 1.7278761f * length * (rootR * rootR + rootR * tipR + tipR * tipR) / 3f;
     // Speed is EarthJetSpeed times the full length over 0.25 s, capped at 120 m/s and the cell
     // limit, and then faded.
     float speed = Mathf.Min(Mathf.Min(Tune.EarthJetSpeed * full / 0.25f, 120f), 2.2f * cell * 60f) * fade;
     Emitter jet = emitters[ne++];
     jet.Pos = root; jet.Dir = dir; jet.Radius = rootR; jet.Length = length; jet.Spread = -1f - flare; jet.Speed = speed;
     jet.Rate = 30f; jet.Volume = 0f; jet.T = 0f; jet.Fuel = 0f; jet.Prod = 0f; jet.Vapor = 0f; jet.White = 0f; jet.Water = 0f;
     jet.Dust = dirt * (full / total) * (fade / 0.25f) / (Sim.RhoAmb * volume);
     jet.Soot = Tune.EarthJetSoot * jet.Dust;
     jet.VNoise = 0.3f * speed; jet.SNoise = 0.6f; jet.NFreq = 0.5f / rootR; jet.NRate = Mathf.Max(speed / (2f * rootR), 2f);
     Sim.Emitters.Add(jet);
    }
   }

  // Spray is off by default each step; SetSpray below turns it back on.
  Sim.SprayAt = Vector4.zero;
  if (spouts != null) {
   foreach (Spout spout in spouts)
    if (spout.Owner == this && spout.Age >= 0f && spout.Age <= spout.Lasts && Sim.Ground && ne < 6)
     ne = spout.Parts != null ? LayPartsGas(spout, ne) : LaySpout(spout, ne);
   bool sprayed = false;
   // One spray per window. The first owned spout that SetSpray accepts wins; failing that, a
   // foreign spout is tried.
   foreach (Spout spout in spouts)
    if (!sprayed && spout.Parts == null && spout.Owner == this && Sim.Ground) sprayed = SetSpray(spout);
   foreach (Spout spout in spouts)
    if (!sprayed && spout.Parts == null && spout.Owner != this && Sim.Ground) sprayed = SetSpray(spout);
  }

  float speedCap = 2.2f * cell * 60f;
  // Soot blends toward SootHigh with the cube of the pressure deficit: half of 101325 Pa gives
  // 0.125.
  float thinAir = Mathf.Clamp01(1f - Sim.Pres / 101325f);
  float sootHigh = thinAir * thinAir * thinAir;
  foreach (Jet jet in jets) {
   Exhaust kind = jet.Kind;
   Vector3 at = ToWin(jet.Pos);
   Vector3 dir = DirToWin(jet.Dir).normalized;
   Vector3 vel = DirToWin(jet.Vel);
   float exitR = jet.ExitRadius;
   float exitD = 2f * exitR;
   float toGround = float.PositiveInfinity;
   // Distance along a downward jet to the ground, in two passes: first against the ground under
   // the nozzle, then against the ground under that first landing point. A nozzle 30 m up pointing
   // 30° down meets flat ground at 60 m; ground 10 m high there shortens it to 40 m.
   if (Sim.Ground && dir.y < -0.05f) {
    toGround = Mathf.Max(at.y - GroundTop(at.x, at.z, 2f * cell), 0f) / -dir.y;
    Vector3 hit = at + dir * toGround;
    toGround = Mathf.Max(at.y - GroundTop(hit.x, hit.z, 2f * cell), 0f) / -dir.y;
   }
   bool coflow = Tune.JetCoflow > 0.5f;
   float along = Vector3.Dot(vel, dir);
   // flyV is the vehicle's speed against the jet, kept below 0.98 Ve; exV is the exhaust speed
   // relative to the air, at least 0.02 Ve. Ve 3000 with 500 m/s against the jet gives 500 and
   // 2500.
   float flyV = coflow ? Mathf.Clamp(-along, 0f, 0.98f * jet.Ve) : 0f;
   float exV = coflow ? Mathf.Max(jet.Ve + along, 0.02f * jet.Ve) : jet.Ve;
   // Mixing needed before the jet has slowed to its handover speed: a tenth of the exhaust speed,
   // clamped by the Handover limits and the cell speed cap. 3000 m/s with 2 m cells and a 264 m/s
   // cap gives about 11.4.
   float dilution = coflow
    ? Mathf.Max(1f, exV / Mathf.Min(Mathf.Clamp(exV / 10f, Tune.HandoverMin, Tune.HandoverMax), speedCap))
    : jet.Ve / Mathf.Min(Mathf.Clamp(jet.Ve / 10f, Tune.HandoverMin, Tune.HandoverMax), speedCap);
   float rise = 0f;
   float rho = Sim.RhoAmb;
   float jetR = 1f;
   float boiled = 0f;
   float heatIn = kind.Heat;
   float vapour = kind.Vapor;
   float water = 0f;
   float dust = 0f;
   bool hits = false;
   bool deluge = OnPad && Deluge;
   // Five passes refine the dilution. Each pass recomputes reach, ground contact, quenching and
   // density from the current dilution, so the values after the loop match its final value.
   for (int pass = 0; pass < 5; pass++) {
    float reachNow = coflow ? JetReach(dilution, flyV, exV, exitD, Sim.RhoAmb, kind.RhoExit)
                            : dilution * exitD / (0.32f * Mathf.Sqrt(Sim.RhoAmb / kind.RhoExit));
    hits = toGround <= reachNow + 2f * cell;
    vapour = kind.Vapor;
    water = 0f;
    dust = 0f;
    boiled = 0f;
    // Temperature rise of the mixed gas, clamped to 0..1900 K.
    rise = Mathf.Clamp(heatIn / dilution, 0f, 1900f);
    // A hit on a deluged pad boils water: the rise blends toward the quenched value by PadContact,
    // and unboiled water is carried along. A hit elsewhere raises ground dust unless paved.
    if (hits && deluge) {
     float gone;
     float quenched = Quench(heatIn, 0.001f * kind.Vapor, Tune.PadWater * SmokeFlight.HostSteam, dilution, out gone);
     rise = Mathf.Lerp(rise, quenched, Tune.PadContact);
     boiled = gone * Tune.PadContact;
     vapour = kind.Vapor + 1000f * boiled;
     water = 1000f * Tune.PadCarried * (Tune.PadWater * SmokeFlight.HostSteam - gone) * Tune.PadContact;
    } else if (hits && !OnPad) {
     if (!Paved || !(Tune.Paved > 0.5f)) dust = Tune.GroundDust;
    }
    // Ideal-gas density at ambient pressure for the warmer mix.
    rho = Sim.RhoAmb * Sim.TAmb / (Sim.TAmb + rise);
    if (coflow) {
     float meanU = flyV + exV / dilution;
     jetR = Mathf.Sqrt(jet.Mdot * dilution / (Mathf.PI * rho * meanU));
     // Too thin for the grid: dilution is raised by a power of the shortfall for the next pass.
     // Pass 4 stops adjusting, so the loop ends consistent.
     if (jetR < cell && pass < 4) dilution *= Mathf.Pow(cell / jetR, 1f / (1f - 0.5f * flyV / meanU));
    } else {
     // Mass flux Mdot·D at mean speed Ve/D through πR² gives R² = Mdot·D²/(π·ρ·Ve). Since R grows
     // with D, multiplying D by cell/jetR brings R close to one cell.
     jetR = Mathf.Sqrt(jet.Mdot * dilution * dilution / (Mathf.PI * rho * jet.Ve));
     if (jetR < cell && pass < 4) dilution *= cell / jetR;
    }
   }
   float meanSpeed = exV / dilution;
   // With JetMade, boiled water adds to the gas volume, so concentrations are divided by it too.
   float carried = Tune.JetMade > 0.5f ? dilution + boiled : dilution;
   float reach = coflow ? JetReach(dilution, flyV, exV, exitD, Sim.RhoAmb, kind.RhoExit)
                        : dilution * exitD / (0.32f * Mathf.Sqrt(Sim.RhoAmb / kind.RhoExit));
   // A free jet hands over across three radii or three cells, whichever is longer, but no further
   // than the ground; a hitting jet gets none.
   float handover = hits ? 0f : Mathf.Min(Mathf.Max(3f * jetR, 3f * cell), toGround - reach);
   // Up to eight plumes are given to the light, excluding tail jets and jets more than 20 m
   // outside the box.
   if (np < 8 && !jet.Tail && Inside(at, 20f)) {
    Plume plume = plumes[np++];
    float flame = kind.FlameLength * exitD;
    if (coflow && !hits && flyV > 1f) {
     float mixed = Mathf.Max(1f, 0.32f * kind.FlameLength * Mathf.Sqrt(Sim.RhoAmb / kind.RhoExit));
     // In a coflow the flame is stretched by the ratio of the moving-air reach to the still-air
     // reach at the same mixing.
     flame *= JetReach(mixed, flyV, exV, exitD, Sim.RhoAmb, kind.RhoExit) / JetReach(mixed, 0f, exV, exitD, Sim.RhoAmb, kind.RhoExit);
    }
    float length = hits ? kind.FlameLength * exitD : Mathf.Max(flame, reach + handover);
    plume.Pos = at;
    plume.Dir = dir;
    plume.R0 = exitR;
    plume.Length = Mathf.Max(Mathf.Min(length, toGround), 0.5f);
    plume.Spread = hits ? kind.FlameSpread : Mathf.Max(kind.FlameSpread, (jetR - exitR) / Mathf.Max(reach, 1f));
    plume.T0 = kind.FlameT0;
    plume.T1 = kind.FlameT1;
    plume.Kappa = kind.FlameKappa;
    plume.Speed = 0.15f * jet.Ve;
    plume.Shock = 0f;
    plume.Contrast = 0f;
    plume.Smoky = kind.White > 0f;
    Light.Plumes.Add(plume);
   }
   // Every jet emitter draws from the same eight slots. Tail jets that hit the ground add only a
   // plume.
   if (ne >= 8 || !Feeds || jet.Tail && hits) continue;
   Emitter main = emitters[ne];
   float column = 0f;
   float flameEnd = kind.FlameLength * exitD;
   float columnEnd = toGround - 2f * cell;
   // A splash column is split off the jet only for a hit away from the pad, with the engine
   // inactive, flying faster than 3 m/s, and with at least two cells between the flame end and two
   // cells above the ground.
   if (hits && Tune.SplashColumn > 0f && !jet.Active && !OnPad && flyV > 3f && columnEnd - flameEnd >= 2f * cell && ne < 7)
    column = Mathf.Clamp(meanSpeed / (flyV + 0.82f * meanSpeed * reach / Mathf.Max(0.5f * (flameEnd + columnEnd), 1f)), 0f, Mathf.Clamp01(Tune.SplashColumn));
   if (!hits) {
    float length = handover;
    // A free jet's emitter starts where the jet has mixed enough, and runs across the handover
    // length.
    Vector3 start = at + dir * reach;
    if (!Inside(start + dir * (0.5f * length), 0f)) continue;
    float full = Tune.JetFull > 0.5f ? 1f : 0f;
    float speed = meanSpeed * (1f + 0.145f * full) * Tune.JetSpeed;
    main.Pos = start;
    main.Dir = dir;
    main.Radius = jetR * (1f + 0.16f * full) * Tune.JetWide;
    main.Length = length;
    main.Spread = 0.08f;
    // Without coflow, the vehicle's velocity along the axis is added, since the exhaust speed was
    // taken relative to the vehicle.
    main.Speed = coflow ? speed : speed + Vector3.Dot(vel, dir);
    main.Volume = speed / length;
    main.Rate = 60f;
    if (Tune.JetMade > 0.5f) {
     // MakeJet sets the emitter from the volume flow. Inside an awake feeding outer window, it is
     // cut to volume only.
     if (Sim.MakeJet(main, coflow ? dilution * jet.Mdot / rho : meanSpeed * Mathf.PI * jetR * jetR) && Under(main)) Sim.VolumeOnly(main);
    }
    float wave = Tune.JetNoiseWave * jetR;
    main.VNoise = Tune.JetNoise * meanSpeed;
    main.SNoise = 0.3f;
    main.NFreq = 1f / wave;
    main.NRate = meanSpeed / wave;
   } else {
    Vector3 spot = at + dir * toGround;
    float flow = jet.Mdot * (dilution + boiled) / rho * (1f - column);
    // Sizes the ground disc so that its rim speed equals RimSpeed: rimSpeed =
    // flow/(5.0265484·discH·discR) with discH = DiscAspect·discR. The two-cell minimums can lower
    // it.
    float discR = Mathf.Max(Mathf.Sqrt(flow / (5.0265484f * Tune.DiscAspect * Tune.RimSpeed)), 2f * cell);
    float discH = Mathf.Max(Tune.DiscAspect * discR, 2f * cell);
    float rimSpeed = flow / (5.0265484f * discH * discR);
    // On the pad, the flow can leave through nearby trench vents instead of a disc. A vent must
    // lie two cells inside the box and within 60 m of the impact.
    if (Tune.PadVents > 0.5f && OnPad) {
     vents.Clear();
     foreach (Transform vent in Sources.PadVents) {
      if (vent == null) continue;
      Vector3 v = ToWin((Vector3d)vent.position);
      if (v.x > 2f * cell && v.z > 2f * cell && v.x < Size.x - 2f * cell && v.z < Size.z - 2f * cell && v.y > -cell && v.y < Size.y
          && (v - spot).magnitude < 60f)
       vents.Add(vent);
     }
     bool hold = Tune.VentHold > 0.5f;
     bool made = Tune.VentMade > 0.5f && Tune.JetMade > 0.5f;
     // Each vent needs one slot, or two with hold on made jets; if they do not all fit, the
     // ordinary disc is laid.
     if (vents.Count > 0 && ne + (hold && made ? 2 : 1) * vents.Count <= 8) {
      int n = 0;
      bool say = VolumetricExplosions.Lab.Chatty && Age < 10f && Age - ventSaid >= 0.25f;
      if (say) ventSaid = Age;
      foreach (Transform vent in vents) {
       Emitter mouth = emitters[ne];
       float share = flow / vents.Count;
       // Radius at VentSpeed, then clamped to 1.5 cells..10 m. 600 m³/s at 50 m/s gives 1.95 m,
       // widened to 3 m for 2 m cells, which is 21 m/s by volume. With hold, it stays at 50 × 0.65
       // = 32.5 m/s.
       float ownR = Mathf.Sqrt(share / (Mathf.PI * Tune.VentSpeed));
       float ventR = Mathf.Clamp(ownR, 1.5f * cell, 10f);
       float byVolume = share / (Mathf.PI * ventR * ventR);
       float speed = hold ? Tune.VentSpeed * Mathf.Min(1f, ownR / ventR) : byVolume;
       // Each vent pulses at its own frequency and phase.
       float gust = 1f + Tune.VentGust * Mathf.Sin(2f * Mathf.PI * (1.7f + 0.6f * n) * Time.time + 2.1f * n);
       n++;
       Vector3 pos = ToWin((Vector3d)vent.position);
       Vector3 way = DirToWin(vent.forward);
       // The heading is tilted up to at least y = 0.04 so the flow does not run into the ground.
       way.y = Mathf.Max(way.y, 0.04f);
       way.Normalize();
       Vector3 ventAt = pos;
       // VentFoot moves the mouth to low ground ahead of the vent; otherwise it sits over the
       // ground at the vent.
       if (Tune.VentFoot > 0.5f) pos = VentMouth(pos, way, ventR);
       else pos.y = GroundTop(pos.x, pos.z, ventR) + 0.9f * ventR;
       mouth.Pos = pos; mouth.Dir = way; mouth.Radius = ventR; mouth.Length = 3f * ventR; mouth.Spread = 0.08f;
       mouth.Speed = speed * gust; mouth.Volume = speed * gust / (3f * ventR); mouth.Rate = 60f; mouth.Fan = Tune.VentFan;
       mouth.VNoise = 0.45f * speed; mouth.SNoise = 0.5f; mouth.NFreq = 1f / (1.3f * ventR); mouth.NRate = speed / (1.3f * ventR);
       mouth.T = rise; mouth.Fuel = 0f; mouth.Prod = 0f;
       mouth.Vapor = vapour / carried;
       mouth.White = kind.White / carried + Tune.Tracer;
       mouth.Water = water / carried;
       mouth.Dust = dust / carried;
       mouth.Soot = Mathf.Lerp(kind.Soot, kind.SootHigh, sootHigh) / carried;
       bool isMade = made && Sim.MakeJet(mouth, share * gust);
       bool roomOnly = isMade && Under(mouth);
       if (roomOnly) Sim.VolumeOnly(mouth);
       Sim.Emitters.Add(mouth);
       ne++;
       LaidJet(in jet);
       bool held = false;
       // Hold adds a momentum-only emitter on the same spot to keep the vent flow going, if a slot
       // is left.
       if (hold && isMade && !roomOnly && ne < 8) {
        Emitter holder = emitters[ne];
        holder.On = true;
        holder.Pos = pos; holder.Dir = way; holder.Radius = ventR; holder.Length = 3f * ventR; holder.Spread = -1.08f;
        holder.Speed = Tune.VentHoldGain * speed * gust; holder.Rate = Tune.VentHoldRate; holder.Volume = 0f; holder.Made = 0f;
        holder.Carry = Vector3.zero; holder.Fan = Tune.VentFan;
        holder.VNoise = mouth.VNoise; holder.SNoise = mouth.SNoise; holder.NFreq = mouth.NFreq; holder.NRate = mouth.NRate;
        holder.T = 0f; holder.Fuel = 0f; holder.Prod = 0f; holder.Vapor = 0f; holder.White = 0f; holder.Water = 0f; holder.Dust = 0f; holder.Soot = 0f;
        Sim.Emitters.Add(holder);
        ne++;
        held = true;
       }
       if (say)
        Debug.Log("[LanriTo] trench end " + n + " of " + vents.Count + " (a " + cell.ToString("F1") + " m window, " + Age.ToString("F2")
         + " s old): the jet's " + jet.Mdot.ToString("F0") + " kg/s, mixed " + dilution.ToString("F1") + " times and " + boiled.ToString("F1")
         + " boiled, at " + rise.ToString("F0") + " K over the air, " + rho.ToString("F2") + " kg/m3; " + flow.ToString("F0") + " m3/s in all, "
         + share.ToString("F0") + " out of this end, " + ventR.ToString("F1") + " m wide (its own " + ownR.ToString("F1") + "), "
         + byVolume.ToString("F0") + " m/s by its volume, laid at " + speed.ToString("F0") + " x " + gust.ToString("F2") + "; at ("
         + pos.x.ToString("F0") + ", " + pos.y.ToString("F1") + ", " + pos.z.ToString("F0") + "), "
         + (pos.y - GroundTop(pos.x, pos.z, 0f)).ToString("F1") + " m over the ground under it ("
         + (ventAt.y - GroundTop(ventAt.x, ventAt.z, 0f)).ToString("F1") + " under the vent, "
         + new Vector2(pos.x - ventAt.x, pos.z - ventAt.z).magnitude.ToString("F1") + " m from it), heading ("
         + way.x.ToString("F2") + ", " + way.y.ToString("F2") + ", " + way.z.ToString("F2") + ")"
         + (mouth.Fan > 0f ? ", fanned " + mouth.Fan.ToString("F2") + " across at its sides" : "")
         + "; " + (isMade ? "made" : "set") + (roomOnly ? ", room only" : "") + (held ? ", held" : "") + ", sources " + ne);
      }
      // Vents replace the disc and its shared fields, so this jet is done.
      continue;
     }
    }
    // The disc sits on the highest ground under it.
    spot.y = GroundTop(spot.x, spot.z, discR);
    if (!Inside(spot, 0f)) continue;
    main.Pos = spot;
    main.Dir = Vector3.up;
    main.Radius = discR;
    main.Length = -discH;
    main.Spread = 0f;
    main.Speed = rimSpeed;
    main.Volume = 2f * rimSpeed / discR;
    main.Rate = 50f;
    main.VNoise = Tune.DiscNoise * rimSpeed;
    main.SNoise = 0.3f;
    main.NFreq = 0.5f / discR;
    main.NRate = Mathf.Max(0.5f * rimSpeed / discR, 2f);
    if (Tune.JetMade > 0.5f && Sim.MakeJet(main, flow) && Under(main)) Sim.VolumeOnly(main);
   }
   main.T = rise;
   main.Fuel = 0f;
   main.Prod = 0f;
   main.Vapor = vapour / carried;
   main.White = kind.White / carried + Tune.Tracer;
   main.Water = water / carried;
   // The column's share of the flow is left out of this emitter and carries no dust. All the dust
   // therefore goes into the smaller flow here.
   main.Dust = dust / carried / (1f - column);
   main.Soot = Mathf.Lerp(kind.Soot, kind.SootHigh, sootHigh) / carried;
   Sim.Emitters.Add(main);
   ne++;
   LaidJet(in jet);
   if (column > 0f && ne < 8) {
    float length = columnEnd - flameEnd;
    // The column's radius is the jet's linear widening, taken at the middle of the column.
    float radius = Mathf.Max(exitR + (jetR - exitR) * 0.5f * (flameEnd + columnEnd) / Mathf.Max(reach, 1f), cell);
    Vector3 start = at + dir * flameEnd;
    if (Inside(start + dir * (0.5f * length), 0f)) {
     Emitter col = emitters[ne];
     col.Pos = start; col.Dir = dir; col.Radius = radius; col.Length = length; col.Spread = 0.08f;
     col.Speed = coflow ? meanSpeed : meanSpeed + Vector3.Dot(vel, dir);
     col.Volume = meanSpeed / length;
     col.Rate = 60f;
     if (Tune.JetMade > 0.5f && Sim.MakeJet(col, jet.Mdot * (dilution + boiled) / rho * column) && Under(col)) Sim.VolumeOnly(col);
     float wave = Tune.JetNoiseWave * radius;
     col.VNoise = Tune.JetNoise * meanSpeed; col.SNoise = 0.3f; col.NFreq = 1f / wave; col.NRate = meanSpeed / wave;
     col.T = rise; col.Fuel = 0f; col.Prod = 0f;
     col.Vapor = vapour / carried;
     col.White = kind.White / carried + Tune.Tracer;
     col.Water = water / carried;
     col.Dust = 0f;
     col.Soot = Mathf.Lerp(kind.Soot, kind.SootHigh, sootHigh) / carried;
     Sim.Emitters.Add(col);
     ne++;
    }
   }
   if (!hits && deluge && ne < 8) {
    // Near-miss jets still steam the deluge. near is 1 when the jet's mixed end reaches the ground
    // and falls to 0 at WaterReach short of it; 15 m short with WaterReach 30 gives 0.5.
    float near = Mathf.Clamp01(1f - (toGround - reach) / Tune.WaterReach);
    if (near > 0.02f) {
     // Extra mixing in proportion to how far past its reach the jet travels before the ground.
     float mixed = dilution * Mathf.Max(1f, toGround / reach);
     float gone;
     float cooled = Quench(heatIn, 0.001f * kind.Vapor, Tune.PadWater * SmokeFlight.HostSteam * near, mixed, out gone);
     float contact = Tune.PadContact;
     Vector3 spot = at + dir * toGround;
     float radius = Mathf.Clamp(jetR * toGround / reach, 2f * cell, 20f);
     float depth = Mathf.Max(2f * cell, 0.5f * radius);
     spot.y = GroundTop(spot.x, spot.z, radius);
     if (Inside(spot, 0f)) {
      Emitter steam = emitters[ne];
      steam.Pos = spot; steam.Dir = Vector3.up; steam.Radius = radius; steam.Length = -depth; steam.Spread = 0f; steam.Speed = -1e6f;
      steam.Rate = 30f * near;
      // Steam volume from the boiled water's share of the jet mass, over the disc's volume.
      steam.Volume = jet.Mdot * gone * contact / 0.6f / (Mathf.PI * radius * radius * depth * 0.8f);
      steam.T = Mathf.Lerp(Mathf.Clamp(heatIn / mixed, 0f, 1900f), cooled, contact);
      steam.Fuel = 0f; steam.Prod = 0f;
      steam.Vapor = (kind.Vapor + 1000f * gone * contact) / mixed;
      steam.Water = 1000f * Tune.PadCarried * (Tune.PadWater * SmokeFlight.HostSteam * near - gone) * contact / mixed;
      steam.White = kind.White / mixed;
      steam.Soot = main.Soot * dilution / mixed;
      steam.Dust = 0f;
      // QuenchByHeat lays the steam by heat drop instead of volume: vapour and water are divided
      // by the temperature drop, and white and soot are dropped.
      if (Tune.QuenchByHeat > 0.5f) {
       float drop = Mathf.Max(Mathf.Clamp(heatIn / mixed, 0f, 1900f) - steam.T, 1f);
       steam.Spread = -2f;
       steam.Volume = 0f;
       steam.Vapor = 1000f * gone * contact / mixed / drop;
       steam.Water /= drop;
       steam.White = 0f;
       steam.Soot = 0f;
      }
      steam.VNoise = 0f; steam.SNoise = 0.3f; steam.NFreq = 0.5f / radius; steam.NRate = 3f;
      Sim.Emitters.Add(steam);
      ne++;
     }
    }
   }
  }
  // Fed is the number of pool entries used this step.
  Fed = ne;
  if (ne > 0) {
   Quiet = 0f;
   return;
  }
  Quiet += dt;
 }

 /// <summary>
 /// Advances the sim by dt split into equal substeps, then splats queued entries. Version and Steps
 /// move first, so windows taking from this one see the change.
 /// </summary>
 public void Step(float dt, int substeps = 1) {
  SteppedNow = true;
  Version++;
  Steps++;
  Sim.Clock = Time.time;
  for (int i = 0; i < substeps; i++) Sim.Step(dt / substeps, FluidSim.VCycles);
  if (BrN > 0) {
   // Splat takes 16 entries at a time. With 20 queued, the first 16 go here and the last 4 go
   // through the scratch arrays; entries past 32 are not read.
   Sim.Splat(BrA, BrB, BrC, Mathf.Min(BrN, 16));
   if (BrN > 16) {
    int rest = Mathf.Min(BrN, BrA.Length) - 16;
    Array.Copy(BrA, 16, brA2, 0, rest);
    Array.Copy(BrB, 16, brB2, 0, rest);
    Array.Copy(BrC, 16, brC2, 0, rest);
    Sim.Splat(brA2, brB2, brC2, rest);
   }
   BrN = 0;
  }
 }

 /// <summary>
 /// 32 places when PuffPlaces is above 16.5, else 16.
 /// </summary>
 public static int Places { get { return Tune.PuffPlaces > 16.5f ? 32 : 16; } }

 public void Relight(Vector3d sunWorld, int sweeps) {
  PrepareLight(sunWorld);
  SolveLight(sweeps);
 }

 /// <summary>
 /// Inverts the curve (2.51x² + 0.03x)/(2.43x² + 0.59x + 0.14) = y by taking the positive root of
 /// the quadratic in x; y is clamped to 0..1 first.
 /// </summary>
 private static float Unfilm(float y) {
  y = Mathf.Clamp01(y);
  float quad = 2.51f - 2.43f * y;
  float lin = 0.03f - 0.59f * y;
  float con = -0.14f * y;
  return (-lin + Mathf.Sqrt(Mathf.Max(lin * lin - 4f * quad * con, 0f))) / (2f * quad);
 }

 /// <summary>
 /// Sun irradiance and zenith and horizon sky radiance for a sun at sine of elevation sinEl, under
 /// pressure pres.
 /// </summary>
 internal static void SunAndSky(float sinEl, float pres, out Vector3 sunE, out Vector3 skyZen, out Vector3 skyHor) {
  float elev = Mathf.Asin(Mathf.Clamp(sinEl, -1f, 1f)) * Mathf.Rad2Deg;
  // Relative air mass from elevation, scaled by pres/101325, so thinner air dims the sun less.
  float airMass = 1f / (Mathf.Max(sinEl, 0f) + 0.50572f * Mathf.Pow(Mathf.Max(elev, 0f) + 6.07995f, -1.6364f)) * pres / 101325f;
  float up = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(-1.5f, 1.5f, elev));
  sunE = new Vector3(SunE0.x * Mathf.Exp(-AirExt.x * airMass), SunE0.y * Mathf.Exp(-AirExt.y * airMass), SunE0.z * Mathf.Exp(-AirExt.z * airMass)) * up;
  // Sky brightness rises with elevation from 7° below the horizon, with a 0.0005 floor, scaled by
  // pressure up to sea level.
  float sky = Mathf.Max(Mathf.Pow(Mathf.Clamp01((sinEl + 0.12f) / 0.74f), 0.8f), 0.0005f) * Mathf.Clamp01(pres / 101325f);
  skyZen = SkyZen0 * sky;
  skyHor = SkyHor0 * sky;
  // A night floor from the scene's ambient colour, passed back through Unfilm, scaled, and faded
  // out between 6° below and 6° above the horizon. Neither sky vector falls below it in any
  // channel.
  Color ambient = RenderSettings.ambientLight.linear;
  float scale = 1f / (0.6f / (1.2f * Mathf.Pow(2f, 14.6f)));
  Vector3 night = new Vector3(Unfilm(ambient.r), Unfilm(ambient.g), Unfilm(ambient.b)) * scale
                  * (1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(-6f, 6f, elev)));
  skyZen = Vector3.Max(skyZen, night);
  skyHor = Vector3.Max(skyHor, night);
 }

 /// <summary>
 /// Share, 0..1, of an 8 × 8 grid of sample points over the box's footprint that lie within radius
 /// of a point. Points within 0.55 radius count fully, fading to zero at radius; a radius that is
 /// zero, negative or NaN gives 0.
 /// </summary>
 public float FloorUnder(Vector3d world, float radius) {
  if (!(radius > 0f)) return 0f;
  Vector3 at = ToWin(world);
  float sum = 0f;
  for (int i = 0; i < 8; i++)
   for (int j = 0; j < 8; j++) {
    float dx = (i + 0.5f) / 8f * Size.x - at.x;
    float dz = (j + 0.5f) / 8f * Size.z - at.z;
    sum += 1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.55f, 1f, Mathf.Sqrt(dx * dx + dz * dz) / radius));
   }
  return sum / 64f;
 }

 /// <summary>
 /// Picks the ground colour (pad, sea or land, tinted by foam at sea), then sets sun and sky for
 /// the sun's elevation in window axes.
 /// </summary>
 public void PrepareLight(Vector3d sunWorld) {
  Vector3 sun = DirToWin((Vector3)(sunWorld - originW).normalized).normalized;
  Light.Ground = OnPad ? new Vector3(0.3f, 0.3f, 0.27f)
               : AtSea && Tune.SeaGround > 0.5f ? new Vector3(0.04f, 0.07f, 0.08f)
               : new Vector3(0.13f, 0.15f, 0.09f);
  if (AtSea && FoamShare > 0f) Light.Ground = Vector3.Lerp(Light.Ground, FoamWhite * Vector3.one, Mathf.Clamp01(FoamShare));
  SunAndSky(sun.y, Sim.Pres, out Light.SunE, out Light.SkyZen, out Light.SkyHor);
  // The elevation is floored only after irradiance is computed. The light's direction stays a
  // little above the horizon while the colour uses the true elevation.
  sun.y = Mathf.Max(sun.y, 0.03f);
  Light.SunDir = sun.normalized;
  Light.Time = Sim.Time;
  Light.UpdateOptics();
 }

 /// <summary>
 /// The first solve runs at least 32 sweeps, or 4 times the usual, or FirstSweeps times it, with
 /// FirstGathers gathers. sweeps 4 with FirstSweeps 10 gives 40. Later solves run the plain count.
 /// </summary>
 public void SolveLight(int sweeps) {
  if (lit) {
   Light.Solve(sweeps, false, 1);
  } else if (GentleFirst) {
   Light.Solve(2 * sweeps, true, 1);
  } else {
   int gathers = Mathf.Max(1, Mathf.RoundToInt(Tune.FirstGathers));
   Light.Solve(Mathf.Max(Mathf.RoundToInt(Tune.FirstSweeps * sweeps), Mathf.Max(32, 4 * sweeps)), true, gathers);
  }
  lit = true;
 }

 /// <summary>
 /// Renders into hdr using the camera's pose in window axes and the depth texture. A hole region is
 /// passed only when both hole and part are given; otherwise part becomes 0.
 /// </summary>
 public void Draw(Camera cam, RenderTexture hdr, Texture depth, Texture behind = null, Window hole = null, int part = 0, bool shade = true) {
  Transform view = cam.transform;
  Vector4 zParams = new Vector4(1f, cam.nearClipPlane, cam.farClipPlane, SystemInfo.usesReversedZBuffer ? 1f : 0f);
  Vector3 holeLo = Vector3.zero;
  Vector3 holeHi = Vector3.zero;
  if (hole != null && part != 0) {
   holeLo = hole.Sim.Origin - Sim.Origin;
   holeHi = holeLo + hole.Size;
  } else {
   part = 0;
  }
  Light.Render(hdr, ToWin((Vector3d)view.position), DirToWin(view.right), DirToWin(view.up), DirToWin(view.forward),
               Mathf.Tan(0.5f * cam.fieldOfView * Mathf.Deg2Rad), true, depth, zParams, behind, part, holeLo, holeHi, shade);
 }

 /// <summary>
 /// Releases the light before the sim.
 /// </summary>
 public void Release() {
  Light.Release();
  Sim.Release();
 }
}
}
