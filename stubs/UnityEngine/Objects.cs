// Stands in for the Unity engine: objects, game objects, components, transforms and behaviours, kept in memory.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags
    {
        None = 0,
        HideInHierarchy = 1,
        HideInInspector = 2,
        DontSaveInEditor = 4,
        NotEditable = 8,
        DontSaveInBuild = 16,
        DontUnloadUnusedAsset = 32,
        DontSave = 52,
        HideAndDontSave = 61
    }

    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }

    /// <summary>Base of every engine object: a name, an id, and whether it was destroyed (then it compares equal to null).</summary>
    public class Object
    {
        static int nextId = 1;
        /// <summary>Every object not yet destroyed, in the order made.</summary>
        internal static readonly List<Object> Live = new List<Object>();

        int id;
        internal bool destroyed;
        string objectName = "";

        public Object()
        {
            id = nextId++;
            Live.Add(this);
        }

        public string name { get { return NameOf(); } set { NameIs(value); } }
        internal virtual string NameOf() { return objectName; }
        internal virtual void NameIs(string value) { objectName = value; }
        public HideFlags hideFlags { get; set; }

        public int GetInstanceID() { return id; }
        public override int GetHashCode() { return id; }
        public override bool Equals(object other) { return other is Object o ? this == o : other == null && destroyed; }
        public override string ToString() { return name + " (" + GetType().FullName + ")"; }

        static bool Alive(Object o) { return (object)o != null && !o.destroyed; }

        public static bool operator ==(Object a, Object b)
        {
            if ((object)a == null || (object)b == null) return !Alive(a) && !Alive(b);
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) { return !(a == b); }
        public static implicit operator bool(Object o) { return Alive(o); }

        /// <summary>Queues the object's end to the end of the frame.</summary>
        public static void Destroy(Object obj) { Destroy(obj, 0f); }
        public static void Destroy(Object obj, float t)
        {
            if (!Alive(obj)) return;
            Frames.QueueDestroy(obj, Time.time + t);
        }
        public static void DestroyImmediate(Object obj) { if (Alive(obj)) obj.DestroyNow(); }
        /// <summary>
        /// The allowDestroyingAssets argument is ignored in this stub, so assets are destroyed like
        /// any other object. Unity refuses to destroy an asset when the flag is false.
        /// </summary>
        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets) { DestroyImmediate(obj); }

        internal virtual void DestroyNow() { destroyed = true; }

        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            if (go != null) go.transform.root.gameObject.keptOnLoad = true;
        }

        /// <summary>Objects of a type that are alive and, for scene objects, active.</summary>
        internal static IEnumerable<Object> Found(Type type, bool includeInactive)
        {
            foreach (Object o in Live.ToArray())
            {
                if (o.destroyed || !type.IsInstanceOfType(o)) continue;
                if (!includeInactive)
                {
                    if (o is GameObject g && !g.activeInHierarchy) continue;
                    if (o is Component c && !c.gameObject.activeInHierarchy) continue;
                }
                yield return o;
            }
        }

        public static T FindObjectOfType<T>() where T : Object { return (T)FindObjectOfType(typeof(T)); }
        public static Object FindObjectOfType(Type type) { foreach (Object o in Found(type, false)) return o; return null; }
        public static T[] FindObjectsOfType<T>() where T : Object { return new List<T>(Cast<T>(Found(typeof(T), false))).ToArray(); }
        public static Object[] FindObjectsOfType(Type type) { return new List<Object>(Found(type, false)).ToArray(); }

        internal static IEnumerable<T> Cast<T>(IEnumerable<Object> all) { foreach (Object o in all) yield return (T)(object)o; }

        static readonly MethodInfo memberwiseClone = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);

        /// <summary>A memberwise copy of this object under a new id, not yet destroyed.</summary>
        internal virtual Object Copy()
        {
            Object copy = (Object)memberwiseClone.Invoke(this, null);
            copy.id = nextId++;
            copy.destroyed = false;
            Live.Add(copy);
            return copy;
        }

        public static T Instantiate<T>(T original) where T : Object { return (T)Instantiate((Object)original); }
        public static T Instantiate<T>(T original, Transform parent) where T : Object { return Instantiate(original, parent, false); }
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
        {
            T copy = Instantiate(original);
            Transform t = (copy as GameObject)?.transform ?? (copy as Component)?.transform;
            if (t != null) t.SetParent(parent, worldPositionStays);
            return copy;
        }
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            return Instantiate(original, position, rotation, null);
        }
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object
        {
            T copy = Instantiate(original);
            Transform t = (copy as GameObject)?.transform ?? (copy as Component)?.transform;
            if (t != null)
            {
                if (parent != null) t.SetParent(parent, true);
                t.SetPositionAndRotation(position, rotation);
            }
            return copy;
        }

        /// <summary>Copies a game object (with its children and components) or any other object, named "(Clone)".</summary>
        public static Object Instantiate(Object original)
        {
            if (original is Component c)
            {
                GameObject go = GameObject.Clone(c.gameObject, null);
                int index = c.gameObject.components.IndexOf(c);
                return go.components[index];
            }
            if (original is GameObject g) return GameObject.Clone(g, null);
            // A null original reaches this call and throws NullReferenceException in this stub.
            // Unity throws ArgumentException for a null original.
            Object copy = original.Copy();
            copy.name = original.name + "(Clone)";
            return copy;
        }
    }

    public class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal bool keptOnLoad;
        bool active = true;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, new Type[0]) { }
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            this.components.Add(new Transform { owner = this });
            foreach (Type t in components) AddComponent(t);
        }

        public Transform transform { get { return (Transform)components[0]; } }
        public GameObject gameObject { get { return this; } }
        /// <summary>
        /// This stub keeps any integer as the layer. Unity accepts only 0 to 31 and reports an
        /// error for anything outside that range.
        /// </summary>
        public int layer { get; set; }
        /// <summary>
        /// This stub accepts any string as a tag. Unity throws when a tag is set that is not
        /// defined in the project.
        /// </summary>
        public string tag { get; set; } = "Untagged";
        public bool activeSelf { get { return active; } }
        public bool activeInHierarchy
        {
            get
            {
                Transform p = transform.parent;
                return active && !destroyed && (p == null || p.gameObject.activeInHierarchy);
            }
        }

        public void SetActive(bool value)
        {
            if (value == active) return;
            bool was = activeInHierarchy;
            active = value;
            if (activeInHierarchy != was) Frames.ActiveChanged(this, !was);
        }

        public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }
        /// <summary>Creates the component; Awake and OnEnable run at once when the object is active.</summary>
        public Component AddComponent(Type componentType)
        {
            Component c = (Component)Activator.CreateInstance(componentType, true);
            c.owner = this;
            components.Add(c);
            if (activeInHierarchy) Frames.Wake(c);
            return c;
        }

        public T GetComponent<T>() { return (T)(object)GetComponent(typeof(T)); }
        public Component GetComponent(Type type)
        {
            foreach (Component c in components) if (type.IsInstanceOfType(c) && !c.destroyed) return c;
            return null;
        }
        public Component GetComponent(string type)
        {
            foreach (Component c in components) if (c.GetType().Name == type && !c.destroyed) return c;
            return null;
        }
        public bool TryGetComponent<T>(out T component) { component = GetComponent<T>(); return component != null; }
        public T[] GetComponents<T>() { return new List<T>(Each<T>(false, false)).ToArray(); }
        public Component[] GetComponents(Type type) { return new List<Component>(Each(type, false, false)).ToArray(); }
        public void GetComponents<T>(List<T> results) { results.Clear(); results.AddRange(Each<T>(false, false)); }

        public T GetComponentInChildren<T>() { return GetComponentInChildren<T>(false); }
        public T GetComponentInChildren<T>(bool includeInactive) { foreach (T c in Each<T>(true, includeInactive)) return c; return default(T); }
        public Component GetComponentInChildren(Type type) { return GetComponentInChildren(type, false); }
        public Component GetComponentInChildren(Type type, bool includeInactive) { foreach (Component c in Each(type, true, includeInactive)) return c; return null; }
        public T[] GetComponentsInChildren<T>() { return GetComponentsInChildren<T>(false); }
        public T[] GetComponentsInChildren<T>(bool includeInactive) { return new List<T>(Each<T>(true, includeInactive)).ToArray(); }
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) { results.Clear(); results.AddRange(Each<T>(true, includeInactive)); }
        public void GetComponentsInChildren<T>(List<T> results) { GetComponentsInChildren(false, results); }
        public Component[] GetComponentsInChildren(Type type, bool includeInactive = false) { return new List<Component>(Each(type, true, includeInactive)).ToArray(); }

        public T GetComponentInParent<T>() { return GetComponentInParent<T>(false); }
        public T GetComponentInParent<T>(bool includeInactive)
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                if (!includeInactive && !t.gameObject.activeInHierarchy) continue;
                T c = t.gameObject.GetComponent<T>();
                if (c != null) return c;
            }
            return default(T);
        }
        public T[] GetComponentsInParent<T>(bool includeInactive = false)
        {
            List<T> all = new List<T>();
            for (Transform t = transform; t != null; t = t.parent)
                if (includeInactive || t.gameObject.activeInHierarchy) all.AddRange(t.gameObject.GetComponents<T>());
            return all.ToArray();
        }

        IEnumerable<T> Each<T>(bool children, bool includeInactive)
        {
            foreach (Component c in Each(typeof(T), children, includeInactive)) yield return (T)(object)c;
        }
        /// <summary>Components of a type on this object and, if asked, on its children depth first.</summary>
        IEnumerable<Component> Each(Type type, bool children, bool includeInactive)
        {
            if (children && !includeInactive && !activeInHierarchy) yield break;
            foreach (Component c in components.ToArray()) if (type.IsInstanceOfType(c) && !c.destroyed) yield return c;
            if (!children) yield break;
            foreach (Transform child in transform.children.ToArray())
                foreach (Component c in child.gameObject.Each(type, true, includeInactive)) yield return c;
        }

        public static GameObject Find(string name)
        {
            // This stub compares the whole argument only with each object's own name, so a path
            // such as "a/b" finds nothing. Unity treats a name containing '/' as a path through
            // the hierarchy.
            foreach (Object o in Found(typeof(GameObject), false)) if (o.name == name) return (GameObject)o;
            return null;
        }

        /// <summary>
        /// This stub gives only a bare object named after the primitive type. Unity also adds a
        /// mesh filter, a mesh renderer and a matching collider.
        /// </summary>
        public static GameObject CreatePrimitive(PrimitiveType type) { return new GameObject(type.ToString()); }

        /// <summary>Copies the object, its components (memberwise; Awake called) and its children.</summary>
        internal static GameObject Clone(GameObject original, Transform parent)
        {
            GameObject go = new GameObject(parent == null ? original.name + "(Clone)" : original.name);
            go.active = original.active;
            go.layer = original.layer;
            go.tag = original.tag;
            go.hideFlags = original.hideFlags;
            Transform t = go.transform, o = original.transform;
            if (parent != null) t.SetParent(parent, false);
            t.localPosition = o.localPosition;
            t.localRotation = o.localRotation;
            t.localScale = o.localScale;
            List<Component> made = new List<Component>();
            for (int i = 1; i < original.components.Count; i++)
            {
                Component c = (Component)original.components[i].Copy();
                c.owner = go;
                c.Fresh();
                go.components.Add(c);
                made.Add(c);
            }
            foreach (Transform child in o.children.ToArray()) Clone(child.gameObject, t);
            if (go.activeInHierarchy) foreach (Component c in made) Frames.Wake(c);
            return go;
        }

        internal bool dying;

        internal override void DestroyNow()
        {
            if (destroyed || dying) return;
            dying = true;
            Transform own = transform;
            foreach (Transform child in own.children.ToArray()) child.gameObject.DestroyNow();
            for (int i = components.Count - 1; i >= 0; i--) components[i].DestroyNow();
            destroyed = true;
            Transform p = own.parent;
            if (p != null) p.children.Remove(own);
        }
    }

    public class Component : Object
    {
        internal GameObject owner;

        public GameObject gameObject { get { return owner; } }
        public Transform transform { get { return owner?.transform; } }
        public string tag { get { return owner.tag; } set { owner.tag = value; } }
        internal override string NameOf() { return owner != null ? owner.name : base.NameOf(); }
        internal override void NameIs(string value) { if (owner != null) owner.name = value; else base.NameIs(value); }

        /// <summary>Clears what a copy must not share with its original.</summary>
        internal virtual void Fresh() { }

        public T GetComponent<T>() { return owner.GetComponent<T>(); }
        public Component GetComponent(Type type) { return owner.GetComponent(type); }
        public Component GetComponent(string type) { return owner.GetComponent(type); }
        public bool TryGetComponent<T>(out T component) { return owner.TryGetComponent(out component); }
        public T[] GetComponents<T>() { return owner.GetComponents<T>(); }
        public Component[] GetComponents(Type type) { return owner.GetComponents(type); }
        public void GetComponents<T>(List<T> results) { owner.GetComponents(results); }
        public T GetComponentInChildren<T>() { return owner.GetComponentInChildren<T>(); }
        public T GetComponentInChildren<T>(bool includeInactive) { return owner.GetComponentInChildren<T>(includeInactive); }
        public Component GetComponentInChildren(Type type) { return owner.GetComponentInChildren(type); }
        public Component GetComponentInChildren(Type type, bool includeInactive) { return owner.GetComponentInChildren(type, includeInactive); }
        public T[] GetComponentsInChildren<T>() { return owner.GetComponentsInChildren<T>(); }
        public T[] GetComponentsInChildren<T>(bool includeInactive) { return owner.GetComponentsInChildren<T>(includeInactive); }
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) { owner.GetComponentsInChildren(includeInactive, results); }
        public void GetComponentsInChildren<T>(List<T> results) { owner.GetComponentsInChildren(results); }
        public Component[] GetComponentsInChildren(Type type, bool includeInactive = false) { return owner.GetComponentsInChildren(type, includeInactive); }
        public T GetComponentInParent<T>() { return owner.GetComponentInParent<T>(); }
        public T GetComponentInParent<T>(bool includeInactive) { return owner.GetComponentInParent<T>(includeInactive); }
        public T[] GetComponentsInParent<T>(bool includeInactive = false) { return owner.GetComponentsInParent<T>(includeInactive); }

        internal override void DestroyNow()
        {
            if (destroyed) return;
            // Destroying a Transform here destroys its whole game object. Unity refuses to destroy
            // a Transform component, reports an error and leaves the object in place.
            if (this is Transform && !owner.destroyed && !owner.dying)
            {
                owner.DestroyNow();
                return;
            }
            Frames.Ending(this);
            destroyed = true;
            owner.components.Remove(this);
        }
    }

    public class Behaviour : Component
    {
        bool isEnabled = true;

        /// <summary>Gates Update, FixedUpdate and LateUpdate; turning it on or off calls OnEnable or OnDisable.</summary>
        public bool enabled
        {
            get { return isEnabled; }
            set
            {
                if (value == isEnabled) return;
                isEnabled = value;
                if (owner != null && owner.activeInHierarchy && !destroyed) Frames.EnabledChanged(this, value);
            }
        }
        public bool isActiveAndEnabled { get { return isEnabled && owner != null && owner.activeInHierarchy && !destroyed; } }
    }

    public class Coroutine
    {
        internal readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal MonoBehaviour owner;
        internal bool done;
    }

    public class YieldInstruction { }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    public sealed class WaitForEndOfFrame : YieldInstruction { }

    public sealed class WaitForFixedUpdate : YieldInstruction { }

    public class MonoBehaviour : Behaviour
    {
        internal bool awoken, started;

        internal override void Fresh() { awoken = false; started = false; }

        public static void print(object message) { Debug.Log(message); }

        /// <summary>Steps the routine once now, then once a frame after Update until it ends.</summary>
        public Coroutine StartCoroutine(IEnumerator routine) { return Frames.StartCoroutine(this, routine); }
        public Coroutine StartCoroutine(string methodName)
        {
            MethodInfo m = GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            return StartCoroutine((IEnumerator)m.Invoke(this, null));
        }
        public void StopCoroutine(Coroutine routine) { if (routine != null) routine.done = true; }
        public void StopCoroutine(IEnumerator routine) { Frames.StopCoroutines(this, routine); }
        public void StopAllCoroutines() { Frames.StopCoroutines(this, null); }

        /// <summary>Calls the named method after the given seconds (and then every repeatRate seconds, if above zero).</summary>
        public void Invoke(string methodName, float time) { Frames.Invoke(this, methodName, time, 0f); }
        public void InvokeRepeating(string methodName, float time, float repeatRate) { Frames.Invoke(this, methodName, time, repeatRate); }
        public void CancelInvoke() { Frames.CancelInvoke(this, null); }
        public void CancelInvoke(string methodName) { Frames.CancelInvoke(this, methodName); }
        public bool IsInvoking(string methodName) { return Frames.IsInvoking(this, methodName); }
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject { return (T)CreateInstance(typeof(T)); }
        public static ScriptableObject CreateInstance(Type type)
        {
            ScriptableObject o = (ScriptableObject)Activator.CreateInstance(type, true);
            Frames.Message(o, "Awake");
            Frames.Message(o, "OnEnable");
            return o;
        }
    }

    /// <summary>Position, rotation and scale, local to the parent; world values are composed through the parents.</summary>
    public class Transform : Component, IEnumerable
    {
        Vector3 localPos = Vector3.zero;
        Quaternion localRot = Quaternion.identity;
        Vector3 localScl = Vector3.one;
        Transform parentTransform;
        internal readonly List<Transform> children = new List<Transform>();

        internal Transform() { }

        public Vector3 localPosition { get { return localPos; } set { localPos = value; } }
        public Quaternion localRotation { get { return localRot; } set { localRot = value; } }
        public Vector3 localScale { get { return localScl; } set { localScl = value; } }
        public Vector3 localEulerAngles { get { return localRot.eulerAngles; } set { localRot = Quaternion.Euler(value); } }

        public Vector3 position
        {
            get { return parentTransform == null ? localPos : parentTransform.TransformPoint(localPos); }
            set { localPos = parentTransform == null ? value : parentTransform.InverseTransformPoint(value); }
        }
        public Quaternion rotation
        {
            get { return parentTransform == null ? localRot : parentTransform.rotation * localRot; }
            set { localRot = parentTransform == null ? value : Quaternion.Inverse(parentTransform.rotation) * value; }
        }
        public Vector3 eulerAngles { get { return rotation.eulerAngles; } set { rotation = Quaternion.Euler(value); } }
        public Vector3 lossyScale { get { return parentTransform == null ? localScl : Vector3.Scale(parentTransform.lossyScale, localScl); } }

        public Vector3 forward { get { return rotation * Vector3.forward; } set { rotation = Quaternion.LookRotation(value); } }
        public Vector3 up { get { return rotation * Vector3.up; } set { rotation = Quaternion.FromToRotation(Vector3.up, value); } }
        public Vector3 right { get { return rotation * Vector3.right; } set { rotation = Quaternion.FromToRotation(Vector3.right, value); } }

        public Matrix4x4 localToWorldMatrix
        {
            get
            {
                Matrix4x4 local = Matrix4x4.TRS(localPos, localRot, localScl);
                return parentTransform == null ? local : parentTransform.localToWorldMatrix * local;
            }
        }
        public Matrix4x4 worldToLocalMatrix { get { return localToWorldMatrix.inverse; } }

        public Transform parent { get { return parentTransform; } set { SetParent(value, true); } }
        public Transform root { get { Transform t = this; while (t.parentTransform != null) t = t.parentTransform; return t; } }
        public int childCount { get { return children.Count; } }
        public Transform GetChild(int index) { return children[index]; }
        public IEnumerator GetEnumerator() { return children.ToArray().GetEnumerator(); }

        public void SetParent(Transform p) { SetParent(p, true); }
        /// <summary>Moves under a new parent, keeping the world place if asked.</summary>
        public void SetParent(Transform p, bool worldPositionStays)
        {
            Vector3 pos = position, scale = lossyScale;
            Quaternion rot = rotation;
            bool wasActive = gameObject.activeInHierarchy;
            if (parentTransform != null) parentTransform.children.Remove(this);
            parentTransform = p;
            if (p != null) p.children.Add(this);
            if (worldPositionStays)
            {
                position = pos;
                rotation = rot;
                Vector3 ps = p == null ? Vector3.one : p.lossyScale;
                localScl = new Vector3(ps.x != 0f ? scale.x / ps.x : scale.x, ps.y != 0f ? scale.y / ps.y : scale.y, ps.z != 0f ? scale.z / ps.z : scale.z);
            }
            if (gameObject.activeInHierarchy != wasActive) Frames.ActiveChanged(gameObject, !wasActive);
        }
        public void DetachChildren() { foreach (Transform c in children.ToArray()) c.SetParent(null, true); }
        public bool IsChildOf(Transform p) { for (Transform t = this; t != null; t = t.parentTransform) if (t == p) return true; return false; }

        /// <summary>Child by name, or by a path of names split by '/'.</summary>
        public Transform Find(string n)
        {
            Transform t = this;
            foreach (string part in n.Split('/'))
            {
                Transform next = null;
                foreach (Transform c in t.children) if (c.name == part) { next = c; break; }
                if (next == null) return null;
                t = next;
            }
            return t;
        }

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation) { this.position = position; this.rotation = rotation; }
        public void Translate(Vector3 translation) { position += rotation * translation; }
        public void Translate(Vector3 translation, Space relativeTo) { position += relativeTo == Space.Self ? rotation * translation : translation; }
        public void Rotate(Vector3 eulers) { localRotation = localRot * Quaternion.Euler(eulers); }
        public void Rotate(Vector3 axis, float angle) { localRotation = localRot * Quaternion.AngleAxis(angle, axis); }
        public void LookAt(Vector3 worldPosition) { LookAt(worldPosition, Vector3.up); }
        public void LookAt(Vector3 worldPosition, Vector3 worldUp) { Vector3 d = worldPosition - position; if (d != Vector3.zero) rotation = Quaternion.LookRotation(d, worldUp); }
        public void LookAt(Transform target) { LookAt(target.position, Vector3.up); }

        public Vector3 TransformPoint(Vector3 p)
        {
            Vector3 local = localPos + localRot * Vector3.Scale(localScl, p);
            return parentTransform == null ? local : parentTransform.TransformPoint(local);
        }
        public Vector3 InverseTransformPoint(Vector3 p)
        {
            Vector3 local = parentTransform == null ? p : parentTransform.InverseTransformPoint(p);
            return Divide(Quaternion.Inverse(localRot) * (local - localPos), localScl);
        }
        public Vector3 TransformDirection(Vector3 d) { return rotation * d; }
        public Vector3 InverseTransformDirection(Vector3 d) { return Quaternion.Inverse(rotation) * d; }
        public Vector3 TransformVector(Vector3 v)
        {
            Vector3 local = localRot * Vector3.Scale(localScl, v);
            return parentTransform == null ? local : parentTransform.TransformVector(local);
        }
        public Vector3 InverseTransformVector(Vector3 v)
        {
            Vector3 local = parentTransform == null ? v : parentTransform.InverseTransformVector(v);
            return Divide(Quaternion.Inverse(localRot) * local, localScl);
        }

        static Vector3 Divide(Vector3 v, Vector3 s)
        {
            return new Vector3(s.x != 0f ? v.x / s.x : 0f, s.y != 0f ? v.y / s.y : 0f, s.z != 0f ? v.z / s.z : 0f);
        }
    }

    public enum Space { World, Self }
}
