// Stand-in for the weapons mod's effect types (namespace BDArmory.FX): only the members that
// VolumetricArmory (Armory.cs) and VolumetricExplosions (Warheads.cs) look up by name.
using System.Collections.Generic;
using UnityEngine;
using BDArmory.Utils;

namespace BDArmory.FX
{
    public class BulletHitFX : MonoBehaviour
    {
        public static ObjectPool FireFXPool, leakFXPool, flameFXPool, bulletHitFXPool, penetrationFXPool;
        public float startTime, caliber;
    }

    public class FireFX : MonoBehaviour { public float startTime, burnScale, disableTime; }

    public class FuelLeakFX : MonoBehaviour { public float startTime, lifeTime, disableTime, drainRate; }

    public class DecalEmitterScript : MonoBehaviour { }

    public class NukeFX : MonoBehaviour
    {
        public static Dictionary<string, ObjectPool> nukePool = new Dictionary<string, ObjectPool>();
        public float StartTime, detonationTimer, yield;
        public Vector3 Position, Velocity;
        public bool hasDetonated;
        public Light LightFx;
        public string flashModelPath, shockModelPath, blastModelPath, plumeModelPath, debrisModelPath;
    }

    public class FXEmitter : MonoBehaviour
    {
        public static Dictionary<string, ObjectPool> FXPools = new Dictionary<string, ObjectPool>();
        public float StartTime;
    }

    public class ExplosionFx : MonoBehaviour
    {
        /// <summary>
        /// This table starts empty, like the other pool tables here, and nothing in this stub fills
        /// it. BDArmory adds a pool the first time each explosion model is made.
        /// </summary>
        public static Dictionary<string, ObjectPool> explosionFXPools = new Dictionary<string, ObjectPool>();
        public float StartTime { get; set; }
        public float Power { get; set; }
        public float Caliber { get; set; }
        public string ExplosionSource { get; set; }
        public string SourceWeaponName { get; set; }
        public Vector3 Position { get; set; }
        public Vector3 Velocity { get; set; }
        public bool isFX { get; set; }
    }
}
