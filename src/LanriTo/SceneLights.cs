/*
 * The lights that the simulated flames and blasts cast on the scene: a point light at each of the
 * brightest few engine jets and young blasts, as strong as their heat at Gain, and none once they
 * are out.
 */
using System.Collections.Generic;
using UnityEngine;

namespace LanriTo
{
    public sealed class SceneLights
    {
        const int Most = 4;
        public float Gain = 1f;
        readonly List<Light> lights = new List<Light>();
        readonly List<KeyValuePair<float, Vector3d>> hot = new List<KeyValuePair<float, Vector3d>>();

        /// <summary>
        /// Sets the lights for this frame: jets by their mass flow times exhaust heat, blasts by
        /// their mass while the fireball lasts.
        /// </summary>
        public void Update(List<Jet> jets, List<Blast> blasts, CelestialBody body)
        {
            hot.Clear();
            foreach (Jet j in jets)
                if (j.Kind != null && j.Mdot > 0f) hot.Add(new KeyValuePair<float, Vector3d>(j.Mdot * j.Kind.Heat * 1e-3f, j.Pos));
            foreach (Blast b in blasts)
                if (b.Body == body && b.Age < b.BurstTime) hot.Add(new KeyValuePair<float, Vector3d>(b.Mass * (1f - b.Age / b.BurstTime), b.World));
            hot.Sort((a, b) => b.Key.CompareTo(a.Key));
            int n = Gain > 0f ? Mathf.Min(hot.Count, Most) : 0;
            while (lights.Count < n)
            {
                var go = new GameObject("LanriTo light");
                var l = go.AddComponent<Light>();
                l.type = LightType.Point;
                l.color = new Color(1f, 0.62f, 0.3f);
                lights.Add(l);
            }
            for (int i = 0; i < lights.Count; i++)
            {
                Light l = lights[i];
                if (l == null) continue;
                bool on = i < n;
                l.enabled = on;
                if (!on) continue;
                // Intensity grows as the square root of the heat, its range as the fourth root.
                l.transform.position = (Vector3)hot[i].Value;
                l.intensity = Gain * Mathf.Sqrt(hot[i].Key) * 0.05f;
                l.range = 10f * Mathf.Pow(hot[i].Key, 0.25f);
            }
        }

        public void Release()
        {
            foreach (Light l in lights) if (l != null) Object.Destroy(l.gameObject);
            lights.Clear();
        }
    }
}
