using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.Experimental.Rendering;

namespace VolumetricExplosions {
public static class Spares {
	// How many patches have been made
	public static int Patches = 0;
	
	// How many of them ride on ships
	public static int Riding = 0;
	
	static readonly object locked = new object();
	
	static readonly List<Action> drops = new List<Action>();
	static readonly List<Func<string>> says = new List<Func<string>>();

	// The volume textures left over from patches that are no longer being asked for, by size and format
	static readonly Dictionary<string, Stack<Texture3D>> textures = new Dictionary<string, Stack<Texture3D>>();
	static readonly Dictionary<Texture3D, string> keyOf = new Dictionary<Texture3D, string>();
	
	// The bytes of grids and lists kept, and how often each kind was reused or made
	static long kept, keptLists = 0L;
	static int reused, made, texturesReused, texturesMade, listsReused, listsMade = 0;
	
	static int dropped = 0;
	
	static int ForPatches => Mathf.Clamp(Settings.Patches, 9, 15);
	
	/// <summary>
	/// 48 MB of grids at 9 patches, growing in step: 15 gives 80 MB.
	/// </summary>
	static long Most => 50331648L * ForPatches / 9L;
	
	/// <summary>
	/// For each size and format: 48 at 9 patches, 78 at 15.
	/// </summary>
	static int MostTextures => 5 * ForPatches + 3;
	
	/// <summary>
	/// 32 MB at 9 patches; 15 gives about 53.3 MB.
	/// </summary>
	static long MostLists => 33554432L * ForPatches / 9L;
	
	static class Of<T> where T : struct {
		public static readonly Dictionary<int, Stack<T[]>> Kept = new Dictionary<int, Stack<T[]>>();

		public static readonly int Size = Marshal.SizeOf(typeof(T));

		static bool listed;

		/// <summary>
		/// Registers this type's clearing and report once; called only from `Put`, under `locked`.
		/// </summary>
		public static void List() {
			if (listed) return; listed = true;
			drops.Add(() => Kept.Clear());
			says.Add(() => {
				string more = "";
				foreach (var kept in Kept)
					more += " " + typeof(T).Name + "[" + kept.Key + "] x" + kept.Value.Count;
				return more;
			});
		}
	}

	// A grid: one kept of the right length is reused (it was cleared when given back); otherwise one is made
	public static T[] Take<T>(int n) where T : struct {
		T[] array = null;
		lock (locked) {
			// Only a grid of exactly `n` is taken; its bytes leave the count.
			if (Of<T>.Kept.TryGetValue(n, out var list) && list.Count > 0){ array = list.Pop(); kept -= (long) n * Of<T>.Size; reused++; }
			else { made++; }
		}
		return array ?? new T[n];
	}

	public static int Count<T>(int n) where T : struct {
		lock (locked) return Of<T>.Kept.TryGetValue(n, out var list) ? list.Count : 0;
	}

	// How many volume textures of this size and format are kept
	public static int Count(int side, TextureFormat format) {
		if (!textures.TryGetValue(side + " " + format, out var list)) return 0;
		return list.Count;
	}

	public static int Count(int side, GraphicsFormat format) {
		if (!textures.TryGetValue(side + " g" + format, out var list)) return 0;
		return list.Count;
	}

	// Keeps a grid for later, up to a limit: cleared on another thread unless it's already clean,
	// and dropped if the pools were dropped meanwhile
	public static void Give<T>(T[] a, bool clean = false) where T : struct {
		if (a == null) return;
		// Counted in long: a 256³ float grid is already 67108864 bytes.
		long bytes = (long) a.Length * Of<T>.Size; int round;
		// The bytes count at once, before the clearing, so other `Give`s see the limit; `round`
		// marks which drop this grid belongs to.
		lock (locked) { if (kept + bytes > Most) return; kept += bytes; round = dropped; if (clean){ Put(a); return; } }
		Task.Run(() => {
			Array.Clear(a, 0, a.Length);
			// If `Drop` ran meanwhile, its count was reset, so the grid is let go rather than
			// pooled.
			lock (locked) if (round == dropped) Put(a);
		});
	}

	// Into the pool of its length
	static void Put<T>(T[] a) where T : struct {
		Of<T>.List();
		if (!Of<T>.Kept.TryGetValue(a.Length, out var list)) Of<T>.Kept[a.Length] = list = new Stack<T[]>();
		list.Push(a);
	}

	// The same, for the lists of particles, which are kept up to a measure of their own
	public static T[] TakeList<T>(int n) where T : struct {
		T[] array = null;
		lock (locked) {
			if (Of<T>.Kept.TryGetValue(n, out var list) && list.Count > 0){ array = list.Pop(); keptLists -= (long) n * Of<T>.Size; listsReused++; }
			else listsMade++;
		}
		return array ?? new T[n];
	}

	// Lists beyond the limit are simply forgotten
	public static void GiveList<T>(T[] a) where T : struct {
		if (a == null || a.Length == 0) return;
		long bytes = (long) a.Length * Of<T>.Size; int round;
		lock (locked) { if (keptLists + bytes > MostLists) return; keptLists += bytes; round = dropped; }
		Task.Run(() => {
			Array.Clear(a, 0, a.Length);
			lock (locked) if (round == dropped) Put(a);
		});
	}

	// A list of `n` holding what `a` held; `a` is given back
	public static T[] Grown<T>(T[] a, int n) where T : struct {
		// A smaller `n` cuts off the end.
		var b = TakeList<T>(n); Array.Copy(a, b, Math.Min(a.Length, n)); GiveList(a);
		return b;
	}

	public static void GiveAll<T>(T[][] list) where T : struct {
		if (list == null) return;
		// The slots are nulled so the caller can't keep using grids now in the pool.
		for (int i = 0; i < list.Length; i++) { Give(list[i]); list[i] = null; }
	}

	public static Texture3D Volume(int side, TextureFormat format, FilterMode filter) {
		var key = side + " " + format;
		var texture = TakeTexture(key);
		if (texture != null) texturesReused++;
		else { texture = new Texture3D(side, side, side, format, false); texturesMade++; }
		keyOf[texture] = key;
		// Set again each time, since a reused texture may have been set otherwise.
		texture.wrapMode = TextureWrapMode.Repeat; texture.filterMode = filter;
		return texture;
	}

	// The same, for a texture of an exact GPU format
	public static Texture3D Volume(int side, GraphicsFormat format, FilterMode filter) {
		// The "g" keeps these keys apart from those of a `TextureFormat`.
		var key = side + " g" + format;
		var texture = TakeTexture(key);
		if (texture != null) texturesReused++;
		else { texture = new Texture3D(side, side, side, format, TextureCreationFlags.None); texturesMade++; }
		keyOf[texture] = key;
		texture.wrapMode = TextureWrapMode.Repeat; texture.filterMode = filter;
		return texture;
	}

	// A new one, with its name asked for the render thread, kept right away for later
	public static void PutByNew(int side, TextureFormat format, FilterMode filter) {
		var texture = new Texture3D(side, side, side, format, false) { wrapMode = TextureWrapMode.Repeat, filterMode = filter };
		keyOf[texture] = side + " " + format; texturesMade++;
		// `Apply` uploads it once so the graphics card has it before its name is asked.
		texture.Apply(false); Sending.Sent(texture); Give(texture);
	}

	public static void PutByNew(int side, GraphicsFormat format, FilterMode filter) {
		var texture = new Texture3D(side, side, side, format, TextureCreationFlags.None) { wrapMode = TextureWrapMode.Repeat, filterMode = filter };
		keyOf[texture] = side + " g" + format; texturesMade++;
		texture.Apply(false); Sending.Sent(texture); Give(texture);
	}

	// A kept texture, one whose native name is known if there is one
	static Texture3D TakeTexture(string key) {
		if (!textures.TryGetValue(key, out var list)) return null;
		
		// Only `Known` textures can go through `Sending.Put`, so one is searched for when the top
		// isn't.
		if (list.Count > 0 && !Sending.Known(list.Peek())) {
			
			Texture3D[] old = list.ToArray();
		
			for (int i = 0; i < old.Length; i++) { if (old[i] != null && Sending.Known(old[i])) {
				// `ToArray` lists the top first, so pushing from the last back keeps the order,
				// without the one taken and without destroyed ones.
				list.Clear(); for (int k = old.Length - 1; k >= 0; k--) { if (k != i && old[k] != null) {list.Push(old[k]);} } return old[i]; } }
		}
		
		// Destroyed textures compare equal to null and are passed over.
		while (list.Count > 0) { var t = list.Pop(); if (t != null) return t; }
		return null;
	}

	// Keeps a texture for later, up to a limit for each size and format; others are destroyed
	public static void Give(Texture3D t) {
		if (t == null) return;
		// Not made here: its name is forgotten, then it is destroyed.
		if (!keyOf.TryGetValue(t, out var key)) { Sending.Forget(t); UnityEngine.Object.Destroy(t); return; }
		if (!textures.TryGetValue(key, out var list)) textures[key] = list = new Stack<Texture3D>();
		// Forgotten before it's destroyed, so its name can't be sent again once the driver reuses
		// it.
		if (list.Count >= MostTextures) { keyOf.Remove(t); Sending.Forget(t); UnityEngine.Object.Destroy(t);
		} else list.Push(t);
	}

	// Drops everything kept: grids still being cleared are dropped too, once they're done
	public static void Drop() {
		lock (locked) {
			foreach (var a in drops) a();
			// Raising `dropped` keeps grids still being cleared from coming back into emptied
			// pools.
			kept = keptLists = 0L; dropped++;
		}
		Native.Drop();
		foreach (var list in textures.Values)
			foreach (var t in list) if (t != null) { Sending.Forget(t); UnityEngine.Object.Destroy(t); }
		// Textures handed out before this are unknown now and get destroyed when given back.
		textures.Clear(); keyOf.Clear();
	}

	static string Kinds() {
		string more = "";
		lock (locked)
			foreach (var a in says) more += a();
		return more;
	}

	public static string Report() {
		int volumes = 0;
		foreach (var list in textures.Values) volumes += list.Count;
		// Read under the lock, since the clearing tasks change them.
		long k, kl; lock (locked) { k = kept; kl = keptLists; }
		return (k / 1048576.0).ToString("F1") + " MB of grids, " + (kl / 1048576.0).ToString("F1") + " MB of lists of particles and " + volumes
			+ " volume textures kept for the next patches; so far " + reused + " grids, " + listsReused + " lists and " + texturesReused + " textures used again, "
			+ made + " grids, " + listsMade + " lists and " + texturesMade + " textures made new; " + Patches + " patches made (" + Riding + " riding on ships);" + Kinds();
	}
	
}
}
