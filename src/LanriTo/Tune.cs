/*
 * Holds several hundred public static float tunables, with their default values in the field
 * initializers, and fills them from a KSP ConfigNode by reflection. Load scans a TUNING child for
 * Tune's static floats. It then scans each EXHAUST child for the instance floats of the Exhaust
 * member matched by its name. Both passes hand every field to Read, which looks up the field's
 * name as a key and writes the parsed number into that field. Reset uses the defaults dictionary:
 * its first call snapshots every static float, and later calls write that snapshot back. Call
 * Reset once before the first Load, or the snapshot holds loaded values rather than the
 * initializers.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using UnityEngine;

namespace LanriTo
{
    /// <summary>
    /// Static, so every caller reads the same single copy of each value; a Load or Reset changes
    /// what all of them see from then on.
    /// </summary>
    public static class Tune
    {
        //Every tunable is a float field on this static class. Every float
        //field's NAME is the Settings key: a .cfg's TUNING node carries
        //"HandoverMin = 120" (or "handoverMin = 120") and the name alone
        //decides which number it sets. A name that matches nothing is
        //skipped, not an error.
        //
        //DEFAULTS IN THE INITIALIZERS: Reset's first call records them,
        //every later call puts them back.
        private static Dictionary<string, float> defaults;

        /// <summary>
        /// Applies overrides in two passes over root: first the TUNING child for Tune's statics,
        /// then every EXHAUST child for per-exhaust values. Load clears nothing, so repeated calls
        /// pile up; to switch from one file to another, call Reset between the two Loads.
        /// </summary>
        public static void Load(ConfigNode root)
        {
            // A null root changes nothing, neither the static values nor any exhaust values.
            if (root == null)
            {
                return;
            }
            // A missing TUNING node skips only the static pass; EXHAUST nodes under the same root
            // are still read below.
            ConfigNode tuning = root.GetNode("TUNING");
            if (tuning != null)
            {
                // Only public statics are listed, so the private defaults dictionary is never a
                // candidate; the float test drops any public static that is not a float.
                foreach (FieldInfo field in typeof(Tune).GetFields(BindingFlags.Static | BindingFlags.Public))
                {
                    if (field.FieldType == typeof(float))
                    {
                        // The target is null because these fields are static, and
                        // FieldInfo.SetValue ignores the object for static fields.
                        Read(tuning, field, null);
                    }
                }
            }
            // Nodes are handled in the order GetNodes returns them, so two EXHAUST nodes with the
            // same name both apply, and the later one wins for any key both set.
            foreach (ConfigNode node in root.GetNodes("EXHAUST"))
            {
                // The name is compared exactly against four lower-case strings, so "Solid" with a
                // capital letter matches none of them.
                string name = node.GetValue("name");
                // Maps the name to the Exhaust member whose fields get written; a null name or any
                // other string yields null.
                Exhaust exhaust = name == "solid" ? Exhaust.Solid
                    : name == "kerolox" ? Exhaust.Kerolox
                    : name == "methalox" ? Exhaust.Methalox
                    : name == "clean" ? Exhaust.Clean
                    : null;
                // An unknown exhaust name is skipped silently, like an unknown key, so a typo in a
                // name shows up only as values that never change.
                if (exhaust != null)
                {
                    // The per-exhaust keys are the public instance float field names of Exhaust,
                    // looked up with the same two spellings that Read uses for the statics.
                    foreach (FieldInfo field in typeof(Exhaust).GetFields(BindingFlags.Instance | BindingFlags.Public))
                    {
                        if (field.FieldType == typeof(float))
                        {
                            // The target is the matched exhaust object, so SetValue writes that
                            // object's instance fields instead of statics.
                            Read(node, field, exhaust);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Works in two phases. The first call only records, so make it once at startup, before any
        /// Load. Each later call writes every recorded static float back. Example: the startup
        /// Reset records HandoverMin as 120, a Load sets it to 200, and the next Reset writes 120
        /// back.
        /// </summary>
        public static void Reset()
        {
            // Uses the same field set that Load scans, so each static key that Load can change is
            // one that Reset can restore.
            FieldInfo[] fields = typeof(Tune).GetFields(BindingFlags.Static | BindingFlags.Public);
            // A null dictionary means nothing is recorded yet; once filled, the dictionary is
            // never replaced, so the snapshot is taken once for the life of the process.
            if (defaults == null)
            {
                defaults = new Dictionary<string, float>();
                foreach (FieldInfo field in fields)
                {
                    if (field.FieldType == typeof(float))
                    {
                        // Reads the field's current value, which equals its initializer only if
                        // nothing has written the field yet; if Load ran first, the loaded number
                        // becomes the recorded default.
                        defaults[field.Name] = (float)field.GetValue(null);
                    }
                }
                // Returning here means the first call restores nothing, even if values were
                // already changed before it.
                return;
            }
            // Only Tune's statics are restored here; values that Load wrote into Exhaust objects
            // stay as loaded.
            foreach (FieldInfo field in fields)
            {
                // A float field with no recorded entry is skipped instead of raising
                // KeyNotFoundException on the dictionary lookup.
                if (field.FieldType == typeof(float) && defaults.ContainsKey(field.Name))
                {
                    field.SetValue(null, defaults[field.Name]);
                }
            }
        }

        /// <summary>
        /// Looks up one key for one field and writes the parsed value into target, which is null
        /// for statics and an Exhaust object otherwise. Example: for the field HandoverMin it tries
        /// "HandoverMin" and then "handoverMin"; with "handoverMin = 180" in the node, the field
        /// becomes 180.
        /// </summary>
        private static void Read(ConfigNode node, FieldInfo f, object target)
        {
            // The exact field name takes priority: if both spellings are present, only this one is
            // read.
            string text = node.GetValue(f.Name);
            if (text == null)
            {
                // The lower-cased spelling is tried only when the exact key is absent. An exact
                // key with unparseable text, such as "HandoverMin = fast", ends the lookup, and
                // the lower-case key is never consulted.
                text = node.GetValue(char.ToLowerInvariant(f.Name[0]).ToString() + f.Name.Substring(1));
            }
            float value;
            // Invariant culture with NumberStyles.Float accepts a leading sign, surrounding
            // spaces, a decimal point and an exponent, so "-2", " 0.5 " and "5e-5" all parse. A
            // failed parse leaves the field at its current value, with no message.
            if (text != null && float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value))
            {
                // No range check comes before the write, so zero or negative values are stored
                // exactly as parsed.
                f.SetValue(target, value);
            }
        }

        /// <summary>
        /// Field order has no effect on lookup, since each key is found by name. Renaming a field
        /// changes its key, so settings files that still use the old name stop affecting it, with
        /// no message.
        /// </summary>
        public static float HandoverMin = 120f;
        /// <summary>
        /// Each key is applied on its own: Load sets HandoverMin and HandoverMax without comparing
        /// them, so a file can leave the first above the second.
        /// </summary>
        public static float HandoverMax = 250f;
        public static float JetNoise = 0.3f;
        public static float JetNoiseWave = 3f;
        public static float RimSpeed = 50f;
        public static float DiscAspect = 1.33f;
        public static float DiscNoise = 0.45f;
        public static float PadWater = 3f;
        public static float PadWaterHeat = 3f;
        public static float PadContact = 0.9f;
        public static float QuenchByHeat = 1f;
        public static float PadCarried = 0.35f;
        public static float PadVents = 1f;
        public static float HazeCut = 0.2f;
        public static float FireLevels = 2f;
        public static float FireAfter = 1.2f;
        /// <summary>
        /// A key present with empty text does not parse, so it leaves this 0 in place rather than
        /// clearing or zeroing anything.
        /// </summary>
        public static float FireLumps = 0f;
        public static float Brands = 1f;
        public static float BrandSpeed = 1f;
        public static float BrandSmoke = 1f;
        public static float BrandHeat = 1f;
        public static float BrandGlow = 1f;
        public static float BrandShards = 1f;
        public static float BrandFlame = 1f;
        public static float FlameColumn = 0f;
        public static float SootUp = 1f;
        public static float SootClear = 1f;
        public static float SootTip = 1f;
        public static float FirePush = 1f;
        public static float FirePushRate = 4f;
        public static float FireHeatUp = 0f;
        public static float FirePuffing = 0f;
        public static float ArmoryFireCells = 0f;
        public static float ArmoryFireColumn = 1f;
        public static float ArmoryFireRun = 1f;
        public static float ColumnFrom = 0.5f;
        public static float ColumnStep = 0.25f;
        public static float ColumnRise = 0.45f;
        /// <summary>
        /// Defaults with several decimals are stored as the nearest float; Reset writes back that
        /// same float, so a reset field compares equal to its literal.
        /// </summary>
        public static float ColumnSpread = 0.102f;
        public static float ColumnBent = 3.5f;
        public static float ColumnBeatFade = 3f;
        public static float ColumnThin = 0.6f;
        public static float ColumnLumpAt = 4f;
        public static float ColumnMove = 1f;
        public static float ColumnGust = 0.35f;
        public static float ColumnGustTime = 15f;
        public static float ColumnEdge = 0f;
        public static float ColumnPaved = 35f;
        public static float SootSpectral = 1.2f;
        public static float SootOmegaTilt = 0f;
        public static float ColumnCap = 1.6f;
        public static float ColumnCapUnder = 1.2f;
        public static float TubeCarry = 1f;
        public static float ColumnPuffing = 0.6f;
        public static float BrandOxy = 1f;
        public static float ShellsShared = 1f;
        public static float ShellsHidden = 1f;
        public static float BrandGround = 1f;
        public static float GlowRank = 1f;
        public static float GlowMost = 48f;
        public static float PuffFlames = 1f;
        public static float SmallFireCap = 0f;
        public static float HostFires = 1f;
        public static float GlowLight = 1f;
        public static float GlowWays = 1f;
        public static float PictureBudget = 12f;
        public static float GuardFast = 13f;
        public static float GuardFloor = 0.5f;
        public static float FrameTarget = 16.7f;
        public static float PictureLeast = 4f;
        public static float GuardBack = 1f;
        public static float GuardBackMost = 16f;
        public static float StepParts = 0f;
        public static float SlowTick = 15f;
        public static float LeanCarry = 1f;
        /// <summary>
        /// Small values can be written in a settings file as 0.00035 or as 3.5e-4; both parse to
        /// the same float under NumberStyles.Float.
        /// </summary>
        public static float LeanHeat = 0.00035f;
        public static float LeanVapour = 0.02f;
        public static float LeanNear = 1f;
        public static float SlowCard = 1f;
        public static float FedStep = 0.035f;
        public static float Jitter = 1f;
        public static float TinyStep = 0.0002f;
        public static float FarLod = 0.6f;
        public static float RayBudget = 96f;
        public static float ThinStep = 0f;
        public static float ThinMost = 4f;
        public static float BlockMost = 0f;
        public static float GlowStep = 1f;
        public static float GlowKeep = 1f;
        public static float GlowSub = 3f;
        public static float GlowNear = 0.45f;
        public static float GlowFine = 0f;
        public static float GlowEdges = 2f;
        public static float StepK = 0.75f;
        public static float DeepStep = 2f;
        public static float ThinLinear = 0.1f;
        public static float SplitTest = 0f;
        public static float LumpDeep = 0f;
        public static float MarchStop = 0.002f;
        public static float ThinOut = 0.008f;
        public static float PixStep = 1.25f;
        public static float ChainTie = 1f;
        public static float SunChain = 1f;
        public static float OneShade = 1f;
        public static float BlockSkip = 1f;
        public static float EmptySkip = 5e-05f;
        public static float BlastDust = 0.15f;
        public static float DustRings = 1f;
        public static float SmallBlast = 1f;
        public static float BlastVapour = 1f;
        /// <summary>
        /// Large values must be written without group separators: "400000" and "4e5" parse, but
        /// "400,000" fails because NumberStyles.Float has no thousands flag, and the default stays.
        /// </summary>
        public static float VapourOxCold = 400000f;
        public static float VapourGasCold = 100000f;
        public static float VapourMist = 0.3f;
        public static float VapourPour = 0.35f;
        public static float VapourPuffs = 4f;
        public static float VapourColdest = 60f;
        public static float SeaAir = 1f;
        public static float SeaWater = 0.5f;
        public static float SeaDome = 0.25f;
        public static float SeaFall = 0.3f;
        public static float SeaJetSpeed = 0.8f;
        public static float SeaJetTime = 1f;
        public static float SeaJetFlare = 0.1f;
        public static float SeaSoot = 0.0002f;
        public static float SeaGasHeat = 0f;
        public static float SeaSurge = 2.5f;
        public static float SeaDropFall = 0.05f;
        public static float SeaDropHang = 0.005f;
        public static float SeaRainFrom = 0.8f;
        public static float SeaFoam = 0f;
        public static float SeaWaterCell = 2f;
        public static float SeaSootTime = 0.5f;
        public static float SeaSootPatch = 1.5f;
        public static float SeaSurgeHigh = 0.06f;
        public static float SeaColumnWidth = 0.6f;
        public static float SeaSideJets = 0f;
        public static float SeaJetWidth = 0.15f;
        public static float SeaWet = 4f;
        public static float SeaFallFrom = 0.9f;
        public static float SeaFallHigh = 1.1f;
        public static float SeaCurtain = 0.4f;
        public static float SeaSurgeWide = 2f;
        public static float SeaFallDrop = 1f;
        public static float SeaFountain = 1f;
        public static float SeaFoamFrom = 0.05f;
        public static float SeaSpray = 1f;
        public static float SeaSprayLobe = 3f;
        public static float SeaSprayDome = 0.35f;
        public static float SeaSprayJets = 0.35f;
        public static float SeaSprayJetFreq = 5f;
        public static float SeaSprayMist = 0.1f;
        public static float SeaSprayMost = 12f;
        public static float SeaFoamQueue = 2465f;
        public static float SeaFoamSay = 0f;
        public static float SeaStreaks = 0f;
        public static float SeaSprayDrag = 0.3f;
        public static float SeaSprayFast = 1f;
        public static float SeaJetsOne = 1f;
        public static float SeaJetWide = 0.6f;
        public static float SeaJetLeast = 0.55f;
        public static float SeaJetMiddle = 0.6f;
        public static float SeaSprayMore = 48f;
        public static float SeaFoamFade = 50f;
        public static float SeaFoamShader = 0f;
        public static float SeaFoamHigh = 0.05f;
        public static float SeaLeanMost = 10f;
        public static float SeaSpall = 1f;
        public static float SeaSpallWide = 1.6f;
        public static float SeaSpallTill = 0.9f;
        public static float SeaGround = 1f;
        public static float SeaSprayGrey = 0.002f;
        public static float SeaSootWash = 0.8f;
        public static float SeaSprayTip = 0.2f;
        public static float SeaSprayBillow = 0.08f;
        public static float SeaBillowOut = 1f;
        public static float SeaBillowLeast = 3f;
        public static float SeaSprayRim = 0.02f;
        public static float SeaSprayTipTop = 0.8f;
        public static float SeaSpread = 25f;
        public static float SeaSpreadPow = 2f;
        public static float SeaSpreadTip = 1f;
        public static float SeaCarry = 4f;
        public static float SeaSpreadFill = 0f;
        public static float SeaWindowTall = 0.21f;
        public static float SeaThinOwn = 1f;
        public static float SeaFoamGround = 1f;
        public static float SeaFoamLit = 1f;
        public static float SeaFoamWide = 4f;
        public static float SeaFoamWhite = 0.8f;
        public static float SeaFoamAged = 0.5f;
        public static float SeaFoamAging = 20f;
        public static float SeaFoamPatch = 12f;
        public static float SeaFoamGaps = 0.85f;
        public static float SeaFoamGapsAged = 0.35f;
        public static float SeaParts = 1f;
        /// <summary>
        /// Even where a whole number is given, the field stays a float; a file value like "64.5" is
        /// stored as is, because Read does no rounding.
        /// </summary>
        public static float SeaPartsRows = 64f;
        public static float SeaPartsSpallSpeed = 0.5f;
        public static float SeaPartsSpallShare = 0.1f;
        public static float SeaPartsSpallLeast = 3f;
        public static float SeaPartsVentWide = 1f;
        public static float SeaPartsVentSpeed = 1f;
        public static float SeaPartsVentMost = 200f;
        public static float SeaPartsCos = 0f;
        public static float SeaPartsLate = 0.1f;
        public static float SeaPartsLean = 1f;
        public static float SeaPartsScatter = 0.08f;
        public static float SeaPartsJetFreq = 5f;
        public static float SeaPartsJetLeast = 0.55f;
        public static float SeaPartsJetWide = 0.6f;
        public static float SeaPartsGaps = 0.5f;
        public static float SeaPartsMass = 1f;
        public static float SeaPartsShare = 0.75f;
        public static float SeaPartsSpallDrop = 0.002f;
        public static float SeaPartsVentDrop = 0.1f;
        public static float SeaPartsDropSpread = 0.5f;
        public static float SeaPartsDropMost = 0.006f;
        public static float SeaPartsWeber = 12f;
        public static float SeaPartsBreakTime = 5f;
        public static float SeaPartsShed = 0.0002f;
        public static float SeaPartsMist = 4e-05f;
        public static float SeaPartsSplash = 0.0005f;
        public static float SeaPartsSplashFrom = 5f;
        public static float SeaPartsCouple = 1f;
        public static float SeaPartsFeel = 1f;
        public static float SeaPartsOptic = 1f;
        public static float SeaPartsDepthMost = 8f;
        public static float SeaPartsSmooth = 1f;
        public static float SeaPartsSmoothPull = 0f;
        public static float SeaPartsStep = 0.0167f;
        public static float SeaPartsLife = 90f;
        public static float SeaPartsWait = 0.25f;
        public static float SeaPartsSheet = 0.125f;
        public static float SeaPartsShield = 1f;
        public static float SeaPartsShieldSteps = 8f;
        public static float SeaPartsBirth = 1f;
        public static float SeaPartsCheck = 0f;
        /// <summary>
        /// A settings file may set any subset of these; keys it leaves out keep whatever the
        /// previous Load or Reset left, which is not always the initializer.
        /// </summary>
        public static float NestInherit = 1f;
        public static float BlastSink = 1f;
        public static float OrphanOuter = 1f;
        public static float OrphanAny = 1f;
        public static float OrphanSmoke = 1f;
        public static float GroundFloat = 0.5f;
        public static float GroundBatch = 1f;
        public static float DrawnCamera = 1f;
        public static float SolidFill = 1f;
        public static float PoolLie = 1f;
        public static float Visc = 0.1f;
        public static float Confine = 0f;
        public static float ConfineFine = 0f;
        public static float ConfineOther = 0f;
        public static float ConfineCap = 0.2f;
        public static float Ghost = 1f;
        public static float LazyTakes = 1f;
        public static float Impose = 1f;
        public static float GhostV = 0f;
        public static float TopLid = 0f;
        public static float FreshAir = 1f;
        public static float WindByMass = 0f;
        public static float WindFull = 1f;
        public static float SmokeRound = 1f;
        public static float WindRound = 0f;
        public static float HoldBack = 1f;
        public static float HoldSigned = 1f;
        public static float HoldOpen = 1f;
        public static float MadeRoom = 1f;
        public static float MacEdge = 1f;
        public static float FarFaces = 1f;
        /// <summary>
        /// A file value replaces the stored float with exactly what parses; Reset restores the
        /// float of this literal, not any rounded text.
        /// </summary>
        public static float FrameStep = 0.033333335f;
        public static float JetFull = 0f;
        public static float JetRamp = 0f;
        public static float JetSpeed = 1f;
        public static float JetWide = 1f;
        public static float JetMade = 1f;
        public static float JetFast = 1f;
        public static float JetFastCells = 6f;
        public static float JetCheck = 0f;
        public static float JetCoflow = 1f;
        public static float RimFlux = 0f;
        public static float WindMixByMass = 0f;
        public static float ImposeSide = 1f;
        public static float ImposeUp = 1f;
        public static float ImposeSoft = 1f;
        public static float TakeMarginUp = 2f;
        public static float TakeMarginOut = 1f;
        public static float TakeWind = 1f;
        public static float FaceTotal = 1f;
        public static float SiteWide = 2f;
        public static float SiteWideAxis = 1f;
        public static float TopFade = 3f;
        public static float ClearFade = 1f;
        public static float SeamRagged = 1f;
        public static float SeamRagLen = 2f;
        public static float BlastCarry = 1f;
        public static float WreckHeavy = 1f;
        public static float ShockReal = 1f;
        public static float BlastKeepApart = 1f;
        public static float EarthJets = 1f;
        public static float EarthJetShare = 0.85f;
        public static float EarthJetSpeed = 0.6f;
        public static float EarthJetSoot = 0.005f;
        public static float EarthJetWidth = 0.2f;
        public static float EarthJetFlare = 0.08f;
        public static float EarthJetSeed = 0f;
        public static float EarthRingHalf = 1.5f;
        public static float FarDepth = 1f;
        public static float PassMost = 7f;
        public static float ProbePasses = 0f;
        public static float ViewByCount = 1f;
        public static float DrawKeys = 0f;
        public static float ValueWatch = 0f;
        public static float ViewFreeze = 0f;
        public static float ViewPauseFrom = 0f;
        public static float ViewPauseTo = 0f;
        public static float ViewJitter = 0f;
        public static float ViewRelease = 1f;
        public static float ValueDump = 0f;
        public static float ViewBake = 0f;
        public static float ViewBakePass = 0f;
        public static float ViewNof = 1f;
        public static float ViewAlone = 1f;
        public static float ShareOuters = 1f;
        public static float MoveOnStep = 1f;
        public static float KeepOtherWorlds = 0f;
        public static float ShareLead = 0.8f;
        public static float OuterPressure = 0f;
        public static float SmokyCores = 1f;
        public static float MixTime = 0f;
        public static float FireMixTime = 2f;
        public static float FollowerSettle = 0.5f;
        public static float SameDeep = 1f;
        public static float SameBand = 0f;
        public static float Probe = 0f;
        public static float ProbeJump = 3f;
        public static float TrailLightCopy = 0f;
        public static float FirstSweeps = 8f;
        public static float FirstGathers = 4f;
        public static float TrailAbove = 0f;
        public static float PoolByMass = 1f;
        public static float CollapseKg = 0.15f;
        public static float DustFall = 4000f;
        public static float DustHang = 2f;
        public static float DustSeen = 2.5f;
        public static float CollapseJet = 1f;
        public static float CollapseByMass = 1f;
        public static float CollapseShare = 1f;
        public static float SteelDust = 0.1f;
        public static float SlabCrater = 1.5f;
        public static float JetCruise = 1f;
        public static float LowTrailReach = 1f;
        public static float LowTrailOwn = 3f;
        public static float LowTrailTurn = 1f;
        public static float ClimbTurn = 1f;
        public static float TrailLine = 1f;
        public static float ArmoryAir = 1f;
        public static float ArmoryTail = 1f;
        public static float ArmoryNear = 3000f;
        public static float SplashColumn = 0.6f;
        public static float Paved = 1f;
        public static float ArmoryTubes = 1f;
        public static float ArmoryFlares = 1f;
        public static float ArmoryFlareSmoke = 145f;
        public static float ArmoryFlareWidth = 0.4f;
        public static float ArmoryLeaks = 1f;
        public static float LeakStream = 20f;
        public static float LeakDrop = 6e-05f;
        /// <summary>
        /// An exponent is the short way to write values this small, and the invariant parser reads
        /// "6e-10" directly.
        /// </summary>
        public static float LeakEvapK = 6e-10f;
        public static float LeakWidth = 0.3f;
        public static float LeakSat = 1f;
        public static float ArmoryNukes = 1f;
        public static float NukeCells = 7f;
        public static float NukeLevels = 3f;
        public static float NukeTopCell = 128f;
        public static float NukeLife = 600f;
        public static float NukeAir = 0.02f;
        public static float NukeHeat = 1f;
        public static float NukeT = 2500f;
        public static float NukeShellT = 400f;
        public static float NukeShellIn = 0.55f;
        public static float NukeOut = 250f;
        public static float NukeWhite = 3f;
        public static float NukeBrown = 4f;
        public static float NukeDust = 40f;
        public static float NukeStem = 300f;
        public static float NukeStemTime = 12f;
        public static float NukeStemWide = 1.5f;
        public static float NukeSkirt = 30f;
        public static float NukeSkirtTime = 3f;
        public static float NukeSkirtSpeed = 400f;
        public static float NukeStrat = 1f;
        public static float OneAir = 2f;
        public static float NukeLid = 0f;
        public static float NukeImposeUp = 1f;
        public static float NukeTopStill = 0f;
        public static float NukeCool = 0f;
        public static float NukeTint = 1f;
        public static float NukeTopLo = 0.6f;
        public static float NukeTopHi = 0.8f;
        public static float NukeFloor = 1f;
        public static float NukeCapFloor = 0.5f;
        public static float NukeShellBrown = 0.5f;
        public static float NukeTintShare = 1f;
        public static float NukeSkirtDirt = 1f;
        public static float NukeSkirtCells = 1f;
        public static float ArmoryScreens = 1f;
        public static float ArmoryScreenWhite = 5400f;
        public static float ArmoryScreenR = 16f;
        public static float ArmoryScreenPour = 1.5f;
        public static float ArmoryScreenHeat = 1330f;
        public static float ArmoryScreenPuffs = 6f;
        public static float ArmoryScreenFit = 1f;
        public static float ArmoryScreenDrag = 0.02f;
        public static float ArmoryScreenSwell = 1f;
        public static float ArmoryScreenLook = 1f;
        public static float ArmoryScreenLump = 0.2f;
        public static float ArmoryScreenReach = 1.05f;
        public static float ArmoryScreenPellets = 10f;
        public static float ArmoryPelletShare = 0.6f;
        public static float ArmoryPelletThrow = 6f;
        public static float ArmoryPelletBurn = 8f;
        public static float ArmoryPelletR = 0.9f;
        public static float ArmoryScreenWall = 1f;
        public static float ArmoryWallPellets = 32f;
        public static float ArmoryWallShare = 0.7f;
        public static float ArmoryWallThrow = 10f;
        public static float ArmoryWallBurn = 24f;
        public static float ArmoryWallR = 1.2f;
        public static float ArmoryWallFall = 0.5f;
        public static float ArmoryWallFlare = 1.5f;
        public static float ArmoryWallFlareR = 2.4f;
        public static float PuffPlaces = 32f;
        public static float ArmoryFires = 1f;
        public static float ArmoryFireStill = 3f;
        public static float ArmoryFireUp = 20f;
        public static float ArmoryFireIdle = 10f;
        public static float ArmorySoot = 1f;
        public static float ArmoryFireMix = 1f;
        public static float ArmoryHits = 1f;
        public static float HitSmoke = 6f;
        public static float HitDark = 0.85f;
        public static float HitPale = 0.3f;
        public static float HitLife = 4f;
        public static float HitBurst = 2f;
        public static float PuffBurstTime = 0.25f;
        public static float PuffSpread = 0.3f;
        public static float PuffLong = 1.3f;
        public static float PuffRise = 0.3f;
        public static float HitHeat = 4000f;
        public static float HitLay = 0.2f;
        public static float HitLift = 1f;
        public static float PuffMost = 120f;
        public static float HitGround = 1f;
        public static float HitGroundDark = 0.35f;
        public static float HitGroundPale = 0.12f;
        public static float HitDustFall = 1.2f;
        public static float HitDustKeep = 0.4f;
        public static float PuffSpreadBig = 1f;
        public static float PuffMerge = 1f;
        public static float PuffMergeAge = 1.2f;
        public static float HitWindowBurst = 1f;
        public static float TubeTauCut = 0.001f;
        public static float TubeCoarse = 4f;
        public static float TubeCoarseAt = 48f;
        public static float TubeSphere = 1f;
        public static float ArmoryGuns = 1f;
        /// <summary>
        /// Exponent literals here use the same form that the settings parser accepts, so "1.2e+06"
        /// copied into a file reads back as the same float.
        /// </summary>
        public static float GunEff = 1.2e+06f;
        public static float GunCharge = 0.044f;
        public static float GunSmoke = 20f;
        public static float GunSoot = 0.15f;
        public static float GunHeat = 2e+06f;
        public static float GunReach = 0.5f;
        public static float GunBurst = 0.4f;
        public static float GunLay = 0.1f;
        public static float GunLife = 8f;
        public static float GunStream = 4f;
        public static float GunStreamSpeed = 3f;
        public static float TubeSpread = 0.12f;
        public static float TubeLife = 90f;
        public static float TubeWidth = 6f;
        public static float TubeSamples = 6f;
        public static float TubeMost = 48f;
        public static float TubeSlow = 40f;
        public static float TubeStep = 3f;
        /// <summary>
        /// Read does no rounding or clamping, so "6000.7" or "-1" is stored exactly as parsed.
        /// </summary>
        public static float TubeNodes = 6000f;
        public static float TubeSegs = 4096f;
        public static float TubeLit = 2040f;
        public static float TubeLumps = 0.25f;
        public static float TubeBeads = 0.25f;
        public static float TubeLumpAspect = 1f;
        public static float TubeBeadTile = 40f;
        public static float TubeAround = 1f;
        public static float TubeLumpAge = 0.25f;
        public static float TubeWiden = 1.5f;
        public static float TubeFill = 1f;
        public static float TubeEdge = 2.2f;
        public static float TubeEdgeFrom = 8f;
        public static float TubeEdgeTo = 40f;
        public static float TubeEdgeOld = 3.5f;
        public static float TubeFade = 2.5f;
        public static float TubeRelief = 1f;
        public static float TubeShadow = 1f;
        public static float TubeReliefStep = 0.06f;
        public static float TubeLumpPxGone = 1f;
        public static float TubeLumpPxWhole = 2f;
        public static float TubeReliefPxGone = 3f;
        public static float TubeReliefPxWhole = 6f;
        public static float TubeJet = 100f;
        public static float NoiseAhead = 1f;
        public static float CollapseShroud = 0f;
        public static float ChebSweeps = 1f;
        public static float VCycles = 2f;
        public static float StepSplit = 1f;
        public static float FuelWeight = 0f;
        public static float PoolVaporT = 600f;
        public static float PoolBurnt = 0f;
        public static float Mix = 1f;
        public static float MixSmoke = 1f;
        public static float MixWind = 1f;
        public static float MixTau = 1f;
        public static float MixSeen = 0f;
        public static float MixWhere = 1f;
        public static float MixElse = 1f;
        public static float MixElseBlast = 1f;
        public static float LumpStrain = 1.5f;
        public static float LumpBumps = 1f;
        public static float LumpHalo = 0f;
        public static float LumpVeil = 1f;
        public static float LumpVeilCut = 1f;
        public static float LumpFace = 0f;
        public static float LumpSkip = 1f;
        public static float LumpSkinK = 8f;
        public static float LumpWarp = 0f;
        public static float LumpCrease = 0f;
        public static float LumpWarpScale = 1f;
        public static float LumpFade = 0f;
        public static float OtherFrames = 0f;
        public static float PicCut = 1f;
        public static float SoftGive = 1f;
        public static float SolidSoot = 0.2f;
        public static float ThumpHolds = 0f;
        public static float OutFar = 3f;
        public static float VentSpeed = 140f;
        public static float VentGust = 0.4f;
        public static float VentHold = 0f;
        public static float VentHoldRate = 60f;
        public static float VentMade = 1f;
        public static float VentHoldGain = 1f;
        public static float VentFoot = 1f;
        public static float PadMix = 0f;
        public static float VentFan = 0.8f;
        public static float WaterReach = 60f;
        public static float GroundDust = 200f;
        public static float WhiteAlbedo = 0.999f;
        public static float SgsGain = 1.8f;
        public static float Budget = 0f;
        public static float SgsCoarse = 1f;
        public static float SgsJoinFade = 0f;
        public static float TracePieces = 1f;
        public static float Mac = 1f;
        public static float SgsBlur = 4f;
        public static float SgsCap = 8f;
        public static float Moist = 1f;
        public static float Tracer = 0f;
        public static float BlastT = 2200f;
        public static float BlastFuel = 0.4f;
        public static float BangBurnt = 0f;
        public static float OwnBurnt = 1f;
        public static float FireballStir = 1f;
        public static float PoolFire = 1f;
        public static float OwnGas = 0.004f;
        public static float OwnNear = 300f;
        public static float OwnTrue = 1f;
        public static float OwnNearSim = 0f;
        public static float OwnTrueSim = 0f;
        public static float Conserve = 1f;
        public static float LightCarry = 0f;
        public static float LastPlain = 0f;
        public static float SorKnee = 0.5f;
        public static float GridShare = 0.8f;
        public static float ReadOuter = 1f;
        public static float InletLoss = 1f;
        public static float FlameAir = 0.5f;
        public static float FlameRad = 1f;
        public static float SootOxFlame = 60f;
        public static float SootSheets = 1.5f;
        public static float SootOx = 0.6f;
        public static float Cool = 55f;
        /// <summary>
        /// A field added anywhere in this list becomes a settings key and a Reset entry with no
        /// other change, as long as it stays a public static float. A public const float would also
        /// be listed by GetFields, and since reflection cannot assign a const, SetValue would
        /// throw.
        /// </summary>
        public static float CoolNet = 1f;
    }
}
