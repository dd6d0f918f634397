/*
 * Wraps calls into the explosion-effects assembly and its Lab air simulation. Most wrappers answer
 * false, -1, 0 or null when the call throws; Laid answers true instead. Took, Screen, Burst and
 * Laid first check a level probe cached in Knows, and Nuke checks its own probe in KnowsNuke. When
 * one of those calls throws, it marks its probe failed, so the level is asked again only after
 * five seconds. Hook, Unhook, Ready, Burn, Smoking, Catching and Catch call straight through with
 * no try. The NoInlining methods keep each reference to the other assembly out of the method that
 * holds the try.
 */
using System;
using System.Runtime.CompilerServices;
using UnityEngine;
using VolumetricExplosions;

namespace VolumetricArmory
{
// every call into the explosion-effects assembly goes through here; the calls that may fail are kept in their own non-inlined methods and wrapped in a try, so a failure reads as nobody listening
internal static class Feed
{
	/// <summary>
	/// Distinct bits.
	/// </summary>
	public const int Engine = 1;
	public const int Burning = 2;
	public const int Spray = 4;

	/// <summary>
	/// Three states: 0 means never asked, 1 means the level suffices, -1 means not. knowsAsked is
	/// the realtime before which a -1 is not probed again.
	/// </summary>
	static int knows = 0;
	static float knowsAsked = 0;

	public static void Hook(Action asked)
	{
		Sources.Asked += asked;
	}

	public static void Unhook(Action asked)
	{
		Sources.Asked -= asked;
	}

	public static bool Ready()
	{
		return Sources.Ready;
	}

	/// <summary>
	/// Packs the arguments into an Exhaust passed by readonly reference; unlike Screen, it has no
	/// Knows check and no try.
	/// </summary>
	public static bool Burn(int id, Vector3 rim, Vector3 along, Vector3d going, float nozzle, float flame, float running, float amount, float shade, float warm, float lasts, int tint, float fire, Transform rides, int kind)
	{
		var ex = new Exhaust {
			id = id, rim = rim, along = along, going = going, nozzle = nozzle, flame = flame,
			running = running, amount = amount, shade = shade, warm = warm, lasts = lasts,
			tint = tint, fire = fire, rides = rides, kind = kind
		};
		return Sources.Burning(in ex);
	}

	/// <summary>
	/// Sends a Trail with fire and tint set to zero.
	/// </summary>
	public static bool Smoking(int id, Vector3 at, Vector3d going, float size, float smoke, float shade, float warm, float lasts)
	{
		var tr = new Trail {
			id = id, at = at, going = going, size = size, smoke = smoke, fire = 0f, shade = shade,
			warm = warm, tint = 0, lasts = lasts
		};
		return Trails.Smoking(in tr);
	}

	/// <summary>
	/// The same three states as knows, for the level-7 probe.
	/// </summary>
	static int knowsNuke = 0;
	static float knowsNukeAsked = 0;

	// whether the other assembly is at a level that takes bursts; a failed probe is retried five seconds later
	public static bool Knows {
		get {
			// A yes is kept for good. A no read at 100 s is probed again on the first read after
			// 105 s.
			if (knows == 0 || (knows < 0 && Time.realtimeSinceStartup > knowsAsked)) {
				knowsAsked = Time.realtimeSinceStartup + 5f;
				try { knows = Level() >= 6 ? 1 : -1; } catch (Exception) { knows = -1; }
			}
			return knows > 0;
		}
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	static int Level()
	{
		return Sources.Level;
	}

	/// <summary>
	/// Returns -1 when the level is unknown or too low, or when the call throws; a throw also sets
	/// knows to -1.
	/// </summary>
	public static int Took(int id)
	{
		if (!Knows) return -1;
		try { return TookNow(id); } catch (Exception) { knows = -1; return -1; }
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	static int TookNow(int id)
	{
		return Sources.Took(id);
	}

	public static bool Screen(int id, Vector3 middle, Vector3d going, float radius, float lasts, float shade, float warm, float amount)
	{
		if (!Knows) return false;
		try { return ScreenNow(id, middle, going, radius, lasts, shade, warm, amount); }
		catch (Exception) { knows = -1; return false; }
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	static bool ScreenNow(int id, Vector3 middle, Vector3d going, float radius, float lasts, float shade, float warm, float amount)
	{
		var ex = new Exhaust {
			id = id, rim = middle, along = Vector3.up, going = going, nozzle = radius, flame = 0f, running = 1f,
			amount = amount, shade = shade, warm = warm, lasts = lasts, tint = 0, fire = 0f, rides = null, kind = 7
		};
		return Sources.Burning(in ex);
	}

	public static bool Burst(int id, Vector3 at, Vector3d going, float size, float smoke, float shade, float warm, float lasts, int puffs)
	{
		if (!Knows) return false;
		try { return BurstNow(id, at, going, size, smoke, shade, warm, lasts, puffs); }
		catch (Exception) { knows = -1; return false; }
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	static bool BurstNow(int id, Vector3 at, Vector3d going, float size, float smoke, float shade, float warm, float lasts, int puffs)
	{
		var tr = new Trail { id = id, at = at, going = going, size = size, smoke = smoke, fire = 0f, shade = shade, warm = warm, tint = 0, lasts = lasts };
		return Trails.Burst(in tr, puffs);
	}

	/// <summary>
	/// Once BurstLaid throws, it is never called again, and Laid answers true from then on.
	/// </summary>
	static bool noLaid = false;

	/// <summary>
	/// Answers true whenever it cannot ask, so a caller waiting on this never waits forever.
	/// </summary>
	public static bool Laid(int id)
	{
		if (!Knows || noLaid) return true;
		try { return LaidNow(id); }
		catch (Exception) { noLaid = true; return true; }
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	static bool LaidNow(int id)
	{
		return Trails.BurstLaid(id);
	}

	/// <summary>
	/// A separate probe needing level 7; a failing Nuke resets only this one, not Knows.
	/// </summary>
	public static bool KnowsNuke {
		get {
			if (knowsNuke == 0 || (knowsNuke < 0 && Time.realtimeSinceStartup > knowsNukeAsked)) {
				knowsNukeAsked = Time.realtimeSinceStartup + 5f;
				try { knowsNuke = Level() >= 7 ? 1 : -1; } catch (Exception) { knowsNuke = -1; }
			}
			return knowsNuke > 0;
		}
	}

	public static bool Nuke(Vector3 at, float kilotons, Vector3d going)
	{
		if (!KnowsNuke) return false;
		try { return NukeNow(at, kilotons, going); }
		catch (Exception) { knowsNuke = -1; return false; }
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	static bool NukeNow(Vector3 at, float kilotons, Vector3d going)
	{
		return Sources.Nuke(at, kilotons, going);
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	public static bool Catching()
	{
		return VolumetricExplosions.Settings.BDArmory;
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	public static void Catch(bool on)
	{
		VolumetricExplosions.Settings.BDArmory = on;
	}

	/// <summary>
	/// Returns null when the call throws or the material asset is missing.
	/// </summary>
	public static ParticleSystem Drawn(Transform parent, string name, bool glow, int most)
	{
		try { return DrawnNow(parent, name, glow, most); }
		catch (Exception) { return null; }
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	static ParticleSystem DrawnNow(Transform parent, string name, bool glow, int most)
	{
		var material = glow ? Assets.Glow : Assets.Dust;
		// Glowing systems use the Glow material with -40; the rest use Dust with -20.
		return material != null ? Recipe.Drawn(parent, name, material, glow ? -40f : -20f, most, false) : null;
	}

	public static ParticleSystem Sparks(Transform parent)
	{
		try { return SparksNow(parent); }
		catch (Exception) { return null; }
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	static ParticleSystem SparksNow(Transform parent)
	{
		// Returns null without the spark asset; Recipe.Sparks gets 9.81, which matches standard
		// gravity in m/s².
		if (Assets.Spark == null) return null;
		return Recipe.Sparks(parent, 9.81f, 1f, true);
	}
	// the simulated air's own calls (Lab); each answers no when it fails
	public static int FireAir(int id, Vector3 at, Vector3d going, float size, float grow)
	{
		// Returns 0 when the simulation call throws.
		try { return Lab.ArmoryFire(at, going, id, size, grow); } catch (Exception) { return 0; }
	}

	/// <summary>
	/// Both tune values act as switches that count as on above 0.5.
	/// </summary>
	public static bool LeakOn { get { return Lab.On && LanriTo.Tune.ArmoryLeaks > 0.5f && LanriTo.Tune.ArmoryTubes > 0.5f; } }

	// a leak's stream breaks into mist with speed, fully at LeakStream m/s
	public static float LeakMist(float speed)
	{
		// With LeakStream 40, a 20 m/s stream gives 0.5; the 0.1 floor keeps the divisor above
		// zero.
		return Mathf.Clamp01(speed / Mathf.Max(LanriTo.Tune.LeakStream, 0.1f));
	}

	public static bool LeakTube(int id, Vector3 at, Vector3d going, float kgs, float tempK, float width)
	{
		try { return Lab.Leak(at, going, id, kgs, width, tempK); } catch (Exception) { return false; }
	}

	public static bool Hit(Vector3 at, Vector3 normal, float caliber, bool dark)
	{
		try { return Lab.Hit(at, normal, caliber, dark); } catch (Exception) { return false; }
	}

	// a solid motor of this thrust (kN), its gas leaving at 2400 m/s
	static Nozzle Motor(Vector3 at, Vector3 along, Vector3d going, float thrust)
	{
		// Mass flow in kg/s is thrust * 1000 / 2400, so 24 kN gives 10 kg/s.
		return new Nozzle { rim = at, along = along, going = going, flow = thrust * 1000f / 2400f, speed = 2400f, fuel = 1, smoke = 1f };
	}

	public static bool Air(int id, Vector3 at, Vector3 along, Vector3d going, float thrust, bool launching)
	{
		try { return Lab.Missile(Motor(at, along, going, thrust), id, launching); } catch (Exception) { return false; }
	}

	public static bool Tube(int id, Vector3 at, Vector3 along, Vector3d going, float thrust, float nozzle)
	{
		try { return Lab.Tube(Motor(at, along, going, thrust), id, nozzle); } catch (Exception) { return false; }
	}

	public static bool FlareTube(int id, Vector3 at, Vector3 going)
	{
		try { return Lab.FlareTube(at, going, id, LanriTo.Tune.ArmoryFlareSmoke, LanriTo.Tune.ArmoryFlareWidth); } catch (Exception) { return false; }
	}

	public static bool ScreenAir(int id, Vector3 at, Vector3d going, float since)
	{
		try { return Lab.Screen(at, going, id, since); } catch (Exception) { return false; }
	}

	public static bool GunsOn { get { return Lab.On && LanriTo.Tune.ArmoryGuns > 0.5f; } }

	// propellant per shot (kg): the shell's energy over GunEff, else GunCharge for a 20 mm round, scaled by caliber cubed
	public static float Charge(float mass, float speed, float caliber)
	{
		// Kinetic energy divided by GunEff, which is floored at 1: a 0.1 kg shell at 1000 m/s
		// carries 50 kJ.
		if (mass > 0f && speed > 0f) return 0.5f * mass * speed * speed / Mathf.Max(LanriTo.Tune.GunEff, 1f);
		// A 30 mm round gives c = 1.5, so 3.375 times GunCharge.
		float c = caliber / 20f;
		return LanriTo.Tune.GunCharge * c * c * c;
	}

	public static bool Gun(int id, Vector3 at, Vector3 dir, Vector3d going, float rpm, float shots, float charge)
	{
		try { return Lab.Gun(at, dir, going, rpm, shots, charge, id); } catch (Exception) { return false; }
	}
}
}
