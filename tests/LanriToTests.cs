/*
 * Tests the smoke simulation SmokeFlight, run as it is once flight is entered, with settings.cfg
 * set to a named air level by the constructor. Fly builds Kerbin, the Sun, a craft standing 5 m up
 * on one root part, and, if asked, a lit engine with fuel and a downward nozzle. It then adds the
 * flight camera and the FXMonger, enters flight for three frames, and asserts that
 * SmokeFlight.Instance exists and is not broken before returning it. Tests then hand in a burst,
 * an engine, a nuke, a smoke screen or an underwater blast, and run frames until some window has
 * stepped. Dispose restores the shipped file and clears the active vessel, the vessel list and the
 * camera.
 */
using System;
using System.IO;
using LanriTo;
using UnityEngine;
using VolumetricExplosions;
using Xunit;

/// <summary>The smoke simulation, started the way the flight starts it (Lab adds SmokeFlight).</summary>
public sealed class LanriToTests : IDisposable
{
    static readonly string Home = Path.Combine(AppContext.BaseDirectory, "GameData/VolumetricExplosions/");
    static readonly string Cfg = Home + "PluginData/settings.cfg";
    readonly string shipped = File.ReadAllText(Cfg);
    /// <summary>
    /// Kept as fields because Fly sets them and ABlastUnderTheSeaThrowsItsSpoutAndSpray changes
    /// body.terrain after Fly returns.
    /// </summary>
    CelestialBody body;
    Vessel craft;

    public LanriToTests()
    {
        KSPUtil.ApplicationRootPath = AppContext.BaseDirectory;
        AssemblyLoader.loadedAssemblies.Add(new AssemblyLoader.LoadedAssembly(typeof(Addon).Assembly, Home + "VolumetricExplosions.dll", "VolumetricExplosions"));
        // a named level skips the card's timing
        File.WriteAllText(Cfg, shipped.Replace("simulated_air_quality = auto", "simulated_air_quality = low"));
    }

    public void Dispose()
    {
        File.WriteAllText(Cfg, shipped);
        VolumetricExplosions.Settings.Load();
        FlightGlobals.ActiveVessel = null; FlightGlobals.Vessels.Clear(); FlightCamera.fetch = null;
        Frames.Reset();
        AssemblyLoader.loadedAssemblies.Clear();
    }

    // Kerbin with a craft standing on it, a flight camera, and the flight entered.
    SmokeFlight Fly(bool engine)
    {
        body = new GameObject("Kerbin").AddComponent<CelestialBody>();
        body.transform.position = new Vector3(0f, -600000f, 0f);
        FlightGlobals.currentMainBody = body;
        Planetarium.fetch = new GameObject("Planetarium").AddComponent<Planetarium>();
        Planetarium.fetch.Sun = new GameObject("Sun").AddComponent<CelestialBody>();
        Planetarium.fetch.Sun.transform.position = new Vector3(1.3e10f, 0f, 0f);
        craft = new GameObject("craft").AddComponent<Vessel>();
        craft.mainBody = body;
        craft.altitude = 5;
        craft.transform.position = new Vector3(0f, 5f, 0f);
        var part = new GameObject("part").AddComponent<Part>();
        part.vessel = craft; craft.parts.Add(part); craft.rootPart = part;
        if (engine)
        {
            var e = part.AddModule<ModuleEngines>();
            // The engine is marked ignited with a thrust of 200 and an Isp of 300, and the nozzle
            // below points down from 3 m up.
            e.EngineIgnited = true; e.finalThrust = 200f; e.realIsp = 300f;
            var nozzle = new GameObject("thrustTransform");
            nozzle.transform.position = new Vector3(0f, 3f, 0f);
            nozzle.transform.forward = Vector3.down;
            e.thrustTransforms.Add(nozzle.transform);
            part.Resources.Add(new PartResource { resourceName = "LiquidFuel", amount = 100, maxAmount = 100 });
        }
        FlightGlobals.Vessels.Add(craft);
        // The craft is made the active vessel as well as being listed in FlightGlobals.Vessels.
        FlightGlobals.ActiveVessel = craft;
        var cam = new GameObject("camera").AddComponent<Camera>();
        cam.transform.position = new Vector3(0f, 20f, -60f);
        FlightCamera.fetch = new GameObject("FlightCamera").AddComponent<FlightCamera>();
        FlightCamera.fetch.mainCamera = cam;
        var monger = new GameObject("FXMonger").AddComponent<FXMonger>();
        monger.explosions = new[] { new GameObject("FX_small"), new GameObject("FX_medium"), new GameObject("FX_large") };
        AddonLoader.Enter(GameScenes.FLIGHT);
        Frames.Run(3);
        // Each test needs a running simulation, so Fly fails at once if SmokeFlight did not start
        // or broke while starting.
        Assert.NotNull(SmokeFlight.Instance);
        Assert.False(SmokeFlight.Instance.Broken);
        return SmokeFlight.Instance;
    }

    [Fact]
    public void TheSmokeCameraHangsOnTheFlightCameraAndTheGridsStep()
    {
        SmokeFlight f = Fly(false);
        // Burst's answer is checked before any frames run, so a refused blast fails here rather
        // than as a window that never steps.
        Assert.True(f.Burst(body, new Vector3d(0, 2, 30), 1000f, false, Vector3d.zero, false));
        Frames.Run(20);
        // After twenty frames a SmokeCamera must be attached to the flight camera itself.
        Assert.NotNull(FlightCamera.fetch.mainCamera.GetComponent<SmokeCamera>());
        Assert.Contains(f.Windows, w => w.Steps > 0);
        Assert.True(f.Frames > 0);
    }

    [Fact]
    public void AnEngineFiringGetsItsPlumeAndSmoke()
    {
        SmokeFlight f = Fly(true);
        Frames.Run(20);
        Assert.NotEmpty(f.Jets);
        Assert.Contains(f.Windows, w => w.Steps > 0);
    }

    [Fact]
    public void ANuclearBurstLaysItsCloud()
    {
        SmokeFlight f = Fly(false);
        // The nuke is handed in through Sources, the same call other mods make.
        Assert.True(VolumetricExplosions.Sources.Nuke(new Vector3d(0, 200, 0), 1f, Vector3d.zero));
        Frames.Run(20);
        Assert.NotEmpty(f.Nukes);
        Assert.Contains(f.Windows, w => w.Steps > 0);
    }

    [Fact]
    public void ALongSmokeScreenGetsAWindowForTheWholeOfItsPour()
    {
        File.WriteAllText(Cfg, shipped.Replace("simulated_air_quality = auto", "simulated_air_quality = medium")); // screens need 48 cells up
        SmokeFlight f = Fly(false);
        float pour = Tune.ArmoryScreenPour, drag = Tune.ArmoryScreenDrag;
        Tune.ArmoryScreenPour = 20f; Tune.ArmoryScreenDrag = 0f; // a 20 s pour, its canister not slowed by the air
        try
        {
            var at = new Vector3d(200, 30, 0);
            var going = new Vector3d(5, 0, 0);
            // Screen is private, so it is called by reflection; if its parameters change, Invoke
            // throws and the test fails.
            var screen = typeof(SmokeFlight).GetMethod("Screen", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
            Assert.True((bool)screen.Invoke(f, new object[] { body, at, (Vector3)going, 7, 0f }));
            // At 5 m/s along x with no drag, 19 s on gives (295, 30, 0), which is still inside the
            // 20 s pour.
            Assert.True(f.Lays(at + going * 19.0)); // where it pours 19 s on
        }
        finally { Tune.ArmoryScreenPour = pour; Tune.ArmoryScreenDrag = drag; }
    }

    [Fact]
    public void ABlastUnderTheSeaThrowsItsSpoutAndSpray()
    {
        SmokeFlight f = Fly(false);
        // body.terrain is set only after Fly, and then the tank is blown 2 m below the origin.
        body.terrain = -50;
        ExplosionsTests.BlowATankUp(-2f);
        // A spout counts only once its Age is at least 0 and its Parts have been made.
        Assert.Contains(f.Spouts, s => s.Age >= 0 && s.Parts != null);
    }

    [Fact]
    public void SwitchedOffTheSmokeDoesNotStart()
    {
        File.WriteAllText(Cfg, shipped.Replace("simulated_air = true", "simulated_air = false"));
        // Nothing is built before entering flight, because only the switch is under test and
        // Instance must stay null.
        AddonLoader.Enter(GameScenes.FLIGHT);
        Frames.Run(3);
        Assert.Null(SmokeFlight.Instance);
    }
}
