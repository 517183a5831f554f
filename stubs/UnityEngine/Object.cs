// Stand-in for the host (Unity): objects, game objects, components and the lifecycle messages that
// Unity sends them (Awake, OnEnable, Start, Update, OnDisable, OnDestroy, OnApplicationQuit).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine.Events;

namespace UnityEngine
{
    public class Object
    {
        private static int _nextInstanceId = 1;

        [NonSerialized] internal bool destroyed;
        [NonSerialized] private readonly int _instanceId = _nextInstanceId++;

        private string _name = string.Empty;

        public virtual string name
        {
            get => _name;
            set => _name = value;
        }

        /// <summary>A destroyed object compares equal to null, as in Unity.</summary>
        public static bool operator ==(Object a, Object b)
        {
            bool aNull = a is null || a.destroyed;
            bool bNull = b is null || b.destroyed;
            if (aNull || bNull)
            {
                return aNull && bNull;
            }
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);

        public static implicit operator bool(Object obj) => !(obj is null) && !obj.destroyed;

        public override bool Equals(object other) => other is Object o ? this == o : (other == null && destroyed);
        public override int GetHashCode() => _instanceId;
        /// <summary>
        /// Only the name is returned here; Unity's ToString puts the object's type in parentheses
        /// after the name.
        /// </summary>
        public override string ToString() => name;

        /// <summary>Destroyed at the end of the current frame (or of the next one, when called between frames).</summary>
        public static void Destroy(Object obj)
        {
            if (!(obj is null) && !obj.destroyed)
            {
                Lifecycle.DestroyQueue.Add(obj);
            }
        }

        public static void DestroyImmediate(Object obj) => Lifecycle.DestroyNow(obj);

        /// <summary>A root object kept when the scene changes.</summary>
        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            if (go != null)
            {
                go.persistent = true;
            }
        }

        public static GameObject Instantiate(GameObject original) => Lifecycle.Clone(original, null);

        /// <summary>
        /// instantiateInWorldSpace is ignored: the copy is always parented keeping its local
        /// position, rotation and scale, whereas Unity with true keeps the original's world
        /// placement instead.
        /// </summary>
        public static GameObject Instantiate(GameObject original, Transform parent, bool instantiateInWorldSpace) => Lifecycle.Clone(original, parent);
    }

    public sealed class GameObject : Object
    {
        [NonSerialized] internal readonly List<Component> components = new List<Component>();
        [NonSerialized] internal bool activeFlag = true;
        [NonSerialized] internal bool isPrefab;
        [NonSerialized] internal bool persistent;

        public GameObject(string name, params Type[] components) : this(name, Array.IndexOf(components, typeof(RectTransform)) >= 0, false)
        {
            foreach (Type type in components)
            {
                if (type != typeof(Transform) && type != typeof(RectTransform))
                {
                    AddComponent(type);
                }
            }
        }

        internal GameObject(string name, bool rectTransform, bool prefab)
        {
            this.name = name;
            isPrefab = prefab;
            Transform t = rectTransform ? new RectTransform() : new Transform();
            t.owner = this;
            this.components.Add(t);
            Lifecycle.AllObjects.Add(this);
        }

        /// <summary>
        /// Stand-in for a prefab asset: it lives outside the scene, gets no lifecycle messages, and
        /// Instantiate makes live copies of it.
        /// </summary>
        public static GameObject CreatePrefab(string name, params Type[] components)
        {
            GameObject prefab = new GameObject(name, Array.IndexOf(components, typeof(RectTransform)) >= 0, true);
            foreach (Type type in components)
            {
                if (type != typeof(Transform) && type != typeof(RectTransform))
                {
                    prefab.AddComponent(type);
                }
            }
            return prefab;
        }

        public Transform transform => (Transform)components[0];
        public bool activeSelf => activeFlag;

        /// <summary>The first active object in the scene with that name.</summary>
        public static GameObject Find(string name)
        {
            foreach (GameObject go in Lifecycle.AllObjects)
            {
                // The name is compared as a whole; Unity also accepts a path with '/' separators
                // that walks down the hierarchy, which never matches here.
                if (go.name == name && go.activeInHierarchy) return go;
            }
            return null;
        }

        public bool activeInHierarchy
        {
            get
            {
                if (destroyed || isPrefab || !activeFlag) return false;
                Transform parent = transform.parent;
                return parent == null || parent.gameObject.activeInHierarchy;
            }
        }

        public void SetActive(bool value)
        {
            if (activeFlag == value || destroyed) return;
            bool wasActive = activeInHierarchy;
            activeFlag = value;
            Lifecycle.HierarchyActivityChanged(this, wasActive);
        }

        public Component AddComponent(Type componentType)
        {
            if (componentType == typeof(RectTransform) || componentType == typeof(Transform))
            {
                return transform;
            }
            // [RequireComponent] and [DisallowMultipleComponent] are not honoured here: Unity adds
            // the required components first and refuses a second disallowed one, while this stub
            // adds exactly the requested type every time.
            Component component = (Component)Activator.CreateInstance(componentType);
            component.owner = this;
            components.Add(component);
            Lifecycle.Attached(component);
            return component;
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public T GetComponent<T>()
        {
            foreach (Component c in components)
            {
                if (c is T match && !c.destroyed) return match;
            }
            return default;
        }

        public bool TryGetComponent<T>(out T component)
        {
            component = GetComponent<T>();
            return component != null;
        }

        public T GetComponentInChildren<T>(bool includeInactive = false)
        {
            T[] all = GetComponentsInChildren<T>(includeInactive);
            return all.Length > 0 ? all[0] : default;
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            List<T> found = new List<T>();
            Collect(this, includeInactive, found);
            return found.ToArray();
        }

        public T GetComponentInParent<T>(bool includeInactive = false)
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                if (!includeInactive && !t.gameObject.activeInHierarchy) continue;
                T c = t.gameObject.GetComponent<T>();
                if (c != null) return c;
            }
            return default;
        }

        private static void Collect<T>(GameObject go, bool includeInactive, List<T> found)
        {
            if (!includeInactive && !go.activeInHierarchy) return;
            foreach (Component c in go.components)
            {
                if (c is T match && !c.destroyed) found.Add(match);
            }
            foreach (Transform child in go.transform.children.ToArray())
            {
                Collect(child.gameObject, includeInactive, found);
            }
        }
    }

    public class Component : Object
    {
        [NonSerialized] internal GameObject owner;

        public GameObject gameObject => owner;
        public Transform transform => owner?.transform;

        public override string name
        {
            get => owner != null ? owner.name : base.name;
            set
            {
                if (owner != null) owner.name = value;
            }
        }

        public T GetComponent<T>() => owner.GetComponent<T>();
        public bool TryGetComponent<T>(out T component) => owner.TryGetComponent(out component);
        public T GetComponentInChildren<T>(bool includeInactive = false) => owner.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => owner.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>(bool includeInactive = false) => owner.GetComponentInParent<T>(includeInactive);
    }

    public class Behaviour : Component
    {
        [NonSerialized] internal bool enabledFlag = true;

        public bool enabled
        {
            get => enabledFlag;
            set
            {
                if (enabledFlag == value) return;
                enabledFlag = value;
                if (this is MonoBehaviour mb)
                {
                    Lifecycle.EnabledChanged(mb);
                }
            }
        }

        public bool isActiveAndEnabled => !destroyed && enabledFlag && owner != null && owner.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        [NonSerialized] internal bool awoken;
        [NonSerialized] internal bool started;
        [NonSerialized] internal bool onEnableSent;

        /// <summary>Runs the routine at once up to its first yield, then once a frame, as Unity does.</summary>
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (!isActiveAndEnabled)
            {
                // Unity logs this and starts nothing.
                Console.Error.WriteLine($"[Unity] Coroutine couldn't be started because the game object '{name}' is inactive!");
                return null;
            }
            Coroutine coroutine = new Coroutine(this, routine);
            Lifecycle.Coroutines.Add(coroutine);
            coroutine.Advance();
            return coroutine;
        }

        public void StopCoroutine(Coroutine routine)
        {
            if (routine != null)
            {
                routine.done = true;
            }
        }
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject, new()
        {
            // The instance is created with no lifecycle messages; Unity sends Awake and OnEnable
            // to a ScriptableObject made by CreateInstance.
            return new T();
        }
    }

    public class YieldInstruction
    {
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;

        public WaitForSeconds(float seconds)
        {
            this.seconds = seconds;
        }
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour owner;
        private readonly Stack<IEnumerator> _stack = new Stack<IEnumerator>();
        internal bool done;
        private int _resumeFrame;
        private float _resumeTime = float.NegativeInfinity;
        private Coroutine _waitingFor;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            this.owner = owner;
            _stack.Push(routine);
        }

        internal bool IsDue => !done && Time.frameCount >= _resumeFrame && Time.time >= _resumeTime && (_waitingFor == null || _waitingFor.done);

        internal void Advance()
        {
            while (!done)
            {
                if (owner == null || !owner.gameObject.activeInHierarchy)
                {
                    done = true;
                    return;
                }
                IEnumerator top = _stack.Peek();
                if (!top.MoveNext())
                {
                    _stack.Pop();
                    if (_stack.Count == 0)
                    {
                        done = true;
                    }
                    continue;
                }
                object current = top.Current;
                _waitingFor = null;
                _resumeTime = float.NegativeInfinity;
                _resumeFrame = Time.frameCount + 1;
                if (current is IEnumerator nested)
                {
                    _stack.Push(nested);
                    continue;
                }
                if (current is WaitForSeconds wait)
                {
                    _resumeTime = Time.time + wait.seconds;
                }
                else if (current is Coroutine other)
                {
                    _waitingFor = other;
                }
                return;
            }
        }
    }

    /// <summary>The stand-in engine's bookkeeping: live objects, pending starts, coroutines and destroys.</summary>
    internal static class Lifecycle
    {
        internal static readonly List<GameObject> AllObjects = new List<GameObject>();
        internal static readonly List<MonoBehaviour> Behaviours = new List<MonoBehaviour>();
        internal static readonly List<MonoBehaviour> PendingStart = new List<MonoBehaviour>();
        internal static readonly List<Coroutine> Coroutines = new List<Coroutine>();
        internal static readonly List<Object> DestroyQueue = new List<Object>();

        private static readonly Dictionary<(Type, string), MethodInfo> MessageCache = new Dictionary<(Type, string), MethodInfo>();

        internal static void SendMessage(MonoBehaviour target, string message)
        {
            Type type = target.GetType();
            if (!MessageCache.TryGetValue((type, message), out MethodInfo method))
            {
                for (Type t = type; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                {
                    method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                    if (method != null) break;
                }
                MessageCache[(type, message)] = method;
            }
            if (method == null) return;
            try
            {
                // A message method returning IEnumerator, such as an IEnumerator Start, is only
                // invoked here, so its iterator body never runs. Unity runs such a method as a
                // coroutine.
                method.Invoke(target, null);
            }
            catch (TargetInvocationException ex)
            {
                // Unity logs an exception thrown by a message and carries on with the frame.
                Console.Error.WriteLine($"[Unity] {message} on {target.GetType().Name} ({target.name}) threw: {ex.InnerException}");
            }
        }

        internal static void Attached(Component component)
        {
            if (component.owner.isPrefab || !(component is MonoBehaviour mb)) return;
            Behaviours.Add(mb);
            if (component.owner.activeInHierarchy)
            {
                Activate(mb);
            }
        }

        private static void Activate(MonoBehaviour mb)
        {
            if (mb.destroyed) return;
            if (!mb.awoken)
            {
                mb.awoken = true;
                SendMessage(mb, "Awake");
            }
            if (mb.enabledFlag && !mb.onEnableSent && !mb.destroyed && mb.owner.activeInHierarchy)
            {
                mb.onEnableSent = true;
                SendMessage(mb, "OnEnable");
                if (!mb.started && !PendingStart.Contains(mb))
                {
                    PendingStart.Add(mb);
                }
            }
        }

        private static void Deactivate(MonoBehaviour mb)
        {
            if (mb.onEnableSent)
            {
                mb.onEnableSent = false;
                SendMessage(mb, "OnDisable");
            }
        }

        internal static void EnabledChanged(MonoBehaviour mb)
        {
            if (mb.owner == null || mb.owner.isPrefab || !mb.owner.activeInHierarchy) return;
            if (mb.enabledFlag)
            {
                Activate(mb);
            }
            else
            {
                Deactivate(mb);
            }
        }

        /// <summary>Sends Awake/OnEnable or OnDisable down a tree whose activity in the hierarchy changed.</summary>
        internal static void HierarchyActivityChanged(GameObject root, bool wasActive)
        {
            bool isActive = root.activeInHierarchy;
            if (wasActive == isActive) return;
            Walk(root, go =>
            {
                if (!go.activeFlag) return false;
                foreach (Component c in go.components.ToArray())
                {
                    if (!(c is MonoBehaviour mb) || go.isPrefab) continue;
                    if (isActive) Activate(mb); else Deactivate(mb);
                }
                if (!isActive)
                {
                    foreach (Coroutine co in Coroutines)
                    {
                        if (co.owner != null && co.owner.owner == go) co.done = true;
                    }
                }
                return true;
            });
        }

        private static void Walk(GameObject go, Func<GameObject, bool> visit)
        {
            if (!visit(go)) return;
            foreach (Transform child in go.transform.children.ToArray())
            {
                Walk(child.gameObject, visit);
            }
        }

        internal static void DestroyNow(Object obj)
        {
            if (obj is null || obj.destroyed) return;
            if (obj is GameObject go)
            {
                if (go.activeInHierarchy)
                {
                    go.activeFlag = false;
                    HierarchyActivityChanged(go, true);
                }
                foreach (Transform child in go.transform.children.ToArray())
                {
                    DestroyNow(child.gameObject);
                }
                foreach (Component c in go.components.ToArray())
                {
                    DestroyComponent(c);
                }
                go.transform.DetachFromParent();
                go.destroyed = true;
                AllObjects.Remove(go);
                return;
            }
            // Destroying a Transform here destroys its whole game object; Unity refuses to destroy
            // a Transform component and logs an error, leaving the object alive.
            if (obj is Transform t)
            {
                DestroyNow(t.gameObject);
                return;
            }
            if (obj is Component component)
            {
                DestroyComponent(component);
                component.owner?.components.Remove(component);
                return;
            }
            obj.destroyed = true;
        }

        private static void DestroyComponent(Component c)
        {
            if (c.destroyed) return;
            if (c is MonoBehaviour mb)
            {
                Deactivate(mb);
                foreach (Coroutine co in Coroutines)
                {
                    if (co.owner == mb) co.done = true;
                }
                if (mb.awoken)
                {
                    SendMessage(mb, "OnDestroy");
                }
                Behaviours.Remove(mb);
                PendingStart.Remove(mb);
            }
            c.destroyed = true;
        }

        internal static void FlushDestroyQueue()
        {
            while (DestroyQueue.Count > 0)
            {
                Object[] batch = DestroyQueue.ToArray();
                DestroyQueue.Clear();
                foreach (Object obj in batch)
                {
                    DestroyNow(obj);
                }
            }
        }

        /// <summary>
        /// A deep copy of a game object tree with its components. References to objects inside the
        /// tree point at their copies; events, lists and serializable values are copied, so the
        /// copy shares no listener with the original.
        /// </summary>
        internal static GameObject Clone(GameObject original, Transform parent)
        {
            Dictionary<Object, Object> map = new Dictionary<Object, Object>(ReferenceEqualityComparer.Instance);
            List<(Component source, Component copy)> pairs = new List<(Component, Component)>();
            GameObject root = CloneTree(original, map, pairs);
            root.name = original.name + "(Clone)";
            foreach ((Component source, Component copy) in pairs)
            {
                CopyFields(source, copy, map);
            }
            // Parented while inactive, then activated once, so Awake and OnEnable run on the finished copy.
            root.activeFlag = false;
            if (parent != null)
            {
                root.transform.SetParent(parent, false);
            }
            root.activeFlag = original.activeFlag;
            foreach ((Component source, Component copy) in pairs)
            {
                if (copy is MonoBehaviour mb) Behaviours.Add(mb);
            }
            HierarchyActivityChanged(root, false);
            return root;
        }

        private static GameObject CloneTree(GameObject source, Dictionary<Object, Object> map, List<(Component, Component)> pairs)
        {
            GameObject copy = new GameObject(source.name, source.transform is RectTransform, false);
            copy.activeFlag = source.activeFlag;
            map[source] = copy;
            map[source.transform] = copy.transform;
            pairs.Add((source.transform, copy.transform));
            foreach (Component c in source.components)
            {
                if (c is Transform || c.destroyed) continue;
                Component cc = (Component)Activator.CreateInstance(c.GetType(), true);
                cc.owner = copy;
                if (cc is Behaviour b) b.enabledFlag = ((Behaviour)c).enabledFlag;
                copy.components.Add(cc);
                map[c] = cc;
                pairs.Add((c, cc));
            }
            foreach (Transform child in source.transform.children)
            {
                GameObject childCopy = CloneTree(child.gameObject, map, pairs);
                childCopy.transform.parentTransform = copy.transform;
                copy.transform.children.Add(childCopy.transform);
            }
            return copy;
        }

        private static void CopyFields(object source, object copy, Dictionary<Object, Object> map)
        {
            for (Type t = source.GetType(); t != null && t != typeof(object); t = t.BaseType)
            {
                foreach (FieldInfo field in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    // Every instance field not marked [NonSerialized] is copied, private ones and
                    // delegates included. Unity's Instantiate copies only serialized fields, so a
                    // private field without [SerializeField] starts at its initializer value on a
                    // Unity copy but carries the original's value here.
                    if (field.IsNotSerialized) continue;
                    field.SetValue(copy, CopyValue(field.GetValue(source), map, 0));
                }
            }
        }

        private static object CopyValue(object value, Dictionary<Object, Object> map, int depth)
        {
            if (value == null || depth > 16) return value;
            if (value is Object uo)
            {
                return map.TryGetValue(uo, out Object mapped) ? mapped : uo;
            }
            if (value is UnityEventBase unityEvent)
            {
                return unityEvent.CloneWithListeners();
            }
            Type type = value.GetType();
            if (type.IsPrimitive || type.IsEnum || value is string || value is Delegate)
            {
                return value;
            }
            if (value is Array array)
            {
                Array copy = Array.CreateInstance(type.GetElementType(), array.Length);
                for (int i = 0; i < array.Length; i++) copy.SetValue(CopyValue(array.GetValue(i), map, depth + 1), i);
                return copy;
            }
            if (value is IList list && type.IsGenericType)
            {
                IList copy = (IList)Activator.CreateInstance(type);
                foreach (object item in list) copy.Add(CopyValue(item, map, depth + 1));
                return copy;
            }
            if (type.IsValueType || type.IsSerializable)
            {
                // A boxed copy of a struct, or a fresh object of a serializable class, with its fields copied in.
                object copy = type.IsValueType ? RuntimeHelpers.GetObjectValue(value) : RuntimeHelpers.GetUninitializedObject(type);
                CopyFields(value, copy, map);
                return copy;
            }
            return value;
        }

        /// <summary>Scene change: every root object that is not kept is destroyed at once.</summary>
        internal static void UnloadScene()
        {
            foreach (GameObject go in AllObjects.ToArray())
            {
                if (!go.destroyed && !go.isPrefab && !go.persistent && go.transform.parent == null)
                {
                    DestroyNow(go);
                }
            }
        }
    }
}
