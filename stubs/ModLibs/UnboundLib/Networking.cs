// Stand-in for UnboundLib.Networking: [UnboundRPC] methods called on every client (offline: this one).
using System;
using System.Linq;
using System.Reflection;

namespace UnboundLib.Networking
{
    /// <summary>Marks a static method that NetworkingManager may call by name.</summary>
    [AttributeUsage(AttributeTargets.Method)]
    public class UnboundRPC : Attribute
    {
    }

    public static class NetworkingManager
    {
        /// <summary>
        /// Calls targetType's [UnboundRPC] static method on every client, this one included. There is no
        /// other client on this machine, so it runs here, at once.
        /// </summary>
        public static void RPC(Type targetType, string methodName, params object[] data)
        {
            Invoke(targetType, methodName, data ?? new object[0]);
        }

        /// <summary>
        /// Calls it on every client except this one. Photon runs offline here, so there is no other
        /// client and nothing runs.
        /// </summary>
        public static void RPC_Others(Type targetType, string methodName, params object[] data)
        {
        }

        private static void Invoke(Type targetType, string methodName, object[] data)
        {
            MethodInfo method = targetType
                .GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)
                .FirstOrDefault(m => m.Name == methodName && m.GetParameters().Length == data.Length
                    && m.GetCustomAttribute<UnboundRPC>() != null);
            if (method == null)
            {
                throw new MissingMethodException(targetType.FullName, methodName);
            }
            var parameters = method.GetParameters();
            object[] args = data.Select((a, i) => a != null && !parameters[i].ParameterType.IsInstanceOfType(a) && a is IConvertible
                ? Convert.ChangeType(a, parameters[i].ParameterType) : a).ToArray();
            try
            {
                method.Invoke(null, args);
            }
            catch (TargetInvocationException e) when (e.InnerException != null)
            {
                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e.InnerException).Throw();
            }
        }
    }
}
