// Stands in for the Unity engine: colliders, bodies, physics queries (an empty world: nothing is hit), particles, sound and input. They keep what they are given.
using System;
using System.Collections.Generic;
using Unity.Collections;
using Unity.Jobs;

namespace UnityEngine
{
    /// <summary>
    /// Engine types here keep plain values: queries never hit, and force changes velocity at once.
    /// Particles and key presses sit in a list and sets that callers fill, and native arrays wrap
    /// managed arrays or raw bytes.
    /// </summary>
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public enum ForceMode { Force = 0, Impulse = 1, VelocityChange = 2, Acceleration = 5 }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        public Rigidbody attachedRigidbody { get { return GetComponentInParent<Rigidbody>(); } }
        /// <summary>
        /// Unlike Unity, whose bounds enclose the collider's shape in world space, this stub gives
        /// a zero-size box at the transform's position.
        /// </summary>
        public Bounds bounds { get { return new Bounds(transform.position, Vector3.zero); } }
        /// <summary>
        /// Unity returns the nearest point on the collider (or the position itself when it is
        /// inside); this stub ignores the argument and always returns the transform's position.
        /// </summary>
        public Vector3 ClosestPoint(Vector3 position) { return transform.position; }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
    }

    public class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        public int direction { get; set; } = 1;
    }

    public class MeshCollider : Collider
    {
        public bool convex { get; set; }
        public Mesh sharedMesh { get; set; }
    }

    public class WheelCollider : Collider
    {
        public float radius { get; set; } = 0.5f;
    }

    public class Mesh : Object
    {
        public Bounds bounds { get; set; }
        public int vertexCount { get { return vertices.Length; } }
        public Vector3[] vertices { get; set; } = new Vector3[0];
        public int[] triangles { get; set; } = new int[0];
    }

    public class Rigidbody : Component
    {
        public Vector3 velocity { get; set; }
        public Vector3 angularVelocity { get; set; }
        public float mass { get; set; } = 1f;
        public bool isKinematic { get; set; }
        public bool useGravity { get; set; } = true;
        public Vector3 centerOfMass { get; set; }
        public Vector3 worldCenterOfMass { get { return transform.TransformPoint(centerOfMass); } }
        /// <summary>
        /// Setting position here writes the transform at once, while in Unity the body moves and
        /// its transform follows at the next physics step.
        /// </summary>
        public Vector3 position { get { return transform.position; } set { transform.position = value; } }
        public Quaternion rotation { get { return transform.rotation; } set { transform.rotation = value; } }
        public void AddForce(Vector3 force) { AddForce(force, ForceMode.Force); }
        /// <summary>
        /// Unity stores the force and applies it in the next physics step, and ignores it for a
        /// kinematic body; this stub changes velocity immediately and ignores isKinematic, e.g. an
        /// Impulse of (2,0,0) on mass 2 adds (1,0,0) before the call returns.
        /// </summary>
        public void AddForce(Vector3 force, ForceMode mode)
        {
            if (mode == ForceMode.Impulse) velocity += force / mass;
            else if (mode == ForceMode.VelocityChange) velocity += force;
            else if (mode == ForceMode.Acceleration) velocity += force * Time.fixedDeltaTime;
            else velocity += force / mass * Time.fixedDeltaTime;
        }
        public Vector3 GetPointVelocity(Vector3 worldPoint) { return velocity + Vector3.Cross(angularVelocity, worldPoint - worldCenterOfMass); }
    }

    public struct RaycastHit
    {
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider { get; set; }
        public Transform transform { get { return collider != null ? collider.transform : null; } }
        public Rigidbody rigidbody { get { return collider != null ? collider.attachedRigidbody : null; } }
    }

    /// <summary>Physics queries over an empty world: rays hit nothing, spheres overlap nothing.</summary>
    public static class Physics
    {
        public const int DefaultRaycastLayers = -5;
        public const int AllLayers = -1;

        public static Vector3 gravity { get; set; } = new Vector3(0f, -9.81f, 0f);
        public static bool autoSyncTransforms { get; set; }

        public static void SyncTransforms() { }
        public static void IgnoreCollision(Collider collider1, Collider collider2) { }
        public static void IgnoreCollision(Collider collider1, Collider collider2, bool ignore) { }

        public static bool Raycast(Vector3 origin, Vector3 direction) { return false; }
        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance) { return false; }
        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance, int layerMask) { return false; }
        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction) { return false; }
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo) { hitInfo = default(RaycastHit); return false; }
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance) { hitInfo = default(RaycastHit); return false; }
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask) { hitInfo = default(RaycastHit); return false; }
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            hitInfo = default(RaycastHit);
            return false;
        }
        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance, int layerMask) { hitInfo = default(RaycastHit); return false; }
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance, int layerMask) { return new RaycastHit[0]; }
        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance, int layerMask) { return 0; }
        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask)
        {
            hitInfo = default(RaycastHit);
            return false;
        }
        public static Collider[] OverlapSphere(Vector3 position, float radius) { return new Collider[0]; }
        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask) { return new Collider[0]; }
        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask, QueryTriggerInteraction queryTriggerInteraction) { return new Collider[0]; }
        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results) { return 0; }
        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask) { return 0; }
        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask, QueryTriggerInteraction queryTriggerInteraction) { return 0; }
        public static bool CheckSphere(Vector3 position, float radius, int layerMask) { return false; }
        public static bool ComputePenetration(Collider colliderA, Vector3 positionA, Quaternion rotationA, Collider colliderB, Vector3 positionB, Quaternion rotationB,
            out Vector3 direction, out float distance)
        {
            direction = Vector3.zero;
            distance = 0f;
            return false;
        }
    }

    public struct RaycastCommand
    {
        public RaycastCommand(Vector3 from, Vector3 direction, float distance = float.MaxValue, int layerMask = Physics.DefaultRaycastLayers, int maxHits = 1)
        {
            this.from = from;
            this.direction = direction;
            this.distance = distance;
            this.layerMask = layerMask;
            this.maxHits = maxHits;
        }

        public Vector3 from { get; set; }
        public Vector3 direction { get; set; }
        public float distance { get; set; }
        public int layerMask { get; set; }
        public int maxHits { get; set; }

        /// <summary>Runs every ray at once (each through Physics.Raycast) and gives a done job.</summary>
        public static JobHandle ScheduleBatch(NativeArray<RaycastCommand> commands, NativeArray<RaycastHit> results, int minCommandsPerJob, JobHandle dependsOn = default(JobHandle))
        {
            // Unlike Unity, which spreads the commands over worker threads after dependsOn, this
            // stub ignores minCommandsPerJob and dependsOn and runs the loop on the calling thread
            // before returning.
            for (int i = 0; i < commands.Length; i++)
            {
                RaycastCommand c = commands[i];
                Physics.Raycast(c.from, c.direction, out RaycastHit hit, c.distance, c.layerMask);
                results[i * Math.Max(1, c.maxHits)] = hit;
            }
            return default(JobHandle);
        }
    }

    public enum ParticleSystemSimulationSpace { Local, World, Custom }

    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }

    public enum ParticleSystemShapeType { Sphere, Hemisphere, Cone, Box }

    public enum ParticleSystemRenderMode { Billboard, Stretch, HorizontalBillboard, VerticalBillboard, Mesh, None }

    /// <summary>Particles are only kept: what was emitted or set, aged by nothing.</summary>
    public class ParticleSystem : Component
    {
        internal readonly List<Particle> particles = new List<Particle>();
        internal bool emitting = true, playing = true;
        internal float rate = 10f;
        internal MainData mainData = new MainData();

        internal class MainData
        {
            public float duration = 5f, startLifetime = 5f, startSpeed = 5f, startSize = 1f, simulationSpeed = 1f, gravity;
            public bool loop = true, playOnAwake = true;
            public Color startColor = Color.white;
            public int maxParticles = 1000;
            public ParticleSystemSimulationSpace simulationSpace;
        }

        public struct Particle
        {
            public Vector3 position { get; set; }
            public Vector3 velocity { get; set; }
            public float startSize { get; set; }
            public Vector3 startSize3D { get; set; }
            public float startLifetime { get; set; }
            public float remainingLifetime { get; set; }
            public uint randomSeed { get; set; }
            public float rotation { get; set; }
            public Vector3 rotation3D { get; set; }
            public float angularVelocity { get; set; }
            public Color32 startColor { get; set; }
        }

        public struct EmitParams
        {
            public Vector3 position { get; set; }
            public Vector3 velocity { get; set; }
            public float startSize { get; set; }
            public Vector3 startSize3D { get; set; }
            public float startLifetime { get; set; }
            public Color32 startColor { get; set; }
            public float rotation { get; set; }
            public Vector3 rotation3D { get; set; }
            public float angularVelocity { get; set; }
            public uint randomSeed { get; set; }
            public bool applyShapeToPosition { get; set; }
        }

        public struct EmissionModule
        {
            internal ParticleSystem system;
            public bool enabled { get { return system.emitting; } set { system.emitting = value; } }
            public MinMaxCurve rateOverTime { get { return system.rate; } set { system.rate = value.constant; } }
            public float rateOverTimeMultiplier { get { return system.rate; } set { system.rate = value; } }
        }

        public struct MainModule
        {
            internal ParticleSystem system;
            public float duration { get { return system.mainData.duration; } set { system.mainData.duration = value; } }
            public bool loop { get { return system.mainData.loop; } set { system.mainData.loop = value; } }
            public bool playOnAwake { get { return system.mainData.playOnAwake; } set { system.mainData.playOnAwake = value; } }
            public MinMaxCurve startLifetime { get { return system.mainData.startLifetime; } set { system.mainData.startLifetime = value.constant; } }
            public MinMaxCurve startSpeed { get { return system.mainData.startSpeed; } set { system.mainData.startSpeed = value.constant; } }
            public MinMaxCurve startSize { get { return system.mainData.startSize; } set { system.mainData.startSize = value.constant; } }
            public MinMaxGradient startColor { get { return system.mainData.startColor; } set { system.mainData.startColor = value.color; } }
            public int maxParticles { get { return system.mainData.maxParticles; } set { system.mainData.maxParticles = value; } }
            public float simulationSpeed { get { return system.mainData.simulationSpeed; } set { system.mainData.simulationSpeed = value; } }
            public float gravityModifierMultiplier { get { return system.mainData.gravity; } set { system.mainData.gravity = value; } }
            public ParticleSystemSimulationSpace simulationSpace { get { return system.mainData.simulationSpace; } set { system.mainData.simulationSpace = value; } }
        }

        public struct MinMaxCurve
        {
            public float constant { get; set; }
            public float constantMax { get { return constant; } set { constant = value; } }
            public MinMaxCurve(float constant) { this.constant = constant; }
            public static implicit operator MinMaxCurve(float constant) { return new MinMaxCurve(constant); }
        }

        public struct MinMaxGradient
        {
            public Color color { get; set; }
            public MinMaxGradient(Color color) { this.color = color; }
            public static implicit operator MinMaxGradient(Color color) { return new MinMaxGradient(color); }
        }

        public class ShapeModule
        {
            public ParticleSystemShapeType shapeType { get; set; } = ParticleSystemShapeType.Cone;
            public float radius { get; set; } = 1f;
        }

        public class ForceOverLifetimeModule
        {
            public bool enabled { get; set; }
            public ParticleSystemSimulationSpace space { get; set; }
            public MinMaxCurve x { get; set; }
            public MinMaxCurve y { get; set; }
            public MinMaxCurve z { get; set; }
        }

        public class LimitVelocityOverLifetimeModule
        {
            public bool enabled { get; set; }
            public MinMaxCurve limit { get; set; } = 1f;
            public float dampen { get; set; }
            public MinMaxCurve drag { get; set; }
            public bool multiplyDragByParticleSize { get; set; } = true;
        }

        public ShapeModule shape { get; } = new ShapeModule();
        public ForceOverLifetimeModule forceOverLifetime { get; } = new ForceOverLifetimeModule();
        public LimitVelocityOverLifetimeModule limitVelocityOverLifetime { get; } = new LimitVelocityOverLifetimeModule();
        public EmissionModule emission { get { return new EmissionModule { system = this }; } }
        public MainModule main { get { return new MainModule { system = this }; } }
        public int particleCount { get { return particles.Count; } }
        public bool isPlaying { get { return playing; } }
        public bool isEmitting { get { return playing && emitting; } }
        public bool isStopped { get { return !playing && particles.Count == 0; } }

        internal override void Fresh() { }

        /// <summary>
        /// Unity's Play() also plays child systems, since its withChildren defaults to true; here
        /// only this system starts.
        /// </summary>
        public void Play() { playing = true; }
        public void Play(bool withChildren) { foreach (ParticleSystem p in Family(withChildren)) p.playing = true; }
        public void Stop() { Stop(true, ParticleSystemStopBehavior.StopEmitting); }
        public void Stop(bool withChildren) { Stop(withChildren, ParticleSystemStopBehavior.StopEmitting); }
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior)
        {
            foreach (ParticleSystem p in Family(withChildren))
            {
                p.playing = false;
                if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear) p.particles.Clear();
            }
        }
        /// <summary>
        /// Unity's Clear() also clears children by default; this stub clears only this system's
        /// list.
        /// </summary>
        public void Clear() { particles.Clear(); }
        public void Clear(bool withChildren) { foreach (ParticleSystem p in Family(withChildren)) p.particles.Clear(); }
        /// <summary>
        /// Unity's Pause() also pauses children by default; here only this system stops.
        /// </summary>
        public void Pause() { playing = false; }
        /// <summary>
        /// Unity advances the system by t seconds; this stub does nothing, so positions and
        /// remaining lifetimes never change.
        /// </summary>
        public void Simulate(float t) { }
        /// <summary>
        /// Unity's IsAlive() checks children by default; this overload looks only at this system.
        /// </summary>
        public bool IsAlive() { return playing || particles.Count > 0; }
        public bool IsAlive(bool withChildren) { foreach (ParticleSystem p in Family(withChildren)) if (p.IsAlive()) return true; return false; }

        public void Emit(int count)
        {
            for (int i = 0; i < count && particles.Count < mainData.maxParticles; i++)
                particles.Add(new Particle { position = transform.position, startSize = mainData.startSize, startLifetime = mainData.startLifetime, remainingLifetime = mainData.startLifetime, startColor = mainData.startColor });
        }
        /// <summary>
        /// In Unity only the EmitParams fields that were set override the main module; here every
        /// field is copied, so one left unset gives the particle a zero or default value, e.g.
        /// startSize 0 when only position was set.
        /// </summary>
        public void Emit(EmitParams emitParams, int count)
        {
            for (int i = 0; i < count && particles.Count < mainData.maxParticles; i++)
                particles.Add(new Particle
                {
                    position = emitParams.position, velocity = emitParams.velocity, startSize = emitParams.startSize, startSize3D = emitParams.startSize3D,
                    startLifetime = emitParams.startLifetime, remainingLifetime = emitParams.startLifetime, startColor = emitParams.startColor,
                    rotation = emitParams.rotation, rotation3D = emitParams.rotation3D, angularVelocity = emitParams.angularVelocity, randomSeed = emitParams.randomSeed
                });
        }
        public void SetParticles(Particle[] particles) { SetParticles(particles, particles.Length); }
        public void SetParticles(Particle[] particles, int size)
        {
            this.particles.Clear();
            for (int i = 0; i < size && i < particles.Length; i++) this.particles.Add(particles[i]);
        }
        public void SetParticles(Particle[] particles, int size, int offset)
        {
            for (int i = 0; i < size; i++)
            {
                if (offset + i < this.particles.Count) this.particles[offset + i] = particles[i];
                else this.particles.Add(particles[i]);
            }
        }
        public int GetParticles(Particle[] particles)
        {
            int n = Math.Min(particles.Length, this.particles.Count);
            this.particles.CopyTo(0, particles, 0, n);
            return n;
        }

        IEnumerable<ParticleSystem> Family(bool withChildren)
        {
            if (!withChildren) return new[] { this };
            return GetComponentsInChildren<ParticleSystem>(true);
        }
    }

    public class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode { get; set; }
        public float maxParticleSize { get; set; } = 0.5f;
        public float minParticleSize { get; set; }
        public float lengthScale { get; set; } = 2f;
        public float velocityScale { get; set; }
        public Material trailMaterial { get; set; }
    }

    public class AudioClip : Object
    {
        public float length { get; set; }
    }

    public class AudioSource : Behaviour
    {
        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public bool loop { get; set; }
        public bool mute { get; set; }
        public bool playOnAwake { get; set; } = true;
        public bool isPlaying { get; private set; }
        public float spatialBlend { get; set; }
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public void Play() { isPlaying = true; }
        public void Stop() { isPlaying = false; }
        public void Pause() { isPlaying = false; }
        /// <summary>
        /// Unity plays the clip once; this stub plays nothing and leaves isPlaying unchanged.
        /// </summary>
        public void PlayOneShot(AudioClip clip) { }
        public void PlayOneShot(AudioClip clip, float volumeScale) { }
    }

    public static class Input
    {
        static readonly HashSet<KeyCode> down = new HashSet<KeyCode>();
        static readonly HashSet<KeyCode> held = new HashSet<KeyCode>();

        /// <summary>Stub only: presses a key for the next frame's queries (GetKeyDown once, GetKey until released).</summary>
        public static void Press(KeyCode key) { down.Add(key); held.Add(key); }
        /// <summary>Stub only: lets a key go.</summary>
        public static void Release(KeyCode key) { down.Remove(key); held.Remove(key); }
        internal static void EndFrame() { down.Clear(); }

        public static bool GetKeyDown(KeyCode key) { return down.Contains(key); }
        public static bool GetKey(KeyCode key) { return held.Contains(key); }
        /// <summary>
        /// Unity gives true in the frame a key is released; this stub always gives false, and
        /// Release does not change that.
        /// </summary>
        public static bool GetKeyUp(KeyCode key) { return false; }
        /// <summary>
        /// Mouse buttons are never reported as held or pressed in this stub, unlike Unity, which
        /// reads the device.
        /// </summary>
        public static bool GetMouseButton(int button) { return false; }
        public static bool GetMouseButtonDown(int button) { return false; }
        public static Vector3 mousePosition { get; set; }
        public static bool anyKeyDown { get { return down.Count > 0; } }
    }

    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Clear = 12, Return = 13, Pause = 19, Escape = 27, Space = 32,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Delete = 127,
        Keypad0 = 256, Keypad1, Keypad2, Keypad3, Keypad4, Keypad5, Keypad6, Keypad7, Keypad8, Keypad9,
        UpArrow = 273, DownArrow, RightArrow, LeftArrow, Insert, Home, End, PageUp, PageDown,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        RightShift = 303, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
        Mouse0 = 323, Mouse1, Mouse2
    }

    public static class Application
    {
        public static string dataPath { get; set; } = AppDomain.CurrentDomain.BaseDirectory;
        public static string persistentDataPath { get; set; } = AppDomain.CurrentDomain.BaseDirectory;
        public static bool isPlaying { get { return true; } }
        public static bool isEditor { get { return false; } }
        public static string version { get { return "1.0"; } }
        public static string unityVersion { get { return "2019.4.18f1"; } }
        public static RuntimePlatform platform { get { return RuntimePlatform.WindowsPlayer; } }
        public static int targetFrameRate { get; set; } = -1;
        public static bool runInBackground { get; set; }
        /// <summary>
        /// Unity shuts the player down (outside the editor); here the call returns and nothing
        /// stops.
        /// </summary>
        public static void Quit() { }
    }

    public enum RuntimePlatform { OSXPlayer = 1, WindowsPlayer = 2, LinuxPlayer = 13 }
}

namespace Unity.Collections
{
    public enum Allocator { Invalid = 0, None = 1, Temp = 2, TempJob = 3, Persistent = 4 }

    public enum NativeArrayOptions { UninitializedMemory = 0, ClearMemory = 1 }

    /// <summary>A managed array behind the engine's native array; it may also view a texture's bytes.</summary>
    public struct NativeArray<T> : IDisposable, System.Collections.Generic.IEnumerable<T> where T : struct
    {
        T[] items;
        byte[] bytes;

        /// <summary>
        /// Unity leaves the memory unset for UninitializedMemory; this stub ignores options and the
        /// allocator, so elements always start at their default value.
        /// </summary>
        public NativeArray(int length, Allocator allocator, NativeArrayOptions options = NativeArrayOptions.ClearMemory)
        {
            items = new T[length];
            bytes = null;
        }
        public NativeArray(T[] array, Allocator allocator)
        {
            items = (T[])array.Clone();
            bytes = null;
        }
        public NativeArray(NativeArray<T> array, Allocator allocator)
        {
            items = array.ToArray();
            bytes = null;
        }

        /// <summary>A view of raw bytes as elements of T (reads and writes go to the bytes).</summary>
        internal static NativeArray<T> Over(byte[] data) { return new NativeArray<T> { bytes = data }; }

        int Size { get { return System.Runtime.InteropServices.Marshal.SizeOf<T>(); } }

        public int Length { get { return bytes != null ? bytes.Length / Size : items != null ? items.Length : 0; } }
        public bool IsCreated { get { return items != null || bytes != null; } }

        public T this[int index]
        {
            get
            {
                if (bytes == null) return items[index];
                if ((uint)index >= (uint)Length) throw new IndexOutOfRangeException();
                return System.Runtime.InteropServices.MemoryMarshal.Read<T>(new ReadOnlySpan<byte>(bytes, index * Size, Size));
            }
            set
            {
                if (bytes == null) { items[index] = value; return; }
                if ((uint)index >= (uint)Length) throw new IndexOutOfRangeException();
                System.Runtime.InteropServices.MemoryMarshal.Write(new Span<byte>(bytes, index * Size, Size), in value);
            }
        }

        public T[] ToArray()
        {
            T[] a = new T[Length];
            for (int i = 0; i < a.Length; i++) a[i] = this[i];
            return a;
        }
        public void CopyFrom(T[] array) { for (int i = 0; i < array.Length; i++) this[i] = array[i]; }
        public void CopyFrom(NativeArray<T> array) { for (int i = 0; i < array.Length; i++) this[i] = array[i]; }
        public void CopyTo(T[] array) { for (int i = 0; i < Length; i++) array[i] = this[i]; }
        public void Dispose() { items = null; bytes = null; }

        public System.Collections.Generic.IEnumerator<T> GetEnumerator() { for (int i = 0; i < Length; i++) yield return this[i]; }
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }
}

namespace Unity.Jobs
{
    /// <summary>Jobs run at once here, so every handle is complete.</summary>
    public struct JobHandle
    {
        public bool IsCompleted { get { return true; } }
        public void Complete() { }
        public static void ScheduleBatchedJobs() { }
        public static JobHandle CombineDependencies(JobHandle job0, JobHandle job1) { return default(JobHandle); }
    }
}
