// Stand-in for the ocean mod (namespace NaturalOcean): only the members that VolumetricArmory (HitSparks.cs)
// looks up by name. The sea is flat at the current body's radius; each splash, spout, blow and foam mark is
// counted and the last place it was laid kept.
using UnityEngine;

namespace NaturalOcean
{
    public static class Sea
    {
        public static bool Drawn { get { return FlightGlobals.currentMainBody != null && FlightGlobals.currentMainBody.ocean; } }

        /// <summary>The water's height over the body's radius at a point (0, the sea is flat), its normal through the ref.</summary>
        public static float WaterAt(Vector3d at, ref Vector3 normal)
        {
            normal = FlightGlobals.getUpAxis(FlightGlobals.currentMainBody, at);
            return 0f;
        }

        /// <summary>The point's spot on the sea surface (latitude, longitude); false off the sea.</summary>
        public static bool SpotOf(Vector3d at, ref Vector2d spot)
        {
            if (!Drawn) return false;
            CelestialBody body = FlightGlobals.currentMainBody;
            spot = new Vector2d(body.GetLatitude(at), body.GetLongitude(at));
            return body.TerrainAltitude(spot.x, spot.y, true) <= 0;
        }
    }

    public static class Spray
    {
        public static int Splashes, Blows, Spouts;
        public static Vector3 Last;

        public static void Splash(Vector3 at, Vector3 up, float speed, float scale) { Splashes++; Last = at; }
        public static void Struck(CelestialBody body, Vector3d at, float mass, float speed, Vector3 velocity, float size) { Blows++; Last = at; }
        public static void Spout(Vector3 at, Vector3 up, Vector3 going, float height, float spread) { Spouts++; Last = at; }
    }

    public static class Foam
    {
        public static int Marks;
        public static Vector2d Last;

        public static void Mark(Vector2d spot, float wide, float white) { Marks++; Last = spot; }
    }
}
