using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using UnityEngine;

namespace VolumetricExplosions {
public static class Sending {
	// Hands each finished 3D grid to the native module, which uploads it to the graphics card from the
	// render thread. `Ready` says whether that can be done here: only with Vulkan, with the native
	// module switched on and loaded, and with the functions it needs found in it
	public static bool Ready {
		get {
			if (!tried) {
				// Set first, so the native module is asked only once; whatever happens, later
				// calls just read `send`.
				tried = true;
				try {
					if (SystemInfo.graphicsDeviceType != UnityEngine.Rendering.GraphicsDeviceType.Vulkan || !Settings.Native || !Native.Ready) return false;
					var send = Native.Symbol("vs_send");
					var eventSym = Native.Symbol("vs_event");
					var takenSym = Native.Symbol("vs_take");
					// `vs_send` and `vs_event` are needed; `vs_take`, `vs_mode` and `vs_slow` only
					// add the report, the mode and the slowest events.
					if (send == IntPtr.Zero || eventSym == IntPtr.Zero) return false;
					// `vs_event` gives the native function that `GL.IssuePluginEvent` runs on the
					// render thread; zero means there is none.
					IntPtr onEvent = ((Pointer) Marshal.GetDelegateForFunctionPointer(eventSym, typeof(Pointer))) ();
					if (onEvent == IntPtr.Zero) return false;
					Sending.send = (Send) Marshal.GetDelegateForFunctionPointer(send, typeof(Send));
					
					if (takenSym != IntPtr.Zero) take = (Take) Marshal.GetDelegateForFunctionPointer(takenSym, typeof(Take));
					var setMode = Native.Symbol("vs_mode");
					var slow = Native.Symbol("vs_slow");
					if(setMode != IntPtr.Zero){
						mode = (Mode) Marshal.GetDelegateForFunctionPointer(setMode, typeof(Mode));
						// The module is told the wanted `Way` and answers with the one it uses,
						// which replaces it.
						Way = mode(Way);
					}
					if(slow != IntPtr.Zero) slowest = (Slowest) Marshal.GetDelegateForFunctionPointer(slow, typeof(Slowest));
					
					// Stored last, so `Flush` issues nothing unless every step above went through.
					Sending.onEvent = onEvent;
					Addon.Log("the smoke's grids are sent to the graphics card from its own thread");
				} catch (Exception e) {
					// In the catch this is the field, not the local, so `Ready` stays false after
					// any failure.
					send = null;
					Addon.Log("the smoke's grids are sent to the graphics card as before (" + e.Message + ")");
				}
			}
			return send != null;
		}
	}

		// Queues everything `Flush` then does: `texture`'s grid of `kind` is `bytes` bytes at `data`.
		// False when this isn't how this build sends them — the caller sends them with Unity then —
		// when the texture's name isn't known yet, or when the native module refuses it.
		public static bool Put(Texture3D texture, int kind, IntPtr data, int bytes) {
			if (send == null || texture == null || data == IntPtr.Zero || TestOff) return false;
			if (!names.TryGetValue(texture, out var name)) return false;
			// The module answers zero when it refuses; the caller then sends the grid with Unity.
			if (send(name, texture.width, kind, data, bytes) == 0) return false;
			queued = true;
			return true;
		}

		// The texture's name is to be asked later, in `Name`
		public static void Sent(Texture3D texture) {
			if (texture == null || !Ready || names.ContainsKey(texture) || toName.Contains(texture)) return;
			toName.Add(texture);
		}

		// At most `most` more textures' names are asked, the most recently given first; returns how
		// many are still waiting
		public static int Name(int most) {
			// From the end, so `RemoveAt` never shifts what is still to be read; entries that are
			// null or already named are dropped without counting toward `most`.
			for (int i = toName.Count - 1; i >= 0 && most > 0; i--) {
				var texture = toName[i];
				toName.RemoveAt(i);
				if (texture == null || names.ContainsKey(texture)) continue; most--;
				Ask(texture);
			}
			return toName.Count;
		}

		// Its native name, as Unity gives it, so that the render thread doesn't need to know anything
		// else about the texture
		static void Ask(Texture3D texture) {
			try {
				var pointer = texture.GetNativeTexturePtr();
				// Only the low 32 bits are kept, which is what `Send` takes; a zero pointer or a
				// throw leaves the texture unnamed, and it isn't queued again here.
				if (pointer != IntPtr.Zero) names[texture] = (uint) pointer.ToInt64();
			} catch (Exception) { }
		}

		// Whether the texture's native name is known, so that it can be sent this way
		public static bool Known(Texture3D texture) => texture != null && names.ContainsKey(texture);

		// This texture doesn't get sent any more — it's been destroyed: forget it, so that a name
		// the driver has already used again never leaves with someone else's pixels
		public static void Forget(Texture3D texture) {
			if (texture != null){ names.Remove(texture); toName.Remove(texture); }
			// Destroyed textures compare equal to null under Unity, so past 600 names they are
			// swept; they are gathered first because a dictionary can't be changed while it's
			// walked.
			if (names.Count > 600) {
				var dead = new List<Texture3D>();
				foreach (var known in names.Keys) if (known == null) dead.Add(known);
				foreach (var known in dead) names.Remove(known);
			}
		}

		// Everything queued since the last time is waiting when this is called: tells the render
		// thread to send it, all at once
		public static void Flush() {
			// Cleared before the event, so one event goes out for a batch however many `Put`s came
			// before it.
			if (!queued || onEvent == IntPtr.Zero) return; queued = false;
			
			GL.IssuePluginEvent(onEvent, 0);
		}

		// What the render thread has done so far, for the addon's report
		public static string Report() {
			if (send == null) return "the smoke's grids are sent as before" + (tried ? "" : " (not tried yet)");
			if (take == null) return "sending from the render thread";
			// Slots: 0 sent, 1 refused, 2 replaced, 3 GL errors, 4 events, 5 total ms, 6 worst ms,
			// 7 waiting.
			var counts = new double[8];
			take(counts);
			return counts[0] + " textures sent by the render thread in " + counts[4] + " events (" + counts[1] + " refused, " + counts[2] + " replaced before they went, "
				+ counts[3] + " GL errors); " + counts[5].ToString("F1") + " ms of the render thread's in all, " + counts[6].ToString("F2") + " ms at worst; "
				+ names.Count + " textures known, " + counts[7] + " waiting" + Slowest5();
		}

		// The five slowest events the native module remembers
		static string Slowest5() {
			if (slowest == null) return "";
			// 41 = 1 + 5 × 8: slot 0 is the module's clock in ms, then eight values per event
			// starting with its own time; 125000 and 120000 give "5.0 s ago".
			var into = new double[41];
			int count = slowest(into, 5);
			if (count == 0) return "";
			var text = new StringBuilder("; the slowest:");
			for (int i = 0; i < count; i++) {
				int at = 1 + i * 8;
				text.Append(i == 0 ? " " : ", ").Append(into[at + 1].ToString("F1")).Append(" ms (").Append((int) into[at + 2]).Append(" textures, ")
					.Append((into[at + 3] / 1048576.0).ToString("F1")).Append(" MB; its slowest ").Append(into[at + 4].ToString("F1")).Append(" ms for ")
					.Append((into[at + 5] / 1048576.0).ToString("F2")).Append(" MB, ")
					.Append(into[at + 6] < 0 ? "not sent before" : "sent " + into[at + 6].ToString("F0") + " ms before")
					.Append("; ").Append(into[at + 7] > 0.5 ? "buffer" : "straight").Append(", ")
					.Append(((into[0] - into[at]) / 1000.0).ToString("F1")).Append(" s ago)");
			}
			return text.ToString();
		}
		
		static Mode mode;
		public static int Way = 1;
		
		static Slowest slowest;
		
		static Send send;
		static Take take;

		// The native function the render thread is told to run by `Flush`
		static nint onEvent;

		// Whether the native module's been asked yet, and whether anything is queued
		static bool tried, queued;
		
		public static bool TestOff;

		// Each texture's native name, once it's been asked
		static readonly Dictionary<Texture3D, uint> names = new Dictionary<Texture3D, uint>();

		// The textures whose names are still to be asked
		static readonly List<Texture3D> toName = new List<Texture3D>();

		[UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate int Mode(int way);
		
		[UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate int Slowest(double[] into, int most);
		
		[UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate int Send(uint texture, int side, int kind, nint data, int bytes);
		
		[UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate nint Pointer();

		[UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate void Take(double[] into);
	}
}
