using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace VolumetricArmory
{
    [KSPAddon(KSPAddon.Startup.Flight, false)]
    public sealed class Volumes: MonoBehaviour
    {
        internal static Volumes Instance;

        /// <summary>
        /// Kind indices into Seen, Ours, Theirs and KindNames; Kinds is their length, so the order
        /// must match KindNames.
        /// </summary>
        internal const int Fire = 0;
        internal const int Leak = 1;
        internal const int Flame = 2;
        internal const int Hit = 3;
        internal const int Rocket = 4;
        internal const int Flare = 5;
        internal const int Screen = 6;
        internal const int Missile = 7;
        internal const int Gun = 8;
        internal const int Nuke = 9;
        internal const int Chaff = 10;
        internal const int Bubbles = 11;
        internal const int Decoy = 12;
        internal const int Kinds = 13;

        private bool hooked;
        private bool anyHidden;
        private float lookAt;
        private float tellAt;
        private float now;
        private int frame;
        private Vector3d frameGoing;

        /// <summary>
        /// Seconds a hide lasts after the renderer last took the effect.
        /// </summary>
        private const float Hold = 0.3f;
        private const int IdBase = -1113587712;
        private static int serial;

        private Action scan;
        private Action missiles;
        private Action gunsSaid;
        private Action nukes;
        private Action look;
        private Action splashes;
        private Action wakes;
        private Action chaff;
        private Action sparks;
        private Action crackle;

        internal readonly Dictionary<int, Fx> fx = new Dictionary<int, Fx>();
        internal readonly List<Fx> all = new List<Fx>();
        internal readonly List<Launcher> launchers = new List<Launcher>();
        internal readonly List<Firearm> guns = new List<Firearm>();
        private readonly HashSet<PartModule> known = new HashSet<PartModule>();
        private readonly List<object> rocketPools = new List<object>();
        internal readonly List<Bomb> bombs = new List<Bomb>();
        private readonly Dictionary<int, Bomb> bombOf = new Dictionary<int, Bomb>();
        internal readonly List<HeldFx> heldFx = new List<HeldFx>();
        private readonly HashSet<int> heldKeys = new HashSet<int>();
        private readonly List<object> nukePools = new List<object>();
        private readonly List<object> emitterPools = new List<object>();
        private readonly List<string> emitterKeys = new List<string>();
        /// <summary>
        /// -1 forces a rebuild on first use.
        /// </summary>
        private int nukePoolsCount = -1;
        private int emitterPoolsCount = -1;
        private bool cutWas = true;
        /// <summary>
        /// Far enough back that the watchdog treats the renderer as silent until its first call.
        /// </summary>
        private int askedFrame = -10;

        public static string Report = "";
        public static string Why = "";

        internal static readonly string[] KindNames = new string[] { "fires", "leaks", "flames", "hits", "rockets", "flares", "smoke screens", "missiles", "guns", "nukes", "chaff", "bubble screens", "sonar decoys" };
        internal static readonly int[] Seen = new int[Kinds];
        internal static readonly int[] Ours = new int[Kinds];
        internal static readonly int[] Theirs = new int[Kinds];
        private static readonly HashSet<int> ids = new HashSet<int>();
        /// <summary>
        /// Twelve slots, of which Asked uses 0..9.
        /// </summary>
        private static readonly string[] failed = new string[12];

        private static readonly Func<KSPParticleEmitter, bool> SmokeOf = Smoky;
        private static readonly Func<KSPParticleEmitter, bool> FlameOf = e => !Smoky(e);
        private static readonly Func<KSPParticleEmitter, bool> WorldOf = e => e.useWorldSpace;
        private static readonly Func<KSPParticleEmitter, bool> MissileSmokeOf = e => e.useWorldSpace && !Rcs(e);
        private static readonly Func<KSPParticleEmitter, bool> MissileFlameOf = e => !e.useWorldSpace && !Rcs(e);
        private static readonly Func<KSPParticleEmitter, bool> FlareSmokeOf = e => e.gameObject.name == "pEmitter";
        private static readonly Func<KSPParticleEmitter, bool> SparksOf = e => e.gameObject.name.IndexOf("spark", StringComparison.OrdinalIgnoreCase) >= 0;
        private static readonly Func<KSPParticleEmitter, bool> GunSmokeOf = e => e.useWorldSpace && e.maxEnergy >= 0.5f;

        /// <summary>
        /// Hands out IdBase + 8 × serial, with serial cycling through 0..131071 and skipping ids
        /// still in use. Serial 1 gives IdBase + 8 and serial 2 gives IdBase + 16. The step of 8
        /// leaves room for per-muzzle ids.
        /// </summary>
        private static int NextId()
        {
            // One try per possible serial, so a free id is found if any is left.
            for (int tries = 0; tries <= 131071; tries++)
            {
                serial = (serial + 1) & 131071;
                int id = IdBase + serial * 8;
                if (ids.Add(id))
                    return id;
            }
            return IdBase;
        }

        /// <summary>
        /// Zero means no id; freed ids can be handed out again.
        /// </summary>
        private static void LetGo(ref int id)
        {
            if (id != 0)
                ids.Remove(id);
            id = 0;
        }

        private void Awake()
        {
            Instance = this;
            // The delegates are made once here, so the per-frame Guarded calls do not allocate new
            // ones.
            scan = Scan;
            missiles = SayMissiles;
            gunsSaid = SayGuns;
            nukes = SayNukes;
            look = Look;
            splashes = () => Splashes.Keep(Armory.Wanted(Armory.Splashes) && Bda.BulletPool != null);
            wakes = () => Splashes.Rise(now);
            chaff = () => ChaffClouds.Step(now);
            sparks = HitSparks.Step;
            crackle = () =>
            {
                if ((bool)Armory.Hits)
                    HitSparks.Crackle(now);
            };
        }

        private void Start()
        {
            // Without the combat add-on's types nothing is hooked, and Update does nothing in this
            // scene.
            if (!Bda.Look(false))
            {
                Why = Bda.Missing;
                Report = Bda.HitFX == null ? "" : Why;
                return;
            }
            Feed.Hook(Asked);
            hooked = true;
            GameEvents.onGameSceneLoadRequested.Add(Leaving);
        }

        private void OnDestroy()
        {
            if (hooked)
            {
                // An exception from Unhook must not stop the originals being shown below.
                try
                {
                    Feed.Unhook(Asked);
                }
                catch (Exception)
                {
                }
            }
            GameEvents.onGameSceneLoadRequested.Remove(Leaving);
            ShowAll();
            Splashes.PutBack();
            // A newer instance may already own Instance. Only the current one clears the shared
            // ids and Hidden state.
            if (Instance == this)
            {
                Instance = null;
                ids.Clear();
                Hidden.Forget();
            }
        }

        /// <summary>
        /// Everything is restored as soon as a scene change is requested.
        /// </summary>
        private void Leaving(GameScenes scene)
        {
            ShowAll();
            Splashes.PutBack();
            Splashes.Forget();
            ChaffClouds.Forget();
            HitSparks.Forget();
        }

        private void Update()
        {
            if (!hooked)
                return;
            if ((bool)Armory.On && Armory.KeyPressed)
                Flip();
            // If Asked has not run for more than two frames while time is moving, nothing keeps
            // the hidden particles in step, so all are shown again. While paused (deltaTime 0)
            // they stay hidden.
            if (anyHidden && Time.deltaTime > 0f && Time.frameCount - askedFrame > 2)
                ShowAll();
        }

        private static void Flip()
        {
            Armory.Choose(!(bool)Armory.Ours);
            try
            {
                ScreenMessages.PostScreenMessage((bool)Armory.Ours ? "BD Armory's effects: ours" : "BD Armory's effects: its own", 2.5f, ScreenMessageStyle.UPPER_LEFT);
            }
            catch (Exception)
            {
            }
        }

        private void Asked()
        {
            // Stamped before any early return, so the watchdog in Update sees every call.
            askedFrame = Time.frameCount;
            if (!Armory.Wanted(null) || !Feed.Ready())
            {
                // When effects are not wanted or the renderer cannot take them, every original is
                // shown again.
                if (anyHidden)
                    ShowAll();
                Splashes.PutBack();
                ChaffClouds.Forget();
                HitSparks.Forget();
                if (Time.realtimeSinceStartup > tellAt)
                {
                    tellAt = Time.realtimeSinceStartup + 1f;
                    Tell();
                }
                return;
            }
            // Sampled once per call so every step sees the same time, frame and frame velocity.
            now = Time.time;
            frame = Time.frameCount;
            frameGoing = Krakensbane.GetFrameVelocity();
            // Real time, so a pause does not hold back the once-a-second Look.
            if (Time.realtimeSinceStartup > lookAt)
            {
                lookAt = Time.realtimeSinceStartup + 1f;
                Guarded(0, look);
            }
            bool cutting = (bool)Armory.Cut;
            // cutWas starts true, so a first call with the cut switch off runs Recut once.
            if (cutting != cutWas)
            {
                cutWas = cutting;
                Recut(cutting);
            }
            // Each step is guarded on its own, so one failing step does not stop the rest. The
            // number picks its slot in failed.
            Guarded(1, scan);
            Guarded(2, missiles);
            Guarded(3, gunsSaid);
            Guarded(4, nukes);
            Guarded(5, splashes);
            Guarded(6, wakes);
            Guarded(7, chaff);
            Guarded(8, sparks);
            Guarded(9, crackle);
            if (Time.realtimeSinceStartup > tellAt)
            {
                tellAt = Time.realtimeSinceStartup + 1f;
                Tell();
            }
        }

        /// <summary>
        /// Only the first failure of each slot is logged. failed is never cleared, so later
        /// failures of that slot stay silent for the rest of the run.
        /// </summary>
        private static void Guarded(int which, Action what)
        {
            try
            {
                what();
            }
            catch (Exception ex)
            {
                if (failed[which] == null)
                {
                    failed[which] = ex.GetType().Name;
                    Armory.Log("failed (" + which.ToString() + "): " + ex.ToString());
                }
            }
        }

        private void Scan()
        {
            // Already updated by Asked for this call.
            bool cutting = cutWas;
            PoolOf(Bda.FirePool, Fire, Bda.FireFX, Bda.FireStart, Armory.Fires, false, cutting);
            PoolOf(Bda.LeakPool, Leak, Bda.LeakFX, Bda.LeakStart, Armory.Leaks, false, cutting);
            PoolOf(Bda.FlamePool, Flame, Bda.Flames, null, Armory.Fires, false, cutting);
            PoolOf(Bda.HitPool, Hit, Bda.HitFX, Bda.HitStart, Armory.Hits, false, cutting);
            // PenPool effects count as hits but are marked Dark.
            PoolOf(Bda.PenPool, Hit, Bda.HitFX, Bda.HitStart, Armory.Hits, true, cutting);
            for (int i = 0; i < rocketPools.Count; i++)
                Pool(rocketPools[i], Rocket, Bda.Rocket, Bda.RocketStart, Armory.Rockets, false, cutting);
            PoolOf(Bda.FlarePool, Flare, Bda.Flare, Bda.FlareStart, Armory.Countermeasures, false, cutting);
            PoolOf(Bda.SmokePool, Screen, Bda.Smoke, null, Armory.Countermeasures, false, cutting);
            PoolOf(Bda.ChaffPool, Chaff, Bda.Chaff, null, Armory.Countermeasures, false, cutting);
            PoolOf(Bda.BubblePool, Bubbles, Bda.Bubble, null, Armory.Countermeasures, false, cutting);
            PoolOf(Bda.DecoyPool, Decoy, Bda.Decoy, null, Armory.Countermeasures, false, cutting);
            for (int i = 0; i < all.Count; i++)
            {
                Fx f = all[i];
                // An effect not seen active in any pool this frame has gone back to its pool. End
                // shows its particles and frees its id.
                if (f.Active && f.SeenAt != frame)
                    End(f);
            }
        }

        private void PoolOf(Func<object> pool, int kind, Type type, Func<object, float> start, Armory.Switch wanted, bool dark, bool cutting)
        {
            if (pool == null)
                return;
            Pool(pool(), kind, type, start, wanted, dark, cutting);
        }

        private void Pool(object pool, int kind, Type type, Func<object, float> start, Armory.Switch wanted, bool dark, bool cutting)
        {
            if (pool == null || type == null)
                return;
            List<GameObject> list = Bda.PoolList(pool);
            if (list == null)
                return;
            // A null switch means wanted. Unwanted effects are still tracked and counted as seen,
            // with their originals shown.
            bool want = wanted == null || (bool)wanted;
            for (int i = 0; i < list.Count; i++)
            {
                GameObject go = list[i];
                if (go == null || !go.activeInHierarchy)
                    continue;
                int key = go.GetInstanceID();
                Fx f;
                if (!fx.TryGetValue(key, out f))
                {
                    // The component may sit on a child object.
                    Component it = go.GetComponent(type);
                    if (it == null)
                        it = go.GetComponentInChildren(type);
                    f = new Fx { Go = go, It = it, Kind = kind, Key = key, Dark = dark };
                    fx[key] = f;
                    all.Add(f);
                }
                f.SeenAt = frame;
                if (f.It == null)
                    continue;
                float began = start != null ? start(f.It) : 0f;
                // A changed start time on the same pooled object means a new effect, so End then
                // Begin gives it a new id and fresh flags. Kinds without a start getter restart
                // only after Scan has ended them and they are active again.
                if (!f.Active || (start != null && began != f.Start))
                {
                    if (f.Active)
                        End(f);
                    Begin(f, began);
                }
                if (!want)
                {
                    Release(f);
                    continue;
                }
                switch (kind)
                {
                    case Fire:
                        SayFire(f, cutting);
                        break;
                    case Leak:
                        SayLeak(f, cutting);
                        break;
                    case Flame:
                        SayFlames(f, cutting);
                        break;
                    case Hit:
                        SayHit(f, cutting);
                        break;
                    case Rocket:
                        SayRocket(f, cutting);
                        break;
                    case Flare:
                        SayFlare(f, cutting);
                        break;
                    case Screen:
                        SayScreen(f, cutting);
                        break;
                    case Chaff:
                        SayChaff(f, cutting);
                        break;
                    case Bubbles:
                        SayBubbles(f, cutting);
                        break;
                    case Decoy:
                        SayDecoy(f);
                        break;
                }
            }
        }

        private static bool Smoky(KSPParticleEmitter e)
        {
            return e.gameObject.name.IndexOf("smoke", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private static bool Rcs(KSPParticleEmitter e)
        {
            return e.gameObject.name.StartsWith("rcs", StringComparison.OrdinalIgnoreCase);
        }

        private void Begin(Fx f, float began)
        {
            f.Active = true;
            f.Start = began;
            f.Began = now;
            LetGo(ref f.Id);
            f.Id = NextId();
            f.SmokeAt = f.FlameAt = -100f;
            f.Done = f.Counted = f.Refused = f.Promised = false;
            Seen[f.Kind]++;
            // Only fires, leaks and flames need the owning part.
            f.Part = f.Kind == Fire || f.Kind == Leak || f.Kind == Flame ? f.Go.GetComponentInParent<Part>() : null;
            // Hidden sets are built once per pooled object and reused across its lives.
            if (!f.Built)
            {
                f.Built = true;
                switch (f.Kind)
                {
                    case Fire:
                        f.Smoke = Hidden.Of(f.Go, SmokeOf);
                        f.Flame = Hidden.Of(f.Go, FlameOf);
                        break;
                    case Flame:
                        f.Smoke = Hidden.Of(f.Go, SmokeOf);
                        f.Flame = Hidden.Of(f.Go, FlameOf);
                        List<KSPParticleEmitter> sized = new List<KSPParticleEmitter>();
                        foreach (KSPParticleEmitter emitter in f.Go.GetComponentsInChildren<KSPParticleEmitter>(true))
                        {
                            if (emitter != null && !Smoky(emitter))
                                sized.Add(emitter);
                        }
                        f.Sizes = sized.ToArray();
                        break;
                    case Hit:
                        f.Smoke = Hidden.Of(f.Go, SmokeOf);
                        f.Flame = Hidden.Of(f.Go, SparksOf);
                        break;
                    case Rocket:
                        f.Smoke = Hidden.Of(f.Go, WorldOf);
                        break;
                    case Flare:
                        f.Smoke = Hidden.Of(f.Go, FlareSmokeOf);
                        break;
                    default:
                        f.Smoke = Hidden.Of(f.Go, (Func<KSPParticleEmitter, bool>)null);
                        break;
                }
            }
            if (f.Kind == Flame)
                f.Size0 = Biggest(f.Sizes);
        }

        private void End(Fx f)
        {
            f.Active = false;
            f.Promised = false;
            LetGo(ref f.Id);
            Release(f);
        }

        private static void Release(Fx f)
        {
            f.Smoke.Show();
            f.Flame.Show();
        }

        private static float Biggest(KSPParticleEmitter[] emitters)
        {
            float biggest = 0f;
            if (emitters != null)
            {
                foreach (KSPParticleEmitter emitter in emitters)
                {
                    if (emitter != null && emitter.maxSize > biggest)
                        biggest = emitter.maxSize;
                }
            }
            return biggest;
        }

        private void Answer(Fx f, bool taken, bool six, bool cutting)
        {
            int took = six ? Feed.Took(f.Id) : -1;
            // A negative Took means there is no per-part answer. Without the newer feed, an
            // accepted Burn counts as smoke only (bit 1); otherwise nothing is taken. Bit 1 is
            // smoke and bit 2 is flame.
            if (took < 0)
                took = !six && taken ? 1 : 0;
            if ((took & 1) != 0)
                f.SmokeAt = now;
            if ((took & 2) != 0)
                f.FlameAt = now;
            // A hide lasts Hold (0.3 s) past the last acceptance, so a frame or two of refusal
            // does not make the originals flicker back. Accepted at 10.0 s, it is still hidden at
            // 10.29 s and shown from 10.3 s.
            bool smoke = now - f.SmokeAt < Hold;
            bool flame = now - f.FlameAt < Hold;
            f.Smoke.Set(smoke, cutting);
            f.Flame.Set(flame, cutting);
            if (smoke || flame)
            {
                anyHidden = true;
                // Each life counts once as ours. It counts once as theirs if nothing has been
                // taken 0.1 s after it began.
                if (!f.Counted)
                {
                    f.Counted = true;
                    Ours[f.Kind]++;
                }
            }
            else if (!f.Refused && now - f.Began > 0.1f)
            {
                f.Refused = true;
                Theirs[f.Kind]++;
            }
        }

        private Vector3d GoingOf(Part p, Vessel v)
        {
            Rigidbody body = p.rb;
            // The rigidbody path adds the frame velocity. The fallback subtracts it first, so
            // after the shared addition it comes out as plain srf_velocity.
            return (body != null ? (Vector3d)body.velocity : v.srf_velocity - frameGoing) + frameGoing;
        }

        private static Vector3 Leaning(Vector3 up, Vector3d going)
        {
            // Tilts up away from the motion. The backward pull is speed / 15, capped at 1.5, and
            // is dropped below 0.5 m/s. At 15 m/s, a unit pull at right angles to up leans the
            // result 45°; at 30 m/s the cap gives about 56°.
            Vector3 back = -(Vector3)going;
            float speed = back.magnitude;
            return (up + (speed > 0.5f ? back / speed * Mathf.Min(1.5f, speed / 15f) : Vector3.zero)).normalized;
        }

        private void SayFire(Fx f, bool cutting)
        {
            Part part = f.Part;
            Transform place = f.Go.transform;
            if (part == null || part.vessel == null || place.parent == null)
            {
                Release(f);
                return;
            }
            Vessel vessel = part.vessel;
            // Packed vessels are skipped without touching the hide state.
            if (vessel.packed)
                return;
            // A missing or non-positive scale falls back to 0.8, giving width 0.48 and length
            // 2.16.
            float scale = Bda.FireScale != null ? Bda.FireScale(f.It) : -1f;
            if (scale <= 0f)
                scale = 0.8f;
            float dying = Bda.FireDying != null ? Bda.FireDying(f.It) : -1f;
            // A dying fire fades linearly over 1.2 s. Dying at 10 s, it is at 0.5 by 10.6 s, and
            // from 11.2 s nothing more is sent.
            float fade = dying > 0f ? Mathf.Clamp01(1f - (now - dying) / 1.2f) : 1f;
            if (fade <= 0f)
                return;
            // Strength starts at 0.3 and reaches 1 after 0.28 s; at 0.2 s it is 0.8, before the
            // fade.
            float strength = Mathf.Clamp01((now - f.Began) / 0.4f + 0.3f) * fade;
            Vector3 at = place.position;
            Vector3 up = (Vector3)FlightGlobals.getUpAxis(vessel.mainBody, (Vector3d)at);
            Vector3d going = GoingOf(part, vessel);
            float width = Mathf.Clamp(0.6f * scale, 0.25f, 2f);
            bool knows = Feed.Knows;
            // Only the newer feed receives the strength in this slot; without it, 0 is passed.
            bool taken = Feed.Burn(f.Id, at, Leaning(up, going), going, width, width * 4.5f, 0.35f * strength, 0.7f * strength, 0.07f, 0.25f, 14f, 0, knows ? strength : 0f, part.transform, 2);
            Answer(f, taken, knows, cutting);
        }

        private void SayLeak(Fx f, bool cutting)
        {
            Part part = f.Part;
            Transform place = f.Go.transform;
            if (part == null || part.vessel == null || place.parent == null)
            {
                Release(f);
                return;
            }
            Vessel vessel = part.vessel;
            if (vessel.packed)
                return;
            float life = Bda.LeakLife != null ? Bda.LeakLife(f.It) : 20f;
            if ((Bda.LeakDying != null ? Bda.LeakDying(f.It) : -1f) > 0f || now - f.Start > life)
                return;
            // Below 1 kPa static pressure the leak is left to its original particles.
            if (vessel.staticPressurekPa < 1d)
            {
                Release(f);
                return;
            }
            Vector3 up = place.up;
            // Width is 5% of the x scale, clamped to 0.05..0.5, so scale 4 gives 0.2.
            float width = Mathf.Clamp(0.05f * Mathf.Abs(place.lossyScale.x), 0.05f, 0.5f);
            bool taken = Feed.Burn(f.Id, place.position + up * 0.1f, up, GoingOf(part, vessel), width, 1.5f, 0.7f, 0.35f, 0.82f, 0f, 4f, 0, 0f, null, 4);
            Answer(f, taken, Feed.Knows, cutting);
        }

        private void SayFlames(Fx f, bool cutting)
        {
            Part part = f.Part;
            if (part == null || part.vessel == null || f.Go.transform.parent == null)
            {
                Release(f);
                return;
            }
            Vessel vessel = part.vessel;
            if (vessel.packed)
                return;
            float size = Biggest(f.Sizes);
            if (size < 0.1f)
                return;
            // Strength is the current size over the size at Begin: started at 2 and now 1 gives
            // 0.5.
            float strength = f.Size0 > 0f ? Mathf.Clamp01(size / f.Size0) : 1f;
            Vector3 at = f.Go.transform.position;
            Vector3 up = (Vector3)FlightGlobals.getUpAxis(vessel.mainBody, (Vector3d)at);
            Vector3d going = GoingOf(part, vessel);
            float width = Mathf.Clamp(0.35f * size, 0.1f, 1.5f);
            bool knows = Feed.Knows;
            bool taken = Feed.Burn(f.Id, at, Leaning(up, going), going, width, width * 4.5f, 0.35f * strength, 0.6f * strength, 0.07f, 0.25f, 12f, 0, knows ? strength : 0f, part.transform, 2);
            Answer(f, taken, knows, cutting);
        }

        private void SayHit(Fx f, bool cutting)
        {
            if (f.Done)
            {
                // After a burst, the renderer's answer is looked for from the next frame on. If
                // the puffs are not laid within two frames, the original smoke comes back and the
                // hit counts as theirs.
                if (!f.Promised || frame <= f.BurstFrame)
                    return;
                if (Feed.Laid(f.Id))
                {
                    f.Promised = false;
                    f.Smoke.Set(true, cutting);
                    Ours[Hit]++;
                    return;
                }
                if (frame - f.BurstFrame >= 2)
                {
                    f.Promised = false;
                    f.Smoke.Show();
                    Theirs[Hit]++;
                }
                return;
            }
            // Hits are one-shot: the code below runs once per life of the effect.
            f.Done = true;
            float caliber = Bda.HitCaliber != null ? Bda.HitCaliber(f.It) : 20f;
            Transform place = f.Go.transform;
            // Sparks are thrown whether or not the renderer knows bursts. Only the spark emitters
            // are hidden for them.
            if (HitSparks.Throw(place.position, place.forward, HitSparks.Carried(place.position), caliber, f.Dark, now))
            {
                f.Flame.Set(true, false);
                anyHidden = true;
                HitSparks.Thrown++;
            }
            if (!Feed.Knows)
            {
                Theirs[Hit]++;
                return;
            }
            // Caliber sets size and puff count. 20 gives size 0.4 and 3 puffs; 120 gives size 2.4
            // and 10 puffs.
            float size = Mathf.Clamp(0.02f * caliber, 0.3f, 2.5f);
            int puffs = Mathf.Clamp(2 + Mathf.RoundToInt(caliber / 15f), 3, 10);
            if (Feed.Burst(f.Id, place.position + place.forward * (0.5f * size), Vector3d.zero, size, 0.6f, f.Dark ? 0.12f : 0.42f, 0.05f, f.Dark ? 6f : 4f, puffs))
            {
                f.Smoke.Set(true, false);
                anyHidden = true;
                f.Promised = true;
                f.BurstFrame = frame;
                return;
            }
            Theirs[Hit]++;
        }

        private void SayRocket(Fx f, bool cutting)
        {
            if (Bda.RocketBurns == null)
                return;
            float burns = Bda.RocketBurns(f.It);
            if (now - f.Start > burns)
                return;
            Transform place = f.Go.transform;
            float caliber = Bda.RocketCaliber != null ? Bda.RocketCaliber(f.It) : 70f;
            // 70 gives 0.0525, 200 gives 0.15, and 300 clamps to 0.2.
            float width = Mathf.Clamp(0.75f * caliber / 1000f, 0.04f, 0.2f);
            Vector3 at = place.position - place.forward * (6f * width);
            // In vacuum the rocket is left to its original particles.
            if (FlightGlobals.getStaticPressure((Vector3d)at) <= 0d)
            {
                Release(f);
                return;
            }
            Vector3d going = Bda.RocketGoing != null ? (Vector3d)Bda.RocketGoing(f.It) : (Vector3d)(-place.forward * 300f);
            bool taken = Feed.Burn(f.Id, at, -place.forward, going, width, Armory.SolidFlame(width), 1f, 0.8f, 0.82f, 0.06f, 10f, 1, 0f, null, 1);
            Answer(f, taken, Feed.Knows, cutting);
        }

        private void SayFlare(Fx f, bool cutting)
        {
            // A missing or non-positive life means 5 s.
            float life = Bda.FlareLife != null ? Bda.FlareLife(f.It) : 5f;
            if (life <= 0f)
                life = 5f;
            if (now - f.Start > life)
                return;
            if (Bda.FlareSmoke != null && !Bda.FlareSmoke())
            {
                Release(f);
                return;
            }
            Vector3 at = f.Go.transform.position;
            if (FlightGlobals.getStaticPressure((Vector3d)at) <= 0d)
            {
                Release(f);
                return;
            }
            Vector3 going = Bda.FlareGoing != null ? Bda.FlareGoing(f.It) : Vector3.zero;
            float speed = going.magnitude;
            // Smoke trails opposite the flare's motion, or straight up below 1 m/s.
            Vector3 back = speed > 1f ? -going / speed : Vector3.up;
            bool taken = Feed.Burn(f.Id, at, back, (Vector3d)going, 0.12f, 0.6f, 1f, 0.5f, 0.85f, 0f, 10f, 1, 0f, null, 1);
            Answer(f, taken, Feed.Knows, cutting);
        }

        private void SayScreen(Fx f, bool cutting)
        {
            // Smoke screens are offered only in their first 1.5 s. One never taken by then counts
            // as theirs.
            if (now - f.Began > 1.5f)
            {
                if (!f.Counted && !f.Refused)
                {
                    f.Refused = true;
                    Theirs[Screen]++;
                }
                return;
            }
            if (!Feed.Knows)
                return;
            Vector3 going = Bda.SmokeGoing != null ? Bda.SmokeGoing(f.It) : Vector3.zero;
            Feed.Screen(f.Id, f.Go.transform.position, (Vector3d)going + frameGoing, 16f, 30f, 0.92f, 0.03f, 0.6f);
            int took = Feed.Took(f.Id);
            // Took gives -1 when it has no answer, and -1 has every bit set. The took > 0 guard
            // stops that from reading as taken smoke.
            if (took > 0 && (took & 1) != 0)
                f.SmokeAt = now;
            // Once any smoke is taken, the original stays hidden for the rest of the screen's
            // life, with no Hold timeout.
            if (f.SmokeAt > 0f)
            {
                f.Smoke.Set(true, cutting);
                anyHidden = true;
                if (!f.Counted)
                {
                    f.Counted = true;
                    Ours[Screen]++;
                }
            }
        }

        private void SayChaff(Fx f, bool cutting)
        {
            // Chaff is one-shot: a burst is offered once, and only an accepted burst keeps the
            // original hidden for the effect's life.
            if (!f.Done)
            {
                f.Done = true;
                Vector3 going = Bda.ChaffGoing != null ? Bda.ChaffGoing(f.It) : Vector3.zero;
                if (ChaffClouds.Burst(f.Go.transform.position, going, now))
                {
                    f.Counted = true;
                    Ours[Chaff]++;
                }
                else
                {
                    f.Refused = true;
                    Theirs[Chaff]++;
                }
            }
            if (f.Counted)
            {
                f.Smoke.Set(true, cutting);
                anyHidden = true;
            }
        }

        private void SayBubbles(Fx f, bool cutting)
        {
            int boiling = Splashes.Boil(f.Go.transform.position, now - f.Began, now);
            // Boil returns below zero for refused, zero for nothing drawn yet, and above zero for
            // drawn. A refused screen is never hidden later.
            if (boiling < 0)
            {
                if (!f.Counted && !f.Refused)
                {
                    f.Refused = true;
                    Theirs[Bubbles]++;
                }
                return;
            }
            if (boiling == 0 || f.Refused)
                return;
            if (!f.Counted)
            {
                f.Counted = true;
                Ours[Bubbles]++;
            }
            f.Smoke.Set(true, cutting);
            anyHidden = true;
        }

        private void SayDecoy(Fx f)
        {
            // A decoy scaled to nearly nothing (length under 0.001) is skipped. A decoy's
            // originals are not hidden; only the count changes.
            if (f.Go.transform.localScale.sqrMagnitude < 1e-06f)
                return;
            if (Splashes.Trail(f.Go.transform.position, now) && !f.Counted)
            {
                f.Counted = true;
                Ours[Decoy]++;
            }
        }

        private void SayMissiles()
        {
            if (Bda.MissileState == null || Bda.MissileThrottle == null)
                return;
            bool want = Armory.Missiles == null || (bool)Armory.Missiles;
            bool cutting = cutWas;
            for (int i = 0; i < launchers.Count; i++)
            {
                Launcher launcher = launchers[i];
                PartModule module = launcher.Module;
                if (module == null)
                {
                    Release(launcher);
                    launcher.Burning = false;
                    continue;
                }
                Part part = module.part;
                Vessel vessel = part != null ? part.vessel : null;
                // Torpedoes are handled even with missile effects switched off. They only leave a
                // wake when underwater and hide nothing here.
                bool torpedo = Bda.MissileClass != null && Bda.Torpedo >= 0 && Bda.MissileClass(module) == Bda.Torpedo;
                if (!want && !torpedo)
                {
                    Release(launcher);
                    continue;
                }
                if (vessel == null || vessel.packed)
                    continue;
                int state = Bda.MissileState(module);
                float throttle = Bda.MissileThrottle(module);
                float thrust = Bda.MissileNow != null ? Bda.MissileNow(module)
                    : state == 2 ? (Bda.MissileBoost != null ? Bda.MissileBoost(module) : 0f)
                    : (Bda.MissileCruise != null ? Bda.MissileCruise(module) : 0f);
                // Only states 2 and 3 with throttle above 1% and positive thrust count as burning.
                // State 2 uses boost thrust and tries the booster nozzles first.
                bool burning = (state == 2 || state == 3) && throttle > 0.01f && thrust > 0f;
                if (torpedo)
                {
                    if (burning && vessel.altitude < 0d && Armory.Wanted(Armory.Splashes))
                        Splashes.Wake(part.transform.position, now);
                    continue;
                }
                if (!burning)
                {
                    // A gap in burning keeps the hide state for up to 5 s after the last burn
                    // before the originals come back.
                    if (launcher.Burning && now - launcher.BurnedAt > 5f)
                    {
                        Release(launcher);
                        launcher.Burning = false;
                    }
                    continue;
                }
                if (!launcher.Built)
                    Build(launcher, part);
                if (!launcher.Burning)
                {
                    launcher.Burning = true;
                    launcher.Lit = now;
                    Seen[Missile]++;
                    launcher.Counted = launcher.Refused = false;
                }
                launcher.BurnedAt = now;
                Transform body = part.transform;
                Vector3 at = Nozzle(state == 2 ? launcher.Boosters : launcher.Nozzles, state == 2 ? launcher.Nozzles : launcher.Boosters, body);
                // Width grows with the square root of thrust: 100 gives 0.245, and 10 clamps up to
                // 0.08. Length scales by 0.3 + 0.7·√throttle, so throttle 0.25 gives 0.65.
                float width = Mathf.Clamp(0.0245f * Mathf.Sqrt(thrust), 0.08f, 0.5f);
                float length = Armory.SolidFlame(width) * (0.3f + 0.7f * Mathf.Sqrt(throttle));
                bool knows = Feed.Knows;
                bool taken = Feed.Burn(launcher.Id, at, -body.forward, vessel.srf_velocity, width, length, throttle, 1f, 0.82f, 0.06f, 16f, 1, knows ? throttle : 0f, body, 1);
                // Same answer rules as in Answer, kept on the launcher.
                int took = knows ? Feed.Took(launcher.Id) : -1;
                if (took < 0)
                    took = !knows && taken ? 1 : 0;
                if ((took & 1) != 0)
                    launcher.SmokeAt = now;
                if ((took & 2) != 0)
                    launcher.FlameAt = now;
                bool smoke = now - launcher.SmokeAt < Hold;
                bool flame = now - launcher.FlameAt < Hold;
                launcher.Smoke.Set(smoke, cutting);
                launcher.Flame.Set(flame, cutting);
                if (smoke || flame)
                {
                    anyHidden = true;
                    if (!launcher.Counted)
                    {
                        launcher.Counted = true;
                        Ours[Missile]++;
                    }
                }
                else if (!launcher.Refused && now - launcher.Lit > 0.1f)
                {
                    launcher.Refused = true;
                    Theirs[Missile]++;
                }
            }
        }

        /// <summary>
        /// Averages the active transforms of the first list, falls back to the second, then to the
        /// part's own position. Active nozzles at (0,0,0) and (2,0,0) give (1,0,0).
        /// </summary>
        private static Vector3 Nozzle(List<Transform> first, List<Transform> then, Transform part)
        {
            Vector3 sum = Vector3.zero;
            int count = 0;
            for (int pass = 0; pass < 2 && count == 0; pass++)
            {
                List<Transform> nozzles = pass == 0 ? first : then;
                for (int i = 0; i < nozzles.Count; i++)
                {
                    if (nozzles[i] != null && nozzles[i].gameObject.activeInHierarchy)
                    {
                        sum += nozzles[i].position;
                        count++;
                    }
                }
            }
            if (count <= 0)
                return part.position;
            return sum / count;
        }

        private static void Build(Launcher m, Part p)
        {
            m.Built = true;
            m.Smoke = Hidden.Of(Own(p, MissileSmokeOf));
            m.Flame = Hidden.Of(Own(p, MissileFlameOf));
            m.Nozzles.Clear();
            m.Boosters.Clear();
            foreach (Transform nozzle in p.FindModelTransforms("exhaustTransform"))
            {
                if (nozzle != null)
                    m.Nozzles.Add(nozzle);
            }
            string boosterName = Bda.MissileBoostNozzles != null ? Bda.MissileBoostNozzles(m.Module) : null;
            if (!string.IsNullOrEmpty(boosterName))
            {
                foreach (Transform booster in p.FindModelTransforms(boosterName))
                {
                    if (booster != null)
                        m.Boosters.Add(booster);
                }
            }
        }

        private static void Release(Launcher m)
        {
            m.Smoke.Show();
            m.Flame.Show();
        }

        private void SayGuns()
        {
            if (Bda.GunFired == null)
                return;
            bool want = Armory.Guns == null || (bool)Armory.Guns;
            bool cutting = cutWas;
            for (int i = 0; i < guns.Count; i++)
            {
                Firearm gun = guns[i];
                PartModule module = gun.Module;
                if (module == null)
                {
                    gun.Smoke.Show();
                    continue;
                }
                Part part = module.part;
                Vessel vessel = part != null ? part.vessel : null;
                if (!want)
                {
                    gun.Smoke.Show();
                    continue;
                }
                if (vessel == null || vessel.packed)
                    continue;
                float fired = Bda.GunFired(module);
                // The first reading is only a baseline, so a value left from earlier is not taken
                // as a shot.
                if (!gun.Known)
                {
                    gun.Known = true;
                    gun.Fired = fired;
                    continue;
                }
                if (fired != gun.Fired)
                {
                    gun.Fired = fired;
                    if (!gun.Firing)
                    {
                        Seen[Gun]++;
                        gun.Counted = gun.Refused = false;
                        gun.BurstAt = now;
                    }
                    gun.ShotAt = now;
                }
                // Firing means the fired value changed within Hold (0.3 s). A new burst, counted
                // as seen, starts only after such a gap.
                gun.Firing = now - gun.ShotAt < Hold;
                if (!gun.Firing)
                {
                    // The originals come back only after 5 s without a shot.
                    if (gun.Smoke.On && now - gun.ShotAt > 5f)
                        gun.Smoke.Show();
                    continue;
                }
                if (!gun.Built)
                    Build(gun, part);
                // Build runs once, so a gun with no world-space smoke emitters of its own is
                // skipped from then on.
                if (gun.Muzzles.Count == 0)
                    continue;
                float caliber = Bda.GunCaliber != null ? Bda.GunCaliber(module) : 30f;
                // Caliber 30 gives 0.36.
                float width = Mathf.Clamp(0.012f * caliber, 0.15f, 1.5f);
                bool allTaken = true;
                // Muzzle ids run from gun.Id + 0 to gun.Id + 7, inside the step of 8 that NextId
                // leaves between ids. The m < 8 cap keeps extra muzzles out of the next id's
                // range.
                for (int m = 0; m < gun.Muzzles.Count && m < 8; m++)
                {
                    Transform muzzle = gun.Muzzles[m];
                    // One refused muzzle stops TakenAt from moving, so the whole gun's smoke is
                    // shown once Hold runs out.
                    if (muzzle != null && !Feed.Smoking(gun.Id + m, muzzle.position, vessel.srf_velocity, width, 0.6f, 0.7f, 0.04f, 5f))
                        allTaken = false;
                }
                if (allTaken)
                    gun.TakenAt = now;
                bool hide = now - gun.TakenAt < Hold;
                gun.Smoke.Set(hide, cutting);
                if (hide)
                {
                    anyHidden = true;
                    if (!gun.Counted)
                    {
                        gun.Counted = true;
                        Ours[Gun]++;
                    }
                }
                else if (!gun.Refused && now - gun.BurstAt > 0.1f)
                {
                    gun.Refused = true;
                    Theirs[Gun]++;
                }
            }
        }

        private static void Build(Firearm g, Part p)
        {
            g.Built = true;
            List<KSPParticleEmitter> smokes = Own(p, GunSmokeOf);
            foreach (KSPParticleEmitter smoke in smokes)
                g.Muzzles.Add(smoke.transform);
            g.Smoke = Hidden.Of(smokes);
        }

        private static List<KSPParticleEmitter> Own(Part p, Func<KSPParticleEmitter, bool> pick)
        {
            List<KSPParticleEmitter> own = new List<KSPParticleEmitter>();
            foreach (KSPParticleEmitter emitter in p.GetComponentsInChildren<KSPParticleEmitter>(true))
            {
                if (emitter != null && pick(emitter) && OwnOf(emitter, p))
                    own.Add(emitter);
            }
            return own;
        }

        /// <summary>
        /// Walks up from the emitter to the part. Meeting another Part first means the emitter
        /// belongs to a child part. Meeting a pooled fire, leak, flame or hit object means an
        /// effect parented onto the part, which the pools handle.
        /// </summary>
        private static bool OwnOf(KSPParticleEmitter e, Part p)
        {
            Transform root = p.transform;
            for (Transform t = e.transform; t != null; t = t.parent)
            {
                if (t == root)
                    return true;
                if (t.GetComponent<Part>() != null)
                    return false;
                if (Pooled(t, Bda.FireFX) || Pooled(t, Bda.LeakFX) || Pooled(t, Bda.Flames) || Pooled(t, Bda.HitFX))
                    return false;
            }
            return false;
        }

        private static bool Pooled(Transform t, Type type)
        {
            return type != null && t.GetComponent(type) != null;
        }

        private void SayNukes()
        {
            if (Bda.Nuke == null || Bda.NukePools == null || Bda.NukeDetonated == null || Bda.NukeYield == null || Bda.NukeAt == null)
                return;
            Pools();
            bool want = Armory.Wanted(Armory.Nukes);
            bool cutting = cutWas;
            for (int i = 0; i < nukePools.Count; i++)
            {
                List<GameObject> list = Bda.PoolList(nukePools[i]);
                if (list == null)
                    continue;
                for (int j = 0; j < list.Count; j++)
                {
                    GameObject go = list[j];
                    if (go == null || !go.activeInHierarchy)
                        continue;
                    int key = go.GetInstanceID();
                    Bomb bomb;
                    if (!bombOf.TryGetValue(key, out bomb))
                    {
                        bomb = new Bomb { Go = go, It = go.GetComponent(Bda.Nuke), Key = key };
                        bombOf[key] = bomb;
                        bombs.Add(bomb);
                    }
                    bomb.SeenAt = frame;
                    if (bomb.It == null)
                        continue;
                    float began = Bda.NukeStart != null ? Bda.NukeStart(bomb.It) : 0f;
                    // A changed start time on the same pooled blast object means a new blast, so
                    // the old one is ended (its light restored) and its state is reset.
                    if (!bomb.Active || began != bomb.Start)
                    {
                        if (bomb.Active)
                            EndBomb(bomb);
                        BeginBomb(bomb, began);
                    }
                    if (!bomb.Fired && Bda.NukeDetonated(bomb.It))
                        Went(bomb, want);
                    if (bomb.Taken)
                    {
                        HideLight(bomb);
                        if (now - bomb.FiredAt < 1.5f)
                            HideFx(bomb, cutting);
                    }
                }
            }
            for (int i = 0; i < bombs.Count; i++)
            {
                Bomb bomb = bombs[i];
                if (bomb.Active && bomb.SeenAt != frame)
                {
                    // A blast that vanished between scans after its delay ran out is taken as
                    // detonated. It still reaches the renderer and the counts before it ends.
                    if (!bomb.Fired && bomb.It != null && Bda.NukeDelay != null && now - bomb.Start >= Bda.NukeDelay(bomb.It))
                        Went(bomb, want);
                    EndBomb(bomb);
                }
                // Emitter particles are still held up to 1.5 s after detonation, even after the
                // blast object itself is gone.
                if (!bomb.Active && bomb.Taken && now - bomb.FiredAt < 1.5f)
                    HideFx(bomb, cutting);
            }
            FxGone();
        }

        private void Went(Bomb b, bool want)
        {
            b.Fired = true;
            b.FiredAt = now;
            Seen[Nuke]++;
            // A detonation noticed more than 0.5 s past its delay is not sent and counts as
            // theirs.
            bool late = Bda.NukeDelay != null && now - b.Start > Bda.NukeDelay(b.It) + 0.5f;
            // Taken stays false when the blast is not wanted or comes late, so it counts as
            // theirs.
            if (want && !late)
                SayNuke(b);
            if (b.Taken)
            {
                Ours[Nuke]++;
                return;
            }
            Theirs[Nuke]++;
        }

        private void BeginBomb(Bomb b, float began)
        {
            b.Active = true;
            b.Start = began;
            b.Fired = b.Taken = false;
            b.FiredAt = -100f;
            List<string> paths = new List<string>();
            // Blank paths are dropped, since a prefix check against an empty path matches every
            // key.
            foreach (Func<object, string> pathOf in Bda.NukePaths)
            {
                string path = pathOf != null ? pathOf(b.It) : null;
                if (!string.IsNullOrWhiteSpace(path))
                    paths.Add(path);
            }
            b.Paths = paths.ToArray();
        }

        private void EndBomb(Bomb b)
        {
            b.Active = false;
            ShowLight(b);
        }

        private void SayNuke(Bomb b)
        {
            float yield = Bda.NukeYield(b.It);
            Vector3 at = Bda.NukeAt(b.It);
            Vector3d going = Bda.NukeGoing != null ? (Vector3d)Bda.NukeGoing(b.It) : Vector3d.zero;
            // A zero or negative yield is not sent.
            b.Taken = yield > 0f && Feed.Nuke(at, yield, going);
        }

        private void HideLight(Bomb b)
        {
            if (b.LightHidden || Bda.NukeLight == null)
                return;
            Light light = Bda.NukeLight(b.It);
            if (light == null)
                return;
            b.Light = light;
            // The light's own state is kept so ShowLight puts back what was there rather than
            // switching it on.
            b.LightWas = light.enabled;
            light.enabled = false;
            b.LightHidden = true;
            anyHidden = true;
        }

        private static void ShowLight(Bomb b)
        {
            if (!b.LightHidden)
                return;
            b.LightHidden = false;
            if (b.Light != null)
                b.Light.enabled = b.LightWas;
            b.Light = null;
        }

        private void HideFx(Bomb b, bool cutting)
        {
            if (b.Paths == null || b.Paths.Length == 0)
                return;
            for (int i = 0; i < emitterPools.Count; i++)
            {
                if (!Of(emitterKeys[i], b.Paths))
                    continue;
                List<GameObject> list = Bda.PoolList(emitterPools[i]);
                if (list == null)
                    continue;
                for (int j = 0; j < list.Count; j++)
                {
                    GameObject go = list[j];
                    if (go == null || !go.activeInHierarchy)
                        continue;
                    int key = go.GetInstanceID();
                    // Keeps the same emitter object from being held twice while it stays in the
                    // pool list.
                    if (heldKeys.Contains(key))
                        continue;
                    Component emitter = Bda.Emitter != null ? go.GetComponent(Bda.Emitter) : null;
                    float began = emitter != null && Bda.EmitterStart != null ? Bda.EmitterStart(emitter) : b.FiredAt;
                    // Only emitters that began between 0.5 s before and 1.5 s after the detonation
                    // belong to this blast. Fired at 10 s, starts from 9.5 s to 11.5 s qualify. An
                    // emitter without a readable start uses FiredAt and always qualifies.
                    if (began < b.FiredAt - 0.5f || began > b.FiredAt + 1.5f)
                        continue;
                    HeldFx held = new HeldFx { Go = go, It = emitter, Key = key, Start = began, Own = Hidden.Of(go, (Func<KSPParticleEmitter, bool>)null) };
                    held.Own.Set(true, cutting);
                    heldFx.Add(held);
                    heldKeys.Add(key);
                    anyHidden = true;
                }
            }
        }

        private static bool Of(string key, string[] paths)
        {
            foreach (string path in paths)
            {
                if (key.StartsWith(path, StringComparison.Ordinal))
                    return true;
            }
            return false;
        }

        private void FxGone()
        {
            for (int i = heldFx.Count - 1; i >= 0; i--)
            {
                HeldFx held = heldFx[i];
                // Released when the object is gone, inactive, or restarted with a new start time.
                // Walking backwards keeps RemoveAt from skipping entries.
                if (held.Go == null || !held.Go.activeInHierarchy || (held.It != null && Bda.EmitterStart != null && Bda.EmitterStart(held.It) != held.Start))
                {
                    held.Own.Show();
                    heldKeys.Remove(held.Key);
                    heldFx.RemoveAt(i);
                }
            }
        }

        private void Pools()
        {
            // The lists are rebuilt only when a dictionary's count changes.
            IDictionary nukeDictionary = Bda.NukePools() as IDictionary;
            if (nukeDictionary != null && nukeDictionary.Count != nukePoolsCount)
            {
                nukePoolsCount = nukeDictionary.Count;
                nukePools.Clear();
                foreach (object pool in nukeDictionary.Values)
                {
                    if (pool != null)
                        nukePools.Add(pool);
                }
            }
            if (Bda.EmitterPools != null)
            {
                IDictionary emitterDictionary = Bda.EmitterPools() as IDictionary;
                if (emitterDictionary != null && emitterDictionary.Count != emitterPoolsCount)
                {
                    emitterPoolsCount = emitterDictionary.Count;
                    emitterPools.Clear();
                    emitterKeys.Clear();
                    foreach (DictionaryEntry entry in emitterDictionary)
                    {
                        if (entry.Value != null)
                        {
                            emitterPools.Add(entry.Value);
                            // A non-string key still gets an entry, so emitterKeys stays
                            // index-aligned with emitterPools.
                            emitterKeys.Add(entry.Key as string ?? "");
                        }
                    }
                }
            }
        }

        private void Look()
        {
            rocketPools.Clear();
            if (Bda.RocketPools != null)
            {
                IDictionary rocketDictionary = Bda.RocketPools() as IDictionary;
                if (rocketDictionary != null)
                {
                    foreach (object pool in rocketDictionary.Values)
                    {
                        if (pool != null)
                            rocketPools.Add(pool);
                    }
                }
            }
            // Setting both counts to -1 makes Pools rebuild its lists on the next nuke step. Pools
            // that were replaced without a change in count are still picked up once a second.
            nukePoolsCount = emitterPoolsCount = -1;
            foreach (Vessel vessel in FlightGlobals.VesselsLoaded)
            {
                if (vessel == null || !vessel.loaded)
                    continue;
                foreach (Part part in vessel.parts)
                {
                    if (part == null || part.Modules == null)
                        continue;
                    for (int i = 0; i < part.Modules.Count; i++)
                    {
                        PartModule module = part.Modules[i];
                        // known keeps a module from getting a second entry on each Look.
                        if (module == null || known.Contains(module))
                            continue;
                        if (Bda.Missile != null && Bda.Missile.IsInstanceOfType(module))
                        {
                            known.Add(module);
                            launchers.Add(new Launcher { Module = module, Id = NextId() });
                        }
                        else if (Bda.Weapon != null && Bda.Weapon.IsInstanceOfType(module))
                        {
                            known.Add(module);
                            guns.Add(new Firearm { Module = module, Id = NextId() });
                        }
                    }
                }
            }
            for (int i = launchers.Count - 1; i >= 0; i--)
            {
                Launcher launcher = launchers[i];
                // Modules gone or on unloaded vessels are dropped, with their originals shown and
                // ids freed. The loop above adds them again if their vessel is loaded later.
                if (launcher.Module == null || launcher.Module.part == null || launcher.Module.part.vessel == null || !launcher.Module.part.vessel.loaded)
                {
                    Release(launcher);
                    LetGo(ref launcher.Id);
                    if (launcher.Module != null)
                        known.Remove(launcher.Module);
                    launchers.RemoveAt(i);
                }
            }
            for (int i = guns.Count - 1; i >= 0; i--)
            {
                Firearm gun = guns[i];
                if (gun.Module == null || gun.Module.part == null || gun.Module.part.vessel == null || !gun.Module.part.vessel.loaded)
                {
                    gun.Smoke.Show();
                    LetGo(ref gun.Id);
                    if (gun.Module != null)
                        known.Remove(gun.Module);
                    guns.RemoveAt(i);
                }
            }
            known.RemoveWhere(m => m == null);
            // Unity's == reports destroyed objects as null, so this drops entries whose object is
            // gone.
            for (int i = all.Count - 1; i >= 0; i--)
            {
                if (all[i].Go == null)
                {
                    Release(all[i]);
                    LetGo(ref all[i].Id);
                    fx.Remove(all[i].Key);
                    all.RemoveAt(i);
                }
            }
            for (int i = bombs.Count - 1; i >= 0; i--)
            {
                if (bombs[i].Go == null)
                {
                    ShowLight(bombs[i]);
                    bombOf.Remove(bombs[i].Key);
                    bombs.RemoveAt(i);
                }
            }
        }

        internal void ShowAll()
        {
            for (int i = 0; i < all.Count; i++)
            {
                // Clearing Promised stops a pending hit check from hiding smoke again. Clearing
                // Taken below stops HideFx from holding blast emitters again.
                all[i].Promised = false;
                Release(all[i]);
            }
            foreach (Launcher launcher in launchers)
                Release(launcher);
            foreach (Firearm gun in guns)
                gun.Smoke.Show();
            foreach (HeldFx held in heldFx)
                held.Own.Show();
            heldFx.Clear();
            heldKeys.Clear();
            foreach (Bomb bomb in bombs)
            {
                ShowLight(bomb);
                bomb.Taken = false;
            }
            anyHidden = false;
        }

        /// <summary>
        /// Reapplies a changed cut setting to every set hidden now; shown sets stay shown.
        /// </summary>
        private void Recut(bool cutting)
        {
            foreach (Fx f in all)
            {
                if (f.Smoke.On)
                    f.Smoke.Set(true, cutting);
                if (f.Flame.On)
                    f.Flame.Set(true, cutting);
            }
            foreach (Launcher launcher in launchers)
            {
                if (launcher.Smoke.On)
                    launcher.Smoke.Set(true, cutting);
                if (launcher.Flame.On)
                    launcher.Flame.Set(true, cutting);
            }
            foreach (Firearm gun in guns)
            {
                if (gun.Smoke.On)
                    gun.Smoke.Set(true, cutting);
            }
            foreach (HeldFx held in heldFx)
            {
                if (held.Own.On)
                    held.Own.Set(true, cutting);
            }
        }

        /// <summary>
        /// Precedence: missing types, switched off, switched to the originals, renderer not ready,
        /// then live counts. The counts cover effects live right now, not the running totals.
        /// </summary>
        private void Tell()
        {
            if (Why.Length > 0)
            {
                Report = Why;
                return;
            }
            if (!(bool)Armory.On)
            {
                Report = "";
                return;
            }
            if (!(bool)Armory.Ours)
            {
                Report = "BD Armory's own effects are drawn (switched to them).";
                return;
            }
            if (!Feed.Ready())
            {
                Report = "Volumetric Explosions cannot draw volumes here: BD Armory's own effects are left.";
                return;
            }
            int ours = 0;
            int theirs = 0;
            foreach (Fx f in all)
            {
                if (!f.Active)
                    continue;
                if (f.Smoke.On || f.Flame.On)
                    ours++;
                else
                    theirs++;
            }
            foreach (Launcher launcher in launchers)
            {
                if (!launcher.Burning)
                    continue;
                if (launcher.Smoke.On || launcher.Flame.On)
                    ours++;
                else
                    theirs++;
            }
            foreach (Firearm gun in guns)
            {
                if (!gun.Firing)
                    continue;
                if (gun.Smoke.On)
                    ours++;
                else
                    theirs++;
            }
            foreach (Bomb bomb in bombs)
            {
                if (!bomb.Active || !bomb.Fired)
                    continue;
                if (bomb.Taken)
                    ours++;
                else
                    theirs++;
            }
            Report = (ours + theirs == 0 ? "None of BD Armory's effects just now." : ours.ToString() + " of BD Armory's effects drawn as volumes, " + theirs.ToString() + " as its own.")
                + (Feed.Knows ? "" : " (Volumetric Explosions is older than this mod: hits and smoke screens are BD Armory's own, and so are flames.)")
                + (Bda.Missing.Length > 0 ? " " + Bda.Missing : "");
        }

        /// <summary>
        /// One entry per pooled GameObject, reused across its activations until the object is
        /// destroyed. Start begins as NaN, which compares unequal to any start value.
        /// </summary>
        internal sealed class Fx
        {
            public GameObject Go;
            public Component It;
            public int Kind;
            public int Key;
            public int Id;
            public float Began;
            public bool Active;
            public bool Dark;
            public bool Done;
            public bool Counted;
            public bool Refused;
            public bool Promised;
            public int SeenAt;
            public int BurstFrame;
            public Part Part;
            public bool Built;
            public KSPParticleEmitter[] Sizes;
            public float Size0;
            public float Start = float.NaN;
            public Hidden Smoke = Hidden.None;
            public Hidden Flame = Hidden.None;
            public float SmokeAt = -100f;
            public float FlameAt = -100f;
        }

        /// <summary>
        /// One per missile module found by Look.
        /// </summary>
        internal sealed class Launcher
        {
            public PartModule Module;
            public int Id;
            public bool Built;
            public bool Burning;
            public bool Counted;
            public bool Refused;
            public float Lit;
            public Hidden Smoke = Hidden.None;
            public Hidden Flame = Hidden.None;
            public readonly List<Transform> Nozzles = new List<Transform>();
            public readonly List<Transform> Boosters = new List<Transform>();
            public float SmokeAt = -100f;
            public float FlameAt = -100f;
            public float BurnedAt = -100f;
        }

        /// <summary>
        /// One per weapon module; its muzzles use ids Id to Id + 7.
        /// </summary>
        internal sealed class Firearm
        {
            public PartModule Module;
            public int Id;
            public bool Built;
            public bool Known;
            public bool Firing;
            public bool Counted;
            public bool Refused;
            public float Fired;
            public float BurstAt;
            public Hidden Smoke = Hidden.None;
            public readonly List<Transform> Muzzles = new List<Transform>();
            public float ShotAt = -100f;
            public float TakenAt = -100f;
        }

        /// <summary>
        /// One per pooled blast object, reused across its activations.
        /// </summary>
        internal sealed class Bomb
        {
            public GameObject Go;
            public Component It;
            public int Key;
            public int SeenAt;
            public bool Active;
            public bool Fired;
            public bool Taken;
            public float FiredAt;
            public string[] Paths;
            public Light Light;
            public bool LightHidden;
            public bool LightWas;
            public float Start = float.NaN;
        }

        /// <summary>
        /// A blast emitter hidden after detonation until FxGone or ShowAll lets it go.
        /// </summary>
        internal sealed class HeldFx
        {
            public GameObject Go;
            public Component It;
            public int Key;
            public float Start;
            public Hidden Own;
        }
    }
}
