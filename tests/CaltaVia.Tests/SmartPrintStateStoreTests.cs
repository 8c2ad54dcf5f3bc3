/*
 * Checks SmartPrintStateStore's attempt bookkeeping and profile storage, creating new store
 * instances to model a reload so each check reads what an earlier instance persisted under the
 * temporary data folder set up by TestEnvironment.
 */
using Xunit;

namespace CaltaVia.Tests;

public class SmartPrintStateStoreTests
{
    [Fact]
    public void AttemptIsStartedOnceThenRefusedUntilFinishedAndReplayedAfterAReload()
    {
        var store = new SmartPrintStateStore();
        Assert.Equal(SmartPrintAttemptDisposition.Started, store.BeginAttempt("a1", "doc").Disposition);
        // Attempts are keyed by attempt id and document, so the same pair is refused while in
        // flight and a different document under that id is a conflict.
        Assert.Equal(SmartPrintAttemptDisposition.StartedSameInFlight, store.BeginAttempt("a1", "doc").Disposition);
        Assert.Equal(SmartPrintAttemptDisposition.Conflict, store.BeginAttempt("a1", "other").Disposition);

        store.CompleteAttempt("a1", "doc", "submission_started", "", "");
        // A reloaded store cannot tell whether a started submission reached the printer.
        Assert.Equal(SmartPrintAttemptDisposition.StartedSameBoundaryUnknown, new SmartPrintStateStore().BeginAttempt("a1", "doc").Disposition);

        store.CompleteAttempt("a1", "other", "submitted", "9", "{\"x\":2}");
        store.CompleteAttempt("a1", "doc", "submitted", "7", "{\"x\":1}");
        // The replay must carry job 7 and its payload from the matching completion.
        var replay = new SmartPrintStateStore().BeginAttempt("a1", "doc");
        Assert.Equal(SmartPrintAttemptDisposition.Replay, replay.Disposition);
        Assert.Equal("7", replay.Entry!.JobId);
        Assert.Equal("{\"x\":1}", replay.Entry.ResultPayload);
        Assert.Equal(SmartPrintAttemptDisposition.Conflict, store.BeginAttempt("a1", "other").Disposition);
    }

    [Fact]
    public void AttemptThatFailedBeforeSubmissionRunsAgainButOnlyOnce()
    {
        var store = new SmartPrintStateStore();
        store.BeginAttempt("a2", "doc");
        store.CompleteAttempt("a2", "doc", "download_failed", "", "");

        var retry = store.BeginAttempt("a2", "doc");
        // A failure before submission is handed back once with no payload, then counts as in
        // flight again.
        Assert.Equal(SmartPrintAttemptDisposition.Replay, retry.Disposition);
        Assert.Null(retry.Entry!.ResultPayload);
        Assert.Equal(SmartPrintAttemptDisposition.StartedSameInFlight, store.BeginAttempt("a2", "doc").Disposition);
    }

    [Fact]
    public void ProfileSurvivesAReload()
    {
        new SmartPrintStateStore().SaveProfile(new SmartPrintProfile { QueueName = "Office A4", State = "verified" });
        // A fresh store must read the profile written by another instance.
        var loaded = new SmartPrintStateStore().LoadProfile();
        Assert.Equal("Office A4", loaded!.QueueName);
        Assert.Equal("verified", loaded.State);
    }
}
