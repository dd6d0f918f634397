/*
 * The record of what blew up. While in flight it listens for the game's dying parts and notes each
 * one as a Death: where, how fast, and the fuel, oxidizer and explosive that went with it, reckoned
 * from the part's resources by the kinds LoadKinds reads. Others set their own (Warheads) or fake one
 * from words (Razing); the explosion that the game plays next near it takes it (Take).
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace VolumetricExplosions
{
    /// One thing that blew up, as the explosion laid for it should know it.
    public sealed class Death
    {
        public int frame;
        public Vector3d world, velocity;
        public string name = "", cause = "";
        public float dry, size, speed, tall, rest;
        public double fuel, oxidizer, explosive;
        public bool taken;
        public List<GameObject> looks;              // inactive copies of the part's drawn shapes
    }

    internal static class Records
    {
        /// What a kilogram of each resource adds: fuel, oxidizer, or explosive.
        static readonly Dictionary<string, int> kinds = new Dictionary<string, int>();
        static readonly List<Death> deaths = new List<Death>();
        const int Keep = 100;                       // physics steps a record waits to be taken

        public static void LoadKinds()
        {
            kinds.Clear();
            foreach (string f in new[] { "LiquidFuel", "MonoPropellant", "Ore" }) kinds[f] = 0;
            kinds["Oxidizer"] = 1;
            kinds["SolidFuel"] = 2;
        }

        public static void Hook() { GameEvents.onPartDie.Add(Died); }

        public static void Unhook() { GameEvents.onPartDie.Remove(Died); deaths.RemoveAll(Drop); }

        /// Drops the records that no explosion took in time.
        public static void Watch() { deaths.RemoveAll(d => d.taken || (Time.frameCount - d.frame > Keep && Drop(d))); }

        /// Destroys the copies of an untaken record's shapes.
        static bool Drop(Death d)
        {
            if (!d.taken && d.looks != null) foreach (GameObject g in d.looks) UnityEngine.Object.Destroy(g);
            return true;
        }

        static void Died(Part p)
        {
            if (p == null) return;
            Death d = new Death { frame = Time.frameCount, world = p.transform.position, name = p.partName };
            if (p.Rigidbody != null) d.velocity = (Vector3d)p.Rigidbody.velocity + Krakensbane.GetFrameVelocity();
            foreach (PartResource r in p.Resources)
            {
                int kind;
                if (r == null || !kinds.TryGetValue(r.resourceName, out kind)) continue;
                double kg = r.amount * r.info.density * 1000.0;
                if (kind == 0) d.fuel += kg; else if (kind == 1) d.oxidizer += kg; else d.explosive += 0.3 * kg;
            }
            // The part is gone before the game plays its explosion: its shapes are kept as copies.
            d.looks = new List<GameObject>();
            foreach (Renderer r in p.FindModelComponents<Renderer>())
            {
                GameObject look = UnityEngine.Object.Instantiate(r.gameObject);
                look.SetActive(false);
                d.looks.Add(look);
            }
            Set(d);
        }

        public static void Set(Death d) { deaths.Add(d); }

        /// Whether an untaken record lies within reach of the point.
        public static bool Near(Vector3d world, double reach)
        {
            foreach (Death d in deaths) if (!d.taken && (d.world - world).sqrMagnitude <= reach * reach) return true;
            return false;
        }

        /// The nearest untaken record within reach, marked taken; null when there is none.
        public static Death Take(Vector3d world, double reach)
        {
            Death best = null;
            double most = reach * reach;
            foreach (Death d in deaths)
            {
                double r = (d.world - world).sqrMagnitude;
                if (!d.taken && r <= most) { best = d; most = r; }
            }
            if (best != null) best.taken = true;
            return best;
        }

        /// A record made from words, "key=value" apart by spaces, for a blast the game has no part for.
        public static void Fake(string words, Vector3d world)
        {
            Death d = new Death { frame = Time.frameCount, world = world, name = "fake" };
            foreach (string w in words.Split(' '))
            {
                int eq = w.IndexOf('=');
                if (eq <= 0) continue;
                string key = w.Substring(0, eq), text = w.Substring(eq + 1);
                float v;
                bool number = float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out v);
                switch (key)
                {
                    case "cause": d.cause = text; break;
                    case "rest": d.rest = v; break;
                    case "speed": d.speed = v; break;
                    case "dry": d.dry = v; break;
                    case "size": d.size = v; break;
                    case "tall": d.tall = v; break;
                    case "explosive": d.explosive = v; break;
                }
            }
            Set(d);
        }
    }
}
