/*
 * Keeps up to thirty chaff clouds in the air of the current body. Each cloud is a fixed set of
 * fibre particles plus a few haze puffs, drawn through particle systems that Feed.Drawn builds.
 * Burst claims a pooled cloud, seeds the random shape and spin of each fibre, and places the cloud
 * once. Step(now) must then run every frame to move and shade each live cloud and to return
 * expired ones to the spare pool. Each cloud's anchor is kept as latitude, longitude and altitude,
 * so it stays fixed to the body, and it sinks at Fall m/s.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace VolumetricArmory
{
// chaff bursts drawn as clouds of glinting fibres with a thin haze around them: each cloud sinks through the air, spreads out, fades and is then handed back to a pool for reuse
internal static class ChaffClouds
{
	const int Fibres = 320;
	const int Puffs = 5;
	/// <summary>
	/// Cap on live clouds: Take returns the oldest ones to the pool until a new one fits.
	/// </summary>
	const int Most = 30;
	/// <summary>
	/// Lifetime in seconds; also the upper bound of each fibre's spin rate.
	/// </summary>
	const float Lasts = 12f;
	/// <summary>
	/// Over the last Fading seconds, opacity is (Lasts - t) / Fading, so at t = 9 it is 0.5.
	/// </summary>
	const float Fading = 6f;
	/// <summary>
	/// The cloud is anchored at where the burst will be this many seconds later, at + going * 0.06.
	/// </summary>
	const float Slide = 0.06f;
	/// <summary>
	/// The cloud's scale is grow = Reach * (1 - exp(-t / Bloom)) + Spread * t; at t = 1 that is
	/// about 5.79 + 0.7 = 6.49.
	/// </summary>
	const float Reach = 6f;
	const float Bloom = 0.3f;
	const float Spread = 0.7f;
	/// <summary>
	/// The anchor's sink rate in m/s, and the upper bound of each fibre's extra sink rate.
	/// </summary>
	const float Fall = 1f;
	/// <summary>
	/// Width of each glint: flash = exp(-spin² * 280), which drops to about 0.06 at spin = 0.1.
	/// </summary>
	const float Sharp = 280f;
	const float HazeMost = 0.38f;

	/// <summary>
	/// Parent of every pooled cloud object; when it has to be remade, the spare list is emptied
	/// with it.
	/// </summary>
	static GameObject shelf;
	/// <summary>
	/// The arrays are indexed per fibre or per puff. Out holds offsets in the unit ball; Lie and
	/// Across are a unit pair perpendicular to a random pole, and each fibre turns within that
	/// pair.
	/// </summary>
	sealed class Cloud
	{
		public GameObject Go;
		public ParticleSystem Glints, Haze;
		public CelestialBody Body;
		public double Lat, Lon, Alt;
		public float Born;
		public Vector3 Along;
		public readonly Vector3[] Out = new Vector3[Fibres], Lie = new Vector3[Fibres], Across = new Vector3[Fibres];
		public readonly float[] Spin = new float[Fibres], Phase = new float[Fibres], Sink = new float[Fibres];
		public readonly Vector3[] PuffAt = new Vector3[Puffs];
		public readonly ParticleSystem.Particle[] G = new ParticleSystem.Particle[Fibres];
		public readonly ParticleSystem.Particle[] H = new ParticleSystem.Particle[Puffs];
	}
	static readonly List<Cloud> clouds = new List<Cloud>();
	static readonly List<Cloud> spare = new List<Cloud>();

	internal static int Made;
	internal static int Alive { get { return clouds.Count; } }

	/// <summary>
	/// Returns false when the body has no atmosphere, the pressure at the point is zero, or no
	/// cloud can be built.
	/// </summary>
	internal static bool Burst(Vector3 at, Vector3 going, float now)
	{
		var body = FlightGlobals.currentMainBody;
		if (body == null || !body.atmosphere || FlightGlobals.getStaticPressure(at, body) <= 0) return false;
		var c = Take();
		if (c == null) return false;

		// Unit heading, or zero for a near-still burst so that the stretch along the track
		// vanishes.
		c.Along = going.magnitude > 1.0E-06f ? going / going.magnitude : Vector3.zero;
		body.GetLatLonAlt(at + going * Slide, out c.Lat, out c.Lon, out c.Alt);
		c.Body = body;
		c.Born = now;
		for (int i = 0; i < Fibres; i++) {
			// The cube root of a uniform value spreads the points evenly through the ball's volume
			// rather than bunching them at the centre.
			c.Out[i] = UnityEngine.Random.onUnitSphere * Mathf.Pow(UnityEngine.Random.value, 1f / 3f);
			var pole = UnityEngine.Random.onUnitSphere;
			// The cross product of nearly parallel directions is too short to normalize, so the
			// next line draws again.
			var lie = Vector3.Cross(pole, UnityEngine.Random.onUnitSphere);
			while (lie.sqrMagnitude < 1.0E-04f) lie = Vector3.Cross(pole, UnityEngine.Random.onUnitSphere);
			lie.Normalize();
			c.Lie[i] = lie;
			// Because pole and lie are perpendicular unit vectors, Across comes out unit length.
			c.Across[i] = Vector3.Cross(pole, lie);
			c.Spin[i] = UnityEngine.Random.Range(3f, Lasts) * (UnityEngine.Random.value < 0.5f ? -1f : 1f);
			c.Phase[i] = UnityEngine.Random.Range(0f, (float)Math.PI * 2f);
			c.Sink[i] = UnityEngine.Random.Range(0f, Fall);
			// Lifetimes this long keep the particles from expiring on their own; Step sets their
			// positions directly and Put clears them.
			c.G[i] = new ParticleSystem.Particle { startSize = 0.2f, startLifetime = 1000f, remainingLifetime = 999f, randomSeed = (uint)(i + 1) };
		}
		for (int k = 0; k < Puffs; k++) {
			c.PuffAt[k] = UnityEngine.Random.insideUnitSphere * 0.45f;
			c.H[k] = new ParticleSystem.Particle { startLifetime = 1000f, remainingLifetime = 999f, randomSeed = (uint)(k + 1), rotation = UnityEngine.Random.Range(0f, 360f) };
		}

		c.Go.SetActive(true);
		if (!c.Glints.isPlaying) c.Glints.Play();
		if (!c.Haze.isPlaying) c.Haze.Play();
		clouds.Add(c);
		Made++;
		// Shades the cloud once straight away, so it is not shown unplaced until the next frame.
		Step(c, now, Eye(), Sun());
		return true;
	}

	internal static void Step(float now)
	{
		if (clouds.Count == 0) return;
		var eye = Eye();
		var sun = Sun();
		// Walks backwards so that RemoveAt does not shift the entries still to be visited.
		for (int i = clouds.Count - 1; i >= 0; i--) {
			var c = clouds[i];
			float age = now - c.Born;
			// A cloud is retired when its object is gone, it is past Lasts, the clock went back
			// more than a second, the main body changed, or there is no camera.
			if (c.Go == null || age > Lasts || age < -1f || c.Body != FlightGlobals.currentMainBody || eye == null) {
				Put(c);
				clouds.RemoveAt(i);
			} else Step(c, now, eye, sun);
		}
	}

	static void Step(Cloud c, float now, Camera eye, CelestialBody sun)
	{
		if (eye == null) return;
		float t = Mathf.Max(0f, now - c.Born);
		var surface = c.Body.GetWorldSurfacePosition(c.Lat, c.Lon, c.Alt - Fall * t);
		var centre = (Vector3)surface;
		c.Go.transform.SetPositionAndRotation(centre, Quaternion.identity);

		var up = (Vector3)(surface - c.Body.position).normalized;
		var toSun = sun != null ? (Vector3)(sun.position - surface).normalized : up;
		float lit = Vector3.Dot(toSun, up);
		// Ramps from 0 with the sun 0.02 below the horizon up to 1 at lit ≈ 0.063.
		float day = Mathf.Clamp01((lit + 0.02f) * 12f);
		// Is 0.25 with the sun on the horizon, 1 at lit = 0.15 and 0 at lit = -0.05.
		float dawn = Mathf.Clamp01(lit * 5f + 0.25f);
		var warmth = Color.Lerp(new Color(1f, 0.62f, 0.38f), new Color(1f, 0.97f, 0.9f), Mathf.Clamp01(lit * 6f));

		float opacity = t < Fading ? 1f : Mathf.Clamp01((Lasts - t) / Fading);
		float grow = Reach * (1f - Mathf.Exp(-t / Bloom)) + Spread * t;
		// Stretches the cloud along its heading: the along-track part is scaled by 2.5 at birth,
		// and that extra dies away with a 1.5 s time constant.
		float cohesion = 1.5f * Mathf.Exp(-t / 1.5f);
		var toEye = eye.transform.position - centre;
		float light = 255f * day * opacity;

		for (int i = 0; i < Fibres; i++) {
			var local = c.Out[i] * grow;
			local += c.Along * (Vector3.Dot(local, c.Along) * cohesion);
			local -= up * (c.Sink[i] * t);

			float flash = 0f;
			// Skips the glint maths when the cloud is dark or fully faded.
			if (light > 0.5f) {
				// Half vector between the sun and view directions. Spin is its cosine with the
				// fibre's turning axis, so flash is 1 when that axis is perpendicular to the half
				// vector.
				var half = toSun + (toEye - local).normalized;
				var m = (float)Math.Sqrt(half.sqrMagnitude);
				if (m > 1.0E-04f) {
					float angle = c.Spin[i] * t + c.Phase[i];
					float spin = (float)(Math.Cos(angle) * Vector3.Dot(c.Lie[i], half) + Math.Sin(angle) * Vector3.Dot(c.Across[i], half)) / m;
					flash = Mathf.Exp(-spin * spin * Sharp);
				}
			}
			float bright = light * flash;
			c.G[i].position = local;
			c.G[i].startColor = new Color32((byte)(bright * warmth.r), (byte)(bright * warmth.g), (byte)(bright * warmth.b), 255);
		}
		c.Glints.SetParticles(c.G, Fibres);

		// Rises with a 0.12 s time constant, decays with 2.4 s, and is capped by HazeMost.
		float alpha = HazeMost * (1f - Mathf.Exp(-t / 0.12f)) * Mathf.Exp(-t / 2.4f) * opacity;
		// Haze brightness runs from 0.08 at night up to 0.8 at full dawn.
		float side = 0.08f + 0.72f * dawn;
		var cool = new Color32((byte)(255f * side * 0.97f), (byte)(255f * side * 0.98f), (byte)(255f * side), (byte)(255f * alpha));
		for (int k = 0; k < Puffs; k++) {
			var local = c.PuffAt[k] * grow;
			local += c.Along * (Vector3.Dot(local, c.Along) * cohesion);
			local -= up * (0.3f * t);
			c.H[k].position = local;
			c.H[k].startSize = 1.5f + 1.3f * grow;
			c.H[k].startColor = cool;
		}
		c.Haze.SetParticles(c.H, Puffs);
	}

	internal static void Forget()
	{
		for (int i = 0; i < clouds.Count; i++) Put(clouds[i]);
		clouds.Clear();
	}

	static Camera Eye()
	{
		return FlightCamera.fetch != null && FlightCamera.fetch.mainCamera != null ? FlightCamera.fetch.mainCamera : Camera.main;
	}

	static CelestialBody Sun()
	{
		return Planetarium.fetch != null ? Planetarium.fetch.Sun : null;
	}

	/// <summary>
	/// Pooled clouds whose objects were destroyed are dropped. Make may return null, and Burst then
	/// fails.
	/// </summary>
	static Cloud Take()
	{
		while (clouds.Count >= Most) {
			Put(clouds[0]);
			clouds.RemoveAt(0);
		}
		while (spare.Count > 0) {
			var got = spare[spare.Count - 1];
			spare.RemoveAt(spare.Count - 1);
			if (got.Go != null && got.Glints != null && got.Haze != null) return got;
		}
		return Make();
	}

	/// <summary>
	/// A cloud whose object is gone is not pooled again.
	/// </summary>
	static void Put(Cloud c)
	{
		if (c.Go == null) return;
		c.Glints.SetParticles(c.G, 0);
		c.Haze.SetParticles(c.H, 0);
		c.Go.SetActive(false);
		spare.Add(c);
	}

	/// <summary>
	/// Returns null, destroying the half-built object, when either particle system cannot be drawn.
	/// </summary>
	static Cloud Make()
	{
		if (shelf == null) {
			shelf = new GameObject("Volumetric Armory: chaff");
			spare.Clear();
		}
		var go = new GameObject("chaff");
		go.transform.SetParent(shelf.transform, false);
		var glints = Feed.Drawn(go.transform, "glints", true, Fibres);
		var haze = Feed.Drawn(go.transform, "haze", false, Puffs);
		if (glints == null || haze == null) {
			UnityEngine.Object.Destroy(go);
			return null;
		}
		var drawn = glints.GetComponent<ParticleSystemRenderer>();
		drawn.minParticleSize = 0.0055f;
		return new Cloud { Go = go, Glints = glints, Haze = haze };
	}
}
}
