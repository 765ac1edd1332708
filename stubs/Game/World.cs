// Stand-in for the game's scene content, built in code: network host, server, island, boat and player prefabs, shop, and the local player on their boat.
using System.Collections.Generic;
using FishNet.Managing;
using FishNet.Managing.Timing;
using FishNet.Object;
using UnityEngine;

public static class GameWorld
{
    public static Boat PlayerBoat;
    public static Boat BoatPrefab;
    public static Island Island;

    public static void Build(Vector3 localPlayerPosition)
    {
        ResetStatics();
        LayerMask.DefineLayer(6, "Level");
        LayerMask.DefineLayer(7, "NPC");
        LayerMask.DefineLayer(8, "ItemPart");
        LayerMask.DefineLayer(9, "Item");
        LayerMask.DefineLayer(10, "Player");
        LayerMask.DefineLayer(11, "Boat");

        GameObject managerObject = new GameObject("NetworkManager");
        managerObject.AddComponent<TimeManager>();
        NetworkManager manager = managerObject.AddComponent<NetworkManager>();
        manager.StartHost();

        GameObject serverObject = new GameObject("Server");
        serverObject.AddComponent<NetworkObject>();
        serverObject.AddComponent<Server>();
        manager.ServerManager.Spawn(serverObject);

        Island = BuildIsland();
        SpawnManager.BoatSpawnPos = new Vector3(0f, 0.3f, -90f);

        GameObject prefabRoot = new GameObject("Prefabs");
        prefabRoot.SetActive(false);
        BoatPrefab = BuildBoatPrefab(prefabRoot.transform);
        manager.SpawnablePrefabs.AddObject(BoatPrefab.GetComponent<NetworkObject>());
        Player playerPrefab = BuildPlayerPrefab(prefabRoot.transform);
        manager.SpawnablePrefabs.AddObject(playerPrefab.GetComponent<NetworkObject>());
        BuildMotorShop();
        CatalogContent.Build(prefabRoot.transform, playerPrefab, manager);
        AudioManager.AddClip("MotorStart");
        AudioManager.AddClip("MotorStop");

        Player player = Object.Instantiate(playerPrefab, localPlayerPosition, Quaternion.identity);
        player.name = "Player";
        Server.Instance.Spawn(player.gameObject);
        Vector3 boatPosition = new Vector3(localPlayerPosition.x, SpawnManager.BoatSpawnPos.y, localPlayerPosition.z);
        PlayerBoat = Object.Instantiate(BoatPrefab, boatPosition, Quaternion.identity);
        PlayerBoat.name = "Player Boat";
        Server.Instance.Spawn(PlayerBoat.gameObject);
        PlayerBoat._boatUnlocked.Value = true;
    }

    private static void ResetStatics()
    {
        Player.LocalPlayer = null;
        PlayerManager.Players.Clear();
        BoatManager.SetBoat(null, null);
        Boat.IsDrivingLocally = false;
        Boat.WantToDrive = false;
        IslandManager.IsLoading = false;
        WaterManager.WaterHeight = 0f;
        WaterManager.BoatWaterForce = 12f;
    }

    // A 200 x 160 island whose top stands 2 m above the water.
    private static Island BuildIsland()
    {
        GameObject island = new GameObject("Island");
        island.transform.position = Vector3.zero;
        GameObject ground = Child(island.transform, "Ground", new Vector3(0f, -8f, 0f), LayerMask.NameToLayer("Level"));
        ground.AddComponent<BoxCollider>().size = new Vector3(200f, 20f, 160f);
        return island.AddComponent<Island>();
    }

    private static void BuildMotorShop()
    {
        GameObject shop = new GameObject("Motor Shop");
        for (byte tier = 1; tier <= 2; tier++)
        {
            MotorPurchasable entry = Child(shop.transform, "Motor " + tier, Vector3.zero).AddComponent<MotorPurchasable>();
            entry._motorIndex = tier;
            entry._customCost = tier == 1 ? 300 : 700;
        }
    }

    private static Boat BuildBoatPrefab(Transform parent)
    {
        int boatLayer = LayerMask.NameToLayer("Boat");
        GameObject root = Child(parent, "Boat", Vector3.zero);
        root.AddComponent<NetworkObject>();
        Boat boat = root.AddComponent<Boat>();

        // The simulated hull: kinematic until the server starts it, with a force point at each corner.
        boat.HiddenPhysicsRig = Child(root.transform, "HiddenPhysicsRig", Vector3.zero).AddComponent<Rigidbody>();
        boat.HiddenPhysicsRig.mass = 100f;
        boat.HiddenPhysicsRig.linearDamping = 0.5f;
        boat.HiddenPhysicsRig.angularDamping = 20f;
        boat.HiddenPhysicsRig.isKinematic = true;
        boat._forcePoints = new Transform[4];
        for (int i = 0; i < 4; i++)
        {
            Vector3 corner = new Vector3(i < 2 ? -2.2f : 2.2f, -0.1f, i % 2 == 0 ? -0.9f : 0.9f);
            boat._forcePoints[i] = Child(boat.HiddenPhysicsRig.transform, "ForcePoint " + i, corner).transform;
        }

        // The visual rig, and beside it the visible hull that follows it: with no rigidbody above the hull,
        // hits on its parts report their own transforms.
        boat.VisualPhysicsRig = Child(root.transform, "VisualPhysicsRig", Vector3.zero).AddComponent<Rigidbody>();
        boat.VisualPhysicsRig.isKinematic = true;
        Transform hull = Child(root.transform, "VisualBoat", Vector3.zero, boatLayer, "Boat").transform;
        boat.VisualBoat = hull;
        HullCollider(hull.gameObject);

        boat.SkinPreset = ScriptableObject.CreateInstance<BoatSkinPreset>();
        boat.SkinPreset.Skins.Add(new BoatSkin { Name = "Red", Material = ColoredMaterial("Boat Red", new Color(0.6f, 0.1f, 0.1f)) });
        boat.SkinPreset.Skins.Add(new BoatSkin { Name = "Blue", Material = ColoredMaterial("Boat Blue", new Color(0.1f, 0.3f, 0.7f)) });
        MeshRenderer hullRenderer = hull.gameObject.AddComponent<MeshRenderer>();
        hullRenderer.sharedMaterial = boat.SkinPreset.Skins[0].Material;
        boat._skinRenderer = hullRenderer;
        Child(hull, "WaterMask", Vector3.zero).AddComponent<MeshRenderer>().sharedMaterial =
            new Material(Shader.Find("Custom/DepthMaskShader"));

        // The helm near the stern (local +X), facing the bow.
        boat.DriverPos = Child(hull, "DriverPos", new Vector3(1.6f, 0.58f, 0f)).transform;
        boat.DriverPos.localRotation = Quaternion.Euler(0f, -90f, 0f);
        GameObject helm = Child(hull, "Helm", new Vector3(1.2f, 1.65f, 0f), boatLayer, "Boat");
        helm.AddComponent<BoxCollider>().size = new Vector3(0.3f, 0.3f, 0.5f);
        boat._boatInteractable = helm.AddComponent<BoatInteractable>();
        boat.HandTransformsRight = Grip(helm.transform, 0.18f);
        boat.HandTransformsLeft = Grip(helm.transform, -0.18f);

        // Three motor tiers on the stern, each with its propeller under the waterline.
        for (int tier = 0; tier < 3; tier++)
        {
            BoatMotor motor = Child(hull, "Motor " + tier, new Vector3(2.9f, 0.2f, 0f)).AddComponent<BoatMotor>();
            motor.Propeller = Child(motor.transform, "Propeller", new Vector3(0.1f, -0.8f, 0f)).transform;
            motor.Force = 600f + 200f * tier;
            motor.MotorStartSoundName = "MotorStart";
            motor.MotorStopSoundName = "MotorStop";
            motor.MotorStartDelay = 0.5f;
            motor.MotorSounds = new[] { LoopSource(motor.gameObject, "MotorLoop") };
            motor.MotorIdleSounds = new[] { LoopSource(motor.gameObject, "MotorIdle") };
            boat._motors.Add(motor);
        }

        GameObject trigger = Child(hull, "BoatTrigger", Vector3.zero, 2);
        BoxCollider triggerBox = trigger.AddComponent<BoxCollider>();
        triggerBox.isTrigger = true;
        triggerBox.size = new Vector3(5.8f, 3f, 2.4f);
        triggerBox.center = new Vector3(0f, 1.4f, 0f);
        boat.BoatTrigger = trigger.AddComponent<BoatTrigger>();

        // Deck colliders for walkers and for items, moved by UpdateCollider.
        boat._dynamicObjectColsHolder = Child(root.transform, "DynamicObjectCols", Vector3.zero).transform;
        boat._dynamicObjectCols = new Collider[] { HullCollider(Child(boat._dynamicObjectColsHolder, "Deck", Vector3.zero, boatLayer, "Boat")) };
        boat._itemColsHolder = Child(root.transform, "ItemCols", Vector3.zero, boatLayer, "Boat").AddComponent<Rigidbody>();
        boat._itemColsHolder.isKinematic = true;
        HullCollider(Child(boat._itemColsHolder.transform, "ItemDeck", Vector3.zero, boatLayer, "Boat"));
        return boat;
    }

    // The hull box: 5.6 long, deck top 0.5 above the origin.
    private static BoxCollider HullCollider(GameObject gameObject)
    {
        BoxCollider box = gameObject.AddComponent<BoxCollider>();
        box.size = new Vector3(5.6f, 0.9f, 2.2f);
        box.center = new Vector3(0f, 0.05f, 0f);
        return box;
    }

    private static HandTransforms Grip(Transform helm, float side)
    {
        HandTransforms grip = Child(helm, side > 0f ? "GripRight" : "GripLeft", Vector3.zero).AddComponent<HandTransforms>();
        grip.Exists = true;
        grip.Parent = helm;
        grip.HandPos = new Vector3(0f, 0f, side);
        grip.HandRot = Quaternion.Euler(0f, -90f, 90f * Mathf.Sign(side));
        grip.FingerRots = new[] { Quaternion.Euler(60f, 0f, 0f), Quaternion.Euler(30f, 0f, 20f) };
        return grip;
    }

    private static AudioSource LoopSource(GameObject owner, string clipName)
    {
        AudioSource source = owner.AddComponent<AudioSource>();
        source.clip = AudioClip.Create(clipName, 44100, 1, 44100, false);
        source.loop = true;
        source.maxDistance = 40f;
        return source;
    }

    private static Player BuildPlayerPrefab(Transform parent)
    {
        GameObject root = Child(parent, "Player", Vector3.zero, LayerMask.NameToLayer("Player"), "Player");
        root.AddComponent<NetworkObject>();
        Player player = root.AddComponent<Player>();
        player.Movement = root.AddComponent<PlayerMovement>();
        player.Inventory = root.AddComponent<PlayerInventory>();
        player.Holding = root.AddComponent<PlayerHolding>();
        player.Vitals = root.AddComponent<PlayerVitals>();
        player.Other = root.AddComponent<PlayerOther>();
        root.AddComponent<PlayerPunching>()._player = player;

        CapsuleCollider body = Child(root.transform, "Body", Vector3.zero, root.layer, "Player").AddComponent<CapsuleCollider>();
        body.center = new Vector3(0f, 0.9f, 0f);
        body.height = 1.8f;
        body.radius = 0.3f;
        body.direction = 1;

        GameObject camera = Child(root.transform, "Camera", new Vector3(0f, 1.6f, 0f), 0, "MainCamera");
        camera.AddComponent<Camera>();
        player.CamObject = camera.transform;
        player.Other.CamProxy = Child(root.transform, "CamProxy", new Vector3(0f, 1.6f, 0f)).transform;

        // The skeleton: Armature > Hips > Spine > Chest > (Shoulder > UpperArm > Forearm > Hand > two fingers) x2, Head.
        List<Transform> bones = new List<Transform>();
        Transform armature = Bone(root.transform, "Armature", Vector3.zero, bones);
        Transform chest = Bone(Bone(Bone(armature, "Hips", new Vector3(0f, 0.95f, 0f), bones), "Spine", new Vector3(0f, 0.15f, 0f), bones),
            "Chest", new Vector3(0f, 0.2f, 0f), bones);
        player.Arms = root.AddComponent<PlayerArms>();
        player.Hands = root.AddComponent<PlayerHands>();
        player.Arms._ikRight = Arm(chest, "_R", 1f, bones);
        player.Arms._ikLeft = Arm(chest, "_L", -1f, bones);
        player.Hands.HandBoneRight = player.Arms._ikRight.transform;
        player.Hands.HandBoneLeft = player.Arms._ikLeft.transform;
        Bone(chest, "Head", new Vector3(0f, 0.25f, 0f), bones);

        player.Skin = root.AddComponent<PlayerSkin>();
        Material material = new Material(Shader.Find("Custom/Player")) { name = "Player" };
        player.Skin._bodyRenderer = SkinPart(root.transform, "CharacterBody", new Mesh { name = "CharacterBody" }, material, armature, bones);
        player.Skin._leftHand = SkinPart(root.transform, "LeftHand", new Mesh { name = "LeftHand" }, material, armature, bones);
        player.Skin._rightHand = SkinPart(root.transform, "RightHand", new Mesh { name = "RightHand" }, material, armature, bones);
        player.Skin._outfitRenderer = SkinPart(root.transform, "Outfit", SkinManager.GetOutfit(0), material, armature, bones);
        player.Skin._hatRenderer = SkinPart(root.transform, "Hat", SkinManager.GetHat(0), material, armature, bones);
        player.Skin._accessoryRenderer = SkinPart(root.transform, "Accessory", SkinManager.GetAccessory(0), material, armature, bones);
        return player;
    }

    // One arm hanging down, with an IK solver on the hand, its target at the rest pose and a pole behind the elbow.
    private static IK Arm(Transform chest, string suffix, float side, List<Transform> bones)
    {
        Transform shoulder = Bone(chest, "Shoulder" + suffix, new Vector3(0.12f * side, 0.15f, 0f), bones);
        Transform upperArm = Bone(shoulder, "UpperArm" + suffix, new Vector3(0.08f * side, 0f, 0f), bones);
        Transform hand = Bone(Bone(upperArm, "Forearm" + suffix, new Vector3(0f, -0.28f, 0f), bones), "Hand" + suffix,
            new Vector3(0f, -0.25f, 0f), bones);
        Bone(hand, "Index" + suffix, new Vector3(0f, -0.08f, 0.02f), bones);
        Bone(hand, "Thumb" + suffix, new Vector3(0.02f * side, -0.05f, 0.03f), bones);

        IK ik = hand.gameObject.AddComponent<IK>();
        ik.Target = Child(chest, "HandTarget" + suffix, chest.InverseTransformPoint(hand.position)).transform;
        ik._pole = Child(chest, "ElbowPole" + suffix, new Vector3(0.3f * side, -0.2f, -0.4f)).transform;
        return ik;
    }

    private static Transform Bone(Transform parent, string name, Vector3 localPosition, List<Transform> bones)
    {
        Transform bone = Child(parent, name, localPosition).transform;
        bones.Add(bone);
        return bone;
    }

    private static SkinnedMeshRenderer SkinPart(Transform root, string name, Mesh mesh, Material material, Transform rootBone,
        List<Transform> bones)
    {
        SkinnedMeshRenderer renderer = Child(root, name, Vector3.zero).AddComponent<SkinnedMeshRenderer>();
        renderer.sharedMesh = mesh;
        renderer.sharedMaterials = new[] { material };
        renderer.rootBone = rootBone;
        renderer.bones = bones.ToArray();
        return renderer;
    }

    private static Material ColoredMaterial(string name, Color color) =>
        new Material(Shader.Find("Custom/Boat")) { name = name, color = color };

    private static GameObject Child(Transform parent, string name, Vector3 localPosition, int layer = 0, string tag = null)
    {
        GameObject child = new GameObject(name);
        child.layer = layer;
        if (tag != null)
            child.tag = tag;
        child.transform.SetParent(parent, false);
        child.transform.localPosition = localPosition;
        return child;
    }
}
