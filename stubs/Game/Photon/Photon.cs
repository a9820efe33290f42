// Stand-in for Photon PUN 2 (Photon.Pun, Photon.Realtime) in offline mode: this machine is the master client.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace Photon.Realtime
{
    /// <summary>A network player (an actor in the room).</summary>
    public class Player
    {
        public int ActorNumber = 1;
        public string NickName = "Local";
    }

    /// <summary>A room; offline there is none.</summary>
    public class Room { }
}

namespace Photon.Pun
{
    /// <summary>Marks a method that <see cref="PhotonView.RPC"/> may call.</summary>
    [AttributeUsage(AttributeTargets.Method)]
    public class PunRPC : Attribute { }

    /// <summary>Who receives an RPC.</summary>
    public enum RpcTarget { All, Others, MasterClient, AllBuffered, OthersBuffered, AllViaServer }

    /// <summary>The prefab pool: prefabs registered by name for <see cref="PhotonNetwork.Instantiate"/>.</summary>
    public class DefaultPool
    {
        public readonly Dictionary<string, GameObject> ResourceCache = new Dictionary<string, GameObject>();
    }

    /// <summary>The network facade, offline: everything runs locally at once.</summary>
    public static class PhotonNetwork
    {
        public static bool OfflineMode = true;
        public static bool IsMasterClient = true;
        public static Photon.Realtime.Player LocalPlayer = new Photon.Realtime.Player();
        public static Photon.Realtime.Room CurrentRoom;
        public static double Time => UnityEngine.Time.time;
        public static DefaultPool PrefabPool = new DefaultPool();
        internal static readonly Dictionary<int, PhotonView> Views = new Dictionary<int, PhotonView>();
        internal static int LastViewID;

        public static PhotonView GetPhotonView(int viewID) => Views.TryGetValue(viewID, out var v) && v != null ? v : null;

        public static void Destroy(GameObject g)
        {
            if (g != null) UnityEngine.Object.Destroy(g);
        }

        /// <summary>Clones the prefab registered under the name (or a Resources one) and gives its views fresh ids.</summary>
        public static GameObject Instantiate(string prefabName, Vector3 position, Quaternion rotation, byte group = 0, object[] data = null)
        {
            if (!PrefabPool.ResourceCache.TryGetValue(prefabName, out var prefab) || prefab == null) prefab = Resources.Load<GameObject>(prefabName);
            if (prefab == null) throw new ArgumentException("PhotonNetwork.Instantiate: no prefab named " + prefabName);
            var go = UnityEngine.Object.Instantiate(prefab, position, rotation);
            go.name = prefab.name;
            foreach (var view in go.GetComponentsInChildren<PhotonView>(true))
            {
                view.Register(true);
                view.InstantiationData = data;
            }
            go.SetActive(true);
            return go;
        }
    }

    /// <summary>Identifies an object on the network and runs its RPCs; offline every view is mine.</summary>
    public class PhotonView : MonoBehaviour
    {
        public int ViewID;
        public bool IsMine = true;
        public int OwnerActorNr = 1;
        public Photon.Realtime.Player Owner = PhotonNetwork.LocalPlayer;
        public object[] InstantiationData;

        public static PhotonView Find(int viewID) => PhotonNetwork.GetPhotonView(viewID);

        /// <summary>Gives the view an id of its own (a fresh one when asked, or when another live view holds it).</summary>
        public void Register(bool fresh = false)
        {
            if (fresh || ViewID == 0 || (PhotonNetwork.Views.TryGetValue(ViewID, out var other) && other != null && other != this))
            {
                if (PhotonNetwork.Views.TryGetValue(ViewID, out var mine) && ReferenceEquals(mine, this)) PhotonNetwork.Views.Remove(ViewID);
                ViewID = ++PhotonNetwork.LastViewID;
            }
            PhotonNetwork.Views[ViewID] = this;
        }

        public void Awake() => Register();

        public void OnDestroy()
        {
            if (PhotonNetwork.Views.TryGetValue(ViewID, out var v) && ReferenceEquals(v, this)) PhotonNetwork.Views.Remove(ViewID);
        }

        /// <summary>Runs the named method on the components of this object, locally (Others runs nowhere).</summary>
        public void RPC(string methodName, RpcTarget target, params object[] parameters)
        {
            if (target == RpcTarget.Others || target == RpcTarget.OthersBuffered) return;
            parameters ??= new object[0];
            foreach (var c in GetComponents<MonoBehaviour>())
            {
                var m = c.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                    .Where(x => x.Name == methodName && x.GetParameters().Length == parameters.Length)
                    .OrderByDescending(x => x.IsDefined(typeof(PunRPC), true)).FirstOrDefault();
                if (m == null) continue;
                var ps = m.GetParameters();
                var args = new object[ps.Length];
                for (int i = 0; i < ps.Length; i++)
                {
                    var a = parameters[i];
                    args[i] = a != null && !ps[i].ParameterType.IsInstanceOfType(a) && a is IConvertible ? Convert.ChangeType(a, ps[i].ParameterType) : a;
                }
                try { m.Invoke(c, args); }
                catch (TargetInvocationException e) { System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e.InnerException).Throw(); }
                return;
            }
            Console.Error.WriteLine("PhotonView.RPC: no method " + methodName + " on " + name);
        }
    }

    /// <summary>A behaviour with a cached <see cref="PhotonView"/>.</summary>
    public class MonoBehaviourPun : MonoBehaviour
    {
        public PhotonView photonView;

        public void Awake() => photonView = GetComponent<PhotonView>() ?? GetComponentInParent<PhotonView>();
    }

    /// <summary>Syncs a player's movement online; offline it only exists.</summary>
    public class SyncPlayerMovement : MonoBehaviour { }
}
