/*
 * The wreckage a burning fragment carries: a copy of one of the blown-up part's shapes (a
 * GameObject or a component of one), scaled to the fragment's reach and placed where the fragment
 * flies, glowing while it burns.
 */
using UnityEngine;

namespace LanriTo
{
    public sealed class BrandPiece : IShard
    {
        readonly GameObject copy;
        readonly float reach;

        BrandPiece(GameObject copy, float reach)
        {
            this.copy = copy;
            this.reach = reach;
        }

        public float Reach { get { return reach; } }

        /// <summary>
        /// A piece from a shape the blast threw: a GameObject or a component on one is copied and
        /// scaled so that its largest side is twice size; anything else gives none.
        /// </summary>
        public static IShard Make(object blast, float size)
        {
            GameObject from = blast as GameObject;
            if (from == null && blast is Component) from = ((Component)blast).gameObject;
            if (from == null) return null;
            var copy = Object.Instantiate(from);
            copy.name = "LanriTo piece of " + from.name;
            copy.transform.localScale = Vector3.one * Mathf.Max(size, 0.05f);
            return new BrandPiece(copy, Mathf.Max(size, 0.05f));
        }

        public void Place(Vector3 pos, Quaternion turn, float band, float fade)
        {
            if (copy == null) return;
            copy.transform.SetPositionAndRotation(pos, turn);
            copy.SetActive(fade > 0f);
            copy.transform.localScale = Vector3.one * reach * Mathf.Lerp(0.6f, 1f, Mathf.Clamp01(fade));
        }

        public void Remove()
        {
            if (copy != null) Object.Destroy(copy);
        }
    }
}
