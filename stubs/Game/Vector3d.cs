// Stands in for the game's double-precision vector: the arithmetic that the mod uses, for real.
using System;
using UnityEngine;

public struct Vector3d
{
    public double x, y, z;

    public Vector3d(double x, double y, double z) { this.x = x; this.y = y; this.z = z; }

    public static Vector3d zero { get { return new Vector3d(0, 0, 0); } }
    public static Vector3d one { get { return new Vector3d(1, 1, 1); } }
    public static Vector3d up { get { return new Vector3d(0, 1, 0); } }
    public static Vector3d right { get { return new Vector3d(1, 0, 0); } }
    public static Vector3d forward { get { return new Vector3d(0, 0, 1); } }

    public double sqrMagnitude { get { return x * x + y * y + z * z; } }
    public double magnitude { get { return Math.Sqrt(sqrMagnitude); } }
    public Vector3d normalized { get { double m = magnitude; return m > 1e-15 ? this / m : zero; } }
    public void Normalize() { this = normalized; }

    public static double Dot(Vector3d a, Vector3d b) { return a.x * b.x + a.y * b.y + a.z * b.z; }
    public static Vector3d Cross(Vector3d a, Vector3d b) { return new Vector3d(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x); }
    public static double Distance(Vector3d a, Vector3d b) { return (a - b).magnitude; }
    public static Vector3d Lerp(Vector3d a, Vector3d b, double t) { t = Math.Max(0, Math.Min(1, t)); return a + (b - a) * t; }
    public static Vector3d Project(Vector3d v, Vector3d on) { double d = Dot(on, on); return d < 1e-30 ? zero : on * (Dot(v, on) / d); }
    public static Vector3d Exclude(Vector3d from, Vector3d v) { return v - Project(v, from); }

    public static Vector3d operator +(Vector3d a, Vector3d b) { return new Vector3d(a.x + b.x, a.y + b.y, a.z + b.z); }
    public static Vector3d operator -(Vector3d a, Vector3d b) { return new Vector3d(a.x - b.x, a.y - b.y, a.z - b.z); }
    public static Vector3d operator +(Vector3 a, Vector3d b) { return (Vector3d)a + b; }
    public static Vector3d operator +(Vector3d a, Vector3 b) { return a + (Vector3d)b; }
    public static Vector3d operator -(Vector3 a, Vector3d b) { return (Vector3d)a - b; }
    public static Vector3d operator -(Vector3d a, Vector3 b) { return a - (Vector3d)b; }
    public static Vector3d operator -(Vector3d a) { return new Vector3d(-a.x, -a.y, -a.z); }
    public static Vector3d operator *(Vector3d a, double d) { return new Vector3d(a.x * d, a.y * d, a.z * d); }
    public static Vector3d operator *(double d, Vector3d a) { return a * d; }
    public static Vector3d operator /(Vector3d a, double d) { return new Vector3d(a.x / d, a.y / d, a.z / d); }
    public static bool operator ==(Vector3d a, Vector3d b) { return (a - b).sqrMagnitude < 1e-20; }
    public static bool operator !=(Vector3d a, Vector3d b) { return !(a == b); }
    public override bool Equals(object o) { return o is Vector3d && this == (Vector3d)o; }
    public override int GetHashCode() { return x.GetHashCode() ^ y.GetHashCode() << 2 ^ z.GetHashCode() >> 2; }
    public override string ToString() { return "[" + x.ToString("0.000") + ", " + y.ToString("0.000") + ", " + z.ToString("0.000") + "]"; }

    public static implicit operator Vector3(Vector3d v) { return new Vector3((float)v.x, (float)v.y, (float)v.z); }
    public static implicit operator Vector3d(Vector3 v) { return new Vector3d(v.x, v.y, v.z); }
    public double this[int i] { get { return i == 0 ? x : i == 1 ? y : z; } set { if (i == 0) x = value; else if (i == 1) y = value; else z = value; } }
}

public struct Vector2d
{
    public double x, y;
    public Vector2d(double x, double y) { this.x = x; this.y = y; }
}
