/*
 * Keeps in-memory diagnostics for the Windows app and writes them out as one indented JSON file.
 * Each Record method bumps named counters in a concurrent dictionary and appends an event to a
 * queue capped at 1000 entries. Transport updates also feed a failure table guarded by a lock,
 * keyed per channel and per peer. A later status showing the connection or listener is back marks
 * that entry as recovered. Events and failure records carry a short hash token in place of the
 * peer GUID. ExportAsync snapshots counters, events, secure-input state, failure records and the
 * shared input-performance metrics into the file.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using ZalroLia.Core.Configuration;
using ZalroLia.Core.Diagnostics;
using ZalroLia.Core.Session;
using ZalroLia.Core.Transport;
using ZalroLia.Windows.FileTransfer;
using ZalroLia.Windows.SystemIntegration;

namespace ZalroLia.Windows.Diagnostics;

internal sealed class DiagnosticsRecorder
{
    /// <summary>
    /// Append enforces this cap by dequeuing the oldest events after each enqueue.
    /// </summary>
    private const int MaximumEvents = 1000;
    /// <summary>
    /// Only records with Connection origin count toward this cap; Listener records are never
    /// evicted.
    /// </summary>
    private const int MaximumConnectionFailures = 16;
    private readonly DateTimeOffset startedAt = DateTimeOffset.UtcNow;
    private readonly ConcurrentQueue<DiagnosticEvent> events = [];
    private readonly ConcurrentDictionary<string, long> counters = new(StringComparer.Ordinal);
    /// <summary>
    /// Holds the last logged phase per transfer, so repeated updates in one phase add to the
    /// counter but append only one event.
    /// </summary>
    private readonly ConcurrentDictionary<(Guid PeerId, Guid TransferId), FileTransferPhase> filePhases = new();
    /// <summary>
    /// Written and read through Volatile so the export sees the latest string without taking a
    /// lock.
    /// </summary>
    private string secureInputState = "NotChecked";
    private readonly object failureSync = new();
    /// <summary>
    /// Listener failures share one entry per channel with a null peer, while connection failures
    /// get one entry per peer; access only inside failureSync.
    /// </summary>
    private readonly Dictionary<(string Channel, Guid? PeerId, TransportFailureOrigin FailureOrigin), TransportFailureRecord> recentFailures = [];

    internal void RecordTransport(string channel, PeerStatusUpdate update)
    {
        // Any other channel name collapses to "Transport", which keeps counter keys to a fixed set
        // and keeps the update out of the recent-failure table.
        channel = channel is "InputTransport" or "DataTransport" ? channel : "Transport";
        Increment($"{channel}.{update.Status}");
        // The category is passed on only if it is in the fixed list below; any other value becomes
        // null.
        var exceptionCategory = SafeExceptionCategory(update.ExceptionCategory);
        Append(channel, update.Status.ToString(), update.PeerId, failureKind: update.FailureKind,
            failureOrigin: update.FailureOrigin, socketErrorCode: update.SocketErrorCode,
            exceptionCategory: exceptionCategory);
        RecordRecentTransportFailure(channel, update, exceptionCategory);
    }

    internal void RecordClipboard()
    {
        Increment("Clipboard.StatusChanged");
        Append("Clipboard", "StatusChanged", null);
    }

    internal void RecordLatency(Guid peerId, TimeSpan latency)
    {
        InputPerformanceMetrics.Shared.Record(InputLatencyStage.ZalroLiaTransition, latency);
        // Rounded to whole milliseconds and clamped at zero, so 2.6 ms counts as 3 and a negative
        // span as 0.
        var milliseconds = Math.Max(0, (long)Math.Round(latency.TotalMilliseconds));
        // Samples, total and maximum together let a reader derive the mean, for example 30 ms
        // total over 3 samples gives 10 ms.
        counters.AddOrUpdate("InputTransport.LatencySamples", 1, (_, count) => count + 1);
        counters.AddOrUpdate("InputTransport.LatencyTotalMilliseconds", milliseconds, (_, total) => total + milliseconds);
        counters.AddOrUpdate("InputTransport.LatencyMaximumMilliseconds", milliseconds, (_, maximum) => Math.Max(maximum, milliseconds));
        Append("InputTransport", "Latency", peerId, milliseconds);
    }
    internal void RecordFile(FileTransferStatus status)
    {
        Increment($"File.{status.Phase}");
        var key = (status.PeerId, status.TransferId);
        // Ten updates in the same phase give ten counter increments but only one event, because
        // unchanged phases return here.
        if (filePhases.TryGetValue(key, out var previous) && previous == status.Phase)
        {
            return;
        }

        filePhases[key] = status.Phase;
        Append("File", status.Phase.ToString(), status.PeerId,
            value: status.TransferredBytes, total: status.TotalBytes);
        // Terminal phases drop the key so the map does not grow; a later update with the same key
        // would be logged again as new.
        if (status.Phase is FileTransferPhase.Completed or FileTransferPhase.Failed or FileTransferPhase.Cancelled
            or FileTransferPhase.Rejected)
        {
            filePhases.TryRemove(key, out _);
        }
    }

    internal void RecordControl(ControlState state)
    {
        Increment($"Control.{state}");
        Append("Control", state.ToString(), null);
    }

    /// <summary>
    /// The detail is for the caller's own message; it is not recorded, so the export holds no free
    /// text.
    /// </summary>
    internal void RecordAction(string action, bool success = true, string? detail = null)
    {
        // Produces counter keys such as "Action.SecureInputService.Succeeded", one per action and
        // outcome.
        var result = success ? "Succeeded" : "Failed";
        Increment($"Action.{action}.{result}");
        Append("Action", $"{action}.{result}", null);
    }

    internal void RecordSecureInput(SecureInputServiceStatus status)
    {
        // The state is stored before the action and event are recorded, and the action counts as
        // succeeded only when the status reports Ready.
        Volatile.Write(ref secureInputState, status.State.ToString());
        RecordAction("SecureInputService", status.Ready);
        Append("SecureInput", status.State.ToString(), null);
    }

    /// <summary>
    /// Only changes the exported state string; no counter or event is recorded.
    /// </summary>
    internal void RecordSecureInputFailure() =>
        Volatile.Write(ref secureInputState, "Failed");

    internal void RecordFileDrag(FileDragDiagnosticStage stage, Guid? peerId = null)
    {
        Increment($"FileDrag.{stage}");
        Append("FileDrag", stage.ToString(), peerId);
    }

    internal async Task ExportAsync(string path, AppSettings settings, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        ArgumentNullException.ThrowIfNull(settings);
        // Counters are sorted ordinally so the export lists keys in a stable order, and the event
        // queue is copied to an array at this moment.
        var export = new DiagnosticExport(
            FormatVersion: 3,
            GeneratedAt: DateTimeOffset.UtcNow,
            StartedAt: startedAt,
            OperatingSystem: Environment.OSVersion.VersionString,
            ProcessArchitecture: RuntimeInformation.ProcessArchitecture.ToString(),
            ApplicationVersion: Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "unknown",
            SettingsSchemaVersion: settings.SchemaVersion,
            ConfiguredPeerCount: settings.Peers.Count,
            Counters: counters.OrderBy(pair => pair.Key, StringComparer.Ordinal).ToDictionary(pair => pair.Key, pair => pair.Value, StringComparer.Ordinal),
            Events: events.ToArray(),
            SecureInputState: Volatile.Read(ref secureInputState),
            RecentTransportFailures: GetRecentTransportFailures(),
            InputPerformance: InputPerformanceMetrics.Shared.Snapshot());
        var json = JsonSerializer.Serialize(export, new JsonSerializerOptions { WriteIndented = true });
        await File.WriteAllTextAsync(path, json, cancellationToken).ConfigureAwait(false);
    }

    private sealed record DiagnosticExport(
        int FormatVersion,
        DateTimeOffset GeneratedAt,
        DateTimeOffset StartedAt,
        string OperatingSystem,
        string ProcessArchitecture,
        string ApplicationVersion,
        int SettingsSchemaVersion,
        int ConfiguredPeerCount,
        IReadOnlyDictionary<string, long> Counters,
        IReadOnlyList<DiagnosticEvent> Events,
        string SecureInputState,
        IReadOnlyList<TransportFailureRecord> RecentTransportFailures,
        InputPerformanceSnapshot InputPerformance);

    private sealed record DiagnosticEvent(
        DateTimeOffset Timestamp,
        string Category,
        string Status,
        string? PeerToken,
        long Value,
        long Total,
        string FailureKind,
        string FailureOrigin,
        int? SocketErrorCode,
        string? ExceptionCategory);

    private sealed record TransportFailureRecord(
        DateTimeOffset FirstFailureAt,
        DateTimeOffset LastFailureAt,
        DateTimeOffset? RecoveredAt,
        long FailureCount,
        string Channel,
        string? PeerToken,
        string FailureOrigin,
        string FailureKind,
        int? SocketErrorCode,
        string? ExceptionCategory);

    private void Increment(string key) =>
        counters.AddOrUpdate(key, 1, (_, count) => count + 1);

    private void Append(
        string category,
        string status,
        Guid? peerId,
        long value = 0,
        long total = 0,
        TransportFailureKind failureKind = TransportFailureKind.None,
        TransportFailureOrigin failureOrigin = default,
        int? socketErrorCode = null,
        string? exceptionCategory = null)
    {
        events.Enqueue(new DiagnosticEvent(
            DateTimeOffset.UtcNow,
            category,
            status,
            peerId is { } id ? CreatePeerToken(id) : null,
            value,
            total,
            failureKind.ToString(),
            failureOrigin.ToString(),
            socketErrorCode,
            exceptionCategory));
        // The TryDequeue check stops the loop if another thread has already emptied the queue.
        while (events.Count > MaximumEvents && events.TryDequeue(out _))
        {
        }
    }

    private static string? SafeExceptionCategory(string? category) =>
        category is "Socket" or "IO" or "Canceled" or "Authentication" or "ObjectDisposed" or "ProtocolMismatch" or "Other"
            ? category
            : null;

    private void RecordRecentTransportFailure(
        string channel,
        PeerStatusUpdate update,
        string? exceptionCategory)
    {
        // The generic "Transport" channel is excluded, so only the two named channels appear in
        // the failure table.
        if (channel is not ("InputTransport" or "DataTransport"))
        {
            return;
        }

        // A listener failure belongs to no peer, so it gets no token and a null peer in the key;
        // every other origin is stored as Connection.
        var listenerFailure = update.FailureOrigin == TransportFailureOrigin.Listener;
        var peerToken = listenerFailure || update.PeerId is not { } peerId
            ? null
            : CreatePeerToken(peerId);
        var key = (Channel: channel, PeerId: listenerFailure ? null : update.PeerId,
            FailureOrigin: listenerFailure ? TransportFailureOrigin.Listener : TransportFailureOrigin.Connection);
        var now = DateTimeOffset.UtcNow;
        lock (failureSync)
        {
            // A repeat failure keeps FirstFailureAt, increments the count and clears RecoveredAt;
            // three failures in a row give a count of 3.
            if (update.FailureKind != TransportFailureKind.None || update.Status == TransportStatus.Failed)
            {
                recentFailures.TryGetValue(key, out var previous);
                recentFailures[key] = new TransportFailureRecord(
                    previous?.FirstFailureAt ?? now,
                    now,
                    null,
                    (previous?.FailureCount ?? 0) + 1,
                    channel,
                    peerToken,
                    key.FailureOrigin.ToString(),
                    update.FailureKind.ToString(),
                    update.SocketErrorCode,
                    exceptionCategory);
                // When more than 16 connection entries exist, the one with the oldest
                // LastFailureAt is removed until the count is back to 16.
                while (recentFailures.Count(pair => pair.Key.FailureOrigin != TransportFailureOrigin.Listener) > MaximumConnectionFailures)
                {
                    var oldest = recentFailures.Where(pair => pair.Key.FailureOrigin != TransportFailureOrigin.Listener)
                        .MinBy(pair => pair.Value.LastFailureAt);
                    recentFailures.Remove(oldest.Key);
                }

                return;
            }

            // A listener entry recovers on a peerless Listening status, a connection entry on
            // Connected or Disconnected; only the first recovery time is kept, because an already
            // recovered entry is skipped.
            if (((listenerFailure && update.PeerId is null && update.Status == TransportStatus.Listening) ||
                (!listenerFailure && update.Status is TransportStatus.Disconnected or TransportStatus.Connected)) &&
                recentFailures.TryGetValue(key, out var failure) && failure.RecoveredAt is null)
            {
                // The record is replaced through a with-expression, keeping its counts and first
                // failure time.
                recentFailures[key] = failure with { RecoveredAt = now };
            }
        }
    }

    private TransportFailureRecord[] GetRecentTransportFailures()
    {
        // Taking the lock gives a consistent copy while other threads may be adding failures.
        lock (failureSync)
        {
            // Sorted by channel, then origin, with the most recent failure first inside each
            // group.
            return recentFailures.Values
                .OrderBy(record => record.Channel, StringComparer.Ordinal)
                .ThenBy(record => record.FailureOrigin, StringComparer.Ordinal)
                .ThenByDescending(record => record.LastFailureAt)
                .ToArray();
        }
    }

    /// <summary>
    /// The same GUID always yields the same token, so events for one peer can be matched without
    /// exporting the GUID.
    /// </summary>
    private static string CreatePeerToken(Guid peerId)
    {
        Span<byte> bytes = stackalloc byte[16];
        peerId.TryWriteBytes(bytes);
        Span<byte> hash = stackalloc byte[32];
        SHA256.HashData(bytes, hash);
        // Keeps the first 4 of the 32 hash bytes, giving an 8-character uppercase hex token.
        return Convert.ToHexString(hash[..4]);
    }
}
