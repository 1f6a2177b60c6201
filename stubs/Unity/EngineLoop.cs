// Stand-in for the Unity engine (UnityEngine): the frame loop that the engine runs and a host here
// drives by hand. This class is the stand-in's own and not part of the engine's API.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public static class EngineLoop
    {
        internal static readonly List<Object> s_live = new List<Object>();
        private static readonly Dictionary<(Type, string), MethodInfo> s_methods = new Dictionary<(Type, string), MethodInfo>();

        /// <summary>Raised by NewWorld, so other stand-ins drop what they held from the old world.</summary>
        public static event Action WorldCleared;

        /// <summary>Destroys every live object (materials and shaders too) and sets the clock back to zero.</summary>
        public static void NewWorld()
        {
            foreach (Object obj in s_live.ToArray())
            {
                if (obj is GameObject go && go.transform.parent == null)
                {
                    Object.DestroyImmediate(go);
                }
            }
            s_live.ForEach(obj => obj.m_destroyed = true);
            s_live.Clear();
            Time.time = 0f;
            Time.deltaTime = 0f;
            WorldCleared?.Invoke();
        }

        /// <summary>One frame: the clock moves on, then Update and LateUpdate run on every enabled
        /// MonoBehaviour of every active object.</summary>
        public static void Step(float deltaTime)
        {
            Time.deltaTime = deltaTime;
            Time.time += deltaTime;
            foreach (string message in new[] { "Update", "LateUpdate" })
            {
                foreach (MonoBehaviour behaviour in Resources.FindObjectsOfTypeAll<MonoBehaviour>())
                {
                    if (behaviour != null && behaviour.enabled && behaviour.gameObject.activeInHierarchy)
                    {
                        Call(behaviour, message);
                    }
                }
            }
        }

        /// <summary>Runs frames of deltaTime until seconds have passed.</summary>
        public static void Run(float seconds, float deltaTime = 0.05f)
        {
            for (float passed = 0f; passed < seconds - 1e-4f; passed += deltaTime)
            {
                Step(deltaTime);
            }
        }

        internal static void Awake(MonoBehaviour behaviour)
        {
            if (!behaviour.m_awoken)
            {
                behaviour.m_awoken = true;
                Call(behaviour, "Awake");
            }
        }

        internal static void Call(MonoBehaviour behaviour, string message)
        {
            Type type = behaviour.GetType();
            if (!s_methods.TryGetValue((type, message), out MethodInfo method))
            {
                for (Type t = type; method == null && t != typeof(MonoBehaviour); t = t.BaseType)
                {
                    method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic |
                                                  BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                }
                s_methods[(type, message)] = method;
            }
            try
            {
                method?.Invoke(behaviour, null);
            }
            catch (TargetInvocationException ex)
            {
                Console.WriteLine("[Error  : Unity] " + ex.InnerException);
            }
        }
    }
}
