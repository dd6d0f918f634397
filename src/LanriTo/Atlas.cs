/*
 * Packs each volume's slices into one render texture and manages the lifetimes of those textures.
 * Constructing an Atlas picks a tile layout, then takes a spare texture of the same size, format
 * and filter from a static pool or creates one, and clears it. Release returns the texture to that
 * pool within a byte budget. Borrow and GiveBack share arrays of atlases under a string key with a
 * user count, so the last GiveBack releases them. Mip atlases follow their parent through Clear
 * and Release.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using UnityEngine;

namespace LanriTo {
    // A simulated volume: its Z slices of x by y set side by side into one two-dimensional render texture. A volume that does not fit in
    // one row is laid out as rows of tiles (Tiles tiles a row, so ceil(z / Tiles) rows). Tiles is chosen so the texture is as near square
    // as a whole number of slices allows, and no wider than 16384 texels.
    public sealed class Atlas {
        public readonly int X, Y, Z;                                    // the slice's size and the slice count
        public readonly int Tiles, Rows;                                // the slices on one row of the texture, and the rows
        public readonly RenderTextureFormat Format;
        public readonly FilterMode Filter;
        public int Wrap;                                                // the edge mode handed to the shaders
        public RenderTexture Tex;
        public int Width { get { return Tiles * X; } }
        public int Height { get { return Rows * Y; } }
        public Vector4 Dim { get { return new Vector4(X, Y, Z, Tiles); } }

        // Reads one texel of rt back, which waits until what was drawn into it is done.
        static Texture2D syncTex;
        /// <summary>
        /// RenderTexture.active is restored afterwards, so the caller's target is unchanged; the
        /// 1x1 float texture is made on first use and then kept.
        /// </summary>
        public static void Sync(RenderTexture rt) {
            if (rt == null)
                return;
            if (syncTex == null)
                syncTex = new Texture2D(1, 1, TextureFormat.RGBAFloat, false, true);
            var prev = RenderTexture.active;
            RenderTexture.active = rt;
            syncTex.ReadPixels(new Rect(0, 0, 1, 1), 0, 0, false);
            RenderTexture.active = prev;
        }

        // Lower levels of the same volume, cleared and released along with it.
        public Atlas[] Mip;

        // Time spent making atlases, and how many textures were made new or taken from the spares.
        public static double MakeMs;
        public static int MadeNew, MadeKept;

        // Released textures are kept by kind and handed to the next atlas of the same kind rather than made new.
        static readonly Dictionary<long, Stack<RenderTexture>> spare = new Dictionary<long, Stack<RenderTexture>>();
        static int spareCount;

        // The spares' bytes are counted; a release that would take them past SpareBudget destroys the texture instead of keeping it.
        public const long SpareBudget = 480L * 1024 * 1024;
        static long spareBytes;
        /// <summary>
        /// Bytes per texel by format, used only to count the spare pool; formats not listed, such
        /// as R8, are counted at 8. Example: a 512 by 512 ARGBHalf atlas is 512*512*8 = 2,097,152
        /// bytes, so 240 of them fit under SpareBudget.
        /// </summary>
        long Bytes { get { int bpp = Format == RenderTextureFormat.ARGBFloat ? 16
                                   : Format == RenderTextureFormat.ARGBHalf ? 8
                                   : Format == RenderTextureFormat.RGFloat ? 8
                                   : Format == RenderTextureFormat.RGHalf ? 4
                                   : Format == RenderTextureFormat.RFloat ? 4
                                   : Format == RenderTextureFormat.RHalf ? 2
                                   : 8; return (long)Width * Height * bpp; } }
        /// <summary>
        /// Pool key: width from bit 40, height from bit 16, format from bit 4 and filter in the low
        /// four bits. Two atlases share spares only when all four match, while height stays under
        /// 2^24, format under 2^12 and filter under 16. Z and the tile layout enter only through
        /// the texture's size.
        /// </summary>
        long Kind { get { return ((long)Width << 40) | ((long)Height << 16) | ((long)Format << 4) | (int)Filter; } }

        /// <summary>
        /// Destroys every pooled texture and zeroes the counters; textures still held by atlases or
        /// lent out are not touched.
        /// </summary>
        public static void FreeSpare() {
            foreach (var s in spare.Values)
                foreach (var rt in s)
                    if (rt != null) {
                        rt.Release();
                        UnityEngine.Object.Destroy(rt);
                    }
            spare.Clear();
            spareCount = 0;
            spareBytes = 0;
        }

        /// <summary>
        /// Pops spares of this kind until one is still created on the GPU. Each popped entry, kept
        /// or not, comes off the counters, with spareBytes clamped at zero. With none left, a
        /// linear, single-level, clamped texture without depth is created.
        /// </summary>
        RenderTexture Make() {
            if (spare.TryGetValue(Kind, out var s))
                while (s.Count > 0) {
                    var rt = s.Pop();
                    spareCount--;
                    spareBytes = Math.Max(0, spareBytes - Bytes);
                    if (rt != null && rt.IsCreated()) { MadeKept++; return rt; }
                }
            MadeNew++;
            var t = new RenderTexture(Width, Height, 0, Format, RenderTextureReadWrite.Linear);
            t.filterMode = Filter;
            t.wrapMode = TextureWrapMode.Clamp;
            t.useMipMap = false;
            t.autoGenerateMips = false;
            t.anisoLevel = 0;
            t.Create();
            return t;
        }

        public Atlas(int x, int y, int z, RenderTextureFormat format, FilterMode filter = FilterMode.Bilinear, int wrap = 0, int tiles = 0) {
            X = x; Y = y; Z = z;
            Format = format; Filter = filter; Wrap = wrap;
            // Tiles given explicitly are used as they stand. Example: x = 128, y = 64, z = 32
            // gives ceil(sqrt(32*64/128)) = 4 tiles and 8 rows, a 512 by 512 texture; x = 64 would
            // cap tiles at 16384/64 = 256.
            if (tiles <= 0) {
                // Near square, but no wider than 16384 texels and no more tiles than slices
                tiles = Mathf.CeilToInt(Mathf.Sqrt(z * (float)y / x));
                tiles = Mathf.Max(1, Mathf.Min(tiles, Mathf.Min(16384 / x, z)));
            }
            Tiles = tiles;
            Rows = Mathf.CeilToInt(z / (float)tiles);
            var sw = Stopwatch.StartNew();
            Tex = Make();
            // A texture taken from the spares still holds its last contents, so each new atlas
            // starts cleared to transparent black; MakeMs includes this clear.
            Clear(Color.clear);
            MakeMs += sw.Elapsed.TotalMilliseconds;
        }
        /// <summary>
        /// Clears colour only, not depth, restores the active target, then clears each mip level in
        /// turn.
        /// </summary>
        public void Clear(Color c) {
            var prev = RenderTexture.active;
            RenderTexture.active = Tex;
            GL.Clear(false, true, c);
            RenderTexture.active = prev;
            if (Mip != null)
                foreach (var m in Mip)
                    m.Clear(c);
        }

        // Atlases shared under a key made of the holder's name and the size; the last user to give them back releases them.
        sealed class Lent {
            public Atlas[] Vol;
            public int Users;
        }
        static readonly Dictionary<string, Lent> lent = new Dictionary<string, Lent>();

        public static Atlas[] Borrow(string what, int count, int x, int y, int z, RenderTextureFormat format,
                                     FilterMode filter = FilterMode.Bilinear, int wrap = 0) {
            // The key holds only the name and size: count, format, filter and wrap of a later call
            // are not compared, and the existing array is returned as it is.
            var key = what + ":" + x + "x" + y + "x" + z;
            // An entry whose first texture is gone or no longer created is replaced by new
            // atlases, and its user count starts again from zero.
            if (!lent.TryGetValue(key, out var l) || l.Vol[0].Tex == null || !l.Vol[0].Tex.IsCreated()) {
                l = new Lent { Vol = new Atlas[count] };
                for (int i = 0; i < count; i++)
                    l.Vol[i] = new Atlas(x, y, z, format, filter, wrap);
                lent[key] = l;
            }
            l.Users++;
            return l.Vol;
        }
        /// <summary>
        /// Finds the entry by reference in a linear scan. An array that is not found, because it
        /// was never lent or its entry was replaced, is released at once; a lent one is released
        /// only when its count reaches zero.
        /// </summary>
        public static void GiveBack(Atlas[] vol) {
            string found = null;
            foreach (var kv in lent)
                if (kv.Value.Vol == vol)
                    found = kv.Key;
            if (found != null) {
                var l = lent[found];
                if (--l.Users > 0)
                    return;
                lent.Remove(found);
            }
            foreach (var a in vol)
                if (a != null && a.Tex != null)
                    a.Release();
        }
        /// <summary>
        /// Only the textures change places; sizes, format, wrap and Mip stay with each atlas, so
        /// the two should be of the same kind.
        /// </summary>
        public void SwapWith(Atlas other) {
            var t = Tex; Tex = other.Tex; other.Tex = t;
        }
        /// <summary>
        /// The texture goes to the spares if it is still created and fits the budget, else it is
        /// destroyed. Either way Tex becomes null, so a second Release does nothing for this level.
        /// Mip levels are released along with it.
        /// </summary>
        public void Release() {
            if (Tex != null) {
                if (!spare.TryGetValue(Kind, out var s))
                    spare[Kind] = s = new Stack<RenderTexture>();
                if (spareBytes + Bytes <= SpareBudget && Tex.IsCreated()) {
                    s.Push(Tex);
                    spareCount++;
                    spareBytes += Bytes;
                } else {
                    Tex.Release();
                    UnityEngine.Object.Destroy(Tex);
                }
                Tex = null;
            }
            if (Mip != null)
                foreach (var m in Mip)
                    m.Release();
        }
        public static RenderTextureFormat FormatOf(string name) {
            switch (name) {
                case "rgba16f": return RenderTextureFormat.ARGBHalf;
                case "rgba32f": return RenderTextureFormat.ARGBFloat;
                case "r16f":    return RenderTextureFormat.RHalf;
                case "r32f":    return RenderTextureFormat.RFloat;
                case "r8":      return RenderTextureFormat.R8;
                default:        throw new ArgumentException("no such format: " + name);
            }
        }
    }
}
