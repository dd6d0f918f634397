/*
 * What an explosion is to be, worked out once from its Death and where it happens: its charge in kg
 * of TNT, its reach, the air, ground or sea around it, and what it throws up.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace VolumetricExplosions
{
    public enum Cause { Part, Collapse }

    public sealed class Plan
    {
        /// The pieces of what blew up, as drawn (looks) and as its shells, when it has them.
        public sealed class Wreck { public List<GameObject> shells, looks; }

        public CelestialBody body;
        public Vector3d world, velocity, up, surfacePoint;
        public Cause cause;
        public float explosive, charge, fire, spilt, gasOut, wet, vapour, reach, radius, height, gravity, impact, drowned, light;
        public float soot, dirt, tall, detonated;
        public Color dust;
        public int tint, seaJets;
        public float seaReach;
        public float[] seaTurn, seaTilt, seaHigh, seaGrey;
        public bool warm, ground, water, underwater, vacuum, paved, small, surfaceBelow, seaAir, seaUnder, vapourAir;
        public List<Wreck> wreck;

        /// The plan for a record, or null with no world to lay it on.
        public static Plan Of(Death d)
        {
            CelestialBody body = FlightGlobals.currentMainBody;
            if (body == null) return null;
            Plan p = new Plan { body = body, world = d.world, velocity = d.velocity, cause = d.cause == "collapse" ? Cause.Collapse : Cause.Part };
            p.up = (d.world - body.position).normalized;
            p.gravity = (float)FlightGlobals.getGeeForceAtPosition(d.world, body).magnitude;
            p.explosive = (float)d.explosive;
            // Fuel burns with the oxidizer it has, at 1 : 1.2; the oxidizer left over is spilt.
            float burnt = (float)Math.Min(d.fuel, d.oxidizer / 1.2);
            p.fire = 2.2f * burnt;
            p.spilt = (float)d.oxidizer - 1.2f * burnt;
            p.charge = p.explosive + 0.1f * p.fire;
            p.detonated = p.explosive > 0 ? 1f : 0f;
            // A collapse has no charge: its reach is the fallen building's length, twice the record's size.
            p.reach = p.cause == Cause.Collapse ? 2f * d.size : Settings.Size * 5f * Mathf.Pow(Mathf.Max(p.charge, 0.01f), 1f / 3f);
            p.radius = Mathf.Max(d.size, 0.5f * p.reach);
            double lat = body.GetLatitude(d.world), lon = body.GetLongitude(d.world);
            double alt = body.GetAltitude(d.world), terrain = body.TerrainAltitude(lat, lon, true);
            p.water = body.ocean && terrain < 0;
            double below = p.water ? 0 : terrain;
            p.height = (float)(alt - below);
            p.surfaceBelow = p.height < 10f * p.reach;
            p.surfacePoint = body.GetWorldSurfacePosition(lat, lon, below);
            p.underwater = p.water && alt < 0;
            p.drowned = p.underwater ? Mathf.Clamp01((float)-alt / p.reach) : 0f;
            p.ground = !p.water && p.height < p.reach;
            p.vacuum = !body.atmosphere || body.GetPressure(Math.Max(alt, 0)) <= 0;
            p.wet = p.water && p.height < p.reach ? p.charge : 0f;
            p.gasOut = p.vacuum ? 0f : (float)d.fuel - burnt;
            p.vapour = p.spilt + p.gasOut + p.wet;
            p.small = p.charge < 1f;
            p.impact = Mathf.Max(d.speed, (float)d.velocity.magnitude);
            p.warm = d.rest <= 0f && p.cause == Cause.Part && p.explosive <= 0f && p.fire <= 0f;
            p.paved = p.cause == Cause.Collapse;
            p.tall = d.tall;
            p.soot = p.fire > 0 ? 0.6f : 0.2f;
            p.dirt = p.ground ? 1f - p.height / Mathf.Max(p.reach, 0.1f) : 0f;
            p.dust = Ground(body, d.world, p.paved);
            p.tint = d.explosive > 0 && d.fuel <= 0 ? 1 : 0;
            if (d.looks != null) p.wreck = new List<Wreck> { new Wreck { looks = d.looks } };
            return p;
        }

        /// The colour of the ground's dust under a point; paving is pale grey.
        public static Color Ground(CelestialBody body, Vector3d world, bool paved)
        {
            if (paved || body == null) return new Color(0.6f, 0.6f, 0.58f, 1f);
            return new Color(0.45f, 0.38f, 0.3f, 1f);
        }
    }
}
