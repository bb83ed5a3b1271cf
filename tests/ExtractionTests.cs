/*
 * Tests for activating extraction points and releasing stale locks. Points replaces the round's
 * point list with locked points in the given states, makes the first one current and marks
 * activation as on. The constructor hosts and generates a level before each test. Engine.Run
 * advances simulated time so that periodic checks get to fire.
 */
using System;
using System.IO;
using System.Linq;
using Photon.Pun;
using UnityEngine;
using Xunit;
using State = ExtractionPoint.State;

namespace Tests;

public class ExtractionTests : PluginTest
{
    static RoundDirector Round => RoundDirector.instance;

    /// <summary>Locked points in the given states, the first one current, on a generated level with an active point.</summary>
    static ExtractionPoint[] Points(params State[] states)
    {
        Round.extractionPointList.Clear();
        var points = states.Select(s => new GameObject("Point", typeof(PhotonView), typeof(ExtractionPoint)).GetComponent<ExtractionPoint>()).ToArray();
        for (int i = 0; i < points.Length; i++)
        {
            (points[i].currentState, points[i].isLocked) = (states[i], true);
            Round.extractionPointList.Add(points[i].gameObject);
        }
        (Round.extractionPoints, Round.extractionPointActive, Round.extractionPointCurrent) = (states.Length, true, points[0]);
        return points;
    }

    public ExtractionTests()
    {
        Host();
        Level();
        Generate();
    }

    [Fact]
    public void CompletedPointsAreNotActivatedAgain()
    {
        var points = Points(State.Complete, State.Idle, State.Idle);
        (Round.extractionPointActive, Round.extractionPointCurrent, points[1].isLocked) = (false, null, false);
        // Activation requests for a completed point, and for a view that is not an extraction
        // point, must both be ignored.
        Round.RequestExtractionPointActivationRPC(points[0].GetComponent<PhotonView>().ViewID);
        Round.RequestExtractionPointActivationRPC(LevelGenerator.Instance.PhotonView.ViewID);
        Assert.Equal((false, State.Complete), (Round.extractionPointActive, points[0].currentState));

        Round.RequestExtractionPointActivationRPC(points[1].GetComponent<PhotonView>().ViewID);
        Assert.Equal((true, points[1], State.Active), (Round.extractionPointActive, Round.extractionPointCurrent, points[1].currentState));
        // Only the newly activated point is unlocked; the completed point and the other idle point
        // stay locked.
        Assert.Equal(new[] { true, false, true }, points.Select(p => p.isLocked));
    }

    [Fact]
    public void StaleLockIsReleased()
    {
        var points = Points(State.Complete, State.Idle, State.Idle);
        var log = new StringWriter();
        var console = Console.Out;
        Console.SetOut(log);
        // Console output is captured to read the release message. Restoring it in finally keeps
        // the console intact even if Run throws, and running just over one second lets the check
        // fire at least once.
        try { Engine.Run(1.1f); }
        finally { Console.SetOut(console); }
        Assert.False(Round.extractionPointActive);
        Assert.All(points, p => Assert.False(p.isLocked));
        // The message counts completed points; there is one here.
        Assert.Contains("Released stale extraction lock after 1 completed.", log.ToString());
    }

    [Fact]
    public void NothingIsReleasedOtherwise()
    {
        // Each case breaks one condition for release: the current point is extracting, a point is
        // about to become active, not all points are locked, no point is complete, or every point
        // is complete.
        var cases = new Func<ExtractionPoint[]>[]
        {
            () => { var p = Points(State.Complete, State.Idle, State.Extracting); Round.extractionPointCurrent = p[2]; return p; },
            () => { var p = Points(State.Complete, State.Idle, State.Idle); p[1].stateSetTo = State.Active; return p; },
            () => { var p = Points(State.Complete, State.Idle, State.Idle); p[1].isLocked = p[2].isLocked = false; return p; },
            () => Points(State.Idle, State.Idle, State.Idle),
            () => Points(State.Complete, State.Complete, State.Complete),
        };
        foreach (var setup in cases)
        {
            var points = setup();
            var locks = points.Select(p => p.isLocked).ToArray();
            Engine.Run(1.1f);
            // Activation stays on, and every lock keeps the value it had before the run.
            Assert.True(Round.extractionPointActive);
            Assert.Equal(locks, points.Select(p => p.isLocked));
        }
    }
}
