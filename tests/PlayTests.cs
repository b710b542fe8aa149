/*
 * Tests playing a game through GameDetailViewModel and ProcessGameLauncher: a short-lived process
 * started from the detected executable, its run measured by PlayTimeTracker, stored by
 * JsonPlayTimeStore and reported by PlayTimeReporter; and a report the server fails to take kept
 * in the file and sent after a restart.
 */
using System.Net;
using System.Text.Json;
using GaltaNix.Client.Services.Stats;
using GaltaNix.Client.Tests.Support;
using GaltaNix.Client.ViewModels;

namespace GaltaNix.Client.Tests;

/// <summary>
/// Runs a real short-lived process from the build on disk. The statistics server's answers move the
/// clock and release the game.
/// </summary>
public sealed class PlayTests
{
    /// <summary>
    /// The time the clock advances while the game runs, 95 seconds, which every assertion expects
    /// back.
    /// </summary>
    private static readonly TimeSpan Played = TimeSpan.FromSeconds(95);

    /// <summary>
    /// The statistics server. The game start report is the moment the game runs: the clock moves on
    /// and the game's script is told to end.
    /// </summary>
    private static Func<SeenRequest, HttpResponseMessage> Stats(LauncherParts parts, string gameFolder, HttpStatusCode playTimeStatus)
    {
        // The total of play time the server accepted. The read event returns it.
        long served = 0;
        return request =>
        {
            // Every request here is a statistics call with a JSON body whose "event" chooses the
            // answer.
            using var body = JsonDocument.Parse(request.Body);
            switch (body.RootElement.GetProperty("event").GetString())
            {
                // The start report advances the clock by Played. It then writes the "go" file that
                // lets the game's script end, so the run measures exactly 95 seconds.
                case PlayTimeReporter.GameStartEvent:
                    parts.Clock.Advance(Played);
                    File.WriteAllText(Path.Combine(gameFolder, "go"), "");
                    return RoutingHandler.Json(HttpStatusCode.OK, new { ok = true });
                // Play time is accepted only when the status is OK. Otherwise it falls to default
                // and gets playTimeStatus, and the report is kept.
                case PlayTimeReporter.PlayTimeEvent when playTimeStatus == HttpStatusCode.OK:
                    served += body.RootElement.GetProperty("seconds").GetInt64();
                    return RoutingHandler.Json(HttpStatusCode.OK, new { ok = true });
                case PlayTimeReporter.ReadEvent:
                    return RoutingHandler.Json(HttpStatusCode.OK, new { ok = true, seconds = new Dictionary<string, long> { [LauncherParts.GameId] = served } });
                default:
                    return new HttpResponseMessage(playTimeStatus);
            }
        };
    }

    /// <summary>
    /// Plays the game once and returns only after the start report and the sync have finished, so
    /// the stored file is final.
    /// </summary>
    private static async Task<(LauncherParts Parts, GameDetailViewModel Detail)> PlayAsync(TempFolder folder, HttpStatusCode playTimeStatus)
    {
        var parts = new LauncherParts(folder);
        string found = LauncherParts.BuildFolder(folder.File("found"));
        parts.Answer = Stats(parts, found, playTimeStatus);
        var detail = parts.Detail(LauncherParts.NewGame());
        parts.Picker.Folder = found;
        detail.AdoptInstallationCommand.Execute(null);
        // Signs in before playing, so the reports carry the access token.
        await parts.PlayTime.SignedInAsync(LauncherParts.IdHash);

        // Bounds the run to 30 seconds in case the process never ends.
        await detail.RunActionCommand.ExecuteAsync(null).WaitAsync(TimeSpan.FromSeconds(30));
        await parts.PlayTime.PendingStartReport;
        await parts.PlayTime.PendingSync;
        Assert.Equal(string.Empty, detail.ErrorText);
        return (parts, detail);
    }

    /// <summary>
    /// A fresh store reads the file from disk, not any state held in memory.
    /// </summary>
    private static PlayTimeFile Saved(TempFolder folder) => new JsonPlayTimeStore(folder.File("playtime.json"), new RecordingLog()).Load();

    [Fact]
    public async Task A_played_game_is_timed_stored_and_reported()
    {
        using var folder = new TempFolder();
        var (parts, _) = await PlayAsync(folder, HttpStatusCode.OK);

        var bodies = parts.Http.Requests.Select(r => r.Body).ToList();
        Assert.Contains(bodies, b => b.Contains("\"event\":\"game_start\",\"game\":\"ages-of-crafting\",\"version\":\"0.0.26.0\""));
        Assert.Contains(bodies, b => b.Contains("\"event\":\"game_playtime\",\"token\":\"access-token-1\",\"provider\":\"discord\",\"game\":\"ages-of-crafting\",\"seconds\":95"));
        var saved = Saved(folder);
        Assert.Empty(saved.Open);
        Assert.Empty(saved.Queue);
        // The accepted 95 seconds are recorded as server seconds.
        Assert.Equal(95, saved.ServerSeconds[LauncherParts.GameId]);
        // LastStartDay comes from the clock at the start report, written as year-month-day.
        Assert.Equal("2025-06-01", saved.LastStartDay[LauncherParts.GameId]);
        Assert.Equal(95, parts.PlayTime.TotalSeconds(LauncherParts.GameId));
    }

    [Fact]
    public async Task A_report_the_server_fails_is_kept_and_sent_after_a_restart()
    {
        using var folder = new TempFolder();
        var (parts, _) = await PlayAsync(folder, HttpStatusCode.ServiceUnavailable);

        // The rejected report stays queued with its 95 seconds.
        var kept = Assert.Single(Saved(folder).Queue);
        Assert.Equal(95, kept.Seconds);
        // The local total still counts the unsent time.
        Assert.Equal(95, parts.PlayTime.TotalSeconds(LauncherParts.GameId));

        // A new LauncherParts on the same folder loads the queued report from the file.
        var restarted = new LauncherParts(folder);
        // No game runs after this restart, so the folder given to Stats is never used.
        restarted.Answer = Stats(restarted, folder.Path, HttpStatusCode.OK);
        await restarted.PlayTime.SignedInAsync(LauncherParts.IdHash);

        // The resent report carries the message id that was kept in the queue.
        Assert.Contains(restarted.Http.Requests, r => r.Body.Contains($"\"message_id\":\"{kept.MessageId}\""));
        Assert.Empty(Saved(folder).Queue);
        // With the resend accepted, the queue empties and the server total reaches 95.
        Assert.Equal(95, Saved(folder).ServerSeconds[LauncherParts.GameId]);
    }
}
