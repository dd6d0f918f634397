using System;
using System.Reflection;
using UnityEngine;

namespace VolumetricExplosions {
internal static class Riders {
	static bool looked;
	static Func<bool> now;
	static Func<Vessel, Vector3, Vector3> carryWith;
	static Func<Vessel, Quaternion, Quaternion> turnWith;
	static Func<Vessel, Vector3> aheadOf;

	static void Look() {
		// Set first so the lookup runs only once, even when it fails.
		looked = true;
		try {
			// Looks in this assembly first, then in any loaded assembly named Keystone.
			var t = typeof(Riders).Assembly.GetType("Keystone.Motion", false);
			if (t == null)
				foreach (var a in AppDomain.CurrentDomain.GetAssemblies())
					if (a.GetName().Name == "Keystone") {
						t = a.GetType("Keystone.Motion", false);
						if (t != null) break;
					}
			if (t == null) return;
			var carry = t.GetMethod("CarryWith", BindingFlags.Public | BindingFlags.Static);
			var turn = t.GetMethod("TurnWith", BindingFlags.Public | BindingFlags.Static);
			var along = t.GetMethod("AheadOf", BindingFlags.Public | BindingFlags.Static);
			if (carry == null || turn == null || along == null) return;
			carryWith = (Func<Vessel, Vector3, Vector3>)Delegate.CreateDelegate(typeof(Func<Vessel, Vector3, Vector3>), carry);
			turnWith = (Func<Vessel, Quaternion, Quaternion>)Delegate.CreateDelegate(typeof(Func<Vessel, Quaternion, Quaternion>), turn);
			aheadOf = (Func<Vessel, Vector3>)Delegate.CreateDelegate(typeof(Func<Vessel, Vector3>), along);
			// Assigned last, so it is the ready flag: any earlier return or exception leaves it
			// null and Carry and Along do nothing.
			now = (Func<bool>)Delegate.CreateDelegate(typeof(Func<bool>), t.GetProperty("Now", BindingFlags.Public | BindingFlags.Static).GetGetMethod());
		} catch (Exception) { now = null; }
	}

	public static void Carry(Transform t, Vessel v) {
		if (!looked) Look();
		// A non-null now means all three delegates were bound.
		if (now == null || t == null || v == null || !now()) return;
		t.position = carryWith(v, t.position);
		t.rotation = turnWith(v, t.rotation);
	}

	public static void Along(Transform t) {
		if (!looked) Look();
		if (now == null || t == null || !now()) return;
		t.position += aheadOf(FlightGlobals.ActiveVessel);
	}
}
}
