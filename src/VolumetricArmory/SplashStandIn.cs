/*
 * Start makes one query to the splash library at this object's position; a nonzero count silences
 * everything beneath it, and a failed query leaves the stock effect playing.
 */
using UnityEngine;

namespace VolumetricArmory {

    // A component for the stock effect prefabs. When the splash library has made its own
    // splash at this position, the stock effect is silenced: its emitters stop, its renderers
    // are hidden, and when ours is loud its sounds are muted.
    public sealed class SplashStandIn : MonoBehaviour
    {
        private void Start()
        {
            int made;
            bool loud;

            try {
                made = Splashes.Made(transform.position, out loud);
            } catch (System.Exception ex) {
                // The failure goes to the library, and the return keeps made and loud, which are
                // unassigned here, from being read.
                Splashes.Failed(ex);

                return;
            }

            if (made == 0) {
                return;
            }

            // The true argument also reaches inactive children.
            foreach (KSPParticleEmitter emitter in GetComponentsInChildren<KSPParticleEmitter>(true)) {
                emitter.emit = false;
            }

            foreach (ParticleSystem system in GetComponentsInChildren<ParticleSystem>(true)) {
                // Clearing removes particles already spawned, not only future ones.
                system.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            }

            foreach (Renderer r in GetComponentsInChildren<Renderer>(true)) {
                r.enabled = false;
            }

            if (loud) {
                foreach (AudioSource source in GetComponentsInChildren<AudioSource>(true)) {
                    source.mute = true;
                }
            }
        }
    }
}
