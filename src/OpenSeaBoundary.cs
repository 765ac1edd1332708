using UnityEngine;

namespace Behold.Pirates
{
    /// <summary>
    /// The island's shoreline, sampled at evenly spaced bearings around Island.IslandPos from the
    /// loaded island's level colliders, and the open sea beyond it.
    /// </summary>
    internal sealed class OpenSeaBoundary
    {
        private const int Samples = 72;
        /// <summary>
        /// Shoreline probes run this far above the water, so they meet the island where it leaves
        /// the sea.
        /// </summary>
        private const float ProbeHeight = 0.5f;
        private readonly OpenSeaConfig _config;
        private readonly float[] _shorelineDistances = new float[Samples];
        private Island _sampledIsland;
        private bool _sampled;

        public OpenSeaBoundary(OpenSeaConfig config)
        {
            _config = config;
        }

        public float DistanceBeyondIsland => _config.DistanceBeyondIsland.Value;

        /// <summary>
        /// Zero while no island with level geometry is loaded.
        /// </summary>
        public int SampleCount => EnsureSampled() ? Samples : 0;

        /// <summary>
        /// Horizontal distance past the shoreline on the position's bearing; negative inside it.
        /// Without samples the shoreline is taken to be the island's centre.
        /// </summary>
        public float GetDistanceFromShoreline(Vector3 position)
        {
            Vector3 offset = position - Island.IslandPos;
            offset.y = 0f;
            if (!EnsureSampled())
                return offset.magnitude;

            float angle = Mathf.Atan2(offset.z, offset.x);
            if (angle < 0f)
                angle += Mathf.PI * 2f;
            // Bearings between two samples take the shoreline between them.
            float sample = angle * Samples / (Mathf.PI * 2f);
            int lower = Mathf.FloorToInt(sample) % Samples;
            float shoreline = Mathf.Lerp(_shorelineDistances[lower], _shorelineDistances[(lower + 1) % Samples],
                sample - Mathf.Floor(sample));
            return offset.magnitude - shoreline;
        }

        public bool IsBeyondBoundary(Vector3 position, float distance)
        {
            return GetDistanceFromShoreline(position) > distance;
        }

        /// <summary>
        /// The point the given distance past the shoreline on sample index's bearing. The index
        /// wraps, so SampleCount is sample 0 again.
        /// </summary>
        public Vector3 GetBoundaryPoint(int index, float distance)
        {
            int wrapped = (index % Samples + Samples) % Samples;
            float shoreline = EnsureSampled() ? _shorelineDistances[wrapped] : 0f;
            return Island.IslandPos + GetBearing(wrapped) * (shoreline + distance);
        }

        /// <summary>
        /// Samples again whenever another island is loaded.
        /// </summary>
        private bool EnsureSampled()
        {
            Island island = Island.CurIsland;
            if (ReferenceEquals(island, _sampledIsland))
                return _sampled;

            _sampledIsland = island;
            _sampled = island && Sample(island);
            return _sampled;
        }

        private bool Sample(Island island)
        {
            int levelMask = GameInfo.LevelLayer;
            bool hasGeometry = false;
            Bounds bounds = default;
            foreach (Collider collider in island.GetComponentsInChildren<Collider>())
            {
                if (collider.isTrigger || (levelMask & (1 << collider.gameObject.layer)) == 0)
                    continue;
                if (hasGeometry)
                    bounds.Encapsulate(collider.bounds);
                else
                    bounds = collider.bounds;
                hasGeometry = true;
            }
            if (!hasGeometry)
                return false;

            // Each probe starts outside the whole island and runs in towards its centre; the first
            // level hit is the shoreline on that bearing.
            Vector3 centre = Island.IslandPos;
            Vector3 farCorner = Vector3.Max(bounds.max - centre, centre - bounds.min);
            float reach = new Vector2(farCorner.x, farCorner.z).magnitude + 10f;
            for (int index = 0; index < Samples; index++)
            {
                Vector3 bearing = GetBearing(index);
                Vector3 origin = centre + bearing * reach;
                origin.y = WaterManager.WaterHeight + ProbeHeight;
                _shorelineDistances[index] = Physics.Raycast(origin, -bearing, out RaycastHit hit, reach, levelMask)
                    ? reach - hit.distance
                    : 0f;
            }
            return true;
        }

        private static Vector3 GetBearing(int index)
        {
            float angle = index * Mathf.PI * 2f / Samples;
            return new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
        }
    }
}
