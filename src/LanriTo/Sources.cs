/*
 * Collects the running engines of every loaded, unpacked vessel into exhaust jets, merges nearby
 * alike jets, and switches the game's own smoke renderers off or back on. Gather and Scene both
 * advance the shared counter refresh: every 60th Gather drops the cached engine lists, and on
 * counts where refresh modulo 10 is 1 the pad vents and surface clouds are set. Pad and surface
 * effects are found by scene search or read from private fields through reflection, and these
 * lookups are cached and redone only after some frames. Propellant sums a part's known fuels by
 * mass.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using UnityEngine;

namespace LanriTo
{
	public static class Sources
	{
		// the engine modules are found again now and then rather than
		// every frame; a vessel not yet known is looked up at once
		private static int refresh;
		/// <summary>
		/// Engine modules per vessel id; the list is fetched on the vessel's first sight and again
		/// after each 60-count clear in Gather.
		/// </summary>
		private static readonly Dictionary<Guid, List<ModuleEngines>> engines =
			new Dictionary<Guid, List<ModuleEngines>>();

		// whether the game's own smoke is to be hidden; the count is the
		// number of emitters and systems switched this pass
		public static bool HideStockSmoke = true;
		public static int StockHidden;

		/// <summary>
		/// Setting pads to null makes the next LookAround search the scene again. padSeen, lookedAt
		/// and surfaceListShort are kept.
		/// </summary>
		public static void Clear()
		{
			engines.Clear();
			pads = null;
			surfacesFound = null;
			renderersOf.Clear();
		}

		/// <summary>
		/// GetField returns null when no field of that name exists; every use below checks for null
		/// first, so a missing field only skips that smoke.
		/// </summary>
		private static readonly BindingFlags hiddenField = BindingFlags.NonPublic | BindingFlags.Instance;
		// LaunchPadFX's "ps" (the pad's vents) and SurfaceFX's "srfCloud"
		// and "srfDust"
		private static readonly FieldInfo padSystems = typeof(LaunchPadFX).GetField("ps", hiddenField);
		private static readonly FieldInfo srfCloud = typeof(SurfaceFX).GetField("srfCloud", hiddenField);
		private static readonly FieldInfo srfDust = typeof(SurfaceFX).GetField("srfDust", hiddenField);

		/// <summary>
		/// Frame of the last scene search.
		/// </summary>
		private static int lookedAt = -100000;
		private static LaunchPadFX[] pads;
		private static SurfaceFX[] surfacesFound;
		/// <summary>
		/// Set when a surface effect turns up outside the game's own list, so that notice is logged
		/// once.
		/// </summary>
		private static bool surfaceListShort;
		/// <summary>
		/// Instance ids of pads already logged, so each pad's vent details go to the log once.
		/// </summary>
		private static readonly HashSet<int> padSeen = new HashSet<int>();
		// the transforms of every launch pad's vent systems
		public static readonly List<Transform> PadVents = new List<Transform>();

		/// <summary>The pad and surface systems the game keeps; fetched again after a while,
		/// sooner if one of the old ones has been destroyed or none were found.</summary>
		private static void LookAround()
		{
			int since = Time.frameCount - lookedAt;
			// Example: 400 frames after the last search with two live pads, no new search happens.
			// A pad that Unity has destroyed compares equal to null, which the loop below uses to
			// search again sooner.
			bool refind = pads == null || since > 3000 || (since > 300 && pads.Length == 0);
			if (!refind && since > 300) {
				for (int i = 0; i < pads.Length; i++) if (pads[i] == null) { refind = true; break; }
			}
			if (!refind) return;
			pads = UnityEngine.Object.FindObjectsOfType<LaunchPadFX>();
			// The scene is searched for surface effects only when the game's static list field is
			// absent. Otherwise surfacesFound stays null and Surfaces reads that list.
			surfacesFound = surfaceList == null ? UnityEngine.Object.FindObjectsOfType<SurfaceFX>() : null;
			lookedAt = Time.frameCount;
		}

		/// <summary>The surface effects the game holds, live only -- its own list if the field is
		/// there, the scene search if it is not.</summary>
		private static List<SurfaceFX> Surfaces()
		{
			// One static list is reused and cleared each call, so the result is only good until
			// the next call.
			surfaces.Clear();
			var inList = surfaceList != null ? surfaceList.GetValue(null) as List<SurfaceFX> : null;
			if (inList != null) for (int i = 0; i < inList.Count; i++)
				if (inList[i] != null) surfaces.Add(inList[i]);
			if (surfacesFound != null) foreach (var s in surfacesFound) if (s != null && !surfaces.Contains(s)) {
				surfaces.Add(s);
				if (inList != null && !surfaceListShort) {
					surfaceListShort = true;
					Debug.Log("[LanriTo] a surface effect not in the game's own list: " + s.name);
				}
			}
			return surfaces;
		}

		static readonly List<SurfaceFX> surfaces = new List<SurfaceFX>();

		private static readonly Dictionary<int, ParticleSystemRenderer[]> renderersOf = new Dictionary<int, ParticleSystemRenderer[]>();
		/// <summary>
		/// Renderers are fetched once per system instance, inactive children included, and then
		/// reused. StockHidden counts each system passed, even one with no renderers.
		/// </summary>
		private static void Hide(ParticleSystem ps, bool show)
		{
			if (ps == null) return;
			ParticleSystemRenderer[] rr;
			int id = ps.GetInstanceID();
			if (!renderersOf.TryGetValue(id, out rr)) {
				if (renderersOf.Count > 2048) renderersOf.Clear();   // long flights accumulate destroyed systems
				renderersOf[id] = rr = ps.GetComponentsInChildren<ParticleSystemRenderer>(true);
			}
			foreach (var r in rr) if (r != null) r.forceRenderingOff = !show;
			StockHidden++;
		}

		/// <summary>Every launch pad's vent transforms, read straight off the pads that exist.</summary>
		public static void FindPadVents()
		{
			// Unlike SceneSmoke, this searches the scene afresh each time rather than using the
			// cached pads. A failure is logged and leaves PadVents as far as it got.
			try {
				if (padSystems == null) return;
				PadVents.Clear();
				foreach (var pad in UnityEngine.Object.FindObjectsOfType<LaunchPadFX>()) {
					var ps = padSystems.GetValue(pad) as ParticleSystem[];
					if (ps != null) foreach (var p in ps) if (p != null) PadVents.Add(p.transform);
				}
			} catch (Exception e) { Debug.Log("[LanriTo] the pads' vents could not be looked up: " + e.Message); }
		}

		// hides (or puts back) the game's own smoke among the scene's FX --
		// the pads' vents and the surfaces' clouds and dust
		private static void SceneSmoke(bool show)
		{
			try {
				// PadVents is rebuilt on every pass from the cached pads, whether their smoke is
				// being hidden or shown.
				PadVents.Clear();
				LookAround();
				if (padSystems != null) {
					foreach (var pad in pads) if (pad != null) {
						var ps = padSystems.GetValue(pad) as ParticleSystem[];
						if (ps != null) {
							foreach (var p in ps) { Hide(p, show); if (p != null) PadVents.Add(p.transform); }
							// Add returns true only the first time, so the detail below is logged
							// once per pad.
							if (padSeen.Add(pad.GetInstanceID())) {
								var vessel = FlightGlobals.ActiveVessel;
								var msg = new StringBuilder("[LanriTo] the game's launch pad smoke: " + pad.name + ", " + ps.Length + " vents");
								if (vessel != null) {
									Vector3d vworld = vessel.GetWorldPos3D();
									// Frame at the active vessel: rup points away from the body's
									// centre, east is perpendicular to it and to the body's axis,
									// and rno completes the set. Each vent's offset and axes are
									// logged as components along these.
									Vector3d rup = (vworld - vessel.mainBody.position).normalized;
									Vector3d east = Vector3d.Cross(vessel.mainBody.bodyTransform.up, rup).normalized;
									Vector3d rno = Vector3d.Cross(rup, east).normalized;
									foreach (var p in ps) if (p != null) {
										var o = (Vector3d)p.transform.position - vworld;
										var dir = (Vector3d)p.transform.forward;
										var side = (Vector3d)p.transform.up;
										var sh = p.shape; var mn = p.main;
										msg.Append("; ").Append(p.name)
											.Append(" at east ").Append(Vector3d.Dot(o, east).ToString("F1"))
											.Append(" up ").Append(Vector3d.Dot(o, rup).ToString("F1"))
											.Append(" north ").Append(Vector3d.Dot(o, rno).ToString("F1"))
											.Append(" m from the vessel, forward (").Append(Vector3d.Dot(dir, east).ToString("F2"))
											.Append(", ").Append(Vector3d.Dot(dir, rup).ToString("F2"))
											.Append(", ").Append(Vector3d.Dot(dir, rno).ToString("F2"))
											.Append("), up (").Append(Vector3d.Dot(side, east).ToString("F2"))
											.Append(", ").Append(Vector3d.Dot(side, rup).ToString("F2"))
											.Append(", ").Append(Vector3d.Dot(side, rno).ToString("F2"))
											.Append("), shape ").Append(sh.shapeType).Append(" r ").Append(sh.radius.ToString("F1"))
											.Append(", speed ").Append(mn.startSpeed.constantMax.ToString("F0"))
											.Append(", life ").Append(mn.startLifetime.constantMax.ToString("F1")).Append(" s");
									}
								}
								Debug.Log(msg.ToString());
							}
						}
					}
				}
				foreach (SurfaceFX s in Surfaces()) {
					if (srfCloud != null) Hide(srfCloud.GetValue(s) as ParticleSystem, show);
					if (srfDust != null) Hide(srfDust.GetValue(s) as ParticleSystem, show);
				}
			} catch (Exception e) { Debug.Log("[LanriTo] the game's ground smoke could not be looked up: " + e.Message); }
		}
		public static void Scene(bool simulated)
		{
			// Runs on one call in ten. shown is true when the smoke is to be hidden; when it is
			// false and nothing was hidden last time, there is nothing to put back.
			if (refresh++ % 10 != 1) return;
			bool shown = simulated && HideStockSmoke;
			if (!shown && !sceneHidden) return;
			StockHidden = 0;
			SceneSmoke(!shown);
			// Example: simulated with HideStockSmoke on hides the smoke and sets sceneHidden. The
			// first later pass without the simulation shows it again and clears the flag, and
			// later passes return early.
			sceneHidden = shown;
		}

		// whether the scene systems were last hidden, so they are put back once
		private static bool sceneHidden;

		public static void Gather(List<Jet> jets)
		{
			jets.Clear();
			// The test uses the value before the increment, and the next line uses the value after
			// it. Dropping the cache also makes each vessel's StockSmoke run again when its
			// modules are next fetched.
			if (refresh++ % 60 == 0) { engines.Clear(); StockHidden = 0; }
			// The scene smoke follows HideStockSmoke alone here, whatever Scene was last told
			// about the simulation.
			if (refresh % 10 == 1) SceneSmoke(!HideStockSmoke);
			var active = FlightGlobals.ActiveVessel;
			var vessels = FlightGlobals.Vessels;
			for (var vi = 0; vi < vessels.Count; vi++) {
				var v = vessels[vi];
				if (v == null || !v.loaded || v.packed) continue;
				List<ModuleEngines> mods;
				if (!engines.TryGetValue(v.id, out mods)) {
					engines[v.id] = mods = v.FindPartModulesImplementing<ModuleEngines>();
					// A vessel's own smoke is switched only when its modules are fetched and it
					// has engines.
					if (mods.Count > 0) StockSmoke(v, !HideStockSmoke);
				}
				var vel = (Vector3)v.srf_velocity;
				for (var m = 0; m < mods.Count; m++) {
					var mod = mods[m];
					// Skips engines that are not lit, have flamed out, give almost no thrust, or
					// have no usable Isp.
					if (mod == null || !mod.EngineIgnited || mod.flameout || mod.finalThrust < 0.05f || mod.realIsp < 1f) continue;
					var kind = Exhaust.Of(mod);
					if (kind == null) continue;
					var ve = mod.realIsp * 9.80665f;
					// finalThrust in kN times 1000 gives newtons, and dividing by exhaust speed
					// gives kg/s. Example: 200 kN at Isp 300 gives ve 2942 m/s and about 68 kg/s.
					var mdot = mod.finalThrust * 1000f / ve;
					var nt = mod.thrustTransforms.Count;
					for (var t = 0; t < nt; t++) {
						var tr = mod.thrustTransforms[t];
						if (tr == null) continue;
						var mults = mod.thrustTransformMultipliers;
						// The thrust share comes from the multiplier when one is given, else an
						// even split, so four nozzles take 0.25 each.
						var frac = mults != null && t < mults.Count ? mults[t] : 1f / nt;
						if (frac <= 0f) continue;
						jets.Add(new Jet {
							Pos = (Vector3d)tr.position, Dir = tr.forward, Mdot = mdot * frac,
							Ve = ve, Kind = kind, Vel = vel, Active = v == active
						});
					}
				}
			}
		}

		public static readonly Dictionary<int, int> Merged = new Dictionary<int, int>();
		private static readonly List<int> remap = new List<int>();
		/// <summary>
		/// Merged maps each absorbed jet id to the id that took it over. Each pass sorts the jets
		/// heaviest first, so the heavier jet at i absorbs lighter ones after it. j runs backward
		/// so that RemoveAt(j) skips no jet.
		/// </summary>
		public static void Cluster(List<Jet> jets, float radius, int max)
		{
			Merged.Clear();
			for (var pass = 0; pass < 6; pass++) {
				jets.Sort((a, b) => b.Mdot.CompareTo(a.Mdot));
				for (var i = 0; i < jets.Count; i++) for (var j = jets.Count - 1; j > i; j--) {
					var a = jets[i]; var b = jets[j];
					if (a.Kind != b.Kind || a.Tail != b.Tail) continue;
					// Directions must lie within about 26 degrees of each other, since a dot
					// product of 0.9 is about 25.8 degrees.
					if (Vector3.Dot(a.Dir, b.Dir) < 0.9f) continue;
					if ((a.Pos - b.Pos).magnitude > radius) continue;
					var mdot = a.Mdot + b.Mdot;
					// Position, speed and velocity are weighted by mass flow, and direction by
					// momentum flux. Example: 60 kg/s at x=0 and 20 kg/s at x=4 meet at x=1.
					a.Pos = (a.Pos*(double)a.Mdot + b.Pos*(double)b.Mdot)/mdot;
					a.Dir = (a.Dir*(a.Mdot*a.Ve) + b.Dir*(b.Mdot*b.Ve)).normalized;
					a.Ve = (a.Ve*a.Mdot + b.Ve*b.Mdot)/mdot;
					a.Vel = (a.Vel*a.Mdot + b.Vel*b.Mdot)/mdot;
					a.Active |= b.Active;
					if (a.Id == 0) a.Id = b.Id;
					else if (b.Id != 0 && b.Id != a.Id) {
						var survivor = a.Id;   // survives: the jet already held at i keeps its id
						var losers = remap;
						losers.Clear();
						// The keys are collected first because a dictionary cannot be changed
						// while it is being enumerated. Entries that pointed at b's id, and b's id
						// itself, now point at a's id.
						foreach (var kv in Merged) if (kv.Value == b.Id) losers.Add(kv.Key);
						foreach (var k in losers) Merged[k] = survivor;
						Merged[b.Id] = survivor;
					}
					a.Mdot = mdot;
					jets[i] = a;
					jets.RemoveAt(j);
				}
				if (jets.Count <= max) return;
				// Example: radius 5 grows to 10, 20 and 40 until the count fits or the six passes
				// run out.
				radius *= 2f;
			}
			// Jets are kept from the front of the list, which the last pass sorted heaviest first
			// before merging.
			if (jets.Count > max) jets.RemoveRange(max, jets.Count - max);
		}

		public static float Propellant(Part p, out bool solid)
		{
			double liquid = 0, dry = 0;
			for (int i = 0; i < p.Resources.Count; i++) {
				var r = p.Resources[i];
				// Amount times density, times 1000, gives the kg the name says. Resources not
				// listed below add nothing.
				double kg = r.amount*r.info.density*1000.0;
				switch (r.resourceName) {
					case "SolidFuel": dry += kg; break;
					case "LiquidFuel": case "Oxidizer": case "MonoPropellant":
					case "LqdHydrogen": case "LqdOxygen": case "LqdMethane": case "Kerosene":
						liquid += kg; break;
				}
			}
			// Ties, including a part with no fuel (0 against 0), count as liquid.
			solid = dry > liquid;
			return (float)(liquid + dry);
		}

		/// <summary>
		/// The game's static list of surface effects, public or not. When it is absent, LookAround
		/// falls back to a scene search.
		/// </summary>
		private static readonly FieldInfo surfaceList = typeof(SurfaceFX).GetField(
			"fxs", BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public);
		/// <summary>
		/// Hides (or shows) the renderers of a vessel's smoke emitters, leaving
		/// the emitters themselves alone.
		/// </summary>
		private static void StockSmoke(Vessel v, bool show)
		{
			// Only emitters whose own transform or parent has "smoke" in its name are switched.
			// The emitters keep running, and only their renderers are turned off.
			foreach (var e in v.GetComponentsInChildren<KSPParticleEmitter>(true)) {
				if (e == null || !Smoky(e.transform)) continue;
				foreach (var r in e.GetComponentsInChildren<Renderer>(true))
					if (r != null) r.forceRenderingOff = !show;
				StockHidden++;
			}
			foreach (var ps in v.GetComponentsInChildren<ParticleSystem>(true)) {
				if (ps == null || !Smoky(ps.transform)) continue;
				var r = ps.GetComponent<ParticleSystemRenderer>();
				if (r != null) { r.forceRenderingOff = !show; StockHidden++; }
			}
		}
		private static bool Smoky(Transform t)
		{
			// Looks at the transform and its direct parent only, ignoring case.
			for (var i = 0; i < 2 && t != null; i++, t = t.parent)
				if (t.name.IndexOf("smoke", StringComparison.OrdinalIgnoreCase) >= 0) return true;
			return false;
		}
	}
}
