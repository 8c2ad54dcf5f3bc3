/*
 * Deduplicates print requests by id under a single lock: Begin registers a new id as in flight,
 * and Complete moves it into a bounded cache of finished payloads. A repeated id with the same
 * fingerprint is either replayed from the cache or reported as already running. A repeated id with
 * a different fingerprint is reported as a conflict.
 */
using System;
using System.Collections.Generic;

namespace CaltaVia;

internal readonly record struct ExpensePrintRequestStartResult(
    ExpensePrintRequestDisposition Disposition,
    string CachedPayload = "");

internal sealed class ExpensePrintRequestTracker
{
    /// <summary>
    /// Maximum number of finished results kept; the oldest are evicted first.
    /// </summary>
    private readonly int _completedLimit;
    private readonly object _sync = new();
    /// <summary>
    /// Request id mapped to the fingerprint given to Begin, held until Complete succeeds.
    /// </summary>
    private readonly Dictionary<string, string> _inFlight = new(StringComparer.Ordinal);
    private readonly Dictionary<string, CompletedRequest> _completed = new(StringComparer.Ordinal);
    /// <summary>
    /// Ids in completion order, so eviction can find the oldest entry in _completed.
    /// </summary>
    private readonly Queue<string> _completedOrder = new();

    internal ExpensePrintRequestTracker(int completedLimit)
    {
        if (completedLimit < 1) {
            throw new ArgumentOutOfRangeException(nameof(completedLimit));
        }
        _completedLimit = completedLimit;
    }

    internal ExpensePrintRequestStartResult Begin(string requestId, string fingerprint)
    {
        lock (_sync) {
            // The cache is checked before the in-flight map, so a finished id replays its payload
            // instead of starting again.
            if (_completed.TryGetValue(requestId, out var completed)) {
                return string.Equals(completed.Fingerprint, fingerprint, StringComparison.Ordinal)
                    ? new ExpensePrintRequestStartResult(ExpensePrintRequestDisposition.CompletedReplay, completed.Payload)
                    : new ExpensePrintRequestStartResult(ExpensePrintRequestDisposition.Conflict);
            }

            if (_inFlight.TryGetValue(requestId, out var inFlightFingerprint)) {
                return string.Equals(inFlightFingerprint, fingerprint, StringComparison.Ordinal)
                    ? new ExpensePrintRequestStartResult(ExpensePrintRequestDisposition.InFlightSame)
                    : new ExpensePrintRequestStartResult(ExpensePrintRequestDisposition.Conflict);
            }

            _inFlight[requestId] = fingerprint;
            return new ExpensePrintRequestStartResult(ExpensePrintRequestDisposition.Started);
        }
    }

    internal bool Complete(string requestId, string fingerprint, string payload)
    {
        lock (_sync) {
            // Only a call whose fingerprint matches the one passed to Begin can complete;
            // otherwise nothing changes.
            if (!_inFlight.TryGetValue(requestId, out var inFlightFingerprint) ||
                !string.Equals(inFlightFingerprint, fingerprint, StringComparison.Ordinal)) {
                return false;
            }

            _inFlight.Remove(requestId);
            _completed[requestId] = new CompletedRequest(fingerprint, payload);
            _completedOrder.Enqueue(requestId);
            // With a limit of 2, completing A, B and C evicts A, after which Begin(A) starts a new
            // request.
            while (_completedOrder.Count > _completedLimit) {
                _completed.Remove(_completedOrder.Dequeue());
            }
            return true;
        }
    }

    private sealed record CompletedRequest(string Fingerprint, string Payload);
}
