/*
 * Binds the plug-in's six settings, with their defaults and descriptions, into the given config
 * file under the Pirates, Open Sea and Stream sections. The four public entries hand out the
 * ConfigEntry itself, so callers can both read and set Value. The two Stream settings expose only
 * their current value.
 */
using BepInEx.Configuration;

namespace Behold.Pirates
{
    /// <summary>
    /// The plug-in's settings in the BepInEx config file.
    /// </summary>
    internal sealed class OpenSeaConfig
    {
        private readonly ConfigEntry<bool> _streamModeEnabled;
        private readonly ConfigEntry<int> _streamBoatsPerTeam;

        public OpenSeaConfig(ConfigFile config)
        {
            PiratesEnabled = config.Bind("Pirates", "Enabled", true,
                "Pirate boats hunt players out at sea.");
            MaximumActiveBoats = config.Bind("Pirates", "MaximumActiveBoats", 3,
                "Most pirate boats at sea at once.");
            DifficultyMultiplier = config.Bind("Pirates", "DifficultyMultiplier", 1f,
                "Scales the worth the pirate fleets are matched against.");
            DistanceBeyondIsland = config.Bind("Open Sea", "DistanceBeyondIsland", 150f,
                "Metres past the island's shoreline where the open sea begins.");
            _streamModeEnabled = config.Bind("Stream", "Enabled", false,
                "Runs a continuous battle between a Crimson and an Azure fleet instead of the chase.");
            _streamBoatsPerTeam = config.Bind("Stream", "BoatsPerTeam", 2,
                "Boats per fleet in the battle, 1 to 4.");
        }

        public ConfigEntry<bool> PiratesEnabled { get; }
        public ConfigEntry<int> MaximumActiveBoats { get; }
        public ConfigEntry<float> DifficultyMultiplier { get; }
        public ConfigEntry<float> DistanceBeyondIsland { get; }
        /// <summary>
        /// Reads through the entry on every access, so a value changed by a later Reload is seen
        /// without binding again.
        /// </summary>
        public bool StreamModeEnabled => _streamModeEnabled.Value;
        public int StreamBoatsPerTeam => _streamBoatsPerTeam.Value;
    }
}
