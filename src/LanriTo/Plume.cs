/*
 * A sealed, mutable settings holder for one plume with no behaviour of its own; fields without an
 * initializer start at zero, false or the zero vector.
 */
using UnityEngine;

namespace LanriTo
{
    public sealed class Plume
    {
        public Vector3 Pos;
        /// <summary>
        /// Defaults to pointing straight down, along negative Y.
        /// </summary>
        public Vector3 Dir = Vector3.down;
        public float R0 = 1f;
        public float Length = 30f;
        public float T0 = 2300f;      // fireball temperature [K]
        public float T1 = 1500f;      // plume base temperature [K]
        public float Shock;
        public float Contrast;
        public float Kappa = 1.5f;
        public float Spread = 0.06f;
        public float Speed = 300f;
        public bool Smoky;
    }
}
