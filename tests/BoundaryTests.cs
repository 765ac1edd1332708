/*
 * Checks the OpenSeaBoundary taken from the encounter against the loaded island. It covers
 * shoreline samples, signed distance from the shore, the beyond-boundary test, offset boundary
 * points with wrapping indices, and re-measuring when Island.CurIsland changes.
 */
using UnityEngine;
using Xunit;

namespace Behold.Pirates.Tests;

[Collection("game")]
public sealed class BoundaryTests
{
    public BoundaryTests(Host host)
    {
    }

    [Fact]
    public void TheShorelineComesFromTheLoadedIslandsGeometryAndBoundaryIndicesWrap()
    {
        OpenSeaBoundary boundary = Field.Get<OpenSeaBoundary>(PirateScenes.Encounter, "_openSeaBoundary");
        // The stand-in island is a 200 x 160 box around the origin.
        Assert.Equal(72, boundary.SampleCount);
        // The box spans ±100 m on X and ±80 m on Z. So (150,3,0) is 50 m out, (0,0,100) is 20 m
        // out, and (10,0,10) lies inside with a negative distance.
        Assert.Equal(50f, boundary.GetDistanceFromShoreline(new Vector3(150f, 3f, 0f)), 0.5f);
        Assert.Equal(20f, boundary.GetDistanceFromShoreline(new Vector3(0f, 0f, 100f)), 0.5f);
        Assert.True(boundary.GetDistanceFromShoreline(new Vector3(10f, 0f, 10f)) < 0f);
        // At z 240 the shore is 160 m off, beyond 150; at z 220 it is 140 m off, which is not.
        Assert.True(boundary.IsBeyondBoundary(new Vector3(0f, 0f, 240f), 150f));
        Assert.False(boundary.IsBeyondBoundary(new Vector3(0f, 0f, 220f), 150f));
        // Sample 0 lies on +X, so 30 m out from the edge at x 100 gives (130,0,0); indices 72 and
        // -1 wrap to 0 and 71.
        Assert.True(Vector3.Distance(new Vector3(130f, 0f, 0f), boundary.GetBoundaryPoint(0, 30f)) < 0.5f);
        Assert.Equal(boundary.GetBoundaryPoint(0, 30f), boundary.GetBoundaryPoint(72, 30f));
        Assert.Equal(boundary.GetBoundaryPoint(71, 30f), boundary.GetBoundaryPoint(-1, 30f));

        // Another island is measured afresh; with none loaded there is no shoreline to sample.
        Island home = Island.CurIsland;
        GameObject rock = new GameObject("Rock");
        GameObject ground = new GameObject("Ground") { layer = LayerMask.NameToLayer("Level") };
        ground.transform.SetParent(rock.transform, false);
        ground.AddComponent<BoxCollider>().size = new Vector3(40f, 20f, 40f);
        rock.AddComponent<Island>();
        try
        {
            // The 40 m ground box puts the new island's edge at x 20, so the same point now reads
            // 130.
            Assert.Equal(130f, boundary.GetDistanceFromShoreline(new Vector3(150f, 0f, 0f)), 0.5f);
            Island.CurIsland = null;
            Assert.Equal(0, boundary.SampleCount);
            Assert.Equal(150f, boundary.GetDistanceFromShoreline(new Vector3(150f, 0f, 0f)), 0.5f);
        }
        finally
        {
            Object.DestroyImmediate(rock);
            Island.CurIsland = home;
        }
        Assert.Equal(50f, boundary.GetDistanceFromShoreline(new Vector3(150f, 3f, 0f)), 0.5f);
    }
}
