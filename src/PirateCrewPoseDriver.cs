/*
 * Keeps pirate hands on IK targets after other scripts have run (execution order 2000). Each hand
 * gets a rig built one of three ways: from pose data whose parent bone is mapped onto the target
 * hierarchy by name path, from a fixed offset under the target space, or from target transforms
 * the caller supplies. Each rig's IK component is kept disabled and resolved by reflection in
 * LateUpdate, and the hand and finger rotations are then overwritten. Either hand may end up
 * without a rig, and HasPose is true when at least one exists.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace Behold.Pirates;

/// <summary>
/// Drives pirate hands directly from synchronized pose data.
/// </summary>
[DefaultExecutionOrder(2000)]
internal sealed class PirateCrewPoseDriver : MonoBehaviour
{
    /// <summary>
    /// Per-hand state: the hand bone, the transform its arm reaches toward, the solver, and finger
    /// bones paired index by index with stored rotations.
    /// </summary>
    private sealed class HandRig
    {
        public Transform Hand, Target;
        public IK Solver;
        /// <summary>
        /// Empty arrays are valid and mean no finger is posed, because UpdateHand only walks the
        /// shorter of the two arrays.
        /// </summary>
        public Transform[] Fingers = Array.Empty<Transform>();
        public Quaternion[] FingerRotations = Array.Empty<Quaternion>();
    }

    /// <summary>
    /// Looked up once and invoked with false for each rig on every frame.
    /// </summary>
    private static readonly MethodInfo ResolveIkMethod = AccessTools.Method(typeof(IK), "ResolveIK", new[] { typeof(bool) });

    private HandRig _right, _left;

    public bool HasPose => _right != null || _left != null;

    /// <summary>
    /// Replaces both rigs. A hand whose pose is missing, does not exist, has no parent, or cannot
    /// be matched gets no rig. With createFallbackWeaponPose, such a hand gets a fixed target in
    /// targetSpace instead: the right hand at (0.18, 0, 0.04), the left at (-0.14, 0, 0.18).
    /// </summary>
    public void Initialize(Transform sourceSpace, Transform targetSpace,
        Transform rightHand, Transform leftHand,
        HandTransforms rightPose, HandTransforms leftPose,
        bool createFallbackWeaponPose = false)
    {
        _right = CreateHandRig("Pirate Right Hand Target", sourceSpace, targetSpace, rightHand, rightPose);
        _left = CreateHandRig("Pirate Left Hand Target", sourceSpace, targetSpace, leftHand, leftPose);

        if (createFallbackWeaponPose)
        {
            if (_right == null)
                _right = CreateFallbackHandRig("Pirate Right Hand Target", targetSpace, rightHand, new Vector3(0.18f, 0f, 0.04f));
            if (_left == null)
                _left = CreateFallbackHandRig("Pirate Left Hand Target", targetSpace, leftHand, new Vector3(-0.14f, 0f, 0.18f));
        }
    }

    /// <summary>
    /// Uses the caller's target transforms instead of creating new objects; a null hand or target
    /// leaves that side without a rig.
    /// </summary>
    public void InitializeAnimatedWeaponTargets(Transform rightHand,
        Transform leftHand, Transform rightTarget, Transform leftTarget)
    {
        _right = CreateAnimatedHandRig(rightHand, rightTarget);
        _left = CreateAnimatedHandRig(leftHand, leftTarget);
    }

    /// <summary>
    /// LateUpdate runs after the frame's animation, so the solve and rotations applied here
    /// override the animated pose.
    /// </summary>
    private void LateUpdate()
    {
        UpdateHand(_right);
        UpdateHand(_left);
    }

    private static HandRig CreateHandRig(string name, Transform sourceSpace,
        Transform targetSpace, Transform hand, HandTransforms pose)
    {
        if (hand == null || pose == null || !pose.Exists || pose.Parent == null)
            return null;

        // The pose's parent lives in the source hierarchy; the bone with the same name path under
        // targetSpace is used, and a failed match drops this hand.
        var parent = FindMatchingTransform(sourceSpace, targetSpace, pose.Parent);
        if (parent == null)
            return null;

        var targetObject = new GameObject(name);
        // Passing false keeps local values, so HandPos and HandRot are read relative to the
        // matched bone.
        targetObject.transform.SetParent(parent, false);
        targetObject.transform.localPosition = pose.HandPos;
        targetObject.transform.localRotation = pose.HandRot;

        var solver = AddIk(hand, targetObject.transform);

        return new HandRig
        {
            Hand = hand,
            Target = targetObject.transform,
            Fingers = FindFingers(hand),
            FingerRotations = pose.FingerRots ?? Array.Empty<Quaternion>(),
            Solver = solver
        };
    }

    /// <summary>
    /// No finger rotations are stored, so UpdateHand leaves the fingers as animated.
    /// </summary>
    private static HandRig CreateFallbackHandRig(string name, Transform targetSpace,
        Transform hand, Vector3 localPosition)
    {
        if (hand == null)
            return null;

        var targetObject = new GameObject(name);
        targetObject.transform.SetParent(targetSpace, false);
        targetObject.transform.localPosition = localPosition;
        targetObject.transform.localRotation = Quaternion.identity;

        var solver = AddIk(hand, targetObject.transform);

        return new HandRig
        {
            Hand = hand,
            Target = targetObject.transform,
            Fingers = FindFingers(hand),
            Solver = solver
        };
    }

    private static HandRig CreateAnimatedHandRig(Transform hand, Transform target)
    {
        if (hand == null || target == null)
            return null;

        var solver = AddIk(hand, target);
        return new HandRig
        {
            Hand = hand,
            Target = target,
            Fingers = FindFingers(hand),
            Solver = solver
        };
    }

    /// <summary>
    /// Reuses an IK already on the hand or adds one. Only a newly added component's previous target
    /// is remembered, so a pre-existing solver's old target is never destroyed.
    /// </summary>
    private static IK AddIk(Transform hand, Transform target)
    {
        var existing = hand.GetComponent<IK>();
        bool solverAdded = existing == null;
        var solver = existing != null ? existing : hand.gameObject.AddComponent<IK>();
        var originalTarget = solverAdded ? solver.Target : null;
        solver.Target = target;

        // The solver is resolved manually; the component itself stays disabled.
        solver.enabled = false;

        // Discard the default target object of a newly added solver.
        if (solverAdded && originalTarget != null && originalTarget != target)
            UnityEngine.Object.Destroy(originalTarget.gameObject);

        return solver;
    }

    private static void UpdateHand(HandRig rig)
    {
        if (rig == null || rig.Hand == null || rig.Target == null)
            return;

        if (rig.Solver != null)
        {
            // The target is reassigned on every frame before solving, so the rig's target is the
            // one used even if the solver's Target was changed elsewhere.
            rig.Solver.Target = rig.Target;

            // Resolve the arm toward the synchronized target without
            // enabling the component's own update.
            ResolveIkMethod.Invoke(rig.Solver, new object[] { false });
        }
        // Runs after the solve, so the hand ends with exactly the target's world orientation.
        rig.Hand.rotation = rig.Target.rotation;

        // Apply the stored finger orientations.
        int count = Mathf.Min(rig.Fingers.Length, rig.FingerRotations.Length);
        // With 15 finger bones and 10 stored rotations, only the first 10 are set; destroyed bones
        // fail the Unity bool check and are skipped.
        for (int i = 0; i < count; i++)
            if (rig.Fingers[i])
                rig.Fingers[i].localRotation = rig.FingerRotations[i];
    }

    // Child order is not assumed to match; the transform is located by its name path.
    private static Transform FindMatchingTransform(Transform sourceRoot, Transform targetRoot, Transform source)
    {
        // The root itself maps straight to the target root.
        if (source == sourceRoot)
            return targetRoot;
        // A transform outside the source root has no name path to follow.
        if (!source.IsChildOf(sourceRoot))
            return null;

        // A bare name is not a safe key: sibling chains may share names.
        // Preserve the name path from the root.
        var parts = new List<string>();
        // For a Hand under Spine under Armature under the root, this collects [Hand, Spine,
        // Armature], which is reversed and joined to "Armature/Spine/Hand" for Find.
        for (var current = source; current != sourceRoot; current = current.parent)
            parts.Add(current.name);
        parts.Reverse();
        return targetRoot.Find(string.Join("/", parts));
    }

    /// <summary>
    /// Collects, for each direct child in order, the child, its first child and that one's first
    /// child: up to three bones per chain. The order must line up with the stored finger rotations,
    /// which are matched by index.
    /// </summary>
    private static Transform[] FindFingers(Transform hand)
    {
        var result = new List<Transform>();
        foreach (Transform child in hand)
        {
            result.Add(child);
            if (child.childCount == 0)
                continue;
            var second = child.GetChild(0);
            result.Add(second);
            if (second.childCount > 0)
                result.Add(second.GetChild(0));
        }
        return result.ToArray();
    }
}
