/*
 * Builds our explosions: each replacement is an inactive object on the shelf holding a glow, a dust
 * cloud, sparks and the fuse that lays the explosion into the air when the game plays a copy of it.
 * Assets loads the materials and shaders those use from the mod's bundle.
 */
using System.IO;
using UnityEngine;

namespace VolumetricExplosions
{
    internal static class Recipe
    {
        /// The layer of the game's explosions, given to what the fuse makes.
        public static int Layer;

        /// A replacement for a stock explosion; far runs from 0 (the smallest) to 1 (the largest).
        public static GameObject Build(Transform shelf, float far, GameObject stock)
        {
            GameObject go = new GameObject("VolumetricExplosion " + (stock != null ? stock.name : far.ToString("F2")));
            go.transform.SetParent(shelf, false);
            int most = Mathf.Max(8, (int)(Settings.MaxParticles * (0.25f + 0.75f * far)));
            Drawn(go.transform, "glow", Assets.Glow, -40f, most / 4, true);
            Drawn(go.transform, "dust", Assets.Dust, -20f, most, true);
            Sparks(go.transform, 9.81f, 0.5f + far, true);
            go.AddComponent<Fuse>();
            return go;
        }

        /// A particle system under the parent drawn with the material, sorted by order, holding at most `most`.
        public static ParticleSystem Drawn(Transform parent, string name, Material material, float order, int most, bool world)
        {
            GameObject go = new GameObject(name);
            go.layer = Layer;
            go.transform.SetParent(parent, false);
            ParticleSystem ps = go.AddComponent<ParticleSystem>();
            ParticleSystem.MainModule main = ps.main;
            main.maxParticles = most;
            main.playOnAwake = false;
            main.simulationSpace = world ? ParticleSystemSimulationSpace.World : ParticleSystemSimulationSpace.Local;
            ParticleSystemRenderer r = go.AddComponent<ParticleSystemRenderer>();
            r.sharedMaterial = material;
            r.sortingOrder = (int)order;
            return ps;
        }

        /// Sparks that fall under the given gravity.
        public static ParticleSystem Sparks(Transform parent, float gravity, float size, bool world)
        {
            ParticleSystem ps = Drawn(parent, "sparks", Assets.Spark, 0f, 64, world);
            ParticleSystem.MainModule main = ps.main;
            main.gravityModifierMultiplier = gravity / 9.81f;
            main.startSize = 0.1f * size;
            main.startSpeed = 20f * size;
            return ps;
        }

        /// Lays the explosion into the air where the game plays a copy of ours.
        internal sealed class Fuse : MonoBehaviour
        {
            void Start() { if (Air.Instance != null) Air.Instance.Lay(transform.position); }
        }
    }

    internal static class Assets
    {
        public static Material Volume, Glow, Dust, Spark;
        public static Shader SunDepth;
        static AssetBundle bundle;

        /// Loads the bundle once; false, with the reason logged, when it is missing.
        public static bool Load()
        {
            if (bundle != null) return true;
            string path = Settings.Folder + "PluginData/explosions.bundle";
            bundle = File.Exists(path) ? AssetBundle.LoadFromFile(path) : null;
            if (bundle == null) { Addon.Log("explosions.bundle is missing from PluginData; the game's explosions are left alone"); return false; }
            Volume = new Material(bundle.LoadAsset<Shader>("VolumetricExplosions/Volume"));
            Glow = new Material(bundle.LoadAsset<Shader>("VolumetricExplosions/Glow"));
            Dust = new Material(bundle.LoadAsset<Shader>("VolumetricExplosions/Dust"));
            Spark = new Material(bundle.LoadAsset<Shader>("VolumetricExplosions/Spark"));
            SunDepth = bundle.LoadAsset<Shader>("VolumetricExplosions/SunDepth");
            return true;
        }
    }
}
