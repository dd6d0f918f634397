/*
 * Loads every shader in a bundle into a table keyed by shader name, then hands out Kernel objects
 * built from those shaders and takes spent ones back for reuse. Get first pops a shelved kernel of
 * that name and resets its material from a pristine copy; otherwise it builds a new one and, for
 * names ending in "_release", attaches fixed values. Give shelves returned kernels. The
 * constructor fetches "mipdown" at once, and BuildMips uses it to fill the coarser levels of an
 * atlas. The static counters add up over all instances.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;

namespace LanriTo
{
	public sealed class Kernels
	{
		/// <summary>
		/// Fetched in the constructor, so a bundle without LanriTo/mipdown makes construction
		/// throw.
		/// </summary>
		private Kernel mipdown;
		/// <summary>
		/// Counts the atlas itself plus five coarser levels, so an atlas's Mip array holds Mips - 1
		/// entries.
		/// </summary>
		public const int Mips = 6;
		public static double GetMs;
		public static int GetNew;
		public static int GetKept;
		/// <summary>
		/// Keyed by the full shader name, which Has and Get build as "LanriTo/" + kernel.
		/// </summary>
		private readonly Dictionary<string, Shader> shaders = new Dictionary<string, Shader>();
		public int Count { get { return shaders.Count; } }
		/// <summary>
		/// Keyed by the short kernel name, without the prefix.
		/// </summary>
		private readonly Dictionary<string, Stack<Kernel>> spareKernels = new Dictionary<string, Stack<Kernel>>();
		/// <summary>
		/// One hidden, untouched material per kernel name; its properties are copied over a reused
		/// kernel's material.
		/// </summary>
		private readonly Dictionary<string, Material> asMade = new Dictionary<string, Material>();
		public Kernels(string bundlePath)
		{
			AssetBundle bundle = AssetBundle.LoadFromFile(bundlePath);
			if (bundle == null)
			{
				throw new Exception("the kernel bundle could not be loaded: " + bundlePath);
			}
			foreach (Shader shader in bundle.LoadAllAssets<Shader>())
			{
				this.shaders[shader.name] = shader;
			}
			// Unload(false) drops the bundle but keeps the shaders already loaded.
			bundle.Unload(false);
			this.mipdown = this.Get("mipdown");
		}
		public bool Has(string kernel)
		{
			Shader found;
			return this.shaders.TryGetValue("LanriTo/" + kernel, out found) && found != null && found.isSupported;
		}
		// run every kernel once, on scratch textures that are thrown away
		private bool warmed;
		public void Warm()
		{
			if (this.warmed)
			{
				return;
			}
			// The flag is set before any work, so a failure partway through is not retried.
			this.warmed = true;
			RenderTexture scratch = RenderTexture.GetTemporary(8, 8, 0, RenderTextureFormat.ARGBHalf);
			foreach (Shader shader in this.shaders.Values)
			{
				if (shader == null || !shader.isSupported)
				{
					continue;
				}
				// in release a kernel that has a release variant is left to that variant
				if (Tune.ViewRelease > 0.5f && this.shaders.ContainsKey(shader.name + "_release"))
				{
					continue;
				}
				// Each supported shader draws one 3-vertex triangle into an 8x8 half-float scratch
				// target, through a material destroyed straight after.
				Material m = new Material(shader);
				Graphics.SetRenderTarget(scratch);
				m.SetPass(0);
				Graphics.DrawProceduralNow(MeshTopology.Triangles, 3, 1);
				UnityEngine.Object.Destroy(m);
			}
			// Puts the render target back to the default before the scratch texture is released.
			Graphics.SetRenderTarget(null);
			RenderTexture.ReleaseTemporary(scratch);
		}
		// a pass: a kernel in the bundle, with its own resources
		public Kernel Get(string kernel)
		{
			Stopwatch watch = Stopwatch.StartNew();
			Kernel kept = null;
			Stack<Kernel> shelf;
			if (this.spareKernels.TryGetValue(kernel, out shelf))
			{
				// Entries that are null or have lost their material are popped and dropped until a
				// usable one turns up.
				while (shelf.Count > 0 && kept == null)
				{
					Kernel k = shelf.Pop();
					if (k == null || k.Mat == null)
					{
						continue;
					}
					// its settings are back at the maker's
					Material fresh;
					// The pristine material is made lazily, from the shader of the first kernel
					// reused under that name.
					if (!this.asMade.TryGetValue(kernel, out fresh) || fresh == null)
					{
						fresh = new Material(k.Mat.shader);
						fresh.hideFlags = HideFlags.HideAndDontSave;
						this.asMade[kernel] = fresh;
					}
					k.Mat.CopyPropertiesFromMaterial(fresh);
					k.WatchForget();
					kept = k;
					GetKept++;
				}
			}
			if (kept == null)
			{
				Shader shader;
				if (!this.shaders.TryGetValue("LanriTo/" + kernel, out shader))
				{
					throw new Exception("no kernel called " + kernel);
				}
				if (!shader.isSupported)
				{
					throw new Exception("this graphics system cannot run the kernel " + kernel);
				}
				kept = new Kernel(kernel, shader);
				GetNew++;
				// a release kernel says what the release froze
				if (kernel.EndsWith("_release", StringComparison.Ordinal))
				{
					kept.Fixed = ReleaseValues.Ids();
					if (kernel.StartsWith("view", StringComparison.Ordinal))
					{
						// For "view_nwin<n>_..." the digits between index 9 and the next
						// underscore give the window count, e.g. "view_nwin4_release" gives 4;
						// other view kernels keep 7.
						int n = 7;
						if (kernel.StartsWith("view_nwin", StringComparison.Ordinal))
						{
							int.TryParse(kernel.Substring(9, kernel.IndexOf('_', 9) - 9), out n);
						}
						// The edits below go into a copy, not the dictionary Ids returned.
						kept.Fixed = new Dictionary<int, Vector4>(kept.Fixed);
						kept.Fixed[Shader.PropertyToID("uNumWin")] = kept.Fixed[Shader.PropertyToID("uNumWin_f")] = new Vector4(n, 0f, 0f, 0f);
						if (kernel == "view_nof_release")
						{
							ReleaseValues.AddNearOverFar(kept.Fixed);
						}
						if (kernel.EndsWith("_alone_release", StringComparison.Ordinal))
						{
							ReleaseValues.AddNearAlone(kept.Fixed);
						}
					}
				}
			}
			// Only calls that return add to the time; a throw skips this line.
			GetMs += watch.Elapsed.TotalMilliseconds;
			return kept;
		}
		public void Give(List<Kernel> them)
		{
			if (them == null)
			{
				return;
			}
			foreach (Kernel k in them)
			{
				if (k == null || k.Mat == null)
				{
					continue;
				}
				Stack<Kernel> shelf;
				if (!this.spareKernels.TryGetValue(k.Name, out shelf))
				{
					this.spareKernels[k.Name] = shelf = new Stack<Kernel>();
				}
				// At most 24 kernels are shelved per name; any beyond that have their material
				// destroyed.
				if (shelf.Count < 24)
				{
					shelf.Push(k);
				}
				else
				{
					UnityEngine.Object.Destroy(k.Mat);
				}
			}
			// Empties the caller's list, since its kernels now belong to the shelves.
			them.Clear();
		}
		// the coarser copies of an atlas, filled top down
		public void BuildMips(Atlas a, bool most = false)
		{
			// Levels are made once and then reused; each halves every side with a floor of 1, e.g.
			// 64x64x32 gives 32x32x16 down to 2x2x1.
			if (a.Mip == null)
			{
				a.Mip = new Atlas[Mips - 1];
				for (int i = 1; i < Mips; i++)
				{
					a.Mip[i - 1] = new Atlas(Mathf.Max(1, a.X >> i), Mathf.Max(1, a.Y >> i), Mathf.Max(1, a.Z >> i), a.Format, a.Filter, a.Wrap, 0);
				}
			}
			Atlas used = a;
			Atlas[] made = a.Mip;
			a.Mip = null;
			for (int i = 1; i < Mips; i++)
			{
				Atlas d = made[i - 1];
				// Each level is read from the one just written. uMaxB is 0 unless most is set;
				// then it is 1 for the first level and 2 after.
				this.mipdown.Tex("uSrc", used).I3("uDstN", d.X, d.Y, d.Z).F("uMaxB", most ? (i == 1 ? 1f : 2f) : 0f).Run(new Atlas[] { d });
				used = d;
			}
			a.Mip = made;
		}
	}
}
