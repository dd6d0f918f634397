using System.Collections.Generic;
using UnityEngine;

namespace VolumetricArmory
{
// switches stock particle emitters off and back on; several copies can cover the same emitter, so the state before the first hide is shared per emitter and restored only when the last copy lets go
internal sealed class Hidden
{
	readonly ParticleSystemRenderer[] renderers;
	readonly ParticleSystem[] systems;
	readonly int[] keys;
	readonly Held[] held;
	readonly bool[] cutHere; // whether this copy is one whose emission was switched off, so its show switches its own back and no other's
	bool cut;
	sealed class Held
	{
		public int hiders;    // copies hiding this emitter
		public int cutters;   // copies that switched its emission off
		public int most;      // the emitter's particle limit before the first cut
		public bool was;      // whether the renderer showed before the first hide
	}
	/// <summary>
	/// Keyed by the emitter's GameObject instance ID and shared by all copies.
	/// </summary>
	static readonly Dictionary<int, Held> holding = new Dictionary<int, Held>();
	public bool On { get; private set; }
	public int Count { get { return renderers.Length; } }

	public Hidden(List<KSPParticleEmitter> emitters)
	{
		renderers = new ParticleSystemRenderer[emitters.Count];
		systems = new ParticleSystem[emitters.Count];
		keys = new int[emitters.Count];
		held = new Held[emitters.Count];
		cutHere = new bool[emitters.Count];
		for (int i = 0; i < emitters.Count; i++) {
			var e = emitters[i];
			// Null emitters leave null slots that every loop skips.
			if (e == null) continue;
			renderers[i] = e.GetComponent<ParticleSystemRenderer>();
			systems[i] = e.GetComponent<ParticleSystem>();
			keys[i] = e.gameObject.GetInstanceID();
		}
	}

	public static Hidden Of(GameObject go, System.Func<KSPParticleEmitter, bool> pick)
	{
		if (go == null) return None;
		var list = new List<KSPParticleEmitter>();
		foreach (var e in go.GetComponentsInChildren<KSPParticleEmitter>(true))
			if (e != null && (pick == null || pick(e))) list.Add(e);
		return list.Count != 0 ? new Hidden(list) : None;
	}

	public static Hidden Of(List<KSPParticleEmitter> emitters)
	{
		return emitters.Count != 0 ? new Hidden(emitters) : None;
	}

	public void Set(bool hide, bool cutting)
	{
		// None is a shared empty copy and never changes state.
		if (this == None) return;
		if (!hide) { Show(); return; }

		if (!On) {
			for (int i = 0; i < renderers.Length; i++) {
				var r = renderers[i];
				if (r == null) continue;
				Held h;
				if (!holding.TryGetValue(keys[i], out h)) holding[keys[i]] = h = new Held();
				// Only the first hider records the original state. Later ones would see it already
				// off.
				if (h.hiders++ == 0) h.was = r.enabled;
				held[i] = h;
				r.enabled = false;
			}
			On = true;
		}
		// Cutting can be switched on and off while the emitter stays hidden.
		if (cutting && !cut) Cut();
		else if (!cutting && cut) Uncut();
	}

	public void Show()
	{
		if (!On) return;
		// Uncut reads held[i], so it must run before the slots are cleared.
		if (cut) Uncut();
		for (int i = 0; i < renderers.Length; i++) {
			var h = held[i];
			if (h == null) continue; // never hidden, nothing to switch back
			held[i] = null;
			// Another copy still hides it, so it stays off.
			if (--h.hiders > 0) continue;
			holding.Remove(keys[i]);
			if (renderers[i] != null) renderers[i].enabled = h.was;
		}
		On = false;
	}

	void Cut()
	{
		for (int i = 0; i < systems.Length; i++) {
			var ps = systems[i];
			var h = held[i];
			if (ps == null || h == null) continue;
			var main = ps.main;
			// The first cutter saves the limit. A limit of 0 stops new particles, and Clear(false)
			// removes live ones on this system only.
			if (h.cutters++ == 0) {
				h.most = main.maxParticles;
				main.maxParticles = 0;
			}
			cutHere[i] = true;
			ps.Clear(false);
		}
		cut = true;
	}

	void Uncut()
	{
		for (int i = 0; i < systems.Length; i++) {
			if (!cutHere[i]) continue;
			cutHere[i] = false;
			var ps = systems[i];
			var h = held[i];
			// The last cutter restores the saved limit.
			if (--h.cutters <= 0 && ps != null) { var main = ps.main; main.maxParticles = h.most; }
		}
		cut = false;
	}

	public int Hiding()
	{
		if (!On) return 0;
		int n = 0;
		foreach (var r in renderers) if (r != null) n++;
		return n;
	}

	public static void Forget()
	{
		// Drops the shared counts. Live copies keep their own held references.
		holding.Clear();
	}

	public static readonly Hidden None = new Hidden(new List<KSPParticleEmitter>());
}
}
