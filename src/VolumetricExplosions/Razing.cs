/*
 * Brings space-centre buildings down when a blast wave reaches them, then handles what follows.
 * Blast filters a blast, finds the distance at which it still wrecks a building, measures every
 * building once, and queues each one in range with the time its wave arrives; Step, polled from
 * outside, demolishes those whose time has passed. Listen hooks the game's collapse event, so each
 * falling building is noted as a recent collapse, gets dust laid along its footprint, and has its
 * ruins watched. When ruins appear, parts of loaded craft already inside them stop colliding with
 * them. Quiet and Loud switch the buildings' own demolition particles off and back on, and Forget
 * drops the queues, caches and hook.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace VolumetricExplosions
{
    // Brings the space centre's buildings down when a blast wave reaches them.
    internal static class Razing
    {
        // The overpressure ratio, at open ground, above which a building is
        // brought down.
        private const float Wrecks = 0.34f;
        /// <summary>
        /// Counts the collapse events received through the hook.
        /// </summary>
        internal static int Fallen;
        /// <summary>
        /// Set by each Dust call to the longest collapseDuration or replaceDelay among the fallen
        /// building's pieces, or zero if it has none.
        /// </summary>
        public static float Sinks;
        /// <summary>
        /// Ground area of one dust patch from the last Dust call: segment length times width, each
        /// at least 0.5. For example, length 120 in 2 patches and width 40 gives 60 × 40 = 2400.
        /// </summary>
        public static float Area;
        /// <summary>
        /// True when the last building to get dust had any steelwork word in its lowercased name or
        /// id.
        /// </summary>
        public static bool Steel;

        /// <summary>
        /// Dust patches laid in the current five-second window; Dust stops at 12.
        /// </summary>
        private static int dustLaid;
        /// <summary>
        /// Non-null only while subscribed to the collapse event, so Listen subscribes at most once
        /// and Forget knows what to remove.
        /// </summary>
        private static Hooks hooks;
        /// <summary>
        /// Buildings found by Find; room and foundAt use the same indices.
        /// </summary>
        private static DestructibleBuilding[] all;
        /// <summary>
        /// For each building in all, the world-space boxes of its shapes at the time it was found.
        /// </summary>
        private static Box[][] room;
        /// <summary>
        /// Once set, later failures in Blast, Step, Watch and LetThrough are no longer logged, so a
        /// repeating error is reported once.
        /// </summary>
        private static bool complained;

        // Where each building stood when it was measured.
        private static Vector3[] foundAt;

        /// <summary>
        /// Records a falling building's centre and radius in fell, so OfACollapse can ignore blasts
        /// inside it. The radius is the renderer bounds' half-diagonal capped at 400, plus 15. For
        /// example, extents (30, 10, 40) give about 51 + 15 = 66. Failures are swallowed silently.
        /// </summary>
        static void Note(DestructibleBuilding b)
        {
            try
            {
                if (b == null)
                {
                    return;
                }
                bool seen = false;
                // With no renderers, the area stays a point at the building's position and the
                // noted radius is just 15.
                Bounds area = new Bounds(b.transform.position, Vector3.zero);
                // Inactive renderers count too.
                foreach (Renderer r in b.GetComponentsInChildren<Renderer>(true))
                {
                    if (r == null)
                    {
                        continue;
                    }
                    if (seen)
                    {
                        area.Encapsulate(r.bounds);
                    }
                    else
                    {
                        area = r.bounds;
                        seen = true;
                    }
                }
                // The list is trimmed from its oldest end before adding, so it never holds more
                // than 65 entries.
                if (fell.Count > 64)
                {
                    fell.RemoveAt(0);
                }
                fell.Add(new Fall
                {
                    at = area.center,
                    reach = Mathf.Min(area.extents.magnitude, 400f) + 15f,
                    when = Time.time
                });
            }
            catch (Exception)
            {
            }
        }

        // Whether a place lies within a collapse noted in the last twenty seconds.
        private static bool OfACollapse(Vector3 at)
        {
            // Walks backwards so removing stale entries does not skip any. It returns on the first
            // match, so older stale entries can survive until a later call.
            for (int i = fell.Count - 1; i >= 0; i--)
            {
                if (Time.time - fell[i].when > 20f)
                {
                    fell.RemoveAt(i);
                    continue;
                }
                if ((fell[i].at - at).sqrMagnitude < fell[i].reach * fell[i].reach)
                {
                    return true;
                }
            }
            return false;
        }

        // Turns off the particles of the buildings' own demolition effects.
        internal static void Quiet()
        {
            // Each building's main demolition effect and every piece's secondary effect are
            // handled; a failure stops the rest of the pass and is logged.
            int went = 0;
            try
            {
                foreach (DestructibleBuilding b in UnityEngine.Object.FindObjectsOfType<DestructibleBuilding>())
                {
                    if (b == null)
                    {
                        continue;
                    }
                    went += Quiet(b.DemolitionFXPrefab);
                    if (b.CollapsibleObjects != null)
                    {
                        foreach (DestructibleBuilding.CollapsibleObject c in b.CollapsibleObjects)
                        {
                            if (c != null)
                            {
                                went += Quiet(c.SecondaryFXPrefab);
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Addon.Log("could not quiet the buildings' own explosions: " + e.Message);
            }
        }

        /// <summary>
        /// Disables emission on each particle system under the sequencer's effects and returns how
        /// many were switched off. Only systems that were emitting are recorded in quieted, so a
        /// second Quiet adds nothing and Loud restores only what this turned off.
        /// </summary>
        private static int Quiet(VFXSequencer q)
        {
            if (q == null || q.FXList == null)
            {
                return 0;
            }
            int went = 0;
            foreach (VFXSequencer.SequenceFX fx in q.FXList)
            {
                ParticleSystem root = fx.particleSystem;
                if (root == null)
                {
                    continue;
                }
                // Includes inactive child systems.
                foreach (ParticleSystem ps in root.GetComponentsInChildren<ParticleSystem>(true))
                {
                    ParticleSystem.EmissionModule em = ps.emission;
                    if (em.enabled)
                    {
                        em.enabled = false;
                        quieted.Add(ps);
                        went++;
                    }
                }
            }
            return went;
        }

        // Runway slabs, which only a crater-sized blast breaks.
        private static bool Slab(DestructibleBuilding b)
        {
            // With SlabCrater at zero or below, no building counts as a slab, so runway pieces are
            // treated like any other building.
            if (b == null || LanriTo.Tune.SlabCrater <= 0f)
            {
                return false;
            }
            // The id and name are joined with a slash so "/Runway/" can match a segment boundary
            // in either. Anything whose path also contains "light" is excluded.
            string path = b.id + "/" + b.name;
            return path.IndexOf("/Runway/", StringComparison.OrdinalIgnoreCase) >= 0
                && path.IndexOf("light", StringComparison.OrdinalIgnoreCase) < 0;
        }

        /// <summary>
        /// A crater size that grows with the cube root of the charge, for example 0.3 × 10 = 3 for
        /// a tnt of 1000; negative charges give 0.
        /// </summary>
        private static float Crater(float tnt)
        {
            return 0.3f * Mathf.Pow(Mathf.Max(tnt, 0f), 1f / 3f);
        }

        // Lays dust along a building that has started to fall.
        private static void Dust(DestructibleBuilding b)
        {
            try
            {
                // Dust is laid only in flight, with an Air instance present.
                if (b == null || Air.Instance == null || !HighLogic.LoadedSceneIsFlight)
                {
                    return;
                }
                if (Slab(b))
                {
                    return;
                }
                // A window opens at the first dust after the previous one has been open for five
                // seconds. At most 12 patches are laid per window, however many buildings fall in
                // it.
                if (Time.time > dustFrom + 5f)
                {
                    dustFrom = Time.time;
                    dustLaid = 0;
                }
                if (dustLaid >= 12)
                {
                    return;
                }
                CelestialBody body = FlightGlobals.currentMainBody;
                if (body == null)
                {
                    return;
                }
                Vector3 center = b.transform.position;

                Vector3 up;
                Vector3 along;
                Vector3 side;
                float h0;
                float s0;
                float w0;
                float tall;
                float length;
                float wide;
                if (!Measure(b, body, out up, out along, out side, out h0, out s0, out w0, out tall, out length, out wide))
                {
                    return;
                }

                // Reset first, so a building without collapsible pieces leaves Sinks at zero
                // rather than at the previous building's value.
                Sinks = 0f;
                if (b.CollapsibleObjects != null)
                {
                    foreach (DestructibleBuilding.CollapsibleObject c in b.CollapsibleObjects)
                    {
                        if (c != null)
                        {
                            Sinks = Mathf.Max(Sinks, Mathf.Max(c.collapseDuration, c.replaceDelay));
                        }
                    }
                }

                // One patch per 60 m or per width (whichever is larger) along the length, from 1
                // to 4. For example, length 200 and width 40 give 200 / 60 = 3.3, rounded up to 4.
                int n = Mathf.Clamp(Mathf.CeilToInt(length / Mathf.Max(wide, 60f)), 1, 4);
                // Trimmed to the budget left in the window; since dustLaid is below 12 here, at
                // least one patch is laid.
                n = Mathf.Min(n, 12 - dustLaid);
                // Patch size is half of the larger of the segment length and the width, kept
                // between 5 and 70. For example, 200 / 4 = 50 against width 40 gives 25.
                float size = Mathf.Clamp(0.5f * Mathf.Max(length / n, wide), 5f, 70f);

                Area = Mathf.Max(length / n, 0.5f) * Mathf.Max(wide, 0.5f);
                Steel = false;
                // Words are matched as substrings of the lowercased name and id, so any name
                // containing one of them counts.
                string what = (b.name + "/" + b.id).ToLowerInvariant();
                foreach (string s in steelwork)
                {
                    if (what.Contains(s))
                    {
                        Steel = true;
                    }
                }

                CultureInfo invariant = CultureInfo.InvariantCulture;
                for (int i = 0; i < n; i++)
                {
                    // Patch centres sit 1 m above the foot, at the middles of equal segments along
                    // the length, across the middle of the width. For example, s0 = -100 with
                    // length 200 and n = 4 gives offsets of -75, -25, 25 and 75.
                    Vector3d at = center + up * (h0 + 1f)
                                 + along * (s0 + (i + 0.5f) * length / n)
                                 + side * (w0 + 0.5f * wide);

                    // Numbers are formatted with the invariant culture, so the decimal separator
                    // is a point whatever the player's locale.
                    Records.Fake(
                        "rest=1 cause=collapse speed=10 dry=1"
                        + " size=" + size.ToString("F1", invariant)
                        + " tall=" + tall.ToString("F1", invariant),
                        at);
                    FXMonger.Explode(null, at, 0.5);
                    dustLaid++;
                }
            }
            catch (Exception e)
            {
                Addon.Log("could not lay a fallen building's dust: " + e.Message);
            }
        }

        // The building's extent along its longest horizontal axis, across it
        // and upwards, measured from its position.
        private static bool Measure(DestructibleBuilding b, CelestialBody body,
            out Vector3 up, out Vector3 along, out Vector3 side,
            out float h0, out float s0, out float w0,
            out float tall, out float length, out float wide)
        {
            // Builds a frame from the local vertical, the longest horizontal direction of the
            // building's shapes, and the horizontal perpendicular. It then takes the minimum and
            // maximum of every shape corner along each axis, relative to the building's position.
            // It returns false only when no shape box was found.
            Vector3 center = b.transform.position;
            up = ((Vector3)FlightGlobals.getUpAxis(body, center)).normalized;
            // Fills the shared measured list, so Measure must not be re-entered while its results
            // are in use.
            Boxes(b, measured);
            along = Vector3.zero;
            side = Vector3.zero;
            // All outputs are defined even when false is returned.
            wide = length = tall = w0 = s0 = h0 = 0f;
            if (measured.Count == 0)
            {
                return false;
            }

            // Across every box, each scaled half-axis is projected onto the horizontal plane; the
            // longest projection, normalized, becomes the along direction.
            float longest = 0f;
            foreach (Box box in measured)
            {
                for (int j = 0; j < 3; j++)
                {
                    Vector3 cand = j == 0 ? box.ax * box.ex
                                 : j == 1 ? box.ay * box.ey
                                          : box.az * box.ez;
                    Vector3 along2 = Vector3.ProjectOnPlane(cand, up);
                    float span = along2.magnitude;
                    if (span > longest)
                    {
                        longest = span;
                        along = along2 / span;
                    }
                }
            }

            // If every box axis is vertical or of zero size, the building's forward direction,
            // flattened, is used instead.
            if (longest <= 0f)
            {
                along = Vector3.ProjectOnPlane(b.transform.forward, up).normalized;
            }
            side = Vector3.Cross(up, along);

            // h1, s1 and w1 collect the maxima along up, along and side, while h0, s0 and w0
            // collect the minima, over all eight corners of every box.
            float h1 = float.MinValue;
            float s1 = float.MinValue;
            float w1 = float.MinValue;
            w0 = s0 = h0 = float.MaxValue;
            foreach (Box box in measured)
            {
                for (int k = 0; k < 8; k++)
                {
                    Vector3 corner = box.Corner(k) - center;
                    float h = Vector3.Dot(corner, up);
                    float s = Vector3.Dot(corner, along);
                    float w = Vector3.Dot(corner, side);
                    h0 = Mathf.Min(h0, h);
                    h1 = Mathf.Max(h1, h);
                    s0 = Mathf.Min(s0, s);
                    s1 = Mathf.Max(s1, s);
                    w0 = Mathf.Min(w0, w);
                    w1 = Mathf.Max(w1, w);
                }
            }

            // The terrain under the middle of the footprint, where it lies
            // within the building's height, is taken as its foot.
            Vector3 mid = center + along * (0.5f * (s0 + s1)) + side * (0.5f * (w0 + w1));
            // Terrain altitude under the footprint's middle, expressed relative to the building
            // position's altitude.
            double ground = body.TerrainAltitude(body.GetLatitude(mid), body.GetLongitude(mid));
            float beneath = (float)(ground - body.GetAltitude(center));
            // Used as the foot only when it lies strictly between the lowest and highest corners.
            // For example, corners from -5 to 30 with terrain at -2 give h0 = -2 and tall = 32;
            // terrain at -8 leaves h0 at -5.
            if (beneath > h0 && beneath < h1)
            {
                h0 = beneath;
            }

            // Height is at least 1 m, even for flat or degenerate shapes.
            tall = Mathf.Max(1f, h1 - h0);
            length = s1 - s0;
            wide = w1 - w0;
            return true;
        }

        /// <summary>
        /// Turns emission back on for every system Quiet switched off and still existing, then
        /// empties the record.
        /// </summary>
        internal static void Loud()
        {
            foreach (ParticleSystem ps in quieted)
            {
                if (ps != null)
                {
                    ParticleSystem.EmissionModule em = ps.emission;
                    em.enabled = true;
                }
            }
            quieted.Clear();
        }

        /// <summary>
        /// Subscribes Hooks.Fell to the collapse event; repeated calls do nothing until Forget
        /// unhooks it.
        /// </summary>
        internal static void Listen()
        {
            if (hooks != null)
            {
                return;
            }
            hooks = new Hooks();
            GameEvents.OnKSCStructureCollapsing.Add(hooks.Fell);
        }

        // The distance at which a blast of this much TNT, in air this thin,
        // still brings a building down.
        internal static float Reach(float tnt, float thin)
        {
            // Written with negations so NaN inputs also return zero, as do a non-positive charge
            // and air thinner than 0.001.
            if (!(tnt > 0f) || !(thin > 0.001f))
            {
                return 0f;
            }
            // Bisects the scaled distance in [0.05, 60] for where Site.OverAtOpen falls to Wrecks.
            // This assumes OverAtOpen falls with distance, and lo always stays on the wrecking
            // side. Twenty-four halvings narrow the 59.95 range to about 4e-6. If the whole range
            // wrecks, the result approaches 60; if none does, it stays 0.05.
            float lo = 0.05f;
            float hi = 60f;
            for (int i = 0; i < 24; i++)
            {
                float mid = 0.5f * (lo + hi);
                if (Site.OverAtOpen(mid) > Wrecks)
                {
                    lo = mid;
                }
                else
                {
                    hi = mid;
                }
            }
            // Scales the result by the cube root of charge over air density. For example, a scaled
            // distance of 10 with tnt 1000 and density ratio 1 gives 100; a ratio of 0.125 doubles
            // it to 200.
            return lo * Mathf.Pow(tnt, 1f / 3f) / Mathf.Pow(thin, 1f / 3f);
        }

        /// <summary>
        /// Tries progressively looser sources of shape: first enabled colliders on active objects,
        /// then colliders including inactive objects and disabled colliders, then world bounds of
        /// active renderers. The list may still end up empty.
        /// </summary>
        private static void Boxes(DestructibleBuilding b, List<Box> into)
        {
            into.Clear();
            Boxes(b, into, false);
            if (into.Count == 0)
            {
                Boxes(b, into, true);
            }
            if (into.Count == 0)
            {
                foreach (Renderer r in b.GetComponentsInChildren<Renderer>())
                {
                    if (r != null)
                    {
                        into.Add(Box.Of(r.bounds));
                    }
                }
            }
        }

        /// <summary>
        /// Turns each non-trigger collider into an oriented world box. Box, mesh, sphere and
        /// capsule colliders are turned from their local bounds through their transform; other
        /// kinds use their axis-aligned world bounds.
        /// </summary>
        private static void Boxes(DestructibleBuilding b, List<Box> into, bool switchedOff)
        {
            // With switchedOff set, colliders on inactive objects are included as well.
            foreach (Collider c in b.GetComponentsInChildren<Collider>(switchedOff))
            {
                if (c == null || c.isTrigger)
                {
                    continue;
                }
                if (!switchedOff && !c.enabled)
                {
                    continue;
                }

                Bounds local;
                BoxCollider bc = c as BoxCollider;
                if (bc != null)
                {
                    local = new Bounds(bc.center, bc.size);
                }
                else
                {
                    MeshCollider mc = c as MeshCollider;
                    if (mc != null && mc.sharedMesh != null)
                    {
                        local = mc.sharedMesh.bounds;
                    }
                    else
                    {
                        SphereCollider sc = c as SphereCollider;
                        if (sc != null)
                        {
                            // A sphere becomes a cube whose side is its diameter.
                            local = new Bounds(sc.center, Vector3.one * (2f * sc.radius));
                        }
                        else
                        {
                            CapsuleCollider kc = c as CapsuleCollider;
                            if (kc != null)
                            {
                                Vector3 size = Vector3.one * (2f * kc.radius);
                                // The capsule's direction (0, 1, 2 for x, y, z) picks the long
                                // axis, which is at least as long as the diameter.
                                size[Mathf.Clamp(kc.direction, 0, 2)] = Mathf.Max(kc.height, 2f * kc.radius);
                                local = new Bounds(kc.center, size);
                            }
                            else
                            {
                                // Any other shape is taken by its world bounds.
                                into.Add(Box.Of(c.bounds));
                                continue;
                            }
                        }
                    }
                }

                Transform t = c.transform;
                // Each local half-axis is carried through the transform's rotation and scale, so
                // the world box follows rotated and scaled parts.
                Vector3 ax = t.TransformVector(new Vector3(local.extents.x, 0f, 0f));
                Vector3 ay = t.TransformVector(new Vector3(0f, local.extents.y, 0f));
                Vector3 az = t.TransformVector(new Vector3(0f, 0f, local.extents.z));
                float ex = ax.magnitude;
                float ey = ay.magnitude;
                float ez = az.magnitude;
                into.Add(new Box
                {
                    mid = t.TransformPoint(local.center),
                    ax = ex > 1e-5f ? ax / ex : t.right,
                    ay = ey > 1e-5f ? ay / ey : t.up,
                    az = ez > 1e-5f ? az / ez : t.forward,
                    ex = ex,
                    ey = ey,
                    ez = ez
                });
            }
        }

        // The buildings are found once, when the first blast arrives.
        private static void Find()
        {
            // The cache is rebuilt only when it is missing, empty, or its first building has been
            // destroyed.
            if (all != null && all.Length != 0 && all[0] != null)
            {
                return;
            }
            all = UnityEngine.Object.FindObjectsOfType<DestructibleBuilding>();
            room = new Box[all.Length][];
            foundAt = new Vector3[all.Length];
            List<Box> into = new List<Box>();
            for (int i = 0; i < all.Length; i++)
            {
                Boxes(all[i], into);
                // A building with no shape at all is treated as a single point at its position.
                if (into.Count == 0)
                {
                    into.Add(Box.Of(new Bounds(all[i].transform.position, Vector3.zero)));
                }
                room[i] = into.ToArray();
                // Remembered so Blast can account for the building having moved since its boxes
                // were taken.
                foundAt[i] = all[i].transform.position;
            }
        }

        // Queues every building within the blast's reach to come down when
        // the wave gets to it.
        internal static void Blast(Vector3 at, float tnt, float pressure, float sound)
        {
            // Skipped unless razing is enabled, the scene is flight, the charge exceeds 0.5 and
            // the pressure is at least 1000. Also skipped when facilities are indestructible or
            // the blast lies inside a recent collapse.
            try
            {
                if (!Settings.Raze || !HighLogic.LoadedSceneIsFlight || !(tnt > 0.5f) || pressure < 1000f)
                {
                    return;
                }
                Game game = HighLogic.CurrentGame;
                if (game != null && game.Parameters != null && game.Parameters.Difficulty.IndestructibleFacilities)
                {
                    return;
                }
                if (OfACollapse(at))
                {
                    return;
                }
                // Pressure divided by standard sea-level atmospheric pressure gives the density
                // ratio; for example, 50662.5 Pa gives 0.5.
                float reach = Reach(tnt, pressure / 101325f);
                // A cheap distance check: nothing is measured when the space centre lies more than
                // 12 km beyond the reach.
                if (SpaceCenter.Instance == null || (SpaceCenter.Instance.transform.position - at).magnitude > reach + 12000f)
                {
                    return;
                }
                Find();
                if (all == null)
                {
                    return;
                }
                for (int i = 0; i < all.Length; i++)
                {
                    DestructibleBuilding b = all[i];
                    if (b == null || b.IsDestroyed)
                    {
                        continue;
                    }
                    // If a building has moved by some offset since Find, the blast point is moved
                    // by the opposite offset, so the cached boxes still line up with it.
                    Vector3 from = at - (b.transform.position - foundAt[i]);
                    float distance = float.MaxValue;
                    // Minimum squared distance over the building's boxes, rooted once; it is zero
                    // when the blast lies inside any box.
                    for (int j = 0; j < room[i].Length; j++)
                    {
                        distance = Mathf.Min(distance, room[i][j].SqrDistance(from));
                    }
                    distance = Mathf.Sqrt(distance);
                    // A slab falls only when the crater reaches SlabCrater and the slab lies
                    // within twice the crater. For example, tnt 1000 gives a crater of 3, so with
                    // SlabCrater 2 the slabs within 6 m fall.
                    if (Slab(b))
                    {
                        float crater = Crater(tnt);
                        if (crater < LanriTo.Tune.SlabCrater || distance > 2f * crater)
                        {
                            continue;
                        }
                    }
                    else if (distance > reach)
                    {
                        continue;
                    }
                    bool queued = false;
                    // A building already queued keeps its earlier arrival time.
                    for (int k = 0; k < due.Count; k++)
                    {
                        if (due[k].building == b)
                        {
                            queued = true;
                            break;
                        }
                    }
                    if (!queued)
                    {
                        // Wave arrival is the distance over 1.2 times the sound speed, with the
                        // speed clamped to 80–900. For example, 600 m at 340 gives 600 / 408 ≈
                        // 1.47 s.
                        due.Add(new Falls
                        {
                            building = b,
                            at = Time.time + distance / (1.2f * Mathf.Clamp(sound, 80f, 900f))
                        });
                    }
                }
            }
            catch (Exception e)
            {
                if (!complained)
                {
                    Debug.LogError("[VolumetricExplosions] a blast could not look at the buildings: " + e);
                }
                complained = true;
            }
        }

        // Demolishes the buildings whose wave has arrived.
        internal static void Step()
        {
            // Runs once per call from outside and demolishes every queued building whose arrival
            // time has passed.
            if (due.Count == 0)
            {
                return;
            }
            // Walks backwards so removals do not skip entries. Each entry is removed before
            // demolishing, so a failing demolition is not retried.
            for (int i = due.Count - 1; i >= 0; i--)
            {
                if (Time.time < due[i].at)
                {
                    continue;
                }
                DestructibleBuilding b = due[i].building;
                due.RemoveAt(i);
                try
                {
                    if (b != null && !b.IsDestroyed)
                    {
                        b.Demolish();
                    }
                }
                catch (Exception e)
                {
                    if (!complained)
                    {
                        Debug.LogError("[VolumetricExplosions] a building could not be brought down: " + e);
                    }
                    complained = true;
                }
            }
        }

        /// <summary>
        /// For each collapsing piece with a replacement object: if the replacement is already
        /// active, craft are let through it at once; otherwise the piece is watched until
        /// max(replaceDelay, collapseDuration) + 5 s. For example, 3 and 6 give 11 s.
        /// </summary>
        private static void Watch(DestructibleBuilding b)
        {
            try
            {
                if (b == null || b.CollapsibleObjects == null)
                {
                    return;
                }
                foreach (DestructibleBuilding.CollapsibleObject c in b.CollapsibleObjects)
                {
                    if (c == null || c.replacementObject == null)
                    {
                        continue;
                    }
                    if (c.replacementObject.activeInHierarchy)
                    {
                        LetThrough(c, b.name);
                    }
                    else
                    {
                        ruins.Add(new Ruin
                        {
                            piece = c,
                            name = b.name,
                            until = Time.time + Mathf.Max(c.replaceDelay, c.collapseDuration) + 5f
                        });
                    }
                }
            }
            catch (Exception e)
            {
                if (!complained)
                {
                    Debug.LogError("[VolumetricExplosions] a building coming down could not be watched: " + e);
                }
                complained = true;
            }
        }

        // Looks for ruins whose replacement object has come in.
        internal static void Ruins()
        {
            // Polled from outside. It drops entries whose piece or replacement is gone or whose
            // deadline has passed, and lets craft through the ones that have become active.
            if (ruins.Count == 0)
            {
                return;
            }
            for (int i = ruins.Count - 1; i >= 0; i--)
            {
                Ruin r = ruins[i];
                if (r.piece == null || r.piece.replacementObject == null || Time.time > r.until)
                {
                    ruins.RemoveAt(i);
                }
                else if (r.piece.replacementObject.activeInHierarchy)
                {
                    ruins.RemoveAt(i);
                    LetThrough(r.piece, r.name);
                }
            }
        }

        /// <summary>
        /// Finds the active, enabled, non-trigger colliders of the ruin and the union of their
        /// bounds. For every part collider of each loaded, unpacked vessel that truly overlaps one
        /// of them, collision between the two is switched off.
        /// </summary>
        private static void LetThrough(DestructibleBuilding.CollapsibleObject c, string name)
        {
            try
            {
                // ruinShapes is shared scratch space and is refilled on each call.
                ruinShapes.Clear();
                Bounds area = default(Bounds);
                foreach (Collider s in c.replacementObject.GetComponentsInChildren<Collider>())
                {
                    if (s == null || !s.enabled || s.isTrigger)
                    {
                        continue;
                    }
                    if (ruinShapes.Count == 0)
                    {
                        area = s.bounds;
                    }
                    else
                    {
                        area.Encapsulate(s.bounds);
                    }
                    ruinShapes.Add(s);
                }
                if (ruinShapes.Count == 0)
                {
                    return;
                }
                int pairs = 0;
                int parts = 0;
                // vessels counts vessels with at least one overlapping part; parts counts parts
                // with at least one overlapping collider.
                int vessels = 0;
                foreach (Vessel v in FlightGlobals.VesselsLoaded)
                {
                    if (v == null || v.packed || v.parts == null)
                    {
                        continue;
                    }
                    int before = parts;
                    foreach (Part p in v.parts)
                    {
                        if (p == null)
                        {
                            continue;
                        }
                        bool inside = false;
                        foreach (Collider s in p.FindModelComponents<Collider>())
                        {
                            // Wheel colliders, triggers and disabled colliders are skipped.
                            if (s == null || !s.enabled || s.isTrigger || s is WheelCollider)
                            {
                                continue;
                            }
                            Bounds pb = s.bounds;
                            // A cheap test against the ruin's overall bounds comes first, then a
                            // test against each shape's bounds, before the exact penetration test.
                            if (!pb.Intersects(area))
                            {
                                continue;
                            }
                            for (int k = 0; k < ruinShapes.Count; k++)
                            {
                                Collider rs = ruinShapes[k];
                                if (pb.Intersects(rs.bounds) && Inside(s, rs))
                                {
                                    // The pair ignores each other from then on; nothing here turns
                                    // collision back on.
                                    Physics.IgnoreCollision(s, rs, true);
                                    pairs++;
                                    inside = true;
                                }
                            }
                        }
                        if (inside)
                        {
                            parts++;
                        }
                    }
                    if (parts > before)
                    {
                        vessels++;
                    }
                }
                if (parts > 0)
                {
                    Addon.Log("the ruin of " + name + " came into being inside " + parts + " parts of " + vessels
                              + " craft: they fall into it, not thrown out (" + pairs + " pairs of shapes let through)");
                }
            }
            catch (Exception e)
            {
                if (!complained)
                {
                    Debug.LogError("[VolumetricExplosions] a ruin could not be let through: " + e);
                }
                complained = true;
            }
        }

        // Two non-convex meshes cannot be tested for penetration and are
        // taken as overlapping.
        private static bool Inside(Collider a, Collider b)
        {
            MeshCollider meshA = a as MeshCollider;
            MeshCollider meshB = b as MeshCollider;
            if (meshA != null && !meshA.convex && meshB != null && !meshB.convex)
            {
                return true;
            }
            Vector3 direction;
            float depth;
            // True when the two colliders overlap at their current poses.
            return Physics.ComputePenetration(
                a, a.transform.position, a.transform.rotation,
                b, b.transform.position, b.transform.rotation,
                out direction, out depth);
        }

        /// <summary>
        /// Clears the queues, the building cache, the noted collapses and watched ruins, and
        /// unhooks the event. quieted, dustLaid, Fallen and complained are left as they are.
        /// </summary>
        internal static void Forget()
        {
            due.Clear();
            all = null;
            room = null;
            foundAt = null;
            fell.Clear();
            ruins.Clear();
            if (hooks != null)
            {
                GameEvents.OnKSCStructureCollapsing.Remove(hooks.Fell);
                hooks = null;
            }
        }

        /// <summary>
        /// Recent collapses, at most 65, pruned after 20 s by OfACollapse.
        /// </summary>
        private static readonly List<Fall> fell = new List<Fall>();
        private static readonly List<ParticleSystem> quieted = new List<ParticleSystem>();
        /// <summary>
        /// Matched as substrings of a building's lowercased name and id to set Steel.
        /// </summary>
        private static readonly string[] steelwork = new string[] { "tank", "tower", "pole", "dish", "antenna", "crane", "launchpad" };
        private static readonly List<Box> measured = new List<Box>();
        /// <summary>
        /// Starts far in the past so the first Dust call opens a fresh window.
        /// </summary>
        private static float dustFrom = -100f;
        /// <summary>
        /// Buildings waiting for their wave; a building appears in it at most once.
        /// </summary>
        private static readonly List<Falls> due = new List<Falls>();
        private static readonly List<Ruin> ruins = new List<Ruin>();
        /// <summary>
        /// Scratch list of one ruin's colliders, reused by each LetThrough call.
        /// </summary>
        private static readonly List<Collider> ruinShapes = new List<Collider>();

        private sealed class Hooks
        {
            /// <summary>
            /// Runs on each collapse event: counts it, notes it as a recent collapse, lays dust and
            /// watches for ruins. Each of the three catches its own exceptions, so one failing does
            /// not stop the others.
            /// </summary>
            internal void Fell(DestructibleBuilding b)
            {
                Fallen++;
                Note(b);
                Dust(b);
                Watch(b);
            }
        }

        /// <summary>
        /// An oriented box: centre, three unit axes and the half-extents along them.
        /// </summary>
        private struct Box
        {
            public Vector3 mid;
            public Vector3 ax;
            public Vector3 ay;
            public Vector3 az;
            public float ex;
            public float ey;
            public float ez;

            /// <summary>
            /// An axis-aligned box taken straight from world bounds.
            /// </summary>
            internal static Box Of(Bounds b)
            {
                return new Box
                {
                    mid = b.center,
                    ax = Vector3.right,
                    ay = Vector3.up,
                    az = Vector3.forward,
                    ex = b.extents.x,
                    ey = b.extents.y,
                    ez = b.extents.z
                };
            }

            /// <summary>
            /// Squared distance from a point to the box, zero inside. Each axis contributes only
            /// what lies beyond its half-extent. For example, a point 13 along an axis with
            /// half-extent 10, and inside on the others, gives 3² = 9.
            /// </summary>
            internal float SqrDistance(Vector3 p)
            {
                Vector3 d = p - mid;
                float dx = Mathf.Max(0f, Mathf.Abs(Vector3.Dot(d, ax)) - ex);
                float dy = Mathf.Max(0f, Mathf.Abs(Vector3.Dot(d, ay)) - ey);
                float dz = Mathf.Max(0f, Mathf.Abs(Vector3.Dot(d, az)) - ez);
                return dx * dx + dy * dy + dz * dz;
            }

            /// <summary>
            /// Bits 0, 1 and 2 of k choose the sign along ax, ay and az, so 0 through 7 give all
            /// eight corners: 0 is all negative and 7 all positive.
            /// </summary>
            internal Vector3 Corner(int k)
            {
                return mid
                    + ax * ((k & 1) != 0 ? ex : -ex)
                    + ay * ((k & 2) != 0 ? ey : -ey)
                    + az * ((k & 4) != 0 ? ez : -ez);
            }
        }

        /// <summary>
        /// A noted collapse: its centre, its radius and when it was noted.
        /// </summary>
        private struct Fall
        {
            public Vector3 at;
            public float reach;
            public float when;
        }

        /// <summary>
        /// A queued demolition: the building and the game time its wave arrives.
        /// </summary>
        private struct Falls
        {
            public DestructibleBuilding building;
            public float at;
        }

        /// <summary>
        /// A piece whose replacement is awaited, the building's name for the log, and the time
        /// after which it is dropped.
        /// </summary>
        private struct Ruin
        {
            public DestructibleBuilding.CollapsibleObject piece;
            public string name;
            public float until;
        }
    }
}
