/*
 * Lowers the render queue of scenery decal materials so they draw before the smoke, and can
 * restore them. Move records each material's original queue in a shared dictionary the first time
 * it lowers it. Back writes those queues back and empties the dictionary, so Move can then run
 * again.
 */
using System.Collections.Generic;
using UnityEngine;

namespace VolumetricExplosions
{
    /// Moves KSP's scenery decal materials to an earlier render queue, and puts them back.
    internal static class Paint
    {
        const int Queue = 2502;
        static readonly Dictionary<Material, int> moved = new Dictionary<Material, int>();

        /// Moves each decal material once, remembering its queue.
        public static void Move()
        {
            foreach (Material m in Resources.FindObjectsOfTypeAll<Material>())
            {
                // Skipping materials already at or below the target queue, or already recorded,
                // makes repeated calls harmless.
                if (m == null || m.shader == null || m.renderQueue <= Queue || moved.ContainsKey(m)) { continue; }

                if (!m.shader.name.StartsWith("KSP/Scenery/Decal", System.StringComparison.Ordinal)) { continue; }

                moved[m] = m.renderQueue;
                m.renderQueue = Queue;
            }
        }

        /// Puts the remembered queues back.
        public static void Back()
        {
            foreach (var kv in moved)
            {
                // Destroyed materials compare equal to null in Unity and are skipped.
                if (kv.Key != null) { kv.Key.renderQueue = kv.Value; }
            }
            moved.Clear();
        }
    }
}
