/*
 * Tests explosions in flight with the simulated air level fixed to low. It covers a part
 * exploding, a building being demolished, the Sources calls other mods make, and the Spares pools
 * of grids and 3D textures. The constructor registers the add-on, rewrites settings.cfg, builds
 * the scene with World, then enters flight and runs three frames, so every test begins in flight.
 * Dispose leaves flight and writes the shipped text back. World and BlowATankUp are internal so
 * that ArmoryTests and LanriToTests can reuse the same scene and the same blast.
 */
using System;
using System.IO;
using LanriTo;
using UnityEngine;
using VolumetricExplosions;
using Xunit;

/// <summary>The explosions in flight: a part blowing up, a building falling, what other mods hand in, and the grids kept for them.</summary>
public sealed class ExplosionsTests : IDisposable
{
    static readonly string Home = Path.Combine(AppContext.BaseDirectory, "GameData/VolumetricExplosions/");
    static readonly string Cfg = Home + "PluginData/settings.cfg";
    readonly string shipped = File.ReadAllText(Cfg);

    public ExplosionsTests()
    {
        KSPUtil.ApplicationRootPath = AppContext.BaseDirectory;
        AssemblyLoader.loadedAssemblies.Add(new AssemblyLoader.LoadedAssembly(typeof(Addon).Assembly, Home + "VolumetricExplosions.dll", "VolumetricExplosions"));
        // A fixed level instead of auto keeps every test at the same quality; the replace works
        // only if the shipped line matches exactly.
        File.WriteAllText(Cfg, shipped.Replace("simulated_air_quality = auto", "simulated_air_quality = low"));
        World();
        AddonLoader.Enter(GameScenes.FLIGHT);
        Frames.Run(3);
    }

    // Kerbin in the sun, the flight camera and the game's explosions, before the flight is entered.
    internal static void World()
    {
        var body = new GameObject("Kerbin").AddComponent<CelestialBody>();
        // The body's centre lies 600 km below the origin, and the tests measure their heights up
        // from the origin; 80 km is the height ABlastInVacuumIsKeptAsASiteAndGivenTheSunsMap
        // treats as vacuum.
        body.transform.position = new Vector3(0f, -600000f, 0f);
        FlightGlobals.currentMainBody = body;
        Planetarium.fetch = new GameObject("Planetarium").AddComponent<Planetarium>();
        Planetarium.fetch.Sun = new GameObject("Sun").AddComponent<CelestialBody>();
        // The Sun lies far out along x, so its light reaches the scene from the side.
        Planetarium.fetch.Sun.transform.position = new Vector3(1.3e10f, 0f, 0f);
        var cam = new GameObject("camera").AddComponent<Camera>();
        cam.transform.position = new Vector3(0f, 20f, -60f);
        FlightCamera.fetch = new GameObject("FlightCamera").AddComponent<FlightCamera>();
        FlightCamera.fetch.mainCamera = cam;
        var monger = new GameObject("FXMonger").AddComponent<FXMonger>();
        monger.explosions = new[] { new GameObject("FX_small"), new GameObject("FX_medium"), new GameObject("FX_large") };
    }

    public void Dispose()
    {
        AddonLoader.Leave(GameScenes.SPACECENTER);
        File.WriteAllText(Cfg, shipped);
        VolumetricExplosions.Settings.Load();
        FlightCamera.fetch = null;
        Frames.Reset();
        AssemblyLoader.loadedAssemblies.Clear();
    }

    internal static void BlowATankUp(float high = 20f)
    {
        Part tank = new GameObject("tank").AddComponent<Part>();
        tank.transform.position = new Vector3(0f, high, 0f);
        new GameObject("model").AddComponent<MeshRenderer>().transform.SetParent(tank.transform, false);
        tank.Resources.Add(new PartResource { resourceName = "LiquidFuel", amount = 360, maxAmount = 360 });
        tank.Resources.Add(new PartResource { resourceName = "Oxidizer", amount = 440, maxAmount = 440 });
        // explode is called only after both resources have been added; the tank holds 360 of fuel
        // and 440 of oxidizer.
        tank.explode();
        // Ten frames let the blast be recorded and laid before the caller checks it.
        Frames.Run(10);
    }

    [Fact]
    public void ATankBlownUpInFlightIsRecordedAndLaidIntoTheAir()
    {
        BlowATankUp();
        // Assert.Single also checks that one exploding tank gives exactly one blast.
        Assert.NotEmpty(Assert.Single(SmokeFlight.Instance.Blasts).Shells);
    }

    [Fact]
    public void ABlastInVacuumIsKeptAsASiteAndGivenTheSunsMap()
    {
        BlowATankUp(80000f);
        Site site = Assert.Single(Air.Instance.Sites);
        // The w part of _VolSunMapAlong must equal 1 for a site in vacuum.
        Assert.Equal(1f, site.Marching.GetVector("_VolSunMapAlong").w);
        Assert.NotNull(site.Marching.GetTexture("_VolSunMap"));
    }

    [Fact]
    public void AFallingBuildingIsRazedAndRaisesItsDust()
    {
        var hangar = new GameObject("hangar").AddComponent<DestructibleBuilding>();
        hangar.transform.position = new Vector3(0f, 0f, 40f);
        var walls = new GameObject("walls").AddComponent<BoxCollider>();
        walls.transform.SetParent(hangar.transform, false);
        // The walls measure 20 by 15 by 20, and the Reach of 20 asserted below matches their width
        // rather than their height of 15.
        walls.size = new Vector3(20f, 15f, 20f);
        hangar.CollapsibleObjects = new[] { new DestructibleBuilding.CollapsibleObject { collapseObject = walls.gameObject } };
        hangar.Demolish();
        Frames.Run(3);
        Assert.Equal(20f, Assert.Single(SmokeFlight.Instance.Thumps).Reach);
    }

    [Fact]
    public void AnotherModsSourcesAreAskedForAndTold()
    {
        int asked = 0;
        Action ask = () => asked++;
        VolumetricExplosions.Sources.Asked += ask;
        Frames.Run(2);
        // The handler is removed before the asserts, so a failure does not leave it counting in
        // later tests.
        VolumetricExplosions.Sources.Asked -= ask;
        Assert.True(asked > 0);
        Assert.True(VolumetricExplosions.Sources.Ready);
        BlowATankUp();
        // The exhaust carries id 7, which Took is then asked about.
        var fire = new VolumetricExplosions.Exhaust { id = 7, kind = 2, rim = new Vector3(0f, 20f, 0f), going = new Vector3d(0, 10, 0), nozzle = 1f, running = 1f, amount = 1f, fire = 1f };
        Assert.True(VolumetricExplosions.Sources.Burning(in fire));
        Frames.Step();
        // Took returns flags: after one step, bit 2 must be set for id 7, and id 8, which was
        // never handed in, gives 0.
        Assert.Equal(2, VolumetricExplosions.Sources.Took(7) & 2);
        Assert.Equal(0, VolumetricExplosions.Sources.Took(8));
    }

    [Fact]
    public void GridsAndVolumesGivenBackAreUsedAgain()
    {
        var grid = new float[4096];
        Spares.Give(grid, true);
        // The pool held only the one array that was given back, so the first Take of 4096 returns
        // it and the second gets a new one.
        Assert.Same(grid, Spares.Take<float>(4096));
        Assert.NotSame(grid, Spares.Take<float>(4096));
        Texture3D volume = Spares.Volume(16, TextureFormat.RHalf, FilterMode.Bilinear);
        Spares.Give(volume);
        // A volume given back is handed out again for the same size, format and filter.
        Assert.Same(volume, Spares.Volume(16, TextureFormat.RHalf, FilterMode.Bilinear));
    }

    [Fact]
    public void OffVulkanTheGridsAreSentTheUnityWay()
    {
        // Sending is not ready here, so kept volumes are unknown to it, Put returns false, and the
        // report says the grids are sent the Unity way.
        Assert.False(Sending.Ready);
        Spares.PutByNew(8, TextureFormat.RHalf, FilterMode.Point);
        Texture3D kept = Spares.Volume(8, TextureFormat.RHalf, FilterMode.Point);
        Assert.False(Sending.Known(kept));
        Assert.False(Sending.Put(kept, 0, new IntPtr(1), 4));
        Assert.StartsWith("the smoke's grids are sent as before", Sending.Report());
    }
}
