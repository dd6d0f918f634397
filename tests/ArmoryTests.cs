/*
 * Tests the bridge to the weapons mod. It checks whether flight finds the BDArmory assembly, and
 * whether effects the mod keeps in its static pools reach the add-on's volumes; these are counted
 * through the private static Ours array of VolumetricArmory.Volumes. The constructor registers the
 * add-on, clears the cached look-ups with Relook and reloads Settings. WithWeaponsMod and
 * WithOcean add the other assemblies only for the tests that want them. InFlightWith enters flight
 * over Kerbin, places one effect in a new ObjectPool, hands that pool to one of the mod's static
 * slots through a callback, and returns the effect. Dispose leaves flight, clears the shared game
 * state these tests touch, and looks afresh again.
 */
using System;
using System.IO;
using System.Reflection;
using BDArmory.Bullets;
using BDArmory.CounterMeasure;
using BDArmory.FX;
using BDArmory.Utils;
using BDArmory.Weapons;
using BDArmory.Weapons.Missiles;
using NaturalOcean;
using UnityEngine;
using VolumetricExplosions;
using Xunit;

/// <summary>The weapons-mod add-on: finding the mod, its effects through Feed, and the key.</summary>
public sealed class ArmoryTests : IDisposable
{
    static readonly string Home = Path.Combine(AppContext.BaseDirectory, "GameData/VolumetricExplosions/");
    /// <summary>
    /// The look-up flags and the Ours counters are all reached through this one assembly by
    /// reflection.
    /// </summary>
    static readonly Assembly Mod = typeof(Addon).Assembly;

    public ArmoryTests()
    {
        KSPUtil.ApplicationRootPath = AppContext.BaseDirectory;
        AssemblyLoader.loadedAssemblies.Add(new AssemblyLoader.LoadedAssembly(Mod, Home + "VolumetricExplosions.dll", "VolumetricExplosions"));
        Relook();
        Settings.Load();
    }

    public void Dispose()
    {
        AddonLoader.Leave(GameScenes.SPACECENTER);
        BulletHitFX.FireFXPool = null;
        FlightGlobals.ActiveVessel = null; FlightGlobals.Vessels.Clear();
        Frames.Reset();
        AssemblyLoader.loadedAssemblies.Clear();
        Relook();
        Settings.Load();
    }

    // The mod's look-up is cached for the run; each test looks afresh.
    internal static void Relook()
    {
        // Bda.Looked is found with both Public and NonPublic flags, Warheads.looked only as
        // non-public; if either field is renamed, GetField returns null and SetValue throws a
        // NullReferenceException, failing every test's constructor.
        Mod.GetType("VolumetricArmory.Bda").GetField("Looked", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, false);
        Mod.GetType("VolumetricExplosions.Warheads").GetField("looked", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, false);
    }

    internal static void WithWeaponsMod()
    {
        Assembly bda = typeof(BulletHitFX).Assembly;
        // Adding this entry is what turns "BD Armory is not installed." into "BD Armory is here"
        // in FlightFindsTheWeaponsModOrSaysItIsNotThere.
        AssemblyLoader.loadedAssemblies.Add(new AssemblyLoader.LoadedAssembly(bda, Home + "BDArmory.dll", "BDArmory"));
    }

    static void WithOcean()
    {
        Assembly sea = typeof(Sea).Assembly;
        AssemblyLoader.loadedAssemblies.Add(new AssemblyLoader.LoadedAssembly(sea, Home + "NaturalOcean.dll", "NaturalOcean"));
    }

    /// <summary>
    /// Reads one kind's counter straight from the private static array. Tests read it before and
    /// after running frames and compare only the difference, so counts left by earlier tests do not
    /// matter.
    /// </summary>
    static int Ours(int kind) { return ((int[])typeof(VolumetricArmory.Volumes).GetField("Ours", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null))[kind]; }

    // The weapons mod in a flight over Kerbin, with one of its effects pooled where the mod keeps it.
    static GameObject InFlightWith<T>(Action<ObjectPool> keep) where T : Component
    {
        // World runs before Enter so the body, camera and FXMonger exist when flight starts, and
        // three frames pass before any effect is pooled.
        WithWeaponsMod();
        ExplosionsTests.World();
        AddonLoader.Enter(GameScenes.FLIGHT);
        Frames.Run(3);
        var fx = new GameObject(typeof(T).Name).AddComponent<T>().gameObject;
        var pool = new GameObject("pool").AddComponent<ObjectPool>();
        pool.pool.Add(fx);
        // The callback decides which static slot of the mod holds the pool; tests that need no
        // pool pass an empty lambda and ignore the returned object.
        keep(pool);
        return fx;
    }

    [Fact]
    public void FlightFindsTheWeaponsModOrSaysItIsNotThere()
    {
        AddonLoader.Enter(GameScenes.FLIGHT);
        Frames.Run(3);
        Assert.NotNull(UnityEngine.Object.FindObjectOfType<VolumetricArmory.Volumes>());
        Assert.Equal("BD Armory is not installed.", VolumetricArmory.Volumes.Why);
        AddonLoader.Leave(GameScenes.SPACECENTER);

        WithWeaponsMod();
        // The first entry cached "not installed", so without Relook the second entry would not
        // look for the mod again.
        Relook();
        AddonLoader.Enter(GameScenes.FLIGHT);
        Frames.Run(3);
        Assert.Contains(Debug.Lines, l => l.Contains("BD Armory is here"));
    }

    [Fact]
    public void ANuclearWarheadGoingOffReachesTheVolumes()
    {
        var warhead = InFlightWith<NukeFX>(p => NukeFX.nukePool["nuke"] = p).GetComponent<NukeFX>();
        warhead.yield = 1f; warhead.Position = new Vector3(0f, 200f, 0f); warhead.hasDetonated = true;
        Frames.Run(5);
        // The dictionary is cleared before the assert, so a failure does not leave the pool in
        // place for the next test.
        NukeFX.nukePool.Clear();
        Assert.NotEmpty(LanriTo.SmokeFlight.Instance.Nukes);
    }

    [Fact]
    public void ABulletHitReachesTheVolumes()
    {
        var hit = InFlightWith<BulletHitFX>(p => BulletHitFX.bulletHitFXPool = p);
        hit.GetComponent<BulletHitFX>().caliber = 30f;
        hit.transform.position = new Vector3(0f, 1f, 10f);
        int before = Ours(3); // hits
        Frames.Run(5);
        BulletHitFX.bulletHitFXPool = null;
        // Five frames must add exactly one hit, so the same pooled effect must not be counted
        // again on each frame.
        Assert.Equal(before + 1, Ours(3));
    }

    [Fact]
    public void AFireOnAPartReachesTheVolumes()
    {
        var fire = InFlightWith<FireFX>(p => BulletHitFX.FireFXPool = p);
        var part = new GameObject("tank").AddComponent<Part>();
        part.transform.position = new Vector3(0f, 2f, 10f);
        part.vessel = new GameObject("craft").AddComponent<Vessel>();
        part.vessel.mainBody = FlightGlobals.currentMainBody;
        // With worldPositionStays false the fire keeps its zero local position, so it lands on the
        // part at (0, 2, 10).
        fire.transform.SetParent(part.transform, false);
        fire.GetComponent<FireFX>().burnScale = 1f;
        int before = Ours(0); // fires
        Frames.Run(5);
        // FireFXPool is not cleared here; Dispose clears it.
        Assert.Equal(before + 1, Ours(0));
    }

    [Fact]
    public void ChaffDroppedBecomesACloudOfOurs()
    {
        var chaff = InFlightWith<CMChaff>(p => CMDropper.chaffPool = p);
        chaff.transform.position = new Vector3(0f, 300f, 0f);
        int before = Ours(10); // chaff
        Frames.Run(5);
        CMDropper.chaffPool = null;
        Assert.Equal(before + 1, Ours(10));
    }

    [Fact]
    public void AGunFiringReachesTheVolumes()
    {
        InFlightWith<ObjectPool>(p => { });
        var craft = new GameObject("craft").AddComponent<Vessel>();
        craft.mainBody = FlightGlobals.currentMainBody;
        var part = new GameObject("gun").AddComponent<Part>();
        part.transform.position = new Vector3(0f, 2f, 10f);
        part.vessel = craft; craft.parts.Add(part);
        var gun = part.AddModule<ModuleWeapon>();
        // At 600 rounds per minute the gun fires ten rounds a second.
        gun.caliber = 30f; gun.roundsPerMinute = 600f; gun.bulletMass = 0.4f; gun.bulletVelocity = 1000f;
        gun.fireTransforms = new[] { part.transform };
        FlightGlobals.Vessels.Add(craft);
        Frames.Run(55); // the vessels are looked over once a second
        int before = Ours(8); // guns
        // Thirty frames each mark the gun as just fired, yet the count must rise by one gun, not
        // by one for each shot.
        for (int i = 0; i < 30; i++) { gun.timeFired = Time.time; Frames.Step(); }
        Assert.Equal(before + 1, Ours(8));
    }

    [Fact]
    public void TheWeaponsModsExplosionIsLaidAsOurs()
    {
        var blast = InFlightWith<ExplosionFx>(p => ExplosionFx.explosionFXPools["shell"] = p);
        blast.transform.position = new Vector3(0f, 20f, 0f);
        var fx = blast.GetComponent<ExplosionFx>();
        fx.Power = 50f; fx.StartTime = Time.time;
        Frames.Run(10);
        ExplosionFx.explosionFXPools.Clear();
        Assert.NotEmpty(LanriTo.SmokeFlight.Instance.Blasts);
    }

    [Fact]
    public void AFuelLeakOnAMovingPartReachesTheVolumes()
    {
        var leak = InFlightWith<FuelLeakFX>(p => BulletHitFX.leakFXPool = p);
        var part = new GameObject("tank").AddComponent<Part>();
        part.transform.position = new Vector3(0f, 2f, 10f);
        // The tank is only partly full: 100 of 800 units.
        part.Resources.Add(new PartResource { resourceName = "LiquidFuel", amount = 100, maxAmount = 800 });
        part.vessel = new GameObject("craft").AddComponent<Vessel>();
        part.vessel.mainBody = FlightGlobals.currentMainBody;
        part.vessel.staticPressurekPa = 101d;
        // A pressure of 101 kPa is about sea level, and 40 m/s of surface speed makes this the
        // moving part that the test needs.
        part.vessel.srf_velocity = new Vector3d(0, 0, 40);
        leak.transform.SetParent(part.transform, false);
        var fx = leak.GetComponent<FuelLeakFX>();
        fx.startTime = Time.time; fx.lifeTime = 20f; fx.drainRate = 1f;
        int before = Ours(1); // leaks
        Frames.Run(5);
        BulletHitFX.leakFXPool = null;
        Assert.Equal(before + 1, Ours(1));
    }

    [Fact]
    public void ARocketInFlightReachesTheVolumes()
    {
        var rocket = InFlightWith<PooledRocket>(p => ModuleWeapon.rocketPool["rocket"] = p);
        rocket.transform.position = new Vector3(0f, 100f, 0f);
        var fx = rocket.GetComponent<PooledRocket>();
        // startTime is set to the current time, so the 3 s of thrust count from the start of the
        // run.
        fx.startTime = Time.time; fx.thrustTime = 3f; fx.caliber = 70f; fx.currentVelocity = new Vector3(0f, 0f, 300f);
        Frames.Run(55); // the rocket pools are looked over once a second
        ModuleWeapon.rocketPool.Clear();
        // No count is taken before this test, so it checks only that some rocket was counted.
        Assert.True(Ours(4) > 0);
    }

    [Fact]
    public void FlaresAndSmokeScreensDroppedReachTheVolumes()
    {
        var flare = InFlightWith<CMFlare>(p => CMDropper.flarePool = p);
        FlightGlobals.ActiveVessel = new GameObject("dropper").AddComponent<Vessel>(); // a screen is laid near the craft flown
        FlightGlobals.ActiveVessel.mainBody = FlightGlobals.currentMainBody;
        flare.transform.position = new Vector3(0f, 300f, 0f);
        var fx = flare.GetComponent<CMFlare>();
        fx.startTime = Time.time; fx.lifeTime = 5f; fx.velocity = new Vector3(0f, -20f, 0f);
        var screen = new GameObject("CMSmoke").AddComponent<CMSmoke>();
        screen.transform.position = new Vector3(0f, 300f, 20f);
        // The smoke pool is built here by hand because InFlightWith fills only one slot.
        CMDropper.smokePool = new GameObject("smoke pool").AddComponent<ObjectPool>();
        CMDropper.smokePool.pool.Add(screen.gameObject);
        int flares = Ours(5), screens = Ours(6);
        Frames.Run(5);
        CMDropper.flarePool = null; CMDropper.smokePool = null;
        Assert.Equal(flares + 1, Ours(5));
        // One flare and one screen must each add exactly one to their own counter.
        Assert.Equal(screens + 1, Ours(6));
    }

    [Fact]
    public void AMissileUnderBoostReachesTheVolumes()
    {
        InFlightWith<ObjectPool>(p => { });
        var craft = new GameObject("missile").AddComponent<Vessel>();
        craft.mainBody = FlightGlobals.currentMainBody;
        var part = new GameObject("body").AddComponent<Part>();
        part.transform.position = new Vector3(0f, 200f, 0f);
        part.vessel = craft; craft.parts.Add(part);
        var missile = part.AddModule<MissileLauncher>();
        // No pool holds the missile; it can be reached only through its vessel, added to
        // FlightGlobals.Vessels below.
        missile.MissileState = MissileLauncher.MissileStates.Boost;
        missile.thrust = 20f; missile.currentThrust = 20f; missile.homingType = "aam";
        FlightGlobals.Vessels.Add(craft);
        int before = Ours(7); // missiles
        Frames.Run(60);
        Assert.Equal(before + 1, Ours(7));
    }

    [Fact]
    public void AShellStrikingTheSeaGetsOurSplashAndTheGamesIsSilenced()
    {
        WithOcean();
        // WithOcean comes before InFlightWith, so the ocean assembly is already loaded when flight
        // is entered.
        var shell = InFlightWith<PooledBullet>(p => ModuleWeapon.bulletPool = p).GetComponent<PooledBullet>();
        // A 155 calibre, 10 mass shell falls at 600 m/s toward the sea surface at (0, 0, 10).
        shell.currentPosition = new Vector3(0f, 0f, 10f); shell.currentVelocity = new Vector3(0f, -600f, 0f); shell.bulletMass = 10f; shell.caliber = 155f;
        var monger = UnityEngine.Object.FindObjectOfType<FXMonger>();
        monger.splashes = new[] { new GameObject("FX_splash") };
        // The emitter lets the test check afterwards that the game's own splash was stopped.
        monger.splashes[0].AddComponent<KSPParticleEmitter>();
        Frames.Run(2);
        // Blows is read after two frames, once the shell is already in flight, so only the splash
        // below can add to it.
        int blows = Spray.Blows;
        // The game plays its splash where the shell met the sea.
        var splash = UnityEngine.Object.Instantiate(monger.splashes[0], new Vector3(0f, 0f, 10f), Quaternion.identity);
        Frames.Step();
        ModuleWeapon.bulletPool = null;
        Assert.Equal(blows + 1, Spray.Blows);
        Assert.False(splash.GetComponent<KSPParticleEmitter>().emit);
    }

    [Fact]
    public void ATorpedoRunningUnderTheSeaLaysFoam()
    {
        WithOcean();
        InFlightWith<ObjectPool>(p => { });
        var craft = new GameObject("torpedo").AddComponent<Vessel>();
        // An altitude of -1 and a part at y = -1 put the torpedo just under the sea, cruising as
        // an SLW class weapon.
        craft.mainBody = FlightGlobals.currentMainBody; craft.altitude = -1d;
        var part = new GameObject("body").AddComponent<Part>();
        part.transform.position = new Vector3(0f, -1f, 0f);
        part.vessel = craft; craft.parts.Add(part);
        var torpedo = part.AddModule<MissileLauncher>();
        torpedo.weaponClass = MissileLauncher.WeaponClasses.SLW;
        torpedo.MissileState = MissileLauncher.MissileStates.Cruise; torpedo.currentThrust = 5f;
        FlightGlobals.Vessels.Add(craft);
        int marks = Foam.Marks;
        Frames.Run(120);
        // Only growth is checked, because 120 frames may lay any number of marks.
        Assert.True(Foam.Marks > marks);
    }

    [Fact]
    public void TheKeySwitchesToTheWeaponsModsOwnAndBack()
    {
        WithWeaponsMod();
        AddonLoader.Enter(GameScenes.FLIGHT);
        Frames.Run(2);
        Assert.True(Settings.ArmoryOurs);
        Input.Press(GameSettings.MODIFIER_KEY.primary);
        // ArmoryOurs starts true with the weapons mod present, and the frame after each press
        // flips it.
        Input.Press(Settings.ArmoryKey);
        Frames.Step();
        Assert.False(Settings.ArmoryOurs);
        Input.Press(Settings.ArmoryKey);
        Frames.Step();
        Assert.True(Settings.ArmoryOurs);
    }
}
