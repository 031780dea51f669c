// Stand-in for the Unity engine: the player loop that the host drives (frames, messages, destroys, scene loads).
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace UnityEngine.StandIn
{
    public static class Engine
    {
        /// <summary>One frame of unscaled time.</summary>
        public const float FrameTime = 1f / 60f;

        /// <summary>Where Debug.Log and the text renderer print.</summary>
        public static TextWriter Out = Console.Out;

        /// <summary>Exceptions thrown by scripts, as Unity's console would list them.</summary>
        public static readonly List<Exception> Exceptions = new List<Exception>();

        internal static readonly List<GameObject> gameObjects = new List<GameObject>();
        internal static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        private static readonly List<(Object target, double time)> pendingDestroys = new List<(Object, double)>();
        private static readonly Dictionary<(Type, string), MethodInfo> messageCache = new Dictionary<(Type, string), MethodInfo>();
        private static int loadingDepth;
        private static double fixedAccumulator;


        /// <summary>Forgets every object and restores the clock, as a fresh start of the player does.</summary>
        public static void Reset()
        {
            foreach (GameObject go in gameObjects) go.destroyed = true;
            gameObjects.Clear();
            behaviours.Clear();
            pendingDestroys.Clear();
            Exceptions.Clear();
            Coroutines.Clear();
            loadingDepth = 0;
            fixedAccumulator = 0;
            Time.ResetClock();
            Application.Reset();
            InputSystem.InputState.Reset();
            TMPro.TMP_Text.Clear();
            TMPro.TMP_Settings.fallbackFontAssets.Clear();
            Physics2D.Clear();
            Animator.ClearAll();
            Renderer.ResetDefaultMaterial();
            RenderTexture.ResetActive();
        }

        /// <summary>Runs frames for the given seconds of unscaled time.</summary>
        public static void Run(float seconds)
        {
            // Time moves in fixed 1/60 s frames here, unlike Unity's measured frame time: 0.5 s
            // rounds to 30 frames, and 0 or any tiny span still runs one frame.
            int frames = Math.Max(1, (int)Math.Round(seconds / FrameTime));
            for (int i = 0; i < frames && !Application.quitRequested; i++)
            {
                RunFrame();
            }
        }

        public static void RunFrame()
        {
            InputSystem.InputState.Update();
            Time.BeginFrame(FrameTime);
            CallStarts();
            fixedAccumulator += Time.deltaTime;
            while (fixedAccumulator >= Time.fixedDeltaTime - 1e-6)
            {
                fixedAccumulator -= Time.fixedDeltaTime;
                Time.BeginFixedStep();
                foreach (MonoBehaviour b in Running()) Send(b, "FixedUpdate", null);
                Physics2D.Step();
                Coroutines.ResumeAfterFixedUpdate();
                Time.EndFixedStep();
            }
            foreach (MonoBehaviour b in Running()) Send(b, "Update", null);
            Coroutines.ResumeAfterUpdate();
            Animator.StepAll();
            foreach (MonoBehaviour b in Running()) Send(b, "LateUpdate", null);
            ProcessDestroys();
            TMPro.TMP_Text.RenderAll();
            SceneManagement.SceneManager.ProcessPendingLoad();
        }

        private static List<MonoBehaviour> Running()
        {
            List<MonoBehaviour> list = new List<MonoBehaviour>();
            foreach (MonoBehaviour b in behaviours)
            {
                if (b.started && b.isActiveAndEnabled) list.Add(b);
            }
            return list;
        }

        private static void CallStarts()
        {
            foreach (MonoBehaviour b in behaviours.ToArray())
            {
                if (!b.started && b.awakened && b.isActiveAndEnabled)
                {
                    b.started = true;
                    Send(b, "Start", null);
                }
            }
        }

        /// <summary>While loading, components get no messages; EndLoading then awakes the active ones.</summary>
        public static void BeginLoading() => loadingDepth++;

        public static void EndLoading()
        {
            if (--loadingDepth > 0) return;
            foreach (MonoBehaviour b in behaviours.ToArray())
            {
                if (b.gameObject.activeInHierarchy) Activate(b);
            }
        }

        internal static void Register(GameObject go) => gameObjects.Add(go);

        /// <summary>A prefab template: an object that gets no messages and that Find* does not see, for Instantiate to copy.</summary>
        public static GameObject CreatePrefab(string name)
        {
            GameObject prefab = new GameObject(name);
            prefab.isPrefab = true;
            return prefab;
        }

        internal static IEnumerable<GameObject> LiveGameObjects()
        {
            foreach (GameObject go in gameObjects.ToArray())
            {
                if (!go.destroyed) yield return go;
            }
        }

        internal static IEnumerable<T> FindAll<T>(bool includeInactive)
        {
            foreach (GameObject go in LiveGameObjects())
            {
                if (!includeInactive && !go.activeInHierarchy) continue;
                if (go.isPrefab || (go.transform.root.gameObject.isPrefab)) continue;
                foreach (Component c in go.components)
                {
                    if (c is T match && !c.destroyed) yield return match;
                }
            }
        }

        internal static object Construct(Type type) => Activator.CreateInstance(type, true);

        internal static void OnComponentAdded(Component component)
        {
            if (component is MonoBehaviour b)
            {
                behaviours.Add(b);
                if (loadingDepth == 0 && b.gameObject.activeInHierarchy) Activate(b);
            }
        }

        private static void Activate(MonoBehaviour b)
        {
            if (!b.awakened)
            {
                b.awakened = true;
                Send(b, "Awake", null);
            }
            if (b.enabled && !b.enableCalled && !b.destroyed && b.gameObject.activeInHierarchy)
            {
                b.enableCalled = true;
                Send(b, "OnEnable", null);
            }
        }

        private static void Deactivate(MonoBehaviour b)
        {
            if (b.enableCalled)
            {
                b.enableCalled = false;
                Send(b, "OnDisable", null);
            }
        }

        internal static void OnEnabledChanged(Behaviour behaviour)
        {
            if (!(behaviour is MonoBehaviour b) || loadingDepth > 0 || !b.gameObject.activeInHierarchy) return;
            if (b.enabled) Activate(b); else Deactivate(b);
        }

        internal static void OnHierarchyActiveChanged(GameObject root, bool nowActive)
        {
            if (loadingDepth > 0) return;
            foreach (GameObject go in Subtree(root))
            {
                if (nowActive != go.activeInHierarchy) continue;
                foreach (Component c in go.components.ToArray())
                {
                    if (!(c is MonoBehaviour b) || c.destroyed) continue;
                    if (nowActive) Activate(b);
                    else
                    {
                        Deactivate(b);
                        Coroutines.StopAll(b);
                    }
                }
            }
        }

        internal static List<GameObject> Subtree(GameObject root)
        {
            List<GameObject> list = new List<GameObject> { root };
            for (int i = 0; i < list.Count; i++)
            {
                foreach (Transform child in list[i].transform.children) list.Add(child.gameObject);
            }
            return list;
        }

        internal static void ScheduleDestroy(Object target, float delay)
        {
            pendingDestroys.Add((target, delay > 0f ? Time.time + delay : double.NegativeInfinity));
        }

        private static void ProcessDestroys()
        {
            for (int i = 0; i < pendingDestroys.Count; i++)
            {
                (Object target, double time) = pendingDestroys[i];
                if (time <= Time.time)
                {
                    pendingDestroys.RemoveAt(i--);
                    if (target) DestroyNow(target);
                }
            }
        }

        internal static void DestroyNow(Object target)
        {
            if (target is GameObject go)
            {
                List<GameObject> subtree = Subtree(go);
                foreach (GameObject g in subtree)
                {
                    foreach (Component c in g.components.ToArray()) DestroyComponent(c);
                }
                go.transform.parentTransform?.children.Remove(go.transform);
                foreach (GameObject g in subtree)
                {
                    g.destroyed = true;
                    gameObjects.Remove(g);
                }
            }
            else if (target is Component c && !(c is Transform))
            {
                DestroyComponent(c);
                c.gameObject.components.Remove(c);
            }
            else
            {
                // A Transform target lands here and is only flagged destroyed while it stays in
                // its object's component list; Unity refuses to destroy a Transform and logs an
                // error instead.
                target.destroyed = true;
            }
        }

        private static void DestroyComponent(Component c)
        {
            if (c.destroyed) return;
            if (c is MonoBehaviour b)
            {
                Deactivate(b);
                Coroutines.StopAll(b);
                if (b.awakened) Send(b, "OnDestroy", null);
                behaviours.Remove(b);
            }
            c.destroyed = true;
        }

        /// <summary>Destroys the scene's objects.</summary>
        internal static void UnloadScene()
        {
            foreach (GameObject go in LiveGameObjects())
            {
                // Prefab templates from CreatePrefab are parentless live objects too, so they are
                // destroyed here along with the scene, unlike Unity prefab assets, which outlive a
                // scene change.
                if (!go.destroyed && go.transform.parent == null) DestroyNow(go);
            }
            pendingDestroys.Clear();
        }

        /// <summary>Calls a Unity message (public or private) on a behaviour; false when it has none.</summary>
        public static bool Send(MonoBehaviour target, string message, object argument)
        {
            MethodInfo method = FindMessage(target.GetType(), message);
            if (method == null) return false;
            try
            {
                object[] args = method.GetParameters().Length == 0 ? null : new[] { argument };
                object result = method.Invoke(target, args);
                if (result is System.Collections.IEnumerator routine && target.gameObject.activeInHierarchy)
                {
                    target.StartCoroutine(routine);
                }
            }
            catch (TargetInvocationException e)
            {
                ReportException(e.InnerException ?? e);
            }
            return true;
        }

        internal static void ReportException(Exception e)
        {
            Exceptions.Add(e);
            Console.Error.WriteLine($"{e.GetType().Name}: {e.Message}\n{e.StackTrace}");
        }

        private static MethodInfo FindMessage(Type type, string message)
        {
            if (messageCache.TryGetValue((type, message), out MethodInfo cached)) return cached;
            MethodInfo found = null;
            for (Type t = type; t != null && t != typeof(MonoBehaviour) && found == null; t = t.BaseType)
            {
                foreach (MethodInfo m in t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (m.Name == message && m.GetParameters().Length <= 1)
                    {
                        found = m;
                        break;
                    }
                }
            }
            messageCache[(type, message)] = found;
            return found;
        }

        /// <summary>The value-type statics as their initialisers first left them (.NET runs a type initialiser only once).</summary>
        private static readonly Dictionary<FieldInfo, object> initialStatics = new Dictionary<FieldInfo, object>();

        /// <summary>Re-runs the static initialisers of an assembly's types, as Unity's domain reload does on entering play.</summary>
        public static void ReloadStatics(Assembly assembly)
        {
            foreach (Type type in assembly.GetTypes())
            {
                if (type.IsGenericTypeDefinition) continue;
                foreach (FieldInfo field in type.GetFields(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (field.IsLiteral) continue;
                    if (field.IsInitOnly)
                    {
                        // A readonly registry can't be replaced: emptying one that started empty gives the fresh one a reload would.
                        if (field.GetValue(null) is System.Collections.ICollection registry && !(registry is Array))
                        {
                            if (!initialStatics.ContainsKey(field)) initialStatics[field] = registry.Count == 0;
                            if ((bool)initialStatics[field]) registry.GetType().GetMethod("Clear", Type.EmptyTypes)?.Invoke(registry, null);
                        }
                        continue;
                    }
                    if (!initialStatics.TryGetValue(field, out object initial))
                    {
                        initialStatics[field] = initial = field.FieldType.IsValueType ? field.GetValue(null) : null;
                    }
                    field.SetValue(null, initial);
                }
                // Each type's initialiser runs right after its own fields are reset, in GetTypes
                // order, not lazily on first use as after a real domain reload, so an initialiser
                // that reads another type's statics may see values left from before the reset.
                type.TypeInitializer?.Invoke(null, null);
            }
        }

        /// <summary>Calls the [RuntimeInitializeOnLoadMethod] hooks of an assembly for one load phase.</summary>
        public static void RunInitializeHooks(Assembly assembly, RuntimeInitializeLoadType phase)
        {
            foreach (Type type in assembly.GetTypes())
            {
                foreach (MethodInfo m in type.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
                {
                    RuntimeInitializeOnLoadMethodAttribute attr = m.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>();
                    // An exception from a hook escapes this call wrapped in
                    // TargetInvocationException and stops the remaining hooks, whereas Send
                    // reports its exceptions; Unity logs such an exception to its console.
                    if (attr != null && attr.loadType == phase) m.Invoke(null, null);
                }
            }
        }
    }
}
