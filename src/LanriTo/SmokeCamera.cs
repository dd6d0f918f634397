/*
 * Samples the camera pose in OnPreRender, then in OnRenderImage passes the frame to
 * SmokeFlight.Instance.Draw, and blits src to dst when there is no renderer or camera or when Draw
 * returns false. When the camera moved between its render and the image effect in the same frame,
 * static counters record it, and if Tune.DrawnCamera is above 0.5 the rendered pose is put back
 * for the duration of Draw.
 */
using UnityEngine;

namespace LanriTo
{
    // Attach to the camera that should smoke. Its image effect calls the shared
    // SmokeFlight renderer; if that renderer is missing or does not draw, it falls
    // back to a plain blit so the screen is never left black.
    public sealed class SmokeCamera : MonoBehaviour
    {
        Camera cam;

        void OnEnable()
        {
            cam = GetComponent<Camera>();
            // The OR adds depth to whatever texture modes are already set instead of replacing
            // them.
            if (cam != null) cam.depthTextureMode |= DepthTextureMode.Depth;
        }

        // Pose and frame of the last render, so a camera moved afterwards can be
        // put back to where its image came from while the smoke is drawn.
        int drawnFrame = -1;
        Vector3 drawnAt;
        Quaternion drawnTurn;

        // How often, and by how far at most, the camera had moved between its
        // render and the image effect.
        public static float OffMost;
        public static int OffFrames;

        void OnPreRender()
        {
            if (cam == null) return;
            drawnAt = cam.transform.position;
            drawnTurn = cam.transform.rotation;
            // The frame stamp keeps a pose saved in an earlier frame from being compared against
            // this frame's pose.
            drawnFrame = Time.frameCount;
        }

        void OnRenderImage(RenderTexture src, RenderTexture dst)
        {
            var smoke = SmokeFlight.Instance;
            if (smoke == null || cam == null)
            {
                Graphics.Blit(src, dst);
                return;
            }
            var t = cam.transform;
            var at = t.position; var turn = t.rotation;
            // The camera was moved this frame after it was rendered.
            var drawnHere = drawnFrame == Time.frameCount && (at != drawnAt || turn != drawnTurn);
            if (drawnHere)
            {
                OffFrames++;
                // Only the largest distance is kept; a rotation-only move counts a frame but adds
                // zero distance.
                OffMost = Mathf.Max(OffMost, (at - drawnAt).magnitude);
            }
            // The counters above update whatever the tune value is; only the pose restore is
            // gated.
            drawnHere &= Tune.DrawnCamera > 0.5f;
            if (drawnHere) t.SetPositionAndRotation(drawnAt, drawnTurn);
            var done = false;
            // The finally returns the camera to its live pose even if Draw throws.
            try { done = smoke.Draw(cam, src, dst); }
            finally { if (drawnHere) t.SetPositionAndRotation(at, turn); }
            if (!done) Graphics.Blit(src, dst);
        }
    }
}
