/*
 * Ties an invisible Creature proxy to a living pirate. Each LateUpdate it copies the pirate's
 * position with a -90 degree X offset, except while loading or after adoption, and once health
 * reaches zero it hands both to AdoptVisual a single time. PirateCreatureProxy is an empty marker
 * component. Destroying the link frees the pirate for pairing again.
 */
using UnityEngine;

namespace Behold.Pirates
{
    internal sealed class PirateCreatureProxy : MonoBehaviour
    {
    }

    /// <summary>Keeps the invisible collector body attached to the living pirate and adopts it when it dies.</summary>
    internal sealed class PirateCreatureLink : MonoBehaviour
    {
        private Creature _creature;
        private PirateCrewHealth _pirate;
        private bool _adopted;

        public PirateCrewHealth Pirate => _pirate;
        /// <summary>
        /// True only before adoption, and only while both references exist.
        /// </summary>
        public bool IsAttached => !_adopted && _creature && _pirate;

        public void Initialize(Creature creature, PirateCrewHealth pirate)
        {
            _creature = creature;
            _pirate = pirate;
            FollowPirate();
        }

        private void LateUpdate()
        {
            if (_adopted)
                return;
            if (!_creature || !_pirate)
                return;
            if (IslandManager.IsLoading)
                return;

            if (TryAdoptIfDead())
                return;

            FollowPirate();
        }

        /// <summary>Immediately converts confirmed damage into the visible collectible corpse.</summary>
        public bool TryAdoptIfDead()
        {
            // _adopted is set before AdoptVisual runs, so later frames and calls return false.
            if (_adopted || !_creature || !_pirate || _creature._hp.Value > 0) return false;
            _adopted = true;
            PirateCollectibleSupport.AdoptVisual(_creature, _pirate);
            return true;
        }

        private void FollowPirate()
        {
            _creature.transform.SetPositionAndRotation(
                _pirate.transform.position,
                _pirate.transform.rotation * Quaternion.Euler(-90f, 0f, 0f));
        }

        private void OnDestroy()
        {
            PirateCollectibleSupport.ReleasePirate(_pirate);
        }
    }
}
