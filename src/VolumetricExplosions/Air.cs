/*
 * The air of a flight: the host of every explosion laid as ours. It starts the simulated air (Lab),
 * asks the other mods' sources each step, lays what Warheads and the records hand it, razes what a
 * blast wrecks and lays the dust of what falls, and keeps the sites (the volumes that burn out in place) until they have gone.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace VolumetricExplosions
{
    public sealed class Air : MonoBehaviour
    {
        public static Air Instance;
        public static int Threads { get { return Mathf.Clamp(SystemInfo.processorCount - 1, 1, 8); } }
        const int MostSites = 24;

        public readonly List<Site> Sites = new List<Site>();
        SunShadow shadow;

        void Awake()
        {
            Instance = this;
            Lab.Begin(gameObject);
            Pads.Look();
            Paint.Move();
            Razing.Listen();
            Razing.Quiet();
            shadow = new SunShadow();
        }

        void FixedUpdate()
        {
            Sources.Ask();
            Warheads.Scan(this);
            Warheads.Lay(this);
            Razing.Step();
            Lab.Step();
        }

        void Update()
        {
            Pads.Frame();
            Sites.RemoveAll(s => s.Age(Time.deltaTime));
            Camera cam = FlightCamera.fetch != null ? FlightCamera.fetch.mainCamera : null;
            if (cam != null) shadow.Frame(Sites, cam.transform.position);
        }

        void OnDestroy()
        {
            if (Instance == this) Instance = null;
            Lab.End();
            Warheads.Forget();
            Paint.Back();
            Razing.Forget();
            Razing.Loud();
            shadow.Dispose();
        }

        /// Lays the explosion the game plays at this point, with what the records know of it.
        public void Lay(Vector3d world)
        {
            Death d = Records.Take(world, 10.0) ?? new Death { frame = Time.frameCount, world = world, explosive = 1.0 };
            Plan plan = Plan.Of(d);
            if (plan == null) return;
            Razing.Blast((Vector3)world, plan.charge, (float)(FlightGlobals.getStaticPressure(world, plan.body) * 1000.0), 1f);
            if (!Lab.Blast(plan) && Sites.Count < MostSites) Sites.Add(new Site(plan));
        }

        public bool LayNuke(Vector3d world, float kilotons, Vector3d velocity)
        {
            Plan plan = Plan.Of(new Death { frame = Time.frameCount, world = world, velocity = velocity, name = "nuke", explosive = kilotons * 1e6 });
            return plan != null && Lab.Nuke(plan, Site.Nuclear.Of(plan, kilotons));
        }

        public bool Take(in Exhaust exhaust) { return Lab.HostFire(in exhaust); }

        public bool HasPatchFor(Vector3d world)
        {
            foreach (Site s in Sites) if ((s.World - world).magnitude < s.Size) return true;
            return false;
        }

        public int Spare() { return MostSites - Sites.Count; }
    }
}
