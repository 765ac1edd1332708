/*
 * Turns a held Creature into a floppy corpse that wears a pirate's look. Enable clones the
 * dead-player prefab's top-level bone hierarchy under the creature, freezes its rigidbodies, and
 * strips every script except ItemExtraRigidbody. It then copies the pirate's meshes onto bones
 * with the same names and destroys the pirate visual. ConfigurePhysics overwrites the creature's
 * Rigidbody settings and private Item, Creature and RigidbodySync fields through cached reflection
 * handles, so the creature's existing held, bird-carry and floating code moves the ragdoll. It
 * finishes by re-registering the creature with ItemManager using the ragdoll's colliders. The body
 * array returned by Enable fixes the index order that ResetSpawnMotion, RestorePose and the
 * RigidbodySync hinge arrays all share, so callers keep it and pass it back.
 */
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace Behold.Pirates;

/// <summary>
/// Equips a pirate corpse into native Creature fields to reuse held and water movement.
/// </summary>
internal static class PirateRagdoll
{
    /// <summary>
    /// Reflection handles are resolved once, when the class is first used. Every GetValue or
    /// SetValue below depends on these exact member names existing on the game types.
    /// </summary>
    private static readonly FieldInfo DeadPlayerBodyRendererField =
        AccessTools.Field(typeof(DeadPlayer), "_bodyRenderer");

    private static readonly FieldInfo DeadPlayerMaxVelocityField =
        AccessTools.Field(typeof(DeadPlayer), "_maxVel");

    private static readonly FieldInfo ItemRenderersField =
        AccessTools.Field(typeof(Item), "_renderers");

    private static readonly FieldInfo ItemWorldCollidersField =
        AccessTools.Field(typeof(Item), "_worldColliders");

    private static readonly FieldInfo ItemExtraRigsField =
        AccessTools.Field(typeof(Item), "_extraRigs");

    private static readonly FieldInfo ItemPickupColliderField =
        AccessTools.Field(typeof(Item), "_pickUpCollider");

    private static readonly FieldInfo ItemFloatInfosField =
        AccessTools.Field(typeof(Item), "_floatInfos");

    private static readonly FieldInfo ItemBuoyancyField =
        AccessTools.Field(typeof(Item), "_buoyancy");

    private static readonly FieldInfo ItemHeldPositionField =
        AccessTools.Field(typeof(Item), "_heldPos");

    private static readonly FieldInfo ItemHeldRotationField =
        AccessTools.Field(typeof(Item), "_heldRot");

    private static readonly FieldInfo ItemBirdRigidbodyField =
        AccessTools.Field(typeof(Item), "_otherRigForBird");

    private static readonly FieldInfo ItemBirdCaughtOffsetField =
        AccessTools.Field(typeof(Item), "_caughtOffset");

    private static readonly FieldInfo CreatureEatPositionField =
        AccessTools.Field(typeof(Creature), "_eatPos");

    private static readonly FieldInfo CreatureEatRotationField =
        AccessTools.Field(typeof(Creature), "_eatRot");

    private static readonly FieldInfo ItemOverridePlayerVelocityField =
        AccessTools.Field(typeof(Item), "_overridePlayerVelAmount");

    private static readonly FieldInfo ItemPlayerVelocityAmountField =
        AccessTools.Field(typeof(Item), "_playerVelAmount");

    private static readonly FieldInfo ItemHoldBobMultiplierField =
        AccessTools.Field(typeof(Item), "_holdBobMulti");

    private static readonly FieldInfo ItemDefaultCollisionModeField =
        AccessTools.Field(typeof(Item), "_defaultColMode");

    /// <summary>
    /// These two handles, and the two ItemExtraRigidbody ones below, write the backing storage of
    /// auto-properties directly rather than going through the properties.
    /// </summary>
    private static readonly FieldInfo ItemDefaultDampingField =
        AccessTools.Field(typeof(Item), "<DefaultDamp>k__BackingField");

    private static readonly FieldInfo ItemDefaultAngularDampingField =
        AccessTools.Field(typeof(Item), "<DefaultAngularDamp>k__BackingField");

    private static readonly FieldInfo ExtraRigOriginalDampingField =
        AccessTools.Field(typeof(ItemExtraRigidbody), "<OrigLinearDamping>k__BackingField");

    private static readonly FieldInfo ExtraRigOriginalAngularDampingField =
        AccessTools.Field(typeof(ItemExtraRigidbody), "<OrigAngularDamping>k__BackingField");

    private static readonly FieldInfo RigidbodySyncExtraHingesField =
        AccessTools.Field(typeof(RigidbodySync), "_extraHinges");

    private static readonly FieldInfo RigidbodySyncHingeDirectionField =
        AccessTools.Field(typeof(RigidbodySync), "_hingeDirection");

    private static readonly FieldInfo RigidbodySyncServerHingeAnglesField =
        AccessTools.Field(typeof(RigidbodySync), "_serverExtraHingeAngles");

    private static readonly FieldInfo RigidbodySyncServerHingeRotationsField =
        AccessTools.Field(typeof(RigidbodySync), "_serverExtraHingeRots");

    private static readonly FieldInfo RigidbodySyncFakeVelocityField =
        AccessTools.Field(typeof(RigidbodySync), "_fakeVelocity");

    private static readonly FieldInfo RigidbodySyncFakeAngularVelocityField =
        AccessTools.Field(typeof(RigidbodySync), "_fakeAngularVelocity");

    private static readonly FieldInfo RigidbodySyncVelocitySamplesField =
        AccessTools.Field(typeof(RigidbodySync), "_velSamples");

    private static readonly FieldInfo FloatInfoRigField =
        AccessTools.Field(typeof(FloatInfo), "_rig");

    private static readonly FieldInfo FloatInfoCustomPointField =
        AccessTools.Field(typeof(FloatInfo), "_customPoint");

    /// <summary>
    /// Roll in degrees about the local Z axis. ConfigurePlayerCarryPose applies it ahead of the
    /// dead player's held rotation.
    /// </summary>
    private const float PirateHeldRoll = 90f;

    /// <summary>
    /// Added along local up to the dead player's held position, so a template HeldPos of (0.3,
    /// -0.5, 0.6) becomes (0.3, 0.05, 0.6).
    /// </summary>
    private const float PirateHeldHeightOffset = 0.55f;

    /// <summary>
    /// Added once to each axis of the fitted pickup size, so ragdoll extents of 1 x 0.4 x 0.3
    /// become 1.05 x 0.45 x 0.35.
    /// </summary>
    private const float PickupBoundsPadding = 0.05f;

    /// <summary>
    /// Builds a dead-player ragdoll on the held creature dressed in the pirate's look.
    /// </summary>
    public static Rigidbody[] Enable(PirateCrewHealth pirate, Creature creature)
    {
        // Passes the component's GameObject on, and the other overload destroys that object, so
        // the PirateCrewHealth does not outlive this call.
        return Enable(pirate.gameObject, creature);
    }

    /// <summary>
    /// Clones the dead player's bone hierarchy onto the held creature, applies the pirate's
    /// meshes and materials, and removes the pirate visual.
    /// </summary>
    public static Rigidbody[] Enable(GameObject pirateVisual, Creature creature)
    {
        // Four things must resolve before anything changes: the prefab, its private body renderer,
        // that renderer's root bone, and the root bone's ancestor that sits directly under the
        // prefab root.
        DeadPlayer deadTemplate = GameInfo.DeadPlayerPrefab;
        SkinnedMeshRenderer bodyRenderer = deadTemplate
            ? (SkinnedMeshRenderer)DeadPlayerBodyRendererField.GetValue(deadTemplate)
            : null;
        Transform boneTemplate = bodyRenderer && bodyRenderer.rootBone && deadTemplate
            ? FindTopLevelChild(bodyRenderer.rootBone, deadTemplate.transform)
            : null;
        if (!boneTemplate)
        {
            // On this early return nothing is modified and pirateVisual stays alive. An empty
            // array also makes RestorePose reject any later pose data.
            return new Rigidbody[0];
        }

        // The clone starts unparented. SetParent with worldPositionStays false, followed by
        // copying the local transform, places it under the creature exactly as it sat under the
        // prefab root.
        GameObject boneInstance = Object.Instantiate(boneTemplate.gameObject);
        Transform character = boneInstance.transform;
        // Instantiate appends "(Clone)" to the name. Restoring the plain name matters because
        // CopyBirdCarryPose looks up paths from the creature root that start with this name.
        character.name = boneTemplate.name;
        character.SetParent(creature.transform, false);
        character.localPosition = boneTemplate.localPosition;
        character.localRotation = boneTemplate.localRotation;
        character.localScale = boneTemplate.localScale;

        // Inactive bones are included. Each body starts kinematic and at rest, and this array
        // order is the index order used by pose restore and hinge sync.
        Rigidbody[] bodies = character.GetComponentsInChildren<Rigidbody>(true);
        foreach (Rigidbody body in bodies)
        {
            body.isKinematic = true;
            ResetBody(body);
        }

        // Only ItemExtraRigidbody survives, because RegisterItemPhysics later binds each of those
        // to the creature. Object.Destroy is deferred to the end of the frame.
        foreach (MonoBehaviour behaviour in character.GetComponentsInChildren<MonoBehaviour>(true))
        {
            if (!(behaviour is ItemExtraRigidbody))
            {
                Object.Destroy(behaviour);
            }
        }

        // The appearance must be copied before the pirate visual is destroyed. Physics runs
        // afterwards because joint rewiring and collider registration expect the final hierarchy.
        ApplyPirateAppearance(pirateVisual, character, creature);
        ConfigurePhysics(deadTemplate, creature, character, bodies);
        // The visual is deactivated first so it vanishes at once, since the Destroy that follows
        // only takes effect at the end of the frame.
        pirateVisual.SetActive(false);
        Object.Destroy(pirateVisual);
        return bodies;
    }

    /// <summary>
    /// Finds the generated top-level bone under the dead player's character root.
    /// </summary>
    private static Transform FindTopLevelChild(Transform descendant, Transform root)
    {
        // Climbs until the parent is root. For a root bone at Root/Character/Hips/Spine with root
        // set to Root, this returns Character. It returns null when the walk runs off the top,
        // including when descendant is root itself.
        Transform current = descendant;
        while (current && current.parent != root)
        {
            current = current.parent;
        }

        return current && current.parent == root ? current : null;
    }

    /// <summary>
    /// Clears the synced velocity state and the physical motion of the creature and its ragdoll bodies.
    /// </summary>
    public static void ResetSpawnMotion(Creature creature, Rigidbody[] ragdollBodies)
    {
        // Both the sync component's fake velocities and its velocity sample history are cleared,
        // so leftover motion from before the swap is not replayed.
        RigidbodySync sync = creature.RigidbodySync;
        RigidbodySyncFakeVelocityField.SetValue(sync, Vector3.zero);
        RigidbodySyncFakeAngularVelocityField.SetValue(sync, Vector3.zero);
        object samples = RigidbodySyncVelocitySamplesField.GetValue(sync);
        // The samples collection type is looked up at runtime, and its parameterless Clear is
        // invoked on it.
        AccessTools.Method(samples.GetType(), "Clear").Invoke(samples, null);
        // The creature's main rig is zeroed as well as every ragdoll body. Null entries are
        // tolerated by ResetBody.
        ResetBody(creature.Rig);
        foreach (Rigidbody body in ragdollBodies)
        {
            ResetBody(body);
        }
    }

    /// <summary>
    /// Restores saved root-relative poses onto the ragdoll bodies; returns false when the data is invalid.
    /// </summary>
    public static bool RestorePose(
        Creature creature,
        Rigidbody[] ragdollBodies,
        Vector3[] relativePositions,
        Quaternion[] relativeRotations)
    {
        // The pose arrays must match the body array one to one. An empty body array or a missing
        // root rig rejects the data outright.
        if (!creature.Rig || ragdollBodies == null
            || relativePositions == null
            || relativeRotations == null
            || ragdollBodies.Length == 0
            || relativePositions.Length != ragdollBodies.Length
            || relativeRotations.Length != ragdollBodies.Length)
        {
            return false;
        }

        Rigidbody root = creature.Rig;
        // Every entry is validated before any body moves, so bad data never leaves the ragdoll
        // half restored.
        for (int i = 0; i < ragdollBodies.Length; i++)
        {
            Rigidbody body = ragdollBodies[i];
            Vector3 relativePosition = relativePositions[i];
            Quaternion relativeRotation = relativeRotations[i];
            if (!body
                || !IsFinite(relativePosition)
                || relativePosition.sqrMagnitude > 100f
                || !IsValid(relativeRotation))
            {
                return false;
            }
        }

        for (int i = 0; i < ragdollBodies.Length; i++)
        {
            Rigidbody body = ragdollBodies[i];
            // Positions go through the root transform, so they pick up its position, rotation and
            // scale. Rotations are composed with the root's world rotation.
            body.position = root.transform.TransformPoint(relativePositions[i]);
            body.rotation = root.rotation * relativeRotations[i];
        }

        // Pushes the directly set poses into the physics scene so that queries and collider bounds
        // in the same frame see them.
        Physics.SyncTransforms();
        return true;
    }

    /// <summary>
    /// Applies the pirate's meshes and materials to the matching ragdoll renderers without cloning its skeleton.
    /// </summary>
    private static void ApplyPirateAppearance(
        GameObject pirateVisual,
        Transform character,
        Creature creature)
    {
        // Pirate renderers are keyed by GameObject name. If two share a name, the one found later
        // in the hierarchy wins.
        Dictionary<string, SkinnedMeshRenderer> sourceByName = new Dictionary<string, SkinnedMeshRenderer>();
        foreach (SkinnedMeshRenderer source in pirateVisual.GetComponentsInChildren<SkinnedMeshRenderer>(true))
        {
            sourceByName[source.gameObject.name] = source;
        }

        // The Item's own renderer list is cleared and refilled in place, so any holder of that
        // list reference sees only the enabled ragdoll parts.
        List<Renderer> activeRenderers = (List<Renderer>)ItemRenderersField.GetValue(creature);
        activeRenderers.Clear();
        foreach (SkinnedMeshRenderer bodyPart in character.GetComponentsInChildren<SkinnedMeshRenderer>(true))
        {
            if (!sourceByName.TryGetValue(bodyPart.gameObject.name, out SkinnedMeshRenderer source))
            {
                // Ragdoll parts with no same-named pirate renderer are hidden and left out of the
                // renderer list.
                bodyPart.enabled = false;
                continue;
            }

            bodyPart.sharedMesh = source.sharedMesh;
            bodyPart.sharedMaterials = source.sharedMaterials;
            // Bounds are copied along with the mesh so the culling volume fits the pirate mesh
            // rather than the dead player's.
            bodyPart.localBounds = source.localBounds;
            bodyPart.enabled = source.enabled;
            if (bodyPart.enabled)
            {
                activeRenderers.Add(bodyPart);
            }
        }
    }

    /// <summary>
    /// Sets the Rigidbody and Item members that drive held movement and water behavior.
    /// </summary>
    private static void ConfigurePhysics(
        DeadPlayer template,
        Creature creature,
        Transform character,
        Rigidbody[] ragdollBodies)
    {
        Rigidbody creatureBody = creature.Rig;
        // The creature's rigidbody takes on the dead player prefab's physical settings, so it is
        // handled like a player corpse.
        Rigidbody playerBody = template.GetComponent<Rigidbody>();
        creatureBody.mass = playerBody.mass;
        creatureBody.linearDamping = playerBody.linearDamping;
        creatureBody.angularDamping = playerBody.angularDamping;
        creatureBody.useGravity = playerBody.useGravity;
        creatureBody.collisionDetectionMode = playerBody.collisionDetectionMode;
        creatureBody.constraints = playerBody.constraints;
        creatureBody.maxAngularVelocity = playerBody.maxAngularVelocity;
        creatureBody.maxDepenetrationVelocity = playerBody.maxDepenetrationVelocity;

        // The stored defaults are set too, so Item code that restores default damping or collision
        // mode returns to the corpse values instead of the creature's.
        ItemDefaultCollisionModeField.SetValue(creature, playerBody.collisionDetectionMode);
        ItemDefaultDampingField.SetValue(creature, playerBody.linearDamping);
        ItemDefaultAngularDampingField.SetValue(creature, playerBody.angularDamping);
        ItemBuoyancyField.SetValue(creature, template.Buoyancy);
        ConfigurePlayerCarryPose(template, creature);
        CopyBirdCarryPose(template, creature, creatureBody);
        ItemOverridePlayerVelocityField.SetValue(creature, template.OverridePlayerVelAmount);
        ItemPlayerVelocityAmountField.SetValue(creature, template.PlayerVelAmount);
        ItemHoldBobMultiplierField.SetValue(creature, template.HoldBobMulti);

        // The float points are built against the cloned bones, which is why this step needs the
        // character transform and the body array.
        FloatInfo[] floatInfos = CreateCorpseFloatInfos(template, creature, character, ragdollBodies);
        ItemFloatInfosField.SetValue(creature, floatInfos);
        // The prefab's velocity cap has a floor of 1, so a stored 0 becomes 1. The same cap is
        // applied to the root and to every ragdoll body.
        float maxLinearVelocity = Mathf.Max(1f, (float)DeadPlayerMaxVelocityField.GetValue(template));
        creatureBody.maxLinearVelocity = maxLinearVelocity;
        foreach (Rigidbody body in ragdollBodies)
        {
            body.maxLinearVelocity = maxLinearVelocity;
        }

        foreach (Joint joint in character.GetComponentsInChildren<Joint>(true))
        {
            // A joint whose connected body is missing or lies outside the clone gets attached to
            // the creature's rigidbody.
            if (!joint.connectedBody || !joint.connectedBody.transform.IsChildOf(character))
            {
                // Automatic anchor configuration is switched off first so Unity keeps the
                // connected anchor set by hand. That anchor is where the joint's own anchor
                // currently lies, in creature space, so the link forms without snapping the pose.
                joint.autoConfigureConnectedAnchor = false;
                joint.connectedBody = creatureBody;
                joint.connectedAnchor = creatureBody.transform.InverseTransformPoint(
                    joint.transform.TransformPoint(joint.anchor));
            }

            // Bodies joined by a joint no longer collide with each other.
            joint.enableCollision = false;
            joint.enablePreprocessing = false;
        }

        // Runs last so that registration sees the final colliders, joints and physics settings.
        RegisterItemPhysics(creature, character, ragdollBodies);
    }

    /// <summary>
    /// Derives the held and eat pose from the dead player's held pose with a roll and height offset.
    /// </summary>
    private static void ConfigurePlayerCarryPose(DeadPlayer template, Creature creature)
    {
        // The creature's own held and eat values are captured first; the writes below target the
        // private fields.
        Vector3 creatureHeldPosition = creature.HeldPos;
        Quaternion creatureHeldRotation = Quaternion.Euler(creature.HeldRot);
        Vector3 creatureEatPosition = creature.EatPos;
        Quaternion creatureEatRotation =
            Quaternion.Euler(creature.EatRot);

        Vector3 corpseHeldPosition = template.HeldPos
            + Vector3.up * PirateHeldHeightOffset;
        Quaternion corpseHeldRotation = Quaternion.Euler(0f, 0f, PirateHeldRoll)
            * Quaternion.Euler(template.HeldRot);

        // The eat pose keeps the creature's offset from held to eat. For example, creature held
        // (0,0,1) and eat (0,0.2,0.8) give an offset of (0,0.2,-0.2), so a corpse held at
        // (0.3,0.05,0.6) eats at (0.3,0.25,0.4).
        Vector3 corpseEatPosition = corpseHeldPosition
            + (creatureEatPosition - creatureHeldPosition);
        // Undoing the creature's held rotation and then applying its eat rotation carries the same
        // relative turn from held to eat onto the corpse's held rotation.
        Quaternion corpseEatRotation =
            corpseHeldRotation * Quaternion.Inverse(creatureHeldRotation)
            * creatureEatRotation;

        ItemHeldPositionField.SetValue(creature, corpseHeldPosition);
        // The fields store Euler angles, so the rotations are converted back with eulerAngles.
        ItemHeldRotationField.SetValue(creature, corpseHeldRotation.eulerAngles);
        CreatureEatPositionField.SetValue(creature, corpseEatPosition);
        CreatureEatRotationField.SetValue(
            creature,
            corpseEatRotation.eulerAngles);
    }

    /// <summary>
    /// Copies the dead player's bird caught offset and maps its bird rigidbody onto the creature.
    /// </summary>
    private static void CopyBirdCarryPose(DeadPlayer template, Creature creature, Rigidbody creatureBody)
    {
        ItemBirdCaughtOffsetField.SetValue(
            creature,
            (Vector3)ItemBirdCaughtOffsetField.GetValue(template));

        Rigidbody templateBirdBody = (Rigidbody)ItemBirdRigidbodyField.GetValue(template);
        // The creature's main rig is the fallback. It is replaced only when the template's bird
        // body lies under the template and a same-path transform with a Rigidbody exists under the
        // creature.
        Rigidbody mappedBirdBody = creatureBody;
        if (templateBirdBody && templateBirdBody.transform.IsChildOf(template.transform))
        {
            // The path includes the cloned character's name as its first segment. That is why
            // Enable restores the name without "(Clone)".
            Transform mapped = FindMatchingTransform(
                template.transform,
                creature.transform,
                templateBirdBody.transform);
            Rigidbody mappedBody = mapped ? mapped.GetComponent<Rigidbody>() : null;
            if (mappedBody)
            {
                mappedBirdBody = mappedBody;
            }
        }

        ItemBirdRigidbodyField.SetValue(creature, mappedBirdBody);
    }

    /// <summary>
    /// Finds the character-local path for a template transform that moved to a new root.
    /// </summary>
    private static Transform FindMatchingTransform(
        Transform sourceRoot,
        Transform targetRoot,
        Transform source)
    {
        // A source that is the root maps to the target root. A source outside the root has no
        // counterpart and returns null.
        if (source == sourceRoot)
        {
            return targetRoot;
        }

        if (!source.IsChildOf(sourceRoot))
        {
            return null;
        }

        // Names are collected while climbing to the root and then reversed. For example,
        // Root/Character/Hips/Chest becomes "Character/Hips/Chest" for Transform.Find, which takes
        // the first matching child at each level.
        List<string> path = new List<string>();
        for (Transform current = source; current != sourceRoot; current = current.parent)
        {
            path.Add(current.name);
        }

        path.Reverse();
        return targetRoot.Find(string.Join("/", path));
    }

    /// <summary>
    /// Maps the dead player's buoyancy sample points onto the live ragdoll's matching bones.
    /// </summary>
    private static FloatInfo[] CreateCorpseFloatInfos(
        DeadPlayer template,
        Creature creature,
        Transform character,
        Rigidbody[] ragdollBodies)
    {
        // Finds the template's character bone the same way Enable chose which hierarchy to clone,
        // so paths below it line up with the clone.
        Transform templateCharacter = FindTopLevelChild(
            ((SkinnedMeshRenderer)DeadPlayerBodyRendererField.GetValue(template)).rootBone,
            template.transform);
        List<FloatInfo> mappedFloats = new List<FloatInfo>();
        foreach (FloatInfo source in template.FloatInfos)
        {
            Rigidbody sourceBody = source.Rig;
            Transform sourcePoint = (Transform)FloatInfoCustomPointField.GetValue(source);
            Transform mappedBody = sourceBody ? MapTemplateTransform(
                sourceBody.transform,
                template.transform,
                templateCharacter,
                creature.transform,
                character) : null;
            Rigidbody mappedRigidbody = mappedBody ? mappedBody.GetComponent<Rigidbody>() : null;
            Transform mappedPoint = sourcePoint ? MapTemplateTransform(
                sourcePoint,
                template.transform,
                templateCharacter,
                creature.transform,
                character) : null;

            // A float point is dropped when its source rig or custom point existed but found no
            // counterpart. A source with neither keeps nulls for both.
            if (sourceBody && !mappedRigidbody)
            {
                continue;
            }

            if (sourcePoint && !mappedPoint)
            {
                continue;
            }

            FloatInfo floatInfo = new FloatInfo();
            FloatInfoRigField.SetValue(floatInfo, mappedRigidbody);
            FloatInfoCustomPointField.SetValue(floatInfo, mappedPoint);
            mappedFloats.Add(floatInfo);
        }

        // The mapped list is used only when every template float point mapped. If 4 of 5 map, all
        // mapping is discarded.
        if (mappedFloats.Count > 0 && mappedFloats.Count == template.FloatInfos.Length)
        {
            return mappedFloats.ToArray();
        }

        // The fallback gives one float point per surviving ragdoll body, with no custom point.
        mappedFloats.Clear();
        foreach (Rigidbody body in ragdollBodies)
        {
            if (!body)
            {
                continue;
            }

            FloatInfo floatInfo = new FloatInfo();
            FloatInfoRigField.SetValue(floatInfo, body);
            mappedFloats.Add(floatInfo);
        }

        return mappedFloats.ToArray();
    }

    /// <summary>
    /// Maps a child of the visual corpse template into the held pirate instance.
    /// </summary>
    private static Transform MapTemplateTransform(
        Transform source,
        Transform templateRoot,
        Transform templateCharacter,
        Transform targetRoot,
        Transform targetCharacter)
    {
        // Unlike FindMatchingTransform, paths here are built relative to the character bone. The
        // template root and the character each map directly to their counterparts, and anything
        // under the root but outside the character returns null.
        if (source == templateRoot)
        {
            return targetRoot;
        }

        if (source == templateCharacter)
        {
            return targetCharacter;
        }

        if (!source.IsChildOf(templateCharacter))
        {
            return null;
        }

        List<string> path = new List<string>();
        Transform current = source;
        // Stops at the character bone. The result is a path such as "Hips/Chest" that Find
        // resolves under the target character.
        while (current && current != templateCharacter)
        {
            path.Add(current.name);
            current = current.parent;
        }

        path.Reverse();
        return targetCharacter.Find(string.Join("/", path));
    }

    /// <summary>
    /// Re-registers the creature with ItemManager using the ragdoll's colliders and rigidbodies.
    /// </summary>
    private static void RegisterItemPhysics(
        Creature creature,
        Transform character,
        Rigidbody[] ragdollBodies)
    {
        Collider pickupCollider = (Collider)ItemPickupColliderField.GetValue(creature);
        Collider[] inertCreatureColliders = (Collider[])ItemWorldCollidersField.GetValue(creature);
        // The creature is removed using its old colliders before they are replaced. Add at the end
        // registers it again with the ragdoll's colliders.
        ItemManager.Remove(creature, pickupCollider, inertCreatureColliders);
        foreach (Collider inertCollider in inertCreatureColliders)
        {
            // The creature's own world colliders are switched off. The pickup collider is kept
            // because it is refitted and reused below.
            if (inertCollider && inertCollider != pickupCollider)
            {
                inertCollider.enabled = false;
            }
        }

        ItemExtraRigidbody physicsRig = null;
        foreach (ItemExtraRigidbody extraRig in (ItemExtraRigidbody[])ItemExtraRigsField.GetValue(creature))
        {
            if (!extraRig || !extraRig.Rig)
            {
                continue;
            }

            // The extra rig that wraps the creature's main rigidbody is kept as the root physics
            // rig. Every other extra rig is stopped, made kinematic, and has its colliders
            // disabled except the pickup collider.
            if (extraRig.Rig == creature.Rig)
            {
                physicsRig = extraRig;
                continue;
            }

            ResetBody(extraRig.Rig);
            extraRig.Rig.isKinematic = true;
            foreach (Collider collider in extraRig.GetComponentsInChildren<Collider>(true))
            {
                if (collider != pickupCollider)
                {
                    collider.enabled = false;
                }
            }
        }

        if (!physicsRig)
        {
            // If the stored array has no root rig, it is looked for among the ItemExtraRigidbody
            // components on the creature object itself.
            foreach (ItemExtraRigidbody extraRig in creature.GetComponents<ItemExtraRigidbody>())
            {
                if (extraRig && extraRig.Rig == creature.Rig)
                {
                    physicsRig = extraRig;
                    break;
                }
            }
        }

        Collider[] worldColliders = character.GetComponentsInChildren<Collider>(true);
        foreach (Collider collider in worldColliders)
        {
            collider.enabled = true;
            // The ragdoll colliders ignore the pickup collider so the corpse does not collide with
            // its own pickup volume.
            if (pickupCollider)
            {
                Physics.IgnoreCollision(collider, pickupCollider, true);
            }
        }

        // Syncing first makes collider.bounds reflect the newly parented ragdoll before the pickup
        // collider is fitted to it.
        Physics.SyncTransforms();
        FitPickupColliderToRagdoll(pickupCollider, worldColliders);
        List<ItemExtraRigidbody> itemRigidbodies = new List<ItemExtraRigidbody>();
        if (physicsRig)
        {
            physicsRig.SetItem(creature);
            // The root rig's stored original damping is set to the corpse damping copied in
            // ConfigurePhysics, so restoring the original damping keeps the corpse values.
            ExtraRigOriginalDampingField.SetValue(
                physicsRig,
                creature.Rig.linearDamping);
            ExtraRigOriginalAngularDampingField.SetValue(
                physicsRig,
                creature.Rig.angularDamping);
            // The root rig comes first, followed by every surviving limb rig in the clone, and all
            // are bound to the creature.
            itemRigidbodies.Add(physicsRig);
        }

        foreach (ItemExtraRigidbody limbRig in character.GetComponentsInChildren<ItemExtraRigidbody>(true))
        {
            limbRig.SetItem(creature);
            itemRigidbodies.Add(limbRig);
        }
        ItemWorldCollidersField.SetValue(creature, worldColliders);
        ItemExtraRigsField.SetValue(creature, itemRigidbodies.ToArray());
        // The ragdoll bodies become the sync's extra hinges. The server angle and rotation arrays
        // are sized to the same length so the indexes match the body array.
        RigidbodySyncExtraHingesField.SetValue(creature.RigidbodySync, ragdollBodies);
        RigidbodySyncServerHingeAnglesField.SetValue(
            creature.RigidbodySync,
            new float[ragdollBodies.Length]);
        RigidbodySyncServerHingeRotationsField.SetValue(
            creature.RigidbodySync,
            new Quaternion[ragdollBodies.Length]);
        RigidbodySyncHingeDirectionField.SetValue(
            creature.RigidbodySync,
            System.Enum.ToObject(RigidbodySyncHingeDirectionField.FieldType, 3));
        // Registration comes after every field is in place, using the same pickup collider and the
        // ragdoll's colliders.
        ItemManager.Add(creature, pickupCollider, worldColliders);
    }

    /// <summary>
    /// Resizes the pickup collider to enclose the current bounds of the ragdoll colliders.
    /// </summary>
    private static void FitPickupColliderToRagdoll(Collider pickupCollider, Collider[] ragdollColliders)
    {
        // Returns with the collider unchanged when there is no pickup collider or no ragdoll
        // colliders.
        if (!pickupCollider || ragdollColliders.Length == 0)
        {
            return;
        }

        bool hasBounds = false;
        Vector3 localMin = Vector3.zero;
        Vector3 localMax = Vector3.zero;
        foreach (Collider collider in ragdollColliders)
        {
            if (!collider)
            {
                continue;
            }

            Bounds bounds = collider.bounds;
            Vector3 min = bounds.min;
            Vector3 max = bounds.max;
            // Bits 1, 2 and 4 of the corner index choose max over min on x, y and z, covering all
            // eight corners of the world-space box.
            for (int corner = 0; corner < 8; corner++)
            {
                Vector3 world = new Vector3(
                    (corner & 1) == 0 ? min.x : max.x,
                    (corner & 2) == 0 ? min.y : max.y,
                    (corner & 4) == 0 ? min.z : max.z);
                // The corners are taken into the pickup collider's local space, so the result is a
                // local box that encloses every ragdoll collider even when the transform is
                // rotated or scaled.
                Vector3 local = pickupCollider.transform.InverseTransformPoint(world);
                if (!hasBounds)
                {
                    localMin = local;
                    localMax = local;
                    hasBounds = true;
                }
                else
                {
                    localMin = Vector3.Min(localMin, local);
                    localMax = Vector3.Max(localMax, local);
                }
            }
        }

        // Every collider may have been null, leaving no bounds to fit.
        if (!hasBounds)
        {
            return;
        }

        Vector3 center = (localMin + localMax) * 0.5f;
        Vector3 size = localMax - localMin + Vector3.one * PickupBoundsPadding;
        if (pickupCollider is BoxCollider box)
        {
            box.center = center;
            box.size = size;
            return;
        }

        if (pickupCollider is SphereCollider sphere)
        {
            sphere.center = center;
            // The sphere's radius is half the box diagonal. For example, a size of (1.05, 0.45,
            // 0.35) gives a radius of about 0.597.
            sphere.radius = size.magnitude * 0.5f;
            return;
        }

        if (pickupCollider is CapsuleCollider capsule)
        {
            // The capsule runs along the longest axis, with ties going to x and then y. For a size
            // of (0.4, 1.2, 0.6) that gives direction 1, height 1.2 and radius 0.3.
            int direction = size.x >= size.y && size.x >= size.z
                ? 0
                : size.y >= size.z ? 1 : 2;
            float height = direction == 0 ? size.x : direction == 1 ? size.y : size.z;
            float radius = direction == 0
                ? Mathf.Max(size.y, size.z) * 0.5f
                : direction == 1
                    ? Mathf.Max(size.x, size.z) * 0.5f
                    : Mathf.Max(size.x, size.y) * 0.5f;
            capsule.center = center;
            capsule.direction = direction;
            capsule.radius = radius;
            // Height is at least twice the radius, so the capsule never ends up shorter than its
            // two end caps.
            capsule.height = Mathf.Max(height, radius * 2f);
        }
    }

    /// <summary>
    /// Zeroes linear and angular velocity, and ignores a null or destroyed body.
    /// </summary>
    private static void ResetBody(Rigidbody body)
    {
        if (!body)
        {
            return;
        }

        body.linearVelocity = Vector3.zero;
        body.angularVelocity = Vector3.zero;
    }

    /// <summary>
    /// Rejects a vector if any component is NaN or infinite.
    /// </summary>
    private static bool IsFinite(Vector3 value)
    {
        return !float.IsNaN(value.x) && !float.IsInfinity(value.x)
            && !float.IsNaN(value.y) && !float.IsInfinity(value.y)
            && !float.IsNaN(value.z) && !float.IsInfinity(value.z);
    }

    /// <summary>
    /// Besides requiring finite components, it rejects near-zero quaternions: a squared norm of
    /// 0.01 or less, meaning a length of 0.1 or less, cannot be turned into a rotation.
    /// </summary>
    private static bool IsValid(Quaternion value)
    {
        return !float.IsNaN(value.x) && !float.IsInfinity(value.x)
            && !float.IsNaN(value.y) && !float.IsInfinity(value.y)
            && !float.IsNaN(value.z) && !float.IsInfinity(value.z)
            && !float.IsNaN(value.w) && !float.IsInfinity(value.w)
            && value.x * value.x + value.y * value.y + value.z * value.z + value.w * value.w > 0.01f;
    }
}
