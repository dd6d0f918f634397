/*
 * Finds a static type named Keystone.Motion by reflection and binds its CarryWith, TurnWith and
 * AheadOf methods and its Now getter to delegates. Carry and Along then use these to move and turn
 * a transform with a vessel, or to shift it by the active vessel's offset. Look runs lazily on the
 * first call, and if any lookup fails both calls return without changing anything.
 */
using System;
using System.Reflection;
using UnityEngine;
namespace VolumetricExplosions
{
    internal static class Riders
    {
        /// <summary>
        /// Set before the search, so a failed search is never retried.
        /// </summary>
        private static bool looked;
        private static Func<bool> now;
        private static Func<Vessel, Vector3, Vector3> carryWith;
        private static Func<Vessel, Quaternion, Quaternion> turnWith;
        private static Func<Vessel, Vector3> aheadOf;
        private static void Look()
        {
            looked = true;
            try
            {
                // Checks this assembly first, then any loaded assembly named Keystone.
                Type m = typeof(Riders).Assembly.GetType("Keystone.Motion", false);
                if (m == null)
                    foreach (var a in AppDomain.CurrentDomain.GetAssemblies())
                        if (a.GetName().Name == "Keystone") { m = a.GetType("Keystone.Motion", false); if (m != null) break; }
                if (m == null) return;
                MethodInfo cw = m.GetMethod("CarryWith", BindingFlags.Public | BindingFlags.Static);
                MethodInfo tw = m.GetMethod("TurnWith", BindingFlags.Public | BindingFlags.Static);
                MethodInfo ao = m.GetMethod("AheadOf", BindingFlags.Public | BindingFlags.Static);
                // Now is bound last, so now stays null unless all three methods bind, and callers
                // test only now.
                if (cw == null || tw == null || ao == null) return;
                carryWith = (Func<Vessel, Vector3, Vector3>)Delegate.CreateDelegate(typeof(Func<Vessel, Vector3, Vector3>), cw);
                turnWith = (Func<Vessel, Quaternion, Quaternion>)Delegate.CreateDelegate(typeof(Func<Vessel, Quaternion, Quaternion>), tw);
                aheadOf = (Func<Vessel, Vector3>)Delegate.CreateDelegate(typeof(Func<Vessel, Vector3>), ao);
                // A missing Now property makes this throw, and the catch leaves now null.
                now = (Func<bool>)Delegate.CreateDelegate(typeof(Func<bool>), m.GetProperty(
                    "Now", BindingFlags.Public | BindingFlags.Static).GetGetMethod());
            }
            catch (Exception) { now = null; }
        }
        public static void Carry(Transform t, Vessel v)
        {
            if (!looked) Look();
            // Also does nothing while now() returns false.
            if (now == null || t == null || v == null || !now()) return;
            t.position = carryWith(v, t.position);
            t.rotation = turnWith(v, t.rotation);
        }
        public static void Along(Transform t)
        {
            if (!looked) Look();
            if (now == null || t == null || !now()) return;
            // Offsets by the active vessel rather than by a passed one.
            t.position += aheadOf(FlightGlobals.ActiveVessel);
        }
    }
}
