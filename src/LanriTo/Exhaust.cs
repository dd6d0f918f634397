/*
 * What one kind of rocket exhaust carries into the air: the heat it can give, its water vapour,
 * soot and white smoke, its density at the nozzle, and the shape and colour of its flame. The
 * public float fields are the keys of a settings file's EXHAUST nodes (Tune.Load), so they stay
 * fields. Of picks the kind for an engine from the fuel its part holds.
 */
using UnityEngine;

namespace LanriTo
{
    public sealed class Exhaust
    {
        public float Heat;          // temperature rise at dilution 1 [K]
        public float Vapor;         // water vapour [g/kg]
        public float Soot;          // soot [g/kg] at sea level
        public float SootHigh;      // soot [g/kg] in thin air
        public float White;         // white smoke [g/kg]
        public float RhoExit;       // density at the nozzle [kg/m3]
        public float FlameLength;   // in exit diameters
        public float FlameSpread;
        public float FlameT0;       // [K]
        public float FlameT1;       // [K]
        public float FlameKappa;

        public static readonly Exhaust Kerolox = new Exhaust { Heat = 2600f, Vapor = 300f, Soot = 0.6f, SootHigh = 2f, White = 0f,
            RhoExit = 0.08f, FlameLength = 10f, FlameSpread = 0.06f, FlameT0 = 2300f, FlameT1 = 1500f, FlameKappa = 1.5f };
        public static readonly Exhaust Solid = new Exhaust { Heat = 2400f, Vapor = 100f, Soot = 0.1f, SootHigh = 0.2f, White = 12f,
            RhoExit = 0.12f, FlameLength = 14f, FlameSpread = 0.07f, FlameT0 = 2600f, FlameT1 = 1800f, FlameKappa = 3f };
        public static readonly Exhaust Methalox = new Exhaust { Heat = 2700f, Vapor = 450f, Soot = 0.1f, SootHigh = 0.5f, White = 0f,
            RhoExit = 0.07f, FlameLength = 8f, FlameSpread = 0.06f, FlameT0 = 2200f, FlameT1 = 1400f, FlameKappa = 0.8f };
        public static readonly Exhaust Clean = new Exhaust { Heat = 2800f, Vapor = 900f, Soot = 0f, SootHigh = 0f, White = 0f,
            RhoExit = 0.04f, FlameLength = 6f, FlameSpread = 0.05f, FlameT0 = 2000f, FlameT1 = 1200f, FlameKappa = 0.3f };
        public static readonly Exhaust Storable = new Exhaust { Heat = 2500f, Vapor = 350f, Soot = 0.05f, SootHigh = 0.3f, White = 1f,
            RhoExit = 0.1f, FlameLength = 9f, FlameSpread = 0.06f, FlameT0 = 2100f, FlameT1 = 1400f, FlameKappa = 0.6f };

        /// <summary>
        /// The same exhaust with its soot and white smoke scaled by much.
        /// </summary>
        public Exhaust Times(float much)
        {
            Exhaust e = (Exhaust)MemberwiseClone();
            e.Soot *= much; e.SootHigh *= much; e.White *= much;
            return e;
        }

        /// <summary>
        /// The kind for an engine: solid when its part holds more solid fuel than liquid, kerolox
        /// otherwise; null without a part.
        /// </summary>
        public static Exhaust Of(ModuleEngines mod)
        {
            if (mod == null || mod.part == null) return null;
            bool solid;
            Sources.Propellant(mod.part, out solid);
            return solid ? Solid : Kerolox;
        }
    }
}
