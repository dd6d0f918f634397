/*
 * Records one ground pressure wave: its place on a body, its reach, dust, speed and height, and
 * how long it lasts. Lasting holds only once Lasts exceeds twice the 0.25 default.
 */
using UnityEngine;

namespace LanriTo {
// the pressure a detonation sends along the ground
public sealed class Thump {
	public CelestialBody Body;
	public double Lat, Lon, Alt;
	public float Reach, Dust, Speed, Air, Foot, Tall;
	public float Age;
	public Window Owner;
	public float Lasts = Time;
	public const float Time = 0.25f;
	public float NextScan = 0.3f;
	public bool Lasting {get {return Lasts > 0.5f;}}
	public Vector3d World {get {return Body.GetWorldSurfacePosition(Lat, Lon, Alt);}}
}
}
