/*
 * Tests ApplicationLogStore and ActivityLogStore on a migrated database. Entries are stored with
 * secrets redacted, queried by severity, literal search, connection and kind, summarised into
 * counts, and pruned by age and by count. Every time is set relative to a fixed Now, so each
 * entry's age is exact.
 */
using Allalin.Data;
using Xunit;

namespace Allalin.Tests.Data;

/// <summary>The application log behind the Logs page and the activity history behind the Activity window.</summary>
[Collection(DataCollection.Name)]
public sealed class LogTests : IDisposable
{
    private static readonly DateTimeOffset Now = new(2026, 3, 1, 8, 0, 0, TimeSpan.Zero);

    private readonly DataFolder _data = new();

    public void Dispose() => _data.Dispose();

    /// <summary>
    /// Every entry shares the Transfers category, the event name and the fixed Now. Only its age,
    /// severity, source and message vary, and any known secrets are passed along for redaction.
    /// </summary>
    private static ApplicationLogEntry Entry(int minutesAgo, ApplicationLogSeverity severity, string source, string message, IEnumerable<string>? secrets = null) =>
        ApplicationLogEntry.Create(Now.AddMinutes(-minutesAgo), severity, ApplicationLogCategory.Transfers, source, "Transfer.Done", message, knownSecrets: secrets);

    [Fact]
    public async Task Log_entries_are_stored_redacted_and_found_by_level_and_literal_search()
    {
        var store = new ApplicationLogStore(_data.Contexts);
        await store.AppendAsync(
        [
            Entry(3, ApplicationLogSeverity.Information, "Worker", "Signed in with token=abcdef123456 and hunter22", ["hunter22"]),
            Entry(2, ApplicationLogSeverity.Error, "Worker", "Upload of disk_full.txt failed"),
            Entry(1, ApplicationLogSeverity.Error, "Relay", "Upload of diskXfull.txt failed"),
        ]);

        // The default query returns the newest entry first, so the oldest one, the sign-in, sits
        // at index 2.
        var all = await store.QueryAsync(ApplicationLogQuery.Everything);
        Assert.Equal(["Relay", "Worker", "Worker"], all.Select(entry => entry.Source));
        // Both the token value and the listed known secret must be gone from the stored message.
        Assert.DoesNotContain("abcdef123456", all[2].Message);
        Assert.DoesNotContain("hunter22", all[2].Message);

        // The underscore in the search is matched literally, not as a one-character wildcard, so
        // the entry about diskXfull is not found.
        var found = await store.QueryAsync(new ApplicationLogQuery { Severities = [ApplicationLogSeverity.Error], Search = "disk_full" });
        Assert.Equal("Upload of disk_full.txt failed", Assert.Single(found).Message);
        // Matches ignores case in the search text.
        Assert.True(new ApplicationLogQuery { Search = "DISK_FULL" }.Matches(found[0]));

        var bySource = await store.QueryAsync(new ApplicationLogQuery { SortBy = ApplicationLogSortField.Source, Descending = false });
        Assert.Equal(["Relay", "Worker", "Worker"], bySource.Select(entry => entry.Source));
    }

    [Fact]
    public async Task The_log_summary_counts_levels_and_unacknowledged_errors_and_pruning_keeps_the_newest()
    {
        var store = new ApplicationLogStore(_data.Contexts);
        await store.AppendAsync(
        [
            Entry(90, ApplicationLogSeverity.Warning, "Sync", "Slow"),
            Entry(30, ApplicationLogSeverity.Error, "Worker", "Failed"),
            Entry(0, ApplicationLogSeverity.Critical, "Worker", "Stopped"),
        ]);

        var summary = await store.SummarizeAsync(
            new ApplicationLogQuery { Severities = [ApplicationLogSeverity.Error] }, Now.AddMinutes(-1), acknowledgedUntil: Now.AddMinutes(-10));
        // Total and Stored are 3 despite the Error-only filter. Only the critical entry at Now
        // falls in the last minute. The error from 30 minutes ago is before the acknowledgement
        // mark, so the single unacknowledged error is the critical one.
        Assert.Equal((3, 1, 1, 1, 1, 1, "Sync", 3),
            (summary.Total, summary.Warnings, summary.Errors, summary.Critical, summary.LastMinute, summary.UnacknowledgedErrors, summary.TopWarningSource, summary.Stored));

        // The one-hour cutoff removes the warning from 90 minutes ago and keepAtMost 1 removes the
        // error, so 2 are pruned and the newest, critical entry remains.
        Assert.Equal(2, await store.PruneAsync(Now.AddHours(-1), keepAtMost: 1));
        Assert.Equal("Stopped", Assert.Single(await store.QueryAsync(ApplicationLogQuery.Everything)).Message);
    }

    [Fact]
    public async Task Activity_is_found_by_kind_by_connection_and_by_words_of_its_subject_or_message_then_pruned()
    {
        var connection = Guid.NewGuid();
        var store = new ActivityLogStore(_data.Contexts);
        await store.AppendAsync(ActivityLogEntry.Create(Now.AddDays(-10), ActivityKind.Upload, ActivityOutcome.Success, "Uploaded", connection, "Web", "/srv/report_2026.pdf"));
        await store.AppendAsync(ActivityLogEntry.Create(Now.AddMinutes(-5), ActivityKind.AuthenticationFailure, ActivityOutcome.Failure, "Sign-in refused: password=hunter2", connection, "Web"));
        await store.AppendAsync(ActivityLogEntry.Create(Now, ActivityKind.ConnectionChange, ActivityOutcome.Success, "Settings saved"));

        // Search also finds words in an entry's subject path, not only in its message.
        Assert.Equal("Uploaded", Assert.Single(await store.QueryAsync(new ActivityLogQuery { Search = "report_2026" })).Message);
        var refused = Assert.Single(await store.QueryAsync(new ActivityLogQuery { Search = "refused" }));
        Assert.DoesNotContain("hunter2", refused.Message);
        // Guid.Empty as the connection filter selects the entries that have no connection, here
        // only the settings change.
        Assert.Equal(ActivityKind.ConnectionChange, Assert.Single(await store.QueryAsync(new ActivityLogQuery { ConnectionId = Guid.Empty })).Kind);
        Assert.Equal(2, (await store.QueryAsync(new ActivityLogQuery { ConnectionId = connection })).Count);
        // The percent sign is taken literally, so it does not act as a wildcard between report and
        // 2026.
        Assert.Empty(await store.QueryAsync(new ActivityLogQuery { Search = "report%2026" }));

        // The ten-day-old upload is past the one-day cutoff, and keepAtMost 1 then drops the
        // authentication failure, leaving only the newest entry.
        Assert.Equal(2, await store.PruneAsync(Now.AddDays(-1), keepAtMost: 1));
        Assert.Equal(ActivityKind.ConnectionChange, Assert.Single(await store.QueryAsync(ActivityLogQuery.Everything)).Kind);
    }
}
