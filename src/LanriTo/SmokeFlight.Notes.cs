/*
 * Builds one-line diagnostic text about the smoke simulation's windows, sources, timings and
 * trails, and writes per-window field files and a cost picture on request. CostNote and
 * PictureNote copy a render texture back from the card into a float texture that each keeps and
 * reuses, then reduce its four-float pixels to averages, shares and extremes. Describe joins the
 * window, emitter and budget figures, adds PictureNote and per-window read-backs only when measure
 * is true, and then zeroes the static jet-sum and camera counters, so each line covers the span
 * since the previous call. CardTiming steps a small test simulation in slices of a frame's time
 * until its timing settles or two seconds are spent.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using Unity.Collections;
using UnityEngine;
using Debug = UnityEngine.Debug;
using Path = System.IO.Path;
using File = System.IO.File;
namespace LanriTo {
	public sealed partial class SmokeFlight : MonoBehaviour {
		public readonly List<Window> Windows = new List<Window>();
		/// <summary>
		/// Maps a window to its outer window; ColumnNote looks up the standing window's entry here.
		/// </summary>
		readonly Dictionary<Window, Window> outer = new Dictionary<Window, Window>();
		public readonly List<Jet> Jets = new List<Jet>();
		public readonly List<Blast> Blasts = new List<Blast>();
		public readonly List<Thump> Thumps = new List<Thump>();
		public readonly List<Spout> Spouts = new List<Spout>();
		public readonly List<NukeBurst> Nukes = new List<NukeBurst>();
		public readonly Tubes Tubes = new Tubes();
		readonly Stopwatch srcWatch = new Stopwatch();
		readonly Stopwatch watch = new Stopwatch();
		readonly List<Window> order = new List<Window>();
		readonly List<int> parts = new List<int>();
		readonly List<KeyValuePair<Window, Window>> links = new List<KeyValuePair<Window, Window>>();
		public readonly List<Jet> Said = new List<Jet>();
		readonly List<Jet> engineJets = new List<Jet>();
		public readonly List<Puff> Puffs = new List<Puff>();
		// The march's cost a pixel from the last cost map, painted to a PNG when a path is given; with the split test on,
		// the squares with and without the split compared, whichever way up gives the larger gap.
		public string CostNote(string pngPath) {
			// Returns before any texture is made, so calling this before the first cost map costs
			// nothing.
			if (lastCost == null) return "no cost map yet";
			int w = lastCost.width, h = lastCost.height;
			// The float copy is made on the first call and kept for later calls rather than made
			// afresh each time.
			if (lastCostCopy == null) lastCostCopy = new Texture2D(w, h, TextureFormat.RGBAFloat, false, true);
			// ReadPixels reads from whichever render texture is active, so the cost map is made
			// active for the copy and the previous one is put back straight after.
			RenderTexture was = RenderTexture.active;
			RenderTexture.active = lastCost;
			lastCostCopy.ReadPixels(new Rect(0, 0, w, h), 0, 0, false);
			RenderTexture.active = was;
			// RGBAFloat gives four floats a pixel; channel 0 is not used here, and channels 1, 2
			// and 3 hold loop turns, samples looked at and samples shaded in full.
			NativeArray<float> c = lastCostCopy.GetRawTextureData<float>();
			int count = c.Length / 4;
			double loopSum = 0, lookSum = 0, fullSum = 0; float most = 0;
			int over100 = 0, over30 = 0;
			Texture2D pic = new Texture2D(w, h, TextureFormat.RGB24, false);
			Color32[] px = new Color32[count];
			for (int p = 0; p < count; p++) {
				float loops = c[4 * p + 1], looks = c[4 * p + 2], shaded = c[4 * p + 3];
				loopSum += loops; lookSum += looks; fullSum += shaded;
				most = Mathf.Max(most, shaded);
				if (looks > 100) over100++;
				if (shaded > 30) over30++;
				// Maps shaded counts onto a black, blue, green, yellow, white ramp that saturates
				// at 120; for example, 45 gives s = 0.375, which is halfway from blue to green.
				float s = Mathf.Clamp01(shaded / 120f);
				Color col = s < 0.25f ? Color.Lerp(Color.black, Color.blue, s / 0.25f)
					: s < 0.5f ? Color.Lerp(Color.blue, Color.green, (s - 0.25f) / 0.25f)
					: s < 0.75f ? Color.Lerp(Color.green, Color.yellow, (s - 0.5f) / 0.25f)
					: Color.Lerp(Color.yellow, Color.white, (s - 0.75f) / 0.25f);
				px[p] = col;
			}
			pic.SetPixels32(px); pic.Apply(false);
			// A null path skips the file, and any write error is swallowed so the text is still
			// returned.
			try { if (pngPath != null) File.WriteAllBytes(pngPath, pic.EncodeToPNG()); }
			catch (Exception) { }
			// The picture texture is made fresh on every call and destroyed here once encoded.
			Destroy(pic);
			string split = "";
			// Runs only when the split test is on (above 0.5, so it also serves as the square size
			// in picture pixels) and a picture size has been recorded.
			if (Tune.SplitTest > 0.5f && lastCostW > 0) {
				double worst = -1;
				// Tries the rows as read (flip 0) and mirrored top to bottom (flip 1).
				for (int flip = 0; flip < 2; flip++) {
					double[] loopsIn = new double[2], looksIn = new double[2], fullIn = new double[2]; int[] cells = new int[2];
					for (int y = 0; y < h; y++)
						for (int x = 0; x < w; x++) {
							// Maps the cost pixel's centre into the picture's pixels and then into
							// square units; for example, w = 960, lastCostW = 1920 and x = 10 give
							// sx = 21, and a square size of 16 gives 1.3125.
							float sx = (x + 0.5f) * lastCostW / w, sy = ((flip == 0 ? y : h - 1 - y) + 0.5f) * lastCostH / h;
							sx /= Tune.SplitTest; sy /= Tune.SplitTest;
							// Distance to the nearest square edge, back in picture pixels; 1.3125
							// gives min(0.3125, 0.6875) × 16 = 5, so that pixel is kept.
							float edgeX = Mathf.Min(sx - Mathf.Floor(sx), Mathf.Ceil(sx) - sx) * Tune.SplitTest;
							float edgeY = Mathf.Min(sy - Mathf.Floor(sy), Mathf.Ceil(sy) - sy) * Tune.SplitTest;
							// Pixels within 3 picture pixels of a square's edge are left out so
							// that blending across the border does not mix the two kinds.
							if (edgeX < 3 || edgeY < 3) continue;
							// Checkerboard parity: an odd sum of the square indices counts as
							// "with" (1) and an even sum as "without" (0); squares (1, 0) give 1.
							int sq = ((int)Mathf.Floor(sx) + (int)Mathf.Floor(sy)) % 2 != 0 ? 1 : 0;
							int at = 4 * (y * w + x);
							loopsIn[sq] += c[at + 1]; looksIn[sq] += c[at + 2]; fullIn[sq] += c[at + 3]; cells[sq]++;
						}
					// A flip that leaves either kind of square empty is skipped, since no means
					// can be taken for it.
					if (cells[0] == 0 || cells[1] == 0) continue;
					// The gap adds the differences in mean samples looked at and mean loop turns;
					// shaded-in-full counts are reported but play no part in choosing the flip.
					double gap = Math.Abs(looksIn[0] / cells[0] - looksIn[1] / cells[1]) + Math.Abs(loopsIn[0] / cells[0] - loopsIn[1] / cells[1]);
					if (gap > worst) {
						worst = gap;
						split = "; squares without: " + (loopsIn[0] / cells[0]).ToString("F0") + " turns, " + (looksIn[0] / cells[0]).ToString("F1") + " looked at, " + (fullIn[0] / cells[0]).ToString("F1") + " in full"
							+ "; squares with: " + (loopsIn[1] / cells[1]).ToString("F0") + " turns, " + (looksIn[1] / cells[1]).ToString("F1") + " looked at, " + (fullIn[1] / cells[1]).ToString("F1") + " in full";
					}
				}
			}
			// Averages divide by every pixel in the map, whereas the square figures divide only by
			// the pixels kept.
			return "march cost a pixel: " + (loopSum / count).ToString("F0") + " turns of the loop, " + (lookSum / count).ToString("F1") + " samples looked at, "
				+ (fullSum / count).ToString("F1") + " shaded in full; " + (100.0 * over100 / count).ToString("F1") + "% of pixels look at over 100 samples, "
				+ (100.0 * over30 / count).ToString("F1") + "% shade over 30 in full, the most " + most.ToString("F0") + "; picture " + lastCostW + " x " + lastCostH + split;
		}
		// The last smoke picture read back: how much of the screen lets under 90% and under 30% through, the least, and the brightest pixel.
		string PictureNote() {
			if (lastSmoke == null) return "no smoke picture drawn yet";
			// Made once from the first smoke picture's size and reused on later calls.
			if (lastSmokeCopy == null) lastSmokeCopy = new Texture2D(lastSmoke.width, lastSmoke.height, TextureFormat.RGBAFloat, false, true);
			RenderTexture was = RenderTexture.active;
			RenderTexture.active = lastSmoke;
			lastSmokeCopy.ReadPixels(new Rect(0, 0, lastSmoke.width, lastSmoke.height), 0, 0, false);
			RenderTexture.active = was;
			NativeArray<float> c = lastSmokeCopy.GetRawTextureData<float>();
			int count = c.Length / 4, under09 = 0, under03 = 0;
			// least starts at 1, so a picture with no pixel below full transmittance reports 1.
			float least = 1, brightest = 0;
			// Steps four floats at a time; the alpha channel is read as the share of light let
			// through, and the RGB channels are weighted with the Rec. 709 luminance coefficients.
			for (int p = 0; p < c.Length; p += 4) {
				float lum = 0.2126f * c[p] + 0.7152f * c[p + 1] + 0.0722f * c[p + 2], through = c[p + 3];
				if (through < 0.9f) under09++;
				if (through < 0.3f) under03++;
				if (through < least) least = through;
				if (lum > brightest) brightest = lum;
			}
			return "smoke picture: " + (100f * under09 / count).ToString("F1") + "% of the screen lets under 90% through, " + (100f * under03 / count).ToString("F1")
				+ "% under 30%, least " + least.ToString("F3") + ", brightest " + brightest.ToString("F0") + " cd/m2";
		}
		// Per row of the standing window and its outer window: smoke kg/m and the air going up and down in thousand m3/s.
		public string ColumnNote() {
			if (Site == null) return "no standing window";
			System.Text.StringBuilder n = new System.Text.StringBuilder();
			// When there is no outer window, o stays null and the loop below skips it.
			Window o; outer.TryGetValue(Site, out o);
			foreach (Window w in new Window[] { Site, o }) {
				// Skips a window that is no longer in Windows even if the outer map still names
				// it.
				if (w == null || !Windows.Contains(w)) continue;
				// Column fills three arrays indexed by row, and the loop below reads up and dn at
				// bk's indices.
				float[] bk, up, dn; w.Sim.Column(out bk, out up, out dn);
				n.Append(w == Site ? "standing window" : "; its outer window")
				 .Append(" (cells of ").Append(w.Sim.H.ToString("0.#"))
				 .Append(" m, floor at ").Append(w.Sim.Origin.y.ToString("F0"))
				 .Append(" m), row: smoke kg/m, air up and down in thousand m3/s:");
				// The standing window lists every second row to keep the line shorter; the outer
				// window lists every row.
				int rows = bk.Length; int step = w == Site ? 2 : 1;
				for (int y = 0; y < rows; y += step)
					n.Append(' ').Append(y).Append(": ").Append(bk[y].ToString("F2")).Append(' ')
					 .Append((up[y] * 0.001f).ToString("F0")).Append(' ').Append((dn[y] * 0.001f).ToString("F0")).Append(',');
			}
			return n.ToString();
		}
		// One file per window and one per live spout's parcels; a failed write is noted in the line rather than thrown.
		public string DumpFields(string prefix, float time) {
			System.Text.StringBuilder n = new System.Text.StringBuilder();
			int i = 0;
			foreach (Window w in Windows) {
				// Role code passed to Dump: 0 standing, 1 follower, 2 outer, 3 other; the standing
				// test comes first, so a window that is both standing and follower counts as
				// standing.
				int r = w == Site ? 0 : w == Chase ? 1 : IsOuter(w) ? 2 : 3;
				string path = prefix + "_w" + i + (r == 2 ? "_outer" : r == 1 ? "_follower" : r == 0 ? "_standing" : "_other") + ".fld";
				try { w.Sim.Dump(path, r, w.Level, time); n.Append(Path.GetFileName(path)).Append(' '); }
				catch (Exception ex) { n.Append("(window ").Append(i).Append(" not written: ").Append(ex.Message).Append(") "); }
				// The index rises even after a failed write, so the number in the file name always
				// matches the window's position in Windows.
				i++;
			}
			int j = 0;
			// Only spouts with live, unfinished parcels are dumped, and j counts just those, so a
			// file's number need not match the spout's index.
			foreach (Spout sp in Spouts) if (sp != null && sp.Parts != null && !sp.Parts.Done) {
				string path = prefix + "_parts" + j + ".fpts";
				try { sp.Parts.Dump(path); n.Append(Path.GetFileName(path)).Append(' '); }
				catch (Exception ex) { n.Append("(parcels ").Append(j).Append(" not written: ").Append(ex.Message).Append(") "); }
				j++;
			}
			return n.ToString();
		}
		readonly Dictionary<int, float> screensTaken = new Dictionary<int, float>();
		readonly Dictionary<int, Vector3d> screenFrom = new Dictionary<int, Vector3d>();
		readonly Dictionary<int, int> pelletsOut = new Dictionary<int, int>();
		readonly List<Pellet> pellets = new List<Pellet>();
		readonly List<HitPuff> hits = new List<HitPuff>();
		readonly List<Mist> mists = new List<Mist>();
		readonly List<Puff> mistPuffs = new List<Puff>();
		readonly List<Mist> mistOf = new List<Mist>();
		readonly List<Window> shareChain = new List<Window>(), padChain = new List<Window>();
		// The windows, their sources and smoke, the timings and the trails in one line; the jet sums' and camera's counters start again after it.
		public string Describe(bool measure = true) {
			System.Text.StringBuilder n = new System.Text.StringBuilder();
			// Hidden stock effects are shown as 0 whenever hiding is off, whatever the counter
			// holds.
			n.Append("windows ").Append(Windows.Count).Append(", jets ").Append(Jets.Count).Append(", blasts ").Append(Blasts.Count)
			 .Append(", stock smoke effects hidden ").Append(Sources.HideStockSmoke ? Sources.StockHidden : 0)
			 .Append(", made sources have given ").Append(FluidSim.GivenGas.ToString("F0")).Append(" kg of gas with ").Append(FluidSim.GivenWhite.ToString("F1")).Append(" kg of white smoke so far")
			 .Append(", passes drawn last frame ").Append(PassesLastFrame);
			foreach (Window w in Windows) {
				// Here the follower test comes before standing, the reverse of DumpFields, so a
				// window that is both is labelled differently in the two outputs.
				n.Append("; ").Append(w == Chase ? "follower" : w == Site ? "standing" : IsOuter(w) ? "outer" : "other")
				 .Append(" window (").Append(w.Sim.H).Append(" m cells) at ").Append(w.Sim.Origin.ToString("F0"))
				 .Append(w.Sim.Ground ? " on the ground" : " in the air")
				 .Append(w.Asleep ? ", asleep" : "").Append(", ").Append(w.GroundNote())
				 .Append(", sources ").Append(w.Fed).Append(", a step ").Append(w.Sim.StepPasses)
				 .Append(" passes, lit ").Append(w.LightPasses).Append(" passes");
				// Budget figures come only when FluidSim.Budget is set; the "outside the finer
				// windows" part is added only for windows that report finer windows inside them.
				if (FluidSim.Budget) n.Append(", white smoke by the books: holds ").Append(w.Sim.BNow.ToString("F1"))
					.Append(" kg (").Append(w.Sim.BSolid.ToString("F1")).Append(" of it in solid cells), sources and burning ")
					.Append(w.Sim.BReact.ToString("F1")).Append(", carrying ").Append(w.Sim.BCarried.ToString("F1")).Append(" where owed ").Append(w.Sim.BOwed.ToString("F1"))
					.Append(", between steps ").Append(w.Sim.BBetween.ToString("F1")).Append(", told ").Append(w.Sim.BGiven.ToString("F1")).Append(" kg")
					.Append(w.Sim.BHasFine ? ", outside the finer windows: holds " + w.Sim.BNowU.ToString("F1") + ", sources and burning " + w.Sim.BReactU.ToString("F1")
					 + ", carrying " + w.Sim.BCarriedU.ToString("F1") + ", between steps " + w.Sim.BBetweenU.ToString("F1") + " kg" : "")
					.Append(", the ground's cells: the carrying left ").Append(w.Sim.BIntoSolid.ToString("F1"))
					.Append(", the copies ").Append(w.Sim.BSolidCopies.ToString("F1")).Append(" kg, the hold made ").Append(w.Sim.BHoldMade.ToString("F1"))
					.Append(", its blocks' take-back ").Append(w.Sim.BHoldTake.ToString("F1")).Append(" kg")
					.Append(", the sources' white under the land ").Append(w.Sim.BToldLand.ToString("F1")).Append(" kg")
					.Append(", beside open air the carrying left ").Append(w.Sim.BIntoSide.ToString("F1")).Append(", the copies ").Append(w.Sim.BCopiesSide.ToString("F1")).Append(" kg");
				foreach (Emitter e in w.Sim.Emitters) {
					// The sign of Length picks the kind: positive is a jet, negative a wall jet
					// and zero a burst; "thick" prints minus Length, so a wall jet's thickness
					// comes out positive.
					n.Append(" [").Append(e.Length > 0 ? "jet" : e.Length < 0 ? "wall jet" : "burst").Append(" at ").Append(e.Pos.ToString("F1")).Append(" thick ").Append((-e.Length).ToString("F1")).Append(" r ").Append(e.Radius.ToString("F1")).Append(" m, ").Append(e.Speed.ToString("F0")).Append(" m/s, +")
					 .Append(e.T.ToString("F0")).Append(" K, white ").Append(e.White.ToString("F1")).Append(", soot ").Append(e.Soot.ToString("F2")).Append(", vapour ")
					 .Append(e.Vapor.ToString("F0")).Append(", water ").Append(e.Water.ToString("F0")).Append(" g/kg]");
				}
				// With measure false, no readback from the card is attempted for this window.
				if (measure) {
					try {
						float max, to005, to05; w.Light.Stats(out max, out to005, out to05);
						n.Append(", holds smoke: extinction up to ").Append(max.ToString("F2"))
						 .Append("/m, ").Append((to005 / 1000f).ToString("F0")).Append(" thousand m3 over 0.05/m, ")
						 .Append((to05 / 1000f).ToString("F0")).Append(" thousand over 0.5/m");
					} catch (Exception x) { n.Append(", (smoke could not be read back: ").Append(x.Message).Append(")"); }
					// Only level-0 windows add their field note.
					if (w.Level == 0) {
						try { n.Append(", ").Append(w.Sim.Note()); }
						catch (Exception x) { n.Append(", (fields not read: ").Append(x.Message).Append(")"); }
					}
				}
			}
			// The picture note is wrapped so that a failed read-back becomes text instead of
			// losing the whole line.
			if (measure) {
				try { n.Append("; ").Append(PictureNote()); }
				catch (Exception x) { n.Append("; (picture not read: ").Append(x.Message).Append(")"); }
			}
			n.Append("; CPU ms: step ").Append(StepMs.ToString("F2")).Append(", sources ").Append(SourcesMs.ToString("F2")).Append(" (jet sums ").Append(JetMs.ToString("F2")).Append("), light ").Append(LightMs.ToString("F2"))
			 .Append(", draw ").Append(DrawMs.ToString("F2"));
			n.Append("; jet sums since last said ").Append(FluidSim.JetSums).Append(" (").Append(FluidSim.JetFastSums).Append(" from the integral), ").Append(FluidSim.JetPoints).Append(" lattice points looked at");
			if (FluidSim.JetChecked > 0) n.Append(", ").Append(FluidSim.JetChecked).Append(" checked against the full sum, worst ").Append((100.0 * FluidSim.JetWorst).ToString("+0.000;-0.000")).Append("%");
			// Counters are cleared only after they have been written, so the next line covers only
			// the jet sums since this one.
			FluidSim.JetSums = 0; FluidSim.JetFastSums = 0; FluidSim.JetPoints = 0; FluidSim.JetChecked = 0; FluidSim.JetWorst = 0;
			n.Append("; outer and trail windows stepped a frame: up to ").Append(StepsNow);
			n.Append("; the camera put back before the smoke's picture in ").Append(SmokeCamera.OffFrames).Append(" frames since last said, by up to ")
			 .Append(SmokeCamera.OffMost.ToString("F2")).Append(" m").Append(Tune.DrawnCamera > 0.5f ? " (the picture made from where the scene was drawn)" : " (and the picture made from there: Tune.DrawnCamera 0)");
			// Camera correction counters are likewise cleared once reported.
			SmokeCamera.OffFrames = 0; SmokeCamera.OffMost = 0;
			n.Append("; missile trails ").Append(Tubes.Count).Append(" (").Append(Tubes.NodeCount).Append(" nodes, ").Append(Tubes.Fed).Append(" motors' frames fed")
			 .Append(", ").Append(Tubes.PuffCount).Append(" hits' puffs now, ").Append(Tubes.Puffed).Append(" laid as tubes (").Append(Tubes.Merged).Append(" more into young ones) and ").Append(HitsLaid).Append(" into windows; fires' pushes laid ").Append(FirePushes)
			 .Append(", still fires' columns ").Append(Tubes.ColumnCount).Append(Tubes.ColumnCount > 0 ? " (the last fed " + Tubes.ColumnQ.ToString("0") + " kW, its foot " + Tubes.ColumnFoot.ToString("0.0") + " m up, the fire " + Tubes.ColumnR.ToString("0.00") + " m round)" : "")
			 .Append(", leaks' mists ").Append(Tubes.LeakCount).Append(" (").Append(Tubes.LeaksFed).Append(" frames fed")
			 .Append(Tubes.LeaksFed > 0 ? ", the last " + Tubes.LeakKgsLast.ToString("F2") + " kg/s of mist evaporating in " + Tubes.LeakEvapLast.ToString("F1") + " s" : "").Append(")")
			 .Append(Tubes.Failed ? ", STOPPED after an error" : "")
			 .Append("; last picture: ").Append(Tubes.Segments).Append(" segments, ").Append(Tubes.Lit).Append(" nodes lit, ").Append(Tubes.Entries)
			 .Append(" tile entries (").Append(Tubes.EntriesCoarse).Append(" of them coarse tiles')")
			 .Append(" and ").Append(Tubes.EntriesShadow).Append(" of shadows' tiles")
			 .Append("; processor ms: prepared ").Append(Tubes.PrepMs.ToString("F2")).Append(" (binned ").Append(Tubes.BinMs.ToString("F2")).Append(", handed over ").Append(Tubes.UpMs.ToString("F2")).Append("), kernels run ").Append(Tubes.RunMs.ToString("F2"));
			n.Append("; guns' frames laid ").Append(GunsLaid).Append(" (as puffs ").Append(GunPuffs).Append(", streams ").Append(GunStreams).Append(", into windows ").Append(GunWindows).Append(")");
			n.Append("; light table ").Append(Tubes.TableNote).Append("; ").Append(Tubes.LumpNote).Append(")");
			return n.ToString();
		}
		/// <summary>
		/// CardMs holds the card's step time in milliseconds.
		/// </summary>
		public static float CardMs = -1f; // -1 means not measured
		public static string MeasureNote = "";
		public static float CardLastMs = -1f;
		/// <summary>
		/// Looks up a non-public instance field by name through reflection; the result is null if
		/// FXMonger has no such field.
		/// </summary>
		static readonly FieldInfo stockBlasts = typeof(FXMonger).GetField("explosionObjects", BindingFlags.Instance | BindingFlags.NonPublic);
		public static string HostQuality = "high";
		public static bool HostDeluge = true;
		public static float HostSteam = 1, HostHangs = 1;
		public static bool HostOn = true;
		public static float HostFlamesAt = -100; // -100 when off
		public static float HostHumidity = -1f; // -1 when there is no terrain
		public static Vector3 HostDustTint = new Vector3(0.97f, 0.92f, 0.84f);
		static readonly List<Jet> noJets = new List<Jet>();
		static readonly Vector3 NukeColour = new Vector3(0.92f, 0.64f, 0.42f);
		static int shardFrame = -1;
		readonly Stopwatch profClock = new Stopwatch();
		readonly Stopwatch tickClock = new Stopwatch();
		/// <summary>
		/// Paired by index with tickMs: a name and its milliseconds share a slot, and there are 24
		/// slots.
		/// </summary>
		readonly string[] tickNames = new string[24];
		readonly double[] tickMs = new double[24];
		float slowTickLogged = -10f;
		readonly List<Window> keepers = new List<Window>();
		readonly List<string> partNames = new List<string>(); readonly Dictionary<string, double> partMs = new Dictionary<string, double>();
		readonly Stopwatch partClock = new Stopwatch();
		string happened = "";
		readonly Stopwatch firstClock = new Stopwatch();
		readonly List<Window> farOrder = new List<Window>(), leave = new List<Window>(), shadeAll = new List<Window>(), turns = new List<Window>(), ranked = new List<Window>();
		readonly List<Window> litOrder = new List<Window>();
		float guardScale = 1, guardEvery = 2; readonly Stopwatch guardClock = new Stopwatch();
		public string LastProfile = "";
		/// <summary>
		/// Larger Turn first.
		/// </summary>
		static readonly Comparison<Window> ByTurn = (Window a, Window b) => { return b.Turn.CompareTo(a.Turn); };
		/// <summary>
		/// Coarsest cells first.
		/// </summary>
		static readonly Comparison<Window> ByCoarseness = (Window a, Window b) => { return b.Sim.H.CompareTo(a.Sim.H); };
		/// <summary>
		/// Nearest first; at equal nearness the finer cells come first.
		/// </summary>
		static readonly Comparison<Window> ByNearness = (Window a, Window b) => { int n = a.Near.CompareTo(b.Near); return n != 0 ? n : a.Sim.H.CompareTo(b.Sim.H); };
		// The finest cells first, then by rank, then the nearest.
		static readonly Comparison<Window> ByFineness = (Window a, Window b) => { int n = a.Sim.H.CompareTo(b.Sim.H); if (n != 0) return n; n = Rank(a).CompareTo(Rank(b)); return n != 0 ? n : a.Near.CompareTo(b.Near); };
		#region Cards
		// Times a small test simulation's steps on the card, a share of milliseconds at a call.
		public sealed class CardTiming
		{
			/// <summary>
			/// Set to null by Release, after which Run returns true at once.
			/// </summary>
			FluidSim sim;
			readonly int repeat;
			/// <summary>
			/// best stays at MaxValue until a timed step finishes; spent adds up the timed
			/// milliseconds over all calls.
			/// </summary>
			double best = double.MaxValue, spent;
			/// <summary>
			/// settled counts consecutive steps within 10% of the best so far, and primed records
			/// that the untimed warm-up step has run.
			/// </summary>
			int n, settled; bool primed;
			public bool Done;
			/// <summary>
			/// Reads -1 until a step has been timed, or after a step has thrown.
			/// </summary>
			public float Best { get { return best == double.MaxValue ? -1 : (float)best; } }
			public int Steps { get { return n; } }
			public string Note { get { return note.ToString(); } }
			readonly System.Text.StringBuilder note = new System.Text.StringBuilder();
			public CardTiming(Kernels k, int slow) {
				// repeat is 32 times the slow factor, with a floor of 1 on the factor: slow 0
				// gives 32 and slow 3 gives 96.
				sim = new FluidSim(k, 32, 32, 32, 3.5f, 2); repeat = 32 * Mathf.Max(1, slow);
			}
			// Steps until two seconds are spent, or 0.6 s with at least six steps and the last five within 10% of the best;
			// a call stops once shareMs have gone by.
			public bool Run(float shareMs) {
				// Returning true for a finished or released timer lets a caller keep calling until
				// it gets true.
				if (Done || sim == null) return true;
				Stopwatch own = Stopwatch.StartNew(), step = new Stopwatch();
				// The global Kernel.Repeat is swapped for this timer's value during the run and
				// restored in finally, even when a step throws.
				int prior = Kernel.Repeat; Kernel.Repeat = repeat;
				try {
					Atlas.Sync(sim.Vel.Tex);
					// The first call runs one untimed step, so one-time costs do not count toward
					// best.
					if (!primed) { sim.Step(0.033333335f, 2); Atlas.Sync(sim.Vel.Tex); primed = true; }
					TimeSpan at;
					do {
						// Each step is timed together with the Atlas.Sync call that follows it.
						step.Reset(); step.Start(); sim.Step(0.033333335f, 2); Atlas.Sync(sim.Vel.Tex); at = step.Elapsed;
						double cost = at.TotalMilliseconds; spent += cost; best = Math.Min(best, cost);
						// best is updated before the comparison, so a new best always counts as
						// settled; with best at 10 ms, 10.9 ms adds one and 11.2 ms resets the
						// count to 0.
						settled = cost <= 1.1 * best ? settled + 1 : 0;
						// Notes the first four costs and then every 16th, keeping the note short
						// on long runs.
						if (n < 4 || n % 16 == 0) note.Append(cost.ToString("F1")).Append(' ');
						n++;
						// For example, after 700 ms spent and 8 steps with the last five within
						// 10% of the best, the timer stops; otherwise it stops once spent passes
						// 2000 ms.
						if (spent > 2000 || (spent > 600 && settled >= 5 && n >= 6)) {
							note.Append("... ").Append(cost.ToString("F1")).Append(" (").Append(n).Append(" steps, ").Append(spent.ToString("F0")).Append(" ms of them)");
							Done = true;
						}
						if (Done) break;
						// A do-while loop, so each call times at least one step even when shareMs
						// is 0 or less.
						at = own.Elapsed; } while (at.TotalMilliseconds < shareMs);
				} catch { Done = true; best = double.MaxValue; throw; }
				finally { Kernel.Repeat = prior; }
				return Done;
			}
			/// <summary>
			/// Frees the test simulation; it is safe to call again because sim is null after the
			/// first call.
			/// </summary>
			public void Release() { if (sim != null) sim.Release(); sim = null; }
		}
		#endregion
		#region Bursters and bullets
		sealed class Pellet {
			public CelestialBody Body; public Vector3d Rel, V, Up, Ground;
			public double Born; public float Age, Life, Rate;
			public float Flare, FlareFor; public bool Down;
			public float R = 0.9f;
			public int Id;
		}
		sealed class HitPuff {
			public CelestialBody Body; public Vector3d Rel; public Vector3 Out;
			public float Age, Lay, Size, Burst, Soot, Dust, Heat, White;
			public int Id;
		}
		sealed class Mist {
			public int Id;
			public CelestialBody Body; public Vector3d Rel, Up; public Vector3 Vel;
			public float Age = -1, Reach, Cold, Water;
			public bool OnGround;
			public float Hollow; public double Ground;
			public float Waited;
			public readonly List<Window> Into = new List<Window>();
		}
		#endregion
		#region Lights at night
		readonly List<Glow> glows = new List<Glow>();
		readonly List<Puff> puffFires = new List<Puff>();
		readonly List<KeyValuePair<float, int>> glowRank = new List<KeyValuePair<float, int>>();
		readonly List<Glow> glowKeep = new List<Glow>();
		struct Lump {
			public Vector3 P0, P1;
			public float R, Heat, Soot, White, Dust, Water, W;
		}
		readonly List<Lump> lumps = new List<Lump>();
		readonly List<Lump> brandLumps = new List<Lump>();
		#endregion
		#region Who a burst was under
		readonly Dictionary<Window, List<Window>> fires = new Dictionary<Window, List<Window>>();
		#endregion
	}
}
