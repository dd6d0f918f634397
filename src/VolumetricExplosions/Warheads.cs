/*
 * Finds BD Armory's explosion type through reflection, reads its static dictionary of pools, and
 * on each Scan watches the active pooled objects for a changed start time. A burst that has just
 * begun is either left to BD Armory, or hidden and turned into a Death that is recorded and queued
 * in waiting; Lay later passes the queued bursts to Air and empties the queue. All state is static
 * and shared: the reflected members, the cached pools, a record per seen object, the per-second
 * and per-frame caps, and the flight's counters. Forget shows whatever is still hidden, then
 * clears everything and logs the counters.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace VolumetricExplosions
{
    // BD Armory's explosions, when it is here: taken from its pools, hidden and laid as ours.
    public static class Warheads
    {
        /// <summary>
        /// Rebuilt by Pools only when the dictionary changes; each entry keeps the pool object and
        /// its live list of pooled GameObjects.
        /// </summary>
        static readonly List<Pool> known = new List<Pool>();
        // What "known" was read from: the dictionary itself and how many keys it had.
        static int knownCount = -1;
        // Keys whose pools were gone when the dictionary was last read.
        static readonly List<object> knownGone = new List<object>();

        // One per explosion object, by its instance id: its component, when it last began, and whether it is hidden.
        static readonly Dictionary<int, Seen> seen = new Dictionary<int, Seen>();
        // The last second's worth of laid bursts.
        static readonly Queue<float> lately = new Queue<float>();

        /// <summary>
        /// Bursts under this power count as small shells unless the weapon is named "Fuel": a power
        /// of 0.8 is a shell and is only taken when Air has a patch for it.
        /// </summary>
        internal const float SmallBelow = 1.5f;
        /// <summary>
        /// Counted by thisFrame, which Scan resets whenever the frame number changes.
        /// </summary>
        const int MostAFrame = 6;

        private sealed class Pool
        {
            public object of;
            public List<GameObject> list;
            /// <summary>
            /// Set when the pool's key is a string containing "EMP" (ordinal, so case-sensitive);
            /// Scan skips these pools entirely.
            /// </summary>
            public bool emp;
        }

        private sealed class Seen
        {
            public Component fx;
            /// <summary>
            /// NaN equals nothing, so the first read of any active object counts as a change and
            /// calls Begun, even if that burst began earlier.
            /// </summary>
            public float start = float.NaN;
            public bool hidden;
            public Renderer[] drawn;
            public Light[] lights;
        }

        const string typeName = "BDArmory.FX.ExplosionFx";
        const string poolsName = "explosionFXPools";
        const string pooledName = "pool";
        const string startName = "StartTime";

        /// <summary>
        /// Looks for the type in every loaded assembly on each call, with no caching and no check
        /// of its members, unlike Look; any exception gives false.
        /// </summary>
        internal static bool Installed
        {
            get
            {
                try
                {
                    foreach (AssemblyLoader.LoadedAssembly loaded in AssemblyLoader.loadedAssemblies)
                        if (loaded.assembly != null && loaded.assembly.GetType(typeName, false) != null)
                            return true;
                }
                catch (Exception) { }
                return false;
            }
        }

        static Type fxType;
        static FieldInfo pools;
        static FieldInfo pooled;
        static Func<object, float> began;     // StartTime
        static Func<object, float> power;     // Power
        static Func<object, float> caliber;   // Caliber
        static Func<object, Vector3> velocity;
        static Func<object, string> source;   // ExplosionSource
        static Func<object, string> weapon;   // SourceWeaponName
        static Func<object, bool> picture;    // isFX
        /// <summary>
        /// Only the first failure in Scan is logged; Forget does not reset this.
        /// </summary>
        static bool complained;
        /// <summary>
        /// Look searches once; a failed search is never retried.
        /// </summary>
        static bool looked;

        static bool Look()
        {
            // fxType is set only after every required member was found, so it alone carries the
            // cached answer.
            if (looked) return fxType != null;
            looked = true;
            try
            {
                foreach (AssemblyLoader.LoadedAssembly loaded in AssemblyLoader.loadedAssemblies)
                {
                    Type type = loaded.assembly != null ? loaded.assembly.GetType(typeName, false) : null;
                    if (type == null) continue;
                    // The pools must be a public static field of a generic type whose second type
                    // argument, the dictionary's value type, has a public instance field named
                    // "pool".
                    pools = type.GetField(poolsName, BindingFlags.Public | BindingFlags.Static);
                    Type[] arguments = pools != null && pools.FieldType.IsGenericType ? pools.FieldType.GetGenericArguments() : null;
                    pooled = arguments != null && arguments.Length == 2 ? arguments[1].GetField(pooledName, BindingFlags.Public | BindingFlags.Instance) : null;
                    began = Reader<float>(type, startName);
                    power = Reader<float>(type, "Power");
                    caliber = Reader<float>(type, "Caliber");
                    source = Reader<string>(type, "ExplosionSource");
                    velocity = Reader<Vector3>(type, "Velocity");
                    weapon = Reader<string>(type, "SourceWeaponName");
                    picture = Reader<bool>(type, "isFX");

                    // Velocity, caliber, source, weapon and isFX are optional; each use of them
                    // checks for null first.
                    if (pools == null || pooled == null || began == null || power == null)
                    {
                        Addon.Log("BD Armory is here, but not as this version knows it: its explosions are left as they are");
                        return false;
                    }
                    fxType = type;
                    Addon.Log("BD Armory is here (" + loaded.assembly.GetName().Version + "): its explosions are laid as ours" + (Settings.BDArmory ? "" : " when bdarmory is true in settings.cfg"));
                    return true;
                }
            }
            catch (Exception e) { Addon.Log("could not look for BD Armory: " + e.Message); }
            return false;
        }

        // A reader for a property, bound once to a delegate where the types allow, and read through reflection otherwise.
        static Func<object, R> Reader<R>(Type type, string name)
        {
            // Only a public instance property with a public getter is read; otherwise the reader
            // is null.
            PropertyInfo property = type.GetProperty(name, BindingFlags.Public | BindingFlags.Instance);
            MethodInfo get = property != null ? property.GetGetMethod() : null;
            if (get == null) return null;
            try
            {
                // An exact type match gets an open-instance delegate from Bound, so each read is a
                // direct call rather than a reflective one.
                if (property.PropertyType == typeof(R))
                    return (Func<object, R>)typeof(Warheads).GetMethod("Bound", BindingFlags.NonPublic | BindingFlags.Static)
                        .MakeGenericMethod(type, typeof(R)).Invoke(null, new object[] { get });
                // An enum read as a string gets its enum name through Named.
                if (typeof(R) == typeof(string) && property.PropertyType.IsEnum)
                    return (Func<object, R>)typeof(Warheads).GetMethod("Named", BindingFlags.NonPublic | BindingFlags.Static)
                        .MakeGenericMethod(type, property.PropertyType).Invoke(null, new object[] { get });
            }
            catch (Exception e) { Addon.Log("could not read BD Armory's " + name + " directly (" + e.Message + "): read the slow way"); }
            // The slow path: any failure, including a value that cannot be converted, gives
            // default(R), so 0, null or false.
            return of =>
            {
                try
                {
                    object value = property.GetValue(of, null);
                    if (value is R) return (R)value;
                    if (typeof(R) == typeof(string)) return (R)(object)(value != null ? value.ToString() : null);
                    return (R)Convert.ChangeType(value, typeof(R));
                }
                catch (Exception) { return default(R); }
            };
        }

        private static Func<object, R> Bound<T, R>(MethodInfo get)
        {
            // The getter becomes a delegate whose first parameter is the instance, so the object
            // must be cast to the declaring type T.
            Func<T, R> read = (Func<T, R>)Delegate.CreateDelegate(typeof(Func<T, R>), get);
            return of => read((T)of);
        }

        private static Func<object, string> Named<T, E>(MethodInfo get)
        {
            Func<T, E> read = (Func<T, E>)Delegate.CreateDelegate(typeof(Func<T, E>), get);
            return of => read((T)of).ToString();
        }

        // Reads the pools again only when the dictionary, its count, or the life of a pool has changed.
        static bool Pools()
        {
            // The field is static, so it is read with no instance.
            IDictionary read = pools.GetValue(null) as IDictionary;
            // A missing or empty dictionary clears the cache so the next non-empty read rebuilds
            // it, and tells Scan there is nothing to look at.
            if (read == null || read.Count == 0) { known.Clear(); knownGone.Clear(); knownCount = -1; return false; }
            bool changed = read != knownFrom || read.Count != knownCount;
            if (!changed)
            {
                foreach (Pool p in known)
                {
                    UnityEngine.Object pool = p.of as UnityEngine.Object;
                    // Unity's check for a destroyed object: the reference is still held, but the
                    // engine object has gone.
                    if (!ReferenceEquals(pool, null) && pool == null) { changed = true; break; }
                }
            }
            if (!changed)
            {
                for (int i = 0; i < knownGone.Count; i++)
                {
                    object now = read[knownGone[i]];
                    UnityEngine.Object alive = now as UnityEngine.Object;
                    // A key that was gone but now holds a value that is either not a Unity object
                    // or a live one forces a rebuild.
                    if (now != null && (ReferenceEquals(alive, null) || alive != null)) { changed = true; break; }
                }
            }
            if (!changed) return true;
            known.Clear();
            knownGone.Clear();
            foreach (DictionaryEntry entry in read)
            {
                UnityEngine.Object value = entry.Value as UnityEngine.Object;
                // Null or destroyed values are kept as gone keys, so that their return can be
                // noticed without a full rebuild.
                if (entry.Value == null || (!ReferenceEquals(value, null) && value == null))
                {
                    knownGone.Add(entry.Key);
                    continue;
                }
                // A pool whose field is not a List of GameObject is left out of both lists.
                List<GameObject> list = pooled.GetValue(entry.Value) as List<GameObject>;
                if (list != null) { string name = entry.Key as string; known.Add(new Pool { of = entry.Value, list = list, emp = name != null && name.IndexOf("EMP", StringComparison.Ordinal) >= 0 }); }
            }
            // The source and count are stored only after a rebuild, and are compared with the next
            // read.
            knownFrom = read;
            knownCount = read.Count;
            return true;
        }

        // What the pools were read from.
        static IDictionary knownFrom;

        internal static bool Waiting
        {
            get { return waiting.Count > 0; }
        }

        internal static void Lay(Air air)
        {
            // Deaths with their taken flag set are dropped without being laid; the list is emptied
            // either way.
            foreach (Death death in waiting)
                if (!death.taken) air.Lay(death.world);
            waiting.Clear();
        }

        internal static void Forget()
        {
            // Shown before seen is cleared, because seen holds the only lists of renderers and
            // lights that were turned off.
            ShowAll();
            seen.Clear();
            lately.Clear();
            waiting.Clear();
            known.Clear();
            knownGone.Clear();
            knownFrom = null;
            knownCount = -1;
            // The counters are logged only if any burst was seen this flight, then zeroed.
            if (caught + leftAlone + theirs > 0)
                Addon.Log("BD Armory's explosions this flight: " + caught + " laid as ours (" + small + " of them small shells'), "
                    + leftAlone + " left as BD Armory's own, and " + theirs + " pictures only, always its own");
            caught = leftAlone = small = theirs = 0;
        }

        /// <summary>
        /// Starts at -1, so the first Scan always resets the per-frame counts.
        /// </summary>
        static int frameNow = -1;
        /// <summary>
        /// Lets Scan skip ShowAll when catching is off and nothing was ever hidden; only ShowAll
        /// clears it.
        /// </summary>
        static bool anyHidden;
        static int thisFrame;
        // The bursts to lay once the frame's work has been done.
        static readonly List<Death> waiting = new List<Death>();
        // New patches claimed by small shells this frame.
        static int newPatches;
        /// <summary>
        /// caught counts bursts taken, small those of them that were shells, leftAlone bursts given
        /// back, and theirs isFX pictures.
        /// </summary>
        static int caught, leftAlone, small, theirs;

        // Looks through BD Armory's pools for explosions that have just begun.
        internal static void Scan(Air air)
        {
            if (!Settings.CatchBDArmory)
            {
                if (anyHidden) ShowAll();
                return;
            }
            if (!Look()) return;
            if (frameNow != Time.frameCount)
            {
                frameNow = Time.frameCount;
                thisFrame = 0;
                newPatches = 0;
            }
            // Drops entries older than a second: with entries at 10.2 and 10.9 and now 11.5, the
            // 10.2 one goes (1.3 > 1) and 10.9 stays.
            float now = Time.time;
            while (lately.Count > 0 && now - lately.Peek() > 1.0f) lately.Dequeue();
            try
            {
                if (!Pools()) return;
                for (int p = 0; p < known.Count; p++)
                {
                    Pool pool = known[p];
                    if (pool.emp) continue;
                    List<GameObject> list = pool.list;
                    for (int i = 0; i < list.Count; i++)
                    {
                        GameObject go = list[i];
                        // Inactive objects sit idle in their pool and are skipped; entries in seen
                        // are only removed by Forget.
                        if (go == null || !go.activeInHierarchy) continue;
                        int id = go.GetInstanceID();
                        Seen s;
                        // The component is looked up once per instance id; an object without one
                        // is remembered as null and skipped from then on.
                        if (!seen.TryGetValue(id, out s)) seen[id] = s = new Seen { fx = go.GetComponent(fxType) };
                        if (s.fx == null) continue;
                        float start = began(s.fx);
                        // The pool reuses objects, so a new start time on the same object means a
                        // new explosion.
                        if (start != s.start)
                        {
                            s.start = start;
                            Begun(air, go, s, now);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // The first exception is logged with its stack trace; the rest of this scan is
                // abandoned.
                if (!complained) UnityEngine.Debug.LogError("[VolumetricExplosions] could not look at BD Armory's explosions: " + e);
                complained = true;
            }
        }

        // Decides for a burst that has just begun whether it is laid as ours, and records it if so.
        static void Begun(Air air, GameObject go, Seen s, float now)
        {
            // isFX bursts are always shown and left to BD Armory.
            if (picture != null && picture(s.fx))
            {
                Hide(go, s, false);
                theirs++;
                return;
            }
            float tnt = power(s.fx);
            Vector3d world = go.transform.position;
            string named = weapon != null ? weapon(s.fx) : null;
            bool fuel = named == "Fuel";
            bool shell = tnt < SmallBelow && !fuel;
            // Zero or negative power is never taken, and then Taking is not called, so the caps
            // are left untouched.
            bool take = tnt > 0.0f && Taking(air, world, shell);
            // Hidden when taken, shown when not, which undoes a hide left from the object's
            // previous use.
            Hide(go, s, take);
            if (!take)
            {
                leftAlone++;
                return;
            }
            caught++;
            if (shell) small++;
            // Counted here for the per-second and per-frame caps checked in Taking.
            lately.Enqueue(now);
            thisFrame++;
            Vector3d moving = velocity != null ? (Vector3d)velocity(s.fx) : Vector3d.zero;
            CelestialBody body = FlightGlobals.currentMainBody;
            // Unless the body is in inverseRotation, its getRFrmVel at the burst is subtracted.
            if (body != null && !body.inverseRotation) moving -= body.getRFrmVel(world);
            // 3600 is 60 squared: 100 m/s becomes 60 m/s in the same direction.
            if (moving.sqrMagnitude > 3600.0) moving = moving.normalized * 60.0;
            string from = source != null ? source(s.fx) : null;
            Death death = new Death { frame = Time.frameCount, world = world, velocity = moving, name = "BD Armory " + (from ?? "explosion"), dry = 0.002f, size = 0.3f };
            if (fuel)
            {
                // A fuel burst gets 4.5 and 5.5 times its power as fuel and oxidizer (a power of 2
                // gives 9 and 11) unless Records.Near finds one within 3.0; in that case it
                // carries none but is still laid.
                if (!Records.Near(world, 3.0))
                {
                    death.fuel = 4.5 * tnt;
                    death.oxidizer = 5.5 * tnt;
                }
            }
            else death.explosive = tnt;
            Records.Set(death);
            waiting.Add(death);
            if (Settings.Log)
                Addon.Log("BD Armory's " + (from ?? "explosion") + (named != null ? " (" + named + ")" : "") + ", "
                    + tnt.ToString(tnt < 1.0f ? "F3" : "F1") + " kg of TNT"
                    + (caliber != null ? ", " + caliber(s.fx).ToString("F0") + " mm" : "") + ": laid as ours");
        }

        // Whether the caps leave room for another burst, and for a small shell whether there is a patch for it.
        static bool Taking(Air air, Vector3d world, bool shell)
        {
            // The per-second cap comes from the settings, and the per-frame cap is MostAFrame.
            if (lately.Count >= Settings.BDArmoryMost || thisFrame >= MostAFrame) return false;
            if (!shell) return true;
            if (air.HasPatchFor(world)) return true;
            // newPatches counts the patches already promised this frame, which Spare does not yet
            // show: with Spare 4, a first shell is taken (4 - 1 = 3 > 2), and with two promised
            // the next is refused (4 - 2 = 2).
            if (air.Spare() - newPatches > 2) { newPatches++; return true; }
            return false;
        }

        // Hides or shows an explosion's renderers and lights without deactivating it, so the game's pool goes on recycling it.
        static void Hide(GameObject go, Seen s, bool hide)
        {
            // Nothing is done when the object is already in the wanted state.
            if (hide == s.hidden) return;
            if (s.drawn == null)
            {
                // Every renderer and light under it, once, for as long as the object lives.
                s.drawn = go.GetComponentsInChildren<Renderer>(true);
                s.lights = go.GetComponentsInChildren<Light>(true);
            }
            // Children destroyed since they were gathered are skipped.
            foreach (Renderer r in s.drawn) if (r != null) r.enabled = !hide;
            foreach (Light l in s.lights) if (l != null) l.enabled = !hide;
            s.hidden = hide;
            if (hide) anyHidden = true;
        }

        // Everything hidden shown once more, for when the mod is turned off while bursts are around.
        internal static void ShowAll()
        {
            // Only records that gathered renderers are touched; their lights were gathered at the
            // same time, so they are not null.
            foreach (Seen s in seen.Values)
                if (s.hidden && s.drawn != null)
                {
                    foreach (Renderer r in s.drawn) if (r != null) r.enabled = true;
                    foreach (Light l in s.lights) if (l != null) l.enabled = true;
                    s.hidden = false;
                }
            anyHidden = false;
        }

        // The setting's answer for the game's own controller to show.
        public static string Said(string unused)
        {
            // Calling this can trigger the one-time search for BD Armory.
            if (!Look()) return "BD Armory is not here";
            return caught + " of BD Armory's explosions laid as ours this flight (" + small + " small shells'), "
                + leftAlone + " left as its own, " + theirs + " pictures only (isFX) left as its own; "
                + lately.Count + " in the last second, of at most " + Settings.BDArmoryMost + (Settings.BDArmory ? "" : "; switched off");
        }

        // Switches the catching on or off; off shows again whatever was hidden.
        public static string Catch(string value)
        {
            // Any value other than exactly "off" switches catching on.
            Settings.BDArmory = value != "off";
            if (!Settings.BDArmory) ShowAll();
            if (!Settings.BDArmory) return "BD Armory's own explosions";
            return "BD Armory's explosions laid as ours";
        }
    }
}
