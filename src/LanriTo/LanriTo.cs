/*
 * Brand holds one piece of burning debris and derives from its age, fuel and solidity how strongly
 * it burns, its heat power and its radius. Settings holds the add-on's knobs. Load starts from the
 * host's quality preset and deluge flag. When the file exists, it hands the nodes to Tune, then
 * applies a quality named in the file, then the individual keys. Because the keys are read after
 * the preset, an explicit key overrides what any quality tier set.
 */
using System;
using System.Linq;
using UnityEngine;

namespace LanriTo
{
	public sealed class Brand
	{
		public Vector3 Pos, Vel;
		/// <summary>
		/// Defaults: Life is 10 and Fuel is 0.5, with Age counting up from 0.
		/// </summary>
		public float Age, Beta = 150f, Life = 10f, Fuel = 0.5f;
		public bool Solid, Landed;
		public IShard Shard;
		public bool NoShard;
		public Vector3 Spin;
		public float Down;
		public float Seed;
		public Quaternion Turn = Quaternion.identity;
		public float Reach = 0.5f;
		// ramps up over the first 0.2 seconds and back down towards the end of its life
		public float Out { get { return Mathf.Clamp01(this.Age / 0.2f) * Mathf.Clamp01(2.5f * (1f - this.Age / this.Life)); } }
		/// <summary>
		/// Solid debris burns at 3.8e6 per unit of fuel and the rest at 2.8e7, e.g. Fuel 0.5 at
		/// full Out, not solid, gives 1.4e7.
		/// </summary>
		public float Power { get { return this.Fuel * this.Out * (this.Solid ? 3.8e6f : 2.8e7f); } }
		/// <summary>
		/// Cube root of power over 4.2e6, with power floored at 2e5. For example, 1.4e7 gives about
		/// 1.49, and any power of 2e5 or less gives about 0.36.
		/// </summary>
		public float Radius { get { return Mathf.Pow(Mathf.Max(this.Power, 2e5f) / 4200000f, 0.33333334f); } }
	}

	// knobs
	public sealed class Settings
	{
		public int Reset;
		public float Wind;
		public int LightGrids;
		public bool Hold;
		// whether the settings file named a quality
		public bool QualitySaid;
		public float SlowestMs;
		public bool Enabled = true;
		/// <summary>
		/// These defaults match the "high" tier below.
		/// </summary>
		public int Nx = 64, Ny = 64, Nz = 64;
		public float Cell = 2f;
		public float RenderScale = 1f;
		public int Sweeps = 6;
		public int LightEvery = 1;
		public bool Deluge = true;
		public bool DrawFlame = true;
		public float Ev100 = 14.6f;
		public float ShadowAmb = 0.35f;
		public bool FastSun = true;
		public bool HideStockSmoke = true;
		public bool HideStockExplosions = true;
		public bool SlowOuter = true;
		public float WindFrom = 270f;
		public float Sor = 1.7f;
		public int GridSweeps = 2;
		public float Glare = 0.12f;
		public float SceneLight = 1f;
		public float Detail = 1f;
		public bool JoinSun = true;
		public bool Outer = true;
		public int SiteLevels = 2, ChaseLevels = 3, BlastLevels = 1;
		public bool Terrain = true;
		public bool Adaptive = true;
		public bool OnePass = true;
		public bool Chase = true;
		public float Linger = 120f;
		public int TrailWindows = 6;
		public bool Step = true;
		public bool Relight = true;
		public bool Draw = true;
		public string Quality = "high";
		public float StepRate = 66f;
		public int StepsAFrame = 3;
		public bool Spare = true;
		public bool Cut = true;
		public bool Sleep = true;
		public bool Depth = true;
		public int StepX = 1;
		public int LightX = 1;
		public int DrawX = 1;

		// sets every knob of a quality tier; an unknown name changes nothing
		public bool Preset(string q)
		{
			// Null becomes an empty string, which falls to the default case and returns false.
			string name = (q ?? "").Trim().ToLowerInvariant();
			switch (name)
			{
				case "lowest":
					// Each tier sets the same thirteen knobs; knobs outside that set keep their
					// current values.
					this.Nx = this.Ny = this.Nz = 24;
					this.Cell = 5f;
					this.RenderScale = 0.4f;
					this.Sweeps = 1;
					this.LightEvery = 1;
					this.SiteLevels = 1;
					this.ChaseLevels = 1;
					this.Sor = 1.7f;
					this.TrailWindows = 1;
					this.StepRate = 66f;
					this.StepsAFrame = 1;
					this.SlowestMs = 85f;
					break;
				case "low":
					this.Nx = this.Ny = this.Nz = 32;
					this.Cell = 3.5f;
					this.RenderScale = 0.5f;
					this.Sweeps = 2;
					this.LightEvery = 1;
					this.SiteLevels = 2;
					this.ChaseLevels = 2;
					this.Sor = 1.7f;
					this.TrailWindows = 2;
					this.StepRate = 66f;
					this.StepsAFrame = 2;
					this.SlowestMs = 30f;
					break;
				case "medium":
					this.Nx = this.Ny = this.Nz = 48;
					this.Cell = 2.5f;
					this.RenderScale = 0.5f;
					this.Sweeps = 3;
					this.LightEvery = 1;
					this.SiteLevels = 2;
					this.ChaseLevels = 2;
					this.Sor = 1.7f;
					this.TrailWindows = 4;
					this.StepRate = 66f;
					this.StepsAFrame = 2;
					this.SlowestMs = 14f;
					break;
				case "high":
					this.Nx = this.Ny = this.Nz = 64;
					this.Cell = 2f;
					this.RenderScale = 1f;
					this.Sweeps = 6;
					this.LightEvery = 1;
					this.SiteLevels = 2;
					this.ChaseLevels = 2;
					this.Sor = 1.7f;
					this.TrailWindows = 6;
					this.StepRate = 66f;
					this.StepsAFrame = 3;
					this.SlowestMs = 5.2f;
					break;
				default:
					return false;
			}
			// Quality is stored trimmed and lower-cased, and only for a recognised tier.
			this.Quality = q.Trim().ToLowerInvariant();
			return true;
		}

		public static Settings Load(string path)
		{
			Settings s = new Settings();
			// If the host's quality is not a known tier, the field defaults (the "high" values)
			// stand.
			s.Preset(SmokeFlight.HostQuality);
			s.Deluge = SmokeFlight.HostDeluge;
			if (!System.IO.File.Exists(path))
			{
				return s;
			}
			// Tune gets the root node first and then, if there is one, the LANRITO child; the
			// keys below are read from the child when it exists.
			ConfigNode node = ConfigNode.Load(path);
			Tune.Load(node);
			if (node != null && node.HasNode("LANRITO"))
			{
				node = node.GetNode("LANRITO");
				Tune.Load(node);
			}
			// With no node loaded, the host preset and deluge flag are all that apply.
			if (node == null)
			{
				return s;
			}
			string quality = node.GetValue("quality");
			// An unknown quality is logged and leaves the host's preset in place.
			if (quality != null && !s.Preset(quality))
			{
				Debug.Log("[LanriTo] quality = " + quality + " is not one of lowest, low, medium, high");
			}
			// True whenever the key is present, even when its value was not a known tier.
			s.QualitySaid = quality != null;
			// A key that is absent keeps the value from the preset or the field default.
			node.TryGetValue("reset", ref s.Reset);
			node.TryGetValue("depth", ref s.Depth);
			node.TryGetValue("sleep", ref s.Sleep);
			node.TryGetValue("cut", ref s.Cut);
			node.TryGetValue("spare", ref s.Spare);
			node.TryGetValue("stepRate", ref s.StepRate);
			node.TryGetValue("stepsAFrame", ref s.StepsAFrame);
			node.TryGetValue("draw", ref s.Draw);
			node.TryGetValue("enabled", ref s.Enabled);
			node.TryGetValue("cellsX", ref s.Nx);
			node.TryGetValue("cellsY", ref s.Ny);
			node.TryGetValue("cellsZ", ref s.Nz);
			node.TryGetValue("cell", ref s.Cell);
			node.TryGetValue("renderScale", ref s.RenderScale);
			node.TryGetValue("sweeps", ref s.Sweeps);
			node.TryGetValue("lightEvery", ref s.LightEvery);
			node.TryGetValue("deluge", ref s.Deluge);
			node.TryGetValue("drawFlame", ref s.DrawFlame);
			node.TryGetValue("ev100", ref s.Ev100);
			node.TryGetValue("shadowAmb", ref s.ShadowAmb);
			node.TryGetValue("trailWindows", ref s.TrailWindows);
			node.TryGetValue("fastSun", ref s.FastSun);
			node.TryGetValue("chase", ref s.Chase);
			node.TryGetValue("onePass", ref s.OnePass);
			node.TryGetValue("outer", ref s.Outer);
			node.TryGetValue("siteLevels", ref s.SiteLevels);
			node.TryGetValue("chaseLevels", ref s.ChaseLevels);
			node.TryGetValue("joinSun", ref s.JoinSun);
			node.TryGetValue("detail", ref s.Detail);
			node.TryGetValue("sceneLight", ref s.SceneLight);
			node.TryGetValue("glare", ref s.Glare);
			node.TryGetValue("sor", ref s.Sor);
			node.TryGetValue("lightGrids", ref s.LightGrids);
			node.TryGetValue("gridSweeps", ref s.GridSweeps);
			node.TryGetValue("wind", ref s.Wind);
			node.TryGetValue("windFrom", ref s.WindFrom);
			node.TryGetValue("slowOuter", ref s.SlowOuter);
			node.TryGetValue("hideStockExplosions", ref s.HideStockExplosions);
			node.TryGetValue("terrain", ref s.Terrain);
			node.TryGetValue("hideStockSmoke", ref s.HideStockSmoke);
			node.TryGetValue("linger", ref s.Linger);
			return s;
		}
	}
}
