// The start: does the game's part and no more. It installs the built mod under GameData/, registers the
// assemblies with the game's loader, makes the game's explosion effects and a world, enters flight so that
// the mod's add-ons start, blows a part up, leaves flight and prints what became of the explosions.
using System;
using System.IO;
using System.Reflection;
using UnityEngine;

static class Program
{
    static void Main()
    {
        // The base directory becomes the game's root, so the GameData path below and the loader's
        // paths resolve under the program's own output folder.
        string root = AppContext.BaseDirectory;
        KSPUtil.ApplicationRootPath = root;
        Assembly mod = typeof(VolumetricExplosions.Addon).Assembly;
        string home = Path.Combine(root, "GameData/VolumetricExplosions/");
        // File.Copy overwrites an earlier copy but does not create folders, so
        // GameData/VolumetricExplosions/ must already exist beside the program.
        File.Copy(mod.Location, home + "VolumetricExplosions.dll", true);
        AssemblyLoader.loadedAssemblies.Add(new AssemblyLoader.LoadedAssembly(mod, home + "VolumetricExplosions.dll", "VolumetricExplosions"));
        // The two host assemblies are registered from where they already lie, under their assembly
        // names, without being copied.
        foreach (Assembly host in new[] { typeof(BDArmory.Utils.ObjectPool).Assembly, typeof(NaturalOcean.Sea).Assembly })
            AssemblyLoader.loadedAssemblies.Add(new AssemblyLoader.LoadedAssembly(host, host.Location, host.GetName().Name));

        FXMonger monger = new GameObject("FXMonger").AddComponent<FXMonger>();
        monger.explosions = new[] { new GameObject("FX_ExplosionSmall"), new GameObject("FX_ExplosionMedium"), new GameObject("FX_ExplosionLarge") };
        // stock holds the same array object, not a copy; the loop below compares it slot by slot,
        // and the last line checks whether that very array is back.
        GameObject[] stock = monger.explosions;
        CelestialBody world = new GameObject("Kerbin").AddComponent<CelestialBody>();
        // The body's centre sits 600000 m below the origin, so the tank at y = 100 is placed above
        // the world's origin, not at the body's centre.
        world.transform.position = new Vector3(0, -600000, 0);
        FlightGlobals.currentMainBody = world;
        Planetarium.fetch = new GameObject("Planetarium").AddComponent<Planetarium>();
        Planetarium.fetch.Sun = new GameObject("Sun").AddComponent<CelestialBody>();
        Planetarium.fetch.Sun.transform.position = new Vector3(1.3e10f, 0, 0);

        AddonLoader.Enter(GameScenes.FLIGHT);
        // Ten frames let the add-ons that start on entering flight run before the explosion slots
        // are printed.
        Frames.Run(10);
        for (int i = 0; i < stock.Length; i++)
            Console.WriteLine("explosion " + i + ": " + stock[i].name + " -> " + monger.explosions[i].name);

        Part tank = new GameObject("tank").AddComponent<Part>();
        tank.transform.position = new Vector3(0, 100, 0);
        tank.Resources.Add(new PartResource { resourceName = "LiquidFuel", amount = 360, maxAmount = 360 });
        tank.Resources.Add(new PartResource { resourceName = "Oxidizer", amount = 440, maxAmount = 440 });
        tank.explode();
        Frames.Run(50);
        VolumetricExplosions.Air air = UnityEngine.Object.FindObjectOfType<VolumetricExplosions.Air>();
        // With no Air object the answer is "no air"; otherwise Lab.On is checked before the
        // burning sites are counted.
        Console.WriteLine("the tank blew up: " + (air == null ? "no air" : VolumetricExplosions.Lab.On
            ? "laid into the simulated air" : air.Sites.Count + " explosion site(s) burning in the air"));

        AddonLoader.Leave(GameScenes.SPACECENTER);
        Console.WriteLine("after flight the game's explosions are back: " + (monger.explosions == stock));
    }
}
