/*
 * Watches the combat add-on's pooled effect objects, its missile and gun modules and its nuclear
 * warheads. It offers each live one to the volume renderer through Feed, and hides the add-on's
 * own emitters or lights for as long as the renderer reports that it took them. The renderer
 * drives the work: Start hooks Asked, and Asked runs once a frame, refreshes module and pool lists
 * at most once a second through Look, then runs the scan, missile, gun, nuke, splash, chaff and
 * spark passes, each under its own guard. Pool members, missiles and guns each carry a renderer id
 * from NextId, which LetGo frees when they end, and the Seen, Ours and Theirs counters feed the
 * status line that Tell builds once a second. Update, OnDestroy and the scene-change handler call
 * ShowAll, so nothing stays hidden once the renderer stops asking or the scene goes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace VolumetricArmory
{
    // Looks at BD Armory's pooled effects every frame, offers each one to the volume renderer, and
    // hides BD Armory's own particles for as long as the volume is drawn in their place.
    [KSPAddon(KSPAddon.Startup.Flight, false)]
    public sealed class Volumes : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake. OnDestroy clears it only when it still points at the instance being
        /// destroyed, so destroying an older instance after a newer one woke leaves the newer one
        /// in place.
        /// </summary>
        internal static Volumes Instance;

        /// <summary>
        /// Indices into Seen, Ours, Theirs and KindNames; Kinds is their count, 13. Missile, Gun
        /// and Nuke are filled from modules and warheads rather than from Scan's pools.
        /// </summary>
        internal const int Fire = 0, Leak = 1, Flame = 2, Hit = 3, Rocket = 4, Flare = 5, Screen = 6, Missile = 7, Gun = 8, Nuke = 9,
            Chaff = 10, Bubbles = 11, Decoy = 12, Kinds = 13;
        // How long something stays hidden after the renderer last said it took it.
        const float Hold = 0.3f;
        // Missile states as BD Armory reports them.
        const int Boosting = 2, Cruising = 3;
        // Ids handed to the renderer come from a range of their own, eight apart.
        const int IdBase = -1113587712;
        /// <summary>
        /// Advanced by NextId and masked to 0..131071, so it wraps round instead of growing without
        /// bound.
        /// </summary>
        static int serial;

        // The ids currently handed out.
        static readonly HashSet<int> ids = new HashSet<int>();

        /// <summary>
        /// Rebuilt by Tell once a second, and set directly by Start when the add-on's types could
        /// not be found.
        /// </summary>
        public static string Report = "";
        /// <summary>
        /// Non-empty only after Start's lookup failed; Tell then reports it in place of any counts.
        /// </summary>
        public static string Why = "";
        // The first failure of each guarded pass, so it is logged only once.
        static readonly string[] failed = new string[12];

        // What each kind is called, in the order of the index these things are filed under.
        internal static readonly string[] KindNames =
        {
            "fires", "leaks", "flames", "hits", "rockets", "flares", "smoke screens", "missiles", "guns", "nukes",
            "chaff", "bubble screens", "sonar decoys"
        };
        // Seen: how many of a kind came up. Ours: how many of those were drawn as volumes. Theirs: how many
        // were left to BD Armory.
        internal static readonly int[] Seen = new int[Kinds];
        internal static readonly int[] Ours = new int[Kinds];
        /// <summary>
        /// Seen rises when a member begins, and Ours or Theirs only later, once the renderer's
        /// answer is known, so for a moment Seen can be ahead of both.
        /// </summary>
        internal static readonly int[] Theirs = new int[Kinds];

        /// <summary>
        /// hooked records that Start hooked the feed; Update and OnDestroy check it. anyHidden is
        /// set by any pass that hides something and is cleared only by ShowAll.
        /// </summary>
        bool hooked, anyHidden;
        /// <summary>
        /// lookAt and tellAt are real-time deadlines for the once-a-second Look and Tell. now is
        /// Time.time, captured once in Asked so that every pass of a frame uses the same clock.
        /// </summary>
        float lookAt, tellAt, now;
        /// <summary>
        /// Frame count of the current Asked; a member whose SeenAt differs from it was not found in
        /// its pool this frame.
        /// </summary>
        int frame;
        /// <summary>
        /// Krakensbane frame velocity for this frame, added into velocities by GoingOf and
        /// SayScreen.
        /// </summary>
        Vector3d frameGoing;
        /// <summary>
        /// The passes are bound once in Awake and reused by Guarded every frame.
        /// </summary>
        Action scan, missiles, gunsSaid, nukes, look, splashes, wakes, chaff, sparks, crackle;
        // Keyed by the pooled game object's instance id.
        internal readonly Dictionary<int, Fx> fx = new Dictionary<int, Fx>();
        /// <summary>
        /// all holds the same Fx objects as fx so passes can walk them by index. Entries leave both
        /// collections only in Look, once their object is destroyed.
        /// </summary>
        internal readonly List<Fx> all = new List<Fx>();
        /// <summary>
        /// One entry per missile module found by Look; known holds the modules already taken, so
        /// each is added only once.
        /// </summary>
        internal readonly List<Launcher> launchers = new List<Launcher>();
        /// <summary>
        /// One entry per weapon module found by Look, kept with the same known set as launchers.
        /// </summary>
        internal readonly List<Firearm> guns = new List<Firearm>();
        readonly HashSet<PartModule> known = new HashSet<PartModule>();
        /// <summary>
        /// Refilled from the add-on's rocket pool dictionary on every Look.
        /// </summary>
        readonly List<object> rocketPools = new List<object>();
        internal readonly List<Bomb> bombs = new List<Bomb>();
        /// <summary>
        /// Mirrors bombs, keyed by the warhead object's instance id.
        /// </summary>
        readonly Dictionary<int, Bomb> bombOf = new Dictionary<int, Bomb>();
        internal readonly List<HeldFx> heldFx = new List<HeldFx>();
        /// <summary>
        /// Instance ids of the objects in heldFx, so an explosion emitter is never held twice.
        /// </summary>
        readonly HashSet<int> heldKeys = new HashSet<int>();
        readonly List<object> nukePools = new List<object>();
        readonly List<object> emitterPools = new List<object>();
        /// <summary>
        /// Parallel to emitterPools: the key at an index belongs to the pool at the same index.
        /// </summary>
        readonly List<string> emitterKeys = new List<string>();
        // The pool dictionaries are only copied again when their count changes.
        int nukePoolsCount = -1, emitterPoolsCount = -1;
        /// <summary>
        /// Starts true. Asked compares it with Armory.Cut each frame and calls Recut on a change;
        /// the passes read this copy, so one frame uses one value.
        /// </summary>
        bool cutWas = true;
        int askedFrame = -10;   // when the renderer last asked; see Asked

        /// <summary>
        /// Emitter picks for Hidden.Of and Own. Fire, Flame and Hit split by name into smoke and
        /// the rest. Rockets take world-space emitters. Missile smoke is world-space and missile
        /// flame is local, and both leave out names starting with rcs. Gun muzzles are world-space
        /// with maxEnergy of at least 0.5.
        /// </summary>
        static readonly Func<KSPParticleEmitter, bool> SmokeOf = Smoky;
        static readonly Func<KSPParticleEmitter, bool> FlameOf = e => !Smoky(e);
        static readonly Func<KSPParticleEmitter, bool> WorldOf = e => e.useWorldSpace;
        static readonly Func<KSPParticleEmitter, bool> MissileSmokeOf = e => e.useWorldSpace && !Rcs(e);
        static readonly Func<KSPParticleEmitter, bool> MissileFlameOf = e => !e.useWorldSpace && !Rcs(e);
        static readonly Func<KSPParticleEmitter, bool> FlareSmokeOf = e => e.gameObject.name == "pEmitter";
        static readonly Func<KSPParticleEmitter, bool> SparksOf = e => e.gameObject.name.IndexOf("spark", StringComparison.OrdinalIgnoreCase) >= 0;
        static readonly Func<KSPParticleEmitter, bool> GunSmokeOf = e => e.useWorldSpace && e.maxEnergy >= 0.5f;

        /// <summary>
        /// Takes the next free id from a ring of 131072 slots. serial steps by one modulo 131072
        /// and the id is IdBase plus eight times it; for example, serial 5 gives IdBase + 48.
        /// Because ids sit eight apart, SayGuns can add 0 to 7 to a gun's id for its barrels. Taken
        /// slots are skipped, and after a full lap with none free IdBase is returned without being
        /// added to ids.
        /// </summary>
        static int NextId()
        {
            for (int tries = 0; tries <= 131071; tries++)
            {
                serial = (serial + 1) & 131071;
                int id = IdBase + serial * 8;
                if (ids.Add(id)) return id;
            }
            return IdBase;
        }

        /// <summary>
        /// Frees an id and zeroes the caller's field. Zero means no id, so a second call, or a call
        /// on a field never given an id, removes nothing.
        /// </summary>
        static void LetGo(ref int id)
        {
            if (id != 0) ids.Remove(id);
            id = 0;
        }

        /// <summary>
        /// Binds the passes. splashes tells Splashes to keep working only while the Splashes switch
        /// is wanted and the add-on's bullet pool exists; crackle runs only while the Hits switch
        /// is on.
        /// </summary>
        void Awake()
        {
            Instance = this;
            scan = Scan;
            missiles = SayMissiles;
            gunsSaid = SayGuns;
            nukes = SayNukes;
            look = Look;
            splashes = () => Splashes.Keep(Armory.Wanted(Armory.Splashes) && Bda.BulletPool != null);
            wakes = () => Splashes.Rise(now);
            chaff = () => ChaffClouds.Step(now);
            sparks = HitSparks.Step;
            crackle = () => { if (Armory.Hits) HitSparks.Crackle(now); };
        }

        void Start()
        {
            // Without the add-on's types nothing is hooked, so Asked never runs and Update returns
            // at once. Report carries the reason only when Bda.HitFX was resolved; otherwise it
            // stays empty.
            if (!Bda.Look(false))
            {
                Why = Bda.Missing;
                Report = Bda.HitFX == null ? "" : Why;
                return;
            }
            // From here on the renderer calls Asked each frame. Leaving is registered so that a
            // scene change releases everything in the same frame.
            Feed.Hook(Asked);
            hooked = true;
            GameEvents.onGameSceneLoadRequested.Add(Leaving);
        }

        void OnDestroy()
        {
            // An Unhook that throws is swallowed, so the restores below still run.
            if (hooked)
            {
                try { Feed.Unhook(Asked); }
                catch (Exception) { }
            }
            GameEvents.onGameSceneLoadRequested.Remove(Leaving);
            ShowAll();
            Splashes.PutBack();

            // Only the current instance clears the shared state.
            if (Instance == this)
            {
                Instance = null;
                ids.Clear();
                Hidden.Forget();
            }
        }

        // Everything of ours goes in the same frame the scene itself does.
        void Leaving(GameScenes scene)
        {
            // Besides what Asked's fallback does, this also calls Splashes.Forget.
            ShowAll();
            Splashes.PutBack();
            Splashes.Forget();
            ChaffClouds.Forget();
            HitSparks.Forget();
        }

        // The hotkey switches between BD Armory's own effects and ours; and when the renderer has
        // stopped asking, whatever was hidden is shown again.
        void Update()
        {
            if (!hooked) return;
            if (Armory.On && Armory.KeyPressed) Flip();
            // Shows everything when the renderer has not called Asked for more than two frames and
            // the game is not paused (deltaTime above zero). Example: Asked last ran at frame 100,
            // so at frame 103 the gap is 3 and ShowAll runs.
            if (anyHidden && Time.deltaTime > 0f && Time.frameCount - askedFrame > 2) ShowAll();
        }

        static void Flip()
        {
            // Toggles between the volumes and the add-on's own effects, then posts a 2.5 s notice.
            // The notice sits inside try, so a failure there leaves the switch in place.
            Armory.Choose(!Armory.Ours);
            try { ScreenMessages.PostScreenMessage(Armory.Ours ? "BD Armory's effects: ours" : "BD Armory's effects: its own", 2.5f, ScreenMessageStyle.UPPER_LEFT); } catch (Exception) { }
        }

        // Called by the renderer once a frame. Each pass runs under its own guard, so one that throws
        // does not take the others down.
        void Asked()
        {
            // Stamped before any early return, so Update sees the renderer as alive even while
            // drawing is off.
            askedFrame = Time.frameCount;
            // While drawing is unwanted or the feed is not ready, everything is put back and the
            // chaff and spark state is dropped, on every frame. Tell still runs once a second so
            // the status line gives the reason.
            if (!Armory.Wanted(null) || !Feed.Ready())
            {
                if (anyHidden) ShowAll();
                Splashes.PutBack();
                ChaffClouds.Forget();
                HitSparks.Forget();
                if (Time.realtimeSinceStartup > tellAt) { tellAt = Time.realtimeSinceStartup + 1f; Tell(); }
                return;
            }
            now = Time.time;
            frame = Time.frameCount;
            frameGoing = Krakensbane.GetFrameVelocity();

            // Look walks every loaded vessel and pool, so it runs at most once per real second;
            // real time keeps it going while game time is slowed.
            if (Time.realtimeSinceStartup > lookAt)
            {
                lookAt = Time.realtimeSinceStartup + 1f;
                Guarded(0, look);
            }
            // Recut has to finish before the passes, because they all read cutWas for the whole
            // frame.
            bool cutting = Armory.Cut;
            if (cutting != cutWas) { cutWas = cutting; Recut(cutting); }
            // The first argument indexes failed, so each pass logs its own first error even if
            // another pass also throws.
            Guarded(1, scan);
            Guarded(2, missiles);
            Guarded(3, gunsSaid);
            Guarded(4, nukes);
            Guarded(5, splashes);
            Guarded(6, wakes);
            Guarded(7, chaff);
            Guarded(8, sparks);
            Guarded(9, crackle);
            if (Time.realtimeSinceStartup > tellAt) { tellAt = Time.realtimeSinceStartup + 1f; Tell(); }
        }

        // One pass of the frame; its first failure is logged.
        static void Guarded(int which, Action what)
        {
            try { what(); }
            catch (Exception ex)
            {
                // Only the type name is stored, and its presence stops repeats. failed is static
                // and nothing in this class clears it, so a pass that throws every frame is logged
                // once while the game runs.
                if (failed[which] == null)
                {
                    failed[which] = ex.GetType().Name;
                    Armory.Log("failed (" + which + "): " + ex);
                }
            }
        }

        // Every pool, every frame; whatever was not seen this frame is ended.
        void Scan()
        {
            bool cutting = cutWas;
            // Each pool is given the kind it is filed under, the component type that marks its
            // members, an optional start-time reader, the switch that makes it ours, and the dark
            // flag. FirePool and FlamePool share the Fires switch; PenPool is filed as Hit with
            // dark set.
            PoolOf(Bda.FirePool, Fire, Bda.FireFX, Bda.FireStart, Armory.Fires, false, cutting);
            PoolOf(Bda.LeakPool, Leak, Bda.LeakFX, Bda.LeakStart, Armory.Leaks, false, cutting);
            PoolOf(Bda.FlamePool, Flame, Bda.Flames, null, Armory.Fires, false, cutting);
            PoolOf(Bda.HitPool, Hit, Bda.HitFX, Bda.HitStart, Armory.Hits, false, cutting);
            PoolOf(Bda.PenPool, Hit, Bda.HitFX, Bda.HitStart, Armory.Hits, true, cutting);
            // Rocket pools come from the list that Look refreshes, so a new pool is scanned within
            // about a second of appearing.
            for (int i = 0; i < rocketPools.Count; i++) Pool(rocketPools[i], Rocket, Bda.Rocket, Bda.RocketStart, Armory.Rockets, false, cutting);
            PoolOf(Bda.FlarePool, Flare, Bda.Flare, Bda.FlareStart, Armory.Countermeasures, false, cutting);
            PoolOf(Bda.SmokePool, Screen, Bda.Smoke, null, Armory.Countermeasures, false, cutting);
            PoolOf(Bda.ChaffPool, Chaff, Bda.Chaff, null, Armory.Countermeasures, false, cutting);
            PoolOf(Bda.BubblePool, Bubbles, Bda.Bubble, null, Armory.Countermeasures, false, cutting);
            PoolOf(Bda.DecoyPool, Decoy, Bda.Decoy, null, Armory.Countermeasures, false, cutting);

            // A member not visited this frame has gone inactive or left its pool. Ending it frees
            // its id and shows its emitters.
            for (int i = 0; i < all.Count; i++)
            {
                Fx f = all[i];
                if (f.Active && f.SeenAt != frame) End(f);
            }
        }

        void PoolOf(Func<object> pool, int kind, Type type, Func<object, float> start, Armory.Switch wanted, bool dark, bool cutting)
        {
            // The getter is null when the add-on has no such pool; otherwise the pool object is
            // read fresh each frame.
            if (pool == null) return;
            Pool(pool(), kind, type, start, wanted, dark, cutting);
        }

        // One pool: each active member is filed, restarted when its start time changes, and said.
        void Pool(object pool, int kind, Type type, Func<object, float> start, Armory.Switch wanted, bool dark, bool cutting)
        {
            if (pool == null || type == null) return;
            // Pools whose list cannot be read are skipped whole.
            var members = Bda.PoolList(pool);
            if (members == null) return;
            // A null switch counts as wanted.
            bool mine = wanted == null || wanted;
            for (int j = 0; j < members.Count; j++)
            {
                GameObject g = members[j];
                if (g == null || !g.activeInHierarchy) continue;
                int key = g.GetInstanceID();
                Fx f;
                // On first sight of an object, its effect component is looked up once, on the
                // object or else on a child. The Fx is then kept and reused each time the pool
                // hands the object out again.
                if (!fx.TryGetValue(key, out f))
                {
                    Component it = g.GetComponent(type);
                    if (it == null) it = g.GetComponentInChildren(type);
                    f = new Fx { Go = g, It = it, Kind = kind, Key = key, Dark = dark };
                    fx[key] = f;
                    all.Add(f);
                }
                // Stamped before the component check. A member without the component is never
                // begun, so Scan's sweep has nothing to end for it.
                f.SeenAt = frame;
                if (f.It == null) continue;

                // A first activation, or a start time different from the stored one, starts a
                // fresh life with a new id. Example: a fire that read 12.0 last frame and reads
                // 40.5 now is ended and begun again. Pools without a start reader begin once and
                // run until Scan ends them.
                float began = start != null ? start(f.It) : 0f;
                if (!f.Active || (start != null && began != f.Start))
                {
                    if (f.Active) End(f);
                    Begin(f, began);
                }

                // When the pool is not ours its emitters are shown, but the member stays active,
                // so switching back resumes it without a new Begin.
                if (!mine) { Release(f); continue; }

                switch (kind)
                {
                    case Fire: SayFire(f, cutting); break;
                    case Leak: SayLeak(f, cutting); break;
                    case Flame: SayFlames(f, cutting); break;
                    case Hit: SayHit(f, cutting); break;
                    case Rocket: SayRocket(f, cutting); break;
                    case Flare: SayFlare(f, cutting); break;
                    case Screen: SayScreen(f, cutting); break;
                    case Chaff: SayChaff(f, cutting); break;
                    case Bubbles: SayBubbles(f, cutting); break;
                    // Decoy takes no cut flag because SayDecoy never hides anything.
                    case Decoy: SayDecoy(f); break;
                }
            }
        }

        // An emitter is smoke by its name.
        static bool Smoky(KSPParticleEmitter e) { return e.gameObject.name.IndexOf("smoke", StringComparison.OrdinalIgnoreCase) >= 0; }
        /// <summary>
        /// Names starting with rcs are left out of both missile emitter sets.
        /// </summary>
        static bool Rcs(KSPParticleEmitter e) { return e.gameObject.name.StartsWith("rcs", StringComparison.OrdinalIgnoreCase); }

        // A pool member has started again: a new id, fresh counters, and on first sight the emitters
        // that are to be hidden while it is drawn as a volume.
        void Begin(Fx f, float began)
        {
            f.Active = true;
            f.Start = began;
            f.Began = now;
            LetGo(ref f.Id);
            f.Id = NextId();
            f.SmokeAt = f.FlameAt = -100f;
            f.Done = f.Counted = f.Refused = f.Promised = false;
            // Counts every start, including each restart of a recycled object.
            Seen[f.Kind]++;

            // Only fires, leaks and flames look up their part; every other kind keeps Part null.
            f.Part = f.Kind == Fire || f.Kind == Leak || f.Kind == Flame ? f.Go.GetComponentInParent<Part>() : null;

            // The sets to hide are built once per pooled object and kept for all its later lives.
            // Kinds not named here pass no pick to Hidden.Of and use Smoke alone.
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
                        // The flame emitters, whose size says how strong the flame is.
                        var sizes = new List<KSPParticleEmitter>();
                        // GetComponentsInChildren with true includes inactive children, so flame
                        // emitters that are switched off at first sight are still measured.
                        foreach (KSPParticleEmitter e in f.Go.GetComponentsInChildren<KSPParticleEmitter>(true))
                            if (e != null && !Smoky(e)) sizes.Add(e);
                        f.Sizes = sizes.ToArray();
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
                        f.Smoke = Hidden.Of(f.Go, null);
                        break;
                }
            }

            // Re-read on every start; SayFlames divides the current size by it.
            if (f.Kind == Flame) f.Size0 = Biggest(f.Sizes);
        }

        void End(Fx f)
        {
            // Clearing Promised stops SayHit from checking a pending burst. The Fx stays in fx and
            // all so the object can be reused.
            f.Active = false;
            f.Promised = false;
            LetGo(ref f.Id);
            Release(f);
        }

        /// <summary>
        /// Smoke and Flame start as Hidden.None, so neither is null here even on members whose sets
        /// were never built.
        /// </summary>
        static void Release(Fx f) { f.Smoke.Show(); f.Flame.Show(); }

        static float Biggest(KSPParticleEmitter[] emitters)
        {
            // Largest maxSize among the emitters, skipping null ones; 0 for a null or empty array.
            float size = 0f;
            if (emitters != null)
                foreach (KSPParticleEmitter e in emitters)
                    if (e != null && e.maxSize > size) size = e.maxSize;
            return size;
        }

        // What the renderer took of a pool member (1: smoke, 2: flame) decides what of BD Armory's own
        // is hidden, and for how long; and the member is counted as ours or theirs once.
        void Answer(Fx f, bool taken, bool six, bool cutting, bool air = false)
        {
            // When the renderer knows (six), Took gives a bitmask per id: 1 for smoke, 2 for
            // flame. If six is false, the plain taken result counts as smoke; if six is true and
            // Took is negative, nothing counts. Example: six with Took 3 stamps both; not six with
            // taken true gives 1.
            int what = six ? Feed.Took(f.Id) : -1;
            if (what < 0) what = !six & taken ? 1 : 0;
            // air forces the smoke bit, for smoke taken through another feed call this frame.
            if (air) what |= 1;
            if ((what & 1) != 0) f.SmokeAt = now;
            if ((what & 2) != 0) f.FlameAt = now;
            // A stamp lasts Hold, 0.3 s. Example: smoke taken at 10.0 and never again stays hidden
            // until 10.3.
            bool drawnAsSmoke = now - f.SmokeAt < Hold, drawnAsFlame = now - f.FlameAt < Hold;

            f.Smoke.Set(drawnAsSmoke, cutting);
            f.Flame.Set(drawnAsFlame, cutting);
            // Counted as ours the first time either part is hidden. Refused once if nothing is
            // hidden 0.1 s after the start. A member the renderer takes only later can end up with
            // both flags.
            if (drawnAsSmoke || drawnAsFlame)
            {
                anyHidden = true;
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

        // The velocity a part's effect is carried with, in the frame's own terms.
        Vector3d GoingOf(Part p, Vessel v)
        {
            // With a rigidbody this is its velocity plus the frame velocity. Without one it comes
            // to the surface velocity, because the frame velocity is subtracted and then added
            // back.
            Rigidbody rb = p.rb;
            return (rb != null ? (Vector3d)rb.velocity : v.srf_velocity - frameGoing) + frameGoing;
        }

        // Straight up while still, leaning back along the way once it moves.
        static Vector3 Leaning(Vector3 up, Vector3d going)
        {
            // Adds the direction opposite to motion, weighted by speed/15 and capped at 1.5, then
            // normalises; below 0.5 it stays straight up. Example, with a unit up and level
            // motion: at 15 m/s the weight is 1 and the lean 45 degrees; from 22.5 m/s on the
            // weight is 1.5 and the lean about 56 degrees.
            Vector3 against = -(Vector3)going;
            float speed = against.magnitude;
            return (up + (speed > 0.5f ? (against / speed) * Mathf.Min(1.5f, speed / 15f) : Vector3.zero)).normalized;
        }

        // A burning part.
        void SayFire(Fx f, bool cutting)
        {
            Part p = f.Part;
            Transform t = f.Go.transform;
            // Without a part, a vessel or a parent there is nothing to place the fire with, so its
            // emitters are shown. Packed vessels return without releasing, so whatever was hidden
            // stays as it was.
            if (p == null || p.vessel == null || t.parent == null) { Release(f); return; }
            Vessel v = p.vessel;
            if (v.packed) return;

            // An unreadable or non-positive scale becomes 0.8, which gives a puff of 0.48.
            float scale = Bda.FireScale != null ? Bda.FireScale(f.It) : -1f;
            if (scale <= 0f) scale = 0.8f;
            float dying = Bda.FireDying != null ? Bda.FireDying(f.It) : -1f;
            // Once dying, strength falls linearly to zero over 1.2 s. Example: 0.6 s after dying
            // it is 0.5; at zero nothing is said this frame.
            float strength = dying > 0f ? Mathf.Clamp01(1f - (now - dying) / 1.2f) : 1f;
            if (strength <= 0f) return;
            // The fade-in starts at Hold and reaches full after 0.28 s. Example: 0.1 s after the
            // start, 0.1/0.4 + 0.3 = 0.55, times strength.
            float shown = Mathf.Clamp01((now - f.Began) / 0.4f + Hold) * strength;
            Vector3 point = t.position;
            Vector3 up = FlightGlobals.getUpAxis(v.mainBody, point);
            Vector3d going = GoingOf(p, v);

            float puff = Mathf.Clamp(0.6f * scale, 0.25f, 2f);

            // When Feed.Knows is true, shown is passed as the last weight and Answer reads the
            // bitmask; otherwise that weight is zero.
            bool fits = Feed.Knows;
            // When FireAir returns 2, Burn's 0.7 * shown argument drops to zero and Answer stamps
            // smoke as taken.
            int air = Feed.FireAir(f.Id, point, going, puff, 0.35f * shown);

            bool drawn = Feed.Burn(f.Id, point, Leaning(up, going), going, puff, puff * 4.5f,
                0.35f * shown, air == 2 ? 0f : 0.7f * shown,
                0.07f, 0.25f, 14f, 0,
                fits ? shown : 0f, p.transform, Feed.Burning);
            Answer(f, drawn, fits, cutting, air == 2);
        }

        // A leaking part: through the leak tube while it takes it, else as a small burn.
        void SayLeak(Fx f, bool cutting)
        {
            Part p = f.Part;
            Transform t = f.Go.transform;
            if (p == null || p.vessel == null || t.parent == null) { Release(f); return; }
            Vessel v = p.vessel;
            if (v.packed) return;

            // Life defaults to 20 s. A leak that is dying, or older than its life, is left as it
            // stands without releasing.
            float life = Bda.LeakLife != null ? Bda.LeakLife(f.It) : 20f;
            if ((Bda.LeakDying != null ? Bda.LeakDying(f.It) : -1f) > 0f || now - f.Start > life) return;
            // Below 1 kPa static pressure the leak goes back to the add-on's own emitters.
            if (v.staticPressurekPa < 1d) { Release(f); return; }
            Vector3 up = t.up;

            Vector3d going = GoingOf(p, v);
            // With the leak feed on, mist is a factor taken from speed. Zero is answered as not
            // taken, so the stamps run out after Hold. Otherwise the flow is mist times LeakLoss,
            // and when LeakTube takes it, smoke is stamped only for a mist of at least 0.5.
            if (Feed.LeakOn)
            {
                float mist = Feed.LeakMist((float)going.magnitude);
                if (mist <= 0f) { Answer(f, false, false, cutting, false); return; }
                // The x scale, at least 0.05, is used as the rate when there is no reader, and it
                // scales the tube width by its square root. Example: size 2 gives the full
                // LeakWidth, size 0.5 half of it.
                float size = Mathf.Max(Mathf.Abs(t.lossyScale.x), 0.05f);
                float rate = Bda.LeakRate != null ? Bda.LeakRate(f.It) : size;
                float flow = mist * LeakLoss(p, rate);
                if (Feed.LeakTube(f.Id, t.position + up * 0.1f, going,
                    flow, (float)v.atmosphericTemperature,
                    LanriTo.Tune.LeakWidth * Mathf.Sqrt(size / 2f))) { Answer(f, false, false, cutting, mist >= 0.5f); return; }
            }

            // Fallback burn, reached when the leak feed is off or LeakTube refuses. Its diameter
            // is 5% of the x scale, kept between 0.05 and 0.5.
            float diameter = Mathf.Clamp(0.05f * Mathf.Abs(t.lossyScale.x), 0.05f, 0.5f);
            bool drawn = Feed.Burn(f.Id, t.position + up * 0.1f, up, going,
                diameter, 1.5f, 0.7f,
                0.35f, 0.82f, 0f, 4f, 0, 0f, null, Feed.Spray);
            Answer(f, drawn, Feed.Knows, cutting, false);
        }

        // How much fuel a leaking part still has to lose, scaled by the leak's rate.
        static float LeakLoss(Part p, float rate)
        {
            // Each liquid fuel, oxidizer or monopropellant resource with some left adds rate *
            // clamp(amount, 40, 400) / max(maxAmount, 400) * density * 1000; other resources add
            // nothing. Example: rate 1 with 100 of 800 left gives 0.125 * density * 1000, and 10
            // left still counts as 40.
            if (p == null || rate <= 0f) return 0f;
            float litres = 0f;
            PartResourceList resources = p.Resources;
            for (int i = 0; i < resources.Count; i++)
            {
                PartResource r = resources[i];
                if (r == null || r.info == null || r.amount <= 0d) continue;
                switch (r.resourceName)
                {
                    case "LiquidFuel": case "Oxidizer": case "MonoPropellant":
                        litres += rate * Mathf.Clamp((float)r.amount, 40f, 400f) / Mathf.Max((float)r.maxAmount, 400f)
                            * r.info.density * 1000f;
                        break;
                }
            }
            return litres;
        }

        // BD Armory's flames on a part: their size against the size they started at is their strength.
        void SayFlames(Fx f, bool cutting)
        {
            Part p = f.Part;
            if (p == null || p.vessel == null || f.Go.transform.parent == null) { Release(f); return; }
            Vessel v = p.vessel;
            if (v.packed) return;

            float size = Biggest(f.Sizes);
            // Below 0.1 nothing is said, and the emitters keep whatever state they had.
            if (size < 0.1f) return;
            // Example: flames that started at maxSize 4 and now measure 2 give strength 0.5 and
            // puff 0.7. With Size0 at 0, strength is 1.
            float strength = f.Size0 > 0f ? Mathf.Clamp01(size / f.Size0) : 1f;
            Vector3 point = f.Go.transform.position;
            Vector3 up = FlightGlobals.getUpAxis(v.mainBody, point);
            Vector3d going = GoingOf(p, v);
            float puff = Mathf.Clamp(0.35f * size, 0.1f, 1.5f);

            bool fits = Feed.Knows;
            int air = Feed.FireAir(f.Id, point, going, puff, 0.35f * strength);
            bool drawn = Feed.Burn(f.Id, point, Leaning(up, going), going, puff, puff * 4.5f,
                0.35f * strength, air == 2 ? 0f : 0.6f * strength,
                0.07f, 0.25f, 12f, 0,
                fits ? strength : 0f, p.transform, Feed.Burning);
            Answer(f, drawn, fits, cutting, air == 2);
        }

        // A hit is said once: sparks, then a hit volume, else a burst whose laying is checked on the
        // frames after.
        void SayHit(Fx f, bool cutting)
        {
            // Done marks a hit as already said. After that only a promised burst is followed: from
            // the frame after the burst, Laid keeps the smoke hidden and counts it as ours, and
            // two frames on without it the smoke is shown and counted as theirs. Example: a burst
            // at frame 50 is checked at 51 and given up at 52.
            if (f.Done)
            {
                if (!f.Promised || frame <= f.BurstFrame) return;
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
            f.Done = true;

            // Caliber defaults to 20. Sparks are tried apart from the smoke; when thrown, the
            // spark emitters are hidden without the cut flag and the spark count rises.
            float caliber = Bda.HitCaliber != null ? Bda.HitCaliber(f.It) : 20f;
            Transform t = f.Go.transform;
            if (HitSparks.Throw(t.position, t.forward, HitSparks.Carried(t.position), caliber, f.Dark, now))
            {
                f.Flame.Set(true, false);
                anyHidden = true;
                HitSparks.Thrown++;
            }
            // Feed.Hit is tried first and counts the hit once if taken. Without Feed.Knows there
            // is no fallback, and the hit is theirs.
            if (Feed.Hit(t.position, t.forward, caliber, f.Dark))
            {
                f.Smoke.Set(true, cutting);
                anyHidden = true;
                Ours[Hit]++;
                return;
            }
            if (!Feed.Knows)
            {
                Theirs[Hit]++;
                return;
            }

            // Fallback burst: size is 0.02 per caliber within 0.3..2.5, puffs are 2 + caliber/15
            // rounded within 3..10, and it sits half a size ahead. Example: caliber 20 gives 0.4
            // and 3 puffs, caliber 120 gives 2.4 and 10. Dark hits pass 0.12 and 6 where others
            // pass 0.42 and 4.
            float size = Mathf.Clamp(0.02f * caliber, 0.3f, 2.5f);
            int puffs = Mathf.Clamp(2 + Mathf.RoundToInt(caliber / 15f), 3, 10);
            if (Feed.Burst(f.Id, t.position + t.forward * (0.5f * size), Vector3d.zero, size, 0.6f,
                f.Dark ? 0.12f : 0.42f, 0.05f, f.Dark ? 6f : 4f, puffs))
            {
                // Hidden without the cut flag; counting is left to the Laid check on the frames
                // after.
                f.Smoke.Set(true, false);
                anyHidden = true;
                f.Promised = true;
                f.BurstFrame = frame;
                return;
            }
            Theirs[Hit]++;
        }

        // A rocket while its motor burns, drawn from a point behind it.
        void SayRocket(Fx f, bool cutting)
        {
            // Without a burn-time reader rockets are never said. Once the burn is over, the member
            // is left as it stands.
            if (Bda.RocketBurns == null) return;
            float burns = Bda.RocketBurns(f.It);
            if (now - f.Start > burns) return;
            Transform t = f.Go.transform;
            // Caliber defaults to 70. Example: 70 gives length 0.0525, a point 0.315 behind the
            // transform, and thrust 13; caliber 140 gives thrust 52, since thrust grows with
            // caliber squared.
            float caliber = Bda.RocketCaliber != null ? Bda.RocketCaliber(f.It) : 70f;
            float length = Mathf.Clamp(0.75f * caliber / 1000f, 0.04f, 0.2f);

            Vector3 point = t.position - t.forward * (6f * length);
            // In vacuum the rocket goes back to the add-on's own emitters.
            if (FlightGlobals.getStaticPressure(point) <= 0d) { Release(f); return; }
            // With no velocity reader, 300 opposite the transform's forward is used.
            Vector3d going = Bda.RocketGoing != null ? (Vector3d)Bda.RocketGoing(f.It) : (Vector3d)(-t.forward * 300f);

            float thrust = 13f * (caliber / 70f) * (caliber / 70f);
            // If Air takes the rocket, neither Tube nor Burn is called. If Tube takes it, Burn
            // still runs with its 0.8 argument zeroed. Air's last argument is true during the
            // first 0.25 s, and either result stamps smoke in Answer.
            bool air = Feed.Air(f.Id, point, -t.forward, going, thrust, now - f.Start < 0.25f);
            bool sent = !air && Feed.Tube(f.Id, point, -t.forward, going, thrust, length);
            bool drawn = !air && Feed.Burn(f.Id, point, -t.forward, going, length,
                Armory.SolidFlame(length), 1f, sent ? 0f : 0.8f, 0.82f, 0.06f, 10f, 1,
                0f, null, Feed.Engine);

            Answer(f, drawn, Feed.Knows, cutting, air | sent);
        }

        // A dropped flare while it burns.
        void SayFlare(Fx f, bool cutting)
        {
            // Life defaults to 5 s, also when the reader gives zero or less. After that the member
            // is left; with the add-on's flare smoke off, or in vacuum, it is handed back.
            float life = Bda.FlareLife != null ? Bda.FlareLife(f.It) : 5f;
            if (life <= 0f) life = 5f;
            if (now - f.Start > life) return;
            if (Bda.FlareSmoke != null && !Bda.FlareSmoke()) { Release(f); return; }
            Vector3 point = f.Go.transform.position;

            if (FlightGlobals.getStaticPressure(point) <= 0d) { Release(f); return; }
            Vector3 going = Bda.FlareGoing != null ? Bda.FlareGoing(f.It) : Vector3.zero;
            float moving = going.magnitude;
            bool sent = Feed.FlareTube(f.Id, point, going);
            // Points opposite the motion above 1 m/s, else world up; Burn's 0.5 argument is zeroed
            // when FlareTube took the flare.
            bool drawn = Feed.Burn(f.Id, point, moving > 1f ? -going / moving : Vector3.up, going,
                0.12f, 0.6f, 1f, sent ? 0f : 0.5f,
                0.85f, 0f, 10f, 1, 0f, null, Feed.Engine);
            Answer(f, drawn, Feed.Knows, cutting, sent);
        }

        // A smoke screen is only offered within this long of its start.
        const float ScreenJust = 1.5f;
        void SayScreen(Fx f, bool cutting)
        {
            // After ScreenJust nothing more is offered, and a screen never taken counts as theirs
            // once. Emitters stay as last set, because no Set or Show runs here.
            if (now - f.Began > ScreenJust)
            {
                if (!f.Counted && !f.Refused) { f.Refused = true; Theirs[Screen]++; }
                return;
            }
            Vector3 movement = Bda.SmokeGoing != null ? Bda.SmokeGoing(f.It) : Vector3.zero;
            // ScreenAir is tried first, with the frame velocity added and the screen's age; if
            // taken, the screen is hidden and counted as ours.
            if (Feed.ScreenAir(f.Id, f.Go.transform.position, (Vector3d)movement + frameGoing, now - f.Began))
            {
                f.SmokeAt = now;
                f.Smoke.Set(true, cutting);
                anyHidden = true;
                if (!f.Counted) { f.Counted = true; Ours[Screen]++; }
                return;
            }

            if (!Feed.Knows) return;

            // Otherwise Screen is offered and Took read, and a positive odd answer stamps smoke.
            // Begin sets SmokeAt to -100, so a value above zero means the screen was taken during
            // this life, and from then on it stays hidden with no Hold window.
            Feed.Screen(f.Id, f.Go.transform.position, (Vector3d)movement + frameGoing, 16f, 30f, 0.92f, 0.03f, 0.6f);
            int took = Feed.Took(f.Id);
            if (took > 0 && (took & 1) != 0) f.SmokeAt = now;
            if (f.SmokeAt > 0f)
            {
                f.Smoke.Set(true, cutting);
                anyHidden = true;
                if (!f.Counted) { f.Counted = true; Ours[Screen]++; }
            }
        }

        // Chaff is offered once, as a cloud burst; if it was taken, BD Armory's own stays hidden.
        void SayChaff(Fx f, bool cutting)
        {
            // The burst is asked for once per life, and the answer is final. The emitters are
            // hidden again each frame only when it was taken.
            if (!f.Done)
            {
                f.Done = true;
                Vector3 drift = Bda.ChaffGoing != null ? Bda.ChaffGoing(f.It) : Vector3.zero;
                if (ChaffClouds.Burst(f.Go.transform.position, drift, now))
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

        // A bubble screen boils up through the splashes.
        void SayBubbles(Fx f, bool cutting)
        {
            // Boil returns a negative value to refuse, zero for nothing yet, and a positive value
            // when taken. A screen refused once is not taken later in the same life.
            int took = Splashes.Boil(f.Go.transform.position, now - f.Began, now);
            if (took < 0) { if (!f.Counted && !f.Refused) { f.Refused = true; Theirs[Bubbles]++; } return; }
            if (took == 0 || f.Refused) return;
            if (!f.Counted) { f.Counted = true; Ours[Bubbles]++; }
            f.Smoke.Set(true, cutting);
            anyHidden = true;
        }

        // A sonar decoy leaves a trail in the water.
        void SayDecoy(Fx f)
        {
            // Objects scaled to almost nothing (squared scale under 1e-6) are skipped. A trail
            // counts as ours once, and the decoy's own emitters are never hidden.
            if (f.Go.transform.localScale.sqrMagnitude < 1e-06f) return;

            if (Splashes.Trail(f.Go.transform.position, now) && !f.Counted) { f.Counted = true; Ours[Decoy]++; }
        }

        // Missiles and torpedoes, read from their modules rather than from a pool.
        void SayMissiles()
        {
            // Needs the state and throttle readers. Torpedoes are still handled when the missiles
            // switch is off, but only as wakes.
            if (Bda.MissileState == null || Bda.MissileThrottle == null) return;
            bool mine = Armory.Missiles == null || Armory.Missiles;
            bool cutting = cutWas;

            for (int i = 0; i < launchers.Count; i++)
            {
                Launcher m = launchers[i];
                PartModule it = m.Module;
                // A destroyed module has its emitters shown and its burn ended; Look removes the
                // entry later.
                if (it == null) { Release(m); m.Burning = false; continue; }
                Part part = it.part;
                Vessel v = part != null ? part.vessel : null;

                bool torp = Bda.MissileClass != null && Bda.Torpedo >= 0 && Bda.MissileClass(it) == Bda.Torpedo;
                if (!mine && !torp) { Release(m); continue; }
                if (v == null || v.packed) continue;

                int state = Bda.MissileState(it);
                float throttle = Bda.MissileThrottle(it);
                // Current thrust when it can be read; otherwise boost thrust while boosting and
                // cruise thrust in any other state.
                float thrust = Bda.MissileNow != null ? Bda.MissileNow(it)
                    : state == Boosting ? Bda.MissileBoost != null ? Bda.MissileBoost(it) : 0f
                    : Bda.MissileCruise != null ? Bda.MissileCruise(it) : 0f;
                // Going only while boosting or cruising, with throttle over 0.01 and thrust above
                // zero.
                bool going = (state == Boosting || state == Cruising) && throttle > 0.01f && thrust > 0f;

                if (torp)
                {
                    // A running torpedo under water leaves a wake.
                    if (going && v.altitude < 0d && Armory.Wanted(Armory.Splashes)) Splashes.Wake(part.transform.position, now);
                    continue;
                }

                if (!going)
                {
                    // After a burn stops, hidden emitters stay hidden until 5 s past the last
                    // burning frame.
                    if (m.Burning && now - m.BurnedAt > 5f) { Release(m); m.Burning = false; }
                    continue;
                }

                if (!m.Built) Build(m, part);
                // A new burn counts once in Seen and clears both flags.
                if (!m.Burning)
                {
                    m.Burning = true;
                    m.Lit = now;
                    Seen[Missile]++;
                    m.Counted = m.Refused = false;
                }
                m.BurnedAt = now;

                // A cruising jet is hidden whole.
                if (state == Cruising && m.Jet && LanriTo.Tune.JetCruise > 0f)
                {
                    // Nothing is sent to the renderer for it: both sets are hidden and it counts
                    // as ours.
                    m.Smoke.Set(true, cutting); m.Flame.Set(true, cutting);
                    anyHidden = true;
                    if (!m.Counted) { m.Counted = true; Ours[Missile]++; }
                    continue;
                }

                Transform t = part.transform;
                // While boosting, booster transforms come first with exhaust nozzles as the
                // fallback; otherwise the order is reversed.
                Vector3 nozzle = Nozzle(state == Boosting ? m.Boosters : m.Nozzles,
                    state == Boosting ? m.Nozzles : m.Boosters, t);
                // Example: thrust 100 gives length 0.245, and throttle 0.25 scales the flame by
                // 0.3 + 0.7 * 0.5 = 0.65.
                float length = Mathf.Clamp(0.0245f * Mathf.Sqrt(thrust), 0.08f, 0.5f);
                float flame = Armory.SolidFlame(length) * (0.3f + 0.7f * Mathf.Sqrt(throttle));

                bool fits = Feed.Knows;
                // Air comes first, then Tube if Air did not take it. Burn always runs, with its 1
                // argument zeroed when either took.
                bool air = Feed.Air(m.Id, nozzle, -t.forward, v.srf_velocity, thrust * Mathf.Clamp01(throttle),
                    now - m.Lit < 0.25f);
                bool sent = !air && Feed.Tube(m.Id, nozzle, -t.forward, v.srf_velocity, thrust * Mathf.Clamp01(throttle), length);
                bool drawn = Feed.Burn(m.Id, nozzle, -t.forward, v.srf_velocity, length, flame,
                    throttle, (air || sent) ? 0f : 1f, 0.82f, 0.06f, 16f, 1, fits ? throttle : 0f, t, Feed.Engine);

                // The same reading as in Answer, applied to the launcher's own fields.
                int took = fits ? Feed.Took(m.Id) : -1;
                if (took < 0) took = !fits & drawn ? 1 : 0;
                if (air || sent) took |= 1;
                if ((took & 1) != 0) m.SmokeAt = now;
                if ((took & 2) != 0) m.FlameAt = now;
                bool drawnAsSmoke = now - m.SmokeAt < Hold, drawnAsFlame = now - m.FlameAt < Hold;
                m.Smoke.Set(drawnAsSmoke, cutting);
                m.Flame.Set(drawnAsFlame, cutting);
                if (drawnAsSmoke || drawnAsFlame)
                {
                    anyHidden = true;
                    if (!m.Counted) { m.Counted = true; Ours[Missile]++; }
                }
                else if (!m.Refused && now - m.Lit > 0.1f)
                {
                    m.Refused = true;
                    Theirs[Missile]++;
                }
            }
        }

        // The middle of the active transforms in the first list, else in the second, else the part's origin.
        static Vector3 Nozzle(List<Transform> first, List<Transform> then, Transform part)
        {
            Vector3 sum = Vector3.zero;
            int n = 0;
            // The second list is tried only when the first has no active transform. Example:
            // active boosters at x = 1 and x = 3 give x = 2.
            for (int pass = 0; pass < 2 && n == 0; pass++)
            {
                List<Transform> ts = pass == 0 ? first : then;
                for (int i = 0; i < ts.Count; i++) if (ts[i] != null && ts[i].gameObject.activeInHierarchy) { sum += ts[i].position; n++; }
            }
            return n > 0 ? sum / n : part.position;
        }

        static void Build(Launcher m, Part p)
        {
            // Runs once per launcher, on its first burn. Both sets are the part's own emitters,
            // not those of nested parts or pooled effects. Jet is set when the trimmed homing type
            // equals Cruise, ignoring case.
            m.Built = true;
            m.Smoke = Hidden.Of(Own(p, MissileSmokeOf));
            m.Flame = Hidden.Of(Own(p, MissileFlameOf));
            m.Nozzles.Clear();
            m.Boosters.Clear();
            foreach (Transform x in p.FindModelTransforms("exhaustTransform")) if (x != null) m.Nozzles.Add(x);
            string boosters = Bda.MissileBoostNozzles != null ? Bda.MissileBoostNozzles(m.Module) : null;
            if (!string.IsNullOrEmpty(boosters))
                foreach (Transform x in p.FindModelTransforms(boosters)) if (x != null) m.Boosters.Add(x);
            string homing = Bda.MissileHoming != null ? Bda.MissileHoming(m.Module) : null;
            m.Jet = homing != null && string.Equals(homing.Trim(), "Cruise", StringComparison.OrdinalIgnoreCase);
        }

        static void Release(Launcher m) { m.Smoke.Show(); m.Flame.Show(); }

        // Guns: a change in the fired count is a shot, and the muzzle smoke is drawn while it keeps firing.
        void SayGuns()
        {
            // Needs a fired-count reader. When the switch is off, or a module is gone, the smoke
            // is shown.
            if (Bda.GunFired == null) return;
            bool mine = Armory.Guns == null || Armory.Guns;
            bool cutting = cutWas;
            for (int i = 0; i < guns.Count; i++)
            {
                Firearm g = guns[i];
                PartModule it = g.Module;
                if (it == null) { g.Smoke.Show(); continue; }
                Part p = it.part;
                Vessel v = p != null ? p.vessel : null;
                if (!mine) { g.Smoke.Show(); continue; }
                if (v == null || v.packed) continue;

                float fired = Bda.GunFired(it);
                // The first reading only sets the baseline, so rounds fired before the gun was
                // found do not count as a shot.
                if (!g.Known) { g.Known = true; g.Fired = fired; continue; }

                bool newRound = false;
                // A changed count is a shot. The first shot after the gun went quiet starts a new
                // burst, counted once in Seen.
                if (fired != g.Fired) { g.Fired = fired; if (!g.Firing) { Seen[Gun]++; g.Counted = g.Refused = false; g.BurstAt = now; } g.ShotAt = now; newRound = true; }
                // Firing holds for Hold after the last shot; a quiet gun's smoke is shown 5 s
                // after its last shot.
                g.Firing = now - g.ShotAt < Hold;

                if (!g.Firing) { if (g.Smoke.On && now - g.ShotAt > 5f) g.Smoke.Show(); continue; }

                if (!g.Built) Build(g, p);
                // A gun with neither muzzle emitters nor barrels is never drawn.
                if (g.Muzzles.Count == 0 && g.Barrels.Count == 0) continue;

                float caliber = Bda.GunCaliber != null ? Bda.GunCaliber(it) : 30f;
                bool burst = true, turning = true;
                if (Feed.GunsOn)
                {
                    float rpm = Bda.GunRpm != null ? Bda.GunRpm(it) : 0f;
                    if (rpm <= 0f) rpm = 600f;
                    // fresh is how much to emit this frame. At 120 rpm or less it is 1 for each
                    // new round. Faster guns emit rpm/60 per second while the last shot is within
                    // max(90/rpm, 0.05) s. Example: 600 rpm gives a 0.15 s window and, at 60
                    // frames a second, about 0.167 per frame, split evenly over the ends.
                    float fresh = rpm <= 120f ? (newRound ? 1f : 0f)
                        : now - g.ShotAt < Mathf.Max(90f / rpm, 0.05f) ? rpm / 60f * Time.deltaTime
                        : 0f;
                    turning = fresh > 0f;
                    if (turning)
                    {
                        float mass = Bda.GunShellMass != null ? Bda.GunShellMass(it) : 0f;
                        float speed = Bda.GunShellSpeed != null ? Bda.GunShellSpeed(it) : 0f;
                        float effort = Feed.Charge(mass, speed, caliber);
                        // Barrels are used when the module gives any, else the muzzles. At most
                        // eight ends are fed, and end j uses id g.Id + j, inside the gap of eight.
                        List<Transform> ends = g.Barrels.Count > 0 ? g.Barrels : g.Muzzles;
                        int count = Mathf.Min(ends.Count, 8);
                        int ready = 0;
                        for (int j = 0; j < count; j++)
                        {
                            Transform e = ends[j];
                            if (e != null && Feed.Gun(g.Id + j, e.position, e.forward, v.srf_velocity, rpm, fresh / count, effort)) ready++;
                        }
                        burst = ready > 0;
                    }
                }
                // Muzzle smoke is the fallback when the gun feed is off or every barrel refused.
                // burst stays true only when there is a muzzle and each non-null muzzle took the
                // smoke.
                if (!Feed.GunsOn || (turning && !burst))
                {
                    // Plain muzzle smoke at each muzzle.
                    float width = Mathf.Clamp(0.012f * caliber, 0.15f, 1.5f);
                    burst = g.Muzzles.Count > 0;
                    turning = true;
                    for (int j = 0; j < g.Muzzles.Count && j < 8; j++)
                    {
                        Transform m = g.Muzzles[j];
                        if (m != null && !Feed.Smoking(g.Id + j, m.position, v.srf_velocity, width, 0.6f, 0.7f, 0.04f, 5f))
                            burst = false;
                    }
                }
                // TakenAt keeps the smoke hidden for Hold after the last frame taken. Between
                // shots of a fast gun, when turning is false, the hold runs on from that last
                // take.
                if (turning && burst) g.TakenAt = now;
                bool drawn = now - g.TakenAt < Hold;
                g.Smoke.Set(drawn, cutting);
                if (drawn) { anyHidden = true; if (!g.Counted) { g.Counted = true; Ours[Gun]++; } }
                else if (!g.Refused && now - g.BurstAt > 0.1f) { g.Refused = true; Theirs[Gun]++; }
            }
        }

        // A gun's own smoke emitters are its muzzles; its barrels come from the module.
        static void Build(Firearm g, Part p)
        {
            g.Built = true;
            var own = Own(p, GunSmokeOf);
            // Muzzles are added without clearing first; Build runs once per gun.
            foreach (KSPParticleEmitter e in own) g.Muzzles.Add(e.transform);
            g.Smoke = Hidden.Of(own);
            Transform[] barrels = Bda.GunBarrels != null && g.Module != null ? Bda.GunBarrels(g.Module) : null;
            if (barrels != null) foreach (Transform b in barrels) if (b != null) g.Barrels.Add(b);
        }

        // A part's own emitters that pass the test.
        static List<KSPParticleEmitter> Own(Part p, Func<KSPParticleEmitter, bool> pick)
        {
            var own = new List<KSPParticleEmitter>();
            // Inactive children are included, so emitters switched off at the time are still
            // found.
            foreach (KSPParticleEmitter e in p.GetComponentsInChildren<KSPParticleEmitter>(true))
                if (e != null && pick(e) && OwnOf(e, p)) own.Add(e);
            return own;
        }

        // Whether an emitter belongs to this part, rather than to a part nested under it or to a pooled effect.
        static bool OwnOf(KSPParticleEmitter e, Part p)
        {
            // Walks up from the emitter. Reaching this part's transform makes the emitter its own;
            // meeting another Part, or a fire, leak, flame or hit effect, on the way means it
            // belongs there; reaching the root means not.
            Transform mine = p.transform;
            for (Transform t = e.transform; t != null; t = t.parent)
            {
                if (t == mine) return true;
                if (t.GetComponent<Part>() != null) return false;
                if (Pooled(t, Bda.FireFX) || Pooled(t, Bda.LeakFX) || Pooled(t, Bda.Flames) || Pooled(t, Bda.HitFX)) return false;
            }
            return false;
        }

        static bool Pooled(Transform t, Type type) { return type != null && t.GetComponent(type) != null; }

        // Nuclear warheads: offered once they go off, their light and their explosion emitters held back
        // while ours is drawn.
        void SayNukes()
        {
            // Needs all five readers. Pools() copies the pool dictionaries again only when their
            // counts change.
            if (Bda.Nuke == null || Bda.NukePools == null || Bda.NukeDetonated == null || Bda.NukeYield == null || Bda.NukeAt == null) return;

            Pools();

            bool mine = Armory.Wanted(Armory.Nukes);
            bool cutting = cutWas;

            for (int i = 0; i < nukePools.Count; i++)
            {
                var members = Bda.PoolList(nukePools[i]);
                if (members == null) continue;
                for (int j = 0; j < members.Count; j++)
                {
                    GameObject it = members[j];
                    if (it == null || !it.activeInHierarchy) continue;
                    int key = it.GetInstanceID();
                    Bomb b;
                    // Same filing as Pool: one Bomb per warhead object, reused across its pool
                    // lives.
                    if (!bombOf.TryGetValue(key, out b))
                    {
                        b = new Bomb { Go = it, It = it.GetComponent(Bda.Nuke), Key = key };
                        bombOf[key] = b;
                        bombs.Add(b);
                    }
                    b.SeenAt = frame;
                    if (b.It == null) continue;

                    // Start defaults to 0 when it cannot be read, so such warheads begin once.
                    float started = Bda.NukeStart != null ? Bda.NukeStart(b.It) : 0f;
                    if (!b.Active || started != b.Start)
                    {
                        if (b.Active) EndBomb(b);
                        BeginBomb(b, started);
                    }
                    // Went runs once per life. A taken warhead has its light hidden, which happens
                    // only once, and for 1.5 s after detonation holds the explosion emitters that
                    // appear.
                    if (!b.Fired && Bda.NukeDetonated(b.It)) Went(b, mine);
                    if (b.Taken) { HideLight(b); if (now - b.FiredAt < 1.5f) HideFx(b, cutting); }
                }
            }

            // Warheads no longer in their pool: gone off if their delay had run out.
            for (int i = 0; i < bombs.Count; i++)
            {
                Bomb b = bombs[i];
                if (b.Active && b.SeenAt != frame)
                {
                    // A warhead that left its pool before it was seen detonating counts as gone
                    // off if its delay from the start had run out.
                    if (!b.Fired && b.It != null && Bda.NukeDelay != null && now - b.Start >= Bda.NukeDelay(b.It)) Went(b, mine);
                    EndBomb(b);
                }
                // Inactive warheads that were taken keep holding newly appeared emitters until 1.5
                // s after detonation.
                if (!b.Active && b.Taken && now - b.FiredAt < 1.5f) HideFx(b, cutting);
            }

            // Releases held emitters that have ended or restarted.
            FxGone();
        }

        void Went(Bomb b, bool want)
        {
            b.Fired = true;
            b.FiredAt = now;
            Seen[Nuke]++;

            // Late means noticed more than 0.5 s after the delay ran out; late warheads are not
            // offered. Example: started at 10.0 with a 3 s delay and noticed at 13.6 is late.
            bool late = Bda.NukeDelay != null && now - b.Start > Bda.NukeDelay(b.It) + 0.5f;
            if (want && !late) SayNuke(b);

            // Counted once per detonation: Ours when SayNuke's feed took it, else Theirs, which
            // also covers warheads not wanted or late.
            if (b.Taken) Ours[Nuke]++; else Theirs[Nuke]++;
        }

        void BeginBomb(Bomb b, float began)
        {
            // Not fired and not taken. FiredAt at -100 keeps the 1.5 s windows closed until
            // detonation.
            b.Active = true;
            b.Start = began;
            b.Fired = b.Taken = false;
            b.FiredAt = -100f;

            // The names of the explosion effects this warhead plays.
            var names = new List<string>();
            // Reads each NukePaths reader and keeps the non-blank names; HideFx matches pool keys
            // against them.
            foreach (Func<object, string> ask in Bda.NukePaths)
            {
                string name = ask != null ? ask(b.It) : null;
                if (!string.IsNullOrWhiteSpace(name)) names.Add(name);
            }
            b.Paths = names.ToArray();
        }

        void EndBomb(Bomb b)
        {
            b.Active = false;
            // Puts the light back. The Bomb stays in bombs until Look finds its object destroyed.
            ShowLight(b);
        }

        static void SayNuke(Bomb b)
        {
            float kilotons = Bda.NukeYield(b.It);
            Vector3 point = Bda.NukeAt(b.It);
            Vector3d going = Bda.NukeGoing != null ? (Vector3d)Bda.NukeGoing(b.It) : Vector3d.zero;
            // Taken only with a positive yield and the feed accepting it.
            b.Taken = kilotons > 0f && Feed.Nuke(point, kilotons, going);
        }

        // The warhead's light is switched off and later put back as it was.
        void HideLight(Bomb b)
        {
            // Once per life: remembers whether the light was enabled, then switches it off.
            if (b.LightHidden || Bda.NukeLight == null) return;
            Light l = Bda.NukeLight(b.It);
            if (l == null) return;
            b.Light = l;
            b.LightWas = l.enabled;
            l.enabled = false;
            b.LightHidden = true;
            anyHidden = true;
        }

        static void ShowLight(Bomb b)
        {
            if (!b.LightHidden) return;
            b.LightHidden = false;
            // Restores the enabled state recorded by HideLight, if the light still exists.
            if (b.Light != null) b.Light.enabled = b.LightWas;
            b.Light = null;
        }

        // The pooled explosion emitters named for this warhead that started with its detonation are
        // held back until they end.
        void HideFx(Bomb b, bool cutting)
        {
            // Only pools whose key starts with one of this warhead's effect names are searched.
            if (b.Paths == null || b.Paths.Length == 0) return;
            for (int p = 0; p < emitterPools.Count; p++)
            {
                if (!Of(emitterKeys[p], b.Paths)) continue;
                var members = Bda.PoolList(emitterPools[p]);
                if (members == null) continue;
                for (int j = 0; j < members.Count; j++)
                {
                    GameObject it = members[j];
                    if (it == null || !it.activeInHierarchy) continue;
                    int key = it.GetInstanceID();
                    if (heldKeys.Contains(key)) continue;
                    Component e = Bda.Emitter != null ? it.GetComponent(Bda.Emitter) : null;
                    // Without an emitter start reader, FiredAt is used and the emitter always
                    // passes the window below.
                    float began = e != null && Bda.EmitterStart != null ? Bda.EmitterStart(e) : b.FiredAt;

                    // Only emitters that started between 0.5 s before and 1.5 s after detonation
                    // are held. Example: fired at 20.0, one started at 21.2 is held and one from
                    // 19.3 is not.
                    if (began < b.FiredAt - 0.5f || began > b.FiredAt + 1.5f) continue;

                    // Each such object is hidden once, and heldKeys keeps a later frame from
                    // holding it again.
                    var held = new HeldFx { Go = it, It = e, Key = key, Start = began, Own = Hidden.Of(it, null) };
                    held.Own.Set(true, cutting);
                    heldFx.Add(held);
                    heldKeys.Add(key);
                    anyHidden = true;
                }
            }
        }

        // Whether a pool's key starts with one of the warhead's effect names.
        static bool Of(string key, string[] paths)
        {
            for (int i = 0; i < paths.Length; i++) if (key.StartsWith(paths[i], StringComparison.Ordinal)) return true;
            return false;
        }

        void FxGone()
        {
            // Walks backwards so that RemoveAt keeps the remaining indices valid.
            for (int i = heldFx.Count - 1; i >= 0; i--)
            {
                HeldFx h = heldFx[i];
                // Released when destroyed or inactive, or when its emitter's start time has
                // changed, that is, when it has restarted.
                if (h.Go == null || !h.Go.activeInHierarchy || (h.It != null && Bda.EmitterStart != null && Bda.EmitterStart(h.It) != h.Start))
                {
                    h.Own.Show();
                    heldKeys.Remove(h.Key);
                    heldFx.RemoveAt(i);
                }
            }
        }

        void Pools()
        {
            // Copies the values only when the count changes; Look resets the counts each second,
            // so a change that keeps the size is picked up within a second.
            var np = Bda.NukePools() as IDictionary;
            if (np != null && np.Count != nukePoolsCount)
            {
                nukePoolsCount = np.Count;
                nukePools.Clear();
                foreach (var pool in np.Values) if (pool != null) nukePools.Add(pool);
            }

            if (Bda.EmitterPools != null)
            {
                var ep = Bda.EmitterPools() as IDictionary;
                if (ep != null && ep.Count != emitterPoolsCount)
                {
                    emitterPoolsCount = ep.Count;
                    emitterPools.Clear(); emitterKeys.Clear();
                    foreach (DictionaryEntry e in ep)
                    {
                        if (e.Value == null) continue;
                        emitterPools.Add(e.Value);
                        // Keys that are not strings are kept as empty strings, so the two lists
                        // stay the same length.
                        emitterKeys.Add(e.Key as string ?? "");
                    }
                }
            }
        }

        // Once a second: the rocket pools, new missile and gun modules on loaded vessels, and whatever
        // has gone since.
        void Look()
        {
            rocketPools.Clear();
            if (Bda.RocketPools != null)
            {
                var p = Bda.RocketPools() as IDictionary;
                if (p != null) foreach (object v in p.Values) if (v != null) rocketPools.Add(v);
            }
            // Forces Pools() to copy both dictionaries again on the next nuke pass.
            nukePoolsCount = emitterPoolsCount = -1;

            foreach (Vessel v in FlightGlobals.VesselsLoaded)
            {
                if (v == null || !v.loaded) continue;
                foreach (Part p in v.parts)
                {
                    if (p == null || p.Modules == null) continue;
                    for (int i = 0; i < p.Modules.Count; i++)
                    {
                        PartModule m = p.Modules[i];
                        if (m == null || known.Contains(m)) continue;
                        // A module of the missile type becomes a Launcher, otherwise one of the
                        // weapon type becomes a Firearm; each gets its own id.
                        if (Bda.Missile != null && Bda.Missile.IsInstanceOfType(m)) { known.Add(m); launchers.Add(new Launcher { Module = m, Id = NextId() }); }
                        else if (Bda.Weapon != null && Bda.Weapon.IsInstanceOfType(m)) { known.Add(m); guns.Add(new Firearm { Module = m, Id = NextId() }); }
                    }
                }
            }

            // Entries whose module, part or vessel is gone or no longer loaded are shown, freed
            // and forgotten.
            for (int i = launchers.Count - 1; i >= 0; i--)
            {
                Launcher m = launchers[i];
                if (m.Module == null || m.Module.part == null || m.Module.part.vessel == null || !m.Module.part.vessel.loaded)
                {
                    Release(m);
                    LetGo(ref m.Id);
                    if (m.Module != null) known.Remove(m.Module);
                    launchers.RemoveAt(i);
                }
            }
            for (int i = guns.Count - 1; i >= 0; i--)
            {
                Firearm g = guns[i];
                if (g.Module == null || g.Module.part == null || g.Module.part.vessel == null || !g.Module.part.vessel.loaded)
                {
                    g.Smoke.Show();
                    LetGo(ref g.Id);
                    if (g.Module != null) known.Remove(g.Module);
                    guns.RemoveAt(i);
                }
            }
            // Drops modules that were destroyed and now compare equal to null.
            known.RemoveWhere(m => m == null);

            // Pool members and warheads whose objects were destroyed are released and removed from
            // both collections.
            for (int i = all.Count - 1; i >= 0; i--)
                if (all[i].Go == null) { Release(all[i]); LetGo(ref all[i].Id); fx.Remove(all[i].Key); all.RemoveAt(i); }
            for (int i = bombs.Count - 1; i >= 0; i--)
                if (bombs[i].Go == null) { ShowLight(bombs[i]); bombOf.Remove(bombs[i].Key); bombs.RemoveAt(i); }
        }

        // Everything hidden is shown again.
        internal void ShowAll()
        {
            // Promised is cleared so pending bursts are never counted later. Warheads lose Taken,
            // so HideFx stops holding their effects. anyHidden is reset only here.
            for (int i = 0; i < all.Count; i++) { all[i].Promised = false; Release(all[i]); }
            foreach (Launcher m in launchers) Release(m);
            foreach (Firearm g in guns) g.Smoke.Show();
            foreach (HeldFx h in heldFx) h.Own.Show();
            heldFx.Clear(); heldKeys.Clear();
            foreach (Bomb b in bombs) { ShowLight(b); b.Taken = false; }
            anyHidden = false;
        }

        // Whatever is hidden is hidden again the new way when the cut setting changes.
        void Recut(bool cutting)
        {
            // Only what is hidden now is hidden again, with the new cut flag.
            foreach (Fx f in all)
            {
                if (f.Smoke.On) f.Smoke.Set(true, cutting);
                if (f.Flame.On) f.Flame.Set(true, cutting);
            }
            foreach (Launcher m in launchers)
            {
                if (m.Smoke.On) m.Smoke.Set(true, cutting);
                if (m.Flame.On) m.Flame.Set(true, cutting);
            }
            foreach (Firearm g in guns) if (g.Smoke.On) g.Smoke.Set(true, cutting);
            foreach (HeldFx h in heldFx) if (h.Own.On) h.Own.Set(true, cutting);
        }

        // The status line, once a second.
        void Tell()
        {
            // Reasons come first, in this order: a failed lookup, the add-on switched off (an
            // empty line), its own effects chosen, the feed not ready.
            if (Why.Length > 0) { Report = Why; return; }
            if (!Armory.On) { Report = ""; return; }
            if (!Armory.Ours) { Report = "BD Armory's own effects are drawn (switched to them)."; return; }
            if (!Feed.Ready()) { Report = "Volumetric Explosions cannot draw volumes here: BD Armory's own effects are left."; return; }

            // Counts what is live: active pool members, burning missiles, firing guns and fired
            // warheads, each counted as drawn when any of it is hidden. Example: 3 fires hidden
            // and 1 not gives 3 drawn and 1 left.
            int drawn = 0, left = 0;
            foreach (Fx f in all)
            {
                if (!f.Active) continue;
                if (f.Smoke.On || f.Flame.On) drawn++; else left++;
            }
            foreach (Launcher m in launchers)
            {
                if (!m.Burning) continue;
                if (m.Smoke.On || m.Flame.On) drawn++; else left++;
            }
            foreach (Firearm g in guns)
            {
                if (!g.Firing) continue;
                if (g.Smoke.On) drawn++; else left++;
            }
            foreach (Bomb b in bombs)
            {
                if (b.Active && b.Fired) { if (b.Taken) drawn++; else left++; }
            }
            Report = (drawn + left == 0 ? "None of BD Armory's effects just now."
                : drawn + " of BD Armory's effects drawn as volumes, " + left + " as its own.")
                + (Feed.Knows ? "" : " (Volumetric Explosions is older than this mod: hits and smoke screens are BD Armory's own, and so are flames.)")
                + (Bda.Missing.Length > 0 ? " " + Bda.Missing : "");
        }

        /// <summary>
        /// One pooled effect object, reused across its pool lives. Done, Promised and BurstFrame
        /// serve hits, and Sizes and Size0 serve flames.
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
            /// <summary>
            /// NaN equals no reading, so the first start time read always differs from it.
            /// </summary>
            public float Start = float.NaN;
            public Hidden Smoke = Hidden.None;
            public Hidden Flame = Hidden.None;
            /// <summary>
            /// At -100, both stamps are far outside any Hold window until something is taken.
            /// </summary>
            public float SmokeAt = -100f;
            public float FlameAt = -100f;
        }

        /// <summary>
        /// One per missile module. Lit is when the current burn began and BurnedAt the last frame
        /// it was burning.
        /// </summary>
        internal sealed class Launcher
        {
            public PartModule Module;
            public int Id;
            public bool Built;
            public bool Burning;
            public bool Counted;
            public bool Refused;
            public bool Jet;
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
        /// One per weapon module. Fired is the last count read and Known says the baseline is set.
        /// ShotAt is the last shot, BurstAt the first shot of the burst, and TakenAt the last frame
        /// its smoke was taken.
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
            public readonly List<Transform> Barrels = new List<Transform>();
            public float ShotAt = -100f;
            public float TakenAt = -100f;
        }

        /// <summary>
        /// One per warhead object. LightWas is the light's enabled state before HideLight switched
        /// it off.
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
        /// An explosion emitter held back for a taken warhead. Start is its start time when held,
        /// which FxGone compares against.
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
