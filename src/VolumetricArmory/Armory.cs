/*
 * Finds BD Armory's types and members by reflection at runtime, so the rest of the mod can read
 * that mod's pooled effects, weapons and missiles as typed delegates without a compile-time
 * reference. Bda.Look must run before any of Bda's fields are used: it fills them once, caches
 * whether the install is usable in Here, and writes a readable list of absent parts into Missing.
 * Getter builds each delegate, emitting IL through DynamicMethod and falling back to plain
 * reflection calls if that fails. Armory holds settings-backed switches and small helpers that
 * decide whether these effects are wanted at all.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using VolumetricExplosions;

namespace VolumetricArmory
{
    /// <summary>
    /// Settings toggles and helpers the armory effects consult; every switch rereads its setting on
    /// each conversion, so a settings change applies at once with no restart.
    /// </summary>
    internal static class Armory
    {
        public static readonly Switch On = new Switch(() => Settings.Armory);
        public static readonly Switch Ours = new Switch(() => Settings.ArmoryOurs);
        public static readonly Switch Explosions = new Switch(() => Settings.BDArmory);
        public static readonly Switch Fires = new Switch(() => Settings.ArmoryFires);
        public static readonly Switch Leaks = new Switch(() => Settings.ArmoryLeaks);
        public static readonly Switch Missiles = new Switch(() => Settings.ArmoryMissiles);
        public static readonly Switch Rockets = new Switch(() => Settings.ArmoryRockets);
        public static readonly Switch Guns = new Switch(() => Settings.ArmoryGuns);
        public static readonly Switch Hits = new Switch(() => Settings.ArmoryHits);
        public static readonly Switch Countermeasures = new Switch(() => Settings.ArmoryCountermeasures);
        public static readonly Switch Nukes = new Switch(() => Settings.ArmoryNukes);
        public static readonly Switch Splashes = new Switch(() => Settings.ArmorySplashes);
        public static readonly Switch Cut = new Switch(() => Settings.ArmoryCut);

        /// <summary>
        /// Wraps a settings getter so a switch can be used directly wherever a bool is expected.
        /// </summary>
        public sealed class Switch
        {
            private readonly Func<bool> get;

            public Switch(Func<bool> get)
            {
                this.get = get;
            }

            /// <summary>
            /// A null switch converts to false instead of throwing, and the getter runs on every
            /// conversion, so the value is never cached.
            /// </summary>
            public static implicit operator bool(Switch s)
            {
                return s != null && s.get();
            }
        }

        /// <summary>
        /// True only when On and Ours both hold and the given kind is on; a null kind skips the
        /// per-kind check. Example: with On and Ours true and Guns false, Wanted(Guns) is false
        /// while Wanted(null) is true.
        /// </summary>
        public static bool Wanted(Switch kind)
        {
            return On && Ours && (kind == null || kind);
        }

        /// <summary>
        /// True only on the frame the configured key goes down, and only while the game's modifier
        /// key is held and the listed control types are not input-locked.
        /// </summary>
        public static bool KeyPressed
        {
            get
            {
                UnityEngine.KeyCode key = Settings.ArmoryKey;
                // KeyCode.None turns the shortcut off; this is checked first, so the modifier and
                // lock queries run only on the frame of a press.
                if (key == UnityEngine.KeyCode.None || !UnityEngine.Input.GetKeyDown(key)) return false;
                // Any exception from the game's modifier or lock queries counts as not pressed, so
                // a failure here never reaches the caller.
                try
                {
                    return GameSettings.MODIFIER_KEY.GetKey() &&
                           !InputLockManager.IsLocked((ControlTypes)319882983748136957L);
                }
                catch (Exception)
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// The setting is stored before Page.Took is called, so that call already sees the new
        /// value through Ours.
        /// </summary>
        public static void Choose(bool ours)
        {
            Settings.ArmoryOurs = ours;
            Page.Took();
        }

        /// <summary>
        /// Linear in radius: radius × 44 × 1.15 = radius × 50.6, so a radius of 2 gives 101.2 and a
        /// radius of 0 gives 0.
        /// </summary>
        public static float SolidFlame(float radius)
        {
            return radius * 44f * 1.15f;
        }

        /// <summary>
        /// Every armory message goes through Addon.Log with one shared prefix, which keeps them
        /// together in the log.
        /// </summary>
        public static void Log(string text)
        {
            Addon.Log("BD Armory's effects: " + text);
        }
    }

    /// <summary>
    /// Each field stays null when its type or member is absent or does not fit the declared type,
    /// so callers must null-check a field before using it.
    /// </summary>
    internal static class Bda
    {
        /// <summary>
        /// Returns the first match in the loader's assembly order, skipping entries that have no
        /// loaded assembly; GetType with throwOnError false yields null instead of throwing, and
        /// null comes back when no assembly has the type.
        /// </summary>
        private static Type Find(string full)
        {
            foreach (AssemblyLoader.LoadedAssembly la in AssemblyLoader.loadedAssemblies)
            {
                Type t = la.assembly != null ? la.assembly.GetType(full, false) : null;
                if (t != null) return t;
            }
            return null;
        }

        /// <summary>
        /// Set at the start of each look, so a later call returns the cached Here even if that look
        /// threw.
        /// </summary>
        public static bool Looked;
        /// <summary>
        /// True only after a look that found BulletHitFX, ObjectPool's pool list, and finished
        /// without an exception.
        /// </summary>
        public static bool Here;
        /// <summary>
        /// Text for the user naming what was not found; every pass of Look rewrites it, and it is
        /// left empty when nothing is missing.
        /// </summary>
        public static string Missing = "";

        public static Type FireFX;
        public static Type LeakFX;
        public static Type Flames;
        public static Type HitFX;
        public static Type Rocket;
        public static Type Weapon;
        public static Type Missile;
        public static Type Flare;
        public static Type Smoke;
        public static Type Chaff;
        public static Type Bubble;
        public static Type Decoy;
        public static Type Dropper;
        public static Type Pool;
        public static Type Nuke;
        public static Type Emitter;
        public static Type Bullet;
        public static Type Explosion;
        public static Type Shock;

        /// <summary>
        /// Pool readers return BD Armory's static pool objects untyped; PoolList then reads the
        /// list of GameObjects held by an ObjectPool instance.
        /// </summary>
        public static Func<object> FirePool;
        public static Func<object> LeakPool;
        public static Func<object> FlamePool;
        public static Func<object> HitPool;
        public static Func<object> PenPool;
        public static Func<object> RocketPools;
        public static Func<object> FlarePool;
        public static Func<object> SmokePool;
        public static Func<object> ChaffPool;
        public static Func<object> BubblePool;
        public static Func<object> DecoyPool;
        public static Func<object, List<UnityEngine.GameObject>> PoolList;
        public static Func<bool> FlareSmoke;

        /// <summary>
        /// Per-instance readers take the component as object; the emitted cast throws if they are
        /// handed an object of a different type.
        /// </summary>
        public static Func<object, float> FireStart;
        public static Func<object, float> FireScale;
        public static Func<object, float> FireDying;
        public static Func<object, float> LeakStart;
        public static Func<object, float> LeakLife;
        public static Func<object, float> LeakDying;
        public static Func<object, float> LeakRate;
        public static Func<object, float> HitStart;
        public static Func<object, float> HitCaliber;
        public static Func<object, float> RocketStart;
        public static Func<object, float> RocketBurns;
        public static Func<object, float> RocketCaliber;
        public static Func<object, UnityEngine.Vector3> RocketGoing;

        public static Func<object> BulletPool;
        public static Func<object> ExplosionPools;
        public static Func<object, UnityEngine.Vector3> BulletAt;
        public static Func<object, UnityEngine.Vector3> BulletGoing;
        public static Func<object, UnityEngine.Vector3> RocketAt;
        public static Func<object, UnityEngine.Vector3> ExplosionAt;
        public static Func<object, float> BulletMass;
        public static Func<object, float> BulletCaliber;
        public static Func<object, float> RocketMass;
        public static Func<object, float> ExplosionStart;

        /// <summary>
        /// These two read enum fields as int, which Getter's enum-to-int rule allows.
        /// </summary>
        public static Func<object, int> MissileState;
        public static Func<object, int> MissileClass;
        public static Func<object, float> MissileThrottle;
        public static Func<object, float> MissileBoost;
        public static Func<object, float> MissileCruise;
        public static Func<object, float> MissileNow;

        /// <summary>
        /// String readers for a missile's boost exhaust transform name and homing type, filled from
        /// the fields of the same names.
        /// </summary>
        public static Func<object, string> MissileBoostNozzles;
        public static Func<object, string> MissileHoming;

        public static Func<object, float> GunFired;
        public static Func<object, float> GunCaliber;
        public static Func<object, float> GunRpm;
        public static Func<object, float> GunShellMass;
        public static Func<object, float> GunShellSpeed;
        public static Func<object, UnityEngine.Transform[]> GunBarrels;
        public static Func<object, float> FlareStart;
        public static Func<object, float> FlareLife;
        public static Func<object, UnityEngine.Vector3> FlareGoing;
        public static Func<object, UnityEngine.Vector3> SmokeGoing;
        public static Func<object, UnityEngine.Vector3> ChaffGoing;

        /// <summary>
        /// Nuke and FX emitter readers; NukePools and EmitterPools read static fields, the rest
        /// read a given instance.
        /// </summary>
        public static Func<object> NukePools;
        public static Func<object> EmitterPools;
        public static Func<object, float> NukeStart;
        public static Func<object, float> NukeDelay;
        public static Func<object, float> NukeYield;
        public static Func<object, float> EmitterStart;
        public static Func<object, UnityEngine.Vector3> NukeAt;
        public static Func<object, UnityEngine.Vector3> NukeGoing;
        public static Func<object, bool> NukeDetonated;
        public static Func<object, UnityEngine.Light> NukeLight;
        /// <summary>
        /// Starts as an empty array rather than null, so looping over it before Look is harmless;
        /// after Look it holds five entries, any of which may be null.
        /// </summary>
        public static Func<object, string>[] NukePaths = new Func<object, string>[0];

        /// <summary>
        /// Null when absent; each is looked up among public and non-public static methods.
        /// </summary>
        public static MethodInfo AttachFire;
        public static MethodInfo AttachLeak;
        public static MethodInfo AttachFlames;
        public static MethodInfo CreateBulletHit;
        public static MethodInfo CreateNuke;

        /// <summary>
        /// Minus one means unknown; Look replaces it with the numeric value of the SLW member when
        /// weaponClass is an enum that has one.
        /// </summary>
        public static int Torpedo = -1;

        /// <summary>
        /// Runs the search once; later calls return the cached Here unless again is true. Returns
        /// true when BulletHitFX and ObjectPool's pool list are found; other absences only add to
        /// Missing and leave Here true.
        /// </summary>
        public static bool Look(bool again = false)
        {
            if (Looked && !again) return Here;
            Looked = true;
            // Cleared before the search so a forced second look that fails partway reports false.
            Here = false;
            try
            {
                HitFX = Find("BDArmory.FX.BulletHitFX");
                // BulletHitFX is required: without it nothing else is looked up, and every other
                // field keeps its previous value, null on a first pass.
                if (HitFX == null)
                {
                    Missing = "BD Armory is not installed.";
                    return false;
                }
                FireFX = Find("BDArmory.FX.FireFX");
                LeakFX = Find("BDArmory.FX.FuelLeakFX");
                Flames = Find("BDArmory.FX.DecalEmitterScript");
                Rocket = Find("BDArmory.Bullets.PooledRocket");
                Weapon = Find("BDArmory.Weapons.ModuleWeapon");
                Missile = Find("BDArmory.Weapons.Missiles.MissileLauncher");
                Flare = Find("BDArmory.CounterMeasure.CMFlare");
                Smoke = Find("BDArmory.CounterMeasure.CMSmoke");
                Chaff = Find("BDArmory.CounterMeasure.CMChaff");
                Bubble = Find("BDArmory.CounterMeasure.CMBubble");
                Decoy = Find("BDArmory.CounterMeasure.CMDecoy");
                Shock = Find("BDArmory.Damage.EMPShock");
                Dropper = Find("BDArmory.CounterMeasure.CMDropper");
                Pool = Find("BDArmory.Utils.ObjectPool");
                Nuke = Find("BDArmory.FX.NukeFX");
                Emitter = Find("BDArmory.FX.FXEmitter");
                Bullet = Find("BDArmory.Bullets.PooledBullet");
                Explosion = Find("BDArmory.FX.ExplosionFx");
                // Kept local because it is used only to read FlareSmoke.
                Type settings = Find("BDArmory.Settings.BDArmorySettings");

                // Getter returns null when handed a null type, so the reads below need no per-type
                // guard even when a type lookup above failed.
                PoolList = Getter.Of<List<UnityEngine.GameObject>>(Pool, "pool");
                FirePool = Getter.Static<object>(HitFX, "FireFXPool");
                LeakPool = Getter.Static<object>(HitFX, "leakFXPool");
                FlamePool = Getter.Static<object>(HitFX, "flameFXPool");
                HitPool = Getter.Static<object>(HitFX, "bulletHitFXPool");
                PenPool = Getter.Static<object>(HitFX, "penetrationFXPool");
                RocketPools = Getter.Static<object>(Weapon, "rocketPool");
                FlarePool = Getter.Static<object>(Dropper, "flarePool");
                SmokePool = Getter.Static<object>(Dropper, "smokePool");
                ChaffPool = Getter.Static<object>(Dropper, "chaffPool");
                BubblePool = Getter.Static<object>(Dropper, "bubblePool");
                DecoyPool = Getter.Static<object>(Dropper, "decoyPool");
                FlareSmoke = Getter.Static<bool>(settings, "FlareSmoke");

                FireStart = Getter.Of<float>(FireFX, "startTime");
                FireScale = Getter.Of<float>(FireFX, "burnScale");
                FireDying = Getter.Of<float>(FireFX, "disableTime");
                LeakStart = Getter.Of<float>(LeakFX, "startTime");
                LeakLife = Getter.Of<float>(LeakFX, "lifeTime");
                LeakDying = Getter.Of<float>(LeakFX, "disableTime");
                LeakRate = Getter.Of<float>(LeakFX, "drainRate");
                HitStart = Getter.Of<float>(HitFX, "startTime");
                HitCaliber = Getter.Of<float>(HitFX, "caliber");
                RocketStart = Getter.Of<float>(Rocket, "startTime");
                RocketBurns = Getter.Of<float>(Rocket, "thrustTime");
                RocketCaliber = Getter.Of<float>(Rocket, "caliber");
                RocketGoing = Getter.Of<UnityEngine.Vector3>(Rocket, "currentVelocity");

                MissileState = Getter.Of<int>(Missile, "MissileState");
                MissileClass = Getter.Of<int>(Missile, "weaponClass");
                MissileThrottle = Getter.Of<float>(Missile, "Throttle");
                MissileBoost = Getter.Of<float>(Missile, "thrust");
                MissileCruise = Getter.Of<float>(Missile, "cruiseThrust");
                MissileNow = Getter.Of<float>(Missile, "currentThrust");

                MissileBoostNozzles = Getter.Of<string>(Missile, "boostExhaustTransformName");
                MissileHoming = Getter.Of<string>(Missile, "homingType");
                GunFired = Getter.Of<float>(Weapon, "timeFired");
                GunCaliber = Getter.Of<float>(Weapon, "caliber");
                GunRpm = Getter.Of<float>(Weapon, "roundsPerMinute");
                GunShellMass = Getter.Of<float>(Weapon, "bulletMass");
                GunShellSpeed = Getter.Of<float>(Weapon, "bulletVelocity");
                GunBarrels = Getter.Of<UnityEngine.Transform[]>(Weapon, "fireTransforms");
                FlareStart = Getter.Of<float>(Flare, "startTime");
                FlareLife = Getter.Of<float>(Flare, "lifeTime");
                FlareGoing = Getter.Of<UnityEngine.Vector3>(Flare, "velocity");
                SmokeGoing = Getter.Of<UnityEngine.Vector3>(Smoke, "velocity");
                ChaffGoing = Getter.Of<UnityEngine.Vector3>(Chaff, "velocity");

                NukePools = Getter.Static<object>(Nuke, "nukePool");
                EmitterPools = Getter.Static<object>(Emitter, "FXPools");
                NukeStart = Getter.Of<float>(Nuke, "StartTime");
                NukeDelay = Getter.Of<float>(Nuke, "detonationTimer");
                NukeYield = Getter.Of<float>(Nuke, "yield");
                NukeAt = Getter.Of<UnityEngine.Vector3>(Nuke, "Position");
                NukeGoing = Getter.Of<UnityEngine.Vector3>(Nuke, "Velocity");
                NukeDetonated = Getter.Of<bool>(Nuke, "hasDetonated");
                NukeLight = Getter.Of<UnityEngine.Light>(Nuke, "LightFx");
                // Index order is fixed: flash, shock, blast, plume, debris.
                NukePaths = new[]
                {
                    Getter.Of<string>(Nuke, "flashModelPath"),
                    Getter.Of<string>(Nuke, "shockModelPath"),
                    Getter.Of<string>(Nuke, "blastModelPath"),
                    Getter.Of<string>(Nuke, "plumeModelPath"),
                    Getter.Of<string>(Nuke, "debrisModelPath")
                };

                EmitterStart = Getter.Of<float>(Emitter, "StartTime");
                BulletPool = Getter.Static<object>(Weapon, "bulletPool");
                ExplosionPools = Getter.Static<object>(Explosion, "explosionFXPools");
                BulletAt = Getter.Of<UnityEngine.Vector3>(Bullet, "currentPosition");
                BulletGoing = Getter.Of<UnityEngine.Vector3>(Bullet, "currentVelocity");
                BulletMass = Getter.Of<float>(Bullet, "bulletMass");
                BulletCaliber = Getter.Of<float>(Bullet, "caliber");
                RocketAt = Getter.Of<UnityEngine.Vector3>(Rocket, "currentPosition");
                RocketMass = Getter.Of<float>(Rocket, "rocketMass");
                ExplosionAt = Getter.Of<UnityEngine.Vector3>(Explosion, "Position");
                ExplosionStart = Getter.Of<float>(Explosion, "StartTime");

                // Torpedo changes only when weaponClass is an enum field; otherwise it keeps its
                // earlier value, -1 on a first pass.
                FieldInfo wc = Getter.FieldOf(Missile, "weaponClass");
                if (wc != null && wc.FieldType.IsEnum)
                {
                    try
                    {
                        // Enum.Parse throws when the enum has no member of that name, and the
                        // catch then leaves Torpedo at -1.
                        Torpedo = Convert.ToInt32(Enum.Parse(wc.FieldType, "SLW"));
                    }
                    catch (Exception)
                    {
                        Torpedo = -1;
                    }
                }

                // HitFX is known to be non-null here; Nuke may still be null, hence the guard on
                // CreateExplosion.
                AttachFire = HitFX.GetMethod("AttachFire",
                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
                AttachLeak = HitFX.GetMethod("AttachLeak",
                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
                AttachFlames = HitFX.GetMethod("AttachFlames",
                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
                CreateBulletHit = HitFX.GetMethod("CreateBulletHit",
                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
                CreateNuke = Nuke != null
                    ? Nuke.GetMethod("CreateExplosion",
                        BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static)
                    : null;

                // Without a readable pool list no pooled effect can be walked, so this is fatal
                // even though the other fields were already filled; Here stays false.
                if (PoolList == null)
                {
                    Missing = "BD Armory is here, but not as this mod knows it (its ObjectPool has no pool): its own effects are left.";
                    return false;
                }

                // Each test names a feature whose required pieces are absent. Example: FireFX
                // found but FirePool null adds fires, and with nukes also missing the message ends
                // with fires, nukes.
                List<string> lost = new List<string>();
                if (FireFX == null || FirePool == null || FireStart == null) lost.Add("fires");
                if (LeakFX == null || LeakPool == null || LeakStart == null) lost.Add("leaks");
                if (Flames == null || FlamePool == null) lost.Add("flames");
                if (HitPool == null || HitStart == null) lost.Add("hits");
                if (Rocket == null || RocketPools == null || RocketStart == null || RocketBurns == null) lost.Add("rockets");
                if (Missile == null || MissileState == null || MissileThrottle == null) lost.Add("missiles");
                if (Weapon == null || GunFired == null) lost.Add("guns");
                if (Flare == null || FlarePool == null || FlareStart == null) lost.Add("flares");
                if (Smoke == null || SmokePool == null) lost.Add("smoke screens");
                if (Chaff == null || ChaffPool == null) lost.Add("chaff");
                if (Bubble == null || BubblePool == null) lost.Add("bubble screens");
                if (Decoy == null || DecoyPool == null) lost.Add("sonar decoys");
                if (Shock == null) lost.Add("an EMP's crackle");
                if (Nuke == null || NukePools == null || NukeDetonated == null || NukeYield == null ||
                    NukeAt == null) lost.Add("nukes");
                if (Bullet == null || BulletPool == null || BulletAt == null || BulletGoing == null ||
                    BulletMass == null) lost.Add("bullets' splashes");

                Missing = lost.Count == 0
                    ? ""
                    : "Not found in this BD Armory, and left as it draws them: " + string.Join(", ", lost.ToArray()) + ".";
                // Here is set only once the list is complete, and the log line carries the BD
                // Armory assembly version and any missing parts.
                Here = true;
                Armory.Log("BD Armory is here (" + HitFX.Assembly.GetName().Version + ")" +
                    (Missing.Length > 0 ? ". " + Missing : ""));
            }
            catch (Exception e)
            {
                // Any exception during the search leaves Here false and records the exception's
                // type name for the user; the message goes to the log only.
                Missing = "BD Armory could not be read (" + e.GetType().Name + "): its own effects are left.";
                Armory.Log(Missing + " " + e.Message);
                Here = false;
            }
            return Here;
        }
    }

    /// <summary>
    ///     Reads a field without hand-written code for each one.
    ///     </summary>
    internal static class Getter
    {
        /// <summary>
        /// DeclaredOnly is used because FieldOf and GetterOf walk the base types themselves; that
        /// reaches private members declared in base classes, which a lookup on the derived type
        /// would not return.
        /// </summary>
        private const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance |
                                         BindingFlags.Static | BindingFlags.DeclaredOnly;

        /// <summary>
        /// The nearest declaration wins, derived before base. Static and instance fields are both
        /// returned, so callers check IsStatic; null when no type in the chain declares the name.
        /// </summary>
        public static FieldInfo FieldOf(Type type, string name)
        {
            for (Type t = type; t != null; t = t.BaseType)
            {
                FieldInfo f = t.GetField(name, Any);
                if (f != null) return f;
            }
            return null;
        }

        /// <summary>
        /// Properties are found the same way; GetGetMethod(true) also returns a non-public getter
        /// and yields null for a property with no getter.
        /// </summary>
        private static MethodInfo GetterOf(Type type, string name)
        {
            for (Type t = type; t != null; t = t.BaseType)
            {
                PropertyInfo p = t.GetProperty(name, Any);
                if (p != null) return p.GetGetMethod(true);
            }
            return null;
        }

        /// <summary>
        /// Accepts any assignable type plus enum to int. Example: a float member read as float
        /// fits, as int it is refused, and an enum member read as int fits.
        /// </summary>
        private static bool Fits(Type from, Type to)
        {
            return to.IsAssignableFrom(from) || (from.IsEnum && to == typeof(int));
        }

        /// <summary>
        /// Used only by the reflection fallback; null becomes default(T), so zero, false or null,
        /// and Convert.ChangeType converts a boxed enum or number to T.
        /// </summary>
        private static T As<T>(object value)
        {
            if (value is T) return (T)value;
            if (value == null) return default(T);
            return (T)Convert.ChangeType(value, typeof(T));
        }

        /// <summary>
        /// A field wins over a property of the same name. Returns null when the type is null, the
        /// member is missing or static, or its type does not fit T; otherwise a delegate that reads
        /// the member from the object passed in.
        /// </summary>
        public static Func<object, T> Of<T>(Type type, string name)
        {
            if (type == null) return null;
            FieldInfo field = FieldOf(type, name);
            MethodInfo get = field == null ? GetterOf(type, name) : null;
            // The getter is looked up only when no field exists, so a static field reaches this
            // test with get null and the method returns null.
            if (field == null || field.IsStatic)
                if (get == null || get.IsStatic) return null;
            Type returns = field != null ? field.FieldType : get.ReturnType;
            if (!Fits(returns, typeof(T))) return null; // refused, rather than reading just anything
            try
            {
                // The dynamic method is owned by the target type with visibility checks skipped,
                // so its IL can read private fields and call non-public getters; the name is what
                // shows up in stack traces.
                DynamicMethod m = new DynamicMethod("VolumetricArmory_" + type.Name + "_" + name, typeof(T),
                    new[] { typeof(object) }, type, true);
                ILGenerator il = m.GetILGenerator();
                il.Emit(OpCodes.Ldarg_0);
                // The object argument is cast to the target type, so a wrong object throws
                // InvalidCastException when the delegate is called, not when it is built.
                il.Emit(OpCodes.Castclass, type);
                if (field != null)
                    il.Emit(OpCodes.Ldfld, field);
                else
                    il.Emit(OpCodes.Callvirt, get);
                // Boxing is needed only when T is a reference type such as object and the member
                // holds a value type.
                if (returns.IsValueType && !typeof(T).IsValueType)
                    il.Emit(OpCodes.Box, returns);
                il.Emit(OpCodes.Ret);
                return (Func<object, T>)m.CreateDelegate(typeof(Func<object, T>));
            }
            catch (Exception)
            {
                // If building the IL fails, each call reads through reflection instead; it is
                // slower, but As converts the value to T the same way.
                if (field != null) return o => As<T>(field.GetValue(o));
                return o => As<T>(get.Invoke(o, null));
            }
        }

        /// <summary>
        /// Static counterpart of Of: the delegate takes no argument, and the field or getter must
        /// itself be static.
        /// </summary>
        public static Func<T> Static<T>(Type type, string name)
        {
            if (type == null) return null;
            FieldInfo field = FieldOf(type, name);
            MethodInfo get = field == null ? GetterOf(type, name) : null;
            // An instance field here means get was never looked up, so the method returns null.
            if (field == null || !field.IsStatic)
                if (get == null || !get.IsStatic) return null;
            Type returns = field != null ? field.FieldType : get.ReturnType;
            if (!Fits(returns, typeof(T))) return null;
            try
            {
                // No parameters: a static field load or getter call needs no receiver.
                DynamicMethod m = new DynamicMethod("VolumetricArmory_" + type.Name + "_" + name, typeof(T),
                    Type.EmptyTypes, type, true);
                ILGenerator il = m.GetILGenerator();
                if (field != null)
                    il.Emit(OpCodes.Ldsfld, field);
                else
                    il.Emit(OpCodes.Call, get);
                // Same boxing rule as Of: only for a value-type member read as a reference type.
                if (returns.IsValueType && !typeof(T).IsValueType) il.Emit(OpCodes.Box, returns);
                il.Emit(OpCodes.Ret);
                return (Func<T>)m.CreateDelegate(typeof(Func<T>));
            }
            catch (Exception)
            {
                // Reflection fallback for static members; the null target is what GetValue and
                // Invoke take for a static member.
                if (field != null) return () => As<T>(field.GetValue(null));
                return () => As<T>(get.Invoke(null, null));
            }
        }
    }
}
