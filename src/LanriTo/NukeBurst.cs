/*
 * Holds one detonation's place on a body, the ground point under it, its yield in kilotons and the
 * sizes worked out from these. Work turns air pressure and temperatures into the heat a unit
 * volume holds, then sizes the ball, the shell and the time to grow to them.
 */
using UnityEngine;
using System.Collections.Generic;

namespace LanriTo {
public sealed class NukeBurst {
	public CelestialBody Body;
	public double Lat, Lon, Alt;
	public double GLat, GLon, GAlt;
	public float Kt, Rmax, Tlum, Height, Couple, Dirt;
	public bool GroundKnown, Water;
	public float Heat, BallVolume, ShellVolume, Rs, BurstTime;
	public float Age;
	public bool Made;
	public Window Owner;
	public Window StemIn;
	public readonly List<Window> Chain = new List<Window>();
	public string Note = "";
	public float BrownShare = 1f;
	/// <summary>
	/// Peak ball radius grows with Couple, clamped to 0..1: Couple 0.5 gives Rmax*1.13, and 1 or
	/// more gives Rmax*1.26.
	/// </summary>
	public float Rf {get {return Rmax*(1f + 0.26f*Mathf.Clamp01(Couple));}}
	public Vector3d World {get {return Body.GetWorldSurfacePosition(Lat, Lon, Alt);}}
	public Vector3d GroundWorld {get {return GroundKnown ? Body.GetWorldSurfacePosition(GLat, GLon, GAlt) : World;}}
	public float Half;
	public bool Seen;
	public float SeenBy;
	public float TopModel, SkirtReach;
	public Vector3 Cloud;

	// the ball at its peak radius Rf and the heated shell around it: what the
	// ball does not hold of the yield's heat heats the shell, and Rs is the
	// radius that holds both volumes
	public void Work(float p, float airT, float gamma, float heatShare, float ballT, float shellT, float out1) {
		// This is gamma/(gamma-1)*p, the heat content of a unit volume of air; the floor on
		// gamma-1 keeps the divisor off zero.
		float e = gamma/Mathf.Max(gamma - 1f, 0.05f)*p;
		Heat = heatShare*Kt*4.184e12f;
		float hi = e*ballT/(airT + ballT);
		float ho = e*shellT/(airT + shellT);
		BallVolume = 4.1887903f*Rf*Rf*Rf;
		ShellVolume = Mathf.Max(Heat - BallVolume*hi, 0f)/Mathf.Max(ho, 1f);
		Rs = Mathf.Pow(3f*(BallVolume + ShellVolume)/(4f*Mathf.PI), 1f/3f);
		// Example: Rs 500 m at out1 100 gives 5 s; out1 below 10 counts as 10.
		BurstTime = Mathf.Max(0.3f, Rs/Mathf.Max(out1, 10f));
	}
}
}
