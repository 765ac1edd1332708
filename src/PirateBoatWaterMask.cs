/*
 * Disables the water mask once for the bound boat, on the first frame where the boat exists and
 * neither its boat unlock nor its radar unlock is set.
 */
using UnityEngine;

namespace Behold.Pirates
{
    /// <summary>Waits until the restored boat has initialized its water-mask start state.</summary>
    internal sealed class PirateBoatWaterMask : MonoBehaviour
    {
        private Boat _boat;
        private bool _disabled;

        public void Initialize(Boat boat)
        {
            _boat = boat;
        }

        private void Update()
        {
            if (_disabled || !_boat || _boat.BoatUnlocked || _boat.BoatRadarUnlocked)
                return;

            // The flag is set first, so later frames skip the check.
            _disabled = true;
            PirateBoatSupport.DisableWaterMask(_boat);
        }
    }
}
