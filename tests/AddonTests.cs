/*
 * Tests how the add-on behaves when flight is entered and left, and how it reads the shipped
 * settings.cfg. The constructor points the game root at the test output folder and registers the
 * add-on's assembly as loaded. Fly builds an FXMonger holding three named explosion objects,
 * enters flight and runs five frames, so the add-on has started before any assert. Dispose writes
 * back the file text captured when the instance was built, removes any settings.cfg left in the
 * mod's top folder, reloads Settings, and resets the frames and the loaded-assembly list, so one
 * test's file edits do not reach the next.
 */
using System;
using System.IO;
using UnityEngine;
using VolumetricExplosions;
using Xunit;

/// <summary>The start: the flight add-on swaps the game's explosions, and the rules of settings.cfg.</summary>
public sealed class AddonTests : IDisposable
{
    static readonly string Home = Path.Combine(AppContext.BaseDirectory, "GameData/VolumetricExplosions/");
    static readonly string Cfg = Home + "PluginData/settings.cfg";
    /// <summary>
    /// xUnit builds a new instance for each test, so this snapshot is taken before every test and
    /// restored by Dispose.
    /// </summary>
    readonly string shipped = File.ReadAllText(Cfg);

    public AddonTests()
    {
        KSPUtil.ApplicationRootPath = AppContext.BaseDirectory;
        AssemblyLoader.loadedAssemblies.Add(new AssemblyLoader.LoadedAssembly(typeof(Addon).Assembly, Home + "VolumetricExplosions.dll", "VolumetricExplosions"));
    }

    public void Dispose()
    {
        File.WriteAllText(Cfg, shipped);
        // LoadMovesAnOldFileClampsAndReadsWords writes a file here; Load is expected to move it
        // away, and this delete still cleans up if that test fails first.
        if (File.Exists(Home + "settings.cfg")) File.Delete(Home + "settings.cfg");
        Settings.Load();
        Frames.Reset();
        AssemblyLoader.loadedAssemblies.Clear();
    }

    static GameObject[] Fly(out FXMonger monger)
    {
        monger = new GameObject("FXMonger").AddComponent<FXMonger>();
        GameObject[] stock = { new GameObject("FX_small"), new GameObject("FX_medium"), new GameObject("FX_large") };
        monger.explosions = stock;
        AddonLoader.Enter(GameScenes.FLIGHT);
        Frames.Run(5);
        return stock;
    }

    [Fact]
    public void FlightSwapsTheExplosionsAndLeavingPutsThemBack()
    {
        GameObject[] stock = Fly(out FXMonger monger);
        Assert.Equal(stock.Length, monger.explosions.Length);
        // The array keeps its length of three, but every slot must hold a new object rather than
        // the stock one.
        for (int i = 0; i < stock.Length; i++) Assert.NotSame(stock[i], monger.explosions[i]);
        Assert.NotNull(UnityEngine.Object.FindObjectOfType<Air>());
        AddonLoader.Leave(GameScenes.SPACECENTER);
        // Assert.Same checks that the very array instance comes back, not just equal contents.
        Assert.Same(stock, monger.explosions);
    }

    [Fact]
    public void InFlightTheDecalsDrawBeforeTheSmokeAndLeavingPutsThemBack()
    {
        // The decal material is made before flight is entered, so it exists when the add-on
        // starts; 3000 is its queue before flight and must come back after leaving.
        var decal = new Material(new Shader { name = "KSP/Scenery/Decal/Multiply" }) { renderQueue = 3000 };
        Fly(out FXMonger monger);
        Assert.Equal(2502, decal.renderQueue);
        AddonLoader.Leave(GameScenes.SPACECENTER);
        Assert.Equal(3000, decal.renderQueue);
    }

    [Fact]
    public void SwitchedOffInSettingsNothingIsSwapped()
    {
        // If the shipped file does not contain exactly "enabled = true", the replace changes
        // nothing and the swap assert fails.
        File.WriteAllText(Cfg, shipped.Replace("enabled = true", "enabled = false"));
        GameObject[] stock = Fly(out FXMonger monger);
        Assert.Same(stock, monger.explosions);
        Assert.Contains(Debug.Lines, l => l.Contains("switched off in settings.cfg"));
    }

    [Fact]
    public void LoadMovesAnOldFileClampsAndReadsWords()
    {
        // The old file sits in the mod's top folder and holds values out of range: quality 5 is
        // read as 3, max_particles 500 as 2000, the unknown word "ultra" falls back to "auto", and
        // "never" gives a breeze of 0.
        File.WriteAllText(Home + "settings.cfg", "VOLUMETRIC_EXPLOSIONS\n{\n quality = 5\n max_particles = 500\n simulated_air_quality = ultra\n breeze = never\n}\n");
        Settings.Load();
        Assert.False(File.Exists(Home + "settings.cfg"));
        Assert.Contains("quality = 5", File.ReadAllText(Cfg));
        Assert.Equal(3f, Settings.Quality);
        Assert.Equal(2000, Settings.MaxParticles);
        Assert.Equal("auto", Settings.FluidQuality);
        Assert.Equal(0, Settings.Breeze);
        // Words are trimmed and lower-cased, so " High " becomes "high", and "always on" gives 2.
        File.WriteAllText(Cfg, "VOLUMETRIC_EXPLOSIONS\n{\n simulated_air_quality =  High \n breeze = always on\n}\n");
        Settings.Load();
        Assert.Equal("high", Settings.FluidQuality);
        Assert.Equal(2, Settings.Breeze);
        // A word that is not recognised gives 1, which differs from the 0 given for "never".
        File.WriteAllText(Cfg, "VOLUMETRIC_EXPLOSIONS\n{\n breeze = whatever\n}\n");
        Settings.Load();
        Assert.Equal(1, Settings.Breeze);
    }
}
