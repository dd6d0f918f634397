using System;
using System.Collections.Generic;
using UnityEngine;

namespace VolumetricExplosions {
// Lets other mods use the addon's smoke: `Nuke` lays a nuclear explosion, `Burning` hands in a
// burning source, `Took` tells a source's owner whether its smoke or flame was taken last frame,
// and `Asked` is raised when the sources are asked for
public static class Sources {
	public static Func<Vector3d, double, Breeze> Wind;
	
	public static Func<Vector3d, double, float> Damp;

	public struct Breeze { public Vector3d wind; public float gusts; }
	
	public static event Action Asked;

	static bool complained;

	public static int Level => 7;

	public static bool Ready => Air.Instance != null && Assets.Volume != null && Settings.Volume;

	public static bool Nuke(Vector3d world, float kilotons, Vector3d velocity)
		=> Air.Instance != null && Assets.Volume != null && Settings.Volume && Air.Instance.LayNuke(world, kilotons, velocity);

	public static bool Burning(in Exhaust exhaust)
		=> Air.Instance != null && Air.Instance.Take(in exhaust);

	public static int Took(int id) {
		if (id == 0) return 0;
		Turn();
		// The bits from last frame: 1 smoke, 2 flame, 0 when nothing was taken or the id is 0.
		return tookBefore.TryGetValue(id, out var was) ? was : 0;
	}

	internal static void Taken(int id, bool smoke, bool flame) {
		if (id == 0) return;
		Turn();
		int bits = (smoke ? 1 : 0) | (flame ? 2 : 0);
		// Bits add up within a frame: smoke then flame for one id gives 3.
		tookNow[id] = tookNow.TryGetValue(id, out var had) ? had | bits : bits;
	}

	// Hands the answers over when this frame isn't last frame's, so that a source's owner doesn't
	// have to know whether it runs before or after the smoke in a frame
	static void Turn() {
		int frame = Time.frameCount;
		if (frame == tookFrame) return;
		(tookBefore, tookNow) = (tookNow, tookBefore); tookNow.Clear();
		// A skipped frame makes last frame's answers stale: with `tookFrame` 10 and frame 12,
		// nothing is reported as taken.
		if (frame - tookFrame != 1) tookBefore.Clear();
		tookFrame = frame;
	}

	internal static void Ask() {
		if (Asked == null) return;
		// Each handler runs on its own, so one that throws doesn't stop the rest; only the first
		// failure is logged.
		foreach (var a in Asked.GetInvocationList()) {
			try { ((Action) a)(); }
			catch (Exception e) { if (!complained) Debug.LogError("[VolumetricExplosions] a source of smoke failed: " + e); complained = true; }
		}
	}

	// What was taken last frame and this one, by the source's id: 1 for its smoke, 2 for its flame
	static Dictionary<int, int> tookBefore = new Dictionary<int, int>(), tookNow = new Dictionary<int, int>();
	static int tookFrame = -1;
}
}
