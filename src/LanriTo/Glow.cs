/*
 * One glowing point for the picture pass: a burning brand or a puff's flame, with its radius,
 * temperature, opacity and a tail along which it streams.
 */
using UnityEngine;

namespace LanriTo
{
    public struct Glow
    {
        public Vector3d World;
        public float R;
        public float T;         // [K]
        public float Opacity;
        public float Seed;
        public float Speed;
        public Vector3 Tail;
    }
}
