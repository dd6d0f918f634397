/*
 * Keeps a shared list of launch pads and works out how an engine's exhaust meets each pad's grate.
 * Look rebuilds the list from every LaunchPadFX in the scene, reading each one's box collider and
 * its particle systems. Frame drops pads whose objects are gone and recomputes each grate's
 * top-face centre, up direction and two level half-axes. Into and Over read only those values, so
 * Frame must run after Look and before them each frame.
 */
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace VolumetricExplosions
{
    /// Launch pads and the grates on their faces.
    ///
    /// The grate is the box collider on the pad's LaunchPadFX object, with its size and
    /// orientation; the pad's flame emitters are read from the same component.
    internal static class Pads
    {
        /// <summary>
        /// The stream's hit fades with distance along it: full up to the first value, zero at the
        /// second. Into uses 35 and 90 instead when Settings.TestFeed is exactly 1.
        /// </summary>
        const float JetReachFrom = 40f;
        const float JetReachTo = 160f;
        /// <summary>
        /// Spill starts fading at this distance from the grate's centre and reaches zero at twice
        /// it.
        /// </summary>
        const float DeckFrom = 25f;
        const float DeckTo = 50f;

        static readonly List<Pad> all = new List<Pad>();

        /// <summary>
        /// GetField returns null if the field is absent, and Look then records no emitters.
        /// </summary>
        static readonly FieldInfo emitters = typeof(LaunchPadFX).GetField("ps",
            BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

        public static List<Pad> All { get { return all; } }

        /// Finds the pads in the scene, their grates and their flame emitters.
        public static void Look()
        {
            // The list is rebuilt from scratch, so pads from an earlier scene do not linger.
            all.Clear();
            foreach (LaunchPadFX fx in Component.FindObjectsOfType<LaunchPadFX>())
            {
                var deck = fx != null ? fx.GetComponent<BoxCollider>() : null;
                if (deck == null) { continue; }   // no grate: nothing to act on

                var pad = new Pad { fx = fx, grate = deck };
                var nz = new List<Transform>();
                var wide = new List<float>();
                var tall = new List<float>();

                if (emitters != null)
                {
                    var ps = emitters.GetValue(fx) as ParticleSystem[];
                    if (ps != null)
                    {
                        foreach (var e in ps)
                        {
                            if (e == null) { continue; }
                            Vector3 scale = e.transform.lossyScale;   // prefabs carry shrunk ancestors
                            // For example, radius 0.5 is floored to 1, and with scale x of 3 the
                            // width becomes 3, inside the 1.5 to 8 clamp; height uses scale y and
                            // a 1 to 5 clamp.
                            float neck = Mathf.Max(e.shape.radius, 1f);
                            nz.Add(e.transform);
                            wide.Add(Mathf.Clamp(neck * Mathf.Abs(scale.x), 1.5f, 8f));
                            tall.Add(Mathf.Clamp(neck * Mathf.Abs(scale.y), 1f, 5f));
                        }
                    }
                }

                pad.ends = nz.ToArray();
                pad.wide = wide.ToArray();
                pad.tall = tall.ToArray();
                // These arrays run parallel to ends, wide and tall, so one index names one emitter
                // in all of them.
                pad.due = new float[pad.ends.Length];
                pad.lamp = new int[pad.ends.Length];   // -1: on no light yet
                for (int i = 0; i < pad.lamp.Length; i++) { pad.lamp[i] = -1; }

                all.Add(pad);
            }
        }

        /// Follows the grate. Once per frame.
        public static void Frame()
        {
            var home = FlightGlobals.currentMainBody;

            // Walking backwards keeps RemoveAt from skipping the next pad.
            for (int i = all.Count - 1; i >= 0; i--)
            {
                Pad pad = all[i];
                if (pad.fx == null || pad.grate == null)
                {
                    all.RemoveAt(i);
                    continue;
                }

                pad.Begin();

                Transform tr = pad.grate.transform;
                Vector3 centre = tr.TransformPoint(pad.grate.center);

                // Level with where the pad stands, or with the grate's axes if no body is current.
                Vector3 up = home != null ? (Vector3)FlightGlobals.getUpAxis(home, centre) : tr.up;
                Vector3 k = tr.lossyScale;
                Vector3 z = pad.grate.size;
                Vector3[] axes = { tr.right, tr.up, tr.forward };
                // Half-extents are in world metres: collider size times world scale, halved, with
                // Abs keeping mirrored scales positive.
                float[] half = { 0.5f * Mathf.Abs(z.x * k.x), 0.5f * Mathf.Abs(z.y * k.y),
                                 0.5f * Mathf.Abs(z.z * k.z) };

                // The grate axis nearest the up direction is its normal.
                int n = 0;
                for (int i2 = 1; i2 < 3; i2++)
                {
                    if (Mathf.Abs(Vector3.Dot(axes[i2], up)) > Mathf.Abs(Vector3.Dot(axes[n], up))) { n = i2; }
                }
                // These are the two indexes other than n: n=0 gives 1 and 2, n=1 gives 0 and 2,
                // n=2 gives 0 and 1.
                int a = n == 0 ? 1 : 0;   // the other two
                int b = n == 2 ? 1 : 2;
                float sign = Vector3.Dot(axes[n], up) >= 0f ? 1f : -1f;

                // Stepping half the normal extent toward up puts middle on the grate's upper face,
                // even when the normal axis points down.
                pad.middle = centre + axes[n] * (sign * half[n]);
                pad.up = up;
                // The side axes are flattened onto the level plane, so Overlap measures across the
                // ground.
                pad.axisA = Vector3.ProjectOnPlane(axes[a], up).normalized;
                pad.halfA = half[a];
                pad.axisB = Vector3.ProjectOnPlane(axes[b], up).normalized;
                pad.halfB = half[b];
            }
        }

        /// How much of a span of radius r around `at` lies within -half..half.
        static float Overlap(float at, float r, float half)
        {
            // For example, at=2, r=1, half=2 covers 2 minus 1 out of a width of 2, which gives
            // 0.5.
            return Mathf.Clamp01((Mathf.Min(at + r, half) - Mathf.Max(at - r, -half)) / (2f * r));
        }

        /// How much of one end's stream the grate takes, which pad it lands on, and how much
        /// spills past it: 0 when it flies clear of all of them.
        public static float Into(in Exhaust e, out Pad which, out float spill)
        {
            which = null;
            spill = 0f;

            float taken = 0f, most = 0f;
            Vector3 rim = e.rim;
            Vector3 stream = e.along;

            float near = Settings.TestFeed != 1f ? JetReachFrom : 35f;
            float far = Settings.TestFeed != 1f ? JetReachTo : 90f;
            float limit = far + 70f;
            foreach (Pad pad in all)
            {
                if (pad.grate == null) { continue; }
                Vector3 off = pad.middle - rim;
                // This is a coarse distance cut, made before any other work.
                if (off.sqrMagnitude > limit * limit) { continue; }

                // Cos shows how directly the stream heads down along the pad's up. Below 0.4,
                // about 66 degrees off vertical, the pad is skipped.
                float cos = -Vector3.Dot(stream, pad.up);
                if (cos < 0.4f) { continue; }

                // This is the distance along the stream from the rim to the grate's plane. A rim
                // 20 m above the plane with cos 0.8 gives s = 25. Down to 1 m behind the rim still
                // counts.
                float s = Vector3.Dot(rim - pad.middle, pad.up) / cos;
                if (s < -1f || s > far + 5f) { continue; }

                Vector3 on = rim + stream * s - pad.middle;
                // The plume radius starts at 2.1 nozzle widths and widens 0.12 m per metre
                // travelled: nozzle 1 at s = 25 gives 5.1.
                float r = e.nozzle * 2.1f + 0.12f * Mathf.Max(s, 0f);
                float over = Overlap(Vector3.Dot(on, pad.axisA), r, pad.halfA)
                           * Overlap(Vector3.Dot(on, pad.axisB), r, pad.halfB);

                // The SmoothStep argument is clamped, so s below near gives 1. With the range 40
                // to 160, s = 100 gives 0.5.
                float fade = 1f - Mathf.SmoothStep(0f, 1f, (s - near) / (far - near));

                float signal = over * fade;

                // Spill is the part that misses the grate. It is faded by travel and again by how
                // far its landing point lies from the grate's centre.
                float spilt = Settings.TestFeed != 1f
                    ? (1f - over) * fade
                        * (1f - Mathf.SmoothStep(0f, 1f, (on.magnitude - DeckFrom) / DeckFrom))
                    : 0f;

                // The pad with the largest hit plus spill wins, so more spill can outweigh a
                // bigger direct hit. On a tie the earlier pad stays.
                if (signal + spilt > most)
                {
                    most = signal + spilt;
                    taken = signal;
                    spill = spilt;
                    which = pad;
                }
            }

            return taken;
        }

        /// The nearest pad facing the stream, and how near it is: 1 within 250m, fading to 0 at 400m.
        public static Pad Over(in Exhaust e, out float reach)
        {
            Pad which = null;
            // Only pads nearer than 400 m can be picked.
            float away = 400f * 400f;   // short of 400m or it is over nothing
            Vector3 rim = e.rim;
            Vector3 stream = e.along;

            foreach (Pad pad in all)
            {
                if (pad.grate == null) { continue; }
                if (-Vector3.Dot(stream, pad.up) < 0.4f) { continue; }   // not the way the flame is going

                float sqrDistance = (pad.middle - rim).sqrMagnitude;
                if (sqrDistance < away) { away = sqrDistance; which = pad; }
            }

            // A pad 325 m away gives InverseLerp 0.5, SmoothStep 0.5, and so reach 0.5.
            reach = which != null
                ? 1f - Mathf.SmoothStep(0f, 1f,
                    Mathf.InverseLerp(250f, 400f, Mathf.Sqrt(away)))
                : 0f;
            return which;
        }
    }
}
