/*
 * Emitter is a mutable holder of public fields with no behaviour of its own.
 */
using UnityEngine;
using UnityEngine.Rendering;

namespace LanriTo
{
    public sealed class Emitter
    {
        public Vector3 Pos;
        /// <summary>
        /// A new emitter points straight down, has radius 1 and rate 60, and starts switched on;
        /// every other number starts at zero.
        /// </summary>
        public Vector3 Dir = Vector3.down;
        public float Length;
        public float Speed;
        public float Spread;
        public float Volume;
        public float Radius = 1f;
        public float Rate = 60f;
        public float NFreq = 0.3f;
        public float NRate = 2f;
        public float T;
        public float Fuel;
        public float Prod;
        public float Vapor;
        public float Soot;
        public float White;
        public float Water;
        public float Dust;
        public float VNoise;
        public float SNoise;
        public float Made;
        public float Fan;
        public float Grad;
        public Vector3 Carry;
        public bool On = true;
    }
}
