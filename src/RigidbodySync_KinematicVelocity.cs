/*
 * Both patches skip the original RigidbodySync method and go through one shared routine. The
 * fake-velocity patch passes the synced vectors, and the zero patch passes zero vectors. The
 * routine writes them to the component's own Rigidbody and then to each extra hinge.
 */
using HarmonyLib;
using UnityEngine;

namespace Behold.Pirates
{
    // Applies the synced linear and angular velocity directly to every
    // non-kinematic body of the sync component and its extra hinges.
    [HarmonyPatch(typeof(RigidbodySync), nameof(RigidbodySync.InheritFakeVel))]
    static class KinematicVelocityNoisePatch
    {
        static bool Prefix(RigidbodySync __instance)
        {
            RigidbodySyncVelocitySupport.Apply(__instance, __instance.FakeVelocity, __instance.FakeAngularVelocity);
            return false;
        }
    }

    [HarmonyPatch(typeof(RigidbodySync), nameof(RigidbodySync.ZeroVelocity))]
    static class KinematicZeroVelocityNoisePatch
    {
        static bool Prefix(RigidbodySync __instance)
        {
            RigidbodySyncVelocitySupport.Apply(__instance, Vector3.zero, Vector3.zero);
            return false;
        }
    }

    static class RigidbodySyncVelocitySupport
    {
        public static void Apply(RigidbodySync sync, Vector3 linear, Vector3 angular)
        {
            Apply(sync.GetComponent<Rigidbody>(), linear, angular);
            // Every extra hinge receives the same vectors as the main body.
            foreach (var hinge in sync.ExtraHinges) Apply(hinge, linear, angular);
        }

        static void Apply(Rigidbody body, Vector3 linear, Vector3 angular)
        {
            // A missing or destroyed body (Unity's implicit bool check) and any kinematic body are
            // skipped, so neither has its velocity set.
            if (!body || body.isKinematic) return;

            body.linearVelocity = linear;
            body.angularVelocity = angular;
        }
    }
}
