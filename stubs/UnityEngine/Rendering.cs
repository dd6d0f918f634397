// Stands in for the Unity engine: shaders, materials, textures, cameras, lights and drawing calls. They keep what they are given and draw nothing.
using System;
using System.Collections.Generic;
using System.IO;
using Unity.Collections;
using UnityEngine.Experimental.Rendering;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum FilterMode { Point, Bilinear, Trilinear }

    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }

    public enum TextureFormat
    {
        Alpha8 = 1, ARGB4444 = 2, RGB24 = 3, RGBA32 = 4, ARGB32 = 5, RGB565 = 7, R16 = 9, DXT1 = 10, DXT5 = 12, RGBA4444 = 13, BGRA32 = 14,
        RHalf = 15, RGHalf = 16, RGBAHalf = 17, RFloat = 18, RGFloat = 19, RGBAFloat = 20, R8 = 63
    }

    public enum RenderTextureFormat
    {
        ARGB32 = 0, Depth = 1, ARGBHalf = 2, Shadowmap = 3, RGB565 = 4, ARGB4444 = 5, ARGB1555 = 6, Default = 7, ARGB2101010 = 8, DefaultHDR = 9,
        ARGB64 = 10, ARGBFloat = 11, RGFloat = 12, RGHalf = 13, RFloat = 14, RHalf = 15, R8 = 16, ARGBInt = 17, RGInt = 18, RInt = 19
    }

    public enum RenderTextureReadWrite { Default, Linear, sRGB }

    public enum MeshTopology { Triangles = 0, Quads = 2, Lines = 3, LineStrip = 4, Points = 5 }

    public enum CameraClearFlags { Skybox = 1, Color = 2, SolidColor = 2, Depth = 3, Nothing = 4 }

    [Flags]
    public enum DepthTextureMode { None = 0, Depth = 1, DepthNormals = 2, MotionVectors = 4 }

    public enum LightType { Spot, Directional, Point, Area, Rectangle = 3, Disc }

    public enum LightShadows { None, Hard, Soft }

    /// <summary>Named values (floats, vectors, colours, textures, matrices, ints) set by id, read back by id.</summary>
    public class PropertyValues
    {
        internal readonly Dictionary<int, object> values = new Dictionary<int, object>();

        internal void Set(int id, object value) { values[id] = value; }
        internal T Get<T>(int id) { return values.TryGetValue(id, out object v) && v is T t ? t : default(T); }
        internal bool Has(int id) { return values.ContainsKey(id); }
    }

    public class Shader : Object
    {
        static readonly Dictionary<string, int> ids = new Dictionary<string, int>();
        static readonly List<string> names = new List<string>();
        internal static readonly PropertyValues globals = new PropertyValues();

        public Shader() { }
        internal Shader(string name) { this.name = name; }

        /// <summary>
        /// isSupported is always true here. Unity reports false when the shader cannot run on the
        /// current graphics device.
        /// </summary>
        public bool isSupported { get { return true; } }
        public int maximumLOD { get; set; }

        /// <summary>A stable id per property name.</summary>
        public static int PropertyToID(string name)
        {
            // Ids here count up from 1 in the order names are first asked for, so a name's id
            // depends on call order. Unity makes no promise about id values.
            if (!ids.TryGetValue(name, out int id))
            {
                id = names.Count + 1;
                ids[name] = id;
                names.Add(name);
            }
            return id;
        }

        /// <summary>Shaders are only found among those loaded; none are built in.</summary>
        public static Shader Find(string name)
        {
            foreach (Object o in Found(typeof(Shader), true)) if (o.name == name) return (Shader)o;
            return null;
        }

        public static void SetGlobalFloat(int nameID, float value) { globals.Set(nameID, value); }
        public static void SetGlobalFloat(string name, float value) { globals.Set(PropertyToID(name), value); }
        public static void SetGlobalInt(int nameID, int value) { globals.Set(nameID, (float)value); }
        public static void SetGlobalInt(string name, int value) { globals.Set(PropertyToID(name), (float)value); }
        public static void SetGlobalVector(int nameID, Vector4 value) { globals.Set(nameID, value); }
        public static void SetGlobalVector(string name, Vector4 value) { globals.Set(PropertyToID(name), value); }
        public static void SetGlobalColor(int nameID, Color value) { globals.Set(nameID, (Vector4)value); }
        public static void SetGlobalColor(string name, Color value) { globals.Set(PropertyToID(name), (Vector4)value); }
        public static void SetGlobalMatrix(int nameID, Matrix4x4 value) { globals.Set(nameID, value); }
        public static void SetGlobalMatrix(string name, Matrix4x4 value) { globals.Set(PropertyToID(name), value); }
        public static void SetGlobalTexture(int nameID, Texture value) { globals.Set(nameID, value); }
        public static void SetGlobalTexture(string name, Texture value) { globals.Set(PropertyToID(name), value); }
        public static float GetGlobalFloat(int nameID) { return globals.Get<float>(nameID); }
        public static float GetGlobalFloat(string name) { return globals.Get<float>(PropertyToID(name)); }
        public static Vector4 GetGlobalVector(int nameID) { return globals.Get<Vector4>(nameID); }
        public static Vector4 GetGlobalVector(string name) { return globals.Get<Vector4>(PropertyToID(name)); }
        public static Texture GetGlobalTexture(int nameID) { return globals.Get<Texture>(nameID); }
        public static Texture GetGlobalTexture(string name) { return globals.Get<Texture>(PropertyToID(name)); }
        /// <summary>
        /// Global keywords are ignored here. In Unity, EnableKeyword and DisableKeyword switch the
        /// keyword for every shader.
        /// </summary>
        public static void EnableKeyword(string keyword) { }
        public static void DisableKeyword(string keyword) { }
    }

    public class Material : Object
    {
        internal PropertyValues values = new PropertyValues();
        readonly HashSet<string> keywords = new HashSet<string>();

        public Material(Shader shader) { this.shader = shader; name = shader != null ? shader.name : ""; }
        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            CopyPropertiesFromMaterial(source);
        }

        public Shader shader { get; set; }
        public int renderQueue { get; set; } = -1;
        /// <summary>
        /// passCount is always 1 here. Unity gives the number of passes in the material's shader.
        /// </summary>
        public int passCount { get { return 1; } }
        public Color color { get { return GetColor("_Color"); } set { SetColor("_Color", value); } }
        public Texture mainTexture { get { return GetTexture("_MainTex"); } set { SetTexture("_MainTex", value); } }
        public string[] shaderKeywords { get { return new List<string>(keywords).ToArray(); } set { keywords.Clear(); foreach (string k in value) keywords.Add(k); } }

        internal override Object Copy()
        {
            Material m = (Material)base.Copy();
            m.values = new PropertyValues();
            foreach (var kv in values.values) m.values.Set(kv.Key, kv.Value);
            return m;
        }

        public void CopyPropertiesFromMaterial(Material mat)
        {
            foreach (var kv in mat.values.values) values.Set(kv.Key, kv.Value);
            foreach (string k in mat.keywords) keywords.Add(k);
        }

        public bool HasProperty(int nameID) { return values.Has(nameID); }
        public bool HasProperty(string name) { return values.Has(Shader.PropertyToID(name)); }
        public void SetFloat(int nameID, float value) { values.Set(nameID, value); }
        public void SetFloat(string name, float value) { values.Set(Shader.PropertyToID(name), value); }
        public void SetInt(int nameID, int value) { values.Set(nameID, (float)value); }
        public void SetInt(string name, int value) { values.Set(Shader.PropertyToID(name), (float)value); }
        public void SetVector(int nameID, Vector4 value) { values.Set(nameID, value); }
        public void SetVector(string name, Vector4 value) { values.Set(Shader.PropertyToID(name), value); }
        public void SetColor(int nameID, Color value) { values.Set(nameID, (Vector4)value); }
        public void SetColor(string name, Color value) { values.Set(Shader.PropertyToID(name), (Vector4)value); }
        public void SetMatrix(int nameID, Matrix4x4 value) { values.Set(nameID, value); }
        public void SetMatrix(string name, Matrix4x4 value) { values.Set(Shader.PropertyToID(name), value); }
        public void SetTexture(int nameID, Texture value) { values.Set(nameID, value); }
        public void SetTexture(string name, Texture value) { values.Set(Shader.PropertyToID(name), value); }
        public void SetFloatArray(int nameID, float[] value) { values.Set(nameID, (float[])value.Clone()); }
        public void SetFloatArray(string name, float[] value) { SetFloatArray(Shader.PropertyToID(name), value); }
        public void SetVectorArray(int nameID, Vector4[] value) { values.Set(nameID, (Vector4[])value.Clone()); }
        public void SetVectorArray(string name, Vector4[] value) { SetVectorArray(Shader.PropertyToID(name), value); }
        public float GetFloat(int nameID) { return values.Get<float>(nameID); }
        public float GetFloat(string name) { return values.Get<float>(Shader.PropertyToID(name)); }
        public int GetInt(int nameID) { return (int)values.Get<float>(nameID); }
        public int GetInt(string name) { return (int)values.Get<float>(Shader.PropertyToID(name)); }
        public Vector4 GetVector(int nameID) { return values.Get<Vector4>(nameID); }
        public Vector4 GetVector(string name) { return values.Get<Vector4>(Shader.PropertyToID(name)); }
        public Color GetColor(int nameID) { return values.Get<Vector4>(nameID); }
        public Color GetColor(string name) { return values.Get<Vector4>(Shader.PropertyToID(name)); }
        public Matrix4x4 GetMatrix(int nameID) { return values.Get<Matrix4x4>(nameID); }
        public Texture GetTexture(int nameID) { return values.Get<Texture>(nameID); }
        public Texture GetTexture(string name) { return values.Get<Texture>(Shader.PropertyToID(name)); }
        public void EnableKeyword(string keyword) { keywords.Add(keyword); }
        public void DisableKeyword(string keyword) { keywords.Remove(keyword); }
        public bool IsKeywordEnabled(string keyword) { return keywords.Contains(keyword); }
        /// <summary>Nothing is drawn; the pass is always ready.</summary>
        public bool SetPass(int pass) { return true; }
    }

    public sealed class MaterialPropertyBlock
    {
        internal readonly PropertyValues values = new PropertyValues();

        public bool isEmpty { get { return values.values.Count == 0; } }
        public void Clear() { values.values.Clear(); }
        public void SetFloat(int nameID, float value) { values.Set(nameID, value); }
        public void SetFloat(string name, float value) { values.Set(Shader.PropertyToID(name), value); }
        public void SetVector(int nameID, Vector4 value) { values.Set(nameID, value); }
        public void SetVector(string name, Vector4 value) { values.Set(Shader.PropertyToID(name), value); }
        public void SetColor(int nameID, Color value) { values.Set(nameID, (Vector4)value); }
        public void SetColor(string name, Color value) { values.Set(Shader.PropertyToID(name), (Vector4)value); }
        public void SetTexture(int nameID, Texture value) { values.Set(nameID, value); }
        public void SetTexture(string name, Texture value) { values.Set(Shader.PropertyToID(name), value); }
        public float GetFloat(int nameID) { return values.Get<float>(nameID); }
        public float GetFloat(string name) { return values.Get<float>(Shader.PropertyToID(name)); }
        public Vector4 GetVector(int nameID) { return values.Get<Vector4>(nameID); }
        public Vector4 GetVector(string name) { return values.Get<Vector4>(Shader.PropertyToID(name)); }
        public Color GetColor(int nameID) { return values.Get<Vector4>(nameID); }
        public Color GetColor(string name) { return values.Get<Vector4>(Shader.PropertyToID(name)); }
        public Texture GetTexture(int nameID) { return values.Get<Texture>(nameID); }
        public Texture GetTexture(string name) { return values.Get<Texture>(Shader.PropertyToID(name)); }
    }

    public class Texture : Object
    {
        static long nextPointer = 0x1000;
        IntPtr pointer;

        public virtual int width { get; set; }
        public virtual int height { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; }
        /// <summary>
        /// The three per-axis wrap modes share one value here, so setting wrapModeU also changes V
        /// and W. Unity keeps each axis separately.
        /// </summary>
        public TextureWrapMode wrapModeU { get { return wrapMode; } set { wrapMode = value; } }
        public TextureWrapMode wrapModeV { get { return wrapMode; } set { wrapMode = value; } }
        public TextureWrapMode wrapModeW { get { return wrapMode; } set { wrapMode = value; } }
        public int anisoLevel { get; set; } = 1;
        public float mipMapBias { get; set; }
        /// <summary>
        /// mipmapCount is always 1 here, even when a mip chain was asked for. Unity counts the
        /// texture's mip levels.
        /// </summary>
        public virtual int mipmapCount { get { return 1; } }
        public virtual GraphicsFormat graphicsFormat { get; internal set; }
        public TextureDimension dimension { get; internal set; } = TextureDimension.Tex2D;

        /// <summary>A made-up handle, the same for the texture's whole life.</summary>
        public IntPtr GetNativeTexturePtr()
        {
            if (pointer == IntPtr.Zero) pointer = new IntPtr(nextPointer += 16);
            return pointer;
        }

        internal override Object Copy()
        {
            Texture t = (Texture)base.Copy();
            t.pointer = IntPtr.Zero;
            return t;
        }

        /// <summary>Bytes per texel of a format, for the stand-in's raw data.</summary>
        internal static int Bytes(TextureFormat f)
        {
            switch (f)
            {
                case TextureFormat.Alpha8: case TextureFormat.R8: return 1;
                case TextureFormat.RGB24: return 3;
                case TextureFormat.R16: case TextureFormat.RHalf: case TextureFormat.RGB565: case TextureFormat.ARGB4444: case TextureFormat.RGBA4444: return 2;
                case TextureFormat.RGHalf: case TextureFormat.RFloat: return 4;
                case TextureFormat.RGBAHalf: case TextureFormat.RGFloat: return 8;
                case TextureFormat.RGBAFloat: return 16;
                default: return 4;
            }
        }
        internal static int Bytes(GraphicsFormat f)
        {
            switch (f)
            {
                case GraphicsFormat.R8_UNorm: case GraphicsFormat.R8_SNorm: case GraphicsFormat.R8_UInt: return 1;
                case GraphicsFormat.R16_SFloat: case GraphicsFormat.R16_UNorm: case GraphicsFormat.R8G8_UNorm: return 2;
                case GraphicsFormat.R32_SFloat: case GraphicsFormat.R16G16_SFloat: case GraphicsFormat.R8G8B8A8_UNorm: case GraphicsFormat.R8G8B8A8_SRGB:
                case GraphicsFormat.B10G11R11_UFloatPack32: case GraphicsFormat.R32_UInt: return 4;
                case GraphicsFormat.R32G32_SFloat: case GraphicsFormat.R16G16B16A16_SFloat: return 8;
                case GraphicsFormat.R32G32B32A32_SFloat: return 16;
                default: return 4;
            }
        }
        internal static GraphicsFormat FormatOf(TextureFormat f, bool linear)
        {
            switch (f)
            {
                case TextureFormat.R8: case TextureFormat.Alpha8: return GraphicsFormat.R8_UNorm;
                case TextureFormat.RHalf: return GraphicsFormat.R16_SFloat;
                case TextureFormat.RGHalf: return GraphicsFormat.R16G16_SFloat;
                case TextureFormat.RGBAHalf: return GraphicsFormat.R16G16B16A16_SFloat;
                case TextureFormat.RFloat: return GraphicsFormat.R32_SFloat;
                case TextureFormat.RGFloat: return GraphicsFormat.R32G32_SFloat;
                case TextureFormat.RGBAFloat: return GraphicsFormat.R32G32B32A32_SFloat;
                case TextureFormat.RGB24: return linear ? GraphicsFormat.R8G8B8_UNorm : GraphicsFormat.R8G8B8_SRGB;
                default: return linear ? GraphicsFormat.R8G8B8A8_UNorm : GraphicsFormat.R8G8B8A8_SRGB;
            }
        }
    }

    public class Texture2D : Texture
    {
        byte[] data;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true, false) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            this.width = width;
            this.height = height;
            format = textureFormat;
            graphicsFormat = FormatOf(textureFormat, linear);
        }
        public Texture2D(int width, int height, GraphicsFormat format, TextureCreationFlags flags)
        {
            this.width = width;
            this.height = height;
            graphicsFormat = format;
            this.format = TextureFormat.RGBA32;
        }

        public TextureFormat format { get; private set; }

        /// <summary>
        /// Raw bytes and the Color array are two separate stores here. SetPixels does not change
        /// what GetRawTextureData returns, and LoadRawTextureData does not change what GetPixel
        /// returns. In Unity both views read and write one texture.
        /// </summary>
        byte[] Data { get { return data ?? (data = new byte[width * height * Bytes(format)]); } }

        public NativeArray<T> GetRawTextureData<T>() where T : struct { return NativeArray<T>.Over(Data); }
        public byte[] GetRawTextureData() { return (byte[])Data.Clone(); }
        public void LoadRawTextureData(byte[] bytes) { data = (byte[])bytes.Clone(); }
        /// <summary>
        /// Out-of-range coordinates are clamped here whatever wrapMode says. Unity applies the
        /// texture's wrap mode to coordinates outside it.
        /// </summary>
        public Color GetPixel(int x, int y) { return pixels != null ? pixels[Mathf.Clamp(y, 0, height - 1) * width + Mathf.Clamp(x, 0, width - 1)] : Color.clear; }
        public void SetPixel(int x, int y, Color color) { Pixels()[y * width + x] = color; }
        public Color[] GetPixels() { return (Color[])Pixels().Clone(); }
        public void SetPixels(Color[] colors) { pixels = (Color[])colors.Clone(); }
        public void SetPixels32(Color32[] colors)
        {
            Color[] p = Pixels();
            for (int i = 0; i < colors.Length && i < p.Length; i++) p[i] = colors[i];
        }
        /// <summary>Reads nothing back from the screen: there is no picture.</summary>
        public void ReadPixels(Rect source, int destX, int destY) { }
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps) { }
        public void Apply() { }
        public void Apply(bool updateMipmaps) { }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }
        public bool Resize(int width, int height) { this.width = width; this.height = height; data = null; pixels = null; return true; }

        Color[] pixels;
        Color[] Pixels() { return pixels ?? (pixels = new Color[width * height]); }

        internal override Object Copy()
        {
            Texture2D t = (Texture2D)base.Copy();
            t.data = data == null ? null : (byte[])data.Clone();
            t.pixels = pixels == null ? null : (Color[])pixels.Clone();
            return t;
        }
    }

    public static class ImageConversion
    {
        /// <summary>A placeholder PNG signature only; no picture is encoded.</summary>
        public static byte[] EncodeToPNG(this Texture2D tex) { return new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 }; }
    }

    public class Texture3D : Texture
    {
        byte[] data;
        Color[] pixels;

        public Texture3D(int width, int height, int depth, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width;
            this.height = height;
            this.depth = depth;
            format = textureFormat;
            graphicsFormat = FormatOf(textureFormat, true);
            dimension = TextureDimension.Tex3D;
        }
        public Texture3D(int width, int height, int depth, GraphicsFormat format, TextureCreationFlags flags)
        {
            this.width = width;
            this.height = height;
            this.depth = depth;
            graphicsFormat = format;
            this.format = TextureFormat.RGBA32;
            dimension = TextureDimension.Tex3D;
        }

        public int depth { get; private set; }
        public TextureFormat format { get; private set; }

        int TexelBytes { get { return format == TextureFormat.RGBA32 ? Bytes(graphicsFormat) : Bytes(format); } }
        byte[] Data { get { return data ?? (data = new byte[width * height * depth * TexelBytes]); } }

        /// <summary>
        /// mipLevel is ignored here; every call reaches the one level-0 buffer.
        /// </summary>
        public NativeArray<T> GetPixelData<T>(int mipLevel) where T : struct { return NativeArray<T>.Over(Data); }
        public void SetPixelData<T>(T[] values, int mipLevel) where T : struct { NativeArray<T>.Over(Data).CopyFrom(values); }
        public void SetPixelData<T>(NativeArray<T> values, int mipLevel) where T : struct { NativeArray<T>.Over(Data).CopyFrom(values); }
        public Color[] GetPixels() { return (Color[])Pixels().Clone(); }
        public void SetPixels(Color[] colors) { pixels = (Color[])colors.Clone(); }
        public void SetPixels32(Color32[] colors)
        {
            Color[] p = Pixels();
            for (int i = 0; i < colors.Length && i < p.Length; i++) p[i] = colors[i];
        }
        public void Apply() { }
        public void Apply(bool updateMipmaps) { }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }

        Color[] Pixels() { return pixels ?? (pixels = new Color[width * height * depth]); }

        internal override Object Copy()
        {
            Texture3D t = (Texture3D)base.Copy();
            t.data = data == null ? null : (byte[])data.Clone();
            t.pixels = pixels == null ? null : (Color[])pixels.Clone();
            return t;
        }
    }

    public struct RenderBuffer
    {
        internal RenderTexture owner;
        internal bool isDepth;
    }

    public class RenderTexture : Texture
    {
        static readonly List<RenderTexture> free = new List<RenderTexture>();
        bool created;

        public RenderTexture(int width, int height, int depth) : this(width, height, depth, RenderTextureFormat.Default, RenderTextureReadWrite.Default) { }
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format) : this(width, height, depth, format, RenderTextureReadWrite.Default) { }
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format, RenderTextureReadWrite readWrite)
        {
            this.width = width;
            this.height = height;
            this.depth = depth;
            this.format = format;
            this.readWrite = readWrite;
            volumeDepth = 1;
        }
        public RenderTexture(int width, int height, int depth, GraphicsFormat format)
        {
            this.width = width;
            this.height = height;
            this.depth = depth;
            graphicsFormat = format;
            volumeDepth = 1;
        }

        /// <summary>The target that drawing would go to (null: the screen).</summary>
        public static RenderTexture active { get; set; }

        public int depth { get; set; }
        public RenderTextureFormat format { get; set; }
        public RenderTextureReadWrite readWrite { get; private set; }
        public int volumeDepth { get; set; }
        public bool enableRandomWrite { get; set; }
        public bool useMipMap { get; set; }
        public bool autoGenerateMips { get; set; } = true;
        public int antiAliasing { get; set; } = 1;
        public new TextureDimension dimension { get { return base.dimension; } set { base.dimension = value; } }
        public bool sRGB { get { return readWrite == RenderTextureReadWrite.sRGB; } }
        public RenderBuffer colorBuffer { get { return new RenderBuffer { owner = this }; } }
        public RenderBuffer depthBuffer { get { return new RenderBuffer { owner = this, isDepth = true }; } }

        /// <summary>
        /// Create allocates nothing here and always succeeds.
        /// </summary>
        public bool Create() { created = true; return true; }
        public bool IsCreated() { return created; }
        public void Release() { created = false; }
        public void DiscardContents() { }
        public void GenerateMips() { }

        public static RenderTexture GetTemporary(int width, int height) { return GetTemporary(width, height, 0, RenderTextureFormat.Default, RenderTextureReadWrite.Default); }
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer) { return GetTemporary(width, height, depthBuffer, RenderTextureFormat.Default, RenderTextureReadWrite.Default); }
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format) { return GetTemporary(width, height, depthBuffer, format, RenderTextureReadWrite.Default); }
        /// <summary>A released texture of the same size and format if one is kept, else a new one.</summary>
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format, RenderTextureReadWrite readWrite)
        {
            // The pool here never shrinks. Unity frees temporary textures that stay unused for a
            // few frames.
            RenderTexture t = free.Find(r => r.width == width && r.height == height && r.depth == depthBuffer && r.format == format && r.readWrite == readWrite && !r.destroyed);
            if (t != null) { free.Remove(t); return t; }
            t = new RenderTexture(width, height, depthBuffer, format, readWrite);
            t.Create();
            return t;
        }
        public static void ReleaseTemporary(RenderTexture temp) { if (temp != null && !free.Contains(temp)) free.Add(temp); }
    }

    public static class Graphics
    {
        /// <summary>Stub only: how many draws and blits were asked for.</summary>
        public static int Draws { get; private set; }

        public static RenderBuffer activeColorBuffer { get { return RenderTexture.active != null ? RenderTexture.active.colorBuffer : default(RenderBuffer); } }
        public static RenderBuffer activeDepthBuffer { get { return RenderTexture.active != null ? RenderTexture.active.depthBuffer : default(RenderBuffer); } }

        public static void SetRenderTarget(RenderTexture rt) { RenderTexture.active = rt; }
        public static void SetRenderTarget(RenderTexture rt, int mipLevel, CubemapFace face, int depthSlice) { RenderTexture.active = rt; }
        public static void SetRenderTarget(RenderBuffer colorBuffer, RenderBuffer depthBuffer) { RenderTexture.active = colorBuffer.owner; }
        public static void SetRenderTarget(RenderBuffer[] colorBuffers, RenderBuffer depthBuffer) { RenderTexture.active = colorBuffers.Length > 0 ? colorBuffers[0].owner : null; }
        public static void SetRenderTarget(RenderBuffer colorBuffer, RenderBuffer depthBuffer, int mipLevel, CubemapFace face, int depthSlice) { RenderTexture.active = colorBuffer.owner; }
        /// <summary>
        /// Blits are only counted here, and RenderTexture.active is left unchanged. Unity's Blit
        /// also makes dest the active render target.
        /// </summary>
        public static void Blit(Texture source, RenderTexture dest) { Draws++; }
        public static void Blit(Texture source, RenderTexture dest, Material mat) { Draws++; }
        public static void Blit(Texture source, RenderTexture dest, Material mat, int pass) { Draws++; }
        public static void Blit(Texture source, Material mat) { Draws++; }
        public static void Blit(Texture source, Material mat, int pass) { Draws++; }
        public static void DrawProceduralNow(MeshTopology topology, int vertexCount, int instanceCount = 1) { Draws++; }
        public static void CopyTexture(Texture src, Texture dst) { Draws++; }
        public static void CopyTexture(Texture src, int srcElement, int srcMip, Texture dst, int dstElement, int dstMip) { Draws++; }
    }

    public enum CubemapFace { Unknown = -1, PositiveX, NegativeX, PositiveY, NegativeY, PositiveZ, NegativeZ }

    public static class GL
    {
        public static bool sRGBWrite { get; set; }
        public static bool invertCulling { get; set; }
        public static void Clear(bool clearDepth, bool clearColor, Color backgroundColor) { }
        public static void Clear(bool clearDepth, bool clearColor, Color backgroundColor, float depth) { }
        public static void Flush() { }
        public static void Viewport(Rect pixelRect) { }
        public static void PushMatrix() { }
        public static void PopMatrix() { }
        public static void LoadOrtho() { }
        public static void LoadIdentity() { }
        /// <summary>
        /// The matrix is returned unchanged here. Unity adapts it to the graphics API, for example
        /// to a reversed depth buffer, and SystemInfo.usesReversedZBuffer is true here.
        /// </summary>
        public static Matrix4x4 GetGPUProjectionMatrix(Matrix4x4 proj, bool renderIntoTexture) { return proj; }
        /// <summary>Stub only: how many plugin events were sent.</summary>
        public static int PluginEvents { get; private set; }
        /// <summary>No native plugin runs here: the event is only counted.</summary>
        public static void IssuePluginEvent(IntPtr callback, int eventID) { PluginEvents++; }
    }

    public class Renderer : Component
    {
        MaterialPropertyBlock block;

        public bool enabled { get; set; } = true;
        public bool isVisible { get { return enabled && gameObject.activeInHierarchy; } }
        /// <summary>
        /// material here is the shared material itself. Unity's Renderer.material makes and returns
        /// a copy for this renderer alone.
        /// </summary>
        public Material material { get { return sharedMaterial; } set { sharedMaterial = value; } }
        public Material sharedMaterial { get; set; }
        public Material[] materials { get { return sharedMaterials; } set { sharedMaterials = value; } }
        public Material[] sharedMaterials
        {
            get { return sharedMaterial != null ? new[] { sharedMaterial } : new Material[0]; }
            // Only the first material is kept here, so an array of three reads back as one. Unity
            // keeps every element.
            set { sharedMaterial = value.Length > 0 ? value[0] : null; }
        }
        /// <summary>
        /// The bounds here have zero size at the transform's position. Unity returns the
        /// world-space box around the renderer's geometry.
        /// </summary>
        public Bounds bounds { get { return new Bounds(transform.position, Vector3.zero); } }
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public bool forceRenderingOff { get; set; }
        public int sortingOrder { get; set; }

        public void SetPropertyBlock(MaterialPropertyBlock properties)
        {
            block = new MaterialPropertyBlock();
            if (properties != null) foreach (var kv in properties.values.values) block.values.Set(kv.Key, kv.Value);
        }
        public void GetPropertyBlock(MaterialPropertyBlock properties)
        {
            properties.Clear();
            if (block != null) foreach (var kv in block.values.values) properties.values.Set(kv.Key, kv.Value);
        }
    }

    public class MeshRenderer : Renderer { }

    public class Camera : Behaviour
    {
        readonly Dictionary<CameraEvent, List<CommandBuffer>> buffers = new Dictionary<CameraEvent, List<CommandBuffer>>();

        /// <summary>The enabled camera tagged MainCamera, if any.</summary>
        public static Camera main
        {
            get
            {
                foreach (Object o in Found(typeof(Camera), false)) if (((Camera)o).tag == "MainCamera" && ((Camera)o).enabled) return (Camera)o;
                return null;
            }
        }
        public static Camera current { get; internal set; }
        public static Camera[] allCameras
        {
            get
            {
                List<Camera> all = new List<Camera>();
                foreach (Object o in Found(typeof(Camera), false)) if (((Camera)o).enabled) all.Add((Camera)o);
                return all.ToArray();
            }
        }
        public static int allCamerasCount { get { return allCameras.Length; } }

        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        float? aspectSet;
        public float aspect { get { return aspectSet ?? (pixelHeight > 0 ? (float)pixelWidth / pixelHeight : 1f); } set { aspectSet = value; } }
        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5f;
        public float depth { get; set; }
        public int cullingMask { get; set; } = -1;
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public Color backgroundColor { get; set; } = new Color(0.19f, 0.3f, 0.47f, 0f);
        public DepthTextureMode depthTextureMode { get; set; }
        public RenderTexture targetTexture { get; set; }
        public bool allowHDR { get; set; } = true;
        public bool allowMSAA { get; set; } = true;
        public bool useOcclusionCulling { get; set; } = true;
        public int pixelWidth { get { return targetTexture != null ? targetTexture.width : Screen.width; } }
        public int pixelHeight { get { return targetTexture != null ? targetTexture.height : Screen.height; } }
        /// <summary>
        /// pixelRect here ignores rect, and assignments to it are dropped. Unity scales pixelRect
        /// by the viewport rect.
        /// </summary>
        public Rect pixelRect { get { return new Rect(0f, 0f, pixelWidth, pixelHeight); } set { } }
        public Rect rect { get; set; } = new Rect(0f, 0f, 1f, 1f);
        public Matrix4x4 worldToCameraMatrix
        {
            get { return Matrix4x4.Scale(new Vector3(1f, 1f, -1f)) * transform.worldToLocalMatrix; }
            // Assignments are dropped here. Unity uses a set matrix until it is reset.
            set { }
        }
        public Matrix4x4 cameraToWorldMatrix { get { return worldToCameraMatrix.inverse; } }
        public Matrix4x4 projectionMatrix
        {
            // The getter here always builds a perspective matrix and ignores orthographic, and
            // assignments are dropped. Unity gives an orthographic matrix for orthographic cameras
            // and honours a set matrix.
            get
            {
                float f = 1f / Mathf.Tan(fieldOfView * Mathf.Deg2Rad * 0.5f), n = nearClipPlane, far = farClipPlane;
                Matrix4x4 m = Matrix4x4.zero;
                m.m00 = f / aspect;
                m.m11 = f;
                m.m22 = -(far + n) / (far - n);
                m.m23 = -2f * far * n / (far - n);
                m.m32 = -1f;
                return m;
            }
            set { }
        }
        /// <summary>Stub only: how many times the camera was asked to render.</summary>
        public int Renders { get; private set; }

        /// <summary>
        /// Render is only counted here. No culling, drawing or command buffers run.
        /// </summary>
        public void Render() { Renders++; }
        public void RenderWithShader(Shader shader, string replacementTag) { Renders++; }
        public void SetReplacementShader(Shader shader, string replacementTag) { }
        public void ResetReplacementShader() { }
        public void CopyFrom(Camera other)
        {
            fieldOfView = other.fieldOfView; nearClipPlane = other.nearClipPlane; farClipPlane = other.farClipPlane;
            orthographic = other.orthographic; orthographicSize = other.orthographicSize; depth = other.depth; cullingMask = other.cullingMask;
            clearFlags = other.clearFlags; backgroundColor = other.backgroundColor; depthTextureMode = other.depthTextureMode;
            targetTexture = other.targetTexture; allowHDR = other.allowHDR; allowMSAA = other.allowMSAA; rect = other.rect;
            transform.SetPositionAndRotation(other.transform.position, other.transform.rotation);
        }

        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            Vector3 v = worldToCameraMatrix.MultiplyPoint(position);
            Vector3 c = projectionMatrix.MultiplyPoint(v);
            return new Vector3(c.x * 0.5f + 0.5f, c.y * 0.5f + 0.5f, -v.z);
        }
        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            Vector3 p = WorldToViewportPoint(position);
            return new Vector3(p.x * pixelWidth, p.y * pixelHeight, p.z);
        }

        public int commandBufferCount { get { int n = 0; foreach (var l in buffers.Values) n += l.Count; return n; } }
        public void AddCommandBuffer(CameraEvent evt, CommandBuffer buffer)
        {
            if (!buffers.TryGetValue(evt, out var l)) buffers[evt] = l = new List<CommandBuffer>();
            l.Add(buffer);
        }
        public void RemoveCommandBuffer(CameraEvent evt, CommandBuffer buffer) { if (buffers.TryGetValue(evt, out var l)) l.Remove(buffer); }
        public void RemoveCommandBuffers(CameraEvent evt) { buffers.Remove(evt); }
        public void RemoveAllCommandBuffers() { buffers.Clear(); }
        public CommandBuffer[] GetCommandBuffers(CameraEvent evt) { return buffers.TryGetValue(evt, out var l) ? l.ToArray() : new CommandBuffer[0]; }
    }

    public class Light : Behaviour
    {
        readonly Dictionary<LightEvent, List<CommandBuffer>> buffers = new Dictionary<LightEvent, List<CommandBuffer>>();

        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public float spotAngle { get; set; } = 30f;
        public float bounceIntensity { get; set; } = 1f;
        public LightShadows shadows { get; set; }
        public float shadowStrength { get; set; } = 1f;
        public int cullingMask { get; set; } = -1;
        public LightRenderMode renderMode { get; set; }

        public int commandBufferCount { get { int n = 0; foreach (var l in buffers.Values) n += l.Count; return n; } }
        public void AddCommandBuffer(LightEvent evt, CommandBuffer buffer)
        {
            if (!buffers.TryGetValue(evt, out var l)) buffers[evt] = l = new List<CommandBuffer>();
            l.Add(buffer);
        }
        public void RemoveCommandBuffer(LightEvent evt, CommandBuffer buffer) { if (buffers.TryGetValue(evt, out var l)) l.Remove(buffer); }
        public void RemoveCommandBuffers(LightEvent evt) { buffers.Remove(evt); }
        public void RemoveAllCommandBuffers() { buffers.Clear(); }
        public CommandBuffer[] GetCommandBuffers(LightEvent evt) { return buffers.TryGetValue(evt, out var l) ? l.ToArray() : new CommandBuffer[0]; }
    }

    public enum LightRenderMode { Auto, ForcePixel, ForceVertex }

    public static class RenderSettings
    {
        public static AmbientMode ambientMode { get; set; } = AmbientMode.Skybox;
        public static SphericalHarmonicsL2 ambientProbe { get; set; }
        public static Color ambientLight { get { return ambientSkyColor; } set { ambientSkyColor = value; } }
        public static Color ambientSkyColor { get; set; } = new Color(0.212f, 0.227f, 0.259f, 1f);
        public static Color ambientEquatorColor { get; set; } = new Color(0.114f, 0.125f, 0.133f, 1f);
        public static Color ambientGroundColor { get; set; } = new Color(0.047f, 0.043f, 0.035f, 1f);
        public static float ambientIntensity { get; set; } = 1f;
        public static bool fog { get; set; }
        public static Color fogColor { get; set; } = Color.gray;
        public static Light sun { get; set; }
        public static Material skybox { get; set; }
    }

    public static class QualitySettings
    {
        public static float shadowDistance { get; set; } = 150f;
        public static int antiAliasing { get; set; }
        public static int vSyncCount { get; set; } = 1;
        /// <summary>
        /// The colour space is fixed to linear here. Unity follows the project's colour space
        /// setting.
        /// </summary>
        public static ColorSpace activeColorSpace { get { return ColorSpace.Linear; } }
    }

    public enum ColorSpace { Uninitialized = -1, Gamma, Linear }

    public static class SystemInfo
    {
        /// <summary>Settable by a test or example; Direct3D 11 unless set.</summary>
        public static GraphicsDeviceType graphicsDeviceType { get; set; } = GraphicsDeviceType.Direct3D11;
        public static string graphicsDeviceName { get; set; } = "Stand-in graphics device";
        public static string graphicsDeviceVersion { get; set; } = "Direct3D 11.0 [stand-in]";
        public static int graphicsMemorySize { get; set; } = 8192;
        public static int systemMemorySize { get; set; } = 16384;
        public static int processorCount { get { return Environment.ProcessorCount; } }
        public static bool supportsComputeShaders { get; set; } = true;
        public static bool supports3DTextures { get; set; } = true;
        public static bool supports3DRenderTextures { get; set; } = true;
        public static bool usesReversedZBuffer { get; set; } = true;
        /// <summary>
        /// Every format check answers true here. Unity answers according to what the device
        /// supports.
        /// </summary>
        public static bool SupportsRenderTextureFormat(RenderTextureFormat format) { return true; }
        public static bool SupportsTextureFormat(TextureFormat format) { return true; }
        public static bool IsFormatSupported(GraphicsFormat format, FormatUsage usage) { return true; }
    }

    public static class Screen
    {
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
        public static float dpi { get; set; } = 96f;
        public static bool fullScreen { get; set; }
    }

    /// <summary>A bundle read from a file; its assets are made on request, named as asked.</summary>
    public class AssetBundle : Object
    {
        static readonly List<AssetBundle> loaded = new List<AssetBundle>();
        readonly Dictionary<string, Object> made = new Dictionary<string, Object>();
        string path;

        /// <summary>The bundle, when the file exists; null otherwise.</summary>
        public static AssetBundle LoadFromFile(string path)
        {
            if (!File.Exists(path)) return null;
            AssetBundle b = new AssetBundle();
            b.name = Path.GetFileName(path);
            b.path = path;
            loaded.Add(b);
            return b;
        }
        public static AssetBundle[] GetAllLoadedAssetBundles() { loaded.RemoveAll(b => b.destroyed); return loaded.ToArray(); }

        public T LoadAsset<T>(string name) where T : Object { return (T)LoadAsset(name, typeof(T)); }
        public Object LoadAsset(string name) { return LoadAsset(name, typeof(Object)); }
        public Object LoadAsset(string name, Type type)
        {
            string key = type.FullName + "/" + name;
            if (made.TryGetValue(key, out Object o) && !o.destroyed) return o;
            if (type == typeof(Object)) type = typeof(GameObject);
            if (type == typeof(Texture)) type = typeof(Texture2D);
            // Any name yields an asset here, made on the first request for it. Unity returns null
            // for a name that is not in the bundle.
            if (type == typeof(Material)) o = new Material((Shader)null);
            else if (type == typeof(Texture2D)) o = new Texture2D(1, 1);
            else if (type == typeof(Texture3D)) o = new Texture3D(1, 1, 1, TextureFormat.RGBA32, false);
            else if (typeof(Component).IsAssignableFrom(type)) o = new GameObject(Path.GetFileNameWithoutExtension(name)).AddComponent(type);
            else o = (Object)Activator.CreateInstance(type, true);
            o.name = Path.GetFileNameWithoutExtension(name);
            made[key] = o;
            return o;
        }
        /// <summary>A placeholder bundle lists its assets one name a line; those and the assets already asked for by name.</summary>
        public T[] LoadAllAssets<T>() where T : Object
        {
            foreach (string line in File.Exists(path) ? File.ReadAllLines(path) : new string[0])
                if (line.Trim().Length > 0) LoadAsset(line.Trim(), typeof(T)).name = line.Trim();
            List<T> all = new List<T>();
            foreach (Object o in made.Values) if (o is T t && !o.destroyed) all.Add(t);
            return all.ToArray();
        }
        public Object[] LoadAllAssets() { return LoadAllAssets<Object>(); }
        public string[] GetAllAssetNames()
        {
            List<string> names = new List<string>();
            foreach (Object o in made.Values) names.Add(o.name);
            return names.ToArray();
        }
        public void Unload(bool unloadAllLoadedObjects)
        {
            if (unloadAllLoadedObjects) foreach (Object o in made.Values) DestroyImmediate(o);
            made.Clear();
            loaded.Remove(this);
            DestroyImmediate(this);
        }
    }

    public static class Resources
    {
        /// <summary>Every live object of the type, active or not.</summary>
        public static T[] FindObjectsOfTypeAll<T>() where T : Object { return new List<T>(Object.Cast<T>(Object.Found(typeof(T), true))).ToArray(); }
        public static Object[] FindObjectsOfTypeAll(Type type) { return new List<Object>(Object.Found(type, true)).ToArray(); }
        /// <summary>
        /// Load always returns null here. Unity loads the asset at that path under a Resources
        /// folder.
        /// </summary>
        public static T Load<T>(string path) where T : Object { return null; }
        public static void UnloadUnusedAssets() { }
    }
}

namespace UnityEngine.Rendering
{
    public enum GraphicsDeviceType
    {
        Direct3D11 = 2, Null = 4, OpenGLES2 = 8, OpenGLES3 = 11, Metal = 16, OpenGLCore = 17, Direct3D12 = 18, Vulkan = 21
    }

    public enum AmbientMode { Skybox = 0, Trilight = 1, Flat = 3, Custom = 4 }

    public enum LightEvent
    {
        BeforeShadowMap, AfterShadowMap, BeforeScreenspaceMask, AfterScreenspaceMask, BeforeShadowMapPass, AfterShadowMapPass
    }

    public enum CameraEvent
    {
        BeforeDepthTexture, AfterDepthTexture, BeforeDepthNormalsTexture, AfterDepthNormalsTexture, BeforeGBuffer, AfterGBuffer,
        BeforeLighting, AfterLighting, BeforeFinalPass, AfterFinalPass, BeforeForwardOpaque, AfterForwardOpaque,
        BeforeImageEffectsOpaque, AfterImageEffectsOpaque, BeforeSkybox, AfterSkybox, BeforeForwardAlpha, AfterForwardAlpha,
        BeforeImageEffects, AfterImageEffects, AfterEverything, BeforeReflections, AfterReflections, BeforeHaloAndLensFlares, AfterHaloAndLensFlares
    }

    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }

    public enum TextureDimension { Unknown = -1, None = 0, Any = 1, Tex2D = 2, Tex3D = 3, Cube = 4, Tex2DArray = 5, CubeArray = 6 }

    public enum BuiltinRenderTextureType { CurrentActive = 1, CameraTarget = 2, Depth = 3, DepthNormals = 4, ResolvedDepth = 5 }

    public struct RenderTargetIdentifier
    {
        internal Texture texture;
        internal BuiltinRenderTextureType builtin;
        internal int nameID;

        public RenderTargetIdentifier(Texture tex) { texture = tex; builtin = 0; nameID = 0; }
        public RenderTargetIdentifier(BuiltinRenderTextureType type) { texture = null; builtin = type; nameID = 0; }
        public RenderTargetIdentifier(int nameID) { texture = null; builtin = 0; this.nameID = nameID; }

        public static implicit operator RenderTargetIdentifier(Texture tex) { return new RenderTargetIdentifier(tex); }
        public static implicit operator RenderTargetIdentifier(BuiltinRenderTextureType type) { return new RenderTargetIdentifier(type); }
        public static implicit operator RenderTargetIdentifier(int nameID) { return new RenderTargetIdentifier(nameID); }
    }

    /// <summary>A list of commands that is only kept: its name and how many commands it holds.</summary>
    public class CommandBuffer : IDisposable
    {
        public string name { get; set; } = "";
        /// <summary>
        /// The size is estimated here at 16 bytes per counted command. Unity reports the buffer's
        /// real size.
        /// </summary>
        public int sizeInBytes { get { return Commands * 16; } }
        /// <summary>Stub only: commands added since the last Clear.</summary>
        public int Commands { get; private set; }

        public void Clear() { Commands = 0; }
        public void Release() { Commands = 0; }
        public void Dispose() { Release(); }
        public void SetGlobalTexture(int nameID, RenderTargetIdentifier value) { Commands++; }
        public void SetGlobalTexture(string name, RenderTargetIdentifier value) { Commands++; }
        public void SetGlobalVector(int nameID, Vector4 value) { Commands++; }
        public void SetGlobalVector(string name, Vector4 value) { Commands++; }
        public void SetGlobalFloat(int nameID, float value) { Commands++; }
        public void SetGlobalFloat(string name, float value) { Commands++; }
        public void SetGlobalMatrix(int nameID, Matrix4x4 value) { Commands++; }
        public void SetRenderTarget(RenderTargetIdentifier rt) { Commands++; }
        public void ClearRenderTarget(bool clearDepth, bool clearColor, Color backgroundColor) { Commands++; }
        public void Blit(RenderTargetIdentifier source, RenderTargetIdentifier dest) { Commands++; }
        public void Blit(RenderTargetIdentifier source, RenderTargetIdentifier dest, Material mat) { Commands++; }
        public void Blit(RenderTargetIdentifier source, RenderTargetIdentifier dest, Material mat, int pass) { Commands++; }
        public void DrawProcedural(Matrix4x4 matrix, Material material, int shaderPass, MeshTopology topology, int vertexCount) { Commands++; }
        public void DrawProcedural(Matrix4x4 matrix, Material material, int shaderPass, MeshTopology topology, int vertexCount, int instanceCount) { Commands++; }
        public void IssuePluginEvent(IntPtr callback, int eventID) { Commands++; }
    }

    /// <summary>Nine colour coefficients per channel of the ambient light.</summary>
    public struct SphericalHarmonicsL2 : IEquatable<SphericalHarmonicsL2>
    {
        float[] c;

        public float this[int rgb, int coefficient]
        {
            get { return c == null ? 0f : c[rgb * 9 + coefficient]; }
            set { if (c == null) c = new float[27]; else c = (float[])c.Clone(); c[rgb * 9 + coefficient] = value; }
        }

        public void Clear() { c = null; }
        public void AddAmbientLight(Color color)
        {
            this[0, 0] += color.r * 2.0f * (float)Math.Sqrt(Math.PI) / 2f;
            this[1, 0] += color.g * 2.0f * (float)Math.Sqrt(Math.PI) / 2f;
            this[2, 0] += color.b * 2.0f * (float)Math.Sqrt(Math.PI) / 2f;
        }

        public static bool operator ==(SphericalHarmonicsL2 a, SphericalHarmonicsL2 b) { return a.Equals(b); }
        public static bool operator !=(SphericalHarmonicsL2 a, SphericalHarmonicsL2 b) { return !a.Equals(b); }
        public bool Equals(SphericalHarmonicsL2 other)
        {
            for (int i = 0; i < 27; i++) if ((c == null ? 0f : c[i]) != (other.c == null ? 0f : other.c[i])) return false;
            return true;
        }
        public override bool Equals(object other) { return other is SphericalHarmonicsL2 s && Equals(s); }
        public override int GetHashCode() { int h = 0; if (c != null) foreach (float f in c) h = h * 31 + f.GetHashCode(); return h; }
    }
}

namespace UnityEngine.Experimental.Rendering
{
    public enum GraphicsFormat
    {
        None = 0,
        R8_SRGB = 1, R8G8_SRGB = 2, R8G8B8_SRGB = 3, R8G8B8A8_SRGB = 4,
        R8_UNorm = 5, R8G8_UNorm = 6, R8G8B8_UNorm = 7, R8G8B8A8_UNorm = 8,
        R8_SNorm = 9, R8G8_SNorm = 10, R8G8B8_SNorm = 11, R8G8B8A8_SNorm = 12,
        R8_UInt = 13, R8G8_UInt = 14, R8G8B8_UInt = 15, R8G8B8A8_UInt = 16,
        R16_UNorm = 21, R16G16_UNorm = 22,
        R32_UInt = 37, R32_SInt = 41,
        R16_SFloat = 45, R16G16_SFloat = 46, R16G16B16_SFloat = 47, R16G16B16A16_SFloat = 48,
        R32_SFloat = 49, R32G32_SFloat = 50, R32G32B32_SFloat = 51, R32G32B32A32_SFloat = 52,
        B10G11R11_UFloatPack32 = 74
    }

    [Flags]
    public enum TextureCreationFlags { None = 0, MipChain = 1, Crunch = 64 }

    [Flags]
    public enum FormatUsage { Sample = 0, Linear = 1, Render = 3, Blend = 4, LoadStore = 8 }
}
