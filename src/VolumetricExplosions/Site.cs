/*
 * A site: an explosion laid as ours that the simulated air did not take, kept as a box of burning
 * and drifting smoke until it has gone. It also holds the blast arithmetic the others share: the
 * overpressure at a scaled distance in the open, the wind where no weather is given, and what a
 * nuclear burst is.
 */
using System;
using UnityEngine;

namespace VolumetricExplosions
{
    public sealed class Site
    {
        public readonly Vector3d World;
        public readonly float Size, Lasts;
        public float Since;
        public int Count;
        public bool Shown = true, SunUp = true;
        public Material Marching;
        public Vector3 BoxCentre { get { return (Vector3)World; } }
        public Matrix4x4 BoxMatrix { get { return Matrix4x4.TRS(BoxCentre, Quaternion.identity, Vector3.one * 2f * Size); } }

        public Site(Plan plan)
        {
            World = plan.world;
            Size = plan.radius;
            Lasts = 10f + 2f * Size;
            Count = 1;
            Marching = Assets.Volume != null ? new Material(Assets.Volume) : null;
        }

        /// Ages the site; true once it has gone.
        public bool Age(float dt)
        {
            Since += dt;
            if (Since < Lasts) return false;
            if (Marching != null) UnityEngine.Object.Destroy(Marching);
            return true;
        }

        /// Peak overpressure in bar of a blast in the open at a scaled distance (m per cube root of kg of TNT).
        public static double OverAtOpen(double z)
        {
            double a = z / 4.5, b = z / 0.048, c = z / 0.32, d = z / 1.35;
            return 1.01325 * 808.0 * (1 + a * a) / Math.Sqrt((1 + b * b) * (1 + c * c) * (1 + d * d));
        }

        /// A steady wind for where no weather is given: from the west at mid latitudes, from the east near the equator, dying off with height.
        public static void MadeUpWind(CelestialBody body, Vector3d at, out double coming, out float speed)
        {
            double lat = body.GetLatitude(at), alt = Math.Max(body.GetAltitude(at), 0);
            coming = Math.Abs(lat) < 30 ? Math.PI : 0;
            speed = (float)(4.0 * Math.Exp(-alt / 8000.0));
        }

        /// A nuclear burst: its yield, fireball, light and what it meets below.
        public sealed class Nuclear
        {
            public float kt, Rmax, tlum, height, couple, dirt, groundReach, zStop, bStop;
            public bool vacuum, space, skirt, groundKnown, water;
            public Vector3d groundWorld;

            public static Nuclear Of(Plan plan, float kilotons)
            {
                Nuclear n = new Nuclear { kt = kilotons, vacuum = plan.vacuum, water = plan.water };
                n.space = plan.body == null || plan.height > plan.body.atmosphereDepth;
                // Fireball radius and time to its light's peak grow with the yield's 0.4 and 0.44 powers.
                n.Rmax = 66f * Mathf.Pow(Mathf.Max(kilotons, 0.001f), 0.4f);
                n.tlum = 0.04f * Mathf.Pow(Mathf.Max(kilotons, 0.001f), 0.44f);
                n.height = plan.height;
                n.groundKnown = plan.surfacePoint != Vector3d.zero;
                n.groundWorld = plan.surfacePoint;
                n.groundReach = 4f * n.Rmax;
                n.skirt = n.height < 3f * n.Rmax;
                // A burst touching the ground couples to it and throws dirt; one high above does neither.
                n.couple = Mathf.Clamp01(1f - n.height / n.Rmax);
                n.dirt = plan.water ? 0f : n.couple;
                n.zStop = 2f * n.Rmax;
                n.bStop = n.Rmax;
                return n;
            }
        }
    }
}
