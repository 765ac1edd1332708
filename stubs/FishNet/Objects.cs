// Stand-in for FishNet's network objects and behaviours, synced variables, and the namespaces the plug-in names.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace FishNet.Object
{
    // Network state of a spawned object, set by ServerManager.Spawn/Despawn; not copied by Instantiate, so clones start unspawned.
    public class NetworkObject : MonoBehaviour
    {
        [field: NonSerialized] public int ObjectId { get; internal set; } = -1;
        [field: NonSerialized] public bool IsSpawned { get; internal set; }
        [field: NonSerialized] public bool IsServerInitialized { get; internal set; }
        [field: NonSerialized] public bool IsClientInitialized { get; internal set; }
        [field: NonSerialized] public bool IsDeinitializing { get; internal set; }
    }

    public abstract class NetworkBehaviour : MonoBehaviour
    {
        // The NetworkObject on this object or its nearest parent.
        public NetworkObject NetworkObject => GetComponentInParent<NetworkObject>(true);
        public int ObjectId => NetworkObject != null ? NetworkObject.ObjectId : -1;
        public bool IsSpawned => NetworkObject != null && NetworkObject.IsSpawned;
        public bool IsServerInitialized => NetworkObject != null && NetworkObject.IsServerInitialized;
        public bool IsClientInitialized => NetworkObject != null && NetworkObject.IsClientInitialized;
        public bool IsDeinitializing => NetworkObject != null && NetworkObject.IsDeinitializing;

        public virtual void OnStartServer() { }
        public virtual void OnStartClient() { }
        public virtual void OnStopServer() { }
        public virtual void OnStopClient() { }
    }
}

namespace FishNet.Object.Synchronizing.Internal
{
    // Named by a plug-in using; base of SyncVar.
    public abstract class SyncBase { }
}

namespace FishNet.Object.Synchronizing
{
    // A value with a change callback. The host raises OnChange once per change, with asServer = true.
    public class SyncVar<T> : Internal.SyncBase, ICloneable
    {
        public delegate void OnChanged(T prev, T next, bool asServer);
        public event OnChanged OnChange;
        private T _value;

        public SyncVar() { }
        public SyncVar(T initialValue) => _value = initialValue;

        public T Value
        {
            get => _value;
            set
            {
                if (EqualityComparer<T>.Default.Equals(_value, value))
                    return;
                T prev = _value;
                _value = value;
                OnChange?.Invoke(prev, value, true);
            }
        }

        // Instantiate gives each clone its own SyncVar: the value only, no subscribers.
        public object Clone() => new SyncVar<T>(_value);
    }
}

namespace FishNet.Object.Prediction
{
    // Named by a plug-in using only.
    public interface IReplicateData { }
}

namespace FishNet.Observing
{
    public class NetworkObserver : MonoBehaviour { }
}

namespace FishNet.Transporting
{
    public enum Channel { Reliable, Unreliable }
}

namespace FishNet.Connection
{
    public class NetworkConnection
    {
        public int ClientId { get; set; }
    }
}

namespace FishNet.Broadcast
{
    // Named by a plug-in using only.
    public interface IBroadcast { }
}

namespace FishNet.Component.Animating
{
    // Named by a plug-in using only.
    public class NetworkAnimator : FishNet.Object.NetworkBehaviour { }
}

namespace FishNet.Serializing
{
    // Named by plug-in usings only.
    public class Reader { }
    public class Writer { }
}

namespace FishNet.Serializing.Helping
{
    // Named by a plug-in using only.
    public class NotSerializerAttribute : Attribute { }
}
