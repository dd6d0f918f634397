// Stand-in for the weapons mod's pools, rounds, weapons, countermeasures and settings: only the
// types and members that VolumetricArmory (Armory.cs) looks up by name.
using System.Collections.Generic;
using UnityEngine;
using BDArmory.Utils;

namespace BDArmory.Utils
{
    /// <summary>
    /// Only the pool list is kept here, and nothing in this stub adds to it. BDArmory's own pool
    /// also builds its objects from a template and hands them out.
    /// </summary>
    public class ObjectPool : MonoBehaviour { public List<GameObject> pool = new List<GameObject>(); }
}

namespace BDArmory.Settings
{
    public class BDArmorySettings { public static bool FlareSmoke = true; }
}

namespace BDArmory.Damage
{
    public class EMPShock : MonoBehaviour { }
}

namespace BDArmory.Bullets
{
    public class PooledBullet : MonoBehaviour
    {
        public Vector3 currentPosition, currentVelocity;
        public float bulletMass, caliber;
    }

    public class PooledRocket : MonoBehaviour
    {
        public float startTime, thrustTime, caliber, rocketMass;
        public Vector3 currentPosition, currentVelocity;
    }
}

namespace BDArmory.Weapons
{
    public class ModuleWeapon : PartModule
    {
        public static Dictionary<string, ObjectPool> rocketPool = new Dictionary<string, ObjectPool>();
        public static ObjectPool bulletPool;
        public float timeFired, caliber, roundsPerMinute, bulletMass, bulletVelocity;
        public Transform[] fireTransforms;
    }
}

namespace BDArmory.Weapons.Missiles
{
    public class MissileLauncher : PartModule
    {
        public enum MissileStates { Idle, Drop, Boost, Cruise, PostThrust }
        public enum WeaponClasses { Missile, Bomb, SLW }
        public MissileStates MissileState;
        public WeaponClasses weaponClass;
        public float Throttle = 1f, thrust, cruiseThrust, currentThrust;
        public string boostExhaustTransformName, homingType;
    }
}

namespace BDArmory.CounterMeasure
{
    public class CMDropper : PartModule
    {
        public static ObjectPool flarePool, smokePool, chaffPool, bubblePool, decoyPool;
    }

    public class CMFlare : MonoBehaviour { public float startTime, lifeTime; public Vector3 velocity; }
    public class CMSmoke : MonoBehaviour { public Vector3 velocity; }
    public class CMChaff : MonoBehaviour { public Vector3 velocity; }
    public class CMBubble : MonoBehaviour { }
    public class CMDecoy : MonoBehaviour { }
}
