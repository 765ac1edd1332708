// Stand-in for the game's server object, water, island, spawn point, shader and skin helpers, and shop entries.
using System.Collections.Generic;
using FishNet;
using FishNet.Connection;
using FishNet.Object;
using FishNet.Transporting;
using UnityEngine;

public class Server : NetworkBehaviour
{
    public struct PosRot
    {
        public Vector3 Pos;
        public Vector2 CamAngles;
        public bool Relative;
        public bool Teleport;
        public Channel Channel;
    }

    public static Server Instance;

    // The last position each player sent.
    public readonly Dictionary<Player, PosRot> PlayerPosRots = new Dictionary<Player, PosRot>();

    private void Awake() => Instance = this;

    private void OnDestroy()
    {
        if (Instance == this)
            Instance = null;
    }

    public void Spawn(GameObject go) => InstanceFinder.ServerManager.Spawn(go);

    public void Despawn(GameObject go) => InstanceFinder.ServerManager.Despawn(go);

    public void UpdatePlayerPosRot(Player player, Vector3 pos, Vector2 camAngles, bool relative, bool teleport, Channel channel)
    {
        PlayerPosRots[player] = new PosRot { Pos = pos, CamAngles = camAngles, Relative = relative, Teleport = teleport, Channel = channel };
    }

    // The server side of the player-hit call.
    public void RpcLogic___HitPlayer___2449261505(Player player, int damage, Vector3 force, Vector3 point, byte type, NetworkConnection conn)
    {
        if (player && player.Vitals)
            player.Vitals.Damage(damage, force);
    }
}

// A flat sea at WaterHeight.
public static class WaterManager
{
    public static float WaterHeight;
    public static float BoatWaterForce = 12f;

    public static float GetWaterHeight(Vector3 position) => WaterHeight;

    public static bool IsUnderWater(Vector3 position) => position.y < GetWaterHeight(position);

    // Whether the point is in the water, and its depth.
    public static KeyValuePair<bool, float> GetWaterInfo(Vector3 position)
    {
        float depth = GetWaterHeight(position) - position.y;
        return new KeyValuePair<bool, float>(depth > 0f, depth);
    }
}

// The loaded island; its children hold the island's colliders on the "Level" layer.
public class Island : MonoBehaviour
{
    public static Island CurIsland;
    public static Vector3 IslandPos;

    private void Awake()
    {
        CurIsland = this;
        IslandPos = transform.position;
    }

    private void OnDestroy()
    {
        if (CurIsland == this)
            CurIsland = null;
    }
}

public static class IslandManager
{
    public static bool IsLoading;
}

public static class SpawnManager
{
    public static Vector3 BoatSpawnPos;
}

public static class ShaderManager
{
    public static readonly int PlayerSkinID = Shader.PropertyToID("_SkinColor");
    public static readonly int PlayerPrimaryColorID = Shader.PropertyToID("_PrimaryColor");
    public static readonly int PlayerSecondColorID = Shader.PropertyToID("_SecondColor");
    public static readonly int PlayerThirdColorID = Shader.PropertyToID("_ThirdColor");

    // Player colours are palette coordinates set on the renderer's own material.
    public static void SetPlayerColors(Renderer renderer, Vector3 skin, Vector3 primary, Vector3 second, Vector3 third)
    {
        Material material = renderer.material;
        material.SetVector(PlayerSkinID, skin);
        material.SetVector(PlayerPrimaryColorID, primary);
        material.SetVector(PlayerSecondColorID, second);
        material.SetVector(PlayerThirdColorID, third);
    }

    public static void ApplyItemSkin(BoatSkin skin, Renderer renderer, bool instanceMaterial)
    {
        if (skin == null || !renderer || !skin.Material)
            return;
        renderer.sharedMaterial = instanceMaterial ? new Material(skin.Material) : skin.Material;
    }
}

// The clothing meshes; Seen* flags have one entry per mesh.
public static class SkinManager
{
    public static bool[] SeenOutfits = { true, true, false };
    public static bool[] SeenHats = { true, false, false };
    public static bool[] SeenAccesories = { true, true, false };
    private static Mesh[] _outfits, _hats, _accessories;

    public static Mesh GetOutfit(byte index) => Get(ref _outfits, "Outfit", SeenOutfits.Length, index);
    public static Mesh GetHat(byte index) => Get(ref _hats, "Hat", SeenHats.Length, index);
    public static Mesh GetAccessory(byte index) => Get(ref _accessories, "Accessory", SeenAccesories.Length, index);

    private static Mesh Get(ref Mesh[] meshes, string prefix, int count, byte index)
    {
        if (meshes == null || !meshes[0])
        {
            meshes = new Mesh[count];
            for (int i = 0; i < count; i++)
                meshes[i] = new Mesh { name = prefix + i };
        }
        return index < meshes.Length ? meshes[index] : null;
    }
}

public class Purchasable : MonoBehaviour
{
    internal int _customCost;
}

public class MotorPurchasable : Purchasable
{
    internal byte _motorIndex;
}
