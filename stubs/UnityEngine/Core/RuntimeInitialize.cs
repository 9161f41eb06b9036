// Stand-in for the engine's start-up: calls the [RuntimeInitializeOnLoadMethod] methods of the loaded
// assemblies (the ones before scene load at start, the AfterSceneLoad ones after the first scene).
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    internal static class RuntimeInitialize
    {
        static List<(MethodInfo method, RuntimeInitializeLoadType type)> Methods()
        {
            List<(MethodInfo method, RuntimeInitializeLoadType type)> methods;
            methods = new List<(MethodInfo method, RuntimeInitializeLoadType type)>();
            foreach (Assembly a in AppDomain.CurrentDomain.GetAssemblies())
            {
                if (a.IsDynamic || !References(a)) continue;
                Type[] types;
                try { types = a.GetTypes(); }
                catch (ReflectionTypeLoadException e) { types = Array.FindAll(e.Types, t => t != null); }
                foreach (Type t in types)
                    foreach (MethodInfo m in t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        var attr = m.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>();
                        if (attr != null && m.GetParameters().Length == 0 && !m.ContainsGenericParameters) methods.Add((m, attr.loadType));
                    }
            }
            methods.Sort((x, y) => Rank(x.type).CompareTo(Rank(y.type)));
            return methods;
        }

        static bool References(Assembly a)
        {
            string engine = typeof(Object).Assembly.GetName().Name;
            foreach (AssemblyName n in a.GetReferencedAssemblies())
                if (n.Name == engine) return true;
            return false;
        }

        static int Rank(RuntimeInitializeLoadType t) =>
            t == RuntimeInitializeLoadType.SubsystemRegistration ? 0 : t == RuntimeInitializeLoadType.AfterAssembliesLoaded ? 1 :
            t == RuntimeInitializeLoadType.BeforeSplashScreen ? 2 : t == RuntimeInitializeLoadType.BeforeSceneLoad ? 3 : 4;

        /// <summary>Runs the methods before scene load, or (afterSceneLoad) the AfterSceneLoad ones.</summary>
        internal static void Run(bool afterSceneLoad = false)
        {
            foreach (var (m, type) in Methods())
            {
                // A call with afterSceneLoad false runs the subsystem-registration,
                // after-assemblies, before-splash and before-scene-load methods together in one
                // pass, in that rank order; Unity runs each of these kinds at its own start-up
                // stage.
                if ((type == RuntimeInitializeLoadType.AfterSceneLoad) != afterSceneLoad) continue;
                try { m.Invoke(null, null); }
                catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
            }
        }
    }
}
