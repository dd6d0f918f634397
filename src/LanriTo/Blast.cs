/*
 * One explosion that the windows carry: its spot as latitude, longitude and altitude on a body,
 * the mass that blew up and what it held, and the sizes and times worked out from the mass. The
 * fireball's diameter grows as the mass to the 0.32 and its time as the cube root; the puff's
 * travel through the air slows with the air it sweeps up.
 */
using System.Collections.Generic;
using UnityEngine;

namespace LanriTo
{
    public sealed class Blast
    {
        public CelestialBody Body;
        public double Lat, Lon, Alt;
        public float Mass;              // kg
        public bool Solid;
        public Vector3d Drift;          // the wreck's velocity
        public float Sooty = 1f, Bang, Dirt;
        public float Age;
        public float Hold;              // time waited for a window
        public Window Owner;
        public bool Fine;
        public bool Dusted;
        public float[] DustDone;
        public bool Borrowed;
        /// <summary>
        /// Below zero until a window has worked out the share of its dust the jets take.
        /// </summary>
        public float JetShare = -1f;
        public Vector3[] JetWay;
        public float[] JetLong;
        public readonly List<Brand> Brands = new List<Brand>();
        public readonly List<object> Shells = new List<object>();

        public Vector3d World { get { return Body.GetWorldSurfacePosition(Lat, Lon, Alt); } }

        /// <summary>
        /// The fireball's diameter for a mass: 3.86·kg^0.32, e.g. 1000 kg gives about 35.2 m.
        /// </summary>
        public static float FireballOf(float kg) { return 3.86f * Mathf.Pow(Mathf.Max(kg, 0f), 0.32f); }
        public float FireballDiameter { get { return FireballOf(Mass); } }
        public float Radius { get { return 0.5f * FireballDiameter; } }
        /// <summary>
        /// The fireball's life, 0.3·kg^(1/3) and at least 0.3 s: 1000 kg gives 3 s.
        /// </summary>
        public float BurstTime { get { return Mathf.Max(0.3f, 0.3f * Mathf.Pow(Mathf.Max(Mass, 0f), 1f / 3f)); } }
        /// <summary>
        /// How long what is left burns after the ball, none for solid charges.
        /// </summary>
        public float BurnTime { get { return Solid ? 0f : 1.5f * BurstTime; } }
        /// <summary>
        /// The ball's volume at its full radius.
        /// </summary>
        public float GasVolume { get { float r = Radius; return 4.1887903f * r * r * r; } }
        public float PoolRadius { get { return 0.6f * Radius; } }

        /// <summary>
        /// Keeps the thrown parts' shapes, at most 16.
        /// </summary>
        public void AddShells(List<object> shells)
        {
            if (shells == null) return;
            foreach (var s in shells)
                if (s != null && Shells.Count < 16) Shells.Add(s);
        }

        /// <summary>
        /// A local frame at the blast, up away from the body's centre.
        /// </summary>
        public void Axes(out Vector3d e, out Vector3d up, out Vector3d n)
        {
            var p = World;
            up = (p - Body.position).normalized;
            e = Vector3d.Cross(up, (Vector3d)Body.transform.up);
            e = e.sqrMagnitude < 1e-8 ? Vector3d.Cross(up, Vector3d.forward).normalized : e.normalized;
            n = Vector3d.Cross(e, up);
        }

        /// <summary>
        /// How far the blast's gas has gone after age seconds when thrown at speed, slowed by the
        /// air it takes in; carried is the speed it still has. The slowing time is the mass over
        /// the air swept a second, so a heavier blast in thinner air goes further.
        /// </summary>
        public float PuffWent(float speed, float rho, float age, out float carried)
        {
            float r = Mathf.Max(Radius, 0.5f);
            float tau = Mathf.Max(Mass, 1f) / (0.5f * Mathf.Max(rho, 1e-4f) * Mathf.PI * r * r * Mathf.Max(speed, 0.1f));
            float left = Mathf.Exp(-Mathf.Max(age, 0f) / tau);
            carried = speed * left;
            return speed * tau * (1f - left);
        }
    }
}
