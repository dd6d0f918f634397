/*
 * Tests the settings page that the add-on adds to Keystone's window, using a copy of the mod's
 * folder under the temp directory so that writes go to the copy. The constructor copies every
 * file, adds a trailing comment to the thick line, points the game root at the copy and registers
 * both assemblies. Fresh clears the page's static state and the folder cached by Settings, and
 * Dispose calls it again before deleting the copy. The tests change a control, then run frames and
 * check that settings.cfg is rewritten only after a delay and keeps its comments.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;
using VolumetricExplosions;
using Xunit;

/// <summary>The settings page in Keystone's window: a change on it is written into settings.cfg a second later.</summary>
public sealed class PageTests : IDisposable
{
    static readonly Type PageType = typeof(Addon).Assembly.GetType("VolumetricExplosions.Page");
    /// <summary>
    /// A new GUID for each test instance gives every test its own folder.
    /// </summary>
    readonly string root = Path.Combine(Path.GetTempPath(), "ve-page-" + Guid.NewGuid().ToString("N")) + "/";
    readonly string cfg;

    public PageTests()
    {
        string home = root + "GameData/VolumetricExplosions/";
        foreach (string f in Directory.GetFiles(Path.Combine(AppContext.BaseDirectory, "GameData/VolumetricExplosions"), "*", SearchOption.AllDirectories))
        {
            string to = home + Path.GetRelativePath(Path.Combine(AppContext.BaseDirectory, "GameData/VolumetricExplosions"), f);
            Directory.CreateDirectory(Path.GetDirectoryName(to));
            File.Copy(f, to);
        }
        cfg = home + "PluginData/settings.cfg";
        // The replace needs the tab and the newline to match exactly; the trailing comment lets
        // the write-back test show that comments survive a rewrite.
        File.WriteAllText(cfg, File.ReadAllText(cfg).Replace("\tthick = 1.6\n", "\tthick = 1.6     // how thick\n"));
        KSPUtil.ApplicationRootPath = root;
        AssemblyLoader.loadedAssemblies.Add(new AssemblyLoader.LoadedAssembly(typeof(Addon).Assembly, home + "VolumetricExplosions.dll", "VolumetricExplosions"));
        AssemblyLoader.loadedAssemblies.Add(new AssemblyLoader.LoadedAssembly(typeof(Keystone.Kit).Assembly, root + "GameData/Keystone/Keystone.dll", "Keystone"));
        Fresh();
        ArmoryTests.Relook();
    }

    // The page is made once a run and the mod's folder found once: both are started afresh here.
    static void Fresh()
    {
        BindingFlags s = BindingFlags.NonPublic | BindingFlags.Static;
        PageType.GetField("made", s).SetValue(null, false);
        PageType.GetField("mod", s).SetValue(null, null);
        PageType.GetField("writeAt", s).SetValue(null, -1f);
        ((IList)PageType.GetField("all", s).GetValue(null)).Clear();
        // Cleared so that Settings looks under the new root instead of keeping a folder from an
        // earlier test.
        typeof(Settings).GetField("folder", s).SetValue(null, null);
    }

    public void Dispose()
    {
        Frames.Reset();
        AssemblyLoader.loadedAssemblies.Clear();
        Fresh();
        ArmoryTests.Relook();
        // The root is pointed back before Settings.Load, so the reload reads the shared folder and
        // not the copy about to be deleted.
        KSPUtil.ApplicationRootPath = AppContext.BaseDirectory;
        Settings.Load();
        Directory.Delete(root, true);
    }

    [Fact]
    public void AChangeOnThePageIsWrittenASecondLaterKeepingComments()
    {
        AddonLoader.Enter(GameScenes.FLIGHT);
        Frames.Run(2);
        // The page is taken to be the last one in Keystone's list once flight is entered.
        Keystone.Control<float> thick = Keystone.Kit.Pages.Last().Controls.OfType<Keystone.Control<float>>().First(c => c.Key == "thick");
        Assert.Equal(1.6f, thick.Value);
        thick.Set(2.5f);
        // The setting changes at once, even though the file is written later.
        Assert.Equal(2.5f, Settings.Thick);
        Frames.Run(25);
        // After 25 frames the file still holds 1.6, so the write has not happened yet.
        Assert.Contains("\tthick = 1.6     // how thick\n", File.ReadAllText(cfg));
        Frames.Run(35);
        string text = File.ReadAllText(cfg);
        // After 35 more frames the new value is written with the trailing comment and its spacing
        // intact, and the header and closing line are still there.
        Assert.Contains("\tthick = 2.5     // how thick\n", text);
        Assert.StartsWith("// Settings of the volumetric explosions", text);
        Assert.Contains("\tsea_billows = 0.5\n}", text);
    }

    [Fact]
    public void TheArmoryKeysChoiceIsTakenIntoThePageAndWritten()
    {
        ArmoryTests.WithWeaponsMod();
        AddonLoader.Enter(GameScenes.FLIGHT);
        Frames.Run(2);
        Keystone.Control<bool> ours = Keystone.Kit.Pages.Last().Controls.OfType<Keystone.Control<bool>>().First(c => c.Key == "armory_ours");
        Input.Press(GameSettings.MODIFIER_KEY.primary);
        Input.Press(Settings.ArmoryKey);
        Frames.Step();
        // The key press reaches the page's control within one frame.
        Assert.False(ours.Value);
        Frames.Run(60);
        // Sixty frames give the delayed write time to put the key's choice into the file.
        Assert.Contains("\tarmory_ours = false\n", File.ReadAllText(cfg));
    }
}
