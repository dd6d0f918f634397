/*
 * The values a release kernel was built with, frozen into it: Kernels.Get hands a copy of Ids to
 * every kernel whose name ends in "_release", and adds the view kernels' own.
 */
using System.Collections.Generic;
using UnityEngine;

namespace LanriTo
{
    public static class ReleaseValues
    {
        /// <summary>
        /// A new table of the settings every release kernel holds fixed, keyed by property id.
        /// </summary>
        public static Dictionary<int, Vector4> Ids()
        {
            var d = new Dictionary<int, Vector4>();
            d[Shader.PropertyToID("uRelease")] = new Vector4(1f, 0f, 0f, 0f);
            d[Shader.PropertyToID("uMips")] = new Vector4(Kernels.Mips, 0f, 0f, 0f);
            return d;
        }

        /// <summary>
        /// The near pass that reads a far picture under it.
        /// </summary>
        public static void AddNearOverFar(Dictionary<int, Vector4> d)
        {
            d[Shader.PropertyToID("uOverFar")] = new Vector4(1f, 0f, 0f, 0f);
            d[Shader.PropertyToID("uAlone")] = Vector4.zero;
        }

        /// <summary>
        /// The near pass drawn with nothing under it.
        /// </summary>
        public static void AddNearAlone(Dictionary<int, Vector4> d)
        {
            d[Shader.PropertyToID("uOverFar")] = Vector4.zero;
            d[Shader.PropertyToID("uAlone")] = new Vector4(1f, 0f, 0f, 0f);
        }
    }
}
