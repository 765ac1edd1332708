// Stand-in for the game's content: item, weapon, creature, bait and dead-player prefabs built in code, and the game's managers.
using System.Collections.Generic;
using FishNet.Managing;
using FishNet.Object;
using FishNet.Object.Synchronizing;
using UnityEngine;

public static class CatalogContent
{
    private static readonly (string Name, int Cost, int Damage, int Count, float Speed, float Spread, float Range,
        float Rate, int Magazine, float Reload, string Sound, int Sounds)[] Guns =
    {
        ("Pistol", 150, 22, 1, 110f, 1f, 40f, 3f, 12, 1.2f, "PistolShot", 3),
        ("Shotgun", 400, 12, 8, 90f, 6f, 60f, 1f, 6, 2.5f, "ShotgunShot", 2),
        ("SMG", 700, 14, 1, 130f, 3f, 90f, 10f, 30, 1.8f, "SmgShot", 4),
        ("Assault Rifle", 1200, 20, 1, 180f, 1.5f, 150f, 7f, 25, 2.2f, "RifleShot", 3),
        ("Sniper Rifle", 2000, 85, 1, 300f, 0.2f, 300f, 0.7f, 5, 3f, "SniperShot", 2)
    };

    // Layers must be defined before the build (the world builder does it).
    public static void Build(Transform prefabRoot, Player playerPrefab, NetworkManager manager)
    {
        ProjectileType bullet = ScriptableObject.CreateInstance<ProjectileType>();
        bullet.name = "Bullet";
        bullet.WidthRadius = 0.05f;
        foreach (var gun in Guns)
            MakeWeapon(prefabRoot, manager, gun, bullet);

        Creature fish = MakeCreature(prefabRoot, manager, "Fish", 30, 40, CreatureBossType.None, new Vector3(0.2f, 0.25f, 0.7f));
        MakeCreature(prefabRoot, manager, "Sea Serpent", 600, 800, CreatureBossType.Giant, new Vector3(1.2f, 1.2f, 6f));
        MakeItem<Item>(prefabRoot, manager, "Crate", 20, new Vector3(0.6f, 0.6f, 0.6f), 8f);
        MakeItem<Item>(prefabRoot, manager, "Gold Bar", 120, new Vector3(0.3f, 0.1f, 0.15f), 2f);
        BaitInfo[] baits = { MakeBait("Worm", fish, 1f), MakeBait("Shrimp", fish, 2f) };
        DeadPlayer deadPlayer = MakeDeadPlayer(prefabRoot, manager);

        AudioManager.AddClip("Hitmarker");
        for (int n = 1; n <= 3; n++)
            AudioManager.AddClip("ItemHitWaterMedium_V" + n);

        // The managers wake together once GameInfo knows its prefabs; GameInfo last, so its catalog sees the rest.
        GameObject managers = new GameObject("Game Managers");
        managers.SetActive(false);
        NetworkObject networkObject = managers.AddComponent<NetworkObject>();
        managers.AddComponent<ItemManager>();
        managers.AddComponent<CreatureManager>();
        managers.AddComponent<AudioManager>();
        managers.AddComponent<VFXManager>();
        managers.AddComponent<ItemUI>();
        managers.AddComponent<SaveManager>();
        managers.AddComponent<ProjectileManager>();
        GameInfo gameInfo = managers.AddComponent<GameInfo>();
        gameInfo._playerPrefab = playerPrefab;
        gameInfo._deadPlayerPrefab = deadPlayer;
        gameInfo._baits = baits;
        managers.SetActive(true);
        if (manager.IsServerStarted)
            manager.ServerManager.Spawn(networkObject);
    }

    private static int Layer(string name) => Mathf.Max(0, LayerMask.NameToLayer(name));

    private static GameObject Child(Transform parent, string name, Vector3 localPosition, int layer = 0)
    {
        var go = new GameObject(name) { layer = layer };
        go.transform.SetParent(parent, false);
        go.transform.localPosition = localPosition;
        return go;
    }

    // A collider-free primitive shape as the visual.
    private static Renderer Model(Transform parent, string name, PrimitiveType shape, Vector3 localPosition, Vector3 scale)
    {
        GameObject go = GameObject.CreatePrimitive(shape);
        go.name = name;
        go.transform.SetParent(parent, false);
        go.transform.localPosition = localPosition;
        go.transform.localScale = scale;
        if (go.GetComponent<Collider>())
            Object.DestroyImmediate(go.GetComponent<Collider>());
        return go.GetComponent<Renderer>();
    }

    // A networked item: body, box collider, trigger pick-up box and a model, filed under the Items resources.
    private static T MakeItem<T>(Transform root, NetworkManager manager, string name, int worth, Vector3 size, float mass)
        where T : Item
    {
        GameObject go = Child(root, name, Vector3.zero, Layer("Item"));
        NetworkObject networkObject = go.AddComponent<NetworkObject>();
        go.AddComponent<Rigidbody>().mass = mass;
        go.AddComponent<RigidbodySync>();
        BoxCollider body = go.AddComponent<BoxCollider>();
        body.size = size;
        BoxCollider pickUp = Child(go.transform, "Pick Up", Vector3.zero, Layer("Item")).AddComponent<BoxCollider>();
        pickUp.size = size + Vector3.one * 0.2f;
        pickUp.isTrigger = true;
        T item = go.AddComponent<T>();
        item._worth = worth;
        item._pickUpCollider = pickUp;
        item._worldColliders = new Collider[] { body };
        item._renderers = new List<Renderer> { Model(go.transform, "Model", PrimitiveType.Cube, Vector3.zero, size) };
        manager.SpawnablePrefabs.AddObject(networkObject, true);
        Resources.Register("Items", item);
        return item;
    }

    private static void MakeWeapon(Transform root, NetworkManager manager,
        (string Name, int Cost, int Damage, int Count, float Speed, float Spread, float Range, float Rate, int Magazine,
            float Reload, string Sound, int Sounds) gun, ProjectileType type)
    {
        Weapon weapon = MakeItem<Weapon>(root, manager, gun.Name, gun.Cost / 2, new Vector3(0.1f, 0.2f, 0.5f), 2f);
        weapon._cost = gun.Cost;
        weapon._heldPos = new Vector3(0.25f, -0.25f, 0.5f);

        // The first-person model, shown while held: gun, fire point, hands mesh and hand models.
        GameObject inHand = Child(weapon.transform, "In Hand", Vector3.zero);
        inHand.SetActive(false);
        inHand.AddComponent<Animation>();
        Model(inHand.transform, "Gun", PrimitiveType.Cube, Vector3.zero, new Vector3(0.08f, 0.15f, 0.45f));
        Transform firePoint = Child(inHand.transform, "Fire Point", new Vector3(0f, 0.05f, 0.3f)).transform;
        GameObject hands = Child(inHand.transform, "Hands", Vector3.zero);
        weapon.HandsMesh = hands.AddComponent<SkinnedMeshRenderer>();
        weapon.HandModelRight = Model(inHand.transform, "Hand Right", PrimitiveType.Sphere, new Vector3(0.05f, -0.08f, -0.1f),
            Vector3.one * 0.08f).transform;
        weapon.HandModelLeft = Model(inHand.transform, "Hand Left", PrimitiveType.Sphere, new Vector3(-0.05f, -0.05f, 0.15f),
            Vector3.one * 0.08f).transform;
        weapon._inHandHolder = inHand;

        WeaponAttachments attachments = weapon.gameObject.AddComponent<WeaponAttachments>();
        attachments.FirePoint = firePoint;
        attachments.FireSound = gun.Sound;
        attachments.FireSoundCount = gun.Sounds;
        attachments.FireSoundVolume = 0.9f;
        weapon._attachments = attachments;
        for (int n = 1; n <= gun.Sounds; n++)
            AudioManager.AddClip(gun.Sound + n);

        WeaponInfo info = ScriptableObject.CreateInstance<WeaponInfo>();
        info.name = gun.Name;
        info.Weapon = weapon;
        info.ProjectileType = type;
        info.ProjectileDamage = gun.Damage;
        info.ProjectileSpeed = gun.Speed;
        info.ProjectileCount = gun.Count;
        info.Spread = gun.Spread;
        info.Range = gun.Range;
        info.FireRate = gun.Rate;
        info.MagazineSize = gun.Magazine;
        info.ReloadTime = gun.Reload;
        info.EmptyReloadTime = gun.Reload + 0.6f;
        weapon._weaponInfo = info;
    }

    private static Creature MakeCreature(Transform root, NetworkManager manager, string name, int worth, int hp,
        CreatureBossType bossType, Vector3 size)
    {
        Creature creature = MakeItem<Creature>(root, manager, name, worth, size, size.x * size.y * size.z * 400f);
        creature._creature = creature;
        creature._maxHp = hp;
        creature._hp = new SyncVar<int>(hp);
        creature._bossType = bossType;
        creature._headPos = size.z * 0.4f;
        creature._heldRot = new Vector3(0f, 90f, 0f);
        creature._eatPos = creature._heldPos + new Vector3(0f, 0.1f, -0.2f);
        creature._eatRot = new Vector3(0f, 90f, -20f);
        creature._extraRigs = new[] { creature.gameObject.AddComponent<ItemExtraRigidbody>() };
        return creature;
    }

    private static BaitInfo MakeBait(string name, Creature catchable, float weight)
    {
        Fishable fishable = ScriptableObject.CreateInstance<Fishable>();
        fishable.name = catchable.name;
        fishable._itemToSpawn = catchable;
        BaitInfo bait = ScriptableObject.CreateInstance<BaitInfo>();
        bait.name = name;
        bait._itemWeights.Add(new ItemInfoWeight { fishable = fishable, _weight = weight });
        return bait;
    }

    // The dead-player prefab: a body with a small ragdoll skeleton under "Character" and the player's renderer names.
    private static DeadPlayer MakeDeadPlayer(Transform root, NetworkManager manager)
    {
        GameObject go = Child(root, "Dead Player", Vector3.zero, Layer("Item"));
        NetworkObject networkObject = go.AddComponent<NetworkObject>();
        Rigidbody rig = go.AddComponent<Rigidbody>();
        rig.mass = 60f;
        rig.linearDamping = 0.4f;
        rig.angularDamping = 1.5f;
        rig.collisionDetectionMode = CollisionDetectionMode.ContinuousDynamic;
        rig.maxAngularVelocity = 20f;
        rig.maxDepenetrationVelocity = 4f;
        RigidbodySync sync = go.AddComponent<RigidbodySync>();
        CapsuleCollider pickUp = go.AddComponent<CapsuleCollider>();
        pickUp.center = new Vector3(0f, 0.9f, 0f);
        pickUp.height = 1.9f;
        pickUp.radius = 0.35f;
        pickUp.isTrigger = true;
        DeadPlayer dead = go.AddComponent<DeadPlayer>();

        Transform character = Child(go.transform, "Character", Vector3.zero).transform;
        var bones = new Dictionary<string, Rigidbody>();
        var bodies = new List<Rigidbody>();
        var colliders = new List<Collider>();
        var extraRigs = new List<ItemExtraRigidbody>();
        var floats = new List<FloatInfo>();
        foreach (var (name, parent, position, radius, height, direction) in new (string, string, Vector3, float, float, int)[]
        {
            ("Hips", null, new Vector3(0f, 0.95f, 0f), 0.15f, 0.3f, 0),
            ("Spine", "Hips", new Vector3(0f, 0.25f, 0f), 0.17f, 0.45f, 1),
            ("Head", "Spine", new Vector3(0f, 0.45f, 0f), 0.12f, 0.25f, 1),
            ("Arm.L", "Spine", new Vector3(-0.25f, 0.3f, 0f), 0.06f, 0.55f, 0),
            ("Arm.R", "Spine", new Vector3(0.25f, 0.3f, 0f), 0.06f, 0.55f, 0),
            ("Leg.L", "Hips", new Vector3(-0.1f, -0.45f, 0f), 0.08f, 0.85f, 1),
            ("Leg.R", "Hips", new Vector3(0.1f, -0.45f, 0f), 0.08f, 0.85f, 1)
        })
        {
            GameObject bone = Child(parent == null ? character : bones[parent].transform, name, position, Layer("ItemPart"));
            Rigidbody body = bone.AddComponent<Rigidbody>();
            body.mass = rig.mass / 7f;
            CapsuleCollider collider = bone.AddComponent<CapsuleCollider>();
            collider.radius = radius;
            collider.height = height;
            collider.direction = direction;
            CharacterJoint joint = bone.AddComponent<CharacterJoint>();
            joint.connectedBody = parent == null ? rig : bones[parent];
            extraRigs.Add(bone.AddComponent<ItemExtraRigidbody>());
            bones[name] = body;
            bodies.Add(body);
            colliders.Add(collider);
            floats.Add(new FloatInfo { _rig = body });
        }

        var renderers = new List<Renderer>();
        foreach (string part in new[] { "CharacterBody", "Outfit", "Hat", "Accessory", "LeftHand", "RightHand" })
        {
            SkinnedMeshRenderer renderer = Child(character, part, Vector3.zero).AddComponent<SkinnedMeshRenderer>();
            renderer.rootBone = bones["Hips"].transform;
            renderer.bones = bodies.ConvertAll(body => body.transform).ToArray();
            renderers.Add(renderer);
        }

        dead._bodyRenderer = (SkinnedMeshRenderer)renderers[0];
        dead._maxVel = 20f;
        dead._buoyancy = 14f;
        dead._heldPos = new Vector3(0.2f, -0.6f, 0.9f);
        dead._heldRot = new Vector3(0f, 90f, 0f);
        dead._overridePlayerVelAmount = true;
        dead._playerVelAmount = 0.5f;
        dead._holdBobMulti = 0.6f;
        dead._otherRigForBird = bones["Hips"];
        dead._caughtOffset = new Vector3(0f, -0.9f, 0f);
        dead._pickUpCollider = pickUp;
        dead._worldColliders = colliders.ToArray();
        dead._extraRigs = extraRigs.ToArray();
        dead._floatInfos = floats.ToArray();
        dead._renderers = renderers;
        sync._extraHinges = bodies.ToArray();
        sync._hingeDirection = RigidbodySync.HingeDirection.Free;
        manager.SpawnablePrefabs.AddObject(networkObject, true);
        return dead;
    }
}
