/*
 * What other mods hand in: an exhaust (a burning source), a trail piece, and a nozzle's flow. Trails
 * passes trail pieces and bursts to the simulated air and remembers which bursts were laid.
 */
using System.Collections.Generic;
using UnityEngine;

namespace VolumetricExplosions
{
    public struct Exhaust
    {
        public int id, tint, kind;
        public Vector3 rim, along;
        public Vector3d going;
        public float nozzle, flame, running, amount, shade, warm, lasts, fire;
        public Transform rides;
    }

    public struct Trail
    {
        public int id, tint;
        public Vector3 at;
        public Vector3d going;
        public float size, smoke, fire, shade, warm, lasts;
    }

    public struct Nozzle
    {
        public Vector3d rim, going;
        public Vector3 along;
        public float flow, smoke, speed;
        public int fuel;
        public bool flown;
    }

    public static class Trails
    {
        static readonly HashSet<int> laid = new HashSet<int>();

        public static bool Smoking(in Trail t) { return Lab.Trail(in t); }

        /// A burst of puffs at once; true when the simulated air took them.
        public static bool Burst(in Trail t, int puffs)
        {
            bool took = false;
            for (int i = 0; i < Mathf.Max(puffs, 1); i++) took |= Lab.Trail(in t);
            if (took && t.id != 0) laid.Add(t.id);
            return took;
        }

        public static bool BurstLaid(int id) { return laid.Remove(id); }
    }
}
