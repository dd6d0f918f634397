/*
 * A visible piece of wreckage that a burning fragment carries: its reach and where it is drawn.
 */
using UnityEngine;

namespace LanriTo
{
    public interface IShard
    {
        /// <summary>
        /// Half the piece's size in metres.
        /// </summary>
        float Reach { get; }
        /// <summary>
        /// Puts the piece at pos turned by turn; band is how much it glows, fade how much of it
        /// still shows.
        /// </summary>
        void Place(Vector3 pos, Quaternion turn, float band, float fade);
        void Remove();
    }
}
