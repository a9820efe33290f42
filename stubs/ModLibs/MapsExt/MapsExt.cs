// Stand-in for MapsExt (MapsExtended): custom map size, and the map-object prefabs (BoxData) spawned by name.
using BepInEx;
using Photon.Pun;
using UnityEngine;

namespace MapsExt
{
    /// <summary>The MapsExtended plug-in: registers the box map object as a network prefab.</summary>
    [BepInPlugin("io.olavim.rounds.mapsextended", "MapsExtended", "1.0.0")]
    public class MapsExtended : BaseUnityPlugin
    {
        /// <summary>Where map-object prefabs are registered (a prefix of their network prefab names).</summary>
        public const string PrefabRoot = "4 Map Objects/io.olavim.rounds.mapsextended/RootMapObjectManager/";

        public void Awake() => RegisterMapObject("MapsExt.MapObjects.BoxData", new Color(0.45f, 0.3f, 0.15f));

        /// <summary>
        /// Makes (and registers under PrefabRoot + name) a prefab of a physics box: a network view,
        /// a dynamic body, a 1x1 box collider, a sprite and bullet push.
        /// </summary>
        public static GameObject RegisterMapObject(string name, Color color)
        {
            GameObject prefab = Resources.Load<GameObject>(PrefabRoot + name);
            if (prefab != null) return PhotonNetwork.PrefabPool.ResourceCache[PrefabRoot + name] = prefab;
            prefab = new GameObject(name);
            Resources.Register(PrefabRoot + name, prefab);
            prefab.AddComponent<PhotonView>();
            prefab.AddComponent<Rigidbody2D>();
            prefab.AddComponent<BoxCollider2D>();
            prefab.AddComponent<SpriteRenderer>().color = color;
            prefab.AddComponent<NetworkPhysicsObject>();
            PhotonNetwork.PrefabPool.ResourceCache[PrefabRoot + name] = prefab;
            return prefab;
        }
    }

    /// <summary>Put on a map object that MapsExt loaded: the map's settings.</summary>
    public class CustomMap : MonoBehaviour
    {
        public CustomMapSettings Settings = new CustomMapSettings();
    }

    /// <summary>A custom map's settings; MapSize is in screen units (1920x1080 is the game's size).</summary>
    public class CustomMapSettings
    {
        public Vector2 MapSize = new Vector2(1920f, 1080f);
    }

    public static class MapManagerExtensions
    {
        /// <summary>The current map's CustomMap, or null when the current map is not a custom one.</summary>
        public static CustomMap GetCurrentCustomMap(this MapManager mapManager)
        {
            if (mapManager == null || mapManager.currentMap == null || mapManager.currentMap.Map == null) return null;
            return mapManager.currentMap.Map.GetComponent<CustomMap>();
        }
    }
}

namespace MapsExt.Utils
{
    public static class ConversionExtensions
    {
        /// <summary>Screen units to world units: the game's 1080 screen units are 40 world units high.</summary>
        public static Vector2 ScreenToWorldUnits(this Vector2 screenUnits) => screenUnits * (40f / 1080f);
    }
}
