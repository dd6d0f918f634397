using System;
using System.Collections.Generic;
using UnityEngine;

namespace VolumetricExplosions
{
    /// <summary>
    /// Lets a large enough explosion bring down the buildings it reaches.
    ///
    /// Opt-in through <see cref="Settings.Raze"/>.
    /// </summary>
    internal static class Razing
    {
        /// <summary>
        /// The overpressure, as <see cref="Site.OverAtOpen"/> reports it, past which a
        /// building is brought down.
        /// </summary>
        private const float Wrecks = 0.34f;

        /// <summary>
        /// Buildings seen coming down, for the log.
        /// </summary>
        internal static int Fallen;

        private static void Note(DestructibleBuilding b)
        {
            try
            {
                if (b == null) return;

                bool any = false;
                // With no renderers, the fall covers only the 15 m margin around the building's
                // position.
                Bounds all = new Bounds(b.transform.position, Vector3.zero);
                foreach (Renderer r in b.GetComponentsInChildren<Renderer>(true))
                    if (r != null)
                    {
                        if (any) all.Encapsulate(r.bounds);
                        else { all = r.bounds; any = true; }
                    }

                // When the list is over 64, the oldest is dropped first, so it never holds more
                // than 65.
                if (fell.Count > 64) fell.RemoveAt(0);
                fell.Add(new Fall
                {
                    at = all.center,
                    reach = Mathf.Min(all.extents.magnitude, 400f) + 15f,
                    when = Time.time,
                });
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Whether a point lies within a building that came down in the last twenty
        /// seconds. Older falls are dropped on the way.
        /// </summary>
        private static bool OfACollapse(Vector3 at)
        {
            // This walks newest first so RemoveAt is safe. An early return leaves older expired
            // entries for a later call.
            for (int i = fell.Count - 1; i >= 0; i--)
            {
                if (Time.time - fell[i].when > 20f) fell.RemoveAt(i);
                else if ((fell[i].at - at).sqrMagnitude < fell[i].reach * fell[i].reach) return true;
            }
            return false;
        }

        private static readonly List<Fall> fell = new List<Fall>();

        /// <summary>
        /// Emitters <see cref="Quiet"/> turned off, kept so <see cref="Loud"/> can turn
        /// them back on.
        /// </summary>
        private static readonly List<ParticleSystem> quieted = new List<ParticleSystem>();

        private static readonly List<Box> measured = new List<Box>();
        private static float dustFrom = -100f;

        /// <summary>Where a building came down, how far around it, and when.</summary>
        private struct Fall { public Vector3 at; public float reach, when; }

        /// <summary>
        /// Turn off the emitters of every building's own demolition effects, the main
        /// ones and those of its collapsible parts.
        /// </summary>
        internal static void Quiet()
        {
            int cut = 0;
            try
            {
                foreach (DestructibleBuilding b in UnityEngine.Object.FindObjectsOfType<DestructibleBuilding>())
                {
                    if (b == null) continue;
                    cut += Quiet(b.DemolitionFXPrefab);
                    if (b.CollapsibleObjects != null)
                        foreach (DestructibleBuilding.CollapsibleObject extra in b.CollapsibleObjects)
                            if (extra != null) cut += Quiet(extra.SecondaryFXPrefab);
                }
            }
            catch (Exception e) { Addon.Log("could not quiet the buildings' own explosions: " + e.Message); }
        }

        /// <summary>Turn off every enabled emitter under a sequencer's effects; returns how many.</summary>
        private static int Quiet(VFXSequencer q)
        {
            if (q == null || q.FXList == null) return 0;
            int cut = 0;
            foreach (VFXSequencer.SequenceFX fx in q.FXList)
            {
                ParticleSystem p = fx.particleSystem;
                if (p == null) continue;

                foreach (ParticleSystem one in p.GetComponentsInChildren<ParticleSystem>(true))
                {
                    ParticleSystem.EmissionModule em = one.emission;
                    // Only emitters that were on are switched off and recorded. A second Quiet
                    // adds nothing, and Loud turns on only what was cut.
                    if (!em.enabled) continue;
                    em.enabled = false;
                    quieted.Add(one);
                    cut++;
                }
            }
            return cut;
        }

        /// <summary>
        /// Turn what <see cref="Quiet"/> stopped back on, if a change of settings calls
        /// for it.
        /// </summary>
        internal static void Loud()
        {
            foreach (ParticleSystem one in quieted)
                if (one != null)
                {
                    ParticleSystem.EmissionModule em = one.emission;
                    em.enabled = true;
                }
            quieted.Clear();
        }

        /// <summary>
        /// Lay ground dust along a building that has just come down: a few bursts per
        /// building, and no more than twelve in any five seconds.
        /// </summary>
        private static void Dust(DestructibleBuilding b)
        {
            try
            {
                if (b == null || Air.Instance == null || !HighLogic.LoadedSceneIsFlight) return;

                // The five-second window opens at the first burst after the last window ended; it
                // does not slide. The starting dustFrom of -100 makes the first call open a
                // window.
                if (Time.time > dustFrom + 5f) { dustFrom = Time.time; dustLaid = 0; }
                if (dustLaid >= 12) return;

                CelestialBody body = FlightGlobals.currentMainBody;
                if (body == null) return;

                Vector3 at = b.transform.position;
                Vector3 up, along, side;
                float rise, forward, round, tall, length, wide;
                if (!Measure(b, body, out up, out along, out side, out rise, out forward,
                             out round, out tall, out length, out wide)) return;
                // Example: length 200 and width 40 give ceil(200 / 60) = 4 bursts. This is then
                // cut to what is left of the twelve, which is at least one here.
                int bursts = Mathf.Clamp(Mathf.CeilToInt(length / Mathf.Max(wide, 60f)), 1, 4);
                bursts = Mathf.Min(bursts, 12 - dustLaid);
                // Half the larger of one segment's length and the width, kept within 5 to 70. In
                // the example above, max(50, 40) gives 25.
                float size = Mathf.Clamp(0.5f * Mathf.Max(length / bursts, wide), 5f, 70f);
                // The invariant culture keeps a dot as the decimal mark whatever the locale.
                System.Globalization.CultureInfo c = System.Globalization.CultureInfo.InvariantCulture;

                for (int i = 0; i < bursts; i++)
                {
                    // Each burst sits at the middle of its segment along the building, centred
                    // across it, 1 m above the bottom.
                    Vector3d mid = (Vector3d)(at + up * (rise + 1f) + along * (forward + (i + 0.5f) * length / bursts) + side * (round + 0.5f * wide));
                    Records.Fake("rest=1 cause=collapse speed=10 dry=1 size=" + size.ToString("F1", c) + " tall=" + tall.ToString("F1", c), mid);
                    FXMonger.Explode(null, mid, 0.5);
                    dustLaid++;
                }
            }
            catch (Exception e) { Addon.Log("could not lay a fallen building's dust: " + e.Message); }
        }

        /// <summary>Bursts of dust laid in the current five seconds.</summary>
        private static int dustLaid;

        /// <summary>
        /// Where a building lies, across it, and how high it stands.
        ///
        /// The long axis is the longest box edge laid flat; the bottom is raised to the
        /// terrain under the building's middle where that lies within it. False when
        /// there is nothing to measure.
        /// </summary>
        private static bool Measure(DestructibleBuilding b, CelestialBody body,
                                    out Vector3 up, out Vector3 along, out Vector3 side,
                                    out float rise, out float forward, out float round,
                                    out float tall, out float length, out float wide)
        {
            Vector3 at = b.transform.position;
            up = ((Vector3)FlightGlobals.getUpAxis(body, at)).normalized;
            Boxes(b, measured);

            along = side = Vector3.zero;
            rise = forward = round = tall = length = wide = 0f;
            if (measured.Count == 0) return false;

            // The long axis is the box half-edge with the longest projection onto the ground
            // plane.
            float best = 0f;
            foreach (Box box in measured)
                for (int k = 0; k < 3; k++)
                {
                    Vector3 ax = k == 0 ? box.ax * box.ex : k == 1 ? box.ay * box.ey : box.az * box.ez;
                    Vector3 flat = Vector3.ProjectOnPlane(ax, up);
                    if (flat.magnitude > best) { best = flat.magnitude; along = flat / best; }
                }
            // If every edge stands upright, the building's own forward, laid flat, is used
            // instead.
            if (best <= 0f) { Transform f = b.transform; along = Vector3.ProjectOnPlane(f.forward, up).normalized; }

            side = Vector3.Cross(up, along);

            // These are the extremes of every box corner in the up, along and side frame, measured
            // from the building's position.
            float rr = float.MinValue, ff = float.MinValue, ss = float.MinValue;
            forward = round = rise = float.MaxValue;
            foreach (Box box in measured)
                for (int k = 0; k < 8; k++)
                {
                    Vector3 d = box.Corner(k) - at;
                    float a = Vector3.Dot(d, up);
                    float o = Vector3.Dot(d, along);
                    float e = Vector3.Dot(d, side);
                    rise = Mathf.Min(rise, a);
                    rr = Mathf.Max(rr, a);
                    forward = Mathf.Min(forward, o);
                    ff = Mathf.Max(ff, o);
                    round = Mathf.Min(round, e);
                    ss = Mathf.Max(ss, e);
                }

            Vector3 midpoint = at + along * (0.5f * (forward + ff)) + side * (0.5f * (round + ss));
            // The terrain height under the middle of the footprint, as an offset from the
            // building's own altitude, so it compares with rise.
            float ground = (float)(body.TerrainAltitude(
                body.GetLatitude(midpoint, false), body.GetLongitude(midpoint, false), false)
                                   - body.GetAltitude(at));
            // The bottom is raised only when the terrain lies between bottom and top. Ground below
            // the bottom is ignored.
            if (ground > rise && ground < rr) rise = ground;

            // Height is at least 1 m.
            tall = Mathf.Max(1f, rr - rise);
            length = ff - forward;
            wide = ss - round;
            return true;
        }

        /// <summary>
        /// Every box a building is made of, read off its enabled, solid colliders: a box
        /// collider is its box, a mesh collider its mesh's bounds, a sphere or capsule the
        /// box around it, anything else its world bounds. A building with none of these
        /// falls back to its renderers' bounds.
        /// </summary>
        private static void Boxes(DestructibleBuilding b, List<Box> into)
        {
            into.Clear();
            foreach (Collider c in b.GetComponentsInChildren<Collider>())
            {
                // Triggers and disabled colliders are left out.
                if (c == null || !c.enabled || c.isTrigger) continue;

                Bounds local;
                BoxCollider bx = c as BoxCollider;
                if (bx != null) local = new Bounds(bx.center, bx.size);
                else
                {
                    MeshCollider mc = c as MeshCollider;
                    if (mc != null && mc.sharedMesh != null) local = mc.sharedMesh.bounds;
                    else
                    {
                        SphereCollider sp = c as SphereCollider;
                        if (sp != null) local = new Bounds(sp.center, Vector3.one * (2f * sp.radius));
                        else
                        {
                            CapsuleCollider cap = c as CapsuleCollider;
                            if (cap != null)
                            {
                                Vector3 size = Vector3.one * (2f * cap.radius);
                                // The capsule's long axis, 0 to 2, takes its height, but never
                                // less than its diameter. With radius 2 and height 3 this is 4.
                                size[Mathf.Clamp(cap.direction, 0, 2)] = Mathf.Max(cap.height, 2f * cap.radius);
                                local = new Bounds(cap.center, size);
                            }
                            else { into.Add(Box.Of(c.bounds)); continue; }
                        }
                    }
                }

                Transform t = c.transform;
                // TransformVector carries scale and rotation, so the half-extents come out in
                // world units.
                Vector3 ax = t.TransformVector(new Vector3(local.extents.x, 0f, 0f));
                Vector3 ay = t.TransformVector(new Vector3(0f, local.extents.y, 0f));
                Vector3 az = t.TransformVector(new Vector3(0f, 0f, local.extents.z));
                float ex = ax.magnitude, ey = ay.magnitude, ez = az.magnitude;
                into.Add(new Box
                {
                    mid = t.TransformPoint(local.center),
                    ax = ex > 1e-5f ? ax / ex : t.right, ay = ey > 1e-5f ? ay / ey : t.up, az = ez > 1e-5f ? az / ez : t.forward,
                    ex = ex, ey = ey, ez = ez,
                });
            }

            if (into.Count == 0)
                foreach (Renderer r in b.GetComponentsInChildren<Renderer>())
                    if (r != null) into.Add(Box.Of(r.bounds));
        }

        /// <summary>
        /// Every building in the scene, the boxes it is made of, and where it stood when
        /// they were taken.
        /// </summary>
        private static DestructibleBuilding[] all;
        private static Box[][] room;
        private static Vector3[] foundAt;
        private static bool complained;

        /// <summary>An oriented box: its centre, unit axes and half-extents.</summary>
        private struct Box
        {
            public Vector3 mid, ax, ay, az;
            public float ex, ey, ez;

            /// <summary>
            /// The box is axis-aligned in world space.
            /// </summary>
            internal static Box Of(Bounds b)
            {
                return new Box { mid = b.center, ax = Vector3.right, ay = Vector3.up, az = Vector3.forward,
                                 ex = b.extents.x, ey = b.extents.y, ez = b.extents.z };
            }

            internal float SqrDistance(Vector3 p)
            {
                Vector3 d = p - mid;
                // Each term is the distance past the face on that axis. A point inside the box
                // gives zero.
                float a = Mathf.Max(0f, Mathf.Abs(Vector3.Dot(d, ax)) - ex);
                float b = Mathf.Max(0f, Mathf.Abs(Vector3.Dot(d, ay)) - ey);
                float c = Mathf.Max(0f, Mathf.Abs(Vector3.Dot(d, az)) - ez);
                return a * a + b * b + c * c;
            }

            internal Vector3 Corner(int k)
            {
                // Bits 0, 1 and 2 of k choose the sign on x, y and z, so k runs from 0 to 7.
                return mid + ax * ((k & 1) != 0 ? ex : -ex) + ay * ((k & 2) != 0 ? ey : -ey)
                             + az * ((k & 4) != 0 ? ez : -ez);
            }
        }

        /// <summary>
        /// Collect every building and the boxes it is made of, once, until the buildings
        /// found go away. Their positions are kept so the boxes can later be offset to
        /// wherever a building has moved.
        /// </summary>
        private static void Find()
        {
            // Only the first entry is tested. Once Unity has destroyed it, it compares equal to
            // null and everything is collected again.
            if (all != null && all.Length > 0 && all[0] != null) return;

            all = UnityEngine.Object.FindObjectsOfType<DestructibleBuilding>();
            room = new Box[all.Length][];
            foundAt = new Vector3[all.Length];

            List<Box> bodies = new List<Box>();
            for (int i = 0; i < all.Length; i++)
            {
                Boxes(all[i], bodies);
                // A building with no boxes gets a zero-size box at its origin, so room[i] is never
                // empty.
                if (bodies.Count == 0) bodies.Add(Box.Of(new Bounds(all[i].transform.position, Vector3.zero)));

                room[i] = bodies.ToArray();
                foundAt[i] = all[i].transform.position;
            }
        }

        /// <summary>A building that has been called, and the moment it comes down.</summary>
        private struct Falls
        {
            public DestructibleBuilding building;
            public float at;
        }

        private static readonly List<Falls> due = new List<Falls>();

        /// <summary>
        /// How far an event of the given charge, in air of the given relative density,
        /// still wrecks a building: the scaled distance at which
        /// <see cref="Site.OverAtOpen"/> falls to <see cref="Wrecks"/>, found by
        /// bisection, times the cube root of charge over density.
        /// </summary>
        internal static float Reach(float tnt, float thin)
        {
            // The negated comparisons also turn away NaN.
            if (!(tnt > 0f) || !(thin > 0.001f)) return 0f;
            float lo = 0.05f, hi = 60f;
            for (int it = 0; it < 24; it++)
            {
                float mid = 0.5f * (lo + hi);
                if (Site.OverAtOpen(mid) > Wrecks) lo = mid;
                else hi = mid;
            }
            // Bisection keeps lo on the side still above Wrecks, so the result never overshoots.
            // Twenty-four halvings of 59.95 leave an error near four millionths. A charge of 8 in
            // air of density 1 doubles the scaled distance.
            return lo * Mathf.Pow(tnt, 1f / 3f) / Mathf.Pow(thin, 1f / 3f);
        }

        /// <summary>
        /// Note an explosion and have every building within its reach come down when its
        /// shock gets there.
        ///
        /// Only with razing on, in flight, with destructible facilities, for a charge of
        /// more than half a tonne and not inside a building that has just come down.
        /// </summary>
        internal static void Blast(Vector3 at, float tnt, float pressure, float sound)
        {
            try
            {
                if (!Settings.Raze || !HighLogic.LoadedSceneIsFlight) return;
                if (!(tnt > 0.5f) || pressure < 1000f) return;
                if (HighLogic.CurrentGame != null && HighLogic.CurrentGame.Parameters != null
                    && HighLogic.CurrentGame.Parameters.Difficulty.IndestructibleFacilities) return;

                // A blast inside the reach of a fall from the last 20 seconds razes nothing.
                if (OfACollapse(at)) return;

                // This is relative to 101325 Pa. At half that, the reach grows by the cube root of
                // 2, about 1.26.
                float thin = pressure / 101325f;
                float equivalent = Reach(tnt, thin);
                // This is a quick distance test against the space centre, with a 12000 m margin,
                // before any building is looked at.
                if (SpaceCenter.Instance == null
                    || (SpaceCenter.Instance.transform.position - at).magnitude > equivalent + 12000f) return;

                Find();
                if (all == null) return;

                int asking = 0;
                for (int i = 0; i < all.Length; i++)
                {
                    DestructibleBuilding b = all[i];
                    if (b == null || b.IsDestroyed) continue;

                    // Rather than move every box by how far the building has shifted since Find,
                    // the blast point is shifted back by the same amount. A building now 2 m east
                    // of where it was found is measured against a point 2 m west of the blast.
                    Vector3 at2 = at - (b.transform.position - foundAt[i]);
                    float dist = float.MaxValue;
                    for (int k = 0; k < room[i].Length; k++)
                        dist = Mathf.Min(dist, room[i][k].SqrDistance(at2));
                    dist = Mathf.Sqrt(dist);
                    if (dist > equivalent) continue;

                    // A building already due keeps its first moment, so a second blast never
                    // reschedules it.
                    bool already = false;
                    for (int e = 0; e < due.Count; e++)
                        if (due[e].building == b) { already = true; break; }
                    if (already) continue;

                    // The shock is taken to travel at 1.2 times the given sound speed, held within
                    // 80 to 900. At 300 m with sound at 340 this is 300 / 408, so the building
                    // falls about 0.74 s later.
                    due.Add(new Falls
                    {
                        building = b,
                        at = Time.time + dist / (1.2f * Mathf.Clamp(sound, 80f, 900f)),
                    });
                    asking++;
                }
            }
            catch (Exception e)
            {
                // Only the first error from Blast or Step is logged.
                if (!complained) Debug.LogError("[VolumetricExplosions] a blast could not look at the buildings: " + e);
                complained = true;
            }
        }

        /// <summary>
        /// Bring down every building whose moment has come.
        /// </summary>
        internal static void Step()
        {
            if (due.Count == 0) return;

            for (int i = due.Count - 1; i >= 0; i--)
            {
                if (Time.time < due[i].at) continue;

                DestructibleBuilding b = due[i].building;
                // The entry is removed before Demolish, so a throw never brings it round again.
                due.RemoveAt(i);
                try
                {
                    // The building may have fallen some other way while it waited.
                    if (b != null && !b.IsDestroyed) b.Demolish();
                }
                catch (Exception e)
                {
                    if (!complained) Debug.LogError("[VolumetricExplosions] a building could not be brought down: " + e);
                    complained = true;
                }
            }
        }

        /// <summary>
        /// This drops everything due, the building cache and the recorded falls, and unhooks the
        /// collapse event.
        /// </summary>
        internal static void Forget()
        {
            due.Clear();
            all = null;
            room = null;
            foundAt = null;
            fell.Clear();
            if (hooks != null)
            {
                GameEvents.OnKSCStructureCollapsing.Remove(hooks.Fell);
                hooks = null;
            }
        }

        private sealed class Hooks
        {
            /// <summary>
            /// The fall is noted before its dust is laid.
            /// </summary>
            internal void Fell(DestructibleBuilding b) { Fallen++; Note(b); Dust(b); }
        }

        private static Hooks hooks;

        internal static void Listen()
        {
            // Hooks are added only once until Forget.
            if (hooks != null) return;
            hooks = new Hooks();
            GameEvents.OnKSCStructureCollapsing.Add(hooks.Fell);
        }
    }
}
