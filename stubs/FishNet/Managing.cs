// Stand-in for FishNet's network manager, server manager, prefab collections, tick clock and instance finder (host only).
using System;
using System.Collections.Generic;
using FishNet.Managing;
using FishNet.Managing.Object;
using FishNet.Managing.Server;
using FishNet.Managing.Timing;
using FishNet.Object;
using UnityEngine;

namespace FishNet.Managing
{
    public class NetworkManager : MonoBehaviour
    {
        public static NetworkManager[] Instances { get; private set; } = Array.Empty<NetworkManager>();

        public PrefabObjects SpawnablePrefabs { get; set; } = new SinglePrefabObjects();
        public Dictionary<ushort, PrefabObjects> RuntimeSpawnablePrefabs { get; } = new Dictionary<ushort, PrefabObjects>();
        public ServerManager ServerManager { get; } = new ServerManager();
        public TimeManager TimeManager { get; private set; }
        public bool IsServerStarted => ServerManager.Started;

        private void Awake()
        {
            TimeManager = GetComponent<TimeManager>();
            if (TimeManager == null)
                TimeManager = gameObject.AddComponent<TimeManager>();
            Instances = [.. Instances, this];
        }

        private void OnDestroy() => Instances = Array.FindAll(Instances, m => !ReferenceEquals(m, this));

        // Stand-in entry: starts the server and the local client together.
        public void StartHost() => ServerManager.Started = true;

        // Id 0 is SpawnablePrefabs; other ids are runtime collections, created empty when asked.
        public T GetPrefabObjects<T>(ushort spawnableCollectionId, bool createIfMissing) where T : PrefabObjects
        {
            if (spawnableCollectionId == 0)
                return SpawnablePrefabs as T;
            if (RuntimeSpawnablePrefabs.TryGetValue(spawnableCollectionId, out PrefabObjects found))
                return (T)found;
            if (!createIfMissing)
                return null;
            T created = Activator.CreateInstance<T>();
            RuntimeSpawnablePrefabs.Add(spawnableCollectionId, created);
            return created;
        }
    }
}

namespace FishNet.Managing.Object
{
    public abstract class PrefabObjects
    {
        public abstract int GetObjectCount();
        public abstract NetworkObject GetObject(bool asServer, int id);
        // initializeAdded is accepted for the signature; the stand-in needs no prefab ids.
        public abstract void AddObject(NetworkObject networkObject, bool checkForDuplicates = false, bool initializeAdded = true);
    }

    public class SinglePrefabObjects : PrefabObjects
    {
        private readonly List<NetworkObject> _prefabs = new List<NetworkObject>();

        public override int GetObjectCount() => _prefabs.Count;
        public override NetworkObject GetObject(bool asServer, int id) => id >= 0 && id < _prefabs.Count ? _prefabs[id] : null;

        public override void AddObject(NetworkObject networkObject, bool checkForDuplicates = false, bool initializeAdded = true)
        {
            if (networkObject == null)
                throw new ArgumentNullException(nameof(networkObject));
            if (!checkForDuplicates || !_prefabs.Contains(networkObject))
                _prefabs.Add(networkObject);
        }
    }
}

namespace FishNet.Managing.Server
{
    public class ServerManager
    {
        private int _nextObjectId = 1;

        // Stand-in flag, set by NetworkManager.StartHost.
        public bool Started { get; internal set; }

        public void Spawn(GameObject go) => Spawn(RequireNetworkObject(go));

        // Activates the object, gives it the next id, then runs OnStartServer and (host) OnStartClient on its behaviours.
        public void Spawn(NetworkObject nob)
        {
            if (nob == null)
                throw new ArgumentNullException(nameof(nob));
            if (!Started)
                throw new InvalidOperationException("Cannot spawn " + nob.name + ": the server is not started.");
            if (nob.IsSpawned)
                return;
            if (!nob.gameObject.activeSelf)
                nob.gameObject.SetActive(true);
            nob.ObjectId = _nextObjectId++;
            nob.IsSpawned = true;
            NetworkBehaviour[] behaviours = nob.GetComponentsInChildren<NetworkBehaviour>(true);
            nob.IsServerInitialized = true;
            foreach (NetworkBehaviour behaviour in behaviours)
                behaviour.OnStartServer();
            nob.IsClientInitialized = true;
            foreach (NetworkBehaviour behaviour in behaviours)
                behaviour.OnStartClient();
        }

        public void Despawn(GameObject go) => Despawn(RequireNetworkObject(go));

        // Runs OnStopClient then OnStopServer, unspawns and destroys the object.
        public void Despawn(NetworkObject nob)
        {
            if (nob == null || !nob.IsSpawned || nob.IsDeinitializing)
                return;
            nob.IsDeinitializing = true;
            NetworkBehaviour[] behaviours = nob.GetComponentsInChildren<NetworkBehaviour>(true);
            foreach (NetworkBehaviour behaviour in behaviours)
                behaviour.OnStopClient();
            nob.IsClientInitialized = false;
            foreach (NetworkBehaviour behaviour in behaviours)
                behaviour.OnStopServer();
            nob.IsServerInitialized = false;
            nob.IsSpawned = false;
            // The object is always destroyed here. FishNet's Despawn also takes a despawn type
            // that can return the object to a pool instead.
            UnityEngine.Object.Destroy(nob.gameObject);
        }

        private static NetworkObject RequireNetworkObject(GameObject go)
        {
            if (go == null)
                throw new ArgumentNullException(nameof(go));
            NetworkObject nob = go.GetComponent<NetworkObject>();
            return nob != null ? nob : throw new ArgumentException(go.name + " has no NetworkObject.");
        }
    }
}

namespace FishNet.Managing.Timing
{
    // Tick advances by one each fixed step.
    public class TimeManager : MonoBehaviour
    {
        public uint Tick { get; private set; }
        /// <summary>
        /// Tick and TickDelta follow Unity's fixed step in this stub, whereas FishNet's TimeManager
        /// ticks at its own configured tick rate, with TickDelta being one over that rate.
        /// </summary>
        public double TickDelta => Time.fixedDeltaTime;

        private void FixedUpdate() => Tick++;
    }
}

namespace FishNet
{
    public static class InstanceFinder
    {
        public static NetworkManager NetworkManager => NetworkManager.Instances.Length > 0 ? NetworkManager.Instances[0] : null;
        public static TimeManager TimeManager => NetworkManager != null ? NetworkManager.TimeManager : null;
        public static ServerManager ServerManager => NetworkManager != null ? NetworkManager.ServerManager : null;
        public static bool IsServerStarted => NetworkManager != null && NetworkManager.IsServerStarted;
    }
}
