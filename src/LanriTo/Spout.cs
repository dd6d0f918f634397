/*
 * Holds one water or ground spray: its place, per-direction reach, height, greyness and speed, and
 * its age. Age starts at -1, and Rains holds until 60 past Lasts, which is 2.2 times Top.
 */
using UnityEngine;

namespace LanriTo {
public sealed class Spout {
	public CelestialBody Body;
	public double Lat, Lon, Alt;
	public float Reach;
	public bool Under;
	public Vector3[] Ways;
	public float[] Long, High, Grey, Speed;
	public float Water, Soot, Top;
	public float Waited, Age = -1f;
	public Window Owner;
	public float Tnt, Depth;
	public SprayParts Parts;
	public Vector3d World {get {return Body.GetWorldSurfacePosition(Lat, Lon, Alt);}}
	public float Lasts {get {return 2.2f*Top;}}
	public bool Rains {get {return Age < Lasts + 60f;}}
	/// <summary>
	/// Builds a local frame at the spout, with up pointing away from the body's centre. Near the
	/// body's axis, where up crossed with that axis nearly vanishes, world forward is crossed
	/// instead.
	/// </summary>
	public void Axes(out Vector3d e, out Vector3d up, out Vector3d n) {
		var p = World;
		up = (p - Body.position).normalized;
		e = Vector3d.Cross(up, (Vector3d)Body.transform.up);
		e = e.sqrMagnitude < 1e-8 ? Vector3d.Cross(up, Vector3d.forward).normalized : e.normalized;
		n = Vector3d.Cross(e, up);
	}
}
}
