/*
 * Builds an item prefab for the registry tests. The object is deactivated before any component is
 * added, so none of their Awake calls run on it. It gets an optional NetworkObject, a rigidbody
 * with its sync, a box collider and the item with the given worth.
 */
using FishNet.Object;
using UnityEngine;

namespace Behold.Pirates.Tests;

/// <summary>
/// Prefabs as another plug-in would make them for the registry.
/// </summary>
internal static class Prefabs
{
    public static T Make<T>(string name, int worth = 10, bool networked = true) where T : Item
    {
        GameObject prefab = new GameObject(name);
        prefab.SetActive(false);
        if (networked)
            prefab.AddComponent<NetworkObject>();
        prefab.AddComponent<Rigidbody>();
        prefab.AddComponent<RigidbodySync>();
        prefab.AddComponent<BoxCollider>();
        T item = prefab.AddComponent<T>();
        Field.Set(item, "_worth", worth);
        return item;
    }
}
