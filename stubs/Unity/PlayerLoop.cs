// Stand-in for the Unity player's frame loop, which the host drives: adding a MonoBehaviour calls its
// Awake, each Frame moves the clocks on by Step and calls Update on active behaviours, Quit calls
// OnApplicationQuit then OnDestroy and empties the scene. Not Unity's code.
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public static class PlayerLoop
    {
        private static readonly List<MonoBehaviour> Behaviours = new List<MonoBehaviour>();
        public static float Step = 0.1f;

        internal static void Start(MonoBehaviour behaviour)
        {
            Behaviours.Add(behaviour);
            Call(behaviour, "Awake");
        }

        public static void Frame()
        {
            Time.realtimeSinceStartup += Step;
            Time.unscaledTime += Step;
            foreach (var behaviour in Behaviours.ToArray())
                if (behaviour.isActiveAndEnabled) Call(behaviour, "Update");
        }

        public static void Quit()
        {
            foreach (var behaviour in Behaviours.ToArray()) Call(behaviour, "OnApplicationQuit");
            foreach (var behaviour in Behaviours.ToArray()) Call(behaviour, "OnDestroy");
            Behaviours.Clear();
            GameObject.Scene.Clear();
            Time.realtimeSinceStartup = Time.unscaledTime = 0;
        }

        private static void Call(MonoBehaviour behaviour, string message)
        {
            for (var type = behaviour.GetType(); type != null; type = type.BaseType)
            {
                var method = type.GetMethod(message, BindingFlags.Instance | BindingFlags.Public |
                    BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, System.Type.EmptyTypes, null);
                if (method == null) continue;
                // Like Unity, an exception in one behaviour is logged and the loop goes on.
                try { method.Invoke(behaviour, null); }
                catch (TargetInvocationException ex) { System.Console.Error.WriteLine(ex.InnerException); }
                return;
            }
        }
    }
}
