/*
 * One engine's exhaust for this step: where its nozzle is, which way it blows, how much mass it
 * throws at what speed, and what kind of exhaust it is. Sources.Gather makes these from the
 * running engines, the Lab from nozzles handed in; Window.SetSources turns them into emitters.
 */
using UnityEngine;

namespace LanriTo
{
    public struct Jet
    {
        public Vector3d Pos;
        public Vector3 Dir;
        public float Mdot;      // kg/s
        public float Ve;        // exhaust speed, m/s
        public Exhaust Kind;
        public Vector3 Vel;     // the vessel's velocity
        public bool Active;     // the active vessel's own
        public int Id;
        public bool Tail;       // only a missile's tail is laid

        /// <summary>
        /// The nozzle's exit radius from the mass flow at the exit density and speed: Mdot =
        /// RhoExit·Ve·πr². 68 kg/s at 2942 m/s and 0.08 kg/m3 gives about 0.30 m.
        /// </summary>
        public float ExitRadius
        {
            get { return Mathf.Sqrt(Mdot / (Mathf.PI * Mathf.Max(Kind.RhoExit, 1e-4f) * Mathf.Max(Ve, 1f))); }
        }
    }
}
