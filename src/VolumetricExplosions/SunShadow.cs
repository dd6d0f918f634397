using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace VolumetricExplosions
{
    // Renders, from a camera out along the sunlight, a map of how far the light travels before it meets anything in front of
    // the smoke, and hands it to the marching material of the nearest shown site that has the sun up. Nothing of it is drawn.
    internal sealed class SunShadow
    {
        /// <summary>
        /// The map is square, so the camera's aspect is kept at 1.
        /// </summary>
        const int Size = 1024;

        static readonly int fromNote = Shader.PropertyToID("_SunMapFrom");
        static readonly int alongNote = Shader.PropertyToID("_SunMapAlong");
        static readonly int mapFrom = Shader.PropertyToID("_VolSunMapFrom");
        static readonly int mapRight = Shader.PropertyToID("_VolSunMapRight");
        static readonly int mapUp = Shader.PropertyToID("_VolSunMapUp");
        static readonly int mapAlong = Shader.PropertyToID("_VolSunMapAlong");
        static readonly int mapNote = Shader.PropertyToID("_VolSunMap");

        // No sun map for this site.
        static readonly Vector4 none = Vector4.zero;

        Camera cam;
        RenderTexture map;
        Site drawnFor;
        /// <summary>
        /// Starts well in the past so the first check against the frame count never skips, even on
        /// frame 0.
        /// </summary>
        int drawnAt = -10;

        /// <summary>
        /// Reused for every render so that collecting the camera's behaviours does not allocate
        /// each time.
        /// </summary>
        static readonly List<MonoBehaviour> riders = new List<MonoBehaviour>();
        /// <summary>
        /// Every light event, so the sun's command buffers can be recorded and compared one event
        /// at a time.
        /// </summary>
        static readonly LightEvent[] steps = (LightEvent[])System.Enum.GetValues(typeof(LightEvent));

        // The ambient light and the game's sun as they were before the render, put back afterwards.
        private struct LightKept
        {
            public static LightKept Now()
            {
                Light sun = Sun.Instance != null ? Sun.Instance.sunLight : null;
                LightKept kept = new LightKept { mode = RenderSettings.ambientMode, probe = RenderSettings.ambientProbe,
                    sky = RenderSettings.ambientSkyColor, equator = RenderSettings.ambientEquatorColor,
                    ground = RenderSettings.ambientGroundColor, strength = RenderSettings.ambientIntensity,
                    sun = sun, sunStrength = sun != null ? sun.intensity : 0.0f, sunColour = sun != null ? sun.color : Color.white };
                if (sun != null)
                {
                    // Back compares this count first and walks the events only when it has
                    // changed.
                    kept.hooked = sun.commandBufferCount;
                    kept.hooks = new CommandBuffer[steps.Length][];
                    for (int i = 0; i < steps.Length; i++) kept.hooks[i] = sun.GetCommandBuffers(steps[i]);
                }
                return kept;
            }

            public void Back()
            {
                if (RenderSettings.ambientSkyColor != sky) RenderSettings.ambientSkyColor = sky;
                if (RenderSettings.ambientEquatorColor != equator) RenderSettings.ambientEquatorColor = equator;
                if (RenderSettings.ambientGroundColor != ground) RenderSettings.ambientGroundColor = ground;
                if (RenderSettings.ambientIntensity != strength) RenderSettings.ambientIntensity = strength;
                if (RenderSettings.ambientMode != mode) RenderSettings.ambientMode = mode;
                if (RenderSettings.ambientProbe != probe) RenderSettings.ambientProbe = probe;
                if (sun != null)
                {
                    if (sun.intensity != sunStrength) sun.intensity = sunStrength;
                    if (sun.color != sunColour) sun.color = sunColour;
                }
                // Only command buffers that were added to the sun during the render are taken off; those it had before stay.
                if (sun != null && hooks != null && sun.commandBufferCount != hooked)
                    for (int i = 0; i < steps.Length; i++)
                        foreach (CommandBuffer cb in sun.GetCommandBuffers(steps[i]))
                            if (System.Array.IndexOf(hooks[i], cb) < 0) sun.RemoveCommandBuffer(steps[i], cb);
            }

            AmbientMode mode;
            SphericalHarmonicsL2 probe;
            Color sky;
            Color equator;
            Color ground;
            float strength;
            float sunStrength;
            Color sunColour;
            Light sun;
            int hooked;
            CommandBuffer[][] hooks;
        }

        // Renders the map for the nearest shown site with smoke and the sun up, at most every other frame for the same site;
        // every other site is told it has none.
        public void Frame(List<Site> sites, Vector3 eye)
        {
            Site pick = null;
            float best = float.MaxValue;
            if (Settings.Shaded && Assets.SunDepth != null && Planetarium.fetch != null && Planetarium.fetch.Sun != null)
                foreach (Site site in sites)
                    if (site.Shown && site.Count != 0 && site.SunUp)
                    {
                        // Squared distance orders sites the same as distance and needs no square
                        // root.
                        float d = (site.BoxCentre - eye).sqrMagnitude;
                        if (d < best) { best = d; pick = site; }
                    }
            // A zero w in the direction vector tells a site's material it has no map, while the
            // pick gets w = 1 below.
            foreach (Site site in sites)
                if (site != pick && site.Marching != null) site.Marching.SetVector(mapAlong, none);
            // Cleared so that a site picked again later is drawn at once.
            if (pick == null) { drawnFor = null; return; }
            if (cam == null) Make();
            // For the same site the map is redrawn at most every other frame: drawn at frame 100,
            // kept at 101, drawn again at 102.
            if (pick == drawnFor && Time.frameCount - drawnAt < 2) return;
            drawnFor = pick;
            drawnAt = Time.frameCount;

            Matrix4x4 box = pick.BoxMatrix;
            Vector3 centre = box.GetColumn(3);
            // Half the diagonal spanned by the box's three axis columns: for axes 10 long each,
            // 0.5 × √300 ≈ 8.66.
            float scale = 0.5f * Mathf.Sqrt(((Vector3)box.GetColumn(0)).sqrMagnitude + ((Vector3)box.GetColumn(1)).sqrMagnitude
                + ((Vector3)box.GetColumn(2)).sqrMagnitude);
            // The subtraction is done in double before narrowing, so the sun's large distance does
            // not lose precision.
            Vector3 along = ((Vector3)(Planetarium.fetch.Sun.position - (Vector3d)centre)).normalized;
            // The camera stands out along the light from the box's centre and looks back at it, wide enough for the box.
            float reach = scale + 250.0f;
            // With scale 10 the camera stands 260 out, shows 15 either side, and its far plane at
            // 330 lies 50 past the box's far side at 270.
            float half = scale + 5.0f;
            Vector3 from = centre + along * reach;
            cam.transform.position = from;
            // LookRotation needs an up that is not parallel to the view, so a near-vertical light
            // uses forward instead.
            cam.transform.rotation = Quaternion.LookRotation(-along, Mathf.Abs(along.y) < 0.95f ? Vector3.up : Vector3.forward);
            cam.orthographicSize = half;
            cam.nearClipPlane = 0.3f;
            cam.farClipPlane = reach + 2.0f * scale + 50.0f;

            Shader.SetGlobalVector(fromNote, from);
            Shader.SetGlobalVector(alongNote, -along);

            // The render may change the ambient light and the sun, and no shadows are wanted from it.
            LightKept kept = LightKept.Now();
            float shadows = QualitySettings.shadowDistance;
            // A shadow distance of zero stops shadow rendering, and the finally puts the old
            // distance back even when the render throws.
            QualitySettings.shadowDistance = 0.0f;
            try { cam.RenderWithShader(Assets.SunDepth, ""); }
            finally
            {
                QualitySettings.shadowDistance = shadows;
            }
            kept.Back();
            // Anything others hooked on this camera during the render is taken off before the next
            // one.
            Unburden();

            Material material = pick.Marching;
            // The w component scales a world offset to the map's width: half 15 gives 1/30.
            material.SetVector(mapFrom, new Vector4(from.x, from.y, from.z, 1.0f / (2.0f * half)));
            material.SetVector(mapRight, cam.transform.right);
            material.SetVector(mapUp, cam.transform.up);
            material.SetVector(mapAlong, new Vector4(-along.x, -along.y, -along.z, 1.0f));
            material.SetTexture(mapNote, map);
        }

        // Takes off the camera whatever behaviours and command buffers others put on it.
        void Unburden()
        {
            cam.GetComponents(riders);
            foreach (MonoBehaviour rider in riders) if (rider != null) Object.Destroy(rider);
            riders.Clear();
            if (cam.commandBufferCount > 0) cam.RemoveAllCommandBuffers();
        }

        void Make()
        {
            GameObject host = new GameObject("VolumetricExplosions the sun's view of the smoke");
            Object.DontDestroyOnLoad(host);
            cam = host.AddComponent<Camera>();
            // Disabled so it renders only when RenderWithShader is called.
            cam.enabled = false;
            cam.orthographic = true;
            cam.aspect = 1.0f;
            cam.clearFlags = CameraClearFlags.SolidColor;
            // Cleared to a huge value in the one float channel, so a texel where nothing was drawn
            // reads as very far.
            cam.backgroundColor = new Color(1000000.0f, 0.0f, 0.0f, 0.0f);
            cam.cullingMask = (1 << 0) | (1 << 15);
            cam.allowHDR = false;
            cam.allowMSAA = false;
            cam.useOcclusionCulling = false;
            cam.depthTextureMode = DepthTextureMode.None;
            map = new RenderTexture(Size, Size, 16, RenderTextureFormat.RFloat);
            map.filterMode = FilterMode.Bilinear;
            map.wrapMode = TextureWrapMode.Clamp;
            map.name = "VolumetricExplosions what stands in the sun";
            map.Create();
            cam.targetTexture = map;
        }

        public void Dispose()
        {
            if (cam != null) Object.Destroy(cam.gameObject);
            // The GPU memory is released before the texture object is destroyed.
            if (map != null) { map.Release(); Object.Destroy(map); }
            cam = null;
            map = null;
        }
    }
}
