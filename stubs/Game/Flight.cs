// Stands in for the game's flight scene: the worlds, vessels, parts, engines, camera and clocks that the mod reads.
// A world is a plain sphere with an exponential atmosphere and flat terrain (at sea level unless set); nothing flies by itself.
using System;
using System.Collections.Generic;
using UnityEngine;

public class CelestialBody : MonoBehaviour
{
    public string bodyName = "Kerbin";
    public double Radius = 600000, GeeASL = 1, atmosphereDepth = 70000, atmosphereAdiabaticIndex = 1.4, atmosphereMolarMass = 0.0289644;
    public bool atmosphere = true, atmosphereContainsOxygen = true, ocean = true;
    public double seaLevelPressure = 101.325, scaleHeight = 5600, seaLevelTemperature = 288.15, terrain;
    public Vector3d velocity;

    public Vector3d position { get { return transform.position; } }
    public Transform bodyTransform { get { return transform; } }
    public bool inverseRotation;
    public double rotationPeriod = 21549.425;
    /// <summary>The velocity of the turning surface frame at a point.</summary>
    public Vector3d getRFrmVel(Vector3d world) { return Vector3d.Cross(new Vector3d(0, 2 * Math.PI / rotationPeriod, 0), world - position); }

    Vector3d Local(Vector3d world) { return (Vector3)(Quaternion.Inverse(transform.rotation) * (Vector3)(world - position)); }
    public double GetAltitude(Vector3d world) { return (world - position).magnitude - Radius; }
    /// <summary>
    /// The worldIsScaled flag is ignored here, and the point is always read as a world position;
    /// the game uses the flag to accept scaled-space coordinates.
    /// </summary>
    public double GetLatitude(Vector3d world, bool worldIsScaled = false) { Vector3d l = Local(world).normalized; return Math.Asin(Math.Max(-1, Math.Min(1, l.y))) * 180 / Math.PI; }
    public double GetLongitude(Vector3d world, bool worldIsScaled = false) { Vector3d l = Local(world); return Math.Atan2(l.z, l.x) * 180 / Math.PI; }
    public void GetLatLonAlt(Vector3d world, out double lat, out double lon, out double alt) { lat = GetLatitude(world); lon = GetLongitude(world); alt = GetAltitude(world); }
    public Vector3d GetSurfaceNVector(double lat, double lon)
    {
        double a = lat * Math.PI / 180, o = lon * Math.PI / 180;
        return new Vector3d(Math.Cos(a) * Math.Cos(o), Math.Sin(a), Math.Cos(a) * Math.Sin(o));
    }
    public Vector3d GetWorldSurfacePosition(double lat, double lon, double alt) { return position + (Vector3d)(transform.rotation * (Vector3)GetSurfaceNVector(lat, lon)) * (Radius + alt); }
    /// <summary>
    /// Latitude and longitude are ignored, so every spot gets the one terrain value, whereas the
    /// game samples the body's terrain at that spot.
    /// </summary>
    public double TerrainAltitude(double lat, double lon, bool allowNegative = false) { return allowNegative || !ocean ? terrain : Math.Max(terrain, 0); }
    public double GetPressure(double alt) { return atmosphere && alt < atmosphereDepth ? seaLevelPressure * Math.Exp(-Math.Max(alt, 0) / scaleHeight) : 0; }
    /// <summary>
    /// Temperature falls 0.0065 K per metre down to a 160 K floor, without checking the atmosphere
    /// flag or depth; at 10000 m that is 288.15 - 65 = 223.15 K. The game instead reads the body's
    /// temperature curves.
    /// </summary>
    public double GetTemperature(double alt) { return Math.Max(seaLevelTemperature - 0.0065 * Math.Max(alt, 0), 160); }
    public double GetDensity(double pressure, double temperature) { return temperature > 0 ? pressure * 1000 * atmosphereMolarMass / (8.31446 * temperature) : 0; }
}

public struct QuaternionD
{
    public double x, y, z, w;
    public QuaternionD(double x, double y, double z, double w) { this.x = x; this.y = y; this.z = z; this.w = w; }
    public static QuaternionD Inverse(QuaternionD q) { return new QuaternionD(-q.x, -q.y, -q.z, q.w); }
    /// <summary>
    /// The rotation goes through Unity's single-precision Quaternion, so large vectors lose digits,
    /// whereas the game's QuaternionD works in doubles.
    /// </summary>
    public static Vector3d operator *(QuaternionD q, Vector3d v) { return (Vector3)((Quaternion)q * (Vector3)v); }
    public static implicit operator Quaternion(QuaternionD q) { return new Quaternion((float)q.x, (float)q.y, (float)q.z, (float)q.w); }
    public static implicit operator QuaternionD(Quaternion q) { return new QuaternionD(q.x, q.y, q.z, q.w); }
}

public class Vessel : MonoBehaviour
{
    public Guid id = Guid.NewGuid();
    public string vesselName = "Untitled Craft", landedAt = "";
    public List<Part> parts = new List<Part>();
    public Part rootPart;
    public CelestialBody mainBody;
    public bool loaded = true, packed, Landed, Splashed;
    public Vector3d srf_velocity, obt_velocity;
    public double altitude, latitude, longitude, terrainAltitude, staticPressurekPa, atmosphericTemperature = 288;
    public bool LandedOrSplashed { get { return Landed || Splashed; } }
    /// <summary>
    /// The centre of mass here is just the vessel object's position, not one computed from the
    /// parts' masses as in the game.
    /// </summary>
    public Vector3d CoMD { get { return transform.position; } }
    public Vector3 CoM { get { return transform.position; } }
    public Vector3d GetWorldPos3D() { return transform.position; }

    public List<T> FindPartModulesImplementing<T>() where T : class
    {
        List<T> found = new List<T>();
        foreach (Part p in parts) foreach (PartModule m in p.Modules) if (m is T t) found.Add(t);
        return found;
    }
}

public class Part : MonoBehaviour
{
    public Vessel vessel;
    public string partName = "part";
    public List<PartModule> Modules = new List<PartModule>();
    public Rigidbody rb;
    public Collider collider;
    public double temperature = 288, maxTemp = 2000;
    public PartResourceList Resources = new PartResourceList();
    public Rigidbody Rigidbody { get { return rb; } }
    public Vector3 partPosition { get { return transform.position; } }
    public List<Transform> FindModelTransforms(string name)
    {
        List<Transform> found = new List<Transform>();
        foreach (Transform t in GetComponentsInChildren<Transform>(true)) if (t.name == name) found.Add(t);
        return found;
    }

    public List<T> FindModelComponents<T>() where T : Component { return new List<T>(GetComponentsInChildren<T>(true)); }

    /// <summary>Blows the part up: the game announces its death, plays an explosion sized by its mass and removes it.</summary>
    public void explode()
    {
        GameEvents.onPartDie.Fire(this);
        double kg = 0;
        foreach (PartResource r in Resources) kg += r.amount * r.info.density * 1000;
        FXMonger.Explode(this, transform.position, Math.Min(kg / 4000, 1));
        if (vessel != null) vessel.parts.Remove(this);
        Destroy(gameObject);
    }

    /// <summary>Stub only: adds a module to this part, as the part loader would.</summary>
    public T AddModule<T>() where T : PartModule
    {
        T m = gameObject.AddComponent<T>();
        m.part = this; m.vessel = vessel; Modules.Add(m);
        return m;
    }
}

public class PartResourceDefinition { public string name; public float density = 0.005f; }
public class PartResource { public string resourceName; public double amount, maxAmount; public PartResourceDefinition info = new PartResourceDefinition(); }
public class PartResourceList : List<PartResource> { }

public class PartModule : MonoBehaviour
{
    public Part part;
    public Vessel vessel;
    public string moduleName { get { return GetType().Name; } }
}

public class ModuleEngines : PartModule
{
    public string engineID = "";
    public float finalThrust, maxThrust = 100, currentThrottle, requestedThrottle, atmosphereCurveIsp;
    public bool EngineIgnited, flameout, isOperational = true;
    public List<Transform> thrustTransforms = new List<Transform>();
    public List<float> thrustTransformMultipliers = new List<float>();
    public float realIsp = 300;
    public string thrustVectorTransformName = "thrustTransform";
    public float normalizedThrustOutput { get { return maxThrust > 0 ? finalThrust / maxThrust : 0; } }
    public float GetCurrentThrust() { return finalThrust; }
}

public static class FlightGlobals
{
    public static CelestialBody currentMainBody;
    public static Vessel ActiveVessel;
    public static bool ready = true;
    public static List<Vessel> Vessels = new List<Vessel>();
    public static List<Vessel> VesselsLoaded { get { return Vessels.FindAll(v => v != null && v.loaded); } }

    public static Vector3d getUpAxis(CelestialBody body, Vector3d at) { return body != null ? (at - body.position).normalized : Vector3d.up; }
    public static Vector3d getUpAxis(Vector3d at) { return getUpAxis(currentMainBody, at); }
    public static double getAltitudeAtPos(Vector3d at, CelestialBody body) { return body != null ? body.GetAltitude(at) : 0; }
    public static double getAltitudeAtPos(Vector3d at) { return getAltitudeAtPos(at, currentMainBody); }
    public static double getStaticPressure(Vector3d at, CelestialBody body) { return body != null ? body.GetPressure(body.GetAltitude(at)) : 0; }
    public static double getStaticPressure(Vector3d at) { return getStaticPressure(at, currentMainBody); }
    public static double getExternalTemperature(Vector3d at, CelestialBody body) { return body != null ? body.GetTemperature(body.GetAltitude(at)) : 4; }
    public static double getExternalTemperature(Vector3d at) { return getExternalTemperature(at, currentMainBody); }
    public static double getAtmDensity(double pressure, double temperature, CelestialBody body = null) { body = body ?? currentMainBody; return body != null ? body.GetDensity(pressure, temperature) : 0; }
    public static Vector3d getGeeForceAtPosition(Vector3d at, CelestialBody body)
    {
        if (body == null) return Vector3d.zero;
        Vector3d d = body.position - at; double r = d.magnitude;
        return d.normalized * (body.GeeASL * 9.81 * body.Radius * body.Radius / (r * r));
    }
    public static Vector3d getGeeForceAtPosition(Vector3d at) { return getGeeForceAtPosition(at, currentMainBody); }
}

public class FlightCamera : MonoBehaviour
{
    public static FlightCamera fetch;
    public Camera mainCamera;
}

public class Planetarium : MonoBehaviour
{
    public static Planetarium fetch;
    public CelestialBody Sun;
    /// <summary>The universal time: the stand-in's clock starts with the frames.</summary>
    public static double GetUniversalTime() { return Time.time; }
}

public static class Krakensbane
{
    public static Vector3d FrameVelocity;
    public static Vector3d GetFrameVelocity() { return FrameVelocity; }
}

public static class TimeWarp
{
    public enum Modes { HIGH, LOW }
    public static Modes WarpMode = Modes.HIGH;
    public static float CurrentRate = 1f;
}

public static class FlightDriver
{
    public static bool Pause;
}

/// <summary>A terrain quad of a world's surface.</summary>
public class PQ : MonoBehaviour { }

public class Sun : MonoBehaviour
{
    public static Sun Instance;
    public Light sunLight;
    void Awake() { Instance = this; }
}
