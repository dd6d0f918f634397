/*
 * Replaces the game's explosion effects during flight and restores them afterwards, with behaviour
 * driven by a settings file. Start loads the settings and stops the add-on if they switch it off.
 * Until an FXMonger with a non-empty explosions array turns up, Update searches for one on every
 * frame, giving up after 20 real seconds. Install then saves the stock array, builds the
 * replacement objects (or reuses those cached from an earlier flight) and hands the game a copy of
 * that array. OnDestroy and the failure path put the saved array back. Settings locates the
 * install folder, moves an old settings.cfg into PluginData, reads its values and clamps them.
 */
using System;
using System.IO;
using UnityEngine;

namespace VolumetricExplosions
{
    /// <summary>
    /// Runs in flight: finds the game's effect system, swaps its explosions for ours,
    /// and puts the originals back when it goes.
    /// </summary>
    [KSPAddon(KSPAddon.Startup.Flight, false)]
    public sealed class Addon : MonoBehaviour
    {
        public const string Version = "0.14.2";

        /// <summary>
        /// Rebuilt by Install when it is null, when its length differs from the game's array, or
        /// when its first element has been destroyed; the other elements are not checked.
        /// </summary>
        static GameObject[] ours;        // kept between flights: the sprites stay built
        /// <summary>
        /// Created once per game session as an inactive object that survives scene loads; Install
        /// passes it to Recipe.Build for every replacement it builds.
        /// </summary>
        static Transform shelf;
        /// <summary>
        /// Stays null until a usable FXMonger is found; once it is set, Update returns at once, so
        /// Install runs at most once for each Addon.
        /// </summary>
        FXMonger monger;
        /// <summary>
        /// Holds the game's own array reference, taken before anything is replaced, so that
        /// OnDestroy and the failure path in Update can restore it.
        /// </summary>
        GameObject[] stock;
        /// <summary>
        /// A deadline measured in unscaled real time, so pausing or time warp does not stretch or
        /// shorten the search.
        /// </summary>
        float giveUpAt;
        /// <summary>
        /// Set only once Records.Hook has returned; it gates Records.Watch and Records.Unhook so
        /// neither runs unless Hook has run.
        /// </summary>
        bool hooked;

        public static void Log(string text)
        {
            Debug.Log("[VolumetricExplosions] " + text);
        }

        /// <summary>
        /// Page.Flush runs before the settings are read and Page.FromSettings after, so the second
        /// call sees the values from the file. When the add-on is switched off, disabling it stops
        /// Update and FixedUpdate. OnDestroy still runs, but it finds nothing captured and restores
        /// nothing.
        /// </summary>
        void Start()
        {
            Page.Flush();
            Settings.Load();
            Page.FromSettings();
            Page.Make();
            if (!Settings.Enabled)
            {
                Log("switched off in settings.cfg");
                enabled = false;
                return;
            }
            Records.LoadKinds();
            // For example, Start at 100 s of real time means the search stops after 120 s.
            giveUpAt = Time.realtimeSinceStartup + 20f;
        }

        void Update()
        {
            if (monger != null) return;
            // Searches the loaded scene again on every frame until the game's effect object
            // exists.
            monger = FindObjectOfType<FXMonger>();
            // A null or empty array counts as not ready yet. Clearing monger lets the next frame
            // search again instead of being stopped by the early return.
            if (monger == null || monger.explosions == null || monger.explosions.Length == 0)
            {
                monger = null;
                if (Time.realtimeSinceStartup > giveUpAt)
                {
                    Log("the game's explosion effects were not found; leaving them alone");
                    enabled = false;
                }
                return;
            }
            // If Install throws, the stock array is put back only if it was already captured, and
            // the add-on stops. A Records.Hook that already ran is still undone by OnDestroy,
            // because hooked stays set.
            try
            {
                Install();
            }
            catch (Exception e)
            {
                Debug.LogError("[VolumetricExplosions] could not install: " + e);
                if (stock != null) monger.explosions = stock;
                enabled = false;
            }
        }

        /// <summary>
        /// Order matters here. The original array is saved first, assets must load, the
        /// replacements are built or reused, and the game's array is swapped last. A failure before
        /// the swap leaves the game's effects untouched.
        /// </summary>
        void Install()
        {
            stock = monger.explosions;
            // If the assets fail to load, the add-on stops before any change is made to the game's
            // array.
            if (!Assets.Load())
            {
                enabled = false;
                return;
            }
            // The ours[0] check uses Unity's overloaded null test, which is also true for an
            // object that has been destroyed.
            if (ours == null || ours.Length != stock.Length ||
                ours[0] == null)
            {
                if (shelf == null)
                {
                    GameObject host = new GameObject("VolumetricExplosions");
                    // The host is made inactive before it is marked to survive loads, so the
                    // objects built under it stay out of the active scene.
                    host.SetActive(false);
                    DontDestroyOnLoad(host);
                    shelf = host.transform;
                }
                ours = new GameObject[stock.Length];
                for (int i = 0; i < stock.Length; i++)
                {
                    // This spreads 0 to 1 across the array. With 4 entries, i = 0..3 gives 0, 1/3,
                    // 2/3 and 1. A single entry gets 1, which avoids dividing by zero.
                    float far = stock.Length > 1 ? (float)i / (stock.Length - 1) : 1f;
                    ours[i] = Recipe.Build(shelf, far, stock[i]);
                }
            }
            // Copies the layer of the game's last explosion, or uses 0 if that entry is null. It
            // is reset on every install, even when the cached replacements are reused.
            Recipe.Layer = stock[stock.Length - 1] != null ? stock[stock.Length - 1].layer : 0;
            Records.Hook();
            // Set straight after Hook, so that a later exception still leaves Unhook to be called
            // by OnDestroy.
            hooked = true;
            // Added to this add-on's own GameObject, so it goes away when the add-on is destroyed.
            gameObject.AddComponent<Air>();
            // The game receives a shallow copy that holds the same GameObjects. Changing slots in
            // the game's array therefore cannot alter the cached ours array.
            monger.explosions = (GameObject[])ours.Clone();
            Log("v" + Version + " ready (quality " + Settings.Quality + ", up to " +
                Settings.MaxParticles + " particles, " + Air.Threads + " threads)");
        }

        /// <summary>
        /// Runs on each physics step while the add-on is enabled, including before installation.
        /// Razing.Ruins is not gated by hooked.
        /// </summary>
        void FixedUpdate()
        {
            if (hooked) Records.Watch();
            Razing.Ruins();
        }

        /// <summary>
        /// The cached replacements and the shelf are deliberately left alive here so the next
        /// flight can reuse them. Only the game's array and the hooks are undone.
        /// </summary>
        void OnDestroy()
        {
            if (monger != null && stock != null) monger.explosions = stock;
            if (hooked) Records.Unhook();
        }
    }

    /// <summary>Reads settings.cfg once.</summary>
    public static class Settings
    {
        /// <summary>
        /// These Test fields are not read by Load. They keep the values they were given in code,
        /// which start at zero.
        /// </summary>
        public static float TestSlowFields;
        public static float TestGround;
        public static float TestTurns;
        public static float TestGrids;
        public static float TestFreeze;
        public static float TestGridFloor;
        public static float TestTrace;
        public static float TestGridThreads;
        public static float TestJoin;
        public static float TestRing;
        public static float TestThin;
        public static float TestYoung;
        public static float TestMover;
        public static float TestBurn;
        public static float TestFoot;
        public static float TestFire;
        public static float TestDusk;
        public static float TestRise;
        public static float TestPlasma;
        public static float TestGlare;
        public static float TestFlash;
        public static float TestSmokeBlend;
        public static float TestPadLamp;
        public static float TestLampLine;
        public static float TestPadShine;
        public static float TestDeck;
        public static float TestCloud;
        public static float TestSheet;
        public static float TestFeed;
        public static float TestSpray;
        public static float TestLand;
        public static float TestWarp;
        public static float TestSeed;
        public static float TestVent;
        public static float TestMass;
        public static float TestTakes;
        public static float TestTrail;
        public static float TestShockSmoke;
        public static float TestPadTrail;
        public static float TestHoldCells;
        public static float TestFloors;
        public static float TestStepFade;
        public static float TestRim;
        public static float TestSoot;
        public static float TestFireSlots;
        public static float TestBurnSmoke;
        public static float TestFlameFloor;
        public static float TestFlamePlaces;
        public static float TestFlameNear;
        public static float TestContact;
        public static float TestBaseBillows;
        public static float TestFootCarry;
        public static float TestGroundShade;
        public static float TestFireBlend;
        public static float TestSlump;
        public static float TestShipsHalf;
        public static float TestSceneCone;
        public static float TestLayers;
        public static float TestEnlarge;
        public static float TestMotion;
        public static float TestBlaze;

        /// <summary>
        /// True when BDArmory is on and either Armory is off or ArmoryOurs is on. For example,
        /// BDArmory on, Armory on and ArmoryOurs off gives false.
        /// </summary>
        public static bool CatchBDArmory => BDArmory && (!Armory || ArmoryOurs);

        /// <summary>
        /// Filled on first access to Folder and reused afterwards.
        /// </summary>
        static string folder;
        /// <summary>Finds where the mod is installed, from its own file, so it works under any name.</summary>
        public static string Folder
        {
            // Home never returns null, so after the first access it is never called again.
            get { return folder ?? (folder = Home()); }
        }

        /// <summary>
        /// Looks for this assembly among the game's loaded assemblies and uses its path, falling
        /// back to Assembly.Location. A directory is accepted only if it contains a PluginData
        /// folder. Any exception, or a directory without PluginData, yields the default GameData
        /// path.
        /// </summary>
        static string Home()
        {
            string fallback = KSPUtil.ApplicationRootPath + "GameData/VolumetricExplosions/";
            try
            {
                string path = null;
                foreach (AssemblyLoader.LoadedAssembly a in AssemblyLoader.loadedAssemblies)
                {
                    if (a.assembly == typeof(Settings).Assembly) { path = a.path; break; }
                }
                if (string.IsNullOrEmpty(path)) path = typeof(Settings).Assembly.Location;
                if (!string.IsNullOrEmpty(path))
                {
                    // Converts backslashes to forward slashes and adds a trailing slash, so
                    // callers can append "PluginData/..." directly.
                    string dir = Path.GetDirectoryName(Path.GetFullPath(path)).Replace('\\', '/') + "/";
                    if (Directory.Exists(dir + "PluginData"))
                    {
                        // Paths are compared case-insensitively after full resolution, so only a
                        // real relocation is logged.
                        if (!string.Equals(Path.GetFullPath(dir), Path.GetFullPath(fallback),
                                StringComparison.OrdinalIgnoreCase))
                            Debug.Log("[VolumetricExplosions] installed at " + dir +
                                ", not GameData/VolumetricExplosions/: its files are read from there");
                        return dir;
                    }
                }
            }
            catch (Exception) { }
            return fallback;
        }

        /// <summary>
        /// Any settings.cfg at the folder root takes precedence: it is copied over the PluginData
        /// copy and then deleted. If the copy or the delete fails, the root file is read instead.
        /// If no file exists, or the VOLUMETRIC_EXPLOSIONS node is missing, the fields keep their
        /// current values.
        /// </summary>
        public static void Load()
        {
            try
            {
                string path = Folder + "PluginData/settings.cfg";
                string legacy = Folder + "settings.cfg";
                if (File.Exists(legacy))
                {
                    try
                    {
                        Directory.CreateDirectory(Folder + "PluginData");
                        // Passing true overwrites any existing PluginData copy, so the root file's
                        // contents win.
                        File.Copy(legacy, path, true);
                        File.Delete(legacy);
                        Addon.Log("settings.cfg is now kept in the PluginData folder, where changing" +
                            " it does not slow the game's next start: yours was moved there");
                    }
                    catch (Exception e)
                    {
                        path = legacy;
                        Addon.Log("settings.cfg could not be moved into PluginData (" + e.Message +
                            "): read where it is");
                    }
                }
                if (!File.Exists(path)) return;
                ConfigNode root = ConfigNode.Load(path);
                ConfigNode n = root != null ? root.GetNode("VOLUMETRIC_EXPLOSIONS") : null;
                if (n == null) return;
                n.TryGetValue("enabled", ref Enabled);
                n.TryGetValue("light", ref Light);
                n.TryGetValue("debris", ref Debris);
                n.TryGetValue("embers", ref Embers);
                n.TryGetValue("simulated_air", ref Fluid);
                n.TryGetValue("simulated_air_quality", ref FluidQuality);
                // A missing value becomes "auto". The value is trimmed and lower-cased, and any
                // other name also becomes "auto": " High " gives "high", while "ultra" gives
                // "auto".
                FluidQuality = (FluidQuality ?? "auto").Trim().ToLowerInvariant();
                if (FluidQuality != "lowest" && FluidQuality != "low" &&
                    FluidQuality != "medium" && FluidQuality != "high") FluidQuality = "auto";
                n.TryGetValue("shockwave", ref Shockwave);
                n.TryGetValue("scorch", ref Scorch);
                n.TryGetValue("shake", ref Shake);
                n.TryGetValue("push", ref Push);
                n.TryGetValue("blasts_push", ref Knock);
                n.TryGetValue("blasts_raze", ref Raze);
                n.TryGetValue("behind_his_clouds", ref BehindHis);
                n.TryGetValue("far_haze", ref Haze);
                n.TryGetValue("sharp_when_fast", ref Sharp);
                n.TryGetValue("sharp_fps", ref SharpFps);
                n.TryGetValue("collide", ref Collide);
                n.TryGetValue("sound_travels", ref SoundTravels);
                n.TryGetValue("shadows", ref Shadows);
                n.TryGetValue("shaded", ref Shaded);
                n.TryGetValue("predict", ref Predict);
                n.TryGetValue("wakes", ref Wakes);
                n.TryGetValue("vortices", ref Vortices);
                n.TryGetValue("bdarmory", ref BDArmory);
                n.TryGetValue("bdarmory_most", ref BDArmoryMost);
                n.TryGetValue("armory", ref Armory);
                n.TryGetValue("armory_ours", ref ArmoryOurs);
                string armoryKey = null;
                // An empty or missing key keeps the current ArmoryKey. The name is parsed ignoring
                // case, and an unparsable name falls back to KeyCode.B.
                if (n.TryGetValue("armory_key", ref armoryKey) && !string.IsNullOrEmpty(armoryKey))
                {
                    try { ArmoryKey = (KeyCode)Enum.Parse(typeof(KeyCode), armoryKey.Trim(), true); }
                    catch (Exception) { ArmoryKey = KeyCode.B; }
                }
                n.TryGetValue("armory_fires", ref ArmoryFires);
                n.TryGetValue("armory_leaks", ref ArmoryLeaks);
                n.TryGetValue("armory_missiles", ref ArmoryMissiles);
                n.TryGetValue("armory_rockets", ref ArmoryRockets);
                n.TryGetValue("armory_guns", ref ArmoryGuns);
                n.TryGetValue("armory_hits", ref ArmoryHits);
                n.TryGetValue("armory_countermeasures", ref ArmoryCountermeasures);
                n.TryGetValue("armory_nukes", ref ArmoryNukes);
                n.TryGetValue("armory_splashes", ref ArmorySplashes);
                n.TryGetValue("armory_cut", ref ArmoryCut);
                n.TryGetValue("patches", ref Patches);
                n.TryGetValue("gridsaframe", ref GridsAFrame);
                n.TryGetValue("log", ref Log);
                n.TryGetValue("volume", ref Volume);
                n.TryGetValue("half", ref Half);
                n.TryGetValue("follow", ref Follow);
                n.TryGetValue("fireswhole", ref FiresWhole);
                n.TryGetValue("native", ref Native);
                n.TryGetValue("built", ref Built);
                n.TryGetValue("detail", ref Detail);
                n.TryGetValue("thick", ref Thick);
                n.TryGetValue("thin", ref Thin);
                n.TryGetValue("bend", ref Bend);
                n.TryGetValue("quality", ref Quality);
                n.TryGetValue("smoke", ref Smoke);
                n.TryGetValue("size", ref Size);
                n.TryGetValue("wind", ref Wind);
                // A missing key becomes an empty string. Anything starting with "still", or
                // exactly "never" or "none", gives 0. Anything starting with "always" gives 2.
                // Everything else, including an empty value, gives 1.
                string breeze = (n.GetValue("breeze") ?? "").Trim().ToLowerInvariant();
                Breeze = breeze.StartsWith("still") || breeze == "never" || breeze == "none" ? 0 :
                         breeze.StartsWith("always") ? 2 : 1;
                n.TryGetValue("max_particles", ref MaxParticles);
                n.TryGetValue("threads", ref Threads);
                n.TryGetValue("fire_bright", ref FireBright);
                n.TryGetValue("fire_tall", ref FireTall);
                n.TryGetValue("fire_tongues", ref FireTongues);
                n.TryGetValue("fire_light", ref FireLight);
                n.TryGetValue("trail_lingers", ref TrailLingers);
                n.TryGetValue("sea_billows", ref SeaBillows);
                // Clamping runs after every key has been read, so out-of-range values in the file
                // are pinned to these bounds. For example, quality 5 becomes 3 and max_particles
                // 500 becomes 2000.
                Quality = Mathf.Clamp(Quality, 0.2f, 3f);
                Smoke = Mathf.Clamp(Smoke, 0f, 4f);
                Size = Mathf.Clamp(Size, 0.3f, 3f);
                Wind = Mathf.Clamp(Wind, 0f, 4f);
                Detail = Mathf.Clamp(Detail, 0f, 1f);
                Thick = Mathf.Clamp(Thick, 0.3f, 4f);
                Thin = Mathf.Clamp(Thin, 0f, 8f);
                Bend = Mathf.Clamp(Bend, 0f, 2f);
                MaxParticles = Mathf.Clamp(MaxParticles, 2000, 120000);
                BDArmoryMost = Mathf.Clamp(BDArmoryMost, 0, 400);
                Patches = Mathf.Clamp(Patches, 6, 15);
                GridsAFrame = Mathf.Clamp(GridsAFrame, 0, 12);
                Threads = Mathf.Clamp(Threads, 0, 32);
                FireBright = Mathf.Clamp(FireBright, 0.1f, 1.5f);
                FireTall = Mathf.Clamp(FireTall, 0.5f, 3f);
                FireTongues = Mathf.Clamp(FireTongues, 0.5f, 2f);
                FireLight = Mathf.Clamp(FireLight, 0f, 24f);
                TrailLingers = Mathf.Clamp(TrailLingers, 1f, 60f);
                SeaBillows = Mathf.Clamp(SeaBillows, 0f, 1f);
            }
            catch (Exception e)
            {
                // Values assigned before the failure stay set. Those after it keep whatever they
                // held before this call.
                Addon.Log("could not read settings.cfg (" + e.Message + "); using the defaults");
            }
        }

        /// <summary>
        /// These initializers are the values used when the file, the node or a key is absent.
        /// </summary>
        public static bool Enabled = true;
        public static bool Light = true;
        public static bool Debris = true;
        public static bool Shockwave = true;
        public static bool Shake = true;
        public static bool Scorch = true;
        public static bool Push = true;
        public static bool Collide = true;
        public static bool Volume = true;
        public static bool Half = true;
        public static bool Native = true;
        public static bool Log = false;
        public static bool Embers = true;
        public static bool Fluid = true;
        public static string FluidQuality = "auto";
        public static bool Follow = true;
        public static bool FiresWhole = true;
        /// <summary>
        /// FollowFrom and FollowLeast are not read by Load, so they keep these values.
        /// </summary>
        public static float FollowFrom = 0.15f;
        public static float FollowLeast = 0f;
        public static bool SoundTravels = true;
        public static bool Knock = false;
        public static bool Raze = true;
        public static bool BehindHis = true;
        public static bool Sharp = true;
        public static float SharpFps = 50f;
        public static bool Haze = true;
        public static bool Shadows = true;
        public static bool Shaded = true;
        public static bool Built = false;
        public static bool Predict = true;
        public static bool Wakes = true;
        public static bool Vortices = true;
        public static bool BDArmory = true;
        public static int BDArmoryMost = 40;
        public static bool Armory = true;
        public static bool ArmoryOurs = true;
        public static KeyCode ArmoryKey = KeyCode.B;
        public static bool ArmoryFires = true;
        public static bool ArmoryLeaks = true;
        public static bool ArmoryMissiles = true;
        public static bool ArmoryRockets = true;
        public static bool ArmoryGuns = true;
        public static bool ArmoryHits = true;
        public static bool ArmoryCountermeasures = true;
        public static bool ArmoryNukes = true;
        public static bool ArmorySplashes = true;
        public static bool ArmoryCut = true;
        public static int Patches = 12;
        public static int GridsAFrame = 3;
        public static float Quality = 1f;
        public static float Smoke = 1f;
        public static float Size = 1f;
        public static float Wind = 1f;
        public static float Detail = 0.6f;
        public static float Thick = 1.6f;
        public static float Bend = 1f;
        public static float SeaBillows = 0.5f;
        public static int Breeze = 1;                 // 0 still / 1 moving / 2 always
        public static float Thin = 2f;
        public static int MaxParticles = 30000;
        public static int Threads = 0;
        /// <summary>
        /// Not read by Load. These fields and the ones below keep the values given here.
        /// </summary>
        public static float TestCloudGrids = 0f;
        public static float TestCloudRepeat = 0f;
        public static float TestCloudMass = 0f;
        public static float TestLattice = 0f;
        public static float TestCell = 1f;
        public static float TestShift = 0f;
        public static float TestView = 0f;
        public static float TestSmoke = 0f;
        public static float TestJetPhase = 0f;
        public static float TestJetSteady = 0f;
        public static float TestRounds = 0f;
        public static float TestFireLight = 0f;
        public static float JetPace = 9f;
        public static float JetCore = 0.25f;
        public static float JetUneven = 1f;
        public static float JetWavers = 0.05f;
        public static float JetRuns = 30f;
        public static float JetRunsOn = 0.33f;
        public static float JetLags = 1.2f;
        public static float JetBoils = 8f;
        public static float JetBoilFrom = 0.15f;
        public static float JetBoilFull = 0.6f;
        public static float PlasmaHead = 1.2f;
        public static float PlasmaLayer = 0.75f;
        public static float PlasmaSheath = 0.25f;
        public static float YoungCools = 0.67f;
        public static float YoungCoolLo = 0.6f;
        public static float YoungCoolHi = 1.4f;
        public static float TrailLingers = 20f;
        public static float TrailThins = 0.3f;
        public static float TrailSpreads = 3f;
        public static bool TrailMerges = true;
        public static float FireFine = 0.25f;
        public static float FireDrawnUp = 0.42f;
        public static float FireEdge = 0.045f;
        public static float FireBillows = 0.25f;
        public static float FireBright = 0.55f;
        public static float FireCreases = 0.4f;
        public static float FireLightFalls = 1.7f;
        public static float FireLight = 8f;
        public static float FireShineFrom = 0.4f;
        public static float FireShine = 0.15f;
        public static float FireRises = 1.8f;
        public static float FireTongues = 1f;
        public static float FireTall = 1.5f;
        public static float FireHeat = 1.6f;
        public static float FireShown = 0.8f;
        public static float FireCut = 0.35f;
        public static float FireSlotOutdone = 1.6f;
        public static float FireSlotFade = 0.3f;
        public static float FireSmokePuff = 0.6f;
        public static float FireHueEases = 0.1f;

        /// <summary>
        /// Not read by Load. These fields keep the values given here, mostly -1.
        /// </summary>
        public static float TestWind = -1f;
        public static float TestWindSpeed = 4f;
        public static float TestMoverSize = 0.5f;
        public static float TestBurnKind = 2f;
        public static float TryLenient = -1f;
        public static float TryEngineRound = 0f;
        public static float TryRidingRound = 0f;
        public static float TryStir = -1f;
        public static float TryF = -1f;
        public static float TryG = -1f;
        public static float TryH = -1f;
        public static float TryI = -1f;
        public static float TryJ = -1f;
        public static float TryK = -1f;
        public static float TryN = -1f;
        public static float TryV = -1f;
        public static float TryQ = -1f;
        public static float TryR = -1f;
        public static float TrySheetLifts = -1f;
        public static float TryCloudSheet = -1f;
        public static float TryCloudHeat = -1f;
        public static float TryCloudLets = -1f;
        public static float TryCloudTurn = -1f;
        public static float TryCloudStart = -1f;
        public static float TryVent = -1f;
        public static float TryPlume = -1f;
        public static float TryTip = -1f;
        public static float TryTipThin = -1f;
        public static float TrySprayGrow = -1f;
        public static float TrySpraySpread = -1f;
        public static float TryGasSettle = -1f;
        public static float TryGasLife = -1f;
        public static float TrySurge = -1f;
        public static float TrySprayDrag = -1f;
        public static float TrySteamStops = -1f;
        public static float TrySteamLevel = -1f;
        public static float TryShoulder = -1f;
        public static float TrySteamScatter = -1f;
        public static float TrySteamReach = -1f;
        public static float TrySteamWhite = -1f;
        public static float TrySteamKnee = -1f;
        public static float TryJetFades = -1f;
        public static float TryJetSoot = -1f;
        public static float TryJetStreaks = -1f;
        public static float TryJetStreaksFar = -1f;
        public static float TryJetEndCool = -1f;
        public static float TryJetCool = -1f;
        public static float TryJetHot = -1f;
        public static float TryJetEdge = -1f;
        public static float TryJetEndTorn = -1f;
        public static float TryJetTongues = -1f;
        public static float TryJetSheath = -1f;
        public static float TryJetSheathFrom = -1f;
        public static float TryJetSheathTo = -1f;
        public static float TryJetSheathNozzle = -1f;
        public static float TryJetHue = -1f;
        public static float TryJetGain = -1f;
        public static float TrySceneStops = -1f;
        public static float TrySceneScatter = -1f;
        public static float TrySceneReach = -1f;
        public static float TrySceneRelief = -1f;
        public static float TryLampLine = -1f;
        public static float TryS = -1f;
        public static float TryX = -1f;
        public static float TryW = -1f;
        public static float TryT = -1f;
        public static float TryU = -1f;
        public static float TestRound = -1f;
        public static float TryP = -1f;
        public static float TryE = -1f;
        public static float TryRim = -1f;
        public static float TryA = -1f;
        public static float TryB = -1f;
        public static float TryC = -1f;
        public static float TryD = -1f;
        public static float TryL = -1f;
        public static float TryM = -1f;
        public static float TryY = -1f;
        public static float TryZ = -1f;
        public static float TryO = -1f;
        public static float TestFine = -1f;
        public static float TestEdge = -1f;
        public static float TestEdge2 = -1f;
    }
}
