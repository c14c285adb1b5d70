using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;

namespace IxraRio.Integration
{
    /// <summary>Reflection helpers so patches resolve by shape instead of by signature, and degrade
    /// gracefully (log + skip) when the game's name for something changes.</summary>
    internal static class Reflect
    {
        /// <summary>
        /// DeclaredOnly: inherited methods are not returned, so a method must be declared on the
        /// given type itself.
        /// </summary>
        private const BindingFlags All = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;

        /// <summary>All non-abstract methods with this name declared on the type.</summary>
        public static IEnumerable<MethodBase> Methods(Type type, string name, Func<MethodInfo, bool> filter = null)
        {
            var found = new List<MethodBase>();
            foreach (MethodInfo m in type.GetMethods(All))
            {
                // Abstract and open generic methods are skipped because they cannot be patched.
                if (m.Name != name || m.IsAbstract || m.IsGenericMethodDefinition) continue;
                if (filter == null || filter(m)) found.Add(m);
            }
            // An empty result is logged but still returned, so callers patch nothing instead of
            // failing.
            if (found.Count == 0) Core.Log.Warn(type.Name + "." + name + " not found in this game version; related feature disabled.");
            return found;
        }

        /// <summary>First parameter type is exactly T.</summary>
        public static bool FirstParamIs<T>(MethodInfo m)
        {
            ParameterInfo[] ps = m.GetParameters();
            return ps.Length > 0 && ps[0].ParameterType == typeof(T);
        }

        /// <summary>Index of the first parameter whose type is T and whose name matches one of the hints
        /// (case-insensitive); -1 if none.</summary>
        public static int ParamIndex(MethodBase m, Type type, params string[] names)
        {
            ParameterInfo[] ps = m.GetParameters();
            foreach (string n in names)
                for (int i = 0; i < ps.Length; i++)
                    if (ps[i].ParameterType == type && string.Equals(ps[i].Name, n, StringComparison.OrdinalIgnoreCase)) return i;
            return -1;
        }

        /// <summary>Index of the first parameter of exactly this type; -1 if none.</summary>
        public static int ParamIndexOfType(MethodBase m, Type type)
        {
            ParameterInfo[] ps = m.GetParameters();
            for (int i = 0; i < ps.Length; i++) if (ps[i].ParameterType == type) return i;
            return -1;
        }

        /// <summary>Compiled delegate for receiver.Method() (void, no args). Null if missing.</summary>
        public static Action<T> InstanceAction<T>(string name)
        {
            MethodInfo mi = typeof(T).GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            if (mi == null) return null;
            // Open-instance delegate; if binding fails, slower reflection Invoke is used instead.
            try { return (Action<T>)Delegate.CreateDelegate(typeof(Action<T>), mi); }
            catch { return t => mi.Invoke(t, null); }
        }

        /// <summary>Compiled delegate for TResult receiver.Method(TArg). Null if missing.</summary>
        public static Func<T, TArg, TResult> InstanceFunc<T, TArg, TResult>(string name)
        {
            MethodInfo mi = typeof(T).GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, new[] { typeof(TArg) }, null);
            // An exact return type is required, so a method returning a subtype or a boxed value
            // is rejected.
            if (mi == null || mi.ReturnType != typeof(TResult)) { Core.Log.Warn(typeof(T).Name + "." + name + "(" + typeof(TArg).Name + ") not found in this game version."); return null; }
            try { return (Func<T, TArg, TResult>)Delegate.CreateDelegate(typeof(Func<T, TArg, TResult>), mi); }
            catch { return (t, a) => (TResult)mi.Invoke(t, new object[] { a }); }
        }

        /// <summary>Reflected field getter as a compiled delegate. Null if missing.</summary>
        public static Func<T, TField> FieldGetter<T, TField>(string name)
        {
            FieldInfo fi = typeof(T).GetField(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (fi == null || !typeof(TField).IsAssignableFrom(fi.FieldType)) { Core.Log.Warn(typeof(T).Name + "." + name + " not found in this game version."); return null; }
            // Uses FieldInfo.GetValue on every call, not a compiled accessor.
            return t => (TField)fi.GetValue(t);
        }
    }
}
