/*
 * Runs the stream battle mode end to end with two boats per team, watching plug-in log messages to
 * see which fleet called reinforcements. Each step depends on the one before. Four boats must
 * spawn beyond the boundary, and losing one Azure boat must trigger only Azure's call. Clearing
 * every boat must then bring one matched boat per team, and turning the mode off must destroy
 * them. The finally block unsubscribes the listener and calms the scene, so later tests in the
 * game collection start clean.
 */
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using UnityEngine;
using Xunit;

namespace Behold.Pirates.Tests;

[Collection("game")]
public sealed class StreamBattleTests
{
    private readonly Host _host;

    public StreamBattleTests(Host host) => _host = host;

    [Fact]
    public void TwoFleetsFightBeyondTheBoundaryTheTrailingOneReinforcesAndEmptiedFleetsGetMatchedBoats()
    {
        PirateScenes.Calm(_host);
        List<string> log = new List<string>();
        void Listen(ManualLogSource source, LogLevel level, string message) => log.Add(message);
        ManualLogSource.LogEvent += Listen;
        try
        {
            _host.Setting<int>("Stream", "BoatsPerTeam").Value = 2;
            _host.Setting<bool>("Stream", "Enabled").Value = true;
            // Two teams of two give the four boats awaited here, and RunUntil reports false if the
            // condition isn't met within its limit.
            Assert.True(PirateScenes.RunUntil(() => PirateScenes.ActiveBoats.Count == 4, 2.5f));
            OpenSeaBoundary boundary = Field.Get<OpenSeaBoundary>(PirateScenes.Encounter, "_openSeaBoundary");
            Assert.Equal(2, PirateScenes.ActiveBoats.Keys.Count(boat => PirateBoatSupport.GetTeam(boat) == PirateTeam.Crimson));
            Assert.Equal(2, PirateScenes.ActiveBoats.Keys.Count(boat => PirateBoatSupport.GetTeam(boat) == PirateTeam.Azure));
            Assert.All(PirateScenes.ActiveBoats.Keys, boat => Assert.True(boundary.IsBeyondBoundary(boat.transform.position, 300f)));

            // Azure loses a boat and trails: Azure calls reinforcements, Crimson doesn't.
            Boat lost = PirateScenes.ActiveBoats.Keys.First(boat => PirateBoatSupport.GetTeam(boat) == PirateTeam.Azure);
            Server.Instance.Despawn(lost.gameObject);
            Assert.True(PirateScenes.RunUntil(() => log.Any(line => line.StartsWith("Azure fleet called")), 2.5f));
            Assert.DoesNotContain(log, line => line.StartsWith("Crimson fleet called"));

            foreach (Boat boat in PirateScenes.ActiveBoats.Keys)
                Server.Instance.Despawn(boat.gameObject);
            // Every boat listed at this point is despawned, so the two awaited here are newly
            // added ones.
            Assert.True(PirateScenes.RunUntil(() => PirateScenes.ActiveBoats.Count == 2, 2.5f));
            Assert.Contains("Both depleted fleets called matched reinforcements.", log);
            Boat[] matched = PirateScenes.ActiveBoats.Keys.OrderBy(PirateBoatSupport.GetTeam).ToArray();
            Assert.Equal(new[] { PirateTeam.Crimson, PirateTeam.Azure }, matched.Select(PirateBoatSupport.GetTeam));
            Assert.Equal(PirateScenes.ActiveBoats[matched[0]], PirateScenes.ActiveBoats[matched[1]]);

            // Leaving the battle mode clears its fleets.
            _host.Setting<bool>("Stream", "Enabled").Value = false;
            EngineLoop.Run(1.2f);
            // Unity's bool conversion is false for a destroyed object, so each matched boat must
            // have been destroyed.
            Assert.All(matched, boat => Assert.False(boat));
        }
        finally
        {
            ManualLogSource.LogEvent -= Listen;
            PirateScenes.Calm(_host);
        }
    }
}
