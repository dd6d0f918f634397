/*
 * One puff of smoke, heat or water laid into the air this step: where, how fast, how big, and what
 * it carries. Handed in by the Lab and by the smoke's own sources, and fed into the windows each
 * step.
 */
using UnityEngine;

namespace LanriTo
{
    public sealed class Puff
    {
        public CelestialBody Body;
        public Vector3d World;
        public Vector3 Vel;
        public float R;
        public float Soot, White, Dust, Water;
        public float Heat;      // W
        public float Fire;      // 0..1, how much of it burns
        public int Id;
    }
}
