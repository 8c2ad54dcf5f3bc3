/*
 * Checks how ExpensePrintRequestTracker handles a request id paired with a fingerprint. The first
 * Begin starts the request. A repeated Begin, while in flight or after Complete, is classified by
 * whether the fingerprint matches. Completed entries beyond the capacity given to the constructor
 * are forgotten, oldest first.
 */
using Xunit;

namespace CaltaVia.Tests;

public class ExpensePrintRequestTrackerTests
{
    [Fact]
    public void CompletedRequestReplaysItsPayloadOnlyForTheSameFingerprint()
    {
        var tracker = new ExpensePrintRequestTracker(4);
        Assert.Equal(ExpensePrintRequestDisposition.Started, tracker.Begin("r1", "f1").Disposition);
        // Complete succeeds here because both the id and the fingerprint match an entry that was
        // begun.
        Assert.True(tracker.Complete("r1", "f1", "{\"ok\":true}"));

        var replay = tracker.Begin("r1", "f1");
        Assert.Equal(ExpensePrintRequestDisposition.CompletedReplay, replay.Disposition);
        Assert.Equal("{\"ok\":true}", replay.CachedPayload);
        // The same id with a different fingerprint is a conflict even after completion; it is
        // never replayed.
        Assert.Equal(ExpensePrintRequestDisposition.Conflict, tracker.Begin("r1", "f2").Disposition);
    }

    [Fact]
    public void InFlightRequestIsReportedAsDuplicateOrConflict()
    {
        var tracker = new ExpensePrintRequestTracker(4);
        tracker.Begin("r1", "f1");
        Assert.Equal(ExpensePrintRequestDisposition.InFlightSame, tracker.Begin("r1", "f1").Disposition);
        Assert.Equal(ExpensePrintRequestDisposition.Conflict, tracker.Begin("r1", "f2").Disposition);
    }

    [Fact]
    public void CompletionWithAnotherFingerprintOrUnknownIdChangesNothing()
    {
        var tracker = new ExpensePrintRequestTracker(4);
        tracker.Begin("r1", "f1");
        Assert.False(tracker.Complete("r1", "f2", "x"));
        Assert.False(tracker.Complete("r2", "f1", "x"));
        // The two refused completions left the original entry still in flight.
        Assert.Equal(ExpensePrintRequestDisposition.InFlightSame, tracker.Begin("r1", "f1").Disposition);
    }

    [Fact]
    public void OldestCompletedRequestIsForgottenPastTheLimit()
    {
        // With capacity 2 and three completions, "a" is forgotten and starts fresh, while "b" and
        // "c" still replay their payloads.
        var tracker = new ExpensePrintRequestTracker(2);
        foreach (var id in new[] { "a", "b", "c" })
        {
            tracker.Begin(id, "f");
            tracker.Complete(id, "f", id);
        }

        Assert.Equal(ExpensePrintRequestDisposition.Started, tracker.Begin("a", "f").Disposition);
        Assert.Equal(ExpensePrintRequestDisposition.CompletedReplay, tracker.Begin("b", "f").Disposition);
        Assert.Equal(ExpensePrintRequestDisposition.CompletedReplay, tracker.Begin("c", "f").Disposition);
    }
}
