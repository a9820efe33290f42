// Stand-in for the host game's Resources prefabs that the code loads by name ("0 cards/drillammo", "0 cards/toxic cloud") and the bullet.
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>Registers the game's named prefabs with Resources when the game assembly loads.</summary>
public static class GamePrefabs
{
    [ModuleInitializer]
    public static void Load()
    {
        if (Resources.Load<GameObject>("0 cards/drillammo") == null)
        {
            var card = new GameObject("Drill Ammo");
            var gun = card.AddComponent<Gun>();
            var drill = Child(card, "Drill");
            drill.AddComponent<RayHitDrill>().metersOfDrilling = 2f;
            gun.objectsToSpawn = new[] { new ObjectsToSpawn { AddToProjectile = drill } };
            Resources.Register("0 cards/drillammo", card);
        }
        if (Resources.Load<GameObject>("0 cards/toxic cloud") == null)
        {
            var card = new GameObject("Toxic Cloud");
            var gun = card.AddComponent<Gun>();
            var effect = Child(card, "Toxic Cloud Effect");
            var gas = Child(card, "Toxic Gas");
            gas.AddComponent<ParticleSystem>();
            effect.AddComponent<SpawnObjects>().objectToSpawn = new[] { gas };
            gun.objectsToSpawn = new[] { new ObjectsToSpawn { effect = effect } };
            Resources.Register("0 cards/toxic cloud", card);
        }
        ProjectileHit.BulletPrefab();
    }

    private static GameObject Child(GameObject parent, string name)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent.transform, false);
        return go;
    }
}
