// Stand-in for the Unity player loop: the host drives frames by hand. Each frame is one 0.02 s
// step: pending Starts, then coroutines, then FixedUpdate. Also Time, Coroutine and WaitForSeconds.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public static class Frame
    {
        internal static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        private static readonly List<Coroutine> coroutines = new List<Coroutine>();

        public static int count { get; private set; }

        /// <summary>Runs the given number of frames.</summary>
        public static void Run(int frames = 1)
        {
            for (int i = 0; i < frames; i++)
            {
                count++;
                Time.time = count * Time.deltaTime;
                foreach (var behaviour in behaviours.ToArray())
                {
                    if (behaviour.awoken && !behaviour.started && Runs(behaviour))
                    {
                        behaviour.started = true;
                        if (Call(behaviour, "Start") is IEnumerator routine) behaviour.StartCoroutine(routine);
                    }
                }
                foreach (var coroutine in coroutines.ToArray())
                {
                    if (coroutine.startFrame < count) Step(coroutine);
                }
                foreach (var behaviour in behaviours.ToArray())
                {
                    if (behaviour.started && Runs(behaviour)) Call(behaviour, "FixedUpdate");
                }
            }
        }

        internal static void Reset()
        {
            foreach (var root in behaviours.Select(b => b.transform.root.gameObject).Distinct().ToList()) Object.Destroy(root);
            behaviours.Clear();
            coroutines.Clear();
            count = 0;
            Time.time = 0f;
        }

        private static bool Runs(MonoBehaviour behaviour) => behaviour && behaviour.enabled && behaviour.gameObject.activeInHierarchy;

        /// <summary>Awake for every behaviour under root that is active in the hierarchy for the first time.</summary>
        internal static void Awaken(GameObject root)
        {
            if (root.isAsset || !root.activeInHierarchy) return;
            foreach (var behaviour in root.GetComponentsInChildren<MonoBehaviour>())
            {
                if (behaviour.awoken || !behaviour) continue;
                behaviour.awoken = true;
                Call(behaviour, "Awake");
            }
        }

        internal static void Destroy(GameObject gameObject)
        {
            foreach (var component in gameObject.GetComponentsInChildren<Component>(true))
            {
                Destroy(component);
                component.destroyed = true;
                component.gameObject.destroyed = true;
            }
        }

        internal static void Destroy(Component component)
        {
            if (!(component is MonoBehaviour behaviour)) return;
            behaviours.Remove(behaviour);
            coroutines.RemoveAll(c => c.owner == behaviour);
            if (behaviour.awoken) Call(behaviour, "OnDestroy");
        }

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            var coroutine = new Coroutine { owner = owner, routine = routine, startFrame = count };
            coroutines.Add(coroutine);
            Step(coroutine);
            return coroutine;
        }

        private static void Step(Coroutine coroutine)
        {
            if (!coroutine.owner || !coroutine.owner.gameObject.activeInHierarchy)
            {
                coroutines.Remove(coroutine);
                return;
            }
            if (Time.time < coroutine.resumeAt - 0.0001f) return;
            bool more;
            try
            {
                more = coroutine.routine.MoveNext();
            }
            catch (Exception exception)
            {
                Debug.LogException(exception);
                more = false;
            }
            if (!more)
            {
                coroutines.Remove(coroutine);
                return;
            }
            // Only WaitForSeconds delays a coroutine. Any other yielded value, including a nested
            // Coroutine or WaitForFixedUpdate, resumes on the next frame, whereas Unity waits on
            // them.
            coroutine.resumeAt = coroutine.routine.Current is WaitForSeconds wait ? Time.time + wait.seconds : 0f;
        }

        private static readonly Dictionary<(Type, string), MethodInfo> methods = new Dictionary<(Type, string), MethodInfo>();

        private static object Call(MonoBehaviour behaviour, string method)
        {
            var key = (behaviour.GetType(), method);
            if (!methods.TryGetValue(key, out var info))
            {
                for (var type = key.Item1; info == null && type != typeof(MonoBehaviour); type = type.BaseType)
                {
                    info = type.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                }
                methods[key] = info;
            }
            try
            {
                return info?.Invoke(behaviour, null);
            }
            catch (TargetInvocationException exception)
            {
                Debug.LogException(exception.InnerException);
                return null;
            }
        }
    }

    public sealed class Coroutine
    {
        internal MonoBehaviour owner;
        internal IEnumerator routine;
        internal int startFrame;
        internal float resumeAt;
    }

    public class WaitForSeconds
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    public static class Time
    {
        /// <summary>
        /// Fixed for every frame, where Unity's deltaTime varies from frame to frame.
        /// </summary>
        public static float deltaTime => 0.02f;
        public static float time { get; internal set; }
    }
}
