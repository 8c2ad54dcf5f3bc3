using System.IO;
using System.Text;
using System.Text.Json;

namespace CaltaVia;

/// <summary>
/// The saved printer profile and the print attempts, as JSON under
/// LocalApplicationData/CaltaVia/SmartPrint. Every change is written through at once (atomically),
/// so that an attempt that crossed the submission boundary is still known after a crash.
/// </summary>
internal sealed class SmartPrintStateStore
{
    internal const string Started = "started";
    internal const string SubmissionStarted = "submission_started";
    // Finished attempts kept for replay; unfinished ones are never dropped, since forgetting them
    // would let the same document print twice.
    private const int FinishedAttemptLimit = 500;

    private readonly object _sync = new();
    private readonly string _root = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "CaltaVia",
        "SmartPrint");

    private string ProfilePath => Path.Combine(_root, "profile.json");

    private string AttemptsPath => Path.Combine(_root, "attempts.json");

    internal SmartPrintProfile? LoadProfile()
    {
        lock (_sync)
        {
            // An unreadable profile reads as none stored: it only asks for the printer to be set up
            // again, and the next save replaces it.
            try
            {
                return Read<SmartPrintProfile>(ProfilePath);
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException or JsonException)
            {
                return null;
            }
        }
    }

    internal void SaveProfile(SmartPrintProfile profile)
    {
        lock (_sync)
        {
            SmartPrintCalibrationPaths.WriteJsonAtomic(ProfilePath, profile);
        }
    }

    internal SmartPrintAttemptStart BeginAttempt(string attemptId, string fingerprint)
    {
        lock (_sync)
        {
            Dictionary<string, SmartPrintAttemptEntry> attempts = ReadAttempts();
            if (!attempts.TryGetValue(attemptId, out SmartPrintAttemptEntry? entry))
            {
                var started = new SmartPrintAttemptEntry(fingerprint, Started, "", null, DateTimeOffset.UtcNow);
                attempts[attemptId] = started;
                WriteAttempts(attempts);
                return new SmartPrintAttemptStart(SmartPrintAttemptDisposition.Started, started);
            }
            if (!string.Equals(entry.Fingerprint, fingerprint, StringComparison.Ordinal))
            {
                return new SmartPrintAttemptStart(SmartPrintAttemptDisposition.Conflict, entry);
            }
            if (entry.Disposition == Started)
            {
                return new SmartPrintAttemptStart(SmartPrintAttemptDisposition.StartedSameInFlight, entry);
            }
            if (entry.Disposition == SubmissionStarted)
            {
                return new SmartPrintAttemptStart(SmartPrintAttemptDisposition.StartedSameBoundaryUnknown, entry);
            }
            // A finished attempt without a stored result stopped before anything reached the
            // printer, and the caller runs it again: it is marked started so that a parallel
            // duplicate is refused instead of printing too.
            if (string.IsNullOrEmpty(entry.ResultPayload))
            {
                attempts[attemptId] = entry with { Disposition = Started, UpdatedAt = DateTimeOffset.UtcNow };
                WriteAttempts(attempts);
            }
            return new SmartPrintAttemptStart(SmartPrintAttemptDisposition.Replay, entry);
        }
    }

    internal void CompleteAttempt(string attemptId, string fingerprint, string disposition, string jobId, string resultPayload)
    {
        lock (_sync)
        {
            Dictionary<string, SmartPrintAttemptEntry> attempts = ReadAttempts();
            if (!attempts.TryGetValue(attemptId, out SmartPrintAttemptEntry? entry) ||
                !string.Equals(entry.Fingerprint, fingerprint, StringComparison.Ordinal))
            {
                return;
            }
            attempts[attemptId] = new SmartPrintAttemptEntry(
                fingerprint,
                disposition,
                jobId,
                string.IsNullOrEmpty(resultPayload) ? null : resultPayload,
                DateTimeOffset.UtcNow);
            WriteAttempts(attempts);
        }
    }

    private Dictionary<string, SmartPrintAttemptEntry> ReadAttempts()
        => new(Read<Dictionary<string, SmartPrintAttemptEntry>>(AttemptsPath) ?? [], StringComparer.Ordinal);

    private void WriteAttempts(Dictionary<string, SmartPrintAttemptEntry> attempts)
    {
        foreach (string attemptId in attempts
            .Where(pair => pair.Value.Disposition is not (Started or SubmissionStarted))
            .OrderByDescending(pair => pair.Value.UpdatedAt)
            .Skip(FinishedAttemptLimit)
            .Select(pair => pair.Key)
            .ToList())
        {
            attempts.Remove(attemptId);
        }
        SmartPrintCalibrationPaths.WriteJsonAtomic(AttemptsPath, attempts);
    }

    // Attempts that cannot be read are not taken as none: that would forget which documents may
    // already have printed, so the failure goes up and the print stops.
    private static T? Read<T>(string path) where T : class
        => File.Exists(path) ? JsonSerializer.Deserialize<T>(File.ReadAllText(path, Encoding.UTF8)) : null;
}
