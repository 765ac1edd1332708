// Stand-in for the game's punching and melee weapons: a camera cast for a target, then the hit on an item or a boat.
using UnityEngine;

public class PlayerPunching : MonoBehaviour
{
    internal Player _player;
    internal float _range = 3f;
    internal int _damage = 10;
    internal float _boatPushForce = 40f;
    // One target per fist; hit points are local to their target.
    internal Transform[] _curTarget = new Transform[2];
    private readonly Vector3[] _curHitPoint = new Vector3[2];

    public void Punch(int side = 0)
    {
        Transform target = null;
        Vector3 point = default;
        CheckForPlayersAndLevel(ref target, ref point);
        _curTarget[side] = target;
        _curHitPoint[side] = point;
        HitTarget(side);
    }

    private void CheckForPlayersAndLevel(ref Transform finalTarget, ref Vector3 finalHitPoint) =>
        MeleeHits.Cast(_player, _range, ref finalTarget, ref finalHitPoint);

    private void HitTarget(int side) =>
        MeleeHits.Apply(_player, _curTarget[side], _curHitPoint[side], _damage, _boatPushForce);
}

public class Melee : Item
{
    internal float _range = 3.5f;
    internal int _damage = 25;
    internal float _boatPushForce = 80f;
    internal Transform[] _curTarget = new Transform[1];
    private readonly Vector3[] _curHitPoint = new Vector3[1];

    public void Swing()
    {
        Transform target = null;
        Vector3 point = default;
        CheckForPlayersAndLevel(ref target, ref point);
        _curTarget[0] = target;
        _curHitPoint[0] = point;
        HitTarget(0);
    }

    private void CheckForPlayersAndLevel(ref Transform finalTarget, ref Vector3 finalHitPoint) =>
        MeleeHits.Cast(_holder, _range, ref finalTarget, ref finalHitPoint);

    private void HitTarget(int side) =>
        MeleeHits.Apply(_holder, _curTarget[side], _curHitPoint[side], _damage, _boatPushForce);
}

internal static class MeleeHits
{
    // The nearest solid collider along the camera ray, skipping the attacker's own body.
    public static void Cast(Player player, float range, ref Transform finalTarget, ref Vector3 finalHitPoint)
    {
        if (!player || !player.CamObject)
            return;
        int mask = LayerMask.GetMask("Level", "Boat", "Player", "NPC", "Item", "ItemPart");
        Ray ray = new Ray(player.CamObject.position, player.CamObject.forward);
        float closest = float.PositiveInfinity;
        foreach (RaycastHit hit in Physics.RaycastAll(ray, range, mask, QueryTriggerInteraction.Ignore))
        {
            Transform hitTransform = hit.collider.transform;
            if (hit.distance >= closest || hitTransform.IsChildOf(player.transform))
                continue;
            closest = hit.distance;
            finalTarget = hitTransform;
            finalHitPoint = hitTransform.InverseTransformPoint(hit.point);
        }
    }

    // A target on a boat pushes the selected boat, and an item takes the hit.
    public static void Apply(Player player, Transform target, Vector3 localHitPoint, int damage, float force)
    {
        if (!player || !target)
            return;
        Vector3 point = target.TransformPoint(localHitPoint);
        Vector3 direction = player.CamObject.forward;
        if (target.GetComponentInParent<Boat>(true) && BoatManager.Boat && BoatManager.Boat.HiddenPhysicsRig)
            BoatManager.Boat.HiddenPhysicsRig.AddForceAtPosition(direction * force, point, ForceMode.Impulse);
        Item item = ItemManager.Get(target);
        if (item)
            item.LocalHit(damage, point, direction * force);
    }
}
