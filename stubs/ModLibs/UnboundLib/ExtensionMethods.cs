// Stand-in for UnboundLib: the extension methods the plug-in calls.
using System;
using System.Collections;
using UnityEngine;

namespace UnboundLib
{
    public static class ExtensionMethods
    {
        /// <summary>The component already there (searching the children too when asked), or a new one.</summary>
        public static T GetOrAddComponent<T>(this GameObject gameObject, bool searchChildren = false) where T : Component
        {
            T found = searchChildren ? gameObject.GetComponentInChildren<T>() : gameObject.GetComponent<T>();
            return found != null ? found : gameObject.AddComponent<T>();
        }

        /// <summary>Runs the action after that many frames, on a coroutine of the behaviour.</summary>
        public static void ExecuteAfterFrames(this MonoBehaviour msb, int delay, Action action)
        {
            msb.StartCoroutine(AfterFrames(delay, action));
        }

        /// <summary>Runs the action after that many (game) seconds, on a coroutine of the behaviour.</summary>
        public static void ExecuteAfterSeconds(this MonoBehaviour msb, float delay, Action action)
        {
            msb.StartCoroutine(AfterSeconds(delay, action));
        }

        private static IEnumerator AfterFrames(int delay, Action action)
        {
            for (int i = 0; i < delay; i++) yield return null;
            action();
        }

        private static IEnumerator AfterSeconds(float delay, Action action)
        {
            yield return new WaitForSeconds(delay);
            action();
        }
    }
}

namespace UnboundLib.Extensions
{
    /// <summary>Unbound's extension namespace; the plug-in imports it but calls nothing in it.</summary>
    public static class UnboundExtensions
    {
    }
}
