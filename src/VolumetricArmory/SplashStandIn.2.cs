using System;
using UnityEngine;
using Random = System.Random;


namespace VolumetricArmory {
   public sealed class SplashStandIn : MonoBehaviour {
		private void Start() {
			bool amSilent;
			int n;
			try {
				n = Splashes.Made(transform.position, out amSilent);
			} catch (Exception x) {
				// A failure leaves the stock splash untouched.
				Splashes.Failed(x);
				return;
			}
			// When zero are made, the stock splash stays visible.
			if (n == 0)
				return;
			// Passing true includes inactive children.
			foreach (var e in GetComponentsInChildren<KSPParticleEmitter>(true))
				e.emit = false;
			foreach (var e in GetComponentsInChildren<ParticleSystem>(true))
				e.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
			foreach (var r in GetComponentsInChildren<Renderer>(true))
				r.enabled = false;
			if (amSilent)
				foreach (var s in GetComponentsInChildren<AudioSource>(true))
					s.mute = true;
		}
   }

}
